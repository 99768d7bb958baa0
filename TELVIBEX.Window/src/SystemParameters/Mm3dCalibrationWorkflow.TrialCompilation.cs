/*
 * Turns an issued trial plan into a CC3D protocol trace, and runs bow-approximation trials.
 * CompileTrialAsync compiles on a worker thread from a frozen copy of the trial settings, or
 * awaits a grid compilation started earlier. It then rechecks that the plan, the state digest and
 * the laser type still match before returning the trace. CompileLatestTrialAsync repeats that
 * compile for each plan a refresh callback yields. RunBowTrialAsync compiles a bow trial
 * synchronously against the session's correction table and runs it, tracking its cancellation
 * source meanwhile.
 */
using System.Diagnostics;
using System.Text.Json;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    private async Task<CC3DProtocolTraceDocument> CompileTrialAsync(Mm3dWizardTrialPlan current, Mm3dCalibrationWizardState state, bool preview, LaserPhysicalType laserType, CancellationToken token)
    {
        // _trialBinding is read once, so a rebuild during the await cannot swap the table or
        // transforms mid-compile. Such a rebuild replaces _issuedPlan, which the identity check
        // after the await rejects.
        var binding = _trialBinding;
        // Compile from an immutable value snapshot; all mutable UI/state objects stay within the UI thread.
        var frozenSettings = JsonSerializer.Deserialize<Mm3dWizardTrialSettings>(
            JsonSerializer.SerializeToUtf8Bytes(state.Trial, Mm3dTrialSnapshotJsonContext.Default.Mm3dWizardTrialSettings),
            Mm3dTrialSnapshotJsonContext.Default.Mm3dWizardTrialSettings)!;
        var focusSettings = CaptureTrialFocusSettings();
        var timer = Stopwatch.StartNew();
        // Previews never use a prepared grid. For a real run, TakeGridPreparation may return an
        // earlier-started compilation, and null falls through to a fresh compile.
        var preparation = preview ? null : TakeGridPreparation(current, state);
        CC3DProtocolTraceDocument trace;
        try
        {
            // WaitAsync lets the token end this wait without stopping the prepared compilation
            // itself. The finally then releases the preparation, which cancels it and disposes its
            // source once it ends.
            trace = preparation is null
                ? await Task.Run(() => Mm3dCalibrationTrialRunner.Compile(
                    current,
                    frozenSettings,
                    binding.Cor,
                    binding.AddressSpan,
                    binding.InputHash,
                    preview,
                    binding.Transform,
                    laserType,
                    nativeSamplingTransform: binding.NativeSamplingTransform,
                    nativeCurveFocus: focusSettings,
                    nativeReturnTarget: binding.ReturnTarget,
                    cancellationToken: token), token).ConfigureAwait(true)
                : await preparation.Compilation.WaitAsync(token).ConfigureAwait(true);
        }
        finally { preparation?.Release(); }
        // This catches a token cancelled after the compile had already completed.
        token.ThrowIfCancellationRequested();
        // A prepared grid is keyed by both the immutable plan and the exact binding revision.
        if (!ReferenceEquals(current, _issuedPlan) || binding.InputHash != TrialSnapshotDigest(state, current.Stage))
            throw new InvalidOperationException("The trial pattern or calibration revision changed. Rebuild its preview before execution.");
        // Re-check after the await; do not trust UI state captured before asynchronous compilation.
        if (laserType != LaserDeviceState.CurrentType)
            throw new InvalidOperationException("试刻场景与当前激光器不同，请在底部「设置 → 激光控制」确认对应的激光器。");
        HardwareRuntimeLog.Write("Calibration.TrialCompiled", data: new Dictionary<string, object?>
        {
            ["stage"] = current.Stage.ToString(), ["preview"] = preview, ["points"] = current.Points.Count,
            ["addressSpanMm"] = binding.AddressSpan, ["elapsedMs"] = timer.ElapsedMilliseconds,
            ["preparedBeforeClick"] = preparation is not null
        });
        // Only real runs of native-DAC plans or of Spray speed mode get a runtime focus and an
        // initial-position compiler. Previews and all other runs return the trace as compiled.
        if (!preview && (current.NativeMm3dDac || frozenSettings.SpeedMode == Mm3dWizardSpeedMode.Spray))
        {
            trace.RuntimeCalibrationFocus = focusSettings;
            var compiledHash = trace.RuntimeContentSha256;
            // Session/absolute XY are computed only after CC3D's hardware position reply.
            trace.RuntimeCalibrationInitialPositionCompiler = initial => compiledHash is not null &&
                string.Equals(compiledHash, trace.RuntimeContentSha256, StringComparison.Ordinal) &&
                initial.X == 0 && initial.Y == 0 && initial.Z == 0 &&
                trace.InitialXDac == 0 && trace.InitialYDac == 0 && trace.InitialZDac == 0
                    ? trace
                    : Mm3dCalibrationTrialRunner.Compile(
                        current,
                        frozenSettings,
                        binding.Cor,
                        binding.AddressSpan,
                        binding.InputHash,
                        false,
                        binding.Transform,
                        laserType,
                        initial,
                        nativeSamplingTransform: binding.NativeSamplingTransform,
                        nativeCurveFocus: focusSettings,
                        nativeReturnTarget: binding.ReturnTarget);
        }
        return trace;
    }

    private async Task<CC3DProtocolTraceDocument?> CompileLatestTrialAsync(
        Func<Mm3dWizardTrialPlan?> refresh,
        Mm3dCalibrationWizardState state,
        bool preview,
        LaserPhysicalType laserType,
        CancellationToken token)
    {
        CC3DProtocolTraceDocument? trace = null;
        // Returns null when the first refresh yields no plan. Otherwise each plan is verified and
        // compiled in turn, and the last trace is returned once refresh yields null.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // _busy is false only while refresh and VerifyTrial run, and the finally sets it back
            // to true even when they throw.
            _busy = false;
            Mm3dWizardTrialPlan? plan;
            try
            {
                plan = refresh();
                if (plan is not null) VerifyTrial(plan, state);
            }
            finally { _busy = true; }
            if (plan is null) return trace;
            trace = await CompileTrialAsync(plan, state, preview, laserType, token);
        }
    }

    /// <summary>A bow trial is marked on the plain field: points keep their planar position.</summary>
    private static (double X, double Y, double Z) PlanarTransform(Mm3dWizardTrialPoint point) => (point.X, point.Y, point.Z);

    /// <summary>
    /// Unlike the apply path, this runs the full Check, including visual validation.
    /// </summary>
    public async Task RunBowTrialAsync(
        Mm3dBowApproximationSession session,
        Mm3dCalibrationWizardState state,
        bool preview,
        bool authorization,
        CancellationToken token)
    {
        Check(state);
        var binding = RequireBowSession(session, state);
        var plan = session.BuildPlan();
        // The draft token from BeginTrial is handed back to MarkTrialCompleted, but only after a
        // real run has finished.
        var draftToken = session.BeginTrial(plan);
        if (!preview && !authorization) throw new UnauthorizedAccessException("试刻需要本次出光授权。");
        // When the trial settings name no laser type, the current device type is used and the
        // mismatch check below is skipped.
        var laserType = state.Trial.LaserType ?? LaserDeviceState.CurrentType;
        // The pending state may move to another laser family after a trial; execution remains
        // bound to the laser type and current configuration captured before compilation.
        if (state.Trial.LaserType is not null && laserType != LaserDeviceState.CurrentType)
            throw new InvalidOperationException("试刻场景与当前激光器不同，请先在参数中确认。");
        // The settings are a JSON round-trip copy, so forcing RepeatCount to 1 changes only this
        // copy and leaves state.Trial untouched.
        var settings = JsonSerializer.Deserialize<Mm3dWizardTrialSettings>(JsonSerializer.SerializeToUtf8Bytes(state.Trial, TrialSnapshotJson), TrialSnapshotJson)!;
        settings.RepeatCount = 1;
        var focusConfig = binding.Package.FocusConfig;
        // Focus jump speed and delay come from the bow package's focus config, with the delay
        // multiplied by 1000. They fall back to 983025 and 800 when the package has no focus
        // config.
        var focus = new CC3DCalibrationFocusSettings(focusConfig?.FocusJumpSpeedDacPerSecond ?? 983_025d,
            (focusConfig?.FocusJumpDelayMilliseconds * 1000d) ?? 800d);
        var trace = Mm3dCalibrationTrialRunner.Compile(
            plan, settings, session.TrialCor, session.AddressSpanMm, binding.StateStamp, preview,
            PlanarTransform, laserType, nativeCurveFocus: focus);
        if (!preview && settings.SpeedMode == Mm3dWizardSpeedMode.Spray)
        {
            trace.RuntimeCalibrationFocus = focus;
            // In a real Spray run every reported initial position recompiles the plan.
            // CompileTrialAsync differs here, since it can reuse its trace at the zero position.
            trace.RuntimeCalibrationInitialPositionCompiler = initial =>
                Mm3dCalibrationTrialRunner.Compile(
                    plan, settings, session.TrialCor, session.AddressSpanMm, binding.StateStamp, false,
                    PlanarTransform, laserType, initial, nativeCurveFocus: focus);
        }
        // The linked source is published through _activeBowCancellation while the run lasts, so
        // cancelling it ends this trial just as the caller's token does. The finally clears that
        // field and _busy before the using statement disposes the source.
        using var trialTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            _activeBowCancellation = trialTokenSource;
            _busy = true;
            await _runner.RunAsync(trace, preview, authorization, trialTokenSource.Token).ConfigureAwait(true);
            trialTokenSource.Token.ThrowIfCancellationRequested();
        }
        finally { _busy = false; _activeBowCancellation = null; }
        // RequireBowSession is checked again against the state after the run, before a real run is
        // recorded as completed.
        RequireBowSession(session, state);
        if (!preview) session.MarkTrialCompleted(plan, draftToken);
    }
}
