/*
 * Drives the relief mark panel's laser tools: copying laser settings between the panel and the
 * current pen, a find-focus run that keeps marking a small hatched square, a red-light outline
 * preview, and marking a crystal positioning frame. Find-focus and frame marking both enter
 * through LaserOperationLaunchGate.TryRunAsync. Each checks the board, the service and the busy
 * flags (_marking, _frameMarking, _previewing, IsProcessing), builds tracks, wraps them in one pen
 * group through MarkJobBuilder, and passes that group to the hardware service. _focusCts is the
 * shared marker of an active focus run: IsFocusFinding reads it, the toggle cancels it, and
 * RunFocusJogAsync uses _focusJogGate so jogs run one at a time while it is set. Red-light preview
 * goes through the dynamic-focus output host when one exists and otherwise through RedLightHelper,
 * and a generation counter makes a background observer ignore the completion of any older preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>ViewModel for the transient Relief Map 2.5D mark panel.</summary>
public sealed partial class ReliefMarkPanelViewModel : BaseObject
{
    /// <summary>
    /// Notifies only on a real change, so writing back the same value from a binding raises no
    /// second PropertyChanged.
    /// </summary>
    public bool UseCircleFrame
    {
        get
        {
            return _useCircleFrame;
        }

        set
        {
            if (_useCircleFrame != value)
            {
                _useCircleFrame = value;
                RaisePropertyChanged(nameof(UseCircleFrame));
            }
        }
    }

    /// <summary>
    /// Copies the panel's speed, frequency and pulse width into the current pen, plus power unless
    /// the laser is lamp-pumped; the two status texts differ only in whether power is reported.
    /// </summary>
    private void _ApplyLaserToPen()
    {
        var pen = _CurrentPen();
        if (pen == null)
        {
            Status = Tr.T("ReliefVm_Status_NoCurrentPen");
            return;
        }

        ApplyLaserParametersToPen(pen, Power, SpeedMmPerS, FreqKHz, PulseWidthUs, !IsLampPumpedLaser);
        Status = IsLampPumpedLaser
            ? string.Format(Tr.T("ReliefVm_Status_AppliedPenLampPumped"), pen.Index, FreqKHz, PulseWidthUs)
            : string.Format(Tr.T("ReliefVm_Status_AppliedPenWithPower"), pen.Index, FreqKHz, PulseWidthUs, Power);
    }

    /// <summary>
    /// Changes the given pen in place. Pulse width is rounded to a whole number with Math.Round's
    /// default banker's rounding, so 12.6 becomes 13 and 12.5 becomes 12. When applyPower is false,
    /// the pen's existing power is kept.
    /// </summary>
    internal static void ApplyLaserParametersToPen(
        PenConfig pen,
        double power,
        double speedMmPerS,
        double frequencyKHz,
        double pulseWidthUs,
        bool applyPower)
    {
        if (pen == null)
        {
            throw new ArgumentNullException(nameof(pen));
        }

        pen.Speed = speedMmPerS;
        pen.Frequency = frequencyKHz;
        pen.PulseWidth = (int)Math.Round(pulseWidthUs);
        if (applyPower)
        {
            pen.Power = power;
        }
    }

    /// <summary>True while a find-focus run is active and the Stop button
    /// should remain visible. Drives the toggle button label.</summary>
    public bool IsFocusFinding => _focusCts != null;

    /// <summary>
    /// Runs one jog while holding _focusJogGate, so jogs never overlap. With no focus run active,
    /// the jog simply runs. With a run active, the method first polls every 10 ms for up to 3
    /// seconds until the service is authenticated and its extension-axis focus session is active;
    /// on timeout it cancels the run and stops processing before throwing. The gate is released on
    /// every path.
    /// </summary>
    public async Task RunFocusJogAsync(Func<Task> jogAsync)
    {
        // This check comes before the gate is taken, so refusing a jog under CC3D auxiliary output
        // during a focus run leaves nothing to release.
        if (UseCc3dAuxiliaryOutput && _focusCts != null)
        {
            throw new InvalidOperationException(AxisSettingsText.T("AuxiliaryUseCc3dJog"));
        }
        if (jogAsync == null)
        {
            throw new ArgumentNullException(nameof(jogAsync));
        }
        await _focusJogGate.WaitAsync();
        // _focusCts is read once after the gate is acquired; the later checks compare against this
        // copy to detect a run that was stopped or replaced in the meantime.
        var focusCts = _focusCts;
        if (focusCts == null)
        {
            try
            {
                await jogAsync();
            }
            finally
            {
                _focusJogGate.Release();
            }
            return;
        }

        var svc = LaserHardwareServiceFactory.InstanceOrNull;
        var jogCompleted = false;
        try
        {
            var authDeadline = DateTime.UtcNow.AddSeconds(3);
            while (svc?.IsAuthenticated != true || !svc.IsFocusFinderExtensionAxisSessionActive)
            {
                if (DateTime.UtcNow >= authDeadline)
                {
                    try { focusCts.Cancel(); }
                    catch (ObjectDisposedException) { }
                    // Any error from stopping is swallowed, so the timeout exception is the one
                    // the caller receives.
                    try { svc.StopProcessing(); }
                    catch { }
                    throw new TimeoutException(Tr.T("ReliefVm_Error_FocusLaserOffTimeout"));
                }
                await Task.Delay(10);
            }

            await jogAsync();
            // This is set only after the jog returns; the finally block uses it to tell a
            // completed jog from a timeout or a thrown jog.
            jogCompleted = true;
            // The completion message is shown only while the same run is still current and has not
            // been cancelled, so it cannot overwrite a stop message.
            if (ReferenceEquals(_focusCts, focusCts) && !focusCts.IsCancellationRequested)
            {
                Status = Tr.T("ReliefVm_Status_FocusJogComplete");
            }
        }
        finally
        {
            // This covers both the timeout and a jog that threw. It cancels the focus run and
            // stops the hardware so continuous focus marking does not go on after a failed move.
            if (!jogCompleted)
            {
                try { focusCts.Cancel(); }
                catch (ObjectDisposedException) { }
                try { svc?.StopProcessing(); }
                catch { }
                Status = Tr.T("ReliefVm_Status_FocusJogFailed");
            }
            _focusJogGate.Release();
        }
    }

    /// <summary>
    /// Find Focus toggle. Click → continuously mark a 5×5 mm square hatched at
    /// 0.1 mm with the current pen speed (500 mm/s fallback). Click again → cancel
    /// the run and stop processing.
    /// </summary>
    public async void ToggleFocusFinder()
    {
        // CC3D auxiliary output runs its own find-focus path.
        if (UseCc3dAuxiliaryOutput)
        {
            await ToggleCc3dFocusFinderAsync();
            return;
        }

        var svc = LaserHardwareServiceFactory.InstanceOrNull;
        // A non-null _focusCts means a run is active, so this click stops it. Cancel and
        // StopProcessing errors are ignored so the panel always returns to idle and IsFocusFinding
        // turns false.
        if (_focusCts != null)
        {
            try
            {
                _focusCts.Cancel();
            }
            catch
            {
            }
            try
            {
                svc?.StopProcessing();
            }
            catch
            {
            }
            _focusCts = null;
            RaisePropertyChanged(nameof(IsFocusFinding));
            Status = Tr.T("ReliefVm_Status_FocusStopped");
            return;
        }

        try
        {
            // TryRunAsync returns false when another operation holds the launch gate, and the run
            // body never executes. Because this is an async void method and no caller can observe
            // its task, every exception is caught here and shown in Status.
            if (!await LaserOperationLaunchGate.TryRunAsync(
                    "2.5D 找焦点连续出光",
                    _RunFocusFinderWithLaunchGateHeldAsync))
            {
                // No operation may enter while another holds the global launch gate.
                Status = $"{LaserOperationLaunchGate.CurrentOperation ?? "另一加工流程"}正在启动或运行，不能启动找焦点。";
            }
        }
        catch (Exception ex)
        {
            Status = $"找焦点出错: {ex.Message}";
        }
    }

    private async Task _RunFocusFinderWithLaunchGateHeldAsync()
    {
        if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_FindFocus")))
        {
            return;
        }

        var svc = LaserHardwareServiceFactory.InstanceOrNull;
        if (svc == null)
        {
            Status = Tr.T("ReliefVm_Status_FocusServiceNotReady");
            return;
        }
        // Refuses to start while the panel is marking, marking a frame, previewing, or while the
        // service is already processing.
        if (_marking || _frameMarking || _previewing || svc.IsProcessing)
        {
            Status = Tr.T("ReliefVm_Status_FocusBusy");
            return;
        }

        var pen = _CurrentPen();
        var type = LaserDeviceState.CurrentType;
        // This is a 5 mm square hatched every 0.1 mm: the border plus 49 horizontal lines, for 50
        // tracks in all.
        var tracks = _BuildFocusSquare(5.0, 0.1);
        // Pen speed is used only when it is positive; a missing pen or a speed of zero or less
        // falls back to 500 mm/s.
        double speed = pen != null && pen.Speed > 0 ? pen.Speed : 500.0;
        foreach (var t in tracks)
        {
            t.MarkSpeed = speed;
        }
        var group = MarkJobBuilder.BuildGroupFromTracks(
            tracks,
            sourceBody: null,
            pen,
            type,
            Tr.T("ReliefVm_Action_FindFocus"));
        var groups = new List<TELVIBEXPenGroup> { group };
        var config = new TELVIBEXMarkingConfig { VectorPointMode = false };

        // The source is stored in _focusCts before the start so that IsFocusFinding turns true and
        // a second click can cancel it. The token is not passed to the service: stopping works
        // through StopProcessing in the toggle, and ct only tells whether a false result followed
        // a user stop.
        var focusCts = new CancellationTokenSource();
        _focusCts = focusCts;
        var ct = focusCts.Token;
        RaisePropertyChanged(nameof(IsFocusFinding));
        Status = Tr.T("ReliefVm_Status_FocusRunning");

        try
        {
            var ok = await svc.StartFocusFinderWithExtensionAxisAsync(groups, fieldSize: null, config);
            if (!ct.IsCancellationRequested && !ok)
            {
                Status = Tr.T("ReliefVm_Status_FocusLaserFailed");
            }
        }
        catch (OperationCanceledException)
        {
            // user-initiated stop; no status change
        }
        catch (Exception ex)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_FocusError"), ex.Message);
        }
        finally
        {
            // Only the run that still owns _focusCts clears it. If a stop and a new run happened
            // while this one awaited, the newer run's source is left in place.
            if (ReferenceEquals(_focusCts, focusCts))
            {
                _focusCts = null;
                RaisePropertyChanged(nameof(IsFocusFinding));
            }
        }
    }

    /// <summary>
    /// Whether red-light preview (continuous loop along the object's outline)
    /// is currently active. Drives the toggle button's color and label so the
    /// user can see whether the laser is currently tracing the artwork.
    /// </summary>
    public bool IsRedLightPreviewing =>
        ReliefDynamicFocusOutputHost.Current?.IsWorkspacePreviewActive == true ||
        LaserHardwareServiceFactory.InstanceOrNull?.IsRedLightRunning == true;

    /// <summary>
    /// Wraps the operator-facing error text in the localized red-light failure message.
    /// </summary>
    private static string FormatWorkspacePreviewFailure(Exception error)
    {
        var operatorMessage = OperatorErrorText.Format(error);
        return string.Format(Tr.T("ReliefVm_Status_RedLightFailed"), operatorMessage);
    }

    /// <summary>
    /// Lets callers await the latest preview observer; the task is already complete when no preview
    /// has been started.
    /// </summary>
    internal Task WorkspacePreviewObserverCompletion =>
        _workspacePreviewObserver ?? Task.CompletedTask;

    /// <summary>
    /// The public stop leaves the galvo where it is instead of returning it to centre.
    /// </summary>
    public void StopRedLightPreview()
    {
        StopRedLightPreview(returnGalvoCenter: false);
    }

    /// <summary>
    /// A pending red-light-to-mark handoff is always cancelled first, even when no preview is
    /// running. The method then stops whichever backends are active (the host's workspace preview,
    /// RedLightHelper, or both) and notifies once.
    /// </summary>
    private void StopRedLightPreview(bool returnGalvoCenter)
    {
        CancelRedLightMarkHandoff();
        if (!IsRedLightPreviewing)
            return;

        var output = ReliefDynamicFocusOutputHost.Current;
        if (output?.IsWorkspacePreviewActive == true)
            output.StopWorkspacePreview(returnGalvoCenter);
        if (LaserHardwareServiceFactory.InstanceOrNull?.IsRedLightRunning == true)
        {
            RedLightHelper.StopRedLight();
        }
        RaisePropertyChanged(nameof(IsRedLightPreviewing));
    }

    /// <summary>
    /// Toggle red-light preview of the selected object's world-XY outline.
    /// First click walks the outline as a continuous loop until pressed again.
    /// </summary>
    public void ToggleRedLightPreview()
    {
        // The counter is incremented before the core runs and decremented in finally, so it stays
        // balanced even when the core throws.
        Interlocked.Increment(ref _operationFeedbackDepth);
        try
        {
            ToggleRedLightPreviewCore();
        }
        catch (Exception error)
        {
            // Any exception becomes an operator message and is published as a failure instead of
            // reaching the UI thread.
            Status = OperatorErrorText.Format(error);
            MarkingOperationFeedback.Publish(Status, failure: true);
        }
        finally
        {
            System.Threading.Interlocked.Decrement(ref _operationFeedbackDepth);
        }
    }

    private void ToggleRedLightPreviewCore()
    {
        // The checks run in a fixed order: a pending handoff is cancelled first, then a running
        // preview is stopped, and only an idle panel starts a new preview.
        if (IsRedLightMarkHandoffPending)
        {
            CancelRedLightMarkHandoff();
            return;
        }

        if (IsRedLightPreviewing)
        {
            StopRedLightPreview();
            Status = Tr.T("ReliefVm_Status_RedLightStopped");
            return;
        }

        var output = ReliefDynamicFocusOutputHost.Current;
        // When a dynamic-focus output host exists, it owns the preview completely and the
        // RedLightHelper path below is never reached.
        if (output != null)
        {
            if (!TryToggleModelRedLightPreview(output, BuildWorkspaceRedLightOutlines()))
            {
                Status = Tr.T("ReliefVm_Error_RedLightUnavailable");
                MarkingOperationFeedback.Publish(Status, failure: true);
            }
            return;
        }
        // Without an output host, CC3D auxiliary output and a slice selection have no preview
        // path, so they are reported as unavailable.
        if (UseCc3dAuxiliaryOutput || HasSelectedSlice)
        {
            Status = Tr.T("ReliefVm_Error_RedLightUnavailable");
            MarkingOperationFeedback.Publish(Status, failure: true);
            return;
        }

        if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_RedLightPreview")))
        {
            return;
        }

        var outline = _WorldXyOutline();
        // At least two points are needed for a traceable outline; null covers a request that could
        // not be built and missing bounds.
        if (outline == null || outline.Count < 2)
        {
            Status = IsPhotoPanel
                ? Tr.T("ReliefVm_Status_RedLightSelectPhoto")
                : Tr.T("ReliefVm_Status_RedLightSelectModel");
            return;
        }

        // IsRedLightPreviewing is notified whether or not the start succeeded, so the toggle shows
        // the real hardware state.
        var red = RedLightHelper.StartRedLight(outline, out var error);
        RaisePropertyChanged(nameof(IsRedLightPreviewing));
        Status = red
            ? (IsPhotoPanel
                ? string.Format(Tr.T("ReliefVm_Status_RedLightPhotoRunning"), PhotoWidthMm, PhotoHeightMm)
                : Tr.T("ReliefVm_Status_RedLightModelRunning"))
            : string.Format(Tr.T("ReliefVm_Status_RedLightStartFailed"), error ?? Tr.T("ReliefVm_Error_RedLightUnavailable"));
        if (!red)
        {
            MarkingOperationFeedback.Publish(Status, failure: true);
        }
    }

    /// <summary>
    /// Entry point for a caller-supplied world outline, which FlatRedLightOutline converts before
    /// the shared toggle logic runs.
    /// </summary>
    internal bool TryToggleWorkspaceRedLightPreview(
        IReliefDynamicFocusOutput output,
        IReadOnlyList<TELVIBEX.Occt.Pnt> worldOutline)
    {
        return TryToggleModelRedLightPreview(output, FlatRedLightOutline(worldOutline));
    }

    /// <summary>
    /// Returns false only when there is no output, or when the output neither supports nor is
    /// running a workspace preview. Every other outcome returns true because the status has already
    /// been set here, including an empty selection and a failed start.
    /// </summary>
    private bool TryToggleModelRedLightPreview(
        IReliefDynamicFocusOutput output,
        IReadOnlyList<ReliefRedLightOutline> outlines)
    {
        if (output == null || (!output.SupportsWorkspacePreview && !output.IsWorkspacePreviewActive))
            return false;
        // An active preview turns this call into a stop, whatever outlines are passed.
        if (output.IsWorkspacePreviewActive)
        {
            output.StopWorkspacePreview();
            RaisePropertyChanged(nameof(IsRedLightPreviewing));
            Status = Tr.T("ReliefVm_Status_RedLightStopped");
            return true;
        }
        if (outlines.Count == 0)
        {
            // Panels with batch controls publish a failure with a hint to select objects or about
            // a missing outline; other panels only set a status.
            if (SupportsBatchControls)
            {
                Status = Tr.T(SelectMark ? "ObjEng_25DSelectObjects" : "MW_RedLightNoOutline");
                MarkingOperationFeedback.Publish(Status, failure: true);
            }
            else
            {
                Status = Tr.T(IsPhotoPanel
                    ? "ReliefVm_Status_RedLightSelectPhoto"
                    : "ReliefVm_Status_RedLightSelectModel");
            }
            return true;
        }

        string error;
        var focus = ResolveWorkspaceRedLightFocus(outlines);
        var started = output.TryStartModelWorkspacePreview(focus, out error);
        RaisePropertyChanged(nameof(IsRedLightPreviewing));
        if (!started)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_RedLightStartFailed"), error ?? Tr.T("ReliefVm_Error_RedLightUnavailable"));
            MarkingOperationFeedback.Publish(Status, failure: true);
            return true;
        }
        Status = IsPhotoPanel
            ? string.Format(Tr.T("ReliefVm_Status_RedLightPhotoRunning"), PhotoWidthMm, PhotoHeightMm)
            : Tr.T("ReliefVm_Status_RedLightModelRunning");
        // Each successful start raises the generation. The observer compares against it so that
        // the completion of an older preview cannot change the state of a newer one.
        var generation = Interlocked.Increment(ref _workspacePreviewGeneration);
        var feedback = new WorkspacePreviewFeedback(
            output, output.WorkspacePreviewCompletion, generation);
        _workspacePreviewFeedback = feedback;
        // The observer task is stored rather than awaited, so the toggle returns at once;
        // WorkspacePreviewObserverCompletion exposes this task.
        _workspacePreviewObserver = ObserveWorkspacePreviewAsync(feedback);
        return true;
    }

    /// <summary>
    /// Waits for the preview to finish. If it is still the current preview on the current output
    /// host, the method refreshes IsRedLightPreviewing and reports a stop or a failure.
    /// </summary>
    private async Task ObserveWorkspacePreviewAsync(WorkspacePreviewFeedback feedback)
    {
        Exception failure = null;
        try
        {
            // A null completion counts as already finished, so the observer goes straight to its
            // checks.
            await (feedback.Completion ?? Task.CompletedTask);
        }
        catch (OperationCanceledException)
        {
            // The initiating command already owns the status shown to the
            // operator.
        }
        catch (Exception error)
        {
            failure = error;
            OperatorErrorText.Format(error);
        }
        // The completion is stale when a newer preview has started or the output host has been
        // replaced, so nothing is reported.
        if (feedback.Generation != _workspacePreviewGeneration ||
            !ReferenceEquals(ReliefDynamicFocusOutputHost.Current, feedback.Output))
        {
            return;
        }
        RaisePropertyChanged(nameof(IsRedLightPreviewing));
        // When red light hands off to marking, resetting this unrelated UI
        // state would publish a misleading "stopped" message before the
        // marking context enters its busy state.
        if (Volatile.Read(ref feedback.HandoffOwned) != 0 ||
            feedback.Generation != _workspacePreviewGeneration ||
            !ReferenceEquals(ReliefDynamicFocusOutputHost.Current, feedback.Output))
        {
            return;
        }
        // Leave an explicit stop/fault visible; do not clobber a newly started marking.
        if (!IsMarking && !IsRedLightMarkHandoffPending && !feedback.Output.IsWorkspacePreviewActive)
        {
            // A null failure means the preview ended normally or was cancelled, which is shown as
            // stopped; otherwise the formatted exception is shown and published with failure set.
            Status = failure == null
                ? Tr.T("ReliefVm_Status_RedLightStopped")
                : FormatWorkspacePreviewFailure(failure);
            MarkingOperationFeedback.Publish(Status, failure: failure != null);
        }
    }

    /// <summary>
    /// Compute the world-XY polygon to red-light: the crystal artwork outline,
    /// the photo rectangle, the stored mark outline, or the bounding rectangle
    /// of the selected geometry.
    /// </summary>
    private List<Pnt> _WorldXyOutline()
    {
        // The crystal workspace takes priority over every other outline source.
        if (IsCrystalWorkspaceActive)
            return _CrystalArtworkOutline();
        if (IsPhotoPanel && HasPhoto)
        {
            var photoBody = _photoBody;
            // The photo body's transform is used only when its shape is an image and the body
            // belongs to the current document. Its corners (0,0) to (width,height) are
            // transformed, Z is set to 0, and the first point is repeated to close the loop.
            if (photoBody?.Shape is ImageGeneratedShape image &&
                ReferenceEquals(photoBody.OwnerDocument, InteractiveContext.Current?.Document))
            {
                var transform = photoBody.GetTransformation();
                var width = image.PhysicalWidth;
                var height = image.PhysicalHeight;
                var bottomLeft = new Pnt(0, 0, 0).Transformed(transform);
                var bottomRight = new Pnt(width, 0, 0).Transformed(transform);
                var topRight = new Pnt(width, height, 0).Transformed(transform);
                var topLeft = new Pnt(0, height, 0).Transformed(transform);
                return new List<Pnt>
                {
                    new(bottomLeft.X, bottomLeft.Y, 0), new(bottomRight.X, bottomRight.Y, 0),
                    new(topRight.X, topRight.Y, 0), new(topLeft.X, topLeft.Y, 0),
                    new(bottomLeft.X, bottomLeft.Y, 0)
                };
            }

            // The fallback is a rectangle of the photo's size centred on the origin; for example,
            // 40 × 30 mm gives corners at ±20 and ±15.
            var halfW = PhotoWidthMm / 2.0;
            var halfH = PhotoHeightMm / 2.0;
            return new List<Pnt>
            {
                new(-halfW, -halfH, 0), new(halfW, -halfH, 0),
                new(halfW, halfH, 0), new(-halfW, halfH, 0), new(-halfW, -halfH, 0)
            };
        }
        ReliefMarkRequest cfg;
        // If the request cannot be built, there is no outline and the caller reports that nothing
        // is selected.
        try { cfg = BuildRequest(); } catch { return null; }

        // Reuse the stored mark artwork outline when one is available.
        if (!IsPhotoPanel && !IsDotMode && TryGetStoredRedLightOutline(cfg, out var storedOutline))
            return storedOutline;

        IReadOnlyList<(Pnt A, Pnt B, Pnt C)> triangles = null;
        // Grayscale panels skip both the merge bodies and the standalone solid, so they always use
        // _WorldTriangles.
        var mergeBodies = IsGrayscalePanel ? null : _SelectedMergeBodies();
        if (mergeBodies != null)
        {
            var mergeParts = _CollectMergeParts(mergeBodies);
            var dbg = new List<(string, double[])>();
            triangles = _ExtractMergedTriangles(mergeParts, dbg);
        }
        else
        {
            var body = IsGrayscalePanel ? null : _SelectedStandaloneSolidBody();
            if (body != null)
            {
                try
                {
                    using var snapshot = ReliefGeometrySnapshot.Capture(body);
                    triangles = snapshot?.ExtractTriangles();
                }
                catch { triangles = null; }
                // If capturing or extracting the snapshot throws or returns null, the outline
                // falls back to _WorldTriangles.
                if (triangles == null) triangles = _WorldTriangles();
            }
            else
            {
                triangles = _WorldTriangles();
            }
        }

        // Only the XY bounding rectangle of the triangles is traced, not their actual silhouette.
        var bounds = _EffectiveWorldXyBounds(triangles, cfg);
        if (!bounds.HasValue) return null;
        var (minX, maxX, minY, maxY) = bounds.Value;
        return new List<Pnt>
        {
            new(minX, minY, 0), new(maxX, minY, 0),
            new(maxX, maxY, 0), new(minX, maxY, 0),
            new(minX, minY, 0)
        };
    }

    /// <summary>
    /// Mark the crystal positioning frame for the entered crystal size.
    /// Not available while a split work area is active.
    /// </summary>
    public async void MarkCrystalFrame()
    {
        // CC3D auxiliary output uses its own frame routine, which bypasses the launch gate
        // handling below.
        if (UseCc3dAuxiliaryOutput)
        {
            await MarkCc3dCrystalFrameAsync();
            return;
        }

        try
        {
            // A split work area on the output host blocks frame marking before the launch gate is
            // even tried.
            if (ReliefDynamicFocusOutputHost.Current?.WorkArea.HasValue == true)
            {
                Status = "分图已开启：水晶定位框尚未接入分区加工，请使用分图红光核对工件位置。";
                return;
            }
            if (!await LaserOperationLaunchGate.TryRunAsync(
                    "2.5D 水晶定位框标刻",
                    _MarkCrystalFrameWithLaunchGateHeldAsync))
            {
                Status = $"{LaserOperationLaunchGate.CurrentOperation ?? "另一加工流程"}正在启动或运行，不能打定位框。";
            }
        }
        catch (Exception ex)
        {
            Status = $"打定位框出错: {ex.Message}";
        }
    }

    private async Task _MarkCrystalFrameWithLaunchGateHeldAsync()
    {
        // Both sizes must be finite and larger than SurfaceFocusMatchToleranceMm; NaN, infinity,
        // zero or negative sizes prompt the user to enter a size.
        if (!double.IsFinite(_crystalSizeXMm) || !double.IsFinite(_crystalSizeYMm) ||
            _crystalSizeXMm <= SurfaceFocusMatchToleranceMm || _crystalSizeYMm <= SurfaceFocusMatchToleranceMm)
        {
            Status = Tr.T("ReliefVm_Status_FrameEnterCrystalSize");
            return;
        }
        if (!_RequireConnectedBoard(Tr.T("ReliefVm_Action_MarkFrame")))
        {
            return;
        }

        var svc = LaserHardwareServiceFactory.InstanceOrNull;
        if (svc == null)
        {
            Status = Tr.T("ReliefVm_Status_FrameServiceNotReady");
            return;
        }
        // Unlike find-focus, frame marking is also refused while a find-focus run is active.
        if (_marking || _frameMarking || _previewing || svc.IsProcessing || IsFocusFinding)
        {
            Status = Tr.T("ReliefVm_Status_FrameBusy");
            return;
        }

        // A field size of zero or less is passed on as null and skips the check. A known field is
        // checked with a 1e-9 mm tolerance; for example, a 110 mm field accepts 110 × 80 but
        // rejects 110.1 × 80.
        double? fieldSizeMm = svc.FieldSize > 0 ? svc.FieldSize : null;
        if (fieldSizeMm.HasValue)
        {
            var field = fieldSizeMm.Value;
            if (_crystalSizeXMm > field + 1e-9 || _crystalSizeYMm > field + 1e-9)
            {
                Status = string.Format(Tr.T("ReliefVm_Status_FrameOutOfField"), _crystalSizeXMm, _crystalSizeYMm, field);
                return;
            }
        }

        // A running red-light loop must not keep the scanner while the frame is marked.
        try
        {
            RedLightHelper.StopRedLight();
            RaisePropertyChanged(nameof(IsRedLightPreviewing));
        }
        catch
        {
        }

        var pen = _CurrentPen();
        var type = LaserDeviceState.CurrentType;
        var tracks = _BuildCrystalFrameTracks(_crystalSizeXMm, _crystalSizeYMm);
        // Same speed fallback as find-focus: a positive pen speed is used, otherwise 500 mm/s.
        double speed = pen != null && pen.Speed > 0 ? pen.Speed : 500.0;
        foreach (var t in tracks)
        {
            t.MarkSpeed = speed;
        }
        var group = MarkJobBuilder.BuildGroupFromTracks(
            tracks,
            sourceBody: null,
            pen,
            type,
            Tr.T("ReliefVm_Action_MarkFrame"));
        var groups = new List<TELVIBEXPenGroup> { group };
        var config = new TELVIBEXMarkingConfig { VectorPointMode = false };

        Status = string.Format(Tr.T("ReliefVm_Status_FrameMarking"), _crystalSizeXMm, _crystalSizeYMm);
        // _frameMarking makes IsMarking true and blocks the other starts; the finally block clears
        // it even when processing throws.
        _frameMarking = true;
        RaisePropertyChanged(nameof(IsMarking));
        try
        {
            var ok = await svc.StartProcessingMultiGroupAsync(groups, fieldSizeMm, config, 3000, false);
            Status = ok
                ? Tr.T("ReliefVm_Status_FrameComplete")
                : Tr.T("ReliefVm_Status_FrameLaserFailed");
        }
        catch (Exception ex)
        {
            Status = string.Format(Tr.T("ReliefVm_Status_FrameError"), ex.Message);
        }
        finally
        {
            _frameMarking = false;
            RaisePropertyChanged(nameof(IsMarking));
        }
    }

    /// <summary>
    /// Builds a closed border and then open left-to-right lines at every hatch step strictly inside
    /// the square. Nothing is drawn on the bottom or top edge.
    /// </summary>
    private static List<LaserTrack> _BuildFocusSquare(double sizeMm, double hatchMm)
    {
        double half = sizeMm / 2.0;
        var tracks = new List<LaserTrack>();
        tracks.Add(new LaserTrack
        {
            IsClosed = true,
            Points = new List<Pnt>
            {
                new(-half, -half, 0),
                new(half, -half, 0),
                new(half,  half, 0),
                new(-half, half, 0),
                new(-half, -half, 0),
            },
        });
        // With size 5 and hatch 0.1, half is 2.5 and lines fall at y = -2.4 to 2.4, giving 49
        // lines. The 1e-9 margin stops accumulated floating error from adding a line on the top
        // edge.
        for (double y = -half + hatchMm; y < half - 1e-9; y += hatchMm)
        {
            tracks.Add(new LaserTrack
            {
                IsClosed = false,
                Points = new List<Pnt>
                {
                    new(-half, y, 0),
                    new(half, y, 0),
                },
            });
        }
        return tracks;
    }

    /// <summary>
    /// Crystal positioning frame centred at world (0,0): the crystal rectangle
    /// (length × width), a small centre cross, and direction arrows along +X
    /// near the bottom edge and along +Y near the left edge.
    /// </summary>
    private static List<LaserTrack> _BuildCrystalFrameTracks(double xMm, double yMm)
    {
        // Worked example, 40 × 30 mm: the half-sizes are 20 and 15 and minHalf is 15. That gives
        // tick 3.75, strokeUnit min(4.2, 2.4) = 2.4, arrowLength min(9.75, max(3.36, 1.8)) = 3.36,
        // and baselines at y = -11.64 and x = -16.64. Both arrow shafts run from -4.32 to 4.32.
        double halfX = xMm / 2.0, halfY = yMm / 2.0;
        double minHalf = Math.Min(halfX, halfY);
        // Arm length of the centre cross.
        double tick = minHalf * 0.25;
        // Arrow stroke scales with the crystal, clamped so it stays visible
        // on small crystals and modest on large ones.
        double strokeUnit = Math.Min(minHalf * 0.28, Math.Max(0.12, Math.Min(4.0, minHalf * 0.16)));
        // The arrow length is at most 0.65 of the smaller half-size and at least the larger of 1.4
        // strokes and 0.12 of that half-size.
        double arrowLength = Math.Min(minHalf * .65,
            Math.Max(strokeUnit * 1.4, minHalf * .12));
        // Arrow baselines are inset from the bottom and left edges.
        double yHalf = -halfY + arrowLength;
        double xHalf = -halfX + arrowLength;

        var tracks = new List<LaserTrack>();
        tracks.Add(new LaserTrack
        {
            IsClosed = true,
            Points = new List<Pnt>
            {
                new(-halfX, -halfY, 0),
                new( halfX, -halfY, 0),
                new( halfX,  halfY, 0),
                new(-halfX,  halfY, 0),
                new(-halfX, -halfY, 0),
            },
        });
        tracks.Add(new LaserTrack
        {
            IsClosed = false,
            Points = new List<Pnt>
            {
                new(-tick, 0, 0),
                new( tick, 0, 0),
            },
        });
        tracks.Add(new LaserTrack
        {
            IsClosed = false,
            Points = new List<Pnt>
            {
                new(0, -tick, 0),
                new(0,  tick, 0),
            },
        });

        // +X arrow, only drawn when there is room for more than one stroke.
        double xStart = Math.Max(-halfX + arrowLength, -strokeUnit * 1.8);
        // The shaft spans at most ±1.8 strokes around the centre and stays inside the inset. The
        // last three points draw the two barbs, returning to the tip between them; for example, a
        // 1 × 1 mm crystal still gets a shaft from -0.216 to 0.216.
        double xEnd = Math.Min(halfX - arrowLength, strokeUnit * 1.8);
        if (xEnd - xStart > strokeUnit)
        {
            tracks.Add(new LaserTrack
            {
                IsClosed = false,
                Points = new List<Pnt>
                {
                    new(xStart, yHalf, 0),
                    new(xEnd, yHalf, 0),
                    new(xEnd - strokeUnit, yHalf - strokeUnit * .55, 0),
                    new(xEnd, yHalf, 0),
                    new(xEnd - strokeUnit, yHalf + strokeUnit * .55, 0),
                },
            });
        }

        // +Y arrow, same construction rotated onto the left side.
        double yStart = Math.Max(-halfY + arrowLength, -strokeUnit * 1.8);
        // The Y arrow's shaft is clamped the same way, using the Y half-size.
        double yEnd = Math.Min(halfY - arrowLength, strokeUnit * 1.8);
        if (yEnd - yStart > strokeUnit)
        {
            tracks.Add(new LaserTrack
            {
                IsClosed = false,
                Points = new List<Pnt>
                {
                    new(xHalf, yStart, 0),
                    new(xHalf, yEnd, 0),
                    new(xHalf - strokeUnit * .55, yEnd - strokeUnit, 0),
                    new(xHalf, yEnd, 0),
                    new(xHalf + strokeUnit * .55, yEnd - strokeUnit, 0),
                },
            });
        }
        return tracks;
    }

    /// <summary>
    /// Load the current pen's laser parameters into the panel.
    /// </summary>
    private void _LoadLaserFromPen()
    {
        // Without a current pen, the panel values are left as they are.
        var pen = _CurrentPen();
        if (pen == null) return;
        // Always pull physical speed and repetition because they are common
        // to both output technologies.  Lamp mode does not take its power
        // from the pen.
        SpeedMmPerS = pen.Speed;
        FreqKHz = pen.Frequency;
        // ApplyLaserParametersToPen stores a rounded whole pulse width, so loading it back returns
        // that value rather than a fractional one entered earlier.
        PulseWidthUs = pen.PulseWidth;
        if (!IsLampPumpedLaser)
        {
            Power = pen.Power;
        }
    }
}
