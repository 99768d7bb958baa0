using System;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Bounds of a shape from its exact geometry rather than from its display triangulation.
    /// </summary>
    public static unsafe class ExactShapeBounds
    {
        /// <summary>
        /// Adds the exact bounds of the model to the box, without the shapes' tolerances.
        /// </summary>
        public static void ComputeModel(TopoDS_Shape shape, Bnd_Box box)
        {
            if (null == shape || null == box) throw new ArgumentNullException(null == shape ? nameof(shape) : nameof(box));
            global::Module1.akow((global::TopoDS_Shape*)shape.NativeInstance, (global::Bnd_Box*)box.NativeInstance, false, false);
            GC.KeepAlive(shape);
            GC.KeepAlive(box);
        }
    }
}
