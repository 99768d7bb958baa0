using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

public sealed class ReliefSliceOptions
{
    public double FieldMm = 120;
    public double SpotSizeMm = 0.05;
    public double HatchMm = 0.05;
    public double AngleIncDeg = 90;
    public bool ContourEnabled = true;
    public bool CleaningContourEnabled = true;
    /// <summary>
    /// SliceCore sets this to the requested layer count, or to int.MaxValue when slicing by layer
    /// height.
    /// </summary>
    public int MaxLayers = 200;
    public double MarkSpeed = 1000;
    public double FrameMarginMm = 2;
    public double FrameCenterXMm = double.NaN;
    public double FrameCenterYMm = double.NaN;
    /// <summary>
    /// NaN leaves the stock extent to the mesh in ReliefSliceSource.Capture. There a finite top
    /// replaces the mesh top, while a finite bottom can only lower the mesh bottom.
    /// </summary>
    public double StockTopZMm = double.NaN;
    public double StockBottomZMm = double.NaN;
    public bool CleaningAutoSize = true;
    public double CleaningAngleDeg = 137;
    public ReliefFrameShape CleaningShape = ReliefFrameShape.Circle;
    public ReliefProcessingProgram Program = ReliefProcessingProgram.Legacy;
    public int SourceSlot;
    public ReliefProcessingRun? ProcessingRun;
    public double LayerHeightMm = 2;
    public int LayerStart;
    public bool HonorWorldXY;
    public int LayerEnd = int.MaxValue;
    public int LayerStrideN = 1;
    // Optional explicit Z endpoints. When BOTH are set (finite) they override
    // LayerStart/LayerEnd/LayerStrideN: the layer count becomes
    // ceil(|Z_end-Z_start|/LayerHeightMm) and plane i sits at
    // Z_start + sign(Z_end-Z_start)*i*LayerHeightMm, so R is the true stack
    // height and the last plane lands on Z_end (not interval*stride from
    // Z_start). Null/NaN keeps the legacy strided-range behaviour.
    public double ZStartMm = double.NaN;
    public double ZEndMm = double.NaN;
    public double FitFraction;
    public double Angle0Deg;
    public ReliefFillPattern FillPattern;
    public double AutoConnectMm;
    public double DotPitchMm = 0.1;
    public double DotDurationMs = 0.2;
    public int DotOrderMode = 3;
    public int DotSeed = 12345;
    public double DotScanSpeedMmPerS = 2000;
    public bool DotFill;
    public bool DotSurfaceOnly;
    // Continuous-motion dot scan for stone relief (flat per-plane Z). The
    // laser still fires the pitch grid, but the head scans the footprint
    // snake-corner-to-corner at DotScanSpeedMmPerS without ever stopping at a
    // dot. Off -> the existing per-dot path.
    public bool DotScanContinuous;
    public bool Relief;
    public double[][] CustomStockContours;
    public ReliefSlicer.CustomPathCache CustomPaths;
    public ReliefFrameShape FrameShape;
    public double FrameRadiusMm;
    public double FrameRectHalfXMm;
    public double FrameRectHalfYMm;
    public int CleaningEveryNLayers;

    // Merged-plane cleaning: when set, the per-layer cleaning pass is NOT
    // streamed into its own plane (which would open a normal-motion gap that
    // breaks the previous scan's LaserOnPoint stroke and leaves a tapped
    // blind dot per layer). The merge step lifts it onto the preceding
    // engraving plane via ScanEmitTransform.LiftCleaningOntoPreviousPlane,
    // so the under-head fire consumes the scan stroke sub-millimetres away.
    // Set ONLY by the dot-scan-continuous relief directive; all other callers
    // leave it false and are byte-for-byte unchanged.
    internal bool DeferCleaningToMergedPlane;
    public bool CleaningWholeArea;
    public double CleaningRadiusMm;
    public double CleaningHatchMm;
    public Action<int,int> Progress;
    public bool BottomUp;

    /// <summary>
    /// Shallow copy: the arrays, CustomPaths, ProcessingRun and the Progress delegate stay shared
    /// with the original, so replace them on the copy before changing them.
    /// </summary>
    public ReliefSliceOptions Copy() => (ReliefSliceOptions)MemberwiseClone();
}

public sealed class ReliefLayer
{
    public int Index;
    // 1-based sequential output layer index (filled in by stacking across the
    // regions, in (region,z) generation order so a data file's planes ascend
    // 1..N exactly). -1 = not yet assigned (single-region relief consumers and
    // the marked-plane reconstruction tolerate it; the multi-region export path
    // always back-fills it before write-out).
    public int OutputIndex = -1;
    public double ZMm;
    public double? WorldZMm;
    // MergeLikeRun/RemoveInvalid walk the whole flat ordered list and merge
    // every aligned single-track layer in it across region plane blocks
    // (per the design doc the directive is one continuous Z run over the
    // ordered display list, region-agnostic). To keep two polishing regions
    // that legitimately share a Z as DISTINCT planes rather than one merged
    // double-lit contour, each region's plane block is tagged and
    // layers only merge when they share a Polishing object.
    //   PolishingObjectId == Guid.Empty -> legacy crop-box relief (no polishing
    //     parent): one implicit block, merge freely.
    //   PolishingName == null -> the slicer's own single polishing source (no
    //     per-layer region), e.g. STL: one implicit block, merge freely.
    // Read by ReliefLayerMerge.CanMerge; the GCode content therefore stays
    // byte-identical to the legacy no-tag path when neither is set.
    public Guid PolishingObjectId;
    public string PolishingName;
    public List<LaserTrack> Tracks = [];
    internal Action<ReliefLayer> AppendCleaning;
}

/// <summary>
/// Non-finite or negative averages are stored as 0, so EstimatePointCount never sees NaN or a
/// negative length.
/// </summary>
public readonly struct ReliefContourEstimate(double averageLengthMm, double averageSegmentCount)
{
    public double AverageLengthMm { get; } = double.IsFinite(averageLengthMm)
        ? Math.Max(0, averageLengthMm) : 0;
    public double AverageSegmentCount { get; } = double.IsFinite(averageSegmentCount)
        ? Math.Max(0, averageSegmentCount) : 0;

    /// <summary>
    /// Points are length/spacing plus half a point per segment, rounded up. 10 mm at 0.5 mm spacing
    /// with 3 segments gives 20 + 1.5 = 21.5, so 22. An unusable spacing or a near-zero length
    /// gives 0.
    /// </summary>
    public long EstimatePointCount(double maxSpacingMm)
    {
        if (!double.IsFinite(maxSpacingMm) || maxSpacingMm <= 1e-9 || AverageLengthMm <= 1e-12)
        {
            return 0;
        }

        double estimate = AverageLengthMm / maxSpacingMm + AverageSegmentCount * 0.5;
        // Saturate instead of casting, because a double at or above 2^63 does not fit in a long.
        if (!double.IsFinite(estimate) || estimate >= long.MaxValue)
        {
            return long.MaxValue;
        }

        // Any positive estimate rounds up to at least one point.
        return Math.Max(1, (long)Math.Ceiling(estimate));
    }
}
