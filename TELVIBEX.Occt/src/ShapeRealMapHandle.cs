/*
 * Ties a pointer to a native shape-to-real data map to the lifetime of a managed wrapper, with a
 * flag saying whether the wrapper owns it. Release goes through ReleaseNativeInstance from Dispose
 * or the finalizer. The native object is deleted by DeleteInstance only when it is owned, and the
 * pointer is nulled either way.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class ShapeRealMapHandle : IDisposable
    {
        protected unsafe NativeShapeRealMap* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeRealMapHandle(NativeShapeRealMap* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public ShapeRealMapHandle(InitMode init)
        {
        }

        private unsafe void ReleaseNativeInstance()
        {
            if (_NativeInstance == null)
            {
                return;
            }
            // A borrowed map, one wrapped with deleteOnFinalize false, is only forgotten here and
            // is not deleted.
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
                return _NativeInstance == ((ShapeRealMapHandle)obj)._NativeInstance;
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
            // After disposal the finalizer has nothing left to do, so it is suppressed; a second
            // Dispose is harmless because the pointer is already null.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ShapeRealMapHandle()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
