/*
 * Appends each line segment to a sketch by writing two new points and one segment straight into
 * its tables, keyed by each table's current count.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 向新建草图逐条加入线段：每条线段取两个新点键，段键按加入顺序递增。
    /// 只用于尚未生成几何的草图，故直接写入点表和段表。
    /// </summary>
    public sealed class SketchBuilder
    {
        private readonly Sketch _sketch;

        public SketchBuilder(Sketch sketch)
        {
            _sketch = sketch;
        }

        public void Line(double x1, double y1, double x2, double y2)
        {
            // The count works as the next key only while existing keys run from zero without gaps:
            // with 4 points, this line takes keys 4 and 5.
            int start = _sketch.Points.Count;
            _sketch.Points[start] = new Pnt2d(x1, y1);
            _sketch.Points[start + 1] = new Pnt2d(x2, y2);
            _sketch.Segments[_sketch.Segments.Count] = new SketchSegmentLine(start, start + 1);
        }
    }
}
