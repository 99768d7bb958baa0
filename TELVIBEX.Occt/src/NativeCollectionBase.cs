namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// The base class for all native wrappers
    /// </summary>
    public abstract partial class NativeCollectionBase : System.IDisposable
    {

        /// <summary>
        /// The native instance
        /// </summary>
        protected unsafe CollectionListHandle* _NativeInstance;

        /// <summary>
        /// Whether to delete on finalization
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeCollectionBase(CollectionListHandle* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // Defaults are written first, then replaced by the arguments. A false flag leaves
            // freeing to the native owner.
            _NativeInstance = ((CollectionListHandle*)0);
            _DeleteOnFinalize = (bool)(true);
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void 
        ReleaseNativeInstance()
        {
            // Deletion happens only when the flag is set, but the pointer is cleared either way,
            // so a second Dispose does nothing.
            if ((this != null) && ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))))
            {
                if ((bool)_DeleteOnFinalize)
                    
                    DeleteInstance();
                _NativeInstance = ((CollectionListHandle*)0);
            }
        }

        /// <summary>
        /// Gets whether this object has been disposed
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true when the pointer is null, including objects constructed with
            // InitMode.Uninitialized.
            return (bool)(((this != null) ? ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))) : ((bool)(false))) ? ((bool)(false)) : ((bool)(true)));
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Wrappers are equal when they are of this type or a subtype and share the native
            // pointer. Null is never equal.
            if (GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (bool)((System.IntPtr)_NativeInstance == (System.IntPtr)((NativeCollectionBase)obj)._NativeInstance);
            }
            return (bool)(false);
        }

        public override unsafe int GetHashCode()
        {
            // The hash truncates the pointer to int and falls to zero after disposal.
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
            // Native release happens before finalization is suppressed.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        ~NativeCollectionBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeCollectionBase(InitMode init)
        {
            // Creates no native instance. The wrapper reads as disposed until one is assigned.
            _NativeInstance = ((CollectionListHandle*)0);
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
