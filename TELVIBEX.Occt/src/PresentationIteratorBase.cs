/*
 * Wraps a native presentation-iterator pointer together with an ownership flag. Dispose and the
 * finalizer both release it through ReleaseNativeInstance. That method calls DeleteInstance to
 * free the memory with Module1.delete only for an owning wrapper, then nulls the pointer so later
 * calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace TELVIBEX.Occt
{
    public unsafe abstract class PresentationIteratorBase : IDisposable
    {
        protected global::NativePresentationIterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var nativeToDelete = _NativeInstance;

            // Guards against a wrapper that was never given a pointer or has already been
            // released.
            if (nativeToDelete == null)
            {
                return;
            }

            Module1.delete(nativeToDelete, 8);

            _NativeInstance = null;
        }

        public PresentationIteratorBase(global::NativePresentationIterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public PresentationIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            // The InitMode argument is ignored; only its presence selects this empty, owning
            // state.
            _DeleteOnFinalize = true;
        }

        ~PresentationIteratorBase()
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
            return this == null || _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object? obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                // Compares addresses only, so two wrappers over one native iterator are equal even
                // if only one of them owns it.
                return (nint)_NativeInstance == (nint)((PresentationIteratorBase)obj!)._NativeInstance;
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
            // Without this the finalizer would still run later, though it would find a null
            // pointer and do nothing.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
