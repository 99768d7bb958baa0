/*
 * Base for wrappers around a native block typed NativeDriverFactoryIterator: a pointer plus a flag
 * that decides whether releasing frees it. Dispose and the finalizer share one release path, which
 * frees the block when flagged and always clears the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeListBase2 : System.IDisposable
    {
        protected unsafe NativeDriverFactoryIterator *_NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
          NativeDriverFactoryIterator *nativeInstance = this._NativeInstance;
          if (nativeInstance == null)
            return;
          // Frees the block, passing a size of 8 bytes; clearing the pointer makes a repeat call
          // stop at the null check.
          Module1.delete((void *) nativeInstance, 8U);
          this._NativeInstance = (NativeDriverFactoryIterator *) null;
        }

        public unsafe NativeListBase2(NativeDriverFactoryIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          // Fields start null and flagged, then take the arguments; passing false gives a
          // borrowing wrapper.
          this._NativeInstance = (NativeDriverFactoryIterator *) null;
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
          // Clearing here also covers borrowed blocks, which stay with their owner unfreed.
          this._NativeInstance = (NativeDriverFactoryIterator *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          // True once released, or when the wrapper was built with a null pointer.
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // Null or an unrelated type gives false; otherwise wrappers match only when they hold
          // the same block.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeListBase2) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          // The pointer cast to int, so wrappers that Equals treats as equal share a hash.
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
          this.Dispose(true);
          // After an explicit release the finalizer has nothing left to do, so it is suppressed.
          GC.SuppressFinalize(this);
          GC.KeepAlive(this);
        }

        ~NativeListBase2()
        {
          this.Dispose(false);
        }

        protected enum InitMode
        {
          Uninitialized,
        }
    }
}
