/*
 * Manages the lifetime of a wrapped native pick-result pointer, which is released by Dispose or by
 * the finalizer. Module1.delete frees it only if the wrapper owns it, as set at construction.
 * Equality and hash codes are based on the pointer value, so two wrappers over the same native
 * object compare equal.
 */
using System;
using System.Runtime.InteropServices;

#nullable enable

namespace TELVIBEX.Occt
{
    public unsafe abstract class PickResultBase : IDisposable
    {
        protected global::SelectBasics_PickResult* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            var nativeToDelete = _NativeInstance;

            if (nativeToDelete == null)
            {
                return;
            }

            Module1.delete(nativeToDelete, 56);

            _NativeInstance = null;
        }

        public PickResultBase(global::SelectBasics_PickResult* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public PickResultBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~PickResultBase()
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
            // The argument must be an instance of this object's runtime type. Null or any other
            // type gives false, and matching pointers mean equal.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return (nint)_NativeInstance == (nint)((PickResultBase)obj!)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Truncates the address to 32 bits. Equal pointers always hash alike, which keeps this
            // consistent with Equals.
            return unchecked((int)(nint)_NativeInstance);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing the finalizer after the explicit release avoids a second, redundant
            // release on the finalizer thread.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
