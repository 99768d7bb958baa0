/*
 * Projects a 2-D polishing curve onto a triangle mesh seen from above, keeping only the topmost
 * surface as 3-D tracks. The constructor does all projection once: it indexes the mesh, gets XY
 * tracks from ReliefPolishingGeometry.BuildLayer, intersects each segment with the triangles
 * beneath it and sweeps the height intervals for the highest one. TrackRuns gathers the pieces
 * into _surface, which BuildLayer later filters by a Z stage band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

/// <summary>Projects a 2-D polishing curve to its visible 3-D surface intersections.</summary>
public sealed class ReliefProjectedPolishing
{
    private const double ParameterTolerance = 1e-12;
    private const double JoinToleranceMm = 1e-08;
    private const double PolishingBoundaryToleranceMm = 1e-06;
    private readonly ReliefPolishingCurve _curve;
    /// <summary>
    /// World-Z tracks built by the constructor and read by each BuildLayer call.
    /// </summary>
    private readonly List<LaserTrack> _surface = new();
    /// <summary>Highest model Z.</summary>
    public double Top { get; }
    /// <summary>Lowest model Z.</summary>
    public double Bottom { get; }

    public ReliefProjectedPolishing(
        ReliefPolishingCurve curve,
        Trsf parentToWorld,
        int slot,
        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles,
        CancellationToken ct)
    {
        if (triangles is null || triangles.Count == 0)
            throw new InvalidOperationException("贴面抛光需要原始三维模型。");
        _curve = curve;
        // Checked arithmetic throws on an overflowing index count before any index is built.
        SurfaceMeshMemoryBudget.EnsureTriangleIndex(triangles.Count,
            checked(triangles.Count * 3));
        var mesh = IndexedMesh.FromTriangles(triangles);
        Top = mesh.Vertices.Max(p => p.Z);
        Bottom = mesh.Vertices.Min(p => p.Z);
        ct.ThrowIfCancellationRequested();
        var index = new SurfaceMeshRayIndex(mesh.Vertices, mesh.Indices);
        var projection = ReliefPolishingGeometry.BuildLayer(curve, parentToWorld, slot, ct);
        var spans = new List<Span>();
        var visible = new List<Span>();
        var boundaries = new List<double>();
        // Counts emitted pieces so the headroom check runs on the first piece and every 16384th
        // after.
        long stationTick = 0;
        foreach (var source in projection.Tracks)
        {
            // Datum 0 keeps world Z; a fresh joiner per source track means runs never join across
            // tracks.
            var run = new TrackRuns(source, _surface, 0);
            for (int step = 1; step < source.Points.Count; step++)
            {
                ct.ThrowIfCancellationRequested();
                var start = source.Points[step - 1];
                var end = source.Points[step];
                double dx = end.X - start.X, dy = end.Y - start.Y;
                if (dx == 0 && dy == 0) continue;
                spans.Clear(); boundaries.Clear(); visible.Clear();
                index.VisitProjectedTriangles(start, end, (a, b, c) =>
                {
                    if (!IntersectTriangle(start, dx, dy, a, b, c, out var span)) return;
                    spans.Add(span); boundaries.Add(span.First); boundaries.Add(span.Last);
                }, ct);
                spans.Sort((a, b) => a.First.CompareTo(b.First));
                boundaries.Sort();
                // Sweeps the sorted span ends as intervals [from, to]; an interval shorter than
                // the tolerance is skipped without advancing from, so it merges into the next.
                int next = 0; double from = 0;
                foreach (double to in boundaries)
                {
                    if (to - from <= ParameterTolerance) continue;
                    ct.ThrowIfCancellationRequested();
                    // Updates the active set: drop spans ending by from, then add spans starting
                    // by from that reach past it.
                    visible.RemoveAll(s => s.Last <= from + ParameterTolerance);
                    while (next < spans.Count && spans[next].First <= from + ParameterTolerance)
                    {
                        if (spans[next].Last > from + ParameterTolerance) visible.Add(spans[next]);
                        next++;
                    }
                    // Nothing covers this interval, so the next visible piece must open a new
                    // track.
                    if (visible.Count == 0) run.Break();
                    double t = from;
                    while (visible.Count != 0 && t < to - ParameterTolerance)
                    {
                        // Picks the highest span at t; on a tie the steeper one wins, as it stays
                        // on top just after t.
                        var best = visible[0];
                        foreach (var span in visible)
                        {
                            double delta = span.Height(t) - best.Height(t);
                            if (delta > 1e-10 || (Math.Abs(delta) <= 1e-10 && span.Slope > best.Slope))
                                best = span;
                        }
                        // Only a steeper span can overtake best after t, and the earliest crossing
                        // ends this piece; e.g. best 2 + 0t and span 1 + 2t cross at t = 0.5.
                        double until = to;
                        foreach (var span in visible)
                        {
                            if (span.Slope <= best.Slope) continue;
                            double crossing = (best.HeightAtZero - span.HeightAtZero) / (span.Slope - best.Slope);
                            if (crossing > t + ParameterTolerance && crossing < until) until = crossing;
                        }
                        // Pieces sharing an endpoint join into one track; a height jump between
                        // spans opens a new one.
                        run.Add(Point(start, dx, dy, t, best), Point(start, dx, dy, until, best));
                        if ((stationTick++ & 0x3FFF) == 0)
                            SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4194304L);
                        t = until;
                    }
                    from = to;
                }
                // Coverage stopped before the segment end, or never began, so the uncovered tail
                // breaks the run.
                if (from < 1 - ParameterTolerance) run.Break();
            }
        }
        if (projection.Tracks.Count > 0 && _surface.Count == 0)
            throw new InvalidOperationException("抛光曲线在当前模型表面没有可加工的轨迹。");
    }

    /// <summary>
    /// Joins consecutive pieces into open tracks cloned from the template's parameters, written to
    /// output with datum subtracted from Z.
    /// </summary>
    private sealed class TrackRuns(LaserTrack template, List<LaserTrack> output, double datum)
    {
        /// <summary>Adds or extends a manufacturing interval, joining only contact points.</summary>
        public void Add(Pnt a, Pnt b)
        {
            // Pieces within the join tolerance are dropped; a piece not starting at the current
            // run's end opens a new track.
            if (a.Distance(b) <= JoinToleranceMm) return;
            a = new Pnt(a.X, a.Y, a.Z - datum);
            b = new Pnt(b.X, b.Y, b.Z - datum);
            if (_run is null || _run.Points[^1].Distance(a) > JoinToleranceMm)
            {
                _run = template.CloneParameters();
                _run.IsClosed = false;
                _run.Points = new List<Pnt> { a }; output.Add(_run);
            }
            _run.Points.Add(b);
        }
        public void Break() => _run = null;
        private LaserTrack? _run;
    }

    /// <summary>One triangle interval on the sweep parameter.</summary>
    private readonly record struct Span(double First, double Last, double HeightAtZero, double Slope)
    {
        /// <summary>Surface height at an interval parameter.</summary>
        internal double Height(double t) => HeightAtZero + Slope * t;
    }

    /// <summary>Intersects a projected triangle with the current XY station as a height interval.</summary>
    private static bool IntersectTriangle(Pnt start, double dx, double dy, Pnt a, Pnt b, Pnt c, out Span span)
    {
        span = default;
        // Expresses start + t·(dx, dy) as barycentric u and v in the triangle's XY projection,
        // each linear in t.
        double ex = b.X - a.X, ey = b.Y - a.Y, fx = c.X - a.X, fy = c.Y - a.Y;
        double determinant = ex * fy - ey * fx;
        // Rejects triangles whose XY projection is near-degenerate, such as vertical faces, by a
        // relative determinant test.
        if (Math.Abs(determinant) <= (Math.Abs(ex * fy) + Math.Abs(ey * fx)) * 1e-15) return false;
        double px = start.X - a.X, py = start.Y - a.Y;
        double u = (px * fy - py * fx) / determinant, du = (dx * fy - dy * fx) / determinant;
        double v = (ex * py - ey * px) / determinant, dv = (ex * dy - ey * dx) / determinant;
        // Clips t in [0, 1] to where u, v and 1 − u − v are all non-negative, so the segment lies
        // over the triangle.
        double first = 0, last = 1;
        if (!ClipPositive(u, du, ref first, ref last) || !ClipPositive(v, dv, ref first, ref last) ||
            !ClipPositive(1 - u - v, -du - dv, ref first, ref last)) return false;
        double abz = b.Z - a.Z, acz = c.Z - a.Z;
        // Interpolating the plane at (u(t), v(t)) gives a height linear in t with this intercept
        // and slope.
        span = new Span(first, last, a.Z + u * abz + v * acz, du * abz + dv * acz);
        return true;
    }

    /// <summary>
    /// Narrows [first, last] to where start + slope·t ≥ 0; e.g. start −0.5, slope 1 crosses at 0.5,
    /// raising first to 0.5. A near-zero slope keeps the interval only if start is non-negative;
    /// returns false once it is empty.
    /// </summary>
    private static bool ClipPositive(double start, double slope, ref double first, ref double last)
    {
        if (Math.Abs(slope) <= ParameterTolerance) return start >= -ParameterTolerance;
        double crossing = -start / slope;
        if (slope > 0) first = Math.Max(first, crossing); else last = Math.Min(last, crossing);
        return last > first + ParameterTolerance;
    }

    /// <summary>Creates the current stage layer.</summary>
    public ReliefLayer BuildLayer(int physicalLayer, double nominalZ, double? stageLowerZ, CancellationToken ct)
    {
        var layer = new ReliefLayer
        { Index = physicalLayer, WorldZMm = nominalZ, PolishingObjectId = _curve.Id, PolishingName = _curve.Name };
        // Without a stage every point passes; with one, a point must be more than the tolerance
        // above stageLowerZ and below Top plus the tolerance.
        double lower = (stageLowerZ ?? double.NegativeInfinity) + PolishingBoundaryToleranceMm;
        double upper = stageLowerZ is null ? double.PositiveInfinity : Top + PolishingBoundaryToleranceMm;
        bool IsInStage(Pnt point) => point.Z > lower && point.Z < upper;

        foreach (var source in _surface)
        {
            // Layer Z is taken relative to nominalZ; a segment with either end outside the stage
            // breaks the run, so tracks never bridge excluded parts.
            var runs = new TrackRuns(source, layer.Tracks, nominalZ);
            for (int step = 1; step < source.Points.Count; step++)
            {
                if ((step & 1023) == 0) ct.ThrowIfCancellationRequested();
                var a = source.Points[step - 1]; var b = source.Points[step];
                if (IsInStage(a) && IsInStage(b)) runs.Add(a, b); else runs.Break();
            }
            ct.ThrowIfCancellationRequested();
        }
        return layer;
    }

    /// <summary>
    /// Maps t to the XY point on the segment and takes Z from the chosen span.
    /// </summary>
    private static Pnt Point(Pnt start, double dx, double dy, double t, Span span) =>
        new(start.X + dx * t, start.Y + dy * t, span.Height(t));
}
