/*
 * Turns a selection of faces or edges on a model body into closed outline curves that follow the
 * body's surface, then adds them to the model as a new engraving body. The constructor resolves
 * and copies the selected sub-shapes, `Build` chains boundary edges into loops and fits each edge
 * to planar cubic Bézier segments in a flattened face chart, and `Apply` wraps those segments into
 * curves bound to the target body. Call `Build` before `Apply`, and make each call once.
 * `IsCurrent` compares the model, shape, signature and pose captured at construction to decide
 * whether the prepared pieces are still valid. `Dispose` releases the native shapes, except piece
 * geometry that `Apply` has handed to the model.
 */
using System.Runtime.InteropServices;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

public sealed class SurfaceBoundaryPreparation : IDisposable {
    /// <summary>
    /// A boundary edge with its start and end vertices cached, so the chaining loop in `FindLoops`
    /// can compare vertices without recomputing them.
    /// </summary>
    private sealed record Edge(TopoDS_Edge Shape, TopoDS_Vertex First, TopoDS_Vertex Last);
    /// <summary>
    /// One edge placed in chain order; `Reversed` means it is walked from `Last` to `First`, and
    /// `Loop` is the zero-based index of its closed loop.
    /// </summary>
    private sealed record OrderedEdge(Edge Edge, bool Reversed, int Loop);
    /// <summary>
    /// Result for one edge: the start point and segments in face-chart coordinates, the face layout
    /// used, the geometry projected back onto the face, and the CAD tolerance and measured error,
    /// both scaled by the pose.
    /// </summary>
    private sealed record Piece(Pnt Start,
                                BezierSegment[] Segments,
                                SurfaceFaceLayout Layout,
                                TopoDS_Shape Geometry,
                                IReadOnlyList<Pnt> SourcePoints,
                                IReadOnlyList<int> SourceIndices,
                                int Loop,
                                double CadToleranceMm,
                                double MaximumErrorMm);

    private readonly Model _owner;
    private readonly Body _target;
    private readonly TELVIBEX.Core.Shapes.Shape _shape;
    /// <summary>
    /// The shape's display signature at construction; `IsCurrent` compares against it to detect
    /// edits made after preparation.
    /// </summary>
    private readonly long _revision;
    private readonly Trsf _pose;
    private readonly TopoDS_Shape _native;
    /// <summary>
    /// Located copies of the resolved selection with duplicates removed; they are disposed in
    /// `Dispose`.
    /// </summary>
    private readonly TopoDS_Shape[] _selected;
    /// <summary>
    /// All faces of the body, in the order used both for `_faceReferences` and for the face indices
    /// that `Build` passes to `BuildPiece`.
    /// </summary>
    private readonly TopoDS_Face[] _faces;
    private readonly SubshapeReference[] _faceReferences;
    private readonly List<Piece> _pieces = [];
    private bool _built;
    private bool _applied;
    private bool _disposed;

    public int LoopCount { get; private set; }
    public int EdgeCount => _pieces.Count;
    /// <summary>
    /// Largest measured deviation over all pieces, or 0 before any piece is built.
    /// </summary>
    public double MaximumBoundaryErrorMm =>
        _pieces.Select(p => p.MaximumErrorMm).DefaultIfEmpty(0).Max();
    public double MaximumInputCadToleranceMm =>
        _pieces.Select(p => p.CadToleranceMm).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Per-piece excess of error over that piece's own CAD tolerance, clamped at zero; for example,
    /// an error of 0.03 with a tolerance of 0.02 gives 0.01.
    /// </summary>
    public double MaximumErrorBeyondCadToleranceMm =>
        _pieces.Select(p => Math.Max(0, p.MaximumErrorMm - p.CadToleranceMm))
               .DefaultIfEmpty(0).Max();
    /// <summary>
    /// Each piece's chart-free geometry moved into world placement by the target pose; each read
    /// builds a new array.
    /// </summary>
    public IReadOnlyList<TopoDS_Shape> WorldPreview =>
        _pieces.Select(p => p.Geometry.Moved(new TopLoc_Location(_pose))).ToArray();

    public SurfaceBoundaryPreparation(Model owner,
                                      Body target,
                                      IReadOnlyList<SubshapeReference> selection) {
        // The target must have a shape and belong to the owner model; otherwise a
        // `SurfaceMappingException` is thrown before any native resource is taken.
        if (owner is null || target?.Shape is null || !owner.Contains(target))
            throw new SurfaceMappingException("请先选择工件模型。");
        if (selection is not { Count: > 0 })
            throw new SurfaceMappingException("请选择需要描边的面或闭合边线。");

        _owner = owner;
        _target = target;
        _shape = target.Shape;
        _pose = target.GetTransformation();

        // Missing B-rep data or a shape with errors stops construction here, before `_native` or
        // `_faces` exist.
        var localized = _shape.GetBRep();
        if (localized is null || _shape.HasErrors)
            throw new SurfaceMappingException("无法读取工件模型的曲面。");

        // A copy located at the B-rep's own location, so that faces taken from it carry the same
        // placement.
        _native = localized.Located(localized.Location());
        _revision = _shape.DisplaySignature;
        _faces = _native.Faces(true).ToArray();
        _faceReferences = Enumerable.Range(0, _faces.Length)
            .Select(i => _shape.GetSubshapeReference(SubshapeType.Face, i))
            .ToArray();

        var native = new List<TopoDS_Shape>();

        try {
            foreach (var reference in selection) {
                if (reference?.Type is not (SubshapeType.Face or SubshapeType.Edge))
                    throw new SurfaceMappingException("请选择模型面或边线。");

                var found = _shape.FindSubshape(reference);
                if (found?.Count != 1)
                    throw new SurfaceMappingException("所选面或边已改变，请重新选择。");
                // A sub-shape already in the list (by `IsSame`) is skipped, so selecting the same
                // face twice yields one entry.
                if (native.Any(s => s.IsSame(found[0])))
                    continue;
                native.Add(found[0].Located(found[0].Location()));
            }

            _selected = [.. native];
        }
        catch {
            foreach (var shape in native) shape.Dispose();
            foreach (var face in _faces) face.Dispose();
            _native.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Finds the outer boundary of the selection and orders it into closed loops. An edge counts as
    /// boundary when it appears exactly once across the wires of all selected faces. Explicitly
    /// selected edges are then added. Each loop is walked vertex to vertex, so the returned list
    /// holds whole loops one after another.
    /// </summary>
    private List<OrderedEdge> FindLoops(CancellationToken token) {
        var counted = new List<(TopoDS_Edge Edge, int Count)>();
        // Tallies how often each non-degenerate edge occurs; a linear search with `IsSame` is used
        // because edges are compared topologically, not by reference.
        void Count(TopoDS_Edge edge) {
            if (BRep_Tool.Degenerated(edge)) return;
            var index = counted.FindIndex(p => p.Edge.IsSame(edge));
            if (index < 0) counted.Add((edge, 1));
            else counted[index] = (counted[index].Edge, counted[index].Count + 1);
        }

        foreach (var wire in _selected.Where(s => s.ShapeType() == TopAbs_ShapeEnum.TopAbs_FACE)
                                      .SelectMany(s => s.Wires(true))) {
            using var explorer = new TopExp_Explorer(wire,
                TopAbs_ShapeEnum.TopAbs_EDGE);
            while (explorer.More()) {
                token.ThrowIfCancellationRequested();
                Count(explorer.Current().ToEdge());
                explorer.Next();
            }
        }

        // An edge shared by two selected faces, or seen twice in one face's wires, has a count of
        // 2 and is dropped; only count-1 edges remain as outline.
        var edges = counted.Where(p => p.Count == 1).Select(p => p.Edge).ToList();
        // Selected edges join the outline unless they are already present or degenerate.
        foreach (var edge in _selected
                     .Where(s => s.ShapeType() == TopAbs_ShapeEnum.TopAbs_EDGE)
                     .Select(s => s.ToEdge())) {
            if (!edges.Any(e => e.IsSame(edge)) && !BRep_Tool.Degenerated(edge))
                edges.Add(edge);
        }
        if (edges.Count == 0)
            throw new SurfaceMappingException("所选区域没有边界，请选择局部曲面。");

        var remaining = edges.Select(edge => new Edge(edge,
            TopExp.FirstVertex(edge), TopExp.LastVertex(edge))).ToList();
        var ordered = new List<OrderedEdge>();
        var loop = 0;

        // Each pass starts a new loop from the first unused edge and follows connections until the
        // walk returns to that edge's start vertex; a single closed edge whose ends share a vertex
        // ends its loop at once.
        while (remaining.Count > 0) {
            var first = remaining[0];
            remaining.RemoveAt(0);
            ordered.Add(new OrderedEdge(first, false, loop));

            var start = first.First;
            var end = first.Last;
            while (!end.IsSame(start)) {
                token.ThrowIfCancellationRequested();
                // Candidates are the unused edges that touch the current end vertex at either end;
                // zero candidates means an open chain and more than one means a branch, and both
                // throw.
                var next = remaining
                    .Select((edge, index) => (Edge: edge,
                                              Index: index,
                                              First: edge.First.IsSame(end),
                                              Last: edge.Last.IsSame(end)))
                    .Where(e => e.First || e.Last).ToArray();
                if (next.Length == 0)
                    throw new SurfaceMappingException("选中的边线还未闭合，请补选相邻边。");
                if (next.Length > 1)
                    throw new SurfaceMappingException("选中的边线存在分叉，请分开选择各条轮廓。");

                var item = next[0];
                remaining.RemoveAt(item.Index);
                // A candidate matched only by its last vertex is walked backwards, so the new end
                // becomes its first vertex.
                var reversed = !item.First;
                ordered.Add(new OrderedEdge(item.Edge, reversed, loop));
                end = reversed ? item.Edge.First : item.Edge.Last;
            }
            loop++;
        }

        LoopCount = loop;
        return ordered;
    }

    /// <summary>
    /// Builds one piece per ordered edge, trying candidate faces until one fits. If anything
    /// throws, the pieces built so far are cleared and `_built` stays false, so `Build` can be
    /// called again.
    /// </summary>
    public void Build(CancellationToken token = default, IProgress<string>? progress = null) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_built) throw new InvalidOperationException("Boundary already prepared.");
        token.ThrowIfCancellationRequested();

        try {
            var loops = FindLoops(token);
            foreach (var item in loops) {
                token.ThrowIfCancellationRequested();
                // The denominator is the total edge count across all loops, not the loop count.
                progress?.Report($"正在生成边缘曲线 {_pieces.Count + 1} / {loops.Count}…");

                // Faces that contain this edge, with selected faces ordered first; within each
                // group, index order is kept because LINQ `OrderBy` is stable.
                var faceIndices = Enumerable.Range(0, _faces.Length)
                    .Where(i => _faces[i].Edges(true).Any(e =>
                        e.IsSame(item.Edge.Shape)))
                    .OrderBy(i => _selected.Any(s => s.IsSame(_faces[i])) ? 0 : 1)
                    .ToArray();
                if (faceIndices.Length == 0)
                    throw new SurfaceMappingException("所选边不属于模型曲面，无法建立包裹关系。");

                Exception? failure = null;
                Piece? piece = null;
                var details = new List<string>();
                // The first face that yields a piece wins. Mapping failures and native
                // `SEHException`s are recorded per face and the next face is tried; any other
                // exception ends `Build`.
                foreach (var faceIndex in faceIndices) {
                    try {
                        piece = BuildPiece(item, faceIndex, token);
                        break;
                    }
                    catch (SurfaceMappingException ex) {
                        failure = ex;
                        details.Add($"face={faceIndex + 1}; {ex.Message}; " +
                            ex.Data["SurfaceBoundary.Sample"]);
                    }
                    catch (SEHException ex) {
                        failure = new SurfaceMappingException("该面的边界求值失败，请检查模型曲面。");
                        details.Add($"face={faceIndex + 1}; native boundary query: {ex}");
                    }
                }

                // When every face failed, the last recorded message is rethrown, and the per-face
                // details are joined under `SurfaceBoundary.Details` for diagnosis.
                if (piece is null) {
                    throw new SurfaceMappingException(failure?.Message ??
                        "这条边无法生成完整曲面轮廓。") {
                        Data = {
                            ["SurfaceBoundary.Details"] =
                                $"edge={_pieces.Count + 1}; " +
                                string.Join(" | ", details)
                        }
                    };
                }
                _pieces.Add(piece);
            }

            _built = true;
        }
        catch {
            ClearPieces();
            throw;
        }
    }

    /// <summary>
    /// Fits one edge on one face. The edge is sampled in the face chart, with a 3D check on every
    /// sample, and fitted span by span with cubic Béziers. The resulting chart wire is projected
    /// back onto the face, and the projection is measured against the source edge.
    /// </summary>
    private Piece BuildPiece(OrderedEdge item, int faceIndex, CancellationToken token) {
        var face = _faces[faceIndex];
        using var curve = new BRepAdaptor_Curve(item.Edge.Shape);
        double first2d = 0, last2d = 0;
        using var pcurve = BRep_Tool.CurveOnSurface(item.Edge.Shape,
            face, ref first2d, ref last2d);
        if (pcurve is null) throw new SurfaceMappingException("所选边缺少有效的曲面参数。");

        using var chart = new SurfaceFaceChart(face, SurfaceMappingMode.FlattenSelected);
        var first = curve.FirstParameter();
        var last = curve.LastParameter();
        // Swapping the parameter range makes the segments run in loop order for reversed edges.
        if (item.Reversed) (first, last) = (last, first);

        var samples = new Dictionary<double, Pnt>();
        var scale = _pose.ScaleFactor();
        // A 0.01 working tolerance expressed in local units: with a pose scale of 2 it becomes
        // 0.005 locally.
        var tolerance = 0.01 / Math.Abs(scale);
        // The looser of the edge and face tolerances is added to every acceptance limit below, so
        // input CAD tolerance is not counted as fitting error.
        var cadTolerance = Math.Max(BRep_Tool.Tolerance(item.Edge.Shape),
            BRep_Tool.Tolerance(face));
        var segments = new List<BezierSegment>();

        // Finds the chart point whose mapped surface point lies closest to the 3D edge point at
        // parameter `t`, and caches it by exact `t` because neighbouring spans share endpoints.
        Pnt Cartesian(double t) {
            token.ThrowIfCancellationRequested();
            if (samples.TryGetValue(t, out var cached)) return cached;

            var expected = curve.Value(t);
            var uv = pcurve.Value(t);
            // The first guess comes from the edge's UV parameters; an inverse projection of the 3D
            // point is tried only when that guess misses by more than one eighth of the tolerance.
            var guess = chart.ParametersToChart(uv.X, uv.Y);
            var best = double.PositiveInfinity;
            var result = new Pnt();

            void Try(double x, double y) {
                if (!chart.TryMap(x, y, out var point)) return;
                var error = point.Distance(expected);
                if (error >= best) return;
                best = error;
                result = new Pnt(x, y, 0);
            }

            Try(guess.X, guess.Y);
            if (best > tolerance / 8 &&
                chart.TryInverse(expected, out var inverseX, out var inverseY,
                    cadTolerance + tolerance / 4)) {
                Try(inverseX, inverseY);
                if (best < tolerance / 8)
                    guess = new Pnt2d(inverseX, inverseY);
            }
            // Still too far: probe 16 directions on rings of growing radius around the best
            // center, stopping at the first ring that gets under one eighth of the tolerance.
            if (best > tolerance / 8) {
                foreach (var radius in new[] { 0.0000001, 0.000001, 0.00001,
                         0.0001, tolerance / 16, tolerance / 8 }) {
                    for (var n = 0; n < 16; n++) {
                        Try(guess.X + radius * Math.Cos(n * Math.PI / 8),
                            guess.Y + radius * Math.Sin(n * Math.PI / 8));
                    }
                    if (best < tolerance / 8) break;
                }
            }
            // The closest candidate must lie within the CAD tolerance plus a quarter of the
            // working tolerance; otherwise the sample data is attached to the exception for
            // `Build`'s report.
            if (best > cadTolerance + tolerance / 4) {
                throw new SurfaceMappingException("边界在曲面上的定位不连续，请检查所选边。") {
                    Data = {
                        ["SurfaceBoundary.Sample"] =
                            $"t={t:R},u={uv.X:R},v={uv.Y:R},x={guess.X:R}," +
                            $"y={guess.Y:R},error={best:R},tol={tolerance:R}," +
                            $"edgeTolerance={BRep_Tool.Tolerance(item.Edge.Shape):R}," +
                            $"bounds={chart.Bounds}"
                    }
                };
            }
            samples[t] = result;
            return result;
        }

        static Pnt Bezier(Pnt a, Pnt b, Pnt c, Pnt d, double t) {
            var z = 1 - t;
            return new Pnt(z * z * z * a.X + 3 * z * z * t * b.X +
                            3 * z * t * t * c.X + t * t * t * d.X,
                           z * z * z * a.Y + 3 * z * z * t * b.Y +
                            3 * z * t * t * c.Y + t * t * t * d.Y,
                           0);
        }

        // Fits a cubic Bézier through the chart samples at a, b and the one-third and two-thirds
        // points. If any of the 15 interior checks misses the 3D edge, the span is halved, down to
        // depth 16.
        void Fit(double a, double b, int depth) {
            token.ThrowIfCancellationRequested();
            var p0 = Cartesian(a);
            var p3 = Cartesian(b);
            var p1 = Cartesian(a + (b - a) / 3);
            var p2 = Cartesian(a + 2 * (b - a) / 3);
            // Subtracting the endpoint weights of B(1/3) and B(2/3) leaves q1 = 4/9·c1 + 2/9·c2
            // and q2 = 2/9·c1 + 4/9·c2.
            var q1 = new Pnt(p1.X - 8 * p0.X / 27 - p3.X / 27,
                             p1.Y - 8 * p0.Y / 27 - p3.Y / 27, 0);
            var q2 = new Pnt(p2.X - p0.X / 27 - 8 * p3.X / 27,
                             p2.Y - p0.Y / 27 - 8 * p3.Y / 27, 0);
            // Solving that pair gives c1 = 3q1 − 1.5q2 and c2 = 3q2 − 1.5q1, so the curve passes
            // exactly through all four samples.
            var c1 = new Pnt(3 * q1.X - 1.5 * q2.X, 3 * q1.Y - 1.5 * q2.Y, 0);
            var c2 = new Pnt(3 * q2.X - 1.5 * q1.X, 3 * q2.Y - 1.5 * q1.Y, 0);

            var ok = true;
            for (var n = 1; n < 16; n++) {
                var t = n / 16.0;
                var uv = Bezier(p0, c1, c2, p3, t);
                if (!chart.TryMap(uv.X, uv.Y, out var point) ||
                    point.Distance(curve.Value(a + (b - a) * t)) >
                        cadTolerance + tolerance / 2) {
                    ok = false;
                    break;
                }
            }
            if (ok) {
                // Only the end point is stored; the segment's start is the previous segment's end,
                // which holds because recursion emits spans in parameter order.
                segments.Add(new BezierSegment(c1, c2, p3));
                return;
            }
            if (depth >= 16)
                throw new SurfaceMappingException("边缘曲线无法在所需精度内连续包裹。");

            var middle = (a + b) / 2;
            Fit(a, middle, depth + 1);
            Fit(middle, b, depth + 1);
        }

        using var length = new GProp_GProps();
        BRepGProp.LinearProperties(item.Edge.Shape, length);
        // At least four initial spans, one per 4 units of pose-scaled edge length: a scaled length
        // of 30 gives ceil(7.5) = 8 spans, and 10 gives ceil(2.5), raised to 4.
        var count = Math.Max(4, (int)Math.Ceiling(length.Mass() *
            Math.Abs(scale) / 4));
        for (var i = 0; i < count; i++) {
            Fit(first + (last - first) * i / count,
                first + (last - first) * (i + 1) / count, 0);
        }
        using var wire = new BRepBuilderAPI_MakeWire();
        // The wire starts at the cached chart point for `first` and chains each segment from the
        // previous end point.
        var previous = Cartesian(first);
        var startPoint = previous;
        foreach (var segment in segments) {
            using var controls = new TColgp_Array1OfPnt(1, 4);
            controls.SetValue(1, previous);
            controls.SetValue(2, segment.ControlPoint1);
            controls.SetValue(3, segment.ControlPoint2);
            controls.SetValue(4, segment.EndPoint);
            using var bezier = new Geom_BezierCurve(controls);
            using var edge = new BRepBuilderAPI_MakeEdge(bezier);
            wire.Add(edge.Edge());
            previous = segment.EndPoint;
        }
        if (!wire.IsDone())
            throw new SurfaceMappingException("边缘曲线没有连成完整路径。");
        // The layout ties the chart to this face's reference and geometry signature at scale 1,
        // matching the identity transform used for projection.
        var layout = new SurfaceFaceLayout {
            Face = _faceReferences[faceIndex],
            GeometrySignature = SurfaceFaceChart.Signature(face),
            Scale = 1
        };

        using var projector = new SurfaceMappingProjector(face, Trsf.Identity,
            new SurfaceMappingOptions {
                Mode = SurfaceMappingMode.FlattenSelected
            }, layout, token);

        IReadOnlyList<Pnt> sourcePoints = [];
        IReadOnlyList<int> sourceIndices = [];
        TopoDS_Shape? generated = null;
        try {
            generated = SurfaceMappingGeometry.Project(wire.Wire(), Trsf.Identity,
                projector, out sourcePoints, out sourceIndices);
            // A clipped projection means part of the outline left the face, so this face is
            // rejected.
            if (projector.ProjectionWasClipped) {
                throw new SurfaceMappingException("边缘曲线超出所选曲面。");
            }

            var maximum = 0.0;
            using var distance = new BRepExtrema_DistShapeShape();
            distance.LoadS2(item.Edge.Shape);
            foreach (var generatedEdge in generated.Edges(true)) {
                using var generatedCurve = new BRepAdaptor_Curve(generatedEdge);
                // Each generated edge is checked at its start, middle and end against the source
                // edge. The limit is the CAD tolerance plus the full working tolerance, and the
                // reported maximum is converted by the pose scale.
                foreach (var parameter in new[] {
                    generatedCurve.FirstParameter(),
                    (generatedCurve.FirstParameter() +
                        generatedCurve.LastParameter()) / 2,
                    generatedCurve.LastParameter() }) {
                    token.ThrowIfCancellationRequested();
                    using var vertex = new BRepBuilderAPI_MakeVertex(
                        generatedCurve.Value(parameter));
                    distance.LoadS1(vertex.Vertex());
                    if (!distance.Perform() || !distance.IsDone() ||
                        distance.Value() > cadTolerance + tolerance)
                        throw new SurfaceMappingException("生成的轮廓偏离模型边界，请重新选择该区域。");
                    maximum = Math.Max(maximum, distance.Value() *
                        Math.Abs(scale));
                }
            }

            return new Piece(startPoint, segments.ToArray(), layout, generated,
                sourcePoints, sourceIndices, item.Loop,
                cadTolerance * Math.Abs(scale), maximum);
        }
        catch {
            if (generated is not null)
                generated.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True only while not disposed, the active document is the owner, the target and its shape and
    /// signature are unchanged, and all 12 entries of the pose's top three rows match exactly.
    /// </summary>
    public bool IsCurrent() =>
        !_disposed && InteractiveContext.Current?.Document == _owner &&
        _owner.Contains(_target) && _target.Shape == _shape &&
        _shape.DisplaySignature == _revision && Enumerable.Range(1, 3)
            .All(r => Enumerable.Range(1, 4)
                .All(c => _pose.Value(r, c) == _target.GetTransformation().Value(r, c)));

    /// <summary>
    /// Requires a successful `Build`, no earlier `Apply`, and `IsCurrent`. The new body carries the
    /// target's translation and rotation, and each piece becomes one child curve. The model is
    /// changed inside an undo checkpoint that is rolled back on failure.
    /// </summary>
    public Body Apply() {
        if (!_built || _applied || !IsCurrent())
            throw new SurfaceMappingException("模型或选择已经改变，请重新生成边缘轮廓。");

        var group = new Group2D { Engraving = { Enable3D = false } };
        var body = Body.Create(group);
        body.Name = $"{_target.Name}_边缘轮廓";
        body.Position = _pose.TranslationPart().ToPnt();
        body.Rotation = _pose.GetRotation();
        // The stored edge carries its owner's pose.  Keep the backing pose as
        // identity to avoid applying that pose again on the imported stock.
        var frame = new SurfaceMappingFrame {
            FrameToTarget = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0]
        };

        foreach (var piece in _pieces) {
            var curve = BezierCurve.Create(piece.Start, piece.Segments);
            var endpoint = piece.Segments[^1].EndPoint;
            // Only a piece whose end returns to its start within 1e-8, such as a loop made of one
            // edge, is marked closed.
            if (endpoint.Distance(piece.Start) < 1e-8)
                curve.IsClosed = true;
            curve.Body = body;
            curve.Engraving.Enable3D = true;
            // The piece's geometry is passed to the backing model without a clone, so after a
            // successful apply `Dispose` must leave it alive.
            curve.Engraving.Model3D = new CustomBackingModel {
                TargetBodyGuid = _target.Guid,
                FaceLayout = (SurfaceFaceLayout)piece.Layout.Clone(),
                LayoutFrame = (SurfaceMappingFrame)frame.Clone(),
                Mapping = new SurfaceMappingOptions {
                    Mode = SurfaceMappingMode.FlattenSelected
                },
                PreparedFaceGeometry = piece.Geometry,
                PreparedFaceSourcePoints = piece.SourcePoints,
                PreparedFaceSourceIndices = piece.SourceIndices
            };
            group.Children.Add(new Group2D.ChildEntry {
                Name = $"轮廓{piece.Loop + 1}_边{group.Children.Count + 1}",
                Shape = curve
            });
        }

        var checkpoint = _owner.UndoHandler.CreatePendingCheckpoint();
        try {
            _owner.Add(body);
            group.Invalidate();
            if (group.GetBRep() is null || group.HasErrors)
                throw new SurfaceMappingException("边缘轮廓未能生成，请检查所选面。");
            _owner.UndoHandler.Commit();
            _owner.MarkAsUnsaved();
            _applied = true;
        }
        catch {
            // Removes the half-added body before rolling back, so the model returns to the
            // checkpoint state.
            if (_owner.Contains(body)) _owner.Remove(body);
            _owner.UndoHandler.RollbackPendingTo(checkpoint);
            throw;
        }

        // Runs only after a successful commit; it makes the new body the sole selection and
        // refreshes the workspace.
        InteractiveContext.Current.WorkspaceController.Selection
            .SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        InteractiveContext.Current.WorkspaceController.Invalidate();
        return body;
    }

    private void ClearPieces() {
        foreach (var piece in _pieces) piece.Geometry.Dispose();
        _pieces.Clear();
    }

    /// <summary>
    /// Repeat calls do nothing. Piece geometry is freed only if `Apply` did not complete, since
    /// applied geometry is now referenced by the model.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        if (!_applied) ClearPieces();
        foreach (var shape in _selected) shape.Dispose();
        foreach (var face in _faces) face.Dispose();
        _native.Dispose();
    }
}
