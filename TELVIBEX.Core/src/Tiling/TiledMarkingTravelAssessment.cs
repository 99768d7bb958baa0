/*
 * Checks whether a plan's table moves fit a configured stage travel range. It keeps the configured
 * limits, the plan's required table box and the artwork area reachable within the limits. Evaluate
 * converts the table limits back through the plan's table mapping and widens them by half a field.
 * It also counts how many columns and rows the travel allows at the plan's pitch. Width-only and
 * position-based fit checks are derived from these boxes.
 */
using System;

namespace TELVIBEX.Core.Tiling;

public sealed class TiledMarkingTravelAssessment
{
    public TiledMarkingBounds ConfiguredTableBounds { get; }
    public TiledMarkingBounds RequiredTableBounds { get; }
    public TiledMarkingBounds ConfiguredFieldBounds { get; }
    public double RequiredTravelX => RequiredTableBounds.Width;
    public double RequiredTravelY => RequiredTableBounds.Height;
    public double AvailableTravelX => ConfiguredTableBounds.Width;
    public double AvailableTravelY => ConfiguredTableBounds.Height;
    /// <summary>
    /// Compares travel lengths only, so it can pass even when FitsConfiguredLimits fails because
    /// the required range is shifted.
    /// </summary>
    public bool HasSufficientTravel => RequiredTravelX <= AvailableTravelX && RequiredTravelY <= AvailableTravelY;
    public bool FitsConfiguredLimits => RequiredTableBounds.MinX >= ConfiguredTableBounds.MinX && RequiredTableBounds.MaxX <= ConfiguredTableBounds.MaxX && RequiredTableBounds.MinY >= ConfiguredTableBounds.MinY && RequiredTableBounds.MaxY <= ConfiguredTableBounds.MaxY;
    public int MaximumColumns { get; }
    public int MaximumRows { get; }
    public bool HardwareReachVerified => false;

    private TiledMarkingTravelAssessment(TiledMarkingBounds configuredTableBounds, TiledMarkingBounds requiredTableBounds, TiledMarkingBounds configuredFieldBounds, int maximumColumns, int maximumRows)
    {
        ConfiguredTableBounds = configuredTableBounds;
        RequiredTableBounds = requiredTableBounds;
        ConfiguredFieldBounds = configuredFieldBounds;
        MaximumColumns = maximumColumns;
        MaximumRows = maximumRows;
    }

    internal static TiledMarkingTravelAssessment Evaluate(TiledMarkingPlan plan, double minimumX, double maximumX, double minimumY, double maximumY)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ValidateRange(minimumX, maximumX);
        ValidateRange(minimumY, maximumY);
        var configured = new TiledMarkingBounds(minimumX, minimumY, maximumX, maximumY);
        // Inverts the planner's table mapping (artwork = reference + (table − origin) / direction)
        // to find the tile centers the travel limits allow. A zero direction produces a non-finite
        // value and throws below.
        double side1 = plan.TableReferenceX + (minimumX - plan.TableOriginX) / plan.TableDirectionX;
        double side2 = plan.TableReferenceX + (maximumX - plan.TableOriginX) / plan.TableDirectionX;
        double side3 = plan.TableReferenceY + (minimumY - plan.TableOriginY) / plan.TableDirectionY;
        double side4 = plan.TableReferenceY + (maximumY - plan.TableOriginY) / plan.TableDirectionY;
        // Min/Max handles negative directions, and adding half a field turns the tile-center range
        // into the area those fields cover.
        var fieldBounds = new TiledMarkingBounds(Math.Min(side1, side2) - plan.TileWidthMm / 2.0, Math.Min(side3, side4) - plan.TileHeightMm / 2.0, Math.Max(side1, side2) + plan.TileWidthMm / 2.0, Math.Max(side3, side4) + plan.TileHeightMm / 2.0);
        if (!double.IsFinite(fieldBounds.MinX) || !double.IsFinite(fieldBounds.MinY) || !double.IsFinite(fieldBounds.MaxX) || !double.IsFinite(fieldBounds.MaxY) || !double.IsFinite(fieldBounds.Width) || !double.IsFinite(fieldBounds.Height)) throw new ArgumentException("平台行程与分图基准无法转换为有效坐标。");
        return new TiledMarkingTravelAssessment(configured, plan.TableTargetBounds, fieldBounds, Capacity(configured.Width, plan.TilePitchX), Capacity(configured.Height, plan.TilePitchY));
    }

    private static void ValidateRange(double minimum, double maximum)
    {
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum >= maximum || !double.IsFinite(maximum - minimum)) throw new ArgumentException("平台行程上下限必须有效，且下限小于上限。");
    }

    /// <summary>
    /// With a center at each end of the span, the count is floor(span/pitch) + 1, capped at
    /// int.MaxValue. For example, span 300 and pitch 95 give 4.
    /// </summary>
    private static int Capacity(double span, double pitch) => (int)Math.Min(int.MaxValue, Math.Floor(span / pitch) + 1);
}
