/*
 * Owns or borrows a pointer to a native NativeSequence2.Iterator and releases it through the
 * dispose pattern. Here DeleteInstance is implemented directly: it passes the pointer to
 * Module1.delete. ReleaseNativeInstance calls DeleteInstance only for owning wrappers, and Dispose
 * and the finalizer both reach it. Two wrappers are equal when they hold the same iterator
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeSequenceIteratorBase8 : System.IDisposable
    {
        /// <summary>
        /// Starts with no native iterator, so IsDisposed is true until one is assigned.
        /// </summary>
        public unsafe NativeSequenceIteratorBase8(NativeSequenceIteratorBase8.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        protected unsafe NativeSequence2.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Virtual so a subclass can release the iterator differently. The field is cleared after
        /// the delete, so a repeated call sees null and skips it.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            NativeSequence2.Iterator* __to0 = _NativeInstance;
            if (__to0 != null)
            {
                Module1.delete(__to0, 8u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The deleteOnFinalize argument replaces the default of true; when it is false, disposal
        /// never deletes the iterator.
        /// </summary>
        public unsafe NativeSequenceIteratorBase8(NativeSequence2.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceIteratorBase8()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only owning wrappers delete; every wrapper drops its pointer here.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                    DeleteInstance();
                _NativeInstance = null;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Returns false for null and for objects outside this runtime type's hierarchy.
            if (!GetType().IsInstanceOfType(obj))
                return false;
            var instance = (NativeSequenceIteratorBase8)obj;
            // Compares addresses, not the iterators' positions.
            var __ret = _NativeInstance == instance._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(obj);
            return __ret;
        }

        public override unsafe int GetHashCode()
        {
            // Pointer value converted to int, matching the address comparison in Equals.
            var __ret = (int)_NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from repeating the release done just above.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
