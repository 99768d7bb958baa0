using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Turning-angle tests that decide corner dwell and which vertices simplification must keep.
/// </summary>
public static class CornerDetection
{
    private const double AngleComparisonEpsilonRadians = 1e-12;

    /// <summary>Default turning-angle threshold (deg) for corner detection.</summary>
    public const double DefaultAngleThresholdDeg = 45.0;

    /// <summary>
    /// Returns true if vertex at index <paramref name="i"/> should receive polyDelay dwell.
    /// Either it was explicitly marked by the source,
    /// or its turning angle (π − angle between incoming and outgoing segments) exceeds the threshold.
    /// </summary>
    public static bool IsCorner(
        System.Collections.Generic.HashSet<int>? cornerIndices,
        System.Collections.Generic.IReadOnlyList<Pnt> pts,
        int i,
        double angleThresholdDeg = DefaultAngleThresholdDeg)
    {
        // Endpoints are never corners here. Closed-track seams go through IsClosedSeamCorner.
        if (pts is null || i <= 0 || i >= pts.Count - 1) return false;
        if (cornerIndices is not null && cornerIndices.Contains(i)) return true;

        double thresholdRad = angleThresholdDeg * Math.PI / 180.0;
        // Strictly greater than the threshold: a turn of exactly 45° is not a corner, while a
        // right-angle turn (90°) is.
        return TryGetTurnAngleRadians(pts, i, out double turn) && turn > thresholdRad + AngleComparisonEpsilonRadians;
    }

    /// <summary>
    /// Returns true if the vertex at index <paramref name="i"/>
    /// is a protected geometry vertex that downstream optimization
    /// must NOT collapse away.
    /// <para>
    /// A vertex is preserved when EITHER (a) it is marked
    /// as an anchor or (b) its turning angle exceeds 45° (0.7853981633974483 rad).
    /// </para>
    /// </summary>
    public static bool ShouldPreserveGeometryVertex(
        System.Collections.Generic.HashSet<int>? anchorIndices,
        System.Collections.Generic.IReadOnlyList<Pnt> pts,
        int i)
    {
        // Same rule as IsCorner, but the 45° threshold cannot be changed.
        if (pts is null || i <= 0 || i >= pts.Count - 1) return false;
        if (anchorIndices is not null && anchorIndices.Contains(i)) return true;

        double angleMin45 = 0.7853981633974483;
        return TryGetTurnAngleRadians(pts, i, out double turn) && turn > angleMin45 + AngleComparisonEpsilonRadians;
    }

    /// <summary>
    /// Returns true if the wrap vertex of a closed track (last index == first geometric vertex)
    /// should be treated as a corner for polyDelay dwell. The wrap vertex lives at index 0 / last;
    /// the regular <see cref="IsCorner"/> skips both endpoints, so callers handling closed tracks
    /// must invoke this method at the i == 0 and i == pts.Count - 1 sites.
    /// </summary>
    public static bool IsClosedSeamCorner(
        System.Collections.Generic.HashSet<int>? cornerIndices,
        System.Collections.Generic.IReadOnlyList<Pnt> pts,
        double angleThresholdDeg = DefaultAngleThresholdDeg)
    {
        // The seam geometry is checked first, so indices 0 or last count only on a track whose
        // last point coincides with its first.
        if (!TryGetClosedSeamTurnAngleRadians(pts, out double turn)) return false;

        int last = pts.Count - 1;
        if (cornerIndices is not null && (cornerIndices.Contains(0) || cornerIndices.Contains(last))) return true;

        double thresholdRad = angleThresholdDeg * Math.PI / 180.0;
        return turn > thresholdRad + AngleComparisonEpsilonRadians;
    }

    /// <summary>
    /// Returns true when the closed wrap-vertex turn exceeds the same 45° geometry
    /// protection applied to interior vertices.
    /// </summary>
    public static bool ShouldPreserveClosedSeam(
        System.Collections.Generic.HashSet<int>? anchorIndices,
        System.Collections.Generic.IReadOnlyList<Pnt> pts)
    {
        if (!TryGetClosedSeamTurnAngleRadians(pts, out double turn)) return false;

        int last = pts.Count - 1;
        if (anchorIndices is not null && (anchorIndices.Contains(0) || anchorIndices.Contains(last))) return true;

        // 45° = 0.7853981633974483 rad (same threshold as interior PreserveGeometry).
        const double AngleMin45 = 0.7853981633974483;
        return turn > AngleMin45 + AngleComparisonEpsilonRadians;
    }

    public static bool TryGetTurnAngleRadians(
        System.Collections.Generic.IReadOnlyList<Pnt> pts,
        int i,
        out double angleRadians)
    {
        angleRadians = 0.0;
        if (pts is null || i <= 0 || i >= pts.Count - 1) return false;

        return TryGetTurnAngleRadians(pts[i - 1], pts[i], pts[i + 1], out angleRadians);
    }

    public static bool TryGetClosedSeamTurnAngleRadians(
        System.Collections.Generic.IReadOnlyList<Pnt> pts,
        out double angleRadians)
    {
        angleRadians = 0.0;
        // A closed triangle already needs four points, because the first point is repeated at the
        // end.
        if (pts is null || pts.Count < 4) return false;

        int last = pts.Count - 1;
        double closeDx = pts[last].X - pts[0].X;
        double closeDy = pts[last].Y - pts[0].Y;
        // Endpoints must coincide to within 1e-9 mm.
        if (closeDx * closeDx + closeDy * closeDy > 1e-18) return false;

        // The duplicated last point is skipped, so the seam turn runs last-1 → 0 → 1.
        return TryGetTurnAngleRadians(pts[last - 1], pts[0], pts[1], out angleRadians);
    }

    /// <summary>
    /// Turn angle is 0 for straight on and π for a full reversal. It returns false when either
    /// segment is shorter than 1e-9.
    /// </summary>
    private static bool TryGetTurnAngleRadians(Pnt previous, Pnt current, Pnt next, out double angleRadians)
    {
        angleRadians = 0.0;

        double inDx = current.X - previous.X, inDy = current.Y - previous.Y;
        double outDx = next.X - current.X, outDy = next.Y - current.Y;
        double inLen = Math.Sqrt(inDx * inDx + inDy * inDy);
        double outLen = Math.Sqrt(outDx * outDx + outDy * outDy);
        if (inLen < 1e-9 || outLen < 1e-9) return false;

        double cos = (inDx * outDx + inDy * outDy) / (inLen * outLen);
        // Clamping keeps rounding just outside [-1, 1] from making Acos return NaN.
        cos = Math.Max(-1.0, Math.Min(1.0, cos));
        angleRadians = Math.Acos(cos);
        return true;
    }
}
