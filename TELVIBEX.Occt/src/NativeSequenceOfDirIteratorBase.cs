/*
 * Manages a pointer to a native NativeSequenceOfDir.Iterator, freeing it through Module1.delete
 * when this wrapper owns it. Dispose and the finalizer both call ReleaseNativeInstance, which
 * consults _DeleteOnFinalize, calls DeleteInstance if set, and nulls the pointer. Equality is
 * decided by comparing iterator addresses. GetHashCode returns the address cast to int.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class NativeSequenceOfDirIteratorBase : System.IDisposable
    {
        /// <summary>
        /// No iterator is attached, so IsDisposed reports true.
        /// </summary>
        public unsafe NativeSequenceOfDirIteratorBase(NativeSequenceOfDirIteratorBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        protected unsafe NativeSequenceOfDir.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Virtual hook used only for owning wrappers; nulling the field makes a second call a
        /// no-op.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            NativeSequenceOfDir.Iterator* __to0 = _NativeInstance;
            if (__to0 != null)
            {
                Module1.delete(__to0, 8u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The default ownership of true is overwritten by deleteOnFinalize; with false the
        /// iterator is never freed here.
        /// </summary>
        public unsafe NativeSequenceOfDirIteratorBase(NativeSequenceOfDir.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceOfDirIteratorBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The pointer is dropped even when the wrapper does not own it.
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
            // False for null and for any object whose type is not this type or a subclass.
            if (!GetType().IsInstanceOfType(obj))
                return false;
            var instance = (NativeSequenceOfDirIteratorBase)obj;
            // Same address means the same native iterator.
            var __ret = _NativeInstance == instance._NativeInstance;
            GC.KeepAlive(this);
            return __ret;
        }

        public override unsafe int GetHashCode()
        {
            // The address converted to int, consistent with Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running the release again after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
