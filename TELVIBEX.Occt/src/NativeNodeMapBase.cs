/*
 * Stores a native node-map pointer plus a flag for whether releasing it calls DeleteInstance.
 * Dispose and the finalizer share Dispose(bool), which goes to ReleaseNativeInstance.
 * ReleaseNativeInstance clears the pointer after the optional DeleteInstance, so a second release
 * does nothing. Equals and GetHashCode use the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeNodeMapBase : IDisposable
    {
        protected unsafe NativeNodeMap* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The arguments override the defaults; false means a released wrapper leaves the map
        /// undeleted.
        /// </summary>
        public unsafe NativeNodeMapBase(NativeNodeMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeNodeMapBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Clearing the pointer here is what makes IsDisposed true and later releases no-ops.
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
                return _NativeInstance == ((NativeNodeMapBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// disposing is ignored, so finalization and Dispose release in the same way.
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

        ~NativeNodeMapBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
