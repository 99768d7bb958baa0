/*
 * Holds a native window input listener pointer plus an ownership flag and supplies disposal and
 * pointer identity to derived wrappers. Dispose and the finalizer both reach
 * ReleaseNativeInstance. It calls DeleteInstance only for owning wrappers, then clears the pointer
 * so later calls do nothing.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeInputListenerBase : IDisposable
    {
        /// <summary>
        /// The protected parameterless constructor goes through InitMode, leaving the wrapper
        /// unbound but marked as owning.
        /// </summary>
        protected NativeInputListenerBase() : this(InitMode.Uninitialized) { }

        protected global::Aspect_WindowInputListener* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public NativeInputListenerBase(global::Aspect_WindowInputListener* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public NativeInputListenerBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    // This is the only place freeing happens, and only when the wrapper was
                    // created as owning.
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
                return _NativeInstance == ((NativeInputListenerBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Truncates the address to its low 32 bits, so equal pointers hash equally but
            // different pointers may collide.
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

        ~NativeInputListenerBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }
    }
}
