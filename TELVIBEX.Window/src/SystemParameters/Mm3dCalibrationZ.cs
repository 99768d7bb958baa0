/*
 * Adds a program-coordinate layer and ten persisted Z presets on top of an injected motion
 * interface. Every public operation goes through Run, which allows a single transaction at a time
 * and rejects any overlapping request. Each operation reads the machine state first, and Observe
 * turns machine millimetres into program millimetres by subtracting the program zero. Observe also
 * drops the program reference when the coordinate frame changes. Presets loaded from the JSON
 * profile stay blocked until SetProgramZeroAsync accepts them all or StorePresetAsync rewrites a
 * slot. StopAsync cancels the running transaction and asks the motion owner to stop.
 */
using System.IO;
using System.Text.Json;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Raw reading returned by the motion owner; Observe copies the nullable limit, home and
/// in-position flags through unchanged.
/// </summary>
internal sealed record Mm3dCalibrationZMachineState(double MachineMm, Mm3dCalibrationZCoordinateFrame Frame,
    bool? PositiveLimit = null, bool? Home = null, bool? NegativeLimit = null, bool? InPosition = null);

/// <summary>
/// Page-facing view of Z; ProgramMm is null whenever ProgramReferenceValid is false.
/// </summary>
internal sealed record Mm3dCalibrationZControlState(double MachineMm, double? ProgramMm, bool ProgramReferenceValid,
    bool ProgramZeroSet, bool? PositiveLimit, bool? Home, bool? NegativeLimit, bool? InPosition);

internal interface IMm3dCalibrationZControlMotion
{
    Task<Mm3dCalibrationZMachineState> ReadControlAsync(CancellationToken ct);
    Task<Mm3dCalibrationZMachineState> MoveToMachineAsync(double targetMm, double speedPercent,
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct);
    Task<Mm3dCalibrationZMachineState> JogControlAsync(double deltaMm, double speedPercent,
        Mm3dCalibrationZCoordinateFrame expectedFrame, CancellationToken ct);

    /// <summary>
    /// Implementations without a HomeControlAsync body throw here, after HomeAsync has already
    /// cleared the program reference.
    /// </summary>
    Task<Mm3dCalibrationZMachineState> HomeControlAsync(
        Mm3dCalibrationZCoordinateFrame expectedFrame,
        CancellationToken ct) => throw new NotSupportedException(
        "The Z motion owner does not support the documented Home handshake.");

    void InvalidateCalibrationAnchor();
    Task StopAsync();
}

// Thin page adapter. Preset profiles are explicitly program references: a
// reconnect, home or calibration change requires a fresh program zero or
// storing the presets again before they are accepted.
internal sealed class Mm3dCalibrationZControlSession
{
    private readonly IMm3dCalibrationZControlMotion _motion;
    private readonly string? _profilePath;
    /// <summary>
    /// Guards _active so StopAsync and Run's finally block never race on the current token source.
    /// </summary>
    private readonly object _sync = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Ten preset slots in program millimetres; null marks an empty slot.
    /// </summary>
    private readonly double?[] _presets = new double?[10];
    /// <summary>
    /// Parallel to _presets; a true entry blocks GoPresetAsync for that slot.
    /// </summary>
    private readonly bool[] _presetNeedsProgramZero = new bool[10];
    private readonly IReadOnlyList<double?> _readOnlyPresets;
    private CancellationTokenSource? _active;
    /// <summary>
    /// Last observed frame; it stays null until the first observation, so the first read never
    /// counts as a frame change.
    /// </summary>
    private Mm3dCalibrationZCoordinateFrame? _frame;
    /// <summary>
    /// Machine millimetre value that maps to program zero.
    /// </summary>
    private double _programZeroMm;
    /// <summary>
    /// Starts true with a zero of 0, so program mm equals machine mm until a frame change or a
    /// home.
    /// </summary>
    private bool _programReferenceValid = true;
    private bool _programZeroSet;

    internal Mm3dCalibrationZControlSession(IMm3dCalibrationZControlMotion motion, string? profilePath = null)
    {
        _motion = motion ?? throw new ArgumentNullException(nameof(motion));
        // The path is resolved once, at construction, against the current directory.
        _profilePath = string.IsNullOrWhiteSpace(profilePath)
            ? null
            : Path.GetFullPath(profilePath);
        _readOnlyPresets = Array.AsReadOnly(_presets);
        // Persisted P0-P9 profiles are program coordinates. They must be
        // re-established by a program zero or by storing them again after
        // loading.
        if (_profilePath != null && File.Exists(_profilePath))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<PresetProfile>(File.ReadAllText(_profilePath));
                // A null array also fails here, because null compared with 10 is unequal.
                if (profile is not { Version: 1 } || profile.ProgramMillimetres?.Length != 10)
                {
                    throw new InvalidDataException("Z 轴预置点文件格式无效。 / Invalid Z preset profile.");
                }
                foreach (double? value in profile.ProgramMillimetres)
                {
                    // Null entries are empty slots and are allowed; NaN and infinities reject the
                    // whole file.
                    if (value.HasValue && !double.IsFinite(value.Value))
                    {
                        throw new InvalidDataException(
                            "Z 轴预置点须为有限毫米数值。 / Z presets must be finite millimetres.");
                    }
                }

                // Copying only after every check passes means a bad file leaves all ten slots
                // empty.
                profile.ProgramMillimetres.CopyTo(_presets, 0);
                for (int i = 0; i < _presets.Length; i++)
                {
                    _presetNeedsProgramZero[i] = _presets[i].HasValue;
                }
            }
            catch (Exception ex) when (ex is IOException ||
                ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidDataException)
            {
                PresetLoadError = ex.Message;
            }
        }
    }

    internal IReadOnlyList<double?> Presets => _readOnlyPresets;
    internal bool IsBusy => _gate.CurrentCount == 0;
    internal Mm3dCalibrationZControlState? LastState { get; private set; }
    internal string? PresetLoadError { get; private set; }
    internal bool PresetNeedsProgramZero(int index)
    {
        CheckPreset(index);
        return _presetNeedsProgramZero[index];
    }

    /// <summary>
    /// The zero-timeout wait fails at once when the gate is taken, so callers get an exception
    /// rather than a queue.
    /// </summary>
    private async Task<T> Run<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        // Only one Z transaction at a time; a concurrent request is rejected
        // instead of being queued.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Z 轴操作仍在进行。 / Z operation is still running.");
        }

        // A linked source lets StopAsync cancel the transaction without cancelling the caller's
        // own token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            lock (_sync) _active = linked;
            linked.Token.ThrowIfCancellationRequested();
            return await action(linked.Token).ConfigureAwait(false);
        }
        finally
        {
            // _active is cleared before the gate is released, so a StopAsync arriving after
            // completion does nothing.
            lock (_sync) _active = null;
            _gate.Release();
        }
    }

    private Mm3dCalibrationZControlState Observe(Mm3dCalibrationZMachineState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The reading must be finite and come from a connected frame with an owner, or it is
        // refused.
        if (!double.IsFinite(state.MachineMm) || state.Frame?.Connection is not
            { Connected: true, Owner: not null })
        {
            throw new InvalidOperationException("未取得有效的 Z 轴位置。 / A valid Z position is unavailable.");
        }
        // The frame is compared with its own != operator; any difference resets the zero and
        // re-flags every stored preset.
        if (_frame is not null && _frame != state.Frame)
        {
            // A reconnect or real-time calibration rebinding creates a new
            // instrument owner. Old program marks/presets must be re-confirmed.
            _programReferenceValid = false;
            _programZeroSet = false;
            _programZeroMm = 0;
            for (int i = 0; i < _presets.Length; i++) _presetNeedsProgramZero[i] = _presets[i].HasValue;
        }
        _frame = state.Frame;
        // Example: zero 12.5 and machine 15.0 give program 2.5.
        double? program = _programReferenceValid
            ? state.MachineMm - _programZeroMm : null;
        if (program is double value && !double.IsFinite(value))
        {
            throw new InvalidOperationException("Z 程序坐标超出数值范围。");
        }
        return LastState = new(state.MachineMm, program, _programReferenceValid, _programZeroSet,
            state.PositiveLimit, state.Home, state.NegativeLimit, state.InPosition);
    }

    private async Task<Mm3dCalibrationZControlState> Read(CancellationToken ct)
    {
        Mm3dCalibrationZMachineState state = await _motion.ReadControlAsync(ct).ConfigureAwait(false);
        // Checking cancellation after the read keeps a stopped transaction from publishing new
        // state.
        ct.ThrowIfCancellationRequested();
        return Observe(state);
    }

    internal Task<Mm3dCalibrationZControlState> ReadAsync(CancellationToken ct = default) => Run(Read, ct);

    internal Task<Mm3dCalibrationZControlState> SetProgramZeroAsync(CancellationToken ct = default)
        => Run(async token =>
        {
            // Reading first means the zero is taken from a fresh, frame-checked position.
            var observed = await Read(token).ConfigureAwait(false);
            // Start a fresh program-coordinate session at the current Z
            // position and accept the stored P0-P9 presets in this frame.
            _motion.InvalidateCalibrationAnchor();
            _programZeroMm = observed.MachineMm;
            _programZeroSet = true;
            _programReferenceValid = true;
            Array.Clear(_presetNeedsProgramZero);
            // ProgramMm is 0 by definition, because the zero was just set to this machine
            // position.
            return LastState = observed with
            { ProgramMm = 0, ProgramZeroSet = true, ProgramReferenceValid = true };
        }, ct);

    private void RequireProgramReference()
    {
        if (!_programReferenceValid)
        {
            throw new InvalidOperationException(
                "Z 程序零点已因连接或毫米比例变化失效，请重新归零。 / Re-establish the Z program zero after a connection or scale change.");
        }
    }

    /// <summary>
    /// Converts a program target to a machine target. Example: program 5 with zero 12.5 gives
    /// machine 17.5.
    /// </summary>
    private async Task<Mm3dCalibrationZControlState> Move(double programMm, double speedPercent, CancellationToken ct)
    {
        if (!double.IsFinite(programMm)) throw new ArgumentOutOfRangeException(nameof(programMm));
        // The read runs before the reference check, so a frame change detected now blocks the
        // move.
        await Read(ct).ConfigureAwait(false);
        RequireProgramReference();
        double target = _programZeroMm + programMm;
        if (!double.IsFinite(target)) throw new ArgumentOutOfRangeException(nameof(programMm));
        Mm3dCalibrationZMachineState result =
            await _motion.MoveToMachineAsync(target, speedPercent, _frame!, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return Observe(result);
    }

    internal Task<Mm3dCalibrationZControlState> MoveToProgramAsync(
        double programMm, double speedPercent, CancellationToken ct = default)
        => Run(token => Move(programMm, speedPercent, token), ct);

    /// <summary>
    /// Jogging is relative, so it works without a valid program reference.
    /// </summary>
    internal Task<Mm3dCalibrationZControlState> JogAsync(
        double deltaMm, double speedPercent, CancellationToken ct = default)
        => Run(async token =>
        {
            if (!double.IsFinite(deltaMm)) throw new ArgumentOutOfRangeException(nameof(deltaMm));
            await Read(token).ConfigureAwait(false);
            Mm3dCalibrationZMachineState result =
                await _motion.JogControlAsync(deltaMm, speedPercent, _frame!, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return Observe(result);
        }, ct);

    internal Task<Mm3dCalibrationZControlState> HomeAsync(CancellationToken ct = default)
        => Run(async token =>
        {
            await Read(token).ConfigureAwait(false);
            // Home changes the Z zero. Drop the calibration anchor here,
            // immediately before the device command, so a later
            // failed/cancelled homing transaction cannot leave an old anchor
            // installed while no reestablished zero reference exists.
            _motion.InvalidateCalibrationAnchor();
            // Home establishes a physical zero but deliberately loses the
            // program reference. Persistent presets are no longer directly
            // selectable until a program zero is set or they are stored again.
            _programReferenceValid = false;
            _programZeroSet = false;
            _programZeroMm = 0;
            for (int i = 0; i < _presets.Length; i++) _presetNeedsProgramZero[i] = _presets[i].HasValue;
            // LastState is updated before the device command, so a failed home never leaves a
            // stale program position showing.
            if (LastState is not null)
            {
                LastState = LastState with
                {
                    ProgramMm = null,
                    ProgramReferenceValid = false,
                    ProgramZeroSet = false
                };
            }
            Mm3dCalibrationZMachineState result = await _motion.HomeControlAsync(
                _frame!, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return Observe(result);
        }, ct);

    private static void CheckPreset(int index)
    {
        if (index is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>
    /// The profile file is written before the live array changes, so a failed save leaves the
    /// in-memory presets as they were.
    /// </summary>
    internal Task<Mm3dCalibrationZControlState> StorePresetAsync(int index, CancellationToken ct = default)
        => Run(async token =>
        {
            CheckPreset(index);
            var observed = await Read(token).ConfigureAwait(false);
            RequireProgramReference();
            var next = (double?[])_presets.Clone();
            // ProgramMm is non-null here because RequireProgramReference has just passed.
            next[index] = observed.ProgramMm;
            Save(next);
            next.CopyTo(_presets, 0);
            _presetNeedsProgramZero[index] = false;
            // A successful save replaced the file, so any earlier load error is cleared.
            PresetLoadError = null;
            return observed;
        }, ct);

    /// <summary>
    /// Empty and unconfirmed slots are rejected before any device call; Move still checks the
    /// reference afterwards.
    /// </summary>
    internal Task<Mm3dCalibrationZControlState> GoPresetAsync(
        int index, double speedPercent, CancellationToken ct = default)
        => Run(async token =>
        {
            CheckPreset(index);
            if (!_presets[index].HasValue)
                throw new InvalidOperationException($"P{index} 尚未记录位置。 / P{index} has no recorded position.");
            if (_presetNeedsProgramZero[index])
            {
                throw new InvalidOperationException(
                    $"P{index} 是按程序坐标保存的点，请先归零建立本次程序参考，或重新记录此点。 / Establish this session's program zero before using stored P{index}.");
            }
            return await Move(_presets[index]!.Value, speedPercent, token).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Holding the lock keeps _active from being cleared and disposed between the check and Cancel.
    /// When idle, no stop is sent to the motion owner.
    /// </summary>
    internal Task StopAsync()
    {
        lock (_sync)
        {
            if (_active == null) return Task.CompletedTask;
            _active.Cancel();
            return _motion.StopAsync();
        }
    }

    private void Save(double?[] next)
    {
        // Without a profile path, presets live in memory only.
        if (_profilePath == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_profilePath)!);
        // The unique pending name stops concurrent sessions from colliding on the temporary file.
        string pending = _profilePath + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(new PresetProfile
            { ProgramMillimetres = next }));
            // Moving the finished file over the target means the profile is replaced as a whole.
            File.Move(pending, _profilePath, overwrite: true);
        }
        finally
        {
            // Deletes the pending file if the write or the move failed.
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    private sealed class PresetProfile
    {
        public double?[]? ProgramMillimetres { get; set; }
        /// <summary>
        /// Defaults to 1, so saved files pass the version check on load.
        /// </summary>
        public int Version { get; set; } = 1;
        public bool RequiresProgramReference { get; set; } = true;
    }
}
