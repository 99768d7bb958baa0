using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class ShapeFix_FixSmallFace : ShapeFix_Root
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe ShapeFix_FixSmallFace(global::ShapeFix_FixSmallFace* nativeInstance) : base((global::ShapeFix_Root*)nativeInstance)
        {
        }


        /// <summary>
        /// Reinterprets the ShapeFix_Root pointer as this native type without a null check.
        /// </summary>
        public global::ShapeFix_FixSmallFace* NativeInstance => ((global::ShapeFix_FixSmallFace*)_NativeInstance);

        /// <summary>
        /// Initializes the algorithm with a shape To process.
        /// </summary>
        public void Init(TopoDS_Shape S)
        {
            // Sets the shape Perform will work on; call it before Perform.
            Module1.aqgf((global::ShapeFix_FixSmallFace*)_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Performs corresponding methods for solution of problems in small faces accoarding to modes.
        /// </summary>
        public void Perform()
        {
            // Applies the fixes to the shape given to Init. Nothing is returned here; the result
            // stays on the native object.
            Module1.aqge((global::ShapeFix_FixSmallFace*)_NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method eliminates small face with spot by replacing all its vertices by one vertex, which is computed as geometrical center of smallFace with spot.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReplaceVerticesInCaseOfSpot(TopoDS_Face F, double tol)
        {
            // tol is forwarded unchanged; zero or negative values are not rejected on this side.
            var ret = Module1.aqgc((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance, tol);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// This method eliminates small face with spot by removal of face.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveFacesInCaseOfSpot(TopoDS_Face F)
        {
            var ret = Module1.aqgb((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// This method eliminates small face with strip by replacing two edges or one edge with degenerated vertices with one edge.
        /// </summary>
        ///<param name="E1">edge common for face and strip</param>
        ///<param name="E2">second edge along strip (possibly degenerated)</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReplaceInCaseOfStrip(TopoDS_Face F, TopoDS_Edge E1, TopoDS_Edge E2, double tol)
        {
            // F, E1, E2 and tol are forwarded as given; none is checked against F on this side.
            var ret = Module1.aqfz((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance, E1.NativeInstance, E2.NativeInstance, tol);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// This method eliminates small face with strip by removing it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveFacesInCaseOfStrip(TopoDS_Face F)
        {
            var ret = Module1.aqfy((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Splits wire of face by degenerate point into two faces. This method eliminates faces with thread. If face has two wires then thread is considered so: if vertex which is middle point of edge, incides on two wires is incident only two edges.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SplitOneFace(TopoDS_Face F, TopoDS_Compound theSplittedFaces)
        {
            // theSplittedFaces is written by the native side, so pass a compound the caller keeps
            // and reads afterwards.
            var ret = Module1.aqfv((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance, theSplittedFaces.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// This method fix face with has outer wire and inner wires directed in one direction (so called tongue presentation) - reorients inner wires in the oppsite direction.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FixPinFace(TopoDS_Face F)
        {
            var ret = Module1.aqfr((global::ShapeFix_FixSmallFace*)_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// new hides the ShapeFix_Root factory, so the result is typed as ShapeFix_FixSmallFace.
        /// </summary>
        public static new unsafe ShapeFix_FixSmallFace CreateDowncasted(global::ShapeFix_FixSmallFace* instance)
        {
            return new ShapeFix_FixSmallFace(instance);
        }
    }
}
