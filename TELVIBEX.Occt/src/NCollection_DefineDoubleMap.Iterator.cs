/*
 * Keeps a raw native node-set iterator pointer and a flag saying whether the wrapper deletes it.
 * Releasing, from Dispose or from the finalizer, goes through Dispose(bool) and
 * ReleaseNativeInstance. ReleaseNativeInstance invokes DeleteInstance when the flag is true and
 * nulls the pointer in every case, so a second dispose finds null and returns. Equality and the
 * hash code both use the pointer value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public abstract class NativeNodeSetIteratorBase : IDisposable
    {
        protected unsafe NativeNodeSet.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Hands the pointer with 16 to Module1.@delete and resets the field; nothing is called for
        /// a null pointer.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            NativeNodeSet.Iterator* ptr = _NativeInstance;
            if (ptr != null)
            {
                Module1.@delete(ptr, 16u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// The arguments overwrite the null and true defaults; false here means the wrapper leaves
        /// instance undeleted when released.
        /// </summary>
        public unsafe NativeNodeSetIteratorBase(NativeNodeSet.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeNodeSetIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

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
        /// Only an obj of this runtime type or a subtype can match, and then only when it holds the
        /// same pointer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeNodeSetIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// The hash is the pointer converted to int, so wrappers that Equals matches hash alike.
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
        /// KeepAlive after SuppressFinalize stops the runtime from finalizing the wrapper while
        /// Dispose is still running.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeNodeSetIteratorBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
