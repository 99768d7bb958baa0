using SOLROVIA.PlanarMarking.Sdk;

namespace SOLROVIA.PlanarMarking.Host.Engine;

/// <summary>
/// What a program that drives a board offers the SDK: the program's endpoint answers each client
/// request with the member of the same name. Tokens are the ones the engine handed out: the device
/// session token from OpenAsync, the prepared job token from PrepareJobAsync or OpenXdFileAsync and
/// the mark operation token from StartMarkAsync.
/// </summary>
internal interface IPlanarMarkEngine
{
    PlanarServerInfo ServerInfo { get; }

    Task<IReadOnlyList<PlanarDeviceInfo>> ListDevicesAsync(CancellationToken ct);

    /// <summary>The answer has a device session token and the device; the endpoint adds the public session id.</summary>
    Task<HeartbeatEnvelope> OpenAsync(string deviceId, CancellationToken ct);

    Task CloseDeviceAsync(string deviceSessionToken, CancellationToken cancellationToken);

    Task<PlanarDeviceStatus> GetDeviceStatusAsync(string deviceSessionToken, CancellationToken ct);

    Task<PrepareMarkJobEnvelope> PrepareJobAsync(string deviceSessionToken, PlanarJob job, CancellationToken ct);

    Task ReleasePreparedJobAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct);

    Task<PrepareMarkJobEnvelope> OpenXdFileAsync(string deviceSessionToken, string filePath, CancellationToken ct);

    Task<StartMarkEnvelope> StartMarkAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct);

    Task<MarkOperationStatusDto> GetMarkStatusAsync(string deviceSessionToken, string markOperationToken, CancellationToken ct);

    /// <summary>Stops the session's running mark, whichever operation it is.</summary>
    Task CancelMarkAsync(string deviceSessionToken, CancellationToken ct);

    /// <summary>Traces the prepared job's outline with the guide laser; returns once the trace is accepted.</summary>
    Task StartRedLightAsync(string deviceSessionToken, string preparedJobToken, bool loop, double speedMmPerSecond,
        CancellationToken ct);

    Task StopRedLightAsync(string deviceSessionToken, CancellationToken ct);

    Task ParkDeviceAsync(string deviceSessionToken, CancellationToken ct);

    Task<PlanarDigitalInputState> GetDigitalInputsAsync(string deviceSessionToken, CancellationToken ct);

    Task<PlanarDigitalOutputState> GetDigitalOutputsAsync(string deviceSessionToken, CancellationToken ct);

    Task SetDigitalOutputAsync(string deviceSessionToken, int channel, bool high, CancellationToken ct);

    Task<PlanarZAxisStatus> GetZAxisStatusAsync(string deviceSessionToken, CancellationToken ct);

    Task StartZHomeAsync(string deviceSessionToken, CancellationToken ct);

    /// <summary>Moves Z to a position when absolute is true, else by a distance.</summary>
    Task StartZMoveAsync(string deviceSessionToken, double value, bool absolute, CancellationToken ct);

    Task StopZAxisAsync(string deviceSessionToken, CancellationToken ct);
}

/// <summary>
/// An engine refusal or failure with a stable code, e.g. DEVICE_BUSY or PREPARED_JOB_EXPIRED; the
/// endpoint hands both on to the client, which raises them as a PlanarSdkException.
/// </summary>
internal sealed class PlanarEngineException : Exception
{
    public PlanarEngineException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
