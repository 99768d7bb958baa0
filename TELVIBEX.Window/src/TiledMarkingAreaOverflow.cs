/*
 * Measures how far a tiled marking plan's bounds extend past the device bounds on each side and
 * turns the result into localized title and detail text. Create computes four signed differences,
 * and the constructor clamps and rounds each one, so IsOutside, Title and Details only ever see
 * zero or a positive distance.
 */
using TELVIBEX.Core.Tiling;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Distance by which the actual laser envelope exceeds the drawing border.
/// Distances are normalized to absent or at least one micrometre.
/// </summary>
internal sealed class TiledMarkingAreaOverflow
{
    private static readonly TiledMarkingAreaOverflow Empty = new(false, 0, 0, 0, 0);
    private readonly bool _workpiece;

    internal double Left { get; }
    internal double Right { get; }
    internal double Top { get; }
    internal double Bottom { get; }
    internal bool IsOutside => Left > 0 || Right > 0 || Top > 0 || Bottom > 0;
    internal string Title => IsOutside ? TilingText.T(
        _workpiece ? "DeviceAreaWorkpieceOutside" : "DeviceAreaArtworkOutside") : "";
    internal string Details
    {
        get
        {
            if (!IsOutside) return "";
            var parts = new List<string>(4);
            if (Left > 0) parts.Add(TilingText.F("DeviceAreaOverflowLeft", Left));
            if (Right > 0) parts.Add(TilingText.F("DeviceAreaOverflowRight", Right));
            if (Top > 0) parts.Add(TilingText.F("DeviceAreaOverflowTop", Top));
            if (Bottom > 0) parts.Add(TilingText.F("DeviceAreaOverflowBottom", Bottom));
            return string.Join(" · ", parts);
        }
    }

    private TiledMarkingAreaOverflow(bool workpiece, double left, double right, double top, double bottom)
    {
        _workpiece = workpiece;
        Left = Distance(left); Right = Distance(right); Top = Distance(top); Bottom = Distance(bottom);
    }

    /// <summary>
    /// Values at or below 0.000001, and NaN or infinities, become 0. Other values are rounded to
    /// three decimals with a floor of 0.001, so 0.0004 yields 0.001 and 2.3456 yields 2.346.
    /// </summary>
    private static double Distance(double value) =>
        value <= 0.000_001 || !double.IsFinite(value)
            ? 0 : Math.Max(0.001, Math.Round(value, 3, MidpointRounding.AwayFromZero));

    internal static TiledMarkingAreaOverflow Create(TiledMarkingPlan plan, TiledMarkingBounds? deviceBounds)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Returns Empty when the device bounds are missing or when the plan has neither fixed
        // workpiece bounds nor any source points.
        if (deviceBounds is not { } device
            || !(plan.HasFixedWorkpieceBounds || plan.SourcePointCount != 0L))
            return Empty;
        TiledMarkingBounds drawing = plan.Bounds;
        // Each argument is positive only where the drawing lies beyond a device edge; top compares
        // maximum Y and bottom compares minimum Y.
        return new TiledMarkingAreaOverflow(
            plan.HasFixedWorkpieceBounds,
            device.MinX - drawing.MinX,
            drawing.MaxX - device.MaxX,
            drawing.MaxY - device.MaxY,
            device.MinY - drawing.MinY);
    }
}
