namespace TELVIBEX.Occt
{
    using System; 
    using System.Runtime.InteropServices; 
 
    /// <summary>
    /// Base class for all types that wrap native classes.
    /// </summary>
    public abstract class NativeHandle7 : System.IDisposable
    {
        protected unsafe global::BSplCLib* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Deletes the native instance.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BSplCLib* native = this._NativeInstance;
            if ((native != null))
            {
                // Clears the field right after Module1.aiop, so a second call finds null and does
                // nothing.
                global::Module1.aiop(((void*)(native)));
                this._NativeInstance = ((global::BSplCLib*)(0));
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the class using a pointer to a native instance.
        /// </summary>
        public unsafe NativeHandle7(global::BSplCLib* instance, [MarshalAs(UnmanagedType.U1)] System.Boolean deleteOnFinalize)
        {
            this._NativeInstance = ((global::BSplCLib*)(0));
            this._DeleteOnFinalize = true;
            // A null pointer is accepted as given, and IsDisposed then reports true at once.
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Initializes a new instance of the class without initializing a native instance.
        /// </summary>
        public unsafe NativeHandle7(InitMode init)
        {
            this._NativeInstance = ((global::BSplCLib*)(0));
            this._DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            // A wrapper whose pointer is already null skips release entirely.
            if (!((bool)(this is null) || (IntPtr.Zero == ((IntPtr)(this._NativeInstance)))))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                // Cleared even when the object is not owned, so the wrapper stops referring to it
                // after Dispose.
                this._NativeInstance = ((global::BSplCLib*)(0));
            }
        }

        /// <summary>
        /// True if the native instance is uninitialized.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe System.Boolean IsDisposed()
        {
            return ((bool)(this is null) || (IntPtr.Zero == ((IntPtr)(this._NativeInstance))));
        }

        /// <summary>
        /// Determines if two objects are equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe System.Boolean Equals(System.Object obj)
        {
            // Accepts obj of this wrapper's type or a subclass, so a base and a derived wrapper
            // can compare differently by direction; null gives false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((global::BSplCLib*)(this._NativeInstance) == ((NativeHandle7)(obj))._NativeInstance);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the hash code of the object.
        /// </summary>
        public override unsafe System.Int32 GetHashCode()
        {
            // Hashes the pointer value, so wrappers that Equals treats as equal hash alike.
            return ((int)(this._NativeInstance));
        }
        
        /// <summary>
        /// The disposing flag is not used; release is the same either way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] System.Boolean disposing)
        {
            this.ReleaseNativeInstance();
        }
        
        ~NativeHandle7()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// The only mode leaves the pointer null with ownership set to true.
        /// </summary>
        public enum InitMode
        {
            Uninitialized = 0x0
        }

    }
}
