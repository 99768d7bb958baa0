namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// The base class for all native wrappers
    /// </summary>
    public abstract class NativeObject2 : System.IDisposable
    {

        /// <summary>
        /// The native instance
        /// </summary>
        protected unsafe AsciiStringIteratorHandle* _NativeInstance;

        /// <summary>
        /// Whether to delete on finalization
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Deletes the underlying native instance, freeing its resources
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is read once, so the null test and the delete use the same value.
            System.IntPtr instance = (System.IntPtr)_NativeInstance;
            if ((System.IntPtr)instance != ((System.IntPtr)0))
            {
                // The pointer is cleared right after the delete, so a repeated call finds null and
                // frees nothing a second time.
                global::Module1.delete((void*)instance, 8u);
                _NativeInstance = ((AsciiStringIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeObject2(AsciiStringIteratorHandle* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Defaults are written first and then replaced by the arguments. With deleteOnFinalize
            // false, this wrapper never frees the instance it was given.
            _NativeInstance = ((AsciiStringIteratorHandle*)0);
            _DeleteOnFinalize = (bool)(true);
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void 
        ReleaseNativeInstance()
        {
            // The pointer is cleared even when deletion is off. After that IsDisposed returns true
            // and later calls do nothing.
            if ((this != null) && ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))))
            {
                if ((bool)_DeleteOnFinalize)
                    
                    DeleteInstance();
                _NativeInstance = ((AsciiStringIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Gets whether this object has been disposed
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true whenever the pointer is null, which includes objects built with
            // InitMode.Uninitialized.
            return (bool)(((this != null) ? ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))) : ((bool)(false))) ? ((bool)(false)) : ((bool)(true)));
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Only an instance of this runtime type or a subtype can compare equal, and null gives
            // false. Two wrappers are equal when they hold the same native pointer.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (bool)((System.IntPtr)_NativeInstance == (System.IntPtr)((NativeObject2)obj)._NativeInstance);
            }
            return (bool)(false);
        }

        public override unsafe int GetHashCode()
        {
            // The hash follows the pointer, so it drops to zero once the object is disposed. Do
            // not keep wrappers as dictionary keys across disposal.
            return ((int)(nint)_NativeInstance);
        }

        /// <summary>
        /// disposes this object
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// disposes this object
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) runs first, then SuppressFinalize, so the GC does no finalization work
            // for an object already released.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// finalizes this object
        /// </summary>
        ~NativeObject2()
        {
            Dispose(false);
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeObject2(InitMode init)
        {
            // The pointer is left null. A derived class must assign it, or the object reports
            // itself disposed.
            _NativeInstance = ((AsciiStringIteratorHandle*)0);
            _DeleteOnFinalize = (bool)(true);
        }
        /// <summary>
        /// Enumeration controlling initialization for derived classes
        /// </summary>
        public enum InitMode
        {
            /// <summary>
            /// No internal instances are created
            /// </summary>
            Uninitialized = 0
        }
    }
}
