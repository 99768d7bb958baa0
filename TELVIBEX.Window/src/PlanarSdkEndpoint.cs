/*
 * Runs a named-pipe server that lets SDK clients call the planar engine. A background loop offers
 * pipe instances, and each connection is served on its own until it ends. Every request is sent by
 * operation name to one engine member, and the result or failure goes back as one response. Each
 * connection keeps its own set of device session tokens, and those still open when the pipe ends
 * are closed on the engine. One cancellation source, cancelled by Dispose, ends the listening loop
 * and every connection's reads and writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SOLROVIA.PlanarMarking.Host.Engine;
using SOLROVIA.PlanarMarking.Sdk;

namespace TELVIBEX.Window;

/// <summary>
/// The program's planar SDK endpoint: a named-pipe server (PlanarMarkingClient.PipeName) that
/// carries the SDK's envelopes between SDK clients and the planar engine. Each request names an
/// engine member; the answer is that member's result, or its PlanarEngineException as the SDK's
/// error code and message. A device a client left open is closed when its pipe closes.
/// </summary>
internal sealed class PlanarSdkEndpoint : IDisposable
{
    private readonly IPlanarMarkEngine _engine;
    /// <summary>
    /// Shared by the listening loop and every connection; cancelling it stops accepting clients and
    /// ends all reads and writes in progress.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    internal PlanarSdkEndpoint(IPlanarMarkEngine engine)
    {
        _engine = engine;
        // Listening starts on the thread pool as soon as the endpoint is constructed; nothing
        // awaits the returned task.
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // A fresh server instance is made for each client; allowing the maximum number of
            // instances lets another client connect while earlier ones are still being served.
            var pipe = new NamedPipeServerStream(PlanarMarkingClient.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // This instance never got a client, so it is disposed here, because ServeAsync
                // disposes only connected pipes.
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            // Not awaited, so the loop goes straight back to offer the next instance while this
            // client is served.
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        // Device session tokens this connection opened and has not closed; whatever remains is
        // closed when the pipe ends.
        var opened = new HashSet<string>(StringComparer.Ordinal);
        await using (pipe)
        {
            try
            {
                // Requests on one connection are answered strictly one at a time; the loop ends
                // when the read yields no message.
                while (await IpcSerialization.ReadMessageAsync<PlanarIpcRequest>(pipe, _stop.Token).ConfigureAwait(false)
                       is { } request)
                {
                    var response = await AnswerAsync(request, opened).ConfigureAwait(false);
                    await IpcSerialization.WriteMessageAsync(pipe, response, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException
                                                  or JsonException or PlanarSdkException or ObjectDisposedException)
            {
            }
        }
        // Runs after the pipe is disposed, whether the client left normally, broke the pipe or the
        // endpoint stopped. CancellationToken.None lets these closes run even after stop, and a
        // failing close does not keep the others from running.
        foreach (var session in opened)
        {
            try { await _engine.CloseDeviceAsync(session, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    private async Task<PlanarIpcResponse> AnswerAsync(PlanarIpcRequest request, HashSet<string> opened)
    {
        try
        {
            // An unknown operation or an unreadable payload throws from CallAsync and lands in the
            // catches below.
            var result = await CallAsync(request.Operation, request.Payload, _stop.Token).ConfigureAwait(false);
            // A HeartbeatEnvelope result marks an opened device. Its token is recorded for
            // cleanup, and the client receives a StartSessionEnvelope with the same token and
            // device plus a new random identifier.
            if (result is HeartbeatEnvelope session)
            {
                opened.Add(session.DeviceSessionToken);
                result = new StartSessionEnvelope(session.DeviceSessionToken, Guid.NewGuid().ToString("N"), session.Device);
            }
            else if (request.Operation == nameof(IPlanarMarkEngine.CloseDeviceAsync))
            {
                // Reached only after the engine has closed the device, so a token whose close
                // failed stays recorded and is closed again on disconnect.
                opened.Remove(Read<string>(request.Payload));
            }
            return new PlanarIpcResponse(IpcSerialization.ToElement(result));
        }
        catch (PlanarEngineException exception)
        {
            // Engine errors keep their own code, including IPC_OPERATION_UNKNOWN from CallAsync;
            // payload errors and anything else map to the two fixed codes below.
            return Failure(exception.Code, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or PlanarSdkException)
        {
            return Failure("IPC_PAYLOAD_INVALID", exception.Message);
        }
        catch (Exception exception)
        {
            return Failure("HOST_OPERATION_FAILED", exception.Message);
        }
    }

    /// <summary>
    /// Maps each operation name to its engine member. Members that take only a token read the
    /// payload as a plain string, and the others read a typed envelope first. Read throws before
    /// any engine call when the payload does not fit.
    /// </summary>
    private Task<object?> CallAsync(string operation, JsonElement payload, CancellationToken ct) => operation switch
    {
        nameof(IPlanarMarkEngine.ServerInfo) => Task.FromResult<object?>(_engine.ServerInfo),
        nameof(IPlanarMarkEngine.ListDevicesAsync) => Result(_engine.ListDevicesAsync(ct)),
        nameof(IPlanarMarkEngine.OpenAsync) => Result(_engine.OpenAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.CloseDeviceAsync) => Done(_engine.CloseDeviceAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.GetDeviceStatusAsync) => Result(_engine.GetDeviceStatusAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.PrepareJobAsync) => With<WriteMarkEnvelope>(payload, write =>
            Result(_engine.PrepareJobAsync(write.DeviceSessionToken, write.Job, ct))),
        nameof(IPlanarMarkEngine.OpenXdFileAsync) => With<PlanarOutputFileEnvelope>(payload, file =>
            Result(_engine.OpenXdFileAsync(file.DeviceSessionToken, file.FilePath, ct))),
        nameof(IPlanarMarkEngine.ReleasePreparedJobAsync) => With<StartPreparedMarkJobEnvelope>(payload, release =>
            Done(_engine.ReleasePreparedJobAsync(release.DeviceSessionToken, release.PreparedJobToken, ct))),
        nameof(IPlanarMarkEngine.StartMarkAsync) => With<StartPreparedMarkJobEnvelope>(payload, start =>
            Result(_engine.StartMarkAsync(start.DeviceSessionToken, start.PreparedJobToken, ct))),
        nameof(IPlanarMarkEngine.GetMarkStatusAsync) => With<StopMarkEnvelope>(payload, mark =>
            Result(_engine.GetMarkStatusAsync(mark.DeviceSessionToken, mark.MarkOperationToken, ct))),
        nameof(IPlanarMarkEngine.CancelMarkAsync) => Done(_engine.CancelMarkAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.StartRedLightAsync) => With<StartPositionerTraceEnvelope>(payload, trace =>
            Done(_engine.StartRedLightAsync(trace.DeviceSessionToken, trace.PreparedJobToken, trace.Loop,
                trace.SpeedMmPerSecond, ct))),
        nameof(IPlanarMarkEngine.StopRedLightAsync) => Done(_engine.StopRedLightAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.GetDigitalInputsAsync) => Result(_engine.GetDigitalInputsAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.GetDigitalOutputsAsync) => Result(_engine.GetDigitalOutputsAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.SetDigitalOutputAsync) => With<DigitalOutputEnvelope>(payload, output =>
            Done(_engine.SetDigitalOutputAsync(output.DeviceSessionToken, output.Channel, output.High, ct))),
        nameof(IPlanarMarkEngine.GetZAxisStatusAsync) => Result(_engine.GetZAxisStatusAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.StartZHomeAsync) => Done(_engine.StartZHomeAsync(Read<string>(payload), ct)),
        nameof(IPlanarMarkEngine.StartZMoveAsync) => With<ZAxisMoveEnvelope>(payload, move =>
            Done(_engine.StartZMoveAsync(move.DeviceSessionToken, move.Value, move.Absolute, ct))),
        nameof(IPlanarMarkEngine.StopZAxisAsync) => Done(_engine.StopZAxisAsync(Read<string>(payload), ct)),
        _ => throw new PlanarEngineException("IPC_OPERATION_UNKNOWN", $"The planar endpoint has no operation '{operation}'."),
    };

    private static Task<object?> With<T>(JsonElement payload, Func<T, Task<object?>> call) => call(Read<T>(payload));

    private static T Read<T>(JsonElement payload) => IpcSerialization.FromElement<T>(payload);

    /// <summary>
    /// Boxes a typed result so that every operation returns Task&lt;object?&gt;.
    /// </summary>
    private static async Task<object?> Result<T>(Task<T> call) => await call.ConfigureAwait(false);

    /// <summary>
    /// Operations without a result complete with null, which is serialised as the response's
    /// payload.
    /// </summary>
    private static async Task<object?> Done(Task call)
    {
        await call.ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// A failure still carries a payload element, serialised from null, next to the code and
    /// message.
    /// </summary>
    private static PlanarIpcResponse Failure(string code, string message) =>
        new(IpcSerialization.ToElement<object?>(null), code, message);

    /// <summary>
    /// Stops listening and ends every connection, then gives the engine up to five seconds to stop
    /// what still runs on its device.
    /// </summary>
    public void Dispose()
    {
        // Cancelling also ends every open connection, whose cleanup then closes the devices it had
        // opened.
        _stop.Cancel();
        // The wait gives up after five seconds even if disposal is still running, and any failure
        // from it is swallowed so it does not escape Dispose.
        try
        {
            (_engine as IAsyncDisposable)?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
        }
    }
}
