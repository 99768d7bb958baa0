/*
 * Holds a pointer to a native data map together with a flag saying whether this wrapper owns it,
 * and releases it at most once. Both Dispose() and the finalizer lead to DisposeUnmanaged, which
 * calls DeleteInstance only for owned maps and then clears the pointer, so later calls find
 * nothing to free. Equality and hashing use the native pointer, not the wrapper object.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeObjectBase26 : IDisposable
    {
        protected NativeDataMap6* _NativeInstance;

        /// <summary>
        /// True when this wrapper owns the native map and must delete it on disposal; false when
        /// the map is borrowed.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeObjectBase26(NativeDataMap6* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true and disposal is a no-op.
        /// </summary>
        public NativeObjectBase26(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeObjectBase26()
        {
            Dispose(false);
        }

        private void Destroy()
        {
            DisposeUnmanaged();
        }

        private void DisposeUnmanaged()
        {
            if (!(this == null || _NativeInstance == null))
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();

                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return this._NativeInstance == ((NativeObjectBase26)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                DisposeUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The map is already released, so the finalizer is skipped; KeepAlive keeps the object
            // reachable until this point.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
