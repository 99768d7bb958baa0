/*
 * Backs a panel that marks rings on a rotary extension axis, holding the operator's ring, layer,
 * offset and jog settings and passing them to a RotRingMarkController. Panel inputs reach the
 * controller only when a mark starts, except the axis index, which is pushed at once. Progress
 * flows the other way: the controller's PropertyChanged and StateChanged events update angle,
 * radius, layer, count, marking state and status. Marking, axis moves and red-light actions share
 * one counter of running operations plus a stop flag and a last stop-failure message, and these
 * decide which status text is shown when an action ends. A 500 ms dispatcher timer copies a
 * stopwatch into the elapsed time while a mark runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class RotRingMarkPanelViewModel : BaseObject, TELVIBEX.Core.ExtensionAxis.IExtensionAxisMarkDialog
    {
        /// <summary>
        /// Owns the mark run and axis motion; built in the constructor and never replaced, so every
        /// command and event handler talks to this one instance.
        /// </summary>
        private readonly RotRingMarkController _controller;
        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// Mirrored into the controller by the AxisIndex setter, unlike the other settings, which
        /// are copied only at mark start.
        /// </summary>
        private int _axisIndex;
        private double _laserOffsetX;
        private double _laserOffsetY;
        private bool _returnToStart;
        private double _currentAngle;
        private double _currentRadius;
        private int _currentLayer;
        private int _totalMarkCount;
        private bool _isMarking;
        private double _totalTime;
        private bool _characterFacing;
        private bool _ringInner;
        private bool _continuousMark;
        private bool _inputTriggerEnabled;
        private double _angle;
        /// <summary>
        /// Ticks every 500 ms and copies _markStopwatch into TotalTime while the stopwatch runs;
        /// both are started together just before the controller run and stopped together on every
        /// exit path.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        private readonly Stopwatch _markStopwatch = new Stopwatch();

        /// <summary>
        /// Default ring settings in millimetres; with 20 and 16 the ring width starts at 2 and the
        /// diameters start valid.
        /// </summary>
        private double _outerDiameter = 20;
        private double _innerDiameter = 16;
        private int _layerCount = 1;
        private double _layerStep = 5;
        private double _workDiameter = 50;
        private int _totalCount = 1;
        private double _moveDistance = 5;
        private string _axisDirection = "X";
        private bool _selectMark = true;
        private string _currentStatus = Tr.T("Common_StatusNotStarted");
        private double _ringLength = 85;

        /// <summary>
        /// Count of UI actions in progress; IsOperationRunning is true while it is above zero,
        /// which blocks axis moves, mark start and red-light start.
        /// </summary>
        private int _activeUiOperations;
        /// <summary>
        /// Set when the operator stops or an action is cancelled; the finally blocks read it to
        /// choose a stopped status instead of leaving the running text.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Last error from a stop or failed action; when set it takes priority over the plain
        /// stopped text, and it is cleared only when a new axis move, mark or red-light start
        /// begins.
        /// </summary>
        private string _stopFailureStatus;

        public double OuterDiameter
        {
            get => _outerDiameter;
            set
            {
                // The 1e-9 tolerance keeps tiny floating-point changes from raising notifications;
                // each change also refreshes the two derived properties that depend on both
                // diameters.
                if (Math.Abs(_outerDiameter - value) > 0.000000001)
                {
                    _outerDiameter = value;
                    RaisePropertyChanged(nameof(OuterDiameter));
                    RaisePropertyChanged(nameof(RingWidth));
                    RaisePropertyChanged(nameof(IsValidDiameter));
                }
            }
        }

        public double InnerDiameter
        {
            get => _innerDiameter;
            set
            {
                if (Math.Abs(_innerDiameter - value) > 0.000000001)
                {
                    _innerDiameter = value;
                    RaisePropertyChanged(nameof(InnerDiameter));
                    RaisePropertyChanged(nameof(RingWidth));
                    RaisePropertyChanged(nameof(IsValidDiameter));
                }
            }
        }

        /// <summary>
        /// Radial width of the ring; outer 20 and inner 16 give (20 - 16) / 2 = 2.
        /// </summary>
        public double RingWidth => (_outerDiameter - _innerDiameter) / 2;

        /// <summary>
        /// Equal diameters count as invalid; this feeds CanMark, so the mark command stays disabled
        /// until outer exceeds inner.
        /// </summary>
        public bool IsValidDiameter => _outerDiameter > _innerDiameter;

        public double LaserOffsetX
        {
            get => _laserOffsetX;
            set
            {
                if (Math.Abs(_laserOffsetX - value) > 0.000000001)
                {
                    _laserOffsetX = value;
                    RaisePropertyChanged(nameof(LaserOffsetX));
                }
            }
        }

        public double LaserOffsetY
        {
            get => _laserOffsetY;
            set
            {
                if (Math.Abs(_laserOffsetY - value) > 0.000000001)
                {
                    _laserOffsetY = value;
                    RaisePropertyChanged(nameof(LaserOffsetY));
                }
            }
        }

        public int LayerCount
        {
            get => _layerCount;
            set
            {
                if (_layerCount != value)
                {
                    _layerCount = value;
                    RaisePropertyChanged(nameof(LayerCount));
                }
            }
        }

        public double LayerStep
        {
            get => _layerStep;
            set
            {
                if (Math.Abs(_layerStep - value) > 0.000000001)
                {
                    _layerStep = value;
                    RaisePropertyChanged(nameof(LayerStep));
                }
            }
        }

        public int AxisIndex
        {
            get => _axisIndex;
            set
            {
                if (_axisIndex != value)
                {
                    _axisIndex = value;
                    // Sent to the controller straight away so jog and zero moves act on the new
                    // axis without waiting for a mark start.
                    _controller.AxisIndex = value;
                    RaisePropertyChanged(nameof(AxisIndex));
                }
            }
        }

        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                if (Math.Abs(_workDiameter - value) > 0.000000001)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                }
            }
        }

        public bool ReturnToStart
        {
            get => _returnToStart;
            set
            {
                if (_returnToStart != value)
                {
                    _returnToStart = value;
                    RaisePropertyChanged(nameof(ReturnToStart));
                }
            }
        }

        public double CurrentAngle
        {
            get => _currentAngle;
            set
            {
                if (Math.Abs(_currentAngle - value) > 0.000000001)
                {
                    _currentAngle = value;
                    RaisePropertyChanged(nameof(CurrentAngle));
                    RaisePropertyChanged(nameof(CurrentAngleText));
                }
            }
        }

        /// <summary>
        /// Two decimals with a degree sign, so 12.3456 shows as 12.35°.
        /// </summary>
        public string CurrentAngleText => $"{_currentAngle:F2}°";

        public double CurrentRadius
        {
            get => _currentRadius;
            private set
            {
                if (Math.Abs(_currentRadius - value) > 0.000000001)
                {
                    _currentRadius = value;
                    RaisePropertyChanged(nameof(CurrentRadius));
                    RaisePropertyChanged(nameof(CurrentRadiusText));
                }
            }
        }

        public string CurrentRadiusText => $"{_currentRadius:F2} mm";

        public int CurrentLayer
        {
            get => _currentLayer;
            private set
            {
                if (_currentLayer != value)
                {
                    _currentLayer = value;
                    RaisePropertyChanged(nameof(CurrentLayer));
                }
            }
        }

        public int TotalMarkCount
        {
            get => _totalMarkCount;
            private set
            {
                if (_totalMarkCount != value)
                {
                    _totalMarkCount = value;
                    RaisePropertyChanged(nameof(TotalMarkCount));
                }
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                if (_totalCount != value)
                {
                    _totalCount = value;
                    RaisePropertyChanged(nameof(TotalCount));
                }
            }
        }

        /// <summary>
        /// Elapsed seconds of the current or last mark run.
        /// </summary>
        public double TotalTime
        {
            get => _totalTime;
            private set
            {
                // Changes of 0.1 s or less are ignored; timer ticks move the value by about 0.5 s
                // each, which clears the threshold.
                if (Math.Abs(_totalTime - value) > 0.1)
                {
                    _totalTime = value;
                    RaisePropertyChanged(nameof(TotalTime));
                    RaisePropertyChanged(nameof(TotalTimeText));
                    RaisePropertyChanged(nameof(CurrentTimeText));
                }
            }
        }

        public string TotalTimeText
        {
            get
            {
                TimeSpan ts = TimeSpan.FromSeconds(_totalTime);
                // Shows only the hour, minute and second parts, so 3725 s becomes 01:02:05.
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public string CurrentTimeText => TotalTimeText;

        public double MoveDistance
        {
            get => _moveDistance;
            set
            {
                if (Math.Abs(_moveDistance - value) > 0.000000001)
                {
                    _moveDistance = value;
                    RaisePropertyChanged(nameof(MoveDistance));
                }
            }
        }

        public string AxisDirection
        {
            get => _axisDirection;
            set
            {
                if (_axisDirection != value)
                {
                    _axisDirection = value;
                    RaisePropertyChanged(nameof(AxisDirection));
                }
            }
        }

        public bool CharacterFacing
        {
            get => _characterFacing;
            set
            {
                if (_characterFacing != value)
                {
                    _characterFacing = value;
                    RaisePropertyChanged(nameof(CharacterFacing));
                }
            }
        }

        public bool RingInner
        {
            get => _ringInner;
            set
            {
                if (_ringInner != value)
                {
                    _ringInner = value;
                    RaisePropertyChanged(nameof(RingInner));
                }
            }
        }

        public bool ContinuousMark
        {
            get => _continuousMark;
            set
            {
                if (_continuousMark != value)
                {
                    _continuousMark = value;
                    RaisePropertyChanged(nameof(ContinuousMark));
                }
            }
        }

        public bool SelectMark
        {
            get => _selectMark;
            set
            {
                if (_selectMark != value)
                {
                    _selectMark = value;
                    RaisePropertyChanged(nameof(SelectMark));
                }
            }
        }

        public bool InputTriggerEnabled
        {
            get => _inputTriggerEnabled;
            set
            {
                if (_inputTriggerEnabled != value)
                {
                    _inputTriggerEnabled = value;
                    RaisePropertyChanged(nameof(InputTriggerEnabled));
                }
            }
        }

        /// <summary>
        /// True while any action tracked by _activeUiOperations is in progress.
        /// </summary>
        public bool IsOperationRunning => _activeUiOperations > 0;

        public string StopFailureStatus => _stopFailureStatus;

        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                // The text is converted for display before the comparison, so two inputs that
                // convert to the same text raise no notification.
                value = OperatorErrorText.ForDisplay(value);
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    RaisePropertyChanged(nameof(CurrentStatus));
                }
            }
        }

        public double RingLength
        {
            get => _ringLength;
            set
            {
                if (Math.Abs(_ringLength - value) > 0.000000001)
                {
                    _ringLength = value;
                    RaisePropertyChanged(nameof(RingLength));
                }
            }
        }

        public double Angle
        {
            get => _angle;
            set
            {
                if (Math.Abs(_angle - value) > 0.000000001)
                {
                    _angle = value;
                    RaisePropertyChanged(nameof(Angle));
                }
            }
        }

        public double CurrentX { get; private set; }
        public double CurrentZ { get; private set; }

        /// <summary>
        /// Set only from controller state changes and cleared in the mark handlers; it drives
        /// CanMark and CanJog.
        /// </summary>
        public bool IsMarking
        {
            get => _isMarking;
            private set
            {
                if (_isMarking != value)
                {
                    _isMarking = value;
                    RaisePropertyChanged(nameof(IsMarking));
                    RaisePropertyChanged(nameof(CanMark));
                    RaisePropertyChanged(nameof(CanJog));
                    // Makes WPF re-evaluate CanExecute for every command, since the RelayCommand
                    // predicates read IsMarking but cannot see it change.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool CanMark => CanJog && IsValidDiameter;

        /// <summary>
        /// Blocks jogging both while this panel is marking and while the controller is busy with
        /// any other motion.
        /// </summary>
        public bool CanJog => !IsMarking && !_controller.IsBusy;

        /// <summary>
        /// Alias of CurrentAngle; writes go through the CurrentAngle setter so its change
        /// notifications still fire.
        /// </summary>
        public double CurrentPosition
        {
            get => _currentAngle;
            set => CurrentAngle = value;
        }

        public double FocusLength
        {
            // Reads and writes the config object itself rather than a panel field; 100 is used
            // only when no config is present.
            get => _config?.FocusLength ?? 100;
            set { if (_config != null) _config.FocusLength = value; }
        }

        public ICommand StartMarkCommand { get; }
        public ICommand StopMarkCommand { get; }
        public ICommand GoZeroCommand { get; }
        public ICommand ResetLaserOffsetCommand { get; }
        public ICommand StartRedLightCommand { get; }
        public ICommand StopRedLightCommand { get; }
        public ICommand OpenAxisParamsCommand { get; }
        public ICommand MoveLeftCommand { get; }
        public ICommand MoveRightCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand StopMoveCommand { get; }
        public ICommand HomeZCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ResetCountCommand { get; }

        /// <summary>
        /// Builds against the default config and a motion card looked up from the host.
        /// </summary>
        public RotRingMarkPanelViewModel() : this(null, null) { }

        public RotRingMarkPanelViewModel(ExtensionAxisConfig config, IMotionCard motionCard)
        {
            _config = config ?? ExtensionAxisConfig.Default;
            // The fallback motion card reads and writes this panel's CurrentAngle through the two
            // delegates, so its position changes appear on the panel directly.
            motionCard ??= MotionCardHost.GetExtensionAxisMotionCard(
                _config,
                () => CurrentAngle,
                pos => CurrentAngle = pos);
            _controller = new RotRingMarkController(_config, motionCard);
            _axisIndex = _config.AxisIndex;
            // The controller asks the panel for geometry on demand, so it marks whatever bodies
            // are selected or visible when it asks, not when the panel was built.
            _controller.ShapeProvider = GetDocumentShape;
            _controller.RotaryDriver = new Cc3dRotaryAxisDriver(_config, false);
            // Workpiece preparation for layered marking uses the same source bodies as the shape
            // provider, before the marking-geometry filter.
            _controller.PrepareWorkpieceAsync = (layers, transform, ct) =>
                RotaryMarkHelper.PrepareLayerMarkWorkpieceAsync(GetSourceBodies(), layers, transform, ct);
            // Event subscriptions keep the panel in step with the controller; nothing in this
            // class unsubscribes them.
            _controller.StateChanged += OnControllerStateChanged;
            _controller.PropertyChanged += OnControllerPropertyChanged;

            // Mark start needs both CanJog and valid diameters; jog and zero commands need only
            // CanJog.
            StartMarkCommand = new RelayCommand(OnStartMark, () => CanMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            GoZeroCommand = new RelayCommand(OnGoZero, () => CanJog);
            ResetLaserOffsetCommand = new RelayCommand(OnResetLaserOffset);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, CanStartRedLight);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            OpenAxisParamsCommand = new RelayCommand(OnOpenAxisParams);
            MoveLeftCommand = new RelayCommand(OnMoveLeft, () => CanJog);
            MoveRightCommand = new RelayCommand(OnMoveRight, () => CanJog);
            MoveUpCommand = new RelayCommand(OnMoveUp, () => CanJog);
            MoveDownCommand = new RelayCommand(OnMoveDown, () => CanJog);
            StopMoveCommand = new RelayCommand(OnStopMove);
            HomeZCommand = new RelayCommand(OnHomeZ, () => CanJog);
            RefreshCommand = new RelayCommand(OnRefresh);
            ResetCountCommand = new RelayCommand(OnResetCount);

            // Half-second ticks are enough for a seconds display and keep UI updates light.
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _elapsedTimer.Tick += (_, _) =>
            {
                if (_markStopwatch.IsRunning)
                {
                    TotalTime = _markStopwatch.Elapsed.TotalSeconds;
                }
            };
        }

        /// <summary>
        /// Sets the stop flag first, then runs each stop action, catching each failure so later
        /// actions still run; when several fail, the last failure message is the one kept.
        /// </summary>
        private void StopActions(params Action[] actions)
        {
            _stopRequested = true;
            foreach (Action stop in actions)
            {
                try
                {
                    stop();
                }
                catch (Exception ex)
                {
                    _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
                }
            }

            // A recorded failure wins; otherwise the panel shows a stopping message while a mark,
            // controller motion or launch gate is still active, and the plain stopped text once
            // everything is idle.
            CurrentStatus = _stopFailureStatus
                ?? (IsMarking || _controller.IsBusy || LaserOperationLaunchGate.IsHeld
                    ? AxisSettingsText.T("RotaryWorkflowStopping")
                    : Tr.T("Common_StatusStopped"));
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs one axis action at a time: a second request while one is running, or while jogging
        /// is blocked, is dropped without any message.
        /// </summary>
        private async Task RunAxisOperationAsync(Func<Task> operation)
        {
            if (IsOperationRunning || !CanJog)
            {
                return;
            }

            _activeUiOperations++;
            // Clears the previous stop state so an old stop or failure does not colour this
            // action's result.
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try
            {
                await operation();
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a stop, not an error, so the finally block shows the
                // stopped text.
                _stopRequested = true;
            }
            catch (Exception ex)
            {
                failed = true;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                _activeUiOperations--;
                // A failure has already set its own status, so only a clean stop replaces the
                // status here.
                if (_stopRequested && !failed)
                {
                    CurrentStatus = _stopFailureStatus ?? Tr.T("Common_StatusStopped");
                }
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// async void because it is a command handler; exceptions are caught inside
        /// StartMarkObservedAsync so none escape to the dispatcher.
        /// </summary>
        private async void OnStartMark() => await StartMarkObservedAsync();

        /// <summary>
        /// Guards, counts and reports a mark run the same way RunAxisOperationAsync does for moves,
        /// then always stops the timer and clears IsMarking, whatever way the run ends.
        /// </summary>
        private async Task StartMarkObservedAsync(System.Threading.CancellationToken ct = default)
        {
            if (IsOperationRunning || IsMarking || _controller.IsBusy)
            {
                return;
            }

            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try
            {
                await StartMarkCoreAsync();
            }
            catch (OperationCanceledException)
            {
                _stopRequested = true;
            }
            catch (Exception ex)
            {
                failed = true;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                _activeUiOperations--;
                // Timing is stopped here too, because early returns in StartMarkCoreAsync and
                // exceptions bypass the controller state events that normally stop it.
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                IsMarking = false;
                if (_stopRequested && !failed)
                {
                    // After a stop, a stored failure comes first, then the controller's fault text
                    // if it ended in Fault, else the plain stopped text.
                    CurrentStatus = _stopFailureStatus ?? (_controller.State == ExtensionAxisRunState.Fault
                        ? RotaryOperationFeedback.Error(OperatorErrorText.Format(
                            new InvalidOperationException(_controller.LastError)))
                        : Tr.T("Common_StatusStopped"));
                }
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// 开始打标：校验图形与设备，关闭红光后把窗口值推给控制器并逐层运行。
        /// </summary>
        private async Task StartMarkCoreAsync()
        {
            // The output-selection scope spans both the body check and the whole controller run,
            // so any shape lookups made while StartMarkAsync runs happen inside it.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                // Needs at least one body with marking geometry; otherwise it reports no bodies
                // and returns without touching the device.
                if (GetParamBody() == null)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RedLight_NoBodies"));
                    return;
                }

                ILaserHardwareService svc = LaserHardwareServiceFactory.Instance;
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("ExtAxis_NoDeviceForMark"));
                    return;
                }

                // The red light must be off before marking; a non-empty result is an already
                // formatted error and aborts the start.
                string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
                if (!string.IsNullOrEmpty(stopError))
                {
                    CurrentStatus = _stopFailureStatus = stopError;
                    return;
                }
                // Re-checked after the await: a stop pressed while the red light was shutting down
                // cancels the start.
                if (_stopRequested) return;
                // Another mark or device job may have begun during the wait; in that case this
                // start quietly returns.
                if (IsMarking || svc.IsProcessing) return;

                // The panel's values reach the controller only here, so a run uses what the panel
                // shows when it starts.
                _controller.OuterDiameter = OuterDiameter;
                _controller.InnerDiameter = InnerDiameter;
                _controller.LaserOffsetX = LaserOffsetX;
                _controller.LaserOffsetY = LaserOffsetY;
                _controller.LayerCount = LayerCount;
                _controller.LayerStep = LayerStep;
                _controller.ContinuousMark = ContinuousMark;
                _controller.ReturnToStartAfterMark = ReturnToStart;
                _controller.InputTriggerEnabled = InputTriggerEnabled;
                CurrentStatus = Tr.T("Common_StatusMarking");
                // Restarted just before the controller run so elapsed time covers only the run,
                // not the checks above.
                _markStopwatch.Restart();
                _elapsedTimer.Start();
                await _controller.StartMarkAsync();
            }
        }

        /// <summary>
        /// Handles a segmented mark being refused: stops timing, clears IsMarking, logs which
        /// operation was rejected and shows a busy error.
        /// </summary>
        private void OnSegmentedMarkRejected(string operation)
        {
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            RotaryAxisDesktopLog.Log("[RotaryUI] Operation rejected: " + operation);
            CurrentStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(
                new InvalidOperationException("another operation is busy")));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Ends a segmented mark after an error: cancellation shows the stored failure or the
        /// stopped text and leaves _stopFailureStatus unchanged, while any other error is
        /// formatted, stored as the failure and shown.
        /// </summary>
        private void OnSegmentedMarkFault(Exception error)
        {
            bool cancelled = error is OperationCanceledException;
            string message = cancelled
                ? _stopFailureStatus ?? Tr.T("Common_StatusStopped")
                : RotaryOperationFeedback.Error(OperatorErrorText.Format(error));
            if (!cancelled)
            {
                _stopFailureStatus = message;
            }
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            CurrentStatus = message;
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnGoZero()
        {
            // The discarded task is safe to ignore because RunAxisOperationAsync catches and
            // reports its own exceptions.
            _ = RunAxisOperationAsync(() => _controller.GoZeroAsync());
        }

        private void OnResetLaserOffset()
        {
            LaserOffsetX = 0;
            LaserOffsetY = 0;
            // Clears both the panel values and the controller copy, since the controller otherwise
            // keeps the offsets from the last mark start.
            _controller.ResetLaserOffset();
        }

        private void OnOpenAxisParams()
        {
            // The setup dialog edits the same config object this panel and its controller use; its
            // owner is the active window, or the main window when none is active.
            var dialog = new ExtensionAxisSetupDialog(_config)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Red light is refused while any tracked action runs or jogging is blocked.
        /// </summary>
        private bool CanStartRedLight() => !IsOperationRunning && CanJog;

        /// <summary>
        /// Synchronous and untracked by _activeUiOperations, so it does not block other commands
        /// after it returns; it resets the stop state so an older stop does not affect it.
        /// </summary>
        private void OnStartRedLight()
        {
            if (!CanStartRedLight()) return;
            _stopRequested = false;
            _stopFailureStatus = null;
            try
            {
                StartRedLightCore();
            }
            catch (Exception ex)
            {
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
        }

        private void StartRedLightCore()
        {
            // Uses contour-only geometry; a failed start with no error text leaves the status
            // unchanged.
            if (!RedLightHelper.StartRedLight(GetDocumentShape(contourOnly: true), out string error)
                && !string.IsNullOrEmpty(error))
            {
                CurrentStatus = RotaryOperationFeedback.Error(error);
            }
        }

        /// <summary>
        /// Counts as a running operation while the device stop is awaited, so jog and red-light
        /// start stay disabled until it finishes.
        /// </summary>
        private async void OnStopRedLight()
        {
            _activeUiOperations++;
            // Set before the await so a mark start waiting on the red light sees the stop and
            // gives up.
            _stopRequested = true;
            CurrentStatus = _stopFailureStatus ?? AxisSettingsText.T("RotaryWorkflowStopping");
            try
            {
                string error = await RedLightHelper.StopRedLightAsync(RotaryOperationFeedback.Error);
                // A non-empty result is a ready-to-show error and becomes the stop failure that
                // StopActions displays.
                if (!string.IsNullOrEmpty(error)) _stopFailureStatus = error;
            }
            catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally { _activeUiOperations--; StopActions(); }
        }

        /// <summary>
        /// Left and down move by minus MoveDistance, right and up by plus; all four move the same
        /// axis through the controller.
        /// </summary>
        private void OnMoveLeft() => _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(-_moveDistance));

        private void OnMoveRight() => _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(_moveDistance));

        private void OnMoveUp() => _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(_moveDistance));

        private void OnMoveDown() => _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(-_moveDistance));

        /// <summary>
        /// Same action as GoZero: both send the controller's zero move through the single-operation
        /// guard.
        /// </summary>
        private void OnHomeZ()
        {
            _ = RunAxisOperationAsync(() => _controller.GoZeroAsync());
        }

        /// <summary>
        /// Re-raises the derived diameter properties so bindings refresh without changing any
        /// value.
        /// </summary>
        private void OnRefresh()
        {
            RaisePropertyChanged(nameof(RingWidth));
            RaisePropertyChanged(nameof(IsValidDiameter));
        }

        /// <summary>
        /// Zeros the controller counters and the panel's count, time and angle; the stopwatch is
        /// reset, not just stopped, so the next run starts from zero.
        /// </summary>
        private void OnResetCount()
        {
            _controller.ResetCounters();
            _elapsedTimer.Stop();
            _markStopwatch.Reset();
            TotalMarkCount = 0;
            TotalTime = 0;
            CurrentAngle = 0;
            CurrentStatus = Tr.T("Common_Reset");
        }

        /// <summary>
        /// IsMarking is true only while the controller reports Preparing; the move from true to
        /// false is what ends a run here.
        /// </summary>
        private void OnControllerStateChanged(object? sender, ExtensionAxisRunState state)
        {
            bool previous = IsMarking;
            IsMarking = state == ExtensionAxisRunState.Preparing;
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();

            // On the falling edge the final time and count are captured from the stopwatch and
            // controller, and the status shows either the fault or a finished message.
            if (previous && !IsMarking)
            {
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
                TotalMarkCount = _controller.TotalMarkCount;
                CurrentStatus = state == ExtensionAxisRunState.Fault
                    ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                    : Tr.T("Common_StatusMarkDone");
            }

            // A fault always overrides the status, even without a prior marking edge, and is
            // stored so the mark handler's finally block keeps showing it.
            if (state == ExtensionAxisRunState.Fault)
            {
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(
                    OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)));
            }
        }

        /// <summary>
        /// Matches on property names; nameof gives the bare member name, such as "CurrentAngle", so
        /// these compare with the names the controller raises.
        /// </summary>
        private void OnControllerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_controller.CurrentAngle))
            {
                CurrentAngle = _controller.CurrentAngle;
            }
            else if (e.PropertyName == nameof(_controller.CurrentPosition))
            {
                // The controller's position and angle both drive the panel angle, so whichever
                // changes last is what the panel shows.
                CurrentAngle = _controller.CurrentPosition;
            }
            else if (e.PropertyName == nameof(_controller.CurrentRadius))
            {
                CurrentRadius = _controller.CurrentRadius;
            }
            else if (e.PropertyName == nameof(_controller.CurrentLayer))
            {
                CurrentLayer = _controller.CurrentLayer;
            }
            else if (e.PropertyName == nameof(_controller.TotalMarkCount))
            {
                TotalMarkCount = _controller.TotalMarkCount;
            }
        }

        /// <summary>
        /// Source bodies narrowed to those that carry marking geometry.
        /// </summary>
        private List<Body> GetMarkBodies()
        {
            return GetSourceBodies()
                .Where(RotaryWorkAreaSession.HasMarkingGeometry)
                .ToList();
        }

        /// <summary>
        /// With no document it returns an empty list, never null.
        /// </summary>
        private List<Body> GetSourceBodies()
        {
            var ctx = InteractiveContext.Current;
            var doc = ctx?.Document;
            if (doc == null) return new List<Body>();

            // A selection that holds at least one visible body with a shape wins; otherwise every
            // visible body with a shape in the document is used.
            var selectedBodies = ctx.WorkspaceController?.Selection?.SelectedEntities?
                .OfType<Body>()
                .Where(b => b.IsVisible && b.Shape != null)
                .ToList();

            var bodies = selectedBodies != null && selectedBodies.Count > 0
                ? selectedBodies
                : doc.OfType<Body>().Where(b => b.IsVisible && b.Shape != null).ToList();
            // The layer output policy then removes bodies whose layer is not allowed for output.
            return bodies.Where(LayerOutputPolicy.AllowsCurrentSelection).ToList();
        }

        private TopoDS_Shape? GetDocumentShape() => GetDocumentShape(contourOnly: false);

        /// <summary>
        /// Builds one shape from the mark bodies: none gives null, one is returned as is, and two
        /// or more are added into a compound.
        /// </summary>
        private TopoDS_Shape? GetDocumentShape(bool contourOnly)
        {
            // The contour bodies are disposed when the method returns, after their shapes have
            // been extracted; when not in contour mode the mark bodies are listed again directly.
            using var red = contourOnly ? RedLightHelper.PrepareContourBodies(GetMarkBodies()) : null;
            List<TopoDS_Shape> shapes = ((IEnumerable<Body>?)red ?? GetMarkBodies())
                .Select(body => RotaryWorkAreaSession.MarkingShape(body, RedLightHelper.ToWorldBRep(body)))
                .Where(shape => shape is not null && !shape.IsNull())
                .ToList();
            if (shapes.Count == 0)
            {
                return null;
            }

            if (shapes.Count == 1)
            {
                return shapes[0];
            }

            BRep_Builder builder = new BRep_Builder();
            TopoDS_Compound compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (TopoDS_Shape shape in shapes)
            {
                builder.Add(compound, shape);
            }

            return compound;
        }

        /// <summary>
        /// First mark body, or null when there is none; the mark start uses it only to check that
        /// something can be marked.
        /// </summary>
        private Body? GetParamBody()
        {
            return GetMarkBodies().FirstOrDefault();
        }

        #region RIDirectMark

        /// <summary>
        /// Explicit interface members let outside code run this panel's mark workflow through the
        /// same guards and status handling as the buttons.
        /// </summary>
        Task Core.ExtensionAxis.IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct) => StartMarkObservedAsync(ct);

        void Core.ExtensionAxis.IExtensionAxisMarkDialog.StopMark()
        {
            // Calls the controller's stop directly, without going through the panel's stop-state
            // bookkeeping.
            _controller.StopMark();
        }

        void Core.ExtensionAxis.IExtensionAxisMarkDialog.BeforeMark()
        {
            _controller.ExecuteBeforeMark();
        }

        void Core.ExtensionAxis.IExtensionAxisMarkDialog.AfterMark()
        {
            _controller.ExecuteAfterMark();
        }

        Task Core.ExtensionAxis.IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct)
        {
            return _controller.GoZeroAsync(ct);
        }

        /// <summary>
        /// Completes at once because the red-light start inside is synchronous.
        /// </summary>
        Task Core.ExtensionAxis.IExtensionAxisMarkDialog.StartRedLightAsync()
        {
            OnStartRedLight();
            return Task.CompletedTask;
        }

        /// <summary>
        /// OnStopRedLight is async void, so this returns before the red light has finished
        /// stopping.
        /// </summary>
        void Core.ExtensionAxis.IExtensionAxisMarkDialog.StopRedLight()
        {
            OnStopRedLight();
        }

        #endregion

        /// <summary>
        /// Stops the elapsed timer so no more ticks update TotalTime once the panel is detached.
        /// </summary>
        public void Detach()
        {
            _elapsedTimer.Stop();
        }

        /// <summary>
        /// Hands this panel's controller to the output host, which stops output tied to it.
        /// </summary>
        private void StopCc3dOutput()
        {
            RotaryCc3dOutputHost.StopFor(_controller);
        }
    }
}
