using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base of the wrappers over a native integer-to-integer data map iterator: holds the pointer and whether this wrapper owns it.
    /// </summary>
    public abstract unsafe class TransientCollectionIteratorBase : System.IDisposable
    {
        protected NativeIntegerMap2.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var __ptr = _NativeInstance;
            if (__ptr != null)
            {
                global::Module1.delete(__ptr);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// deleteOnFinalize false means the native memory is not freed here; the pointer is only
        /// dropped.
        /// </summary>
        public TransientCollectionIteratorBase(NativeIntegerMap2.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~TransientCollectionIteratorBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The native object is deleted only when owned. The pointer is cleared either way, so
        /// Dispose can run more than once.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance == null)
                return;
            if (_DeleteOnFinalize)
                DeleteInstance();
            _NativeInstance = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// Equal when both wrap the same native pointer.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!GetType().IsInstanceOfType(obj))
                return false;
            GC.KeepAlive(this);
            return _NativeInstance == ((TransientCollectionIteratorBase)obj)._NativeInstance;
        }

        public override int GetHashCode()
        {
            return (int)_NativeInstance;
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
