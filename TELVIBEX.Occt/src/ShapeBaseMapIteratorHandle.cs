/*
 * Owns or borrows a pointer to a native shape sequence iterator, and frees it through
 * Module1.delete when it owns it. Dispose and the finalizer both reach ReleaseNativeInstance,
 * which deletes only if _DeleteOnFinalize is set and then nulls the pointer, so a second release
 * returns at once. Equals and GetHashCode compare the raw pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract class ShapeBaseMapIteratorHandle : IDisposable
    {
        protected unsafe NativeShapeSequence.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeBaseMapIteratorHandle(NativeShapeSequence.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public ShapeBaseMapIteratorHandle(InitMode init)
        {
        }

        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is copied to a local so the null test and the delete act on one value;
            // nulling the field afterward keeps a later call from deleting twice.
            NativeShapeSequence.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete(instance, 8u);
                _NativeInstance = null;
            }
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
                return _NativeInstance == ((ShapeBaseMapIteratorHandle)obj)._NativeInstance;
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
            // The finalizer is suppressed because the native object has already been released;
            // KeepAlive keeps the wrapper reachable until that release has finished.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ShapeBaseMapIteratorHandle()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
