/*
 * A dialog for operating an X/Y axis pair: it reads the position, jogs by a step, moves to an
 * absolute target, runs recovery and stores the current position as program zero, and it does all
 * hardware work through delegates passed to the constructor. Buttons and jog keys all lead into
 * ExecuteAsync, which runs one operation at a time; a non-null _cancellation is the busy state.
 * Stopping, whether by the Stop button, Escape, or closing the dialog while busy, goes through
 * RequestStop, which cancels that shared token source. The finally block of ExecuteAsync waits for
 * the cancel to finish, clears the busy state, reports failures and performs any deferred close.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>Operates the CC3D X/Y pair.</summary>
public partial class MechanicalXYControlDialog : Dialog
{
    /// <summary>
    /// Working copy of the settings, only ever replaced by a Snapshot. XAxis and YAxis are assigned
    /// by reference in Snapshot, so those two objects stay shared with the source.
    /// </summary>
    private TiledMarkingSettings _settings;
    /// <summary>
    /// Required read delegate; its result feeds the readouts and the program-zero read-back check.
    /// </summary>
    private readonly Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>> _read;
    /// <summary>
    /// Required relative move; the two doubles are the X and Y offsets in the same units as the
    /// Step box.
    /// </summary>
    private readonly Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>> _jog;
    private readonly Action? _openSettings;
    /// <summary>
    /// Optional absolute move; when null, MoveTo_Click does nothing and the button starts disabled.
    /// </summary>
    private readonly Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>>? _moveTo;
    private readonly Action<TiledMarkingSettings>? _saveSettings;
    private readonly Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>>? _recover;
    /// <summary>
    /// Evaluated again on every operation and every control refresh, so a change in hardware access
    /// takes effect without reopening the dialog.
    /// </summary>
    private readonly Func<bool> _hardwareAccessAllowed;
    /// <summary>
    /// Non-null exactly while an operation runs; IsBusy and every busy guard derive from it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Exception thrown by Cancel() in RequestStop; the finally block of ExecuteAsync reports it
    /// after the operation ends.
    /// </summary>
    private Exception? _cancellationFailure;
    /// <summary>
    /// Limits cancellation to one request per operation; ExecuteAsync resets it when an operation
    /// starts.
    /// </summary>
    private bool _stopRequested;
    private CC3DXYPosition? _lastPosition;
    private DateTime? _lastReadingTime;
    /// <summary>
    /// Set when a close is vetoed during an operation; ExecuteAsync closes at the end unless
    /// something failed.
    /// </summary>
    private bool _closeWhenIdle;
    /// <summary>
    /// Makes the automatic first read happen only once, even if Loaded is raised again.
    /// </summary>
    private bool _initialReadRequested;
    private string? _evidencePath;
    internal bool IsBusy => _cancellation is not null;
    internal bool IsClosePending => _closeWhenIdle;
    /// <summary>
    /// Completes only after RequestStop's Cancel() call has returned; ExecuteAsync awaits it before
    /// disposing the token source.
    /// </summary>
    private Task _cancellationDispatch = Task.CompletedTask;
    /// <summary>
    /// Task of the most recently started operation; it stays completed until the first one starts.
    /// </summary>
    internal Task CurrentOperation { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Navigation keys currently held down; a second KeyDown without a KeyUp counts as a repeat and
    /// does not start another jog.
    /// </summary>
    private readonly HashSet<Key> _heldJogKeys = [];

    internal MechanicalXYControlDialog(TiledMarkingSettings settings,
        Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>> read,
        Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>> jog,
        Action? openSettings = null,
        Func<TiledMarkingSettings, double, double, CancellationToken, Task<CC3DXYPosition>>? moveTo = null,
        Action<TiledMarkingSettings>? saveSettings = null,
        Func<TiledMarkingSettings, CancellationToken, Task<CC3DXYPosition>>? recover = null,
        Func<bool>? hardwareAccessAllowed = null)
    {
        // Snapshot copies the settings, so the caller's instance is not the object this dialog
        // later replaces or passes to the delegates.
        _settings = Snapshot(settings ?? throw new ArgumentNullException(nameof(settings)));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _jog = jog ?? throw new ArgumentNullException(nameof(jog));
        _openSettings = openSettings;
        _moveTo = moveTo;
        _saveSettings = saveSettings;
        _recover = recover;
        // The default is a lambda, so AppContext.HardwareAccessAllowed is read at each call rather
        // than once here.
        _hardwareAccessAllowed = hardwareAccessAllowed ?? (() => AppContext.HardwareAccessAllowed);
        InitializeComponent();
        // Placeholders remain until the first successful read calls ShowPosition.
        XPosition.Text = YPosition.Text = XYControlText.T("NotRead");
        XEncoderPosition.Text = YEncoderPosition.Text = XYControlText.T("NotRead");
        XEncoder.Text = YEncoder.Text = XYControlText.F("Encoder", XYControlText.T("NotRead"));
        ReadTimestamp.Text = XYControlText.T("NoReading");
        InPositionReadout.Text = XYControlText.F("InPosition", Signal(null), Signal(null));
        SettingsButton.IsEnabled = _openSettings is not null;
        RecoverButton.IsEnabled = _recover is not null;
        MoveToButton.IsEnabled = _moveTo is not null;
        SetProgramZeroButton.IsEnabled = _saveSettings is not null;
        // Ten entries P0 to P9; LoadPreset_Click rejects any index outside this same range.
        for (int index = 0; index < 10; index++)
            PresetChoice.Items.Add("P" + index);
        PresetChoice.SelectedIndex = 0;
        UpdateSpeedRange();
        Closing += OnClosing;
        PreviewKeyDown += OnPreviewKeyDown;
        // Releasing a key frees it for the next jog.
        PreviewKeyUp += (_, eventArgs) => _heldJogKeys.Remove(eventArgs.Key);
        // Keys released while another window has focus never raise KeyUp here, so deactivation
        // forgets them all.
        Deactivated += (_, _) => _heldJogKeys.Clear();
        Loaded += OnLoaded;
        // Applies the hardware gate and the optional delegates to the initial enabled state,
        // overriding some of the values set above.
        SetControlsBusy(false);
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Loaded can be raised more than once, but only the first time starts the automatic read.
        if (_initialReadRequested)
            return;
        _initialReadRequested = true;
        MotionScroll.ScrollToTop();
        if (!IsBusy)
            CurrentOperation = ExecuteAsync(false, 0, 0);
    }

    /// <summary>
    /// Field-by-field copy; null sub-objects become fresh defaults, so code reading
    /// _settings.Positioning or the axes needs no null checks.
    /// </summary>
    internal static TiledMarkingSettings Snapshot(TiledMarkingSettings source) => new()
    {
        Version = source.Version,
        Split = source.Split?.Clone() ?? new TiledMarkingConfig(),
        WorkpieceWidthMm = source.WorkpieceWidthMm,
        WorkpieceHeightMm = source.WorkpieceHeightMm,
        UseArtworkBounds = source.UseArtworkBounds,
        GantryMovesHead = source.GantryMovesHead,
        DeviceSetupSignature = source.DeviceSetupSignature,
        GuidedSetupRequired = source.GuidedSetupRequired,
        ManualTileSize = source.ManualTileSize,
        UseLensFieldByDefault = source.UseLensFieldByDefault,
        XAxis = source.XAxis ?? new(),
        YAxis = source.YAxis ?? new(),
        JogReverseX = source.JogReverseX,
        JogReverseY = source.JogReverseY,
        MaximumMoveTimeoutMilliseconds = source.MaximumMoveTimeoutMilliseconds,
        Positioning = source.Positioning?.Clone() ?? new MechanicalXYPositioningSettings(),
        XReference = source.XReference?.Clone() ?? new MechanicalXYReferenceParameters(),
        YReference = source.YReference?.Clone() ?? new MechanicalXYReferenceParameters(),
        RuntimeSpeedPercent = source.RuntimeSpeedPercent,
        SettleMilliseconds = source.SettleMilliseconds,
        RequireExternalInPosition = source.RequireExternalInPosition,
        RequireEncoderFeedback = source.RequireEncoderFeedback
    };

    internal void ApplySettings(TiledMarkingSettings settings)
    {
        // Settings cannot be swapped during an operation, because a program-zero save replaces
        // _settings when it completes.
        if (IsBusy)
            throw new InvalidOperationException(XYControlText.T("Busy"));
        _settings = Snapshot(settings ?? throw new ArgumentNullException(nameof(settings)));
        UpdateSpeedRange();
        // Redraws the last reading with the new scale and origin instead of waiting for a new
        // read.
        if (_lastPosition is { } position)
            ShowPosition(position);
    }

    private void UpdateSpeedRange()
    {
        SpeedRange.Text = XYControlText.F(
            "SpeedRange",
            _settings.Positioning.MinimumSpeedPercent,
            _settings.Positioning.MaximumSpeedPercent);
        // Encoder feedback takes priority over the external in-position signal; with neither
        // required, completion is judged by pulses.
        CompletionMode.Text = XYControlText.T(_settings.RequireEncoderFeedback
            ? "EncoderCompletion" : _settings.RequireExternalInPosition ? "ExternalCompletion" : "PulseCompletion");
    }

    internal void UpdateHardwarePosition(CC3DXYPosition position)
    {
        // Calls from a worker thread are posted to the UI thread and return at once, so the update
        // happens later and asynchronously.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateHardwarePosition(position));
            return;
        }
        _lastPosition = position;
        _lastReadingTime = DateTime.Now;
        // Undoes the dimming applied by MarkReadingStale.
        PositionReadouts.Opacity = 1.0;
        ShowPosition(position);
        ReadTimestamp.Text = XYControlText.F("ReadAt", _lastReadingTime.Value.ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture));
    }

    private void ShowPosition(CC3DXYPosition position)
    {
        // Displayed millimetres are relative to the program origin, so after a program zero the
        // current spot reads 0.
        XPosition.Text = Millimeters(_settings.XAxis, position.XPulses, _settings.Positioning.ProgramOriginX);
        YPosition.Text = Millimeters(_settings.YAxis, position.YPulses, _settings.Positioning.ProgramOriginY);
        XEncoder.Text = XYControlText.F("Encoder", Counts(position.XEncoderCounts));
        YEncoder.Text = XYControlText.F("Encoder", Counts(position.YEncoderCounts));
        XEncoderPosition.Text = EncoderMillimeters(_settings.XAxis, position.XEncoderCounts);
        YEncoderPosition.Text = EncoderMillimeters(_settings.YAxis, position.YEncoderCounts);
        XEncoderPosition.ToolTip = EncoderDetails(_settings.XAxis, position.XEncoderCounts);
        YEncoderPosition.ToolTip = EncoderDetails(_settings.YAxis, position.YEncoderCounts);
        InPositionReadout.Text = XYControlText.F(
            "InPosition",
            Signal(position.XInPosition),
            Signal(position.YInPosition));
        XPosition.ToolTip = XYControlText.F("PulseCounts", position.XPulses);
        YPosition.ToolTip = XYControlText.F("PulseCounts", position.YPulses);
    }

    private static string Counts(int? counts)
        => (counts?.ToString(CultureInfo.CurrentCulture)) ?? XYControlText.T("NotRead");

    private static string Signal(bool? signal) => XYControlText.T(signal switch
    {
        true => "Arrived",
        false => "NotArrived",
        null => "NotRead"
    });

    /// <summary>
    /// With ToMillimeters giving 12.5 and a program origin of 2.5, the readout is 10.000000 in the
    /// current culture; a non-positive or non-finite scale shows Uncalibrated.
    /// </summary>
    private static string Millimeters(CC3DXYAxisSettings axis, int pulses, double programOrigin)
    {
        if (!double.IsFinite(axis.PulsesPerMm) || axis.PulsesPerMm <= 0)
            return XYControlText.T("Uncalibrated");
        double millimeters = axis.ToMillimeters(pulses) - programOrigin;
        return double.IsFinite(millimeters) ? FormatPosition(millimeters) : XYControlText.T("Uncalibrated");
    }

    private static string EncoderMillimeters(CC3DXYAxisSettings axis, int? counts)
    {
        // A missing count means the controller reported no encoder value, which is different from
        // a missing scale.
        if (counts is null)
            return XYControlText.T("NotRead");
        if (!double.IsFinite(axis.EncoderCountsPerMm) || axis.EncoderCountsPerMm <= 0)
            return XYControlText.T("EncoderScaleMissing");
        // Example: 2000 counts at 1000 counts per mm with EncoderReverse set gives -2.000000. No
        // program origin is subtracted here, unlike the pulse readout.
        double millimeters = counts.Value / axis.EncoderCountsPerMm * (axis.EncoderReverse ? -1 : 1);
        return double.IsFinite(millimeters) ? FormatPosition(millimeters) : XYControlText.T("EncoderScaleMissing");
    }

    private static string FormatPosition(double millimeters)
    {
        // Magnitudes below half of the last shown digit are forced to 0, so tiny negative noise is
        // not shown as -0.000000.
        double normalized = Math.Abs(millimeters) < 0.0000005 ? 0 : millimeters;
        return normalized.ToString("0.000000", CultureInfo.CurrentCulture);
    }

    private static string EncoderDetails(CC3DXYAxisSettings axis, int? counts)
        => counts is null
            ? XYControlText.T("EncoderSignalHint")
            : axis.EncoderCountsPerMm.ToString("G", CultureInfo.CurrentCulture) + " / mm";

    /// <summary>
    /// Keeps the old numbers visible but dims them and labels the time as the last reading, so the
    /// operator can tell they are no longer current.
    /// </summary>
    private void MarkReadingStale()
    {
        PositionReadouts.Opacity = .55;
        ReadTimestamp.Text = _lastReadingTime is null ? XYControlText.T("NoReading")
            : XYControlText.F("LastReading", _lastReadingTime.Value.ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture));
    }

    private void Preset_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (IsBusy)
            return;
        // The preset button's Tag holds an invariant-culture number; it is written back in the
        // current culture, which ParseStep tries first.
        double step = double.Parse((string)((Button)sender).Tag, CultureInfo.InvariantCulture);
        Step.Text = step.ToString(CultureInfo.CurrentCulture);
    }

    private void Read_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!IsBusy)
            CurrentOperation = ExecuteAsync(false, 0, 0);
    }

    private void Recover_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!IsBusy && _recover is not null)
            CurrentOperation = ExecuteAsync(false, 0, 0, recover: true);
    }

    private void Jog_Click(object sender, RoutedEventArgs eventArgs)
    {
        BeginJog((string)((Button)sender).Tag);
    }

    private void BeginJog(string direction)
    {
        if (IsBusy)
            return;
        try
        {
            double step = ParseStep(Step.Text);
            // Directions are matched by substring, so "X+Y-" with a step of 0.5 gives dx 0.5 and
            // dy -0.5. A string with no axis returns without starting anything.
            double dx = direction.Contains("X-") ? -step : direction.Contains("X+") ? step : 0;
            double dy = direction.Contains("Y-") ? -step : direction.Contains("Y+") ? step : 0;
            if (dx == 0 && dy == 0)
                return;
            CurrentOperation = ExecuteAsync(true, dx, dy);
        }
        catch (Exception error)
        {
            // Parse errors appear in the status line instead of escaping the click handler.
            SetFailure(error);
        }
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so both "0,1" under a comma
    /// culture and "0.1" are accepted. Zero, negative, NaN and infinite steps throw StepError.
    /// </summary>
    internal static double ParseStep(string? text)
    {
        if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double step)
             && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out step))
            || !double.IsFinite(step) || step <= 0)
            throw new ArgumentException(XYControlText.T("StepError"));
        return step;
    }

    private void LoadPreset_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (IsBusy)
            return;
        try
        {
            int index = PresetChoice.SelectedIndex;
            // The range matches the ten entries added to PresetChoice in the constructor.
            if (index is < 0 or >= 10)
                throw new ArgumentException(XYControlText.T("PresetInvalid"));
            MechanicalXYPositionPreset preset = _settings.Positioning.Presets[index];
            // Loading a preset only fills the target boxes; the move waits for MoveTo.
            TargetX.Text = preset.X.ToString("G", CultureInfo.CurrentCulture);
            TargetY.Text = preset.Y.ToString("G", CultureInfo.CurrentCulture);
        }
        catch (Exception error)
        {
            SetFailure(error);
        }
    }

    private void MoveTo_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (IsBusy || _moveTo is null)
            return;
        try
        {
            double x = TiledMarkingDialog.ParseNumber(TargetX.Text, XYControlText.T("TargetX"));
            double y = TiledMarkingDialog.ParseNumber(TargetY.Text, XYControlText.T("TargetY"));
            // With absolute set, dx and dy carry the target coordinates rather than offsets.
            CurrentOperation = ExecuteAsync(true, x, y, true);
        }
        catch (Exception error)
        {
            SetFailure(error);
        }
    }

    private void SetProgramZero_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!IsBusy && _saveSettings is not null)
            CurrentOperation = ExecuteAsync(false, 0, 0, setZero: true);
    }

    private async Task ExecuteAsync(bool moving, double dx, double dy, bool absolute = false, bool setZero = false, bool recover = false)
    {
        if (IsBusy)
            return;
        // Without hardware access nothing runs: earlier errors are cleared, the readings are
        // marked stale, and the controls are left idle with a disabled notice.
        if (!_hardwareAccessAllowed())
        {
            MarkReadingStale();
            UpdateEvidencePath(null);
            ErrorText.Text = "";
            ErrorDetails.IsExpanded = false;
            ErrorDetails.Visibility = Visibility.Collapsed;
            SetStatus(XYControlText.T("HardwareDisabled"));
            SetControlsBusy(false);
            return;
        }
        // Kept in a local so the finally block disposes this source even after the field has been
        // cleared.
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        _stopRequested = false;
        _cancellationFailure = null;
        // Resets the dispatch barrier so a finished stop from an earlier run is not awaited again.
        _cancellationDispatch = Task.CompletedTask;
        Exception? operationError = null;
        bool canceled = false;
        SetControlsBusy(true);
        UpdateEvidencePath(null);
        ErrorDetails.Visibility = Visibility.Collapsed;
        ErrorText.Text = "";
        SetStatus(XYControlText.T(recover ? "Recovering" : moving ? "Moving" : "Reading"));
        try
        {
            // Each operation works on its own copy, so the speed override and the new origin reach
            // _settings only after a successful save.
            var settings = Snapshot(_settings);
            if (moving)
            {
                // The speed override applies to jogs and absolute moves; reads, recovery and
                // program zero use the configured speed.
                double percent = TiledMarkingDialog.ParseNumber(SpeedPercent.Text, XYControlText.T("SpeedPercent"));
                settings = MechanicalXYSpeedOverride.Apply(settings, percent);
            }
            // Priority of operations: recovery, then absolute move, then jog, then read.
            CC3DXYPosition position = recover
                ? await _recover!(settings, _cancellation.Token)
                : moving
                    ? absolute
                        ? await _moveTo!(settings, dx, dy, _cancellation.Token)
                        : await _jog(settings, dx, dy, _cancellation.Token)
                    : await _read(settings, _cancellation.Token);
            if (setZero)
            {
                // After a short pause a second read must agree with the first before an origin is
                // stored. Both motor statuses must be 0, pulse counts must be identical, feedback
                // must match and both scales must be positive and finite.
                await Task.Delay(100, _cancellation.Token);
                var readBack = await _read(settings, _cancellation.Token);
                if (position.MotorStatus != 0 || readBack.MotorStatus != 0 || position.XPulses != readBack.XPulses
                    || position.YPulses != readBack.YPulses
                    || !TiledMarkingDatum.FeedbackMatches(settings, position, readBack)
                    || !double.IsFinite(settings.XAxis.PulsesPerMm) || !double.IsFinite(settings.YAxis.PulsesPerMm)
                    || settings.XAxis.PulsesPerMm <= 0 || settings.YAxis.PulsesPerMm <= 0)
                    throw new InvalidOperationException(XYControlText.T("ProgramZeroInvalid"));
                // The new origin is the read-back position in millimetres, so ShowPosition then
                // reports 0 on both axes.
                settings.Positioning.ProgramOriginX = settings.XAxis.ToMillimeters(readBack.XPulses);
                settings.Positioning.ProgramOriginY = settings.YAxis.ToMillimeters(readBack.YPulses);
                settings.Positioning.Validate();
                // A stop requested during the read-back prevents the save.
                _cancellation.Token.ThrowIfCancellationRequested();
                _saveSettings!(settings);
                // Stores a fresh copy, so the instance handed to _saveSettings is never the
                // dialog's working copy.
                _settings = Snapshot(settings);
                position = readBack;
            }
            UpdateHardwarePosition(position);
            // An operation that returned normally after a stop request is still reported as
            // Cancelled.
            SetStatus(XYControlText.T(_cancellation.IsCancellationRequested
                ? "Cancelled" : recover ? "Recovered" : setZero ? "ProgramZeroSaved" : absolute
                ? "Positioned" : moving ? "Moved" : "ReadComplete"));
        }
        catch (OperationCanceledException error) when (_cancellation.IsCancellationRequested)
        {
            operationError = error;
            canceled = true;
            MarkReadingStale();
            // Stop or cleanup failures attached to the exception replace the plain Cancelled
            // message.
            if (HasOwnedFailure(error))
                SetFailure(error, expectedCancellation: true);
            else
                SetStatus(XYControlText.T("Cancelled"));
        }
        catch (Exception error)
        {
            operationError = error;
            // Controller faults that carry a position still update the readouts, mapped from
            // device coordinates through the positioning settings.
            if (CC3DXYControllerFault.TryGetDiagnosticPosition(error, out var diagnosticPosition))
                UpdateHardwarePosition(_settings.Positioning.MapFromDevice(diagnosticPosition));
            else
                MarkReadingStale();
            // The reading flag is true only for plain reads, which chooses the read-specific
            // messages in SetFailure.
            SetFailure(error, !moving && !setZero && !recover);
        }
        finally
        {
            // Waits until any Cancel() call in progress has returned, so the source is not
            // disposed while cancellation is still running.
            await _cancellationDispatch;
            _cancellation = null;
            cancellation.Dispose();
            SetControlsBusy(false);
            if (_cancellationFailure is not null)
            {
                string message = MechanicalZControlText.F(
                    "CancellationFailure",
                    OperatorErrorText.Format(_cancellationFailure));
                // With no error, or a plain cancel, the cancellation failure replaces the status;
                // otherwise it is appended below the existing message.
                Status.Text = operationError is null || canceled && !HasOwnedFailure(operationError)
                    ? message
                    : Status.Text + Environment.NewLine + message;
                Status.Foreground = Brushes.Firebrick;
                Status.ToolTip = Status.Text;
            }
            // Any unplanned failure cancels a pending close, so the operator can see the message.
            if (_cancellationFailure is not null || operationError is not null && (!canceled || HasOwnedFailure(operationError)))
                _closeWhenIdle = false;
            // Completes the close that OnClosing vetoed while the operation was running.
            if (_closeWhenIdle)
                Close();
        }
    }

    private void SetControlsBusy(bool busy)
    {
        bool hardwareAllowed = _hardwareAccessAllowed();
        // Motion inputs and reading need hardware access; Settings only needs the dialog to be
        // idle.
        MotionInputs.IsEnabled = !busy && hardwareAllowed;
        ReadButton.IsEnabled = !busy && hardwareAllowed;
        RecoverButton.IsEnabled = !busy && hardwareAllowed && _recover is not null;
        SettingsButton.IsEnabled = !busy && _openSettings is not null;
        // Stop is the only control enabled while busy.
        StopButton.IsEnabled = busy;
    }

    private void SetStatus(string text)
    {
        text = OperatorErrorText.ForDisplay(text);
        // Resets the colour left by an earlier failure.
        Status.Foreground = Brushes.DarkSlateGray;
        Status.Text = text;
        Status.ToolTip = text;
    }

    internal void UpdateEvidencePath(string? path)
    {
        // May be called from a worker thread, in which case the update is posted to the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateEvidencePath(path));
            return;
        }
        _evidencePath = path;
        EvidenceButton.ToolTip = null;
        // A null or blank path hides the evidence button.
        EvidenceButton.Visibility = string.IsNullOrWhiteSpace(path) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Evidence_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A stale path whose file no longer exists is ignored silently.
        if (string.IsNullOrWhiteSpace(_evidencePath) || !File.Exists(_evidencePath))
            return;
        // The path is passed as a single argument with no shell, so spaces in it need no quoting.
        Process.Start(new ProcessStartInfo("notepad.exe")
            { UseShellExecute = false, ArgumentList = { _evidencePath } });
    }

    /// <summary>
    /// Chooses one status message in this order: board unavailable (reads only), busy, read timeout
    /// (reads only, excluding USB transfer timeouts), read failed wrapping the axis message, or the
    /// plain axis message. Controller faults then replace it with their formatted text.
    /// </summary>
    private void SetFailure(Exception error, bool reading = false, bool expectedCancellation = false)
    {
        // The full exception is recorded even when the status shows only a short message.
        OperatorErrorText.RecordDiagnostic(error.ToString());
        if (error.Data["CC3D.XY.EvidencePath"] is string evidencePath)
            UpdateEvidencePath(evidencePath);
        Status.Foreground = Brushes.Firebrick;
        bool boardUnavailable = reading && error is InvalidOperationException
            && string.Equals(error.Message, TilingText.T("BoardError"), StringComparison.Ordinal);
        bool operationBusy = error is InvalidOperationException
            && (string.Equals(error.Message, TilingText.T("Busy"), StringComparison.Ordinal)
                || string.Equals(error.Message, XYControlText.T("Busy"), StringComparison.Ordinal));
        string message = TiledMarkingErrorText.ForAxis(error);
        bool transfer = reading
            && error is TimeoutException and not CC3DUsbTransferTimeoutException;
        Status.Text = boardUnavailable ? XYControlText.T("BoardUnavailable")
            : operationBusy ? XYControlText.T("Busy")
            : transfer ? XYControlText.T("ReadTimeout")
            : reading ? XYControlText.F("ReadFailed", message) : message;
        ErrorText.Text = "";
        if (CC3DXYControllerFault.FromException(error) is not null)
            Status.Text = OperatorErrorText.Format(error);
        // Stop and cleanup failures are recorded in full and listed under the main message, or on
        // their own when the main failure was an expected cancellation.
        var ownedFailures = OwnedFailures(error);
        if (ownedFailures.Count > 0)
        {
            System.Text.StringBuilder diagnostic = new(
                "Mechanical XY operation and owned cleanup failures:\n");
            diagnostic.Append(error);
            List<string> lines = [];
            foreach (var failure in ownedFailures)
            {
                diagnostic.Append('\n').Append(failure.Key).Append(": ").Append(failure.Exception);
                string key = failure.Key == "CC3D.XY.StopFailure"
                    ? "OwnedStopFailure" : "OwnedCleanupFailure";
                lines.Add(MechanicalZControlText.F(key,
                    OperatorErrorText.Format(failure.Exception)));
            }
            OperatorErrorText.RecordDiagnostic(diagnostic.ToString());
            string ownedMessage = string.Join(Environment.NewLine, lines);
            Status.Text = expectedCancellation ? ownedMessage
                : Status.Text + Environment.NewLine + ownedMessage;
        }
        Status.Text = OperatorErrorText.ForDisplay(Status.Text);
        Status.ToolTip = Status.Text;
        ErrorDetails.Visibility = Visibility.Collapsed;
        ErrorDetails.IsExpanded = false;
    }

    private static bool HasOwnedFailure(Exception error) => OwnedFailures(error).Count > 0;

    /// <summary>
    /// Walks the exception, its inner exception and every inner exception of an AggregateException,
    /// gathering exceptions stored under the two Data keys. The seen set stops cycles and repeated
    /// visits, and a key and exception pair is never added twice.
    /// </summary>
    private static List<(string Key, Exception Exception)> OwnedFailures(Exception error)
    {
        List<(string Key, Exception Exception)> result = [];
        HashSet<Exception> seen = [];
        void Collect(Exception? current)
        {
            if (current is null || !seen.Add(current))
                return;
            foreach (string key in new[] { "CC3D.XY.StopFailure",
                                            "CC3D.XY.CleanupFailure" })
            {
                if (current.Data[key] is Exception attached
                    && !result.Exists(item => item.Key == key && ReferenceEquals(item.Exception, attached)))
                    result.Add((key, attached));
            }
            if (current is AggregateException aggregate)
                foreach (Exception inner in aggregate.InnerExceptions)
                    Collect(inner);
            else
                Collect(current.InnerException);
        }
        Collect(error);
        return result;
    }

    private void Stop_Click(object sender, RoutedEventArgs eventArgs)
        => RequestStop();

    private void RequestStop()
    {
        // No operation running, or a stop already requested, means nothing is done.
        if (_cancellation is null || _stopRequested)
            return;
        _stopRequested = true;
        SetStatus(XYControlText.T("Stopping"));
        StopButton.IsEnabled = false;
        // Continuations run asynchronously, so completing the barrier inside finally never runs
        // the awaiting operation's finally block inline on this stack.
        var boundary = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cancellationDispatch = boundary.Task;
        var cancellation = _cancellation;
        try
        {
            // Token callbacks run inside Cancel() and may throw; the error is kept for
            // ExecuteAsync to report, not raised from the click.
            cancellation.Cancel();
        }
        catch (Exception error)
        {
            _cancellationFailure = error;
        }
        finally
        {
            // Set in finally, so ExecuteAsync is released even when Cancel() throws.
            boundary.TrySetResult();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (IsBusy)
            return;
        try
        {
            _openSettings?.Invoke();
        }
        catch (Exception error)
        {
            SetFailure(error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs eventArgs) => Close();

    /// <summary>
    /// Closing during an operation is vetoed and becomes a stop request followed by a deferred
    /// close.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        if (!IsBusy)
            return;
        eventArgs.Cancel = true;
        _closeWhenIdle = true;
        RequestStop();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Auto-repeat of Enter or Space is swallowed so a held key cannot keep triggering the
        // focused control.
        if (eventArgs.IsRepeat
            && (eventArgs.Key is Key.Enter or Key.Space))
            eventArgs.Handled = true;
        bool repeat = eventArgs.IsRepeat;
        // PageUp through Down covers all eight jog keys: PageUp, PageDown, End, Home and the
        // arrows.
        if (eventArgs.Key is >= Key.PageUp and <= Key.Down)
            repeat |= !_heldJogKeys.Add(eventArgs.Key);
        if (HandleJogKey(eventArgs.Key, repeat, Keyboard.Modifiers, IsActive,
            IsEditingFocus(Keyboard.FocusedElement as DependencyObject)))
            eventArgs.Handled = true;
        // F1 and F2 are always marked handled in this dialog.
        if (eventArgs.Key is Key.F1 or Key.F2)
            eventArgs.Handled = true;
    }

    private void KeyboardMode_Click(object sender, RoutedEventArgs eventArgs) => JogPad.Focus();

    internal bool HandleJogKey(Key key, bool repeat, ModifierKeys modifiers, bool active, bool editing)
    {
        // Keys pressed with a modifier, or while the dialog is inactive, are left to normal
        // handling.
        if (!active || modifiers != ModifierKeys.None)
            return false;
        // Escape stops a running operation even when keyboard jogging is off.
        if (key == Key.Escape && IsBusy)
        {
            RequestStop();
            return true;
        }
        // Jog keys act only in keyboard mode and never while an editing control has focus, so
        // arrows still work in text boxes and lists.
        if (KeyboardMode.IsChecked != true || editing)
            return false;
        string? direction = key switch
        {
            Key.Left => "X-",
            Key.Right => "X+",
            Key.Up => "Y+",
            Key.Down => "Y-",
            Key.Home => "X-Y+",
            Key.PageUp => "X+Y+",
            Key.End => "X-Y-",
            Key.PageDown => "X+Y-",
            _ => null
        };
        // Mapped keys are reported as handled even when a repeat or a busy state blocks the jog,
        // so they do not move focus.
        if (direction is not null && !repeat && !IsBusy)
            BeginJog(direction);
        return direction is not null;
    }

    /// <summary>
    /// Walks up from the focused element through visual parents, or logical parents for
    /// non-visuals. Any ancestor that is a text box, password box, selector or range control counts
    /// as editing.
    /// </summary>
    internal static bool IsEditingFocus(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox
                or System.Windows.Controls.Primitives.Selector or System.Windows.Controls.Primitives.RangeBase)
                return true;
            element = element is Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return false;
    }
}
