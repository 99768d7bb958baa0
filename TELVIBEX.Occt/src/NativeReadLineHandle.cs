/*
 * Manages the lifetime of a native Standard_ReadLineBuffer pointer. The constructors record the
 * pointer and an ownership flag. Dispose and the finalizer both lead to DisposeInstance, which
 * calls DeleteInstance only when the flag is set and always clears the pointer, so repeated
 * disposal does nothing. Equality and hash codes follow the pointer address.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeReadLineHandle : IDisposable
    {
        /// <summary>
        /// Becomes null once disposed, which is what IsDisposed tests.
        /// </summary>
        protected global::Standard_ReadLineBuffer* _NativeInstance;
        /// <summary>
        /// False for borrowed objects, so disposal leaves the native memory in place.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Initialize native instance
        /// </summary>
        public NativeReadLineHandle(global::Standard_ReadLineBuffer* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
            
        }
        
        /// <summary>
        /// For derived classes initialize native instance (for cases when it is required to not call constructor)
        /// </summary>
        /// <param name="init">Ignored</param>
        public NativeReadLineHandle(InitMode init)
        {
            // For derived classes that assign the pointer themselves; until then the wrapper
            // counts as disposed.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~NativeReadLineHandle()
        {
            DisposeInstance();
        }

        /// <summary>
        /// Clearing the pointer after the delete makes repeat calls from Dispose and the finalizer
        /// harmless.
        /// </summary>
        unsafe private void DisposeInstance()
        {
            if (this != null && _NativeInstance != null)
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
            unsafe
            {
                return (this == null || _NativeInstance == null);
            }
        }

        public override bool Equals(object obj)
        {
            unsafe
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    // Two wrappers are equal when they hold the same address and obj is of this
                    // object's runtime type or derived from it.
                    return (IntPtr)_NativeInstance == (IntPtr)(((NativeReadLineHandle)obj)._NativeInstance);
                }
                return false;
            }
        }
        
        public override int GetHashCode()
        {
            unsafe
            {
                // Wrappers of the same native object get the same hash; a disposed one gets 0.
                return (int)_NativeInstance;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both explicit disposal and finalization take this path, whatever the flag's value.
            DisposeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Finalization is no longer needed once the pointer has been handled.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
