/*
 * Ties the lifetime of a native NativeArray2OfXYZ pointer to a managed object. The object holds
 * the pointer and an ownership flag. Dispose and the finalizer both go through
 * ReleaseNativeInstance, which calls DeleteInstance only when the flag is set and then clears the
 * pointer. Equals and GetHashCode both use the pointer value, so two wrappers around one native
 * array compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeArray2OfXYZBase : System.IDisposable
    {
        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a derived type stores an
        /// instance.
        /// </summary>
        public unsafe NativeArray2OfXYZBase(NativeArray2OfXYZBase.InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        protected unsafe NativeArray2OfXYZ* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The defaults set first are overwritten at once. Passing false for deleteOnFinalize means
        /// this wrapper never frees the array it was given.
        /// </summary>
        public unsafe NativeArray2OfXYZBase(NativeArray2OfXYZ* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeArray2OfXYZBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clearing the pointer makes a second Dispose, or a later finalizer run, find null and do
        /// nothing.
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
            // Also returns false for null and for objects that are not this runtime type or a
            // subtype.
            if (!GetType().IsInstanceOfType(obj))
                return false;
            var instance = (NativeArray2OfXYZBase)obj;
            var __ret = _NativeInstance == instance._NativeInstance;
            GC.KeepAlive(this);
            GC.KeepAlive(obj);
            return __ret;
        }

        public override unsafe int GetHashCode()
        {
            // Derived from the pointer value, so wrappers that Equals treats as equal get the same
            // hash.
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
            // SuppressFinalize stops the finalizer from running the release a second time.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized
        }
    }
}
