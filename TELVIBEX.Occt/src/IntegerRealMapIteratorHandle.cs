using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Abstract base class (interface) for C++ instance wrapper classes.
    /// </summary>
    public abstract unsafe class IntegerRealMapIteratorHandle : System.IDisposable
    {
        /// Pointer to native instance.
        protected NativeIntegerRealMap.Iterator* _NativeInstance = null;

        /// Should native instance be deleted on finalization.
        protected bool _DeleteOnFinalize = false;

        protected virtual void DeleteInstance()
        {
            // Read once and cleared after the delete, so calling this again finds null and frees
            // nothing.
            NativeIntegerRealMap.Iterator* _local_self = _NativeInstance;
            if ((_local_self != null))
            {
                Module1.delete(((void*)(_local_self)), 16);
                _NativeInstance = null;
            }
        }

        public IntegerRealMapIteratorHandle(NativeIntegerRealMap.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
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
            // Once released the pointer is null, so a repeated Dispose touches no native memory.
            if (((this == null) || (_NativeInstance == null)))
            {
            }
            else
            {
                // A non-owning iterator is just detached; its native object stays in place.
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
                // Equal when both hold the same native address, including two disposed wrappers
                // (both null). A null obj gives false.
                return _NativeInstance == ((IntegerRealMapIteratorHandle)(obj))._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// Gets the hash code for this proxy instance.
        /// </summary>
        public override int GetHashCode()
        {
            // In the default unchecked context a 64-bit address is cut to its low 32 bits:
            // 0x1_0000_0010 gives 16. Disposal changes it to 0.
            return (int)this._NativeInstance;
        }

        /// <summary>
        /// Both branches release identically, so the disposing flag has no effect.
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

        ~IntegerRealMapIteratorHandle()
        {
            Dispose(false);
        }

        public IntegerRealMapIteratorHandle(InitMode init)
        {
            _NativeInstance = null;
            // Starts null but owning, so a pointer stored later is deleted on release.
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
