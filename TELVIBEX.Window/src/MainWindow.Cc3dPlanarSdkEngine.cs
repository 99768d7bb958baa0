/*
 * Exposes the host's CT3D boards as a planar marking SDK engine, tracking one device session at a
 * time in `_session` and identifying it by a token. A caller prepares jobs, either compiled from a
 * `PlanarJob` or loaded from a file on the window's UI thread. Prepared jobs are cached in the
 * session under an expiry time, a count cap and a memory budget. The caller then starts a mark
 * that runs on a worker task, polls its status by operation token, and can cancel it. `_gate`
 * guards the session, its caches, its active operation and the disposed flag, and it is never held
 * across an await. `_compilationGate` serializes use of the shared compiler, and window or model
 * access goes through the `MainWindow` dispatcher. A session stays usable only while its board is
 * still connected and authenticated with the same connection epoch, and output additionally
 * requires that board to be the only one selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Common;
using SOLROVIA.PlanarMarking.Host.Engine;
using SOLROVIA.PlanarMarking.Hardware;
using SOLROVIA.PlanarMarking.Sdk;
using C15 = SOLROVIA.PlanarMarking.Sdk.PrepareMarkJobEnvelope;
using C18 = SOLROVIA.PlanarMarking.Sdk.StartMarkEnvelope;
using C20 = SOLROVIA.PlanarMarking.Sdk.MarkOperationStatusDto;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>Executes fields only on the calibrated CT3D board selected in SOLROVIA.</summary>
    private sealed partial class Cc3dPlanarSdkEngine : IPlanarMarkEngine, IAsyncDisposable
    {
        /// <summary>
        /// Per-session cap on cached jobs, checked after expired entries are purged: with 16 live
        /// jobs the next prepare is rejected.
        /// </summary>
        private const int MaximumPreparedJobs = 16;
        /// <summary>
        /// The three retained-resource budgets apply to the sum of every cached job in the session
        /// plus the job being added.
        /// </summary>
        private const long MaximumRetainedPoints = 4_000_000;
        private const long MaximumRetainedTracks = 500_000;
        /// <summary>
        /// 384 MiB, that is 402,653,184 bytes, compared against the estimate from
        /// MeasurePreparedJob.
        /// </summary>
        private const long MaximumEstimatedRetainedBytes = 384L * 1024 * 1024;
        private readonly MainWindow _window;
        private readonly LaserBoardManager _manager;
        /// <summary>
        /// Guards _session, _disposed and each session's Prepared, Operations, Active and Closing
        /// fields; every method releases it before awaiting.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Count of one, so at most one PrepareJobAsync call uses the shared _compiler at a time.
        /// </summary>
        private readonly SemaphoreSlim _compilationGate = new(1, 1);
        private readonly PlanarTrackCompiler _compiler = new();
        /// <summary>
        /// The single current session; RequireSession accepts only this session's token and only
        /// while it is not closing.
        /// </summary>
        private DeviceSession? _session;
        private bool _disposed;
        /// <summary>Creates the SDK endpoint around the host's single CT3D manager and exact window owner.</summary>
        public Cc3dPlanarSdkEngine(MainWindow window, LaserBoardManager manager)
        {
            _window = window;
            _manager = manager;
            // The version comes from the SDK client assembly, with "1.0.0" used when that assembly
            // reports no version.
            ServerInfo = new PlanarServerInfo(
                "SOLROVIA Windows Planar SDK",
                typeof(PlanarMarkingClient).Assembly.GetName().Version?.ToString() ?? "1.0.0",
                1,
                0)
            { IsSimulation = false };
        }

        public PlanarServerInfo ServerInfo { get; }

        public async Task<IReadOnlyList<PlanarDeviceInfo>> ListDevicesAsync(CancellationToken ct)
        {
            // Limits are read once on the UI thread, and the same field size and Z flag are
            // reported for every listed board.
            var settings = await ReadDeviceLimitsAsync(ct).ConfigureAwait(false);
            // Only boards backed by the SOLROVIA service that are both connected and authenticated
            // are listed.
            return _manager.Boards.Where(IsCc3dConnected).Select(board => Describe(board, settings)).ToArray();
        }

        public async Task CloseDeviceAsync(string deviceSessionToken, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DeviceSession session;
            lock (_gate)
            {
                // requireLive is false so that a session whose board has disconnected can still be
                // closed.
                session = RequireSession(deviceSessionToken, requireLive: false);
                // Setting Closing under the lock makes RequireSession reject this token at once,
                // before the active operation has stopped.
                session.Closing = true;
            }
            await CloseSessionAsync(session, reportStopFailure: true).ConfigureAwait(false);
        }

        private async Task CloseSessionAsync(DeviceSession session, bool reportStopFailure)
        {
            Operation? operation;
            lock (_gate)
            {
                // Set again here because DisposeAsync reaches this method without passing through
                // CloseDeviceAsync.
                session.Closing = true;
                operation = session.Active;
            }

            // The stop request and the wait both happen outside _gate, because a lock cannot be
            // held across an await.
            operation?.RequestStop();
            if (operation is not null) await operation.Completion.ConfigureAwait(false);
            lock (_gate)
            {
                // _session is cleared only if it still refers to this session object; the caches
                // are cleared either way.
                if (ReferenceEquals(_session, session)) _session = null;
                session.Prepared.Clear();
                session.Operations.Clear();
            }
            var failure = operation?.Failure;
            // Only an explicit close rethrows the stopped operation's failure; disposal passes
            // false and swallows it.
            if (reportStopFailure && failure is not null) throw failure;
        }

        public Task<PlanarDeviceStatus> GetDeviceStatusAsync(string deviceSessionToken, CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                var session = RequireSession(deviceSessionToken, requireLive: false);
                // Because the session is looked up without requireLive, a changed connection is
                // reported as Disconnected rather than thrown.
                if (!ConnectionCurrent(session))
                {
                    return Task.FromResult(new PlanarDeviceStatus(PlanarDeviceState.Disconnected, false, false, null, null));
                }

                // A running preview or mark is reported before any readiness check is made.
                if (session.Active?.Kind == OperationKind.Preview)
                {
                    return Task.FromResult(new PlanarDeviceStatus(PlanarDeviceState.Previewing, true, false, null, null));
                }

                if (session.Active?.Kind == OperationKind.Mark)
                {
                    return Task.FromResult(new PlanarDeviceStatus(PlanarDeviceState.Marking, true, false, null, null));
                }

                // Readiness is judged against the red-light preview mode, even though no operation
                // is running.
                var safety = NormalThreeDCc3dSafetyState.Capture(session.Service);
                var failure = safety.GetFailure(
                    TELVIBEX.Laser.Protocol.CC3D.CC3DExecutionMode.RedLightPreview);
                var controllerReadinessFailure = failure?.IsControllerReadinessFailure == true;
                // A controller-readiness failure is replaced by a fixed message that points to
                // device diagnostics; other failures pass their own message through.
                var message = controllerReadinessFailure
                    ? "The controller did not pass the readiness check. See device diagnostics in SOLROVIA."
                    : failure?.Message;
                // Local control is offered only when the board is ready, idle, selected alone in
                // SOLROVIA, and the launch gate is not held.
                var localControlAvailable = message == null
                    && session.Active is null
                    && IsSelected(session)
                    && !LaserOperationLaunchGate.IsHeld;

                return Task.FromResult(message == null
                    ? new PlanarDeviceStatus(PlanarDeviceState.Ready, true, localControlAvailable, null, null)
                    : new PlanarDeviceStatus(PlanarDeviceState.Faulted, true, false, "DEVICE_NOT_READY", message));
            }
        }

        public async Task<C15> PrepareJobAsync(string deviceSessionToken, PlanarJob job, CancellationToken ct)
        {
            // This early session check avoids compiling for a dead token; AddPrepared checks again
            // under the lock, because the session may close during compilation.
            lock (_gate) _ = RequireSession(deviceSessionToken);
            ArgumentNullException.ThrowIfNull(job);

            // The SDK caller may provide its own dimensions, but only the
            // physical limit queried from the Windows board can authorize them.
            var settings = await ReadDeviceLimitsAsync(ct).ConfigureAwait(false);

            // Width and height may equal the physical field, with a 1e-9 mm tolerance; for
            // example, a 110.0000000005 mm width against a 110 mm field passes.
            ValidateField(job.FieldWidthMm, job.FieldHeightMm, settings.PhysicalFieldMm);
            // The pure v2 compiler has no TELVIBEX/SOLROVIA type or state dependency. Keep
            // it off the WPF thread; exactly one compilation owns it at a time.
            await _compilationGate.WaitAsync(ct).ConfigureAwait(false);
            CompiledPlanarJob compiledJob;
            try
            {
                // Passing ct to Task.Run as well means a cancellation that arrives before the task
                // starts skips compilation entirely.
                compiledJob = await Task.Run(() => _compiler.Compile(job, ct), ct).ConfigureAwait(false);
            }
            catch (PlanarCompilationException exception)
            {
                // Compiler errors keep their own code and message, wrapped as engine errors.
                throw Error(exception.Code, exception.Message);
            }
            finally { _compilationGate.Release(); }

            // Checked after the semaphore is released, so a cancellation near the end discards the
            // compiled result instead of caching it.
            ct.ThrowIfCancellationRequested();
            return AddPrepared(deviceSessionToken, compiledJob.PenGroups,
                compiledJob.OutlineTracks, compiledJob.FieldWidthMm, compiledJob.FieldHeightMm);
        }

        private C15 AddPrepared(string deviceSessionToken, IReadOnlyList<TELVIBEXPenGroup> groups,
            IReadOnlyList<LaserTrack> outlines, double fieldWidth, double fieldHeight, PreparedDocument? document = null)
        {
            // Every output-write track is validated before the lock is taken; the first
            // unsupported one fails the whole prepare with DIGITAL_OUTPUT_UNSUPPORTED.
            foreach (var track in groups.SelectMany(group => group.Tracks).Where(track => track.IsOutputWrite))
            {
                try { CC3DHardwareExecutor.ValidateOutputWrite(OutputRequest(track)); }
                catch (Exception exception) when (exception is NotSupportedException or ArgumentOutOfRangeException)
                { throw Error("DIGITAL_OUTPUT_UNSUPPORTED", exception.Message); }
            }

            // The footprint is measured outside the lock; archive bytes count only for
            // document-backed jobs.
            var footprint = MeasurePreparedJob(groups, outlines, document?.ArchiveBytes ?? 0);
            lock (_gate)
            {
                var session = RequireSession(deviceSessionToken);
                var now = DateTimeOffset.UtcNow;
                // ToArray snapshots the expired keys so that removing them does not modify the
                // dictionary while it is being enumerated.
                foreach (var expired in session.Prepared
                             .Where(pair => pair.Value.Expires <= now)
                             .Select(pair => pair.Key)
                             .ToArray())
                    session.Prepared.Remove(expired);
                if (session.Prepared.Count >= MaximumPreparedJobs)
                {
                    throw Error("PREPARED_JOB_LIMIT_REACHED", "Release an existing prepared job and try again.");
                }

                // Runs after the purge, so expired jobs no longer count against the budget.
                ValidatePreparedJobBudget(footprint, session.Prepared.Values);

                var jobToken = Token();
                var expires = now + PreparedJobLifetime;
                // A document-backed job keeps only its document, with empty groups and outlines,
                // but its footprint still reflects the measured geometry.
                session.Prepared.Add(jobToken, new PreparedJob(
                    document is null ? groups : Array.Empty<TELVIBEXPenGroup>(),
                    document is null ? outlines : Array.Empty<LaserTrack>(),
                    fieldWidth, fieldHeight, expires, footprint, document));
                // A second, freshly generated token is passed first; only jobToken keys the cache
                // and is later accepted by StartMarkAsync.
                return new C15(Token(), jobToken, expires);
            }
        }

        private static void ValidatePreparedJobBudget(PreparedJobFootprint footprint, IEnumerable<PreparedJob> retained)
        {
            // The sums are widened to long; for example, a new job of 1,000,000 points against
            // 3,500,000 retained points totals 4,500,000, which exceeds 4,000,000 and is rejected.
            if (footprint.Points + retained.Sum(job => (long)job.Footprint.Points) > MaximumRetainedPoints ||
                footprint.Tracks + retained.Sum(job => (long)job.Footprint.Tracks) > MaximumRetainedTracks ||
                footprint.EstimatedBytes + retained.Sum(job => job.Footprint.EstimatedBytes) > MaximumEstimatedRetainedBytes)
                throw Error("PREPARED_JOB_RESOURCE_LIMIT_REACHED", "Release an existing prepared job or reduce the geometry to fit the x86 memory budget.");
        }

        private static PreparedJobFootprint MeasurePreparedJob(
            IReadOnlyList<TELVIBEXPenGroup> groups, IReadOnlyList<LaserTrack> outlines, long archiveBytes = 0)
        {
            long tracks = 0;
            long points = 0;
            foreach (var track in groups.SelectMany(group => group.Tracks).Concat(outlines))
            {
                tracks++;
                // A track whose Points is null counts as a track with zero points.
                points += track.Points?.Count ?? 0;
            }
            // For example, one group of 10 tracks with 100 points each gives 1000*48 + 10*256 +
            // 512 + 65536 = 116,608 bytes, plus any archive bytes.
            long bytes = points * 48L + tracks * 256L + groups.Count * 512L + 65536L + archiveBytes;
            return new(points, tracks, bytes);
        }

        public Task ReleasePreparedJobAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                // Removing an unknown token does nothing, and a disconnected session can still
                // release its jobs.
                RequireSession(deviceSessionToken, requireLive: false).Prepared.Remove(preparedJobToken);
            }
            return Task.CompletedTask;
        }

        public async Task<C15> OpenXdFileAsync(string deviceSessionToken, string filePath, CancellationToken ct)
        {
            lock (_gate) _ = RequireSession(deviceSessionToken);
            // The document is prepared on the window's UI thread, where the model and file state
            // live.
            var prepared = await OnWindowAsync(() => PrepareDocument(filePath, ct), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Item3 is passed as both width and height, so a document-backed job always has a
            // square field.
            return AddPrepared(deviceSessionToken, prepared.Item1, prepared.Item2,
                prepared.Item3, prepared.Item3, prepared.Item4);
        }

        public Task<C18> StartMarkAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                var session = RequireSession(deviceSessionToken);
                var prepared = RequirePrepared(session, preparedJobToken);
                // A running preview gets its own error code; any other active operation is
                // rejected by StartOperation with DEVICE_BUSY.
                if (session.Active?.Kind == OperationKind.Preview)
                {
                    throw Error("REDLIGHT_RUNNING", "Stop red-light preview before marking.");
                }

                // The lambda captures the PreparedJob object itself, so releasing or purging the
                // cache entry later does not take it away from the running mark.
                var operation = StartOperation(session, OperationKind.Mark, (operation, token) =>
                    ExecuteMarkAsync(session, operation, prepared, token));
                // Operation records stay after completion, so status can still be queried once the
                // operation is no longer Active.
                session.Operations.Add(operation.Token, operation);
                // Trims the history to 256 records by removing the first key in enumeration order.
                while (session.Operations.Count > 256)
                {
                    session.Operations.Remove(session.Operations.Keys.First());
                }
                // Returning the token before hardware work gives the SDK caller a stable handle for status and cancellation.
                return Task.FromResult(new C18(operation.Token));
            }
        }

        public Task<C20> GetMarkStatusAsync(string deviceSessionToken, string markOperationToken, CancellationToken ct)
        {
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                if (!RequireSession(deviceSessionToken, requireLive: false).Operations.TryGetValue(markOperationToken, out var operation))
                    throw Error("MARK_OPERATION_NOT_FOUND", "The marking operation is not available.");
                // Progress is reported as 1 of 1 unless PhysicalMarkCompleted is explicitly false;
                // the failure message fills both the message field and the error-detail field.
                return Task.FromResult(new C20(operation.State, operation.PhysicalMarkCompleted != false ? 1 : 0, 1,
                    operation.Failure?.Message, operation.Elapsed.Elapsed.TotalMilliseconds,
                    operation.Failure?.Code, operation.Failure?.Message)
                { PhysicalMarkCompleted = operation.PhysicalMarkCompleted });
            }
        }

        /// <summary>
        /// Only an active Mark is stopped; an active preview makes this call return without doing
        /// anything.
        /// </summary>
        public Task CancelMarkAsync(string deviceSessionToken, CancellationToken ct) =>
            StopOperationAsync(deviceSessionToken, OperationKind.Mark, ct);

        private async Task StopOperationAsync(string deviceSessionToken, OperationKind kind, CancellationToken ct, OperationKind? alternateKind = null)
        {
            Operation? operation;
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                operation = RequireSession(deviceSessionToken, requireLive: false).Active;
                // No active operation, or one of another kind, returns silently; alternateKind
                // lets a caller accept a second kind.
                if (operation is null || (operation.Kind != kind && operation.Kind != alternateKind)) return;
            }

            operation.RequestStop();
            // WaitAsync(ct) lets the caller stop waiting, while the stop already requested still
            // proceeds.
            await operation.Completion.WaitAsync(ct).ConfigureAwait(false);
            if (operation.Failure is { } failure)
            {
                throw failure;
            }
        }

        /// <summary>Starts an exclusive worker for one CT3D operation type.</summary>
        /// <param name="session">Current exclusive session that owns the board.</param>
        /// <param name="kind">Operation kind being claimed.</param>
        /// <param name="execute">Worker body to run off the SDK caller thread.</param>
        private Operation StartOperation(DeviceSession session, OperationKind kind,
            Func<Operation, CancellationToken, Task> execute)
        {
            // Callers hold _gate, so this check and the assignment of Active below happen as one
            // step.
            if (session.Active != null) throw Error("DEVICE_BUSY", "The SDK device already has an active operation.");
            var operation = new Operation(kind);
            session.Active = operation;
            // Preview and marking may issue real hardware calls; keep them
            // off the caller's thread while the shared operation gate
            // guarantees exactly one SDK operation at a time.
            operation.Completion = Task.Run(() => RunOperationAsync(session, operation, execute));
            return operation;
        }

        // ExecuteOperationAsync: an operation body runs through RunOperationAsync, built once in
        // MainWindow.Cc3dPlanarSdkEngine.Operations.cs (it keeps the Operation's own state and stop source).

        private Task<(double PhysicalFieldMm, bool SupportsZAxis)> ReadDeviceLimitsAsync(CancellationToken ct) =>
            OnWindowAsync(() =>
            {
                EnsureWindowOpen();
                // The device limits are the window's send options: the calibrated field in use
                // and whether mechanical Z is enabled.
                var (limit, hasZAxis) = GetSendOptions();
                // Limits outside 10 to 1000 mm are rejected; for example, a 1200 mm field fails
                // with READ_DEVICE_LIMITS.
                if (limit < 10 || limit > 1000)
                    throw Error("READ_DEVICE_LIMITS", $"CT3D device limit {limit:0.###} mm is unsupported.");
                return (limit, hasZAxis);
            }, ct);

        /// <summary>Runs on the exact XD main-window UI context before any hardware work.</summary>
        /// <param name="action">Selection, execution or field work requiring the shared UI context.</param>
        /// <param name="ct">SDK caller cancellation before or during the queued UI request.</param>
        private Task<T> OnWindowAsync<T>(Func<T> action, CancellationToken ct)
        {
            // Model and hardware state are owned by this exact MainWindow instance.
            return _window.Dispatcher.InvokeAsync(() =>
            {
                // Checked when the queued delegate actually runs, so a close that begins after
                // queueing still fails the request.
                EnsureWindowOpen();
                return action();
            }, System.Windows.Threading.DispatcherPriority.Send, ct).Task;
        }

        /// <summary>Fails operations queued around host shutdown while preserving close ownership.</summary>
        private void EnsureWindowOpen()
        {
            // The error is thrown without touching the close, so the window's own shutdown
            // continues in charge of it.
            if (_window.IsCloseAttemptInProgress)
                throw Error("APPLICATION_CLOSING", "SOLROVIA is closing.");
        }

        /// <summary>Confirms an output owner still owns its exact CT3D instance.</summary>
        /// <param name="session">Session that created the operation.</param>
        /// <param name="kind">Operation being revalidated after SDK queueing.</param>
        private bool OperationOwnerCurrent(DeviceSession session, OperationKind kind) =>
            kind == OperationKind.DigitalOutput
                ? ConnectionCurrent(session)
                : IsSelected(session);

        /// <summary>
        /// The physical field is reported as both the maximum width and the maximum height.
        /// </summary>
        private static PlanarDeviceInfo Describe(LaserBoardConnection board,
            (double PhysicalFieldMm, bool SupportsZAxis) settings) =>
            new(board.StableId, board.DisplayName, board.SerialNumber,
                new PlanarDeviceCapabilities(settings.PhysicalFieldMm, settings.PhysicalFieldMm, true, true,
                    true, true, true)
                {
                    SupportsDigitalIo = true,
                    SupportsQueuedDigitalIo = true,
                    SupportsRepeatedMarking = true,
                    SupportsZAxis = settings.SupportsZAxis
                })
            { IsSimulation = false };

        /// <summary>Identifies CT3D boards independently of transient device enumeration slots.</summary>
        private static bool IsCc3dConnected(LaserBoardConnection board) =>
            board.Service is SOLROVIALaserHardwareService service
            && board.IsConnected
            && service.IsAuthenticated;

        /// <summary>Checks that the session's exact CT3D object and epoch are still active.</summary>
        private static bool ConnectionCurrent(DeviceSession session) =>
            IsCc3dConnected(session.Board)
            && session.Service.CaptureConnectionEpoch() is var epoch
            && epoch.Item1 == session.Epoch
            && epoch.Item2;

        /// <summary>Requires that SDK traffic targets the board selected alone in SOLROVIA.</summary>
        private bool IsSelected(DeviceSession session)
        {
            var selected = _manager.SelectedBoards;
            // Exactly one board must be selected, and it must be this session's board object; two
            // selected boards, even when one of them matches, give false.
            return ConnectionCurrent(session)
                && selected.Count == 1
                && ReferenceEquals(session.Board, selected[0]);
        }

        private void EnsureSelected(DeviceSession session)
        {
            if (!IsSelected(session))
            {
                throw Error("DEVICE_SELECTION_CHANGED",
                    "Select this CT3D board alone in SOLROVIA before using its calibrated output.");
            }
        }

        /// <summary>Resolves the module-local Windows handle; host-wide map identity is supplied by open.</summary>
        private DeviceSession RequireSession(string token, bool requireLive = true)
        {
            // Disposal is checked first, so calls after DisposeAsync throw ObjectDisposedException
            // rather than an engine error.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A null, closing or mismatched session all produce the same DEVICE_SESSION_INVALID
            // error; tokens are compared ordinally.
            if (_session is not { Closing: false } session ||
                !string.Equals(token, session.Token, StringComparison.Ordinal))
            {
                throw Error("DEVICE_SESSION_INVALID", "The CT3D device session is closed or invalid.");
            }
            // With requireLive, any change of board, authentication or connection epoch forces the
            // caller to reopen.
            if (requireLive && !ConnectionCurrent(session))
            {
                throw Error("DEVICE_DISCONNECTED", "The CT3D connection changed. Reopen the device.");
            }
            return session;
        }

        /// <summary>Resolves a cached field while preserving the session ownership check.</summary>
        private static PreparedJob RequirePrepared(DeviceSession session, string token)
        {
            // An expired job is rejected here but stays in the cache until the next purge in
            // AddPrepared or an explicit release.
            if (!session.Prepared.TryGetValue(token, out var prepared) || prepared.Expires <= DateTimeOffset.UtcNow)
            {
                throw Error("PREPARED_JOB_EXPIRED", "Prepare the job before starting an output operation.");
            }
            return prepared;
        }

        private static void ValidateField(double width, double height, double physicalFieldMm)
        {
            // A non-finite or non-positive physical field rejects every job, whatever its size.
            if (!double.IsFinite(physicalFieldMm) || physicalFieldMm <= 0
                || width > physicalFieldMm + 1e-9 || height > physicalFieldMm + 1e-9)
            {
                throw Error("FIELD_NOT_SUPPORTED", "The requested job field exceeds the calibrated processing field in SOLROVIA.");
            }
        }

        public async ValueTask DisposeAsync()
        {
            DeviceSession? session;
            lock (_gate)
            {
                // Repeated disposal returns immediately after the first call.
                if (_disposed)
                {
                    return;
                }

                // Set under the lock, so every later RequireSession call fails, even while the
                // close below is still running.
                _disposed = true;
                session = _session;
            }

            if (session is not null)
                await CloseSessionAsync(session, reportStopFailure: false).ConfigureAwait(false);
        }

        /// <summary>
        /// 32 lowercase hex digits without hyphens.
        /// </summary>
        private static string Token() => Guid.NewGuid().ToString("N");

        private static PlanarEngineException Error(string code, string message) => new(code, message);

        /// <summary>Logs native fault detail and returns a bounded machine-readable SDK error.</summary>
        private static PlanarEngineException HardwareFailure(string code, string message, Exception detail)
        {
            // The native exception goes only to the runtime log; the SDK caller receives just the
            // code and message.
            HardwareRuntimeLog.Write("SDK.CC3D.OperationFailed", code, exception: detail);
            return Error(code, message);
        }
    }
}
