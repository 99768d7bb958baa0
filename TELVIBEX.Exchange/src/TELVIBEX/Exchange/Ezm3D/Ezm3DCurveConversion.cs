using System.IO;
using System.Threading;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// 将 EZM3D 原始图案曲线转换为平面曲线路径。
/// 与已存三维轨迹相同，仅支持 Kind 9 的折线段记录；其他曲线类型会被拒绝。
/// </summary>
internal static class Ezm3DCurveConversion
{
    /// <summary>
    /// The polyline of the entity with matrix applied. The matrix is row-major 3x3 for row
    /// vectors (x, y, 1): the translation is its third row. Closed curves get their closing
    /// segment unless the ends already meet within 1e-8.
    /// </summary>
    internal static CurvePath Convert(EzmEntity entity, IReadOnlyList<double> matrix,
        CancellationToken cancellation)
    {
        if (entity.Kind != 9 || entity.VertexCount < 2)
            throw new InvalidDataException("此 EZM3D 图案曲线类型尚未支持转换。");
        if (matrix.Count != 9)
            throw new InvalidDataException("图案变换数据不完整。");

        var points = new List<Pnt2d>(entity.VertexCount);
        for (var i = 0; i < entity.VertexCount; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var vertex = entity.Vertex(i);
            // The first vertex must have Type 1 and every later vertex Type 0, as for saved
            // tracks.
            if (vertex.Type != (i == 0 ? 1 : 0))
                throw new InvalidDataException("此 EZM3D 图案包含非折线段。");
            var p = vertex.Position;
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                throw new InvalidDataException("EZM3D 图案坐标无效。");
            points.Add(new Pnt2d(p.X * matrix[0] + p.Y * matrix[3] + matrix[6],
                p.X * matrix[1] + p.Y * matrix[4] + matrix[7]));
        }

        var path = new CurvePath { IsClosed = entity.CurveProperties is { Closed: not 0 } };
        for (var i = 1; i < points.Count; i++)
            path.Segments.Add(new LineSegment(points[i - 1], points[i]));
        if (path.IsClosed && points[0].Distance(points[^1]) > .00000001)
            path.Segments.Add(new LineSegment(points[^1], points[0]));
        return path;
    }
}
