using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class ProjectOnSurfaceBase : IDisposable
    {
        /// <summary>
        /// Native pointer; null means the wrapper is disposed or was never given an object.
        /// </summary>
        protected global::ProjLib_ProjectOnSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// deleteOnFinalize decides whether disposal frees the native object; false leaves it to
        /// whoever created it.
        /// </summary>
        public ProjectOnSurfaceBase(global::ProjLib_ProjectOnSurface* instance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The pointer is cleared even when the object is not owned, so later calls see a disposed
        /// wrapper and a second Dispose does nothing.
        /// </summary>
        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // Equal only when obj has this runtime type or derives from it and wraps the same
            // native address; a null obj gives false.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ProjectOnSurfaceBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the native address cut to 32 bits, consistent with Equals.
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~ProjectOnSurfaceBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The init argument is ignored; the wrapper starts empty.
        /// </summary>
        public ProjectOnSurfaceBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    /// <summary>
    /// Projection of a 3d curve on a surface.
    /// 
    /// Advanced mathematical formulation
    /// ---------------------------------
    /// Currently, to obtain approximation of 2d curve in UV space is performed 
    /// in two ways. The first one is by using pre-sampled 2d points and by their 
    /// approximation. The second one is computation of the curves with 
    /// approximation tolerance. There can be extra U and V rotation which live 
    /// to period restrictions, seam places, poles, etc.
    /// 
    /// Remark: algorithm should be improved in order to  take into account 
    /// sampled points in case of exact 3d curves.
    /// </summary>  
    public sealed unsafe class ProjLib_ProjectOnSurface : ProjectOnSurfaceBase
    {
        /// <summary>
        /// Non-owning wrapper; disposing it never frees the native projection.
        /// </summary>
        public ProjLib_ProjectOnSurface(global::ProjLib_ProjectOnSurface* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public ProjLib_ProjectOnSurface(global::ProjLib_ProjectOnSurface* nativeInstance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::ProjLib_ProjectOnSurface* NativeInstance
        {
            get { return (global::ProjLib_ProjectOnSurface*)_NativeInstance; }
        }

        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDone()
        {
            // Reads the done flag as the byte at offset 24 instead of calling native code, so this
            // offset must match the native layout; any non-zero byte counts as done.
            var __ret = *(byte*)((nint)_NativeInstance + 24) != 0;
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
