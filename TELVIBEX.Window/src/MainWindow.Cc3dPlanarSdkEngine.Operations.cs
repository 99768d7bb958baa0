/*
 * Opens one CT3D device session at a time, runs SDK operations on it, reports Z-axis status and
 * drives park and mark runs on the board. OpenAsync binds the session to a connected board.
 * RunOperationAsync wraps each operation's work, watches whether its connection stays current and
 * turns the outcome into a terminal state and failure. Park and mark first take a lease from
 * LaserOperationLaunchGate, then compile a protocol, build an execution request and run it through
 * the window's safety path. State shared across these methods, such as the session, an operation's
 * State, Failure and PhysicalMarkCompleted, and the session's Active and LastZOperation, is
 * written under _gate.
 */
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Core.Laser;
using SOLROVIA.PlanarMarking.Sdk;
using ExtensionAxisConfig = TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig;
using PlanarEngineException = SOLROVIA.PlanarMarking.Host.Engine.PlanarEngineException;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class Cc3dPlanarSdkEngine
    {
        /// <summary>
        /// The device limits are read before the lock, because an await can't sit inside a lock
        /// body. Even a call that is then refused as DEVICE_BUSY still pays for that read.
        /// </summary>
        public async Task<HeartbeatEnvelope> OpenAsync(string deviceId, CancellationToken ct)
        {
            (double McbcGridMm, bool PositionTimeoutChecksEnabled) deviceLimits =
                await ReadDeviceLimitsAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // The order matters: disposal, cancellation and an existing session are all
                // rejected before any board is looked up.
                ObjectDisposedException.ThrowIf(_disposed, this);
                ct.ThrowIfCancellationRequested();
                if (_session is not null)
                    throw Error("DEVICE_BUSY", "A CT3D device is already open in this SDK service.");
                // No matching board gives null and ends as DEVICE_NOT_FOUND. Two boards matching
                // the same id make SingleOrDefault throw InvalidOperationException instead.
                LaserBoardConnection? selected = _manager.Boards
                    .SingleOrDefault(board => IsSdkCandidate(board, deviceId));
                // This one pattern rejects both a missing board and a board whose service is not
                // the SOLROVIA hardware service.
                if (selected?.Service is not SOLROVIALaserHardwareService service)
                    throw Error("DEVICE_NOT_FOUND", "The requested CT3D device is not connected.");
                _session = new DeviceSession(selected, service);
                return new(_session.Token, Describe(selected, deviceLimits));
            }
        }

        /// <summary>
        /// Only a listed board can be opened: a connected CT3D board whose authentication passed,
        /// under the id ListDevicesAsync gave it.
        /// </summary>
        private static bool IsSdkCandidate(LaserBoardConnection board, string deviceId) =>
            IsCc3dConnected(board) && string.Equals(board.StableId, deviceId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs execute under the operation's own stop token and marks the operation Executing
        /// while it runs. Every path, including success, ends in the finally block, which records
        /// the terminal state and failure, settles Accepted and releases the session's Active slot.
        /// </summary>
        private async Task RunOperationAsync(
            DeviceSession session,
            Operation operation,
            Func<Operation, CancellationToken, Task> execute)
        {
            CancellationToken ct = operation.Stop.Token;
            using CancellationTokenSource monitorStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bool ownerLost = false;
            MarkOperationState terminalState = MarkOperationState.Completed;
            PlanarEngineException? failure = null;
            // The watcher starts before the operation is marked Executing, and its first ownership
            // check comes after 100 ms.
            Task stopMonitor = MonitorStopSignalAsync();

            // Watches the connection chosen for this operation kind while it runs: once it is no
            // longer current, the operation is stopped and its end is reported as a connection change.
            async Task MonitorStopSignalAsync()
            {
                try
                {
                    while (true)
                    {
                        // It polls every 100 ms. Cancelling monitorStop makes the delay throw
                        // OperationCanceledException, which the empty catch below swallows to end
                        // the loop quietly.
                        await Task.Delay(100, monitorStop.Token).ConfigureAwait(false);
                        if (!OperationOwnerCurrent(session, operation.Kind))
                        {
                            // The flag is written with Volatile because the catch block in the
                            // outer method reads it from another continuation.
                            Volatile.Write(ref ownerLost, true);
                            operation.RequestStop();
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
            operation.Elapsed.Start();
            lock (_gate)
                operation.State = MarkOperationState.Executing;
            try
            {
                ct.ThrowIfCancellationRequested();
                // This check runs before any output, so a selection change between acceptance and
                // start fails with nothing sent to the controller.
                if (!OperationOwnerCurrent(session, operation.Kind))
                    throw Error("DEVICE_SELECTION_CHANGED", "The selected CT3D connection changed before SDK output.");
                await execute(operation, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
            {
                // Only cancellations of the operation's own token reach this block; an
                // OperationCanceledException from any other token falls through to the general
                // catch and ends Faulted. The cases are checked in order: an unconfirmed stop,
                // then a lost owner, then a finished drawing, and only after those a plain
                // Cancelled. For example, a stop after the controller finished drawing but before
                // finalization ends as Faulted with MARK_FINALIZATION_INTERRUPTED.
                if (TiledMarkingErrorText.CancellationFailure(ex) is not null)
                {
                    terminalState = MarkOperationState.Faulted;
                    failure = Error("STOP_UNCONFIRMED", "The controller stop could not be confirmed. Check device status in SOLROVIA.");
                    TiledMarkingErrorText.RecordCancellationEvidence(ex, "UI.CC3D.TilingCancellationFault");
                }
                else if (Volatile.Read(ref ownerLost))
                {
                    terminalState = MarkOperationState.Faulted;
                    failure = Error("DEVICE_CONNECTION_CHANGED", "The selected CT3D connection changed during this operation.");
                }
                else if (operation.PhysicalMarkCompleted)
                {
                    terminalState = MarkOperationState.Faulted;
                    failure = Error("MARK_FINALIZATION_INTERRUPTED", "The controller completed the drawing before finalization was interrupted.");
                }
                else
                {
                    terminalState = MarkOperationState.Cancelled;
                }
            }
            catch (Exception ex)
            {
                terminalState = MarkOperationState.Faulted;
                // Exceptions that are already PlanarEngineException keep their own code. Any other
                // exception is wrapped as CC3D_OPERATION_FAILED with the original as its cause.
                failure = ex as PlanarEngineException
                    ?? HardwareFailure("CC3D_OPERATION_FAILED", "SOLROVIA could not complete the controller operation. See device diagnostics in SOLROVIA.", ex);
                if (ex is PlanarEngineException)
                    HardwareRuntimeLog.Write("SDK.CC3D.OperationFailed", exception: ex);
            }
            finally
            {
                // The watcher is cancelled and awaited here, so it has finished before the
                // terminal state is written and before Stop is disposed below.
                monitorStop.Cancel();
                await stopMonitor.ConfigureAwait(false);
                operation.Elapsed.Stop();
                lock (_gate)
                {
                    operation.State = terminalState;
                    operation.Failure = failure;
                    // TrySetResult is used so that a source already settled earlier causes no
                    // error. Anyone waiting for acceptance is released even when the operation
                    // failed before it started.
                    operation.Accepted.TrySetResult();
                    // The slot is cleared only if it still holds this operation, so a newer
                    // operation already placed there is not dropped.
                    if (ReferenceEquals(session.Active, operation))
                        session.Active = null;
                    // Finished Z operations are kept so that status queries can still report their
                    // outcome after they end.
                    if (operation.Kind is OperationKind.ZHome or OperationKind.ZMove)
                        session.LastZOperation = operation;
                }
                operation.Stop.Dispose();
            }
        }

        /// <summary>
        /// The session token is checked both before and after the awaited Z capture, because the
        /// session may close while that capture is in progress.
        /// </summary>
        public async Task<PlanarZAxisStatus> GetZAxisStatusAsync(
            string deviceSessionToken,
            CancellationToken ct)
        {
            DeviceSession session;
            lock (_gate)
            {
                session = RequireSession(deviceSessionToken, true);
            }

            (Cc3dManualZRuntime axis, ExtensionAxisConfig config) =
                await CaptureZAsync(session, ct).ConfigureAwait(false);
            Operation? operation;
            bool coordinateReferenceCurrent;
            double? position;
            lock (_gate)
            {
                RequireSession(deviceSessionToken, true);
                Operation? active = session.Active;
                bool zOperationActive = active?.Kind is OperationKind.ZHome or OperationKind.ZMove;
                // A running home or move is reported first; otherwise the last finished Z
                // operation is used. A running mark never counts as a Z operation here.
                operation = zOperationActive ? active : session.LastZOperation;
                // The reference counts as current only when all three hold: the axis has a zero
                // signal, a homed reference is locked, and the axis confirms that reference
                // against the config.
                coordinateReferenceCurrent = config.HasZeroSignal
                    && session.HomedReference is { } lockedReference
                    && axis.IsCoordinateReferenceCurrent(config, lockedReference);
                position = axis.GetPositionMm(config);
            }
            // A fresh hardware read is issued only when no Z operation is accepted or executing.
            // During a run, a missing cached sample throws Z_POSITION_UNAVAILABLE instead.
            if (position is null &&
                operation?.State is not (MarkOperationState.Accepted or MarkOperationState.Executing))
            {
                position = await axis.ReadPositionMmAsync(config, ct).ConfigureAwait(false);
            }
            if (position is null)
                throw Error(
                    "Z_POSITION_UNAVAILABLE",
                    "A fresh position sample has not been received for the running Z operation.");

            EnsureSelected(session);
            // A null operation falls to the discard arm and reports Unknown. For example, a
            // cancelled Z move reports Stopped, and an executing ZHome reports Homing.
            PlanarZAxisOperationState state = operation?.State switch
            {
                MarkOperationState.Accepted or MarkOperationState.Executing =>
                    operation!.Kind == OperationKind.ZHome
                        ? PlanarZAxisOperationState.Homing
                        : PlanarZAxisOperationState.Moving,
                MarkOperationState.Completed => PlanarZAxisOperationState.Completed,
                MarkOperationState.Cancelled => PlanarZAxisOperationState.Stopped,
                MarkOperationState.Faulted => PlanarZAxisOperationState.Faulted,
                _ => PlanarZAxisOperationState.Unknown
            };
            // The third value is always the negation of the fourth. Failure code and message are
            // null when there is no operation or no failure.
            return new(
                state,
                position.Value,
                !coordinateReferenceCurrent,
                coordinateReferenceCurrent,
                operation?.Failure?.Code,
                operation?.Failure?.Message);
        }

        /// <summary>
        /// Asks for a Motion lease. A false result means the lease was not granted and the park
        /// never ran, which is reported as DEVICE_BUSY.
        /// </summary>
        private async Task ParkAsync(DeviceSession session, CancellationToken ct)
        {
            bool ran = await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                "SOLROVIA SDK park",
                LaserOperationCapability.Motion,
                lease => ParkUnderLeaseAsync(session, lease, ct),
                null).ConfigureAwait(false);
            if (!ran)
                throw Error("DEVICE_BUSY", "Another SOLROVIA operation owns the CT3D output.");
        }

        /// <summary>
        /// Moves the galvo to the field centre under the caller's motion lease, without emission:
        /// one point at the origin, compiled at zero power and run once in the red-light preview
        /// mode, the executor's non-marking mode.
        /// </summary>
        private async Task ParkUnderLeaseAsync(DeviceSession session, IDisposable lease, CancellationToken ct)
        {
            // Readiness is checked before the output context is captured, so a board that is not
            // ready fails before any compilation.
            if (!CanPositionDark(session))
                throw Error("DEVICE_NOT_READY", "The CT3D board is not ready to move to park. See device diagnostics in SOLROVIA.");
            var (context, laserType) = await CaptureOutputContextAsync(session, ct).ConfigureAwait(false);
            // A single track holding one point at the origin, with zero power and zero on-delay
            // and end-wait.
            var park = new TELVIBEXPenGroup
            {
                Label = "SDK park",
                PowerPercent = 0d,
                FrequencyHz = 20000d,
                PulseWidthUs = 1d,
                LaserOnDelayUs = 0,
                EndWaitUs = 0,
                Tracks = [new LaserTrack { Points = [new TELVIBEX.Occt.Pnt(0, 0, 0)] }],
            };
            // A failed compile throws PARK_COMPILE_FAILED before any execution request is built.
            if (!_window._TryCompileNormalThreeDProtocol(
                    out var protocol, out _, true, new[] { park }, context, null, false, true, laserType,
                    true, false, false, null, 500000, ct))
                throw Error("PARK_COMPILE_FAILED", "CT3D park compilation did not produce a trajectory.");
            // previewLoopCount 1 runs the preview path exactly once.
            if (!TryCreateNormalThreeDExecutionRequest(
                    session.Board.DevicePath, protocol, CC3DExecutionMode.RedLightPreview, laserType,
                    out var request, previewLoopCount: 1u))
                throw Error("PARK_PREPARATION_FAILED", "The CT3D park could not be prepared.");
            if (!await _window._ExecuteCc3dRequestWithSafetyAsync(session.Board, request, lease, ct)
                    .ConfigureAwait(false))
                throw Error("PARK_RUN_FAILED", "SOLROVIA could not move the CT3D board to park. See device diagnostics in SOLROVIA.");
        }

        /// <summary>
        /// Asks for an Emission lease. The lambda stores any returned finalization failure in a
        /// captured local, which is read only after TryRunWithLeaseAsync has returned.
        /// </summary>
        private async Task ExecuteMarkAsync(
            DeviceSession session,
            Operation operation,
            PreparedJob prepared,
            CancellationToken token)
        {
            Exception? finalizationFailure = null;
            bool ran = await LaserOperationLaunchGate.TryRunWithLeaseAsync(
                "SOLROVIA SDK mark",
                LaserOperationCapability.Emission,
                async lease => finalizationFailure = await MarkUnderLeaseAsync(
                    session,
                    operation,
                    prepared,
                    token,
                    lease).ConfigureAwait(false),
                null).ConfigureAwait(false);
            // When the lease is refused, the lambda never ran, so finalizationFailure is still
            // null and only DEVICE_BUSY is thrown.
            if (!ran)
                throw Error("DEVICE_BUSY", "Another SOLROVIA operation owns the CT3D output.");
            if (finalizationFailure is not null)
            {
                throw HardwareFailure(
                    "MARK_FINALIZATION_FAILED",
                    "The scan completed, but SOLROVIA could not finish the marking operation. See device diagnostics in SOLROVIA.",
                    finalizationFailure);
            }
        }

        /// <summary>
        /// Marks a prepared job once under the caller's emission lease. What fails after the scan
        /// completed (the document's counters not advancing) is returned rather than thrown, so
        /// the caller reports it once the lease is released; null when nothing did.
        /// </summary>
        private async Task<Exception?> MarkUnderLeaseAsync(
            DeviceSession session,
            Operation operation,
            PreparedJob prepared,
            CancellationToken token,
            IDisposable lease)
        {
            token.ThrowIfCancellationRequested();
            var (context, laserType) = await CaptureOutputContextAsync(session, token).ConfigureAwait(false);
            // The prepared job's field size is checked against the field size the board currently
            // reports before anything is compiled.
            ValidateField(prepared.FieldWidth, prepared.FieldHeight, context.FieldSizeMm);
            // Declared outside the try so the finally block can dispose it even when compilation
            // or the run throws.
            DocumentVariables? variables = null;
            try
            {
                // A document-backed job retains no geometry: its groups are built again for each
                // run from the retained model and bodies, with counters of their own for its
                // variable text and rotating hatch, and compiled on the window thread.
                var protocol = await OnWindowAsync(() =>
                {
                    // Jobs without a document are compiled from their retained groups as they are.
                    IReadOnlyList<TELVIBEXPenGroup> groups = prepared.Groups;
                    if (prepared.Document is { } document)
                    {
                        variables = new DocumentVariables(document.Model);
                        groups = BuildDocumentGroups(document.Model, document.Bodies, LoadDocumentSettings(),
                            laserType, variables);
                    }
                    // A failed compile yields null rather than an exception; after the window call
                    // returns, that null becomes MARK_COMPILE_FAILED.
                    return _window._TryCompileNormalThreeDProtocol(
                        out var compiled, out _, false, groups, context, null, true, true, laserType,
                        true, false, false, null, 500000, token) ? compiled : null;
                }, token).ConfigureAwait(false);
                // Cancellation is checked again after the window-thread work and before any output
                // is sent.
                token.ThrowIfCancellationRequested();
                if (protocol is null)
                    throw Error("MARK_COMPILE_FAILED", "CT3D compilation did not produce a trajectory.");
                // The analog power output is loaded for Mark mode and this laser type, alongside
                // the request.
                if (!TryCreateNormalThreeDExecutionRequest(
                        session.Board.DevicePath, protocol, CC3DExecutionMode.Mark, laserType, out var request,
                        analogPowerOutput: LoadCc3dAnalogPowerOutput(CC3DExecutionMode.Mark, laserType)))
                    throw Error("MARK_PREPARATION_FAILED", "The CT3D mark could not be prepared.");
                if (!await _window._ExecuteCc3dRequestWithSafetyAsync(session.Board, request, lease, token)
                        .ConfigureAwait(false))
                    throw Error("MARK_RUN_FAILED", "SOLROVIA could not complete the mark. See device diagnostics in SOLROVIA.");
                // The flag is set under _gate right after the run succeeds. From then on, a
                // cancellation is classified by RunOperationAsync as MARK_FINALIZATION_INTERRUPTED
                // instead of Cancelled.
                lock (_gate)
                    operation.PhysicalMarkCompleted = true;
                // The counters advance for the output that was marked; without its attribution
                // they can't, and the mark is reported as not finished.
                try
                {
                    // Only document-backed jobs have variables to advance. A protocol with no
                    // runtime attribution throws InvalidOperationException, which the catch below
                    // turns into the returned failure.
                    if (variables is not null)
                        variables.Advance(protocol.RuntimeOutputAttribution
                            ?? throw new InvalidOperationException("The compiled output names no variable-text sources."));
                }
                catch (Exception failure)
                {
                    // Returned rather than thrown, so ExecuteMarkAsync wraps it as
                    // MARK_FINALIZATION_FAILED.
                    return failure;
                }
                return null;
            }
            finally
            {
                // Counters that did not advance are rolled back.
                variables?.Dispose();
            }
        }
    }
}
