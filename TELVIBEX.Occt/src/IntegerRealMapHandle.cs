using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Abstract base class (interface) for C++ instance wrapper classes.
    /// </summary>
    public abstract unsafe partial class IntegerRealMapHandle : System.IDisposable
    {
        /// Pointer to native instance.
        protected NativeIntegerRealMap* _NativeInstance = null;

        /// Should native instance be deleted on finalization.
        protected bool _DeleteOnFinalize = false;

        public IntegerRealMapHandle(NativeIntegerRealMap* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private void Destruct()
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Performs Dispose logic if this is not already disposed.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            // After the first release the pointer is null, so further Dispose calls do nothing.
            if (((this == null) || (_NativeInstance == null)))
            {
            }
            else
            {
                // Without delete-on-finalize the wrapper only detaches, and the native map is left
                // alive.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Indicates whether this native object has been destructed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return ((this == null) || (_NativeInstance == null));
        }

        /// <summary>
        /// Returns if specified object is equal to this object.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Equality compares native addresses, so two disposed wrappers of one type are
                // equal. A null obj gives false.
                return _NativeInstance == ((IntegerRealMapHandle)(obj))._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// Gets the hash code for this proxy instance.
        /// </summary>
        public override int GetHashCode()
        {
            // In the default unchecked context a 64-bit address keeps only its low 32 bits:
            // 0x1_0000_0010 gives 16. The hash turns to 0 once disposed.
            return (int)this._NativeInstance;
        }

        /// <summary>
        /// Both branches do the same release, so the disposing flag changes nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseNativeInstance();
            }
            else
            {
                ReleaseNativeInstance();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~IntegerRealMapHandle()
        {
            Dispose(false);
        }

        public IntegerRealMapHandle(InitMode init)
        {
            _NativeInstance = null;
            // Starts empty but owning, so any pointer stored here later is deleted on release.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
