using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepFeat : TELVIBEX.Occt.FeatBase
    {
        #region Methods
        /// <summary>
        /// Places points on the edges of <S> and stores them in <Pt>.
        /// </summary>
        public static unsafe void SampleEdges(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TColgp_SequenceOfPnt Pt)
        {
            // Static call, so there is no wrapper instance to keep alive. Pt is the caller's
            // native sequence and receives the points.
            NativeSampleEdges(S.NativeInstance, Pt.NativeInstance);
        }

        /// <summary>
        /// Checks if the <F1> wire is into the <F2> wire
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool IsInside(TELVIBEX.Occt.TopoDS_Face F1, TELVIBEX.Occt.TopoDS_Face F2)
        {
            // Argument order matters: F1 is the one tested against F2.
            return NativeIsInside(F1.NativeInstance, F2.NativeInstance);
        }

        /// <summary>
        /// Caution !!!! <F> is IN/OUT
        /// Extends the <F> face infinitely.
        /// </summary>
        public static unsafe void FaceUntil(TELVIBEX.Occt.TopoDS_Shape S, TELVIBEX.Occt.TopoDS_Face F)
        {
            // F is modified in place, so the caller's face wrapper refers to the extended face
            // afterwards.
            NativeFaceUntil(S.NativeInstance, F.NativeInstance);
        }
        #endregion
    }
}
