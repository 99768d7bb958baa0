using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ShapeFix_IntersectionTool : IntersectionToolNativeBase
    {
        public ShapeFix_IntersectionTool(global::ShapeFix_IntersectionTool* nativeInstance) : base(nativeInstance, false) { }

        /// <summary>
        /// Borrows the struct, so release never deletes it. Since Unsafe.AsPointer does not pin,
        /// the struct must not move meanwhile.
        /// </summary>
        public ShapeFix_IntersectionTool(ref global::ShapeFix_IntersectionTool nativeInstance) : base((global::ShapeFix_IntersectionTool*)Unsafe.AsPointer(ref nativeInstance), false) { }

        public global::ShapeFix_IntersectionTool* NativeInstance => _NativeInstance;

        /// <summary>
        /// Splits the edge given by current parameter on surface.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SplitEdge(TopoDS_Edge edge, double param, TopoDS_Vertex vert, TopoDS_Face face, TopoDS_Edge newE1, TopoDS_Edge newE2, double preci)
        {
            // newE1 and newE2 receive the two resulting edges. The wrappers are written in place,
            // so pass ones the caller reads afterwards.
            var ret = Module1.aqfi(_NativeInstance, edge.NativeInstance, param, vert.NativeInstance, face.NativeInstance, newE1.NativeInstance, newE2.NativeInstance, preci);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Finds intersections of 2d and 3d curves between all edges for given face and fix by closed vertex. If face has the natural restriction, then it is necessary to set mode therein. Returns true if face has been modified.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixIntersectingWires(TopoDS_Face face)
        {
            var ret = Module1.aqfg(_NativeInstance, face.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }
}
