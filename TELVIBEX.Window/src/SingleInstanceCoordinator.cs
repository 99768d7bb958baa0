using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Window;

/// <summary>
/// Keeps one program instance per user. The first instance owns a named mutex and listens on a
/// named pipe; a later launch finds the mutex taken, hands its arguments to the primary over the
/// pipe and exits. The primary answers each request with one byte once its handler has taken it.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const int ConnectTimeoutMs = 3000;
    private const int MaxArguments = 256;

    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private CancellationTokenSource? _listening;
    private Task? _listenTask;
    private bool _disposed;

    public bool IsPrimaryInstance { get; }

    internal SingleInstanceCoordinator(string name)
    {
        _pipeName = name;
        _mutex = new Mutex(false, name);
        try
        {
            IsPrimaryInstance = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous primary ended without releasing the mutex: this instance now owns it.
            IsPrimaryInstance = true;
        }
    }

    /// <summary>
    /// One name per user, so two users on one machine each get their own primary.
    /// </summary>
    public static SingleInstanceCoordinator CreateDefault()
    {
        var user = new string(Environment.UserName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return new SingleInstanceCoordinator("TELVIBEX.SingleInstance." + user);
    }

    /// <summary>
    /// Runs that keep their own data or are started by the program itself don't join the primary:
    /// the calibration sample editor (a child the primary waits for), the sandbox and the UI test
    /// runs.
    /// </summary>
    public static bool ShouldBypass(string[] args)
    {
        var cmd = CommandLine.Parse(args);
        return cmd.CalibrationSampleEditor || cmd.EnableSandbox ||
            cmd.EnableUiPipelineTest || cmd.EnableBackgroundUiTest;
    }

    /// <summary>
    /// True only when the primary took the request. A path that names an existing file is sent
    /// as a full path, since the primary's working folder may differ.
    /// </summary>
    public async Task<bool> ForwardToPrimaryAsync(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            using var timeout = new CancellationTokenSource(ConnectTimeoutMs);
            await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
            var sent = args.Select(a => !a.StartsWith('-') && File.Exists(a) ? Path.GetFullPath(a) : a).ToArray();
            await client.WriteAsync(Encode(sent), timeout.Token).ConfigureAwait(false);
            await client.FlushAsync(timeout.Token).ConfigureAwait(false);
            var reply = new byte[1];
            int read = await client.ReadAsync(reply, timeout.Token).ConfigureAwait(false);
            return read == 1 && reply[0] == 1;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or
            TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The primary hands each forwarded argument list to the callback, on a pool thread.
    /// </summary>
    public void StartListening(Action<string[]> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (!IsPrimaryInstance || _disposed || _listening != null)
            return;
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _listenTask = Task.Run(() => ListenAsync(callback, token));
    }

    private async Task ListenAsync(Action<string[]> callback, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                requestTimeout.CancelAfter(ConnectTimeoutMs);
                var args = await DecodeAsync(server, requestTimeout.Token).ConfigureAwait(false);
                bool taken = false;
                if (args != null)
                {
                    try
                    {
                        callback(args);
                        taken = true;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError($"Second instance request: {ex.Message}");
                    }
                }
                await server.WriteAsync(new[] { (byte)(taken ? 1 : 0) }, requestTimeout.Token).ConfigureAwait(false);
                await server.FlushAsync(requestTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
            {
                // A client that went away or sent a broken request: wait for the next one.
            }
        }
    }

    // A request is the argument count, then each argument as a length and its UTF-8 bytes
    // (32-bit little-endian integers).
    private static byte[] Encode(IReadOnlyList<string> args)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(args.Count);
            foreach (var arg in args)
            {
                var bytes = Encoding.UTF8.GetBytes(arg);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    private static async Task<string[]?> DecodeAsync(Stream stream, CancellationToken token)
    {
        int count = await ReadInt32Async(stream, token).ConfigureAwait(false);
        if (count < 0 || count > MaxArguments)
            throw new InvalidDataException("Bad argument count.");
        var args = new string[count];
        for (int i = 0; i < count; i++)
        {
            int length = await ReadInt32Async(stream, token).ConfigureAwait(false);
            if (length < 0 || length > 1 << 16)
                throw new InvalidDataException("Bad argument length.");
            var bytes = new byte[length];
            await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            args[i] = Encoding.UTF8.GetString(bytes);
        }
        return args;
    }

    private static async Task<int> ReadInt32Async(Stream stream, CancellationToken token)
    {
        var bytes = new byte[4];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return BinaryPrimitives.ReadInt32LittleEndian(bytes);
    }

    /// <summary>
    /// Stops listening and gives up the primary role, so a later instance can claim it. Call it on
    /// the thread that created the coordinator (a mutex belongs to its thread).
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_listening != null)
        {
            _listening.Cancel();
            try { _listenTask?.Wait(ConnectTimeoutMs); }
            catch (AggregateException) { }
            _listening.Dispose();
        }
        if (IsPrimaryInstance)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
