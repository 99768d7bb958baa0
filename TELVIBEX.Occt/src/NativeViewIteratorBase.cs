/*
 * Owns or borrows a pointer to a native view-list iterator, according to a flag, and implements
 * disposal and pointer identity for derived wrappers. Dispose and the finalizer share
 * ReleaseNativeInstance. It frees owned memory exactly once and then nulls the pointer, after
 * which IsDisposed returns true and repeated calls are no-ops.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeViewIteratorBase : IDisposable
    {
        protected NativeViewIterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeViewIteratorBase(NativeViewIterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeViewIteratorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the iterator block with the fixed argument 8u. No destructor call comes
                // first.
                NativeMethods.OperatorDelete(instance, 8u);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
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

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Matches only a same-typed wrapper holding the identical address.
                return _NativeInstance == ((NativeViewIteratorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(long)_NativeInstance;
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

        ~NativeViewIteratorBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
