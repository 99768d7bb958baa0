/*
 * Owns or borrows a native iterator over a shape-to-real data map and frees it at most once.
 * Dispose and the finalizer both call ReleaseNativeInstance, which deletes through DeleteInstance
 * when the wrapper owns the iterator and then nulls the pointer. Derived iterators read and
 * advance through _NativeInstance, so they must not be used after release.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract class ShapeRealMapIteratorHandle : IDisposable
    {
        protected unsafe NativeShapeRealMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeRealMapIteratorHandle(NativeShapeRealMap.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public ShapeRealMapIteratorHandle(InitMode init)
        {
        }

        /// <summary>
        /// This is virtual, so a derived iterator can replace how the native object is freed; this
        /// version passes the pointer to Module1.delete and clears the field.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            NativeShapeRealMap.Iterator* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.delete(instance, 16u);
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
                // Keeps this wrapper, and so its native iterator, from being finalized while the
                // pointers are compared.
                GC.KeepAlive(this);
                return _NativeInstance == ((ShapeRealMapIteratorHandle)obj)._NativeInstance;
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

        ~ShapeRealMapIteratorHandle()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
