/*
 * Drives a single mechanical Z stage from a WPF dialog: it reads the position, jogs, moves to a
 * target, homes, and shows a live readout refreshed every 200 ms. When the stage runtime also
 * implements the program runtime, the dialog adds a program coordinate frame with a committed
 * zero, ten presets, a speed percent and per-board speed ranges. Every hardware command goes
 * through RunOperationAsync, which owns one CancellationTokenSource at a time. Its presence is the
 * busy flag that gates buttons, keys and closing. Stop, Escape and closing cancel cooperatively,
 * and a close requested while busy waits until the operation ends. On close, the text entries are
 * written back into the draft.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MechanicalZControlDialog : Dialog
{
    /// <summary>
    /// Set from the stage runtime by a type test in the constructor. When null, program zero,
    /// presets and both settings dialogs are disabled, and any speed other than 100 percent is
    /// rejected.
    /// </summary>
    private readonly IMechanicalZProgramRuntime? _programRuntime;
    private readonly MechanicalZProgramSession _programSession;
    /// <summary>
    /// Last coordinate reference obtained from hardware, a read or a zero commit. It is the first
    /// fallback when a live query fails.
    /// </summary>
    private MechanicalZCoordinateReference? _programReference;
    /// <summary>
    /// Exception type name plus message of the last program readout failure, so the 200 ms timer
    /// does not rewrite the same error each tick. It is reset on success.
    /// </summary>
    private string? _programReadoutFailureKey;
    private readonly MechanicalZSpeedRangeSession _speedRangeSession;
    /// <summary>
    /// Board key plus the four configured speeds. The speed range hint is rebuilt only when this
    /// key changes or a refresh is forced.
    /// </summary>
    private string? _speedRangeHintKey;
    private readonly IReliefMechanicalStageRuntime _runtime;
    private readonly ExtensionAxisConfig _config;
    private readonly Action? _openSettings;
    private readonly Func<bool> _hardwareAccessAllowed;
    private readonly MechanicalZControlDraft _draft;
    private readonly System.Windows.Threading.DispatcherTimer _readoutTimer;
    /// <summary>
    /// Up/Down keys currently held, so that a held key issues one jog. The set is cleared on
    /// deactivation because the key-up may arrive at another window.
    /// </summary>
    private readonly HashSet<Key> _heldKeys = [];
    /// <summary>
    /// Non-null exactly while an operation runs; IsBusy is derived from it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Exception thrown by Cancel in RequestStop. It is reported only after the operation has
    /// unwound.
    /// </summary>
    private Exception? _cancellationFailure;
    /// <summary>
    /// Completes when RequestStop's Cancel call has returned. RunOperationAsync awaits it before
    /// disposing the token source.
    /// </summary>
    private Task _cancellationDispatch = Task.CompletedTask;
    /// <summary>
    /// Makes a second stop request a no-op and turns the completion text into Stopped.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Set when a close arrives while busy. RunOperationAsync closes the dialog afterwards unless
    /// completion could not be shown.
    /// </summary>
    private bool _closeWhenIdle;
    /// <summary>
    /// Keeps the initial read to one, even if Loaded fires again after the window is reloaded.
    /// </summary>
    private bool _initialReadRequested;

    internal bool IsBusy => _cancellation is not null;

    internal bool IsClosePending => _closeWhenIdle;

    /// <summary>
    /// Latest task started by a command. It is replaced only when a new command starts, so callers
    /// can await the running operation.
    /// </summary>
    internal Task CurrentOperation { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Null optional arguments get defaults: the global hardware gate, and a fresh draft and
    /// sessions. Passing shared instances carries typed values, profiles and references across
    /// dialog instances.
    /// </summary>
    internal MechanicalZControlDialog(IReliefMechanicalStageRuntime runtime,
        ExtensionAxisConfig config,
        Action? openSettings = null,
        Func<bool>? hardwareAccessAllowed = null,
        MechanicalZControlDraft? draft = null,
        MechanicalZProgramSession? programSession = null,
        MechanicalZSpeedRangeSession? speedRangeSession = null) : base(null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _openSettings = openSettings;
        _hardwareAccessAllowed = hardwareAccessAllowed ?? (() => AppContext.HardwareAccessAllowed);
        _draft = draft ?? new MechanicalZControlDraft();
        // Non-null only if this same runtime object supports program coordinates.
        _programRuntime = runtime as IMechanicalZProgramRuntime;
        _programSession = programSession ?? new MechanicalZProgramSession();
        _speedRangeSession = speedRangeSession ?? new MechanicalZSpeedRangeSession();
        InitializeComponent();

        StepBox.Text = _draft.Step;
        TargetBox.Text = _draft.Target;
        InitializeProgramControls();
        // Background priority keeps readout ticks behind input and rendering work.
        _readoutTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
        _readoutTimer.Tick += (_, _) => UpdatePosition();
        // The handlers are static and cast the sender, so the lambdas capture nothing.
        Loaded += static (sender, _) =>
        {
            var dialog = (MechanicalZControlDialog)sender;
            dialog._readoutTimer.Start();
            if (!dialog._initialReadRequested)
            {
                dialog._initialReadRequested = true;
                // ExecuteAsync(false, 0, false) is a plain read with no motion.
                dialog.CurrentOperation = dialog.ExecuteAsync(false, 0, false);
            }
        };
        // The handler is removed on Closed so the static event no longer references the dialog.
        UserAccessRuntime.Changed += OnPermissionsChanged;
        Closed += static (sender, _) =>
        {
            var dialog = (MechanicalZControlDialog)sender;
            dialog._readoutTimer.Stop();
            UserAccessRuntime.Changed -= dialog.OnPermissionsChanged;
        };
        Closing += OnClosing;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += static (sender, e) =>
            ((MechanicalZControlDialog)sender)._heldKeys.Remove(e.Key);
        Deactivated += static (sender, _) => ((MechanicalZControlDialog)sender)._heldKeys.Clear();
        // Initial hint, readout and enable states are set before any operation has run.
        RefreshConfiguration();
        SetControlsBusy();
    }

    /// <summary>
    /// Recomputes the speed text from the configuration. For example, 1000 pulses per revolution,
    /// scale 1, 5 per revolution and RunSpeed 4000 give 200 per unit and a display of "20".
    /// </summary>
    internal void RefreshConfiguration()
    {
        var pulsesPerMillimetre = _config.PulsesPerRevolution * _config.ScaleCompensation / _config.LengthPerRevolution;
        // A zero length per revolution yields infinity and a zero scale yields 0. Both show a dash
        // instead of a speed.
        var approximateSpeed = double.IsFinite(pulsesPerMillimetre) && pulsesPerMillimetre > 0
            ? (_config.RunSpeed / pulsesPerMillimetre).ToString("0.###", CultureInfo.CurrentCulture)
            : "—";
        Speed.Text = MechanicalZControlText.F("ConfiguredSpeed", approximateSpeed);
        RefreshSpeedRangeHint(force: true);
        UpdatePosition();
    }

    private void InitializeProgramControls()
    {
        SpeedPercentBox.Text = _draft.SpeedPercent;
        // Presets are P0 to P9. A stored index outside 0–9 falls back to P0.
        for (var i = 0; i < 10; i++) PresetChoice.Items.Add("P" + i);
        PresetChoice.SelectedIndex = _draft.PresetIndex is >= 0 and < 10
            ? _draft.PresetIndex
            : 0;
    }

    private void UpdatePosition()
    {
        try
        {
            // GetPositionMm is called only while hardware access is allowed. A null result or a
            // non-finite value shows a dash.
            var position = _hardwareAccessAllowed() ? _runtime.GetPositionMm(_config) : null;
            Position.Text = position is { } value && double.IsFinite(value)
                ? value.ToString("0.000", CultureInfo.CurrentCulture)
                : "—";
            if (_hardwareAccessAllowed())
                UpdateProgramPosition(position);
            else
                ProgramPosition.Text = "—";
        }
        catch (Exception exception)
        {
            // Any readout failure blanks both readouts and goes to the status line.
            Position.Text = ProgramPosition.Text = "—";
            SetFailure(exception);
        }
    }

    /// <summary>
    /// Re-queries the coordinate reference on every tick so that a board change picks the matching
    /// profile, then converts the mechanical value into program units.
    /// </summary>
    private void UpdateProgramPosition(double? mechanical)
    {
        // Blanked first, so a missing runtime, a failure or a non-finite position leaves a dash.
        ProgramPosition.Text = "—";
        if (_programRuntime is null) return;
        try
        {
            _programReference = _programRuntime.GetCoordinateReference(_config);
            RefreshSpeedRangeHint(_programReference);
            var profile = _programSession.Select(_programReference);
            _programReadoutFailureKey = null;
            ReferenceHint.Text = MechanicalZControlText.F("ProgramReference", profile.DisplayName);
            if (mechanical is { } value && double.IsFinite(value))
                ProgramPosition.Text = profile.ToProgram(value).ToString("0.000", CultureInfo.CurrentCulture);
        }
        catch (Exception exception)
        {
            var key = exception.GetType().FullName + "|" + exception.Message;
            // A repeat of the same failure leaves the hint untouched, avoiding churn on each tick.
            if (_programReadoutFailureKey == key) return;
            ReferenceHint.Text = OperatorErrorText.Format(exception);
            _programReadoutFailureKey = key;
        }
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) CurrentOperation = ExecuteAsync(false, 0, false);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => BeginJog(1);
    private void Down_Click(object sender, RoutedEventArgs e) => BeginJog(-1);

    /// <summary>
    /// The sign comes only from the direction. For example, a step of -0.5 with Down gives -0.5 and
    /// with Up gives +0.5. Parse errors go to the status line.
    /// </summary>
    private void BeginJog(int direction)
    {
        if (IsBusy) return;
        try
        {
            var step = ReadNumber(StepBox.Text, "StepInvalid");
            // A zero step would issue a move of nothing, so it is rejected with the same message
            // as bad input.
            if (step == 0) throw new ArgumentException(MechanicalZControlText.T("StepInvalid"));
            CurrentOperation = ExecuteAsync(true, direction * Math.Abs(step), false);
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try
        {
            // absolute=true sends the typed target as a program value, or as a mechanical value
            // when no program runtime exists.
            CurrentOperation = ExecuteAsync(true, ReadNumber(TargetBox.Text, "TargetInvalid"), true);
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private void PhysicalHome_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        // Homing bypasses ExecuteAsync. A false result from HomeAsync becomes a failure, and
        // success shows the home-complete text unless a stop was requested.
        CurrentOperation = RunOperationAsync(
            Tr.T("ThreeD_Status_Homing"),
            async ct =>
            {
                if (!await _runtime.HomeAsync(_config, ct))
                    throw new InvalidOperationException(Tr.T("ThreeD_Status_HomeFailed"));
            },
            "ThreeD_Status_HomeComplete");
    }

    private static double ReadNumber(string raw, string errorKey)
    {
        // The invariant culture is tried first, so "1.5" always parses. "1,5" fails there without
        // thousands separators allowed and then parses under a comma-decimal culture. "NaN" and
        // infinity parse but are rejected.
        if ((!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
             !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) ||
            !double.IsFinite(value))
            throw new ArgumentException(MechanicalZControlText.T(errorKey));
        return value;
    }

    /// <summary>
    /// Wraps the request in RunOperationAsync with a Moving or Reading status. preset takes
    /// precedence over value when it is 0 or greater.
    /// </summary>
    private Task ExecuteAsync(bool moving, double value, bool absolute, bool setZero = false, int preset = -1)
    {
        return RunOperationAsync(
            MechanicalZControlText.T(moving ? "Moving" : "Reading"),
            ct => ExecuteRequestedOperationAsync(moving, value, absolute, setZero, preset, ct));
    }

    private async Task ExecuteRequestedOperationAsync(bool moving, double value, bool absolute,
        bool setZero, int preset, CancellationToken ct)
    {
        // Plain runtime path: only reads and moves are possible, and only at exactly 100 percent,
        // because this runtime takes no speed argument.
        if (_programRuntime is null)
        {
            if (setZero || preset >= 0)
                throw new NotSupportedException(MechanicalZControlText.T("ProgramRuntimeUnavailable"));
            if (!moving)
            {
                await _runtime.ReadPositionMmAsync(_config, ct);
            }
            else
            {
                if (ReadNumber(SpeedPercentBox.Text, "SpeedInvalid") != 100)
                    throw new NotSupportedException(MechanicalZControlText.T("ProgramRuntimeUnavailable"));
                if (absolute) await _runtime.MoveToMmAsync(_config, value, ct);
                else await _runtime.JogByMmAsync(_config, value, ct);
            }

            return;
        }

        if (!moving)
        {
            if (setZero)
            {
                // The runtime calls back with the commit. The callback is marshalled to the UI
                // thread because the session and _programReference are used there, and the
                // returned Task lets the runtime wait for it.
                await _programRuntime.CommitProgramZeroAsync(_config,
                    commit => Dispatcher.InvokeAsync(() =>
                    {
                        _programSession.CommitZero(commit);
                        _programReference = commit.Sample.Reference;
                    }, System.Windows.Threading.DispatcherPriority.Normal, ct).Task, ct);
            }
            else
            {
                var sample = await _programRuntime.ReadMechanicalPositionAsync(_config, ct);
                // A cancel during the read is honoured before anything is stored. A sample whose
                // board reference is no longer current is rejected rather than cached.
                ct.ThrowIfCancellationRequested();
                if (!_programRuntime.IsCoordinateReferenceCurrent(_config, sample.Reference))
                    throw new InvalidOperationException(MechanicalZControlText.T("ReferenceChanged"));
                _programReference = sample.Reference;
            }

            return;
        }

        var percent = ReadNumber(SpeedPercentBox.Text, "SpeedInvalid");
        // Zero or negative percent is rejected before the board's saved range is consulted by
        // ValidateRequest.
        if (percent <= 0) throw new ArgumentException(MechanicalZControlText.T("SpeedInvalid"));
        // The reference is fetched once and passed to the range check, the conversion and the
        // motion call, so all three refer to the same board.
        var reference = _programRuntime.GetCoordinateReference(_config);
        _speedRangeSession.Select(reference, _config).ValidateRequest(percent);
        if (absolute)
        {
            var profile = _programSession.Select(reference);
            // For preset moves the incoming value is 0 and ignored. The preset's program value is
            // converted to a mechanical target.
            var programValue = preset >= 0 ? profile.Preset(preset) : value;
            var mechanicalTarget = profile.ToMechanical(programValue);
            await _programRuntime.MoveToAtSpeedAsync(_config, mechanicalTarget, percent, reference, ct);
        }
        else
        {
            // Relative jogs pass the step through without profile conversion.
            await _programRuntime.JogAtSpeedAsync(_config, value, percent, reference, ct);
        }
    }

    private void SetProgramZero_Click(object sender, RoutedEventArgs e)
    {
        if (!IsBusy) CurrentOperation = ExecuteAsync(false, 0, false, true);
    }

    /// <summary>
    /// Lets the settings and preset buttons work with hardware absent. With access allowed, a
    /// failed live query is swallowed only when a cached reference exists, otherwise it propagates.
    /// With access denied, the live query is skipped.
    /// </summary>
    private MechanicalZCoordinateReference CurrentProgramReference()
    {
        if (_programRuntime is null)
            throw new NotSupportedException(MechanicalZControlText.T("ProgramRuntimeUnavailable"));
        if (_hardwareAccessAllowed())
        {
            try
            {
                _programReference = _programRuntime.GetCoordinateReference(_config);
            }
            catch when (_programReference is not null || _programSession.LastReference is not null ||
                        _speedRangeSession.LastReference is not null)
            {
                // Use an already established board identity while hardware is absent.
            }
        }

        // Fallback order: last live reference, then the program session's, then the speed range
        // session's.
        var reference = _programReference ?? _programSession.LastReference ?? _speedRangeSession.LastReference;
        return reference ?? throw new InvalidOperationException(MechanicalZControlText.T("ReferenceRequired"));
    }

    private MechanicalZProgramProfile CurrentProgramProfile() => _programSession.Select(CurrentProgramReference());

    private void LoadPreset_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try
        {
            // G17 keeps the full double precision, so the text reproduces the preset value when
            // parsed back.
            TargetBox.Text = CurrentProgramProfile().Preset(PresetChoice.SelectedIndex)
                .ToString("G17", CultureInfo.CurrentCulture);
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private void MovePreset_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        var index = PresetChoice.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected.
        if (index is < 0 or >= 10)
        {
            SetFailure(new ArgumentException(MechanicalZControlText.T("PresetUnset")));
            return;
        }

        CurrentOperation = ExecuteAsync(true, 0, true, false, index);
    }

    private void ProgramSettings_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try
        {
            var profile = CurrentProgramProfile();
            // The modal editor works on a draft. Saving stores the profile and refreshes the
            // readout so the new zero or units show at once.
            new MechanicalZProgramSettingsDialog(profile, _programSession.Draft(profile),
                edited =>
                {
                    _programSession.Save(edited);
                    UpdatePosition();
                }) { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private void SetProgramControlsBusy()
    {
        // The speed box and preset list need only idleness. The remaining program buttons also
        // need the program runtime.
        SpeedPercentBox.IsEnabled = PresetChoice.IsEnabled = !IsBusy;
        var runtimeAvailable = _programRuntime is not null;
        ProgramSettingsButton.IsEnabled = SpeedRangeSettingsButton.IsEnabled = !IsBusy && runtimeAvailable;
        SetProgramZeroButton.IsEnabled = LoadPresetButton.IsEnabled = MovePresetButton.IsEnabled =
            !IsBusy && runtimeAvailable;
    }

    private void RefreshSpeedRangeHint(MechanicalZCoordinateReference? reference = null, bool force = false)
    {
        // A null reference adds an empty board key, so "|4000|…" differs from a board-specific key
        // and forces a rebuild when a board first appears.
        reference ??= _programReference ?? _speedRangeSession.LastReference;
        var key = reference?.BoardKey + "|" +
                  _config.RunSpeed.ToString(CultureInfo.InvariantCulture) + "|" +
                  _config.StartSpeed.ToString(CultureInfo.InvariantCulture) + "|" +
                  _config.MinSpeed.ToString(CultureInfo.InvariantCulture) + "|" +
                  _config.MaxSpeed.ToString(CultureInfo.InvariantCulture);
        if (!force && _speedRangeHintKey == key) return;
        _speedRangeHintKey = key;
        try
        {
            var axis = MechanicalZSpeedOverride.Range(_config);
            var axisRangeText = MechanicalZControlText.F("SpeedRange", axis.Min, axis.Max);
            // With no board known, only the axis-derived range can be shown.
            if (reference is null)
            {
                SpeedRange.Text = axisRangeText;
                return;
            }

            var profile = _speedRangeSession.Select(reference, _config);
            // A board with a saved profile shows its percent range above the axis range; otherwise
            // a note that the range comes from the axis.
            SpeedRange.Text = _speedRangeSession.HasSavedProfile(reference.BoardKey)
                ? MechanicalZControlText.F("SavedSpeedRange", profile.MinimumPercent, profile.MaximumPercent) +
                  Environment.NewLine + axisRangeText
                : MechanicalZControlText.T("SpeedRangeFromAxis") + Environment.NewLine + axisRangeText;
        }
        catch (Exception exception)
        {
            SpeedRange.Text = MechanicalZSpeedRangeValidationException.Format(exception);
        }
    }

    private void SpeedRangeSettings_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try
        {
            // The reference may come from the cache, so ranges can be edited while hardware is
            // absent.
            var reference = CurrentProgramReference();
            var profile = _speedRangeSession.Select(reference, _config);
            var axis = MechanicalZSpeedOverride.Range(_config);
            new MechanicalZSpeedRangeDialog(profile, _speedRangeSession.Draft(profile), axis,
                edited =>
                {
                    _speedRangeSession.Save(edited);
                    RefreshSpeedRangeHint(reference, true);
                })
            { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private async Task RunOperationAsync(string runningStatus, Func<CancellationToken, Task> execute,
        string? completedStatusKey = null)
    {
        // Re-checked here because the Loaded handler and Home call this without their own busy
        // check.
        if (IsBusy) return;
        // With hardware disabled, nothing is started and no busy state is entered.
        if (!_hardwareAccessAllowed())
        {
            Position.Text = "—";
            Status.Text = XYControlText.T("HardwareDisabled");
            return;
        }

        // Per-operation state is reset before the controls lock, so stale stop or cancel errors
        // from a previous run do not leak.
        _cancellation = new CancellationTokenSource();
        _stopRequested = false;
        _cancellationFailure = null;
        _cancellationDispatch = Task.CompletedTask;
        Exception? operationFailure = null;
        var expectedCancellation = false;
        SetControlsBusy();
        Status.Text = runningStatus;
        try
        {
            await execute(_cancellation.Token);
            // A stop takes priority, then the caller's completion key, then Ready.
            Status.Text = !_stopRequested && completedStatusKey is not null
                ? Tr.T(completedStatusKey)
                : MechanicalZControlText.T(_stopRequested ? "Stopped" : "Ready");
        }
        catch (OperationCanceledException exception) when (_cancellation.IsCancellationRequested)
        {
            operationFailure = exception;
            expectedCancellation = true;
        }
        catch (Exception exception)
        {
            operationFailure = exception;
        }
        finally
        {
            // Waits until a concurrent Cancel call has returned before disposing the source.
            // Nulling it then clears IsBusy, so the refresh and re-enable that follow see the idle
            // state.
            await _cancellationDispatch;
            _cancellation.Dispose();
            _cancellation = null;
            UpdatePosition();
            SetControlsBusy();
            RefreshSpeedRangeHint(force: true);
            if (operationFailure is not null)
                Status.Text = MechanicalZSpeedRangeValidationException.Format(operationFailure,
                    expectedCancellation);
            // A Cancel error replaces the status, or is appended below an operation failure.
            if (_cancellationFailure is not null)
            {
                var cancellationStatus = MechanicalZControlText.F("CancellationFailure",
                    OperatorErrorText.Format(_cancellationFailure));
                Status.Text = operationFailure is null
                    ? cancellationStatus
                    : Status.Text + Environment.NewLine + cancellationStatus;
            }

            // A deferred close proceeds only after success or an expected cancellation with no
            // owned failure. For example, Escape during a move that then ends with a clean cancel
            // closes the dialog, while a Cancel that threw keeps it open with the message.
            var completionUnproven = _cancellationFailure is not null ||
                                      (operationFailure is not null &&
                                       (!expectedCancellation ||
                                        MechanicalZOperationFailure.HasOwnedFailure(operationFailure)));
            if (completionUnproven) _closeWhenIdle = false;
            if (_closeWhenIdle) Close();
        }
    }


    private void RequestStop()
    {
        if (!IsBusy || _stopRequested) return;
        _stopRequested = true;
        Status.Text = MechanicalZControlText.T("Stopping");
        // RunContinuationsAsynchronously stops the awaiting finally block from running inline
        // inside TrySetResult, which happens during this method.
        var dispatch = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cancellationDispatch = dispatch.Task;
        var cancellation = _cancellation!;
        try
        {
            // Cancel runs registered callbacks synchronously, and their exceptions surface here.
            cancellation.Cancel();
        }
        catch (Exception exception)
        {
            _cancellationFailure = exception;
        }
        finally
        {
            dispatch.TrySetResult();
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        RequestStop();
    }

    private void KeyboardMode_Click(object sender, RoutedEventArgs e)
    {
        JogPad.Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Auto-repeated Enter or Space is swallowed, so holding them does not click a focused
        // button again.
        if (e.IsRepeat && e.Key is Key.Enter or Key.Space)
            e.Handled = true;
        var repeated = e.IsRepeat;
        // Held jog keys issue a single command; auto-repeat never reissues a jog.
        if (e.Key is Key.Up or Key.Down) repeated |= !_heldKeys.Add(e.Key);
        if (HandleJogKey(e.Key, repeated, Keyboard.Modifiers, IsActive,
                MechanicalXYControlDialog.IsEditingFocus(Keyboard.FocusedElement as DependencyObject)))
            e.Handled = true;
        // F1 and F2 are always marked handled.
        if (e.Key is Key.F1 or Key.F2) e.Handled = true;
    }

    /// <summary>
    /// Escape with no modifiers stops a running operation or closes the idle dialog. Up/Down jog
    /// only in keyboard mode and outside text editing. They return true even when busy or repeated,
    /// so the arrow does not reach the focused control.
    /// </summary>
    internal bool HandleJogKey(Key key, bool repeat, ModifierKeys modifiers, bool active, bool editing)
    {
        // Any modifier, or an inactive window, leaves the key to normal handling.
        if (!active || modifiers != ModifierKeys.None) return false;
        if (key == Key.Escape)
        {
            if (IsBusy)
                RequestStop();
            else
                Close();
            return true;
        }

        if (!(KeyboardMode.IsChecked ?? false) || editing || key is not (Key.Up or Key.Down)) return false;
        if (!repeat && !IsBusy) BeginJog(key == Key.Up ? 1 : -1);
        return true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        // Permission is checked again at click time because it can change after the buttons were
        // enabled.
        if (!UserSession.HasPermission(UserPermission.MachineSettings))
        {
            Status.Text = Tr.T("UserAccess_NoPermission");
            return;
        }

        try
        {
            _openSettings?.Invoke();
        }
        catch (Exception exception)
        {
            SetFailure(exception);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The draft is saved on every close attempt, including ones that are cancelled. While busy,
    /// the close is cancelled, a stop is requested, and RunOperationAsync closes the dialog
    /// afterwards.
    /// </summary>
    private void OnClosing(object? _, CancelEventArgs e)
    {
        _draft.Step = StepBox.Text;
        _draft.Target = TargetBox.Text;
        _draft.SpeedPercent = SpeedPercentBox.Text;
        _draft.PresetIndex = PresetChoice.SelectedIndex;
        if (!IsBusy) return;
        // Cancellation is cooperative. Close the dialog only after its owned task finishes.
        e.Cancel = true;
        _closeWhenIdle = true;
        RequestStop();
    }

    private void SetFailure(Exception error) => Status.Text =
        MechanicalZSpeedRangeValidationException.Format(error);

    private void OnPermissionsChanged(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so updates are marshalled to the dispatcher
        // when needed.
        if (Dispatcher.CheckAccess())
        {
            SetControlsBusy();
            return;
        }

        Dispatcher.BeginInvoke(SetControlsBusy);
    }

    private void SetControlsBusy()
    {
        // Every command control is enabled only when idle; Stop is the inverse.
        ReadButton.IsEnabled = UpButton.IsEnabled = DownButton.IsEnabled = MoveButton.IsEnabled = !IsBusy;
        PhysicalHomeButton.IsEnabled = !IsBusy;
        StepBox.IsEnabled = TargetBox.IsEnabled = KeyboardMode.IsEnabled = !IsBusy;
        SettingsButton.IsEnabled = !IsBusy && _openSettings is not null &&
                                   UserSession.HasPermission(UserPermission.MachineSettings);
        StopButton.IsEnabled = IsBusy;
        SetProgramControlsBusy();
    }
}
