/*
 * Converts panel requests into the core option objects for slicing and marking, through three
 * independent static conversions with no shared state. The photo conversion fixes a single pass at
 * the current Z with no settle time or refraction correction. It carries over only the field size,
 * pen, laser override, focus and optical settings. The slice and mark conversions copy the relief
 * request field by field. A dot-fill request forces the legacy program, the current-plane optical
 * height mode and a captured frozen parameter snapshot when none is supplied. Laser override
 * values reach the mark options only when the override flag is set and each value passes a finite
 * range check.
 */
using System;
using TELVIBEX.Core.Relief;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Pure mapping from the panel's full <see cref="ReliefMarkRequest"/> to the core
/// generation inputs. Kept free of WPF/VM types so it is unit-testable: if this ever
/// diverges from what Mark executes, the user could preview one thing and engrave another.
/// </summary>
public static class ReliefRequestMapper
{
    /// <summary>Mark option set for photo engraving.</summary>
    public static ReliefMarkOptions ToPhotoMarkOptions(PhotoEngravingRequest req)
    {
        // Only the photo conversion rejects a null request here.
        ArgumentNullException.ThrowIfNull(req);
        // Fixed photo settings: every layer counts as a move step, there is one pass, no return,
        // zero workpiece height and no Z pre-positioning.
        ReliefMarkOptions options = new()
        {
            MoveEveryNLayers = 1,
            PassesPerLayer = 1,
            ReturnToStart = false,
            FieldSizeMm = req.FieldMm,
            WorkpieceHeightMm = 0d,
            PrePositionZ = false,
            MarkAtCurrentZ = true,
            ZSettleMs = 0,
            ZRefractionIndex = 1d,
            EngravePen = req.EngravePen,
            OverrideLaserParams = req.OverrideLaserParams,
            FocusDrive = req.FocusDrive,
            OpticalAnchorHeightMm = req.OpticalAnchorHeightMm,
            ExpectedOpticalIdentity = req.ExpectedOpticalIdentity,
        };
        // The mechanical start check is cleared, so photo marking has no expected start position.
        options.ExpectedMechanicalStartMm = null;
        return options;
    }

    /// <summary>
    /// Slicing options taken from the request. Dot-fill requests always use the legacy processing program.
    /// </summary>
    public static ReliefSliceOptions ToSliceOptions(ReliefMarkRequest req)
    {
        // FitFraction is always 0. FrameMarginMm is max(1, 2 × hatch): hatch 0.3 gives 1 mm, and
        // hatch 0.8 gives 1.6 mm.
        return new ReliefSliceOptions
        {
            Program = req.DotFill ? ReliefProcessingProgram.Legacy : req.Program,
            SourceSlot = req.SourceSlot,
            DeferCleaningToMergedPlane = req.DeferOrdinaryCleaning,
            LayerHeightMm = req.LayerHeightMm,
            FitFraction = 0d,
            SpotSizeMm = req.SpotSizeMm,
            HatchMm = req.HatchMm,
            Angle0Deg = req.Angle0Deg,
            AngleIncDeg = req.AngleIncDeg,
            FillPattern = req.FillPattern,
            ContourEnabled = req.ContourEnabled,
            CleaningContourEnabled = req.CleaningContourEnabled,
            CustomStockContours = req.CustomStockContours,
            AutoConnectMm = req.AutoConnectMm,
            Relief = req.Relief,
            MaxLayers = req.MaxLayers,
            MarkSpeed = req.SpeedMmPerS,
            FrameMarginMm = Math.Max(1d, req.HatchMm * 2d),
            CleaningEveryNLayers = req.CleaningEveryNLayers,
            CleaningAutoSize = req.CleaningAutoSize,
            CleaningWholeArea = req.CleaningWholeArea,
            CleaningAngleDeg = req.CleaningAngleDeg,
            CleaningShape = req.CleaningShape,
            CleaningRadiusMm = req.CleaningRadiusMm,
            CleaningHatchMm = req.CleaningHatchMm,
            LayerStart = req.LayerStart,
            LayerEnd = req.LayerEnd,
            FrameShape = req.FrameShape,
            FrameRadiusMm = req.FrameRadiusMm,
            FrameRectHalfXMm = req.FrameRectHalfXMm,
            FrameRectHalfYMm = req.FrameRectHalfYMm,
            FrameCenterXMm = req.FrameCenterXMm,
            FrameCenterYMm = req.FrameCenterYMm,
            StockTopZMm = req.StockTopZMm,
            StockBottomZMm = req.StockBottomZMm,
            ZStartMm = req.ZStartMm,
            ZEndMm = req.ZEndMm,
            DotFill = req.DotFill,
            DotPitchMm = req.DotPitchMm,
            DotDurationMs = req.DotDurationMs,
            DotSurfaceOnly = req.DotSurfaceOnly,
            DotOrderMode = req.DotOrderMode,
            DotScanContinuous = req.DotScanContinuous,
            DotScanSpeedMmPerS = req.DotScanSpeedMmPerS,
            BottomUp = req.BottomUp,
        };
    }

    /// <summary>Full mark options for the mark stage (mount moving uses these).</summary>
    public static ReliefMarkOptions ToMarkOptions(ReliefMarkRequest req)
    {
        // Motion, pass and delay settings are copied as given; the progress estimator's ramped
        // delay uses the same two inter-layer delay fields.
        ReliefMarkOptions options = new()
        {
            MoveEveryNLayers = req.MoveEveryNLayers,
            MechanicalZStepMode = req.MechanicalZStepMode,
            MechanicalZStepMm = req.MechanicalZStepMm,
            ReturnToStart = req.ReturnToStart,
            FieldSizeMm = req.FieldMm,
            WorkpieceHeightMm = req.WorkpieceHeightMm,
            PrePositionZ = req.PrePositionZ,
            MarkAtCurrentZ = req.MarkAtCurrentZ,
            PassesPerLayer = req.PassesPerLayer,
            InterLayerDelayMs = req.InterLayerDelayMs,
            InterLayerDelayTopMs = req.InterLayerDelayTopMs,
            ZSettleMs = req.ZSettleMs,
            ParkBetweenLayers = req.ParkBetweenLayers,
        };
        // The refraction index is copied unchanged, whereas the photo conversion fixes it at 1.
        options.ZRefractionIndex = req.ZRefractionIndex;
        // Dot-fill requests without a frozen snapshot capture one from the request.
        options.FrozenProcessParameters = req.FrozenProcessParameters
            ?? (req.DotFill ? ReliefFrozenProcessParameters.Capture(req) : null);
        // Cleaning parameters and the source body are copied without validation.
        options.CleaningPowerPercent = req.CleaningPowerPercent;
        options.CleaningSpeedMmPerS = req.CleaningSpeedMmPerS;
        options.CleaningFreqKHz = req.CleaningFreqKHz;
        options.CleaningPasses = req.CleaningPasses;
        options.SourceBody = req.SourceBody;

        options.EngravePen = req.EngravePen;
        options.CleaningPen = req.CleaningPen;
        options.DotCloud = req.DotCloud;
        options.ExpectedMechanicalStartMm = req.ExpectedMechanicalStartMm;
        options.FocusDrive = req.FocusDrive;
        // Dot-fill ignores the requested optical height mode.
        options.OpticalHeightMode = req.DotFill ? ReliefOpticalHeightMode.CurrentPlane : req.OpticalHeightMode;
        options.OpticalAnchorHeightMm = req.OpticalAnchorHeightMm;
        options.ExpectedOpticalIdentity = req.ExpectedOpticalIdentity;
        options.OverrideLaserParams = req.OverrideLaserParams;
        // Kept only when the override flag is set and the width is finite and non-negative. For
        // example, 0 is kept, while −1 or NaN becomes null.
        options.PulseWidthUsOverride = (req.OverrideLaserParams
            && req.PulseWidthUs is double pulseWidth
            && pulseWidth >= 0d
            && double.IsFinite(pulseWidth)) ? pulseWidth : null;
        // Jump speed must be strictly positive, but the jump delays may be zero.
        options.DotJumpSpeedMmPerS = req.OverrideLaserParams ? PositiveOrNull(req.DotJumpSpeedMmPerS) : null;
        options.DotJumpDelayUs = req.OverrideLaserParams ? NonNegativeOrNull(req.DotJumpDelayUs) : null;
        options.DotJumpDistanceDelayUsPerMm = req.OverrideLaserParams ? NonNegativeOrNull(req.DotJumpDistanceDelayUsPerMm) : null;
        return options;
    }

    /// <summary>
    /// Null, NaN, infinite, zero and negative values all map to null.
    /// </summary>
    private static double? PositiveOrNull(double? value)
        => value is { } finite && double.IsFinite(finite) && finite > 0d ? finite : null;

    /// <summary>
    /// Zero passes; null, NaN, infinite and negative values map to null.
    /// </summary>
    private static double? NonNegativeOrNull(double? value)
        => value is { } finite && double.IsFinite(finite) && finite >= 0d ? finite : null;
}
