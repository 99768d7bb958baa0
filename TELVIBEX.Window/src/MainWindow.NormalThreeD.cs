using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using OpenOcctPnt = TELVIBEX.Occt.Pnt;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window;

public partial class MainWindow : IReliefDynamicFocusOutput
{
    /// <summary>
    /// An active tiled run takes precedence. _TiledDirectPreview tells its preview apart from its
    /// mark.
    /// </summary>
    internal bool IsNormalThreeDHardwarePreviewActive => (IsTiledDirectRunning && _TiledDirectPreview) || _NormalThreeDHardwareRun.IsPreviewActive;
    internal Task? NormalThreeDHardwareRunCompletion => IsTiledDirectRunning ? _TiledDirectRun : _NormalThreeDHardwareRun.CurrentRun;
    internal bool IsNormalThreeDHardwareMarkActive => (IsTiledDirectRunning && !_TiledDirectPreview) || _NormalThreeDHardwareRun.IsMarkActive;

    internal bool TryHandleNormalThreeDHotkey(Key key, IDisposable? routedLaunchLease = null)
    {
        HardwareRuntimeLog.Write("UI.CC3D.Hotkey", data: new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["key"] = key.ToString(),
            ["normalModeActive"] = IsNormalThreeDMarkModeActive
        });
        // Other keys, or a mode other than normal 3D, return false so other handlers can take the
        // key.
        if (!IsNormalThreeDMarkModeActive || key is not (Key.F1 or Key.F2))
        {
            return false;
        }
        // A tiled run is stopped before anything else. F1 stops it only if it is a preview, while
        // F2 stops a preview or a mark.
        if (TryStopTiledDirectRun(preview: key is Key.F1))
        {
            return true;
        }
        // While a manual calibration session is active, the only keys that pass are F1 with a
        // preview running and F2 with a mark running, and those only stop the run. Every other key
        // is consumed with true so that nothing new starts.
        if (ManualCalibrationSessionScope.IsActive)
        {
            if (key is not Key.F1 || !IsNormalThreeDHardwarePreviewActive)
            {
                if (key is not Key.F2 || !IsNormalThreeDHardwareMarkActive)
                {
                    return true;
                }
            }
        }
        // The multi-head handler is consulted only when no routed lease was passed. A call that
        // carries a lease skips it.
        if (routedLaunchLease is null && MainWindowProcessingParameterBar.TryHandleMultiHeadCc3dHotkey(key))
        {
            return true;
        }
        // In tiled output the key is always consumed, even when group or trajectory building
        // fails. Only F2 checks the ExecuteMarking permission.
        if (IsTiledOutputActive)
        {
            if (key is Key.F2 && !UserSession.EnsurePermission(UserPermission.ExecuteMarking, this))
            {
                return true;
            }
            if (key is Key.F1)
            {
                var redLight = LoadNormalThreeDRedLightSettings();
                if (_TryBuildNormalThreeDRedLightGroups(redLight, out var previewPenGroups))
                {
                    TryStartTiledDirectRun(
                        LaserHardwareServiceFactory.BoardManager.ActiveBoard,
                        previewPenGroups,
                        preview: true,
                        loop: true,
                        routedLaunchLease,
                        builtinRedLightMode: redLight.BuiltinRedLightMode);
                }
            }
            else if (_TryBuildNormalThreeDTrajectory(out var penGroups, out _, true, true))
            {
                TryStartTiledDirectRun(LaserHardwareServiceFactory.BoardManager.ActiveBoard, penGroups, preview: false, loop: false, routedLaunchLease);
            }
            return true;
        }

        // A second press of the same key stops the matching independent run instead of starting
        // another one.
        if (key is Key.F1 && _NormalThreeDHardwareRun.TryStopPreview())
        {
            HardwareRuntimeLog.Write("UI.3D.CC3DPreviewStopRequested", "The operator toggled F1 to stop the independent CC3D XYZ preview.");
            return true;
        }
        if (key is Key.F2 && _NormalThreeDHardwareRun.TryStopMark())
        {
            HardwareRuntimeLog.Write("UI.3D.CC3DMarkStopRequested", "The operator toggled F2 to abort the independent CC3D XYZ mark fail-dark.");
            return true;
        }
        var preview = key is Key.F1;
        var mode = preview ? CC3DExecutionMode.RedLightPreview : CC3DExecutionMode.Mark;
        // runSafetyService is assigned only inside the prepare callback. The safety-capture and
        // correction lambdas read it later, so they must run after preparation. The null-forgiving
        // operator depends on that order.
        ILaserHardwareService? runSafetyService = null;
        if (!_NormalThreeDHardwareRun.TryStart(
                mode,
                preview ? Tr.T("PpBar_RedLight") : Tr.T("MW_OperationF2Marking"),
                () => _PrepareNormalThreeDHardwareRequest(mode, out runSafetyService),
                routedLaunchLease,
                activeOperation => _ShowNormalThreeDOutputNoticeOnUi(Tr.F("MW_OperationAlreadyRunning", activeOperation), preview),
                ex => _HandleNormalThreeDHardwareFailure(ex, preview),
                () => NormalThreeDCc3dSafetyState.Capture(runSafetyService),
                (request, cancellationToken) => PrepareOutputCorrectionAsync(runSafetyService!, request, cancellationToken)))
        {
            // When TryStart refuses, the notice names the operation currently holding the launch
            // gate. If there is none, it falls back to this run's own label.
            _ShowNormalThreeDOutputNoticeOnUi(Tr.F("MW_OperationAlreadyRunning", LaserOperationLaunchGate.CurrentOperation ?? Tr.T(preview ? "PpBar_RedLight" : "MW_OperationF2Marking")), preview);
        }
        return true;
    }

    /// <summary>
    /// A tiled preview is stopped first. returnGalvoCenter applies only to the independent run.
    /// </summary>
    internal bool TryStopNormalThreeDHardwarePreview(bool returnGalvoCenter = false)
        => TryStopTiledDirectRun(preview: true) || _NormalThreeDHardwareRun.TryStopPreview(returnGalvoCenter);

    /// <summary>
    /// Escape stops only the run described by owned, and only while it is a preview.
    /// </summary>
    internal bool TryStopPreviewFromEscape(NormalThreeDCc3dRunCoordinator.OwnedRun owned)
        => _NormalThreeDHardwareRun.TryStopPreview(owned);

    /// <summary>独立执行的 CC3D XYZ 红光预览。</summary>
    internal bool TryStartNormalThreeDHardwarePreview(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> previewPenGroups,
        bool loop,
        IDisposable? routedLaunchLease = null,
        bool? builtinRedLightMode = null)
        => TryStartNormalThreeDHardwarePreview(
            board,
            previewPenGroups,
            loop,
            out _,
            routedLaunchLease,
            builtinRedLightMode);

    /// <summary>Starts a preview and returns its unique run descriptor to the
    /// caller that owns high-level operation cleanup.</summary>
    internal bool TryStartNormalThreeDHardwarePreview(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> previewPenGroups,
        bool loop,
        out NormalThreeDCc3dRunCoordinator.OwnedRun owned,
        IDisposable? routedLaunchLease = null,
        bool? builtinRedLightMode = null)
        => TryStartCc3dHardwarePreview(
            board,
            previewPenGroups,
            loop,
            routedLaunchLease,
            reliefWorkspace: false,
            out owned,
            builtinRedLightMode);

    private bool TryStartCc3dHardwarePreview(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> previewPenGroups,
        bool loop,
        IDisposable? routedLaunchLease,
        bool reliefWorkspace,
        out NormalThreeDCc3dRunCoordinator.OwnedRun? owned,
        bool? builtinRedLightMode = null,
        bool previewXyOnly = false)
    {
        owned = null;
        if (ManualCalibrationSessionScope.IsActive)
        {
            return false;
        }
        // For the relief workspace the 2.5D extension axis must be active and the rotary-axis
        // window closed. Otherwise normal 3D mark mode is required. A null board or empty pen
        // groups also refuse the start.
        if (!(reliefWorkspace ? IsExtensionAxis25DActive && !IsRotaryAxisWindowActive : IsNormalThreeDMarkModeActive) ||
            board is null ||
            previewPenGroups is not { Count: > 0 })
        {
            return false;
        }
        // The tiled path returns its own result and leaves owned null, even when the start is
        // accepted.
        if (IsTiledOutputActive)
        {
            return TryStartTiledDirectRun(
                board,
                previewPenGroups,
                preview: true,
                loop,
                routedLaunchLease,
                builtinRedLightMode: builtinRedLightMode,
                previewXyOnly: previewXyOnly);
        }

        ILaserHardwareService? runSafetyService = null;
        var accepted = _NormalThreeDHardwareRun.TryStartOwned(
            CC3DExecutionMode.RedLightPreview,
            Tr.T("PpBar_RedLight"),
            () =>
            {
                // Looping previews pass 1000000 with 0. A single pass uses 1 with -1.
                var preparedRequest = _PrepareNormalThreeDHardwareRequest(
                    CC3DExecutionMode.RedLightPreview,
                    out runSafetyService,
                    board,
                    previewPenGroups,
                    (uint)(loop ? 1000000 : 1),
                    loop ? 0 : -1,
                    reliefWorkspace,
                    builtinRedLightMode,
                    previewXyOnly);
                // In the relief workspace a null request becomes an exception, so the failure
                // reaches the handler below instead of ending silently.
                if (reliefWorkspace && preparedRequest is null)
                {
                    throw new InvalidOperationException("红光预览未能启动，未启动标刻。");
                }
                return preparedRequest;
            },
            routedLaunchLease,
            activeOperation =>
            {
                // The relief workspace throws here instead of showing a UI notice. Its failures
                // are only logged.
                if (reliefWorkspace)
                {
                    throw new InvalidOperationException(Tr.F("MW_OperationAlreadyRunning", activeOperation));
                }
                _ShowNormalThreeDOutputNoticeOnUi(Tr.F("MW_OperationAlreadyRunning", activeOperation), preview: true);
            },
            ex =>
            {
                if (reliefWorkspace)
                {
                    HardwareRuntimeLog.Write("UI.25D.Cc3dPreviewFailed", exception: ex);
                    return;
                }

                _HandleNormalThreeDHardwareFailure(ex, preview: true);
            },
            out owned,
            () => NormalThreeDCc3dSafetyState.Capture(runSafetyService),
            (request, cancellationToken) => PrepareOutputCorrectionAsync(runSafetyService!, request, cancellationToken));
        // A refused relief start returns false without a notice. The caller is expected to report
        // it.
        if (!accepted && !reliefWorkspace)
        {
            _ShowNormalThreeDOutputNoticeOnUi(
                Tr.F("MW_OperationAlreadyRunning", LaserOperationLaunchGate.CurrentOperation ?? Tr.T("PpBar_RedLight")),
                preview: true);
        }
        return accepted;
    }

    internal bool TryStopNormalThreeDHardwareMark()
        => TryStopTiledDirectRun(preview: false) || _NormalThreeDHardwareRun.TryStopMark();

    /// <summary>
    /// Stops the processing executor and the tiled output concurrently. The task completes only
    /// when both have finished.
    /// </summary>
    internal Task StopNormalThreeDProcessingMarkAsync()
        => Task.WhenAll(_NormalThreeDProcessingExecutor.StopAsync(),
            StopActiveTiledOutputAsync());

#if false // repeat of ExecuteNormalThreeDProcessingRoundAsync (MainWindow.NormalThreeDProcessingRound.cs), which is built: this copy hands the round to executor members no part declares
    internal async Task<bool> ExecuteNormalThreeDProcessingRoundAsync(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> penGroups,
        IDisposable? operationLease,
        CancellationToken cancellationToken,
        int? repeatCopies = null,
        Action<int>? copyCompleted = null,
        Func<bool>? returnOriginRequested = null,
        Action? noFieldContent = null,
        Action<MarkOutputAttribution>? compiledOutputSources = null,
        AutoTextMarkingState? autoTextState = null,
        Action<Exception>? originReturnFailureObserved = null,
        Action? layerConditionsNotMet = null)
    {
        var prepared = await _NormalThreeDProcessingExecutor.PrepareOriginAsync(
            board,
            penGroups,
            cancellationToken,
            layerConditionsNotMet,
            noFieldContent,
            autoTextState).ConfigureAwait(true);
        // When origin preparation fails, no round is executed.
        if (!prepared)
        {
            return false;
        }
        return await _NormalThreeDProcessingExecutor.ExecutePreparedRoundAsync(
            board, penGroups, operationLease, cancellationToken, repeatCopies,
            copyCompleted, returnOriginRequested, noFieldContent,
            compiledOutputSources, autoTextState, originReturnFailureObserved,
            layerConditionsNotMet).ConfigureAwait(true);
    }
#endif

    private static void LogSubResolutionContourOmissions(int count)
    {
        // Zero or negative counts log nothing.
        if (count <= 0)
        {
            return;
        }
        HardwareRuntimeLog.Write(
            "UI.CC3D.SubResolutionContoursOmitted",
            data: new Dictionary<string, object?>(StringComparer.Ordinal) { ["count"] = count });
    }

    /// <summary>Starts a compiled stream and begins compiling the prepared descriptor into it concurrently.</summary>
    internal CC3DCompiledStream StartPreparedNormalThreeDStream(
        IReadOnlyList<TELVIBEXPenGroup> penGroups,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        CancellationToken cancellationToken,
        Action? noFieldContent = null,
        Action<string>? compiledFieldClipNotice = null,
        Action<MarkOutputAttribution>? compiledOutputSources = null,
        ObjectEngravingStageIteration? engravingStageIteration = null,
        OpenOcctPnt? initialSourcePositionMm = null,
        bool initialSourcePositionIsTransformed = false,
        int maxTotalListRecords = 500_000)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The stream is returned at once while compilation keeps feeding it. A failed compile
        // hands the producer a null document.
        var stream = new CC3DCompiledStream(cancellationToken);
        stream.Start((producer, producerCancellationToken) =>
            _TryCompileNormalThreeDProtocol(
                out var preparedDocument,
                out _,
                false,
                penGroups,
                context,
                null,
                false,
                true,
                laserType,
                true,
                false,
                true,
                noFieldContent,
                maxTotalListRecords,
                producerCancellationToken,
                false,
                false,
                true,
                producer,
                compiledFieldClipNotice,
                null,
                false,
                compiledOutputSources,
                engravingStageIteration,
                initialSourcePositionMm,
                initialSourcePositionIsTransformed,
                true)
                ? preparedDocument
                : null);
        return stream;
    }

    /// <summary>Compiles the prepared descriptor on a background thread. <paramref name="maxTotalListRecords"/>
    /// caps the number of list records the compiled stream may hold.</summary>
    internal Task<CC3DProtocolTraceDocument?> CompilePreparedNormalThreeDAsync(
        IReadOnlyList<TELVIBEXPenGroup> penGroups,
        NormalThreeDCompilationContext context,
        bool repeatable,
        LaserPhysicalType laserType,
        CancellationToken cancellationToken,
        Action? noFieldContent = null,
        Action<MarkOutputAttribution>? compiledOutputSources = null,
        Action<string>? compiledFieldClipNotice = null,
        ObjectEngravingStageIteration? engravingStageIteration = null,
        OpenOcctPnt? initialSourcePositionMm = null,
        bool initialSourcePositionIsTransformed = false,
        int maxTotalListRecords = 500_000)
    {
        ArgumentNullException.ThrowIfNull(context);
        // If the token is already cancelled, Task.Run never starts the compile and the task ends
        // cancelled.
        return Task.Run<CC3DProtocolTraceDocument?>(() => _TryCompileNormalThreeDProtocol(
            out var compiledDocument,
            out _,
            false,
            penGroups,
            context,
            null,
            false,
            false,
            laserType,
            true,
            repeatable,
            true,
            noFieldContent,
            maxTotalListRecords,
            cancellationToken,
            false,
            false,
            true,
            null,
            compiledFieldClipNotice,
            null,
            true,
            compiledOutputSources,
            engravingStageIteration,
            initialSourcePositionMm,
            initialSourcePositionIsTransformed,
            true) ? compiledDocument : null, cancellationToken);
    }

    /// <summary>Applies the lens correction required by marking; non-SOLROVIA services are ignored. Without an explicit operation lease the request's preparation lease is used.</summary>
    internal static async Task PrepareOutputCorrectionAsync(
        ILaserHardwareService service,
        CC3DExecutionRequest request,
        CancellationToken cancellationToken,
        IDisposable? operationLease = null)
    {
        if (service is not SOLROVIALaserHardwareService cc3d)
        {
            return;
        }
        // ??= keeps any check already on the request. The same check is then used for both the
        // explicit start and the lens correction.
        request.InputSafetyCheck ??= inputs => cc3d.IsTiledMotionInputSafe(inputs, request.Mode == CC3DExecutionMode.Mark);
        // An explicit operation lease takes precedence over the request's preparation lease.
        var lease = operationLease ?? request.PreparationLease;
        // With no lease at all, the explicit start is skipped, but lens correction still runs with
        // a null lease.
        if (lease is not null)
        {
            await cc3d.PrepareExplicitStartAsync(
                request.DevicePath, lease, request.InputSafetyCheck, cancellationToken).ConfigureAwait(false);
        }
        if (request.RequireAppliedCorrection)
        {
            await cc3d.ApplyLensCorrectionAsync(
                request.Trace.RuntimeDeviceCorrectionGrid, false,
                cancellationToken,
                request.DevicePath, true, lease,
                request.InputSafetyCheck,
                CC3DStartRecovery.ForLease(
                    lease, request.DevicePath)).ConfigureAwait(false);
        }
    }

    private async Task<bool> _ExecuteCc3dRequestWithSafetyAsync(
        LaserBoardConnection board,
        CC3DExecutionRequest request,
        IDisposable? operationLease,
        CancellationToken cancellationToken,
        INormalThreeDCc3dExecutor? executor = null)
    {
        // The executor can be injected. Otherwise a new one is created for each call.
        var run = executor ?? new NormalThreeDCc3dExecutor();
        try
        {
            // A calibration session that uses an additional axis blocks execution. It returns
            // false without touching the board.
            if (ManualCalibrationSessionScope.IsActive)
            {
                return false;
            }
            var service = board.Service;
#if false // no part declares a source mapping step for the board
            // If source mapping fails, execution is aborted before any stream is sent.
            if (!await _ApplyNormalThreeDSourceMappingAsync(board).ConfigureAwait(false))
            {
                return false;
            }
#endif
            // The output correction runs before the run reaches the board, as on the other CC3D
            // run paths (a start barrier would turn off the request's streaming).
            await PrepareOutputCorrectionAsync(service, request, cancellationToken, operationLease).ConfigureAwait(false);
            CC3DExecutionResult result = await run.ExecuteAsync(
                request, operationLease, cancellationToken).ConfigureAwait(false);
#if false // the board outcome is the executor's result; no part declares a mark session or list framing status
            // Polls for the board outcome up to 3,000 times with a 1 ms delay between tries.
            // Task.Delay usually waits at least one system timer tick, so the real wait can be
            // well over three seconds. Cancellation throws OperationCanceledException, which the
            // catch below lets through.
            for (var wait = 0; ; wait++)
            {
                if (board.MarkSession.TryGetCompletedOutcome(out var outcome))
                {
                    result = outcome.Result;
                    break;
                }
                if (wait >= 3_000)
                {
                    throw new InvalidOperationException(
                        "received since CC3D 标刻 Did not return a board outcome within three seconds.");
                }
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            }
            // The end status is compared as a byte against the expected end-of-list status. Any
            // other value counts as a framing failure even if the board reports completion.
            if (result.EndRequestStatus != (byte)request.Streaming.EndOfListStatus)
            {
                throw new InvalidOperationException(
                    $"CC3D object-list framing ended with 0x{result.EndRequestStatus:x2}; expected 0x{request.Streaming.EndOfListStatus:x2}.");
            }
#endif
            if (!result.MarkEnded)
            {
                throw new InvalidOperationException(
                    Tr.F(
                    "CC3D_ExecutionNotCompleted",
                    result.Mode, result.FramesWritten));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException propagates to the caller. Every other failure, including
            // the timeout and framing checks above, is logged and reported as false.
            HardwareRuntimeLog.Write("UI.3D.CC3DProgramFailure", "The SOLROVIA XYZ independent execution pipeline was Aborted because of an abnormality. ", exception: ex);
            return false;
        }
        return true;
    }

    Task<IReliefDynamicFocusSession> IReliefDynamicFocusOutput.OpenSessionAsync(
        IDisposable operationLease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // On the UI thread the session is opened synchronously and returned as a completed task.
        // Otherwise it is marshalled at Send priority so it runs ahead of queued UI work.
        if (Dispatcher.CheckAccess())
        {
            return Task.FromResult<IReliefDynamicFocusSession>(
                _OpenReliefDynamicFocusSession(operationLease, cancellationToken, default, null, default));
        }
        return Dispatcher.InvokeAsync<IReliefDynamicFocusSession>(
            () => _OpenReliefDynamicFocusSession(operationLease, cancellationToken, default, null, default),
            DispatcherPriority.Send,
            cancellationToken).Task;
    }

    Task<IReliefDynamicFocusSession> IReliefDynamicFocusOutput.OpenSessionAsync(
        IDisposable operationLease,
        ReliefFocusDrive focusDrive,
        CrystalOpticalFocusIdentity expectedIdentity,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Dispatcher.CheckAccess())
        {
            return Task.FromResult<IReliefDynamicFocusSession>(
                _OpenReliefDynamicFocusSession(operationLease, cancellationToken, focusDrive, expectedIdentity, default));
        }
        return Dispatcher.InvokeAsync<IReliefDynamicFocusSession>(
            () => _OpenReliefDynamicFocusSession(operationLease, cancellationToken, focusDrive, expectedIdentity, default),
            DispatcherPriority.Send,
            cancellationToken).Task;
    }

    Task<IReliefDynamicFocusSession> IReliefDynamicFocusOutput.OpenSessionAsync(
        IDisposable operationLease,
        ReliefFocusDrive focusDrive,
        CrystalOpticalFocusIdentity expectedIdentity,
        ReliefOpticalHeightMode heightMode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Dispatcher.CheckAccess())
        {
            return Task.FromResult<IReliefDynamicFocusSession>(
                _OpenReliefDynamicFocusSession(operationLease, cancellationToken, focusDrive, expectedIdentity, heightMode));
        }
        return Dispatcher.InvokeAsync<IReliefDynamicFocusSession>(
            () => _OpenReliefDynamicFocusSession(operationLease, cancellationToken, focusDrive, expectedIdentity, heightMode),
            DispatcherPriority.Send,
            cancellationToken).Task;
    }

    private void ValidateReliefOpticalIdentity(IDisposable lease, CrystalOpticalFocusIdentity expected, bool requireConfirmedCommand = true)
    {
        // A null expected identity means no plan exists, which is reported separately from a
        // changed state.
        if (expected is null)
        {
            throw new InvalidOperationException(OpticalFocusText.T("PlanRequired"));
        }
        // requireConfirmedCommand chooses between a full inspection and a model-coordinate
        // inspection. With no current host the snapshot is null and the check fails.
        var snapshot = requireConfirmedCommand
            ? ReliefOpticalFocusHost.Current?.Inspect(lease)
            : ReliefOpticalFocusHost.Current?.InspectModelCoordinates(lease);
        // A missing snapshot, an unconfirmed command, or an identity rebuilt from the expected
        // revisions that differs from the expected one all count as a changed state.
        if (snapshot is null ||
            (requireConfirmedCommand && !snapshot.CommandConfirmed) ||
            snapshot.Identity(expected.MaterialRevision, expected.PlacementRevision) != expected)
        {
            throw new InvalidOperationException(OpticalFocusText.T("StateChanged"));
        }
    }
}
