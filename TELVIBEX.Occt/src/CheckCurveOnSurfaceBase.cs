/*
 * Holds one BRepLib_CheckCurveOnSurface pointer with an ownership flag and ties its lifetime to
 * Dispose or the finalizer. Release always clears the field, but passes the object to
 * DeleteInstance, and so to Module1.rsr, only when the wrapper owns it. Equality and hashing are
 * by that pointer.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public abstract class CheckCurveOnSurfaceBase : System.IDisposable
    {
        /// <summary>
        /// private protected, so only derived classes in this assembly can reach the pointer.
        /// BRepLib_CheckCurveOnSurface reads fields through it at fixed offsets.
        /// </summary>
        private protected unsafe global::BRepLib_CheckCurveOnSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLib_CheckCurveOnSurface* nullInstance = (global::BRepLib_CheckCurveOnSurface*)0;
            global::BRepLib_CheckCurveOnSurface* instance = this._NativeInstance;
            if ((instance != nullInstance))
            {
                // Hands the pointer to Module1.rsr with 1u, then clears the field so that no later
                // call can free it again.
                Module1.rsr(instance, 1u);
                this._NativeInstance = nullInstance;
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly can wrap an existing pointer. The first two
        /// assignments are replaced by the arguments.
        /// </summary>
        internal unsafe CheckCurveOnSurfaceBase(global::BRepLib_CheckCurveOnSurface* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            global::BRepLib_CheckCurveOnSurface* nullInstance = (global::BRepLib_CheckCurveOnSurface*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper with a null pointer: IsDisposed reports true, and any getter in
        /// the derived class would read memory near address zero.
        /// </summary>
        public unsafe CheckCurveOnSurfaceBase(InitMode init)
        {
            global::BRepLib_CheckCurveOnSurface* nullInstance = (global::BRepLib_CheckCurveOnSurface*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_CheckCurveOnSurface*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            if ((isReleased == 0))
            {
                // Ownership decides only whether the object is freed; the field is nulled in
                // either case.
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                global::BRepLib_CheckCurveOnSurface* nullInstance = (global::BRepLib_CheckCurveOnSurface*)0;
                this._NativeInstance = nullInstance;
            }
        }

        public unsafe bool IsDisposed()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_CheckCurveOnSurface*)0))))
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
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                // Compares native pointers, so two wrappers around the same checker are equal even
                // when only one of them owns it.
                return (this._NativeInstance == ((TELVIBEX.Occt.CheckCurveOnSurfaceBase)(obj))._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            global::BRepLib_CheckCurveOnSurface* instance = this._NativeInstance;
            // Keeps the low 32 bits of the pointer in a 64-bit process, and becomes 0 after
            // release.
            return ((int)(instance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // Releases first, then suppresses the finalizer so the release path does not run a
            // second time.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// The finalizer path, which releases owning wrappers that were never disposed.
        /// </summary>
        ~CheckCurveOnSurfaceBase()
        {
            this.Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
