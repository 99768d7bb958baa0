using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This is basic tool for splitting shape. Basically, this tool contains
    /// information about shape |   init object S should be a compound of compounds
    /// of wires and standalone faces (that is result of the breaking down shape
    /// on sub-shapes by ShapeAnalysis_FreeBut)   by calling method Perform() you
    /// can to receive compound with splitted sub-shapes, basing on criterion from
    /// object of descendant class    
    /// </summary>
    public unsafe class ShapeUpgrade_ShapeDivide : NativeObjectBase22
    {
        /// @brief Initializes a managed wrapper for a native instance owned externally.
        /// @param nativeInstance Pointer to the native instance.
        /// @note The native instance is not deleted when the managed wrapper is finalized.
        public ShapeUpgrade_ShapeDivide(global::ShapeUpgrade_ShapeDivide* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Returns the base pointer with its own type. Subclasses hide this property with a cast to
        /// their native type.
        /// </summary>
        public global::ShapeUpgrade_ShapeDivide* NativeInstance
        {
            get => _NativeInstance;
        }

        /// <summary>
        /// Initializes object ShapeUpgrade_ShapeDivide, with the shape S.
        /// </summary>
        /// <param name="S"></param>
        public void Init(TopoDS_Shape S)
        {
            // A null S throws NullReferenceException before the native call.
            OCCTInterop.ShapeUpgrade_ShapeDivide_Init(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the value Prec as precision of the approximation.
        /// </summary>
        /// <param name="Prec"></param>
        public void SetPrecision(double Prec)
        {
            // Prec is forwarded unchanged, with no range check here.
            OCCTInterop.ShapeUpgrade_ShapeDivide_SetPrecision(_NativeInstance, Prec);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the maximum allowed tolerance, maxtol
        /// It is used to avoid exceeding of maxtol on edges as the result of fixing each
        /// edge to sameparameter (while recomputing tolerance according to accuracy
        /// of projection). It is taken into account by some fixes of ShapeFix_Shape.
        /// By default it is equal to Precision::Confusion()
        /// </summary>
        /// <param name="maxtol"></param>
        public void SetMaxTolerance(double maxtol)
        {
            // The two tolerance setters do not compare their values with each other. Their order
            // is left to the native tool.
            OCCTInterop.ShapeUpgrade_ShapeDivide_SetMaxTolerance(_NativeInstance, maxtol);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the minimum allowed tolerance, mintol.
        /// It is used to avoid situations when calculated tolerance is to small or zero
        /// Default value is Precision::Confusion();
        /// </summary>
        /// <param name="mintol"></param>
        public void SetMinTolerance(double mintol)
        {
            OCCTInterop.ShapeUpgrade_ShapeDivide_SetMinTolerance(_NativeInstance, mintol);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Setup face divide to fill resulting shape by: Segment 
        /// true - faces, Segment false - wires
        /// </summary>
        /// <param name="Segment"></param>
        public void SetSurfaceSegmentMode([MarshalAs(UnmanagedType.U1)] bool Segment)
        {
            // true fills the result with faces and false with wires. The value is marshalled as a
            // one-byte bool.
            OCCTInterop.ShapeUpgrade_ShapeDivide_SetSurfaceSegmentMode(_NativeInstance, Segment);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Setup edge mode for conversion. <br/>
        /// Param is int, just to avod including headers in it. Actually it is  ShapeDivide_EdgeMode::
        /// 
        /// // Convert only splittable edges<br/>
        /// ShapeDivide_SplitContinuity = 0, <br/>
        ///         
        ///         // convert splittable and 
        /// boundary edges according to boundary contdition<br/>
        /// ShapeDivide_SplitContinuityAndBoundaryEdges, <br/>
        ///         
        ///         // convert all edges - conversion mode<br/>
        /// ShapeDivide_ConvertAllEdges <br/>
        /// </summary>
        /// <param name="aEdgeMode"></param>
        public void SetEdgeMode(int aEdgeMode)
        {
            // The int is forwarded as is, so values outside the listed edge modes are not rejected
            // here.
            OCCTInterop.ShapeUpgrade_ShapeDivide_SetEdgeMode(_NativeInstance, aEdgeMode);
            GC.KeepAlive(this);
        }
    }
}
