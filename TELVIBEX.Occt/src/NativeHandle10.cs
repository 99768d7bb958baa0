/*
 * Ties the lifetime of a native Standard_MMgrRoot pointer to a managed object. A constructor sets
 * the pointer. Dispose and the finalizer both end in DisposeInstance, which calls DeleteInstance
 * only when the wrapper owns the pointer and then sets it to null, so any later call does nothing.
 * Equals and GetHashCode follow the pointer address, so two wrappers of one native object compare
 * equal.
 */
using System;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeHandle10 : IDisposable
    {
        /// <summary>
        /// Null after disposal; IsDisposed and GetHashCode depend on this.
        /// </summary>
        protected global::Standard_MMgrRoot* _NativeInstance;
        /// <summary>
        /// True when the wrapper owns the pointer; when false, disposal only forgets the pointer
        /// and leaves the native object in place.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Initialize native instance
        /// </summary>
        public NativeHandle10(global::Standard_MMgrRoot* instance, bool deleteOnFinalize)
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
        public NativeHandle10(InitMode init)
        {
            // Leaves the pointer null, so the object reports itself disposed until a derived class
            // stores a pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~NativeHandle10()
        {
            DisposeInstance();
        }

        /// <summary>
        /// Calling this again is harmless: once the pointer is null the body is skipped.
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

        /// <summary>
        /// obj must be of this object's runtime type or a type derived from it; a null obj gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            unsafe
            {
                if (GetType().IsInstanceOfType(obj))
                {
                    GC.KeepAlive(this);
                    return (IntPtr)_NativeInstance == (IntPtr)(((NativeHandle10)obj)._NativeInstance);
                }
                return false;
            }
        }
        
        /// <summary>
        /// The hash comes from the pointer address, so equal pointers hash alike; a disposed
        /// wrapper hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            unsafe
            {
                return (int)_NativeInstance;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            DisposeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Disposal is already done, so the finalizer is taken off the queue and does not
            // repeat the work.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode : int
        {
            Uninitialized = 0
        }
    }
}
