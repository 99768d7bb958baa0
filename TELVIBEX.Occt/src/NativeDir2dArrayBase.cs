/*
 * Holds one pointer to a native array and releases it through Dispose or the finalizer. The
 * pointer is deleted only when _DeleteOnFinalize is true, and it is cleared after release.
 * IsDisposed, Equals and GetHashCode read nothing but that pointer, so a released wrapper reports
 * disposed and compares as a null address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
	public abstract partial class NativeDir2dArrayBase : IDisposable
    {
        protected unsafe Dir2dArrayNative* _NativeInstance;

        protected bool _DeleteOnFinalize;

        public unsafe NativeDir2dArrayBase(Dir2dArrayNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The null check makes release idempotent, so a Dispose call and a later finalizer run
        /// cannot delete twice. Borrowed instances are only forgotten, never deleted.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if ((byte)((this == null || _NativeInstance == null) ? 1u : 0u) == 0)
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
            return (byte)((this == null || _NativeInstance == null) ? 1u : 0u) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Compares native addresses, not contents. obj must be an instance of this
                // wrapper's runtime type, and null fails that test, giving false.
                return (byte)((nint)_NativeInstance == (nint)((NativeDir2dArrayBase)obj)._NativeInstance ? 1u : 0u) != 0;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Truncates the address to an int, which on 64-bit keeps the low 32 bits. Equal
            // wrappers hold one address, so their hashes always match.
            return (int)(nint)_NativeInstance;
        }

        /// <summary>
        /// The disposing flag changes nothing here, because managed and finalizer paths release the
        /// native array the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseNativeInstance();
                return;
            }
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeDir2dArrayBase()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Starts with no pointer and ownership set, so IsDisposed returns true until a derived
        /// type stores an instance.
        /// </summary>
        public unsafe NativeDir2dArrayBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

		public enum InitMode
		{
			Uninitialized
		}
    }
}
