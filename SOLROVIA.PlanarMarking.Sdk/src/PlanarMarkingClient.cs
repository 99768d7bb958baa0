using System.IO.Pipes;
using System.Text.Json;
using SOLROVIA.PlanarMarking.Host.Engine;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// The SDK's entry to the board a running marking program drives: connect to the program's planar
/// endpoint (the named pipe PipeName on this machine), list its devices and open one. Requests on
/// one client go one at a time, in the order they are made.
/// </summary>
public sealed class PlanarMarkingClient : IAsyncDisposable
{
    /// <summary>The name of the pipe the program's planar endpoint listens on.</summary>
    public const string PipeName = "SOLROVIA.PlanarMarking.Sdk";

    internal const string HostUnavailableCode = "DEVICE_HOST_UNAVAILABLE";
    private const int ConnectTimeoutMilliseconds = 2000;

    private readonly NamedPipeClientStream _pipe;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private PlanarMarkingClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
    }

    public PlanarServerInfo ServerInfo { get; private set; }

    /// <summary>
    /// Fails with DEVICE_HOST_UNAVAILABLE when no program serves the endpoint.
    /// </summary>
    public static async Task<PlanarMarkingClient> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw HostUnavailable();
        }

        var client = new PlanarMarkingClient(pipe);
        try
        {
            client.ServerInfo = await client.SendAsync<PlanarServerInfo>(
                nameof(IPlanarMarkEngine.ServerInfo), null, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return client;
    }

    public async Task<IReadOnlyList<PlanarDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default) =>
        await SendAsync<PlanarDeviceInfo[]>(nameof(IPlanarMarkEngine.ListDevicesAsync), null, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Opens the device for this client alone until it is closed or this client is disposed.
    /// </summary>
    public async Task<PlanarDevice> OpenDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var session = await SendAsync<StartSessionEnvelope>(
            nameof(IPlanarMarkEngine.OpenAsync), deviceId, cancellationToken).ConfigureAwait(false);
        return new PlanarDevice(this, session);
    }

    /// <summary>
    /// Closing the pipe lets the program close the devices this client left open.
    /// </summary>
    public ValueTask DisposeAsync() => _pipe.DisposeAsync();

    internal async Task<T> SendAsync<T>(string operation, object? payload, CancellationToken cancellationToken) =>
        IpcSerialization.FromElement<T>(await SendAsync(operation, payload, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// A caller that cancels stops waiting; the exchange itself runs to its answer, so the next
    /// request finds the pipe in step.
    /// </summary>
    internal async Task<JsonElement> SendAsync(string operation, object? payload, CancellationToken cancellationToken)
    {
        var request = new PlanarIpcRequest(operation, IpcSerialization.ToElement(payload));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var response = await ExchangeAsync(request).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (response.ErrorCode is not null)
            throw new PlanarSdkException(response.ErrorCode, response.ErrorMessage ?? response.ErrorCode);
        return response.Payload;
    }

    private async Task<PlanarIpcResponse> ExchangeAsync(PlanarIpcRequest request)
    {
        try
        {
            await IpcSerialization.WriteMessageAsync(_pipe, request, CancellationToken.None).ConfigureAwait(false);
            return await IpcSerialization.ReadMessageAsync<PlanarIpcResponse>(_pipe, CancellationToken.None)
                .ConfigureAwait(false) ?? throw HostUnavailable();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            throw HostUnavailable();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static PlanarSdkException HostUnavailable() =>
        new(HostUnavailableCode, "No planar device host is available.");
}
