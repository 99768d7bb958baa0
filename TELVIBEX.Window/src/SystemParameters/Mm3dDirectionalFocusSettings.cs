/*
 * Plain data holders for the 3D calibration wizard: directional focus pattern settings, a
 * per-plane focus draft, stored directional focus results, a saved XY measurement history, and a
 * tuning range for an S parameter. None of them contain logic or validation, so any range checks
 * happen wherever they are filled or read.
 */
using System.Windows.Input;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal sealed class Mm3dDirectionalFocusSettings
{
    /// <summary>
    /// Four rings, a 90 degree step from a 45 degree start, a 1 mm marker and 0.08 mm fill spacing
    /// until a caller overrides them.
    /// </summary>
    public int RingCount { get; set; } = 4;
    public double AngleStepDegrees { get; set; } = 90;
    public double StartAngleDegrees { get; set; } = 45;
    public double MarkerSizeMm { get; set; } = 1.0;
    public double FillSpacingMm { get; set; } = 0.08;
}

internal sealed class Mm3dPlaneFocusDraft
{
    public Mm3dPlaneFocusMethod Method { get; set; }
    public int RadialRingCount { get; set; }
    /// <summary>
    /// Nullable, so a draft can exist without any directional settings attached.
    /// </summary>
    public Mm3dDirectionalFocusSettings? Directional { get; set; }
    public string Key { get; set; } = "";
    /// <summary>
    /// Rows and Sources start as empty lists, so callers can add items without a null check unless
    /// null is assigned later.
    /// </summary>
    public List<Mm3dWizardMeasurementRow> Rows { get; set; } = [];
    public List<string> Sources { get; set; } = [];
}

internal sealed class Mm3dDirectionalFocusStoredValues
{
    public string? Algorithm { get; set; }
    public string? CorSha256 { get; set; }
    public double AddressSpanMm { get; set; }
    public double K { get; set; }
    public Mm3dDirectionalFocusSettings? Settings { get; set; }
    public double[]? FocusValues { get; set; }
}

internal sealed class Mm3dXyMeasurementHistory
{
    public string? BaselineRevision { get; set; }
    public string? BasisCorSha256 { get; set; }
    /// <summary>
    /// Raw COR bytes stored next to their SHA-256 string.
    /// </summary>
    public byte[]? BasisCor { get; set; }
    public Mm3dWizardMethod Method { get; set; }
    public Mm3dWizardInterpolation Interpolation { get; set; }
    public Mm3dWizardXyInputKind InputKind { get; set; }
    public double FieldMm { get; set; }
    public double K { get; set; }
    public double CalibrationSpanMm { get; set; }
    public int RingCount { get; set; }
    public int GridSize { get; set; }
    public bool DirectProportional { get; set; }
    public bool SparseXyFit { get; set; }
    public bool UsePhotoGridInverse { get; set; }
    public string? VisualInputsJson { get; set; }
    public List<Mm3dWizardMeasurementRow> ProportionalRows { get; set; } = [];
    public List<Mm3dWizardMeasurementRow> GridRows { get; set; } = [];
    public List<string> ProportionalSources { get; set; } = [];
    public List<string> GridSources { get; set; } = [];
}

/// <summary>
/// Nothing here enforces MinimumS &lt;= InitialS &lt;= MaximumS or a positive StepS.
/// </summary>
internal sealed record Mm3dPlaneFocusTuning(
    int InitialS,
    int MinimumS,
    int MaximumS,
    int StepS);
