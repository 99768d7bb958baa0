/*
 * Wraps a pointer to a native two-dimensional array and decides on release whether to delete it.
 * The constructor stores the pointer and an ownership flag. Dispose and the finalizer share
 * ReleaseInstance, which calls DeleteInstance only when the flag is set and then clears the
 * pointer, so a second release is a no-op. Equals and GetHashCode go by the pointer address, not
 * by contents.
 */
#pragma warning disable CS0109
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class DirMatrixBase : IDisposable
    {
        protected unsafe NativeDirHArray2* _NativeInstance;
        protected bool _DeleteOnFinalize;
        public unsafe DirMatrixBase(NativeDirHArray2* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void ReleaseInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        public override unsafe bool Equals(object obj)
        {
            // Accepts obj only if it is of this object's runtime type or derived from it.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((DirMatrixBase)obj)._NativeInstance;
            }
            return false;
        }
        public override unsafe int GetHashCode()
        {
            // Pointer cut to an int; after release this is 0, so the hash changes on Dispose.
            return (int)_NativeInstance;
        }
        protected virtual void Dispose(bool disposing)
        {
            ReleaseInstance();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        ~DirMatrixBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Builds a wrapper with no native object yet; IsDisposed is true until one is set.
        /// </summary>
        public unsafe DirMatrixBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
