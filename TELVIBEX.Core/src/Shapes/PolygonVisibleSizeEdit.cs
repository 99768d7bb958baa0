/*
 * Immutable result of a polygon size edit. It holds an opaque snapshot, the local display bounds
 * before and after, three resulting points, a no-op flag and an evaluation count. All values are
 * fixed in the constructor and readable only inside this assembly.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>Result for a polygon size edit.</summary>
    internal sealed class PolygonVisibleSizeEdit
    {
        internal object Snapshot { get; }
        internal DisplayBounds2D BeforeLocalBounds { get; }
        internal DisplayBounds2D AfterLocalBounds { get; }
        internal Pnt2d Point1 { get; }
        internal Pnt2d Point2 { get; }
        internal Pnt2d Point3 { get; }
        internal bool IsNoOp { get; }
        internal int EvaluationCount { get; }

        internal PolygonVisibleSizeEdit(object snapshot, DisplayBounds2D before, DisplayBounds2D after,
            Pnt2d point1, Pnt2d point2, Pnt2d point3, bool isNoOp, int evaluations)
        {
            Snapshot = snapshot;
            BeforeLocalBounds = before;
            AfterLocalBounds = after;
            Point1 = point1;
            Point2 = point2;
            Point3 = point3;
            IsNoOp = isNoOp;
            EvaluationCount = evaluations;
        }
    }
}
