/*
 * Base for wrappers around a NativeRefTarget pointer. The owning flag given to the constructor
 * decides whether release calls DeleteInstance. Dispose and the finalizer both release, and the
 * field is nulled afterwards, so IsDisposed becomes true and a repeated release returns at once.
 * Equals and GetHashCode depend only on the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeRefHandle : IDisposable
    {
        protected enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeRefTarget* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeRefHandle(NativeRefTarget* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeRefHandle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clears the pointer even for a borrowed instance, so a borrowed handle also reads as
        /// disposed afterwards.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            if (!IsDisposed())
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
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(Object obj)
        {
            // obj must be of this wrapper's runtime type or a subtype, and equality is then
            // pointer identity.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeRefHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
