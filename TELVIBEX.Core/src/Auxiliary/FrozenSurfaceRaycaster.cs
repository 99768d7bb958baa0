/*
 * Answers repeated line-of-sight queries against one target shape that is copied once and then
 * held fixed. The constructor checks the target-to-world transform, inverts it and takes a scale
 * from it, copies the shape, and measures the copy's bounding box. It then builds either a mesh
 * ray index or a solid face intersector. Observe works in the target's local frame: it starts a
 * ray outside the bounding box on the laser side, casts it back through the query point, and turns
 * the hit parameters into world-scale distances. The list of hits is reused by each call, and
 * Dispose releases the copied shape and the intersector.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>Repeated occlusion test against a frozen target intersector.</summary>
public sealed class FrozenSurfaceRaycaster : IDisposable
{
    private readonly Occt.TopoDS_Shape _target;
    private readonly Occt.Trsf _worldToLocal;
    private readonly Occt.Pnt _center;
    private readonly double _extent, _scale;
    private readonly Occt.IntCurvesFace_ShapeIntersector _solid;
    private SurfaceMeshRayIndex? _mesh;
    private readonly List<double> _hits = new(16);
    private bool _disposed;

    /// <summary>
    /// toleranceMm must be finite and greater than zero. Only the first three rows of the transform
    /// are checked, since those are the rows it reads.
    /// </summary>
    public FrozenSurfaceRaycaster(Occt.TopoDS_Shape targetLocal, Occt.Trsf targetToWorld,
        double toleranceMm)
    {
        if (targetLocal is null || targetLocal.IsNull())
            throw new ArgumentException("可见性检查的目标模型为空。");
        if (!double.IsFinite(toleranceMm) || toleranceMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(toleranceMm));
        for (var r = 1; r <= 3; r++) for (var c = 1; c <= 4; c++)
            if (!double.IsFinite(targetToWorld.Value(r, c)))
                throw new ArgumentException("目标模型变换包含无效坐标。");

        // The scale is the length of the transform's first column. It converts local distances
        // back to world units in Observe and scales the intersector tolerance here.
        _scale = Math.Sqrt(Math.Pow(targetToWorld.Value(1, 1), 2) +
            Math.Pow(targetToWorld.Value(2, 1), 2) +
            Math.Pow(targetToWorld.Value(3, 1), 2));
        if (!double.IsFinite(_scale) || _scale < 1e-9)
            throw new ArgumentException("目标模型比例无效。");
        _worldToLocal = targetToWorld.Inverted();
        var mesh = ProjectionHelper.IsMeshProjectionTarget(targetLocal);
        if (mesh) SurfaceMeshMemoryBudget.EnsureExtractionHeadroom();
        // The shape is copied with an identity transform, so this object owns _target and disposes
        // it itself, on failure below and in Dispose.
        using (var copy = new Occt.BRepBuilderAPI_Transform(targetLocal, Occt.Trsf.Identity, true))
            _target = copy.Shape();

        try
        {
            using var box = new Occt.Bnd_Box();
            // Mesh targets get the plain bounding box. Other targets get the optimal box, which is
            // not enlarged by tolerances.
            if (mesh) Occt.BRepBndLib.Add(_target, box);
            else Occt.BRepBndLib.AddOptimal(_target, box, false, false);
            if (box.IsVoid()) throw new ArgumentException("目标模型没有有效范围。");
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            // Each bound is halved before adding. This keeps huge but finite coordinates from
            // overflowing to infinity in the sum.
            _center = new Occt.Pnt(minX / 2 + maxX / 2, minY / 2 + maxY / 2, minZ / 2 + maxZ / 2);
            // _extent is the length of the box diagonal. It bounds any distance inside the box, so
            // it is used in Observe to put the ray origin outside the shape.
            _extent = Math.Sqrt(Math.Pow(maxX - minX, 2) + Math.Pow(maxY - minY, 2)
                + Math.Pow(maxZ - minZ, 2));
            if (!Finite(_center) || !double.IsFinite(_extent) || _extent <= 1e-9
                || !double.IsFinite(_extent * _scale))
                throw new ArgumentException("目标模型范围无效或过大。");

            if (!mesh)
            {
                _solid = new Occt.IntCurvesFace_ShapeIntersector();
                // The tolerance is converted to local units and cut to a tenth, then clamped. For
                // example, 0.05 mm at scale 1 gives 0.005, which the clamp lowers to 1e-3.
                _solid.Load(_target, Math.Clamp(toleranceMm / _scale * 0.1, 1e-8, 1e-3));
            }
            else
            {
                _mesh = new SurfaceMeshRayIndex(_target);
            }
        }
        catch
        {
            // If the constructor fails after the copy, it releases what it already created before
            // rethrowing, because no Dispose will follow.
            _solid?.Dispose();
            _target.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns whether the ray from the laser side hits the target, how far before the point the
    /// first hit lies, and how close any hit lies to the point. The two distances are in world
    /// units.
    /// </summary>
    public SurfaceRayObservation Observe(Occt.Pnt worldPoint, Occt.Dir towardsLaserWorld)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Finite(worldPoint)) throw new ArgumentException("可见性检查的轨迹坐标无效。");
        var localPoint = worldPoint.Transformed(_worldToLocal);
        var localDir = towardsLaserWorld.Transformed(_worldToLocal);
        // distance is the point-to-centre distance plus the box diagonal plus one. This puts the
        // origin beyond every part of the shape along the ray. The query point then sits at
        // parameter `distance`, and the search range is twice that.
        var distance = localPoint.Distance(_center) + _extent + 1.0;
        if (!double.IsFinite(distance))
            throw new ArgumentException("可见性光路超出有效范围。");
        var origin = new Occt.Pnt(
            localPoint.X + localDir.X * distance,
            localPoint.Y + localDir.Y * distance,
            localPoint.Z + localDir.Z * distance);
        var travelToPoint = new Occt.Dir(-localDir.X, -localDir.Y, -localDir.Z);
        // _hits is shared between calls, so it is cleared before each new query.
        _hits.Clear();
        if (_mesh is not null)
        {
            _mesh.Hits(origin, travelToPoint, 0, distance * 2, _hits);
        }
        else
        {
            using var line = new Occt.gp_Lin(origin, travelToPoint);
            _solid.Perform(line, 0, distance * 2);
            if (!_solid.IsDone()) throw new InvalidOperationException("无法完成实体光路交点计算。");
            for (var i = 1; i <= _solid.NbPnt(); i++)
            {
                // Solid hits are capped at 4096. A model with more overlapping surfaces than that
                // is rejected.
                if (_hits.Count >= 4096)
                    throw new InvalidOperationException("模型重叠表面过多，请先简化模型。");
                _hits.Add(_solid.WParameter(i));
            }
        }

        var nearest = double.PositiveInfinity;
        var gap = double.PositiveInfinity;
        foreach (var param in _hits)
        {
            // Hits that are not finite or lie outside [0, 2·distance] are ignored.
            if (!double.IsFinite(param) || param < 0 || param > distance * 2) continue;
            nearest = Math.Min(nearest, param);
            gap = Math.Min(gap, Math.Abs(param - distance));
        }
        // The first value is `distance - nearest`, so it is positive when a surface is met before
        // the point. For example, with distance 100 and hits at 40 and 100, it is 60·scale and the
        // gap is 0.
        return double.IsPositiveInfinity(nearest)
            ? new SurfaceRayObservation(false, 0, double.PositiveInfinity)
            : new SurfaceRayObservation(true, (distance - nearest) * _scale, gap * _scale);
    }

    private static bool Finite(Occt.Pnt p)
        => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    /// <summary>
    /// Calling Dispose again does nothing. The mesh index is only dropped, while the intersector
    /// and the copied shape are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mesh = null;
        _hits.Clear();
        _solid?.Dispose();
        _target.Dispose();
    }
}
