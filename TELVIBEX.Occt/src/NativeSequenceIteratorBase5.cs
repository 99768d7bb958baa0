using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Holds a native sequence iterator pointer, owned or borrowed according to deleteOnFinalize.
    /// </summary>
    public unsafe abstract class NativeSequenceIteratorBase5 : IDisposable
    {
        protected NativeColorSequence.Iterator* _NativeInstance;

        protected virtual void DeleteInstance()
        {
            // Copying to a local, passing it with 8 to Module1.delete and then clearing the field
            // makes later calls do nothing.
            NativeColorSequence.Iterator* tempVar = _NativeInstance;
            if (tempVar != null)
            {
                Module1.delete(tempVar, 8);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// A false deleteOnFinalize leaves the iterator to its owner, and Finalize then only clears
        /// the pointer.
        /// </summary>
        public NativeSequenceIteratorBase5(NativeColorSequence.Iterator* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSequenceIteratorBase5()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // The deletion runs at most once from here, and afterwards IsDisposed is true. The
            // disposing argument is not used.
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
            // Null or a foreign type gives false. Otherwise equal means the same native iterator
            // pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeSequenceIteratorBase5)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Truncates the pointer to 32 bits in a 64-bit process, which stays consistent with
            // the base Equals.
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
            // Dispose can be called repeatedly, because only the first call finds a non-null
            // pointer.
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
        public NativeSequenceIteratorBase5(InitMode init)
        {
            // The wrapper starts empty and reports disposed until a derived class assigns a native
            // iterator.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
