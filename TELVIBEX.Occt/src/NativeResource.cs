namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// The base class for all native wrappers
    /// </summary>
    public abstract class NativeResource : System.IDisposable
    {

        /// <summary>
        /// The native instance
        /// </summary>
        protected unsafe RealIteratorHandle* _NativeInstance;

        /// <summary>
        /// Whether to delete on finalization
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Deletes the underlying native instance, freeing its resources
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is read once; the null test stops a second call from deleting again.
            System.IntPtr instance = (System.IntPtr)_NativeInstance;
            if ((System.IntPtr)instance != ((System.IntPtr)0))
            {
                global::Module1.delete((void*)instance, 8u);
                // Clearing the pointer after the delete makes a repeated call a no-op.
                _NativeInstance = ((RealIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeResource(RealIteratorHandle* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The caller's flag is stored last. When it is false, the native instance is left for
            // its owner to free.
            _NativeInstance = ((RealIteratorHandle*)0);
            _DeleteOnFinalize = (bool)(true);
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void 
        ReleaseNativeInstance()
        {
            // The pointer is reset whether or not deletion ran, so after Dispose the wrapper no
            // longer touches native memory.
            if ((this != null) && ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))))
            {
                if ((bool)_DeleteOnFinalize)
                    
                    DeleteInstance();
                _NativeInstance = ((RealIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Gets whether this object has been disposed
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true for a null pointer, so an object made with InitMode.Uninitialized
            // counts as disposed.
            return (bool)(((this != null) ? ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))) : ((bool)(false))) ? ((bool)(false)) : ((bool)(true)));
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equality is by native pointer among wrappers of this type or a subtype. Any other
            // object, or null, gives false.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (bool)((System.IntPtr)_NativeInstance == (System.IntPtr)((NativeResource)obj)._NativeInstance);
            }
            return (bool)(false);
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the pointer cut to int, so it becomes zero once the wrapper is disposed.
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
            // Native memory is released before the GC is told to skip finalization.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        ~NativeResource()
        {
            Dispose(false);
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeResource(InitMode init)
        {
            // No native instance is created. The pointer stays null until a derived class sets it.
            _NativeInstance = ((RealIteratorHandle*)0);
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
