/*
 * Drives an XY stage control panel. It loads the stage config and the last position from local
 * settings, then builds the motion card and controller around them and exposes positions, switch
 * states, speed and commands for binding. Two background loops poll the card, switches every 250
 * ms and positions every 50 ms, and apply each snapshot on the dispatcher. Position setters only
 * raise dirty flags, which a render-frame hook flushes at most 25 times a second, and jog commands
 * queue triggers for per-axis-and-direction worker tasks that speed up while the triggers keep
 * coming. _SaveConfig and SaveState only mark data for saving: a 500 ms idle timer does the
 * writing, and Dispose does one last synchronous flush.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.XYStage;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.XYStage;

/// <summary>
/// XY 平台控制面板 ViewModel
/// </summary>
public sealed class XYStagePanelViewModel : BaseObject, IDisposable
{
    /// <summary>
    /// Set once by Dispose. The polling loops, the flush handlers and the jog workers all check it
    /// and stop or do nothing once it is true.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The constructor loads with this key and both save paths write with it, so config changes
    /// survive between sessions.
    /// </summary>
    private const string _ConfigSettingsKey = "XYStageConfig";
    /// <summary>
    /// The position stored under this key is read only when RememberPosition is true, and it is
    /// written only under the same condition.
    /// </summary>
    private const string _PanelStateSettingsKey = "XYStagePanelState";

    /// <summary>
    /// Shared with the motion card factory, the controller and the settings dialog. Its
    /// PropertyChanged event drives IO re-registration, compensation reloads and config saves in
    /// _Config_PropertyChanged.
    /// </summary>
    private readonly XYStageConfig _config;
    private readonly XYStageController _controller;
    private readonly IXYMotionCard _motionCard;
    /// <summary>
    /// Every 500 ms at idle priority it writes whatever SaveState and _SaveConfig have marked, so
    /// rapid edits collapse into one write.
    /// </summary>
    private readonly DispatcherTimer _saveDebounceTimer;
    /// <summary>
    /// One token stops both polling loops. Dispose cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _statusLoopCts = new CancellationTokenSource();
    private Task _switchPollTask;
    private Task _positionPollTask;
    /// <summary>
    /// Holds the external input registrations built in _RegisterExternalIo. The switch loop polls
    /// it on each cycle, off the UI thread.
    /// </summary>
    private readonly ExternalIoWatcher _ioWatcher = new ExternalIoWatcher();
    /// <summary>
    /// Kept so Dispose can remove the same delegate from CompositionTarget.Rendering.
    /// </summary>
    private EventHandler _renderingHandler;
    /// <summary>
    /// These cached event args avoid one allocation per notification, since flushes can run up to
    /// 25 times a second.
    /// </summary>
    private static readonly PropertyChangedEventArgs _XDisplayPositionArgs = new PropertyChangedEventArgs("X_DisplayPosition");
    private static readonly PropertyChangedEventArgs _YDisplayPositionArgs = new PropertyChangedEventArgs("Y_DisplayPosition");
    private static readonly PropertyChangedEventArgs _XEncoderPositionArgs = new PropertyChangedEventArgs("X_EncoderPosition");
    private static readonly PropertyChangedEventArgs _YEncoderPositionArgs = new PropertyChangedEventArgs("Y_EncoderPosition");
    /// <summary>
    /// One twenty-fifth of a second in Stopwatch ticks. If Stopwatch.Frequency is 10,000,000, this
    /// is 400,000 ticks, so flushes are at least 40 ms apart.
    /// </summary>
    private static readonly long _FlushIntervalTicks = Stopwatch.Frequency / 25;
    /// <summary>
    /// Timestamp of the last flush. Only _OnRendering reads or writes it, on the UI thread.
    /// </summary>
    private long _lastFlushTicks;
    /// <summary>
    /// Switch and soft-limit states are read off the UI thread in one pass and applied together on
    /// the dispatcher. Valid says the snapshot should be applied, while SwitchesValid says the card
    /// reads succeeded, so soft limits still update when the card throws.
    /// </summary>
    private struct SwitchStatusSnapshot
    {
        public bool Valid;
        public bool SwitchesValid;
        public bool XPositiveLimit, XNegativeLimit, XHome, XTargetReached, XIndex;
        public bool YPositiveLimit, YNegativeLimit, YHome, YTargetReached, YIndex;
        public bool XPositiveSoftLimit, XNegativeSoftLimit;
        public bool YPositiveSoftLimit, YNegativeSoftLimit;
    }
    /// <summary>Jog 每次按下触发一次 _JogAsync；按开始计时、按止则清零；0.45 秒内无新触发视为松开。</summary>
    private readonly Dictionary<(XYAxis Axis, int Direction), JogHoldState> _jogHoldStates = new Dictionary<(XYAxis Axis, int Direction), JogHoldState>();

    /// <summary>
    /// Guards the jog-state dictionary and each state's trigger counters and WorkerRunning flag.
    /// These are shared between _JogAsync callers and the worker tasks; with the four jog commands
    /// shown, the dictionary holds at most four entries and never removes one.
    /// </summary>
    private readonly object _jogStateSync = new object();

    /// <summary>同一方向连续触发间隔不超过此值视为「按住」，否则视为新一次按住计时。</summary>
    private const int _jogHoldResetMs = 450;
    /// <summary>
    /// Jog 循环中周期性落盘配置/状态的最小间隔，避免高频触发导致 I/O 阻塞 UI。
    /// </summary>
    private const int _jogStateSaveThrottleMs = 800;

    // 标记磁盘保存（避免拖拽时每次属性变更都写文件）
    private bool _needSaveConfig;
    /// <summary>
    /// Set by SaveState and cleared by the flush that writes it. Setting it again while a write is
    /// running leads to another write on a later timer tick.
    /// </summary>
    private bool _needSaveState;
    /// <summary>
    /// Holds 0 or 1 and is taken with Interlocked.CompareExchange, so the timer flush, its
    /// background state write and the dispose flush each need it before writing.
    /// </summary>
    private int _saveInProgress;

    // ── 自动轮询状态变量 ──
    private struct PositionSnapshot
    {
        /// <summary>
        /// CommandValid and EncoderValid control which half _ApplyPositionSnapshot copies. A
        /// default snapshot has both false and is not dispatched at all.
        /// </summary>
        public bool CommandValid;
        public bool EncoderValid;
        public double XCommandMm;
        public double YCommandMm;
        public double XEncoderMm;
        public double YEncoderMm;
    }

    // ── 实时位置属性（X/Y）──（高频：UI 由 <see cref="_renderingHandler"/> 每帧脏标记刷新）──
    private double _xPosition;
    /// <summary>
    /// The dirty flags are volatile because the setters can run off the UI thread, through the
    /// controller and motion card callbacks, while _FlushPositionDisplay clears the flags on the UI
    /// thread.
    /// </summary>
    private volatile bool _xPositionDirty;
    private double _xEncoderPosition;
    private volatile bool _xEncoderDirty;
    private double _yPosition;
    private volatile bool _yPositionDirty;
    private double _yEncoderPosition;
    private volatile bool _yEncoderDirty;
    /// <summary>
    /// Each flag is cleared before its notification is raised, so a setter that marks it again
    /// during the raise is caught on the next flush rather than lost. For X and Y positions only
    /// the display properties are raised here, not X_Position or the machine positions.
    /// </summary>
    private void _FlushPositionDisplay()
    {
        if (_disposed) return;
        if (_xPositionDirty)
        {
            _xPositionDirty = false;
            RaisePropertyChanged(_XDisplayPositionArgs);
        }
        if (_yPositionDirty)
        {
            _yPositionDirty = false;
            RaisePropertyChanged(_YDisplayPositionArgs);
        }
        if (_xEncoderDirty)
        {
            _xEncoderDirty = false;
            RaisePropertyChanged(_XEncoderPositionArgs);
        }
        if (_yEncoderDirty)
        {
            _yEncoderDirty = false;
            RaisePropertyChanged(_YEncoderPositionArgs);
        }
    }

    /// <summary>
    /// Runs on every WPF render frame, and the tick check limits flushing to the interval above. At
    /// 60 fps, frames come 16.7 ms apart, so with a 40 ms interval a flush happens on every third
    /// frame, about 50 ms apart.
    /// </summary>
    private void _OnRendering(object sender, EventArgs e)
    {
        if (_disposed) return;
        long now = Stopwatch.GetTimestamp();
        if (now - _lastFlushTicks < _FlushIntervalTicks) return;
        _lastFlushTicks = now;
        _FlushPositionDisplay();
    }

    /// <summary>X 轴机床坐标（仅显示用，不写 <see cref="_config"/>：否则每帧虚拟机抖动会触发整配置落盘）。</summary>
    public double X_Position
    {
        get => Volatile.Read(ref _xPosition);
        set
        {
            // A change below 1e-9 mm counts as no change, so repeated identical poll values leave
            // the flag clear and cause no UI update. The volatile read and write keep the double
            // coherent across threads.
            if (Math.Abs(Volatile.Read(ref _xPosition) - value) > 1e-9)
            {
                Volatile.Write(ref _xPosition, value);
                _xPositionDirty = true;
            }
        }
    }

    /// <summary>X 轴当前机床坐标（考虑 X 轴原点偏移后的机床绝对位置，用于显示）</summary>
    public double X_MachinePosition => Volatile.Read(ref _xPosition) + _config.X_ProgramOrigin;

    /// <summary>X 轴光栅尺编码器实际位置（mm，由光栅线数/单位计算；不写 <see cref="_config"/>）。</summary>
    public double X_EncoderPosition
    {
        get => Volatile.Read(ref _xEncoderPosition);
        set
        {
            if (Math.Abs(Volatile.Read(ref _xEncoderPosition) - value) > 1e-9)
            {
                Volatile.Write(ref _xEncoderPosition, value);
                _xEncoderDirty = true;
            }
        }
    }

    /// <summary>Y 轴机床坐标（仅显示用，不写 <see cref="_config"/>：否则每帧虚拟机抖动会触发整配置落盘）。</summary>
    public double Y_Position
    {
        get => Volatile.Read(ref _yPosition);
        set
        {
            if (Math.Abs(Volatile.Read(ref _yPosition) - value) > 1e-9)
            {
                Volatile.Write(ref _yPosition, value);
                _yPositionDirty = true;
            }
        }
    }

    /// <summary>Y 轴当前机床坐标（考虑 Y 轴原点偏移后的机床绝对位置，用于显示）</summary>
    public double Y_MachinePosition => Volatile.Read(ref _yPosition) + _config.Y_ProgramOrigin;

    /// <summary>Y 轴光栅尺编码器实际位置（mm，由光栅线数/单位计算；不写 <see cref="_config"/>）。</summary>
    public double Y_EncoderPosition
    {
        get => Volatile.Read(ref _yEncoderPosition);
        set
        {
            if (Math.Abs(Volatile.Read(ref _yEncoderPosition) - value) > 1e-9)
            {
                Volatile.Write(ref _yEncoderPosition, value);
                _yEncoderDirty = true;
            }
        }
    }

    // ── 速度控制 ──
    public double SpeedPercent
    {
        // The value lives in the config rather than in a field here, so the controller and the
        // save path see the same speed as the panel.
        get => _config.SpeedPercent;
        set
        {
            // Clamped to the range 1 to 200: 250 becomes 200 and 0 becomes 1. Jog acceleration in
            // _GetJogSpeedPercent can still push the speed actually used above 200, up to 400.
            double clamped = Math.Max(1.0, Math.Min(200.0, value));
            if (Math.Abs(_config.SpeedPercent - clamped) > 1e-9)
            {
                _config.SpeedPercent = clamped;
                RaisePropertyChanged(nameof(SpeedPercent));
            }
        }
    }

    // ── 限位/状态输入引脚 ──
    private bool _x_IsPositiveLimit;
    /// <summary>
    /// The hardware switch properties are written from _ApplySwitchSnapshot on the dispatcher and
    /// raise only when the value changes, so steady 250 ms polls produce no notifications.
    /// </summary>
    public bool X_IsPositiveLimit
    {
        get => _x_IsPositiveLimit;
        set { if (_x_IsPositiveLimit != value) { _x_IsPositiveLimit = value; RaisePropertyChanged(nameof(X_IsPositiveLimit)); } }
    }

    private bool _x_IsNegativeLimit;
    public bool X_IsNegativeLimit
    {
        get => _x_IsNegativeLimit;
        set { if (_x_IsNegativeLimit != value) { _x_IsNegativeLimit = value; RaisePropertyChanged(nameof(X_IsNegativeLimit)); } }
    }

    private bool _x_IsHome;
    public bool X_IsHome
    {
        get => _x_IsHome;
        set { if (_x_IsHome != value) { _x_IsHome = value; RaisePropertyChanged(nameof(X_IsHome)); } }
    }

    /// <summary>
    /// Starts true, so the panel shows the target as reached until the first successful switch poll
    /// says otherwise.
    /// </summary>
    private bool _x_IsTargetReached = true;
    public bool X_IsTargetReached
    {
        get => _x_IsTargetReached;
        set { if (_x_IsTargetReached != value) { _x_IsTargetReached = value; RaisePropertyChanged(nameof(X_IsTargetReached)); } }
    }

    // ── X 轴软限位触发状态 ──
    private bool _x_IsPositiveSoftLimit;
    /// <summary>
    /// The soft-limit flags come from comparing the current position with the configured limits in
    /// _ReadSwitchSnapshot, not from card inputs.
    /// </summary>
    public bool X_IsPositiveSoftLimit
    {
        get => _x_IsPositiveSoftLimit;
        set { if (_x_IsPositiveSoftLimit != value) { _x_IsPositiveSoftLimit = value; RaisePropertyChanged(nameof(X_IsPositiveSoftLimit)); } }
    }

    private bool _x_IsNegativeSoftLimit;
    public bool X_IsNegativeSoftLimit
    {
        get => _x_IsNegativeSoftLimit;
        set { if (_x_IsNegativeSoftLimit != value) { _x_IsNegativeSoftLimit = value; RaisePropertyChanged(nameof(X_IsNegativeSoftLimit)); } }
    }

    private bool _x_IsIndexPoint;
    public bool X_IsIndexPoint
    {
        get => _x_IsIndexPoint;
        set { if (_x_IsIndexPoint != value) { _x_IsIndexPoint = value; RaisePropertyChanged(nameof(X_IsIndexPoint)); } }
    }

    private bool _y_IsPositiveLimit;
    public bool Y_IsPositiveLimit
    {
        get => _y_IsPositiveLimit;
        set { if (_y_IsPositiveLimit != value) { _y_IsPositiveLimit = value; RaisePropertyChanged(nameof(Y_IsPositiveLimit)); } }
    }

    private bool _y_IsNegativeLimit;
    public bool Y_IsNegativeLimit
    {
        get => _y_IsNegativeLimit;
        set { if (_y_IsNegativeLimit != value) { _y_IsNegativeLimit = value; RaisePropertyChanged(nameof(Y_IsNegativeLimit)); } }
    }

    private bool _y_IsHome;
    public bool Y_IsHome
    {
        get => _y_IsHome;
        set { if (_y_IsHome != value) { _y_IsHome = value; RaisePropertyChanged(nameof(Y_IsHome)); } }
    }

    private bool _y_IsTargetReached = true;
    public bool Y_IsTargetReached
    {
        get => _y_IsTargetReached;
        set { if (_y_IsTargetReached != value) { _y_IsTargetReached = value; RaisePropertyChanged(nameof(Y_IsTargetReached)); } }
    }

    // ── Y 轴软限位触发状态 ──
    private bool _y_IsPositiveSoftLimit;
    public bool Y_IsPositiveSoftLimit
    {
        get => _y_IsPositiveSoftLimit;
        set { if (_y_IsPositiveSoftLimit != value) { _y_IsPositiveSoftLimit = value; RaisePropertyChanged(nameof(Y_IsPositiveSoftLimit)); } }
    }

    private bool _y_IsNegativeSoftLimit;
    public bool Y_IsNegativeSoftLimit
    {
        get => _y_IsNegativeSoftLimit;
        set { if (_y_IsNegativeSoftLimit != value) { _y_IsNegativeSoftLimit = value; RaisePropertyChanged(nameof(Y_IsNegativeSoftLimit)); } }
    }

    private bool _y_IsIndexPoint;
    public bool Y_IsIndexPoint
    {
        get => _y_IsIndexPoint;
        set { if (_y_IsIndexPoint != value) { _y_IsIndexPoint = value; RaisePropertyChanged(nameof(Y_IsIndexPoint)); } }
    }

    /// <summary>
    /// GoToPPointCommand passes this index on unchanged; nothing here checks its range.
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
                RaisePropertyChanged(nameof(SelectedPPointIndex));
            }
        }
    }

    /// <summary>机床坐标系：X/Y 显示值 = 程序坐标 + 原点偏移（与手轮/工件坐标显示一致）。</summary>
    public bool IsMachineCoordSystem => _config.CoordinateSystem == CoordinateSystemType.MachineCoordinates;

    /// <summary>
    /// Chooses the machine or the program value by coordinate system. For example, program X of 10
    /// with X_ProgramOrigin 5 shows 15 in machine coordinates and 10 otherwise.
    /// </summary>
    public double X_DisplayPosition => IsMachineCoordSystem ? X_MachinePosition : X_Position;

    public double Y_DisplayPosition => IsMachineCoordSystem ? Y_MachinePosition : Y_Position;

    /// <summary>
    /// A localized label that _Config_PropertyChanged re-raises whenever CoordinateSystem changes.
    /// </summary>
    public string CoordinateSystemLabel => IsMachineCoordSystem
        ? global::TELVIBEX.Resources.Localization.Tr.T("XYStage_MachineCoord")
        : global::TELVIBEX.Resources.Localization.Tr.T("XYStage_ProgramCoord");

    /// <summary>
    /// 是否已完成回零（已知机械零点）。
    /// 绑定自 <see cref="XYStageController.IsHomingCompleted"/>，在初始化/回零/归零操作后由 ViewModel 刷新。
    /// </summary>
    public bool IsHomingCompleted => _controller.IsHomingCompleted;

    /// <summary>
    /// The TXT mode shows its single path or a no-path text. The RTL mode shows the X and Y paths,
    /// putting a placeholder in place of either one that is empty, and every other mode shows a
    /// not-used text.
    /// </summary>
    public string CompensationDisplayText
    {
        get
        {
            switch (_config.CompensationMode)
            {
                case CompensationMode.LoadTxt:
                    var path = _config.CompensationFilePath;
                    return !string.IsNullOrEmpty(path)
                        ? string.Format(global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompTxt"), path)
                        : global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompTxtNoPath");
                case CompensationMode.LoadRtl:
                    var pathX = _config.CompensationRtlFilePathX;
                    var pathY = _config.CompensationRtlFilePathY;
                    var textX = string.IsNullOrEmpty(pathX) ? global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompUnspecified") : pathX;
                    var textY = string.IsNullOrEmpty(pathY) ? global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompUnspecified") : pathY;
                    return string.Format(global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompRTC"), textX, textY);
                default:
                    return global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CompNotUsed");
            }
        }
    }

    // ── 命令 ──
    public ICommand MoveXPositiveCommand { get; }
    public ICommand MoveXNegativeCommand { get; }
    public ICommand MoveYPositiveCommand { get; }
    public ICommand MoveYNegativeCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand MoveToCommand { get; }
    public ICommand SetZeroCommand { get; }
    public ICommand HomeCommand { get; }
    public ICommand GoToPPointCommand { get; }
    public ICommand IncreaseSpeedCommand { get; }
    public ICommand DecreaseSpeedCommand { get; }
    public ICommand SettingsCommand { get; }

    /// <summary>
    /// Order matters here. The position is restored before the card and controller are built,
    /// because both read it; the IO watcher is registered after the commands it calls exist; and
    /// the loops and timer start last.
    /// </summary>
    public XYStagePanelViewModel()
    {
        // A missing config falls back to a new XYStageConfig with its defaults.
        _config = CoreContext.Current.LoadLocalSettings<XYStageConfig>(_ConfigSettingsKey) ?? new XYStageConfig();
        _config.PropertyChanged += _Config_PropertyChanged;

        // With RememberPosition on, the saved position is restored, and if none was saved both
        // axes stay at 0. With it off, the configured initial position is used instead.
        if (_config.RememberPosition)
        {
            var savedState = CoreContext.Current.LoadLocalSettings<XYStagePanelState>(_PanelStateSettingsKey);
            if (savedState != null)
            {
                _xPosition = savedState.X_Position;
                _yPosition = savedState.Y_Position;
            }
        }
        else
        {
            _xPosition = _config.InitialPositionX;
            _yPosition = _config.InitialPositionY;
        }

        // The card reads and writes positions through these callbacks, which pick X or Y from
        // _config.MapToPhysicalAxis applied to the card's axis argument. Writes go through the
        // property setters so the display is marked dirty, while reads use the fields directly.
        _motionCard = MotionCardHost.GetXYMotionCard(_config,
            getPositionMm: physAxis => _config.MapToPhysicalAxis(physAxis) == XYAxis.X ? _xPosition : _yPosition,
            setPositionMm: (physAxis, pos) =>
            {
                if (_config.MapToPhysicalAxis(physAxis) == XYAxis.X)
                    X_Position = pos;
                else
                    Y_Position = pos;
            });

        // The controller reports new positions through this callback, which updates both axes at
        // once.
        _controller = new XYStageController(_config, _motionCard, (x, y) =>
        {
            X_Position = x;
            Y_Position = y;
        });
        // Seeds the controller with the restored position, so it starts from the coordinates the
        // panel already shows.
        _controller.SetPosition(_xPosition, _yPosition);

        // X 轴正向点动：点击一次移动一定距离 (Step 点动)
        MoveXPositiveCommand = new RelayCommand(async () =>
        {
            // All four jog commands only queue a trigger in _JogAsync, which returns at once; the
            // motion itself runs on a worker task.
            await _JogAsync(XYAxis.X, 1);
        });

        // X 轴负向点动：点击一次移动一定距离 (Step 点动)
        MoveXNegativeCommand = new RelayCommand(async () =>
        {
            await _JogAsync(XYAxis.X, -1);
        });

        // Y 轴正向点动：点击一次移动一定距离 (Step 点动)
        MoveYPositiveCommand = new RelayCommand(async () =>
        {
            await _JogAsync(XYAxis.Y, 1);
        });

        // Y 轴负向点动：点击一次移动一定距离 (Step 点动)
        MoveYNegativeCommand = new RelayCommand(async () =>
        {
            await _JogAsync(XYAxis.Y, -1);
        });

        StopCommand = new RelayCommand(() => 
        { 
            _controller.StopAll(); 
            // IsHomingCompleted reads straight from the controller and raises nothing by itself,
            // so each command that may touch homing raises it explicitly.
            RaisePropertyChanged(nameof(IsHomingCompleted));
        });

        // 归零：将当前物理坐标设为工程系 X=0,Y=0（不移动）。
        // 与 HomeCommand（找机械原点，工程系仍为 0,0）区分；先归零再回原点回到新原点。
        SetZeroCommand = new RelayCommand(() =>
        {
            // Zeroing is refused while the controller is busy. The warning dialog is modal, and
            // the command then ends without touching the origin or the saves.
            if (_controller.IsBusy)
            {
                TaskDialog.ShowMessage(
                    Application.Current.MainWindow,
                    global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CannotZeroTitle"),
                    global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CannotZeroBody"),
                    global::TELVIBEX.Resources.Localization.Tr.T("XYStage_Hint"),
                    TaskDialogCommonButtons.OK,
                    TaskDialogIcon.Warning);
                return;
            }
            var zResult = TaskDialog.ShowMessage(
                Application.Current.MainWindow,
                global::TELVIBEX.Resources.Localization.Tr.T("XYStage_ZeroConfirmTitle"),
                global::TELVIBEX.Resources.Localization.Tr.T("XYStage_ZeroConfirmBody"),
                global::TELVIBEX.Resources.Localization.Tr.T("XYStage_Hint"),
                TaskDialogCommonButtons.OKCancel,
                TaskDialogIcon.Warning);
            // Only OK continues. A false result from ResetOrigin skips both save marks, so nothing
            // is written for a failed reset.
            if (zResult != TaskDialogResults.OK) return;
            if (!_controller.ResetOrigin()) return;
            // Both calls only set flags; the next timer tick or Dispose writes the config and the
            // position.
            _SaveConfig();
            SaveState();
        });

        // Failures are shown to the user and not rethrown. The finally block runs after success or
        // failure alike, so the homing status and the saves are refreshed either way.
        HomeCommand = new RelayCommand(async () =>
        {
            try
            {
                await _controller.HomeAsync();
            }
            catch (Exception ex)
            {
                Messages.Error(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYHomeFailed"), ex.Message));
            }
            finally
            {
                RaisePropertyChanged(nameof(IsHomingCompleted));
                _SaveConfig();
                SaveState();
            }
        });

        // The dialog starts from the current program position and the configured speed.
        MoveToCommand = new RelayCommand(async () =>
        {
            var viewModel = new MoveToData
            {
                TargetX = _xPosition,
                TargetY = _yPosition,
                SpeedPercent = _config.SpeedPercent
            };
            
            var panel = new MoveToPanel
            {
                DataContext = viewModel
            };
            
            var dlg = new Dialog
            {
                Title = "Move to...",
                Content = panel,
                Owner = Application.Current.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            
            dlg.ShowDialog();
            
            // Confirmed is read from the panel after the modal dialog closes. Without it, neither
            // the speed nor the position changes.
            if (panel.Confirmed)
            {
                // The dialog speed is written straight into the config, not through the
                // SpeedPercent setter.
                _config.SpeedPercent = viewModel.SpeedPercent;
                double targetX;
                double targetY;
                // Relative mode adds the entered values to the current position: current X 12.5
                // with an entry of -2.5 targets X 10.
                if (viewModel.IsAbsoluteMode)
                {
                    targetX = viewModel.TargetX;
                    targetY = viewModel.TargetY;
                }
                else
                {
                    targetX = _xPosition + viewModel.TargetX;
                    targetY = _yPosition + viewModel.TargetY;
                }

                try
                {
                    // If the controller is busy, _MoveToTargetAsync returns without moving and
                    // without a message.
                    await _MoveToTargetAsync(targetX, targetY);
                }
                catch (OperationCanceledException)
                {
                    Messages.Warning(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYMoveCancelled"));
                }
                catch (Exception ex)
                {
                    Messages.Error(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYMoveFailed"), ex.Message));
                }
            }
        });

        GoToPPointCommand = new RelayCommand(async () =>
        {
            try
            {
                // Unlike HomeCommand, this command marks saves only after the move completes; a
                // cancelled or failed move skips them.
                await _controller.GoToPPointAsync(_selectedPPointIndex);
                _SaveConfig(); SaveState();
            }
            catch (OperationCanceledException)
            {
                Messages.Warning(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYMoveCancelled"));
            }
            catch (Exception ex)
            {
                Messages.Error(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYMoveFailed"), ex.Message));
            }
        });

        // 速度调节命令
        IncreaseSpeedCommand = new RelayCommand(_IncreaseSpeed);
        DecreaseSpeedCommand = new RelayCommand(_DecreaseSpeed);

        // The settings dialog binds directly to the shared config. Whatever closes it, the
        // hardware is then reconfigured, the config is marked for saving and any validation
        // warnings are shown.
        SettingsCommand = new RelayCommand(() =>
        {
            var panel = new XYStageSettingsPanel { DataContext = _config };
            var dlg = new Dialog
            {
                Title = global::TELVIBEX.Resources.Localization.Strings.WTitle_XYStageSettings,
                Content = panel,
                Owner = Application.Current.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            dlg.ShowDialog();
            _controller.ReconfigureHardware();
            _SaveConfig();
            _WarnIfConfigInvalid();
        });

        // Registration happens after all commands are built and before the switch loop starts
        // polling the watcher.
        _RegisterExternalIo();

        _renderingHandler = _OnRendering;
        // Dirty positions are flushed from the render loop, so bindings update at display rate
        // rather than once per setter call.
        CompositionTarget.Rendering += _renderingHandler;

        // Both loops run on pool threads and share one cancellation token, which Dispose cancels.
        _switchPollTask = Task.Run(() => _RunSwitchPollLoop(_statusLoopCts.Token));
        _positionPollTask = Task.Run(() => _RunPositionPollLoop(_statusLoopCts.Token));

        // ApplicationIdle priority lets input and rendering go first. Without an Application, the
        // timer uses the current thread's dispatcher.
        _saveDebounceTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            DispatcherPriority.ApplicationIdle,
            (_, _) => _FlushPendingSaves(),
            Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
        _saveDebounceTimer.Start();
    }

    /// <summary>
    /// Each cycle reads the card off the UI thread, polls the external IO, then awaits the
    /// dispatcher to apply the snapshot, so at most one apply is pending at a time. Cancellation,
    /// disposal or any failure from the dispatcher ends the loop.
    /// </summary>
    private async Task _RunSwitchPollLoop(CancellationToken ct)
    {
        // Captured once. Without an Application, snapshots are still read each cycle but never
        // applied.
        var dispatcher = Application.Current?.Dispatcher;
        var sw = Stopwatch.StartNew();
        long nextTick = 0;
        while (!ct.IsCancellationRequested && !_disposed)
        {
            SwitchStatusSnapshot snapshot;
            // A read that throws gives an invalid snapshot, which is skipped while the loop keeps
            // running.
            try { snapshot = _ReadSwitchSnapshot(); }
            catch { snapshot = new SwitchStatusSnapshot { Valid = false }; }

            // Exceptions from the IO watcher are discarded, so a failing input read does not stop
            // switch polling.
            try { _ioWatcher.Poll(_motionCard); } catch { }

            if (snapshot.Valid && dispatcher != null && !ct.IsCancellationRequested)
            {
                try { await dispatcher.InvokeAsync(() => _ApplySwitchSnapshot(snapshot), DispatcherPriority.Background, ct); }
                catch (OperationCanceledException) { break; }
                catch { break; }
            }

            // 250 ms（4 次/秒）足以承载限位/原点/到位开关变化。
            // 步间隔保持绝对时间，避免分发耗时挤占下一帧。
            nextTick += 250;
            // Deadlines advance in fixed 250 ms steps from the loop start, so a slow cycle
            // shortens the next wait. If the third cycle ends at 780 ms, its deadline of 750 has
            // passed and there is no delay; the fourth deadline is 1000.
            long delay = nextTick - sw.ElapsedMilliseconds;
            if (delay > 0)
            {
                try { await Task.Delay((int)delay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Uses the same fixed-deadline pattern in 50 ms steps, giving 20 reads a second. Snapshots
    /// with neither part valid are not dispatched.
    /// </summary>
    private async Task _RunPositionPollLoop(CancellationToken ct)
    {
        var dispatcher = Application.Current?.Dispatcher;
        var sw = Stopwatch.StartNew();
        long nextTick = 0;
        while (!ct.IsCancellationRequested && !_disposed)
        {
            PositionSnapshot snapshot;
            try { snapshot = _ReadPositionSnapshot(); }
            catch { snapshot = default; }

            if ((snapshot.CommandValid || snapshot.EncoderValid) && dispatcher != null && !ct.IsCancellationRequested)
            {
                try { await dispatcher.InvokeAsync(() => _ApplyPositionSnapshot(snapshot), DispatcherPriority.Background, ct); }
                catch (OperationCanceledException) { break; }
                catch { break; }
            }

            nextTick += 50;
            long delay = nextTick - sw.ElapsedMilliseconds;
            if (delay > 0)
            {
                try { await Task.Delay((int)delay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Clears and rebuilds every registration from the current config, so calling it after a pin
    /// change replaces the registrations rather than adding more. Both home inputs run the same
    /// HomeCommand, while jog inputs repeat while held and so keep feeding triggers to _JogAsync.
    /// </summary>
    private void _RegisterExternalIo()
    {
        _ioWatcher.Clear();

        _ioWatcher.Register(_config.X_ExternalHome, () => HomeCommand.Execute(null), repeatWhilePressed: false);
        _ioWatcher.Register(_config.X_ExternalJogPositive, () => MoveXPositiveCommand.Execute(null), repeatWhilePressed: true);
        _ioWatcher.Register(_config.X_ExternalJogNegative, () => MoveXNegativeCommand.Execute(null), repeatWhilePressed: true);

        _ioWatcher.Register(_config.Y_ExternalHome, () => HomeCommand.Execute(null), repeatWhilePressed: false);
        _ioWatcher.Register(_config.Y_ExternalJogPositive, () => MoveYPositiveCommand.Execute(null), repeatWhilePressed: true);
        _ioWatcher.Register(_config.Y_ExternalJogNegative, () => MoveYNegativeCommand.Execute(null), repeatWhilePressed: true);
    }

    /// <summary>
    /// Returns silently when the controller is busy. Save marks are set only after MoveToAsync
    /// completes, so an exception skips them.
    /// </summary>
    private async Task _MoveToTargetAsync(double targetX, double targetY)
    {
        if (_controller.IsBusy)
            return;

        await _controller.MoveToAsync(targetX, targetY);
        _SaveConfig();
        SaveState();
    }

    /// <summary>
    /// Records a trigger under the lock and starts a worker only when none is running for this axis
    /// and direction. Later triggers just raise PendingTriggers, so each trigger becomes one
    /// controller jog step.
    /// </summary>
    private Task _JogAsync(XYAxis axis, int direction)
    {
        JogHoldState state;
        bool shouldStartWorker = false;

        lock (_jogStateSync)
        {
            var key = (axis, direction);
            var now = DateTime.UtcNow;
            if (!_jogHoldStates.TryGetValue(key, out state))
            {
                state = new JogHoldState();
                _jogHoldStates[key] = state;
            }

            // A gap of more than 450 ms starts a new hold. Triggers at 0, 300 and 600 ms give
            // counts 1, 2 and 3, but a next trigger at 1100 ms resets the count to 0, and the
            // increment below makes it 1.
            if ((now - state.LastTriggerUtc).TotalMilliseconds > _jogHoldResetMs)
                state.TriggerCount = 0;

            state.TriggerCount++;
            state.PendingTriggers++;
            state.LastTriggerUtc = now;

            // The flag is checked and set inside the same lock, so concurrent _JogAsync calls for
            // one key start only one worker.
            if (!state.WorkerRunning)
            {
                state.WorkerRunning = true;
                shouldStartWorker = true;
            }
        }

        // The worker is not awaited; it catches and reports its own exceptions.
        if (shouldStartWorker)
            _ = Task.Run(() => _RunJogWorkerAsync(axis, direction, state));

        // The returned task is already complete, so the command ends before any motion happens.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes pending triggers one at a time and issues one controller jog per trigger, at a speed
    /// chosen from the trigger count read at that moment. It exits when nothing is pending or the
    /// panel is disposed.
    /// </summary>
    private async Task _RunJogWorkerAsync(XYAxis axis, int direction, JogHoldState state)
    {
        try
        {
            while (!_disposed)
            {
                int triggerCount;
                lock (_jogStateSync)
                {
                    // Returning here still runs the finally block, which clears WorkerRunning and
                    // marks the state for saving.
                    if (state.PendingTriggers <= 0)
                        return;

                    state.PendingTriggers--;
                    triggerCount = state.TriggerCount;
                }

                double speedPercent = _GetJogSpeedPercent(triggerCount);
                bool ok = await _controller.JogAsync(axis, direction, speedPercent);
                var now = DateTime.UtcNow;
                // While jogging, the position is marked for saving at most about once every 800
                // ms; the final mark comes from the finally block.
                if ((now - state.LastSaveMarkUtc).TotalMilliseconds >= _jogStateSaveThrottleMs)
                {
                    SaveState();
                    state.LastSaveMarkUtc = now;
                }

                // The pause between steps is 20 ms when JogAsync returned true and 15 ms when it
                // returned false.
                await Task.Delay(ok ? 20 : 15);
            }
        }
        catch (Exception ex)
        {
            Messages.Warning(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYJogLoopException"), ex.Message));
        }
        finally
        {
            lock (_jogStateSync)
            {
                state.WorkerRunning = false;
                // A worker that ends within 450 ms of the last trigger keeps the count, so an
                // immediate new trigger resumes at the higher speed.
                if ((DateTime.UtcNow - state.LastTriggerUtc).TotalMilliseconds > _jogHoldResetMs)
                    state.TriggerCount = 0;
            }
            
            SaveState(); // 确保 Jog 结束时最终位置，保存成功
        }
    }

    /// <summary>
    /// 按住连发时的速度：首 2 次 1.0×，第 3–5 次 1.25×，第 6–9 次 1.6×，第 10–14 次 2.2×，≥15 次 3.0×；
    /// 结果为 <c>baseSpeed × 倍率</c>（再限幅 400%），按住越久随次数单调递增。
    /// </summary>
    private double _GetJogSpeedPercent(int triggerCount)
    {
        double baseSpeed = _config.SpeedPercent;
        // For example, a base of 80% at the 12th trigger gives 80 × 2.2 = 176%, while a base of
        // 150% at the 15th gives 450%, which is capped to 400%.
        double mul = triggerCount <= 2 ? 1.0
            : triggerCount <= 5 ? 1.25
            : triggerCount <= 9 ? 1.6
            : triggerCount <= 14 ? 2.2
            : 3.0;
        return Math.Min(baseSpeed * mul, 400.0);
    }

    /// <summary>
    /// Both speed steps are one percentage point and go through the setter, so the 1 to 200 clamp
    /// applies: at 200, increasing leaves 200.
    /// </summary>
    private void _IncreaseSpeed()
    {
        SpeedPercent = SpeedPercent + 1.0;
    }

    private void _DecreaseSpeed()
    {
        SpeedPercent = SpeedPercent - 1.0;
    }

    /// <summary>
    /// Only sets a flag, so jog workers call it from pool threads; the timer or Dispose does the
    /// actual write.
    /// </summary>
    public void SaveState() => _needSaveState = true;

    /// <summary>
    /// Only sets a flag. _FlushPendingSaves writes the config on the UI thread, and
    /// _FlushPendingSavesSync writes it on the thread that calls Dispose.
    /// </summary>
    private void _SaveConfig() => _needSaveConfig = true;

    /// <summary>
    /// 校验 <see cref="XYStageConfig.Validate"/> 返回的非致命警告，
    /// 以 Messages + TaskDialog 两条渠道告知用户，避免设置保存后 silently 不可用。
    /// </summary>
    private void _WarnIfConfigInvalid()
    {
        var warnings = _config.Validate();
        if (warnings.Count == 0)
            return;

        Messages.Warning(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYConfigIssuesFound"), warnings.Count));
        foreach (var w in warnings)
            Messages.Warning("  - " + w);

        // Two warnings a and b become "• a", a newline and "• b", placed after a blank line in the
        // dialog body.
        var joined = "• " + string.Join("\n• ", warnings);
        TaskDialog.ShowMessage(
            Application.Current?.MainWindow,
            global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CfgIssueTitle"),
            string.Format(global::TELVIBEX.Resources.Localization.Tr.T("XYStage_CfgIssueBody"), warnings.Count, "\n\n" + joined),
            global::TELVIBEX.Resources.Localization.Tr.T("XYStage_ParamValidation"),
            TaskDialogCommonButtons.OK,
            TaskDialogIcon.Warning);
    }

    /// <summary>
    /// Runs on the dispatcher from the timer. The config is written synchronously on this thread,
    /// while the position is copied here and written on a pool thread, with _saveInProgress held
    /// until that write finishes.
    /// </summary>
    private void _FlushPendingSaves()
    {
        if (_disposed) return;

        // Exits quickly when nothing is marked, before taking the guard.
        if (!_needSaveConfig && !_needSaveState) return;
        // If a background state write is still running, this tick is skipped and the flags stay
        // set for a later one.
        if (Interlocked.CompareExchange(ref _saveInProgress, 1, 0) != 0) return;

        XYStagePanelState stateSnapshot = null;
        if (_needSaveConfig)
        {
            // The flag is cleared before writing, so an edit during the write marks it again for
            // the next tick. A failed write is reported but not retried.
            _needSaveConfig = false;
            // The config is written here on the UI thread, where it is edited, so it cannot
            // change during the write.
            try
            {
                CoreContext.Current.SaveLocalSettings(_ConfigSettingsKey, _config);
            }
            catch (Exception ex)
            {
                Messages.Warning(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYBackgroundSaveFailed"), ex.Message));
            }
        }
        if (_needSaveState)
        {
            _needSaveState = false;
            // With RememberPosition off, the state flag is simply cleared and nothing is written.
            if (_config.RememberPosition)
            {
                stateSnapshot = new XYStagePanelState
                {
                    X_Position = Volatile.Read(ref _xPosition),
                    Y_Position = Volatile.Read(ref _yPosition)
                };
            }
        }

        // When there is nothing to write in the background, the guard is released here; otherwise
        // the task releases it in its finally block.
        if (stateSnapshot == null)
        {
            Interlocked.Exchange(ref _saveInProgress, 0);
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                CoreContext.Current.SaveLocalSettings(_PanelStateSettingsKey, stateSnapshot);
            }
            catch (Exception ex)
            {
                Messages.Warning(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYBackgroundSaveFailed"), ex.Message));
            }
            finally
            {
                Interlocked.Exchange(ref _saveInProgress, 0);
            }
        });
    }

    /// <summary>
    /// Called from Dispose. It polls the guard every 5 ms, then writes the config and the position
    /// on the calling thread.
    /// </summary>
    private void _FlushPendingSavesSync()
    {
        // 最多等 2 秒让飞行中的 Task.Run 保存完成，超时则放弃本次同步保存。
        const int maxWaitMs = 2000;
        int spinStart = System.Environment.TickCount;
        // If the guard is still taken after 2000 ms, the method returns and leaves the marked
        // changes unwritten.
        while (Interlocked.CompareExchange(ref _saveInProgress, 1, 0) != 0)
        {
            if (System.Environment.TickCount - spinStart >= maxWaitMs)
                return;
            System.Threading.Thread.Sleep(5);
        }

        // One try block covers both writes, so if the config write throws, the position is not
        // written.
        try
        {
            if (_needSaveConfig)
            {
                _needSaveConfig = false;
                CoreContext.Current.SaveLocalSettings(_ConfigSettingsKey, _config);
            }
            if (_needSaveState && _config.RememberPosition)
            {
                _needSaveState = false;
                var state = new XYStagePanelState
                {
                    X_Position = Volatile.Read(ref _xPosition),
                    Y_Position = Volatile.Read(ref _yPosition)
                };
                CoreContext.Current.SaveLocalSettings(_PanelStateSettingsKey, state);
            }
        }
        catch (Exception ex)
        {
            Messages.Warning(string.Format(global::TELVIBEX.Resources.Localization.Tr.T("Ctl_XYDisposeSaveFailed"), ex.Message));
        }
        finally
        {
            Interlocked.Exchange(ref _saveInProgress, 0);
        }
    }

    /// <summary>
    /// Reacts to config edits by property name, whether they come from the settings dialog, the
    /// MoveTo speed or the setters here. Several groups may match or none, and every change marks
    /// the config for saving.
    /// </summary>
    private void _Config_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(XYStageConfig.SpeedPercent))
        {
            // The setter clamps a value written straight into the config.
            SpeedPercent = _config.SpeedPercent;
            // Raised unconditionally, because the setter raises only when clamping changes the
            // stored value.
            RaisePropertyChanged(nameof(SpeedPercent));
        }
        if (e.PropertyName == nameof(XYStageConfig.CompensationMode) ||
            e.PropertyName == nameof(XYStageConfig.CompensationFilePath) ||
            e.PropertyName == nameof(XYStageConfig.CompensationRtlFilePathX) ||
            e.PropertyName == nameof(XYStageConfig.CompensationRtlFilePathY))
        {
            RaisePropertyChanged(nameof(CompensationDisplayText));
            // Tables are reloaded only while the controller is idle; an edit made while it is busy
            // updates the display text but not the loaded tables.
            if (!_controller.IsBusy)
            {
                if (!_controller.LoadCompensationTables())
                {
                    MessageBox.Show(global::TELVIBEX.Resources.Localization.Strings.MB_CompTableLoadFailed, 
                        global::TELVIBEX.Resources.Localization.Strings.MB_Title_CompTableWarning, 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                }
            }
        }

        // The display positions and the label depend on the coordinate system, so all four
        // dependents are raised.
        if (e.PropertyName == nameof(XYStageConfig.CoordinateSystem))
        {
            RaisePropertyChanged(nameof(IsMachineCoordSystem));
            RaisePropertyChanged(nameof(CoordinateSystemLabel));
            RaisePropertyChanged(nameof(X_DisplayPosition));
            RaisePropertyChanged(nameof(Y_DisplayPosition));
        }

        // An origin change affects only the machine and display values; the program position
        // fields stay as they are.
        if (e.PropertyName == nameof(XYStageConfig.X_ProgramOrigin))
        {
            RaisePropertyChanged(nameof(X_MachinePosition));
            RaisePropertyChanged(nameof(X_DisplayPosition));
        }

        if (e.PropertyName == nameof(XYStageConfig.Y_ProgramOrigin))
        {
            RaisePropertyChanged(nameof(Y_MachinePosition));
            RaisePropertyChanged(nameof(Y_DisplayPosition));
        }

        // 外部 IO 引脚变化 → 重新注册观察者
        if (e.PropertyName == nameof(XYStageConfig.X_ExternalHome) ||
            e.PropertyName == nameof(XYStageConfig.X_ExternalJogPositive) ||
            e.PropertyName == nameof(XYStageConfig.X_ExternalJogNegative) ||
            e.PropertyName == nameof(XYStageConfig.Y_ExternalHome) ||
            e.PropertyName == nameof(XYStageConfig.Y_ExternalJogPositive) ||
            e.PropertyName == nameof(XYStageConfig.Y_ExternalJogNegative))
        {
            _RegisterExternalIo();
        }

        // 只要参数发生变动（速度、补偿配置、坐标系、原点、连锁等），即触发写回
        _SaveConfig();
    }

    /// <summary>
    /// Runs on the switch poll thread. All card reads share one try block, so a single failing read
    /// marks every switch invalid while Valid stays true and soft limits are still computed.
    /// </summary>
    private SwitchStatusSnapshot _ReadSwitchSnapshot()
    {
        var snap = new SwitchStatusSnapshot { Valid = true };
        var axisX = _config.MapToPhysicalAxis(XYAxis.X);
        var axisY = _config.MapToPhysicalAxis(XYAxis.Y);

        try
        {
            snap.XPositiveLimit = _motionCard.IsPositiveLimitActive(axisX);
            snap.XNegativeLimit = _motionCard.IsNegativeLimitActive(axisX);
            snap.XHome = _motionCard.IsHomeSwitchActive(axisX);
            snap.XTargetReached = _motionCard.IsPositionReached(axisX);
            snap.XIndex = _motionCard.IsIndexActive(axisX);

            snap.YPositiveLimit = _motionCard.IsPositiveLimitActive(axisY);
            snap.YNegativeLimit = _motionCard.IsNegativeLimitActive(axisY);
            snap.YHome = _motionCard.IsHomeSwitchActive(axisY);
            snap.YTargetReached = _motionCard.IsPositionReached(axisY);
            snap.YIndex = _motionCard.IsIndexActive(axisY);

            snap.SwitchesValid = true;
        }
        catch { snap.SwitchesValid = false; }

        // 软限位状态基于物理位置计算，与开关无关
        double xPos = Volatile.Read(ref _xPosition);
        double yPos = Volatile.Read(ref _yPosition);
        // A position within 1e-3 mm of a limit counts as reaching it: with a positive limit of
        // 100, X at 99.9995 is already flagged. With soft limits turned off, both flags stay
        // false.
        if (_config.X_UseSoftLimits)
        {
            snap.XPositiveSoftLimit = xPos >= _config.X_PositiveSoftLimit - 1e-3;
            snap.XNegativeSoftLimit = xPos <= _config.X_NegativeSoftLimit + 1e-3;
        }
        if (_config.Y_UseSoftLimits)
        {
            snap.YPositiveSoftLimit = yPos >= _config.Y_PositiveSoftLimit - 1e-3;
            snap.YNegativeSoftLimit = yPos <= _config.Y_NegativeSoftLimit + 1e-3;
        }

        return snap;
    }

    /// <summary>
    /// Switch fields are applied only when the card reads succeeded, so the last known states stay
    /// otherwise. Soft-limit fields are applied every time.
    /// </summary>
    private void _ApplySwitchSnapshot(SwitchStatusSnapshot snap)
    {
        if (_disposed) return;
        if (snap.SwitchesValid)
        {
            X_IsPositiveLimit = snap.XPositiveLimit;
            X_IsNegativeLimit = snap.XNegativeLimit;
            X_IsHome = snap.XHome;
            X_IsTargetReached = snap.XTargetReached;
            X_IsIndexPoint = snap.XIndex;

            Y_IsPositiveLimit = snap.YPositiveLimit;
            Y_IsNegativeLimit = snap.YNegativeLimit;
            Y_IsHome = snap.YHome;
            Y_IsTargetReached = snap.YTargetReached;
            Y_IsIndexPoint = snap.YIndex;
        }

        X_IsPositiveSoftLimit = snap.XPositiveSoftLimit;
        X_IsNegativeSoftLimit = snap.XNegativeSoftLimit;
        Y_IsPositiveSoftLimit = snap.YPositiveSoftLimit;
        Y_IsNegativeSoftLimit = snap.YNegativeSoftLimit;
    }

    /// <summary>
    /// Command positions are read only from a card that is not simulated and are converted to
    /// program mm. Encoder counts are read whether the card is simulated or not.
    /// </summary>
    private PositionSnapshot _ReadPositionSnapshot()
    {
        var snap = new PositionSnapshot();
        var axisX = _config.MapToPhysicalAxis(XYAxis.X);
        var axisY = _config.MapToPhysicalAxis(XYAxis.Y);

        if (!_motionCard.IsSimulated)
        {
            try
            {
                int px = _motionCard.GetCommandPosition(axisX);
                int py = _motionCard.GetCommandPosition(axisY);
                snap.XCommandMm = _PulsesToProgramMm(XYAxis.X, px);
                snap.YCommandMm = _PulsesToProgramMm(XYAxis.Y, py);
                snap.CommandValid = true;
            }
            catch { snap.CommandValid = false; }
        }

        try
        {
            // Inversion is applied to the raw count before scaling.
            int ex = _motionCard.GetEncoderPosition(axisX);
            if (_config.X_InvertEncoder) ex = -ex;
            // Counts divided by X_EncoderUnit give mm: 12000 counts with a unit of 1000 give 12.0
            // mm. A unit within 1e-9 of zero gives 0 instead of a division.
            snap.XEncoderMm = Math.Abs(_config.X_EncoderUnit) > 1e-9 ? (double)ex / _config.X_EncoderUnit : 0.0;

            int ey = _motionCard.GetEncoderPosition(axisY);
            if (_config.Y_InvertEncoder) ey = -ey;
            snap.YEncoderMm = Math.Abs(_config.Y_EncoderUnit) > 1e-9 ? (double)ey / _config.Y_EncoderUnit : 0.0;

            snap.EncoderValid = true;
        }
        catch { snap.EncoderValid = false; }

        return snap;
    }

    /// <summary>
    /// Command positions go through the same setters that the controller and card callbacks use, so
    /// on a card that is not simulated the latest source to write wins.
    /// </summary>
    private void _ApplyPositionSnapshot(PositionSnapshot snap)
    {
        if (_disposed) return;
        if (snap.CommandValid)
        {
            X_Position = snap.XCommandMm;
            Y_Position = snap.YCommandMm;
        }
        if (snap.EncoderValid)
        {
            X_EncoderPosition = snap.XEncoderMm;
            Y_EncoderPosition = snap.YEncoderMm;
        }
    }

    /// <summary>
    /// Posts the notifications without waiting and checks disposal again when they run. Without an
    /// Application, they are raised at once on the calling thread.
    /// </summary>
    private void _RaiseOnUiThread(params string[] propertyNames)
    {
        if (_disposed) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.BeginInvoke(() =>
            {
                if (_disposed) return;
                foreach (var name in propertyNames)
                    RaisePropertyChanged(name);
            });
        }
        else
        {
            foreach (var name in propertyNames)
                RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// For example, with X inverted, -2000 pulses become 2000; if X_PulsesToMm maps that to 20 mm
    /// and X_ProgramOrigin is 5, the result is 15 mm.
    /// </summary>
    private double _PulsesToProgramMm(XYAxis axis, int pulses)
    {
        bool invertMotor = axis == XYAxis.X ? _config.X_InvertMotor : _config.Y_InvertMotor;
        int p = invertMotor ? -pulses : pulses;
        double mm = axis == XYAxis.X ? _config.X_PulsesToMm(p) : _config.Y_PulsesToMm(p);
        // 反推公式：程序坐标 = 机床坐标 - 原点 ⇒ 脉冲反解机床坐标后再减去原点
        double origin = axis == XYAxis.X ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
        return mm - origin;
    }

    /// <summary>
    /// Marks the panel disposed so loops and handlers stop, detaches the render hook, stops the
    /// timer, cancels the loops and waits up to 500 ms for both, flushes pending saves
    /// synchronously, then detaches from the config. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_renderingHandler != null)
        {
            CompositionTarget.Rendering -= _renderingHandler;
            _renderingHandler = null;
        }
        _saveDebounceTimer.Stop();

        try
        {
            _statusLoopCts.Cancel();
            var tasks = new[] { _switchPollTask, _positionPollTask }.Where(t => t != null).ToArray();
            // With a timeout, WaitAll returns false instead of throwing when time runs out. Faults
            // in the loops come back as an AggregateException, which the catch below absorbs.
            Task.WaitAll(tasks, 500);
        }
        catch { }
        finally
        {
            _statusLoopCts.Dispose();
        }

        // Runs after the timer is stopped, so no timer flush can start alongside it; it still
        // waits for any background state write that is running.
        _FlushPendingSavesSync();

        // 结束事件处理程序
        _config.PropertyChanged -= _Config_PropertyChanged;
    }
}
