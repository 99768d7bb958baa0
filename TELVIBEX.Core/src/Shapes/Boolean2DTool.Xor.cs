using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public static partial class Boolean2DTool
{
    /// <summary>
    /// The exclusive or of the operands: the area covered by an odd number of them. Each operand's
    /// paths (grouped by OperandIndex) are flattened and taken even-odd, so an operand's holes stay
    /// holes; the operands are then combined in turn. The result is closed line paths.
    /// </summary>
    private static List<CurvePath> ExecuteBooleanXor(List<CurvePath> paths, Action<string> errorLogger)
    {
        var result = new List<CurvePath>();
        if (paths == null || paths.Count == 0)
            return result;
        PathsD accumulated = null;
        foreach (var operand in paths.GroupBy(path => path.OperandIndex).OrderBy(group => group.Key))
        {
            var polygons = new PathsD();
            foreach (var points in ManagedCurveTessellator.Build(operand.ToList()))
            {
                if (points == null || points.Length < 3)
                    continue;
                var polygon = new PathD(points.Length);
                foreach (var point in points)
                    polygon.Add(new PointD(point.X, point.Y));
                polygons.Add(polygon);
            }
            if (polygons.Count == 0)
                continue;
            var region = Clipper.Union(polygons, new PathsD(), FillRule.EvenOdd, 6);
            accumulated = accumulated == null
                ? region
                : Clipper.BooleanOp(ClipType.Xor, accumulated, region, FillRule.NonZero, 6);
        }
        if (accumulated == null)
        {
            errorLogger?.Invoke("Xor: no operand has a closed outline.");
            return result;
        }
        foreach (var polygon in accumulated)
        {
            if (polygon.Count < 3)
                continue;
            var path = new CurvePath { IsClosed = true, OperandIndex = 0 };
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                path.Segments.Add(new LineSegment(new Pnt2d(a.x, a.y), new Pnt2d(b.x, b.y)));
            }
            result.Add(path);
        }
        return result;
    }
}
