/*
 * Holds a pointer to a native Box2d array handle together with an ownership flag. It frees the
 * handle at most once, whether the release comes from Dispose or from the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBox2dArrayHandleBase : IDisposable
    {
        protected unsafe BndBox2dArrayHandleNative* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe NativeBox2dArrayHandleBase(BndBox2dArrayHandleNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The finalizer runs the same release path as Dispose, and the base class does not consult
        /// disposing.
        /// </summary>
        ~NativeBox2dArrayHandleBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    // DeleteInstance runs only for owning wrappers; a non-owning wrapper just
                    // forgets the pointer.
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // obj must be of this wrapper's runtime type or a subclass of it. Null or another type
            // gives false; otherwise the pointers are compared.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBox2dArrayHandleBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit release.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
