/*
 * Turns the outlines of visible bodies in the current document into a snapshot of 2D polylines
 * with a SHA-256 content signature, and can clip such a snapshot to a rotary work area.
 * CaptureCurrent chooses the bodies from an explicit list, the selection or the whole document. It
 * reads each body from its display polylines or by sampling its BRep edges, and feeds every
 * polyline into a Collector that enforces the time, point and polyline limits. Internal failures
 * are thrown as CaptureException and turned into error snapshots by Failure. Finish shifts the
 * points so the bounding box starts at zero and keeps the old minimum as the world origin, which
 * ClipToWorkArea adds back before clipping.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;

namespace TELVIBEX.Window;

public static class RotaryFollowArtwork
{
    /// <summary>
    /// Selections and explicit lists take one body more than this limit, so going over it can be
    /// detected without listing every body.
    /// </summary>
    public const int MaximumBodies = 256;
    public const int MaximumPolylines = 4096;
    /// <summary>
    /// Total points across all polylines of one capture, checked in Reserve before each polyline or
    /// refinement step is stored.
    /// </summary>
    public const int MaximumPoints = 20000;
    /// <summary>
    /// Measured from the creation of the Collector; every CheckBudget call compares against it.
    /// </summary>
    public const int CaptureBudgetMilliseconds = 350;
    /// <summary>
    /// Largest distance allowed between a sampled curve point and the chord it would be replaced by
    /// in Subdivide.
    /// </summary>
    private const double CurveToleranceMm = 0.02;

    /// <summary>
    /// A null source gives NoArtwork. With no workspace, or no work area for this diameter, the
    /// source is returned unchanged. A snapshot owned by another document gives NoDocument.
    /// </summary>
    public static RotaryFollowArtworkSnapshot ClipToWorkArea(RotaryFollowArtworkSnapshot source, double diameterMm)
    {
        if (source == null)
            return Failure(null, RotaryFollowArtworkError.NoArtwork);
        if (InteractiveContext.Current?.WorkspaceController?.Workspace == null)
            return source;
        if (!ReferenceEquals(source.OwnerIdentity, InteractiveContext.Current?.Document))
            return Failure(source.OwnerIdentity, RotaryFollowArtworkError.NoDocument);
        var area = RotaryWorkAreaSession.GetWorkArea(diameterMm, false);
        return area.HasValue ? ClipToWorkArea(source, area.Value) : source;
    }

    /// <summary>
    /// Invalid or null snapshots pass through unchanged, so error snapshots keep their own error
    /// code.
    /// </summary>
    internal static RotaryFollowArtworkSnapshot ClipToWorkArea(RotaryFollowArtworkSnapshot source, RotaryWorkArea area)
    {
        if (source == null || !source.IsValid) return source;
        // Adds the world origin back to the zero-based points. A polyline counts as closed when it
        // has more than two points and its first equals its last. Object keys are taken only when
        // there is one per polyline, otherwise 0.
        var tracks = source.Polylines.Select((line, index) => new LaserTrack
        {
            Points = line.Select(p => new Pnt(p.X + source.WorldOriginX, p.Y + source.WorldOriginY, 0)).ToList(),
            IsClosed = line.Count > 2 && line[0] == line[^1],
            TilingObjectKey = source.ObjectIndices.Count == source.Polylines.Count ? source.ObjectIndices[index] : 0
        });
        var clipped = area.ClipTracks(tracks, out var partiallyRemoved);
        // Removed parts are reported only for snapshots of the session's document.
        if (ReferenceEquals(source.OwnerIdentity, RotaryWorkAreaSession.Document))
            RotaryWorkAreaSession.ReportRemovedParts(partiallyRemoved);
        // Appending the area bounds in round-trip invariant format gives the same artwork clipped
        // to different areas different signatures.
        var signature = source.Signature + FormattableString.Invariant($"|rotary:{area.MinX:R},{area.MinY:R},{area.MaxX:R},{area.MaxY:R}");
        // An empty result keeps the source world origin and the partially-removed flag for the
        // caller.
        if (clipped.Count == 0)
            return new RotaryFollowArtworkSnapshot(source.OwnerIdentity, signature, 0, 0, 0, Array.Empty<IReadOnlyList<Point>>(),
                RotaryFollowArtworkError.NoArtwork, source.WorldOriginX, source.WorldOriginY, null, partiallyRemoved);

        // Bounds are recomputed from the clipped world points. For example, if they span X 10 to
        // 40, the lines are shifted to X 0 to 30, the width is 30 and 10 becomes the new world
        // origin.
        var minX = clipped.Min(t => t.Points.Min(p => p.X));
        var minY = clipped.Min(t => t.Points.Min(p => p.Y));
        var maxX = clipped.Max(t => t.Points.Max(p => p.X));
        var maxY = clipped.Max(t => t.Points.Max(p => p.Y));
        var lines = clipped.Select(t => (IReadOnlyList<Point>)Array.AsReadOnly(t.Points.Select(p => new Point(p.X - minX, p.Y - minY)).ToArray())).ToArray();
        var owners = clipped.Select(t => (int)t.TilingObjectKey).ToArray();
        // The object count is the number of distinct owner keys left after clipping.
        return new RotaryFollowArtworkSnapshot(source.OwnerIdentity, signature, owners.Distinct().Count(), maxX - minX, maxY - minY,
            Array.AsReadOnly(lines), RotaryFollowArtworkError.None, minX, minY, Array.AsReadOnly(owners), partiallyRemoved);
    }

    public static RotaryFollowArtworkSnapshot CaptureCurrent(
        bool selectedOnly = true,
        IEnumerable<Body> explicitBodies = null,
        bool fallbackToAll = true)
    {
        var document = InteractiveContext.Current?.Document;
        if (document == null)
            return Failure(null, RotaryFollowArtworkError.NoDocument);

        // Bodies with no owner document are accepted only when an explicit list was passed.
        bool IsVisibleBody(Body body)
            => body != null && body.IsVisible && (body.Layer?.IsVisible ?? true) &&
               (ReferenceEquals(body.OwnerDocument, document) || (explicitBodies != null && body.OwnerDocument == null));

        try
        {
            var collector = new Collector();
            var selected = selectedOnly
                ? InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities?
                      .OfType<Body>()
                      .Where(IsVisibleBody)
                      .Distinct()
                      .Take(MaximumBodies + 1)
                      .ToList() ?? new List<Body>()
                : new List<Body>();
            var explicitList = explicitBodies?.Where(IsVisibleBody).Distinct().Take(MaximumBodies + 1).ToList();
            // A non-null explicit list wins even when filtering leaves it empty; the selection is
            // then ignored.
            var bodies = explicitList ?? selected;
            // The whole document is scanned only when there is no explicit list, nothing was
            // found, and either selection was not requested or fallback is allowed.
            if (explicitBodies == null && bodies.Count == 0 && (!selectedOnly || fallbackToAll))
            {
                bodies = new List<Body>();
                foreach (var body in document.OfType<Body>())
                {
                    collector.CheckBudget();
                    if (IsVisibleBody(body))
                    {
                        bodies.Add(body);
                        // Throws as soon as the limit is passed, without finishing the document
                        // scan.
                        if (bodies.Count > MaximumBodies) throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
                    }
                }
            }
            if (bodies.Count > MaximumBodies)
                return Failure(document, RotaryFollowArtworkError.BudgetExceeded);
            // Sorting by Guid makes the collection order, and so the signature, independent of
            // selection order.
            foreach (var body in bodies.OrderBy(body => body.Guid))
            {
                collector.CheckBudget();
                var shape = body.Shape ?? throw new CaptureException(RotaryFollowArtworkError.ReadFailed);
                // Text shapes are skipped unless they come from an explicit list and have no owner
                // document. Groups and shapes hidden in the workspace are skipped too.
                if ((shape is Text && !(explicitBodies != null && body.OwnerDocument == null)) ||
                    shape is Group2D ||
                    LightweightBoundsHelper.IsWorkspaceHiddenShape(shape))
                    continue;
                // A bitmap image fails the whole capture instead of being skipped.
                if (ContainsBitmap(shape, collector))
                    throw new CaptureException(RotaryFollowArtworkError.UnsupportedGeometry);
                // Lets each path detect a body that added no polylines and report ReadFailed.
                var beforeLines = collector.LineCount;
                // Direct path: display polylines are lifted to Z=0 and moved by the body
                // transformation. Empty polylines are skipped, but at least one must remain.
                if (CanReadCompleteDirectOutline(shape, collector))
                {
                    collector.BeginObject(body.Guid, shape.Guid, shape.DisplaySignature);
                    var lines = ((IDisplay2DProvider)shape).GetDisplayPolylines();
                    collector.CheckBudget();
                    if (lines == null || lines.Count == 0)
                        throw new CaptureException(RotaryFollowArtworkError.ReadFailed);
                    var transform = body.GetTransformation();
                    foreach (var line in lines)
                    {
                        collector.CheckBudget();
                        if (line == null || line.Length == 0)
                            continue;
                        collector.Reserve(line.Length);
                        var points = new Pnt[line.Length];
                        for (var i = 0; i < line.Length; i++)
                            points[i] = new Pnt(line[i].X, line[i].Y, 0).Transformed(transform);
                        collector.Add(points);
                    }
                    if (collector.LineCount == beforeLines)
                        throw new CaptureException(RotaryFollowArtworkError.ReadFailed);
                    // Incremented after the body's polylines are added, so Add records them with
                    // the zero-based index of this body.
                    collector.ObjectCount++;
                    continue;
                }
                // BRep path for shapes without complete display outlines; the BRep already carries
                // the body transformation.
                var brep = body.GetTransformedBRep(false);
                collector.CheckBudget();
                if (brep == null)
                    throw new CaptureException(RotaryFollowArtworkError.ReadFailed);
                using (var solids = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_SOLID))
                {
                    // A body whose BRep contains any solid is skipped rather than flattened.
                    if (solids.More())
                    {
                        continue;
                    }
                }
                collector.BeginObject(body.Guid, shape.Guid, shape.DisplaySignature);
                CollectBrep(brep, collector);
                if (collector.LineCount == beforeLines)
                    throw new CaptureException(RotaryFollowArtworkError.ReadFailed);
                collector.ObjectCount++;
            }
            return collector.Finish(document);
        }
        catch (CaptureException exception)
        {
            return Failure(document, exception.Error);
        }
        catch (Exception)
        {
            // Public transport fails closed; exception details stay out of
            // UI/log signatures and user-controlled OCCT/GDI details remain opaque.
            return Failure(document, RotaryFollowArtworkError.ReadFailed);
        }
    }

    /// <summary>
    /// Recurses through group children. Nesting deeper than 32 counts as BudgetExceeded, and a null
    /// child list is treated as empty.
    /// </summary>
    private static bool ContainsBitmap(Shape shape, Collector collector, int depth = 0)
    {
        collector.CheckBudget();
        if (depth > 32) throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
        if (shape is ImageGeneratedShape image && image.IsBitmapMode) return true;
        if (shape is not Group2D group) return false;
        foreach (var child in group.Children ?? new List<Group2D.ChildEntry>())
            if (child?.Shape != null && ContainsBitmap(child.Shape, collector, depth + 1)) return true;
        return false;
    }

    /// <summary>
    /// True only when the shape and every descendant provide display polylines, none is a Point2D,
    /// and none has 3D engraving enabled. An empty group returns false.
    /// </summary>
    private static bool CanReadCompleteDirectOutline(Shape shape, Collector collector, int depth = 0)
    {
        collector.CheckBudget();
        if (depth > 32)
            throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
        if (shape is not IDisplay2DProvider or Point2D)
            return false;
        if (shape is IEngravable engravable && (engravable.Engraving?.Enable3D ?? false))
            return false;
        if (shape is not Group2D group)
            return true;
        if (group.Children == null || group.Children.Count == 0)
            return false;
        foreach (var child in group.Children)
            if (child?.Shape == null || !CanReadCompleteDirectOutline(child.Shape, collector, depth + 1))
                return false;
        return true;
    }

    /// <summary>
    /// Each edge becomes one polyline. A degenerated edge gives a single point at its first vertex,
    /// a straight line gives its two end points, and any other curve gives adaptive samples.
    /// Vertices that belong to no edge are then added as single-point polylines.
    /// </summary>
    private static void CollectBrep(TopoDS_Shape brep, Collector collector)
    {
        using (var edges = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_EDGE))
            while (edges.More())
            {
                collector.CheckBudget();
                using var edge = edges.Current().ToEdge();
                if (BRep_Tool.Degenerated(edge))
                {
                    collector.Add(new[] { BRep_Tool.Pnt(TopExp.FirstVertex(edge)) });
                    edges.Next();
                    continue;
                }
                using var curve = new BRepAdaptor_Curve(edge);
                var first = curve.FirstParameter();
                var last = curve.LastParameter();
                if (!double.IsFinite(first) || !double.IsFinite(last))
                    throw new CaptureException(RotaryFollowArtworkError.NonFiniteGeometry);
                // Parameter equality alone is insufficient: a seam can have
                // two distinct endpoints, while a closed periodic edge can use
                // first and last parameters to trace one complete circle.
                var points = new List<Pnt> { curve.Value(first) };
                if (curve.GetCurveType() == GeomAbs_CurveType.GeomAbs_Line)
                    points.Add(curve.Value(last));
                else
                {
                    // Eight starting spans keep a closed periodic edge from being judged by one
                    // chord whose two ends coincide. For a full circle from 0 to 2π, each span
                    // covers 45 degrees.
                    const int tangentSegments = 8;
                    for (var segment = 0; segment < tangentSegments; segment++)
                    {
                        var a = first + (last - first) * segment / tangentSegments;
                        var b = first + (last - first) * (segment + 1) / tangentSegments;
                        Subdivide(curve, a, b, curve.Value(a), curve.Value(b), points, collector, 0);
                    }
                }
                collector.Add(points);
                edges.Next();
            }
        using var isolated = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE);
        while (isolated.More())
        {
            collector.CheckBudget();
            collector.Add(new[] { BRep_Tool.Pnt(isolated.Current().ToVertex()) });
            isolated.Next();
        }
    }

    /// <summary>
    /// Samples the curve at a quarter, half and three quarters of the span and measures each sample
    /// against the chord point at the same fraction. If the largest distance is within tolerance,
    /// only the end point is appended, since the start is already in the list. Otherwise the span
    /// is halved.
    /// </summary>
    private static void Subdivide(BRepAdaptor_Curve curve, double a, double b, Pnt start, Pnt end, List<Pnt> points, Collector collector, int depth)
    {
        Pnt Interp(Pnt left, Pnt right, double part) => new(left.X + (right.X - left.X) * part,
            left.Y + (right.Y - left.Y) * part, left.Z + (right.Z - left.Z) * part);
        double Difference(Pnt p, Pnt left, Pnt right, double part)
        {
            return p.Distance(Interp(left, right, part));
        }
        collector.CheckBudget();
        // The current polyline is not yet counted in the collector, so this checks that its length
        // plus one more point still fits.
        collector.Reserve(points.Count + 1);
        var mid = a + (b - a) * 0.5;
        var midPoint = curve.Value(mid);
        var leftPoint = curve.Value(a + (b - a) * 0.25);
        var rightPoint = curve.Value(a + (b - a) * 0.75);
        // For a radius-10 arc, a 45-degree span deviates about 0.76 mm, an 11.25-degree span about
        // 0.048, and a 5.6-degree span about 0.012. The arc therefore splits three times: 8 pieces
        // per span and 64 per circle.
        var deviation = Math.Max(Difference(midPoint, start, end, 0.5),
            Math.Max(Difference(leftPoint, start, end, 0.25), Difference(rightPoint, start, end, 0.75)));
        if (!double.IsFinite(deviation))
            throw new CaptureException(RotaryFollowArtworkError.NonFiniteGeometry);
        if (deviation <= CurveToleranceMm)
            points.Add(end);
        else if (depth >= 12 || mid == a || mid == b)
            throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
        else
        {
            Subdivide(curve, a, mid, start, midPoint, points, collector, depth + 1);
            Subdivide(curve, mid, b, midPoint, end, points, collector, depth + 1);
        }
    }

    /// <summary>
    /// Error snapshots carry no lines, zero size and origin, and a signature built from the error
    /// name, so equal errors share a signature.
    /// </summary>
    private static RotaryFollowArtworkSnapshot Failure(object owner, RotaryFollowArtworkError error)
        => new(owner, "error:" + error, 0, 0, 0, Array.Empty<IReadOnlyList<Point>>(), error, 0, 0, null, false);

    /// <summary>
    /// Carries an error code from deep inside the capture out to the catch in CaptureCurrent.
    /// </summary>
    private sealed class CaptureException : Exception
    {
        internal CaptureException(RotaryFollowArtworkError error) => Error = error;
        internal RotaryFollowArtworkError Error { get; }
    }

    private sealed class Collector
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly List<Point[]> _lines = new();
        private readonly List<int> _lineOwners = new();
        /// <summary>
        /// The hashed stream holds, per object, the body Guid, the shape Guid and the display
        /// signature; per polyline, the point count and the X, Y, Z values; and at the end the
        /// object count, width and height.
        /// </summary>
        private readonly MemoryStream _signature = new();
        private readonly BinaryWriter _writer;
        private int _pointCount;
        /// <summary>
        /// Infinite starting bounds let the first point set them. Finish returns before using them
        /// when no point was added.
        /// </summary>
        private double _minX = double.PositiveInfinity;
        private double _minY = double.PositiveInfinity;
        private double _maxX = double.NegativeInfinity;
        private double _maxY = double.NegativeInfinity;

        internal Collector()
        {
            _writer = new BinaryWriter(_signature);
        }

        internal int ObjectCount { get; set; }
        internal int LineCount => _lines.Count;

        internal void CheckBudget()
        {
            if (_watch.ElapsedMilliseconds > CaptureBudgetMilliseconds)
                throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
        }

        internal void Reserve(int count)
        {
            CheckBudget();
            // Comparing against the remaining room instead of adding keeps the sum from
            // overflowing. For example, with 19,990 points stored, reserving 11 fails.
            if (count > MaximumPoints - _pointCount || _lines.Count >= MaximumPolylines)
                throw new CaptureException(RotaryFollowArtworkError.BudgetExceeded);
        }

        internal void BeginObject(Guid bodyId, Guid shapeId, long revision)
        {
            _writer.Write(bodyId.ToByteArray());
            _writer.Write(shapeId.ToByteArray());
            _writer.Write(revision);
        }

        internal void Add(IReadOnlyList<Pnt> points)
        {
            Reserve(points.Count);
            // Empty point lists pass the limit checks but are neither stored nor counted as a
            // polyline.
            if (points.Count == 0)
                return;
            var line = new Point[points.Count];
            _writer.Write(points.Count);
            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new CaptureException(RotaryFollowArtworkError.NonFiniteGeometry);
                line[i] = new Point(p.X, p.Y);
                _minX = Math.Min(_minX, p.X);
                _maxX = Math.Max(_maxX, p.X);
                _minY = Math.Min(_minY, p.Y);
                _maxY = Math.Max(_maxY, p.Y);
                // Maps negative zero to positive zero, so the sign of a zero coordinate does not
                // change the signature bytes.
                _writer.Write(p.X == 0 ? 0 : p.X);
                _writer.Write(p.Y == 0 ? 0 : p.Y);
                _writer.Write(p.Z == 0 ? 0 : p.Z);
            }
            _pointCount += points.Count;
            _lines.Add(line);
            // Stores the index of the object being collected, which ClipToWorkArea later uses as
            // the tilling object key.
            _lineOwners.Add(ObjectCount);
        }

        internal RotaryFollowArtworkSnapshot Finish(object owner)
        {
            CheckBudget();
            // No finished object or no stored point gives NoArtwork.
            if (ObjectCount == 0 || _pointCount == 0)
                return Failure(owner, RotaryFollowArtworkError.NoArtwork);
            var width = _maxX - _minX;
            var height = _maxY - _minY;
            if (!double.IsFinite(width) || !double.IsFinite(height))
                return Failure(owner, RotaryFollowArtworkError.NonFiniteGeometry);
            // Shifts every point by the bounding-box minimum, so the snapshot lines start at zero
            // and the minimum becomes the world origin.
            var normalized = new List<IReadOnlyList<Point>>(_lines.Count);
            foreach (var line in _lines)
            {
                var points = new Point[line.Length];
                for (var i = 0; i < line.Length; i++)
                    points[i] = new Point(line[i].X - _minX, line[i].Y - _minY);
                normalized.Add(Array.AsReadOnly(points));
            }
            _writer.Write(ObjectCount);
            _writer.Write(width);
            _writer.Write(height);
            _writer.Flush();
            var signature = Convert.ToHexString(SHA256.HashData(_signature.ToArray()));
            // Checked again after hashing, so time spent on the hash still counts against the
            // budget.
            CheckBudget();
            return new RotaryFollowArtworkSnapshot(owner, signature, ObjectCount, width, height, normalized.AsReadOnly(),
                RotaryFollowArtworkError.None, _minX, _minY, _lineOwners.AsReadOnly(), false);
        }
    }
}
