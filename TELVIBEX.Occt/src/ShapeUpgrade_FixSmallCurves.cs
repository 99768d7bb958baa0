using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Fixes small 2d or 3d curves of edges.
    /// </summary>
    public partial class ShapeUpgrade_FixSmallCurves : ShapeUpgrade_Tool
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeUpgrade_FixSmallCurves(global::ShapeUpgrade_FixSmallCurves* nativeInstance) : base((global::ShapeUpgrade_Tool*)nativeInstance)
        {
        }

        public unsafe global::ShapeUpgrade_FixSmallCurves* NativeInstance
        {
            get => (global::ShapeUpgrade_FixSmallCurves*)_NativeInstance;
        }

        /// <summary>
        /// Initializes by an edge and a face for making pcurves
        /// </summary>
        /// <param name="theEdge"></param>
        /// <param name="theFace"></param>
        public unsafe void Init(TopoDS_Edge theEdge, TopoDS_Face theFace)
        {
            OCCTInterop.ShapeUpgrade_FixSmallCurves_Init((global::ShapeUpgrade_FixSmallCurves*)_NativeInstance, theEdge.NativeInstance, theFace.NativeInstance);
            GC.KeepAlive(this);
        }

        public static unsafe new ShapeUpgrade_FixSmallCurves CreateDowncasted(global::ShapeUpgrade_FixSmallCurves* instance)
        {
            // A null pointer gives null, not a wrapper.
            if (instance == null)
            {
                return null;
            }

            // IsKind also matches subclasses. ShapeUpgrade_FixSmallBezierCurves is sealed, so it
            // is the most specific wrapper here. Any other kind gets the base wrapper.
            if (OCCTInterop.Standard_Transient_IsKind((global::Standard_Transient*)instance, OCCTInterop.ShapeUpgrade_FixSmallBezierCurves_get_type_descriptor()))
            {
                return new ShapeUpgrade_FixSmallBezierCurves((global::ShapeUpgrade_FixSmallBezierCurves*)instance);
            }
            return new ShapeUpgrade_FixSmallCurves(instance);
        }
    }
}
