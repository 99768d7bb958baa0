/*
 * Imports a vision-derived XY correction as a candidate, and runs CC3D laser trials. Import hashes
 * every evidence file into a path-sorted digest and binds it to the current XY basis and
 * calibration settings. Before the candidate is built, the stored digest and binding are checked
 * again. A digest is recorded as applied only after a successful transfer, so the same evidence
 * cannot be applied twice in a session. Run compiles a trace, can verify native Z arrival, and
 * then runs the trace once or repeatedly. Focus diagnostics are logged only when they change.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true }, TrialSnapshotJson = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private static readonly string[] MeasurementColumns = ["Id", "TargetX", "TargetY", "TargetZ", "MeasuredX", "MeasuredY", "MeasuredZ", "ValueA", "ValueB", "ValueC", "ValueD", "FocusS", "FocusCompensationS", "MechanicalPositionMm", "OffsetXmm", "OffsetYmm", "PositionConfirmed"];
    /// <summary>
    /// The plan's stage, the state's native-height flags and the trial's laser type together decide
    /// which checks happen before output.
    /// </summary>
    private async Task Run(Mm3dWizardTrialPlan plan, Mm3dCalibrationWizardState state, bool preview, bool authorized, CancellationToken ct, Mm3dAutoMarkOptions? automatic = null, Action<long>? completed = null, Func<Mm3dWizardTrialPlan>? refresh = null)
    {
        VerifyTrial(plan, state);
        // A trial without a pinned laser type falls back to the current device. The mismatch check
        // below applies only when the trial pins a type.
        var laserType = state.Trial.LaserType ?? LaserDeviceState.CurrentType;
        if (state.Trial.LaserType.HasValue && laserType != LaserDeviceState.CurrentType)
        {
            throw new InvalidOperationException("试刻场景与当前激光器不同，请在底部「设置 → 激光控制」确认对应的激光器。");
        }

        if (laserType is LaserPhysicalType.Co2 or LaserPhysicalType.Spi)
        {
            throw new NotSupportedException("当前 CC3D 尚未实现该激光器类型的试刻输出。");
        }

        // Preview runs skip authorization; a real output needs both flags.
        if (!preview && !authorized)
        {
            throw new UnauthorizedAccessException("Authorize this laser trial at the machine.");
        }

        ct.ThrowIfCancellationRequested();
        // The calling thread's dispatcher is captured only when a refresh callback exists, so each
        // repeat can write NativeDepth back on that thread.
        var dispatcher = refresh is null ? null : Dispatcher.CurrentDispatcher;
        // Refreshed plans are compiled with the same state, preview flag and laser type as the
        // first trace.
        Task<CC3DProtocolTraceDocument> BuildTraceAsync(Mm3dWizardTrialPlan current, CancellationToken token) =>
            CompileTrialAsync(current, state, preview, laserType, token);
        // _busy is set before the first await and cleared in the finally block, even when
        // compiling or running throws.
        _busy = true;
        try
        {
            var trace = await BuildTraceAsync(plan, ct);
            var diagnostic = DescribeFocusTrial(trace, plan, state, preview);
            // Logging is skipped when the diagnostic Id equals the last completed one. The Id is
            // stored only after success, so a failed trial is logged again on retry.
            var logFocus = diagnostic is not null && diagnostic.Value.Id != _lastCompletedFocusDiagnostic;
            if (logFocus) HardwareRuntimeLog.Write("Calibration.FocusTrialPrepared", data: diagnostic!.Value.Props);
            try
            {
                // Z arrival is checked only during an acknowledged native height sequence with at
                // least one height row.
                if (state.NativeAutomaticZ && state.NativeHeightSequence && plan.Stage is Mm3dWizardStage.Height && state.HeightRows.Count > 0 && state.NativeHeightStartAcknowledged)
                {
                    RequireNativeZArrival(state, state.CurrentHeightLayerIndex);
                    try { await ZMotion.VerifyAsync(ct); }
                    catch { state.NativeHeightStartAcknowledged = false; throw; }
                }
                ct.ThrowIfCancellationRequested();
                if (automatic is null) await _runner.RunAsync(trace, preview, authorized, ct);
                else await _runner.RunRepeatedAsync(trace, automatic, completed, ct,
                    refresh is null ? null : async token =>
                {
                    // NativeDepth is updated before each rebuild; token cancellation is then
                    // checked before the refreshed plan is compiled.
                    await dispatcher!.InvokeAsync(() => state.NativeDepth = state.Trial.TestZMm).Task;
                    token.ThrowIfCancellationRequested();
                    return await BuildTraceAsync(refresh(), token);
                });
                if (logFocus)
                {
                    HardwareRuntimeLog.Write("Calibration.FocusTrialCompleted", data: diagnostic!.Value.Props);
                    _lastCompletedFocusDiagnostic = diagnostic.Value.Id;
                }
            }
            catch (Exception e) when (logFocus)
            {
                HardwareRuntimeLog.Write("Calibration.FocusTrialFailed", data: diagnostic!.Value.Props, exception: e);
                throw;
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The bow trial is cancelled synchronously, then the runner and Z motion stops are awaited
    /// together. Without a Z motion object, a completed task stands in.
    /// </summary>
    public Task StopAsync() { CancelBowTrial(); return Task.WhenAll(_runner.StopAsync(), _zMotion?.StopAsync() ?? Task.CompletedTask); }
    /// <summary>
    /// Requires a 300 mm field lens with the specific correction method, and an existing .scx
    /// source grid. The 300 mm span must either be explicit, or implied: no calibration schema, a
    /// lens file name matching the correction base name, and no explicit span line in the metadata.
    /// </summary>
    public bool CanImportPhoto300 => _original is { Lens.FieldMm: 300, Lens.CorrectionMethod: Mm3dLensCorrectionMethod.SOLROVIAWorkFieldScaleTiltOrthogonal }
        && (_original.Lens.CoordinateSpanMm is 300 || (_original.Lens.CalibrationSchema.Length == 0 && string.Equals(Path.GetFileNameWithoutExtension(_original.LensPath), _original.Lens.CorrectionBaseName, StringComparison.Ordinal) && !_original.Lens.MetadataLines.Any(IsExplicitPhotoCoordinateSpan)))
        && Path.GetExtension(_original.SourceGridPath).Equals(".scx", StringComparison.OrdinalIgnoreCase) && File.Exists(_original.SourceGridPath);

    /// <summary>
    /// This matches "[Setting]" followed by the SOLROVIACoordinateSpanMm key before '=', ignoring
    /// case and surrounding spaces.
    /// </summary>
    private static bool IsExplicitPhotoCoordinateSpan(string line)
    {
        // The prefix up to the first ']' must equal "[Setting]" exactly apart from case. A leading
        // space or an '=' before the bracket makes the check fail.
        var close = line.IndexOf(']');
        var equals = line.IndexOf('=');
        return close >= 0 && equals > close && line[..(close + 1)].Equals("[Setting]", StringComparison.OrdinalIgnoreCase) && line[(close + 1)..equals].Trim().Equals("SOLROVIACoordinateSpanMm", StringComparison.OrdinalIgnoreCase);
    }

    public void ImportVisualCandidate(Mm3dWizardXyInputKind kind, string path, Mm3dCalibrationWizardState s)
    {
        Check(s, false); RequirePrevious(Mm3dWizardStage.Xy, s);
        if (kind is not (Mm3dWizardXyInputKind.Photo300 or Mm3dWizardXyInputKind.Grid150)) throw new ArgumentException("Select one of the supported historical vision inputs.", nameof(kind));
        // The path is normalized so stored paths and hashed keys stay comparable across calls.
        path = Path.GetFullPath(path);
        var evidence = InspectVisual(kind, path, s);
        var sourceDigest = VisualSourceDigest(evidence.Sources);
        // The digest covers every captured path and hash, so the same photo with unchanged
        // companions yields the same value.
        if (s.AppliedVisualSources.Contains(sourceDigest, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("This visual analysis was already calculated in this session. Reuse the current candidate or obtain new measurements; do not apply the same photo twice.");
        // XY rows are generated only when none exist, so rows already present are kept.
        if (!Rows(Mm3dWizardStage.Xy, s).Any()) GenerateRows(Mm3dWizardStage.Xy, s);
        s.XyInputKind = kind;
        // Earlier photo-grid inverse and measurement evidence are cleared so they cannot mix with
        // the new candidate.
        s.UsePhotoGridInverse = false;
        s.PhotoMeasurementEvidence = null;
        s.VisualInputPath = path;
        s.VisualSourceFiles = evidence.Sources;
        s.VisualSourceHash = sourceDigest;
        // The basis is cloned so ValidateVisualSource can detect any later change to _xyBase by
        // comparing bytes.
        s.VisualBasisCor = (byte[])_xyBase.Clone();
        // VisualReference hashes VisualBasisCor, so it must run after the basis is assigned.
        s.VisualReferenceRevision = VisualReference(s);
        s.VisualUnboundBaselineReviewed = false;
        s.VisualSummary = evidence.Summary + " Candidate selected; calculate this stage and independently remeasure before export.";
        // Results from the XY stage onward are invalidated because their inputs just changed.
        InvalidateFrom(Mm3dWizardStage.Xy, s);
    }
    private void ValidateVisualSource(Mm3dCalibrationWizardState s)
    {
        if (s.XyInputKind is Mm3dWizardXyInputKind.Manual) return;
        // The bound basis must have the expected length, a current reference digest and bytes
        // equal to _xyBase. A change to, for example, FieldMm alters the reference and fails here.
        if (s.VisualBasisCor is not { Length: 50700 } || s.VisualReferenceRevision != VisualReference(s) || !_xyBase.AsSpan().SequenceEqual(s.VisualBasisCor)) throw new InvalidDataException("The visual input belongs to an older calibration domain or measurement round. Select current evidence again.");
        var evidence = InspectVisual(s.XyInputKind, s.VisualInputPath, s);
        // The fresh digest from disk and the stored file list must both match the stored hash.
        if (s.VisualSourceHash != VisualSourceDigest(evidence.Sources) || s.VisualSourceHash != VisualSourceDigest(s.VisualSourceFiles)) throw new InvalidDataException("Visual report or companion data changed after import. The previous candidate is no longer valid.");
    }
    private byte[] BuildVisualCandidate(Mm3dCalibrationWizardState s)
    {
        ValidateVisualSource(s);
        // The evidence is re-inspected after validation, so the transfer uses file contents hashed
        // just now.
        var evidence = InspectVisual(s.XyInputKind, s.VisualInputPath, s);
        if (s.XyInputKind == Mm3dWizardXyInputKind.Grid150 && !s.VisualUnboundBaselineReviewed) throw new InvalidDataException("The legacy multipoint manifest does not bind its original trial state. Review that state explicitly before calculating this unverified candidate.");
        byte[] transferred;
        int invalidSourceCells, filledInvalidCells;
        if (s.XyInputKind == Mm3dWizardXyInputKind.Photo300)
        {
            // Two correction tables are built from the same source grid, one with the original
            // geometry and one with the photo's distortion and trapezoid terms. The transfer then
            // carries only their difference onto the basis.
            var p = evidence.Photo!; var originalGeometry = Mm3dLensGeometry.FromLens(_original.Lens); var visualGeometry = originalGeometry.Clone();
            visualGeometry.DistortionX = p.DistortionX; visualGeometry.DistortionXN = p.DistortionXN; visualGeometry.TrapezoidX = p.TrapezoidX; visualGeometry.UseDistortionAdvance = true;
            var sourceGrid = _sources[_original.SourceGridPath]; var sourceReference = Mm3dCorrectionTableBuilder.Build(sourceGrid, originalGeometry); var visualReference = Mm3dCorrectionTableBuilder.Build(sourceGrid, visualGeometry);
            transferred = Mm3dVisualDomainTransfer.Transfer(s.VisualBasisCor!, visualReference, sourceReference, _original.Lens.CoordinateSpanMm, Domain(s).AddressSpanMm, s.FieldMm, true, out invalidSourceCells, out filledInvalidCells);
        }
        else transferred = Mm3dVisualDomainTransfer.Transfer(s.VisualBasisCor!, evidence.Grid!.CorBytes, null, 150, Domain(s).AddressSpanMm, s.FieldMm, false, out invalidSourceCells, out filledInvalidCells);
        // The hash is marked as applied only after the transfer succeeded, so a failed build does
        // not block a retry.
        if (!s.AppliedVisualSources.Contains(s.VisualSourceHash!, StringComparer.OrdinalIgnoreCase)) s.AppliedVisualSources.Add(s.VisualSourceHash!);
        var sourceSpan = s.XyInputKind == Mm3dWizardXyInputKind.Photo300 ? _original.Lens.CoordinateSpanMm : 150;
        s.VisualSummary = evidence.Summary + FormattableString.Invariant($" Source support {sourceSpan:G6} mm; destination DAC span {Domain(s).AddressSpanMm:G6} mm. {invalidSourceCells}/4225 address nodes use boundary-cell bilinear extrapolation outside the original support. {filledInvalidCells} existing non-positive baseline cells are retained only outside the work field and are not approved for marking. This is an unverified candidate; independent validation is required.");
        // A note is appended when the work field is wider than the evidence span, for example a
        // 300 mm field against 150 mm grid evidence.
        if (s.FieldMm > sourceSpan) s.VisualSummary += " " + CalibrationText.T("MeasuredCoverageExtended");
        return transferred;
    }
    /// <summary>
    /// An absent basis contributes an empty string, so the digest still covers the revision, field,
    /// K and span.
    /// </summary>
    private string VisualReference(Mm3dCalibrationWizardState s) => Digest(new { s.BaselineRevision, s.FieldMm, s.K, s.CalibrationSpanMm, basis = s.VisualBasisCor is null ? "" : Hash(s.VisualBasisCor) });
    private Mm3dCalibrationWorkflow.VisualEvidence InspectVisual(Mm3dWizardXyInputKind kind, string path, Mm3dCalibrationWizardState s)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Select a visual report first.");
        path = Path.GetFullPath(path); var directory = Path.GetDirectoryName(path)!;
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Sources are keyed by full path, case-insensitively, matching the ordering used by
        // VisualSourceDigest.
        void Capture(string file) => sources.Add(Path.GetFullPath(file), VisualFileHash(file));
        if (kind is Mm3dWizardXyInputKind.Photo300)
        {
            // Both the lens convention and a 300 mm wizard field are required.
            if (!CanImportPhoto300 || s.FieldMm is not 300) throw new InvalidDataException("The 300 mm photo analysis requires its exact original 300 mm lens and SCX coordinate convention.");
            var candidate = Mm3dVisualCorrectionImport.Inspect(path, _original.LensPath, _original.SourceGridPath, 300);
            // The report's candidate basename names the .scx companion in the same directory.
            using var report = JsonDocument.Parse(File.ReadAllBytes(path)); var basename = report.RootElement.GetProperty("candidate").GetProperty("basename").GetString()!;
            Capture(path); Capture(Path.Combine(directory, "source_photo.jpg")); Capture(Path.Combine(directory, "baseline_original.lens")); Capture(Path.Combine(directory, basename + ".scx"));
            // Hashes taken here must equal those the inspector recorded, which catches files
            // replaced between the two reads.
            if (sources[path] != candidate.ReportSha256 || sources[Path.Combine(directory, "source_photo.jpg")] != candidate.PhotoSha256) throw new InvalidDataException("Visual evidence changed during inspection.");
            return new(Photo: candidate, Grid: null, sources, FormattableString.Invariant($"300 mm photo: {candidate.AcceptedPointCount} accepted image points, RMS {candidate.FitRmsPixels:F3} px. Imports only the fitted shape-term difference; it does not establish absolute scale."));
        }
        if (kind is Mm3dWizardXyInputKind.Grid150)
        {
            // The manifest and the correction.cor next to it are the only evidence captured for a
            // grid.
            var grid = Mm3dVisualCorrectionImport.InspectGrid(path, 150); Capture(path); Capture(Path.Combine(directory, "correction.cor"));
            if (sources[path] != grid.ManifestSha256 || sources[Path.Combine(directory, "correction.cor")] != grid.CorSha256) throw new InvalidDataException("Visual evidence changed during inspection.");
            return new(Photo: null, Grid: grid, sources, "150 mm multipoint: full XY inverse replacement; the existing XY map is not added again. The legacy manifest has no baseline binding or physical validation.");
        }
        throw new InvalidDataException("Unsupported visual input kind.");
    }
    private sealed partial record BarrelGridReceipt(Mm3dCalibrationWizardState State, Dictionary<string, byte[]> Files);
    private sealed record BarrelGridBinding(Mm3dLensPackage Package, Dictionary<string, byte[]> Files, string ParentStamp, Mm3dWizardFocusDomain Domain);

    private static string VisualFileHash(string path)
    {
        // FileShare.Read lets other readers open the file but blocks writers while it is hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files above 134,217,728 bytes are rejected.
        if (stream.Length is <= 0 or > 128L * 1024 * 1024) throw new InvalidDataException("Visual source file exceeds the allowed evidence size.");
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Sorting by path makes the digest independent of dictionary insertion order.
    /// </summary>
    private static string VisualSourceDigest(Dictionary<string, string> sources) => Digest(sources.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => new { path = pair.Key, sha = pair.Value }));
}
