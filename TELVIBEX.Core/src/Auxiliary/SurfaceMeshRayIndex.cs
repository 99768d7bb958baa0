using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Ray and footprint queries over the triangles of a mesh target (mesh projection, occlusion
/// checks, projected polishing). Each triangle keeps its bounding box, so a query tests the box
/// before the triangle.
/// </summary>
public sealed class SurfaceMeshRayIndex
{
    /// <summary>One index per target shape: the key is the shape the caller owns.</summary>
    private static readonly ConditionalWeakTable<TopoDS_Shape, SurfaceMeshRayIndex> Cache = new();

    private readonly Pnt[] _vertices;
    private readonly int[] _indices;
    /// <summary>Per triangle: minX, minY, minZ, maxX, maxY, maxZ.</summary>
    private readonly double[] _bounds;

    public SurfaceMeshRayIndex(TopoDS_Shape target)
        : this(Extract(target, out var indices), indices) { }

    public SurfaceMeshRayIndex(Pnt[] vertices, int[] indices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(indices);
        if (indices.Length == 0 || indices.Length % 3 != 0)
            throw new SurfaceMappingException("模型缺少有效的三角面，请修复模型后重试。");
        SurfaceMeshMemoryBudget.EnsureTriangleIndex(indices.Length / 3, vertices.Length);
        _vertices = vertices;
        _indices = indices;
        _bounds = new double[indices.Length / 3 * 6];
        for (int t = 0; t < indices.Length / 3; t++)
        {
            Pnt a = Vertex(t, 0), b = Vertex(t, 1), c = Vertex(t, 2);
            int o = t * 6;
            _bounds[o] = Math.Min(a.X, Math.Min(b.X, c.X));
            _bounds[o + 1] = Math.Min(a.Y, Math.Min(b.Y, c.Y));
            _bounds[o + 2] = Math.Min(a.Z, Math.Min(b.Z, c.Z));
            _bounds[o + 3] = Math.Max(a.X, Math.Max(b.X, c.X));
            _bounds[o + 4] = Math.Max(a.Y, Math.Max(b.Y, c.Y));
            _bounds[o + 5] = Math.Max(a.Z, Math.Max(b.Z, c.Z));
        }
    }

    public static SurfaceMeshRayIndex GetOrCreate(TopoDS_Shape target) => GetOrCreate(target, target);

    /// <summary>The index of <paramref name="owner"/>, built from <paramref name="target"/> on first use.</summary>
    public static SurfaceMeshRayIndex GetOrCreate(TopoDS_Shape owner, TopoDS_Shape target)
    {
        ArgumentNullException.ThrowIfNull(owner);
        lock (Cache)
        {
            if (Cache.TryGetValue(owner, out var index)) return index;
            index = new SurfaceMeshRayIndex(target ?? owner);
            Cache.AddOrUpdate(owner, index);
            return index;
        }
    }

    private static Pnt[] Extract(TopoDS_Shape target, out int[] indices)
    {
        if (target is null || target.IsNull())
            throw new SurfaceMappingException("网格目标为空。");
        SurfaceMeshMemoryBudget.EnsureExtractionHeadroom();
        TriangulationData data = TriangulationHelper.GetTriangulation(target, false);
        if (data?.Vertices == null || data.Vertices.Length == 0 || data.Indices == null)
            throw new SurfaceMappingException("模型缺少有效的三角面，请修复模型后重试。");
        indices = data.Indices;
        return data.Vertices;
    }

    private Pnt Vertex(int triangle, int corner) => _vertices[_indices[triangle * 3 + corner]];

    /// <summary>
    /// Adds the ray parameters of every crossing with the mesh in [minimum, maximum] to
    /// <paramref name="result"/>, in ascending order.
    /// </summary>
    public void Hits(Pnt origin, Dir direction, double minimum, double maximum, List<double> result)
    {
        ArgumentNullException.ThrowIfNull(result);
        double ox = origin.X, oy = origin.Y, oz = origin.Z;
        double dx = direction.X, dy = direction.Y, dz = direction.Z;
        int first = result.Count;
        for (int t = 0; t < _indices.Length / 3; t++)
        {
            if (!RayMeetsBox(t, ox, oy, oz, dx, dy, dz, minimum, maximum)) continue;
            Pnt a = Vertex(t, 0), b = Vertex(t, 1), c = Vertex(t, 2);
            // Moller-Trumbore: solve origin + s*direction = a + u*(b-a) + v*(c-a).
            double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
            double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
            double px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            if (Math.Abs(det) < 1e-15) continue;
            double inv = 1.0 / det;
            double tx = ox - a.X, ty = oy - a.Y, tz = oz - a.Z;
            double u = (tx * px + ty * py + tz * pz) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) continue;
            double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            double v = (dx * qx + dy * qy + dz * qz) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) continue;
            double s = (e2x * qx + e2y * qy + e2z * qz) * inv;
            if (s >= minimum && s <= maximum) result.Add(s);
        }
        result.Sort(first, result.Count - first, null);
    }

    /// <summary>Slab test of the ray segment [minimum, maximum] against a triangle's box.</summary>
    private bool RayMeetsBox(int t, double ox, double oy, double oz, double dx, double dy, double dz,
        double minimum, double maximum)
    {
        int o = t * 6;
        double lo = minimum, hi = maximum;
        return Slab(ox, dx, _bounds[o], _bounds[o + 3], ref lo, ref hi)
            && Slab(oy, dy, _bounds[o + 1], _bounds[o + 4], ref lo, ref hi)
            && Slab(oz, dz, _bounds[o + 2], _bounds[o + 5], ref lo, ref hi);
    }

    private static bool Slab(double origin, double direction, double min, double max, ref double lo, ref double hi)
    {
        const double pad = 1e-9;
        if (Math.Abs(direction) < 1e-300)
            return origin >= min - pad && origin <= max + pad;
        double t1 = (min - pad - origin) / direction, t2 = (max + pad - origin) / direction;
        if (t1 > t2) (t1, t2) = (t2, t1);
        lo = Math.Max(lo, t1);
        hi = Math.Min(hi, t2);
        return lo <= hi;
    }

    /// <summary>
    /// Calls <paramref name="visit"/> with the corners of every triangle whose XY box meets the XY
    /// box of the step from <paramref name="start"/> to <paramref name="end"/>.
    /// </summary>
    public void VisitProjectedTriangles(Pnt start, Pnt end, Action<Pnt, Pnt, Pnt> visit,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(visit);
        double minX = Math.Min(start.X, end.X), maxX = Math.Max(start.X, end.X);
        double minY = Math.Min(start.Y, end.Y), maxY = Math.Max(start.Y, end.Y);
        for (int t = 0; t < _indices.Length / 3; t++)
        {
            // Cancellation is checked every 4096 triangles.
            if ((t & 4095) == 0) ct.ThrowIfCancellationRequested();
            int o = t * 6;
            if (_bounds[o + 3] < minX || _bounds[o] > maxX || _bounds[o + 4] < minY || _bounds[o + 1] > maxY)
                continue;
            visit(Vertex(t, 0), Vertex(t, 1), Vertex(t, 2));
        }
    }
}
