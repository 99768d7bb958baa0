/*
 * Wraps a native V3d pointer with an ownership flag and supplies disposal and pointer identity.
 * The finalizer and Dispose both call Dispose(bool), which releases through ReleaseNativeInstance.
 * The pointer is freed only for owning wrappers and is nulled afterwards, so IsDisposed reports
 * true and a second release does nothing.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeV3dBase : IDisposable
    {
        protected global::V3d* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeV3dBase(global::V3d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeV3dBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the memory with OperatorDelete alone, with no native destructor call
                // first.
                NativeMethods.OperatorDelete(instance);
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
                return _NativeInstance == ((NativeV3dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (int)(long)_NativeInstance;
        }

        ~NativeV3dBase()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Once disposal has finished, SuppressFinalize stops the finalizer from running the
            // same release again.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
