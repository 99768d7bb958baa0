using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    /// <summary>Sequence of BSplineSurface</summary>
    public sealed unsafe partial class Geom_SequenceOfBSplineSurface : NativeHandle3, IGeomBSplineSurfaceList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe Geom_BSplineSurface Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            var __object = (global::Geom_BSplineSurface*)*(uint*)__item;
            GC.KeepAlive(this);
            return Geom_BSplineSurface.CreateDowncasted(__object);
        }

        public Geom_SequenceOfBSplineSurface(NativeBSplineSequence* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// The raw pointer is only valid while this wrapper stays reachable. Code that uses it
        /// directly must keep the wrapper alive itself, as the methods here do.
        /// </summary>
        public NativeBSplineSequence* NativeInstance => _NativeInstance;
        /// <summary>Size - Number of items</summary>
        public Int32 Size()
        {
            var __ret = _NativeInstance->Size();
            // GC.KeepAlive after the native call keeps this wrapper reachable until the call has
            // returned. Without it the wrapper could be collected while its native pointer is
            // still in use, so every instance method here ends the same way.
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Length - Number of items</summary>
        public Int32 Length()
        {
            var __ret = _NativeInstance->Length();
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Lower - Method for consistency with other collections.</summary>
        public Int32 Lower()
        {
            // Lower is fixed at 1 without a native call because the sequence is 1-based.
            // GC.KeepAlive here only keeps the shape of the other members.
            GC.KeepAlive(this);
            return 1;
        }
        /// <summary>Upper - Method for consistency with other collections.</summary>
        public Int32 Upper()
        {
            // For a 1-based sequence Upper equals the item count. With 3 items the range is 1..3,
            // and an empty sequence gives 1..0.
            var __ret = _NativeInstance->Upper();
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>IsEmpty - Query if collection is empty.</summary>
        public Boolean IsEmpty()
        {
            var __ret = _NativeInstance->IsEmpty();
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Reverse - Replace this list by the reverse one</summary>
        public void Reverse()
        {
            // Works in place, so item 1 ends up at position Length().
            _NativeInstance->Reverse();
            GC.KeepAlive(this);
        }
        /// <summary>Exchange - Exchange two members</summary>
        public void Exchange(Int32 I, Int32 J)
        {
            _NativeInstance->Exchange(I, J);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Split
        /// Split in two sequence
        /// The initial sequence is cut in two, the result is
        /// in theSeq1; theSeq2 contains the (length-index) last items.
        /// </summary>
        public void Split(Int32 theIndex, Geom_SequenceOfBSplineSurface theSeq)
        {
            var _arg_this_ = theSeq.NativeInstance;
            _arg_this_->Clear((NativeSequenceNode*)((byte*)_NativeInstance + 4));
            _NativeInstance->Split(theIndex, (NCollection_BaseSequence*)_arg_this_);
            GC.KeepAlive(this);
        }
        public IEnumerator<Geom_BSplineSurface> GetEnumerator()
        {
            // Lower() and Upper() are read once here and passed by value, so the enumerator's
            // range is fixed when it is created. Items added or removed afterwards do not change
            // that range.
            return new BSplineSurfaceEnumerator(this, Lower(), Upper());
        }
        public IEnumerator GetEnumerator2()
        {
            return new BSplineSurfaceEnumerator(this, Lower(), Upper());
        }
        /// <summary>
        /// The explicit IEnumerable implementation forwards to GetEnumerator2, which builds the
        /// same enumerator as the generic overload.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
        public sealed unsafe partial class Iterator : NativeIteratorHandle2
        {
            public Iterator(NativeBSplineSequence.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            public NativeBSplineSequence.Iterator* NativeInstance => _NativeInstance;
            /// <summary>More - iteration is not over</summary>
            public Boolean More()
            {
                var __ret = *(Int32*)_NativeInstance == 0 ? (byte)0 : (byte)1;
                GC.KeepAlive(this);
                return __ret != 0;
            }
            /// <summary>IsEqual - comparison 2 iterators</summary>
            public Boolean IsEqual(Geom_SequenceOfBSplineSurface.Iterator theOther)
            {
                var __ret = *(Int32*)_NativeInstance == *(Int32*)theOther._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }

            /// <summary>IsEqual - comparison 2 iterators</summary>
            public override Boolean Equals(object obj)
            {
                // The same instance short-circuits to true before any native memory is read.
                if (System.Object.ReferenceEquals(this, obj))
                    return true;
                // A null argument gives false instead of reaching into a missing native instance.
                if (System.Object.ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; }

                Type t = this.GetType();
                Type other = obj.GetType();
                // Only this type or a subclass gets past this check, so the cast below cannot
                // throw for an object of another type.
                if (!t.Equals(other) && !other.IsSubclassOf(t)) { GC.KeepAlive(this); return false; }
                var p = (Geom_SequenceOfBSplineSurface.Iterator)obj;
                // Same comparison as IsEqual.
                var __ret = *(Int32*)_NativeInstance == *(Int32*)p._NativeInstance;
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
    /// <summary>Definition of geometric surface (abstract class).</summary>
    public unsafe partial class Geom_Geometry : Standard_Transient
    {
        public Geom_Geometry(NativeInitTag.InitMode init) : base(init)
        {
        }

        /// <summary>
        /// The native type is abstract, so this parameterless constructor always throws.
        /// </summary>
        public Geom_Geometry() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                // thisObj is never set to true, so the finally always disposes the base built in
                // Uninitialized mode before the NotImplementedException leaves the constructor.
                if (!thisObj) base.Dispose(true);
            }

        }
        /// <summary>
        /// Wraps the pointer as it is, with no type test. Use CreateDowncasted to get the most
        /// specific wrapper.
        /// </summary>
        public Geom_Geometry(global::Geom_Geometry* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        public new global::Geom_Geometry* NativeInstance => (global::Geom_Geometry*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_Geometry CreateDowncasted(global::Geom_Geometry* instance)
        {
            // A null native pointer maps to null, not to a wrapper around null.
            if (instance == null) return null;
            // The first IsKind match wins, and each branch hands off to that level's
            // CreateDowncasted. The result is the deepest wrapper type these levels know. IsKind
            // also matches subclasses, so a derived kind has to be tested before any of its bases.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_AxisPlacement_Type_())) return Geom_AxisPlacement.CreateDowncasted((global::Geom_AxisPlacement*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Curve_Type_())) return Geom_Curve.CreateDowncasted((global::Geom_Curve*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Surface_Type_())) return Geom_Surface.CreateDowncasted((global::Geom_Surface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Point_Type_())) return Geom_Point.CreateDowncasted((global::Geom_Point*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Vector_Type_())) return Geom_Vector.CreateDowncasted((global::Geom_Vector*)instance);
            // A kind matched by none of the branches still gets a plain Geom_Geometry wrapper
            // rather than null.
            return new Geom_Geometry(instance);
        }
    }
    /// <summary>
    /// Describes a coordinate system in 3D space.
    /// Geom_AxisPlacement is the abstract root of the hierarchy.
    /// The 3D space is defined by its cartesian coordinate system
    /// (see gp_Ax3 for detailed description of such coordinate systems).
    /// All types of Axis placement are parameterized by the definition
    /// of their axis passing through their Location point.
    /// </summary>
    public unsafe partial class Geom_AxisPlacement : Geom_Geometry
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_AxisPlacement(global::Geom_AxisPlacement* nativeInstance) : base((global::Geom_Geometry*)nativeInstance)
        {
        }

        /// <summary>
        /// Always throws. The base is disposed in the finally for the same reason as in
        /// Geom_Geometry().
        /// </summary>
        public Geom_AxisPlacement() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!thisObj) base.Dispose(true);
            }

        }
        public new global::Geom_AxisPlacement* NativeInstance => (global::Geom_AxisPlacement*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_AxisPlacement CreateDowncasted(global::Geom_AxisPlacement* instance)
        {
            if (instance == null) return null;
            // Axis1 and Axis2 placements are leaves here, so they are constructed directly without
            // a further dispatch.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Axis1Placement_Type_())) return new Geom_Axis1Placement((global::Geom_Axis1Placement*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Axis2Placement_Type_())) return new Geom_Axis2Placement((global::Geom_Axis2Placement*)instance);
            // Other placement kinds fall back to the Geom_AxisPlacement wrapper.
            return new Geom_AxisPlacement(instance);
        }
    }
    /// <summary>Describes a coordinate system in 3D space.</summary>
    public sealed unsafe partial class Geom_Axis1Placement : Geom_AxisPlacement
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_Axis1Placement(global::Geom_Axis1Placement* nativeInstance) : base((global::Geom_AxisPlacement*)nativeInstance)
        {
        }

        public new global::Geom_Axis1Placement* NativeInstance => (global::Geom_Axis1Placement*)_NativeInstance;
        /// <summary>
        /// Assigns to <me> the symmetrical axis of its previous axis.
        /// </summary>
        public void Reverse()
        {
            OCCInvoker.Geom_Axis1Placement_Reverse_(((global::Geom_Axis1Placement*)_NativeInstance));
            GC.KeepAlive(this);
        }
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_Axis1Placement CreateDowncasted(global::Geom_Axis1Placement* instance)
        {
            // Leaf type: no IsKind test is made, so the caller must already know the pointer is a
            // Geom_Axis1Placement.
            return new Geom_Axis1Placement(instance);
        }
    }
    /// <summary>
    /// Describes an axis placement with two perpendicular axis X and Y.
    /// A Geom_AxisPlacement defines a 3D coordinate system where the Z axis is the cross product of X and Y axis
    /// (in a right-handed coordinate system).
    /// The 2D space is defined in a similar way by its main direction called XDirection.
    /// </summary>
    public sealed unsafe partial class Geom_Axis2Placement : Geom_AxisPlacement
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_Axis2Placement(global::Geom_Axis2Placement* nativeInstance) : base((global::Geom_AxisPlacement*)nativeInstance)
        {
        }

        public new global::Geom_Axis2Placement* NativeInstance => (global::Geom_Axis2Placement*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_Axis2Placement CreateDowncasted(global::Geom_Axis2Placement* instance)
        {
            // Leaf type: no IsKind test is made, so the caller must already know the pointer is a
            // Geom_Axis2Placement.
            return new Geom_Axis2Placement(instance);
        }
    }
    /// <summary>Describes the abstract concept of a curve.</summary>
    public unsafe partial class Geom_Curve : Geom_Geometry
    {
        public Geom_Curve(NativeInitTag.InitMode init) : base(init)
        {
        }

        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom_Curve(global::Geom_Curve* nativeInstance) : base((global::Geom_Geometry*)nativeInstance)
        {
        }

        public Geom_Curve() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!thisObj) base.Dispose(true);
            }

        }
        internal new global::Geom_Curve* NativeInstance => (global::Geom_Curve*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        internal static new Geom_Curve CreateDowncasted(global::Geom_Curve* instance)
        {
            if (instance == null) return null;
            // BoundedCurve and Conic have subtypes of their own and recurse. Line and OffsetCurve
            // are leaves and are built directly.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BoundedCurve_Type_())) return Geom_BoundedCurve.CreateDowncasted((global::Geom_BoundedCurve*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Conic_Type_())) return Geom_Conic.CreateDowncasted((global::Geom_Conic*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_Line_Type_())) return new Geom_Line((global::Geom_Line*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_OffsetCurve_Type_())) return new Geom_OffsetCurve((global::Geom_OffsetCurve*)instance);
            // Curve kinds not listed above keep the Geom_Curve wrapper.
            return new Geom_Curve(instance);
        }
    }
    /// <summary>
    /// Describes the abstract concept of a curve which is bounded in parameteric space.
    /// The bounds of the curve are defined at construction time and cannot be modified.
    /// </summary>
    public unsafe partial class Geom_BoundedCurve : Geom_Curve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_BoundedCurve(global::Geom_BoundedCurve* nativeInstance) : base((global::Geom_Curve*)nativeInstance)
        {
        }

        public Geom_BoundedCurve() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!thisObj) base.Dispose(true);
            }

        }
        public new global::Geom_BoundedCurve* NativeInstance => (global::Geom_BoundedCurve*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_BoundedCurve CreateDowncasted(global::Geom_BoundedCurve* instance)
        {
            if (instance == null) return null;
            // Bezier, BSpline and trimmed curves are leaf wrappers, built directly.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BezierCurve_Type_())) return new Geom_BezierCurve((global::Geom_BezierCurve*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BSplineCurve_Type_())) return new Geom_BSplineCurve((global::Geom_BSplineCurve*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_TrimmedCurve_Type_())) return new Geom_TrimmedCurve((global::Geom_TrimmedCurve*)instance);
            // Other bounded kinds keep the Geom_BoundedCurve wrapper.
            return new Geom_BoundedCurve(instance);
        }
    }
    /// <summary>
    /// Describes a Bezier curve - a non-rational parametric curve
    /// defined by 'n' control points P(0), P(1),..., P(n),
    /// where 'n' can vary from 1 to infinite.
    /// For the parametric value 'u' varying from 'um' = 0.0,
    /// to 'up' = 1.0, the corresponding point of the curve is defined by:
    /// P(u) = the sum for i from 0 to
    /// n of { Bin(i,n) * u** i * (1-u)** (n-i) * P(i) }
    /// Bin(i,n) = n! / (i! (n-i)! ) are Newton binomial coefficients
    /// The continuity of a Bezier curve is infinite.
    /// The main properties of a Bezier curve are:
    /// - It is always tangent to the first and last edges of the control polygone,
    /// - the curve is always inside the convex hull of its control points.
    /// A Bezier curve can also be rational. In this case a weight is given
    /// to each control point.
    /// </summary>
    public sealed unsafe partial class Geom_BezierCurve : Geom_BoundedCurve
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom_BezierCurve(global::Geom_BezierCurve* nativeInstance) : base((global::Geom_BoundedCurve*)nativeInstance)
        {
        }

        internal new global::Geom_BezierCurve* NativeInstance => (global::Geom_BezierCurve*)_NativeInstance;
        /// <summary>
        /// Increases the degree of a bezier curve.
        /// If <Degree> is not greater than the degree
        /// of <me>, nothing is done. If <Degree> is greater
        /// than MaxDegree(), an exception is raised.
        /// Warning
        /// Degree() cannot exceed the value returned by MaxDegree().
        /// </summary>
        public void Increase(Int32 Degree)
        {
            // Degree is a target, not an increment. A degree 3 curve has 4 poles, and Increase(5)
            // leaves it with 6 poles. Increase(3) or lower leaves it unchanged.
            OCCInvoker.Geom_BezierCurve_Increase_(((global::Geom_BezierCurve*)_NativeInstance), Degree);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// This is used internally to remove the pole of index <Index>
        /// from the pole table.
        /// Warning
        /// Caution: Index is no matter checked in this method.
        /// It is an internal method called only after RemovePoles has
        /// checked corectness of its input parameters.
        /// </summary>
        public void RemovePole(Int32 Index)
        {
            OCCInvoker.Geom_BezierCurve_RemovePole_(((global::Geom_BezierCurve*)_NativeInstance), Index);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Segments the Bezier curve between U1 and U2 which can be out
        /// or inside the bounds of the curve.
        /// Note: the length of the curve is not modified.
        /// - the Control points of <me> are modified.
        /// - the knots and the multiplicities are modified.
        /// If <me> is periodic it is transformed into non periodic
        /// curve.
        /// Exceptions
        /// Standard_DomainError if U1 = U2 within
        /// Resolution from gp.
        /// </summary>
        public void Segment(Double U1, Double U2)
        {
            // Works in place. Bezier subdivision keeps the degree, so NbPoles() stays the same and
            // only the pole positions, and the weights if rational, change.
            OCCInvoker.Geom_BezierCurve_Segment_(((global::Geom_BezierCurve*)_NativeInstance), U1, U2);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Set the point of index <Index> to be <Weight>
        /// if <Index> is not in [1, NbPoles] tyhen the pole is set
        /// to <Weight>.
        /// if the abscissa or the ordinate is not define on the surface
        /// an error is raised.
        /// Exceptions
        /// Standard_OutOfRange if <Index> is not in [1, NbPoles]
        /// Standard_ConstructionError if the weight <Weight> is
        /// negative.
        /// </summary>
        public void SetWeight(Int32 Index, Double Weight)
        {
            // Only the ratios between weights matter. Weights {1, 2, 1} make the curve rational,
            // while {2, 2, 2} leave IsRational false because all weights are the same.
            OCCInvoker.Geom_BezierCurve_SetWeight_(((global::Geom_BezierCurve*)_NativeInstance), Index, Weight);
            GC.KeepAlive(this);
        }
        /// <summary>IsRational - Returns true if the weights are not all the same</summary>
        public Boolean IsRational()
        {
            var __ret = OCCInvoker.Geom_BezierCurve_IsRational_(((global::Geom_BezierCurve*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Degree - Returns the polynomial degree of the bezier.</summary>
        public Int32 Degree()
        {
            var __ret = OCCInvoker.Geom_BezierCurve_Degree_(((global::Geom_BezierCurve*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Returns the number of poles of the bezier.</summary>
        public Int32 NbPoles()
        {
            var __ret = OCCInvoker.Geom_BezierCurve_NbPoles_(((global::Geom_BezierCurve*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Returns in the output variable P the coordinates of all the poles of the bezier curve
        /// .
        /// Exceptions
        /// Standard_DimensionError if the length of P is less
        /// than the number of poles of the bezier.
        /// </summary>
        public void Poles(TColgp_Array1OfPnt P)
        {
            // P must hold at least NbPoles() points, which is Degree() + 1. A degree 3 curve needs
            // length 4 or more.
            OCCInvoker.Geom_BezierCurve_Poles_(((global::Geom_BezierCurve*)_NativeInstance), P.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Weight - Returns the weight of the control point of index Index</summary>
        public Double Weight(Int32 Index)
        {
            var __ret = OCCInvoker.Geom_BezierCurve_Weight_(((global::Geom_BezierCurve*)_NativeInstance), Index);
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Returns the array TWeights of the weights of the control points of the bezier.
        /// </summary>
        public TColStd_Array1OfReal Weights()
        {
            NativeRealArray* __ret = OCCInvoker.Geom_BezierCurve_Weights_(((global::Geom_BezierCurve*)_NativeInstance));
            GC.KeepAlive(this);
            // A null native array comes back as null rather than as a wrapper around a null
            // pointer.
            if (__ret == null) return null;
            return new TColStd_Array1OfReal((NativeRealArrayHandle*)__ret);
        }
        /// <summary>
        /// Returns in the output variable W the weights to all the poles of the bezier curve.
        /// Exceptions
        /// Standard_DimensionError if the length of W is less
        /// than the number of poles of the Bezier.
        /// </summary>
        public void Weights(TColStd_Array1OfReal W)
        {
            // W follows the same length rule as P in Poles: at least NbPoles() entries.
            OCCInvoker.Geom_BezierCurve_Weights_(((global::Geom_BezierCurve*)_NativeInstance), W.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Returns the value of the maximum polynomial degree of any Geom_BezierCurve. This value is 25.</summary>
        public static Int32 MaxDegree()
        {
            // Static and tied to no instance, so there is no wrapper to keep alive.
            var __ret = OCCInvoker.Geom_BezierCurve_MaxDegree_();
            return __ret;
        }
        /// <summary>Type Information for Run-Time Type Identification</summary>
        internal static new Geom_BezierCurve CreateDowncasted(global::Geom_BezierCurve* instance)
        {
            // Leaf type with no IsKind test. The pointer must already be a Geom_BezierCurve.
            return new Geom_BezierCurve(instance);
        }
    }
    /// <summary>
    /// Describes the abstract concept of a Surface.
    /// </summary>
    public unsafe partial class Geom_Surface : Geom_Geometry
    {
        public Geom_Surface(NativeInitTag.InitMode init) : base(init)
        {
        }

        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom_Surface(global::Geom_Surface* nativeInstance) : base((global::Geom_Geometry*)nativeInstance)
        {
        }

        public Geom_Surface() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!thisObj) base.Dispose(true);
            }

        }
        internal new global::Geom_Surface* NativeInstance => (global::Geom_Surface*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        internal static new Geom_Surface CreateDowncasted(global::Geom_Surface* instance)
        {
            if (instance == null) return null;
            // BoundedSurface, ElementarySurface and SweptSurface recurse into their own dispatch.
            // OffsetSurface is a leaf.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BoundedSurface_Type_())) return Geom_BoundedSurface.CreateDowncasted((global::Geom_BoundedSurface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_ElementarySurface_Type_())) return Geom_ElementarySurface.CreateDowncasted((global::Geom_ElementarySurface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_OffsetSurface_Type_())) return new Geom_OffsetSurface((global::Geom_OffsetSurface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_SweptSurface_Type_())) return Geom_SweptSurface.CreateDowncasted((global::Geom_SweptSurface*)instance);
            // Surface kinds not listed above keep the Geom_Surface wrapper.
            return new Geom_Surface(instance);
        }
    }
    /// <summary>
    /// Describes the abstract concept of a Surface which is Bounded in the parametric space.
    /// </summary>
    public unsafe partial class Geom_BoundedSurface : Geom_Surface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Geom_BoundedSurface(global::Geom_BoundedSurface* nativeInstance) : base((global::Geom_Surface*)nativeInstance)
        {
        }

        public Geom_BoundedSurface() : base(NativeInitTag.InitMode.Uninitialized)
        {
            bool thisObj = false;
            try
            {
                throw new NotImplementedException("Native class is abstract");
            }
            finally
            {
                if (!thisObj) base.Dispose(true);
            }

        }
        public new global::Geom_BoundedSurface* NativeInstance => (global::Geom_BoundedSurface*)_NativeInstance;
        /// <summary>Type Information for Run-Time Type Identification</summary>
        public static new Geom_BoundedSurface CreateDowncasted(global::Geom_BoundedSurface* instance)
        {
            if (instance == null) return null;
            // Bezier, BSpline and rectangular trimmed surfaces are leaf wrappers, built directly.
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BezierSurface_Type_())) return new Geom_BezierSurface((global::Geom_BezierSurface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_BSplineSurface_Type_())) return new Geom_BSplineSurface((global::Geom_BSplineSurface*)instance);
            if (OCCInvoker.IsKind((global::Standard_Transient*)instance, OCCInvoker.Geom_RectangularTrimmedSurface_Type_())) return new Geom_RectangularTrimmedSurface((global::Geom_RectangularTrimmedSurface*)instance);
            // Other bounded surface kinds keep the Geom_BoundedSurface wrapper.
            return new Geom_BoundedSurface(instance);
        }
    }
    /// <summary>
    /// Describes a Bezier Surface - a non-rational parametric surface
    /// defined by an array of control points and two parametric equations :
    /// - a Bezier curve of degree M with respect to the u parameter
    /// - a Bezier curve of degree N with respect to the v parameter
    /// u varies from 'urev' = 0.0 , to 'uper' = 1.0
    /// v varies from 'vrev' = 0.0 , to 'vper' = 1.0
    /// The analytical definition of a BezierSurface is:
    /// for u varying from 'vrev' = 0.0 to 'uper' = 1.0, and
    /// for v varying from 'urev' = 0.0 to 'vper' = 1.0
    /// P(u, v) = SUM{ Bi,M(u) * Bj,N(v) * Pij }
    /// where {i varies from 0 and j varies from 0 and i<=ki<=M and j <= kj <= N}
    /// P(u, v) is the point of parameter (u, v).
    /// Bi,M(u) are the basis bezier polynomials for the u parameter.
    /// Bj,N(v) are the basis bezier polynomials for the v parameter.
    /// PIJ are the control points defining the Bezier surface
    /// (MaxDegree() + 1 ) * ( MaxDegree() + 1) Bezier surfaces can be converted.
    /// into one B-Spline surface see the class BSplineSurface for
    /// further comments on poles and knots.
    /// Remark :
    /// - u is considered constant and v varies from 0.0 to 1.0.
    /// The U isoparametric curve is a Bezier curve.
    /// - v is considered constant and u varies from 0.0 to 1.0.
    /// The V isoparametric curve is a Bezier curve.
    /// </summary>
    public sealed unsafe partial class Geom_BezierSurface : Geom_BoundedSurface
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe Geom_BezierSurface(global::Geom_BezierSurface* nativeInstance) : base((global::Geom_BoundedSurface*)nativeInstance)
        {
        }

        internal new global::Geom_BezierSurface* NativeInstance => (global::Geom_BezierSurface*)_NativeInstance;
        /// <summary>
        /// Permutes the U and V parameters of the surface
        /// </summary>
        public void ExchangeUV()
        {
            // Swapping the parameters swaps the counts and degrees too. A surface with 3 u-poles
            // and 5 v-poles has 5 u-poles and 3 v-poles afterwards.
            OCCInvoker.Geom_BezierSurface_ExchangeUV_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Increases the degree of <me> in the u parameter to UDegree
        /// and in the v parameter to VDegree.
        /// Raises ConstructionError if UDegree or VDegree are higher
        /// than GeomEvaluator2d::MaxDegree().
        /// Raises ConstructionError if UDegree or VDegree are lower
        /// than the current degrees.
        /// </summary>
        public void Increase(Int32 UDeg, Int32 VDeg)
        {
            // UDeg and VDeg are target degrees. Increase(4, 4) on a surface of degrees 2 and 3
            // leaves 5 × 5 poles.
            OCCInvoker.Geom_BezierSurface_Increase_(((global::Geom_BezierSurface*)_NativeInstance), UDeg, VDeg);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> AFTER RowIndex</summary>
        public void InsertPoleColAfter(Int32 VIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            // A column is addressed by VIndex and holds one pole for each u index. CPoles, and
            // CPoleWeights when given, therefore line up with NbUPoles().
            OCCInvoker.Geom_BezierSurface_InsertPoleColAfter_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> AFTER RowIndex</summary>
        public void InsertPoleColAfter(Int32 VIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleColAfter_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> BEFORE RowIndex</summary>
        public void InsertPoleColBefore(Int32 VIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleColBefore_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> BEFORE RowIndex</summary>
        public void InsertPoleColBefore(Int32 VIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleColBefore_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> AFTER VIndex</summary>
        public void InsertPoleRowAfter(Int32 UIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            // A row is addressed by UIndex and holds one pole for each v index, so CPoles lines up
            // with NbVPoles().
            OCCInvoker.Geom_BezierSurface_InsertPoleRowAfter_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> AFTER VIndex</summary>
        public void InsertPoleRowAfter(Int32 UIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleRowAfter_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> BEFORE VIndex</summary>
        public void InsertPoleRowBefore(Int32 UIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleRowBefore_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Inserts the array of poles <CPoles> BEFORE VIndex</summary>
        public void InsertPoleRowBefore(Int32 UIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_InsertPoleRowBefore_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Removes the row of poles of range <VIndex> from the poles rows table.
        /// If the surface was not rational, it becomes rational.
        /// Exceptions
        /// Standard_OutOfRange if VIndex < 1 or VIndex > NbVPoles..
        /// </summary>
        public void RemovePoleCol(Int32 VIndex)
        {
            // One fewer v pole also lowers VDegree() by one, since a Bezier degree is always its
            // pole count minus one.
            OCCInvoker.Geom_BezierSurface_RemovePoleCol_(((global::Geom_BezierSurface*)_NativeInstance), VIndex);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Removes the row of poles of range <UIndex> from the poles rows table.
        /// If the surface was not rational, it becomes rational.
        /// Exceptions
        /// Standard_OutOfRange if UIndex < 1 or VIndex > NbUPoles..
        /// </summary>
        public void RemovePoleRow(Int32 UIndex)
        {
            // One fewer u pole also lowers UDegree() by one.
            OCCInvoker.Geom_BezierSurface_RemovePoleRow_(((global::Geom_BezierSurface*)_NativeInstance), UIndex);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Segments the Bezier surface between u1 and u2 in the u parameter and
        /// v1 and v2 in the v parameter.
        /// u1 or u2 can be out or inside the bounds of the surface.
        /// The same for v1 and v2.
        /// Note: The surface is not extended.
        /// - the Control points of <me> are modified
        /// - the knots and the multiplicities are modified
        /// Exceptions
        /// Standard_DomainError if U1 = U2 or V1 = V2 within
        /// Resolution from gp.
        /// If U1 and U2 are two knots the equality is checked
        /// with the epsilon of the knots table.
        /// If V1 and V2 are two knots the equality is checked
        /// with the epsilon of the knots table.
        /// </summary>
        public void Segment(Double U1, Double U2, Double V1, Double V2)
        {
            // Works in place. Both degrees are kept, so NbUPoles() and NbVPoles() stay the same.
            OCCInvoker.Geom_BezierSurface_Segment_(((global::Geom_BezierSurface*)_NativeInstance), U1, U2, V1, V2);
            GC.KeepAlive(this);
        }
        /// <summary>Substitutes the row of ranke <VIndex> of the poles table.</summary>
        public void SetPoleCol(Int32 VIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_SetPoleCol_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Substitutes the row of ranke <VIndex> of the poles table.</summary>
        public void SetPoleCol(Int32 VIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_SetPoleCol_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Substitutes the row of ranke <UIndex> of the poles table.</summary>
        public void SetPoleRow(Int32 UIndex, TColgp_Array1OfPnt CPoles, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_SetPoleRow_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Substitutes the row of ranke <UIndex> of the poles table.</summary>
        public void SetPoleRow(Int32 UIndex, TColgp_Array1OfPnt CPoles)
        {
            OCCInvoker.Geom_BezierSurface_SetPoleRow_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoles.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Sets the weight of the pole of indexes (Uindex, Vindex) to Weight.</summary>
        public void SetWeight(Int32 UIndex, Int32 VIndex, Double Weight)
        {
            // UIndex selects the row and VIndex the column of the pole grid.
            OCCInvoker.Geom_BezierSurface_SetWeight_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, VIndex, Weight);
            GC.KeepAlive(this);
        }
        /// <summary>Sets the weights of the row or poles of range <VIndex>.</summary>
        public void SetWeightCol(Int32 VIndex, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_SetWeightCol_(((global::Geom_BezierSurface*)_NativeInstance), VIndex, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Sets the weights of the row or poles of range <UIndex>.</summary>
        public void SetWeightRow(Int32 UIndex, TColStd_Array1OfReal CPoleWeights)
        {
            OCCInvoker.Geom_BezierSurface_SetWeightRow_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, CPoleWeights.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Returns the number of poles in the u parameter</summary>
        public Int32 NbUPoles()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_NbUPoles_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Returns the number of poles in the v parameter</summary>
        public Int32 NbVPoles()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_NbVPoles_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Returns in the output variable P the coordinates of all the poles of the surface.
        /// Exceptions
        /// Standard_DimensionError if the length of P is less than
        /// NbUPoles()*NbVPoles()
        /// </summary>
        public void Poles(TColgp_Array2OfPnt P)
        {
            // P must hold NbUPoles() × NbVPoles() points. Degrees 2 and 3 give 3 × 4 = 12.
            OCCInvoker.Geom_BezierSurface_Poles_(((global::Geom_BezierSurface*)_NativeInstance), P.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>Returns the degree of the Bezier surface in the u Direction.</summary>
        public Int32 UDegree()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_UDegree_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Returns the degree of the Bezier surface in the v Direction.</summary>
        public Int32 VDegree()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_VDegree_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>Weight - Returns the weight of the control point of indexes Uindex, Vindex</summary>
        public Double Weight(Int32 UIndex, Int32 VIndex)
        {
            var __ret = OCCInvoker.Geom_BezierSurface_Weight_(((global::Geom_BezierSurface*)_NativeInstance), UIndex, VIndex);
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Assigns to <TWeights> the array of the weights of the control points of the bezier.
        /// </summary>
        public TColStd_Array2OfReal Weights()
        {
            NativeArray2OfReal* __ret = OCCInvoker.Geom_BezierSurface_Weights_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            // A null native array comes back as null rather than as a wrapper around a null
            // pointer.
            if (__ret == null) return null;
            return new TColStd_Array2OfReal(__ret);
        }
        /// <summary>
        /// Returns in the output variable W the weights to all the poles of the surface.
        /// Exceptions
        /// Standard_DimensionError if the length of W is less than
        /// NbUPoles()*NbVPoles().
        /// </summary>
        public void Weights(TColStd_Array2OfReal W)
        {
            // Same size rule as Poles: one weight per pole, NbUPoles() × NbVPoles() in all.
            OCCInvoker.Geom_BezierSurface_Weights_(((global::Geom_BezierSurface*)_NativeInstance), W.NativeInstance);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// True if the weights are not all equal to 1.0 in the u Direction.
        /// </summary>
        public Boolean IsURational()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_IsURational_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// True if the weights are not all equal to 1.0 in the v Direction.
        /// </summary>
        public Boolean IsVRational()
        {
            var __ret = OCCInvoker.Geom_BezierSurface_IsVRational_(((global::Geom_BezierSurface*)_NativeInstance));
            GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Returns the value of the maximum polynomial degree of any Geom_BezierCurve.
        /// This value is 25
        /// </summary>
        public static Int32 MaxDegree()
        {
            // Static and tied to no instance, so there is no wrapper to keep alive.
            var __ret = OCCInvoker.Geom_BezierSurface_MaxDegree_();
            return __ret;
        }
        /// <summary>Type Information for Run-Time Type Identification</summary>
        internal static new Geom_BezierSurface CreateDowncasted(global::Geom_BezierSurface* instance)
        {
            // Leaf type with no IsKind test. The pointer must already be a Geom_BezierSurface.
            return new Geom_BezierSurface(instance);
        }
    }
}
