using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Splits a simple planar polygon (possibly concave) into triangles by cutting off ears. The
/// polygon is given as indices into a vertex list; it is laid flat along its area normal first.
/// </summary>
public class EarClippingTriangulator
{
    /// <summary>
    /// n - 2 triangles as index triples into vertices, wound like the polygon; null when the
    /// polygon has no area or is not simple enough to find an ear at every step.
    /// </summary>
    public List<int> DoTriangulation(IReadOnlyList<Pnt> vertices, IReadOnlyList<int> polygon)
    {
        int n = polygon.Count;
        if (n < 3)
            return null;
        // Newell's normal: its largest component names the axis the polygon is flattened along.
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < n; i++)
        {
            Pnt a = vertices[polygon[i]], b = vertices[polygon[(i + 1) % n]];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        double ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
        if (ax + ay + az == 0 || !double.IsFinite(ax + ay + az))
            return null;
        var flat = new (double X, double Y)[n];
        for (int i = 0; i < n; i++)
        {
            var p = vertices[polygon[i]];
            // The two remaining axes, ordered so the flattened polygon keeps a positive area.
            flat[i] = az >= ax && az >= ay ? (nz > 0 ? (p.X, p.Y) : (p.Y, p.X))
                : ax >= ay ? (nx > 0 ? (p.Y, p.Z) : (p.Z, p.Y))
                : (ny > 0 ? (p.Z, p.X) : (p.X, p.Z));
        }

        var remaining = Enumerable.Range(0, n).ToList();
        var triangles = new List<int>((n - 2) * 3);
        while (remaining.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < remaining.Count && ear < 0; i++)
            {
                int prev = remaining[(i + remaining.Count - 1) % remaining.Count], cur = remaining[i], next = remaining[(i + 1) % remaining.Count];
                if (_Cross(flat[prev], flat[cur], flat[next]) <= 0)
                    continue;
                bool empty = true;
                foreach (int other in remaining)
                {
                    if (other == prev || other == cur || other == next)
                        continue;
                    if (_Inside(flat[other], flat[prev], flat[cur], flat[next]))
                    {
                        empty = false;
                        break;
                    }
                }
                if (empty)
                    ear = i;
            }
            if (ear < 0)
                return null;
            int a = remaining[(ear + remaining.Count - 1) % remaining.Count], b = remaining[ear], c = remaining[(ear + 1) % remaining.Count];
            triangles.AddRange([polygon[a], polygon[b], polygon[c]]);
            remaining.RemoveAt(ear);
        }
        triangles.AddRange([polygon[remaining[0]], polygon[remaining[1]], polygon[remaining[2]]]);
        return triangles;
    }

    private static double _Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool _Inside((double X, double Y) p, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
        => _Cross(a, b, p) >= 0 && _Cross(b, c, p) >= 0 && _Cross(c, a, p) >= 0;
}
