/*
 * Maps the edges and free vertices of a source shape onto a target surface defined by a
 * SurfaceMappingProjector and returns them as a compound in source coordinates. Projection
 * projectors are handed to a clipper. Coat projectors queue edges in batches for the projector to
 * solve, then write the returned strokes as polygon wires. Other projectors sample each edge
 * through MapSource: source to world, project, then back to source. Two thread-static scopes, each
 * linked to the one it replaced and restored on Dispose, track the source whose display coverage
 * is recorded and whether a failure is deterministic, so they must be disposed in reverse order on
 * the thread that made them.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

public static class SurfaceMappingGeometry
{
    /// <summary>
    /// Convenience overload that discards both the source vertex points and their indices.
    /// </summary>
    public static TopoDS_Shape Project(TopoDS_Shape source, Trsf sourceToWorld, SurfaceMappingProjector projector) =>
        Project(source, sourceToWorld, projector, out _);

    public static TopoDS_Shape Project(
        TopoDS_Shape source,
        Trsf sourceToWorld,
        SurfaceMappingProjector projector,
        out IReadOnlyList<Pnt> sourcePoints) =>
        Project(source, sourceToWorld, projector, out sourcePoints, out _);

    public static TopoDS_Shape Project(
        TopoDS_Shape source,
        Trsf sourceToWorld,
        SurfaceMappingProjector projector,
        out IReadOnlyList<Pnt> sourcePoints,
        out IReadOnlyList<int> sourceIndices) =>
        Project(source, sourceToWorld, projector, out sourcePoints, out sourceIndices, null, null);

    /// <summary>
    /// Full implementation. When coatFillFirst is null, or the projector is not a coat, all unique
    /// edges are processed together. Otherwise each direct child of source is treated as one layer,
    /// alternating fill and outline from the requested value. reportCoatStage hears which stage
    /// begins.
    /// </summary>
    internal static TopoDS_Shape Project(
        TopoDS_Shape source,
        Trsf sourceToWorld,
        SurfaceMappingProjector projector,
        out IReadOnlyList<Pnt> sourcePoints,
        out IReadOnlyList<int> sourceIndices,
        bool? coatFillFirst,
        Action<bool>? reportCoatStage)
    {
        // Projection mode is handled entirely by the clipper. A clipped result is disposed and
        // turned into an exception, so callers never receive a partial projection.
        if (projector.IsProjection)
        {
            TopoDS_Shape projection = SurfaceProjectionClipper.Project(source, sourceToWorld, projector,
                out sourcePoints, out sourceIndices);
            if (!projector.ProjectionWasClipped) return projection;

            projection.Dispose();
            throw new SurfaceMappingException(TELVIBEX.Resources.Localization.SurfaceMappingText.T("Outside"));
        }
        // The out lists are assigned up front and filled only by the free-vertex pass further
        // down.
        var indices = new List<int>();
        sourceIndices = indices;

        using var _ = projector.BeginCoatWork();

        var points = new List<Pnt>();
        sourcePoints = points;
        if (source is null || source.IsNull())
            throw SurfaceMappingFailureScope.GeometryFailure("没有可贴图的几何。");

        // sourceScale is the length of the transform's first matrix column, used to turn
        // source-space distances into world units. For a rotation with uniform scale 2, a column
        // of (1.2, 1.6, 0) gives 2.
        Trsf inverse = sourceToWorld.Inverted();
        double sourceScale = Math.Sqrt(Math.Pow(sourceToWorld.Value(1, 1), 2) +
                                       Math.Pow(sourceToWorld.Value(2, 1), 2) +
                                       Math.Pow(sourceToWorld.Value(3, 1), 2));
        // NaN, infinite or near-zero scale would make every tolerance comparison below
        // meaningless.
        if (!double.IsFinite(sourceScale) || sourceScale < 1e-9)
            throw new ArgumentException("图形比例无效。");

        using var builder = new BRep_Builder();
        var result = new TopoDS_Compound();
        builder.MakeCompound(result);
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L * 1024 * 1024);
        int samples = 0, sourceEdgeCount = 0;
        int nativeCoatPoints = 0;
        // Batch timing is collected only for coat work while tracing is active, so untraced runs
        // skip the timestamp calls.
        bool traceEdgeBatches = projector.IsCoat && SurfaceMemoryTrace.IsActive;
        long edgeSolveTicks = 0;
        long edgeWriteTicks = 0;
        // In coat mode, pendingEdges queues up to 256 edges for one MapCoatEdges call, and
        // preparedEdges keeps the solved buffers until the final write. Both are null otherwise.
        List<CoatEdgeWork>? pendingEdges = projector.IsCoat ? new List<CoatEdgeWork>(256) : null;
        List<CoatStrokeBuffer>? preparedEdges = projector.IsCoat ? new List<CoatStrokeBuffer>() : null;
        SurfaceMemoryTrace.Step("geometry.native.begin");
        try
        {
            // This iterator is lazy, so its per-child flush runs only when the consumer asks for
            // the edge after a child's last edge. A child with no edges announces nothing but
            // still flips the fill/outline flag.
            IEnumerable<TopoDS_Edge> AddProjectedSourceEdges()
            {
                if (!projector.IsCoat || coatFillFirst is not { } requestedFillFirst)
                {
                    foreach (TopoDS_Edge edge in source.Edges(unique: true)) yield return edge;
                    yield break;
                }

                bool fillFirst = requestedFillFirst;
                using var children = new TopoDS_Iterator(source);
                while (children.More())
                {
                    using (TopoDS_Shape child = children.Value())
                    {
                        bool announced = false;
                        foreach (TopoDS_Edge edge in child.Edges(unique: true))
                        {
                            if (!announced)
                            {
                                announced = true;
                                reportCoatStage?.Invoke(fillFirst);
                                SurfaceMemoryTrace.Step(fillFirst ? "geometry.coat.fill" : "geometry.coat.outline");
                            }
                            yield return edge;
                        }
                        // Geometry from the two layers must never merge into one curve.
                        FlushPendingEdges();
                        // Each child alternates the stage: with requestedFillFirst true, children
                        // go fill, outline, fill and so on.
                        fillFirst = !fillFirst;
                        children.Next();
                    }
                }
            }

            // Every 65536th sample rechecks memory headroom. A non-finite angular coordinate or a
            // failed projection throws, with the message chosen by whether the coat hit a
            // boundary. The projected world point is returned in source coordinates through the
            // inverse transform.
            Pnt MapSource(Pnt p)
            {
                if ((++samples & 65535) == 0)
                    SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L * 1024 * 1024);
                Pnt world = p.Transformed(sourceToWorld);
                if (!double.IsFinite(projector.AngularCoordinate(world)))
                    throw SurfaceMappingFailureScope.GeometryFailure("贴图坐标无效。");
                if (!projector.TryProject(world, out Pnt projected))
                    throw SurfaceMappingFailureScope.GeometryFailure(projector.CoatHitBoundary
                        ? "图案下方没有可包裹的曲面。"
                        : "图形超出可贴表面，或所选内壁不存在。请调整方式、半径或位置。");
                return projected.Transformed(inverse);
            }

            foreach (TopoDS_Edge edge in AddProjectedSourceEdges())
            {
                // The counter is tested before incrementing, so progress is checked on the 1st,
                // 65th, 129th edge and so on. The trace fires on the 1st, 257th, 513th edge.
                if ((sourceEdgeCount++ & 63) == 0) SurfaceCoatWorkspace.CheckProgress();
                if ((sourceEdgeCount & 255) == 1)
                    SurfaceMemoryTrace.Step("geometry.native.progress", $"sourceEdges={sourceEdgeCount}");
                // Degenerated edges still count toward the progress counters but contribute no
                // geometry.
                if (BRep_Tool.Degenerated(edge)) continue;
                var curve = new BRepAdaptor_Curve(edge);
                try
                {
                    double first = curve.FirstParameter();
                    double last = curve.LastParameter();
                    // Swapping the parameters makes sampling follow the edge's own orientation, so
                    // first may be larger than last from here on.
                    if (edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED)
                        (first, last) = (last, first);
                    if (!double.IsFinite(first) || !double.IsFinite(last))
                        throw SurfaceMappingFailureScope.GeometryFailure("贴图曲线参数无效。");
                    if (projector.IsCoat)
                    {
                        GeomAbs_CurveType curveType = curve.GetCurveType();
                        TELVIBEX.Core.SurfaceMapping.CoatPoint[]? small = null;
                        // A non-rational cubic Bezier spanning exactly [0,1] also passes its four
                        // world-space poles. They run 1..4 when first < last and 4..1 for a
                        // reversed edge, so the pole order matches the sampling direction.
                        if (curveType == GeomAbs_CurveType.GeomAbs_BezierCurve)
                        {
                            using Geom_BezierCurve bezier = curve.Bezier();
                            if (bezier.NbPoles() == 4 && !bezier.IsRational() &&
                                Math.Min(first, last) == 0 && Math.Max(first, last) == 1)
                            {
                                small = new TELVIBEX.Core.SurfaceMapping.CoatPoint[4];
                                for (int i = 0; i < small.Length; i++)
                                {
                                    Pnt point = bezier.Pole(first < last ? i + 1 : 4 - i)
                                        .Transformed(sourceToWorld);
                                    small[i] = new TELVIBEX.Core.SurfaceMapping.CoatPoint(point.X, point.Y, point.Z);
                                }
                            }
                        }
                        // The edge is queued with its parameters, a straight-line flag and the
                        // optional poles. Reaching 256 queued edges solves the batch at once, and
                        // continue skips the polygon path.
                        pendingEdges!.Add(new CoatEdgeWork(edge, first, last,
                            curveType == GeomAbs_CurveType.GeomAbs_Line, small));
                        if (pendingEdges.Count == 256) FlushPendingEdges();
                        continue;
                    }

                    // The polygon path starts from the mapped start point. previous tracks the
                    // last point actually added, while previousParameter and previousPoint track
                    // the end of the last coarse segment.
                    using var polygon = new BRepBuilderAPI_MakePolygon();
                    Pnt start = MapSource(curve.Value(first));
                    polygon.Add(start);
                    Pnt previous = start;
                    double previousParameter = first;
                    Pnt previousPoint = start;

                    // Recursively bisects [t0,t1] until a piece is flat enough. Only the right
                    // endpoint p1 of each accepted leaf is appended, and the left half is always
                    // recursed first, so points enter the polygon in parameter order.
                    void Refine(double t0, double t1, Pnt p0, Pnt p1, int depth)
                    {
                        double middleParameter = t0 + (t1 - t0) / 2;
                        Pnt middle = MapSource(curve.Value(middleParameter));
                        Pnt linear = new Pnt((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, (p0.Z + p1.Z) / 2);
                        bool tooCurved;
                        if (projector.IsCoat)
                        {
                            Pnt test1 = MapSource(curve.Value((3 * t0 + t1) / 4));
                            Pnt test2 = MapSource(curve.Value((t0 + 3 * t1) / 4));
                            double length = curve.Value(t0).Distance(curve.Value((3 * t0 + t1) / 4)) +
                                curve.Value((3 * t0 + t1) / 4).Distance(curve.Value(middleParameter)) +
                                curve.Value(middleParameter).Distance(curve.Value((t0 + 3 * t1) / 4)) +
                                curve.Value((t0 + 3 * t1) / 4).Distance(curve.Value(t1));
                            tooCurved = depth < 4 ||
                                length * sourceScale > 0.1 ||
                                SurfaceMappingProjector.DistanceToSegment(middle, p0, p1) * sourceScale > 0.001 ||
                                SurfaceMappingProjector.DistanceToSegment(test1, p0, p1) * sourceScale > 0.001 ||
                                SurfaceMappingProjector.DistanceToSegment(test2, p0, p1) * sourceScale > 0.001;
                        }
                        else
                        {
                            // A piece is split when any of three tests fails. The mapped midpoint
                            // may stray at most 0.003 from the chord midpoint, the chord may be no
                            // longer than MaximumSampleStepMm, and the raw angular span between
                            // the ends may not exceed π/8. For example, a chord of 2 with
                            // sourceScale 1.5 counts as 3 against the step limit.
                            tooCurved = middle.Distance(linear) * sourceScale > 0.003 ||
                                p0.Distance(p1) * sourceScale > projector.MaximumSampleStepMm ||
                                Math.Abs(projector.AngularCoordinate(
                                    curve.Value(t1).Transformed(sourceToWorld)) -
                                    projector.AngularCoordinate(
                                        curve.Value(t0).Transformed(sourceToWorld))) > Math.PI / 8;
                        }

                        if (tooCurved)
                        {
                            // Depth 20 caps each coarse segment at 2^20 leaves before the edge is
                            // rejected as changing too fast.
                            if (depth >= 20)
                                throw SurfaceMappingFailureScope.GeometryFailure("表面变化过快，无法在精度范围内贴图。");
                            Refine(t0, middleParameter, p0, middle, depth + 1);
                            Refine(middleParameter, t1, middle, p1, depth + 1);
                        }
                        else
                        {
                            // Points within 1e-8 of the last added point are dropped so the
                            // polygon gets no zero-length segments.
                            if (previous.Distance(p1) > 1e-8)
                            {
                                polygon.Add(p1);
                                previous = p1;
                            }
                        }
                    }

                    // Lines get one coarse segment and other curves get eight. For first 0 and
                    // last 1, refinement starts from 0, 0.125, 0.25 up to 1.
                    int segments = curve.GetCurveType() == GeomAbs_CurveType.GeomAbs_Line ? 1 : 8;
                    for (int i = 1; i <= segments; i++)
                    {
                        double currentParameter = first + (last - first) * i / segments;
                        Pnt currentPoint = MapSource(curve.Value(currentParameter));
                        Refine(previousParameter, currentParameter, previousPoint, currentPoint, 0);
                        previousParameter = currentParameter;
                        previousPoint = currentPoint;
                    }

                    // IsDone is false when every sample collapsed onto a single point.
                    if (!polygon.IsDone())
                        throw SurfaceMappingFailureScope.GeometryFailure("贴图曲线退化为一个点。");
                    builder.Add(result, polygon.Wire());
                }
                finally { curve.Dispose(); }
            }

            // Avoiding TopAbs_EDGE visits only vertices that belong to no edge. Each one is mapped
            // into the result, while its unprojected world position goes to sourcePoints with a
            // running index.
            using (var explorer = new TopExp_Explorer(source, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE))
            {
                while (explorer.More())
                {
                    Pnt p = BRep_Tool.Pnt(explorer.Current().ToVertex());
                    using var vertex = new BRepBuilderAPI_MakeVertex(MapSource(p));
                    points.Add(p.Transformed(sourceToWorld));
                    indices.Add(indices.Count);
                    builder.Add(result, vertex.Vertex());
                    explorer.Next();
                }
            }

            // Checks native write headroom on the 1st, 257th, 513th written point.
            void CheckNativeOutput()
            {
                if ((nativeCoatPoints++ & 255) == 0)
                    projector.CheckCoatNativeWrite(4L * 1024 * 1024);
            }
            // Coat strokes arrive in world space, so each point is mapped back to source
            // coordinates before being added.
            void AddNativePoint(BRepBuilderAPI_MakePolygon polygon, Pnt point)
            {
                CheckNativeOutput();
                polygon.Add(point.Transformed(inverse));
            }
            // Solves the queued edges into one buffer. If storing it fails, the buffer is disposed
            // so it does not leak, and the queue is cleared so no edge is solved twice.
            void FlushPendingEdges()
            {
                if (pendingEdges is null || pendingEdges.Count == 0) return;
                long started = traceEdgeBatches ? Stopwatch.GetTimestamp() : 0;
                CoatStrokeBuffer buffered = projector.MapCoatEdges(pendingEdges, sourceToWorld);
                if (traceEdgeBatches)
                    edgeSolveTicks += Stopwatch.GetTimestamp() - started;
                try { preparedEdges!.Add(buffered); }
                catch { buffered.Dispose(); throw; }
                pendingEdges.Clear();
            }

            // Writes every stroke of every prepared buffer as its own wire. A stroke with too few
            // distinct points is skipped. Each buffer is disposed after writing, and the list is
            // cleared so the finally block does not dispose them again.
            void FlushPreparedEdges()
            {
                FlushPendingEdges();
                if (preparedEdges is null || preparedEdges.Count == 0) return;
                long started = traceEdgeBatches ? Stopwatch.GetTimestamp() : 0;
                foreach (CoatStrokeBuffer strokes in preparedEdges)
                {
                    using (strokes)
                    {
                        for (int i = 0; i < strokes.Count; i++)
                        {
                            using var polygon = new BRepBuilderAPI_MakePolygon();
                            ReadOnlySpan<Pnt> stroke = strokes.Stroke(i);
                            for (int j = 0; j < stroke.Length; j++)
                            {
                                Pnt point = stroke[j];
                                AddNativePoint(polygon, point);
                            }
                            if (polygon.IsDone())
                            {
                                using TopoDS_Wire wire = polygon.Wire();
                                builder.Add(result, wire);
                            }
                        }
                    }
                    projector.CheckCoatNativeWrite(0);
                }
                preparedEdges.Clear();
                if (traceEdgeBatches)
                    edgeWriteTicks += Stopwatch.GetTimestamp() - started;
            }
            // In non-coat mode both lists are null, so this call only returns.
            FlushPreparedEdges();

            // An empty compound is refused rather than returned as an empty mapping.
            if (result.NbChildren() == 0)
                throw SurfaceMappingFailureScope.GeometryFailure("没有生成有效贴图，未保留平面代替结果。");
            if (projector.IsCoat) projector.CheckCoatNativeWrite(0);
            else SurfaceCoatWorkspace.CheckProgress(deadlineFriendly: true);
            return result;
        }
        catch
        {
            // On any exception the partly built compound is released before rethrowing.
            result.Dispose();
            throw;
        }
        finally
        {
            // Disposes buffers still held when an exception stopped the write before it reached
            // them.
            if (preparedEdges is not null)
                foreach (CoatStrokeBuffer buffered in preparedEdges)
                    buffered.Dispose();
            if (traceEdgeBatches)
            {
                // The accumulated timestamp deltas are converted to elapsed time by measuring from
                // a zero start.
                double solveMs = Stopwatch.GetElapsedTime(0, edgeSolveTicks).TotalMilliseconds;
                double writeMs = Stopwatch.GetElapsedTime(0, edgeWriteTicks).TotalMilliseconds;
                SurfaceMemoryTrace.Step("geometry.coat.edge.batches",
                    $"solveMs={solveMs:F1};wireMs={writeMs:F1};nativePoints={nativeCoatPoints}");
            }
            SurfaceMemoryTrace.Step("geometry.native.end",
                $"sourceEdges={sourceEdgeCount};samples={samples}");
        }
    }
}

/// <summary>
/// Per-thread stack of evaluation scopes. The constructor pushes, and Dispose restores the scope it
/// replaced. Display coverage is built only for an engravable source with 3D enabled whose model is
/// a custom backing model without chart mapping. Stale coverage for the source is forgotten on
/// every entry.
/// </summary>
internal sealed class SurfaceMappingEvaluationScope : IDisposable
{
    [ThreadStatic] private static SurfaceMappingEvaluationScope? _current;
    private readonly SurfaceMappingEvaluationScope? _previous;
    private readonly TELVIBEX.Core.Shapes.Shape? _source;
    private readonly OrdinaryProjectionDisplayCoverage.Build? _coverage;

    internal static TELVIBEX.Core.Shapes.Shape? CurrentSource => _current?._source;

    internal SurfaceMappingEvaluationScope(TELVIBEX.Core.Shapes.Shape? source)
    {
        _previous = _current;
        _source = source;
        OrdinaryProjectionDisplayCoverage.Forget(source);
        if (source is TELVIBEX.Core.Shapes.IEngravable engravable &&
            engravable.Engraving is { } engraving && engraving.Enable3D &&
            engraving.Model3D is TELVIBEX.Core.Shapes.CustomBackingModel { HasChartMapping: false })
            _coverage = new OrdinaryProjectionDisplayCoverage.Build(source);
        _current = this;
    }

    /// <summary>
    /// Does nothing when no scope or coverage is active. Any failure other than out-of-memory or
    /// cancellation invalidates the coverage and logs a warning instead of failing the mapping.
    /// </summary>
    internal static void RegisterOrdinaryTarget(TELVIBEX.Occt.TopoDS_Shape projectedTarget,
        TELVIBEX.Core.Shapes.CustomBackingModel binding,
        TELVIBEX.Core.Topology.Body target,
        TELVIBEX.Occt.TopoDS_Shape exactGeometry,
        TELVIBEX.Occt.BRepBuilderAPI_Transform transform,
        TELVIBEX.Occt.Trsf sourceToWorld,
        TELVIBEX.Occt.Trsf mappingToWorld)
    {
        try
        {
            _current?._coverage?.Register(projectedTarget, binding, target, exactGeometry,
                transform, sourceToWorld, mappingToWorld);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            _current?._coverage?.Invalidate();
            Trace.TraceWarning("Cannot record projection display faces: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns null when no scope is active or the current scope builds no coverage.
    /// </summary>
    internal static OrdinaryProjectionDisplayCoverage.Build.Capture? BeginOrdinaryProjection(
        TELVIBEX.Occt.TopoDS_Shape target, TELVIBEX.Core.Shapes.EngravingConfig engraving) =>
        _current?._coverage?.BeginProjection(target, engraving);

    internal void Complete(bool succeeded, TELVIBEX.Occt.TopoDS_Shape? geometry) =>
        _coverage?.Complete(succeeded, geometry);

    /// <summary>
    /// Dispose restores the previous scope unconditionally, so nested scopes must be disposed
    /// innermost first.
    /// </summary>
    public void Dispose() => _current = _previous;
}


/// <summary>Marks deterministic geometry damage while a shape display is being
/// composed.</summary>
internal sealed class SurfaceMappingFailureScope : IDisposable
{
    [ThreadStatic] private static SurfaceMappingFailureScope? _current;
    private readonly SurfaceMappingFailureScope? _previous;

    internal bool IsDeterministic { get; private set; }

    internal SurfaceMappingFailureScope()
    {
        _previous = _current;
        _current = this;
    }

    /// <summary>
    /// Only the innermost scope is updated, and each call overwrites the flag, so the last recorded
    /// error decides. An error counts as deterministic when it is a non-transient
    /// SurfaceMappingException, a CoatMapException, or carries the flag that GeometryFailure sets.
    /// With no scope, the call is ignored.
    /// </summary>
    internal static void Record(Exception error)
    {
        if (_current is { } scope)
            scope.IsDeterministic = error is SurfaceMappingException { IsTransient: false }
                    or TELVIBEX.Core.SurfaceMapping.CoatMapException ||
                error.Data["SOLROVIA.SurfaceGeometryFailure"] is true;
    }

    /// <summary>A real OCCT failure while applying a chosen mapping. Silently
    /// returning the selected body would falsely report a successful wrap.</summary>
    internal static InvalidOperationException GeometryFailure(string message) =>
        new(message) { Data = { ["SOLROVIA.SurfaceGeometryFailure"] = true } };

    /// <summary>
    /// Pops this scope by restoring the one active when it was created.
    /// </summary>
    public void Dispose() => _current = _previous;
}
