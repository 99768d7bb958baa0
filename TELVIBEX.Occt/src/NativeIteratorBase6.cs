using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Holds a native iterator pointer that is either owned or borrowed, depending on
    /// deleteOnFinalize.
    /// </summary>
    public unsafe abstract class NativeIteratorBase6 : IDisposable
    {
        protected global::NativeObject2.Iterator* _NativeInstance;

        protected virtual void DeleteInstance()
        {
            // Copying to a local, freeing it and then clearing the field makes a repeated call do
            // nothing.
            global::NativeObject2.Iterator* tempVar = _NativeInstance;
            if (tempVar != null)
            {
                Module1.delete(tempVar, 8);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// With deleteOnFinalize false the iterator belongs to someone else, and Finalize only
        /// clears the pointer.
        /// </summary>
        public NativeIteratorBase6(global::NativeObject2.Iterator* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeIteratorBase6()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // Deletion happens at most once, and afterwards IsDisposed reports true. The disposing
            // argument is not used.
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
            // Null or a foreign type gives false. Otherwise two wrappers are equal when they hold
            // the same native iterator.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeIteratorBase6)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Keeps only the low 32 bits of the pointer in a 64-bit process, which stays
            // consistent with Equals.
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
            // Repeated Dispose calls are harmless, because Finalize sees the pointer already null.
            Dispose(true);
            // This object will be cleaned up by the Dispose method, therefore you should call 
            // GC.SupressFinalize to take this object off the finalization queue 
            // and prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

        //!@endcond END_CODE_DOCUMENTATION, PROCESSING_SPECIFICALLY_EXCLUDED

        protected enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
