/*
 * Holds the whole editable state of a multi-stage 3D calibration wizard as one mutable object:
 * method and input choices, field and height ranges, focus search settings, progress flags and the
 * measurement rows of each stage. It carries no logic of its own and is serialized as JSON through
 * the source-generated context declared after it, which also registers the trial settings type for
 * use on its own. Many properties are left out of the output when they are null or equal to their
 * type's default, which keeps snapshots small; on reading, any absent property keeps the
 * initializer value set here. The context accepts NaN and infinity as named literals, so
 * non-finite doubles can be written and read back instead of making serialization throw.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The parameterless constructor applies every initializer below, and deserialization then
/// overwrites only the properties present in the JSON.
/// </summary>
internal sealed class Mm3dCalibrationWizardState
{
    public string BaselineRevision { get; set; } = "3dmm-production-v2.703";
    public string BaseFilePath { get; set; } = "";
    public bool ResetBase { get; set; }
    public int GcdZOffset { get; set; }
    public int Revision { get; set; } = 1;
    /// <summary>
    /// Starts empty, so a newly created state has no stage marked as completed.
    /// </summary>
    public List<Mm3dWizardStage> CompletedStages { get; set; } = [];
    public Mm3dWizardMethod Method { get; set; } = Mm3dWizardMethod.Proportional;
    /// <summary>
    /// WhenWritingDefault drops this flag when it is false, and its initializer is also false, so
    /// leaving it out and reading it back give the same value; the other ignored bool and
    /// zero-default number properties follow the same rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DirectProportional { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SparseXyFit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SparsePlaneFit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double FocusFitToleranceS { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ExistingXyForFocus { get; set; }
    public Mm3dWizardXyInputKind XyInputKind { get; set; } = Mm3dWizardXyInputKind.Manual;
    public string VisualInputPath { get; set; } = "";
    public string VisualSourceHash { get; set; } = "";
    public string VisualReferenceRevision { get; set; } = "";
    public bool VisualUnboundBaselineReviewed { get; set; }
    public Dictionary<string, string> VisualSourceFiles { get; set; } = [];
    /// <summary>
    /// System.Text.Json writes a byte array as a single base64 string rather than as an array of
    /// numbers.
    /// </summary>
    public byte[] VisualBasisCor { get; set; } = [];
    public List<string> AppliedVisualSources { get; set; } = [];
    public Mm3dWizardInterpolation Interpolation { get; set; } = Mm3dWizardInterpolation.BiSpline;
    public double FieldMm { get; set; } = 100d;
    public double K { get; set; } = 65536d;
    public double CenterLineCommandMm { get; set; }
    /// <summary>
    /// Null means no value has been entered; these nullable doubles have no ignore attribute, so
    /// null is written out explicitly.
    /// </summary>
    public double? CenterLineMeasuredShortMm { get; set; }
    public double? CenterLineMeasuredXmm { get; set; }
    public double? CenterLineMeasuredYmm { get; set; }
    public bool CenterLineTrialMeasured { get; set; }
    public double CalibrationSpanMm { get; set; } = 30d;
    public int RingCount { get; set; } = 12;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PlaneRingCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Mm3dPlaneFocusMethod PlaneFocusMethod { get; set; } = Mm3dPlaneFocusMethod.Radial;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mm3dDirectionalFocusSettings? DirectionalFocus { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Mm3dPlaneFocusDraft>? PlaneFocusDrafts { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlaneFocusDraftKey { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mm3dDirectionalFocusStoredValues? StoredDirectionalFocus { get; set; }
    public int GridSize { get; set; } = 3;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeFactoryGeometry { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BarrelGridXyOnly { get; set; }
    public bool EnablePlaneFocus { get; set; }
    public bool RetainBaselinePlaneFocus { get; set; }
    public bool EnableHeight { get; set; }
    public Mm3dWizardHeightMode HeightMode { get; set; } = Mm3dWizardHeightMode.CustomNatural;
    public int CurrentHeightLayerIndex { get; set; }
    public Mm3dWizardHeightSubstep HeightSubstep { get; set; } = Mm3dWizardHeightSubstep.Position;
    public double Z0Mm { get; set; } = 40.695d;
    public double ZMinMm { get; set; } = -20d;
    public double ZMaxMm { get; set; } = 20d;
    public double ZStepMm { get; set; } = 5d;
    public int HeightCoordinateSteps { get; set; }
    public bool HeightStartFromMinimum { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeHeightSequence { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double NativeHeightStartZ { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeAutomaticZ { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mm3dFocusConfigValues? NativeFocusSettings { get; set; }
    public double WorkingDistanceMm { get; set; } = 200d;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FocusJumpSpeedMmPerSecond { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FocusJumpDelayMilliseconds { get; set; }
    public bool HeightReferenceMeasured { get; set; }
    public Mm3dWizardHeightReferenceProbe HeightReferenceProbe { get; set; } = Mm3dWizardHeightReferenceProbe.Nature;
    public bool HeightReferencePositionConfirmed { get; set; }
    public double? HeightReferenceMechanicalMm { get; set; }
    public bool UseExistingHeightBaseline { get; set; }
    public int CustomNaturePosition { get; set; } = 5;
    public double SMin { get; set; } = 2d;
    public double SMax { get; set; } = 8d;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HeightReferenceUsesDistance { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HeightReferenceDistanceMm { get; set; }
    /// <summary>
    /// Left out when 0, which is also its initial value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int HeightReferenceCaptured { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HeightSamplePath { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double HeightScaleFrameMm { get; set; }
    /// <summary>
    /// Both factors start at 0 and are always written, even before any factor has been computed.
    /// </summary>
    public double XZFactor { get; set; }
    public double YZFactor { get; set; }
    public double FocusSearchStepMm { get; set; } = 0.5d;
    public double FocusSearchHalfRangeMm { get; set; } = 10d;
    public double ValidationToleranceMm { get; set; } = 0.10d;
    /// <summary>
    /// ObservableCollection raises change notifications when rows are added or removed, so views
    /// bound to these lists update without being refreshed by hand.
    /// </summary>
    public ObservableCollection<Mm3dWizardMeasurementRow> ProportionalRows { get; set; } = [];
    public ObservableCollection<Mm3dWizardMeasurementRow> GridRows { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Mm3dXyMeasurementHistory>? XyMeasurementHistory { get; set; }
    public ObservableCollection<Mm3dWizardMeasurementRow> PlaneRows { get; set; } = [];
    public ObservableCollection<Mm3dWizardMeasurementRow> HeightRows { get; set; } = [];
    public ObservableCollection<Mm3dWizardMeasurementRow> ValidationRows { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhotoMeasurementEvidence { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool UsePhotoGridInverse { get; set; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AppliedPhotoImages { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingPhotoFocusTask { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? PhotoFocusEvidence { get; set; } = [];
    /// <summary>
    /// Never null after construction and serialized inline as a nested object; the context also
    /// registers its type so it can be serialized on its own.
    /// </summary>
    public Mm3dWizardTrialSettings Trial { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeRangeLocked { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeOutputKEdited { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeHeightWorkingAccepted { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NativeHeightStartChoice { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? NativePreviousShorterInputMm { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeHeightStartAcknowledged { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double NativeDepth { get; set; }
    /// <summary>The folder a candidate lens package is exported to; empty picks the lens library.</summary>
    public string OutputDirectory { get; set; } = "";
    public string VisualSummary { get; set; } = "";
    /// <summary>The four centre-to-edge distances measured on the XY scale frame of a height layer.</summary>
    public double? HeightMeasuredXPositive { get; set; }
    public double? HeightMeasuredYPositive { get; set; }
    public double? HeightMeasuredXNegative { get; set; }
    public double? HeightMeasuredYNegative { get; set; }
    /// <summary>Widths and height entered to compute the XZ/YZ factor.</summary>
    public double? HeightFactorReferenceWidthMm { get; set; }
    public double? HeightFactorEndWidthMm { get; set; }
    /// <summary>
    /// Unlike the two widths this value is not nullable, so a height that has not been entered
    /// cannot be told apart from 0.
    /// </summary>
    public double HeightFactorMeasuredZMm { get; set; }
}

[JsonSourceGenerationOptions(
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(Mm3dCalibrationWizardState))]
[JsonSerializable(typeof(Mm3dWizardTrialSettings))]
internal partial class Mm3dTrialSnapshotJsonContext : JsonSerializerContext;
