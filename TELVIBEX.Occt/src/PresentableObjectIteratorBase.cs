/*
 * Owns or borrows a pointer to a native presentable-object iterator and releases it once, from
 * Dispose or from the finalizer. The constructor's flag decides whether releasing frees the native
 * memory through Module1.delete or merely forgets the pointer. Subclasses use the protected
 * pointer for their native calls.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace TELVIBEX.Occt
{
    public unsafe abstract class PresentableObjectIteratorBase : IDisposable
    {
        protected global::NativePresentableObjectIterator* _NativeInstance;
        /// <summary>
        /// Set at construction; true means this wrapper is responsible for deleting the native
        /// iterator.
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

            _NativeInstance = null;
        }

        public PresentableObjectIteratorBase(global::NativePresentableObjectIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public PresentableObjectIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and frees an owned pointer the same way Dispose
        /// does.
        /// </summary>
        ~PresentableObjectIteratorBase()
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

                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            // True for a wrapper built with InitMode or over a null pointer, as well as after
            // release.
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((PresentableObjectIteratorBase)obj!)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Only the low 32 bits of the address are kept.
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
