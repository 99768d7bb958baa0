/*
 * Immutable per-point output: XY and focus DAC values, requested base focus, field focus delta,
 * height mapping details, and saturation and calibration flags.
 */
namespace TELVIBEX.Interaction.Tools.Laser;

public readonly record struct DynamicFocusPointResult(
    short XDac,
    short YDac,
    short BaseFocusDac,
    long RequestedBaseFocusDac,
    int FieldFocusDeltaDac,
    short FinalFocusDac,
    double DesignZMm,
    DynamicFocusHeightMappingKind HeightMappingKind,
    bool HeightWasClamped,
    bool FocusWasSaturated,
    bool HasPlaneFocusCalibration);
