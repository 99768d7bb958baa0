/*
 * Holds a raw pointer to a native iterator and manages its lifetime. Module1.delete frees the
 * pointer only when the wrapper was built as its owner, and the release comes from either an
 * explicit Dispose or the finalizer. Subclasses read the protected pointer to call into native
 * code. Equality and hashing go by pointer identity.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace TELVIBEX.Occt
{
    public unsafe abstract class NativeIteratorBase2 : IDisposable
    {
        protected global::NativePresentationListHandle.Iterator* _NativeInstance;
        /// <summary>
        /// When false, the wrapper only borrows the pointer and never frees it.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var nativeToDelete = _NativeInstance;

            if (nativeToDelete == null)
            {
                return;
            }

            Module1.delete(nativeToDelete, 8);

            // Clearing the field makes a second call return early instead of freeing the same
            // memory twice.
            _NativeInstance = null;
        }

        public NativeIteratorBase2(global::NativePresentationListHandle.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Starts with no native object but marked as owner, so any pointer later placed in
        /// _NativeInstance is freed on release.
        /// </summary>
        public NativeIteratorBase2(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~NativeIteratorBase2()
        {
            Dispose(false);
        }

        private void ReleaseNativeInstance()
        {
            if (this != null && _NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                // The pointer is forgotten even when it is not owned, so IsDisposed turns true
                // after Dispose either way.
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((NativeIteratorBase2)obj!)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return unchecked((int)(nint)_NativeInstance);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
