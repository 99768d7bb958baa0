/*
 * Wraps a pointer to a native location with an ownership flag that decides whether releasing the
 * wrapper deletes the native object. Dispose() and the finalizer both reach ReleaseInstance
 * through Dispose(bool), which calls DeleteInstance only when owned and then nulls the pointer.
 * Equality and hashing go by the pointer's address.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe class LocationBase : IDisposable
    {
        /// <summary>
        /// Private protected, so only subclasses inside this assembly can reach the raw pointer.
        /// </summary>
        private protected global::TopLoc_Location* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            // Deletes through Module1.mhz with the argument 1 and clears the pointer.
            global::TopLoc_Location* instance = _NativeInstance;
            if (instance != null)
            {
                Module1.mhz(instance, 1u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly can hand a raw pointer to a location wrapper.
        /// </summary>
        internal LocationBase(global::TopLoc_Location* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public LocationBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~LocationBase()
        {
            Dispose(false);
        }

        private void ReleaseInstance()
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
                return _NativeInstance == ((LocationBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return unchecked((int)(nint)_NativeInstance);
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
