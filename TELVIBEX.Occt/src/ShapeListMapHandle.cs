/*
 * Holds a pointer to a native shape-to-list data map for a managed wrapper and releases it once.
 * The constructor records whether the wrapper owns the object. Dispose and the finalizer share
 * ReleaseNativeInstance, which calls DeleteInstance only for owned objects and leaves the pointer
 * null afterward.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract partial class ShapeListMapHandle : IDisposable
    {
        protected unsafe NativeShapeListDataMap* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeListMapHandle(NativeShapeListDataMap* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public ShapeListMapHandle(InitMode init)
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
                // Two wrappers are equal only when obj is an instance of this wrapper's runtime
                // type and both hold the same native pointer; a null obj fails the type test and
                // gives false.
                GC.KeepAlive(this);
                return _NativeInstance == ((ShapeListMapHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // The hash follows the pointer, so it agrees with Equals; a released wrapper hashes to
            // zero.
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

        ~ShapeListMapHandle()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
