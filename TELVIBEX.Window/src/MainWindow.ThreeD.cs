using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window
{
    partial class MainWindow
    {
        private IReliefDynamicFocusSession _OpenReliefDynamicFocusSession(
            IDisposable operationLease,
            CancellationToken cancellationToken,
            ReliefFocusDrive focusDrive = ReliefFocusDrive.Legacy,
            CrystalOpticalFocusIdentity expectedIdentity = null,
            ReliefOpticalHeightMode heightMode = ReliefOpticalHeightMode.CurrentPlane)
        {
            // The preflight order is output combination, optical identity, operation lease, lens
            // field, single board, connection, safety, calibration, mapper and laser type. The
            // board is only handed to the session after all of them pass.
            cancellationToken.ThrowIfCancellationRequested();
            // Tiled output must never acquire the CC3D board.  Validating here
            // preserves the same single fail-closed boundary for every caller
            // while still allowing diagnostic pattern generation before a
            // calibration scan has produced a height profile.
            ValidateReliefOutputCombination(
                MultiHeadLayoutStore.Load().Enabled);
            if (focusDrive == ReliefFocusDrive.Optical)
            {
                ValidateReliefAuxiliaryWorkspace(
                    IsTiledOutputActive,
                    MultiHeadLayoutStore.Load().Enabled);
                ValidateReliefOpticalIdentity(
                    operationLease,
                    expectedIdentity,
                    heightMode != ReliefOpticalHeightMode.ModelWorld);
            }

            // Every caller, including preview, must present the matching
            // process-wide operation capability. The lease is consumed by
            // each ordered session; this gate is the final authority before
            // any CC3D controller object can be created.
            CancellationToken leaseCancellation = default;
            if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                    operationLease,
                    LaserOperationCapability.LaserStatement,
                    out leaseCancellation))
                throw new UnauthorizedAccessException(
                    "2.5D CC3D requires the current marking-operation lease before any stage movement.");
            // A non-finite or non-positive lens field is refused before any board lookup.
            double fieldSize = _CurrentThreeDFieldSize;
            if (!Mm3dFieldSize.IsValid(fieldSize))
                throw new InvalidOperationException(
                    $"2.5D CC3D requires a finite positive SOLROVIA lens field; current value is {fieldSize} mm.");

            var boards = LaserHardwareServiceFactory.BoardManager.SelectedBoards;
            // Zero or several selected boards are both refused. Mechanical Z and focus must stay
            // on one controller for the whole session.
            if (boards.Count != 1)
                throw new InvalidOperationException(
                    "2.5D CC3D requires exactly one selected controller board for the complete mechanical-Z/focus session.");
            var board = boards[0];
            if (board?.IsConnected != true ||
                string.IsNullOrWhiteSpace(board.DevicePath))
                throw new InvalidOperationException(
                    "The selected CC3D controller is not connected.");
            NormalThreeDCc3dSafetyState safetyState =
                NormalThreeDCc3dSafetyState.Capture(board.Service);
            // Opening the session does not require laser-ready or a clear alarm. It refuses only
            // the remaining safety conditions for marking.
            string safetyFailure = (safetyState with { IsLaserReadyInputOk = true, IsLaserReady = true })
                .GetFailureReason(CC3DExecutionMode.Mark);
            if (!string.IsNullOrWhiteSpace(safetyFailure))
                throw new NormalThreeDCc3dSafetyException(safetyFailure);
            // The calibration context is built only after the board and safety checks pass.
            var context = _CreateNormalThreeDCompilationContext(fieldSize);
            ValidateNormalThreeDProductionCalibration(
                fieldSize,
                context.CorGrid,
                context.PlaneFocusReady,
                context.IsXyOnly,
                context.FixedFocusS);
            // The measured profile is used only when height focus is ready. Otherwise an
            // unmeasured exact profile, sized to the calibration field, stands in.
            DynamicFocusMapper mapper = new(
                context.HeightFocusReady
                    ? context.Profile
                    : CreateUnmeasuredExactProfile(context.CalibrationFieldSizeMm),
                planeCorrection: null,
                lensAffine: context.LensAffine,
                coordinateSpanMm: context.CoordinateSpanMm,
                areaCorrection: context.AreaCorrection);
            // A height calibration without a finite reference height cannot anchor stage and focus
            // together, so it is refused.
            if (mapper.HasHeightCalibration && !mapper.HasReferenceHeight)
                throw new InvalidOperationException(
                    "The selected STF profile has no finite reference-height point; 2.5D stage/focus mixing is refused.");
            // Compile and validate every preflight condition above before
            // attempting to open or mutate the board/socket.
            var laserType = LaserDeviceState.CurrentType;
            // Only CO2, UV and synthetic sources are accepted here. The session itself is
            // constructed only after this check.
            if (laserType is not (LaserPhysicalType.CO2 or
                LaserPhysicalType.UV or LaserPhysicalType.Synthetic))
                throw new InvalidOperationException(
                    $"CC3D 2.5D marking does not support laser type {laserType}.");
            // Instrument entry/exit is part of the operation lifecycle and
            // must consume the runtime identity supplied by the headless
            // operation. Validation above proves both snapshots are identical.
            if (focusDrive == ReliefFocusDrive.Optical &&
                ReliefOpticalFingerprint(context, laserType) !=
                expectedIdentity.CalibrationFingerprint)
            {
                // The optical runtime is invalidated before throwing, so a later operation cannot
                // reuse the stale identity.
                InvalidateReliefOpticalFocusRuntime();
                throw new InvalidOperationException(
                    OpticalFocusText.T("StateChanged"));
            }
            return new ReliefCc3dSession(
                this,
                board,
                context,
                mapper,
                laserType,
                operationLease,
                focusDrive,
                expectedIdentity,
                heightMode);
        }

        /// <summary>
        /// Only presents protocol inspection after marking/preview ownership
        /// has been released. This remains offline: it never contacts
        /// hardware or starts new device output.
        /// </summary>
        private void _ShowNormalThreeDOfflineTrajectoryPreview()
        {
            // The processing bar reports zero physical work while tiling is
            // active.  Do not invoke the 3D/CC3D compiler until that running
            // state has been left and every normal-output invariant passes.
            if (IsTiledOutputActive)
            {
                // While tiled output runs, the preview command is routed to the tiled marking
                // handler and no compilation starts.
                TiledMarkingButton_Click(this, new RoutedEventArgs());
                return;
            }
            // Any pending surface-guide import, projection, edit lock, model work or held
            // operation gate blocks the preview with a busy notice.
            if (_surfaceGuideImportBusy ||
                _surfaceGuideProjectionBusy ||
                _surfaceGuideEditingLocked ||
                (ThreeDSurfaceModelControls?.IsBusy ?? false) ||
                LaserOperationLaunchGate.IsHeld)
            {
                _ShowNormalThreeDOutputNotice(
                    Tr.T("SurfaceGuide_Busy"),
                    preview: true);
                return;
            }
            // The workflow is refreshed first, so the snapshot counts logged below describe the
            // artwork that is compiled.
            _RefreshThreeDWorkflow();
            NormalThreeDCompilationContext context;
            try
            {
                context =
                    _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
            }
            catch (Exception ex)
            {
                // Context creation failures become an operator notice rather than propagating out
                // of the command.
                _ShowNormalThreeDOutputNotice(
                    OperatorErrorText.Format(ex),
                    preview: true);
                return;
            }
            if (!_TryCompileNormalThreeDProtocol(
                    out CC3DProtocolTraceDocument document,
                    out CC3DDecodedTrace decoded,
                    preview: true,
                    // This entry intentionally has no permission-context
                    // reference, so keep asynchronous import state ownership
                    // in the synchronous marking/preview command.
                    compilationContext: context))
                return;

            HardwareRuntimeLog.Write(
                "UI.SOLROVIA.FocusDataPreviewRouted",
                "SOLROVIA flat/projected artwork was routed to the board-free CC3D XYZ preview.",
                new Dictionary<string, object>
                {
                    ["fieldSizeMm"] = _CurrentThreeDFieldSize,
                    ["workspaceMode"] = IsIn3DMode ? "3D" : "2D",
                    ["artworkCount"] =
                        _ThreeDWorkflowSnapshot?.ArtworkCount ?? 0,
                    ["projectedArtworkCount"] =
                        _ThreeDWorkflowSnapshot?.ProjectedArtworkCount ?? 0,
                    ["calibrationReady"] =
                        _ThreeDWorkflowSnapshot?.CalibrationReady ?? false,
                    ["statementCount"] = document.Summary.StatementCount,
                    ["orderedFrameSha256"] = document.OrderedFrameSha256,
                    ["tracePhase"] = document.TracePhase
                });

            // The profile and correction grid come from the same context and trace that were
            // compiled, so the preview matches the compiled job.
            LaserPreviewHelper.ShowPreviewWindow(
                LaserPreviewHelper.BuildNormalThreeDDynamicFocusPreview(
                    document, decoded, context.Profile,
                    document.RuntimeDeviceCorrectionGrid));
        }

        // ──────────────────────────────────────────────────────────────────────
        // Normal-3D [激光测试] and production [标刻].  Protocol compilation and
        // CC3D hardware execution deliberately share one immutable request path.
        // ──────────────────────────────────────────────────────────────────────
        private CC3DExecutionRequest _PrepareNormalThreeDHardwareRequest(
            CC3DExecutionMode mode,
            out ILaserHardwareService runSafetyService,
            LaserBoardConnection? requestedBoard = null,
            IReadOnlyList<TELVIBEXPenGroup> suppliedPenGroups = null,
            uint previewLoopCount = 1000000,
            int previewCompletionTimeoutMilliseconds = 0,
            bool preparationFailureOwnedByCaller = false,
            bool? builtinRedLightMode = null,
            bool previewXyOnly = false)
        {
            // This throws before any logging or board access while a manual calibration session is
            // active.
            SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.ThrowIfActive();
            HardwareRuntimeLog.Write(
                "UI.CC3D.Preflight",
                null,
                new Dictionary<string, object>
                {
                    ["mode"] = mode.ToString(),
                    ["laserType"] = LaserDeviceState.CurrentType.ToString(),
                    ["fieldMm"] = _CurrentThreeDFieldSize
                });

            // The out value must be assigned before the first early return. It stays null on every
            // refusal, so callers must only use it with a non-null request.
            runSafetyService = null;
            bool preview = mode == CC3DExecutionMode.RedLightPreview;
            // Preview skips the marking permission check. Production marking returns null if the
            // operator lacks it.
            if (!preview && !UserSession.EnsurePermission(
                    UserPermission.AllowMarking, this))
                return null;
            LaserBoardConnection activeBoard =
                requestedBoard ??
                LaserHardwareServiceFactory.BoardManager.ActiveBoard;
            if (activeBoard == null ||
                string.IsNullOrWhiteSpace(activeBoard.DevicePath))
            {
                _ShowNormalThreeDOutputNotice(
                    Tr.T("MW_NoBoardConnected"),
                    preview);
                return null;
            }
            if (!HardwareNotification.RequireDeviceReady(
                    activeBoard.Service,
                    this,
                    preparationFailureOwnedByCaller
                        // Caller preflight discards new status and alarms.  Throwing
                        // creates the independent completion authority needed to
                        // release a two-phase scheduler if any board fails.
                        ? message => throw new InvalidOperationException(message)
                        : null))
                return null;
            if (!preview)
            {
                string marginFailure =
                    MultiBoardMarkCoordinator.ValidateTargets(
                        [activeBoard]);
                // A latched DB25 stop overrides any margin failure message. The laser-ready safety
                // check runs only when no other failure has been found yet.
                if (activeBoard.Service.IsDb25StopInterlockLatched)
                    marginFailure = Tr.T("Laser_Db25StopLocked");
                else if (!activeBoard.Service.IsLaserReady &&
                         marginFailure == null)
                {
                    NormalThreeDCc3dSafetyState safetyState =
                        NormalThreeDCc3dSafetyState.Capture(activeBoard.Service);
                    marginFailure = safetyState.GetFailureReason(
                        CC3DExecutionMode.Mark);
                }
                if (!string.IsNullOrWhiteSpace(marginFailure))
                {
                    _ShowNormalThreeDOutputNotice(
                        marginFailure,
                        preview: false);
                    return null;
                }
            }
            // Resolve a suppressed preview's complete filtered red-light set
            // first.  Invalid groups must fail before compilation or any
            // service preflight/contact, and must not silently become
            // unsuppressed preview geometry.
            if (preview && suppliedPenGroups == null)
            {
                // The red-light groups are built only when the caller supplied none. An explicit
                // builtin red-light choice from the caller is kept by `??=` below.
                var red = LoadNormalThreeDRedLightSettings();
                if (!_TryBuildNormalThreeDRedLightGroups(red, out var redPenGroups))
                    return null;
                suppliedPenGroups = redPenGroups;
                builtinRedLightMode ??= red.BuiltinRedLightMode;
            }

            _RefreshThreeDWorkflow();
            // Field-clipping feedback is wired only when the caller owns preparation failures, and
            // post-build approval is required only for marking.
            if (!_TryCompileNormalThreeDProtocol(
                    out CC3DProtocolTraceDocument document,
                    out CC3DDecodedTrace _,
                    preview,
                    suppliedPenGroups,
                    null,
                    null,
                    false,
                    preparationFailureOwnedByCaller,
                    null,
                    !previewXyOnly,
                    false,
                    true,
                    null,
                    500000,
                    default,
                    false,
                    true,
                    !previewXyOnly,
                    compiledFieldClipNotice: preparationFailureOwnedByCaller
                        ? NotifyNormalThreeDFieldClipping
                        : null,
                    recordCompilerAttribution: !preview))
                return null;
            // In preview, a negative caller timeout means "derive from the trace". In marking,
            // this value is passed through but the request computes its own deadline.
            int timeoutMilliseconds =
                preview && previewCompletionTimeoutMilliseconds < 0
                    ? ResolveNormalThreeDMarkTimeoutMilliseconds(document)
                    : previewCompletionTimeoutMilliseconds;
            string devicePath = activeBoard.DevicePath;
            // Any false result is logged and shown with the generic mark-failure notice, in
            // preview as well as marking.
            if (!TryCreateNormalThreeDExecutionRequest(
                    devicePath, document, mode, LaserDeviceState.CurrentType,
                    out CC3DExecutionRequest request, previewLoopCount,
                    timeoutMilliseconds,
                    // Normal 3D has no per-copies hardware-submit operator.
                    // The CC3D controller itself owns unlimited repetition
                    // until an external stop is observed.
                    repeatCopies: null,
                    copyCompleted: null,
                    returnOriginRequested:
                        _NormalThreeDHardwareRun.CaptureOriginReturnRequest(),
#if false // VisualCanvasControl and NotifyLaserOriginReturnFailed are declared by no part
                    canReturnOrigin: () =>
                        VisualCanvasControl.CurrentLaserOriginReturnVisualIndex != 0,
                    originReturnFailed: exception =>
                        NotifyLaserOriginReturnFailed("CC3D", exception),
#endif
                    returnOriginOnCompletion: !preview,
                    requireAppliedCorrection: true,
                    analogPowerOutput:
                        LoadCc3dAnalogPowerOutput(
                            mode, LaserDeviceState.CurrentType),
                    builtinRedLightMode: builtinRedLightMode,
                    previewXyOnly: previewXyOnly,
                    previewCenterRequested: preview
                        ? _NormalThreeDHardwareRun.CapturePreviewCenterRequest()
                        : null))
            {
                HardwareRuntimeLog.Write(
                    "UI.3D.CC3DLaserModeRejected",
                    $"CC3D marking rejected unverified laser type {LaserDeviceState.CurrentType}.",
                    new Dictionary<string, object>
                    {
                        ["devicePath"] = activeBoard.DevicePath,
                        ["laserType"] = LaserDeviceState.CurrentType.ToString()
                    });
                _ShowNormalThreeDOutputNotice(
                    Tr.T("MW_MarkFailed"),
                    false);
                return null;
            }
            HardwareRuntimeLog.Write(
                preview
                    ? "UI.3D.CC3DPreviewStarting"
                    : "UI.3D.CC3DMarkStarting",
                preview
                    ? "Independent CC3D red-light preview is starting with main laser disabled."
                    : "Independent CC3D XYZ marking is starting without the V3/2D executor.",
                new Dictionary<string, object>
                {
                    ["devicePath"] = request.DevicePath,
                    ["fieldSizeMm"] = _CurrentThreeDFieldSize,
                    // Record dimension and coarse content counts; the exact
                    // graph remains in the hash-verified protocol trace rather
                    // than this shared log.
                    ["workspaceMode"] = IsIn3DMode ? "3D" : "2D",
                    ["artworkCount"] =
                        _ThreeDWorkflowSnapshot?.ArtworkCount ?? 0,
                    ["projectedArtworkCount"] =
                        _ThreeDWorkflowSnapshot?.ProjectedArtworkCount ?? 0,
                    ["statementCount"] = document.Summary.StatementCount,
                    ["orderedFrameSha256"] = document.OrderedFrameSha256,
                    ["laserModeFlags"] = $"0x{request.LaserModeFlags:X8}",
                    ["previewLoopCount"] = request.PreviewLoopCount,
                    ["previewXyOnly"] = request.PreviewXyOnly
                });
            // The service is the process arbiter.  Ownership of the service
            // and the hardware operation continuation belongs to the caller.
            // Never submit here: the caller runs the request.
            runSafetyService = activeBoard.Service;
            // Execution observations attach only after the request is fully built, and only for
            // SOLROVIA services.
            if (activeBoard.Service is SOLROVIALaserHardwareService xdService)
                xdService.AttachExecutionObservations(request);
            return request;
        }

        private void _HandleNormalThreeDHardwareFailure(
            Exception exception,
            bool preview)
        {
            // While tiled output is active, failures use tiling wording instead of the general
            // operator text.
            string failure = IsTiledOutputActive
                ? TiledMarkingErrorText.ForTiling(exception)
                : OperatorErrorText.Format(exception);
            HardwareRuntimeLog.Write(
                preview
                    ? "UI.3D.CC3DPreviewFailed"
                    : "UI.3D.CC3DMarkFailed",
                exception.Message,
                new Dictionary<string, object>
                {
                    ["exceptionType"] = exception.GetType().FullName
                });
            _ShowNormalThreeDOutputNoticeOnUi(
                preview
                    ? Tr.T("PpBar_RedLight") + ": " + failure
                    : Tr.F("MW_MarkError", failure),
                preview);
        }

        private void _ShowNormalThreeDOutputNoticeOnUi(
            string message,
            bool preview)
        {
            // BeginInvoke returns immediately, so the caller continues before the notice is shown.
            if (Dispatcher.CheckAccess())
            {
                _ShowNormalThreeDOutputNotice(message, preview);
                return;
            }
            Dispatcher.BeginInvoke(
                () => _ShowNormalThreeDOutputNotice(message, preview));
        }

        private void _ShowNormalThreeDOutputNotice(
            string message, bool preview)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(
                    () => _ShowNormalThreeDOutputNotice(message, preview));
                return;
            }
            HardwareRuntimeLog.Write(
                "UI.CC3D.OutputNotice",
                message,
                new Dictionary<string, object>
                {
                    ["preview"] = preview
                });
            // Normal-3D alarms originate below this UI boundary. Localize once
            // here; preserve already translated notices unchanged.
            message = OperatorErrorText.ForDisplay(message);
            Core.Messages.Warning(message);
            // Only marking failures are counted on the processing bar. Preview failures are just
            // shown and published.
            if (!preview)
                GlobalProcessingBar?.RecordNormalThreeDOutputFailure();
            MarkingOperationFeedback.Publish(message, error: true);
        }

        /// <summary>
        /// Validates and converts the persisted 4.000 V code calibration.  Only
        /// marking with a CO2 or synthetic source receives an analog request.
        /// </summary>
        internal static CC3DAnalogPowerOutput LoadCc3dAnalogPowerOutput(
            CC3DExecutionMode mode, LaserPhysicalType laserType)
        {
            // UV marking has mode flags but never receives analog output here.
            if (mode != CC3DExecutionMode.Mark ||
                laserType is not (LaserPhysicalType.CO2 or
                    LaserPhysicalType.Synthetic))
                return null;

            // Without an application context or saved settings, the defaults are used and then
            // resolved like saved ones.
            var settings = (AppContext.Current?.LoadLocalSettings<
                    ConfigParametersSettings>("ConfigParametersSettings") ??
                new ConfigParametersSettings())
                .ResolveRuntimeSettings();
            // When fiber analog output is disabled, the result is null even for CO2 or synthetic
            // marking.
            if (!settings.Cc3dFiberAnalogOutputEnabled)
                return null;

            return CC3DAnalogPowerOutput.FromSavedSettings(
                settings.Cc3dDa1CodeAt4V,
                settings.Cc3dDa2CodeAt4V,
                settings.Cc3dDa1VoltageMapping,
                settings.Cc3dDa2VoltageMapping,
                settings.Cc3dDa1FullScaleVolts,
                settings.Cc3dDa2FullScaleVolts);
        }

        internal static bool TryCreateNormalThreeDExecutionRequest(
            string devicePath,
            CC3DProtocolTraceDocument trace,
            CC3DExecutionMode mode,
            LaserPhysicalType laserType,
            out CC3DExecutionRequest request,
            uint previewLoopCount = 1000000,
            int previewCompletionTimeoutMilliseconds = 0,
            int? repeatCopies = null,
            Action<long> copyCompleted = null,
            Func<bool> returnOriginRequested = null,
            Func<bool> canReturnOrigin = null,
            Action<Exception> originReturnFailed = null,
            bool returnOriginOnCompletion = false,
            bool streamFiniteJob = false,
            bool requireAppliedCorrection = true,
            CC3DAnalogPowerOutput analogPowerOutput = null,
            bool retainOriginReturnBetweenSubmissions = false,
            bool? builtinRedLightMode = null,
            bool previewXyOnly = false,
            Func<bool> previewCenterRequested = null)
        {
            // The request is null on every false return.
            request = null;
            if (string.IsNullOrWhiteSpace(devicePath) || trace == null)
                return false;
            // Preview loop count must lie in 1..1000000 and the preview timeout must be
            // non-negative. Marking ignores both, because its timeout is derived from the trace.
            if (mode == CC3DExecutionMode.RedLightPreview &&
                (previewLoopCount < 1 || previewLoopCount > 1000000 ||
                 previewCompletionTimeoutMilliseconds < 0))
                return false;
            uint laserModeFlags = 0;
            if (mode == CC3DExecutionMode.Mark &&
                !TryResolveNormalThreeDLaserModeFlags(
                    trace, laserType, out laserModeFlags))
                // Unsupported laser types resolve no mode flags and are refused.
                return false;
            Mm3dCorGrid grid = trace.RuntimeDeviceCorrectionGrid;
            // The hash is compared case-insensitively, so upper- and lower-case hex digests of the
            // same grid match.
            if (grid == null || !string.Equals(
                    trace.DeviceCorrectionProfileHash,
                    grid.SourceSha256,
                    StringComparison.OrdinalIgnoreCase))
                // Never serialize an unrelated or missing grid under this
                // trace's hash.
                return false;

            request = new CC3DExecutionRequest
            {
                DevicePath = devicePath,
                Trace = trace,
                Mode = mode,
                UseBuiltinFiberRedLight = ResolveCc3dBuiltinFiberRedLight(
                    mode,
                    laserType,
                    builtinRedLightMode ??
                        mode == CC3DExecutionMode.RedLightPreview &&
                        LoadCc3dBuiltinRedLightMode()),
                PreviewLoopCount = previewLoopCount,
                PreviewXyOnly = previewXyOnly,
                PositionPreviewAtFirstPoint = mode == CC3DExecutionMode.RedLightPreview,
                RepeatCopies = repeatCopies,
                StreamFiniteJob = streamFiniteJob &&
                    mode == CC3DExecutionMode.Mark,
                StartDuringCompilation = streamFiniteJob &&
                    mode == CC3DExecutionMode.Mark &&
                    trace.RuntimeBinaryStream != null,
                RequireAppliedCorrection = requireAppliedCorrection,
                CopyCompleted = copyCompleted,
                StopOrigin = trace.RuntimeOrigin,
                ReturnOriginRequested = mode == CC3DExecutionMode.RedLightPreview &&
                    previewLoopCount > 1
                    ? null
                    : returnOriginRequested,
                PreviewCenterRequested = mode == CC3DExecutionMode.RedLightPreview
                    ? previewCenterRequested
                    : null,
                ReturnOriginOnCompletion = mode == CC3DExecutionMode.Mark &&
                    returnOriginOnCompletion,
                // A scheduled production tile is one packet in a host-
                // coordinated sequence. Its finalize authority belongs to that
                // scheduler and must not be consumed, disabled, or re-enabled
                // by the packet's transport teardown.
                RetainOriginReturnBetweenSubmissions = mode ==
                    CC3DExecutionMode.Mark &&
                    retainOriginReturnBetweenSubmissions,
                CanReturnOrigin = canReturnOrigin,
                OriginReturnFailed = originReturnFailed,
                // Deterministic CC3D completion is fail-closed: the request
                // owns the protocol receive deadline and never falls back to
                // an unbounded wait.
                CompletionTimeoutMilliseconds = mode == CC3DExecutionMode.RedLightPreview
                    ? previewCompletionTimeoutMilliseconds
                    : ResolveNormalThreeDMarkTimeoutMilliseconds(trace),
                LaserModeFlags = laserModeFlags,
                FirstPulseSuppressionMicroseconds =
                    ResolveCc3dFirstPulseSuppression(
                        trace.RuntimeFirstPulseSuppressionUs,
                        mode,
                        laserType),
                // Use the analog setting only for marking. Preview
                // deliberately starts with the main laser low.
                AnalogPowerOutput = mode == CC3DExecutionMode.Mark &&
                    laserType is LaserPhysicalType.CO2 or
                        LaserPhysicalType.Synthetic
                    ? analogPowerOutput
                    : null,
                DeviceCorrectionGridPlan =
                    Mm3dCorrectionGridProtocol.BuildPlan(
                        grid,
                        reverseOrder: true)
            };
            return true;
        }

        /// <summary>
        /// Converts an operator-facing microsecond value to the one exact upload
        /// time compiled into hardware. Out-of-mode calls remain zero so
        /// previews and unsupported laser types cannot inherit this correction.
        /// </summary>
        internal static uint ResolveCc3dFirstPulseSuppression(
            double microseconds, CC3DExecutionMode mode,
            LaserPhysicalType laserType)
        {
            // Preview and unsupported laser types return 0 before validation, so an invalid saved
            // value cannot fail a preview.
            if (mode != CC3DExecutionMode.Mark ||
                laserType is not (LaserPhysicalType.CO2 or
                    LaserPhysicalType.Synthetic or LaserPhysicalType.UV))
                return 0;
            if (!double.IsFinite(microseconds) ||
                microseconds < 0 || microseconds > uint.MaxValue)
                throw new ArgumentOutOfRangeException(
                    nameof(microseconds),
                    "CC3D first-pulse suppression must be a finite, non-negative 32-bit microsecond value.");
            // The value is rounded half away from zero, so 2.5 µs uploads as 3 and 2.4 µs as 2.
            // The range check above rejects values above uint.MaxValue before rounding.
            return checked((uint)Math.Round(
                microseconds, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Normal 3D keeps the CC3D completion collector alive until its prepared
        /// statement timeline has had enough time to finish.  Copy repetition is
        /// intentionally outside this single-submit preview budget.
        /// </summary>
        internal static int ResolveNormalThreeDMarkTimeoutMilliseconds(
            CC3DProtocolTraceDocument trace)
        {
            double estimate = trace?.Summary?.EstimatedDurationMs ?? 0;
            if (!double.IsFinite(estimate) || estimate < 0)
                estimate = 0;
            // The budget is 1.5 times the estimated duration plus 30 s, never below 120 s. For
            // example, an estimate of 60000 ms gives 120000 (the floor), and 100000 ms gives
            // 180000. A missing, NaN or negative estimate counts as 0 and yields 120000. The cap
            // at int.MaxValue keeps the checked cast from overflowing on huge estimates.
            return checked((int)Math.Ceiling(Math.Min(
                Math.Max(120000, estimate * 1.5 + 30000), int.MaxValue)));
        }

        /// <summary>
        /// Resolves the laser trigger bits for the laser type, the UV timing
        /// contract bits and the laser-delay bits of the trace's 0x02 frame.
        /// </summary>
        internal static bool TryResolveNormalThreeDLaserModeFlags(
            CC3DProtocolTraceDocument trace,
            LaserPhysicalType laserType,
            out uint flags)
        {
            // CO2 and synthetic sources use trigger bit 0x10 and UV uses 0x20. Every other type
            // resolves to 0 and is refused.
            flags = laserType switch
            {
                LaserPhysicalType.CO2 or LaserPhysicalType.Synthetic => 0x10u,
                LaserPhysicalType.UV => 0x20u,
                _ => 0u
            };
            if (flags == 0)
                return false;
            if (laserType == LaserPhysicalType.UV)
            {
                // Only the two known UV timing contracts add a bit. An unknown or missing contract
                // leaves the UV flags at 0x20 alone.
                flags |= trace?.LaserTimingContract switch
                {
                    "CC3D_UV_INDEPENDENT_PULSE" => 0x200u,
                    "CC3D_UV_INDEPENDENT_CW" => 0x400u,
                    _ => 0u
                };
            }
            // SingleOrDefault throws if the trace holds more than one opcode-2 statement. With
            // none, the type bits alone are returned.
            CC3DProtocolStatement delayStatement =
                trace?.Statements?.SingleOrDefault(
                    statement => statement.Opcode == 2);
            if (delayStatement == null)
                return true;
            byte[] frame = ParseNormalThreeDFrameHex(delayStatement.FrameHex);
            // Byte 1 must equal the total frame length of 10. That guarantees both 4-byte delay
            // reads below stay inside the array.
            if (frame.Length != 10 || frame[0] != 0x02 || frame[1] != 10)
                throw new InvalidDataException(
                    "CC3D 0x02 laser-delay frame must be exactly 10 bytes.");
            // Delays are read as signed big-endian values. A zero or negative delay (top byte 0x80
            // or higher) sets no delay bit.
            int onDelay = ReadBigEndianInt32(frame, 2);
            int offDelay = ReadBigEndianInt32(frame, 6);
            if (onDelay > 0)
                flags |= 0x40u;
            if (offDelay > 0)
                flags |= 0x80u;
            return true;
        }

        private static int ReadBigEndianInt32(byte[] bytes, int offset)
        {
            // There is no bounds check here. Callers must guarantee four bytes from the offset.
            return bytes[offset] << 24 |
                bytes[offset + 1] << 16 |
                bytes[offset + 2] << 8 |
                bytes[offset + 3];
        }

        private static byte[] ParseNormalThreeDFrameHex(string value)
        {
            // An empty or blank frame string yields zero bytes. The caller then rejects it by its
            // length check instead of treating it as no frame.
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<byte>();
            // Whitespace may appear anywhere and is stripped below. Any other non-hex character is
            // refused rather than skipped.
            if (value.Any(character =>
                    !char.IsWhiteSpace(character) && !Uri.IsHexDigit(character)))
                throw new InvalidDataException(
                    "CC3D frame hex contains a non-hexadecimal character.");
            string digits = new(value.Where(Uri.IsHexDigit).ToArray());
            if ((digits.Length & 1) != 0)
                throw new InvalidDataException(
                    "CC3D frame hex contains an odd number of digits.");
            // Hex digits of either case are accepted.
            return Convert.FromHexString(digits);
        }
    }
}
