/*
 * Manages the lifetime of a native iterator over a shape-to-list data map. A wrapper built with
 * deleteOnFinalize true frees the iterator through Module1.delete on Dispose or finalization;
 * otherwise a release only drops the pointer. Whichever path runs first leaves _NativeInstance
 * null, which IsDisposed reports and which makes every later release do nothing.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract class ShapeListMapIteratorHandle : IDisposable
    {
        protected unsafe NativeShapeListDataMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        public unsafe ShapeListMapIteratorHandle(NativeShapeListDataMap.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds a wrapper whose pointer is null, so it counts as disposed and has nothing to
        /// free.
        /// </summary>
        public ShapeListMapIteratorHandle(InitMode init)
        {
        }

        protected virtual unsafe void DeleteInstance()
        {
            NativeShapeListDataMap.Iterator* instance = _NativeInstance;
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
            // Null is the only disposed state, so this is true both for an InitMode-built wrapper
            // and for a released one.
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ShapeListMapIteratorHandle)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)_NativeInstance;
        }

        /// <summary>
        /// The disposing flag is not consulted: explicit disposal and finalization release the
        /// native iterator the same way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        ~ShapeListMapIteratorHandle()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
