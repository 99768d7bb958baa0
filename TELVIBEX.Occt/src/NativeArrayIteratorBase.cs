/*
 * Wraps a pointer to a native array iterator and releases it at most once. DeleteInstance frees
 * the 16-byte native block and clears the pointer. DisposeUnmanaged calls it only when the wrapper
 * owns the iterator, and both Dispose() and the finalizer reach DisposeUnmanaged, so an explicit
 * Dispose followed by finalization never frees the block twice. Equals and GetHashCode compare the
 * native pointer, so two wrappers over one iterator are equal.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeArrayIteratorBase : IDisposable
    {
        protected NativeArray.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            NativeArray.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the iterator block and passes its size, 16 bytes; clearing the pointer
                // afterwards stops a second call from freeing it again.
                Module1.delete((void*)instance, 16u);
                _NativeInstance = null;
            }
        }

        public NativeArrayIteratorBase(NativeArray.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native iterator: IsDisposed is true and disposing does nothing.
        /// </summary>
        public NativeArrayIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeArrayIteratorBase()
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
                return this._NativeInstance == ((NativeArrayIteratorBase)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Both branches end in DisposeUnmanaged, so disposing and finalizing release the iterator
        /// in the same way.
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
