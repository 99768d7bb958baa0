using System;
using System.Runtime.ConstrainedExecution;

namespace TELVIBEX.Occt
{
    public unsafe abstract partial class NativeObjectBase8 : IDisposable
    {
        /// <summary>
        /// Null means uninitialized or already disposed, and IsDisposed tests exactly this.
        /// </summary>
        protected NativeObject2* _NativeInstance;

        /// <summary>
        /// With deleteOnFinalize false the wrapper only borrows the native instance and never
        /// deletes it.
        /// </summary>
        public NativeObjectBase8(NativeObject2* instance, Boolean deleteOnFinalize = true)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeObjectBase8()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose and the finalizer end here, and the disposing flag changes nothing.
        /// Clearing the pointer afterwards means DeleteInstance runs at most once on this path.
        /// </summary>
        private void Finalize(Boolean disposing)
        {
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

        public override Boolean Equals(Object obj) 
        {
            // A null obj or one of an unrelated type gives false. Otherwise equality means both
            // wrappers hold the same native pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (_NativeInstance == ((NativeObjectBase8)obj)._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        public override Int32 GetHashCode() 
        {
            // Casting the pointer to Int32 drops the high bits in a 64-bit process. Wrappers that
            // are Equal still hash alike.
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
            // A second Dispose does nothing, because Finalize finds the pointer already null.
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
        public NativeObjectBase8(InitMode init)
        {
            // The wrapper reports itself disposed until a derived class stores a native pointer.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    
    }
}
