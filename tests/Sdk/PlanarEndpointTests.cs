/*
 * Drives the SDK client against PlanarSdkEndpoint over its named pipe, with a small test engine in
 * place of the program's. Each test opens an endpoint inside a using block, connects with
 * PlanarMarkingClient and checks what crosses the pipe in both directions: listing, opening,
 * preparing, marking, status polling, error codes and messages, and closing on disconnect. The
 * engine records the last prepared job and the token of the closed session, so the tests can see
 * what arrived on the engine side.
 */
using SOLROVIA.PlanarMarking.Host.Engine;
using SOLROVIA.PlanarMarking.Sdk;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Sdk;

/// <summary>
/// The SDK's client and the program's endpoint over the real pipe. The endpoint serves one pipe
/// name, so these tests share one class and run one after another. MainWindow's engine needs the
/// WPF window, so the endpoint is handed a small engine of the test's own.
/// </summary>
public class PlanarEndpointTests
{
    [Fact]
    public async Task Connect_WithNoProgramRunning_ReportsTheHostUnavailable()
    {
        // No endpoint is open in this test, so the client finds nothing listening and reports
        // DEVICE_HOST_UNAVAILABLE.
        var error = await Assert.ThrowsAsync<PlanarSdkException>(() => PlanarMarkingClient.ConnectAsync());
        Assert.Equal("DEVICE_HOST_UNAVAILABLE", error.Code);
    }

    [Fact]
    public async Task Client_ListsOpensAndMarksThroughTheEndpoint_AndItsDeviceIsClosedWhenItLeaves()
    {
        var engine = new Engine();
        using var endpoint = new PlanarSdkEndpoint(engine);
        // Connecting succeeds only because the endpoint above is alive, and ServerInfo is the
        // engine's, so the product name is the test engine's "bench".
        var client = await PlanarMarkingClient.ConnectAsync();
        Assert.Equal("bench", client.ServerInfo.Product);

        // The engine lists exactly one board, and its capabilities must reach the client
        // unchanged.
        var info = Assert.Single(await client.ListDevicesAsync());
        var device = await client.OpenDeviceAsync(info.Id);
        Assert.Equal(info.Capabilities, device.Info.Capabilities);
        var job = new PlanarJob { Entities = [new PolylineEntity { Points = [new(0, 0), new(10, 5)], Closed = true }] };
        var prepared = await device.PrepareJobAsync(job);
        var operation = await device.StartMarkAsync(prepared);
        var progress = new Recorder();
        // WaitAsync polls the mark status. The engine answers Executing on the first query and
        // Completed on the second, and each answer is reported to the recorder.
        var result = await operation.WaitAsync(progress);

        // The job the engine received carries the same second point, so the polyline crossed the
        // pipe intact.
        Assert.Equal(new Point2D(10, 5), Assert.IsType<PolylineEntity>(Assert.Single(engine.Job!.Entities)).Points[1]);
        Assert.Equal("correlation", prepared.CorrelationId);
        Assert.Equal([MarkOperationState.Executing, MarkOperationState.Completed], progress.States);
        Assert.Equal(100, progress.Last!.Percent);
        Assert.True(result.Succeeded);
        Assert.True(result.PhysicalMarkCompleted);
        // The duration is the 1500 ms carried by the completed status, not the 200 ms of the
        // executing one.
        Assert.Equal(TimeSpan.FromMilliseconds(1500), result.Duration);

        // Disposing the client makes the endpoint close the device session it opened, which
        // completes Closed with the session token. The ten-second limit stops a missing close from
        // hanging the test.
        await client.DisposeAsync();
        Assert.Equal(Engine.Session, await engine.Closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task EngineRefusal_ReachesTheCallerAsItsCodeAndMessage()
    {
        using var endpoint = new PlanarSdkEndpoint(new Engine());
        await using var client = await PlanarMarkingClient.ConnectAsync();

        // The engine throws PlanarEngineException for any id other than board-1. The endpoint
        // forwards its code and message, and the client raises them as a PlanarSdkException.
        var error = await Assert.ThrowsAsync<PlanarSdkException>(() => client.OpenDeviceAsync("elsewhere"));

        Assert.Equal("DEVICE_NOT_FOUND", error.Code);
        Assert.Equal("No such board.", error.Message);
    }

    [Fact]
    public async Task JobOverTheMessageCap_IsRefusedBeforeItIsSent_AndThePipeStaysInStep()
    {
        var engine = new Engine();
        using var endpoint = new PlanarSdkEndpoint(engine);
        await using var client = await PlanarMarkingClient.ConnectAsync();
        var device = await client.OpenDeviceAsync("board-1");
        // A million and a half points make the serialized job larger than the pipe's message cap.
        var points = Enumerable.Range(0, 1_500_000).Select(i => new Point2D(i, i)).ToList();

        // The client refuses the job on its own side, and Job staying null shows nothing reached
        // the engine.
        var error = await Assert.ThrowsAsync<PlanarSdkException>(() =>
            device.PrepareJobAsync(new PlanarJob { Entities = [new PolylineEntity { Points = points }] }));

        Assert.Equal("IPC_MESSAGE_TOO_LARGE", error.Code);
        Assert.Null(engine.Job);
        // A normal prepare right afterwards still gets its own reply, so requests and replies on
        // the pipe are still paired.
        Assert.Equal("correlation", (await device.PrepareJobAsync(new PlanarJob())).CorrelationId);
    }

    /// <summary>
    /// Records every progress report in order and keeps the last one for the percentage check.
    /// </summary>
    private sealed class Recorder : IProgress<MarkProgress>
    {
        public List<MarkOperationState> States { get; } = [];
        public MarkProgress? Last { get; private set; }

        public void Report(MarkProgress value)
        {
            States.Add(value.State);
            Last = value;
        }
    }

    /// <summary>One board; a mark runs on the first status query and has ended on the second.</summary>
    private sealed class Engine : IPlanarMarkEngine
    {
        /// <summary>
        /// This is the token handed out on open. PrepareJobAsync asserts it, and CloseDeviceAsync
        /// passes it to Closed.
        /// </summary>
        internal const string Session = "session";
        private static readonly PlanarDeviceInfo Board =
            new("board-1", "Bench board", "SN1", new PlanarDeviceCapabilities(110, 110, true, true, true, true, true));
        /// <summary>
        /// Counts status queries on this engine instance. Each test builds a new engine, so the
        /// count starts at zero.
        /// </summary>
        private int _statusQueries;

        public PlanarJob? Job { get; private set; }
        /// <summary>
        /// TrySetResult keeps a second close from throwing.
        /// </summary>
        public TaskCompletionSource<string> Closed { get; } = new();
        public PlanarServerInfo ServerInfo { get; } = new("bench", "1.0", 1, 0);

        public Task<IReadOnlyList<PlanarDeviceInfo>> ListDevicesAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PlanarDeviceInfo>>([Board]);

        /// <summary>
        /// Only board-1 opens; any other id is refused with DEVICE_NOT_FOUND and the message the
        /// refusal test expects.
        /// </summary>
        public Task<HeartbeatEnvelope> OpenAsync(string deviceId, CancellationToken ct) => deviceId == Board.Id
            ? Task.FromResult(new HeartbeatEnvelope(Session, Board))
            : throw new PlanarEngineException("DEVICE_NOT_FOUND", "No such board.");

        public Task CloseDeviceAsync(string deviceSessionToken, CancellationToken cancellationToken)
        {
            Closed.TrySetResult(deviceSessionToken);
            return Task.CompletedTask;
        }

        public Task<PrepareMarkJobEnvelope> PrepareJobAsync(string deviceSessionToken, PlanarJob job, CancellationToken ct)
        {
            Assert.Equal(Session, deviceSessionToken);
            Job = job;
            // The correlation id and the prepared-job token are fixed strings that the tests and
            // StartMarkAsync compare against.
            return Task.FromResult(new PrepareMarkJobEnvelope("correlation", "job", DateTimeOffset.UtcNow.AddMinutes(5)));
        }

        /// <summary>
        /// Only the token "job" from PrepareJobAsync yields the mark token "mark"; any other token
        /// gives one that GetMarkStatusAsync refuses.
        /// </summary>
        public Task<StartMarkEnvelope> StartMarkAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct) =>
            Task.FromResult(new StartMarkEnvelope(preparedJobToken == "job" ? "mark" : "?"));

        /// <summary>
        /// The throw sits inside Task.FromResult's argument, so it runs before a task exists and an
        /// unknown token throws from the call itself. The counter rises only for the known token:
        /// query 1 gives Executing, and query 2 and every later one give Completed with
        /// PhysicalMarkCompleted set.
        /// </summary>
        public Task<MarkOperationStatusDto> GetMarkStatusAsync(string deviceSessionToken, string markOperationToken,
            CancellationToken ct) => Task.FromResult(markOperationToken != "mark"
            ? throw new PlanarEngineException("MARK_OPERATION_NOT_FOUND", "The marking operation is not available.")
            : ++_statusQueries == 1
                ? new MarkOperationStatusDto(MarkOperationState.Executing, 0, 1, null, 200, null, null)
                : new MarkOperationStatusDto(MarkOperationState.Completed, 1, 1, null, 1500, null, null)
                    { PhysicalMarkCompleted = true });

        /// <summary>
        /// Each remaining member throws NotSupportedException, so a path that reaches one fails
        /// with that exception instead of returning a value.
        /// </summary>
        public Task<PlanarDeviceStatus> GetDeviceStatusAsync(string deviceSessionToken, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task ReleasePreparedJobAsync(string deviceSessionToken, string preparedJobToken, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task<PrepareMarkJobEnvelope> OpenXdFileAsync(string deviceSessionToken, string filePath, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task CancelMarkAsync(string deviceSessionToken, CancellationToken ct) => throw new NotSupportedException();
        public Task StartRedLightAsync(string deviceSessionToken, string preparedJobToken, bool loop, double speedMmPerSecond,
            CancellationToken ct) => throw new NotSupportedException();
        public Task StopRedLightAsync(string deviceSessionToken, CancellationToken ct) => throw new NotSupportedException();
        public Task ParkDeviceAsync(string deviceSessionToken, CancellationToken ct) => throw new NotSupportedException();
        public Task<PlanarDigitalInputState> GetDigitalInputsAsync(string deviceSessionToken, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task<PlanarDigitalOutputState> GetDigitalOutputsAsync(string deviceSessionToken, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task SetDigitalOutputAsync(string deviceSessionToken, int channel, bool high, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task<PlanarZAxisStatus> GetZAxisStatusAsync(string deviceSessionToken, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task StartZHomeAsync(string deviceSessionToken, CancellationToken ct) => throw new NotSupportedException();
        public Task StartZMoveAsync(string deviceSessionToken, double value, bool absolute, CancellationToken ct) =>
            throw new NotSupportedException();
        public Task StopZAxisAsync(string deviceSessionToken, CancellationToken ct) => throw new NotSupportedException();
    }
}
