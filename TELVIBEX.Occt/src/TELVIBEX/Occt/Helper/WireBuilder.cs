using System;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Builds polyline wires in one native call instead of one call per vertex and edge.
    /// </summary>
    public static unsafe class WireBuilder
    {
        /// <summary>
        /// A wire through the points, given as flat (x, y) pairs at z = 0; closed adds the edge back
        /// to the first point. Null when fewer than one edge results.
        /// </summary>
        public static TopoDS_Wire BuildPolylineWire(double[] points, bool closed)
        {
            if (null == points) throw new ArgumentNullException(nameof(points));
            global::TopoDS_Shape* wire;
            fixed (double* xy = points)
            {
                wire = global::Module1.WireBuilder_BuildPolyline(xy, points.Length / 2, closed);
            }
            return null == wire ? null : new TopoDS_Wire((global::TopoDS_Wire*)wire);
        }
    }
}
