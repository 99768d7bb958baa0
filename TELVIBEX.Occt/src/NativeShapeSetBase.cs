/*
 * Wraps a native shape-set pointer and a flag deciding whether releasing the wrapper deletes it.
 * Both Dispose and the finalizer go through Dispose(bool) into ReleaseNativeInstance.
 * ReleaseNativeInstance calls DeleteInstance only when the flag is set and then clears the
 * pointer, so later releases do nothing. Equals and GetHashCode use the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract partial class NativeShapeSetBase : IDisposable
    {
        protected unsafe global::TopTools_ShapeSet* _NativeInstance;

        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The arguments replace the defaults written just before; false leaves the shape set
        /// undeleted on release.
        /// </summary>
        public unsafe NativeShapeSetBase(global::TopTools_ShapeSet* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe NativeShapeSetBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Clears the pointer whether or not DeleteInstance ran, which makes IsDisposed report
        /// true.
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
                return _NativeInstance == ((NativeShapeSetBase)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// The pointer converted to int, matching Equals, which compares pointers.
        /// </summary>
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

        ~NativeShapeSetBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
