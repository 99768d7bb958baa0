/*
 * Binds a native NativeSequencePntIterator pointer to a .NET object that can be disposed or
 * finalized. Dispose and the finalizer share ReleaseNative. ReleaseNative frees the iterator
 * through DeleteInstance only when the wrapper owns it, then nulls the field so that later calls
 * do nothing. Equals and GetHashCode compare and hash the native address rather than the managed
 * object.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Owns or wraps a native iterator over a list of point sequences.
    /// </summary>
    public abstract unsafe class NativeListIteratorBase3 : IDisposable {
        protected global::NativeSequencePntIterator* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        public NativeListIteratorBase3(global::NativeSequencePntIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        
        public NativeListIteratorBase3(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        protected virtual void DeleteInstance()
        {
            global::NativeSequencePntIterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete((void*)instance, 8u);
                _NativeInstance = null;
            }
        }
        
        private void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
        
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                // Keeps this wrapper reachable until the pointer is read, so the finalizer cannot
                // free the native object in the middle of the comparison.
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeListIteratorBase3)obj)._NativeInstance;
            }
            return false;
        }
        
        public override int GetHashCode()
        {
            // The cast keeps only the low 32 bits of the address in a 64-bit process; equal
            // pointers still give equal hashes, matching Equals.
            return (int)_NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }
        
        /// <summary>
        /// Runs only when Dispose was not called. It takes the same path as Dispose, so it may free
        /// the native object on the finalizer thread if this wrapper owns it.
        /// </summary>
        ~NativeListIteratorBase3()
        {
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        
        public enum InitMode {
            Uninitialized = 0,
        }
    }
}
