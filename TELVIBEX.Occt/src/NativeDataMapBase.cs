/*
 * Stores a native map pointer and whether releasing the wrapper should delete it. Dispose and the
 * finalizer both end in ReleaseNativeInstance, which calls DeleteInstance when that flag is set
 * and then clears the pointer. Identity, for Equals and GetHashCode, is the pointer itself.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeDataMapBase : IDisposable
    {
        protected unsafe NativeDataMap* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The arguments replace the defaults; deleteOnFinalize false leaves the map undeleted when
        /// this wrapper is released.
        /// </summary>
        public unsafe NativeDataMapBase(NativeDataMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeDataMapBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Nulls the pointer after an optional DeleteInstance, so a second call does nothing and
        /// IsDisposed reports true.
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

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeDataMapBase)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// The pointer converted to int, so wrappers of one map hash alike, in line with Equals.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// KeepAlive keeps the finalizer from starting before SuppressFinalize has taken effect.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeDataMapBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
