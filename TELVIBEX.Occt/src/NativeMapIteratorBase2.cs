/*
 * Base for wrappers around a native map iterator: the pointer plus an ownership flag. Dispose and
 * the finalizer both reach ReleaseNativeInstance, which frees the block only when flagged and then
 * clears the pointer for good. Equals and GetHashCode compare and hash the pointer, so wrappers
 * sharing one block are equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeMapIteratorBase2 : System.IDisposable
    {
        protected unsafe NativeMap.Iterator *_NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
          NativeMap.Iterator *nativeInstance = this._NativeInstance;
          if (nativeInstance == null)
            return;
          // Frees with a size of 8 bytes and nulls the pointer, so a second call does nothing.
          Module1.delete((void *) nativeInstance, 8U);
          this._NativeInstance = (NativeMap.Iterator *) null;
        }

        public unsafe NativeMapIteratorBase2(NativeMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          // Null and true are placeholders that the arguments replace; false means the caller
          // keeps ownership.
          this._NativeInstance = (NativeMap.Iterator *) null;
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
          // Clears the pointer even for a borrowed block, which is left for its owner to free.
          this._NativeInstance = (NativeMap.Iterator *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          // True after release or if no block was ever set.
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // Rejects null and unrelated types; otherwise the blocks' addresses decide equality.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeMapIteratorBase2) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          // The pointer cast to int, matching Equals.
          return (int) this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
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
          // Releases now; suppressing finalization then skips a finalizer run with nothing left to
          // release.
          this.Dispose(true);
          GC.SuppressFinalize(this);
          GC.KeepAlive(this);
        }

        ~NativeMapIteratorBase2()
        {
          this.Dispose(false);
        }

        public unsafe NativeMapIteratorBase2(NativeMapIteratorBase2.InitMode init)
        {
          // No block yet: IsDisposed reports true until a subclass sets the pointer.
          this._NativeInstance = (NativeMap.Iterator *) null;
          this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
          Uninitialized,
        }
    }
}
