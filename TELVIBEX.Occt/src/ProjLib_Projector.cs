using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract unsafe partial class ProjectorBase : IDisposable
    {
        protected ProjectorBase() : this(InitMode.Uninitialized) { }

        /// <summary>
        /// Native pointer; null means the wrapper is disposed or was never given an object.
        /// </summary>
        protected global::ProjLib_Projector* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// deleteOnFinalize decides whether disposal frees the native projector; false leaves it to
        /// whoever created it.
        /// </summary>
        public ProjectorBase(global::ProjLib_Projector* instance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// The init argument is ignored; the wrapper starts empty and reports IsDisposed until a
        /// pointer is set.
        /// </summary>
        public ProjectorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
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
                return _NativeInstance == ((ProjectorBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the native address cut to 32 bits, so wrappers that are equal also hash
            // equally.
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

        ~ProjectorBase()
        {
            Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    /// <summary>
    /// Root projection algorithm
    /// </summary>  
    public unsafe class ProjLib_Projector : ProjectorBase
    {
        protected ProjLib_Projector() { }

        /// <summary>
        /// Non-owning wrapper; disposing it never deletes the native projector.
        /// </summary>
        public ProjLib_Projector(global::ProjLib_Projector* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public ProjLib_Projector(global::ProjLib_Projector* nativeInstance, [MarshalAsAttribute(UnmanagedType.U1)] bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public global::ProjLib_Projector* NativeInstance
        {
            get { return (global::ProjLib_Projector*)_NativeInstance; }
        }

        /// <summary>
        /// Returns True if all is well.
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsDone()
        {
            var __ret = Methods.ProjLib_Projector_IsDone(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Marks the projection as done.
        /// </summary>  
        public void Done()
        {
            Methods.ProjLib_Projector_Done(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the type of the geoemetric projection.
        /// </summary>  
        public GeomAbs_CurveType GetCurveType()
        {
            // The native enum value is cast directly, so both enums must keep the same numbering.
            var __ret = Methods.ProjLib_Projector_GetType(_NativeInstance);
            GC.KeepAlive(this);
            return (GeomAbs_CurveType)__ret;
        }

        /// <summary>
        /// Sets type of projection. In standard algorithm, this method
        /// is used in Load() method of projection algorithm.
        /// </summary>  
        public void SetType(GeomAbs_CurveType Type)
        {
            // The managed value is cast straight to the native enum, with no range check.
            Methods.ProjLib_Projector_SetType(_NativeInstance, (global::GeomAbs_CurveType)Type);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns True if the direction of the projection that computes U is periodic.
        /// </summary>  
        [return : MarshalAsAttribute(UnmanagedType.U1)]
        public bool IsPeriodic()
        {
            var __ret = Methods.ProjLib_Projector_IsPeriodic(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Set the flag myIsPeriodic to true.
        /// </summary>  
        public void SetPeriodic()
        {
            Methods.ProjLib_Projector_SetPeriodic(_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Computes the bounds U of reparametrized projection
        /// CFirst and CLast are the bounds of the approximated curve.
        /// UFirst is the bound which meets the first parameter value
        /// of the approximated curve.
        /// UFirst and ULast are such as UFirst<ULast.
        /// </summary>  
        public void UFrame(double CFirst, double CLast, double UFirst, double Period)
        {
            Methods.ProjLib_Projector_UFrame(_NativeInstance, CFirst, CLast, UFirst, Period);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Computes the bounds V of reparametrized projection
        /// CFirst and CLast are the bounds of the approximated curve.
        /// VFirst is the bound which meets the first parameter value
        /// of the approximated curve.
        /// VFirst and VLast are such as VFirst<VLast.
        /// </summary>  
        public void VFrame(double CFirst, double CLast, double VFirst, double Period)
        {
            Methods.ProjLib_Projector_VFrame(_NativeInstance, CFirst, CLast, VFirst, Period);
            GC.KeepAlive(this);
        }
    }
}
