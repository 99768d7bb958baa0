using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Divides faces on continuities. Inherits ShapeDivide basic tool
    /// </summary>
    public partial class ShapeUpgrade_FaceDivide : ShapeUpgrade_Tool
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_FaceDivide(global::ShapeUpgrade_FaceDivide* nativeInstance) : base((global::ShapeUpgrade_Tool*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_FaceDivide* NativeInstance
        {
            get => (global::ShapeUpgrade_FaceDivide*)_NativeInstance;
        }

        /// <summary>
        /// Initializes tool with a shape
        /// Init with default continuity C1 and angle = 0
        /// </summary>
        /// <param name="F"></param>
        public unsafe void Init(TopoDS_Face F)
        {
            OCCTInterop.ShapeUpgrade_FaceDivide_Init((global::ShapeUpgrade_FaceDivide*)_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// If Segment is True then a SplitSurface tool will be used by default.
        /// </summary>
        /// <param name="Segment"></param>
        public unsafe void SetSurfaceSegmentMode([MarshalAs(UnmanagedType.U1)] bool Segment)
        {
            // Segment is marshalled as a one-byte bool.
            OCCTInterop.ShapeUpgrade_FaceDivide_SetSurfaceSegmentMode((global::ShapeUpgrade_FaceDivide*)_NativeInstance, Segment);
            GC.KeepAlive(this);
        }

        public static unsafe new ShapeUpgrade_FaceDivide CreateDowncasted(global::ShapeUpgrade_FaceDivide* instance)
        {
            // A null pointer gives null, not a wrapper.
            if (instance == null)
            {
                return null;
            }

            // IsKind also matches subclasses, so each test picks the most specific wrapper defined
            // here. Both tested classes are sealed. Any other kind falls back to the base wrapper.
            if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_ClosedFaceDivide_get_type_descriptor()))
            {
                return new ShapeUpgrade_ClosedFaceDivide((global::ShapeUpgrade_ClosedFaceDivide*)instance);
            }
            if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_FaceDivideArea_get_type_descriptor()))
            {
                return new ShapeUpgrade_FaceDivideArea((global::ShapeUpgrade_FaceDivideArea*)instance);
            }
            return new ShapeUpgrade_FaceDivide(instance);
        }
    }
}
