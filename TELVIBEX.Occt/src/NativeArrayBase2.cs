/*
 * Holds a pointer to a native array together with a flag saying whether this wrapper owns it, and
 * releases it at most once. Both Dispose() and the finalizer lead to DisposeUnmanaged, which calls
 * DeleteInstance only for owned arrays and then clears the pointer, so any later call finds
 * nothing to free. Equality and hashing follow the native pointer, not the wrapper object, so two
 * wrappers over one array are equal.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeArrayBase2 : IDisposable
    {
        protected NativeArray* _NativeInstance;

        /// <summary>
        /// True when this wrapper owns the native array and must delete it on disposal; false when
        /// the array is only borrowed.
        /// </summary>
        protected bool _DeleteOnFinalize;

        public NativeArrayBase2(NativeArray* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true and disposing does nothing.
        /// </summary>
        public NativeArrayBase2(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeArrayBase2()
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
                return this._NativeInstance == ((NativeArrayBase2)obj)._NativeInstance;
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
            // Disposal has already happened, so the finalizer is skipped; KeepAlive keeps the
            // object reachable until this point.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
