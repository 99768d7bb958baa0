/*
 * Wraps native BRep edge-geometry objects (curve representations, point representations and the
 * edge itself) as managed classes. Each class keeps one pointer, in the base wrapper's
 * _NativeInstance, and recasts it as its own native type. Some reads and writes, such as First,
 * Last and Tolerance, go straight to fixed byte offsets in the native object; the other members
 * call Module1 functions. The CreateDowncasted factories turn a raw pointer into the most specific
 * wrapper by testing the native runtime kind with Standard_Transient_IsKind, and pass the pointer
 * on to a subtype's factory when that subtype has kinds of its own. Each method that reads or
 * changes the native object ends with GC.KeepAlive(this).
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    
    
    /// <summary>
    /// Root wrapper for an edge's curve representations; it keeps no pointer of its own and passes
    /// the native pointer, cast to Standard_Transient, up to the base class.
    /// </summary>
    public class BRep_CurveRepresentation : Standard_Transient
    {
        /// <summary>
        /// Lets subclasses be built without a native pointer; what the base then stores is decided
        /// by Standard_Transient's parameterless constructor.
        /// </summary>
        protected BRep_CurveRepresentation() { }

        /// <summary>
        /// Only the address of the referenced native value is kept, taken with Unsafe.AsPointer, so
        /// that value must stay at a fixed address and stay alive for as long as this wrapper is
        /// used.
        /// </summary>
        public unsafe BRep_CurveRepresentation(ref global::BRep_CurveRepresentation nativeInstance) : 
                base(((global::Standard_Transient*)(Unsafe.AsPointer(ref nativeInstance))))
        {
        }
        
        /// <summary>
        /// Stores the pointer as given, null included; CreateDowncasted is the route that turns a
        /// null pointer into a null wrapper instead.
        /// </summary>
        public unsafe BRep_CurveRepresentation(global::BRep_CurveRepresentation* nativeInstance) : 
                base(((global::Standard_Transient*)(nativeInstance)))
        {
        }
        
        /// <summary>
        /// Same address as the base pointer, only typed as the native curve representation; no
        /// native data is read.
        /// </summary>
        public unsafe global::BRep_CurveRepresentation* NativeInstance
        {
            get
            {
                return ((global::BRep_CurveRepresentation*)(this._NativeInstance));
            }
        }
        
        public unsafe void Location(TopLoc_Location L)
        {
            // A null L throws NullReferenceException here, before the native object is touched.
            global::TopLoc_Location* arg0 = L.NativeInstance;
            // The representation's location list sits at byte offset 8 of the native object; the
            // argument's pointer is reinterpreted as a TopLoc_SListOfItemLocation and assigned
            // into that field by the native Assign.
            global::Module1.TopLoc_SListOfItemLocation_Assign(((global::TopLoc_SListOfItemLocation*)((ulong)this._NativeInstance + 8)), ((global::TopLoc_SListOfItemLocation*)(arg0)));
            // Keeps this wrapper reachable until the native write is done, so it cannot be
            // collected while _NativeInstance is still in use; the other accessors in this file
            // end the same way.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Picks the wrapper from the native object's runtime kind, testing kinds in a fixed order
        /// where the first match wins; for example a native BRep_Curve3D passes the BRep_GCurve
        /// test, and BRep_GCurve.CreateDowncasted then gives a BRep_Curve3D wrapper.
        /// </summary>
        public static unsafe BRep_CurveRepresentation CreateDowncasted(global::BRep_CurveRepresentation* instance)
        {
            // A null pointer gives null rather than a wrapper around null.
            if ((instance == default(global::BRep_CurveRepresentation*)))
            {
                return null;
            }
            // Kinds that have subkinds of their own are handed to their own factory, which repeats
            // the kind tests one level lower.
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_GCurve_TypeDescriptor()))
            {
                return global::TELVIBEX.Occt.BRep_GCurve.CreateDowncasted(((global::BRep_GCurve*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_CurveOn2Surfaces_TypeDescriptor()))
            {
                // BRep_CurveOn2Surfaces and BRep_Polygon3D are wrapped directly, with no further
                // kind test.
                return new global::TELVIBEX.Occt.BRep_CurveOn2Surfaces(((global::BRep_CurveOn2Surfaces*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_Polygon3D_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_Polygon3D(((global::BRep_Polygon3D*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PolygonOnSurface_TypeDescriptor()))
            {
                // Both polygon kinds below go on to their own factories, which can still choose
                // the closed-surface or closed-triangulation wrapper.
                return global::TELVIBEX.Occt.BRep_PolygonOnSurface.CreateDowncasted(((global::BRep_PolygonOnSurface*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PolygonOnTriangulation_TypeDescriptor()))
            {
                return global::TELVIBEX.Occt.BRep_PolygonOnTriangulation.CreateDowncasted(((global::BRep_PolygonOnTriangulation*)(instance)));
            }
            // No listed kind matched, so the pointer is wrapped as the base representation.
            return new global::TELVIBEX.Occt.BRep_CurveRepresentation(instance);
        }
    }
    
    public partial class BRep_GCurve : BRep_CurveRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_GCurve(global::BRep_GCurve* nativeInstance) : base((global::BRep_CurveRepresentation*)nativeInstance)
        {
        }

        /// <summary>
        /// Same address as the base pointer, typed as the native general curve.
        /// </summary>
        public unsafe global::BRep_GCurve* NativeInstance
        {
            get
            {
                return ((global::BRep_GCurve*)(this._NativeInstance));
            }
        }
        
        public unsafe double First()
        {
            // Reads the double at byte offset 16 of the native object directly, with no native
            // call, so the value is whatever that field holds at this moment.
            double ret = *((double*)((ulong)this._NativeInstance + 16));
            GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe double Last()
        {
            // Byte offset 24 is the 8 bytes directly after First's field at 16.
            double ret = *((double*)((ulong)this._NativeInstance + 24));
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Null gives null; BRep_Curve3D kinds get their own wrapper, BRep_CurveOnSurface kinds go
        /// on to that class's factory, and any other kind stays a BRep_GCurve.
        /// </summary>
        public static unsafe BRep_GCurve CreateDowncasted(global::BRep_GCurve* instance)
        {
            if ((instance == default(global::BRep_GCurve*)))
            {
                return null;
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_Curve3D_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_Curve3D(((global::BRep_Curve3D*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_CurveOnSurface_TypeDescriptor()))
            {
                // That factory may still pick BRep_CurveOnClosedSurface.
                return global::TELVIBEX.Occt.BRep_CurveOnSurface.CreateDowncasted(((global::BRep_CurveOnSurface*)(instance)));
            }
            return new global::TELVIBEX.Occt.BRep_GCurve(instance);
        }
    }
    
    /// <summary>
    /// Represents the 3D curve as an attribute for an edge.
    /// </summary>
    public sealed partial class BRep_Curve3D : BRep_GCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_Curve3D(global::BRep_Curve3D* nativeInstance) : base((global::BRep_GCurve*)nativeInstance)
        {
        }

        public unsafe global::BRep_Curve3D* NativeInstance
        {
            get
            {
                return ((global::BRep_Curve3D*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Wraps the pointer as it is, with no null or kind test; the class is sealed, so there is
        /// no more specific wrapper to choose.
        /// </summary>
        public static unsafe BRep_Curve3D CreateDowncasted(global::BRep_Curve3D* instance)
        {
            return new global::TELVIBEX.Occt.BRep_Curve3D(instance);
        }
    }
    
    public sealed partial class BRep_CurveOn2Surfaces : BRep_CurveRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_CurveOn2Surfaces(global::BRep_CurveOn2Surfaces* nativeInstance) : base((global::BRep_CurveRepresentation*)nativeInstance)
        {
        }

        public unsafe global::BRep_CurveOn2Surfaces* NativeInstance
        {
            get
            {
                return ((global::BRep_CurveOn2Surfaces*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Sealed class: the pointer is wrapped as given, without null or kind tests.
        /// </summary>
        public static unsafe BRep_CurveOn2Surfaces CreateDowncasted(global::BRep_CurveOn2Surfaces* instance)
        {
            return new global::TELVIBEX.Occt.BRep_CurveOn2Surfaces(instance);
        }
    }
    
    /// <summary>
    /// Represent curves on surfaces
    /// </summary>
    public partial class BRep_CurveOnSurface : BRep_GCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_CurveOnSurface(global::BRep_CurveOnSurface* nativeInstance) : base((global::BRep_GCurve*)nativeInstance)
        {
        }

        public unsafe global::BRep_CurveOnSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_CurveOnSurface*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Null gives null; a native BRep_CurveOnClosedSurface gets that wrapper, and any other
        /// curve-on-surface stays a BRep_CurveOnSurface.
        /// </summary>
        public static unsafe BRep_CurveOnSurface CreateDowncasted(global::BRep_CurveOnSurface* instance)
        {
            if ((instance == default(global::BRep_CurveOnSurface*)))
            {
                return null;
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_CurveOnClosedSurface_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_CurveOnClosedSurface(((global::BRep_CurveOnClosedSurface*)(instance)));
            }
            return new global::TELVIBEX.Occt.BRep_CurveOnSurface(instance);
        }
    }
    
    /// <summary>
    /// Represents a curve on a closed surface in 3d space. curve : 3d curve in the shape. First, Last : Parameters on the curve. UVFirst, UVLast : parameters on the curves, for the first and the last point.
    /// </summary>
    public sealed partial class BRep_CurveOnClosedSurface : BRep_CurveOnSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_CurveOnClosedSurface(global::BRep_CurveOnClosedSurface* nativeInstance) : base((global::BRep_CurveOnSurface*)nativeInstance)
        {
        }

        public unsafe global::BRep_CurveOnClosedSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_CurveOnClosedSurface*)(this._NativeInstance));
            }
        }
        
        public static unsafe BRep_CurveOnClosedSurface CreateDowncasted(global::BRep_CurveOnClosedSurface* instance)
        {
            // Sealed class: wraps as given.
            return new global::TELVIBEX.Occt.BRep_CurveOnClosedSurface(instance);
        }
    }
    
    public sealed partial class BRep_PointOnCurve : BRep_PointRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PointOnCurve(global::BRep_PointOnCurve* nativeInstance) : base((global::BRep_PointRepresentation*)nativeInstance)
        {
        }

        public unsafe global::BRep_PointOnCurve* NativeInstance
        {
            get
            {
                return ((global::BRep_PointOnCurve*)(this._NativeInstance));
            }
        }
        
        public static unsafe BRep_PointOnCurve CreateDowncasted(global::BRep_PointOnCurve* instance)
        {
            // Sealed class: wraps as given, without null or kind tests.
            return new global::TELVIBEX.Occt.BRep_PointOnCurve(instance);
        }
    }
    
    public partial class BRep_PointsOnSurface : BRep_PointRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PointsOnSurface(global::BRep_PointsOnSurface* nativeInstance) : base((global::BRep_PointRepresentation*)nativeInstance)
        {
        }

        public unsafe global::BRep_PointsOnSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_PointsOnSurface*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Null gives null; BRep_PointOnCurveOnSurface is tested before BRep_PointOnSurface, each
        /// gets its sealed wrapper, and any other kind stays a BRep_PointsOnSurface.
        /// </summary>
        public static unsafe BRep_PointsOnSurface CreateDowncasted(global::BRep_PointsOnSurface* instance)
        {
            if ((instance == default(global::BRep_PointsOnSurface*)))
            {
                return null;
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PointOnCurveOnSurface_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_PointOnCurveOnSurface(((global::BRep_PointOnCurveOnSurface*)(instance)));
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PointOnSurface_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_PointOnSurface(((global::BRep_PointOnSurface*)(instance)));
            }
            return new global::TELVIBEX.Occt.BRep_PointsOnSurface(instance);
        }
    }
    
    public sealed partial class BRep_PointOnCurveOnSurface : BRep_PointsOnSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PointOnCurveOnSurface(global::BRep_PointOnCurveOnSurface* nativeInstance) : base((global::BRep_PointsOnSurface*)nativeInstance)
        {
        }

        public unsafe global::BRep_PointOnCurveOnSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_PointOnCurveOnSurface*)(this._NativeInstance));
            }
        }
        
        public static unsafe BRep_PointOnCurveOnSurface CreateDowncasted(global::BRep_PointOnCurveOnSurface* instance)
        {
            // Sealed class: wraps as given.
            return new global::TELVIBEX.Occt.BRep_PointOnCurveOnSurface(instance);
        }
    }
    
    public sealed partial class BRep_PointOnSurface : BRep_PointsOnSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PointOnSurface(global::BRep_PointOnSurface* nativeInstance) : base((global::BRep_PointsOnSurface*)nativeInstance)
        {
        }

        public unsafe global::BRep_PointOnSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_PointOnSurface*)(this._NativeInstance));
            }
        }
        
        public static unsafe BRep_PointOnSurface CreateDowncasted(global::BRep_PointOnSurface* instance)
        {
            // Sealed class: wraps as given.
            return new global::TELVIBEX.Occt.BRep_PointOnSurface(instance);
        }
    }
    
    public partial class BRep_PolygonOnSurface : BRep_CurveRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PolygonOnSurface(global::BRep_PolygonOnSurface* nativeInstance) : base((global::BRep_CurveRepresentation*)nativeInstance)
        {
        }

        public unsafe global::BRep_PolygonOnSurface* NativeInstance
        {
            get
            {
                return ((global::BRep_PolygonOnSurface*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Null gives null; a closed-surface polygon gets the BRep_PolygonOnClosedSurface wrapper,
        /// and any other stays a BRep_PolygonOnSurface.
        /// </summary>
        public static unsafe BRep_PolygonOnSurface CreateDowncasted(global::BRep_PolygonOnSurface* instance)
        {
            if ((instance == default(global::BRep_PolygonOnSurface*)))
            {
                return null;
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PolygonOnClosedSurface_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_PolygonOnClosedSurface(((global::BRep_PolygonOnClosedSurface*)(instance)));
            }
            return new global::TELVIBEX.Occt.BRep_PolygonOnSurface(instance);
        }
    }
    
    /// <summary>
    /// Represents a polygon on a triangulation.
    /// </summary>
    public partial class BRep_PolygonOnTriangulation : BRep_CurveRepresentation
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_PolygonOnTriangulation(global::BRep_PolygonOnTriangulation* nativeInstance) : base((global::BRep_CurveRepresentation*)nativeInstance)
        {
        }

        public unsafe global::BRep_PolygonOnTriangulation* NativeInstance
        {
            get
            {
                return ((global::BRep_PolygonOnTriangulation*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Null gives null; a closed-triangulation polygon gets the
        /// BRep_PolygonOnClosedTriangulation wrapper, and any other stays a
        /// BRep_PolygonOnTriangulation.
        /// </summary>
        public static unsafe BRep_PolygonOnTriangulation CreateDowncasted(global::BRep_PolygonOnTriangulation* instance)
        {
            if ((instance == default(global::BRep_PolygonOnTriangulation*)))
            {
                return null;
            }
            if (global::Module1.Standard_Transient_IsKind(((global::Standard_Transient*)(instance)), global::Module1.BRep_PolygonOnClosedTriangulation_TypeDescriptor()))
            {
                return new global::TELVIBEX.Occt.BRep_PolygonOnClosedTriangulation(((global::BRep_PolygonOnClosedTriangulation*)(instance)));
            }
            return new global::TELVIBEX.Occt.BRep_PolygonOnTriangulation(instance);
        }
    }
    
    /// <summary>
    /// Implementation of the Edge for BRep data structure.  In addition to the   basic functionnalities, this Edge implements a set of   curves representing the 3D curve and   some other parameters
    /// </summary>
    public sealed partial class BRep_TEdge : TopoDS_TEdge
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_TEdge(global::BRep_TEdge* nativeInstance) : base((global::TopoDS_TEdge*)nativeInstance)
        {
        }

        /// <summary>
        /// Same address as the base TopoDS_TEdge pointer, typed as the native BRep edge.
        /// </summary>
        public unsafe global::BRep_TEdge* NativeInstance
        {
            get
            {
                return ((global::BRep_TEdge*)(this._NativeInstance));
            }
        }
        
        /// <summary>
        /// Writes the edge tolerance straight into the double at byte offset 32, so any value, even
        /// one smaller than the current one, replaces it; UpdateTolerance is the variant that only
        /// grows it.
        /// </summary>
        public unsafe void Tolerance(double T)
        {
            *((double*)(((ulong)(global::BRep_TEdge*)(this._NativeInstance) + 32))) = T;
            GC.KeepAlive(this);
        }
        
        public unsafe double Tolerance()
        {
            // Reads the same offset-32 field that the setter and UpdateTolerance write.
            double ret = *((double*)(((ulong)(global::BRep_TEdge*)(this._NativeInstance) + 32)));
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Only raises the tolerance: with 1e-7 stored, T = 1e-5 replaces it, while T = 1e-9 leaves
        /// 1e-7; a NaN T fails the comparison and changes nothing.
        /// </summary>
        public unsafe void UpdateTolerance(double T)
        {
            global::BRep_TEdge* _this = ((global::BRep_TEdge*)(this._NativeInstance));
            if ((T > *((double*)(((ulong)_this + 32)))))
            {
                *((double*)(((ulong)_this + 32))) = T;
            }
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// SameParameter, SameRange and Degenerated each pair a setter with a getter, and both call
        /// the matching Module1 function instead of using a field offset.
        /// </summary>
        public unsafe void SameParameter([MarshalAs(UnmanagedType.U1)] bool S)
        {
            global::Module1.BRep_TEdge_SameParameter(((global::BRep_TEdge*)(this._NativeInstance)), S);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SameParameter()
        {
            bool ret = global::Module1.BRep_TEdge_SameParameter(((global::BRep_TEdge*)(this._NativeInstance)));
            GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe void SameRange([MarshalAs(UnmanagedType.U1)] bool S)
        {
            global::Module1.BRep_TEdge_SameRange(((global::BRep_TEdge*)(this._NativeInstance)), S);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SameRange()
        {
            bool ret = global::Module1.BRep_TEdge_SameRange(((global::BRep_TEdge*)(this._NativeInstance)));
            GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe void Degenerated([MarshalAs(UnmanagedType.U1)] bool S)
        {
            global::Module1.BRep_TEdge_Degenerated(((global::BRep_TEdge*)(this._NativeInstance)), S);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Degenerated()
        {
            bool ret = global::Module1.BRep_TEdge_Degenerated(((global::BRep_TEdge*)(this._NativeInstance)));
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Sealed class: wraps the pointer as given, without null or kind tests.
        /// </summary>
        public static unsafe BRep_TEdge CreateDowncasted(global::BRep_TEdge* instance)
        {
            return new global::TELVIBEX.Occt.BRep_TEdge(instance);
        }
    }
}
