using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeSequenceBase6 : IDisposable
    {
        /// <summary>
        /// Null marks an uninitialized or disposed wrapper, and derived accessors read through this
        /// pointer directly.
        /// </summary>
        protected NativeColorSequence* _NativeInstance;

        /// <summary>
        /// With deleteOnFinalize false the sequence is only borrowed and is never deleted by this
        /// wrapper.
        /// </summary>
        public NativeSequenceBase6(NativeColorSequence* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceBase6()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // Deletion happens only while the pointer is set, and clearing it afterwards limits
            // DeleteInstance to one call here. The disposing flag has no effect.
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
            // Null or an unrelated type yields false. Otherwise the result is identity of the
            // native pointers.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeSequenceBase6)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Only the low 32 bits of the pointer survive in a 64-bit process, and equal wrappers
            // still hash equally.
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
            // A repeated Dispose finds the pointer null and does nothing.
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
        public NativeSequenceBase6(InitMode init)
        {
            // Starts with no native sequence, so the wrapper reports disposed until a derived
            // class sets the pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    
    }
}
