namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// The base class for all native wrappers
    /// </summary>
    public abstract class NativeTransientIterator : System.IDisposable
    {

        /// <summary>
        /// The native instance
        /// </summary>
        protected unsafe TransientIteratorHandle* _NativeInstance;

        /// <summary>
        /// Whether to delete on finalization
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Deletes the underlying native instance, freeing its resources
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is read once, so the test and the delete agree on its value.
            System.IntPtr instance = (System.IntPtr)_NativeInstance;
            if ((System.IntPtr)instance != ((System.IntPtr)0))
            {
                global::Module1.delete((void*)instance, 8u);
                // Clearing the pointer right after the delete turns any second call into a no-op.
                _NativeInstance = ((TransientIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeTransientIterator(TransientIteratorHandle* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Defaults are written before the arguments. A false deleteOnFinalize leaves the
            // instance for its owner to free.
            _NativeInstance = ((TransientIteratorHandle*)0);
            _DeleteOnFinalize = (bool)(true);
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void 
        ReleaseNativeInstance()
        {
            // Deletion depends on the flag, but the pointer is cleared in both cases, so repeated
            // Dispose calls do nothing.
            if ((this != null) && ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))))
            {
                if ((bool)_DeleteOnFinalize)
                    
                    DeleteInstance();
                _NativeInstance = ((TransientIteratorHandle*)0);
            }
        }

        /// <summary>
        /// Gets whether this object has been disposed
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true for a null pointer, including objects created with
            // InitMode.Uninitialized.
            return (bool)(((this != null) ? ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))) : ((bool)(false))) ? ((bool)(false)) : ((bool)(true)));
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equal only to a wrapper of this type or a subtype holding the same native pointer;
            // null gives false.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (bool)((System.IntPtr)_NativeInstance == (System.IntPtr)((NativeTransientIterator)obj)._NativeInstance);
            }
            return (bool)(false);
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the pointer truncated to int, and it becomes zero once the object is
            // disposed.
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
            // The native instance is released first, then finalization is suppressed.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        ~NativeTransientIterator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeTransientIterator(InitMode init)
        {
            // No native instance is created, so the object reads as disposed until a derived class
            // assigns one.
            _NativeInstance = ((TransientIteratorHandle*)0);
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
