/*
 * Owns or borrows a pointer to a native touch record, according to a flag, and implements disposal
 * and pointer identity for derived wrappers. Dispose and the finalizer meet in
 * ReleaseNativeInstance. It deletes the record only when owned, then sets the pointer to null, so
 * IsDisposed turns true and any later release returns at once.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class NativeTouchBase : IDisposable
    {
        protected global::Aspect_Touch* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeTouchBase(global::Aspect_Touch* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeTouchBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        protected virtual void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                // Frees the record with the fixed argument 40u. No destructor call precedes it.
                NativeMethods.OperatorDelete(instance, 40u);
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
                // Requires obj to be of this object's runtime type or a subtype. A base-typed obj
                // compared against a derived instance returns false.
                return _NativeInstance == ((NativeTouchBase)obj)._NativeInstance;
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

        ~NativeTouchBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
