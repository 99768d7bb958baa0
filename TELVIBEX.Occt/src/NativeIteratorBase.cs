/*
 * Base for wrappers around a native iterator: it stores the pointer and a flag saying whether the
 * wrapper frees it. Dispose and the finalizer both end in ReleaseNativeInstance, which frees the
 * block only when flagged and then clears the pointer, so later calls and IsDisposed see null.
 * Equality and hashing use the pointer itself.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeIteratorBase : System.IDisposable
    {
        protected unsafe global::NativeObject.Iterator *_NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
          global::NativeObject.Iterator *nativeInstance = this._NativeInstance;
          if (nativeInstance == null)
            return;
          // Frees the block, passing a size of 16 bytes, then clears the pointer so a second call
          // returns at once.
          Module1.delete((void *) nativeInstance, 16U);
          this._NativeInstance = (global::NativeObject.Iterator *) null;
        }

        /// <summary>
        /// Passing false for deleteOnFinalize makes the block borrowed: releasing then only
        /// detaches the wrapper.
        /// </summary>
        public unsafe NativeIteratorBase(global::NativeObject.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          this._NativeInstance = (global::NativeObject.Iterator *) null;
          this._DeleteOnFinalize = true;
          this._NativeInstance = instance;
          this._DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void ReleaseNativeInstance()
        {
          if (this == null || this._NativeInstance == null)
            return;
          if (this._DeleteOnFinalize)
            this.DeleteInstance();
          // Cleared even when not flagged, so a borrowed block is dropped from this wrapper
          // without being freed.
          this._NativeInstance = (global::NativeObject.Iterator *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // IsInstanceOfType is false for null, so null is unequal; wrappers over the same block
          // are equal.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeIteratorBase) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          return (int) this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          // Both branches release, so explicit disposal and finalization free the block the same
          // way.
          if (disposing)
          {
            this.ReleaseNativeInstance();
          }
          else
          {
            this.ReleaseNativeInstance();
          }
        }

        public void Dispose()
        {
          this.Dispose(true);
          GC.SuppressFinalize(this);
          GC.KeepAlive(this);
        }

        ~NativeIteratorBase()
        {
          this.Dispose(false);
        }

        /// <summary>
        /// Starts with a null pointer, so IsDisposed is true until a subclass sets one.
        /// </summary>
        public unsafe NativeIteratorBase(NativeIteratorBase.InitMode init)
        {
          this._NativeInstance = (global::NativeObject.Iterator *) null;
          this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
          Uninitialized,
        }
    }
}
