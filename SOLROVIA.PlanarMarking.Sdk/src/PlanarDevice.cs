/*
 * Client-side handle for one opened device session. Each public method becomes one request through
 * PlanarMarkingClient.SendAsync, named after the matching IPlanarMarkEngine member and carrying
 * the session token, either alone or inside an envelope with the call's arguments. All calls share
 * the client's one pipe, so they run one at a time. Prepared jobs come back as PreparedJobHandle
 * values built from the engine's tokens. StartMarkAsync gives a MarkOperation holding this device
 * and the operation token, and the internal status, wait and cancel members below take that token.
 */
using SOLROVIA.PlanarMarking.Host.Engine;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// An opened device of the program's planar endpoint (see PlanarMarkingClient): prepare a job or
/// open an .xd file, mark it, trace it with the red light, read and set digital I/O, and home or
/// move Z. Each call is one request to the program's engine; its refusals arrive as
/// PlanarSdkException with the engine's code.
/// </summary>
public sealed class PlanarDevice
{
    /// <summary>
    /// Pause between status requests in WaitForMarkOperationAsync.
    /// </summary>
    private const int StatusPollMilliseconds = 100;

    private readonly PlanarMarkingClient _client;
    /// <summary>
    /// The engine's device session token from OpenAsync. It is passed on unchanged with every
    /// request.
    /// </summary>
    private readonly string _session;

    internal PlanarDevice(PlanarMarkingClient client, StartSessionEnvelope session)
    {
        _client = client;
        _session = session.DeviceSessionToken;
        Info = session.Device;
    }

    public PlanarDeviceInfo Info { get; }

    public Task<PlanarDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync<PlanarDeviceStatus>(nameof(IPlanarMarkEngine.GetDeviceStatusAsync), _session, cancellationToken);

    /// <summary>
    /// The job travels inside WriteMarkEnvelope alongside the session token, and the engine's
    /// answer becomes a handle through Prepared.
    /// </summary>
    public async Task<PreparedJobHandle> PrepareJobAsync(PlanarJob job, CancellationToken cancellationToken = default) =>
        Prepared(await _client.SendAsync<PrepareMarkJobEnvelope>(nameof(IPlanarMarkEngine.PrepareJobAsync),
            new WriteMarkEnvelope(_session, job), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The path is handed to the engine as given. Any check on it happens on the engine side.
    /// </summary>
    public async Task<PreparedJobHandle> OpenXdFileAsync(string filePath, CancellationToken cancellationToken = default) =>
        Prepared(await _client.SendAsync<PrepareMarkJobEnvelope>(nameof(IPlanarMarkEngine.OpenXdFileAsync),
            new PlanarOutputFileEnvelope(_session, filePath), cancellationToken).ConfigureAwait(false));

    public async Task ReleasePreparedJobAsync(PreparedJobHandle job, CancellationToken cancellationToken = default)
    {
        await _client.SendAsync(nameof(IPlanarMarkEngine.ReleasePreparedJobAsync),
            new StartPreparedMarkJobEnvelope(_session, job.Token), cancellationToken).ConfigureAwait(false);
        // The handle is marked released only after the engine accepted the release. If the request
        // throws, the handle keeps its state.
        job.MarkReleased();
    }

    /// <summary>
    /// Returns once the device accepted the mark; follow it through the operation.
    /// </summary>
    public async Task<MarkOperation> StartMarkAsync(PreparedJobHandle job, CancellationToken cancellationToken = default)
    {
        // Uses the same envelope as the release: session plus prepared job token.
        var started = await _client.SendAsync<StartMarkEnvelope>(nameof(IPlanarMarkEngine.StartMarkAsync),
            new StartPreparedMarkJobEnvelope(_session, job.Token), cancellationToken).ConfigureAwait(false);
        return new MarkOperation(this, started.MarkOperationToken);
    }

    /// <summary>
    /// Loop and speed are passed on without checks here.
    /// </summary>
    public Task StartRedLightAsync(PreparedJobHandle job, bool loop, double speedMmPerSecond,
        CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.StartRedLightAsync),
            new StartPositionerTraceEnvelope(_session, job.Token, loop, speedMmPerSecond), cancellationToken);

    public Task StopRedLightAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.StopRedLightAsync), _session, cancellationToken);

    public Task<PlanarDigitalInputState> GetDigitalInputsAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync<PlanarDigitalInputState>(nameof(IPlanarMarkEngine.GetDigitalInputsAsync), _session,
            cancellationToken);

    public Task<PlanarDigitalOutputState> GetDigitalOutputsAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync<PlanarDigitalOutputState>(nameof(IPlanarMarkEngine.GetDigitalOutputsAsync), _session,
            cancellationToken);

    /// <summary>
    /// The channel number and level go to the engine unchecked.
    /// </summary>
    public Task SetDigitalOutputAsync(int channel, bool high, CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.SetDigitalOutputAsync),
            new DigitalOutputEnvelope(_session, channel, high), cancellationToken);

    public Task<PlanarZAxisStatus> GetZAxisStatusAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync<PlanarZAxisStatus>(nameof(IPlanarMarkEngine.GetZAxisStatusAsync), _session, cancellationToken);

    public Task StartZHomeAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.StartZHomeAsync), _session, cancellationToken);

    /// <summary>
    /// Moves Z to the position value (mm) when absolute is true, else by the distance value.
    /// </summary>
    public Task StartZMoveAsync(double value, bool absolute, CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.StartZMoveAsync),
            new ZAxisMoveEnvelope(_session, value, absolute), cancellationToken);

    public Task StopZAxisAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.StopZAxisAsync), _session, cancellationToken);

    /// <summary>
    /// Stops what still runs on the device and gives it back; a stopped operation's failure is
    /// raised here.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken = default) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.CloseDeviceAsync), _session, cancellationToken);

    /// <summary>
    /// A single status read, turned into the progress form used by WaitForMarkOperationAsync.
    /// </summary>
    internal async Task<MarkProgress> GetMarkOperationStatusAsync(string token, CancellationToken cancellationToken) =>
        Progress(await MarkStatusAsync(token, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Polls the operation until it has ended, reporting each status.
    /// </summary>
    internal async Task<MarkResult> WaitForMarkOperationAsync(
        string token, IProgress<MarkProgress>? progress, CancellationToken cancellationToken)
    {
        // The loop ends only on a final state or through cancellation. A cancelled token makes
        // either the request or Task.Delay throw.
        while (true)
        {
            var status = await MarkStatusAsync(token, cancellationToken).ConfigureAwait(false);
            progress?.Report(Progress(status));
            // Completed, Cancelled, Stopped and Faulted end the wait. Only Completed sets the
            // success flag and only Cancelled sets the cancelled flag, so Stopped and Faulted
            // return both flags false with the engine's error code and message.
            if (status.State is not (MarkOperationState.Accepted or MarkOperationState.Executing))
                return new MarkResult(status.State == MarkOperationState.Completed,
                    status.State == MarkOperationState.Cancelled,
                    TimeSpan.FromMilliseconds(status.DurationMilliseconds), status.ErrorCode, status.ErrorMessage)
                {
                    PhysicalMarkCompleted = status.PhysicalMarkCompleted,
                };
            // The first status is read at once; the delay only separates later polls.
            await Task.Delay(StatusPollMilliseconds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only the session is sent, because the engine call takes no operation token.
    /// </summary>
    internal Task CancelMarkAsync(CancellationToken cancellationToken) =>
        _client.SendAsync(nameof(IPlanarMarkEngine.CancelMarkAsync), _session, cancellationToken);

    /// <summary>
    /// The engine contract has no pause or resume, so no device of the endpoint can hold a mark.
    /// </summary>
    internal Task PauseMarkAsync(CancellationToken cancellationToken) =>
        Task.FromException(new PlanarSdkException("PAUSE_RESUME_NOT_SUPPORTED",
            "The device cannot pause or resume a mark."));

    /// <summary>
    /// Resume fails with the same PAUSE_RESUME_NOT_SUPPORTED exception, without any request being
    /// sent.
    /// </summary>
    internal Task ResumeMarkAsync(CancellationToken cancellationToken) => PauseMarkAsync(cancellationToken);

    /// <summary>
    /// StopMarkEnvelope serves here only to carry the session and operation tokens for a status
    /// query.
    /// </summary>
    private Task<MarkOperationStatusDto> MarkStatusAsync(string token, CancellationToken cancellationToken) =>
        _client.SendAsync<MarkOperationStatusDto>(nameof(IPlanarMarkEngine.GetMarkStatusAsync),
            new StopMarkEnvelope(_session, token), cancellationToken);

    /// <summary>
    /// Percentage of units done. For example, 3 of 12 gives 25.0, and a TotalUnits of 0 gives 0
    /// instead of dividing by zero.
    /// </summary>
    private static MarkProgress Progress(MarkOperationStatusDto status) =>
        new(status.State, status.CompletedUnits, status.TotalUnits,
            status.TotalUnits > 0 ? 100.0 * status.CompletedUnits / status.TotalUnits : 0, status.Message)
        {
            PhysicalMarkCompleted = status.PhysicalMarkCompleted,
        };

    /// <summary>
    /// The handle records this device's session token alongside the engine's job token, correlation
    /// id and expiry.
    /// </summary>
    private PreparedJobHandle Prepared(PrepareMarkJobEnvelope prepared) =>
        new(prepared.CorrelationId, prepared.PreparedJobToken, _session, prepared.ExpiresAtUtc);
}
