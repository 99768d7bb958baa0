/*
 * Wraps a pointer to a native list iterator and frees it at most once. DeleteInstance releases the
 * 8-byte block and clears the pointer. DisposeUnmanaged calls it only when the wrapper owns the
 * iterator, and both Dispose() and the finalizer reach DisposeUnmanaged, so a dispose followed by
 * finalization frees nothing twice. Equals and GetHashCode go by the native pointer, so two
 * wrappers over one iterator are equal.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeListIteratorBase4 : IDisposable
    {
        protected NativeListIterator3* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            NativeListIterator3* instance = _NativeInstance;
            if (instance != null)
            {
                // Releases the 8-byte iterator block; clearing the pointer afterwards keeps a
                // second call from freeing it again.
                Module1.delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }

        public NativeListIteratorBase4(NativeListIterator3* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native iterator: IsDisposed is true and disposing does nothing.
        /// </summary>
        public NativeListIteratorBase4(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeListIteratorBase4()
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
                return this._NativeInstance == ((NativeListIteratorBase4)obj)._NativeInstance;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// Both branches end in DisposeUnmanaged, so explicit disposal and finalization release the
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
