using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeContainerBase : IDisposable
    {
        /// <summary>
        /// Null marks an uninitialized or disposed wrapper, and derived classes dereference this
        /// pointer without checking.
        /// </summary>
        protected NativeContainer* _NativeInstance;

        /// <summary>
        /// Passing deleteOnFinalize false makes the wrapper borrow the container, which it then
        /// never deletes.
        /// </summary>
        public NativeContainerBase(NativeContainer* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeContainerBase()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // Clearing the pointer after the optional DeleteInstance keeps deletion to a single
            // call. Both Dispose branches pass through identically.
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
            // IsInstanceOfType is false for null, so Equals(null) returns false. Equality compares
            // native pointers only.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeContainerBase)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Keeps the low 32 bits of the pointer in a 64-bit process, and wrappers that are
            // Equal hash alike.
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
            // Repeated Dispose calls are harmless, because the second pass finds the pointer null.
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
        public NativeContainerBase(InitMode init)
        {
            // The wrapper reports disposed until a derived class stores a native container
            // pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    
    }
}
