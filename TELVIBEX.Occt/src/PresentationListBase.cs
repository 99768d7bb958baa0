/*
 * Holds a pointer to a native presentation-list handle and ties its release to Dispose or the
 * finalizer. Releasing calls DeleteInstance only when the wrapper owns the pointer, then always
 * clears it. As a result IsDisposed reports true afterwards and a repeated Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class PresentationListBase : IDisposable
    {
        protected global::NativePresentationListHandle* _NativeInstance;
        /// <summary>
        /// Decides whether releasing deletes the native handle or only drops the reference.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public PresentationListBase(global::NativePresentationListHandle* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public PresentationListBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~PresentationListBase()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            // Also true before any pointer is set, for example after the InitMode constructor.
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                // Both sides must share this object's runtime type; identity is by native address.
                return (nint)_NativeInstance == (nint)((PresentationListBase)obj!)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return unchecked((int)(nint)_NativeInstance);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            // Keeps the wrapper alive until both calls above have finished.
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
