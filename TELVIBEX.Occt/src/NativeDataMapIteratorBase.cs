/*
 * Wraps a pointer to a native data-map iterator and frees it at most once. DeleteInstance releases
 * the 8-byte block and nulls the pointer. DisposeUnmanaged calls it only for owned iterators, and
 * both the explicit Dispose() and the finalizer end there, so the block cannot be freed twice.
 * Equality and hashing use the native pointer, so wrappers that share an iterator compare equal
 * and hash alike.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeDataMapIteratorBase : IDisposable
    {
        protected NativeDataMap6.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            NativeDataMap6.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the 8-byte iterator block; nulling the pointer afterwards makes a repeated
                // call a no-op.
                Module1.delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }

        public NativeDataMapIteratorBase(NativeDataMap6.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an empty wrapper: with a null pointer, IsDisposed is true and disposal has
        /// nothing to release.
        /// </summary>
        public NativeDataMapIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeDataMapIteratorBase()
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
                return this._NativeInstance == ((NativeDataMapIteratorBase)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Either branch ends in DisposeUnmanaged, so explicit disposal and finalization free the
        /// iterator the same way.
        /// </summary>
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
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
