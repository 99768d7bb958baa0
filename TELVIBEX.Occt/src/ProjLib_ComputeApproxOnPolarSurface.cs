using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe class ComputeApproxOnPolarSurfaceBase : IDisposable
    {
        /// <summary>
        /// Native pointer; null means the wrapper is disposed or was never given an object.
        /// </summary>
        protected global::ProjLib_ComputeApproxOnPolarSurface* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees through the native delete entry, then clears the pointer so the object cannot be
        /// freed twice.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::ProjLib_ComputeApproxOnPolarSurface* __instance = _NativeInstance;
            if (__instance != null)
            {
                Methods.ProjLib_ComputeApproxOnPolarSurface_Delete(__instance, 1u);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// deleteOnFinalize decides whether disposal frees the native object; false leaves it to
        /// whoever created it.
        /// </summary>
        public ComputeApproxOnPolarSurfaceBase(global::ProjLib_ComputeApproxOnPolarSurface* instance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The pointer is cleared even when the object is not owned, so a second Dispose does
        /// nothing.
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
                return _NativeInstance == ((ComputeApproxOnPolarSurfaceBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the native address cut to 32 bits, so equal wrappers hash alike.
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

        ~ComputeApproxOnPolarSurfaceBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The init argument is ignored; the wrapper starts empty and reports IsDisposed.
        /// </summary>
        public ComputeApproxOnPolarSurfaceBase(InitMode init)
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
    /// The class is used when the exact number of points is not known in advance.
    /// 
    /// Algorithm criterion
    /// -------------------
    /// Approximation is done on a criterion presented to following:
    /// |C(t) - S(u(t), v(t))| < epsilon
    /// Here : - t is a parameter of 3d curve C
    ///        - u, v are parameters on a surface S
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
    public sealed unsafe class ProjLib_ComputeApproxOnPolarSurface : ComputeApproxOnPolarSurfaceBase
    {
        /// <summary>
        /// Non-owning wrapper; disposing it never frees the native algorithm.
        /// </summary>
        public ProjLib_ComputeApproxOnPolarSurface(global::ProjLib_ComputeApproxOnPolarSurface* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public ProjLib_ComputeApproxOnPolarSurface(global::ProjLib_ComputeApproxOnPolarSurface* nativeInstance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::ProjLib_ComputeApproxOnPolarSurface* NativeInstance
        {
            get { return (global::ProjLib_ComputeApproxOnPolarSurface*)(IntPtr)_NativeInstance; }
        }

        /// <summary>
        /// Sets approximation degrees.
        /// theDegMin       is minimal approximation degree.
        /// theDegMax       is maximal approximation degree.
        /// Methodes of this class are usefull in virtual user class
        /// to allocate memory.
        /// </summary>  
        public void SetDegree(int theDegMin, int theDegMax)
        {
            // Both degrees are passed unchanged, with no check here on their order.
            Methods.ProjLib_ComputeApproxOnPolarSurface_SetDegree(_NativeInstance, theDegMin, theDegMax);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets approximation segment max count.
        /// </summary>  
        public void SetMaxSegments(int theMaxSegments)
        {
            Methods.ProjLib_ComputeApproxOnPolarSurface_SetMaxSegments(_NativeInstance, theMaxSegments);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The distance reaches the native algorithm unchanged, with no range check here.
        /// </summary>
        public void SetMaxDist(double theMaxDist)
        {
            Methods.ProjLib_ComputeApproxOnPolarSurface_SetMaxDist(_NativeInstance, theMaxDist);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the approximation tolerance.
        /// </summary>  
        public void SetTolerance(double theTolerance)
        {
            Methods.ProjLib_ComputeApproxOnPolarSurface_SetTolerance(_NativeInstance, theTolerance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns true if the calculation is OK
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDone()
        {
            // Calls native code on every query; nothing is cached on the managed side.
            var __ret = Methods.ProjLib_ComputeApproxOnPolarSurface_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Returns the requested tolerance
        /// </summary>  
        public double Tolerance()
        {
            // Returns the requested tolerance, not the error actually reached.
            var __ret = Methods.ProjLib_ComputeApproxOnPolarSurface_Tolerance(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }
}
