/*
 * Merges the closed 2D outlines of selected bodies into closed polylines using Clipper2 integer
 * geometry. Each operand's shape tree is checked first. Its contours then come from the shape's
 * IDisplay2DProvider, are moved into world space by the body transform, and are scaled and rounded
 * to 64-bit integer points before the union. The union mode joins each body's contour set with
 * even-odd parity and then merges bodies with non-zero filling. The stock-capture mode stitches
 * open fragments into loops and combines everything in one even-odd pass. Results are scaled back
 * to doubles, and problems come back as a coded Failure instead of an exception, except
 * cancellation.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public static class ManagedVectorUnionTool
{
    /// <summary>
    /// World-space chord tolerance, converted to body-local units before it is handed to each
    /// contour provider.
    /// </summary>
    public const double DefaultChordTolerance = 0.005;
    /// <summary>
    /// Multiplier from world units to the Clipper2 integer grid: at 10000 one grid step is 0.0001
    /// units, the size named in the degenerate-contour message, and x = 1.23456 becomes 12346.
    /// </summary>
    public const double DefaultClipperScale = 10000.0;
    /// <summary>
    /// Largest world distance at which a contour's first and last points count as the same point;
    /// also the tolerance given to the fragment stitcher.
    /// </summary>
    public const double ClosureTolerance = 0.0000001;
    /// <summary>
    /// Caps on the vertices fed to and returned from Clipper2 in one call, and on the shape-tree
    /// nesting depth checked by ValidateShapeTree.
    /// </summary>
    public const int DefaultMaxInputVertices = 2000000;
    public const int DefaultMaxOutputVertices = 1000000;
    public const int DefaultMaxDepth = 64;
    /// <summary>
    /// Bound on the absolute value of any scaled coordinate, checked before rounding so the
    /// conversion to long stays inside the Int64 range.
    /// </summary>
    public const long MaxScaledCoordinate = 1000000000000000L;

    /// <summary>
    /// Error code plus user-facing message; the default value has a null code, so HasError is false
    /// for Failure.None or an empty code.
    /// </summary>
    public readonly record struct Failure(string Code, string Message)
    {
        public static Failure None => default;
        public bool HasError => !string.IsNullOrEmpty(Code);
    }

    /// <summary>
    /// Per-call tuning; a null Options is replaced everywhere by a new instance carrying the
    /// defaults above.
    /// </summary>
    public sealed class Options
    {
        public double ChordTolerance { get; init; } = DefaultChordTolerance;
        public double ClipperScale { get; init; } = DefaultClipperScale;
        public int MaxInputVertices { get; init; } = DefaultMaxInputVertices;
        public int MaxOutputVertices { get; init; } = DefaultMaxOutputVertices;
        public int MaxDepth { get; init; } = DefaultMaxDepth;
    }

    /// <summary>
    /// Runs only the union-mode checks, which need two or more operands, without building any
    /// contours.
    /// </summary>
    public static bool TryValidateOperands(
        IReadOnlyList<Body> operands,
        Options options,
        out Failure failure)
    {
        return ValidateOperands(operands, options, 2, out failure);
    }

    /// <summary>
    /// Checks the count, the options and then each operand's shape tree, stopping at the first
    /// problem. With minimum 1 the count message asks for a single closed planar object. A MaxDepth
    /// of zero is allowed and admits only top-level shapes. The top-level shape must itself expose
    /// IDisplay2DProvider even when it is a group or array, because the tree walk accepts those
    /// without that check.
    /// </summary>
    private static bool ValidateOperands(
        IReadOnlyList<Body> operands,
        Options options,
        int minimum,
        out Failure failure)
    {
        failure = Failure.None;
        options ??= new Options();
        if (operands == null || operands.Count < minimum)
            return Fail("operand-count", minimum == 1
                ? "Select a closed planar object."
                : "Vector union requires at least two objects.",
                out failure);
        if (!double.IsFinite(options.ChordTolerance) || options.ChordTolerance <= 0)
            return Fail("tolerance", "Vector union tolerance is invalid.", out failure);
        if (!double.IsFinite(options.ClipperScale) || options.ClipperScale <= 0)
            return Fail("scale", "Vector union integer scale is invalid.", out failure);
        if (options.MaxInputVertices < 1 || options.MaxOutputVertices < 1 || options.MaxDepth < 0)
            return Fail("limit", "Vector union safety limits are invalid.", out failure);
        foreach (Body body in operands)
        {
            if (body?.Shape == null)
                return Fail("missing-shape", "A selected object has no shape.", out failure);
            if (!ValidateShapeTree(body.Shape, options.MaxDepth, 0, out failure)) return false;
            if (body.Shape is not IDisplay2DProvider)
                return Fail("unsupported", $"{body.Name ?? body.Shape.Name} has no managed 2D contour provider.", out failure);
        }
        return true;
    }

    /// <summary>
    /// Union mode: two or more operands, each body's contours united first, then merged across
    /// bodies with the non-zero rule.
    /// </summary>
    public static bool TryExecute(
        IReadOnlyList<Body> operands,
        Options options,
        out List<CompactPolylinePath> result,
        out Failure failure)
    {
        return Execute(operands, options, 2, out result, out failure);
    }

    /// <summary>
    /// Single-operand capture with default options on the per-body union path, so its contours must
    /// already be closed.
    /// </summary>
    public static bool TryCaptureArea(
        IReadOnlyList<Body> operands,
        out List<CompactPolylinePath> result,
        out Failure failure)
    {
        return Execute(operands, new Options(), 1, out result, out failure);
    }

    /// <summary>
    /// Single-operand capture for stock outlines: open fragments are allowed and stitched, and all
    /// contours go into one even-odd union.
    /// </summary>
    public static bool TryCaptureStockArea(
        IReadOnlyList<Body> operands,
        out List<CompactPolylinePath> result,
        out Failure failure,
        System.Threading.CancellationToken cancellationToken = default)
        => Execute(operands, new Options(), 1, out result, out failure, oneRegion: true, cancellationToken);

    /// <summary>
    /// Shared engine for the public entry points: minimum sets how many operands validation
    /// demands, and oneRegion picks the stock path over the per-body union path. On success result
    /// holds closed polylines in world coordinates; on failure it is null and failure names the
    /// reason.
    /// </summary>
    private static bool Execute(
        IReadOnlyList<Body> operands,
        Options options,
        int minimum,
        out List<CompactPolylinePath> result,
        out Failure failure,
        bool oneRegion = false,
        System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        result = null;
        failure = Failure.None;
        options ??= new Options();
        if (!ValidateOperands(operands, options, minimum, out failure)) return false;
        // subjects collects each body's area in union mode; stock and unclosed exist only in
        // oneRegion mode, so each path must use only its own lists.
        Paths64 subjects = new();
        Paths64 stock = oneRegion ? new Paths64() : null;
        List<Pnt2d[]> unclosed = oneRegion ? new List<Pnt2d[]>() : null;
        // inputVertexCount counts raw open-fragment points and closedVertexCount counts cleaned
        // closed-path vertices; in stock mode their sum is held against MaxInputVertices.
        long inputVertexCount = 0, closedVertexCount = 0;
        try
        {
            foreach (Body body in operands)
            {
                ct.ThrowIfCancellationRequested();
                IDisplay2DProvider provider = (IDisplay2DProvider)body.Shape;
                Trsf trsf = body.GetTransformation();
                // The provider tessellates in its own coordinates, so the world tolerances are
                // converted to body-local units from the transform.
                double tolerance = GetBodyLocalTolerance(trsf, options.ChordTolerance);
                double closeTolerance = GetBodyLocalStrictTolerance(trsf, ClosureTolerance);
                // Written as a negated comparison so a NaN tolerance also fails, not only zero or
                // negative ones.
                if (!(closeTolerance > 0))
                    return Fail("transform", $"{body.Name ?? body.Shape.Name} has an invalid transform.", out failure);
                IReadOnlyList<IReadOnlyList<Pnt2d[]>> contourSets = provider.GetBooleanContourSets(tolerance, closeTolerance);
                if (contourSets == null || contourSets.Count == 0)
                    return Fail("empty", $"{body.Name ?? body.Shape.Name} produced no closed 2D contours.", out failure);
                bool bodyHasArea = false;
                foreach (var contourSet in contourSets)
                {
                    if (contourSet == null || contourSet.Count == 0)
                        return Fail("empty", $"{body.Name ?? body.Shape.Name} produced an empty contour set.", out failure);
                    // Each contour set is united on its own with even-odd parity, so contours
                    // nested inside one set become holes before the set joins the cross-body
                    // subjects.
                    Paths64 locked = oneRegion ? null : new(contourSet.Count);
                    foreach (Pnt2d[] contour in contourSet)
                    {
                        ct.ThrowIfCancellationRequested();
                        // In stock mode a contour whose ends do not meet in world space, or which
                        // has fewer than four points, is kept as an open fragment instead of
                        // failing.
                        if (oneRegion && !HasClosedWorldEndpoints(contour, trsf))
                        {
                            if (!TryCaptureStockFragment(contour, trsf, options, closedVertexCount,
                                    ref inputVertexCount, out Pnt2d[] fragment, out failure, ct))
                                return false;
                            unclosed.Add(fragment);
                            continue;
                        }
                        if (!TryConvertClosedContour(contour, trsf, options.ClipperScale, ref closedVertexCount,
                                options.MaxInputVertices, out Path64 path, out failure)) return false;
                        if (oneRegion)
                        {
                            // The combined count is checked again here because
                            // TryConvertClosedContour compares only closed vertices with the
                            // limit.
                            if (checked(closedVertexCount + inputVertexCount) > options.MaxInputVertices)
                                return Fail("input-limit", $"Vector union input exceeds {options.MaxInputVertices:N0} vertices.", out failure);
                            stock.Add(path);
                        }
                        else
                            locked.Add(path);
                    }
                    // In stock mode a body counts as having area once any contour set is read,
                    // even if every contour in it was an open fragment.
                    if (oneRegion)
                    {
                        bodyHasArea = true;
                        continue;
                    }
                    // An empty even-odd result means the set encloses no area; for example, two
                    // identical squares in one set cancel each other, and the body is rejected.
                    Paths64 lockedArea = Clipper.Union(locked, FillRule.EvenOdd);
                    if (lockedArea.Count == 0)
                        return Fail("degenerate", $"{body.Name ?? body.Shape.Name} has a zero-area contour set.", out failure);
                    subjects.AddRange(lockedArea);
                    bodyHasArea = true;
                }
                if (!bodyHasArea)
                    return Fail("empty", $"{body.Name ?? body.Shape.Name} has no usable area contours.", out failure);
            }
            if (oneRegion && unclosed.Count > 0)
            {
                // Fragments are already in world coordinates, so they are stitched with the
                // closure tolerance and later converted with the identity transform.
                IReadOnlyList<Pnt2d[]> stitched = ManagedBooleanContourStitcher.Stitch(unclosed, ClosureTolerance, ct);
                // If stitching finds nothing, each fragment's two endpoints are snapped in place
                // to the integer grid and stitching runs once more. Ends that round to the same
                // grid point then become exactly equal.
                if (stitched.Count == 0)
                {
                    foreach (Pnt2d[] fragment in unclosed)
                    {
                        ct.ThrowIfCancellationRequested();
                        fragment[0] = QuantizeEndpoint(fragment[0], options.ClipperScale);
                        fragment[^1] = QuantizeEndpoint(fragment[^1], options.ClipperScale);
                    }
                    stitched = ManagedBooleanContourStitcher.Stitch(unclosed, ClosureTolerance, ct);
                }
                // Still empty after the retry means no loop could be formed, and the whole capture
                // fails.
                if (stitched.Count == 0)
                    return Fail("open", "The stock outline contains an open contour or an ambiguous branch.", out failure);
                foreach (Pnt2d[] contour in stitched)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!TryConvertClosedContour(contour, Trsf.Identity, options.ClipperScale,
                            ref closedVertexCount, options.MaxInputVertices, out Path64 path, out failure))
                        return false;
                    stock.Add(path);
                }
            }
            ct.ThrowIfCancellationRequested();
            // Stock mode applies even-odd parity to all bodies' contours together, while union
            // mode merges the per-body areas with non-zero filling so overlapping bodies join.
            Paths64 union = oneRegion ? Clipper.Union(stock, FillRule.EvenOdd) : Clipper.Union(subjects, FillRule.NonZero);
            ct.ThrowIfCancellationRequested();
            if (union == null || union.Count == 0)
                return Fail("empty-result", "Clipper2 returned an empty vector union.", out failure);
            // The output limit counts every returned vertex, including paths that are dropped as
            // degenerate below.
            if (union.Sum(path => (long)(path?.Count ?? 0)) > options.MaxOutputVertices)
                return Fail("output-limit", $"Vector union output exceeds {options.MaxOutputVertices:N0} vertices.", out failure);
            List<CompactPolylinePath> output = new(union.Count);
            foreach (Path64 path in union)
            {
                ct.ThrowIfCancellationRequested();
                // Paths with fewer than three points or under half a square grid unit of area are
                // dropped; at the default scale that is 5e-9 square world units.
                if (path == null || path.Count < 3 || Math.Abs(Clipper.Area(path)) < 0.5) continue;
                double[] coords = new double[checked(path.Count * 2)];
                for (int index = 0; index < path.Count; index++)
                {
                    // Dividing by the same factor undoes the scaling, so grid value 12346 becomes
                    // 1.2346 at the default scale.
                    coords[index * 2] = path[index].X / options.ClipperScale;
                    coords[index * 2 + 1] = path[index].Y / options.ClipperScale;
                }
                output.Add(new CompactPolylinePath { Coordinates = coords, IsClosed = true, OperandIndex = -1 });
            }
            if (output.Count == 0)
                return Fail("degenerate-result", "Clipper2 returned only degenerate contours.", out failure);
            result = output;
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (OverflowException)
        {
            return Fail("overflow", "Vector union coordinates or vertex counts exceed the safe x86 range.", out failure);
        }
        catch (OutOfMemoryException)
        {
            return Fail("memory", "Vector union exceeded the available x86 address space.", out failure);
        }
        catch (Exception ex)
        {
            return Fail("clipper", ex.Message, out failure);
        }
    }

    /// <summary>
    /// Walks the shape tree depth-first, depth 0 being the operand's own shape, and fails on the
    /// first unsupported node. Groups and matrix or ring arrays are checked through their children
    /// or source shape and need no contour provider of their own, while other shapes must implement
    /// IDisplay2DProvider. Example: with maxDepth 1, a group inside a group fails once the inner
    /// group's children are reached at depth 2.
    /// </summary>
    private static bool ValidateShapeTree(
        Shape shape,
        int maxDepth,
        int depth,
        out Failure failure)
    {
        failure = Failure.None;
        if (shape == null) return Fail("missing-shape", "A vector union shape is missing.", out failure);
        if (depth > maxDepth) return Fail("depth", $"Vector union nesting exceeds {maxDepth} levels.", out failure);
        if (shape is ImageGeneratedShape or Point2D)
            return Fail("unsupported", $"{shape.Name ?? shape.GetType().Name} has no closed area contour.", out failure);
        if (shape is Text text && text.IsPointCloudMode)
            return Fail("point-text", "Point-cloud text cannot participate in vector union.", out failure);
        // Code shapes must support managed line geometry and must return no display points, since
        // any display point marks point mode; a code shape that passes falls through to the
        // provider check.
        if (shape is Primitives.CodeBase code)
        {
            if (!code.SupportsManagedBooleanCodeGeometry)
                return Fail("code-mode", "The selected code mode has no managed line contour geometry.", out failure);
            IReadOnlyList<Pnt2d> points = code.GetDisplayPoints();
            if (points != null && points.Count > 0)
                return Fail("point-code", "Point-mode code geometry cannot participate in vector union.", out failure);
        }
        if (shape is Group2D group)
        {
            if (group.Children == null || group.Children.Count == 0)
                return Fail("empty-group", "An empty group cannot participate in vector union.", out failure);
            foreach (Group2D.ChildEntry child in group.Children)
                if (child?.Shape == null || !ValidateShapeTree(child.Shape, maxDepth, depth + 1, out failure)) return false;
            return true;
        }
        if (shape is MatrixArrayShape matrix)
        {
            if (matrix.SourceShape == null)
                return Fail("empty-array", "A matrix array has no source shape.", out failure);
            if (!ValidateShapeTree(matrix.SourceShape, maxDepth, depth + 1, out failure)) return false;
            return true;
        }
        if (shape is RingArrayShape ring)
        {
            if (ring.SourceShape == null)
                return Fail("empty-array", "A ring array has no source shape.", out failure);
            if (!ValidateShapeTree(ring.SourceShape, maxDepth, depth + 1, out failure)) return false;
            return true;
        }
        if (shape is not IDisplay2DProvider)
            return Fail("unsupported", $"{shape.Name ?? shape.GetType().Name} has no managed 2D contour provider.", out failure);
        return true;
    }

    /// <summary>
    /// Closed means the first and last points, after the body transform, lie within
    /// ClosureTolerance; fewer than four points or a non-finite end counts as open.
    /// </summary>
    private static bool HasClosedWorldEndpoints(Pnt2d[] contour, Trsf bodyTransform)
    {
        if (contour == null || contour.Length < 4 || !IsFinite(contour[0]) || !IsFinite(contour[^1])) return false;
        Pnt a = new Pnt(contour[0].X, contour[0].Y, 0).Transformed(bodyTransform);
        Pnt b = new Pnt(contour[^1].X, contour[^1].Y, 0).Transformed(bodyTransform);
        return a.Distance(b) <= ClosureTolerance;
    }

    /// <summary>
    /// Checks an open stock fragment and returns it in world coordinates, unscaled, so the stitcher
    /// works in real units. fragmentVertexCount grows by the raw point count before any point is
    /// checked, and the limit test adds the closed count, which is passed by value. Cancellation is
    /// polled every 256 points.
    /// </summary>
    private static bool TryCaptureStockFragment(
        Pnt2d[] contour,
        Trsf bodyTransform,
        Options options,
        long closedVertexCount,
        ref long fragmentVertexCount,
        out Pnt2d[] fragment,
        out Failure failure,
        System.Threading.CancellationToken ct)
    {
        fragment = null;
        failure = Failure.None;
        if (contour == null || contour.Length < 2)
            return Fail("open", "The stock outline contains an incomplete path.", out failure);
        fragmentVertexCount = checked(fragmentVertexCount + contour.Length);
        if (checked(closedVertexCount + fragmentVertexCount) > options.MaxInputVertices)
            return Fail("input-limit", $"Vector union input exceeds {options.MaxInputVertices:N0} vertices.", out failure);

        Pnt2d[] local = new Pnt2d[contour.Length];
        for (int index = 0; index < contour.Length; index++)
        {
            if ((index & 255) == 0) ct.ThrowIfCancellationRequested();
            if (!IsFinite(contour[index]))
                return Fail("non-finite", "An input contour contains NaN or infinity.", out failure);
            Pnt point = new(contour[index].X, contour[index].Y, 0); point = point.Transformed(bodyTransform);
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                return Fail("non-finite", "A transformed contour contains NaN or infinity.", out failure);
            // The scaled values are only range-checked here; the fragment keeps unscaled
            // coordinates and is rounded when its stitched loop is converted.
            double scaledX = point.X * options.ClipperScale, scaledY = point.Y * options.ClipperScale;
            if (!double.IsFinite(scaledX) || !double.IsFinite(scaledY) ||
                Math.Abs(scaledX) > 1000000000000000.0 || Math.Abs(scaledY) > 1000000000000000.0)
                return Fail("coordinate-limit", "A vector union coordinate exceeds the safe Clipper2 range.", out failure);
            local[index] = new(point.X, point.Y);
        }
        fragment = local;
        return true;
    }

    /// <summary>
    /// Rounds a point to the nearest grid point but returns it in world units, e.g. x = 1.23456 at
    /// scale 10000 becomes 12346 / 10000 = 1.2346.
    /// </summary>
    private static Pnt2d QuantizeEndpoint(Pnt2d point, double scale)
        => new(Math.Round(point.X * scale, MidpointRounding.AwayFromZero) / scale,
            Math.Round(point.Y * scale, MidpointRounding.AwayFromZero) / scale);

    /// <summary>
    /// Converts a closed contour, moved by the body transform, into a Path64 on the integer grid.
    /// The input repeats its first point at the end, so the last element is used only for the
    /// closure test and skipped in the loop. Example at scale 10000: (0,0),(1,0),(1,1),(0,1),(0,0)
    /// becomes (0,0),(10000,0),(10000,10000),(0,10000) with area 100000000. The running vertex
    /// count grows only by the points that survive cleaning.
    /// </summary>
    private static bool TryConvertClosedContour(
        Pnt2d[] contour,
        Trsf bodyTransform,
        double scale,
        ref long inputVertexCount,
        int maxInputVertices,
        out Path64 path,
        out Failure failure)
    {
        path = null;
        failure = Failure.None;
        // Four points is the smallest closed triangle: three vertices plus the repeated start.
        if (contour == null || contour.Length < 4)
            return Fail("open", "Vector union accepts only closed contours with at least three vertices.", out failure);
        if (!IsFinite(contour[0]) || !IsFinite(contour[^1]))
            return Fail("open", "An input contour is open; vector union never closes gaps implicitly.", out failure);
        Pnt first = new Pnt(contour[0].X, contour[0].Y, 0).Transformed(bodyTransform), last = new Pnt(contour[^1].X, contour[^1].Y, 0).Transformed(bodyTransform);
        if (!double.IsFinite(first.X) || !double.IsFinite(first.Y) || !double.IsFinite(last.X) || !double.IsFinite(last.Y) ||
            first.Distance(last) > ClosureTolerance)
            return Fail("open", "An input contour is open; vector union never closes gaps implicitly.", out failure);

        int count = contour.Length - 1;
        Path64 cleaned = new(count);
        Point64? previous = null;
        for (int index = 0; index < count; index++)
        {
            if (!IsFinite(contour[index]))
                return Fail("non-finite", "An input contour contains NaN or infinity.", out failure);
            Pnt point = new(contour[index].X, contour[index].Y, 0);
            point = point.Transformed(bodyTransform);
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                return Fail("non-finite", "A transformed contour contains NaN or infinity.", out failure);
            double scaledX = point.X * scale, scaledY = point.Y * scale;
            if (!double.IsFinite(scaledX) || !double.IsFinite(scaledY) ||
                Math.Abs(scaledX) > MaxScaledCoordinate || Math.Abs(scaledY) > MaxScaledCoordinate)
                return Fail("coordinate-limit", "A vector union coordinate exceeds the safe Clipper2 range.", out failure);
            // Inside checked, an out-of-range double-to-long conversion throws OverflowException,
            // which Execute reports as an overflow failure.
            Point64 scaled = checked(new Point64(
                (long)Math.Round(scaledX, MidpointRounding.AwayFromZero),
                (long)Math.Round(scaledY, MidpointRounding.AwayFromZero)));
            // Consecutive points that round to the same grid point are merged into one.
            if (previous == null || previous.Value.X != scaled.X || previous.Value.Y != scaled.Y)
            {
                cleaned.Add(scaled);
                previous = scaled;
            }
        }
        // Needed when the last visited point rounds onto the start, since the loop never sees the
        // closing point itself.
        if (cleaned.Count > 1 && cleaned[0].X == cleaned[^1].X && cleaned[0].Y == cleaned[^1].Y)
            cleaned.RemoveAt(cleaned.Count - 1);
        // Uses the same half-square-unit area threshold that Execute applies to the output.
        if (cleaned.Count < 3 || Math.Abs(Clipper.Area(cleaned)) < 0.5)
            return Fail("degenerate", "An input contour becomes degenerate at 0.0001 mm quantization.", out failure);
        inputVertexCount = checked(inputVertexCount + cleaned.Count);
        if (inputVertexCount > maxInputVertices)
            return Fail("input-limit", $"Vector union input exceeds {maxInputVertices:N0} vertices.", out failure);
        path = cleaned;
        return true;
    }

    /// <summary>
    /// Samples the transform at the origin and the two unit axes, so the helper receives the linear
    /// part as four coefficients, translation removed, with the world tolerance.
    /// </summary>
    private static double GetBodyLocalTolerance(Trsf transform, double worldTolerance)
    {
        Pnt origin = new Pnt(0, 0, 0).Transformed(transform);
        Pnt ux = new Pnt(1, 0, 0).Transformed(transform);
        Pnt uy = new Pnt(0, 1, 0).Transformed(transform);
        return ManagedCurveTessellator.GetLocalTolerance(ux.X - origin.X, uy.X - origin.X, ux.Y - origin.Y, uy.Y - origin.Y, worldTolerance);
    }

    /// <summary>
    /// Same sampling as GetBodyLocalTolerance, passed to the strict variant that is used for the
    /// closure tolerance.
    /// </summary>
    private static double GetBodyLocalStrictTolerance(Trsf transform, double worldTolerance)
    {
        Pnt origin = new Pnt(0, 0, 0).Transformed(transform);
        Pnt ux = new Pnt(1, 0, 0).Transformed(transform);
        Pnt uy = new Pnt(0, 1, 0).Transformed(transform);
        return ManagedCurveTessellator.GetStrictLocalTolerance(ux.X - origin.X, uy.X - origin.X, ux.Y - origin.Y, uy.Y - origin.Y, worldTolerance);
    }

    private static bool IsFinite(Pnt2d point) => double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Sets the failure and returns false so callers can fail and return in one statement.
    /// </summary>
    private static bool Fail(string code, string message, out Failure failure)
    {
        failure = new Failure(code, message);
        return false;
    }
}
