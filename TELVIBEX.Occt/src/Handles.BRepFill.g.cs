using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public abstract class ComputeCLineBase : IDisposable
    {
        protected unsafe global::BRepFill_ComputeCLine* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.kuf(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe ComputeCLineBase(global::BRepFill_ComputeCLine* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public ComputeCLineBase(InitMode init)
        {
        }

        ~ComputeCLineBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((ComputeCLineBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed class BRepFill_ComputeCLine : ComputeCLineBase
    {
        public unsafe BRepFill_ComputeCLine(global::BRepFill_ComputeCLine* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_ComputeCLine(global::BRepFill_ComputeCLine* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_ComputeCLine* NativeInstance => _NativeInstance;

        public unsafe void SetDegrees(int degreemin, int degreemax)
        {
            Module1.ajax(_NativeInstance, degreemin, degreemax);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Sets the required tolerances. Tolerance3d controls the distance between the surface and the computed line, whereas Tolerance2d controls the distance between the curve on a pcurve and the points of the surface at the pcurve parameter.</para>
        /// </summary>
        public unsafe void SetTolerances(double Tolerance3d, double Tolerance2d)
        {
            Module1.ajaw(_NativeInstance, Tolerance3d, Tolerance2d);
            GC.KeepAlive(this);
        }

        public unsafe void SetMaxSegments(int theMaxSegments)
        {
            Module1.ajav(_NativeInstance, theMaxSegments);
            GC.KeepAlive(this);
        }

        public unsafe void SetInvOrder([MarshalAs(UnmanagedType.U1)] bool theInvOrder)
        {
            Module1.ajau(_NativeInstance, theInvOrder);
            GC.KeepAlive(this);
        }

        public unsafe void SetHangChecking([MarshalAs(UnmanagedType.U1)] bool theHangChecking)
        {
            Module1.ajat(_NativeInstance, theHangChecking);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsAllApproximated()
        {
            var __ret = Module1.ajas(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsToleranceReached()
        {
            var __ret = Module1.ajar(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbMultiCurves()
        {
            var __ret = Module1.ajap(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }

    public partial class BRepFill_Edge3DLaw : BRepFill_LocationLaw
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepFill_Edge3DLaw(global::BRepFill_Edge3DLaw* nativeInstance) : base((global::BRepFill_LocationLaw*)nativeInstance)
        {
        }

        public unsafe global::BRepFill_Edge3DLaw* NativeInstance => (global::BRepFill_Edge3DLaw*)_NativeInstance;

        public static unsafe BRepFill_Edge3DLaw CreateDowncasted(global::BRepFill_Edge3DLaw* instance)
        {
            if (instance == default)
            {
                return null;
            }
            if (Module1.ajbs((global::Standard_Transient*)instance, Module1.ajan()))
            {
                return new BRepFill_DraftLaw((global::BRepFill_DraftLaw*)instance);
            }
            // default to class
            return new BRepFill_Edge3DLaw(instance);
        }
    }

    public abstract class DraftBase : IDisposable
    {
        protected unsafe global::BRepFill_Draft* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.kue(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe DraftBase(global::BRepFill_Draft* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public DraftBase(InitMode init)
        {
        }

        ~DraftBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((DraftBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed class BRepFill_Draft : DraftBase
    {
        public unsafe BRepFill_Draft(global::BRepFill_Draft* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_Draft(global::BRepFill_Draft* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_Draft* NativeInstance => _NativeInstance;

        public unsafe void SetOptions()
        {
            Module1.ajac(_NativeInstance, (global::BRepFill_TransitionStyle)1, 0.01, 3);
            GC.KeepAlive(this);
        }

        public unsafe void SetOptions(BRepFill_TransitionStyle Style)
        {
            Module1.ajac(_NativeInstance, (global::BRepFill_TransitionStyle)Style, 0.01, 3);
            GC.KeepAlive(this);
        }

        public unsafe void SetOptions(BRepFill_TransitionStyle Style, double AngleMin)
        {
            Module1.ajac(_NativeInstance, (global::BRepFill_TransitionStyle)Style, AngleMin, 3);
            GC.KeepAlive(this);
        }

        public unsafe void SetOptions(BRepFill_TransitionStyle Style, double AngleMin, double AngleMax)
        {
            Module1.ajac(_NativeInstance, (global::BRepFill_TransitionStyle)Style, AngleMin, AngleMax);
            GC.KeepAlive(this);
        }

        public unsafe void SetDraft()
        {
            Module1.ajab(_NativeInstance, false);
            GC.KeepAlive(this);
        }

        public unsafe void SetDraft([MarshalAs(UnmanagedType.U1)] bool IsInternal)
        {
            Module1.ajab(_NativeInstance, IsInternal);
            GC.KeepAlive(this);
        }

        public unsafe void Perform(TopoDS_Shape StopShape)
        {
            Module1.ajaa(_NativeInstance, StopShape.NativeInstance, true);
            GC.KeepAlive(this);
        }

        public unsafe void Perform(TopoDS_Shape StopShape, [MarshalAs(UnmanagedType.U1)] bool KeepOutSide)
        {
            Module1.ajaa(_NativeInstance, StopShape.NativeInstance, KeepOutSide);
            GC.KeepAlive(this);
        }

        public unsafe void Perform(double LengthMax)
        {
            Module1.ajaa(_NativeInstance, LengthMax);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            var __ret = Module1.aizz(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
    }

    public abstract class EdgeFaceAndOrderBase : IDisposable
    {
        protected unsafe global::BRepFill_EdgeFaceAndOrder* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.lpu(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe EdgeFaceAndOrderBase(global::BRepFill_EdgeFaceAndOrder* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public EdgeFaceAndOrderBase(InitMode init)
        {
        }

        ~EdgeFaceAndOrderBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((EdgeFaceAndOrderBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed class BRepFill_EdgeFaceAndOrder : EdgeFaceAndOrderBase
    {
        public unsafe BRepFill_EdgeFaceAndOrder(global::BRepFill_EdgeFaceAndOrder* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_EdgeFaceAndOrder(global::BRepFill_EdgeFaceAndOrder* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_EdgeFaceAndOrder* NativeInstance => _NativeInstance;
    }

    /// <summary>
    /// <para>A location law is defined by : Val(Curve,Surface) If the Curve is not on the Surface, take the projection of CurveOnSurf on Surf If the curve cannot be projected or is tangent , try approx the CurveOnSurf Else raise standard failure</para>
    /// </summary>
    public sealed partial class BRepFill_EdgeOnSurfLaw : BRepFill_LocationLaw
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepFill_EdgeOnSurfLaw(global::BRepFill_EdgeOnSurfLaw* nativeInstance) : base((global::BRepFill_LocationLaw*)nativeInstance)
        {
        }

        public unsafe global::BRepFill_EdgeOnSurfLaw* NativeInstance => (global::BRepFill_EdgeOnSurfLaw*)_NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasResult()
        {
            var __ret = Module1.aizt((global::BRepFill_EdgeOnSurfLaw*)_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        public static unsafe BRepFill_EdgeOnSurfLaw CreateDowncasted(global::BRepFill_EdgeOnSurfLaw* instance)
        {
            return new BRepFill_EdgeOnSurfLaw(instance);
        }
    }

    public abstract class EvolvedBase : IDisposable
    {
        protected unsafe global::BRepFill_Evolved* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.kud(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe EvolvedBase(global::BRepFill_Evolved* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public EvolvedBase(InitMode init)
        {
        }

        ~EvolvedBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((EvolvedBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed class BRepFill_Evolved : EvolvedBase
    {
        public unsafe BRepFill_Evolved(global::BRepFill_Evolved* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_Evolved(global::BRepFill_Evolved* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_Evolved* NativeInstance => _NativeInstance;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            var __ret = Module1.aizr(_NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// <para>return the JoinType JoinType : 0 Arc, 1 Tangent, 2 Intersection.</para>
        /// </summary>
        public unsafe GeomAbs_JoinType JoinType()
        {
            var __ret = Module1.aizo(_NativeInstance);
            GC.KeepAlive(this);
            return (GeomAbs_JoinType)__ret;
        }
    }

    public abstract class FaceAndOrderBase : IDisposable
    {
        protected unsafe global::BRepFill_FaceAndOrder* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.ktm(instance, 1u);
                _NativeInstance = null;
            }
        }

        public unsafe FaceAndOrderBase(global::BRepFill_FaceAndOrder* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public FaceAndOrderBase(InitMode init)
        {
        }

        ~FaceAndOrderBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((FaceAndOrderBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }

    public sealed class BRepFill_FaceAndOrder : FaceAndOrderBase
    {
        public unsafe BRepFill_FaceAndOrder(global::BRepFill_FaceAndOrder* nativeInstance)
            : base(nativeInstance, false)
        {
        }

        public unsafe BRepFill_FaceAndOrder(global::BRepFill_FaceAndOrder* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::BRepFill_FaceAndOrder* NativeInstance => _NativeInstance;
    }

    public abstract class FillingBase : IDisposable
    {
        protected unsafe global::BRepFill_Filling* _NativeInstance;
        protected bool _DeleteOnFinalize = true;

        protected virtual unsafe void DeleteInstance()
        {
            var instance = _NativeInstance;
            if (instance != null)
            {
                Module1.kuc(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        public unsafe FillingBase(global::BRepFill_Filling* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        public FillingBase(InitMode init)
        {
        }

        ~FillingBase()
        {
            Dispose(false);
        }

        private unsafe void ReleaseNativeInstance()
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

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((FillingBase)obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
