/*
 * Base for wrappers over a native Box2d array wrapper pointer. It records the pointer and whether
 * this object owns it. On disposal or finalization it deletes an owned instance and then forgets
 * the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeBox2dArrayWrapperBase : IDisposable
    {
        protected unsafe BndBox2dArrayWrapperNative* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        /// <summary>
        /// deleteOnFinalize false means the native object belongs to someone else and is never
        /// deleted from here.
        /// </summary>
        public unsafe NativeBox2dArrayWrapperBase(BndBox2dArrayWrapperNative* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeBox2dArrayWrapperBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNative()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                // Nulling here makes release idempotent and turns IsDisposed true.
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
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeBox2dArrayWrapperBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The address is cast to int; equal addresses give equal hashes, which matches Equals.
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            // Dispose(true) releases first, then the finalizer is suppressed, and KeepAlive holds
            // the object until both are done.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
