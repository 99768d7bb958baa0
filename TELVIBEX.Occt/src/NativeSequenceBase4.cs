/*
 * Base for wrappers around a native sequence block, used here by Graphic3d_SequenceOfStructure. It
 * stores the pointer and an ownership flag; Dispose and the finalizer both run
 * ReleaseNativeInstance, which frees an owned block, leaves a borrowed one alone and clears the
 * pointer either way. Equals and GetHashCode both use the pointer, so wrappers over one block are
 * equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeSequenceBase4 : System.IDisposable
    {
        protected unsafe NativeSequence2 *_NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                // Module1.delete is given only the pointer, with no size argument.
                global::Module1.delete(__ptr);
                _NativeInstance = null;
            }
        }

        public unsafe NativeSequenceBase4(NativeSequence2* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
          // Placeholder defaults, then the real values; a false flag means another owner frees the
          // block.
          this._NativeInstance = (NativeSequence2 *) null;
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
          // After this, IsDisposed is true, whether or not the block was freed.
          this._NativeInstance = (NativeSequence2 *) null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
          return this == null || this._NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
          // IsInstanceOfType rejects null, so null compares unequal without touching any block.
          if (!this.GetType().IsInstanceOfType(obj))
            return false;
          GC.KeepAlive(this);
          return this._NativeInstance == ((NativeSequenceBase4) obj)._NativeInstance;
        }

        public override unsafe int GetHashCode()
        {
          // The pointer cast to int, in line with the pointer-based Equals.
          return (int) this._NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          // Both branches release, so an undisposed wrapper is still cleaned up by its finalizer.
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
          // With the block released, finalization is suppressed as it would find nothing to do.
          GC.SuppressFinalize(this);
          GC.KeepAlive(this);
        }

        ~NativeSequenceBase4()
        {
          this.Dispose(false);
        }

        public unsafe NativeSequenceBase4(NativeSequenceBase4.InitMode init)
        {
          // The pointer stays null with the delete flag set until a subclass assigns a block.
          this._NativeInstance = (NativeSequence2 *) null;
          this._DeleteOnFinalize = true;
        }

        public enum InitMode
        {
          Uninitialized,
        }
    }
}
