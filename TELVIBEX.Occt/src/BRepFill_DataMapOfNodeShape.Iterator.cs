/*
 * Owns or borrows a raw native node-map iterator pointer, depending on a flag fixed at
 * construction. Dispose and the finalizer both route through Dispose(bool) into
 * ReleaseNativeInstance. That method runs DeleteInstance while the flag is set and then sets the
 * pointer to null, so later releases do nothing. Two wrappers are equal, and hash alike, when they
 * hold the same pointer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public abstract class NativeNodeMapIteratorBase : IDisposable
    {
        protected unsafe NativeNodeMap.Iterator* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Gives the pointer and 16 to Module1.@delete, then clears the field so a later call skips
        /// it.
        /// </summary>
        protected unsafe virtual void DeleteInstance()
        {
            NativeNodeMap.Iterator* ptr = _NativeInstance;
            if (ptr != null)
            {
                Module1.@delete(ptr, 16u);
                _NativeInstance = null;
            }
        }

        public unsafe NativeNodeMapIteratorBase(NativeNodeMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeNodeMapIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// The pointer is cleared even when the flag leaves the native iterator allocated, so
        /// IsDisposed turns true either way.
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
        /// obj is equal only if it is this wrapper's runtime type or a subtype of it and also holds
        /// the same pointer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeNodeMapIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// disposing is not read, so explicit disposal and finalization do the same release.
        /// </summary>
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

        ~NativeNodeMapIteratorBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
