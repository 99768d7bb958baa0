/*
 * Wraps a pointer to a native indexed-map iterator and frees it at most once. DeleteInstance
 * releases the 8-byte block and clears the pointer. DisposeUnmanaged calls it only for owned
 * iterators, and both Dispose() and the finalizer end in DisposeUnmanaged, so the block is never
 * freed twice. Equals and GetHashCode compare the native pointer, so two wrappers that share an
 * iterator are equal.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeMapIteratorBase7 : IDisposable
    {
        protected NativeIndexedMap.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            NativeIndexedMap.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the 8-byte iterator block; nulling the pointer afterwards makes a repeated
                // call a no-op.
                Module1.delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }

        public NativeMapIteratorBase7(NativeIndexedMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native iterator: IsDisposed is true and disposing has nothing to release.
        /// </summary>
        public NativeMapIteratorBase7(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeMapIteratorBase7()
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
                return this._NativeInstance == ((NativeMapIteratorBase7)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Both branches end in DisposeUnmanaged, so disposing and finalizing free the iterator the
        /// same way.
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
