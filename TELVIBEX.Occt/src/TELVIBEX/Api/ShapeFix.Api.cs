using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class ShapeFix_Face
    {
        /// <summary>
        /// A fixer of the face.
        /// </summary>
        public ShapeFix_Face(TopoDS_Face face) : this((global::ShapeFix_Face*)Module1.ShapeFix_New())
        {
            Init(face);
        }

        /// <summary>
        /// The face as fixed so far.
        /// </summary>
        public TopoDS_Face Face()
        {
            var face = new TopoDS_Face((global::TopoDS_Face*)Module1.ShapeFix_Result(_NativeInstance));
            GC.KeepAlive(this);
            return face;
        }
    }

    public unsafe partial class ShapeFix_Wire
    {
        /// <summary>
        /// A fixer of the wire lying on the face, at the precision prec.
        /// </summary>
        public ShapeFix_Wire(TopoDS_Wire wire, TopoDS_Face face, double prec) : this((global::ShapeFix_Wire*)Module1.ShapeFix_New())
        {
            Init(wire, face, prec);
        }

        /// <summary>
        /// The wire as fixed so far.
        /// </summary>
        public TopoDS_Wire Wire()
        {
            var wire = new TopoDS_Wire((global::TopoDS_Wire*)Module1.ShapeFix_Result(_NativeInstance));
            GC.KeepAlive(this);
            return wire;
        }
    }
}
