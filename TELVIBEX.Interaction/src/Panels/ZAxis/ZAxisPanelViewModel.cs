/*
 * Drives a single Z axis from a WPF panel. Settings loaded from CoreContext local settings feed a
 * motion card and a ZAxisController, and the commands turn jog, absolute, preset-point and homing
 * requests into relative millimetre moves clamped to soft limits and travel. The card and the
 * controller both report positions through one shared setter on Position, which recomputes the
 * limit, home and target indicators. A 100 ms timer polls external inputs and hardware signals,
 * and a 500 ms timer writes config and panel state only when flags set by config changes or
 * SaveState are pending. Dispose stops both timers, flushes once more and detaches event handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.ZAxis;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ZAxis
{
    /// Z axis config persisted via CoreContext local settings; position and Home state kept on a light timer.
    public sealed class ZAxisPanelViewModel : BaseObject, IDisposable
    {
        /// <summary>
        /// These keys pair each LoadLocalSettings in the constructor with the matching
        /// SaveLocalSettings in _FlushPendingSaves; renaming one means stored data is no longer
        /// found.
        /// </summary>
        private const string _ZAxisConfigSettingsKey = "ZAxisConfig";
        private const string _ZAxisPanelStateSettingsKey = "ZAxisPanelState";

        private readonly ZAxisController _controller;
        private readonly ZAxisConfig _config;
        private readonly IZMotionCard _motionCard;
        /// <summary>
        /// Holds the input bindings set up in _RegisterExternalIo and is polled against the motion
        /// card on every _ioTimer tick.
        /// </summary>
        private readonly ExternalIoWatcher _ioWatcher = new();
        private readonly DispatcherTimer _ioTimer;
        private readonly DispatcherTimer _saveDebounceTimer;

        private bool _disposed;
        /// <summary>
        /// Dirty flags consumed by _FlushPendingSaves: config changes set the first and SaveState
        /// sets the second, so writes are batched to at most one per 500 ms tick.
        /// </summary>
        private bool _needSaveConfig;
        private bool _needSaveState;
        /// <summary>
        /// Re-entry guard: writing _config.SpeedPercent can raise config PropertyChanged, whose
        /// handler calls _EnsureSpeedPercentInRange again.
        /// </summary>
        private bool _isApplyingSpeedPercentConstraints = false;

        #region State Properties

        // Motor mechanical coordinate (0-based)
        private double _position;
        public double Position
        {
            get => _position;
            set
            {
                if (_position != value)
                {
                    _position = value;
                    // Indicators are recomputed synchronously before any notification, so bindings
                    // that refresh afterwards read flags that already match the new position.
                    _UpdateStatusIndicators(); // Recalculate states
                    
                    // When an Application dispatcher exists, notifications are queued with
                    // BeginInvoke and arrive after the setter returns, whichever thread set the
                    // value; otherwise they are raised inline.
                    if (Application.Current?.Dispatcher != null)
                    {
                        Application.Current.Dispatcher.BeginInvoke(() => {
                            RaisePropertyChanged(nameof(Position));
                            RaisePropertyChanged(nameof(UiPosition));   // UI Logical Position updates automatically
                            RaisePropertyChanged(nameof(IsPositiveLimit));
                            RaisePropertyChanged(nameof(IsNegativeLimit));
                            RaisePropertyChanged(nameof(IsHome));
                        });
                    }
                    else
                    {
                        RaisePropertyChanged(nameof(Position));
                        RaisePropertyChanged(nameof(UiPosition));
                        RaisePropertyChanged(nameof(IsPositiveLimit));
                        RaisePropertyChanged(nameof(IsNegativeLimit));
                        RaisePropertyChanged(nameof(IsHome));
                    }
                }
            }
        }

        // User visualization coordinate (UI Logical Coordinate)
        public double UiPosition => _position - _config.ProgramOrigin;

        /// <summary>Minimum UI speed (%) after clamping; 1% minimum, prevents 0% deadlock.</summary>
        private const double _UiMinSpeedPercent = 1;
        /// <summary>Maximum UI speed (%) after clamping; 200% maximum.</summary>
        private const double _UiMaxSpeedPercent = 200;

        public double MinSpeedPercent => _UiMinSpeedPercent;
        public double MaxSpeedPercent => _UiMaxSpeedPercent;

        /// <summary>
        /// Examples: 0 becomes 1, 250 becomes 200, 57.5 is unchanged. NaN fails both comparisons
        /// and is returned as is.
        /// </summary>
        private static double _ClampSpeedPercent(double value)
        {
            if (value < _UiMinSpeedPercent) return _UiMinSpeedPercent;
            if (value > _UiMaxSpeedPercent) return _UiMaxSpeedPercent;
            return value;
        }

        /// <summary>
        /// Clamps the stored config value directly without raising SpeedPercent; the constructor
        /// and _Config_PropertyChanged call it, and only the latter raises afterwards.
        /// </summary>
        private void _EnsureSpeedPercentInRange()
        {
            if (_isApplyingSpeedPercentConstraints) return;
            _isApplyingSpeedPercentConstraints = true;
            try
            {
                var clamped = _ClampSpeedPercent(_config.SpeedPercent);
                if (_config.SpeedPercent != clamped)
                    _config.SpeedPercent = clamped;
            }
            finally
            {
                _isApplyingSpeedPercentConstraints = false;
            }
        }

        public double SpeedPercent
        {
            get => _config.SpeedPercent;
            set
            {
                // Out-of-range input is clamped rather than rejected. For example, _IncreaseSpeed
                // at 200 computes 201, which clamps back to 200, equals the stored value, and
                // raises nothing.
                var clamped = _ClampSpeedPercent(value);
                if (_config.SpeedPercent != clamped)
                {
                    // Writing config also reaches _Config_PropertyChanged, which marks config for
                    // saving.
                    _config.SpeedPercent = clamped;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// No range check here: the value goes straight to config and is used as is by the jog
        /// commands, negated for MoveDown.
        /// </summary>
        public double JogStep
        {
            get => _config.JogStep;
            set
            {
                if (_config.JogStep != value)
                {
                    _config.JogStep = value;
                    RaisePropertyChanged();
                }
            }
        }

        private bool _isPositiveLimit;
        public bool IsPositiveLimit
        {
            get => _isPositiveLimit;
            set
            {
                if (_isPositiveLimit != value)
                {
                    _isPositiveLimit = value;
                    RaisePropertyChanged();
                }
            }
        }

        // Home state comes from the device home switch
        private bool _isHome;
        public bool IsHome
        {
            get => _isHome;
            set
            {
                if (_isHome != value)
                {
                    _isHome = value;
                    RaisePropertyChanged();
                }
            }
        }

        // Negative limit is distinguished by current value and device sensor
        private bool _isNegativeLimit;
        public bool IsNegativeLimit
        {
            get => _isNegativeLimit;
            set
            {
                if (_isNegativeLimit != value)
                {
                    _isNegativeLimit = value;
                    RaisePropertyChanged();
                }
            }
        }

        // Are we physically there?
        private bool _isTargetReached = true;
        public bool IsTargetReached
        {
            get => _isTargetReached;
            set
            {
                if (_isTargetReached != value)
                {
                    _isTargetReached = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Starts as the ready text and changes only on controller StateChanged, not on the poll
        /// timer.
        /// </summary>
        private string _statusText = Tr.T("ZAxis_StatusReady");
        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    RaisePropertyChanged();
                }
            }
        }

        private double _encoderPositionMm;
        /// Encoder position in logical millimeters.
        public double EncoderPositionMm
        {
            get => _encoderPositionMm;
            private set
            {
                if (_encoderPositionMm != value)
                {
                    _encoderPositionMm = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Index of a preset point in the config; GoToPPointCommand ignores anything outside 0–9.
        /// </summary>
        private int _selectedPPointIndex;
        public int SelectedPPointIndex
        {
            get => _selectedPPointIndex;
            set
            {
                if (_selectedPPointIndex != value)
                {
                    _selectedPPointIndex = value;
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        #region Public Commands

        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand HomeCommand { get; }
        public ICommand GoToOriginCommand { get; }
        public ICommand MoveToCommand { get; }
        public ICommand GoToPPointCommand { get; }
        public ICommand IncreaseSpeedCommand { get; }
        public ICommand DecreaseSpeedCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand StopCommand { get; }

        #endregion

        #region Construction

        public ZAxisPanelViewModel()
        {
            // Defaults are used when nothing is stored. The handler is attached before the clamp,
            // so a notification raised by the correction also reaches _Config_PropertyChanged.
            _config = CoreContext.Current.LoadLocalSettings<ZAxisConfig>(_ZAxisConfigSettingsKey) ?? new ZAxisConfig();
            _config.PropertyChanged += _Config_PropertyChanged;
            _EnsureSpeedPercentInRange();

            var state = CoreContext.Current.LoadLocalSettings<ZAxisPanelState>(_ZAxisPanelStateSettingsKey);
            if (state != null)
            {
                // The backing field is written instead of Position because the setter runs
                // _UpdateStatusIndicators, which reads _controller.IsBusy outside any try and
                // would throw before the controller exists.
                _position = state.PositionMm;
            }

            // One setter is shared by card and controller, so any reported position passes
            // Position's change check and indicator refresh.
            Action<double> setEncoderMm = p => Position = p;
            _motionCard = MotionCardHost.GetZMotionCard(_config, () => Position, setEncoderMm);
            _controller = new ZAxisController(_config, _motionCard, setEncoderMm);
            _controller.StateChanged += _Controller_StateChanged;

            // Jog commands pass the raw JogStep; sign inversion and clamping happen inside
            // _MoveRelative.
            MoveUpCommand = new RelayCommand(async () => await _MoveRelative(JogStep));
            MoveDownCommand = new RelayCommand(async () => await _MoveRelative(-JogStep));
            HomeCommand = new RelayCommand(async () => await _Home());
            // Does not move the axis: after confirmation it resets the origin at the current
            // Position.
            GoToOriginCommand = new RelayCommand(() => _SetCurrentAsZero());
            StopCommand = new RelayCommand(() => _controller.Cancel());

            MoveToCommand = new RelayCommand(async () =>
            {
                // The dialog opens at the logical position and current speed. A returned speed of
                // zero or less keeps SpeedPercent, and any other value goes through the clamping
                // setter.
                var dlg = new ZAxisMoveToDialog(UiPosition, SpeedPercent)
                {
                    Owner = Application.Current.MainWindow
                };
                if (dlg.ShowDialog() == true)
                {
                    var val = dlg.TargetValue;
                    if (dlg.SpeedPercent > 0)
                    {
                        SpeedPercent = dlg.SpeedPercent;
                    }
                    // Absolute targets are logical and are converted by adding ProgramOrigin.
                    // Relative values go through _MoveRelative and so are subject to InvertJog,
                    // unlike absolute ones.
                    if (dlg.IsAbsolute)
                    {
                        await _MoveAbsoluteLogical(val);
                    }
                    else
                    {
                        await _MoveRelative(val);
                    }
                }
            });

            GoToPPointCommand = new RelayCommand(async () =>
            {
                // Ten preset slots, 0–9. Each stored point is logical, like the MoveTo absolute
                // target.
                if (_selectedPPointIndex < 0 || _selectedPPointIndex > 9) return;
                var targetLog = _config.GetPPoint(_selectedPPointIndex);
                await _MoveAbsoluteLogical(targetLog);
            });

            IncreaseSpeedCommand = new RelayCommand(_IncreaseSpeed);
            DecreaseSpeedCommand = new RelayCommand(_DecreaseSpeed);

            SettingsCommand = new RelayCommand(() =>
            {
                var dlg = new ZAxisSettingsDialog(_config)
                {
                    Owner = Application.Current.MainWindow
                };
                dlg.ShowDialog();
                // Validation runs only after the dialog closes and only warns; nothing here
                // reverts the config.
                _WarnIfConfigInvalid();
            });

            // Inputs are bound before the poll timer starts. Each tick polls them and refreshes
            // the indicators on the dispatcher that created the timer.
            _RegisterExternalIo();
            _ioTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _ioTimer.Tick += (_, _) =>
            {
                _ioWatcher.Poll(_motionCard);
                _PollHardwareSignals();
            };
            _ioTimer.Start();
            // The debounce timer runs continuously; each tick writes only what the dirty flags
            // mark.
            _saveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveDebounceTimer.Tick += (_, _) => _FlushPendingSaves();
            _saveDebounceTimer.Start();

            // First indicator refresh, now that the card and controller exist.
            _UpdateStatusIndicators();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Steps of one percentage point through the clamping setter, so the buttons stop at 1 and
        /// 200.
        /// </summary>
        private void _IncreaseSpeed() => SpeedPercent += 1;
        private void _DecreaseSpeed() => SpeedPercent -= 1;

        /// <summary>
        /// Clear comes first so that remapping after a config change does not keep stale bindings.
        /// Home fires once per press, while jogs repeat while held, each through the same command
        /// as its button.
        /// </summary>
        private void _RegisterExternalIo()
        {
            _ioWatcher.Clear();
            _ioWatcher.Register(_config.ExternalHome,   () => HomeCommand.Execute(null), repeatWhilePressed: false);
            _ioWatcher.Register(_config.ExternalJogPos, () => MoveUpCommand.Execute(null), repeatWhilePressed: true);
            _ioWatcher.Register(_config.ExternalJogNeg, () => MoveDownCommand.Execute(null), repeatWhilePressed: true);
        }

        /// <summary>
        /// Repeat calls do nothing after the first. The timers stop before the final flush so no
        /// tick runs after it. Handlers are detached so config and controller events no longer
        /// reach this instance.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _ioTimer?.Stop();
            _saveDebounceTimer?.Stop();
            _FlushPendingSaves();
            _controller.StateChanged -= _Controller_StateChanged;
            _config.PropertyChanged -= _Config_PropertyChanged;
        }

        /// <summary>
        /// Each flag is cleared before its write. The state snapshot uses Position and IsHome as
        /// they are at flush time, not when SaveState was called.
        /// </summary>
        private void _FlushPendingSaves()
        {
            if (_needSaveConfig)
            {
                _needSaveConfig = false;
                CoreContext.Current.SaveLocalSettings(_ZAxisConfigSettingsKey, _config);
            }

            if (_needSaveState)
            {
                _needSaveState = false;
                var state = new ZAxisPanelState
                {
                    PositionMm = Position,
                    IsHome = IsHome,
                };
                CoreContext.Current.SaveLocalSettings(_ZAxisPanelStateSettingsKey, state);
            }
        }

        /// <summary>
        /// Only marks the state; the write happens on the next debounce tick or in Dispose.
        /// </summary>
        public void SaveState() => _needSaveState = true;

        /// Push config validation issues to the global message view and a modal dialog.
        private void _WarnIfConfigInvalid()
        {
            var issues = _config.Validate();
            if (issues.Count == 0) return;

            Messages.Warning(string.Format(Tr.T("Ctl_ZConfigIssuesFound"), issues.Count));
            foreach (var msg in issues)
            {
                Messages.Warning("  - " + msg);
            }

            // For issues "a" and "b" this builds "• a\n• b", and the body places it after two
            // blank-line breaks.
            var bullets = "• " + string.Join("\n• ", issues);
            TaskDialog.ShowMessage(
                Application.Current?.MainWindow,
                Tr.T("ZAxis_CfgIssueTitle"),
                string.Format(Tr.T("ZAxis_CfgIssueBody"), issues.Count, "\n\n" + bullets),
                Tr.T("ZAxis_ParamValidation"),
                TaskDialogCommonButtons.Ok,
                TaskDialogIcon.Warning);
        }

        /// <summary>
        /// Every config change marks config for saving, including ones needing no UI refresh. No
        /// property name appears in more than one of the three groups below.
        /// </summary>
        private void _Config_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Origin and soft-limit settings move the logical position and the soft-limit flags,
            // so the indicators are recomputed.
            if (e.PropertyName == nameof(ZAxisConfig.ProgramOrigin) ||
                e.PropertyName == nameof(ZAxisConfig.UseSoftLimits) ||
                e.PropertyName == nameof(ZAxisConfig.PositiveLimit) ||
                e.PropertyName == nameof(ZAxisConfig.NegativeLimit))
            {
                _UpdateStatusIndicators();
                RaisePropertyChanged(nameof(UiPosition));
                RaisePropertyChanged(nameof(IsPositiveLimit));
                RaisePropertyChanged(nameof(IsNegativeLimit));
                RaisePropertyChanged(nameof(IsHome));
            }

            // When a clamp inside _EnsureSpeedPercentInRange rewrites SpeedPercent, this handler
            // re-enters; the guard skips the second clamp, but SpeedPercent is still raised.
            if (e.PropertyName == nameof(ZAxisConfig.Speed) ||
                e.PropertyName == nameof(ZAxisConfig.SpeedPercent))
            {
                _EnsureSpeedPercentInRange();
                RaisePropertyChanged(nameof(SpeedPercent));
            }

            if (e.PropertyName == nameof(ZAxisConfig.ExternalHome)
                || e.PropertyName == nameof(ZAxisConfig.ExternalJogPos)
                || e.PropertyName == nameof(ZAxisConfig.ExternalJogNeg))
            {
                _RegisterExternalIo();
            }
            _needSaveConfig = true;
        }

        /// <summary>
        /// Soft-limit flags are computed in logical coordinates, with the limits swapped if entered
        /// reversed, then OR-ed with the card's physical switches. Example: origin 10, limits 20
        /// and -5, Position 29.9995 gives logical 19.9995, which is at least 19.999, so
        /// IsPositiveLimit is true.
        /// </summary>
        private void _UpdateStatusIndicators()
        {
            double uiPosition = Position - _config.ProgramOrigin;

            bool atSoftPos = false;
            bool atSoftNeg = false;

            if (_config.UseSoftLimits)
            {
                double sNeg = _config.NegativeLimit;
                double sPos = _config.PositiveLimit;
                if (sNeg > sPos) (sNeg, sPos) = (sPos, sNeg);

                atSoftNeg = (uiPosition <= sNeg + 0.001); // 0.001mm precision tolerance
                atSoftPos = (uiPosition >= sPos - 0.001);
            }

            bool atHome = false;
            bool physicalPos = false;
            bool physicalNeg = false;
            bool atTarget = true;

            // A card exception leaves the defaults: not home, no physical limits and target
            // reached, so only soft limits can light.
            try
            {
                atHome = _motionCard.IsHomeSwitchActive();
                physicalPos = _motionCard.IsPositiveLimitActive();
                physicalNeg = _motionCard.IsNegativeLimitActive();
                atTarget = _motionCard.IsPositionReached();
            }
            catch
            {
                // Fail-safe during disconnection
            }

            IsHome = atHome;
            IsPositiveLimit = atSoftPos || physicalPos;
            IsNegativeLimit = atSoftNeg || physicalNeg;
            // The target reads false while the controller reports busy, even if the card says the
            // position is reached.
            IsTargetReached = atTarget && !_controller.IsBusy;

            // Synchronize encoder actual coordinate to local properties for debugging and monitoring (in mm, logical diff)
            try
            {
                // Raw counts are divided by EncoderUnit as counts per mm, with values at or below
                // 1e-9 falling back to 1. Example: raw 5000, unit 1000, origin 2 gives 5 mm
                // mechanical and 3 mm logical. Errors keep the previous value.
                int encoderRaw = _motionCard.GetEncoderPosition();
                if (_config.InvertEncoder)
                    encoderRaw = -encoderRaw;

                double unit = (_config.EncoderUnit > 1e-9) ? _config.EncoderUnit : 1.0;
                double encoderMechanicalMm = encoderRaw / unit;
                EncoderPositionMm = encoderMechanicalMm - _config.ProgramOrigin; // Logical current position
            }
            catch { }
        }

        private void _PollHardwareSignals()
        {
            _UpdateStatusIndicators();
        }

        /// <summary>
        /// When raised on a thread without dispatcher access, the text update is queued to the UI
        /// dispatcher; otherwise it runs inline.
        /// </summary>
        private void _Controller_StateChanged(object sender, EventArgs e)
        {
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(() => _UpdateStatusText());
            }
            else
            {
                _UpdateStatusText();
            }
        }

        /// <summary>
        /// The error state shows LastError when the controller supplies one, and the generic error
        /// text otherwise.
        /// </summary>
        private void _UpdateStatusText()
        {
            StatusText = _controller.State switch
            {
                ZAxisRunState.Idle   => Tr.T("ZAxis_StatusReady"),
                ZAxisRunState.Moving => Tr.T("ZAxis_StatusMoving"),
                ZAxisRunState.Homing => Tr.T("ZAxis_StatusHoming"),
                ZAxisRunState.Error  => string.IsNullOrEmpty(_controller.LastError) ? Tr.T("ZAxis_StatusError") : string.Format(Tr.T("ZAxis_StatusErrorFmt"), _controller.LastError),
                _                    => Tr.T("ZAxis_StatusReady")
            };
        }

        /// <summary>
        /// InvertJog flips the sign before clamping. A move clamped to zero only refreshes the
        /// indicators, so jogging into a limit lights it without calling the controller. This
        /// happens even while another move is running, because the busy check comes later.
        /// </summary>
        private async Task _MoveRelative(double baseMm)
        {
            double deltaMm = _config.InvertJog ? -baseMm : baseMm;

            deltaMm = _ClampRelativeMoveToSoftLimits(deltaMm);

            // If the relative displacement becomes zero after clamping (e.g., already at the limit position), simply synchronize properties instead of reporting an error
            if (Math.Abs(deltaMm) < 1e-9)
            {
                // Force a refresh of limit property states to immediately light up indicators in UI
                _UpdateStatusIndicators();
                RaisePropertyChanged(nameof(IsPositiveLimit));
                RaisePropertyChanged(nameof(IsNegativeLimit));
                RaisePropertyChanged(nameof(IsHome));
                return;
            }

            // A request made during another move is dropped, not queued.
            if (_controller.IsBusy)
                return;
            try
            {
                await _controller.MoveAxisMillimeters(deltaMm);
                Messages.Info($"[ZAxis] Move complete. Position: {Position:F3}mm");

                SaveState();
            }
            catch (Exception ex)
            {
                Messages.Error($"Move failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the delta that lands exactly on the violated bound of the logical envelope.
        /// Example: bounds -5..20, logical 18, delta +5 gives a target of 23, so the result is 2.
        /// An axis already outside is pulled back: at 22, a delta of +1 returns -2.
        /// </summary>
        private double _ClampRelativeMoveToSoftLimits(double deltaMm)
        {
            var runtimeEnv = _GetRuntimeEnvelope();
            double minUiPos = runtimeEnv.min;
            double maxUiPos = runtimeEnv.max;

            double currentUiPos = Position - _config.ProgramOrigin;
            double targetUiPos = currentUiPos + deltaMm;

            if (targetUiPos > maxUiPos)
                return maxUiPos - currentUiPos;

            if (targetUiPos < minUiPos)
                return minUiPos - currentUiPos;

            return deltaMm;
        }

        /// <summary>
        /// Bounds are logical. With soft limits off and Travel at or below 0, both bounds are
        /// infinite and nothing is clamped. Travel narrows the range to ±Travel; for example,
        /// limits -50..80 with Travel 60 give -50..60.
        /// </summary>
        private (double min, double max) _GetRuntimeEnvelope()
        {
            double minPos = double.NegativeInfinity;
            double maxPos = double.PositiveInfinity;
            if (_config.UseSoftLimits)
            {
                minPos = _config.NegativeLimit;
                maxPos = _config.PositiveLimit;
                if (minPos > maxPos) (minPos, maxPos) = (maxPos, minPos); // Normalize limits
            }
            if (_config.Travel > 0)
            {
                minPos = Math.Max(minPos, -_config.Travel);
                maxPos = Math.Min(maxPos, _config.Travel);
            }
            return (minPos, maxPos);
        }

        /// <summary>
        /// Takes a mechanical target and converts it to a delta from the current Position, so it
        /// shares clamping with jogs. With ignoreSoftLimits set, only ±Travel is enforced, measured
        /// in logical coordinates as in _GetRuntimeEnvelope.
        /// </summary>
        private async Task _MoveAbsolute(double physicalMm, bool ignoreSoftLimits = false)
        {
            if (_controller.IsBusy)
                return;
            try
            {
                Messages.Info($"[ZAxis] Starting absolute move to {physicalMm:F3}mm");

                double deltaMm = physicalMm - Position;

                if (!ignoreSoftLimits)
                {
                    deltaMm = _ClampRelativeMoveToSoftLimits(deltaMm);
                }
                else if (_config.Travel > 0)
                {
                    // In overridden mode, the target physical coordinate must also remain within the travel range
                    double currentUiPos = Position - _config.ProgramOrigin;
                    double targetUiPos = currentUiPos + deltaMm;
                    if (targetUiPos > _config.Travel) deltaMm = _config.Travel - currentUiPos;
                    if (targetUiPos < -_config.Travel) deltaMm = -_config.Travel - currentUiPos;
                }

                await _controller.MoveAxisMillimeters(deltaMm);
                Messages.Info($"[ZAxis] Move complete. Position: {Position:F3}mm");
                SaveState();
            }
            catch (Exception ex)
            {
                Messages.Error($"Move failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Logical to mechanical: with origin 10, logical 5 becomes a target of 15.
        /// </summary>
        private Task _MoveAbsoluteLogical(double logicalMm)
        {
            return _MoveAbsolute(_config.ProgramOrigin + logicalMm);
        }

        /// <summary>
        /// Indicators are refreshed and state is marked for saving even when homing fails. The
        /// getter lets the sequence read Position while it runs.
        /// </summary>
        private async Task _Home()
        {
            if (_controller.IsBusy)
                return;
            Messages.Info("[ZAxis] Homing: run homing sequence.");
            try
            {
                await _controller.RunHomingSequence(() => Position);
            }
            catch (Exception ex)
            {
                Messages.Error($"[ZAxis] Homing failed: {ex.Message}");
            }
            _UpdateStatusIndicators();

            SaveState();
        }

        /// <summary>
        /// Refuses while busy, then requires OK. If ResetOrigin returns false, nothing is
        /// refreshed, reported or saved.
        /// </summary>
        private void _SetCurrentAsZero()
        {
            if (_controller.IsBusy)
            {
                TaskDialog.ShowMessage(
                    Application.Current.MainWindow,
                    Tr.T("ZAxis_CannotZeroTitle"),
                    Tr.T("ZAxis_CannotZeroBody"),
                    Tr.T("ZAxis_Hint"),
                    TaskDialogCommonButtons.Ok,
                    TaskDialogIcon.Warning);
                return;
            }

            var result = TaskDialog.ShowMessage(
                Application.Current.MainWindow,
                Tr.T("ZAxis_ZeroConfirmTitle"),
                Tr.T("ZAxis_ZeroConfirmBody"),
                Tr.T("ZAxis_Hint"),
                TaskDialogCommonButtons.OkCancel,
                TaskDialogIcon.Warning);

            if (result == TaskDialogResults.Ok)
            {
                Messages.Info("[ZAxis] Setting current position as Zero (Origin)...");
                if (_controller.ResetOrigin(Position))
                {
                    _UpdateStatusIndicators();
                    Messages.Info("[ZAxis] Origin set successfully.");
                    SaveState();
                }
            }
        }

        #endregion
    }

    /// Only includes Position and Home state, which are sufficient for state restoration.
    [TELVIBEX.Common.Serialization.SerializeType]
    public sealed class ZAxisPanelState
    {
        /// <summary>
        /// Mechanical position, restored into _position when the panel is constructed.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double PositionMm { get; set; }

        /// <summary>
        /// Home switch state as read at flush time.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public bool IsHome { get; set; }
    }
}
