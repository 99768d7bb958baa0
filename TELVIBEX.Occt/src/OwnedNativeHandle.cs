/*
 * Base for the data-map wrapper. It holds a native map pointer and a flag that says whether this
 * wrapper owns the map. Dispose and the finalizer share one release path, which deletes an owned
 * map through DeleteInstance and then nulls the pointer. After that, IsDisposed is true and
 * further releases do nothing. Equality and hashing use the pointer, so two wrappers over one map
 * compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class OwnedNativeHandle : IDisposable
    {
        public enum InitMode
        {
            Uninitialized = 0
        }

        protected NativeDataMap3* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public OwnedNativeHandle(NativeDataMap3* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates a handle with no map, so IsDisposed is true; ownership defaults to true for a
        /// pointer set later.
        /// </summary>
        public OwnedNativeHandle(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~OwnedNativeHandle()
        {
            Dispose(false);
        }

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
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((OwnedNativeHandle) obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int) _NativeInstance;
        }

        /// <summary>
        /// disposing is ignored; both paths only release the native map.
        /// </summary>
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
