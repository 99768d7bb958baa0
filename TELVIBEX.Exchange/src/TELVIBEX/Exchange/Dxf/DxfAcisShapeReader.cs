/*
 * Rebuilds an OpenCASCADE shape from the ACIS records embedded in a DXF entity. Read parses the
 * records, and Build walks them from bodies to lumps, shells, faces, loops, coedges, edges and
 * vertices, creating geometry from the bottom up. Edges and vertices are cached by record index,
 * so a record shared by neighbouring faces is built only once; Read releases both caches after
 * Build returns or throws. Each lump's faces are sewn and can be turned into solids, each body
 * gets its optional transform, and the final compound must pass BRepCheck_Analyzer. Import limits
 * and cancellation are checked as the records are walked.
 */
namespace TELVIBEX.Exchange.Dxf;

using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using static TELVIBEX.Occt.Constants;

/// <summary>
/// Rebuilds native ACIS shells, faces, trim wires, and tolerant edges from a DXF entity.
/// </summary>
internal sealed class DxfAcisShapeReader(DxfAcisRecords model, ModelImportRequest request)
{
    private readonly DxfAcisRecords _record = model;
    private readonly ModelImportRequest _request = request;
    /// <summary>
    /// A floor of 1e-7 keeps a zero, negative or tiny saved tolerance from reaching OpenCASCADE;
    /// for example, a saved 0 becomes 1e-7.
    /// </summary>
    private readonly double _tolerance = System.Math.Max(model.Tolerance, 1e-7);
    /// <summary>
    /// Filled by ReadVertex, so edges whose ends refer to the same vertex record share one
    /// TopoDS_Vertex. Read disposes it.
    /// </summary>
    private readonly Dictionary<int, TopoDS_Vertex> _vertices = [];
    /// <summary>
    /// Filled by ReadEdge, so each edge record is built once and every coedge that refers to it
    /// gets the same edge.
    /// </summary>
    private readonly Dictionary<int, TopoDS_Edge> _edges = [];
    /// <summary>
    /// Counts faces across all bodies and lumps. It is compared with the MaximumTriangleCount
    /// import limit.
    /// </summary>
    private int _faceCount;

    /// <summary>
    /// Entry point: parses the payload, builds the compound, and releases the cached edges and
    /// vertices on both success and failure.
    /// </summary>
    public static TopoDS_Shape Read(byte[] data, bool closedSolid, ModelImportRequest request)
    {
        var reader = new DxfAcisShapeReader(DxfAcisRecords.Read(data, request.CancellationToken), request);
        try
        {
            return reader.Build(closedSolid);
        }
        finally
        {
            foreach (var edge in reader._edges.Values)
                edge.Dispose();

            foreach (var vertex in reader._vertices.Values)
                vertex.Dispose();
        }
    }

    /// <summary>
    /// Builds one sub-compound per body, adds its lumps, applies the body transform if there is
    /// one, and puts the result into the top-level compound.
    /// </summary>
    private TopoDS_Shape Build(bool closedSolid)
    {
        using var builder = new BRep_Builder();
        var result = new TopoDS_Compound();
        builder.MakeCompound(result);
        try
        {
            var parts = 0;
            foreach (var body in _record.Bodies)
            {
                using var bodyShape = new TopoDS_Compound();
                builder.MakeCompound(bodyShape);
                // Field 1 must lead to the lumps and field 2 must be empty; any other layout is
                // rejected as wire-only geometry.
                var attribute = _record.At(body, 1);
                if (attribute == null || _record.At(body, 2) != null)
                    throw new InvalidDataException("The ACIS body has unsupported wire-only geometry.");

                foreach (var lump in _record.Chain(attribute, 1, "lump"))
                {
                    // The count runs across all bodies and is checked before the lump is built, so
                    // a limit of N allows exactly N lumps.
                    if (++parts > _request.Limits.MaximumPartCount)
                        throw new InvalidDataException("DXF ACIS part count exceeds the model import limit.");

                    using var lumpShape = ReadLump(lump, closedSolid);
                    builder.Add(bodyShape, lumpShape);
                }

                // Field 3 is optional. Without it the body is added as built.
                var transform = _record.At(body, 3);
                if (transform == null)
                {
                    builder.Add(result, bodyShape);
                    continue;
                }

                // The transformed shape is what goes into the result; the untransformed body
                // compound is disposed at the end of the iteration.
                using var transformed = ApplyBodyTransform(bodyShape, transform);
                builder.Add(result, transformed);
            }

            // This covers both an empty body list and bodies that have no lumps.
            if (parts == 0)
                throw new InvalidDataException("The ACIS payload contains no solid or surface body.");

            using var analyzer = new BRepCheck_Analyzer(result);
            if (!analyzer.IsValid())
                throw new InvalidDataException("The reconstructed ACIS body has invalid geometry.");

            return result;
        }
        catch
        {
            // On any failure the partly built compound is disposed before rethrowing, so callers
            // never receive a partial shape.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Puts every face of every shell in the lump into one sewing pass at the model tolerance. When
    /// closedSolid is set, it turns the sewn shells into a single oriented solid.
    /// </summary>
    private TopoDS_Shape ReadLump(DxfAcisRecords.Record lump, bool closedSolid)
    {
        using var sewing = new BRepBuilderAPI_Sewing(_tolerance);
        var faces = 0;
        foreach (var shell in _record.Chain(_record.At(lump, 2), 1, "shell"))
        {
            // Field 2 of a shell must be empty; a subshell there is rejected.
            if (_record.At(shell, 2) != null)
                throw new InvalidDataException("The ACIS shell has an unsupported subshell.");

            foreach (var item in _record.Chain(_record.At(shell, 3), 1, "face"))
            {
                _request.CancellationToken.ThrowIfCancellationRequested();
                // The face counter is shared by the whole document, so the limit applies to the
                // total number of faces, not to each lump.
                if (++_faceCount > _request.Limits.MaximumTriangleCount)
                    throw new InvalidDataException("DXF ACIS face count exceeds the model import limit.");

                using var face = ReadFace(item);
                sewing.Add(face);
                faces++;
            }
        }

        if (faces == 0)
            throw new InvalidDataException("The ACIS shell contains no faces.");

        sewing.Perform();
        var sewn = sewing.SewedShape();
        if (sewn == null || sewn.IsNull())
            throw new InvalidDataException("The ACIS faces could not be joined.");

        // Open surfaces are returned as sewing produced them, which may be a face, a shell or a
        // compound.
        if (!closedSolid)
            return sewn;

        // On the solid path the sewn shape is only an intermediate and is disposed once the solid
        // has been made.
        using (sewn)
        {
            using var shells = new TopExp_Explorer(sewn, TopAbs_ShapeEnum_SHELL);
            using var solidMaker = new BRepBuilderAPI_MakeSolid();
            // Sewing a single face can return a bare face with no shell, for example a full
            // sphere. The face is wrapped in a new shell so that it can still pass the closure
            // check.
            if (!shells.More() && faces == 1 && sewn.ShapeType() == TopAbs_ShapeEnum_FACE)
            {
                using var loneShell = new TopoDS_Shell();
                using var builder = new BRep_Builder();
                builder.MakeShell(loneShell);
                builder.Add(loneShell, sewn);
                AddClosedShell(loneShell, solidMaker);
            }
            else if (!shells.More())
            {
                throw new InvalidDataException("The ACIS solid is missing a closed shell.");
            }

            // Every shell found must be closed; one open shell fails the whole lump. After the
            // lone-face branch, no shells remain, so this loop does nothing.
            while (shells.More())
            {
                using var current = TopoDS.Shell(shells.Current());
                AddClosedShell(current, solidMaker);
                shells.Next();
            }

            if (!solidMaker.IsDone())
                throw new InvalidDataException("The ACIS shell could not be made into a solid.");

            var solid = solidMaker.Solid();
            // OrientClosedSolid orients the solid consistently. If it fails, the solid is disposed
            // and the lump is rejected as not closed.
            if (!BRepLib.OrientClosedSolid(solid))
            {
                solid.Dispose();
                throw new InvalidDataException("The reconstructed ACIS solid is not closed.");
            }

            return solid;
        }
    }

    /// <summary>
    /// Sets the closed flag only after BRepCheck_Shell has confirmed closure, then adds the shell
    /// to the solid being built.
    /// </summary>
    private static void AddClosedShell(
        TopoDS_Shell shell,
        BRepBuilderAPI_MakeSolid builder)
    {
        using var checker = new BRepCheck_Shell(shell);
        if (checker.Closed(false) != BRepCheck_Status.BRepCheck_NoError)
            throw new InvalidDataException("The reconstructed ACIS shell is open.");

        shell.Closed(true);
        builder.Add(shell);
    }

    /// <summary>
    /// Builds a face from its surface (field 5) and loops (field 2). The build path depends on the
    /// case: a spline domain rectangle or a full sphere or torus when there are no loops, a direct
    /// planar face for one loop on a plane, a ring face on a cylinder or cone, or a general face
    /// with pcurves. Orientation is applied last.
    /// </summary>
    private TopoDS_Face ReadFace(DxfAcisRecords.Record item)
    {
        var surfaceRecord = _record.At(item, 5)
            ?? throw new InvalidDataException("An ACIS face has no supporting surface.");
        using var surface = ReadSurface(surfaceRecord, out var splineDomain);
        var loops = new List<Loop>();
        try
        {
            foreach (var loop in _record.Chain(_record.At(item, 2), 1, "loop", false))
                loops.Add(ReadLoop(loop));

            TopoDS_Face face;
            if (loops.Count == 0)
            {
                // Without loops, a spline face is bounded by the parameter rectangle saved with
                // the spline.
                if (splineDomain.HasValue)
                {
                    var domain = splineDomain.Value;
                    using var domainFace = new BRepBuilderAPI_MakeFace(
                        surface,
                        domain.U.First,
                        domain.U.Last,
                        domain.V.First,
                        domain.V.Last,
                        _tolerance);
                    face = GetFace(domainFace);
                }
                else if (surface is Geom_SphericalSurface or Geom_ToroidalSurface)
                {
                    using var closedFace = new BRepBuilderAPI_MakeFace(surface, _tolerance);
                    face = GetFace(closedFace);
                }
                else
                {
                    // Planes, cylinders and cones are unbounded, so without a loop there is
                    // nothing to trim them to.
                    throw new InvalidDataException("The ACIS surface has no finite trimming boundary.");
                }
            }
            else if (surface is Geom_Plane plane && loops.Count == 1)
            {
                using var planeFace = new BRepBuilderAPI_MakeFace(plane.Pln(), loops[0].Wire, true);
                face = GetFace(planeFace);
            }
            else if (TryReadRingFace(surface, loops, out var ringFace))
            {
                face = ringFace!;
            }
            else
            {
                // General case: an empty face is created on the surface and each loop wire is
                // added. Each edge first gets a parameter-space curve for this face.
                using (var builder = new BRep_Builder())
                {
                    using var existing = new TopoDS_Face();
                    builder.MakeFace(existing, surface, _tolerance);

                    using var repair = new ShapeFix_Edge();
                    foreach (var loop in loops)
                    {
                        // Spline surfaces get their pcurves by projection. Other curved surfaces
                        // use ShapeFix_Edge. Planes get no explicit pcurve because OpenCASCADE
                        // derives plane pcurves when they are needed.
                        if (splineDomain.HasValue)
                        {
                            foreach (var edge in loop.Edges)
                                ProjectSplineTrim(builder, edge, existing, surface, repair);
                        }
                        else if (surface is not Geom_Plane)
                        {
                            foreach (var edge in loop.Edges)
                                _ = repair.FixAddPCurve(edge, existing, false, _tolerance);
                        }

                        builder.Add(existing, loop.Wire);
                    }

                    // ShapeFix_Face orients the wires (outer boundary and holes) against the
                    // surface before the final SameParameter pass.
                    using var fix = new ShapeFix_Face(existing);
                    fix.SetPrecision(_tolerance);
                    _ = fix.FixOrientation();
                    face = fix.Face();
                    BRepLib.SameParameter(face, _tolerance, false);
                }
            }

            try
            {
                // Field 6 of the face holds its sense. For splines it is XOR-ed with the surface
                // record's own sense, so a reversed face on a reversed surface ends up unreversed.
                var reversed = _record.ReverseSense(item, 6);
                if (splineDomain.HasValue)
                {
                    // Only trimmed spline faces are checked. A face built from the domain
                    // rectangle matches the domain by construction.
                    if (loops.Count > 0)
                        CheckSplineTrims(face, surface, splineDomain.Value, loops);

                    reversed ^= _record.ReverseSense(surfaceRecord, 1);
                }

                if (reversed)
                    face.Reverse();
                return face;
            }
            catch
            {
                face.Dispose();
                throw;
            }
        }
        finally
        {
            // The loop wires and edge handles are released whether or not the face was built.
            foreach (var loop in loops)
                loop.Dispose();
        }
    }

    /// <summary>
    /// Projects a spline trim edge onto its supporting surface to supply its parameter-space curve.
    /// </summary>
    private void ProjectSplineTrim(
        BRep_Builder builder,
        TopoDS_Edge edge,
        TopoDS_Face face,
        Geom_Surface surface,
        ShapeFix_Edge repair)
    {
        // Projects over the edge's own 3D parameter range and then gives the pcurve that same
        // range. The projection uses a tolerance ten times tighter than the model tolerance.
        _request.CancellationToken.ThrowIfCancellationRequested();
        double first = 0, last = 0;
        using var curve3d = BRep_Tool.Curve(edge, ref first, ref last);
        var tolerance = _tolerance / 10;
        using var pcurve = GeomProjLib.Curve2d(curve3d!, first, last, surface, ref tolerance);
        // If the projection fails, ShapeFix_Edge computes the pcurve instead, with the same
        // tightened tolerance.
        if (pcurve == null)
        {
            _ = repair.FixAddPCurve(edge, face, false, _tolerance / 10);
            return;
        }

        builder.UpdateEdge(edge, pcurve, face, _tolerance);
        builder.Range(edge, face, first, last);
    }

    /// <summary>
    /// Rejects trimmed spline faces whose UV bounds leave the saved domain, or whose edges stray
    /// from the surface by more than the model tolerance.
    /// </summary>
    private void CheckSplineTrims(
        TopoDS_Face face,
        Geom_Surface surface,
        DxfAcisSplineReader.SurfaceDomain domain,
        List<Loop> loops)
    {
        double u1 = 0, u2 = 0, v1 = 0, v2 = 0;
        BRepTools.UVBounds(face, ref u1, ref u2, ref v1, ref v2);
        using var adaptor = new GeomAdaptor_Surface(surface);
        // UResolution and VResolution turn the 3D tolerance into parameter-space tolerances for
        // each direction, so the domain test allows a matching slack in U and V.
        var uTolerance = adaptor.UResolution(_tolerance);
        var vTolerance = adaptor.VResolution(_tolerance);
        if (!domain.U.Contains(u1, uTolerance) || !domain.U.Contains(u2, uTolerance) ||
            !domain.V.Contains(v1, vTolerance) || !domain.V.Contains(v2, vTolerance))
        {
            throw new InvalidDataException("An ACIS spline trim is outside the saved surface domain.");
        }

        foreach (var edge in loops.SelectMany(loop => loop.Edges))
        {
            _request.CancellationToken.ThrowIfCancellationRequested();
            using var check = new BRepLib_CheckCurveOnSurface(edge, face);
            check.Perform();
            // The negated <= comparison also rejects a NaN deviation, because any comparison with
            // NaN is false.
            if (!check.IsDone() || !(check.MaxDistance() <= _tolerance))
            {
                throw new InvalidDataException(FormattableString.Invariant(
                    $"An ACIS spline trim does not match its supporting surface (status {check.ErrorStatus()}, deviation {check.MaxDistance():G6})."));
            }
        }
    }

    /// <summary>
    /// Recognises a cylinder or cone band bounded by two closed single-edge ellipse loops that each
    /// lie at a constant V. It replaces the trimmed face with an exact parameter rectangle.
    /// </summary>
    private bool TryReadRingFace(
        Geom_Surface surface,
        List<Loop> loops,
        out TopoDS_Face? face)
    {
        face = null;
        if (loops.Count != 2 || surface is not (Geom_CylindricalSurface or Geom_ConicalSurface) ||
            loops.Any(loop => loop.Edges.Count != 1 ||
                loop.FirstEdgeCurve?.Type is not ("ellipse" or "ellipse-curve") ||
                !loop.ClosedSingleEdge))
        {
            return false;
        }

        // Each loop is sampled at quarter steps of its range. Every sample must project onto the
        // surface within tolerance and keep the V of the first sample.
        const int samples = 4;
        var parameters = new double[2];
        var coverParameters = new double[2];
        for (var index = 0; index < loops.Count; index++)
        {
            using var circle = new BRepAdaptor_Curve(loops[index].Edges[0]);
            var first = circle.FirstParameter();
            var span = circle.LastParameter() - first;
            for (var sample = 0; sample < samples; sample++)
            {
                using var projection = new GeomAPI_ProjectPointOnSurf(
                    circle.Value(first + span * sample / samples),
                    surface);
                if (projection.NbPoints() == 0 || projection.LowerDistance() > _tolerance)
                    return false;

                double u = 0, v = 0;
                projection.LowerDistanceParameters(ref u, ref v);
                if (sample == 0)
                {
                    parameters[index] = u;
                    coverParameters[index] = v;
                }
                else if (System.Math.Abs(v - coverParameters[index]) > _tolerance)
                {
                    return false;
                }
            }
        }

        // Two loops at the same V would bound a band of zero height, so such a case falls back to
        // general trimming.
        if (System.Math.Abs(coverParameters[1] - coverParameters[0]) <= _tolerance)
            return false;

        // U spans one full turn starting at the first loop's U, and V spans between the two loop
        // heights. For example, loops at V 0 and 5 with a starting U of 1.2 give U 1.2 to 1.2+2π
        // and V 0 to 5.
        using var builder = new BRepBuilderAPI_MakeFace(
            surface,
            parameters[0],
            parameters[0] + System.Math.PI * 2,
            System.Math.Min(coverParameters[0], coverParameters[1]),
            System.Math.Max(coverParameters[0], coverParameters[1]),
            _tolerance);
        face = GetFace(builder);
        return true;
    }

    /// <summary>
    /// Turns a failed face builder into InvalidDataException.
    /// </summary>
    private static TopoDS_Face GetFace(BRepBuilderAPI_MakeFace builder)
    {
        if (!builder.IsDone())
            throw new InvalidDataException("An ACIS surface could not be trimmed.");

        return builder.Face();
    }

    /// <summary>
    /// Carries a closed wire with its oriented edges, the curve record of the first edge, and
    /// whether that first edge starts and ends at the same vertex record. TryReadRingFace uses the
    /// last two.
    /// </summary>
    private sealed record Loop(
        TopoDS_Wire Wire,
        List<TopoDS_Edge> Edges,
        DxfAcisRecords.Record? FirstEdgeCurve,
        bool ClosedSingleEdge) : IDisposable
    {
        public void Dispose()
        {
            Wire.Dispose();
            foreach (var edge in Edges)
                edge.Dispose();
        }
    }

    /// <summary>
    /// Builds a closed wire from a loop's coedges. Each coedge must point back to this loop through
    /// field 6, names its edge in field 4, and gives its sense in field 5.
    /// </summary>
    private Loop ReadLoop(DxfAcisRecords.Record loop)
    {
        using var builder = new BRepBuilderAPI_MakeWire();
        var edges = new List<TopoDS_Edge>();
        DxfAcisRecords.Record? firstCurve = null;
        var closedSingleEdge = false;
        try
        {
            foreach (var coedge in _record.Chain(_record.At(loop, 2), 1, "coedge", true))
            {
                if ((_record.At(coedge, 6)?.Index) != loop.Index)
                    throw new InvalidDataException("An ACIS edge refers to a different trim loop.");

                var edgeItem = _record.Required(coedge, 4, "edge");
                var edge = ReadEdge(edgeItem);
                // Both branches produce a shape separate from the cached edge, so the cache keeps
                // its own edge while the loop holds an oriented one.
                using var shape = _record.ReverseSense(coedge, 5) ? edge.Reversed() : edge.Oriented(edge.Orientation());
                var trimEdge = TopoDS.Edge(shape);
                edges.Add(trimEdge);
                builder.Add(trimEdge);

                // Only the first edge is classified. A start and end with the same vertex index
                // marks a closed single-edge loop, such as a full circle.
                if (edges.Count == 1)
                {
                    EdgeFields(edgeItem, out var start, out var end, out firstCurve, out _);
                    closedSingleEdge = start.Index == end.Index;
                }
            }

            if (!builder.IsDone())
                throw new InvalidDataException("An ACIS trim loop has disconnected edges.");

            var wire = builder.Wire();
            if (!wire.Closed())
            {
                wire.Dispose();
                throw new InvalidDataException("An ACIS trim loop is open.");
            }

            return new Loop(wire, edges, firstCurve, closedSingleEdge);
        }
        catch
        {
            // On failure, the edges collected so far are released before rethrowing.
            foreach (var edge in edges)
                edge.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A number in field 2 marks an edge record that stores a parameter interval. In that layout
    /// the end vertex, curve and sense sit at fields 3, 6 and 7; otherwise they sit at fields 2, 4
    /// and 5.
    /// </summary>
    private void EdgeFields(
        DxfAcisRecords.Record edge,
        out DxfAcisRecords.Record start,
        out DxfAcisRecords.Record end,
        out DxfAcisRecords.Record? curve,
        out bool reversed)
    {
        var spline = edge.Fields.ElementAtOrDefault(2) is double;
        start = _record.Required(edge, 1, "vertex");
        end = _record.Required(edge, spline ? 3 : 2, "vertex");
        curve = _record.At(edge, spline ? 6 : 4);
        reversed = _record.ReverseSense(edge, spline ? 7 : 5);
    }

    /// <summary>
    /// Returns the cached edge for a record, or builds a straight, elliptical or spline edge
    /// between its cached vertices and caches it.
    /// </summary>
    private TopoDS_Edge ReadEdge(DxfAcisRecords.Record edge)
    {
        if (_edges.TryGetValue(edge.Index, out var cached))
            return cached;

        EdgeFields(edge, out var startRecord, out var endRecord, out var curveRecord, out var reversed);
        var start = ReadVertex(startRecord);
        var end = ReadVertex(endRecord);
        TopoDS_Edge result;
        if (curveRecord?.Type is "straight" or "straight-curve")
        {
            using var maker = new BRepBuilderAPI_MakeEdge(start, end);
            result = GetEdge(maker);
        }
        else if (curveRecord?.Type is "ellipse" or "ellipse-curve")
        {
            // The numbers after the first field are centre 0-2, normal 3-5, major-axis vector 6-8
            // (its length is the major radius) and the minor-to-major ratio at 9.
            var numbers = DxfAcisRecords.Numbers(curveRecord.Fields.Skip(1));
            RequireNumbers(curveRecord, numbers, 10);
            var position = Position(numbers, 0);
            var normal = Direction(numbers, 3);
            var major = Vector(numbers, 6);
            var majorRadius = major.Magnitude();
            var minorRadius = majorRadius * System.Math.Abs(numbers[9]);
            if (majorRadius <= 0 || minorRadius <= 0)
                throw new InvalidDataException("The ACIS ellipse has an invalid radius.");

            // Geom_Ellipse needs the major radius to be at least the minor one. A ratio above 1
            // turns the axis 90° about the normal and swaps the radii; for example, length 2 with
            // ratio 1.5 becomes major 3 and minor 2.
            if (minorRadius > majorRadius)
            {
                major = new Vec(normal.X, normal.Y, normal.Z).Crossed(major);
                (majorRadius, minorRadius) = (minorRadius, majorRadius);
            }

            var xDirection = new Dir(major);
            var yDirection = new Dir(new Vec(normal.X, normal.Y, normal.Z)
                .Crossed(new Vec(xDirection.X, xDirection.Y, xDirection.Z)));
            // Scales the point's offset into the unit-circle frame and takes atan2, which gives an
            // angle in (-π, π].
            double Parameter(Pnt point)
            {
                var offset = new Vec(position, point);
                return System.Math.Atan2(
                    offset.Dot(new Vec(yDirection.X, yDirection.Y, yDirection.Z)) / minorRadius,
                    offset.Dot(new Vec(xDirection.X, xDirection.Y, xDirection.Z)) / majorRadius);
            }

            using var circle = new Geom_Ellipse(
                new Ax2(position, normal, xDirection),
                majorRadius,
                minorRadius);
            // For a reversed edge the ellipse is traversed from the end vertex to the start
            // vertex, and the finished edge is reversed back.
            var first = reversed ? end : start;
            var last = reversed ? start : end;
            var firstParameter = Parameter(ReadPoint(reversed ? endRecord : startRecord));
            var lastParameter = Parameter(ReadPoint(reversed ? startRecord : endRecord));
            // Wrapping keeps the range increasing. For example, first 1.0 and last -1.0 become 1.0
            // to 5.28, and equal angles (a closed edge) get a full 2π.
            if (lastParameter <= firstParameter)
                lastParameter += System.Math.PI * 2;

            using var maker = new BRepBuilderAPI_MakeEdge(circle, first, last, firstParameter, lastParameter);
            result = GetEdge(maker);
            if (reversed)
                result.Reverse();
        }
        else if (curveRecord?.Type is "intcurve" or "intcurve-curve")
        {
            result = ReadSplineEdge(
                edge,
                startRecord,
                endRecord,
                curveRecord,
                reversed,
                start,
                end);
        }
        else
        {
            throw new InvalidDataException($"Unsupported ACIS trim curve {curveRecord?.Type ?? "(missing)"}.");
        }

        // The lookup at the top guarantees that the key is new here.
        _edges.Add(edge.Index, result);
        return result;
    }

    /// <summary>
    /// Reads the spline curve and uses the interval saved in edge fields 2 and 4. The interval is
    /// checked against the spline domain and the vertex points before the edge is built.
    /// </summary>
    private TopoDS_Edge ReadSplineEdge(
        DxfAcisRecords.Record edge,
        DxfAcisRecords.Record startRecord,
        DxfAcisRecords.Record endRecord,
        DxfAcisRecords.Record curveRecord,
        bool reversed,
        TopoDS_Vertex start,
        TopoDS_Vertex end)
    {
        var splineReader = new DxfAcisSplineReader(curveRecord, _record, _request.CancellationToken);
        using var curve = splineReader.ReadCurve(out var domain);
        if (edge.Fields.ElementAtOrDefault(2) is not double first ||
            edge.Fields.ElementAtOrDefault(4) is not double last)
        {
            throw new InvalidDataException("An ACIS spline edge has no saved parameter interval.");
        }

        // When exactly one of the curve sense and edge sense is reversed, both parameters are
        // negated, so a saved 0.2 to 0.8 becomes -0.2 to -0.8.
        if (_record.ReverseSense(curveRecord, 1) ^ reversed)
            (first, last) = (-first, -last);

        // The interval must lie in the domain and be non-empty, and each end must land within
        // tolerance of its vertex point.
        if (!domain.Contains(first) || !domain.Contains(last) || first == last ||
            curve.Value(first).Distance(ReadPoint(startRecord)) > _tolerance ||
            curve.Value(last).Distance(ReadPoint(endRecord)) > _tolerance)
        {
            throw new InvalidDataException("An ACIS spline edge does not match its saved endpoints.");
        }

        if (first < last)
        {
            using var maker = new BRepBuilderAPI_MakeEdge(curve, start, end, first, last);
            return GetEdge(maker);
        }

        // A falling interval, such as -0.2 to -0.8, is built from -0.8 to -0.2 between the swapped
        // vertices and then reversed.
        using var reversedMaker = new BRepBuilderAPI_MakeEdge(curve, end, start, last, first);
        var result = GetEdge(reversedMaker);
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Turns a failed edge builder into InvalidDataException.
    /// </summary>
    private static TopoDS_Edge GetEdge(BRepBuilderAPI_MakeEdge builder)
    {
        if (!builder.IsDone())
            throw new InvalidDataException("An ACIS trim edge could not be constructed.");

        return builder.Edge();
    }

    /// <summary>
    /// Builds each vertex record once at the model tolerance and stores it in the cache owned by
    /// Read.
    /// </summary>
    private TopoDS_Vertex ReadVertex(DxfAcisRecords.Record vertex)
    {
        if (_vertices.TryGetValue(vertex.Index, out var cached))
            return cached;

        var point = ReadPoint(vertex);
        using var builder = new BRep_Builder();
        var shape = new TopoDS_Vertex();
        builder.MakeVertex(shape, point, _tolerance);
        _vertices.Add(vertex.Index, shape);
        return shape;
    }

    private Pnt ReadPoint(DxfAcisRecords.Record vertex)
    {
        // The same field-2 number test picks the point reference: field 3 when field 2 is a
        // number, otherwise field 2. The point record must carry three coordinates after its first
        // field.
        var pointIndex = vertex.Fields.ElementAtOrDefault(2) is double ? 3 : 2;
        var point = _record.Required(vertex, pointIndex, "point");
        var values = DxfAcisRecords.Numbers(point.Fields.Skip(1));
        RequireNumbers(point, values, 3);
        return Position(values, 0);
    }

    /// <summary>
    /// Reads spline surfaces through DxfAcisSplineReader, which also returns their saved domain.
    /// Analytic surfaces are decoded from the numbers after the first field and get no domain.
    /// </summary>
    private Geom_Surface ReadSurface(
        DxfAcisRecords.Record surface,
        out DxfAcisSplineReader.SurfaceDomain? domain)
    {
        domain = null;
        if (surface.Type is "spline" or "spline-surface")
        {
            var splineReader = new DxfAcisSplineReader(surface, _record, _request.CancellationToken);
            var result = splineReader.ReadSurface(out var surfaceDomain);
            domain = surfaceDomain;
            return result;
        }

        var values = DxfAcisRecords.Numbers(surface.Fields.Skip(1));
        switch (surface.Type)
        {
            case "plane" or "plane-surface":
                // A plane uses an origin at 0-2, a normal at 3-5 and an X direction at 6-8.
                RequireNumbers(surface, values, 9);
                return new Geom_Plane(Frame(values));
            case "cone" or "cone-surface":
                RequireNumbers(surface, values, 12);
                // Field 9 must be ±1, meaning a circular cross-section. The radius is the length
                // of the vector at 6-8.
                if (System.Math.Abs(System.Math.Abs(values[9]) - 1) > 1e-9)
                    throw new InvalidDataException("An elliptical ACIS cone requires a different surface reconstruction.");

                var radius = Vector(values, 6).Magnitude();
                // A semi-angle numerator near zero means no taper, so a cylinder is built.
                // Otherwise the semi-angle is atan2 of fields 10 and 11; for example, 0.5 and
                // 0.866 give about 0.524 rad.
                if (System.Math.Abs(values[10]) < 1e-10)
                    return new Geom_CylindricalSurface(Frame(values), radius);

                var semiAngle = System.Math.Atan2(values[10], values[11]);
                return new Geom_ConicalSurface(Frame(values), semiAngle, radius);
            case "sphere" or "sphere-surface":
                RequireNumbers(surface, values, 10);
                // Centre 0-2 and radius |3|. The main axis comes from 7-9 and the X direction from
                // 4-6.
                return new Geom_SphericalSurface(
                    new Ax3(Position(values, 0), Direction(values, 7), Direction(values, 4)),
                    System.Math.Abs(values[3]));
            case "torus" or "torus-surface":
                RequireNumbers(surface, values, 11);
                // Centre 0-2, axis 3-5, major radius 6, minor radius 7 and X direction 8-10.
                return new Geom_ToroidalSurface(
                    new Ax3(Position(values, 0), Direction(values, 3), Direction(values, 8)),
                    values[6],
                    values[7]);
            default:
                throw new InvalidDataException($"Unsupported ACIS supporting surface {surface.Type}.");
        }
    }

    /// <summary>
    /// Reads 13 numbers (nine linear entries, a translation at 9-11 and a scale at 12), either as
    /// one whitespace-separated string or as numeric fields. Builds a general transform from them;
    /// a word that is not a number makes double.Parse throw.
    /// </summary>
    private static TopoDS_Shape ApplyBodyTransform(TopoDS_Shape shape, DxfAcisRecords.Record transform)
    {
        if (transform.Type != "transform")
            throw new InvalidDataException("The ACIS body references an invalid transform.");

        var values = transform.Fields.FirstOrDefault() is string rawTransform
            ? rawTransform.Split(default(char[]), System.StringSplitOptions.RemoveEmptyEntries)
                .Take(13).Select(word => double.Parse(word, System.Globalization.CultureInfo.InvariantCulture)).ToArray()
            : DxfAcisRecords.Numbers(transform.Fields);
        RequireNumbers(transform, values, 13);
        // Infinite or NaN entries, or a zero scale, are rejected before the matrix is built.
        if (values.Any(value => !double.IsFinite(value)) || values[12] == 0)
            throw new InvalidDataException("The ACIS body transform is invalid.");

        using var genericTransform = new gp_GTrsf();
        for (var column = 1; column <= 3; column++)
        {
            for (var row = 1; row <= 3; row++)
            {
                // Entries are filled column by column, each scaled by field 12. For example,
                // column 2, row 1 reads index 3.
                genericTransform.SetValue(
                    row,
                    column,
                    values[((column - 1) * 3) + row - 1] * values[12]);
            }
        }

        genericTransform.SetTranslationPart(new XYZ(values[9], values[10], values[11]));
        return ApplyTransform(shape, genericTransform);
    }

    /// <summary>
    /// Applies a general matrix to a shape, choosing the exact gp_Trsf path when the matrix allows
    /// it.
    /// </summary>
    internal static TopoDS_Shape ApplyTransform(TopoDS_Shape shape, gp_GTrsf matrix)
    {
        // The linear and translation parts are read before SetForm classifies the matrix.
        var m = matrix.VectorialPart();
        var t = matrix.TranslationPart();
        matrix.SetForm();
        if (matrix.Form() != TrsfForm_gp_Other)
        {
            var cte = Trsf.Identity;
            cte.SetValues(
                m.Value(1, 1), m.Value(1, 2), m.Value(1, 3), t.X,
                m.Value(2, 1), m.Value(2, 2), m.Value(2, 3), t.Y,
                m.Value(3, 1), m.Value(3, 2), m.Value(3, 3), t.Z);
            // The exact transform is applied without copying geometry. If it fails, control falls
            // through to the exception rather than to the generic path.
            using var constant = new BRepBuilderAPI_Transform(shape, cte, false);
            if (constant.IsDone())
                return constant.Shape();
        }
        else
        {
            // Axis-dependent and sheared transformations need OpenCASCADE's generic mapping.
            using var generic = new BRepBuilderAPI_GTransform(shape, matrix, true);
            if (generic.IsDone())
            {
                var mapped = generic.Shape();
                // Mapping rebuilds the geometry, so edge parameters are forced back into agreement
                // at 1e-7.
                BRepLib.SameParameter(mapped, 1e-7, true);
                return mapped;
            }
        }

        throw new InvalidDataException("The DXF model placement could not be applied.");
    }

    /// <summary>
    /// Sets only a lower bound on the count; extra numbers are ignored.
    /// </summary>
    private static void RequireNumbers(DxfAcisRecords.Record record, double[] fields, int count)
    {
        if (fields.Length < count)
            throw new InvalidDataException($"The ACIS {record.Type} record is missing geometric parameters.");
    }

    private static Pnt Position(double[] f, int i) => new(f[i], f[i + 1], f[i + 2]);
    private static Vec Vector(double[] f, int i) => new(f[i], f[i + 1], f[i + 2]);
    private static Dir Direction(double[] f, int i) => new(f[i], f[i + 1], f[i + 2]);
    /// <summary>
    /// Origin at 0-2, main direction at 3-5 and X direction at 6-8, the layout shared by planes and
    /// cones.
    /// </summary>
    private static Ax3 Frame(double[] f) => new(Position(f, 0), Direction(f, 3), Direction(f, 6));
}
