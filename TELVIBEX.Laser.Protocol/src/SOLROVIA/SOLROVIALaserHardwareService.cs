using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.SOLROVIA;

/// <summary>
/// The CC3D board service: it owns the board connection (EP2/EP6 of one exact device path),
/// admits the board only after the main firmware identifies itself and the board's own
/// authentication passes, and watches the board's status and inputs (door, laser ready, start,
/// red light and stop inputs) and writes its outputs. Marking, preview and red light on a CC3D
/// board run through the CC3D host outputs and executors, which take their own channel; this
/// service therefore starts no marking itself and reports such requests as not started.
/// Every reconnect or removal moves the connection epoch, so work bound to an earlier
/// connection can tell that it is no longer current.
/// </summary>
public sealed class SOLROVIALaserHardwareService : ILaserHardwareService, IDisposable
{
    private const int QueryTimeoutMilliseconds = 2000;
    private const int MinimumPollMilliseconds = 20;
    private const int HeartbeatPollMilliseconds = 500;

    private readonly Func<ICC3DUsbTransport> _transportFactory;
    /// <summary>Serializes open, close and every exchange on the board channel.</summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    private readonly object _stateGate = new();
    private ICC3DUsbTransport? _transport;
    private string? _openedDevicePath;
    private long _generation;
    private bool _connected;
    private bool _authenticated;
    private bool _alive;
    private bool _removed;
    private bool _disposed;
    private ushort _inputs;
    private bool _inputsValid;
    private CC3DSummaryStatus _summary;
    private bool _summaryValid;
    private int _gpioShadow;
    private int _gpioValidMask;
    private PortMonitorConfig? _portConfig;
    private bool _heartbeat;
    private CancellationTokenSource? _monitorStop;
    private TaskCompletionSource<bool> _baseline = NewBaseline();
    private TELVIBEXCalibrationParams _calibration = new();
    private bool _idleGuide;
    private PortMonitorConfig? _idleGuideConfig;
    /// <summary>What the idle guide last wrote; null when unknown (a run owned the laser mode since).</summary>
    private bool? _idleGuideLit;
    private readonly HashSet<CC3DEncoderReadout> _encoderReadouts = new();

    public SOLROVIALaserHardwareService()
        : this(() => CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(usePolling: true, useOnePipe: true)))
    {
    }

    internal SOLROVIALaserHardwareService(Func<ICC3DUsbTransport> transportFactory)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
    }

    public double FieldSize { get; set; } = 100;

    public TELVIBEXCalibrationParams Calibration
    {
        get => _calibration;
        set => _calibration = value ?? new TELVIBEXCalibrationParams();
    }

    public bool IsAuthenticated { get { lock (_stateGate) return _connected && _authenticated; } }

    public bool IsDeviceAlive { get { lock (_stateGate) return _connected && _alive; } }

    public bool IsConnectedLive { get { lock (_stateGate) return _connected && !_removed && _transport?.IsOpen == true; } }

    /// <summary>CC3D marking runs through the CC3D host, never through this service.</summary>
    public bool IsProcessing => false;

    public bool MarkLoopBusy { get; set; }

    public bool IsDoorOpen { get { lock (_stateGate) return _inputsValid && IsActive(_portConfig?.DoorInput, _inputs); } }

    public bool IsPaused => false;

    public string CurrentGroupLabel => string.Empty;

    public bool DumpOnly { get; set; }

    public bool BuiltinRedLightMode { get; set; }

    public bool IsRedLightRunning => false;

    public bool IsTestLaserRunning => false;

    /// <summary>Without a configured ready input the laser counts as ready.</summary>
    public bool IsLaserReady { get { lock (_stateGate) return LaserReadyCore(); } }

    public bool IsLaserReadyInputOk => IsLaserReady;

    public int GpioOutputShadow { get { lock (_stateGate) return _gpioShadow; } }

    public int GpioOutputShadowValidMask { get { lock (_stateGate) return _gpioValidMask; } }

    public bool IsDigitalInputStateValid { get { lock (_stateGate) return _connected && _inputsValid; } }

    public string? OpenedDevicePath { get { lock (_stateGate) return _connected ? _openedDevicePath : null; } }

    /// <summary>The serial the opened CC3D production path carries; empty when none is open.</summary>
    public string BoardSerialNumber
    {
        get
        {
            string? path = OpenedDevicePath;
            if (path is null) return string.Empty;
            try { return CC3DUfuUpdateService.UsbSerial(CC3DUfuUpdateService.NormalizeDevicePath(path)); }
            catch (ArgumentException) { return string.Empty; }
        }
    }

    /// <summary>State of the configured laser-ready input; null when none is configured or no input was read.</summary>
    public bool? ConfiguredLaserReadyInputState
    {
        get
        {
            lock (_stateGate)
            {
                var ready = _portConfig?.LaserReadyInput;
                if (ready?.PortIndex is null || !_inputsValid) return null;
                return IsActive(ready, _inputs);
            }
        }
    }

    /// <summary>What the service last observed of the connection, status and inputs.</summary>
    internal CC3DConnectionReadiness CaptureConnectionReadiness()
    {
        lock (_stateGate)
            return new CC3DConnectionReadiness(
                _connected && _authenticated,
                _connected && !_removed && _transport?.IsOpen == true,
                _connected && _summaryValid, _summary,
                _connected && _inputsValid, _inputs,
                LaserReadyCore());
    }

    public event Action? TestLaserCompleted;
    public event Action<int, int>? ProcessingProgress;
    public event Action<int, int, bool>? ExecutionProgress;
    public event Action<int, string>? GroupCompleted;
    public event Action<bool, bool>? ProcessingStateChanged;
    public event Action<bool>? ProcessingPauseStateConfirmed;
    public event Action<TimeSpan>? MarkExecutionCompleted;
    public event Action? MarkExecutionStarted;
    public event Action? ExternalStartMark;
    public event Action<ushort, ushort>? DigitalInputStateChanged;
    public event Action? ExternalStartRedLight;
    public event Action? ExternalStopRedLight;
    public event Action<bool>? LaserReadyStateChanged;
    public event Action<string, HardwareEventLevel>? PortStatusChanged;

    /// <summary>
    /// The connection generation and whether that connection is open and admitted now. Any
    /// reconnect, close or removal changes the generation.
    /// </summary>
    public (long Generation, bool Valid) CaptureConnectionEpoch()
    {
        lock (_stateGate)
            return (_generation, _connected && !_removed && _authenticated && _transport?.IsOpen == true);
    }

    /// <summary>
    /// The device at path was physically removed: the connection stops counting as live at once,
    /// before the USB nodes are released, so no retained session probes the detached device.
    /// </summary>
    public void ObserveDeviceRemoval(string devicePath)
    {
        lock (_stateGate)
        {
            if (_openedDevicePath is null ||
                !string.Equals(_openedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                return;
            _removed = true;
            _alive = false;
            _generation++;
        }
        HardwareRuntimeLog.Write("CC3D.Service.DeviceRemoved", devicePath);
    }

    /// <summary>
    /// A board status read by an executor on its own channel updates the service's execution
    /// summary, only while the connection to that same device path is open.
    /// </summary>
    internal void ObserveExecutionSummary(string devicePath, CC3DSummaryStatus status)
    {
        lock (_stateGate)
        {
            if (!_connected || _removed || !string.Equals(_openedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                return;
            _summary = status;
            _summaryValid = true;
        }
    }

    /// <summary>
    /// Joins an execution request to this service: the board status its executor reads feeds the
    /// execution summary, and a transport failure on its channel marks the board not alive, as a
    /// failed poll does.
    /// </summary>
    internal void AttachExecutionObservations(CC3DExecutionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string devicePath = request.DevicePath;
        request.SummaryStatusObserved = status => ObserveExecutionSummary(devicePath, status);
        request.TransportFailureObserved = _ =>
        {
            lock (_stateGate)
                if (_connected && string.Equals(_openedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                    _alive = false;
        };
    }

    /// <summary>
    /// The input rule for tiled and axis motion: latched STOP, the configured STOP inputs, door
    /// and pause always block; marking (second argument true) also needs the configured
    /// laser-ready input.
    /// </summary>
    public bool IsTiledMotionInputSafe(ushort inputs, bool requireLaserReady = false)
    {
        PortMonitorConfig? config;
        lock (_stateGate) config = _portConfig;
        return CC3DXYInputSafety.IsSafe(inputs, config, requireLaserReady);
    }

    /// <summary>
    /// The reason the inputs block tiled or axis motion under the same rule, or null when they
    /// pass.
    /// </summary>
    public string? GetTiledMotionInputFailure(ushort inputs, bool requireLaserReady = false)
    {
        PortMonitorConfig? config;
        lock (_stateGate) config = _portConfig;
        return CC3DXYInputSafety.GetFailureReason(inputs, config, requireLaserReady);
    }

    /// <summary>
    /// The board's checks before an explicit start, on a channel of its own; they stay valid only
    /// while the connection open at the call is still the current one.
    /// </summary>
    internal Task PrepareExplicitStartAsync(string devicePath, IDisposable lease, Func<ushort, bool> inputCheck,
        CancellationToken ct)
    {
        return CC3DHardwareExecutor.PrepareExplicitStartAsync(devicePath, _transportFactory,
            CurrentConnectionCheck(),
            status => ObserveExecutionSummary(devicePath, status), lease, inputCheck,
            CC3DStartRecovery.ForLease(lease, devicePath), ct);
    }

    /// <summary>
    /// Runs one non-mutating read while the connection cannot change; it fails when the board is
    /// not connected.
    /// </summary>
    internal async Task<T> ReadOnlyConnectionAsync<T>(Func<CancellationToken, Task<T>> read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(read);
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsConnectedLive)
                throw new InvalidOperationException("The CC3D board is not connected.");
            return await read(ct).ConfigureAwait(false);
        }
        finally { _connectionGate.Release(); }
    }

    /// <summary>
    /// Runs one board tools session over the open, authenticated connection while the connection
    /// cannot change. The session may arm offline control only when allowArm is set.
    /// </summary>
    internal async Task<T> UseBoardToolsAsync<T>(Func<CC3DBoardToolsSession, CancellationToken, Task<T>> operation,
        CancellationToken ct, bool allowArm = false)
    {
        ArgumentNullException.ThrowIfNull(operation);
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ICC3DUsbTransport? transport;
            lock (_stateGate) transport = _connected && !_removed && _authenticated ? _transport : null;
            if (transport is null)
                throw new InvalidOperationException("The CC3D board is not connected.");
            var session = new CC3DBoardToolsSession(transport, message => HardwareRuntimeLog.Write("CC3D.BoardTools", message), allowArm);
            return await operation(session, ct).ConfigureAwait(false);
        }
        finally { _connectionGate.Release(); }
    }

    /// <summary>
    /// Writes the lens correction grid to the board (path, or the opened device) outside any run,
    /// through the executor's correction write on a channel of its own, bound to the connection
    /// open at the call. Unless forced, a grid already confirmed on that endpoint is not written
    /// again. With wait the write waits for the endpoint's table channel, else a busy endpoint
    /// refuses it at once. Within an operation the caller passes its lease, input check and
    /// recovery.
    /// </summary>
    internal Task ApplyLensCorrectionAsync(Mm3dCorGrid? grid, bool force, CancellationToken ct, string? path = null,
        bool wait = false, IDisposable? lease = null, Func<ushort, bool>? inputCheck = null,
        CC3DStartRecovery? recovery = null)
    {
        ArgumentNullException.ThrowIfNull(grid);
        string devicePath = path ?? OpenedDevicePath
            ?? throw new InvalidOperationException("The CC3D board is not connected.");
        if (!force && CC3DAppliedCorrection.Matches(devicePath, Mm3dCorrectionGridProtocol.BuildPlan(grid)))
            return Task.CompletedTask;
        var connectionCurrent = CurrentConnectionCheck();
        return CC3DHardwareExecutor.ApplyCorrectionAsync(devicePath, grid, _transportFactory,
            () => connectionCurrent() &&
                string.Equals(OpenedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase),
            status => ObserveExecutionSummary(devicePath, status), wait, ct, lease, inputCheck, recovery);
    }

    /// <summary>
    /// The idle guide: with enabled, the laser's built-in red pointer is lit while the board is
    /// idle (the pointer mode a red-light preview uses), as long as the inputs pass the motion
    /// rule of config; when they stop passing, or the guide is disabled, the pointer mode is
    /// cleared. While the board is busy the run owns the laser mode and nothing is written.
    /// </summary>
    public void ConfigureIdleGuide(bool enabled, PortMonitorConfig config)
    {
        lock (_stateGate)
        {
            _idleGuide = enabled;
            _idleGuideConfig = config?.DeepClone();
            _idleGuideLit = null;
        }
        _ = Task.Run(() => ApplyIdleGuideAsync(force: true, CancellationToken.None));
    }

    private async Task ApplyIdleGuideAsync(bool force, CancellationToken ct)
    {
        try
        {
            await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ICC3DUsbTransport? transport;
                bool lit;
                lock (_stateGate)
                {
                    transport = _connected && !_removed && _authenticated ? _transport : null;
                    if (transport is null || (!_idleGuide && !force)) return;
                    bool idle = _summaryValid && (_summary & CC3DSummaryStatus.ProgramReady) != 0 &&
                        (_summary & ~(CC3DSummaryStatus.ProgramReady | CC3DSummaryStatus.MarkReady | CC3DSummaryStatus.MarkEnd)) == 0;
                    if (!idle) { _idleGuideLit = null; return; }
                    lit = _idleGuide && _inputsValid && CC3DXYInputSafety.IsSafe(_inputs, _idleGuideConfig, false);
                    if (_idleGuideLit == lit) return;
                }
                // A run holds the device lock for its whole length; then the run owns the laser mode.
                CC3DFirmwareDeviceLock deviceLock;
                try { deviceLock = await CC3DFirmwareDeviceLock.AcquireAsync(_openedDevicePath!, TimeSpan.Zero, ct).ConfigureAwait(false); }
                catch (TimeoutException) { return; }
                using var held = deviceLock;
                // Mode flags go out low byte first; 0x12 is the built-in pointer, 0 clears it.
                await transport.WriteEp2Async(CC3DFrameCodec.EncodeRequest(CC3DOpcode.LaserSetMode,
                    new CC3DPayloadWriter().U8(lit ? (byte)0x12 : (byte)0).U8(0).U8(0).U8(0).ToArray()), ct).ConfigureAwait(false);
                lock (_stateGate) _idleGuideLit = lit;
            }
            finally { _connectionGate.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { HardwareRuntimeLog.Write("CC3D.Service.IdleGuideFailed", exception: ex); }
    }

    /// <summary>
    /// While the board is connected but what was last observed blocks work, reads its status and
    /// inputs once more, so a cleared condition shows without waiting for a run; a failed read
    /// marks the board not alive, as a failed poll does.
    /// </summary>
    public async Task RefreshBlockedReadinessAsync(CancellationToken ct = default)
    {
        var readiness = CaptureConnectionReadiness();
        if (!readiness.Authenticated || !readiness.Present || readiness.IsReady) return;
        try
        {
            await PollOnceAsync(false, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            lock (_stateGate) _alive = false;
            HardwareRuntimeLog.Write("CC3D.Service.ReadinessRefreshFailed", exception: ex);
        }
    }

    /// <summary>
    /// The product serial of the opened board, the one its production path carries; it fails
    /// when no board is connected or the path carries none.
    /// </summary>
    public Task<string> ReadProductSerialNumberAsync(CancellationToken ct = default) =>
        ReadOnlyConnectionAsync(_ =>
        {
            string serial = BoardSerialNumber;
            return string.IsNullOrWhiteSpace(serial)
                ? throw new InvalidOperationException("The CC3D board carries no serial number.")
                : Task.FromResult(serial);
        }, ct);

    /// <summary>
    /// A reader of one encoder input over this connection. While a run samples the encoders on
    /// its own channel (CreateEncoderObserver), the reader hands on the run's latest sample
    /// instead of querying the board.
    /// </summary>
    internal CC3DEncoderReadout CreateEncoderReadout(RotaryEncoderInput input)
    {
        var readout = new CC3DEncoderReadout(this, input);
        lock (_stateGate) _encoderReadouts.Add(readout);
        return readout;
    }

    internal void ReleaseEncoderReadout(CC3DEncoderReadout readout)
    {
        lock (_stateGate) _encoderReadouts.Remove(readout);
    }

    /// <summary>Queries the encoder snapshot of input on the open connection.</summary>
    internal Task<RotaryEncoderReadout> ReadEncoderAsync(RotaryEncoderInput input, CancellationToken ct) =>
        ReadOnlyConnectionAsync(async token =>
        {
            ICC3DUsbTransport transport;
            lock (_stateGate) transport = _transport!;
            byte[] response = await ExchangeAsync(transport, CC3DEncoderReadProtocol.Query(input), token).ConfigureAwait(false);
            return CC3DEncoderReadProtocol.Decode(input, response, DateTimeOffset.UtcNow);
        }, ct);

    /// <summary>True while the connection open now is still the current one.</summary>
    private Func<bool> CurrentConnectionCheck()
    {
        var generation = CaptureConnectionEpoch().Generation;
        return () => CaptureConnectionEpoch() is (var current, true) && current == generation;
    }

    /// <summary>
    /// An observer for a run on this connection: it samples the inputs the open readers read and
    /// hands each sample to them, while the connection open at creation is still current.
    /// </summary>
    internal CC3DEncoderObserver CreateEncoderObserver()
    {
        return new CC3DEncoderObserver(
            () =>
            {
                lock (_stateGate)
                    return _encoderReadouts.Select(r => r.Input).Where(i => i != RotaryEncoderInput.None).Distinct().ToArray();
            },
            CurrentConnectionCheck(),
            sample =>
            {
                CC3DEncoderReadout[] readers;
                lock (_stateGate) readers = _encoderReadouts.Where(r => r.Input == sample.Input).ToArray();
                foreach (var reader in readers) reader.Publish(sample);
            },
            ex => HardwareRuntimeLog.Write("CC3D.Service.EncoderObserveFailed", exception: ex));
    }

    public void Initialize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>Connects to the first CC3D board present, or to the stand-in board when none is.</summary>
    public bool ConnectAndAuthenticate(int timeoutMs = 3000)
    {
        var paths = SOLROVIADeviceEnumerator.FindDevicePaths();
        string path = paths.Count > 0 ? paths[0] : CC3DStandInBoard.DevicePath;
        using var timeout = new CancellationTokenSource(Math.Max(1, timeoutMs));
        try
        {
            return Task.Run(() => ReInitDeviceAsync(path, true, timeout.Token)).GetAwaiter().GetResult() && IsAuthenticated;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Arrival opens path (a no-op when that path is already open and live); removal, or an arrival
    /// without a path, closes the connection. A removal naming another path while the opened
    /// device is still present is ignored.
    /// </summary>
    public async Task<bool> ReInitDeviceAsync(string devicePath, bool isArrival, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string? opened;
            lock (_stateGate) opened = _openedDevicePath;
            if (!isArrival && !string.IsNullOrEmpty(devicePath) && opened is not null &&
                !string.Equals(devicePath, opened, StringComparison.OrdinalIgnoreCase))
            {
                bool stillPresent = false;
                try { stillPresent = SOLROVIADeviceEnumerator.FindDevicePaths().Any(p => string.Equals(p, opened, StringComparison.OrdinalIgnoreCase)); }
                catch (Exception) { }
                if (stillPresent) return true;
            }
            if (!isArrival || string.IsNullOrEmpty(devicePath))
            {
                CloseCore();
                return false;
            }
            if (IsConnectedLive && string.Equals(opened, devicePath, StringComparison.OrdinalIgnoreCase))
                return true;
            CloseCore();
            return await OpenCoreAsync(devicePath, ct).ConfigureAwait(false);
        }
        finally { _connectionGate.Release(); }
    }

    private async Task<bool> OpenCoreAsync(string devicePath, CancellationToken ct)
    {
        var transport = _transportFactory() ?? throw new InvalidOperationException("CC3D transport factory returned null.");
        try
        {
            if (!await transport.OpenAsync(devicePath, ct).ConfigureAwait(false))
            {
                transport.Dispose();
                return false;
            }
            // Only the main firmware is a usable board; Boot answers a different identity.
            var identity = CC3DFirmwareUpdateProtocol.ParseIdentity(
                await ExchangeAsync(transport, CC3DFirmwareUpdateProtocol.EncodeUniversalIdentityProbe(), ct).ConfigureAwait(false));
            if (identity.Runtime != CC3DFirmwareRuntimeKind.MainFirmware)
                throw new InvalidOperationException($"The CC3D device runs {identity.Runtime}, not the main firmware.");
            var auth = CC3DFirmwareUpdateProtocol.ParseAuthentication(
                await ExchangeAsync(transport, CC3DFirmwareUpdateProtocol.EncodeAuthenticationQuery(), ct).ConfigureAwait(false));
            bool authenticated = auth.RawVerdict == CC3DAuthVerdict.Pass && auth.ControlAllowed;
            if (!authenticated)
            {
                // A board whose authentication does not pass is not admitted.
                HardwareRuntimeLog.Write("CC3D.Service.AuthenticationRefused", $"{devicePath}; authentication={auth.RawVerdict}; allowed={auth.ControlAllowed}");
                transport.Dispose();
                return false;
            }
            var summary = await ReadSummaryAsync(transport, ct).ConfigureAwait(false);
            ushort inputs = await ReadInputsAsync(transport, ct).ConfigureAwait(false);
            lock (_stateGate)
            {
                _summary = summary;
                _summaryValid = true;
                _transport = transport;
                _openedDevicePath = devicePath;
                _connected = true;
                _removed = false;
                _authenticated = authenticated;
                _alive = true;
                _inputs = inputs;
                _inputsValid = true;
                _gpioShadow = 0;
                _gpioValidMask = 0;
                _generation++;
            }
            DumpOnly = false;
            HardwareRuntimeLog.Write("CC3D.Service.Connected", $"{devicePath}; authentication={auth.RawVerdict}; allowed={auth.ControlAllowed}");
            RestartMonitor();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            HardwareRuntimeLog.Write("CC3D.Service.ConnectFailed", devicePath, exception: ex);
            try { transport.Dispose(); } catch { }
            return false;
        }
        catch
        {
            try { transport.Dispose(); } catch { }
            throw;
        }
    }

    private void CloseCore()
    {
        StopMonitor();
        ICC3DUsbTransport? transport;
        lock (_stateGate)
        {
            transport = _transport;
            bool changed = _transport is not null || _connected;
            _transport = null;
            _openedDevicePath = null;
            _connected = _authenticated = _alive = _inputsValid = _summaryValid = false;
            _removed = false;
            if (changed) _generation++;
        }
        DumpOnly = true;
        try { transport?.Dispose(); }
        catch (Exception ex) { HardwareRuntimeLog.Write("CC3D.Service.CloseFailed", exception: ex); }
    }

    public bool SetGpioOutput(int idx, bool on)
    {
        if (idx is < 0 or > 15) return false;
        ushort value;
        lock (_stateGate)
        {
            if (!_connected || _removed || !_authenticated) return false;
            int bit = 1 << idx;
            value = (ushort)(on ? _gpioShadow | bit : _gpioShadow & ~bit);
        }
        try
        {
            bool written = Task.Run(() => WriteOutputsAsync(value, CancellationToken.None)).GetAwaiter().GetResult();
            if (written)
                lock (_stateGate) { _gpioShadow = value; _gpioValidMask |= 1 << idx; }
            return written;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("CC3D.Service.OutputFailed", $"DO{idx}={on}", exception: ex);
            return false;
        }
    }

    private async Task<bool> WriteOutputsAsync(ushort value, CancellationToken ct)
    {
        await _connectionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ICC3DUsbTransport? transport;
            lock (_stateGate) transport = _connected && !_removed ? _transport : null;
            if (transport is null) return false;
            await transport.WriteEp2Async(CC3DFrameCodec.EncodeRequest(CC3DOpcode.WriteIo,
                new CC3DPayloadWriter().U16(value).ToArray()), ct).ConfigureAwait(false);
            return true;
        }
        finally { _connectionGate.Release(); }
    }

    public bool ReadDigitalInput(int bit)
    {
        if (bit is < 0 or > 15) return false;
        lock (_stateGate) return _inputsValid && (_inputs >> bit & 1) != 0;
    }

    public ushort ReadDigitalInputState()
    {
        lock (_stateGate) return _inputsValid ? _inputs : (ushort)0;
    }

    /// <summary>CC3D marking runs through the CC3D host; this service starts none.</summary>
    public Task<bool> StartProcessingAsync(double power, double speed, double frequency, List<LaserTrack> tracks, double? fieldSize, object? userConfig, int ackTimeoutMs = 3000)
        => NotThroughService("StartProcessing");

    public Task<bool> StartProcessingMultiGroupAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig, int ackTimeoutMs = 3000, bool runPostProcess = true)
        => NotThroughService("StartProcessingMultiGroup");

    public Task<bool> StartProcessingMultiGroupAsync(List<TELVIBEXPenGroup> groups, double? fieldSize, object? sessionConfig, int ackTimeoutMs, bool runPostProcess, bool deferMarkEndOutput)
        => NotThroughService("StartProcessingMultiGroup");

    public Task<bool> PulseDeferredMarkEndOutputAsync() => Task.FromResult(false);

    public void PauseProcessing() { }

    public void ResumeProcessing() { }

    public void StopProcessing() { }

    public void BeginContinuousMarking() { }

    public void EndContinuousMarking() { }

    public Task<bool> ParkGalvoToHomeAsync() => NotThroughService("ParkGalvoToHome");

    /// <summary>CC3D preview runs through the CC3D output; there is no built-in red light here.</summary>
    public bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim = true) => false;

    public bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim, bool loop) => false;

    public bool StartRedLight(IReadOnlyList<Pnt> outline, bool useMainLaserSim, bool loop, double speedMmPerSec) => false;

    public void StopRedLight() { }

    public void StopRedLightForMarking() { }

    public bool FireTestLaser(int freqKHz, double powerPct, double pulseWidthUs, double onTimeMs)
    {
        HardwareRuntimeLog.Write("CC3D.Service.TestLaserRefused", "The CC3D test laser runs through the CC3D executor.");
        return false;
    }

    private static Task<bool> NotThroughService(string operation)
    {
        HardwareRuntimeLog.Write("CC3D.Service.Refused", $"{operation}: CC3D output runs through the CC3D host.");
        return Task.FromResult(false);
    }

    /// <summary>Starts watching the configured inputs; the first sample is the baseline.</summary>
    public void StartPortMonitoring(PortMonitorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        lock (_stateGate)
        {
            _portConfig = config.DeepClone();
            _baseline = NewBaseline();
        }
        RestartMonitor();
    }

    public bool WaitForPortMonitorBaseline(int timeoutMs)
    {
        Task<bool> baseline;
        lock (_stateGate) baseline = _baseline.Task;
        return baseline.Wait(Math.Max(0, timeoutMs)) && baseline.Result;
    }

    public void StopPortMonitoring()
    {
        lock (_stateGate) _portConfig = null;
        RestartMonitor();
    }

    public void SetHeartbeat(bool enabled)
    {
        lock (_stateGate) _heartbeat = enabled;
        RestartMonitor();
    }

    private void RestartMonitor()
    {
        StopMonitor();
        PortMonitorConfig? config;
        lock (_stateGate)
        {
            if (!_connected || _disposed || (_portConfig is null && !_heartbeat)) return;
            config = _portConfig;
            _monitorStop = new CancellationTokenSource();
        }
        var stop = _monitorStop;
        int interval = config is null ? HeartbeatPollMilliseconds : Math.Max(MinimumPollMilliseconds, config.FilterTimeMs);
        _ = Task.Run(() => MonitorAsync(interval, stop.Token));
    }

    private void StopMonitor()
    {
        CancellationTokenSource? stop;
        lock (_stateGate) { stop = _monitorStop; _monitorStop = null; }
        if (stop is null) return;
        try { stop.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// One poll: reads the board status and inputs, marks the board alive and hands the inputs to
    /// Observe (the first sample is the baseline).
    /// </summary>
    private async Task PollOnceAsync(bool baseline, CancellationToken ct)
    {
        var (summary, inputs) = await ReadOnlyConnectionAsync(async token =>
        {
            ICC3DUsbTransport transport;
            lock (_stateGate) transport = _transport!;
            var status = await ReadSummaryAsync(transport, token).ConfigureAwait(false);
            return (status, await ReadInputsAsync(transport, token).ConfigureAwait(false));
        }, ct).ConfigureAwait(false);
        lock (_stateGate) { _alive = true; _summary = summary; _summaryValid = true; }
        Observe(inputs, baseline);
    }

    /// <summary>
    /// Polls the board status and inputs. A failed poll marks the board not alive; the inputs of
    /// each good poll are compared with the previous sample and raise the input events.
    /// </summary>
    private async Task MonitorAsync(int intervalMilliseconds, CancellationToken token)
    {
        bool first = true;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(first, token).ConfigureAwait(false);
                first = false;
                await ApplyIdleGuideAsync(force: false, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                lock (_stateGate) _alive = false;
                HardwareRuntimeLog.Write("CC3D.Service.PollFailed", exception: ex);
            }
            try { await Task.Delay(intervalMilliseconds, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Observe(ushort inputs, bool baseline)
    {
        ushort previous;
        PortMonitorConfig? config;
        bool readyBefore, readyAfter;
        TaskCompletionSource<bool> baselineSource;
        lock (_stateGate)
        {
            previous = _inputs;
            readyBefore = LaserReadyCore();
            _inputs = inputs;
            _inputsValid = true;
            readyAfter = LaserReadyCore();
            config = _portConfig;
            baselineSource = _baseline;
        }
        if (baseline)
        {
            baselineSource.TrySetResult(true);
            return;
        }
        if (previous == inputs) return;
        DigitalInputStateChanged?.Invoke(previous, inputs);
        if (readyBefore != readyAfter) LaserReadyStateChanged?.Invoke(readyAfter);
        if (config is null) return;
        if (Rising(config.StartMarkInput, previous, inputs)) ExternalStartMark?.Invoke();
        if (Rising(config.RedLightInput, previous, inputs)) ExternalStartRedLight?.Invoke();
        if (Rising(config.RedLightInput, inputs, previous)) ExternalStopRedLight?.Invoke();
        if (Rising(config.DoorInput, previous, inputs)) PortStatusChanged?.Invoke("Door open", HardwareEventLevel.Warning);
        for (int bit = 0; bit < 16; bit++)
        {
            ushort mask = (ushort)(1 << bit);
            bool stopHigh = (config.StopIoHighMask & mask) != 0 && (inputs & mask) != 0 && (previous & mask) == 0;
            bool stopLow = (config.StopIoLowMask & mask) != 0 && (inputs & mask) == 0 && (previous & mask) != 0;
            if (stopHigh || stopLow)
            {
                string? text = bit < config.StopIoMessages.Length ? config.StopIoMessages[bit] : null;
                PortStatusChanged?.Invoke(string.IsNullOrWhiteSpace(text) ? $"IN{bit} stop input" : text, HardwareEventLevel.Alarm);
            }
        }
    }

    private bool LaserReadyCore()
    {
        var ready = _portConfig?.LaserReadyInput;
        return ready?.PortIndex is null || (_inputsValid && IsActive(ready, _inputs));
    }

    private static bool IsActive(PortMonitorPortConfig? port, ushort inputs)
    {
        if (port?.PortIndex is not int index || index is < 0 or > 15) return false;
        return ((inputs >> index & 1) != 0) == port.ActiveHigh;
    }

    private static bool Rising(PortMonitorPortConfig? port, ushort before, ushort after) =>
        !IsActive(port, before) && IsActive(port, after);

    private static async Task<CC3DSummaryStatus> ReadSummaryAsync(ICC3DUsbTransport transport, CancellationToken ct)
    {
        byte[] reply = await ExchangeAsync(transport, CC3DListProtocol.QueryTaskStatus(), ct).ConfigureAwait(false);
        return CC3DListProtocol.DecodeTaskStatus(reply, reply.Length);
    }

    private static async Task<ushort> ReadInputsAsync(ICC3DUsbTransport transport, CancellationToken ct)
    {
        byte[] response = await ExchangeAsync(transport,
            CC3DFrameCodec.EncodeRequest(CC3DOpcode.ReadIo, new CC3DPayloadWriter().U16(0).ToArray()), ct).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
        // Only the low 16 bits of the 32-bit input snapshot are inputs.
        if (response.Length != 6 || payload.Length != 4)
            throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
        return (ushort)CC3DBigEndian.ReadUInt32(payload.Span);
    }

    private static async Task<byte[]> ExchangeAsync(ICC3DUsbTransport transport, byte[] request, CancellationToken ct)
    {
        var response = new byte[64];
        int read = transport is ICC3DPrequeuedUsbTransport exchange
            ? await exchange.ExchangeEp2Ep6Async(request, response, QueryTimeoutMilliseconds, ct).ConfigureAwait(false)
            : await transport.TransactEp6FirstAsync(request, response, 0, response.Length, QueryTimeoutMilliseconds, ct).ConfigureAwait(false);
        if (read <= 0) throw new TimeoutException($"No CC3D response for 0x{request[0]:X2}.");
        Array.Resize(ref response, Math.Min(read, response.Length));
        return response;
    }

    private static TaskCompletionSource<bool> NewBaseline() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose()
    {
        lock (_stateGate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        CloseCore();
    }
}
