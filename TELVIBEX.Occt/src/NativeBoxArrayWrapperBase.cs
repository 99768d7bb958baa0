/*
 * Owns or borrows a native Box array wrapper pointer and releases it once. Dispose and the
 * finalizer both end in ReleaseNative, which deletes only an owned instance and then clears the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBoxArrayWrapperBase : IDisposable
    {
        protected unsafe BndBoxArrayWrapperNative* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe NativeBoxArrayWrapperBase(BndBoxArrayWrapperNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper; IsDisposed is true until a derived class stores a pointer.
        /// </summary>
        public NativeBoxArrayWrapperBase(InitMode init)
        {
        }

        ~NativeBoxArrayWrapperBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // The pointer is dropped for borrowed instances too, so IsDisposed then reports
                // true for them as well.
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
            // A comparison with an unrelated wrapper type returns false before any cast, so the
            // cast below cannot fail.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBoxArrayWrapperBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // Once release is done the finalizer would have nothing to do, so it is suppressed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
