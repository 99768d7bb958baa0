/*
 * Turns 2D centerline polylines into closed outline polygons for a stroke of a given width, and
 * then into OCCT wires. Each polyline is shifted so its first point becomes the origin, then
 * snapped to integer micro-units for Clipper2. Both-sides mode inflates the path by half the
 * width. Single-sided mode uses winding-controlled loops for closed paths and an offset-and-union
 * band for open ones, falling back to both sides when those yield nothing. Every output polygon is
 * converted back to doubles and repeats its first point at the end; BuildWires draws the closing
 * edge from that repeated point.
 */
#nullable enable

using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;
using OcctPoint = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Core.Shapes;

internal static class PolyLineStroke
{
    /// <summary>
    /// Quantization factor: 0.25 model units becomes 250000 integer units, so Clipper works at a
    /// resolution of one millionth.
    /// </summary>
    private const double Scale = 1_000_000.0;

    internal static IReadOnlyList<Pnt2d[]> Build(
        IReadOnlyList<Pnt2d[]> centerlines, double width)
        => Build(centerlines, width, StrokeExpansionMode.BothSides);

    internal static IReadOnlyList<Pnt2d[]> Build(
        IReadOnlyList<Pnt2d[]> centerlines, double width,
        StrokeExpansionMode expansion)
    {
        if (!double.IsFinite(width) || width < 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (!Enum.IsDefined(typeof(StrokeExpansionMode), expansion))
            throw new ArgumentOutOfRangeException(nameof(expansion));
        // Zero width returns the input list itself, unquantized and unclosed, rather than
        // outlines.
        if (width == 0) return centerlines;

        var result = new List<Pnt2d[]>();
        foreach (var polyline in centerlines)
        {
            // Null and single-point polylines produce nothing; the rest are handled one by one,
            // and their contours are appended in input order.
            if (polyline == null || polyline.Length < 2) continue;
            var origin = polyline[0];
            var path = QuantizePath(polyline, origin);

            // Closure is judged on the raw doubles. The quantized copy then drops its duplicate
            // last point, so Clipper sees each vertex once.
            bool closed = polyline[0].X == polyline[^1].X
                          && polyline[0].Y == polyline[^1].Y;
            if (closed && path.Count > 1
                && path[0].X == path[^1].X && path[0].Y == path[^1].Y)
            {
                path.RemoveAt(path.Count - 1);
            }
            // A path drops below two points when all its vertices round to the same micro-unit
            // point.
            if (path.Count < 2) continue;
            if (expansion != StrokeExpansionMode.BothSides)
            {
                // A closed path needs three distinct vertices to have an inside; a closed path
                // left with two points is stroked as an open one.
                if (closed && path.Count >= 3)
                    BuildSingleSide(path, origin, width, expansion, result);
                else
                    BuildOpenSingleSide(path, origin, width, expansion, result);
            }
            else
            {
                BuildBothSides(path, origin, width, closed, result);
            }
        }
        // Tracing only reports counts and does not change the result.
        if (SurfaceMemoryTrace.IsActive)
        {
            string phase = "stroke.contours.ready";
            SurfaceMemoryTrace.Step(phase,
                $"width={width};mode={expansion};contours={result.Count};"
                + $"points={result.Sum(p => p.Length)}");
        }
        return result;
    }

    /// <summary>
    /// Coordinates are taken relative to origin before scaling, which keeps the integers small when
    /// a drawing lies far from zero. Consecutive points that round to the same integer point are
    /// merged.
    /// </summary>
    private static Path64 QuantizePath(
        IReadOnlyList<Pnt2d> points, Pnt2d origin)
    {
        var path = new Path64();
        foreach (var p in points)
        {
            long x = Quantize(p.X - origin.X);
            long y = Quantize(p.Y - origin.Y);
            if (path.Count == 0 || path[^1].X != x || path[^1].Y != y)
                path.Add(new Point64(x, y));
        }
        return path;
    }

    private static void BuildBothSides(
        Path64 path, Pnt2d origin, double width, bool closed,
        List<Pnt2d[]> result)
    {
        // Closed paths with three or more points are inflated as rings with joined ends; anything
        // else gets round caps at both ends.
        var endType = closed && path.Count > 2
            ? EndType.Joined : EndType.Round;
        var paths = new Paths64 { path };
        // The delta is half the width in scaled units, so width 2 gives 1,000,000 on each side,
        // with round joins.
        var inflated = Clipper.InflatePaths(
            paths, width * Scale / 2.0, JoinType.Round,
            endType, 2.0, 0.0);
        foreach (var contour in inflated)
            AddContour(contour, origin, result);
    }

    private static void BuildOpenSingleSide(
        Path64 source, Pnt2d origin, double width,
        StrokeExpansionMode expansion,
        List<Pnt2d[]> result)
    {
        var polyline = new Pnt2d[source.Count];
        for (int i = 0; i < source.Count; i++)
        {
            polyline[i] = new Pnt2d(
                origin.X + source[i].X / Scale,
                origin.Y + source[i].Y / Scale);
        }

        // The quantized path is turned back into doubles and offset to one side as a single
        // polyline; the Inward choice is passed on as the last flag.
        var rings = OffsetAlgorithm2D.OffsetPolylines(
            new[]{polyline}, width, true,
            expansion == StrokeExpansionMode.Inward);
        // When the offset yields no segments, the stroke falls back to a symmetric round-capped
        // outline. The later failure points below fall back the same way.
        if (rings == null || rings.Count == 0)
        {
            BuildBothSides(source, origin, width, false, result);
            return;
        }

        // Offset segments are chained into one polyline, using the start of the first segment and
        // the end of every segment.
        var boundary = new List<Pnt2d>(rings.Count + 1);
        foreach (var ring in rings)
        {
            // Consecutive offset segments share endpoints; keep one copy.
            if (boundary.Count == 0)
                boundary.Add(ring.Item1);
            else if (boundary[^1].Distance(ring.Item1) > 1e-6)
                boundary.Add(ring.Item1);
            boundary.Add(ring.Item2);
        }
        if (boundary.Count < 2)
        {
            BuildBothSides(source, origin, width, false, result);
            return;
        }
        // The loop runs forward along the source and back along the offset chain, so together the
        // two sides enclose the one-sided band.
        var loop = new Path64(source.Count + boundary.Count);
        foreach (var point in source)
            AddQuantized(loop, point);
        for (int i = boundary.Count - 1; i >= 0; i--)
            AddQuantized(loop, new Point64(Quantize(boundary[i].X - origin.X),
                                           Quantize(boundary[i].Y - origin.Y)));
        if (loop.Count < 3)
        {
            BuildBothSides(source, origin, width, false, result);
            return;
        }
        var paths = new Paths64 { loop };
        // A NonZero union resolves places where the chain crosses itself or the source, giving
        // simple contours.
        var merged = Clipper.Union(paths, FillRule.NonZero);
        if (merged == null || merged.Count == 0)
        {
            BuildBothSides(source, origin, width, false, result);
            return;
        }
        foreach (var contour in merged)
            AddContour(contour, origin, result);
    }

    private static void AddQuantized(Path64 path, Point64 point)
    {
        if (path.Count == 0 || path[^1].X != point.X || path[^1].Y != point.Y)
            path.Add(point);
    }

    private static void AddContour(
        Path64? contour, Pnt2d origin, List<Pnt2d[]> result)
    {
        // Contours with fewer than three vertices enclose no area and are dropped.
        if (contour == null || contour.Count < 3) return;
        var polygon = new Pnt2d[contour.Count + 1];
        for (int i = 0; i < contour.Count; i++)
        {
            polygon[i] = new Pnt2d(
                origin.X + contour[i].X / Scale,
                origin.Y + contour[i].Y / Scale);
        }
        // Repeating the first point closes the polygon explicitly.
        polygon[^1] = polygon[0];
        result.Add(polygon);
    }

    private static void BuildSingleSide(
        Path64 source, Pnt2d origin, double width,
        StrokeExpansionMode expansion, List<Pnt2d[]> result)
    {
        double delta = width * Scale;
        // A non-negative signed area means the quantized source runs counter-clockwise.
        bool sourceSigned = SignedArea(source) >= 0;
        bool wantOutside = expansion == StrokeExpansionMode.Outward;
        // Outward grows the loop by the full width and inward shrinks it.
        var inflated = Clipper.InflatePaths(
            new Paths64 { source }, (wantOutside ? 1.0 : -1.0) * delta,
            JoinType.Round, EndType.Polygon, 2.0, 0.0);
        if (inflated == null || inflated.Count == 0)
        {
            // An inward offset wider than the loop can erase it, and then the stroke falls back to
            // a symmetric closed outline.
            BuildBothSides(source, origin, width, true, result);
            return;
        }

        // The larger loop keeps the source's own winding and the smaller one gets the opposite.
        // For a counter-clockwise source stroked outward, the source is emitted clockwise and the
        // offset contours counter-clockwise; inward swaps the roles.
        bool retainedCounterClockwise = wantOutside ? !sourceSigned : sourceSigned;
        AddLoop(source, origin, retainedCounterClockwise, result);

        bool removedCounterClockwise = wantOutside ? sourceSigned : !sourceSigned;
        foreach (var contour in inflated)
        {
            if (contour != null && contour.Count >= 3)
                AddLoop(contour, origin, removedCounterClockwise, result);
        }
    }

    private static void AddLoop(
        Path64 path, Pnt2d origin, bool wantCounterClockwise,
        List<Pnt2d[]> result)
    {
        if (path == null || path.Count < 3) return;

        // When the path's winding differs from the one wanted, the points are copied in reverse:
        // index i reads point Count-1-i.
        bool isCounterClockwise = SignedArea(path) >= 0;
        var polygon = new Pnt2d[path.Count + 1];
        for (int i = 0; i < path.Count; i++)
        {
            int index = isCounterClockwise == wantCounterClockwise
                ? i : path.Count - 1 - i;
            polygon[i] = new Pnt2d(
                origin.X + path[index].X / Scale,
                origin.Y + path[index].Y / Scale);
        }
        polygon[^1] = polygon[0];
        result.Add(polygon);
    }

    /// <summary>
    /// Shoelace formula over the closing edge too; products are formed in double so large
    /// coordinates cannot overflow long.
    /// </summary>
    private static double SignedArea(Path64 path)
    {
        double area = 0;
        for (int i = 0; i < path.Count; i++)
        {
            var a = path[i];
            var b = path[(i + 1) % path.Count];
            area += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        return area / 2.0;
    }

    private static long Quantize(double value)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        // checked makes a value beyond the long range throw OverflowException instead of wrapping;
        // midpoints round away from zero, so a scaled -2.5 gives -3.
        return checked((long)System.Math.Round(value * Scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Each contour becomes one wire of straight edges in the z=0 plane, all gathered into one
    /// compound. Each contour either adds a wire or throws, so null comes back only for an empty
    /// list.
    /// </summary>
    internal static TopoDS_Shape? BuildWires(
        IReadOnlyList<Pnt2d[]> contours)
    {
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        int wireCount = 0;
        foreach (var contour in contours)
        {
            using var wire = new BRepBuilderAPI_MakeWire();
            for (int i = 1; i < contour.Length; i++)
            {
                // Steps shorter than 1e-7 are skipped so that no zero-length edge is built.
                if (contour[i - 1].IsEqual(contour[i], 1e-7))
                    continue;
                using var edge = new BRepBuilderAPI_MakeEdge(
                    new OcctPoint(contour[i - 1].X, contour[i - 1].Y, 0.0),
                    new OcctPoint(contour[i].X, contour[i].Y, 0.0));
                if (!edge.IsDone())
                    throw new InvalidOperationException(
                        "Polyline stroke edge could not be built.");
                wire.Add(edge.Edge());
            }
            // Edges that fail to connect into a wire throw instead of producing a partial
            // compound.
            if (!wire.IsDone())
                throw new InvalidOperationException(
                    "Polyline stroke boundary could not be built.");
            builder.Add(compound, wire.Wire());
            ++wireCount;
        }
        return wireCount == 0 ? null : compound;
    }
}
