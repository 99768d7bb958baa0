/*
 * Holds the pointer to a native elementary-surface-to-BSpline converter and a flag saying whether
 * this object must free it. The parameterless and InitMode constructors leave the pointer null for
 * derived wrappers. The pointer constructor adopts an existing object. Dispose and the finalizer
 * both call DisposeNative, which destroys and deallocates owned objects through DeleteInstance
 * before clearing the pointer. Equals and GetHashCode work from the native address.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public abstract unsafe class ElementarySurfaceBase : IDisposable
    {
        /// <summary>
        /// Lets derived wrappers be built without arguments; it chains to the Uninitialized
        /// constructor and so starts with a null pointer.
        /// </summary>
        protected ElementarySurfaceBase() : this(InitMode.Uninitialized) { }

        protected global::Convert_ElementarySurfaceToBSplineSurface* _NativeInstance;

        /// <summary>
        /// True means disposal destroys and deallocates the native object; false means it only
        /// drops the pointer.
        /// </summary>
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::Convert_ElementarySurfaceToBSplineSurface* __inst = this._NativeInstance;
            if (__inst != null)
            {
                // Destroy comes before deallocate so teardown runs while the memory is still
                // allocated.
                global::Module1.Convert_ElementarySurfaceToBSplineSurface_Destroy(__inst);
                global::Module1.deallocate((void*)__inst);
                this._NativeInstance = null;
            }
        }

        public unsafe ElementarySurfaceBase(global::Convert_ElementarySurfaceToBSplineSurface* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// The argument is not read; the wrapper is left empty and IsDisposed returns true.
        /// </summary>
        public unsafe ElementarySurfaceBase(InitMode init)
        {
            this._NativeInstance = null;
            this._DeleteOnFinalize = true;
        }

        private unsafe void DisposeNative()
        {
            // Because the pointer is nulled after the first pass, later Dispose or finalizer calls
            // skip the release.
            if (!ReferenceEquals(this, null) && this._NativeInstance != null)
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return ReferenceEquals(this, null) || this._NativeInstance == null;
        }

        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (!(this.GetType().IsInstanceOfType(obj)))
            {
                return false;
            }
            GC.KeepAlive(this);
            // Equal exactly when both wrappers refer to the same native address, whichever one
            // owns it.
            return (((IntPtr)(this._NativeInstance)) == ((IntPtr)(((ElementarySurfaceBase)(obj))._NativeInstance)));
        }

        public override unsafe int GetHashCode()
        {
            return ((int)(this._NativeInstance));
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            this.DisposeNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ElementarySurfaceBase()
        {
            // Finalization goes through the same release path as Dispose, so an owned object is
            // freed even if Dispose was skipped.
            Dispose(false);
        }
    }
}
