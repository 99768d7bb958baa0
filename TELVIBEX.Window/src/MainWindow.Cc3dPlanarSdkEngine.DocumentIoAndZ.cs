using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.Relief;
using System.Drawing;
using SOLROVIA.PlanarMarking.Host.Engine;
using SOLROVIA.PlanarMarking.Sdk;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class Cc3dPlanarSdkEngine : IPlanarMarkEngine, IAsyncDisposable
    {
        private static readonly TimeSpan PreparedJobLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Mechanical Z counts as disabled when no Z configuration is stored.
        /// </summary>
        private (double FieldWidth, bool HasMechanicalZ) GetSendOptions()
        {
            return (_window._CurrentThreeDFieldSize, LoadZConfiguration()?.Cc3dMechanicalZEnabled ?? false);
        }

        private (
            List<TELVIBEXPenGroup> Groups,
            List<LaserTrack> Outlines,
            double FieldWidth,
            PreparedDocument? Document) PrepareDocument(
                string filePath,
                CancellationToken ct)
        {
            EnsureWindowOpen();
            string fullPath;
            try
            {
                // GetFullPath rejects malformed paths. Only these three exception types are mapped
                // to XD_FILE_PATH_INVALID, and other exceptions propagate unchanged.
                fullPath = Path.GetFullPath(filePath);
            }
            catch (Exception ex) when (
                ex is ArgumentException
                    or NotSupportedException
                    or PathTooLongException)
            {
                throw Error("XD_FILE_PATH_INVALID", "The SOLROVIA document path is invalid.");
            }
            // The extension check ignores case, so "Part.XD" is accepted.
            if (!string.Equals(
                    Path.GetExtension(fullPath),
                    ".xd",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw Error("XD_FILE_PATH_INVALID", "Specify an SOLROVIA .xd document.");
            }

            var fileInfo = new FileInfo(fullPath);
            if (!fileInfo.Exists)
            {
                throw Error("XD_FILE_NOT_FOUND", "The SOLROVIA document was not found.");
            }

            // Size and write time are taken before loading, so the check after the groups and
            // outlines are built covers the whole preparation.
            var originalSize = fileInfo.Length;
            var originalModified = fileInfo.LastWriteTimeUtc;
            var importContext = new SerializationContext(SerializationScope.Import);
            var model = TELVIBEX.Core.Topology.Model.CreateFromFile(
                fullPath,
                importContext);
            // Cancellation is observed only after the load has finished, and again after the
            // groups and outlines are built.
            ct.ThrowIfCancellationRequested();
            // Any import error rejects the document, even when a model was returned, so a partly
            // read document is never marked.
            if (model is null || importContext.HasErrors)
            {
                throw Error("XD_FILE_INVALID", "SOLROVIA could not read the complete document.");
            }

            // allBodies holds only the visible engravable bodies. It feeds the group and outline
            // builders and the prepared document. The layer-filtered list is used only for the
            // auto-text and hatch checks.
            var allBodies = model
                .OfType<Body>()
                .Where(body => body.IsVisible && body.Shape is IEngravable)
                .ToList();
            var bodies = LayerOutputPolicy.Filter(allBodies);
            // Any auto text that records marking text, or whose kind is not date-time, fixed,
            // sequence or replace text, rejects the whole document.
            if (MarkJobBuilder.HasAutoTextConfiguration(
                    bodies,
                    config => config.RecordMarkingText ||
                        config.Kind is not (AutoTextKind.Date or AutoTextKind.Time
                            or AutoTextKind.FixedText
                            or AutoTextKind.SerialNumber)))
            {
                throw Error(
                    "XD_FILE_VARIABLE_SOURCE_UNSUPPORTED",
                    "SDK documents support local text and serial numbers. External variable inputs and marking history require the SOLROVIA application workflow.");
            }
            // A PreparedDocument and DocumentVariables exist only when the document has dynamic
            // auto text or auto-rotating hatch. Otherwise both stay null, and the groups are built
            // once with no variables.
            var preparedDynamicStages =
                MarkJobBuilder.HasDynamicAutoText(bodies) ||
                MarkJobBuilder.HasAutoRotateHatch(bodies);
            var document = preparedDynamicStages
                ? new PreparedDocument(
                    model,
                    allBodies,
                    originalSize)
                : null;
            // A using declaration accepts null, so no capture is taken when there is no core
            // context or message handler. Any capture is disposed when the method returns or
            // throws.
            using var diagnosticCapture = CaptureDetachedDocumentDiagnostics();
            // variables is null for static documents. The using declaration then disposes nothing.
            using var variables = preparedDynamicStages
                ? new DocumentVariables(model)
                : null;
            var settings = LoadDocumentSettings();
            var groups = BuildDocumentGroups(
                model,
                allBodies,
                settings,
                LaserDeviceState.CurrentType,
                variables);
            var outlines = BuildDocumentOutlines(allBodies, settings);
            ct.ThrowIfCancellationRequested();

            // Reject documents changed while SOLROVIA was preparing a request.
            fileInfo.Refresh();
            if (!fileInfo.Exists
                || fileInfo.Length != originalSize
                || fileInfo.LastWriteTimeUtc != originalModified)
            {
                throw Error(
                    "XD_FILE_CHANGED",
                    "The document changed while SOLROVIA was preparing it.");
            }

            return (groups, outlines, _window._CurrentThreeDFieldSize, document);
        }

        private static IDisposable? CaptureDetachedDocumentDiagnostics()
        {
            // Messages raised while the capture is open go to a handler that drops them.
            return CoreContext.Current?.MessageHandler?.BeginImportDiagnosticCapture(_ => { });
        }

        /// <summary>
        /// Missing app context or stored settings fall back to defaults, and the result is always
        /// resolved to runtime values.
        /// </summary>
        private static ConfigParametersSettings LoadDocumentSettings()
        {
            var settings = AppContext.Current?
                .LoadLocalSettings<ConfigParametersSettings>(
                    nameof(ConfigParametersSettings))
                ?? new ConfigParametersSettings();
            return settings.ResolveRuntimeSettings();
        }

        private static List<TELVIBEXPenGroup> BuildDocumentGroups(
            Model model,
            IReadOnlyList<Body> bodies,
            ConfigParametersSettings settings,
            LaserPhysicalType laserType,
            DocumentVariables? variables)
        {
            var groups = MarkJobBuilder.BuildPenGroups(
                bodies,
                model.Pens,
                laserType,
                settings.MaxSpeedMmPerS,
                settings.MinSpeedMmPerS,
                true,
                false,
                variables?.Text,
                true,
                variables?.Hatch,
                true);
            // A document whose visible engravable bodies yield no pen groups is rejected as empty.
            if (groups.Count == 0)
            {
                throw Error("XD_FILE_EMPTY", "The SOLROVIA document has no enabled markable geometry.");
            }
            // The ordered-processing check applies only to documents with dynamic stages, because
            // variables is non-null only for them.
            if (variables is not null &&
                RequiresOrderedNormalProcessing(groups))
            {
                throw Error(
                    "XD_FILE_VARIABLE_ORDERED_UNSUPPORTED",
                    "Variable text and rotating hatch with object stages or host I/O require the SOLROVIA application workflow.");
            }
            return groups;
        }

        private static List<LaserTrack> BuildDocumentOutlines(
            IReadOnlyList<Body> bodies,
            ConfigParametersSettings settings)
        {
            return RedLightPreviewHelper.BuildNormalThreeDOutlineTracks(
                settings.RedLightStyle,
                bodies,
                0,
                0,
                1,
                1);
        }

#if false // repeat of ExecuteMarkAsync (MainWindow.Cc3dPlanarSdkEngine.Operations.cs), which is built: this copy runs the mark through a development-execution layer (pilot calibration, planar trajectory preview, execution frames, post-run park) that no part declares
        private async Task RunMarkAsync(
            DeviceSession session,
            PreparedJob prepared,
            Operation operation,
            CancellationToken token)
        {
            Exception? finalizationFailure = null;
            if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "SOLROVIA SDK mark",
                    LaserOperationCapability.MarkingAndIo,
                    BeginOptical).ConfigureAwait(false))
            {
                throw Error("DEVICE_BUSY", "Another SOLROVIA operation owns the CT3D output.");
            }

            // finalizationFailure is set inside FinalizeAfterWorkAsync and is only examined after
            // TryRunWithLeaseAsync has returned, so the failure is raised outside the leased
            // section.
            if (finalizationFailure is not null)
            {
                throw HardwareFailure(
                    "MARK_FINALIZATION_FAILED",
                    "The scan completed, but SOLROVIA could not finish the marking operation. See device diagnostics in SOLROVIA.",
                    finalizationFailure);
            }

            async Task BeginOptical(IDisposable lease)
            {
                token.ThrowIfCancellationRequested();
                var (context, laserType) = await CaptureOutputContextAsync(session, token)
                    .ConfigureAwait(false);
                ValidateField(
                    prepared.FieldWidth,
                    prepared.FieldHeight,
                    context.FieldSizeMm);

                CC3DProtocolTraceDocument? protocol = null;
                CC3DDecodedTrace? decoded = null;
                var completeCompile = await OnWindowAsync(() =>
                    _window._TryCompileNormalThreeDProtocol(
                        out protocol,
                        out decoded,
                        true,
                        prepared.Groups,
                        context,
                        hardwareRun: false,
                        applyFpuScale: true,
                        applyCalibration: true),
                    token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                if (!completeCompile)
                {
                    throw Error("MARK_COMPILE_FAILED", "CT3D compilation did not produce a trajectory.");
                }

                PreparedDocument? replacement = null;
                // Documents with dynamic stages are prepared again from the session's document
                // path for each run, and the new groups replace the prepared ones. The model,
                // bodies and loaded revision stay those from the original preparation.
                if (prepared.Document is not null)
                {
                    var replacementGroups = await OnWindowAsync(() =>
                        PrepareDocument(session.DocumentPath, token).Groups,
                        token).ConfigureAwait(false);
                    replacement = new PreparedDocument(
                        prepared.Document.Model,
                        prepared.Document.Bodies,
                        prepared.Document.LoadedDocumentRevision,
                        replacementGroups);
                }
                token.ThrowIfCancellationRequested();
                var previewProtocol = protocol;
                var previewDecoded = decoded;
                if (replacement is not null)
                {
                    previewProtocol = null!;
                    previewDecoded = null!;
                    token.ThrowIfCancellationRequested();
                    var completeHead = await OnWindowAsync(() =>
                        _window._TryCompileNormalThreeDProtocol(
                            out var headProtocol,
                            out var headDecoded,
                            true,
                            replacement.Groups,
                            context,
                            hardwareRun: true,
                            applyFpuScale: true,
                            applyCalibration: true,
                            hardwareToolExecution: false,
                            finalModelDurationLimitUs: PlanarTrajectoryPreview.FirstGroupHeadWindow.US),
                        token).ConfigureAwait(false);
                    if (!completeHead)
                    {
                        throw Error("MARK_COMPILE_FAILED", "CT3D compilation did not produce a trajectory.");
                    }
                    token.ThrowIfCancellationRequested();
                }
                if (!TryCreateNormalThreeDExecutionRequest(
                        session.Board.DevicePath,
                        previewProtocol,
                        CC3DExecutionMode.RedLightPreview,
                        laserType,
                        out var request,
                        nativeMode: (uint)(prepared.Loop ? 1 : 0),
                        runSequence: prepared.RunSequence,
                        planarFixedFocusUm: context.PlaneFocusReady
                            ? context.FixedFocusUm
                            : null,
                        applyCalibration: true,
                        hardwareToolExecution: replacement is null,
                        hardwareToolPreparation: replacement is not null,
                        hardwareToolPreviewLimitUs:
                            PlanarTrajectoryPreview.FirstGroupHeadWindow.US,
                        previewGroups: replacement?.Groups,
                        previewCalibration: replacement?.PilotCalibration,
                        previewCorGrid: replacement?.PilotFocusedCorGrid,
                        previewFixedFocusS: prepared.FixedFocusS,
                        previewDevelopment: replacement?.DevelopmentContext,
                        previewInitialMachineState:
                            replacement?.DevelopmentInitialMachineState,
                        previewTrajectory:
                            replacement?.DevelopmentTrajectory))
                {
                    throw Error("MARK_PREPARATION_FAILED", "The CT3D mark could not be prepared.");
                }

                // The copied job takes every replacement value where a replacement exists and
                // falls back to the prepared value otherwise.
                await RunPreviewAsync(
                    session,
                    prepared with
                    {
                        Request = request,
                        ObjectUniverse = replacement
                            ?? prepared.ObjectUniverse,
                        OutputPlan = replacement?.DevelopmentContext.OutputPlan
                            ?? prepared.OutputPlan,
                        PreparationTimingAccounting = replacement?
                            .PreparationTimingAccounting
                            ?? prepared.PreparationTimingAccounting,
                        PlanarTrajectoryPreview = replacement?
                            .PlanarTrajectoryPreview
                            ?? prepared.PlanarTrajectoryPreview,
                        PlanarHardwareTrack = replacement?.PlanarHardwareTrack
                            ?? prepared.PlanarHardwareTrack,
                        AutomaticFixedFocusResult =
                            replacement?.AutomaticFixedFocusResult
                            ?? prepared.AutomaticFixedFocusResult,
                        LiveMachineStateTask =
                            new TaskCompletionSource<PlanarLiveMachineState>(
                                TaskCreationOptions.RunContinuationsAsynchronously)
                    },
                    operation,
                    previewProtocol is null,
                    speed: 0,
                    token).ConfigureAwait(false);
                // Finalization runs only after the preview returns normally. Any exception from
                // the preview skips it.
                await FinalizeAfterWorkAsync().ConfigureAwait(false);
            }

            async Task FinalizeAfterWorkAsync()
            {
                // The owner gate stays held for the whole park and session update.
                using var ownerGate = operation.BeginOwnerStart();
                var released = await ParkAfterCompletedRunAsync(
                        session,
                        operation.Id,
                        allowAnyWorkCoordinateOrigin: true,
                        prepared.OutputPlan?.DevelopmentTail,
                        prepared.PreparationTimingAccounting,
                        planarProofRecorder: prepared.PlanarTrajectoryPreview
                            ?.CreateCompletedRunProofRecorder(prepared.Request))
                    .ConfigureAwait(false);
                // A park that did not release leads to a reset of the session only when the
                // operation was not cancelled. After a cancellation the session is left as it is,
                // and no failure is recorded.
                if (!released)
                {
                    bool cancellationRequested;
                    // Session fields are changed under _gate. ConnectionState keeps its current
                    // value when the link is not effectively connected, while Status becomes
                    // LinkLost and the diagnostics come from the board change.
                    lock (_gate)
                    {
                        cancellationRequested =
                            operation.CancellationSource.IsCancellationRequested;
                        if (!cancellationRequested)
                        {
                            session.MarkRunning = false;
                            session.OperationId = null;
                            session.ConnectionState = IsEffectivelyConnected(session)
                                ? DeviceConnectionState.Connected
                                : session.ConnectionState;
                            session.Status = IsEffectivelyConnected(session)
                                ? ToolRunStatus.Ready
                                : ToolRunStatus.LinkLost;
                            session.Diagnostics = IsEffectivelyConnected(session)
                                ? string.Empty
                                : DeviceDiagnosticsForBoardChange();
                            UpdateHardwareDiagnosticSummaryLocked(session);
                        }
                    }
                    if (!cancellationRequested)
                    {
                        finalizationFailure = Error(
                            "CT3D_FINALIZATION_FAILED",
                            "CT3D could not prove its post-run machine state.");
                    }
                }
            }
        }
#endif

        // StartRedLightAsync and RunPreviewAsync are built once, in MainWindow.Cc3dPreviewAndReliefBackend.cs.

        /// <summary>
        /// Only preview operations are stopped here.
        /// </summary>
        public Task StopRedLightAsync(string deviceSessionToken, CancellationToken ct)
        {
            return StopOperationAsync(deviceSessionToken, OperationKind.Preview, ct);
        }

        public async Task ParkDeviceAsync(string deviceSessionToken, CancellationToken ct)
        {
            Operation operation;
            lock (_gate)
            {
                // Cancellation and the session check happen under _gate, together with
                // StartOperation.
                ct.ThrowIfCancellationRequested();
                var session = RequireSession(deviceSessionToken, true);
                operation = StartOperation(
                    session,
                    OperationKind.Park,
                    (_, token) => ParkAsync(session, token));
            }

            await WaitForOperationAsync(operation, ct).ConfigureAwait(false);
        }

#if false // repeat of ParkAsync (MainWindow.Cc3dPlanarSdkEngine.Operations.cs), which is built: this copy needs a CC3D Development execution mode, thermal preheat, focus frames and setup macros that no part declares
        private async Task ParkAsync(DeviceSession session, CancellationToken ct)
        {
            if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "SOLROVIA SDK park",
                    LaserOperationCapability.MotionAndDiagnostics,
                    async lease =>
                    {
                        using var ownerGate = session.BeginOwnerStart();
                        // An alarm reset must succeed before any park motion is built. If the
                        // reset fails, the park stops here and no trajectory is compiled.
                        if (!await _window.ExecuteCc3dHardwareAlarmResetAsync(
                                session.Service,
                                ct).ConfigureAwait(false))
                        {
                            throw Error(
                                "CT3D_ALARM_ACTIVE",
                                "Clear the CT3D device fault before moving to park.");
                        }
                        var (context, laserType) = await CaptureOutputContextAsync(session, ct)
                            .ConfigureAwait(false);
                        // The park pen has zero power, and every other pen value is overwritten
                        // here.
                        var parkPen = CreateMarkPen(laserType);
                        parkPen.Power = 0;
                        parkPen.Speed = 3;
                        parkPen.Frequency = 1;
                        parkPen.PulseWidth = 1;
                        parkPen.StandbyDelay = 0;
                        parkPen.GroupOverWait = 0;
                        // Calibration is applied to the park only when the head calibration mode
                        // equals Cc3dMemCor2d2d exactly, compared ordinally and case-sensitively.
                        // The same flag decides whether the setup macros are inserted below.
                        var applyCalibration = String.Equals(
                            context.ExecutionFrame.HeadCalibration.Mode,
                            HeadCalibrationFrame.Cc3dMemCor2d2d,
                            StringComparison.Ordinal);
                        var track = GetNormalThreeDParkTrack(context.FieldSizeMm);
                        // The park segment starts at the origin and ends at the last point of the
                        // park track.
                        var segment = new LaserSegment
                        {
                            Type = GetNormalThreeDParkSegmentType(laserType),
                            Layer = ViewLayer.Cutting,
                            Start = TELVIBEXPoint.Zero,
                            End = new TELVIBEXPoint(track.X, track.Y),
                            IsClosed = true,
                            Contour = [.. track.Contour],
                            Pen = parkPen
                        };
                        ushort coldestPreheat;
                        SortedSet<int> preheatLayers;
                        lock (_gate)
                        {
                            // With no recorded optical run or an empty history, the coldest
                            // preheat is ushort.MaxValue. Otherwise it is the smallest
                            // LayerPeriodMinimumUs across the history.
                            coldestPreheat = session.LastOptical is null
                                || session.OpticalHistory.Count == 0
                                ? ushort.MaxValue
                                : session.OpticalHistory.Values.Min(
                                    item => item.LayerPeriodMinimumUs);
                            // The layer keys are copied into a new set while _gate is held, so the
                            // preheat computation below works on a snapshot outside the lock.
                            preheatLayers = new SortedSet<int>(
                                session.OpticalHistory.Keys);
                        }
                        var preheat = NormalThreeDCalibratedThermalPreheat
                            .Compute(
                                context.ExecutionFrame.HeadCalibration,
                                context.ExecutionFrame.LaserSnapshot,
                                [parkPen],
                                coldestPreheat,
                                preheatLayers,
                                CalibratedThermalFrame.ParkReferenceIndex);
                        if (!TryCompileNormalThreeDProtocol(
                                out _,
                                out var protocol,
                                fieldWidth: context.FieldSizeMm,
                                laserType,
                                boundary: (0, 12000, -12000, 0),
                                40000000,
                                out var decoded,
                                [segment],
                                hardwareRun: true,
                                traceHardwareTrack: false,
                                preheatMs: preheat.Result?.Cc3dPreheatMs,
                                applyFpuScale: true,
                                applyCalibration: applyCalibration,
                                corGrid: context.CorGrid,
                                developmentHardwareIo: false,
                                developmentInitialMachineState:
                                    context.ExecutionFrame.MachineState,
                                developmentLaserPulseWidthShift:
                                    context.ExecutionFrame.LaserSnapshot.PulseWidthShiftUs,
                                thermalMultipliers: preheat.Multipliers,
                                thermalFrame: preheat.ThermalFrame,
                                desiredFocus: new FocusFrameValue(
                                    context.FixedFocusUm,
                                    FocusFrameReference.DetectedSurface,
                                    FocusFrameMotionPolicy.ExactPattern),
                                executionFrame: context.ExecutionFrame))
                        {
                            throw Error(
                                "PARK_COMPILE_FAILED",
                                "CT3D park compilation did not produce a trajectory.");
                        }

                        var macros = decoded;
                        if (applyCalibration)
                        {
                            var giveBackPrelude = new List<string>();
                            giveBackPrelude.AddRange(
                                NormalThreeDExecutionRunner
                                    .BuildFeedbackFreeXyInitialFocus(
                                        context.FieldSizeMm,
                                        context.CorGrid,
                                        context.ExecutionFrame.MachineState,
                                        context.FixedFocusUm,
                                        context.FixedFocusUm,
                                        laserType,
                                        context.ExecutionFrame.LaserSnapshot.PulseWidthShiftUs)
                                    .Cc3dSHexProgram
                                    .Split([
                                        "\r\n",
                                        "\n"
                                    ], StringSplitOptions.RemoveEmptyEntries));
                            var setupMacro = NormalThreeDCc3dPreview.BuildAreaSetupMacro(
                                context.ExecutionFrame.HeadCalibration,
                                track.Contour,
                                new NormalThreeDCc3dPreview.FocusPlane(
                                    FocusOrigin.X,
                                    FocusOrigin.Y,
                                    FocusOrigin.Z,
                                    FocusOrigin.S,
                                    FocusOrigin.F),
                                giveBackPrelude,
                                context.ExecutionFrame.LaserSnapshot.Power,
                                context.ExecutionFrame.LaserSnapshot.FrequencyHz,
                                context.ExecutionFrame.LaserSnapshot.PulseWidthUs,
                                context.ExecutionFrame.LaserSnapshot.LaserOnDelayUs,
                                4,
                                context.ExecutionFrame.LaserSnapshot.GroupOverWait,
                                context.ExecutionFrame.LaserSnapshot.MinimumPeriodUs,
                                context.ExecutionFrame.LaserSnapshot.UserSwitchOn,
                                laserType,
                                context.ExecutionFrame.LaserSnapshot.PulseWidthShiftUs,
                                context.CorGrid,
                                context.FieldSizeMm,
                                context.ExecutionFrame.LaserSnapshot.ManualLaserOnDelayUs,
                                context.ExecutionFrame.LaserSnapshot.ExtraStandbyDelayUs,
                                context.ExecutionFrame.LaserSnapshot.LaserOffDelayUs,
                                context.ExecutionFrame.LaserSnapshot.GateInterlock);
                            var initialMacro = NormalThreeDCc3dPreview.BuildInitialMachineMacro(
                                false,
                                laserType,
                                context.ExecutionFrame.HeadCalibration,
                                context.ExecutionFrame.LaserSnapshot.UserSwitchOn,
                                context.ExecutionFrame.LaserSnapshot.GateInterlock);
                            // Copying into a new list keeps the decoded trace from the compiler
                            // unchanged while macros are inserted.
                            macros = [.. decoded];
                            // When calibration is applied, the setup and initial-machine macros go
                            // in just before the first decoded record whose low command byte is 1
                            // or 2. For example, records with low bytes 5, 7, 1, 2 get the macros
                            // at index 2, and a command of 0x0101 also counts as 1. If no such
                            // record exists, they are appended at the end.
                            var firstMarkingData = macros.FindIndex(static record =>
                                (record.Command & 0xFF) is 1 or 2);
                            var protocolInsertAt = firstMarkingData < 0
                                ? macros.Count
                                : firstMarkingData;
                            macros.InsertRange(
                                protocolInsertAt,
                                CC3DProtocolScript
                                    .DecodeText([setupMacro, initialMacro]));
                        }

                        if (!TryCreateNormalThreeDExecutionRequest(
                                session.Board.DevicePath,
                                macros,
                                CC3DExecutionMode.Development,
                                laserType,
                                out var request,
                                nativeMode: 1,
                                applyCalibration: applyCalibration,
                                hardwareToolExecution: false,
                                hardwareToolPreparation: false,
                                initialMachineState: context.ExecutionFrame.MachineState,
                                developmentPreheatMs: preheat.Result?.Cc3dPreheatMs,
                                pilotExecutionFrame: context.ExecutionFrame,
                                desiredFocus: new FocusFrameValue(
                                    context.FixedFocusUm,
                                    FocusFrameReference.DetectedSurface,
                                    FocusFrameMotionPolicy.ExactPattern),
                                planarFixedFocusUm: context.PlaneFocusReady
                                    ? context.FixedFocusUm
                                    : null))
                        {
                            throw Error("PARK_PREPARATION_FAILED", "The CT3D park could not be prepared.");
                        }
                        // The park request runs directly on the marking service rather than
                        // through the owned hardware run used by the preview.
                        var result = await session.Service.RunNormalAsync(
                                request,
                                ct)
                            .ConfigureAwait(false);
                        if (!result.Success)
                        {
                            throw Error("PARK_RUN_FAILED", result.ErrorMessage);
                        }
                        // A successful run result is not enough. The post-run machine state must
                        // also be confirmed, or the park is reported as a finalization failure.
                        if (!await ConfirmSynchronousDevelopmentCompletionAsync(
                                session)
                            .ConfigureAwait(false))
                        {
                            throw Error(
                                "CT3D_FINALIZATION_FAILED",
                                "CT3D could not prove its post-run machine state.");
                        }
                    }))
            {
                throw Error("DEVICE_BUSY", "Another SOLROVIA operation owns the CT3D output.");
            }
        }
#endif

        private bool CanPositionDark(DeviceSession session)
        {
            // Dark positioning is only possible for the selected session, and only when the safety
            // state gives no failure reason for preview mode.
            if (IsSelected(session))
            {
                return NormalThreeDCc3dSafetyState.Capture(session.Service)
                    .GetFailureReason(CC3DExecutionMode.RedLightPreview, false, false) is null;
            }
            return false;
        }

        public Task<PlanarDigitalInputState> GetDigitalInputsAsync(
            string deviceSessionToken,
            CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                var session = RequireSession(deviceSessionToken, true);
                SOLROVIALaserHardwareService service = session.Service;
                // Validity is checked both before and after the read. A state that becomes invalid
                // during the read, or a connection that is no longer current, reports zero in both
                // fields.
                if (!service.IsDigitalInputStateValid)
                {
                    return Task.FromResult(new PlanarDigitalInputState(0, 0));
                }
                var input = service.ReadDigitalInputState();
                return Task.FromResult(
                    service.IsDigitalInputStateValid && ConnectionCurrent(session)
                        ? new PlanarDigitalInputState(input, ushort.MaxValue)
                        : new PlanarDigitalInputState(0, 0));
            }
        }

        public Task<PlanarDigitalOutputState> GetDigitalOutputsAsync(
            string deviceSessionToken,
            CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                RequireSession(deviceSessionToken, true);
                return Task.FromResult(new PlanarDigitalOutputState(0, 0));
            }
        }

        public async Task SetDigitalOutputAsync(
            string deviceSessionToken,
            int channel,
            bool high,
            CancellationToken ct)
        {
            // Only channels 0 to 7 are accepted. Channel 3, for example, becomes mask 0x0008.
            if (channel is < 0 or >= 8)
            {
                throw Error(
                    "DIGITAL_OUTPUT_CHANNEL_UNSUPPORTED",
                    "CT3D supports individual output writes on channels 0 through 7.");
            }
            await OnWindowAsync(() => true, ct).ConfigureAwait(false);
            DeviceSession session;
            Operation operation;
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                session = RequireSession(deviceSessionToken, true);
                operation = StartOperation(
                    session,
                    OperationKind.DigitalOutput,
                    (_, token) => WriteDigitalOutputAsync(
                        session,
                        (ushort)(1 << channel),
                        high,
                        token));
            }
            await WaitForOperationAsync(operation, ct).ConfigureAwait(false);
        }

        private static async Task WriteDigitalOutputAsync(
            DeviceSession session,
            ushort mask,
            bool high,
            CancellationToken ct)
        {
            // The write happens only while a MarkingAndIo lease is held. Cancellation is checked
            // immediately before the write.
            if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                    "SOLROVIA SDK digital output",
                    LaserOperationCapability.MarkingAndIo,
                    lease =>
                    {
                        ct.ThrowIfCancellationRequested();
                        // The board service writes one output bit; it answers false when the
                        // write did not reach the board.
                        if (!session.Service.SetGpioOutput(
                                System.Numerics.BitOperations.TrailingZeroCount(mask), high))
                            throw new InvalidOperationException("The CT3D output write did not reach the board.");
                        return Task.CompletedTask;
                    }).ConfigureAwait(false))
            {
                throw Error("DEVICE_BUSY", "Another SOLROVIA operation owns the CT3D output.");
            }
        }

        /// <summary>
        /// Runs on the window thread. An active manual calibration blocks optical output, and
        /// production calibration is validated before the context is returned.
        /// </summary>
        private Task<(NormalThreeDCompilationContext Context, LaserPhysicalType LaserType)> CaptureOutputContextAsync(
            DeviceSession session,
            CancellationToken ct)
        {
            return OnWindowAsync(() =>
            {
                EnsureSelected(session);
                EnsureWindowOpen();
                if (SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.IsActive)
                {
                    throw Error(
                        "DEVICE_BUSY",
                        "Finish the active manual calibration before starting SDK optical output.");
                }
                // Settings are reloaded on every capture, so port monitoring and the compilation
                // context use the current configuration.
                var settings = AppContext.Current?
                    .LoadLocalSettings<ConfigParametersSettings>(
                        nameof(ConfigParametersSettings))
                    ?? new ConfigParametersSettings();
                settings = settings.ResolveRuntimeSettings();
                session.Service.StartPortMonitoring(settings.ToPortMonitorConfig());
                var context = _window._CreateNormalThreeDCompilationContext(
                    _window._CurrentThreeDFieldSize,
                    settings);
                MainWindow.ValidateNormalThreeDProductionCalibration(
                    context.FieldSizeMm,
                    context.CorGrid,
                    context.PlaneFocusReady,
                    context.IsXyOnly,
                    context.FixedFocusS);
                return (context, LaserDeviceState.CurrentType);
            }, ct);
        }

        /// <summary>
        /// Returns null when there is no core context.
        /// </summary>
        private static ExtensionAxisConfig? LoadZConfiguration()
        {
            return CoreContext.Current
                ?.LoadLocalSettings<ExtensionAxisConfig>(
                    "ZAxisConfig");
        }

        /// <summary>
        /// Any exclusive laser operation blocks manual Z. An existing runtime is reused only while
        /// its hardware reports available.
        /// </summary>
        private Task<(Cc3dManualZRuntime Runtime, ExtensionAxisConfig Configuration)> CaptureZAsync(
            DeviceSession session,
            CancellationToken ct)
        {
            return OnWindowAsync(() =>
            {
                EnsureSelected(session);
                EnsureWindowOpen();
                if (LaserOperationLaunchGate.TryGetCurrentExclusiveOperationName(
                        out var activeOperation))
                {
                    throw Error(
                        "DEVICE_BUSY",
                        $"Finish the active {activeOperation} before using CT3D manual Z output.");
                }
                // The process-local Z session is the window's manual Z runtime, opened with the
                // window over the board manager's selected board.
                var runtime = _window._ManualZRuntime;
                if (runtime is null)
                {
                    throw Error("DEVICE_UNAVAILABLE", "SOLROVIA could not open the process-local Z session.");
                }
#if false // a Z session of its own, over a library image: the window's manual Z runtime above is the one the program opens
                if (runtime is null || runtime.Hardware?.Available != true)
                {
                    runtime = _window._CreateZRuntimeSession();
                    runtime.Initialize();
                    var initialization = runtime.LastInitializationResult;
                    // A new runtime must report itself available and have a loaded library.
                    // Otherwise it is disposed and the initialization exception is passed on.
                    if (initialization is null
                        || !initialization.Available
                        || initialization.LoadedDynamicLibrary is null)
                    {
                        runtime.Dispose();
                        throw HardwareFailure(
                            "Z_INIT_FAILED",
                            "The process-local Z session could not initialize.",
                            initialization?.Exception
                                ?? new InvalidOperationException("SOLROVIA did not initialize an SDK library image."));
                    }
                    // The Z runtime must not share the marking service.
                    if (ReferenceEquals(session.Service, runtime.Hardware))
                    {
                        throw Error("DEVICE_INTERNAL_ERROR", "CT3D Z output attempted to borrow the marking service.");
                    }
                    // The runtime is stored only after every check has passed.
                    _window._normalThreeDZRuntimeSession = runtime;
                }
#endif
                return (runtime, LoadZConfiguration());
            }, ct);
        }

        // GetZAxisStatusAsync is built once, in MainWindow.Cc3dPlanarSdkEngine.Operations.cs (it answers the SDK's PlanarZAxisStatus).

        public Task StartZHomeAsync(string deviceSessionToken, CancellationToken ct)
        {
            return StartZAsync(deviceSessionToken, OperationKind.ZHome, false, 0, ct);
        }

        public Task StartZMoveAsync(
            string deviceSessionToken,
            double value,
            bool absolute,
            CancellationToken ct)
        {
            // NaN and infinities are rejected. Zero is accepted as either a position or a
            // distance.
            if (!double.IsFinite(value))
            {
                throw Error("INVALID_Z_POSITION", "Specify a finite Z distance or position in millimetres.");
            }
            return StartZAsync(deviceSessionToken, OperationKind.ZMove, absolute, value, ct);
        }

        private async Task StartZAsync(
            string sessionToken,
            OperationKind kind,
            bool absolute,
            double position,
            CancellationToken ct)
        {
            DeviceSession session;
            lock (_gate)
            {
                session = RequireSession(sessionToken, true);
            }
            var (runtime, config) = await CaptureZAsync(session, ct).ConfigureAwait(false);
            // The session is checked again after the window-thread await, since it may have closed
            // in the meantime.
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                RequireSession(sessionToken, true);
                StartOperation(
                    session,
                    kind,
                    async (_, token) =>
                    {
                        if (kind == OperationKind.ZHome)
                        {
                            // The homed reference is cleared before homing, so a failed or
                            // cancelled home leaves no reference. It is set again only after
                            // homing is confirmed.
                            lock (_gate)
                            {
                                session.HomedReference = null;
                            }
                            if (!await runtime.HomeAsync(config, token).ConfigureAwait(false))
                            {
                                throw Error("Z_HOME_UNCONFIRMED", "CT3D did not confirm mechanical Z homing.");
                            }
                            var reference =
                                runtime.GetCoordinateReference(config);
                            lock (_gate)
                            {
                                session.HomedReference = reference;
                            }
                        }
                        else if (absolute)
                        {
                            await runtime.MoveToMmAsync(config, position, token).ConfigureAwait(false);
                        }
                        else
                        {
                            await runtime.MoveByMmAsync(config, position, token).ConfigureAwait(false);
                        }
                    });
            }
        }

        /// <summary>
        /// Stops a Z move or a Z home, whichever is running.
        /// </summary>
        public Task StopZAxisAsync(string deviceSessionToken, CancellationToken ct)
        {
            return StopOperationAsync(
                deviceSessionToken,
                OperationKind.ZMove,
                ct,
                OperationKind.ZHome);
        }
    }
}
