using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Defines a variation of ShapeUpgrade_ShapeDivide : splitting of edges inside shape is done on the basis of maximal deviation of tangents (angular deviation).<br></br>
    /// Tool initializes itself from the shape, provides methods to change MaxAngle, and splits shape: each edge is split by angular criterion between the edges.<br></br>
    /// In addition, it allows splitting a closed face inside a shell by an angular criterion between the shared faces.
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeDivideAngle : ShapeUpgrade_ShapeDivide
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_ShapeDivideAngle* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_ShapeDivideAngle*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Initialization by a shape and setting maximal angle.
        /// </summary>
        /// <param name="MaxAngle">maximal angle</param>
        public unsafe void InitTool(double MaxAngle)
        {
            Module1.aqlw(((global::ShapeUpgrade_ShapeDivideAngle*) _NativeInstance), MaxAngle);
            // GC.KeepAlive after the native call keeps the wrapper reachable until the call
            // returns, so the collector cannot reclaim it while its raw pointer is still in use.
            // Every call in this file ends this way.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets new value of maximal angle.
        /// </summary>
        /// <param name="MaxAngle">maxAngle - maximal angle</param>
        public unsafe void SetMaxAngle(double MaxAngle)
        {
            Module1.aqlv(((global::ShapeUpgrade_ShapeDivideAngle*) _NativeInstance), MaxAngle);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns maximal angle.
        /// </summary>
        public unsafe double MaxAngle()
        {
            double __ret = Module1.aqlu(((global::ShapeUpgrade_ShapeDivideAngle*) _NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
    }
    
    /// <summary>
    /// Provides methods for splitting faces by area.
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeDivideArea : ShapeUpgrade_ShapeDivide
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_ShapeDivideArea* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_ShapeDivideArea*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Maximum face area
        /// </summary>
        public unsafe double MaxArea
        {
            get
            {
                // MaxArea is read and written directly at byte offset 80 of the native object, so
                // this offset must match the native field layout. SetNumbersUVSplits, and
                // SetSplittingByNumber(true), overwrite this field with -1.0.
                double __ret = *(double*) ((nint) (_NativeInstance) + 80);
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(double*) ((nint) (_NativeInstance) + 80) = value;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Number of parts for splitting.
        /// </summary>
        public unsafe int NbParts
        {
            get
            {
                // NbParts sits at offset 88. No range check is applied here. SetNumbersUVSplits
                // recomputes it when both split counts are positive.
                int __ret = *(int*) ((nint) (_NativeInstance) + 88);
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(int*) ((nint) (_NativeInstance) + 88) = value;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Set number of parts for splitting in U and V direction. Input values  
        ///          theNbUsplits and theNbVsplits  should be greater than 0 else  
        ///          default splitting needed.  
        /// </summary>
        /// <param name="theNbUsplits">The theNbUsplits is number of parts in U direction.</param>
        /// <param name="theNbVsplits">The theNbVsplits is number of parts in V direction.</param>
        public unsafe void SetNumbersUVSplits(int theNbUsplits, int theNbVsplits)
        {
            // The order of the writes matters. The by-number flag (offset 100) is set first, then
            // MaxArea is forced to -1.0. The U and V counts (offsets 92 and 96) are stored as
            // given, even when zero or negative.
            global::ShapeUpgrade_ShapeDivideArea* __local1 = (global::ShapeUpgrade_ShapeDivideArea*) _NativeInstance;
            *(bool*) ((nint) (__local1) + 100) = true;
            *(double*) ((nint) (__local1) + 80) = -1.0;
            *(int*) ((nint) (__local1) + 92) = theNbUsplits;
            *(int*) ((nint) (__local1) + 96) = theNbVsplits;
            // NbParts changes only when both counts are positive. For example, 3 and 4 give 12
            // parts, while 0 and 4 leave NbParts at its previous value. The product is not
            // range-checked, so counts whose product exceeds int.MaxValue wrap in the default
            // unchecked context.
            if (theNbUsplits > 0 && theNbVsplits > 0)
            {
                *(int*) ((nint) (__local1) + 88) = theNbUsplits * theNbVsplits;
            }
            
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Set flag indicating whether to use or not combination of number of parts in U and   
        ///          V direction for face splitting.  
        /// </summary>
        /// <param name="theIsSplittingByNumber">if   "theIsSplittingByNumber" is   "true" default splitting   
        ///          into squares will be done else splitting by number of parts in U and V  
        ///          direction defined by user will be used.</param>
        public unsafe void SetSplittingByNumber([MarshalAs(UnmanagedType.U1)] bool theIsSplittingByNumber)
        {
            // This writes the same flag at offset 100 that SetNumbersUVSplits sets to true.
            // Calling it with false after SetNumbersUVSplits clears that flag again but keeps the
            // stored U and V counts.
            global::ShapeUpgrade_ShapeDivideArea* __local1 = (global::ShapeUpgrade_ShapeDivideArea*) _NativeInstance;
            *(bool*) ((nint) (__local1) + 100) = theIsSplittingByNumber;
            // Only true touches MaxArea. It is overwritten with -1.0, so an area set earlier is
            // lost and must be set again if area-based splitting is wanted later. False leaves
            // MaxArea unchanged.
            if (theIsSplittingByNumber)
            {
                *(double*) ((nint) (__local1) + 80) = -1.0;
            }
            
            GC.KeepAlive(this);
        }
    }
    
    /// <summary>
    /// Provides methods for splitting closed faces (with degenerated links in poles)  
    ///          in two faces. Angular criterion is taken into account when dividing.
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeDivideClosed : ShapeUpgrade_ShapeDivide
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_ShapeDivideClosed* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_ShapeDivideClosed*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets the number of intermediate split points on the surface of revolution  
        ///          (in case of cone - on the outer circle only, on the cylinder  
        ///          and the sphere - also on the inner circle)
        /// </summary>
        /// <param name="num">number of split points</param>
        public unsafe void SetNbSplitPoints(int num)
        {
            Module1.aqlr(((global::ShapeUpgrade_ShapeDivideClosed*) _NativeInstance), num);
            GC.KeepAlive(this);
        }
    }
    
    /// <summary>
    /// Provides methods to split closed edges in parametric space of surface, in  
    ///          which they are closed.
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeDivideClosedEdges : ShapeUpgrade_ShapeDivide
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_ShapeDivideClosedEdges* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_ShapeDivideClosedEdges*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets number of additional split points on each edge.
        /// </summary>
        public unsafe void SetNbSplitPoints(int num)
        {
            Module1.aqlp(((global::ShapeUpgrade_ShapeDivideClosedEdges*) _NativeInstance), num);
            GC.KeepAlive(this);
        }
    }
    
    /// <summary>
    /// Provides methods for splitting shape with regard to continuity of surface or  
    ///          edges:<br></br>
    /// <list type="bullet">  
    ///            restrict surface by parametric segments where 2d continuity is respected,
    ///  </list><br></br>
    /// <list type="bullet">  
    ///            break 3d curves by points where continuity is lower than specified,
    ///  </list><br></br>
    /// <list type="bullet">  
    ///            break pcurves lying on surfaces, by knots where continuity is lower than  
    ///             specified.
    ///  </list><br></br>
    /// First, it is necessary to set criteria (boundaries are not included):<br></br>
    /// <list type="bullet">  
    ///            SetSurfaceCriterion sets the criterion for splitting surfaces (maximal  
    ///             acceptable order of continuity),
    ///  </list><br></br>
    /// <list type="bullet">  
    ///            SetCurve3dCriterion sets the criterion for breaking 3d curves (minimal  
    ///             acceptable order of continuity),
    ///  </list><br></br>
    /// <list type="bullet">  
    ///            SetCurve2dCriterion sets the criterion for breaking pcurves lying on  
    ///             surfaces (minimal acceptable order of continuity).
    ///  </list><br></br>
    /// Then set tolerance for each object.
    /// </summary>
    public sealed partial class ShapeUpgrade_ShapeDivideContinuity : ShapeUpgrade_ShapeDivide
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_ShapeDivideContinuity* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets tolerance for comparision of 3d curve's boundaries (i.e. if boundary  
        ///          points are near than Tol, corressponding criterion satisfies for boundary  
        ///          points), and for performing methods GeomLib::C1() and GeomLib::C2().
        /// </summary>
        /// <param name="Tol">tolerance</param>
        public unsafe void SetTolerance(double Tol)
        {
            Module1.aqln(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets tolerance for comparision of 2d curve's boundaries (i.e. if boundary  
        ///          points are near than Tol, corressponding criterion satisfies for boundary  
        ///          points), and for performing methods GeomLib::C1() and GeomLib::C2().
        /// </summary>
        /// <param name="Tol">tolerance</param>
        public unsafe void SetTolerance2d(double Tol)
        {
            Module1.aqlm(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets minimal acceptable order of continuity for breaking 3d curves  
        ///          by curve continuity criterion.
        /// </summary>
        public unsafe void SetBoundaryCriterion()
        {
            // The parameterless overload fixes the criterion at GeomAbs_C1. It passes to the same
            // native setter as the overload that takes a criterion.
            Module1.aqll(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) GeomAbs_Shape.C1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets minimal acceptable order of continuity for breaking 3d curves  
        ///          by curve continuity criterion.
        /// </summary>
        /// <param name="Criterion">order of continuity (should be GeomAbs_C0, GeomAbs_G1,
        ///           GeomAbs_C1, GeomAbs_G2, GeomAbs_C2)</param>
        public unsafe void SetBoundaryCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqll(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets minimal acceptable order of continuity for breaking pcurves  
        ///          by pcurve continuity criterion. Note that the pcurves should have defined  
        ///          TopoDS_Edge's on faces. If pcurves will be recomputed by projection  
        ///          it is not guaranteed that they will have required continuity.
        /// </summary>
        public unsafe void SetPCurveCriterion()
        {
            // The parameterless overload uses GeomAbs_C1, the same default as
            // SetBoundaryCriterion().
            Module1.aqlk(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) GeomAbs_Shape.C1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets minimal acceptable order of continuity for breaking pcurves  
        ///          by pcurve continuity criterion. Note that the pcurves should have defined  
        ///          TopoDS_Edge's on faces. If pcurves will be recomputed by projection  
        ///          it is not guaranteed that they will have required continuity.
        /// </summary>
        /// <param name="Criterion">order of continuity (should be GeomAbs_C0, GeomAbs_G1,
        ///           GeomAbs_C1, GeomAbs_G2, GeomAbs_C2)</param>
        public unsafe void SetPCurveCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqlk(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets maximal acceptable order of continuity for splitting faces by surface  
        ///          continuity criterion.
        /// </summary>
        public unsafe void SetSurfaceCriterion()
        {
            // The parameterless overload uses GeomAbs_C1 as well. Here it is a maximal order for
            // surfaces rather than a minimal order for curves.
            Module1.aqlj(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) GeomAbs_Shape.C1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets maximal acceptable order of continuity for splitting faces by surface  
        ///          continuity criterion.
        /// </summary>
        /// <param name="Criterion">order of continuity (should be GeomAbs_C0, GeomAbs_G1,
        ///           GeomAbs_C1, GeomAbs_G2, GeomAbs_C2)</param>
        public unsafe void SetSurfaceCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqlj(((global::ShapeUpgrade_ShapeDivideContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
    }
    
    /// <summary>
    /// This is the base for wrappers that either own their native ShapeUpgrade_ShellSewing or only
    /// borrow it. _DeleteOnFinalize records which case applies, and only owned instances are
    /// deleted on release.
    /// </summary>
    public abstract class NativeHandle9 : IDisposable
    {
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        protected unsafe global::ShapeUpgrade_ShellSewing* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Deletion is a no-op when the pointer is already null. The field is cleared after the
        /// native call, so a second call cannot delete the same object again.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::ShapeUpgrade_ShellSewing* __local1 = _NativeInstance;
            if (__local1 != null)
            {
                Module1.abaj(__local1, 1);
                _NativeInstance = (null);
            }
            
        }
        
        public enum InitMode
        {
            Uninitialized,
        }
        
        /// <summary>
        /// ShapeUpgrade_ShellSewing passes false from its ref constructor, where the memory belongs
        /// to the caller, and true from its pointer constructor, where the wrapper takes ownership.
        /// </summary>
        public unsafe NativeHandle9(global::ShapeUpgrade_ShellSewing* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = (null);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        /// <summary>
        /// This leaves the pointer null, so IsDisposed reports true and Dispose does nothing until
        /// a derived type assigns an instance.
        /// </summary>
        public unsafe NativeHandle9(NativeHandle9.InitMode init)
        {
            _NativeInstance = (null);
            _DeleteOnFinalize = true;
        }
        private unsafe void IDisposable_Dispose()
        {
            ReleaseNativeInstance();
        }
        private unsafe void ReleaseNativeInstance()
        {
            int __local1;
            // The this != null test always holds in C#. Release therefore depends only on whether
            // a pointer is still held.
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            if ((byte)__local1 == 0)
            {
                // A borrowed instance is never deleted, only detached. An owned one is deleted
                // through the virtual DeleteInstance, so derived types can change how deletion
                // happens.
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                
                // The pointer is cleared in both cases, which makes repeated Dispose calls
                // harmless.
                _NativeInstance = (null);
            }
            
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            int __local1;
            // A wrapper counts as disposed whenever it holds no pointer. This includes one built
            // with InitMode.Uninitialized that has never been assigned.
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            return (byte)__local1 != 0;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Two wrappers are equal when obj is an instance of this wrapper's runtime type and
            // both point at the same native object. A null obj fails IsInstanceOfType and yields
            // false.
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (byte)(_NativeInstance == ((NativeHandle9) obj)._NativeInstance ? 1 : 0) != 0;
            }
            
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            // The pointer is truncated to 32 bits, so on 64-bit processes distinct objects may
            // share a hash code. Equal wrappers always hash alike because they hold the same
            // pointer.
            return (int) _NativeInstance;
        }
        
        /// <summary>
        /// The disposing flag is not consulted. Explicit disposal and any other caller release the
        /// native instance in the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        ~NativeHandle9()
        {
            Dispose(false);
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Once the native instance has been released, finalization is suppressed for this
            // wrapper.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
    
    /// <summary>
    /// Provides methods for sewing loose faces using topological connectivity.
    /// </summary>
    public sealed class ShapeUpgrade_ShellSewing : NativeHandle9
    {
        /// <summary>
        /// Creates a managed wrapper referring to the given native instance of ShapeUpgrade_ShellSewing
        /// </summary>
        public unsafe ShapeUpgrade_ShellSewing(ref global::ShapeUpgrade_ShellSewing nativeInstance)
                : base((global::ShapeUpgrade_ShellSewing*) Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Creates a managed wrapper for the given native instance of ShapeUpgrade_ShellSewing
        /// </summary>
        public unsafe ShapeUpgrade_ShellSewing(global::ShapeUpgrade_ShellSewing* nativeInstance)
                : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe global::ShapeUpgrade_ShellSewing* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
    
    /// <summary>
    /// This class divides pcurve so that result curves have continuity not less than  
    ///          specified. Continuity criterion is set by SetCriterion( Shape ) method.  
    ///          If criterion is GeomAbs_C0 then always return 1 segment.
    /// </summary>
    public sealed partial class ShapeUpgrade_SplitCurve2dContinuity : ShapeUpgrade_SplitCurve2d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitCurve2dContinuity(global::ShapeUpgrade_SplitCurve2dContinuity* nativeInstance) : base((global::ShapeUpgrade_SplitCurve2d*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_SplitCurve2dContinuity* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_SplitCurve2dContinuity*) _NativeInstance;
            }
        }
    
        /// <summary>
        /// Sets criterion for splitting. Splitting provides that the order of  
        ///          continuity of result curves is not less than specified.
        /// </summary>
        /// <param name="Criterion">criterion for splitting</param>
        public unsafe void SetCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqlf(((global::ShapeUpgrade_SplitCurve2dContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets tolerance for splitting. Tolerance is used for checking for closeness  
        ///          points in knots.
        /// </summary>
        /// <param name="Tol">tolerance</param>
        public unsafe void SetTolerance(double Tol)
        {
            Module1.aqle(((global::ShapeUpgrade_SplitCurve2dContinuity*) _NativeInstance), Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_SplitCurve2dContinuity CreateDowncasted(global::ShapeUpgrade_SplitCurve2dContinuity* instance)
        {
            // The pointer is wrapped as given, without any runtime type check. The caller must
            // pass an object of this native type.
            return new ShapeUpgrade_SplitCurve2dContinuity(instance);
        }
    }
    
    public sealed partial class ShapeUpgrade_SplitCurve3dContinuity : ShapeUpgrade_SplitCurve3d
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitCurve3dContinuity(global::ShapeUpgrade_SplitCurve3dContinuity* nativeInstance) : base((global::ShapeUpgrade_SplitCurve3d*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_SplitCurve3dContinuity* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_SplitCurve3dContinuity*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets criterion for splitting. Splitting provides that the order of  
        ///          continuity of result curves is not less than specified.
        /// </summary>
        /// <param name="Criterion">criterion for splitting</param>
        public unsafe void SetCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqlc(((global::ShapeUpgrade_SplitCurve3dContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets tolerance for splitting. Tolerance is used for checking for closeness  
        ///          points in knots. In particular, if the distance between the last pole  
        ///          and the first pole is less than tolerance than curve is considered  
        ///          as closed; and if derivative of order equals to specified criterion  
        ///          ( D(criterion) ) at the first pole is equal to the same derivative  
        ///          at the last pole with tolerance Tol then continuity at knot is assumed  
        ///          as satisfiying specified criterion.
        /// </summary>
        /// <param name="Tol">tolerance</param>
        public unsafe void SetTolerance(double Tol)
        {
            Module1.aqlb(((global::ShapeUpgrade_SplitCurve3dContinuity*) _NativeInstance), Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_SplitCurve3dContinuity CreateDowncasted(global::ShapeUpgrade_SplitCurve3dContinuity* instance)
        {
            // The same rule applies as for the 2d variant. No type check is made on the pointer.
            return new ShapeUpgrade_SplitCurve3dContinuity(instance);
        }
    }
    
    /// <summary>
    /// Splits surface by angle criterion. Angle criterion means that if surface is  
    ///          singular i.e. it has degenerated boundary (in case of trimmed surface -  
    ///          the basis surface has) then boundary is splitted into two angles with the  
    ///          pole inside.
    /// </summary>
    public sealed partial class ShapeUpgrade_SplitSurfaceAngle : ShapeUpgrade_SplitSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitSurfaceAngle(global::ShapeUpgrade_SplitSurfaceAngle* nativeInstance) : base((global::ShapeUpgrade_SplitSurface*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_SplitSurfaceAngle* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_SplitSurfaceAngle*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets new value of maximal angle.
        /// </summary>
        /// <param name="MaxAngle">maxAngle - maximal angle</param>
        public unsafe void SetMaxAngle(double MaxAngle)
        {
            Module1.aqky(((global::ShapeUpgrade_SplitSurfaceAngle*) _NativeInstance), MaxAngle);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns maximal angle.
        /// </summary>
        public unsafe double MaxAngle()
        {
            double __ret = Module1.aqkx(((global::ShapeUpgrade_SplitSurfaceAngle*) _NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_SplitSurfaceAngle CreateDowncasted(global::ShapeUpgrade_SplitSurfaceAngle* instance)
        {
            // The pointer is wrapped as given. It must already refer to a
            // ShapeUpgrade_SplitSurfaceAngle.
            return new ShapeUpgrade_SplitSurfaceAngle(instance);
        }
    }
    
    public sealed partial class ShapeUpgrade_SplitSurfaceArea : ShapeUpgrade_SplitSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitSurfaceArea(global::ShapeUpgrade_SplitSurfaceArea* nativeInstance) : base((global::ShapeUpgrade_SplitSurface*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_SplitSurfaceArea* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_SplitSurfaceArea*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Number of parts for splitting.
        /// </summary>
        public unsafe int NbParts
        {
            get
            {
                // This native layout differs from ShapeUpgrade_ShapeDivideArea. NbParts is at
                // offset 64, the U and V counts at 68 and 72, and the squares flag at 76.
                int __ret = *(int*) ((nint) (_NativeInstance) + 64);
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                *(int*) ((nint) (_NativeInstance) + 64) = value;
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Set flag indicating whether use or not dividing in  
        ///          squares.
        /// </summary>
        /// <param name="theIsSplittingIntoSquares">If   "theIsSplittingIntoSquares" is   "true" default splitting   
        ///          into squares will be done else splitting by number of parts in U and V  
        ///          direction defined by user will be used.</param>
        public unsafe void SetSplittingIntoSquares([MarshalAs(UnmanagedType.U1)] bool theIsSplittingIntoSquares)
        {
            *(bool*) ((nint) (_NativeInstance) + 76) = theIsSplittingIntoSquares;
            // Only the flag at offset 76 changes here. No area field is reset, unlike
            // SetSplittingByNumber on ShapeUpgrade_ShapeDivideArea.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Set number of parts for splitting in U and V direction. Input values "theNbUsplits" and  
        ///          "theNbVsplits" should be greater than 0 else default splitting is needed.
        /// </summary>
        /// <param name="theNbUsplits">The theNbUsplits is number of parts in U direction.</param>
        /// <param name="theNbVsplits">The theNbVsplits is number of parts in V direction.</param>
        public unsafe void SetNumbersUVSplits(int theNbUsplits, int theNbVsplits)
        {
            // Unlike the ShapeUpgrade_ShapeDivideArea version, this stores the U and V counts
            // without setting the squares flag. Call SetSplittingIntoSquares separately to choose
            // the mode.
            global::ShapeUpgrade_SplitSurfaceArea* __local1 = (global::ShapeUpgrade_SplitSurfaceArea*) _NativeInstance;
            *(int*) ((nint) (__local1) + 68) = theNbUsplits;
            *(int*) ((nint) (__local1) + 72) = theNbVsplits;
            // The same guard applies here. For example, 2 and 5 set NbParts to 10, while a
            // non-positive count leaves NbParts unchanged. The product is not range-checked.
            if (theNbUsplits > 0 && theNbVsplits > 0)
            {
                *(int*) ((nint) (__local1) + 64) = theNbUsplits * theNbVsplits;
            }
            
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_SplitSurfaceArea CreateDowncasted(global::ShapeUpgrade_SplitSurfaceArea* instance)
        {
            return new ShapeUpgrade_SplitSurfaceArea(instance);
        }
    }
    
    /// <summary>
    /// Splits surface by continuity either on constituting curves, or on curves of 2d  
    ///          continuity (if any), or both, according to specified curve criterion  
    ///          and/or surface criterion. These criteria are: GeomAbs_Shape for the continuity  
    ///          (if surface splitting to be done by it) of curve or its pcurve to surface, or  
    ///          both (default), and tolerance within which two knots coincide. Note that  
    ///          this algorithm can be applied for surfaces of different type (intersection  
    ///          curve for planes gives lowest continuity - so it will be splitted  
    ///          at each knot.) If curve corresponding to segment of surface (e.g. isoline)  
    ///          does not satisfy the continuity criterion, this curve will be splitted  
    ///          at knot of lower continuity (see ShapeUpgrade_SplitCurve3dContinuity::Split()  
    ///          and ShapeUpgrade_SplitCurve2dContinuity::Split() for accuracy of such split).  
    ///          If SurfaceSegment satisfies both specified criterion and continuity  
    ///          of its constituting curves, this segment is kept as is
    /// </summary>
    public sealed partial class ShapeUpgrade_SplitSurfaceContinuity : ShapeUpgrade_SplitSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_SplitSurfaceContinuity(global::ShapeUpgrade_SplitSurfaceContinuity* nativeInstance) : base((global::ShapeUpgrade_SplitSurface*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_SplitSurfaceContinuity* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_SplitSurfaceContinuity*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Sets criterion for splitting. Splitting provides that the order of continuity  
        ///          of attached curves is not less than specified.
        /// </summary>
        /// <param name="Criterion">criterion for splitting</param>
        public unsafe void SetCriterion(GeomAbs_Shape Criterion)
        {
            Module1.aqku(((global::ShapeUpgrade_SplitSurfaceContinuity*) _NativeInstance), (global::GeomAbs_Shape) Criterion);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets tolerance for splitting. Tolerance is used for comparing points on 3d and 2d  
        ///          curves - a knot is only then considered as coinciding with another if  
        ///          it is within Tol from it.
        /// </summary>
        /// <param name="Tol">tolerance</param>
        public unsafe void SetTolerance(double Tol)
        {
            Module1.aqkt(((global::ShapeUpgrade_SplitSurfaceContinuity*) _NativeInstance), Tol);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_SplitSurfaceContinuity CreateDowncasted(global::ShapeUpgrade_SplitSurfaceContinuity* instance)
        {
            return new ShapeUpgrade_SplitSurfaceContinuity(instance);
        }
    }
    
    /// <summary>
    /// Unifies faces and edges of a shape which lie on the same geometry.
    /// </summary>
    public sealed class ShapeUpgrade_UnifySameDomain : Standard_Transient
    {
        /// <summary>
        /// Creates a managed wrapper referring to the given native instance of ShapeUpgrade_UnifySameDomain
        /// </summary>
        public unsafe ShapeUpgrade_UnifySameDomain(ref global::ShapeUpgrade_UnifySameDomain nativeInstance)
                : base((global::Standard_Transient*) Unsafe.AsPointer(ref nativeInstance))
        {
        }
        
        /// <summary>
        /// Creates a managed wrapper for the given native instance of ShapeUpgrade_UnifySameDomain
        /// </summary>
        public unsafe ShapeUpgrade_UnifySameDomain(global::ShapeUpgrade_UnifySameDomain* nativeInstance)
                : base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::ShapeUpgrade_UnifySameDomain* NativeInstance
        {
            get
            {
                return (global::ShapeUpgrade_UnifySameDomain*) _NativeInstance;
            }
        }
        
        /// <summary>
        /// Initializes with a shape, unifying edges and faces.
        /// </summary>
        public unsafe void Initialize(TopoDS_Shape aShape)
        {
            // The shorter overloads fill in defaults. UnifyEdges and UnifyFaces default to true
            // and ConcatBSplines to false, and all overloads reach the same native call.
            Module1.aqkr(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), aShape.NativeInstance, true, true, false);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Initializes with a shape, unifying faces.
        /// </summary>
        public unsafe void Initialize(TopoDS_Shape aShape, [MarshalAs(UnmanagedType.U1)] bool UnifyEdges)
        {
            // Only UnifyEdges is taken from the caller here. Faces are still unified and B-splines
            // are not concatenated.
            Module1.aqkr(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), aShape.NativeInstance, UnifyEdges, true, false);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Initializes with a shape.
        /// </summary>
        public unsafe void Initialize(TopoDS_Shape aShape, [MarshalAs(UnmanagedType.U1)] bool UnifyEdges, [MarshalAs(UnmanagedType.U1)] bool UnifyFaces)
        {
            // ConcatBSplines stays false unless the four-argument overload is used.
            Module1.aqkr(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), aShape.NativeInstance, UnifyEdges, UnifyFaces, false);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Initializes with a shape.
        /// </summary>
        public unsafe void Initialize(TopoDS_Shape aShape, [MarshalAs(UnmanagedType.U1)] bool UnifyEdges, [MarshalAs(UnmanagedType.U1)] bool UnifyFaces, [MarshalAs(UnmanagedType.U1)] bool ConcatBSplines)
        {
            Module1.aqkr(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), aShape.NativeInstance, UnifyEdges, UnifyFaces, ConcatBSplines);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the flag allowing internal edges.
        /// </summary>
        public unsafe void AllowInternalEdges([MarshalAs(UnmanagedType.U1)] bool theValue)
        {
            Module1.aqkq(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), theValue);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets a shape to be kept unchanged.
        /// </summary>
        public unsafe void KeepShape(TopoDS_Shape theShape)
        {
            Module1.aqkp(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), theShape.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets shapes to be kept unchanged.
        /// </summary>
        public unsafe void KeepShapes(TopTools_MapOfShape theShapes)
        {
            Module1.aqko(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), theShapes.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the safe input mode.
        /// </summary>
        public unsafe void SetSafeInputMode([MarshalAs(UnmanagedType.U1)] bool theValue)
        {
            Module1.aqkn(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance), theValue);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the linear tolerance.
        /// </summary>
        public unsafe void SetLinearTolerance(double theValue)
        {
            *(double*) ((nint) (_NativeInstance) + 24) = theValue;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets the angular tolerance, not less than 1e-12.
        /// </summary>
        public unsafe void SetAngularTolerance(double theValue)
        {
            // Unlike SetLinearTolerance, which stores its value at offset 24 unchanged, this
            // clamps the value before storing it at offset 32. For example, 0 and -5 both become
            // 1e-12, while 0.01 is kept.
            global::Standard_Transient* __local1 = _NativeInstance;
            double __local2;
            // A NaN input fails this comparison and is stored unclamped.
            if (theValue < 1e-12)
            {
                __local2 = 1e-12;
            }
            else
            {
                __local2 = theValue;
            }
            
            *(double*) ((nint) (__local1) + 32) = __local2;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Performs unification.
        /// </summary>
        public unsafe void Build()
        {
            Module1.aqkm(((global::ShapeUpgrade_UnifySameDomain*) _NativeInstance));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe ShapeUpgrade_UnifySameDomain CreateDowncasted(global::ShapeUpgrade_UnifySameDomain* instance)
        {
            return new ShapeUpgrade_UnifySameDomain(instance);
        }
    }
}
