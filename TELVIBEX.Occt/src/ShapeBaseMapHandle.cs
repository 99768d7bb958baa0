/*
 * Ties a pointer to a native shape sequence object to the lifetime of a managed wrapper, along
 * with a flag saying whether the wrapper owns it. Dispose and the finalizer both end in
 * ReleaseNativeInstance, which calls DeleteInstance only for an owned object and then leaves the
 * pointer null. IsDisposed, Equals and GetHashCode all work from that pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class ShapeBaseMapHandle : IDisposable
    {
        protected unsafe NativeShapeSequence* _NativeInstance;
        /// <summary>
        /// When false, releasing the wrapper only forgets the pointer and leaves the native object
        /// to whoever else owns it.
        /// </summary>
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeBaseMapHandle(NativeShapeSequence* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true until a derived class stores one.
        /// </summary>
        public ShapeBaseMapHandle(InitMode init)
        {
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance == null)
            {
                return;
            }
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }

        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ShapeBaseMapHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ShapeBaseMapHandle()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
