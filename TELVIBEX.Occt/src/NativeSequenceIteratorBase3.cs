/*
 * Base for wrappers around a native sequence iterator, used here by
 * Graphic3d_SequenceOfStructure.Iterator. It holds the pointer and a flag telling whether
 * releasing frees it; Dispose and the finalizer both reach ReleaseNativeInstance, which frees when
 * flagged and then clears the pointer. Equals and GetHashCode use the pointer, so two wrappers
 * over one iterator block are equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeSequenceIteratorBase3 : System.IDisposable
    {
        protected unsafe NativeSequence2.Iterator *_NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
          NativeSequence2.Iterator *nativeInstance = this._NativeInstance;
          if (nativeInstance == null)
            return;
          // Frees with a size of 8 bytes, then nulls the pointer so a second call returns early.
          Module1.delete((void *) nativeInstance, 8U);
          this._NativeInstance = (NativeSequence2.Iterator *) null;
        }

        public unsafe NativeSequenceIteratorBase3(NativeSequence2.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          // Defaults are overwritten at once; the ref constructor of the subclass passes false,
          // its pointer constructor true.
          this._NativeInstance = (NativeSequence2.Iterator *) null;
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
          // Clearing even unflagged pointers detaches a borrowed block without freeing it.
          this._NativeInstance = (NativeSequence2.Iterator *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          // True after release, or when the wrapper was built without a block.
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // Null and unrelated types give false; otherwise equality means the same block address.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeSequenceIteratorBase3) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          // The pointer cast to int, so wrappers equal by Equals hash the same.
          return (int) this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          // The same release runs for explicit disposal and for finalization.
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
          // Suppresses the finalizer, since the block is already released.
          GC.SuppressFinalize(this);
          GC.KeepAlive(this);
        }

        ~NativeSequenceIteratorBase3()
        {
          this.Dispose(false);
        }

        public unsafe NativeSequenceIteratorBase3(NativeSequenceIteratorBase3.InitMode init)
        {
          // No block yet, so IsDisposed reports true until a subclass sets the pointer.
          this._NativeInstance = (NativeSequence2.Iterator *) null;
          this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
          Uninitialized,
        }
    }
}
