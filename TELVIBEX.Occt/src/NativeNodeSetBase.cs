/*
 * Stores a native node-set pointer and whether the wrapper should delete it on release. The public
 * Dispose and the finalizer both call Dispose(bool), which runs ReleaseNativeInstance.
 * ReleaseNativeInstance invokes DeleteInstance when the flag is set and then nulls the pointer, so
 * releasing twice does nothing. Equality and hashing rest on the pointer value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeNodeSetBase : IDisposable
    {
        protected unsafe NativeNodeSet* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The first two assignments are defaults that the arguments replace; deleteOnFinalize
        /// false skips DeleteInstance on release.
        /// </summary>
        public unsafe NativeNodeSetBase(NativeNodeSet* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeNodeSetBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// A null pointer returns at once; otherwise the pointer is cleared even when the flag is
        /// false.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        /// <summary>
        /// obj must be this runtime type or derive from it and hold the same pointer to be equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeNodeSetBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeNodeSetBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
