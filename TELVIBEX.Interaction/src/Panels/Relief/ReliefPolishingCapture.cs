/*
 * Produces a polishing-plane layer from one of three sources: a surface delegate, a saved layer
 * source, or a geometry snapshot together with slice options, a layer number and a pose. Generate
 * checks these sources in that order, and the capture owns and disposes the geometry snapshot.
 * ReliefPointCloudSnapshot copies a crystal point cloud at capture time. It later maps each source
 * point into the mesh's local bounding box and then into world coordinates through the body's
 * transformation.
 */
using System;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

internal sealed class ReliefPolishingCapture : IDisposable
{
    private readonly ReliefPolishingLayerSource? _saved;
    private readonly ReliefGeometrySnapshot? _mesh;
    private readonly ReliefSliceOptions _options;
    private readonly int _layerNumber;
    private readonly Trsf _pose;
    private readonly Func<CancellationToken, ReliefPolishingPlane>? _surface;
    private bool _disposed;

    /// <summary>
    /// True only for a saved source that reports stored sections; captures built from a mesh or a
    /// surface delegate give false.
    /// </summary>
    internal bool UsesStoredSections => _saved?.UsesStoredSections == true;

    private ReliefPolishingCapture(ReliefPolishingLayerSource saved)
        => _saved = saved;

    /// <summary>
    /// When surface is true, triangles are extracted lazily inside the delegate at Generate time,
    /// and the surface footprint path takes precedence over the mesh layer path.
    /// </summary>
    private ReliefPolishingCapture(
        ReliefGeometrySnapshot mesh,
        ReliefSliceOptions options,
        int number,
        Trsf pose,
        bool surface)
    {
        _mesh = mesh;
        _options = options;
        _layerNumber = number;
        _pose = pose;
        if (surface)
        {
            _surface = ct => ReliefPolishingGeometry.CaptureSurfaceFootprint(
                mesh.ExtractTriangles(),
                options,
                number,
                pose,
                ct);
        }
    }

    private ReliefPolishingCapture(
        Func<CancellationToken, ReliefPolishingPlane> surface)
        => _surface = surface;

    internal static ReliefPolishingCapture FromSurface(
        Func<CancellationToken, ReliefPolishingPlane> surface)
        => new(surface);

    internal static ReliefPolishingCapture FromSaved(
        ReliefPolishingLayerSource saved)
        => new(saved);

    /// <summary>
    /// A missing mesh fails here at construction rather than later in Generate.
    /// </summary>
    internal static ReliefPolishingCapture FromMesh(
        ReliefGeometrySnapshot? mesh,
        ReliefSliceOptions options,
        int number,
        Trsf pose,
        bool surface = false)
        => new(mesh ?? throw new InvalidOperationException(
                   "The object has no machining geometry."),
               options,
               number,
               pose,
               surface);

    internal ReliefPolishingPlane Generate(CancellationToken cancellationToken = default)
    {
        // Generate is refused after Dispose because the mesh snapshot it reads has been disposed.
        if (_disposed)
            throw new ObjectDisposedException(nameof(ReliefPolishingCapture));
        cancellationToken.ThrowIfCancellationRequested();
        // The surface delegate wins over a saved source, which wins over the mesh path.
        if (_surface is not null)
            return _surface(cancellationToken);
        if (_saved is not null)
            return _saved.Generate(cancellationToken);
        // Only a capture built from a mesh without a surface delegate reaches this line, and its
        // constructor guarantees a non-null mesh.
        var triangles = _mesh!.ExtractTriangles();
        cancellationToken.ThrowIfCancellationRequested();
        return ReliefPolishingGeometry.CaptureMeshLayer(
            triangles,
            _options,
            _layerNumber,
            _pose).Generate(cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Only the mesh snapshot is disposed; a saved source and a delegate are left to their
        // owners.
        _mesh?.Dispose();
    }
}

internal sealed class ReliefPointCloudSnapshot
{
    private readonly CrystalPointCloudComponent _source;
    private readonly double _x0, _x1, _y0, _y1, _z0, _z1;
    private readonly Trsf _transform;

    private ReliefPointCloudSnapshot(
        Body body,
        CrystalPointCloudComponent source,
        MeshShape mesh)
    {
        // ToArray copies the point and bounds arrays, so later edits to the component do not
        // change this snapshot. A null SourceBounds becomes empty, which makes ExtractWorldPoints
        // recompute the bounds from the points.
        _source = new CrystalPointCloudComponent
        {
            PointData = source.PointData.ToArray(),
            PointCount = source.PointCount,
            SourceBounds = source.SourceBounds?.ToArray() ?? System.Array.Empty<double>()
        };
        // The mesh's local bounds are the target box that source points are stretched into, and a
        // mesh without bounds cannot be captured.
        if (!mesh.TryGetLocalBounds(
                out _x0,
                out _x1,
                out _y0,
                out _y1,
                out _z0,
                out _z1))
            throw new InvalidOperationException("The crystal point model has no bounds.");
        _transform = body.GetTransformation();
    }

    internal static ReliefPointCloudSnapshot? Capture(
        Body body,
        CrystalPointCloudComponent? source)
    {
        // Returns null when the body is null, when its shape is not a mesh, or when there is no
        // point cloud.
        if (body?.Shape is not MeshShape mesh || source is null)
            return null;
        return new ReliefPointCloudSnapshot(body, source, mesh);
    }

    internal System.Collections.Generic.List<Pnt> ExtractWorldPoints(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var points = _source.GetSourcePoints();
        var sourceBounds = _source.SourceBounds;
        // Bounds are read as min/max pairs for X, Y and Z, and any array shorter than six values
        // is rebuilt from the points.
        if (sourceBounds.Length < 6)
            sourceBounds = CrystalPointCloudComponent.Bounds(points);
        // A source extent of 1e-12 or less gets scale 1, which avoids dividing by a degenerate
        // extent.
        double Ratio(double target, double original)
            => original > 1e-12 ? target / original : 1.0;
        // For example, a source X range of 0 to 200 and a mesh range of -50 to 50 give a scale of
        // 0.5, so a point at X = 120 maps to -50 + 120 * 0.5 = 10.
        double scaleX = Ratio(_x1 - _x0, sourceBounds[1] - sourceBounds[0]);
        double scaleY = Ratio(_y1 - _y0, sourceBounds[3] - sourceBounds[2]);
        double scaleZ = Ratio(_z1 - _z0, sourceBounds[5] - sourceBounds[4]);
        var raw = new System.Collections.Generic.List<Pnt>(points.Count);
        foreach (var p in points)
        {
            // Cancellation is checked whenever the output count is a multiple of 256, starting
            // with the first point.
            if ((raw.Count & 0xFF) == 0)
                ct.ThrowIfCancellationRequested();
            raw.Add(new Pnt(
                _x0 + (p.X - sourceBounds[0]) * scaleX,
                _y0 + (p.Y - sourceBounds[2]) * scaleY,
                _z0 + (p.Z - sourceBounds[4]) * scaleZ)
                .Transformed(_transform));
        }
        return raw;
    }
}
