/*
 * Ties a native Box array handle pointer to a managed object. It deletes the handle when owned and
 * clears the pointer once, so both Dispose and the finalizer can safely call the release path.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBoxArrayHandleBase : IDisposable
    {
        protected unsafe BndBoxArrayHandleNative* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// The wrapper takes ownership only when deleteOnFinalize is true.
        /// </summary>
        public unsafe NativeBoxArrayHandleBase(BndBoxArrayHandleNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeBoxArrayHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            // A null pointer means the object was already released or never set, so nothing is
            // deleted twice.
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBoxArrayHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Depends only on the address, so the hash changes to 0 after release.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            // The disposing flag is true here, but the base release ignores it; overrides may use
            // it.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
