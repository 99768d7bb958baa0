using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Performs rebuild of edges. Can be used to copy PCurves and 3d curve from one edge to another, prepare edge for building curves (remove PCurves and 3d curve), rebuild PCurves and 3d curves, and to remove PCurve.</para>
    /// </summary>
    public sealed class ShapeBuild_Edge : NativeShapeBuildEdgeBase
    {
        /// <see cref="ShapeBuild_Edge"/>
        public unsafe ShapeBuild_Edge(ref global::ShapeBuild_Edge nativeInstance) : base((global::ShapeBuild_Edge*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="ShapeBuild_Edge"/>
        public unsafe ShapeBuild_Edge(global::ShapeBuild_Edge* nativeInstance) : base(nativeInstance, true)
        {
        }

        /// <summary>
        /// Typed view of the base pointer. It is null after disposal, and every edge operation
        /// below dereferences it.
        /// </summary>
        public unsafe global::ShapeBuild_Edge* NativeInstance
        {
            get
            {
                return (global::ShapeBuild_Edge*) _NativeInstance;
            }
        }

        /// <summary>
        /// <para>Copy Ranges from fromedge to toedge alpha, beta allow to specify scaling if alpha &lt;= beta, range is limited by beta else range fromedge]</para>
        /// </summary>
        public unsafe void CopyRanges(TopoDS_Edge toedge, TopoDS_Edge fromedge)
        {
            // The two-argument form passes alpha 0 and beta 1. Since 0 is not above 1, this takes
            // the alpha-less-or-equal-beta branch described in the summary.
            Module1.aqcs(_NativeInstance, toedge.NativeInstance, fromedge.NativeInstance, 0, 1);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Copy Ranges from fromedge to toedge alpha, beta allow to specify scaling if alpha &lt;= beta, range is limited by beta else range fromedge]</para>
        /// </summary>
        public unsafe void CopyRanges(TopoDS_Edge toedge, TopoDS_Edge fromedge, double alpha)
        {
            // Beta stays 1. Any alpha above 1 therefore exceeds beta and selects the other branch
            // of the summary's rule.
            Module1.aqcs(_NativeInstance, toedge.NativeInstance, fromedge.NativeInstance, alpha, 1);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Copy Ranges from fromedge to toedge alpha, beta allow to specify scaling if alpha &lt;= beta, range is limited by beta else range fromedge]</para>
        /// </summary>
        public unsafe void CopyRanges(TopoDS_Edge toedge, TopoDS_Edge fromedge, double alpha, double beta)
        {
            Module1.aqcs(_NativeInstance, toedge.NativeInstance, fromedge.NativeInstance, alpha, beta);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Sets Range vertex tolerances is not modified</para>
        /// </summary>
        public unsafe void SetRange3d(TopoDS_Edge edge, double first, double last)
        {
            // Only the edge's 3D range changes. Per the summary, vertex tolerances are left as
            // they are.
            Module1.aqcr(_NativeInstance, edge.NativeInstance, first, last);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Copies PCurves from one edge to another</para>
        /// </summary>
        public unsafe void CopyPCurves(TopoDS_Edge toedge, TopoDS_Edge fromedge)
        {
            // Destination comes first and source second, the same order as CopyRanges.
            Module1.aqcq(_NativeInstance, toedge.NativeInstance, fromedge.NativeInstance);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Removes corresponding PCurve if edge has the only one PCurve, it is removed and edge becomes degenerated.</para>
        /// </summary>
        public unsafe void RemovePCurve(TopoDS_Edge edge, TopoDS_Face face)
        {
            // Per the summary, if this is the edge's only PCurve, removing it leaves the edge
            // degenerated.
            Module1.aqco(_NativeInstance, edge.NativeInstance, face.NativeInstance);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Looks for pcurve related to face and sets it in edge.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ReassignPCurve(TopoDS_Edge edge, TopoDS_Face old, TopoDS_Face sub)
        {
            bool ret = Module1.aqcm(_NativeInstance, edge.NativeInstance, old.NativeInstance, sub.NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// <para>Removes corresponding 3d curve</para>
        /// </summary>
        public unsafe void RemoveCurve3d(TopoDS_Edge edge)
        {
            Module1.aqck(_NativeInstance, edge.NativeInstance);
            
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// <para>Returns true if curve 3d is built.</para>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool BuildCurve3d(TopoDS_Edge edge)
        {
            // Failure to build is reported through the returned bool, so callers must check it.
            bool ret = Module1.aqcj(_NativeInstance, edge.NativeInstance);
            
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
