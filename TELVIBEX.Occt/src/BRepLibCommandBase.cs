/*
 * Wraps a native BRepLib_Command pointer with the same ownership and dispose rules as the other
 * wrapper bases. It also defines BRepLib_Command, a concrete wrapper that forwards IsDone and
 * Check to Module1. The native object is freed only through DeleteInstance and only when the
 * wrapper owns it. IsDone and Check pass the pointer to Module1 and then keep the wrapper alive
 * until the native call returns.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public abstract partial class BRepLibCommandBase : System.IDisposable
    {
        /// <summary>
        /// Chains to the InitMode constructor, so derived types start with a null pointer and
        /// ownership set to true.
        /// </summary>
        protected BRepLibCommandBase() : this(InitMode.Uninitialized) { }

        protected unsafe global::BRepLib_Command* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Unlike in BRepLibBase this constructor is public, so any code that holds a native
        /// pointer can wrap it. The first two assignments are replaced by the arguments.
        /// </summary>
        public unsafe BRepLibCommandBase(global::BRepLib_Command* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            global::BRepLib_Command* nullInstance = (global::BRepLib_Command*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public unsafe BRepLibCommandBase(InitMode init)
        {
            global::BRepLib_Command* nullInstance = (global::BRepLib_Command*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
        }

        /// <summary>
        /// The release path shared by Dispose and the finalizer. It frees through DeleteInstance
        /// only for owning wrappers, then nulls the field in either case, so repeated calls do
        /// nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_Command*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            if ((isReleased == 0))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                global::BRepLib_Command* nullInstance = (global::BRepLib_Command*)0;
                this._NativeInstance = nullInstance;
            }
        }

        /// <summary>
        /// Also returns true for a wrapper built through InitMode that never received a pointer.
        /// </summary>
        public unsafe bool IsDisposed()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_Command*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            return (isReleased != 0);
        }

        /// <summary>
        /// Equality is by native pointer among objects of this object's runtime type or a subtype;
        /// null or any other type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (this._NativeInstance == ((TELVIBEX.Occt.BRepLibCommandBase)(obj))._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            global::BRepLib_Command* instance = this._NativeInstance;
            // Keeps the low 32 bits of the pointer in a 64-bit process, and becomes 0 once the
            // pointer is released.
            return ((int)(instance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~BRepLibCommandBase()
        {
            this.Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public class BRepLib_Command : TELVIBEX.Occt.BRepLibCommandBase
    {
        /// <summary>
        /// Leaves the pointer null, so calling IsDone or Check on such an object passes a null
        /// pointer to Module1.
        /// </summary>
        protected BRepLib_Command() { }

        /// <summary>
        /// Borrows the pointer: deleteOnFinalize is false, so the native command outlives this
        /// wrapper.
        /// </summary>
        public unsafe BRepLib_Command(global::BRepLib_Command* nativeInstance) : 
                base(nativeInstance, false)
        {
        }

        public unsafe BRepLib_Command(global::BRepLib_Command* nativeInstance, bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public unsafe global::BRepLib_Command* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
        
        public unsafe bool IsDone()
        {
            // The KeepAlive after the call stops the collector from finalizing this wrapper, and
            // so freeing an owned pointer, while Module1.alif is still using it.
            bool ret = Module1.alif(this._NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe void Check()
        {
            // Uses KeepAlive for the same reason as IsDone. Check returns nothing to the caller.
            Module1.alie(this._NativeInstance);
            System.GC.KeepAlive(this);
        }
    }
}
