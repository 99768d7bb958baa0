/*
 * Holds a pointer to a native indexed map together with a flag saying whether this wrapper owns
 * it, and releases it at most once. Dispose() and the finalizer both reach DisposeUnmanaged, which
 * calls DeleteInstance only for owned maps and then nulls the pointer, so repeated disposal is
 * harmless. Equality and hashing follow the native pointer rather than the wrapper object.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeMapBase7 : IDisposable
    {
        protected NativeIndexedMap* _NativeInstance;

        /// <summary>
        /// True when this wrapper owns the native map and deletes it on disposal; false for a
        /// borrowed map.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeMapBase7(NativeIndexedMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true and disposal does nothing.
        /// </summary>
        public NativeMapBase7(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeMapBase7()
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
                return this._NativeInstance == ((NativeMapBase7)obj)._NativeInstance;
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
            // Disposal is complete, so the finalizer is skipped; KeepAlive keeps the object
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
