/*
 * Drives a rotary extension-axis ruler panel. It keeps an editable list of ruler ticks, turns them
 * into a preview geometry, and hands marking, jogging, homing and red-light work to a
 * SupRulerController that the constructor configures and wires. Panel values such as move
 * distance, direction and count reach the controller only when marking starts. Controller events
 * flow back to update position, counts, elapsed time and status. Operations started from the panel
 * share a counter, a stop flag and a stored failure text, so a stop or error reported mid-run
 * decides the final status. Settings are loaded from a fixed ruler file at construction and
 * written back when axis parameters are applied and on Detach.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel.Design;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels.Laser;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class SupRulerPanelViewModel : BaseObject, IExtensionAxisMarkDialog
    {
        /// <summary>
        /// Performs axis motion and marking. It is created once in the constructor, which also
        /// gives it a shape provider, a rotary driver and the real-mark callbacks.
        /// </summary>
        private readonly SupRulerController _controller;
        /// <summary>
        /// Shared hardware configuration. It is never null after construction, because a null
        /// argument is replaced by the default configuration.
        /// </summary>
        private readonly ExtensionAxisConfig _config;
        private readonly ObservableCollection<RulerTickItem> _tickItems = new ObservableCollection<RulerTickItem>();
        public ObservableCollection<RulerTickItem> TickItems => _tickItems;
        private RulerTickItem _selectedTick;
        /// <summary>
        /// Holds the axis index that the AxisIndex setter also pushes into the controller.
        /// </summary>
        private int _axisIndex;
        private RulerType _rulerType = RulerType.Linear;
        /// <summary>
        /// Step for each manual jog, in degrees. The JogAngleDegrees setter keeps it positive and
        /// finite.
        /// </summary>
        private double _jogAngleDegrees = 1;

        private readonly ObservableCollection<double> _divideLines = new ObservableCollection<double>();
        public ObservableCollection<double> DivideLines => _divideLines;

        // 加工参数
        private bool _reverseDirection;
        /// <summary>
        /// Copied into the controller only at mark start, together with direction, continuous flag
        /// and count.
        /// </summary>
        private double _moveDistance = 5.0;
        /// <summary>
        /// Starting value used only when the configuration's own work diameter is not above 1e-6.
        /// </summary>
        private double _workDiameter = 50.0;
        private bool _continuousMark;
        private double _currentPosition;
        private int _totalMarkCount;
        private int _totalCount;
        private bool _isMarking;
        private string _currentStatus = "";

        // 加工统计
        private double _totalTime;
        private double _totalDistance;
        private bool _enableYAxis;
        /// <summary>
        /// Read when the controller leaves the Running state, to choose between the "stopped" and
        /// "done" status. It is cleared at each mark start and after that transition.
        /// </summary>
        private bool _markStopRequested;
        /// <summary>
        /// Measures the current marking run. The elapsed timer and progress events copy its elapsed
        /// seconds into TotalTime.
        /// </summary>
        private readonly Stopwatch _markStopwatch = new Stopwatch();
        /// <summary>
        /// Ticks every 500 ms while marking, so TotalTime advances even between progress events.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        private readonly RotaryPlanarWorkspacePreview _positioningPreview = new RotaryPlanarWorkspacePreview();

        // 预览
        private Geometry _previewGeometry;
        private Rect _previewBounds = Rect.Empty;
        /// <summary>
        /// Count of panel-started operations in flight. IsOperationRunning is true while it is
        /// above zero, and that blocks starting another jog, homing or mark.
        /// </summary>
        private int _activeUiOperations;
        /// <summary>
        /// Set when a stop is requested or an operation is cancelled, so operations that finish
        /// afterwards report "stopped" instead of success.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Error text from a stop or an operation. It takes priority over the generic stopped text
        /// and is cleared when a new operation starts.
        /// </summary>
        private string _stopFailureStatus;

        #region 公共属性

        public RulerTickItem SelectedTick
        {
            get => _selectedTick;
            set
            {
                if (_selectedTick != value)
                {
                    _selectedTick = value;
                    RaisePropertyChanged(nameof(SelectedTick));
                    // Forces a CanExecute requery so the Edit and Delete commands follow the
                    // selection immediately.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public RulerType RulerType
        {
            get => _rulerType;
            set
            {
                if (_rulerType != value)
                {
                    _rulerType = value;
                    // The controller gets the new type first, so projection checks made during the
                    // preview rebuild agree with the panel. The three mode flags, the segment
                    // label and the axis label are raised because they all derive from the ruler
                    // type.
                    _controller.RulerType = value;
                    SyncMotionMode();
                    RaisePropertyChanged(nameof(RulerType));
                    RaisePropertyChanged(nameof(IsLinearMode));
                    RaisePropertyChanged(nameof(IsDiskMode));
                    RaisePropertyChanged(nameof(IsRingMode));
                    RaisePropertyChanged(nameof(SegmentSpanLabel));
                    RaisePropertyChanged(nameof(AxisDirection));
                    RebuildPreviewGeometry();
                }
            }
        }

        public bool IsLinearMode
        {
            get => _rulerType == RulerType.Linear;
            // Radio-button style binding. Setting false is ignored; setting true switches the
            // ruler type, and that raises notifications for all three mode flags.
            set { if (value) RulerType = RulerType.Linear; }
        }

        public bool IsDiskMode
        {
            get => _rulerType == RulerType.Disk;
            set { if (value) RulerType = RulerType.Disk; }
        }

        public bool IsRingMode
        {
            get => _rulerType == RulerType.Ring;
            set { if (value) RulerType = RulerType.Ring; }
        }
        public double JogAngleDegrees
        {
            get => _jogAngleDegrees;
            set
            {
                // Rejects NaN, infinities, zero and negatives with ArgumentOutOfRangeException. A
                // change smaller than 1e-9 is ignored without notification.
                if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
                if (Math.Abs(_jogAngleDegrees - value) < 1e-9) return;
                _jogAngleDegrees = value;
                RaisePropertyChanged(nameof(JogAngleDegrees));
            }
        }
        /// <summary>
        /// Linear rulers label segments by length; disk and ring rulers label them by angle.
        /// </summary>
        public string SegmentSpanLabel => AxisSettingsText.T(IsLinearMode ? "RotaryWorkflowSegmentLength" : "RotaryWorkflowSegmentAngle");

        /// <summary>
        /// The sign flips when exactly one of right or reverse is set. With a 2° step: right and
        /// not reversed gives +2, left and not reversed gives -2, right and reversed gives -2, left
        /// and reversed gives +2.
        /// </summary>
        internal static double ManualJogDegrees(bool right, bool reverse, double stepDegrees) =>
            ((right != reverse) ? 1.0 : -1.0)
            * stepDegrees;

        public double MoveDistance
        {
            get => _moveDistance;
            set { if (Math.Abs(_moveDistance - value) > 1e-9) { _moveDistance = value; RaisePropertyChanged(nameof(MoveDistance)); } }
        }

        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                // Besides the local value, the diameter is written into the shared configuration
                // and persisted when the two differ by more than 1e-9. The preview is rebuilt
                // because ruler geometry and work area depend on the diameter.
                if (Math.Abs(_workDiameter - value) > 1e-9)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                    if (_config != null && Math.Abs(_config.WorkDiameter - value) > 1e-9)
                    {
                        _config.WorkDiameter = value;
                        SaveSharedHardwareConfig();
                    }
                    RebuildPreviewGeometry();
                }
            }
        }

        public bool ReverseDirection
        {
            get => _reverseDirection;
            set
            {
                if (_reverseDirection != value)
                {
                    _reverseDirection = value;
                    RaisePropertyChanged(nameof(ReverseDirection));
                }
            }
        }

        public double CurrentPosition
        {
            get => _currentPosition;
            // Written both by the motion-card position callback passed in the constructor and by
            // controller PropertyChanged events.
            set { if (Math.Abs(_currentPosition - value) > 1e-9) { _currentPosition = value; RaisePropertyChanged(nameof(CurrentPosition)); } }
        }

        public int TotalMarkCount
        {
            get => _totalMarkCount;
            private set { if (_totalMarkCount != value) { _totalMarkCount = value; RaisePropertyChanged(nameof(TotalMarkCount)); } }
        }

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // Negative counts are clamped, so setting -3 stores 0.
                int clamped = Math.Max(0, value);
                if (_totalCount != clamped)
                {
                    _totalCount = clamped;
                    RaisePropertyChanged(nameof(TotalCount));
                }
            }
        }

        public bool ContinuousMark
        {
            get => _continuousMark;
            set { if (_continuousMark != value) { _continuousMark = value; RaisePropertyChanged(nameof(ContinuousMark)); } }
        }

        public double TotalTime
        {
            get => _totalTime;
            private set
            {
                // Updates that move the value by 0.1 s or less are dropped, so the 500 ms timer
                // raises notifications only on visible change. TotalTimeText is raised together
                // with it.
                if (Math.Abs(_totalTime - value) > 0.1)
                {
                    _totalTime = value;
                    RaisePropertyChanged(nameof(TotalTime));
                    RaisePropertyChanged(nameof(TotalTimeText));
                }
            }
        }

        public string TotalTimeText
        {
            get
            {
                // Shows hours, minutes and seconds with two digits each; for example 3725 seconds
                // gives "01:02:05".
                var ts = TimeSpan.FromSeconds(_totalTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public double TotalDistance
        {
            get => _totalDistance;
            private set
            {
                if (Math.Abs(_totalDistance - value) > 1e-9)
                {
                    _totalDistance = value;
                    RaisePropertyChanged(nameof(TotalDistance));
                }
            }
        }

        public bool IsOperationRunning => _activeUiOperations > 0;
        public string StopFailureStatus => _stopFailureStatus;

        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                // The text passes through OperatorErrorText.ForDisplay before the equality check,
                // so the comparison uses the displayed form.
                value = OperatorErrorText.ForDisplay(value);
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    RaisePropertyChanged(nameof(CurrentStatus));
                }
            }
        }

        public bool IsMarking
        {
            get => _isMarking;
            private set
            {
                if (_isMarking != value)
                {
                    _isMarking = value;
                    RaisePropertyChanged(nameof(IsMarking));
                    // CanMark and CanJog depend on IsMarking, so they are raised here and a
                    // command requery is forced.
                    RaisePropertyChanged(nameof(CanMark));
                    RaisePropertyChanged(nameof(CanJog));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool CanMark => !IsMarking && TickItems.Count > 0;
        /// <summary>
        /// Jogging is also blocked while the controller reports busy, which covers controller work
        /// not started from this panel.
        /// </summary>
        public bool CanJog => !IsMarking && !_controller.IsBusy;
        public ExtensionAxisConfig AxisConfiguration => _config;

        public int AxisIndex
        {
            get => _axisIndex;
            set
            {
                int axisIndex = value;
                // The controller receives every assigned index. The stored copy and the
                // notification change only when the index differs from the stored one.
                _controller.AxisIndex = axisIndex;
                bool canRaise = _axisIndex != axisIndex || value != axisIndex;
                if (canRaise)
                {
                    _axisIndex = axisIndex;
                    RaisePropertyChanged(nameof(AxisIndex));
                }
            }
        }

        public bool EnableYAxis
        {
            get => _enableYAxis;
            set
            {
                if (_enableYAxis != value)
                {
                    _enableYAxis = value;
                    RaisePropertyChanged(nameof(EnableYAxis));
                    RaisePropertyChanged(nameof(AxisDirection));
                    RebuildPreviewGeometry();
                }
            }
        }

        public double FocusLength
        {
            // Falls back to 100 when there is no configuration. The setter writes straight into
            // the shared configuration, without a change notification or a save.
            get => _config?.FocusLength ?? 100;
            set
            {
                if (_config != null)
                    _config.FocusLength = value;
            }
        }

        // 预览
        public Geometry PreviewGeometry
        {
            get => _previewGeometry;
            // Compares by reference, so every rebuilt geometry raises a notification even when its
            // shape is the same.
            private set { if (!ReferenceEquals(_previewGeometry, value)) { _previewGeometry = value; RaisePropertyChanged(nameof(PreviewGeometry)); } }
        }

        public Rect PreviewBounds
        {
            get => _previewBounds;
            private set { if (_previewBounds != value) { _previewBounds = value; RaisePropertyChanged(nameof(PreviewBounds)); } }
        }

        #endregion

        #region 方向/轴向标签

        /// <summary>
        /// Raised from both the EnableYAxis and RulerType setters.
        /// </summary>
        public string AxisDirection => _enableYAxis ? "Y" : "X";

        private void SyncMotionMode()
        {
            // Marks the configuration as rotary whatever the ruler type is. It runs at
            // construction, on ruler type change and before red-light tracks are built.
            if (_config != null) _config.IsRotaryAxis = true;
        }

        #endregion

        #region 预览几何构建

        private void RebuildPreviewGeometry()
        {
            // The work-area session is told that generated artwork changed before anything else,
            // including when the list is empty.
            RotaryWorkAreaSession.GeneratedArtworkChanged();
            if (TickItems.Count == 0)
            {
                PreviewGeometry = null;
                PreviewBounds = Rect.Empty;
                return;
            }
            (Geometry geometry, Rect bounds) = RulerGeometryBuilder.BuildPreview(
                TickItems, _rulerType, _workDiameter, _enableYAxis,
                RotaryWorkAreaSession.GetWorkArea(
                    _workDiameter, _enableYAxis && _rulerType != RulerType.Disk));
            PreviewBounds = bounds;
            PreviewGeometry = geometry;
        }

        #endregion

        #region 命令

        public ICommand AddTickCommand { get; }
        public ICommand EditTickCommand { get; }
        public ICommand DeleteTickCommand { get; }
        public ICommand ClearTicksCommand { get; }

        public ICommand NewFileCommand { get; }
        public ICommand StartMarkCommand { get; }
        public ICommand StopMarkCommand { get; }
        public ICommand GoZeroCommand { get; }
        public ICommand StartRedLightCommand { get; }
        public ICommand StopRedLightCommand { get; }
        public ICommand MoveLeftCommand { get; }
        public ICommand MoveRightCommand { get; }
        public ICommand StopMoveCommand { get; }
        public ICommand OpenFileCommand { get; }
        public ICommand SaveFileCommand { get; }
        public ICommand SaveFileAsCommand { get; }
        public ICommand OpenParamsCommand { get; }
        public ICommand ExportToWorkspaceCommand { get; }
        public ICommand ResetCountCommand { get; }
        public ICommand ArrayCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Set by a successful open or save-as and cleared by New. While it is empty, Save falls
        /// back to Save As.
        /// </summary>
        public string CurrentFilePath { get; private set; }

        #endregion

        #region 构造函数

        public SupRulerPanelViewModel()
            : this(null, null)
        {
        }

        public SupRulerPanelViewModel(ExtensionAxisConfig config, IMotionCard motionCard)
        {
            // A work diameter of zero or less in the configuration keeps the default 50.
            _config = config ?? ExtensionAxisConfig.Default;
            if (_config.WorkDiameter > 1e-6)
                _workDiameter = _config.WorkDiameter;

            // Without a supplied card, the host builds one bound to CurrentPosition through a
            // getter and a setter, so card position updates reach the panel.
            if (motionCard == null)
                motionCard = MotionCardHost.GetExtensionAxisMotionCard(
                    _config, () => CurrentPosition, pos => CurrentPosition = pos);

            _controller = new SupRulerController(_config, motionCard);
            // The AxisIndex setter writes into the controller, so it has to follow the
            // controller's creation.
            AxisIndex = _config.AxisIndex;
            SyncMotionMode();

            // 上层业务：形状、实际加工回调、状态透传
            _controller.ShapeProvider = GetDocumentShape;
            _controller.RotaryDriver = new Cc3dRotaryAxisDriver(_config, false);
            // Each mark callback decides on cylindrical projection at call time through a lambda
            // over _rulerType, so a later ruler type change applies without rewiring.
            _controller.RealMarkAsync = RotaryMarkHelper.CreateRealMarkForShape(
                () => null, null, _config,
                () => SupRulerController.RequiresCylindricalProjection(_rulerType));
            _controller.RealMarkTracksAsync = RotaryMarkHelper.CreateRealMarkForTracks(
                () => null, null, _config,
                () => SupRulerController.RequiresCylindricalProjection(_rulerType));
            // A new batch function is built on each batch call. Move tracking starts on the
            // controller before the batch runs, so moves committed through
            // CommitSingleSessionBatchMove belong to that batch.
            _controller.RealMarkSegmentBatchAsync = async (items, ct) =>
            {
                var markSegmentBatch = RotaryMarkHelper.CreateRealMarkSegmentBatchForPowerRuler(
                    () => null, _config, null, _controller.CommitSingleSessionBatchMove,
                    () => SupRulerController.RequiresCylindricalProjection(_rulerType));
                _controller.BeginSingleSessionMoveTracking();
                return await markSegmentBatch(items, ct);
            };
            // Detach removes these three subscriptions.
            _controller.StateChanged += OnControllerStateChanged;
            _controller.ProgressChanged += OnControllerProgressChanged;
            _controller.PropertyChanged += OnControllerPropertyChanged;

            // 初始化命令
            AddTickCommand = new RelayCommand(OnAddTick);
            EditTickCommand = new RelayCommand(OnEditTick, CanEditTick);
            DeleteTickCommand = new RelayCommand(OnDeleteTick, CanDeleteTick);
            ClearTicksCommand = new RelayCommand(OnClearTicks, CanClearTicks);

            NewFileCommand = new RelayCommand(OnNewFile);
            StartMarkCommand = new RelayCommand(OnStartMark, CanStartMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            GoZeroCommand = new RelayCommand(OnGoZero, CanGoZero);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, CanStartRedLight);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            MoveLeftCommand = new RelayCommand(OnMoveLeft, CanMove);
            MoveRightCommand = new RelayCommand(OnMoveRight, CanMove);
            StopMoveCommand = new RelayCommand(OnStopMove);
            OpenFileCommand = new RelayCommand(OnOpenFile);
            SaveFileCommand = new RelayCommand(OnSaveFile, CanSaveFile);
            SaveFileAsCommand = new RelayCommand(OnSaveFileAs);
            OpenParamsCommand = new RelayCommand(OnOpenParams);
            ExportToWorkspaceCommand = new RelayCommand(OnExportToWorkspace);
            ResetCountCommand = new RelayCommand(OnResetCount);
            ArrayCommand = new RelayCommand(OnArray);
            RefreshCommand = new RelayCommand(OnRefresh);

            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Updates only while the stopwatch runs; marking start and end start and stop the
            // timer.
            _elapsedTimer.Tick += (_, _) =>
            {
                if (_markStopwatch.IsRunning) TotalTime = _markStopwatch.Elapsed.TotalSeconds;
            };

            // Subscribed before LoadSettings, so ticks loaded from the settings file get property
            // handlers and trigger a preview rebuild.
            _tickItems.CollectionChanged += OnTickItemsCollectionChanged;

            LoadSettings();
        }

        private void OnTickItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Keeps per-item handlers in step with the list: removed items unsubscribe, added
            // items subscribe, and replacing an item, as OnEditTick does, does both. Any list
            // change rebuilds the preview.
            if (e.OldItems != null)
            {
                foreach (RulerTickItem item in e.OldItems)
                    item.PropertyChanged -= OnTickItemPropertyChanged;
            }
            if (e.NewItems != null)
            {
                foreach (RulerTickItem item in e.NewItems)
                    item.PropertyChanged += OnTickItemPropertyChanged;
            }
            RebuildPreviewGeometry();
        }

        private void OnTickItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A property change on any single tick rebuilds the whole preview.
            RebuildPreviewGeometry();
        }

        #endregion

        #region 文件操作命令处理器

        private void OnOpenFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Tr.T("Ruler_FilterRuler") + " (*.ruler)|*.ruler|" + Tr.T("Ruler_FilterAll") + " (*.*)|*.*",
                DefaultExt = ".ruler",
                Title = Tr.T("Ruler_OpenRulerTitle")
            };
            if (dlg.ShowDialog() == true)
            {
                // When Open returns null, the panel and CurrentFilePath stay unchanged.
                // ApplyToViewModel gets true here and false in LoadSettings.
                var data = RulerFileService.Open(dlg.FileName);
                if (data != null)
                {
                    RulerFileService.ApplyToViewModel(data, this, true);
                    CurrentFilePath = dlg.FileName;
                }
            }
        }

        private bool CanSaveFile() => TickItems.Count > 0;

        private void OnSaveFile()
        {
            // Without a remembered path this behaves as Save As; otherwise it writes over the
            // current file without a dialog.
            if (string.IsNullOrEmpty(CurrentFilePath))
                OnSaveFileAs();
            else
            {
                var data = RulerFileService.CreateFromViewModel(this);
                RulerFileService.Save(CurrentFilePath, data);
            }
        }

        private void OnSaveFileAs()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Tr.T("Ruler_FilterRuler") + " (*.ruler)|*.ruler|" + Tr.T("Ruler_FilterAll") + " (*.*)|*.*",
                DefaultExt = ".ruler",
                Title = Tr.T("Ruler_SaveRulerTitle")
            };
            if (dlg.ShowDialog() == true)
            {
                var data = RulerFileService.CreateFromViewModel(this);
                // The path is remembered only when Save reports success.
                if (RulerFileService.Save(dlg.FileName, data))
                    CurrentFilePath = dlg.FileName;
            }
        }

        private void StopActions(params Action[] actions)
        {
            // Sets the stop flag first, so operations that finish later report "stopped". Every
            // action runs even if an earlier one throws, and each throwing action replaces the
            // stored failure text, so the last failure is kept. The status then shows that
            // failure; otherwise "stopping" while marking, the controller is busy or the launch
            // gate is held; otherwise "stopped".
            _stopRequested = true;
            foreach (Action action in actions)
            {
                try { action(); }
                catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            }

            CurrentStatus = _stopFailureStatus
                ?? (IsMarking || _controller.IsBusy || LaserOperationLaunchGate.IsHeld
                    ? AxisSettingsText.T("RotaryWorkflowStopping")
                    : Tr.T("Ruler_StatusStopped"));
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
        }

        private void StopCc3dOutput()
        {
            // Stops CC3D output that belongs to this panel's controller.
            RotaryCc3dOutputHost.StopFor(_controller);
        }

        /// <summary>
        /// Outcome of the most recent manual jog, as set by RunAxisOperationAsync.
        /// </summary>
        public ManualJogOutcome LastJogOutcome { get; private set; }

        private async Task RunAxisOperationAsync(Func<Task> operation, bool manualJog = false)
        {
            // Runs one axis operation at a time and returns at once if another panel operation is
            // running or jogging is blocked. The stop flag and failure text are reset, so an
            // earlier run cannot colour this one.
            if (IsOperationRunning || !CanJog) return;
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try
            {
                if (manualJog)
                {
                    LastJogOutcome = ManualJogOutcome.Running;
                    CurrentStatus = AxisSettingsText.T("RotaryJogRunning");
                }
                await operation();
                // If a stop arrived while the move ran, Updated is not set here; the finally block
                // turns the outcome into Cancelled.
                if (manualJog && !_stopRequested)
                {
                    LastJogOutcome = ManualJogOutcome.Updated;
                    CurrentStatus = AxisSettingsText.T("RotaryJogCompleted");
                }
            }
            catch (AxisMotionNotSubmittedException) when (manualJog)
            {
                // For a manual jog, motion that was not submitted ends as PreviewOnly rather than
                // Failed. For other operations this exception goes to the general handler.
                LastJogOutcome = ManualJogOutcome.PreviewOnly;
                CurrentStatus = AxisSettingsText.T("RotaryJogPreviewOnly");
            }
            catch (OperationCanceledException) { _stopRequested = true; if (manualJog) LastJogOutcome = ManualJogOutcome.Cancelled; }
            catch (Exception ex)
            {
                // The error is also stored as the failure text, so a stop issued later shows the
                // error instead of "stopped".
                failed = true;
                if (manualJog) LastJogOutcome = ManualJogOutcome.Failed;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                // The counter drops before CanJog is raised, so the UI sees the operation as
                // ended. A stop without failure gives Cancelled and the stopped status (or a
                // stored stop failure). A thrown error keeps its error status.
                _activeUiOperations--;
                if (manualJog && _stopRequested && !failed) LastJogOutcome = ManualJogOutcome.Cancelled;
                if (_stopRequested && !failed) CurrentStatus = _stopFailureStatus ?? Tr.T("Ruler_StatusStopped");
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void OnNewFile()
        {
            // Clearing the list also rebuilds the preview through the collection handler; the file
            // path, counters, position and status are reset as well.
            TickItems.Clear();
            SelectedTick = null;
            CurrentFilePath = null;
            TotalMarkCount = 0;
            TotalCount = 0;
            TotalTime = 0;
            TotalDistance = 0;
            CurrentPosition = 0;
            CurrentStatus = "";
            RaisePropertyChanged(nameof(CanMark));
        }

        private void OnArray()
        {
            if (TickItems.Count == 0)
            {
                MessageBox.Show(Tr.T("Ruler_NoTickForArray"), Tr.T("Ruler_DialogTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new ArrayInputDialog { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return;

            int rowCount = dlg.RowCount;
            double rowSpacing = dlg.RowSpacing;

            if (rowCount <= 1) return;

            // The list is snapshotted so new clones are not copied again. With 2 ticks, 3 rows and
            // 10 spacing, two clones are shifted by +10 Y and two by +20 Y, giving 6 ticks. A row
            // count of 1 or less adds nothing.
            var originalItems = TickItems.ToList();
            for (int row = 1; row < rowCount; row++)
            {
                double yOffset = row * rowSpacing;
                foreach (var item in originalItems)
                {
                    var newItem = item.Clone();
                    newItem.StartY += yOffset;
                    newItem.EndY += yOffset;
                    TickItems.Add(newItem);
                }
            }
        }

        internal ExtensionAxisSetupDialog CreateAxisSettingsDialog()
        {
            // The dialog edits the shared configuration directly and receives the current count
            // and continuous flag as marking parameters.
            return new ExtensionAxisSetupDialog(_config, showRotary: true,
                marking: new RotaryMarkingParameters { TotalCount = TotalCount, ContinuousMark = ContinuousMark });
        }

        private void OnOpenParams()
        {
            var dlg = CreateAxisSettingsDialog();
            // The owner is the active window if there is one, else the main window.
            dlg.Owner = Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive) ??
                        Application.Current?.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                ApplyAxisSettings(dlg);
            }
        }

        internal void ApplyAxisSettings(ExtensionAxisSetupDialog dialog)
        {
            // Marking parameters are read back from the dialog, and the work diameter is re-read
            // from the configuration the dialog may have changed. This bypasses the WorkDiameter
            // setter, so the notification is raised explicitly before the preview rebuild and the
            // settings save.
            TotalCount = dialog.Marking.TotalCount;
            ContinuousMark = dialog.Marking.ContinuousMark;
            if (_config.WorkDiameter > 1e-6)
                _workDiameter = _config.WorkDiameter;
            RaisePropertyChanged(nameof(WorkDiameter));
            RebuildPreviewGeometry();
            SaveSettings();
        }

        private void OnExportToWorkspace()
        {
            if (TickItems.Count == 0)
            {
                MessageBox.Show(Tr.T("Ruler_NoTickToExport"), Tr.T("Ruler_DialogTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Bodies are built from the ticks with the same ruler type, diameter and Y switch
                // as the preview, then added to the current document if there is one, and the
                // workspace is invalidated. Any exception becomes an error status instead of
                // propagating.
                List<Body> bodies = RulerGeometryBuilder.BuildExportBodies(TickItems, _rulerType, _workDiameter, _enableYAxis);

                var doc = Core.CoreContext.Current?.Document;
                foreach (var body in bodies)
                {
                    doc?.Add(body, true);
                }

                InteractiveContext.Current?.WorkspaceController
                    ?.Invalidate();

                CurrentStatus = string.Format(Tr.T("Ruler_StatusExported"), bodies.Count);
            }
            catch (Exception ex)
            {
                CurrentStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
        }

        private void OnRefresh()
        {
            RebuildPreviewGeometry();
            // When a geometry exists, the status reports the preview bounds' width and height.
            CurrentStatus = PreviewGeometry != null
                ? string.Format(Tr.T("Ruler_StatusRefreshed"), PreviewBounds.Width, PreviewBounds.Height)
                : Tr.T("Ruler_StatusRefreshedNoData");
        }

        private void OnResetCount()
        {
            // Clears the controller counters, stopwatch, timer and statistics, including
            // TotalCount, but leaves the tick list alone.
            _controller.ResetCounters();
            _elapsedTimer.Stop();
            _markStopwatch.Reset();
            TotalMarkCount = 0;
            TotalCount = 0;
            TotalTime = 0;
            TotalDistance = 0;
            CurrentPosition = 0;
            CurrentStatus = "";
        }

        #endregion

        #region 列表操作处理器

        private void OnAddTick()
        {
            // A null item opens the dialog for a new tick. On OK the result is added, selected,
            // and CanMark is raised.
            var dlg = new TickEditDialog(null, _rulerType);
            dlg.Owner = Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive) ??
                        Application.Current?.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                var item = dlg.ViewModel.Result;
                TickItems.Add(item);
                SelectedTick = item;
                RaisePropertyChanged(nameof(CanMark));
            }
        }

        private bool CanEditTick() => SelectedTick != null;

        private void OnEditTick()
        {
            if (SelectedTick == null) return;
            var dlg = new TickEditDialog(SelectedTick, _rulerType);
            dlg.Owner = Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive) ??
                        Application.Current?.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                // The tick is replaced at the same index so the order is kept; the Replace event
                // swaps handlers and rebuilds the preview. If the selected tick is no longer in
                // the list, nothing changes.
                int idx = TickItems.IndexOf(SelectedTick);
                if (idx >= 0)
                {
                    TickItems[idx] = dlg.ViewModel.Result;
                    SelectedTick = TickItems[idx];
                }
            }
        }

        private bool CanDeleteTick() => SelectedTick != null;

        private void OnDeleteTick()
        {
            if (SelectedTick != null)
            {
                // Removing the tick rebuilds the preview through the collection handler.
                TickItems.Remove(SelectedTick);
                SelectedTick = null;
                RaisePropertyChanged(nameof(CanMark));
            }
        }

        private bool CanClearTicks() => TickItems.Count > 0;

        private void OnClearTicks()
        {
            TickItems.Clear();
            SelectedTick = null;
            RaisePropertyChanged(nameof(CanMark));
        }

        #endregion

        #region 加工控制

        private bool CanStartMark() => !IsMarking && TickItems.Count > 0;

        /// <summary>
        /// Exceptions are handled inside StartMarkObservedAsync, so this async void handler does
        /// not rethrow them.
        /// </summary>
        private async void OnStartMark() => await StartMarkObservedAsync();

        private async Task StartMarkObservedAsync(CancellationToken ct = default)
        {
            // Returns at once if a panel operation runs, marking is on or the controller is busy.
            // Whether marking ends normally, is cancelled or throws, the finally block stops the
            // stopwatch and timer and clears IsMarking.
            if (IsOperationRunning || IsMarking || _controller.IsBusy) return;
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try
            {
                await StartMarkCoreAsync(ct);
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
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                IsMarking = false;
                if (_stopRequested && !failed)
                {
                    // For a stop without local failure, the status prefers a stored stop failure,
                    // then the controller's last error if it is in the Error state, else
                    // "stopped".
                    CurrentStatus = _stopFailureStatus ?? (_controller.State == ExtensionAxisRunState.Error
                        ? RotaryOperationFeedback.Error(OperatorErrorText.Format(
                            new InvalidOperationException(_controller.LastError)))
                        : Tr.T("Ruler_StatusStopped"));
                }
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// 开始打标：校验刻度与设备，关闭红光后把面板值推给控制器并运行。
        /// </summary>
        private async Task StartMarkCoreAsync(CancellationToken ct)
        {
            // The output-selection scope covers the shape lookup and the whole run, so the layer
            // filter in GetDocumentShape applies throughout.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                // Needs both ticks and at least one eligible document body.
                if (TickItems.Count == 0 || GetDocumentShape() == null)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RedLight_NoBodies"));
                    return;
                }

                TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("ExtAxis_NoDeviceForMark"));
                    return;
                }

                // The red light is stopped with CancellationToken.None, so that stop finishes even
                // if the mark token is cancelled. A non-empty error aborts the mark and is kept as
                // the failure text.
                string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
                if (!string.IsNullOrEmpty(stopError))
                {
                    CurrentStatus = _stopFailureStatus = stopError;
                    return;
                }
                // Rechecked after the await: a stop requested meanwhile, or marking or device
                // processing started elsewhere, ends the start without a status change.
                if (_stopRequested) return;
                if (IsMarking || svc.IsProcessing) return;

                // The panel's values reach the controller only here, so a run uses what the panel
                // shows when it starts.
                _controller.MoveDistance = MoveDistance;
                _controller.ReverseDirection = ReverseDirection;
                _controller.ContinuousMark = ContinuousMark;
                _controller.TotalCount = TotalCount;
                _markStopRequested = false;
                // Timing starts just before control passes to the controller; IsMarking itself
                // follows the controller's state events.
                CurrentStatus = Tr.T("Common_StatusMarking");
                _markStopwatch.Restart();
                _elapsedTimer.Start();
                await _controller.StartMarkAsync(ct);
            }
        }

        private void OnSegmentedMarkRejected(string operation)
        {
            // Stops timing, clears marking, logs the rejected operation and shows a busy error.
            _markStopwatch.Stop(); _elapsedTimer.Stop(); IsMarking = false;
            RotaryAxisDesktopLog.Log($"[RotaryUI] Operation rejected: {operation}");
            CurrentStatus = RotaryOperationFeedback.Error(
                OperatorErrorText.Format(new InvalidOperationException("another operation is busy")));
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnSegmentedMarkFault(Exception error)
        {
            // Cancellation keeps a failure already shown, else shows "stopped", and is not kept as
            // a failure, so a later stop does not report it as an error.
            bool cancelled = error is OperationCanceledException;
            string text = error is OperationCanceledException ? _stopFailureStatus ?? Tr.T("Ruler_StatusStopped") : RotaryOperationFeedback.Error(OperatorErrorText.Format(error));
            if (!cancelled) _stopFailureStatus = text;
            _markStopwatch.Stop(); _elapsedTimer.Stop(); IsMarking = false; CurrentStatus = text;
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanGoZero() => !IsMarking;
        /// <summary>
        /// Homing goes through RunAxisOperationAsync, so it shares the one-at-a-time guard and the
        /// stop handling with jogs.
        /// </summary>
        private void OnGoZero() => RunAxisOperationAsync(() => _controller.GoZeroAsync());

        /// <summary>
        /// The red light starts only when no panel operation runs and jogging is allowed.
        /// </summary>
        private bool CanStartRedLight() => !IsOperationRunning && CanJog;

        private void OnStartRedLight()
        {
            if (!CanStartRedLight()) return;
            // Stop state is cleared before starting; an exception becomes the status and the
            // stored failure.
            _stopRequested = false;
            _stopFailureStatus = null;
            try { StartRedLightCore(); }
            catch (Exception ex) { CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
        }

        private void StartRedLightCore()
        {
            bool started;
            string error;
            if (TickItems.Count > 0)
            {
                SyncMotionMode();
                // With ticks, contour tracks come from the ruler geometry with the same work-area
                // rule as the preview. Null groups and null tracks are dropped, and each track is
                // deep-copied, so the in-place projection below changes only these copies.
                var tracks = RulerGeometryBuilder.BuildContourSegmentTracks(
                    TickItems, _rulerType, _workDiameter, _moveDistance, _enableYAxis,
                    RotaryWorkAreaSession.GetWorkArea(
                        _workDiameter, _enableYAxis && _rulerType != RulerType.Disk))
                    .Where(s => s.Item1 != null)
                    .SelectMany(s => s.Item1)
                    .Where(t => t != null)
                    .Select(t => t.DeepClone())
                    .ToList();
                // Tracks are projected onto the cylinder of the work diameter with a 0.002
                // tolerance when the ruler type needs it, then turned into a contour outline.
                if (SupRulerController.RequiresCylindricalProjection(_rulerType))
                    RotaryCylindricalProjection.ApplyInPlace(
                        tracks, _workDiameter,
                        0.002);
                started = RedLightHelper.StartRedLight(
                    RedLightHelper.TracksToContourOutline(tracks), out error);
            }
            else
            {
                // Without ticks, the red light traces the document shape in contour mode.
                started = RedLightHelper.StartRedLight(GetDocumentShape(contourOnly: true), out error);
            }
            // A failure with an empty error text leaves the status unchanged.
            if (started) CurrentStatus = Tr.T("Ruler_StatusRedLight");
            else if (!string.IsNullOrEmpty(error)) CurrentStatus = RotaryOperationFeedback.Error(string.Format(Tr.T("Ruler_StatusRedLightFailed"), error));
        }

        private async void OnStopRedLight()
        {
            // Raising the counter makes IsOperationRunning block new operations while the light
            // stops. The status shows the stored failure or "stopping", and the final StopActions
            // call, with no actions, sets the stop flag and picks the final status.
            _activeUiOperations++; _stopRequested = true;
            CurrentStatus = _stopFailureStatus ?? AxisSettingsText.T("RotaryWorkflowStopping");
            try
            {
                string error = await RedLightHelper.StopRedLightAsync(RotaryOperationFeedback.Error);
                if (!string.IsNullOrEmpty(error)) _stopFailureStatus = error;
            }
            catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally
            {
                _activeUiOperations--;
                StopActions();
            }
        }

        private bool CanMove() => CanJog;

        private void OnMoveLeft()
        {
            if (!CanJog) return;
            // With a 1° step and no reverse, this moves -1°; with reverse set, it moves +1°.
            double delta = ManualJogDegrees(right: false, _reverseDirection, _jogAngleDegrees);
            RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(delta),
                manualJog: true);
        }

        private void OnMoveRight()
        {
            if (!CanJog) return;
            double delta = ManualJogDegrees(right: true, _reverseDirection, _jogAngleDegrees);
            RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(delta),
                manualJog: true);
        }

        #endregion

        #region 事件处理

        private void OnControllerStateChanged(object sender, ExtensionAxisRunState state)
        {
            bool wasMarking = IsMarking;
            // IsMarking follows the Running state. When it leaves Running, final time, distance
            // and count come from the stopwatch and controller, and the status becomes an error,
            // "stopped" or "done".
            IsMarking = state == ExtensionAxisRunState.Running;
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();

            if (wasMarking && !IsMarking)
            {
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
                TotalDistance = _controller.TotalDistance;
                TotalMarkCount = _controller.TotalMarkCount;
                CurrentStatus = state == ExtensionAxisRunState.Error
                    ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                    : _markStopRequested ? Tr.T("Ruler_StatusStopped") : Tr.T("Ruler_StatusMarkDone");
                _markStopRequested = false;
            }

            // The Error state also sets the stored failure, even when no marking was running, so a
            // later stop reports the error.
            if (state == ExtensionAxisRunState.Error)
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)));
        }

        private void OnControllerProgressChanged(object sender, (int Current, int Total) e)
        {
            // Progress refreshes distance, and time while the stopwatch runs.
            TotalDistance = _controller.TotalDistance;
            if (_markStopwatch.IsRunning)
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
        }

        private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only position and mark count are forwarded from the controller.
            if (e.PropertyName == nameof(SupRulerController.CurrentPosition))
                CurrentPosition = _controller.CurrentPosition;
            else if (e.PropertyName == nameof(SupRulerController.TotalMarkCount))
                TotalMarkCount = _controller.TotalMarkCount;
        }

        #endregion

        #region 原有逻辑辅助

        private bool RequiresCylindricalProjection() =>
            SupRulerController.RequiresCylindricalProjection(_rulerType);

        private TopoDS_Shape GetDocumentShape() => GetDocumentShape(contourOnly: false);

        /// <summary>
        /// Returns null without a document or without eligible bodies. Selected visible bodies with
        /// shapes are preferred, else all visible ones with shapes; both then pass the layer-output
        /// and marking-geometry filters. Contour mode swaps candidates for prepared contour bodies,
        /// which the using block disposes (a null resource is allowed). One candidate returns its
        /// clipped world shape; several become a compound that skips clips returning null.
        /// </summary>
        private TopoDS_Shape GetDocumentShape(bool contourOnly)
        {
            var ctx = InteractiveContext.Current;
            if (ctx?.Document == null) return null;

            // Prefer selected bodies; fall back to all visible bodies.
            var selected = ctx.WorkspaceController?.Selection?.SelectedEntities?
                .OfType<Body>().Where(b => b.IsVisible && b.Shape != null).ToList();
            var candidates = selected != null && selected.Count > 0
                ? selected
                : ctx.Document.OfType<Body>().Where(b => b.IsVisible && b.Shape != null).ToList();

            candidates = candidates
                .Where(LayerOutputPolicy.AllowsCurrentSelection)
                .Where(RotaryWorkAreaSession.HasMarkingGeometry).ToList();
            if (candidates.Count == 0) return null;

            RedLightContourGeometry contourGeometry = contourOnly
                ? RedLightHelper.PrepareContourBodies(candidates) : null;
            using (contourGeometry)
            {
                if (contourGeometry != null) candidates = contourGeometry.ToList();
                if (candidates.Count == 1)
                    return RotaryWorkAreaSession.ClipWorldShape(
                        RotaryWorkAreaSession.MarkingShape(
                            candidates[0], RedLightHelper.ToWorldBRep(candidates[0])),
                        _workDiameter, _enableYAxis && _rulerType != RulerType.Disk);

                var builder = new BRep_Builder();
                var compound = new TopoDS_Compound();
                builder.MakeCompound(compound);
                foreach (var body in candidates)
                {
                    var worldShape = RotaryWorkAreaSession.ClipWorldShape(
                        RotaryWorkAreaSession.MarkingShape(body, RedLightHelper.ToWorldBRep(body)),
                        _workDiameter, _enableYAxis && _rulerType != RulerType.Disk);
                    if (worldShape != null) builder.Add(compound, worldShape);
                }
                return compound;
            }
        }

        #endregion

        #region IExtensionAxisMarkDialog 接口实现

        /// <summary>
        /// External callers start marking through the same guarded, status-reporting path as the
        /// command. GoZeroAsync goes straight to the controller and does not touch the panel's
        /// operation counter.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct) => StartMarkObservedAsync(ct);

        void IExtensionAxisMarkDialog.StopMark() => OnStopMark();

        void IExtensionAxisMarkDialog.BeforeMark() => _controller.ExecuteBeforeMark();

        void IExtensionAxisMarkDialog.AfterMark() => _controller.ExecuteAfterMark();

        Task IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct) => _controller.GoZeroAsync(ct);

        /// <summary>
        /// Starting the red light is synchronous, so a completed task is returned.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartRedLightAsync()
        {
            OnStartRedLight();
            return Task.CompletedTask;
        }

        void IExtensionAxisMarkDialog.StopRedLight() => OnStopRedLight();

        #endregion

        #region 配置存取

        /// <summary>
        /// Loads from the fixed settings path. Any failure is ignored and leaves the current
        /// values.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var data = RulerFileService.Open(ExtensionAxisConfigPaths.SupRulerConfigPath);
                if (data != null)
                {
                    RulerFileService.ApplyToViewModel(data, this, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the panel state to the fixed settings path; errors are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var data = RulerFileService.CreateFromViewModel(this);
                RulerFileService.Save(ExtensionAxisConfigPaths.SupRulerConfigPath, data);
            }
            catch { }
        }

        #endregion

        #region Shared Hardware Config

        /// <summary>
        /// Persists the shared hardware configuration; errors are ignored.
        /// </summary>
        private void SaveSharedHardwareConfig()
        {
            try
            {
                if (_config != null)
                    ExtensionAxisConfig.Save(_config);
            }
            catch (Exception)
            {
            }
        }

        #endregion
        public void ShowPositioningPreview(double angle)
        {
            // Passes the current preview geometry, which is null while there are no ticks.
            _positioningPreview.Show(PreviewGeometry, angle);
        }

        public void CloseWorkspacePreview()
        {
            _positioningPreview.Cleanup();
        }

        /// <summary>
        /// Closes the preview, saves settings, removes the controller subscriptions and stops the
        /// timer; handlers on the tick list stay attached.
        /// </summary>
        public void Detach()
        {
            CloseWorkspacePreview();
            SaveSettings();
            _controller.StateChanged -= OnControllerStateChanged;
            _controller.ProgressChanged -= OnControllerProgressChanged;
            _controller.PropertyChanged -= OnControllerPropertyChanged;
            _elapsedTimer.Stop();
        }
    }
}
