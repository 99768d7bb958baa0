/*
 * Base for wrappers around a native object block, used here by Graphic3d_MapOfStructure. It keeps
 * the pointer and whether the wrapper must free it; Dispose and the finalizer share
 * ReleaseNativeInstance, which frees only when flagged and then clears the pointer, so IsDisposed
 * becomes true. Equality and hashing use the pointer value.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeObjectBase4 : System.IDisposable
    {
        protected unsafe NativeObject *_NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // Only the pointer goes to Module1.delete; no size is passed.
                global::Module1.delete(__ptr);
                _NativeInstance = null;
            }
        }

        public unsafe NativeObjectBase4(NativeObject* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          // Defaults first, then the arguments; the ref constructors in subclasses pass false, the
          // pointer ones true.
          this._NativeInstance = (NativeObject *) null;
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
          // Cleared even when nothing was freed, so a borrowed block just stops being reachable
          // from this wrapper.
          this._NativeInstance = (NativeObject *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // Null or an unrelated type is unequal; otherwise two wrappers are equal only if they
          // hold the same block.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeObjectBase4) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          // The pointer cast to int, so equal wrappers hash alike.
          return (int) this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          // Explicit disposal and finalization take the same release path.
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

        ~NativeObjectBase4()
        {
          this.Dispose(false);
        }

        public unsafe NativeObjectBase4(NativeObjectBase4.InitMode init)
        {
          // Starts with no block and the delete flag set; IsDisposed is true until a subclass
          // fills the pointer.
          this._NativeInstance = (NativeObject *) null;
          this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
          Uninitialized,
        }
    }
}
