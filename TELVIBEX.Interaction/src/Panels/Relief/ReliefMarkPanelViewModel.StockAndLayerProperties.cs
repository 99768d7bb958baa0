/*
 * Holds the relief panel's stock (workpiece frame), Z-range, laser, mechanical-Z, grayscale-relief
 * and photo dot-engraving settings as change-notifying properties, most of which clamp or
 * normalize input before storing it. Some setters cause side effects. Stock shape and size edits
 * recompute the workpiece height, grayscale width, depth and invert edits rebuild the linked mesh,
 * and Z-range edits re-announce the slice estimates. _GenerateStock replaces any earlier stock
 * body with a box or sphere centered on the model and puts it on a shared transparent layer. Model
 * import and merge share one interlocked state flag and one progress pair, and _PromptResumeFrom
 * turns a stopped run into a suggested layer range.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Input; using TELVIBEX.Common; using TELVIBEX.Core; using TELVIBEX.Core.Relief; using TELVIBEX.Core.Shapes; using TELVIBEX.Core.Topology; using TELVIBEX.Occt; using TELVIBEX.Resources.Localization; namespace TELVIBEX.Interaction.Panels.Relief;
public sealed partial class ReliefMarkPanelViewModel : BaseObject {
/// <summary>
/// Stored exactly as given, with no clamping.
/// </summary>
public double FrameRadiusMm { get => _frameRadiusMm; set { if (_frameRadiusMm != value) { _frameRadiusMm = value; RaisePropertyChanged(nameof(FrameRadiusMm)); } } }
/// <summary>
/// Indexes outside 0..3 are ignored and raise no notification. Only 0 (box) and 1 (sphere) count as
/// manual stock. Indexes 2 and 3 are accepted, but they make UsesManualStock false, so the height
/// recalculation at the end falls back to the model's Z size.
/// </summary>
public int StockShapeIndex { get => _stockShapeIndex; set { if (value is < 0 or > 3) { return; } if (_stockShapeIndex == value) { return; } _stockShapeIndex = value; RaisePropertyChanged(nameof(StockShapeIndex)); RaisePropertyChanged(nameof(IsBoxStock)); RaisePropertyChanged(nameof(IsSphereStock)); RaisePropertyChanged(nameof(UsesManualStock)); _AutoWorkpieceHeight(); } }
public bool IsBoxStock => _stockShapeIndex == 0;
public bool IsSphereStock => _stockShapeIndex == 1;
/// <summary>
/// Gates _GenerateStock, which returns at once when this is false.
/// </summary>
public bool UsesManualStock => IsBoxStock || IsSphereStock;
/// <summary>
/// Negative sizes become 0. Only the sphere's diameter drives the workpiece height, so the height
/// is recomputed only while the sphere is selected.
/// </summary>
public double StockSizeMm { get => _stockSizeMm; set { double converted = Math.Max(0.0, value); if (_stockSizeMm != converted) { _stockSizeMm = converted; RaisePropertyChanged(nameof(StockSizeMm)); if (IsSphereStock) { _AutoWorkpieceHeight(); } } } }
/// <summary>
/// X and Y are floored at 0 like Z, but they never affect the workpiece height.
/// </summary>
public double StockXMm { get => _stockXMm; set { double converted = Math.Max(0, value); if (_stockXMm != converted) { _stockXMm = converted; RaisePropertyChanged(nameof(StockXMm)); } } }
public double StockYMm { get => _stockYMm; set { double converted = Math.Max(0, value); if (_stockYMm != converted) { _stockYMm = converted; RaisePropertyChanged(nameof(StockYMm)); } } }
/// <summary>
/// Z is the box's height, so the workpiece height follows it only while the box is selected.
/// </summary>
public double StockZMm { get => _stockZMm; set { double converted = Math.Max(0, value); if (_stockZMm != converted) { _stockZMm = converted; RaisePropertyChanged(nameof(StockZMm)); if (IsBoxStock) { _AutoWorkpieceHeight(); } } } }
/// <summary>
/// Chooses the sphere size, the box Z, or _modelSizeZ for non-manual shapes. A depth at or below
/// SurfaceFocusMatchToleranceMm leaves WorkpieceHeightMm unchanged, so a zeroed size does not wipe
/// the height. Example: a box with Z 12 sets the height to 12, and switching to a sphere of size 20
/// then sets it to 20.
/// </summary>
private void _AutoWorkpieceHeight() { double depth = UsesManualStock ? IsSphereStock ? _stockSizeMm : _stockZMm : _modelSizeZ; if (depth > SurfaceFocusMatchToleranceMm) { WorkpieceHeightMm = depth; } }
public bool CutStockBottom { get => _cutStockBottom; set { if (_cutStockBottom != value) { _cutStockBottom = value; RaisePropertyChanged(nameof(CutStockBottom)); } } }
public ICommand GenerateStockCommand { get; }
/// <summary>Determines whether guided and legacy workpiece-frame names identify our tool layer.</summary>
private static bool _IsWorkpieceFrameLayer(string name) => string.Equals(name, LegacyWorkpieceFrameLayerName, StringComparison.Ordinal) || string.Equals(name, Tr.T("ReliefVm_WorkpieceFrameLayerName"), StringComparison.Ordinal);
/// <summary>
/// Model size and grayscale stock are refreshed before the size check so the check sees current
/// values. Removal of the old stock swallows errors and always clears _stockBody. Since only
/// indexes 0 and 1 get this far, index 0 builds a Box and index 1 a Sphere of radius StockSizeMm/2.
/// A sphere sits at the model center, while the box origin is shifted by half of each dimension to
/// center it: center (10,0,5) with a 20×10×4 box gives (0,-5,3). The layer is found by either name,
/// created if absent, and set to 0.65 transparency either way. Layer errors are swallowed, so the
/// body is still added.
/// </summary>
private void _GenerateStock() { if (!UsesManualStock) { return; } var ctx = InteractiveContext.Current; var doc = ctx?.Document; if (doc is null) { Status = Tr.T("ReliefVm_Status_NoOpenDocument"); return; } RefreshModelSizeFromLiveBody(); Body? modelBody = _TargetBody(); if (HasLoadedGrayscaleSource) { _SyncGrayscaleStockToModelSize(); } if (IsSphereStock ? _stockSizeMm <= SurfaceFocusMatchToleranceMm : (_stockXMm <= SurfaceFocusMatchToleranceMm || _stockYMm <= SurfaceFocusMatchToleranceMm || _stockZMm <= SurfaceFocusMatchToleranceMm)) { Status = Tr.T("ReliefVm_Status_SetFrameSizeFirst"); return; } try { var prev = _StockBodyLive(); if (prev is not null) { doc.Remove(prev, true); } } catch { } _stockBody = null; try { Shape shape; if (_stockShapeIndex != 1) { shape = new Box { DimensionX = _stockXMm, DimensionY = _stockYMm, DimensionZ = _stockZMm }; } else { shape = new Sphere { Radius = _stockSizeMm / 2 }; } var b = Body.Create(shape); Pnt modelCenter = _ModelCenterWorld(null); b.Position = _stockShapeIndex switch { 1 => modelCenter, _ => new Pnt(modelCenter.X - _stockXMm / 2, modelCenter.Y - _stockYMm / 2, modelCenter.Z - _stockZMm / 2), }; try { var layers = TELVIBEX.Core.CoreContext.Current?.Layers; if (layers is not null) { var relLayer = layers.OfType<Layer>().FirstOrDefault(l => _IsWorkpieceFrameLayer(l.Name)); if (relLayer is null) { relLayer = new Layer { Name = Tr.T("ReliefVm_WorkpieceFrameLayerName"), Transparency = 0.65f }; layers.Add(relLayer); } relLayer.Transparency = 0.65f; b.Layer = relLayer; } } catch { } doc.Add(b, addHistory: true); ctx!.UndoHandler?.Commit(); doc.MarkAsUnsaved(); ctx.WorkspaceController?.Invalidate(false, false); _stockBody = b; _stockTargetBody = modelBody; _AutoWorkpieceHeight(); Status = Tr.T("ReliefVm_Status_WorkpieceFrameGenerated"); } catch (Exception ex) { Status = string.Format(Tr.T("ReliefVm_Status_WorkpieceFrameFailed"), ex.Message); } }
/// <summary>
/// Z-range values are stored as given, and each change re-announces the slice-derived properties by
/// name.
/// </summary>
public bool UseZRange { get => _useZRange; set { if (_useZRange != value) { _useZRange = value; RaisePropertyChanged(nameof(UseZRange)); _RaiseSliceDerived(); } } }
public double ZStartMm { get => _zStartMm; set { if (_zStartMm != value) { _zStartMm = value; RaisePropertyChanged(nameof(ZStartMm)); _RaiseSliceDerived(); } } }
public double ZEndMm { get => _zEndMm; set { if (_zEndMm != value) { _zEndMm = value; RaisePropertyChanged(nameof(ZEndMm)); _RaiseSliceDerived(); } } }
/// <summary>Derived (read-only) — slicing outputs change when ranges/dims change.</summary>
private void _RaiseSliceDerived() { RaisePropertyChanged("ModelTotalHeightMm"); RaisePropertyChanged("ModelTotalHeightText"); RaisePropertyChanged("EstimatedLayerCount"); RaisePropertyChanged("EstimatedLayerCountText"); }
/// <summary>
/// The laser parameters below are stored unclamped and notify only on change.
/// </summary>
public double Power { get => _power; set { if (_power != value) { _power = value; RaisePropertyChanged(nameof(Power)); } } }
public double SpeedMmPerS { get => _speedMmPerS; set { if (_speedMmPerS != value) { _speedMmPerS = value; RaisePropertyChanged(nameof(SpeedMmPerS)); } } }
public double FreqKHz { get => _freqKHz; set { if (_freqKHz != value) { _freqKHz = value; RaisePropertyChanged(nameof(FreqKHz)); } } }
public double PulseWidthUs { get => _pulseWidthUs; set { if (_pulseWidthUs != value) { _pulseWidthUs = value; RaisePropertyChanged(nameof(PulseWidthUs)); } } }
/// <summary>
/// DynaDot jump transport override [mm/s]. Only finite values greater than zero are kept;
/// anything else clears the override.
/// </summary>
public double? DotJumpSpeedMmPerS
{
    get => _dotJumpSpeedMmPerS;
    set
    {
        // Speed passes allowZero false, so 0, negatives, NaN and infinities all clear the override
        // to null.
        double? valid = _ValidDotJump(value, false);
        // Nullable.Equals treats two nulls as equal, so an override that stays cleared counts as
        // unchanged.
        if (Nullable.Equals(_dotJumpSpeedMmPerS, valid))
        {
            // Raised when the input was rejected but the stored value did not change. Example:
            // stored null and value -5 give valid null, so the binding re-reads null instead of
            // keeping -5 on screen.
            if (!Nullable.Equals(value, valid)) RaisePropertyChanged(nameof(DotJumpSpeedMmPerS));
            return;
        }
        _dotJumpSpeedMmPerS = valid;
        RaisePropertyChanged(nameof(DotJumpSpeedMmPerS));
    }
}
/// <summary>DynaDot jump delay override [us]. Finite values of zero or more are kept.</summary>
public double? DotJumpDelayUs
{
    get => _dotJumpDelayUs;
    set
    {
        // Unlike speed, a delay of exactly 0 is kept as a real override.
        double? valid = _ValidDotJump(value, true);
        if (Nullable.Equals(_dotJumpDelayUs, valid))
        {
            if (!Nullable.Equals(value, valid)) RaisePropertyChanged(nameof(DotJumpDelayUs));
            return;
        }
        _dotJumpDelayUs = valid;
        RaisePropertyChanged(nameof(DotJumpDelayUs));
    }
}
/// <summary>DynaDot jump distance delay override [us/mm]. Finite values of zero or more are kept.</summary>
public double? DotJumpDistanceDelayUsPerMm
{
    get => _dotJumpDistanceDelayUsPerMm;
    set
    {
        // Same normalization and rejected-input notification as the jump delay.
        double? valid = _ValidDotJump(value, true);
        if (Nullable.Equals(_dotJumpDistanceDelayUsPerMm, valid))
        {
            if (!Nullable.Equals(value, valid)) RaisePropertyChanged(nameof(DotJumpDistanceDelayUsPerMm));
            return;
        }
        _dotJumpDistanceDelayUsPerMm = valid;
        RaisePropertyChanged(nameof(DotJumpDistanceDelayUsPerMm));
    }
}

/// <summary>
/// Example: (0, false) gives null, (0, true) gives 0, (2.5, either) gives 2.5. A null input, NaN,
/// an infinity or a negative number gives null.
/// </summary>
private static double? _ValidDotJump(double? value, bool allowZero)
    => value is { } v && double.IsFinite(v) && (v > 0 || (allowZero && v == 0)) ? v : null;

/// <summary>
/// Goes through the public setters, so each value is normalized and notified independently. Passing
/// nulls clears all three overrides.
/// </summary>
private void _SetDotJumpOverride(double? speed, double? delay, double? distanceDelay)
{
    DotJumpSpeedMmPerS = speed;
    DotJumpDelayUs = delay;
    DotJumpDistanceDelayUsPerMm = distanceDelay;
}
/// <summary>True when a dynamic-focus output host is active.</summary>
public bool UsesCc3dOpticalFocus => ReliefDynamicFocusOutputHost.Current is not null;

/// <summary>
/// Mechanical Z controls are off in the crystal workspace. With a dynamic-focus host active,
/// they stay enabled only when focus is driven by the external Z stage and the host has
/// its mechanical stage enabled.
/// </summary>
public bool UsesMechanicalZControls => !IsCrystalWorkspaceActive
    && (!UsesCc3dOpticalFocus || (FocusDrive == ReliefFocusDrive.ExternalZ
        && (ReliefDynamicFocusOutputHost.Current?.MechanicalStageEnabled ?? false)));

/// <summary>Convenience: dynamic-focus host active but still optical-only.</summary>
public bool UsesCc3dOpticalFocusOnly => UsesCc3dOpticalFocus && !UsesMechanicalZControls;

/// <summary>Call after choosing a controller or flipping its mechanical-Z flag to refresh visibility.</summary>
public void RefreshMechanicalStageConfiguration()
{
    // Both flags read ReliefDynamicFocusOutputHost.Current and its stage flag, which raise no
    // notification through this view-model, so they are re-announced here.
    RaisePropertyChanged(nameof(UsesMechanicalZControls));
    RaisePropertyChanged(nameof(UsesCc3dOpticalFocusOnly));
}
/// <summary>
/// Zero and negative counts become 1.
/// </summary>
public int MoveEveryNLayers { get => _moveEveryNLayers; set { int v = value < 1 ? 1 : value; if (_moveEveryNLayers != v) { _moveEveryNLayers = v; RaisePropertyChanged(nameof(MoveEveryNLayers)); } } }
/// <summary>Selected mechanical Z-step mode: 0 = legacy step, 1 = millimetre step. Any other value selects the legacy step.</summary>
public int MechanicalZStepModeIndex { get => _mechanicalZStepModeIndex; set { int next = value == (int)ReliefMechanicalZStepMode.LaserMm ? (int)ReliefMechanicalZStepMode.LaserMm : (int)ReliefMechanicalZStepMode.LegacyMechZ; if (_mechanicalZStepModeIndex == next) { return; } _mechanicalZStepModeIndex = next; RaisePropertyChanged(nameof(MechanicalZStepModeIndex)); RaisePropertyChanged(nameof(UsesMillimeterZStep)); RaisePropertyChanged(nameof(UsesLegacyZStep)); } }
/// <summary>
/// The mode setter stores only the LaserMm or LegacyMechZ value, so these two flags compare against
/// that normalized index.
/// </summary>
public bool UsesMillimeterZStep => MechanicalZStepModeIndex == (int)ReliefMechanicalZStepMode.LaserMm;
public bool UsesLegacyZStep => MechanicalZStepModeIndex == (int)ReliefMechanicalZStepMode.LegacyMechZ;
/// <summary>
/// NaN, infinities and negatives all become 0. Example: -0.2 stores 0.
/// </summary>
public double MechanicalZStepMm { get => _mechanicalZStepMm; set { double next = double.IsFinite(value) ? Math.Max(0.0, value) : 0.0; if (_mechanicalZStepMm == next) { return; } _mechanicalZStepMm = next; RaisePropertyChanged(nameof(MechanicalZStepMm)); } }
/// <summary>
/// At least one pass; values below 1 become 1.
/// </summary>
public int PassesPerLayer { get => _passesPerLayer; set { int v = value < 1 ? 1 : value; if (_passesPerLayer != v) { _passesPerLayer = v; RaisePropertyChanged(nameof(PassesPerLayer)); } } }
/// <summary>Non-negative inter-layer delay, in milliseconds.</summary>
public int InterLayerDelayMs { get => _interLayerDelayMs; set { int v = value < 0 ? 0 : value; if (_interLayerDelayMs != v) { _interLayerDelayMs = v; RaisePropertyChanged(nameof(InterLayerDelayMs)); } } }
/// <summary>Non-negative delay, in milliseconds, for the top inter-layer move.</summary>
public int InterLayerDelayTopMs { get => _interLayerDelayTopMs; set { int v = value < 0 ? 0 : value; if (_interLayerDelayTopMs != v) { _interLayerDelayTopMs = v; RaisePropertyChanged(nameof(InterLayerDelayTopMs)); } } }
/// <summary>Non-negative Z settle delay, in milliseconds.</summary>
public int ZSettleMs { get => _zSettleMs; set { int v = value < 0 ? 0 : value; if (_zSettleMs != v) { _zSettleMs = v; RaisePropertyChanged(nameof(ZSettleMs)); } } }
public bool ParkBetweenLayers { get => _parkBetweenLayers; set { if (_parkBetweenLayers != value) { _parkBetweenLayers = value; RaisePropertyChanged(nameof(ParkBetweenLayers)); } } }
public bool ReturnToStart { get => _returnToStart; set { if (_returnToStart != value) { _returnToStart = value; RaisePropertyChanged(nameof(ReturnToStart)); } } }
/// <summary>
/// Also written by _AutoWorkpieceHeight, so a typed value is replaced whenever stock shape or a
/// height-driving size changes.
/// </summary>
public double WorkpieceHeightMm { get => _workpieceHeightMm; set { if (_workpieceHeightMm != value) { _workpieceHeightMm = value; RaisePropertyChanged(nameof(WorkpieceHeightMm)); } } }
public bool PrePositionZ { get => _prePositionZ; set { if (_prePositionZ != value) { _prePositionZ = value; RaisePropertyChanged(nameof(PrePositionZ)); } } }
public bool MarkAtCurrentZ { get => _markAtCurrentZ; set { if (_markAtCurrentZ != value) { _markAtCurrentZ = value; RaisePropertyChanged(nameof(MarkAtCurrentZ)); } } }
/// <summary>
/// Values below 1 become 1.
/// </summary>
public int Layers { get => _layers; set { int v = value < 1 ? 1 : value; if (_layers != v) { _layers = v; RaisePropertyChanged(nameof(Layers)); } } }
/// <summary>
/// Floored at 1e-4 so the mesh depth stays positive. Each accepted change rebuilds the grayscale
/// mesh, which returns early during restore or when no image mesh is linked.
/// </summary>
public double TotalDepthMm { get => _totalDepthMm; set { double v = Math.Max(1e-4, value); if (_totalDepthMm != v) { _totalDepthMm = v; RaisePropertyChanged(nameof(TotalDepthMm)); _RebuildGrayscaleMesh(); } } }
/// <summary>
/// Same floor and rebuild trigger as TotalDepthMm, applied to the image width.
/// </summary>
public double ImageWidthMm { get => _imageWidthMm; set { double v = Math.Max(1e-4, value); if (_imageWidthMm != v) { _imageWidthMm = v; RaisePropertyChanged(nameof(ImageWidthMm)); _RebuildGrayscaleMesh(); } } }
/// <summary>
/// Flipping it rebuilds the mesh with inverted gray-to-depth mapping.
/// </summary>
public bool InvertGray { get => _invertGray; set { if (_invertGray != value) { _invertGray = value; RaisePropertyChanged(nameof(InvertGray)); _RebuildGrayscaleMesh(); } } }
// 2D dot-engraving inputs
public string? PhotoPath { get => _photoPath; private set { if (_photoPath == value) { return; } _photoPath = value; RaisePropertyChanged(nameof(PhotoPath)); RaisePropertyChanged(nameof(PhotoFileName)); RaisePropertyChanged(nameof(HasPhoto)); } }
/// <summary>
/// A null or blank path shows the localized placeholder instead of a file name.
/// </summary>
public string PhotoFileName => !string.IsNullOrWhiteSpace(_photoPath) ? Path.GetFileName(_photoPath) : Tr.T("ReliefVm_NoPhotoSelected");
/// <summary>
/// Checks the file on disk at each read. Its notification is raised only by the PhotoPath setter.
/// </summary>
public bool HasPhoto => !string.IsNullOrWhiteSpace(_photoPath) && File.Exists(_photoPath);
/// <summary>Read-only height derived from photo WIDTH × aspect ratio. Source of truth is width.</summary>
public double PhotoHeightMm => _photoWidthMm * _photoHeightPerWidth;
/// <summary>
/// NaN and infinities are ignored; other values are clamped to 1..110 mm. PhotoHeightMm is
/// re-raised because it is derived from the width. Example: 200 stores 110, and with a
/// height-per-width of 0.75 the height reads 82.5.
/// </summary>
public double PhotoWidthMm { get => _photoWidthMm; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 1, 110); if (_photoWidthMm != v) { _photoWidthMm = v; RaisePropertyChanged(nameof(PhotoWidthMm)); RaisePropertyChanged(nameof(PhotoHeightMm)); } } }
/// <summary>
/// Pitch is clamped to 0.03..1.0 mm, and non-finite input is ignored.
/// </summary>
public double PhotoDotPitchMm { get => _photoDotPitchMm; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0.03, 1.0); if (_photoDotPitchMm != v) { _photoDotPitchMm = v; RaisePropertyChanged(nameof(PhotoDotPitchMm)); } } }
/// <summary>
/// The upper bound comes from DotPresetJumpDelayUs, and the lower bound is 0.001.
/// </summary>
public double PhotoDotDurationMs { get => _photoDotDurationMs; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0.001, DotPresetJumpDelayUs); if (_photoDotDurationMs != v) { _photoDotDurationMs = v; RaisePropertyChanged(nameof(PhotoDotDurationMs)); } } }
public bool PhotoInvert { get => _photoInvert; set { if (_photoInvert != value) { _photoInvert = value; RaisePropertyChanged(nameof(PhotoInvert)); } } }
/// <summary>
/// Clamped to 0..0.99. The black and white points are clamped separately, and neither setter reads
/// the other.
/// </summary>
public double PhotoBlackPoint { get => _photoBlackPoint; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0, 0.99); if (_photoBlackPoint != v) { _photoBlackPoint = v; RaisePropertyChanged(nameof(PhotoBlackPoint)); } } }
/// <summary>
/// Clamped to 0.01..1.0.
/// </summary>
public double PhotoWhitePoint { get => _photoWhitePoint; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0.01, 1.0); if (_photoWhitePoint != v) { _photoWhitePoint = v; RaisePropertyChanged(nameof(PhotoWhitePoint)); } } }
/// <summary>
/// Gamma is clamped to 0.1..5.0.
/// </summary>
public double PhotoGamma { get => _photoGamma; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0.1, 5.0); if (_photoGamma != v) { _photoGamma = v; RaisePropertyChanged(nameof(PhotoGamma)); } } }
/// <summary>
/// Clamped to the 0..1 range.
/// </summary>
public double PhotoMinInkThreshold { get => _photoMinInkThreshold; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0, 1); if (_photoMinInkThreshold != v) { _photoMinInkThreshold = v; RaisePropertyChanged(nameof(PhotoMinInkThreshold)); } } }
/// <summary>
/// Gain is clamped to 0..2.
/// </summary>
public double PhotoDensityGain { get => _photoDensityGain; set { if (double.IsNaN(value) || double.IsInfinity(value)) { return; } double v = Math.Clamp(value, 0, 2); if (_photoDensityGain != v) { _photoDensityGain = v; RaisePropertyChanged(nameof(PhotoDensityGain)); } } }
/// <summary>
/// Example: 5 becomes 2 and -1 becomes 0.
/// </summary>
public int PhotoDotOrderIndex { get => _photoDotOrderIndex; set { int v = value < 0 ? 0 : (value > 2 ? 2 : value); if (_photoDotOrderIndex != v) { _photoDotOrderIndex = v; RaisePropertyChanged(nameof(PhotoDotOrderIndex)); } } }
/// <summary>
/// Regenerates the linked image-derived mesh from its source file using the panel's current width,
/// depth and invert values. Any exception ends in a failure status instead of propagating to the
/// setter.
/// </summary>
private void _RebuildGrayscaleMesh()
{
    try
    {
        // Suppressed while settings are being restored.
        if (_restoring) { return; }
        // Only mesh bodies rebuild from source.
        if (_linkedBody?.Shape is not MeshShape mesh) { return; }
        // A mesh with no source path was not built from an image, so there is nothing to rebuild
        // from.
        if (string.IsNullOrEmpty(mesh.SourcePath)) { return; }
        // A near-zero stored image width is also treated as a non-image mesh.
        if (mesh.ImageWidthMm <= 1e-9) { return; }
        // The grid is capped at 400 through maxGrid.
        var rebuilt = ReliefImageMesher.BuildFromFile(mesh.SourcePath, _imageWidthMm, _totalDepthMm, _invertGray, maxGrid: 400);
        // A null or empty result leaves the existing mesh and its parameters untouched.
        if (rebuilt is null || rebuilt.Count == 0) { return; }
        // Triangles and the parameters that produced them are written together so the mesh records
        // how it was built.
        mesh.SetTriangles(rebuilt);
        mesh.ImageWidthMm = _imageWidthMm;
        mesh.ImageDepthMm = _totalDepthMm;
        mesh.ImageInvert = _invertGray;
        // Mirror the rebuild into the VM's triangle list so subsequent
        // slice/mark operations see the new geometry.
        _triangles = rebuilt;
        // The cached size signature is reset so the size refresh that follows does not start from
        // the pre-rebuild value.
        _liveSizeSig = default;
        RefreshModelSizeFromLiveBody();
        // Viewport errors are swallowed so a successful rebuild still reports success.
        try { InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false); }
        catch { }
        // The path preview is hidden because it was drawn from the old geometry.
        ReliefViewportPathPreview.Hide();
        // The inverted qualifier is an empty string when the gray is not inverted.
        Status = string.Format(Tr.T("ReliefVm_Status_GrayscaleRebuilt"), _imageWidthMm, _totalDepthMm, _invertGray ? Tr.T("ReliefVm_Qualifier_Inverted") : "");
    }
    catch (Exception ex) { Status = string.Format(Tr.T("ReliefVm_Status_GrayscaleRebuildFailed"), ex.Message); }
}
/// <summary>
/// Text is passed through OperatorErrorText.ForDisplay before the comparison. Notification happens
/// only on change, but while _operationFeedbackDepth is above 0 every non-blank set is published,
/// including repeats of the same text.
/// </summary>
public string Status { get => _status; private set { value = OperatorErrorText.ForDisplay(value); if (_status != value) { _status = value; RaisePropertyChanged(nameof(Status)); } if (Volatile.Read(ref _operationFeedbackDepth) > 0 && !string.IsNullOrWhiteSpace(value)) { MarkingOperationFeedback.Publish(value); } } }
/// <summary>
/// _modelOperationInProgress holds 0 when idle, 1 while merging and 2 while importing.
/// </summary>
public bool IsMergingModels => Volatile.Read(ref _modelOperationInProgress) == 1;
public bool IsImportingModel => Volatile.Read(ref _modelOperationInProgress) == 2;
public bool IsModelOperationBusy => Volatile.Read(ref _modelOperationInProgress) != 0;
/// <summary>Determinate progress for the panel's independent model merge stage, 0..100.</summary>
public int MergeProgressPercent { get => _mergeProgressPercent; private set { value = Math.Clamp(value, 0, 100); if (_mergeProgressPercent == value) { return; } _mergeProgressPercent = value; RaisePropertyChanged(nameof(MergeProgressPercent)); RaisePropertyChanged(nameof(ModelOperationProgressPercent)); } }
/// <summary>Shared loaded-model merge/import progress alias for the relief panel's modal backdrop.</summary>
public int ModelOperationProgressPercent => MergeProgressPercent;
/// <summary>Current visible work label while <see cref="IsMergingModels"/> is true.</summary>
public string MergeProgressText { get => _mergeProgressText; private set { value ??= ""; if (_mergeProgressText == value) { return; } _mergeProgressText = value; RaisePropertyChanged(nameof(MergeProgressText)); RaisePropertyChanged(nameof(ModelOperationProgressText)); } }
/// <summary>Shared loaded-model merge/import progress alias for the relief panel's modal backdrop.</summary>
public string ModelOperationProgressText => MergeProgressText;
/// <summary>
/// The percent setter clamps to 0..100, and the text setter turns null into "".
/// </summary>
private void _SetMergeProgress(int percent, string text) { MergeProgressPercent = percent; MergeProgressText = text; }
/// <summary>
/// All three flags read the same field, so they are raised together after every state change.
/// </summary>
private void _RaiseModelOperationStateChanged() { RaisePropertyChanged(nameof(IsMergingModels)); RaisePropertyChanged(nameof(IsImportingModel)); RaisePropertyChanged(nameof(IsModelOperationBusy)); }
/// <summary>
/// Refuses while marking, previewing or focus finding. After a true result the caller owns the
/// import and must call EndModelImport.
/// </summary>
public bool TryBeginModelImport(string initialText)
{
    if (IsMarking || IsPreviewing || IsFocusFinding)
    {
        Status = Tr.T("ReliefVm_Status_ImportBlockedByTask");
        return false;
    }
    // Atomically moves the state from 0 to 2, so an import cannot start while a merge (1) or
    // another import (2) is running.
    if (Interlocked.CompareExchange(ref _modelOperationInProgress, 2, 0) != 0)
    {
        Status = Tr.T("ReliefVm_Status_ModelOperationAlreadyRunning");
        return false;
    }
    // The progress text and the status fall back to different keys when initialText is null.
    _SetMergeProgress(0, initialText ?? Tr.T("ReliefVm_Progress_PreparingModelImport"));
    Status = initialText ?? Tr.T("ReliefVm_Status_ImportingModel");
    _RaiseModelOperationStateChanged();
    return true;
}
/// <summary>
/// Passes straight to the progress setters without checking that an import is active.
/// </summary>
public void ReportModelImportProgress(int percent, string text) => _SetMergeProgress(percent, text);
/// <summary>
/// Only clears state 2, so it never ends a merge. Calling it again after the import has ended
/// changes nothing and raises nothing.
/// </summary>
public void EndModelImport() { if (Interlocked.CompareExchange(ref _modelOperationInProgress, 0, 2) == 2) { _RaiseModelOperationStateChanged(); } }
/// <summary>
/// Yields one UI frame after importer work, including the common case where an importer returns
/// synchronously without ever awaiting. This lets WPF repaint the modal progress overlay before
/// the next durable transformation step.
/// </summary>
private static async Task _YieldMergeUiAsync() { await Task.Yield(); await Task.Delay(1); }
public ICommand MarkCommand { get; }
public ICommand MarkImageCommand { get; }
public ICommand SelectPhotoCommand { get; }
public ICommand PreviewCommand { get; }
public ICommand StopCommand { get; }
public ICommand ApplyPresetCommand { get; }
public ICommand ApplyShellOnlyCommand { get; }
public ICommand ApplyLaserToPenCommand { get; }
public ICommand RevertLaserFromPenCommand { get; }
public ICommand MarkCrystalFrameCommand { get; }
/// <summary>
/// Appends a "resume from layer N" advisory to the status after a stopped run and
/// publishes it as an error.
/// </summary>
private void _PromptResumeFrom(int lastCompletedLayerNo, ResumeContext context)
{
    // A null context leaves the status unchanged and publishes nothing.
    if (context is null) return;
    // The advice goes on a new line after the existing status, and the combined text is published
    // as an error.
    Status = Status + Environment.NewLine + BuildResumeAdvice(
        lastCompletedLayerNo, context.BottomUp, context.RangeStart, context.RangeEnd, context.UsesModelWorldCoordinates);
    MarkingOperationFeedback.Publish(Status, error: true);
}
/// <summary>
/// This overload always uses the non-world-coordinate safety suffix.
/// </summary>
internal static string BuildResumeAdvice(int lastCompletedLayerNo, bool bottomUp, int rangeStart, int rangeEnd)
    => BuildResumeAdvice(lastCompletedLayerNo, bottomUp, rangeStart, rangeEnd, usesModelWorldCoordinates: false);
private static string BuildResumeAdvice(int lastCompletedLayerNo, bool bottomUp, int rangeStart, int rangeEnd, bool usesModelWorldCoordinates)
{
    string safetySuffix = Tr.T(usesModelWorldCoordinates
        ? "ReliefVm_Resume_ModelWorldSafetySuffix"
        : "ReliefVm_Resume_SafetySuffix");
    // 0 or a negative number means no layer finished, so no range is suggested.
    if (lastCompletedLayerNo <= 0)
        return Tr.T("ReliefVm_Resume_NoCompletedLayer") + safetySuffix;
    // Bottom-up example with range 0..10 and last completed 6: start stays 0, end is min(10, 4) =
    // 4, giving "0–4". Top-down with the same input: start is max(0, 6) = 6, end stays 10, giving
    // "6–10".
    int newRangeStart = bottomUp ? rangeStart : Math.Max(rangeStart, lastCompletedLayerNo);
    int newRangeEnd   = bottomUp ? Math.Min(rangeEnd, lastCompletedLayerNo - 2) : rangeEnd;
    // Example: bottom-up with last completed 1 gives end -1, which is below start 0, so every
    // layer counts as complete.
    if (newRangeEnd < newRangeStart)
        return Tr.T("ReliefVm_Resume_AllLayersComplete") + safetySuffix;
    // Example: bottom-up with last completed 2 and start 0 gives end 0, which triggers the
    // layer-zero message.
    if (bottomUp && newRangeEnd == 0)
        return Tr.T("ReliefVm_Resume_OnlyLayerZero") + safetySuffix;
    return Tr.T("ReliefVm_Resume_InfoTitle") + " · " + Tr.T("ReliefProperty_LayerRange") + $": {newRangeStart}–{newRangeEnd}" + safetySuffix;
}

/// <summary>
/// Cancels a merged mark when Fill rasters overlap, unless a surface point cloud is marked.
/// </summary>
internal bool ValidateMergedMarkOverlap(bool surfacePointCloud, IReadOnlyList<string>? overlaps)
{
    // True lets the merged mark proceed. Overlaps are ignored when marking a surface point cloud,
    // and a null or empty list counts as no overlap.
    if (surfacePointCloud || overlaps is null || overlaps.Count == 0)
    {
        return true;
    }

    Status = Tr.T("ReliefVm_Status_MergedMarkCancelledOverlap");
    MarkingOperationFeedback.Publish(Status, error: true);
    return false;
}
/// <summary>Estimated average contour points per layer at the current dot pitch.</summary>
public long EstimatedAverageContourPointsPerLayer => _averageContourEstimate.EstimatePointCount(_dotPitchMm);
public string EstimatedAverageContourPointsPerLayerText
{
    get
    {
        // While the estimate is still being computed, the calculating placeholder is shown instead
        // of a stale count.
        if (_averageContourEstimatePending) return Tr.T("ReliefVm_Estimate_Calculating");
        long estimate = EstimatedAverageContourPointsPerLayer;
        // A zero or negative estimate shows "—".
        return estimate > 0 ? string.Format(Tr.T("ReliefVm_Estimate_PointsPerLayer"), estimate) : "—";
    }
}

/// <summary>
/// The numeric and text forms are raised together because the text depends on both the estimate and
/// the pending flag.
/// </summary>
private void _RaiseAverageContourEstimate()
{
    RaisePropertyChanged(nameof(EstimatedAverageContourPointsPerLayer));
    RaisePropertyChanged(nameof(EstimatedAverageContourPointsPerLayerText));
}
}
