namespace TELVIBEX.Occt
{
    using System;

    /// <summary>
    /// The base class for all native wrappers
    /// </summary>
    public abstract class NativeCollectionIterator : System.IDisposable
    {

        /// <summary>
        /// The native instance
        /// </summary>
        protected unsafe CollectionListHandle.Iterator* _NativeInstance;

        /// <summary>
        /// Whether to delete on finalization
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Deletes the underlying native instance, freeing its resources
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            // The pointer is read once, so the null test and the delete see the same value.
            System.IntPtr instance = (System.IntPtr)_NativeInstance;
            if ((System.IntPtr)instance != ((System.IntPtr)0))
            {
                // This block is deleted with size 16, unlike the 8 used by the other iterator
                // wrappers. Keep the size in step with the native iterator. The pointer is cleared
                // right after, so a second call frees nothing.
                global::Module1.delete((void*)instance, 16u);
                _NativeInstance = ((CollectionListHandle.Iterator*)0);
            }
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeCollectionIterator(CollectionListHandle.Iterator* instance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            // The arguments overwrite the defaults. With deleteOnFinalize false, this wrapper
            // never frees the iterator.
            _NativeInstance = ((CollectionListHandle.Iterator*)0);
            _DeleteOnFinalize = (bool)(true);
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        private unsafe void 
        ReleaseNativeInstance()
        {
            // The pointer is reset even when deletion is skipped, so IsDisposed becomes true and
            // later calls are no-ops.
            if ((this != null) && ((System.IntPtr)_NativeInstance != ((System.IntPtr)((void*)0))))
            {
                if ((bool)_DeleteOnFinalize)
                    
                    DeleteInstance();
                _NativeInstance = ((CollectionListHandle.Iterator*)0);
            }
        }

        /// <summary>
        /// Gets whether this object has been disposed
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // Returns true for a null pointer, so objects made with InitMode.Uninitialized count
            // as disposed.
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
                return (bool)((System.IntPtr)_NativeInstance == (System.IntPtr)((NativeCollectionIterator)obj)._NativeInstance);
            }
            return (bool)(false);
        }

        public override unsafe int GetHashCode()
        {
            // The hash is the pointer cut to int, so it changes to zero after disposal.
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
            // The native iterator is released before finalization is suppressed.
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        ~NativeCollectionIterator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Constructor called by derived classes
        /// </summary>
        public unsafe NativeCollectionIterator(InitMode init)
        {
            // No native iterator is created; the pointer stays null until a derived class sets it.
            _NativeInstance = ((CollectionListHandle.Iterator*)0);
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
