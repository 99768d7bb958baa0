/*
 * Runs a rotary-axis angle-marking panel in one of two models fixed at construction. The repeat
 * model stamps one centered batch of document tracks at evenly spaced positions, set either by a
 * part count over a full circle or by a fixed angle increment. The by-graphic model marks each
 * body, or each leaf of an expanded group, at its own Z angle. Panel properties are copied into
 * RotAngleMarkController by SyncControllerSettings just before a mark, an offline preview or a
 * red-light run. Controller state, progress and position events flow back into IsMarking,
 * CurrentIndex, TotalMarkCount and CurrentAngle. The shared fields _activeUiOperations,
 * _stopRequested and _stopFailureStatus decide whether a command may start and which status text
 * is left once it ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 角度打标 VM：
    /// - 绘图模式 = 沿图绘制
    /// - 圆周等分模式 = 平均角度
    /// - 全圆模式 = 等分圆周
    /// </summary>
    public partial class RotAngleMarkPanelViewModel : BaseObject, IExtensionAxisMarkDialog
    {
        #region 字段

        /// <summary>
        /// Receives every axis setting and the document providers wired in the constructor; this
        /// view model never marks directly and only drives this controller.
        /// </summary>
        private readonly RotAngleMarkController _controller;
        /// <summary>
        /// Never null after construction, because the constructor falls back to
        /// ExtensionAxisConfig.Default. The same instance is handed to the controller, the rotary
        /// driver, the preview host and the mark helpers, so the WorkDiameter and IsAccurateZero
        /// writes below reach all of them.
        /// </summary>
        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// Chosen once in the constructor and never changed. It selects the repeat or by-graphic
        /// model, the settings file path, the real-mark factory and the preview host arguments.
        /// </summary>
        private readonly bool _isRepeatMode;
        /// <summary>
        /// When false, the constructor skips LoadSettings and Detach skips SaveSettings.
        /// </summary>
        private readonly bool _persistPanelSettings;

        /// <summary>
        /// _angleGap and _circleCount feed TargetCount and SaveSettings only in the by-graphic
        /// model. The repeat model uses _partNum and _angleInc instead.
        /// </summary>
        private double _angleGap = 30.0;
        private int _circleCount = 12;
        private int _axisIndex;
        private bool _useFullCircle = true;
        /// <summary>
        /// _partNum is kept at 1 or more by the PartNum setter, and _angleInc is kept positive by
        /// the AngleInc setter.
        /// </summary>
        private int _partNum = 4;
        private double _angleInc = 90;
        private double _workDiameter = 50;
        /// <summary>
        /// Set from _isRepeatMode in the constructor, so the initial value here is never the one
        /// that is used.
        /// </summary>
        private RotationMarkMode _markMode;

        #endregion

        #region 状态字段

        private bool _continuousMark;
        private bool _selectMark;
        private bool _inputTriggerEnabled;
        private int _inputPort;
        private bool _returnToStart = true;
        private bool _accurateZero;
        private double _currentAngle;          // 当前模拟位置；实体数值框还会格式化为三位小数
        private int _currentIndex;
        private int _totalMarkCount;
        private int _totalCount;
        private bool _isMarking;
        private double _totalTime;
        private double _moveDistance = 10.0;   // 每次移动的角度（左移/右移）
        /// <summary>
        /// Measures one mark run. StartMarkCoreAsync restarts it, it is stopped in every end path,
        /// and both the elapsed timer and the progress handler read it.
        /// </summary>
        private readonly Stopwatch _markStopwatch = new Stopwatch();
        /// <summary>
        /// Copies the stopwatch into TotalTime every 500 ms while the stopwatch runs, so the
        /// elapsed display advances between controller progress events.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Cleared before each run. When marking ends without failure it selects between the
        /// "stopped" and the "mark done" status.
        /// </summary>
        private bool _markStopRequested;
        private bool _isOfflinePreviewPlaying;
        private readonly RotaryWrapPreviewWindowHost _wrapPreview;
        /// <summary>
        /// Counts async UI commands in flight. RunAxisOperationAsync, StartMarkObservedAsync and
        /// OnStopRedLight increment it, and a positive value blocks new axis operations and red
        /// light.
        /// </summary>
        private int _activeUiOperations;
        /// <summary>
        /// Set by stop paths and by caught cancellations. An operation's finally block reads it to
        /// replace a completion status with "stopped".
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Holds the failure text from a stop or run, so that later "stopped" messages show it
        /// instead of a generic one.
        /// </summary>
        private string? _stopFailureStatus;
        /// <summary>
        /// Non-null only while StartRedLightCore builds its plan. During that time
        /// GetDocumentBodies returns copies of these contour bodies instead of the document bodies.
        /// </summary>
        private IReadOnlyList<Body>? _redLightContourBodies;
        private string _axisDirection = "X";
        private string _currentStatus = Tr.T("RotAngle_StatusReady");

        #endregion

        #region 构造与初始化

        /// <summary>True for the repeated circular model; false for a standalone by-object graphic model.</summary>
        public bool IsRepeatMode => _isRepeatMode;

        /// <summary>Graphic mode is the opposite repeat model, not an output-toggle replacement.</summary>
        public bool IsGraphicMode => !_isRepeatMode;

        /// <summary>本地 UI 模式，不表达任何激光输出状态。</summary>
        public RotationMarkMode MarkMode
        {
            // Changing the mode re-raises every mode flag and visibility flag that derives from
            // it.
            get => _markMode;
            set
            {
                if (_markMode != value)
                {
                    _markMode = value;
                    RaisePropertyChanged(nameof(MarkMode));
                    RaisePropertyChanged(nameof(IsEqualAngleMode));
                    RaisePropertyChanged(nameof(IsFullCircleMode));
                    RaisePropertyChanged(nameof(IsByGraphicMode));
                    RaisePropertyChanged(nameof(ShowAngleGap));
                    RaisePropertyChanged(nameof(ShowCircleCount));
                }
            }
        }

        public bool IsEqualAngleMode
        {
            // Acts like a radio button: assigning true switches the mode, and assigning false is
            // ignored, so unchecking one option never leaves the panel with no mode.
            get => _markMode == RotationMarkMode.EqualAngle;
            set { if (value) MarkMode = RotationMarkMode.EqualAngle; }
        }

        public bool IsFullCircleMode
        {
            get => _markMode == RotationMarkMode.FullCircle;
            set { if (value) MarkMode = RotationMarkMode.FullCircle; }
        }

        public bool IsByGraphicMode
        {
            get => _markMode == RotationMarkMode.ByGraphic;
            set { if (value) MarkMode = RotationMarkMode.ByGraphic; }
        }

        /// <summary>
        /// ShowAngleGap and ShowCircleCount follow _markMode, which only the by-graphic model lets
        /// the user change.
        /// </summary>
        public bool ShowAngleGap => _markMode == RotationMarkMode.EqualAngle;
        public bool ShowCircleCount => _markMode == RotationMarkMode.FullCircle;

        /// <summary>Whether repetitions use a full circle. Only meaningful in the repeat model.</summary>
        public bool UseFullCircle
        {
            get => _useFullCircle;
            set
            {
                // Also affects ShowAngleInc, ShowPartNum and TargetCount, so all three are
                // notified.
                if (_useFullCircle != value)
                {
                    _useFullCircle = value;
                    RaisePropertyChanged(nameof(UseFullCircle));
                    RaisePropertyChanged(nameof(ShowAngleInc));
                    RaisePropertyChanged(nameof(ShowPartNum));
                    RaisePropertyChanged(nameof(TargetCount));
                }
            }
        }

        /// <summary>Repetition count when using a full circle.</summary>
        public int PartNum
        {
            get => _partNum;
            set
            {
                // Clamps to at least 1. For example, 0 or -3 are both stored as 1, so a full
                // circle is never split into zero parts.
                int v = value < 1 ? 1 : value;
                if (_partNum != v)
                {
                    _partNum = v;
                    RaisePropertyChanged(nameof(PartNum));
                    RaisePropertyChanged(nameof(TargetCount));
                }
            }
        }

        /// <summary>Angle increment per repetition when not using a full circle.</summary>
        public double AngleInc
        {
            get => _angleInc;
            set
            {
                // Stores the magnitude and replaces values of zero or near zero with 90. For
                // example, -45 is stored as 45 and 0 as 90, so the step count derived from it
                // stays finite.
                double v = Math.Abs(value);
                if (v < 1e-6) v = 90.0;
                // Compared with a tolerance so that round-trips of the same value through a text
                // box do not raise notifications.
                if (Math.Abs(_angleInc - v) > 1e-9)
                {
                    _angleInc = v;
                    RaisePropertyChanged(nameof(AngleInc));
                    RaisePropertyChanged(nameof(TargetCount));
                }
            }
        }

        /// <summary>
        /// The increment box and the part-count box are shown only in the repeat model, and only
        /// one of them at a time, depending on UseFullCircle.
        /// </summary>
        public bool ShowAngleInc => _isRepeatMode && !_useFullCircle;
        public bool ShowPartNum => _isRepeatMode && _useFullCircle;

        /// <summary>间隔角度（用于 EqualAngle 模式）</summary>
        public double AngleGap
        {
            get => _angleGap;
            set
            {
                // Unlike AngleInc, this value is not clamped. Its positions come from
                // CalculateFixedStepPositionCount.
                if (Math.Abs(_angleGap - value) > 1e-9)
                {
                    _angleGap = value;
                    RaisePropertyChanged(nameof(AngleGap));
                    RaisePropertyChanged(nameof(TargetCount));
                }
            }
        }

        public int CircleCount
        {
            get => _circleCount;
            set
            {
                // Not clamped here. TargetCount applies Math.Max(1, ...) when it reads the value.
                if (_circleCount != value)
                {
                    _circleCount = value;
                    RaisePropertyChanged(nameof(CircleCount));
                    RaisePropertyChanged(nameof(TargetCount));
                }
            }
        }

        public int TargetCount
        {
            // Returns the number of mark positions the current settings imply. For example, the
            // repeat model with UseFullCircle true and PartNum 4 gives 4, and with UseFullCircle
            // false it gives the controller's fixed-step count for AngleInc.
            get
            {
                // In the by-graphic model the count comes from the panel-local MarkMode.
                // FullCircle uses CircleCount, raised to at least 1, and any other mode uses the
                // step count for AngleGap.
                if (!_isRepeatMode) return _markMode == RotationMarkMode.FullCircle
                    ? Math.Max(1, _circleCount)
                    : RotAngleMarkController.CalculateFixedStepPositionCount(_angleGap);
                return _useFullCircle
                    ? Math.Max(1, _partNum)
                    : RotAngleMarkController.CalculateFixedStepPositionCount(_angleInc);
            }
        }

        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                // A real change is written into the shared config and saved. It then refreshes an
                // open wrap preview, which also stops any offline playback.
                if (Math.Abs(_workDiameter - value) > 1e-9)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                    if (_config != null)
                    {
                        _config.WorkDiameter = value;
                        SaveSharedHardwareConfig();
                    }
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        private void SaveSharedHardwareConfig()
        {
            // A failed save is only written to debug output, so the panel keeps the new diameter
            // in memory even if the file was not updated.
            try { if (_config != null) ExtensionAxisConfig.Save(_config); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[RotAngleMarkPanelVM] SaveSharedHardwareConfig failed: {ex}"); }
        }
        public ExtensionAxisConfig AxisConfiguration => _config;

        public int AxisIndex
        {
            get => _axisIndex;
            set
            {
                if (_axisIndex != value)
                {
                    _axisIndex = value;
                    // Forwarded at once, so the controller addresses the chosen axis before the
                    // next command.
                    _controller.AxisIndex = value;
                    RaisePropertyChanged(nameof(AxisIndex));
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
                    // Pushed to the controller here and again in SyncControllerSettings before
                    // each run.
                    _controller.ContinuousMark = value;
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
                    // Changes what GetDocumentBodies returns: when true, only the selected
                    // markable bodies are used and the whole document is ignored.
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

        public int InputPort
        {
            get => _inputPort;
            set
            {
                if (_inputPort != value)
                {
                    _inputPort = value;
                    RaisePropertyChanged(nameof(InputPort));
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

        public bool AccurateZero
        {
            get => _accurateZero;
            set
            {
                if (_accurateZero != value)
                {
                    _accurateZero = value;
                    RaisePropertyChanged(nameof(AccurateZero));
                    // Updates the shared config in memory only. Nothing here saves it.
                    if (_config != null) _config.IsAccurateZero = value;
                }
            }
        }

        /// <summary>当前角度（度）</summary>
        public double CurrentAngle
        {
            get => _currentAngle;
            set
            {
                if (Math.Abs(_currentAngle - value) > 1e-9)
                {
                    // CurrentAngle has two text forms: two decimals with a degree sign, and three
                    // decimals for the numeric box. Both are notified together.
                    _currentAngle = value;
                    RaisePropertyChanged(nameof(CurrentAngle));
                    RaisePropertyChanged(nameof(CurrentAngleText));
                    RaisePropertyChanged(nameof(CurrentAngleValueText));
                }
            }
        }

        public string CurrentAngleText => $"{_currentAngle:F2}°";
        public string CurrentAngleValueText => $"{_currentAngle:F3}";
        /// <summary>
        /// An alias of TotalTimeText, so TotalTime re-raises it too.
        /// </summary>
        public string CurrentTimeText => TotalTimeText;

        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                if (_currentIndex != value)
                {
                    _currentIndex = value;
                    RaisePropertyChanged(nameof(CurrentIndex));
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
                // Negative values are stored as 0.
                int nv = value < 0 ? 0 : value;
                if (_totalCount != nv)
                {
                    _totalCount = nv;
                    RaisePropertyChanged(nameof(TotalCount));
                }
            }
        }

        public double MoveDistance
        {
            get => _moveDistance;
            set
            {
                if (Math.Abs(_moveDistance - value) > 1e-9)
                {
                    _moveDistance = value;
                    RaisePropertyChanged(nameof(MoveDistance));
                }
            }
        }

        /// <summary>
        /// Preset jog steps shown as strings, which the view presumably binds to MoveDistance.
        /// </summary>
        public ObservableCollection<string> MoveAngleOptions { get; } = new ObservableCollection<string>(new[]
        {
            "0.05", "0.10", "0.50", "1.00", "5.00", "10.00", "15.00", "30.00", "45.00", "60.00", "90.00", "180.00", "360.00"
        });

        /// <summary>
        /// 轴方向标签（用于显示所选轴的字母）
        /// </summary>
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

        /// <summary>True while an asynchronous command owns rotary axis, marker, or preview state.</summary>
        public bool IsOperationRunning => _activeUiOperations > 0;
        public string? StopFailureStatus => _stopFailureStatus;

        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                // Status text goes through OperatorErrorText.ForDisplay before the comparison, so
                // the equality check and the stored text both use the display form.
                value = OperatorErrorText.ForDisplay(value);
                if (_currentStatus != value) { _currentStatus = value; RaisePropertyChanged(nameof(CurrentStatus)); }
            }
        }

        public double TotalTime
        {
            get => _totalTime;
            private set
            {
                // Ignores changes of 0.1 s or less, which keeps the 500 ms timer and frequent
                // progress events from flooding notifications.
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
                // Uses TimeSpan components. For example, 3725 s shows as 01:02:05, and the Hours
                // component wraps after 23.
                var ts = TimeSpan.FromSeconds(_totalTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public bool IsMarking
        {
            get => _isMarking;
            private set
            {
                // CanMark, CanJog and CanOfflinePreview all derive from IsMarking, and command
                // availability is requeried, so buttons update without further calls.
                if (_isMarking != value)
                {
                    _isMarking = value;
                    RaisePropertyChanged(nameof(IsMarking));
                    RaisePropertyChanged(nameof(CanMark));
                    RaisePropertyChanged(nameof(CanJog));
                    RaisePropertyChanged(nameof(CanOfflinePreview));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool CanMark => !IsMarking;
        /// <summary>
        /// CanJog also reads controller.IsBusy, which raises no notification here. Handlers raise
        /// CanJog by hand after operations and state changes.
        /// </summary>
        public bool CanJog => !IsMarking && !_controller.IsBusy;

        public bool IsOfflinePreviewPlaying
        {
            get => _isOfflinePreviewPlaying;
            private set
            {
                if (_isOfflinePreviewPlaying != value)
                {
                    _isOfflinePreviewPlaying = value;
                    RaisePropertyChanged(nameof(IsOfflinePreviewPlaying));
                    RaisePropertyChanged(nameof(OfflinePreviewButtonText));
                    RaisePropertyChanged(nameof(CanOfflinePreview));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        // Disabled only while marking; can stop while playing.
        public bool CanOfflinePreview => !IsMarking || IsOfflinePreviewPlaying;

        public string OfflinePreviewButtonText =>
            Tr.T(IsOfflinePreviewPlaying ? "RotAxis_StopPreview" : "RotAxis_Preview");

        // IExtensionAxisMarkDialog 兼容属性
        public double CurrentPosition { get => _currentAngle; set => CurrentAngle = value; }

        /// <summary>
        /// 焦距（与 ExtensionAxisConfig 关联）
        /// </summary>
        public double FocusLength
        {
            // Reads and writes straight through to the shared config, so this value and the config
            // never disagree.
            get => _config?.FocusLength ?? 100.0;
            set { if (_config != null) _config.FocusLength = value; }
        }

        #endregion

        /// <summary>
        /// Passes the current diameter and a length of 0, since angle marking has no axial travel
        /// here.
        /// </summary>
        public void ShowPositioningPreview(double angle)
            => _wrapPreview.ShowPositioningPreview(_workDiameter, 0.0, angle);

        /// <summary>Creates the collapsible rotary preview pane.</summary>
        public System.Windows.Controls.Expander PreviewPane
            => _wrapPreview.GetPane(() => (_workDiameter, 0.0));

        /// <summary>Closes only the rotary preview; the original 3D document and window are unchanged.</summary>
        public void CloseWorkspacePreview() => _wrapPreview.Cleanup();

        /// <summary>使用当前文档图形打开滚圆预览。</summary>
        public void OnShown(bool openPreview = true)
        {
            // The null-conditional guards against a host that was never created. Passing false
            // opens nothing.
            if (openPreview) _wrapPreview?.OpenAndRefresh(_workDiameter, 0);
        }

        private void RefreshWrapPreviewIfOpen()
        {
            // Playback is stopped first, without resetting the pose or changing the status, so
            // that the refreshed scene does not keep animating an outdated plan.
            StopOfflinePreviewInternal(resetPose: false, updateStatus: false);
            _wrapPreview?.RefreshIfOpen(_workDiameter, 0);
        }

        #region Commands

        public ICommand StartMarkCommand { get; }
        public ICommand StopMarkCommand { get; }
        public ICommand GoZeroCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand OfflinePreviewCommand { get; }
        public ICommand StartRedLightCommand { get; }
        public ICommand StopRedLightCommand { get; }
        public ICommand MoveLeftCommand { get; }
        public ICommand MoveRightCommand { get; }
        public ICommand StopMoveCommand { get; }
        public ICommand OpenAxisParamsCommand { get; }

        #endregion

        #region 构造

        /// <summary>
        /// Default configuration, a motion card obtained from the host, the by-graphic model and
        /// persisted panel settings.
        /// </summary>
        public RotAngleMarkPanelViewModel()
            : this(null, null, false, true)
        {
        }

        /// <summary>
        /// By-graphic model with an explicit configuration and persisted settings.
        /// </summary>
        public RotAngleMarkPanelViewModel(ExtensionAxisConfig config, IMotionCard? motionCard)
            : this(config, motionCard, true)
        {
        }

        /// <summary>
        /// By-graphic model, with the caller choosing whether panel settings are loaded and saved.
        /// </summary>
        public RotAngleMarkPanelViewModel(ExtensionAxisConfig? config, IMotionCard? motionCard, bool persistPanelSettings)
            : this(config, motionCard, false, persistPanelSettings)
        {
        }

        /// <summary>
        /// The only constructor that can select the repeat model. Every public constructor chains
        /// here with repeatMode false.
        /// </summary>
        protected RotAngleMarkPanelViewModel(ExtensionAxisConfig? config, IMotionCard? motionCard, bool repeatMode,
                                             bool persistPanelSettings = true)
        {
            _persistPanelSettings = persistPanelSettings;
            _isRepeatMode = repeatMode;
            // Repeat panels start in FullCircle and by-graphic panels in ByGraphic.
            // SyncControllerSettings later overrides the controller's mode from UseFullCircle in
            // the repeat model.
            _markMode = repeatMode ? RotationMarkMode.FullCircle : RotationMarkMode.ByGraphic;
            // The config is forced to rotary mode. A positive saved diameter replaces the default
            // of 50.
            _config = config ?? ExtensionAxisConfig.Default;
            _config.IsRotaryAxis = true;
            if (_config.WorkDiameter > 1e-6) _workDiameter = _config.WorkDiameter;

            // Without a supplied card, the host's card reads and writes this panel's CurrentAngle,
            // so simulated motion shows up directly in the angle display.
            if (motionCard == null)
            {
                motionCard = MotionCardHost.GetExtensionAxisMotionCard(
                    _config,
                    () => CurrentAngle,
                    pos => CurrentAngle = pos);
            }

            _controller = new RotAngleMarkController(_config, motionCard);
            _axisIndex = _config.AxisIndex;
            // The providers are callbacks, so every call reads the document as it is at that
            // moment rather than a snapshot from construction.
            _controller.ShapeProvider = GetDocumentShape;
            _controller.MarkItemProvider = GetDocumentMarkItems;
            // The workpiece callback reads controller.MarkMode when invoked, which is why
            // StartMarkCoreAsync syncs settings before StartMarkAsync.
            _controller.PrepareWorkpieceAsync = ct =>
                RotaryMarkHelper.PrepareAngleMarkWorkpieceAsync(
                    GetDocumentBodies(),
                    _controller.MarkMode == RotationMarkMode.ByGraphic,
                    RotaryWorkAreaSession.GetWorkArea(_workDiameter),
                    _config, ct);
            _controller.RotaryDriver = new Cc3dRotaryAxisDriver(_config);
            // The repeat model marks the centered batch items as one track batch, while the
            // by-graphic model marks the document bodies through CreateRealMark.
            _controller.RealMarkAsync = repeatMode
                ? RotaryMarkHelper.CreateRealMarkForItemTrackBatch(GetCenteredBatchMarkItems, cylindricalConfig: _config)
                : RotaryMarkHelper.CreateRealMark(GetDocumentBodies);
            _controller.RealMarkItemAsync = RotaryMarkHelper.CreateRealMarkForItemTracks(cylindricalConfig: _config);
            // The preview host is keyed by view-model name. In the repeat model it gets no
            // per-item provider and false for the last flag.
            _wrapPreview = new RotaryWrapPreviewWindowHost(_config, GetDocumentBodies, repeatMode ? nameof(RotAngleMark2PanelViewModel) : nameof(RotAngleMarkPanelViewModel), repeatMode ? null : GetDocumentMarkItems, !repeatMode);
            // Closing the preview window stops offline playback without resetting the pose, but
            // still updates the status.
            _wrapPreview.Closed += () => StopOfflinePreviewInternal(false, true);

            // Subscriptions that keep IsMarking, progress, counts and angle in step with the
            // controller.
            _controller.StateChanged += OnControllerStateChanged;
            _controller.ProgressChanged += OnControllerProgressChanged;
            _controller.PropertyChanged += OnControllerPropertyChanged;

            // Start, go-zero, refresh, red light and both jog commands carry availability checks
            // tied to IsMarking and CanJog. Stop, reset and the axis-parameter dialog are always
            // enabled.
            StartMarkCommand = new RelayCommand(OnStartMark, CanStartMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            GoZeroCommand = new RelayCommand(OnGoZero, CanGoZero);
            ResetCommand = new RelayCommand(OnReset);
            RefreshCommand = new RelayCommand(OnRefresh, CanMove);
            OfflinePreviewCommand = new RelayCommand(OnOfflinePreview, () => CanOfflinePreview);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, CanStartRedLight);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            MoveLeftCommand = new RelayCommand(OnMoveLeft, () => CanJog);
            MoveRightCommand = new RelayCommand(OnMoveRight, () => CanJog);
            StopMoveCommand = new RelayCommand(OnStopMove);
            OpenAxisParamsCommand = new RelayCommand(OnOpenAxisParams);

            // The tick only copies elapsed time while the stopwatch runs, so a stray tick after a
            // run does not change TotalTime.
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _elapsedTimer.Tick += (_, _) =>
            {
                if (_markStopwatch.IsRunning)
                    TotalTime = _markStopwatch.Elapsed.TotalSeconds;
            };

            // Keep RotAngle panel on local settings only (not global Settings)
            if (_persistPanelSettings)
                LoadSettings();
        }
        #endregion
        #region 停止协调

        /// <summary>
        /// Marks a stop as requested, then runs each action in turn and catches its exception. A
        /// failing action records its text in _stopFailureStatus, and a later failure replaces an
        /// earlier one. The status then shows that failure, or "stopping" while marking, a busy
        /// controller or a held launch gate remains, and otherwise "stopped". OnStopRedLight calls
        /// it with no actions only to settle the status.
        /// </summary>
        private void StopActions(params Action[] actions)
        {
            _stopRequested = true;
            foreach (Action action in actions)
            {
                try { action(); }
                catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            }
            CurrentStatus = _stopFailureStatus
                ?? (IsMarking || _controller.IsBusy || LaserOperationLaunchGate.IsHeld
                    ? AxisSettingsText.T("RotaryWorkflowStopping") : Tr.T("RotAngle_StatusStopped"));
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Stops the rotary output tied to this controller.
        /// </summary>
        private void StopRotaryOutput()
        {
            RotaryCc3dOutputHost.StopFor(_controller);
        }

        #endregion

        #region 复合轴操作

        /// <summary>Set by RunAxisOperationAsync so the Jog buttons can report Ran/Preview/Failed.</summary>
        public ManualJogOutcome LastJogOutcome { get; private set; }

        /// <summary>Runs one async axis operation while exposing its state.</summary>
        private async Task RunAxisOperationAsync(Func<Task> operation, bool manualJog = false)
        {
            // Skips silently when another operation is in flight or jogging is blocked. Otherwise
            // it claims the operation slot and clears the stop state left over from the previous
            // command.
            if (IsOperationRunning || !CanJog) return;
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            if (manualJog)
            {
                // A manual jog moves from Ran to Completed, Preview, Cancelled or Failed,
                // depending on how the awaited operation ends.
                LastJogOutcome = ManualJogOutcome.Ran; // cleared if the action cannot run or fails
                CurrentStatus = AxisSettingsText.T("RotaryJogRunning");
            }
            try
            {
                await operation();
                // Completion is reported only if no stop was requested while the motion ran.
                if (manualJog && !_stopRequested)
                {
                    LastJogOutcome = ManualJogOutcome.Completed;
                    CurrentStatus = AxisSettingsText.T("RotaryJogCompleted");
                }
            }
            catch (AxisMotionNotSubmittedException) when (manualJog)
            {
                LastJogOutcome = ManualJogOutcome.Preview;
                CurrentStatus = AxisSettingsText.T("RotaryJogPreviewOnly");
            }
            catch (OperationCanceledException) { _stopRequested = true; if (manualJog) LastJogOutcome = ManualJogOutcome.Cancelled; }
            catch (Exception ex)
            {
                failed = true;
                if (manualJog) LastJogOutcome = ManualJogOutcome.Failed;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                // The slot is released before the status is settled. A stop that arrives after
                // completion still turns the outcome into Cancelled, while a failure keeps its
                // error text.
                _activeUiOperations--;
                if (manualJog && _stopRequested && !failed) LastJogOutcome = ManualJogOutcome.Cancelled;
                if (_stopRequested && !failed) CurrentStatus = _stopFailureStatus ?? Tr.T("RotAngle_StatusStopped");
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region 命令实现

        private bool CanStartMark() => !IsMarking;

        /// <summary>
        /// An async void handler for the command. StartMarkObservedAsync catches the exceptions
        /// itself, so none escape to the dispatcher.
        /// </summary>
        private async void OnStartMark() => await StartMarkObservedAsync();

        private async Task StartMarkObservedAsync(CancellationToken ct = default)
        {
            // Refuses to start while any UI operation, a mark or a busy controller is active, and
            // returns silently in those cases.
            if (IsOperationRunning || IsMarking || _controller.IsBusy) return;
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try { await StartMarkCoreAsync(); }
            catch (OperationCanceledException) { _stopRequested = true; }
            catch (Exception ex) { failed = true; CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally
            {
                _activeUiOperations--;
                // Each exit path stops timing and clears IsMarking, including early validation
                // returns, so the panel cannot remain in the marking state.
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                IsMarking = false;
                // After a stop without an exception, a recorded failure is shown first, then the
                // controller's LastError if its state is Failed, and otherwise "stopped".
                if (_stopRequested && !failed)
                    CurrentStatus = _stopFailureStatus
                        ?? (_controller.State == ExtensionAxisRunState.Failed
                            ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                            : Tr.T("RotAngle_StatusStopped"));
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void OnSegmentedMarkRejected(string operation)
        {
            // Ends a rejected segmented run: timing stops, marking clears, and a "busy" error is
            // shown and logged.
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            RotaryAxisDesktopLog.Log("[RotaryUI] Operation rejected: " + operation);
            CurrentStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException("another operation is busy")));
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnSegmentedMarkFault(Exception error)
        {
            // Cancellation shows any recorded failure, or "stopped", and leaves _stopFailureStatus
            // untouched. Other errors are recorded so a following stop keeps showing them.
            bool cancelled = error is OperationCanceledException;
            string status = error is OperationCanceledException
                ? _stopFailureStatus ?? Tr.T("RotAngle_StatusStopped")
                : RotaryOperationFeedback.Error(OperatorErrorText.Format(error));
            // A double Stop is expected and must not remove the already-shown failure.
            if (!cancelled) _stopFailureStatus = status;
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            CurrentStatus = status;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// 开始打标：校验图形与设备，关闭红光后把 UI 同步到 Controller 并运行。
        /// </summary>
        private async Task StartMarkCoreAsync()
        {
            // The output-selection scope wraps the whole start, so IsMarkableBody's layer check
            // runs inside it for each body gathered here and by the controller callbacks.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                // Returns with an error status when there is nothing to mark. The finally block in
                // StartMarkObservedAsync still resets timing and IsMarking.
                if (GetDocumentBodies().Count == 0)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RedLight_NoBodies"));
                    return;
                }

                // A missing or dead laser service stops the start before any red light or axis
                // command is sent.
                TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("ExtAxis_NoDeviceForMark"));
                    return;
                }

                // Red light must be off before marking. A returned error aborts the start and is
                // kept as the failure text.
                string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
                if (!string.IsNullOrEmpty(stopError))
                {
                    CurrentStatus = _stopFailureStatus = stopError;
                    return;
                }
                // A stop requested while the red light was being switched off ends the start
                // quietly. A mark or laser job that began meanwhile also prevents a second one.
                if (_stopRequested) return;
                if (IsMarking || svc.IsProcessing) return;

                // The mode is synced before the run, because the workpiece callback reads it.
                StopOfflinePreviewInternal(false, false);
                // The order matters: playback stops, the settings sync so the workpiece callback
                // sees the right mode, and only then is the timer started and the controller run.
                SyncControllerSettings();
                _markStopRequested = false;
                CurrentStatus = Tr.T("Common_StatusMarking");
                _markStopwatch.Restart();
                _elapsedTimer.Start();
                await _controller.StartMarkAsync();
            }
        }

        /// <summary>
        /// 把 UI（模式 + 角度参数 + 位置）同步到 Controller。
        /// </summary>
        private void SyncControllerSettings()
        {
            // In the repeat model the part count is raised to at least 1 again and converted to a
            // spacing. For example, 4 parts give AngleGap 90, and with UseFullCircle false the
            // spacing is |AngleInc|, or 90 when that is near zero.
            if (_isRepeatMode)
            {
                int parts = _partNum < 1 ? 1 : _partNum;
                _controller.MarkMode = _useFullCircle ? RotationMarkMode.FullCircle : RotationMarkMode.EqualAngle;
                _controller.CircleCount = parts;
                _controller.AngleGap = _useFullCircle
                    ? 360.0 / parts
                    : (Math.Abs(_angleInc) > 1e-6 ? Math.Abs(_angleInc) : 90.0);
            }
            else
            {
                // In the by-graphic model only the mode is pushed, since each item carries its own
                // angle. The panel's AngleGap and CircleCount are not sent.
                _controller.MarkMode = RotationMarkMode.ByGraphic;
            }
            _controller.TotalCount = _totalCount;
            _controller.ContinuousMark = _continuousMark;
            // Return-to-start comes from the shared config, not from this panel's ReturnToStart
            // property.
            _controller.ReturnToStartAfterMark = _config.ReturnToStartAfterMark;
            _controller.InputTriggerEnabled = InputTriggerEnabled;
            _controller.InputPort = InputPort;
            // The home angle is the config's zero offset in degrees, or 0 when there is no config.
            _controller.AxisHomeAngle = AxisHomeAngleDegrees();
        }

        private bool CanGoZero() => !IsMarking;

        /// <summary>
        /// The returned task is discarded. RunAxisOperationAsync handles its own exceptions and
        /// status.
        /// </summary>
        private void OnGoZero()
            => RunAxisOperationAsync(() => _controller.GoZeroAsync());

        private void OnReset()
        {
            // Clears the controller counters and every displayed counter, time and angle. It does
            // not stop a running mark.
            _controller.ResetCounters();
            _elapsedTimer.Stop();
            _markStopwatch.Reset();
            TotalMarkCount = 0;
            CurrentIndex = 0;
            TotalTime = 0;
            CurrentAngle = 0;
        }

        private void OnRefresh()
        {
            // Bodies are read before the preview refresh only to pick the status text. An empty
            // document still refreshes the preview.
            var bodies = GetDocumentBodies();
            // Existing comment explains the reset. The pose is reset here, unlike in
            // RefreshWrapPreviewIfOpen.
            StopOfflinePreviewInternal(resetPose: true, updateStatus: false);  // refresh re-renders on a static preview
            _wrapPreview?.RefreshIfOpen(_workDiameter, 0);
            CurrentStatus = bodies.Count > 0
                ? Tr.T("RotAngle_StatusRefreshed")
                : Tr.T("RotAngle_StatusRefreshedNoShape");
        }

        /// <summary>
        /// Hands the runner callbacks instead of values, so it reads playing state, settings and
        /// diameter when it needs them and syncs the controller before building the plan.
        /// </summary>
        private void OnOfflinePreview()
            => RotaryOfflinePreviewRunner.Toggle(new RotaryOfflinePreviewRequest
            {
                Preview = _wrapPreview,
                IsPlaying = () => IsOfflinePreviewPlaying,
                SetPlaying = value => IsOfflinePreviewPlaying = value,
                SetStatus = value => CurrentStatus = value,
                Validate = () =>
                {
                    // GetDocumentShape returns null when there are no markable bodies, and
                    // validation then fails with the "no bodies" status.
                    if (GetDocumentShape() != null) return true;
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RedLight_NoBodies"));
                    return false;
                },
                BeforeBuild = SyncControllerSettings,
                BuildPlan = BuildOfflinePreviewPlan,
                WorkDiameter = () => _workDiameter,
                WorkLength = () => 0d,
                CountUnit = Tr.T("RotAngle_PositionUnit"),
                EmptyStatus = () => Tr.T("RedLight_NoBodies"),
                ErrorStatus = ex => RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)),
                LogTag = "RotAngleMark"
            });

        private RotaryOfflinePreviewPlan BuildOfflinePreviewPlan()
        {
            // The repeat plan uses the same count and spacing rules as TargetCount and
            // SyncControllerSettings. For example, PartNum 6 with a full circle gives 6 positions
            // 60° apart, starting from the current angle.
            if (_isRepeatMode)
            {
                var repeatItems = GetCenteredBatchMarkItems();
                int positions = _useFullCircle ? Math.Max(1, _partNum) : RotAngleMarkController.CalculateFixedStepPositionCount(_angleInc);
                double spacing = _useFullCircle ? 360.0 / positions
                    : (Math.Abs(_angleInc) > 1e-6 ? Math.Abs(_angleInc) : 90.0);
                return RotaryOfflinePreviewPlanBuilder.BuildRotAngleRepeatPlan(
                    repeatItems, positions, spacing, _currentAngle,
                    AxisHomeAngleDegrees(), _config.ReturnToStartAfterMark, _config, _config.SettleTimeMs);
            }
            // The by-graphic plan walks the per-item mark list, each item at its own angle, from
            // the current angle and home offset.
            return RotaryOfflinePreviewPlanBuilder.BuildRotAngleByGraphicPlan(
                GetDocumentMarkItems(), _currentAngle, AxisHomeAngleDegrees(),
                _config.ReturnToStartAfterMark, _config, _config.SettleTimeMs);
        }

        /// <summary>
        /// Zero offset of the configured axis, in degrees. It is shared by the sync, the plans and
        /// the controller home angle.
        /// </summary>
        private double AxisHomeAngleDegrees()
            => _config?.GetZeroOffsetDegrees() ?? 0.0;
        /// <summary>
        /// The public stop resets the pose and reports the status. Internal callers choose both
        /// flags themselves.
        /// </summary>
        public void StopOfflinePreview() => StopOfflinePreviewInternal(true, true);

        private void StopOfflinePreviewInternal(bool resetPose, bool updateStatus)
            => RotaryOfflinePreviewRunner.Stop(_wrapPreview, IsOfflinePreviewPlaying,
                value => IsOfflinePreviewPlaying = value,
                value => CurrentStatus = value,
                resetPose, updateStatus);

        /// <summary>
        /// Red light needs a free operation slot and a jog-ready axis.
        /// </summary>
        private bool CanStartRedLight() => !IsOperationRunning && CanJog;

        /// <summary>
        /// A synchronous start: it does not claim an operation slot, and any exception becomes the
        /// status text instead of propagating.
        /// </summary>
        private void OnStartRedLight()
        {
            if (!CanStartRedLight()) return;
            _stopRequested = false; _stopFailureStatus = null;
            try { StartRedLightCore(); }
            catch (Exception ex) { CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
        }

        private void StartRedLightCore()
        {
            // Syncs the settings so the plan below matches what a real mark would do.
            SyncControllerSettings();

            // While the plan is built, GetDocumentBodies returns these contour bodies, so the
            // repeat batch or the per-item list is built from them. The field is cleared in
            // finally before the scope is disposed at the end of the method.
            using var scope = RedLightHelper.PrepareContourBodies(GetDocumentBodies());
            _redLightContourBodies = scope;
            List<Pnt> plan;
            try { plan = RedLightHelper.PreviewPlanToContourOutline(BuildOfflinePreviewPlan()); }
            finally { _redLightContourBodies = null; }
            // A failed start with no error message leaves the status as it was.
            if (RedLightHelper.StartRedLight(plan, out string? errorMessage))
            {
                CurrentStatus = Tr.T("RotAngle_StatusRedLight");
            }
            else if (!string.IsNullOrEmpty(errorMessage))
            {
                CurrentStatus = RotaryOperationFeedback.Error(string.Format(
                    Tr.T("RotAngle_StatusRedLightFailed"), errorMessage));
            }
        }

        /// <summary>
        /// Claims an operation slot while the red light is being stopped, so axis commands stay
        /// blocked. StopActions is called with no actions only to settle the final status.
        /// </summary>
        private async void OnStopRedLight()
        {
            _activeUiOperations++; _stopRequested = true;
            CurrentStatus = _stopFailureStatus ?? AxisSettingsText.T("RotaryWorkflowStopping");
            try
            {
                string? stopError = await RedLightHelper.StopRedLightAsync(RotaryOperationFeedback.Error);
                if (!string.IsNullOrEmpty(stopError)) _stopFailureStatus = stopError;
            }
            catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally { _activeUiOperations--; StopActions(); }
        }

        private bool CanMove() => CanJog;

        /// <summary>
        /// Left jog negates the step. For example, MoveDistance 10 jogs by -10°.
        /// </summary>
        private void OnMoveLeft() => JogAxis(-_moveDistance);
        private void OnMoveRight() => JogAxis(_moveDistance);

        /// <summary>
        /// 移动转轴指定角度
        /// </summary>
        private void JogAxis(double deltaDeg)
        {
            // A busy controller drops the jog request. Otherwise the move runs without being
            // awaited.
            if (_controller.IsBusy) return;
            _ = MoveAxisAndResyncAsync(deltaDeg);
        }

        /// <summary>
        /// CurrentAngle is re-read from the controller after the operation, whether it ran, was
        /// skipped, failed or was cancelled.
        /// </summary>
        private async Task MoveAxisAndResyncAsync(double deltaDeg)
        {
            await RunAxisOperationAsync(
                () => _controller.MoveAxisRelativeAsync(deltaDeg), manualJog: true);
            // 同步角度显示
            CurrentAngle = _controller.CurrentPosition;
        }

        /// <summary>
        /// The dialog gets the shared config plus a copy of the panel's marking values.
        /// ApplyAxisSettings reads them back.
        /// </summary>
        internal ExtensionAxisSetupDialog CreateAxisSettingsDialog()
            => new ExtensionAxisSetupDialog(_config, true, true, new RotaryMarkingParameters
            {
                TotalCount = TotalCount,
                ContinuousMark = ContinuousMark,
                SelectMark = SelectMark
            });

        private void OnOpenAxisParams()
        {
            var dlg = CreateAxisSettingsDialog();
            // The owner is the active window, or the main window when none is active, so the modal
            // dialog stays above the panel.
            dlg.Owner = System.Windows.Application.Current?.Windows
                            .OfType<System.Windows.Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow;
            if (dlg.ShowDialog() == true) ApplyAxisSettings(dlg);
        }

        /// <summary>
        /// Copies the dialog's marking values back through the setters, so ContinuousMark reaches
        /// the controller. The axis index is re-read from the config, which the dialog edits in
        /// place.
        /// </summary>
        internal void ApplyAxisSettings(ExtensionAxisSetupDialog dialog)
        {
            TotalCount = dialog.Marking.TotalCount;
            ContinuousMark = dialog.Marking.ContinuousMark;
            SelectMark = dialog.Marking.SelectMark ?? false;
            _axisIndex = _config.AxisIndex;
            RaisePropertyChanged(nameof(AxisIndex));
            // A positive diameter goes through the setter, which saves the config and refreshes
            // the preview. The preview is then refreshed again and the panel settings are saved.
            if (_config.WorkDiameter > 1e-6)
                WorkDiameter = _config.WorkDiameter;
            RefreshWrapPreviewIfOpen();
            SaveSettings();
        }

        #endregion

        #region Controller 事件

        private void OnControllerStateChanged(object sender, ExtensionAxisRunState state)
        {
            // Tracks the transition out of Marking, so the end-of-run work happens once per run
            // rather than on every state event.
            bool wasMarking = IsMarking;
            IsMarking = (state == ExtensionAxisRunState.Marking);
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
            if (wasMarking && !IsMarking)
            {
                // When marking ends, final time and count are captured, and the status reports
                // failure, stop or completion.
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
                TotalMarkCount = _controller.TotalMarkCount;
                CurrentStatus = state == ExtensionAxisRunState.Failed
                    ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                    : (_markStopRequested ? Tr.T("RotAngle_StatusStopped") : Tr.T("RotAngle_StatusMarkDone"));
                _markStopRequested = false;
            }
            // A Failed state also records the error as the stop failure, even when no marking
            // transition happened, so later stop messages keep it.
            if (state == ExtensionAxisRunState.Failed)
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)));
        }

        private void OnControllerProgressChanged(object sender, (int current, int total) e)
        {
            // Only the current index is shown. The total from the event is not stored here.
            CurrentIndex = e.current;

            if (_markStopwatch.IsRunning)
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
        }

        private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The controller's CurrentPosition and CurrentAngle both feed the single CurrentAngle
            // display.
            if (e.PropertyName == nameof(RotAngleMarkController.CurrentPosition))
            {
                CurrentAngle = _controller.CurrentPosition;
            }
            else if (e.PropertyName == nameof(RotAngleMarkController.CurrentAngle))
            {
                CurrentAngle = _controller.CurrentAngle;
            }
            else if (e.PropertyName == nameof(RotAngleMarkController.TotalMarkCount))
            {
                TotalMarkCount = _controller.TotalMarkCount;
            }
        }
        #endregion

        #region 文档交互

        /// <summary>
        /// Source order: the red-light contour override, then nothing without a document, then the
        /// selected markable bodies when SelectMark is on, and otherwise every markable body in the
        /// document. Each call returns a new list.
        /// </summary>
        private List<Body> GetDocumentBodies()
        {
            if (_redLightContourBodies != null) return _redLightContourBodies.ToList();
            var context = InteractiveContext.Current;
            if (context?.Document == null) return new List<Body>();

            var selection = context.WorkspaceController?.Selection;
            var selectedBodies = selection?.SelectedEntities?.OfType<Body>().Where(IsMarkableBody).ToList();

            if (_selectMark)
                return selectedBodies ?? new List<Body>();

            return context.Document.OfType<Body>().Where(IsMarkableBody).ToList();
        }

        /// <summary>
        /// 把文档图形包装成 MarkItem 列表（Body 级别，带局部变换）。
        /// 沿图模式用它把 Z 角度作为每段的角度。
        /// </summary>
        private IReadOnlyList<RotAngleMarkItem> GetDocumentMarkItems()
            => CenterOriginalItemsAfterClipping(
                BuildUncenteredMarkItems(GetDocumentBodies()),
                RotaryWorkAreaSession.GetWorkArea(_workDiameter));

        /// <summary>
        /// Takes the center from the unclipped tracks before clipping, then shifts each clipped
        /// item by that center, so clipping never moves the layout. For example, tracks spanning x
        /// 10..30 and y 0..20 give the center (20,10), and the point (30,20) becomes (10,10).
        /// </summary>
        internal static IReadOnlyList<RotAngleMarkItem> CenterOriginalItemsAfterClipping(
            IReadOnlyList<RotAngleMarkItem> original, RotaryWorkArea? area)
        {
            var center = ComputeTracksCenter(original.SelectMany(i => i.Tracks));
            return RotaryWorkAreaSession.ClipWorldItems(original, area).Select(i => new RotAngleMarkItem
            {
                Source = i.Source, SourceShape = i.SourceShape, PenIndex = i.PenIndex, Shape = i.Shape,
                Tracks = CenterTracksForRotAngleItem(i.Source as Body, i.Tracks, center),
                AngleDegrees = i.AngleDegrees, Name = i.Name
            }).ToList();
        }

        /// <summary>
        /// Groups without their own fill are split into one item per leaf. An empty group, or any
        /// other shape, becomes one item for the whole body. Bodies that produce no tracks are
        /// dropped, and each item's angle is the body's Z position.
        /// </summary>
        internal static IReadOnlyList<RotAngleMarkItem> BuildUncenteredMarkItems(IEnumerable<Body> bodies)
        {
            var items = new List<RotAngleMarkItem>();
            var converter = new SketchConverter();
            foreach (var b in bodies ?? Array.Empty<Body>())
            {
                if (!IsMarkableBody(b)) continue;
                if (b.Shape is Group2D group && !GroupOwnsFill(group))
                {
                    if (group.Children?.Count > 0)
                    {
                        AppendGroupMarkItems(b, group, Affine2D.Identity, b.Position.Z, converter, items, new HashSet<Group2D>(), b.Name);
                        continue;
                    }
                }
                var tracks = BuildTracksForRotAngleItem(b);
                if (tracks == null || tracks.Count == 0) continue;
                items.Add(new RotAngleMarkItem
                {
                    Source = b,
                    SourceShape = b.Shape,
                    PenIndex = b.PenNumber,
                    Shape = RedLightHelper.ToWorldBRep(b),
                    Tracks = tracks,
                    AngleDegrees = b.Position.Z,
                    Name = b.Name
                });
            }
            return items;
        }

        /// <summary>Adds one mark item per leaf child of a group, recursing into nested groups.</summary>
        private static bool AppendGroupMarkItems(Body body, Group2D group, Affine2D parentToBody, double leadingAngle,
            SketchConverter converter, List<RotAngleMarkItem> result, HashSet<Group2D> activeGroups, string? namePrefix)
        {
            if (body == null || group?.Children == null || !activeGroups.Add(group)) return false;
            // Conversion runs inside this group's participation scope. A process snapshot is
            // captured once and attached to every item that any child adds.
            using (ObjectMarkingParticipation.EnterConversion(group))
            {
                var originalSnapshot = ObjectProcessSnapshot.Capture(group);
                bool any = false; bool firstChild = true;
                var groupScale = Affine2D.Scale(group.ScaleX, group.ScaleY);
                foreach (var child in group.Children)
                {
                    if (child?.Shape == null) continue;
                    var childLocal = Affine2D.Translate(child.OffsetX, child.OffsetY)
                        .Multiply(Affine2D.RotSkewMirror(child.Rotation, child.SkewX, child.SkewY, child.MirrorX, child.MirrorY));
                    var shapeToBody = parentToBody.Multiply(groupScale).Multiply(childLocal);
                    // The body's leading angle is added only to the first child that actually
                    // produces items. For example, a body at Z 30 with children at Z 0 and 10
                    // gives angles 30 and 10.
                    double childAngle = child.Z + (firstChild ? leadingAngle : 0.0);
                    int before = result.Count;
                    string childName = string.IsNullOrWhiteSpace(child.Name) ? child.Shape.Name : child.Name;
                    // Names are built as paths such as "Body/Child/Grandchild", falling back to
                    // the shape name when a child has none.
                    string namePath = string.IsNullOrWhiteSpace(namePrefix)
                        ? childName : namePrefix + "/" + childName;
                    if (child.Shape is Group2D childGroup && !GroupOwnsFill(childGroup))
                        AppendGroupMarkItems(body, childGroup, shapeToBody, childAngle, converter, result, activeGroups, namePath);
                    else
                    {
                        var tracks = converter.ConvertEmbeddedShapeToTracks(child.Shape);
                        TransformEmbeddedTracks(tracks, shapeToBody, body.GetTransformation());
                        if (tracks.Count > 0)
                        {
                            // Tracks without a pen (negative index) take the child's pen number.
                            foreach (var track in tracks)
                                if (track != null && track.PenIndex < 0) track.PenIndex = child.PenNumber;
                            result.Add(new RotAngleMarkItem
                            {
                                Source = body, SourceShape = child.Shape, PenIndex = child.PenNumber, Tracks = tracks,
                                AngleDegrees = childAngle, Name = namePath
                            });
                        }
                    }
                    // firstChild and any change only when this child added items, so a child that
                    // produces nothing does not use up the leading angle.
                    if (result.Count > before)
                    {
                        for (int i = before; i < result.Count; i++)
                            ObjectProcessSnapshot.Attach(originalSnapshot, result[i].Tracks, group.Guid);
                        any = true; firstChild = false;
                    }
                }
                // Removing the group again lets the same group be expanded at separate, non-nested
                // places.
                activeGroups.Remove(group); return any;
            }
        }

        /// <summary>Maps embedded child points through the shape-to-body transform and then the body transform.</summary>
        private static void TransformEmbeddedTracks(IReadOnlyList<LaserTrack> tracks, Affine2D shapeToBody, Trsf bodyTransform)
        {
            // Rewrites the points in place: shape space to body space through the affine, then to
            // world space through the body transform. Z is flattened to 0.
            if (tracks == null) return;
            foreach (var track in tracks)
            {
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    var (modelX, modelY) = shapeToBody.TransformPoint(p.X, p.Y);
                    var world = new Pnt(modelX, modelY, 0).Transformed(bodyTransform);
                    track.Points[i] = new Pnt(world.X, world.Y, 0);
                }
            }
        }

        /// <summary>
        /// A group with an active fill keeps its fill as one unit, so it is converted whole and not
        /// split into children.
        /// </summary>
        private static bool GroupOwnsFill(Group2D group)
            => group?.Engraving?.IsFillEnabled == true && group.Engraving.Style != HatchStyle.None;

        private static List<LaserTrack> BuildTracksForRotAngleItem(Body body)
        {
            if (body == null) return new List<LaserTrack>();
            return new SketchConverter().ConvertBodyToTracks(body);
        }

        /// <summary>
        /// Compute the XY AABB center of a set of laser tracks.
        /// </summary>
        private static Pnt ComputeTracksCenter(IEnumerable<LaserTrack> tracks)
        {
            // Returns the centre of the XY bounding box of all points, not their average. With no
            // points it returns the origin, so centering leaves the tracks unmoved.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            int count = 0;
            foreach (var t in tracks ?? Array.Empty<LaserTrack>())
            {
                if (t?.Points == null) continue;
                foreach (var p in t.Points)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                    count++;
                }
            }
            if (count == 0) return Pnt.Origin;
            return new Pnt((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0);
        }

        /// <summary>
        /// Center one ItemTrack's world-space tracks by translating
        /// every point by (-center.X, -center.Y).
        /// </summary>
        private static IReadOnlyList<LaserTrack> CenterTracksForRotAngleItem(
            Body body, IReadOnlyList<LaserTrack> tracks, Pnt center)
        {
            // Translates each point in place and returns the same list, so the caller's track
            // objects are modified. An empty or null input gives an empty array.
            if (tracks == null || tracks.Count == 0)
                return Array.Empty<LaserTrack>();
            Trsf inverse = new Trsf();
            inverse.SetTranslation(new Vec(-center.X, -center.Y, 0));
            foreach (var t in tracks)
            {
                if (t?.Points == null) continue;
                for (int i = 0; i < t.Points.Count; i++)
                {
                    var p = t.Points[i].Transformed(inverse);
                    t.Points[i] = new Pnt(p.X, p.Y, 0);
                }
            }
            return tracks;
        }

        /// <summary>
        /// Per-repeat track building: returns one MarkItem per Body
        /// in the document, each carrying its own world-space track list,
        /// centered after clipping to the work area.
        /// </summary>
        private IReadOnlyList<RotAngleMarkItem> GetCenteredBatchMarkItems()
            => CenterOriginalItemsAfterClipping(
                BuildUncenteredBatchMarkItems(GetDocumentBodies()),
                RotaryWorkAreaSession.GetWorkArea(_workDiameter));

        internal static IReadOnlyList<RotAngleMarkItem> BuildUncenteredBatchMarkItems(IEnumerable<Body> bodies)
        {
            var converter = new SketchConverter();
            // Unlike BuildUncenteredMarkItems, this applies no markable filter and no group
            // expansion and keeps items with empty tracks. The angle is always 0, because the
            // repeat plan supplies the positions.
            return bodies
                    .Select(body => new RotAngleMarkItem
                    {
                        Source = body,
                        SourceShape = body.Shape,
                        PenIndex = body.PenNumber,
                        Shape = RedLightHelper.ToWorldBRep(body),
                        Tracks = converter.ConvertBodyToTracks(body),
                        AngleDegrees = 0.0,
                        Name = body.Name
                    })
                    .ToList();
        }

        /// <summary>
        /// A body counts only if it is visible, engravable, allowed by the current layer output
        /// selection and has marking geometry.
        /// </summary>
        private static bool IsMarkableBody(Body b)
            => b != null && b.IsVisible && b.Shape is IEngravable && LayerOutputPolicy.AllowsCurrentSelection(b) && RotaryWorkAreaSession.HasMarkingGeometry(b);

        private TopoDS_Shape GetDocumentShape()
        {
            // With no bodies this returns null, and with one body it returns its clipped shape
            // directly. Several bodies go into one compound, and bodies whose clipped shape is
            // null are skipped.
            var bodies = GetDocumentBodies();
            if (bodies.Count == 0) return null;
            if (bodies.Count == 1)
                return RotaryWorkAreaSession.ClipWorldShape(RotaryWorkAreaSession.MarkingShape(bodies[0], RedLightHelper.ToWorldBRep(bodies[0])), _workDiameter);

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            foreach (var body in bodies)
            {
                var shape = RotaryWorkAreaSession.ClipWorldShape(RotaryWorkAreaSession.MarkingShape(body, RedLightHelper.ToWorldBRep(body)), _workDiameter);
                if (shape != null)
                    builder.Add(compound, shape);
            }

            return compound;
        }

        public IEnumerable<Body> GetWorkAreaSourceBodies() => GetDocumentBodies();
        /// <summary>
        /// Playback stops without touching pose or status, the timer stops, settings are saved when
        /// persistence is enabled, and the preview host is cleaned up.
        /// </summary>
        public void Detach()
        {
            StopOfflinePreviewInternal(resetPose: false, updateStatus: false);
            _elapsedTimer.Stop();
            if (_persistPanelSettings) SaveSettings();
            _wrapPreview?.Cleanup();
        }
        #endregion
        #region 设置保存/加载

        private void LoadSettings()
        {
            ExtensionAxisConfigPersistence.RotAngleMarkConfig cfg;
            try
            {
                // Each model reads its own file. A load exception or a null result leaves the
                // in-memory defaults unchanged.
                cfg = ExtensionAxisConfigPersistence.LoadRotAngleMarkConfig(
                    _isRepeatMode
                        ? ExtensionAxisConfigPaths.RotAngleMark2ConfigPath
                        : ExtensionAxisConfigPaths.RotAngleMarkConfigPath);
            }
            catch { return; /* 首次配置文件可空 */ }

            if (cfg == null) return;

            // A saved move distance is applied only when positive. Counts and flags are applied
            // through their setters, so clamping and forwarding to the controller still happen.
            if (cfg.MoveDistance > 1e-6) MoveDistance = cfg.MoveDistance;
            TotalCount = cfg.TotalCount;
            ContinuousMark = cfg.ContinuousMark;
            SelectMark = cfg.SelectMark;

            if (_isRepeatMode)
            {
                // Full circle is assumed unless the file holds repeat data saved in EqualAngle
                // mode. The increment falls back to the saved move distance when no angle gap was
                // stored, and the by-graphic model restores no mode values.
                bool hasRepeatData = cfg.CircleCount > 0 || Math.Abs(cfg.AngleGap) > 1e-6;
                UseFullCircle = !hasRepeatData || cfg.MarkMode != RotationMarkMode.EqualAngle;
                if (cfg.CircleCount > 0) PartNum = cfg.CircleCount;
                if (Math.Abs(cfg.AngleGap) > 1e-6) AngleInc = cfg.AngleGap;
                else if (cfg.MoveDistance > 1e-6) AngleInc = cfg.MoveDistance;
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Repeat panels store AngleInc and PartNum in the AngleGap and CircleCount fields,
                // mirroring how LoadSettings reads them. Write errors are swallowed.
                var cfg = new ExtensionAxisConfigPersistence.RotAngleMarkConfig
                {
                    MarkMode = _isRepeatMode
                        ? (_useFullCircle ? RotationMarkMode.FullCircle : RotationMarkMode.EqualAngle)
                        : RotationMarkMode.ByGraphic,
                    AngleGap = _isRepeatMode ? _angleInc : _angleGap,
                    CircleCount = _isRepeatMode ? _partNum : _circleCount,
                    MoveDistance = _moveDistance,
                    TotalCount = _totalCount,
                    ContinuousMark = _continuousMark,
                    SelectMark = _selectMark
                };
                ExtensionAxisConfigPersistence.SaveRotAngleMarkConfig(cfg,
                    _isRepeatMode
                        ? ExtensionAxisConfigPaths.RotAngleMark2ConfigPath
                        : ExtensionAxisConfigPaths.RotAngleMarkConfigPath);
            }
            catch { /* 保存失败不影响使用 */ }
        }
        #endregion

        #region IExtensionAxisMarkDialog 明确实现

        /// <summary>
        /// The interface start goes through the same guarded path as the command, so it also
        /// refuses while another operation runs.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct) => StartMarkObservedAsync(ct);

        void IExtensionAxisMarkDialog.StopMark() => OnStopMark();

        /// <summary>
        /// The before-mark and after-mark hooks and go-zero go straight to the controller, skipping
        /// the panel's operation slot and status handling.
        /// </summary>
        void IExtensionAxisMarkDialog.BeforeMark() => _controller.ExecuteBeforeMark();
        void IExtensionAxisMarkDialog.AfterMark() => _controller.ExecuteAfterMark();
        Task IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct) => _controller.GoZeroAsync(ct);
        /// <summary>
        /// Red light starts synchronously, so the returned task is already complete.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartRedLightAsync() { OnStartRedLight(); return Task.CompletedTask; }
        void IExtensionAxisMarkDialog.StopRedLight() => OnStopRedLight();
        #endregion
    }

}
