using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeValueBase2 : IDisposable
    {
        protected NativeTrackedPoseArray2* _NativeInstance;

        /// <summary>
        /// A false deleteOnFinalize leaves the native object to its owner, and disposal then only
        /// forgets the pointer.
        /// </summary>
        public NativeValueBase2(NativeTrackedPoseArray2* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeValueBase2()
        {
            Dispose(false);
        }

        private void Finalize(Boolean disposing)
        {
            // Deletion runs only while the pointer is non-null, and clearing it afterwards
            // prevents a second delete. The disposing flag is ignored.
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
            // Returns false for null or an unrelated type. Otherwise it compares native pointers,
            // not contents.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeValueBase2)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() // override Equals() and GetHashCode() methods for value type semantics
        {
            // Drops the high half of the pointer in a 64-bit process, which still agrees with
            // Equals.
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
            // Calling Dispose again is a no-op, because the pointer is already null.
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
