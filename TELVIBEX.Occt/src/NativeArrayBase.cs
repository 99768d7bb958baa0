using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeArrayBase : IDisposable
    {
        /// <summary>
        /// Null marks an uninitialized or disposed wrapper, and every accessor in derived classes
        /// dereferences this pointer.
        /// </summary>
        protected NativeTrackedPoseArray* _NativeInstance;

        /// <summary>
        /// Passing deleteOnFinalize false makes the wrapper a borrower that never deletes the
        /// array.
        /// </summary>
        public NativeArrayBase(NativeTrackedPoseArray* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeArrayBase()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // The guard plus clearing the pointer means DeleteInstance is called at most once from
            // here. Both branches of Dispose pass through unchanged.
            if (IsDisposed() == false)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }

                _NativeInstance = null;
            }
        }

        public Boolean IsDisposed()
        {
            return this == null || _NativeInstance == (void*) 0;
        }

        protected bool _DeleteOnFinalize;

        public override Boolean Equals(Object obj) // override Equals() and GetHashCode() methods for value type semantics
        {
            // IsInstanceOfType returns false for null, so Equals(null) is false. Identity is
            // decided by the native pointer alone.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeArrayBase)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Truncates the pointer to 32 bits in a 64-bit process. Equal wrappers share a pointer
            // and therefore a hash.
            return (Int32)_NativeInstance;
        }

        // The Dispose(bool) is just an internal implementation detail, don't expose
        // it into public API as it may lead to confusion, if called explicitly
        // and cause troubles. To emphasize it is internal, it has been made protected.
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Dispose managed resources
                Finalize(disposing);
            }
            else
            {
                // Dispose unmanaged resources
                Finalize(disposing);
            }
        }

        //!@cond START_CODE_DOCUMENTATION, PROCESSING_SPECIFICALLY_EXCLUDED

        public void Dispose()
        {
            // Safe to call twice, because the second pass finds a null pointer and skips deletion.
            Dispose(true);
            // This object will be cleaned up by the Dispose method, therefore you should call 
            // GC.SupressFinalize to take this object off the finalization queue 
            // and prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

        //!@endcond END_CODE_DOCUMENTATION, PROCESSING_SPECIFICALLY_EXCLUDED
        
        /// <param name='init'>
        ///  Intializes the internal data for derived classes, maybe a bogus instance will be created that must be initialized later. Can be one of the following:, MemberItem.Uninitialized
        /// </param>
        public NativeArrayBase(InitMode init)
        {
            // Leaves the wrapper empty and reported as disposed until a derived class assigns
            // _NativeInstance.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    
    }
}
