using System;
using System.Collections.Generic;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Projects an already flattened divide segment from a cylinder surface.
///
/// The split stage owns the real circumference. It retains X as an arc-length
/// coordinate, which is mathematically correct for rotated segment extraction
/// before this point. After extraction there are two coordinates that must not
/// be conflated. The preview and normal XZ path geometry must remain in the local
/// segment arc-length frame, otherwise downstream intent fitting can mistake the
/// intentionally rebased segment for a duplicated half circle and move motion
/// intent arcs to irrelevant sub-pixel X positions. Rotation decomposition needs
/// galvo-frame X as sin(local arc / R) times R. That second mapping is applied
/// only immediately before streaming and never mutates 2D paths or exports.
/// </summary>
public static class RotaryCylindricalProjection
{
    /// <summary>
    /// Largest allowed error, in arc millimetres, between a straight galvo-frame chord and the true
    /// surface position before a source segment is split.
    /// </summary>
    private const double DefaultSurfaceToleranceMm = 0.002;
    /// <summary>
    /// Caps recursion so one source segment becomes at most 2^12 = 4096 projected pieces, whatever
    /// the tolerance.
    /// </summary>
    private const int MaxSubdivisionDepth = 12;

    /// <summary>
    /// Maps a surface arc offset to galvo X. Example: diameter 40 gives R = 20, so an arc of 10 mm
    /// lands at 20 × sin(0.5) ≈ 9.589 mm.
    /// </summary>
    public static double ArcToGalvoX(double arcOffsetMm, double workDiameterMm)
    {
        double radius = ValidateDiameter(workDiameterMm);
        ValidateVisibleArc(arcOffsetMm, radius);
        return radius * Math.Sin(arcOffsetMm / radius);
    }

    /// <summary>
    /// Inverse of ArcToGalvoX. The 1e-9 slack plus the clamp keeps rounding just past R from making
    /// Asin return NaN.
    /// </summary>
    public static double GalvoXToSurfaceArc(double galvoXMm, double workDiameterMm)
    {
        double radius = ValidateDiameter(workDiameterMm);
        if (Math.Abs(galvoXMm) > radius + 1e-9)
            throw new InvalidOperationException(
                $"Galvo X {galvoXMm:F6} mm exceeds the cylinder radius {radius:F6} mm.");
        return radius * Math.Asin(Math.Clamp(galvoXMm / radius, -1.0, 1.0));
    }

    /// <summary>
    /// Destructively projects the supplied segment tracks for streaming only.
    /// The tracks may be the preview-owned copies. This method never reads an
    /// exporter and must not be called on the authoritative source document.
    /// </summary>
    public static void ApplyInPlace(
        IReadOnlyList<LaserTrack> tracks,
        double workDiameterMm,
        double surfaceToleranceMm = DefaultSurfaceToleranceMm)
    {
        if (tracks == null || tracks.Count == 0)
            return;

        double radius = ValidateDiameter(workDiameterMm);
        // A NaN or infinite tolerance falls back to the default. The 1e-6 floor keeps a zero or
        // negative tolerance from forcing every segment to full depth.
        double tolerance = double.IsNaN(surfaceToleranceMm) || double.IsInfinity(surfaceToleranceMm)
            ? DefaultSurfaceToleranceMm
            : Math.Max(1e-6, surfaceToleranceMm);

        // Every point of every track is checked before any track is changed, so an out-of-range
        // arc throws with all tracks still unprojected.
        foreach (LaserTrack track in tracks)
        {
            if (track?.Points == null)
                continue;
            foreach (Pnt point in track.Points)
                ValidateVisibleArc(point.X, radius);
        }

        foreach (LaserTrack track in tracks)
            ApplyTrackInPlace(track, radius, tolerance);
    }

    private static void ApplyTrackInPlace(LaserTrack track, double radius, double tolerance)
    {
        if (track?.Points == null || track.Points.Count == 0)
            return;

        List<Pnt> original = track.Points;
        bool hasPerPointPower = track.IsPointCloud ||
                                 track.IsDotMode ||
                                 track.PointGrayscales?.Count == original.Count;
        // Per-point power lists are index-aligned with Points, so inserting points would misalign
        // them. These tracks are only remapped point by point, and fewer than two points have no
        // segment to split.
        if (original.Count < 2 || hasPerPointPower)
        {
            for (int i = 0; i < original.Count; i++)
                original[i] = Project(original[i], radius);
            return;
        }

        var projected = new List<Pnt>(original.Count);
        // Holds the projected index of each source point, which is the endpoint appended for that
        // point's incoming segment.
        var sourceToProjected = new int[original.Count];
        projected.Add(Project(original[0], radius));
        sourceToProjected[0] = 0;

        // Subdivide every meaningful source segment, even when both endpoints
        // are near the same radial divergence. The arithmetic midpoint of X and
        // Y typically underestimates the maximum projected error of the middle
        // of the circular arc. Testing exact quarters catches those cases
        // without invoking OCCT or exporter code on already chunked geometry.
        for (int i = 1; i < original.Count; i++)
        {
            AppendProjectedSegment(original[i - 1], original[i], radius, tolerance, 0, projected);
            sourceToProjected[i] = projected.Count - 1;
        }

        // Snaps the closing point onto the first projected point, so a closed track that ended
        // within 1e-12 of its start closes exactly.
        if (track.IsClosed && projected.Count > 1 && IsSamePoint(original[0], original[original.Count - 1]))
            projected[projected.Count - 1] = projected[0];

        // Subdivision changes array indices, so remap explicit geometry anchors
        // built during boolean tool placement before replacing the point list.
        track.AnchorIndices = RemapPointIndices(track.AnchorIndices, sourceToProjected);
        track.CornerIndices = RemapPointIndices(track.CornerIndices, sourceToProjected);

        track.Points = projected;
    }

    /// <summary>
    /// A null set stays null. Indices outside the source point range are dropped.
    /// </summary>
    private static HashSet<int>? RemapPointIndices(
        HashSet<int>? source,
        IReadOnlyList<int> sourceIndexToProjected)
    {
        if (source == null)
            return null;

        var remapped = new HashSet<int>();
        foreach (int index in source)
        {
            if (index >= 0 && index < sourceIndexToProjected.Count)
                remapped.Add(sourceIndexToProjected[index]);
        }
        return remapped;
    }

    private static void AppendProjectedSegment(
        Pnt sourceStart,
        Pnt sourceEnd,
        double radius,
        double tolerance,
        int depth,
        List<Pnt> output)
    {
        // Only the end point is appended. The start is already the last entry of output, so
        // consecutive segments share points without duplicates.
        Pnt projectedEnd = Project(sourceEnd, radius);
        if (depth >= MaxSubdivisionDepth || !NeedsSubdivision(sourceStart, sourceEnd, radius, tolerance))
        {
            output.Add(projectedEnd);
            return;
        }

        // The split is taken in the arc frame, so each half is again a straight source segment
        // tested on its own.
        Pnt middle = Interpolate(sourceStart, sourceEnd, 0.5);
        AppendProjectedSegment(sourceStart, middle, radius, tolerance, depth + 1, output);
        AppendProjectedSegment(middle, sourceEnd, radius, tolerance, depth + 1, output);
    }

    private static bool NeedsSubdivision(Pnt a, Pnt b, double radius, double tolerance)
    {
        // With Y and Z fixed the segment lies along X. The sine mapping is monotonic on the
        // visible range, so the projected chord covers it with no error.
        if (Math.Abs(b.Y - a.Y) < 1e-12 && Math.Abs(b.Z - a.Z) < 1e-12)
            return false;

        // X is still the local surface development coordinate at this stage.
        // Convert that coordinate to the galvo plane for the interpolation test
        // as well. Testing only source X would be too optimistic near pi/2.
        double projectedA = radius * Math.Sin(a.X / radius);
        double projectedB = radius * Math.Sin(b.X / radius);
        double maximumError = 0.0;
        // Each galvo-frame chord point is mapped back to arc length and compared with the true arc
        // position at the same fraction.
        foreach (double t in new double[] { 0.25, 0.50, 0.75 })
        {
            double midpointGalvoX = projectedA + (projectedB - projectedA) * t;
            double midpointMappedX = radius * Math.Asin(Math.Clamp(midpointGalvoX / radius, -1.0, 1.0));
            double actualMappedX = a.X + (b.X - a.X) * t;
            maximumError = Math.Max(maximumError, Math.Abs(midpointMappedX - actualMappedX));
        }
        return maximumError > tolerance;
    }

    private static Pnt Project(Pnt point, double radius)
        => new(radius * Math.Sin(point.X / radius), point.Y, point.Z);

    private static Pnt Interpolate(Pnt a, Pnt b, double t)
        => new(
            a.X + (b.X - a.X) * t,
            a.Y + (b.Y - a.Y) * t,
            a.Z + (b.Z - a.Z) * t);

    private static bool IsSamePoint(Pnt a, Pnt b)
        => Math.Abs(a.X - b.X) < 1e-12 && Math.Abs(a.Y - b.Y) < 1e-12 && Math.Abs(a.Z - b.Z) < 1e-12;

    private static double ValidateDiameter(double workDiameterMm)
    {
        if (double.IsNaN(workDiameterMm) || double.IsInfinity(workDiameterMm) || workDiameterMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(workDiameterMm), "Work diameter must be greater than zero.");
        return workDiameterMm / 2.0;
    }

    private static void ValidateVisibleArc(double arcOffsetMm, double radius)
    {
        // A quarter circumference either side of the galvo centre is where sin reaches ±1. Beyond
        // it the mapping folds back. With R = 20 the limit is ±31.416 mm.
        double maximumHalfCylinderArc = Math.PI * radius / 2.0;
        if (Math.Abs(arcOffsetMm) > maximumHalfCylinderArc + 1e-9)
            throw new InvalidOperationException(
                $"Rotary segment arc offset {arcOffsetMm:F6} mm exceeds the visible half-cylinder range " +
                $"(+/-{maximumHalfCylinderArc:F6} mm). Reduce the split size.");
    }
}
