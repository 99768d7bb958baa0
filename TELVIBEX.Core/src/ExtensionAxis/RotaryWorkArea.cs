/*
 * Defines a rectangular marking window for rotary work, whose extent along one axis is the
 * unrolled circumference of the part, and cuts laser tracks to it. Create centres the
 * circumference on the physical field. Contains and ClipSegment test points and segments against
 * the inclusive bounds. ClipTracks copies control tracks and fully inside tracks, keeps the inside
 * points of point-like tracks, and splits polylines into inside fragments, reporting through
 * removedParts whether anything was cut. A per-call ClipBudget counts output points and tracks and
 * throws once either cap is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

public readonly record struct RotaryWorkArea(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Caps on points and tracks handled in one ClipTracks call; exceeding either throws instead of
    /// returning partial output.
    /// </summary>
    private const int MaxClipPoints = 2000000;
    private const int MaxClipTracks = 200000;

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    /// <summary>
    /// Requires finite bounds and a positive, finite size; the extra width and height checks catch
    /// differences that overflow to infinity.
    /// </summary>
    public bool IsValid => double.IsFinite(MinX) && double.IsFinite(MinY) &&
                           double.IsFinite(MaxX) && double.IsFinite(MaxY) &&
                           Width > 0 && Height > 0 && double.IsFinite(Width) && double.IsFinite(Height);

    /// <summary>
    /// The circumference replaces the physical extent along the chosen axis, centred on the field.
    /// With origin 0,0, a 100 by 50 field and diameter 20 along X, X runs from about 18.58 to 81.42
    /// and Y from 0 to 50.
    /// </summary>
    public static RotaryWorkArea Create(
        double originX,
        double originY,
        double physicalWidth,
        double physicalHeight,
        double diameterMm,
        bool circumferenceAlongY = false)
    {
        double circumference = Math.PI * diameterMm;
        double centerX = originX + physicalWidth / 2;
        double centerY = originY + physicalHeight / 2;
        var area = circumferenceAlongY
            ? new RotaryWorkArea(originX, centerY - circumference / 2, originX + physicalWidth,
                centerY + circumference / 2)
            : new RotaryWorkArea(centerX - circumference / 2, originY, centerX + circumference / 2,
                originY + physicalHeight);
        // The area is built before validation, and any bad input, not only the diameter, is
        // reported against diameterMm.
        if (!double.IsFinite(physicalWidth) || physicalWidth <= 0 || !double.IsFinite(physicalHeight) ||
            physicalHeight <= 0 || !double.IsFinite(diameterMm) || diameterMm <= 0 || !area.IsValid)
            throw new ArgumentOutOfRangeException(nameof(diameterMm),
                "Rotary diameter and physical field must be finite and positive.");

        return area;
    }

    public bool Contains(double x, double y)
    {
        // Edges count as inside; NaN or infinite coordinates never do.
        return double.IsFinite(x) && double.IsFinite(y) && x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
    }

    /// <summary>
    /// Parametric clipping: start and end are fractions along a to b. They begin as the whole
    /// segment and are narrowed by each of the four edges; false means no part lies inside.
    /// </summary>
    public bool ClipSegment(Pnt a, Pnt b, out double start, out double end)
    {
        start = 0;
        end = 1;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
            throw new ArgumentOutOfRangeException(nameof(a),
                "Rotary geometry exceeds finite coordinate precision.");

        return ClipT(-dx, a.X - MinX, ref start, ref end) && ClipT(dx, MaxX - a.X, ref start, ref end) &&
               ClipT(-dy, a.Y - MinY, ref start, ref end) && ClipT(dy, MaxY - a.Y, ref start, ref end);
    }

    /// <summary>
    /// p is the direction component against an edge and q the distance to it. A p of 0 means the
    /// segment runs parallel, kept only if it is on the inner side. A negative p raises the entry
    /// bound and a positive p lowers the exit bound. Example: a at x -10, b at x 10, MinX 0 and
    /// MaxX 5 give entry 0.5 and exit 0.75.
    /// </summary>
    internal static bool ClipT(double p, double q, ref double lo, ref double hi)
    {
        if (p == 0) return q >= 0;
        double r = q / p;
        if (p < 0)
            lo = Math.Max(lo, r);
        else
            hi = Math.Min(hi, r);
        return lo <= hi;
    }

    public List<LaserTrack> ClipTracks(IEnumerable<LaserTrack> source, out bool removedParts)
    {
        if (!IsValid) throw new InvalidOperationException("Invalid rotary work area.");
        removedParts = false;
        var result = new List<LaserTrack>();
        var budget = new ClipBudget();
        long totalInputPoints = 0;
        // A null source is treated as empty.
        foreach (var track in source ?? [])
        {
            // Delay, input-wait and output-write tracks have no geometry to cut, so they are
            // copied whole, but they still count against the budget.
            if (track?.IsDelayOnly == true || track?.IsInputWait == true || track?.IsOutputWrite == true)
            {
                budget.AddTrack();
                budget.AddPoints(track.Points?.Count ?? 0);
                result.Add(track.DeepClone());
                continue;
            }

            if (track?.Points == null || track.Points.Count == 0) continue;
            // Input points are capped separately from the output budget, before any copying work.
            totalInputPoints += track.Points.Count;
            if (totalInputPoints > MaxClipPoints)
                throw new InvalidOperationException("Rotary source exceeds the x86 point budget.");
            if (track.Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
                throw new ArgumentException("Rotary source coordinates must be finite.", nameof(source));
            // Lambdas inside a struct cannot capture this, so a copy is captured instead.
            var self = this;
            if (track.Points.All(p => self.Contains(p.X, p.Y)))
            {
                budget.AddPoints(track.Points.Count);
                budget.AddTrack();
                result.Add(track.DeepClone());
                continue;
            }

            // Reaching here means at least one point lies outside, so something will be dropped.
            removedParts = true;
            // Point clouds, dot tracks and single points are filtered point by point. Each kept
            // point is appended with t 0, so its anchor and corner flags carry over.
            if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
            {
                var kept = track.CloneParameters();
                kept.IsClosed = false;
                for (int i = 0; i < track.Points.Count; i++)
                    if (Contains(track.Points[i].X, track.Points[i].Y)) Append(kept, track, i, i, 0, budget);
                if (kept.Points.Count != 0)
                {
                    budget.AddTrack();
                    result.Add(kept);
                }

                continue;
            }

            LaserTrack? fragment = null;
            // Emits the current fragment only if it has two or more points, then starts over, so
            // single-point pieces are dropped.
            void FinishFragment()
            {
                if (fragment?.Points.Count >= 2)
                {
                    budget.AddTrack();
                    result.Add(fragment);
                }

                fragment = null;
            }

            int segmentCount = track.Points.Count - 1;
            // A closed track whose ends differ gets a closing segment from the last point back to
            // the first, through the modulo index below.
            if (track.IsClosed && track.Points[0].Distance(track.Points[^1]) > 1e-9) segmentCount++;
            for (int k = 0; k < segmentCount; k++)
            {
                int aIndex = k, bIndex = (k + 1) % track.Points.Count;
                // A segment wholly outside, or clipped to zero length, ends the open fragment.
                if (!ClipSegment(track.Points[aIndex], track.Points[bIndex], out var t0, out var t1) || t1 <= t0)
                {
                    FinishFragment();
                    continue;
                }

                var startPoint = Interpolate(track.Points[aIndex], track.Points[bIndex], t0);
                // If this clipped start does not meet the fragment's last point, the path left and
                // re-entered the area, so a new fragment begins.
                if (fragment != null && fragment.Points[^1].Distance(startPoint) > 1e-8) FinishFragment();
                if (fragment == null)
                {
                    fragment = track.CloneParameters();
                    fragment.IsClosed = false;
                    Append(fragment, track, aIndex, bIndex, t0, budget);
                }

                Append(fragment, track, aIndex, bIndex, t1, budget);
                // A t1 below 1 means the segment exits the area here, so the next inside part
                // cannot join this fragment.
                if (t1 < 1) FinishFragment();
            }

            FinishFragment();
        }

        return result;
    }

    private static Pnt Interpolate(Pnt a, Pnt b, double t)
    {
        // Linear blend including Z: t 0 returns a and t 1 returns b.
        return new Pnt(a.X * (1 - t) + b.X * t, a.Y * (1 - t) + b.Y * t, a.Z * (1 - t) + b.Z * t);
    }

    private static void Append(LaserTrack target, LaserTrack source, int a, int b, double t, ClipBudget budget)
    {
        budget.AddPoints(1);
        int newIndex = target.Points.Count;
        target.Points.Add(Interpolate(source.Points[a], source.Points[b], t));
        // Only exact original vertices, at t of 0 or 1, keep their anchor and corner markings; cut
        // points get none.
        int original = t == 0 ? a : t == 1 ? b : -1;
        if (original >= 0 && source.AnchorIndices?.Contains(original) == true)
            (target.AnchorIndices ??= new HashSet<int>()).Add(newIndex);
        if (original >= 0 && source.CornerIndices?.Contains(original) == true)
            (target.CornerIndices ??= new HashSet<int>()).Add(newIndex);
        if (source.PointGrayscales != null)
        {
            if (source.PointGrayscales.Count != source.Points.Count)
                throw new ArgumentException("Rotary point metadata is incomplete.");
            // Grayscale is blended with the same t and rounded: 100 and 200 at t 0.25 give 125.
            target.PointGrayscales.Add((byte)Math.Clamp(Math.Round(
                source.PointGrayscales[a] * (1 - t) + source.PointGrayscales[b] * t), 0, 255));
        }
    }

    /// <summary>
    /// Running totals for one ClipTracks call; each increment is checked against its cap
    /// immediately.
    /// </summary>
    private sealed class ClipBudget
    {
        private int _points, _tracks;

        internal void AddPoints(int count)
        {
            if ((_points += count) > MaxClipPoints)
                throw new InvalidOperationException("Rotary clipping exceeds the x86 point budget.");
        }

        internal void AddTrack()
        {
            if (++_tracks > MaxClipTracks)
                throw new InvalidOperationException("Rotary clipping exceeds the x86 track budget.");
        }
    }
}
