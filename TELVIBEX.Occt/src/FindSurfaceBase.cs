/*
 * Holds one native BRepLib_FindSurface pointer and releases it through the same dispose pattern.
 * Dispose or the finalizer calls ReleaseNativeInstance, which frees the object through Module1.rsq
 * only when the wrapper owns it, then nulls the field. Unlike CheckCurveOnSurfaceBase, the pointer
 * field is protected and the pointer constructor is public.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public abstract class FindSurfaceBase : System.IDisposable
    {
        /// <summary>
        /// Null marks a released or never-initialized wrapper, and IsDisposed and
        /// ReleaseNativeInstance key on that.
        /// </summary>
        protected unsafe global::BRepLib_FindSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLib_FindSurface* nullInstance = (global::BRepLib_FindSurface*)0;
            global::BRepLib_FindSurface* instance = this._NativeInstance;
            if ((instance != nullInstance))
            {
                // Passes the pointer and 1u to Module1.rsq. Nulling the field afterwards makes a
                // repeated deletion a no-op.
                Module1.rsq(instance, 1u);
                this._NativeInstance = nullInstance;
            }
        }

        /// <summary>
        /// Public, so code outside the assembly can wrap a pointer. Passing false leaves freeing to
        /// whoever created the native object.
        /// </summary>
        public unsafe FindSurfaceBase(global::BRepLib_FindSurface* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            global::BRepLib_FindSurface* nullInstance = (global::BRepLib_FindSurface*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null with ownership true, so a later Dispose finds nothing to free.
        /// </summary>
        public unsafe FindSurfaceBase(InitMode init)
        {
            global::BRepLib_FindSurface* nullInstance = (global::BRepLib_FindSurface*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_FindSurface*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            if ((isReleased == 0))
            {
                // Only owning wrappers free the object, but all of them drop the pointer below.
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                global::BRepLib_FindSurface* nullInstance = (global::BRepLib_FindSurface*)0;
                this._NativeInstance = nullInstance;
            }
        }

        public unsafe bool IsDisposed()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_FindSurface*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            return (isReleased != 0);
        }

        public override unsafe bool Equals(object obj)
        {
            // The type test uses this object's runtime type, and equality then rests on pointer
            // identity alone.
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (this._NativeInstance == ((TELVIBEX.Occt.FindSurfaceBase)(obj))._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            global::BRepLib_FindSurface* instance = this._NativeInstance;
            // Truncates the pointer to 32 bits in a 64-bit process, and the hash becomes 0 once
            // the pointer is released.
            return ((int)(instance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize prevents a second release from the finalizer, and KeepAlive holds
            // this object until Dispose returns.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~FindSurfaceBase()
        {
            this.Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
