/*
 * Drives a panel that marks a project layer by layer with an extension axis, on top of a
 * ProjectMarkController. Parameter properties pass each edit to the controller, or into the shared
 * config object. Runtime properties follow the controller's StateChanged and PropertyChanged
 * events. A start runs through StartMarkObservedAsync, which calls StartMarkCoreAsync: it checks
 * the shape and the device, stops the red light, starts the stopwatch and awaits the controller.
 * Marking and preview geometry come from the selected or visible bodies, filtered by the layer
 * output policy and merged into one shape. The same operations are also offered through
 * IExtensionAxisMarkDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 镜场项目打标面板的 ViewModel
    /// </summary>
    public partial class ProjectMarkPanelViewModel : BaseObject, IExtensionAxisMarkDialog
    {
        // 核心控制器
        private readonly ProjectMarkController _controller;
        
        // 配置
        private readonly Core.ExtensionAxis.ExtensionAxisConfig _config;

        /// <summary>
        /// Holds the reference-identity token of the latest start attempt that passed every
        /// pre-check. StartMarkObservedAsync compares against it to decide whether an exception may
        /// update the UI. It stays null until the first attempt passes the checks, and no shown
        /// code resets it.
        /// </summary>
        private object _markUiAttempt;

        #region 参数属性

        /// <summary>
        /// Uses _extensionAxisIndex, which is declared further down. The value is pushed to the
        /// controller only when it actually changes.
        /// </summary>
        public int AxisIndex
        {
            get => _extensionAxisIndex;
            set
            {
                if (_extensionAxisIndex != value)
                {
                    _extensionAxisIndex = value;
                    RaisePropertyChanged(nameof(AxisIndex));
                    if (_controller != null)
                    {
                        _controller.AxisIndex = value;
                    }
                }
            }
        }

        /// <summary>
        /// 工件直径（mm）
        /// </summary>
        public double WorkDiameter
        {
            // Reads and writes the shared config object rather than a local field. 50.0 is
            // returned only when _config is null.
            get => _config?.WorkDiameter ?? 50.0;
            set
            {
                // Differences of 1e-9 or less are treated as equal, so rounding noise raises no
                // change. For example, setting 50.0000000001 when 50.0 is stored does nothing.
                if (_config != null && System.Math.Abs(_config.WorkDiameter - value) > 0.000000001)
                {
                    _config.WorkDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                }
            }
        }

        /// <summary>
        /// 场镜焦距（mm）
        /// </summary>
        private double _focusLength = 100.0;
        public double FocusLength
        {
            get => _focusLength;
            set
            {
                // Same tolerance pattern as WorkDiameter; the new focal length is then copied to
                // the controller for the next run.
                if (System.Math.Abs(_focusLength - value) > 0.000000001)
                {
                    _focusLength = value;
                    RaisePropertyChanged(nameof(FocusLength));
                    if (_controller != null)
                    {
                        _controller.FocusLength = value;
                    }
                }
            }
        }

        /// <summary>
        /// 焦点偏移（mm）
        /// </summary>
        private double _focusOffset;
        public double FocusOffset
        {
            get => _focusOffset;
            set
            {
                if (System.Math.Abs(_focusOffset - value) > 0.000000001)
                {
                    _focusOffset = value;
                    RaisePropertyChanged(nameof(FocusOffset));
                    if (_controller != null)
                    {
                        _controller.FocusOffset = value;
                    }
                }
            }
        }

        /// <summary>
        /// 层数
        /// </summary>
        private int _layerCount = 1;
        public int LayerCount
        {
            get => _layerCount;
            set
            {
                // No range check is made here, so zero or negative counts reach the controller
                // unchanged.
                if (_layerCount != value)
                {
                    _layerCount = value;
                    RaisePropertyChanged(nameof(LayerCount));
                    if (_controller != null)
                    {
                        _controller.LayerCount = value;
                    }
                    // TotalZRange is computed by the controller on each read, so only layer count
                    // and layer step raise it here, once the controller has the new value.
                    RaisePropertyChanged(nameof(TotalZRange));
                }
            }
        }

        /// <summary>
        /// 层间距（mm）
        /// </summary>
        private double _layerStep;
        public double LayerStep
        {
            get => _layerStep;
            set
            {
                // The controller gets the new step before TotalZRange is raised, so bound views
                // read a range that already uses it.
                if (System.Math.Abs(_layerStep - value) > 0.000000001)
                {
                    _layerStep = value;
                    RaisePropertyChanged(nameof(LayerStep));
                    if (_controller != null)
                    {
                        _controller.LayerStep = value;
                    }
                    RaisePropertyChanged(nameof(TotalZRange));
                }
            }
        }

        /// <summary>
        /// 投影角度
        /// </summary>
        private double _projectionAngle;
        public double ProjectionAngle
        {
            get => _projectionAngle;
            set
            {
                if (System.Math.Abs(_projectionAngle - value) > 0.000000001)
                {
                    _projectionAngle = value;
                    RaisePropertyChanged(nameof(ProjectionAngle));
                    if (_controller != null)
                    {
                        _controller.ProjectionAngle = value;
                    }
                }
            }
        }

        /// <summary>
        /// 锥角
        /// </summary>
        private double _coneAngle;
        public double ConeAngle
        {
            get => _coneAngle;
            set
            {
                if (System.Math.Abs(_coneAngle - value) > 0.000000001)
                {
                    _coneAngle = value;
                    RaisePropertyChanged(nameof(ConeAngle));
                    if (_controller != null)
                    {
                        _controller.ConeAngle = value;
                    }
                }
            }
        }

        /// <summary>
        /// 是否启用动轴功能
        /// </summary>
        private bool _useExtensionAxis;
        public bool UseExtensionAxis
        {
            get => _useExtensionAxis;
            set
            {
                // Forwarded to the controller, which decides whether the axis takes part in the
                // run.
                if (_useExtensionAxis != value)
                {
                    _useExtensionAxis = value;
                    RaisePropertyChanged(nameof(UseExtensionAxis));
                    if (_controller != null)
                    {
                        _controller.UseExtensionAxis = value;
                    }
                }
            }
        }

        /// <summary>
        /// Backing field for AxisIndex.
        /// </summary>
        private int _extensionAxisIndex;

        /// <summary>
        /// 动轴偏移
        /// </summary>
        private double _axisOffset;
        public double AxisOffset
        {
            get => _axisOffset;
            set
            {
                if (System.Math.Abs(_axisOffset - value) > 0.000000001)
                {
                    _axisOffset = value;
                    RaisePropertyChanged(nameof(AxisOffset));
                    if (_controller != null)
                    {
                        _controller.AxisOffset = value;
                    }
                }
            }
        }

        /// <summary>
        /// 持续打标
        /// </summary>
        private bool _continuousMark;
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

        /// <summary>
        /// 打标结束自动回到起点
        /// </summary>
        private bool _returnToStart;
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

        /// <summary>
        /// 精准回零
        /// </summary>
        private bool _accurateZero;
        public bool AccurateZero
        {
            get => _accurateZero;
            set
            {
                // Written straight into the shared config as IsAccurateZero, not passed to the
                // controller.
                if (_accurateZero != value)
                {
                    _accurateZero = value;
                    RaisePropertyChanged(nameof(AccurateZero));
                    if (_config != null)
                    {
                        _config.IsAccurateZero = value;
                    }
                }
            }
        }

        #endregion

        #region 运行时状态属性

        /// <summary>
        /// 当前 Step/层号
        /// </summary>
        private int _currentLayer;
        public int CurrentLayer
        {
            get => _currentLayer;
            // Only set from OnControllerPropertyChanged, mirroring the controller's layer number.
            private set
            {
                if (_currentLayer != value)
                {
                    _currentLayer = value;
                    RaisePropertyChanged(nameof(CurrentLayer));
                }
            }
        }

        /// <summary>
        /// Measures one marking run. It is restarted only after StartMarkCoreAsync passes its
        /// checks. It is stopped on stop, rejection, fault or when the run leaves Running, and its
        /// elapsed seconds go into TotalTime.
        /// </summary>
        private readonly Stopwatch _markStopwatch = new Stopwatch();

        /// <summary>
        /// 当前工作平面Z
        /// </summary>
        private double _currentZ;
        public double CurrentZ
        {
            get => _currentZ;
            // Public because the default motion card adapter writes axis positions back through
            // this setter. It also raises CurrentZText, which is formatted from the same field.
            set
            {
                if (System.Math.Abs(_currentZ - value) > 0.000000001)
                {
                    _currentZ = value;
                    RaisePropertyChanged(nameof(CurrentZ));
                    RaisePropertyChanged(nameof(CurrentZText));
                }
            }
        }

        /// <summary>
        /// 当前Z文本显示
        /// </summary>
        public string CurrentZText => $"{_currentZ:F3} mm";

        /// <summary>
        /// 总Z范围（根据当前图形与参数估算）
        /// </summary>
        public double TotalZRange => _controller?.CalculateTotalZRange() ?? 0.0;
 
        /// <summary>
        /// 激光打标次数
        /// </summary>
        private int _totalMarkCount;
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

        /// <summary>
        /// 是否正在打标
        /// </summary>
        private bool _isMarking;
        /// <summary>
        /// Raising CanMark and calling InvalidateRequerySuggested makes WPF re-check the CanExecute
        /// predicates. StartMark, GoZero and StartRedLight all read IsMarking.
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
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// 是否可以打标（非打标状态）
        /// </summary>
        public bool CanMark => !IsMarking;

        /// <summary>
        /// 动轴当前位置（mm）
        /// </summary>
        public double CurrentPosition
        {
            // Reads and writes the same backing value as CurrentZ. A set goes through CurrentZ's
            // tolerance check and notifications.
            get => _currentZ;
            set => CurrentZ = value;
        }

        private double _totalTime;
        /// <summary>
        /// 总时间（秒）
        /// </summary>
        public double TotalTime
        {
            get => _totalTime;
            private set
            {
                // Changes of 0.1 s or less are dropped. With 12.00 stored, 12.05 is ignored and
                // 12.2 is stored.
                if (System.Math.Abs(_totalTime - value) > 0.1)
                {
                    _totalTime = value;
                    RaisePropertyChanged(nameof(TotalTime));
                    RaisePropertyChanged(nameof(TotalTimeText));
                }
            }
        }

        /// <summary>
        /// 总时间文本显示
        /// </summary>
        public string TotalTimeText
        {
            // The custom "hh" specifier shows only the hours component (0–23), without days. So
            // 90000 seconds (25 h) shows as 01:00:00.
            get => TimeSpan.FromSeconds(_totalTime).ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Starts with the localized "not started" text until a command or controller event
        /// replaces it.
        /// </summary>
        private string _currentStatus = Tr.T("Common_StatusNotStarted");
        /// <summary>
        /// 当前状态
        /// </summary>
        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    RaisePropertyChanged(nameof(CurrentStatus));
                }
            }
        }

        #endregion

        #region 命令

        /// <summary>
        /// 开始打标命令
        /// </summary>
        public ICommand StartMarkCommand { get; }

        /// <summary>
        /// 停止打标命令
        /// </summary>
        public ICommand StopMarkCommand { get; }

        /// <summary>
        /// 回零命令
        /// </summary>
        public ICommand GoZeroCommand { get; }

        /// <summary>
        /// 开始红光预览命令
        /// </summary>
        public ICommand StartRedLightCommand { get; }

        /// <summary>
        /// 停止红光预览命令
        /// </summary>
        public ICommand StopRedLightCommand { get; }

        /// <summary>
        /// 打开扩展轴参数设置对话框命令
        /// </summary>
        public ICommand OpenAxisParamsCommand { get; }

        #endregion

        #region 构造函数

        /// <summary>
        /// Passing nulls selects the default config and the host-supplied motion card in the main
        /// constructor.
        /// </summary>
        public ProjectMarkPanelViewModel() : this(null, null)
        {
        }

        /// <summary>
        /// Wires the controller, its geometry callbacks, its events and the commands; all of these
        /// must exist before the view binds.
        /// </summary>
        public ProjectMarkPanelViewModel(Core.ExtensionAxis.ExtensionAxisConfig config, IMotionCard motionCard)
        {
            // When no config is given, the panel shares ExtensionAxisConfig.Default, so
            // WorkDiameter and AccurateZero edits go into that object.
            _config = config ?? Core.ExtensionAxis.ExtensionAxisConfig.Default;

            // 如果没有传入运动卡，使用带有轴控制回调的适配器
            if (motionCard == null)
            {
                // The adapter gets a getter and a setter over CurrentZ, so the position it reports
                // and reads passes through this view model.
                motionCard = MotionCardHost.GetExtensionAxisMotionCard(
                    _config,
                    () => CurrentZ,
                    pos => CurrentZ = pos
                );
            }

            // 初始化控制器
            _controller = new ProjectMarkController(_config, motionCard);
            // The controller pulls the marking shape through this callback whenever it needs it,
            // so the shape reflects the selection at that moment.
            _controller.ShapeProvider = GetDocumentShape;
            // Workpiece preparation receives the source bodies without the marking-geometry
            // filter. The layers, transform and cancellation token come from the controller.
            _controller.PrepareWorkpieceAsync = (layers, transform, ct) =>
                RotaryMarkHelper.PrepareLayerMarkWorkpieceAsync(GetSourceBodies(), layers, transform, ct);
            // Run-state transitions drive IsMarking, the stopwatch and the final status text in
            // OnControllerStateChanged.
            _controller.StateChanged += OnControllerStateChanged;

            // Layer, Z, position and mark count updates are copied into this view model's
            // properties.
            _controller.PropertyChanged += OnControllerPropertyChanged;

            // 初始化命令
            StartMarkCommand = new RelayCommand(OnStartMark, () => CanMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            GoZeroCommand = new RelayCommand(OnGoZero, () => !IsMarking);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, () => !IsMarking);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            OpenAxisParamsCommand = new RelayCommand(OnOpenAxisParams);
        }

        #endregion

        #region 命令处理

        /// <summary>
        /// Event-style handler; StartMarkObservedAsync catches exceptions from the start path so
        /// they are logged and shown rather than escaping.
        /// </summary>
        private async void OnStartMark()
        {
            await StartMarkObservedAsync();
        }

        private async Task StartMarkObservedAsync()
        {
            // A fresh object identifies this attempt by reference, so an older attempt's failure
            // can be told apart from the current one's.
            var attempt = new object();
            try
            {
                await StartMarkCoreAsync(attempt);
            }
            catch (System.Exception ex)
            {
                HardwareRuntimeLog.Write("ProjectMark.PreparationFailed", exception: ex);
                // The fault is shown only if no attempt has claimed the UI yet, or this attempt is
                // the one that did. Suppose attempt A passed its checks and claimed the UI, and a
                // later attempt B throws during its checks. B's error is then only logged, and A's
                // status stays.
                if (_markUiAttempt == null || _markUiAttempt == attempt)
                {
                    OnSegmentedMarkFault(ex);
                }
            }
        }

        /// <summary>
        /// 开始打标：记下本次尝试，校验图形与设备，关闭红光后运行控制器。
        /// </summary>
        private async Task StartMarkCoreAsync(object attempt)
        {
            // Returns without any status change when a run is already active in this view model or
            // the controller.
            if (IsMarking || _controller.IsBusy) return;
            // The output-selection scope covers the shape check and the whole awaited controller
            // run. It ends however the block is left: by return, by exception or on completion.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                // Null means no selected or visible body with marking geometry passed the filters.
                if (GetDocumentShape() == null)
                {
                    CurrentStatus = Tr.T("RedLight_NoBodies");
                    return;
                }

                TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
                // A missing service and a dead device give the same status message.
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = Tr.T("ExtAxis_NoDeviceForMark");
                    return;
                }
                // A job already running on the hardware is reported as a rejection, and no attempt
                // is claimed.
                if (svc.IsProcessing)
                {
                    OnSegmentedMarkRejected(Tr.T("Common_StatusMarking"));
                    return;
                }

                // From here on a failure belongs to this attempt.
                _markUiAttempt = attempt;
                // Red-light preview is switched off before real marking starts.
                RedLightHelper.StopRedLight();
                CurrentStatus = Tr.T("Common_StatusMarking");
                _markStopwatch.Restart();
                // Exceptions from the run go back to StartMarkObservedAsync; normal completion and
                // errors reported by the controller arrive through StateChanged.
                await _controller.StartMarkAsync();
            }
        }

        /// <summary>
        /// The status text is the localized operation name followed by a fixed Chinese "busy, try
        /// later" sentence.
        /// </summary>
        private void OnSegmentedMarkRejected(string operation)
        {
            _markStopwatch.Stop();
            IsMarking = false;
            CurrentStatus = operation + "正在启动或运行，请稍后再试。";
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Shared failure handler for marking and preview. Cancellation shows the stopped status;
        /// any other exception shows its message in the localized error format.
        /// </summary>
        private void OnSegmentedMarkFault(System.Exception error)
        {
            _markStopwatch.Stop();
            IsMarking = false;
            CurrentStatus = error is System.OperationCanceledException
                ? Tr.T("Common_StatusStopped")
                : string.Format(Tr.T("ExtAxis_StatusError"), error.Message);
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnStopMark()
        {
            // The hardware stop comes first and its exceptions are swallowed, so the controller
            // stop below still runs if it fails.
            try { TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance?.StopProcessing(); } catch { /* hardware stop remains best-effort */ }
            _controller.StopMark();
            _markStopwatch.Stop();
            TotalTime = _markStopwatch.Elapsed.TotalSeconds;
            // Clearing IsMarking here means a later transition out of Running finds prevMarking
            // false in OnControllerStateChanged. The "stopped" status is then not overwritten by
            // "mark done".
            IsMarking = false;
            CurrentStatus = Tr.T("Common_StatusStopped");
        }

        private void OnGoZero()
        {
            // The returned task is discarded, so the homing result and any exception are not
            // reported to this panel.
            _ = _controller.GoZeroAsync();
        }

        private void OnOpenAxisParams()
        {
            var dialog = new ExtensionAxisSetupDialog(_config);
            // Owner is the active window if there is one, else the main window. Without an
            // Application it stays null.
            dialog.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Preview errors are logged and shown through the same fault handler as marking, which
        /// also clears IsMarking and stops the stopwatch.
        /// </summary>
        private void OnStartRedLight()
        {
            try
            {
                StartRedLightCore();
            }
            catch (System.Exception ex)
            {
                HardwareRuntimeLog.Write("ProjectMark.PreviewPreparationFailed", exception: ex);
                OnSegmentedMarkFault(ex);
            }
        }

        private void StartRedLightCore()
        {
            string error;
            // The preview shape may be null when nothing qualifies. A failure that returns an
            // empty error message leaves the status unchanged.
            if (RedLightHelper.StartRedLight(GetPreviewShape(), out error))
            {
                CurrentStatus = Tr.T("Common_StatusRedLightPreview");
            }
            else if (!string.IsNullOrEmpty(error))
            {
                CurrentStatus = string.Format(Tr.T("ExtAxis_StatusRedLightFailed"), error);
            }
        }

        private void OnStopRedLight()
        {
            RedLightHelper.StopRedLight();
            // Clears the status text rather than restoring the "not started" text.
            CurrentStatus = "";
        }

        #endregion

        #region 事件处理

        private void OnControllerStateChanged(object sender, ExtensionAxisRunState state)
        {
            var prevMarking = IsMarking;
            // IsMarking is true only in Running; every other state counts as not marking.
            IsMarking = state == ExtensionAxisRunState.Running;

            // 停止计时并更新状态
            if (prevMarking && !IsMarking)
            {
                _markStopwatch.Stop();
                TotalTime = _markStopwatch.Elapsed.TotalSeconds;
                TotalMarkCount = _controller.TotalMarkCount;
                CurrentStatus = state == ExtensionAxisRunState.Error
                    ? string.Format(Tr.T("ExtAxis_StatusError"), _controller.LastError)
                    : Tr.T("Common_StatusMarkDone");
            }
        }

        private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Controller property names are matched as strings. CurrentZ and CurrentPosition both
            // feed this view model's CurrentZ.
            if (e.PropertyName == nameof(ProjectMarkController.CurrentLayer))
            {
                CurrentLayer = _controller.CurrentLayer;
            }
            else if (e.PropertyName == nameof(ProjectMarkController.CurrentZ))
            {
                CurrentZ = _controller.CurrentZ;
            }
            else if (e.PropertyName == nameof(ExtensionAxisMarkController.CurrentPosition))
            {
                CurrentZ = _controller.CurrentPosition;
            }
            else if (e.PropertyName == nameof(ExtensionAxisMarkController.TotalMarkCount))
            {
                TotalMarkCount = _controller.TotalMarkCount;
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Narrows the source bodies to those RotaryWorkAreaSession reports as having marking
        /// geometry.
        /// </summary>
        private List<Body> GetMarkBodies()
        {
            return GetSourceBodies()
                .Where(RotaryWorkAreaSession.HasMarkingGeometry)
                .ToList();
        }

        /// <summary>
        /// Selected bodies take precedence. If the selection holds no visible body with a shape,
        /// every visible document body with a shape is used. Either set is then filtered by the
        /// current layer output selection, and no document gives an empty list.
        /// </summary>
        private List<Body> GetSourceBodies()
        {
            var ctx = InteractiveContext.Current;
            if (ctx?.Document == null)
            {
                return new List<Body>();
            }

            var bodies = ctx.WorkspaceController?.Selection?.SelectedEntities?
                .OfType<Body>()
                .Where(b => b.IsVisible && b.Shape != null)
                .ToList();

            if (bodies == null || bodies.Count == 0)
            {
                bodies = ctx.Document.OfType<Body>()
                    .Where(b => b.IsVisible && b.Shape != null)
                    .ToList();
            }

            return bodies.Where(TELVIBEX.Core.Laser.LayerOutputPolicy.AllowsCurrentSelection).ToList();
        }

        /// <summary>
        /// Each body is converted to its world BRep, reduced to its marking shape, and the results
        /// are merged.
        /// </summary>
        private TopoDS_Shape GetDocumentShape()
        {
            return ComposeDocumentShape(GetMarkBodies().Select(
                body => RotaryWorkAreaSession.MarkingShape(body, RedLightHelper.ToWorldBRep(body))));
        }

        private TopoDS_Shape GetPreviewShape()
        {
            // The contour set is disposable. ComposeDocumentShape enumerates the lazy Select into
            // a list before this using scope ends.
            using var contours = RedLightHelper.PrepareContourBodies(GetMarkBodies());
            return ComposeDocumentShape(contours.Select(body =>
                PreviewWorldShapeCore(body, contours.IsFillSource)));
        }

        /// <summary>
        /// Null and IsNull shapes are dropped. Zero shapes give null and one shape is returned as
        /// is; two or more become a compound. For example, three inputs with one null give a
        /// compound of two.
        /// </summary>
        private static TopoDS_Shape ComposeDocumentShape(IEnumerable<TopoDS_Shape> sources)
        {
            var shapes = sources.Where(shape => shape != null && !shape.IsNull()).ToList();
            if (shapes.Count == 0) return null;
            if (shapes.Count == 1) return shapes[0];
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (var shape in shapes) builder.Add(compound, shape);
            return compound;
        }

        /// <summary>
        /// Same as PreviewWorldShapeCore with no fill-source test.
        /// </summary>
        private static TopoDS_Shape PreviewWorldShape(Body body)
        {
            return PreviewWorldShapeCore(body, null);
        }

        /// <summary>
        /// Picks one of three results. If nothing in the tree needs filtering, the whole world BRep
        /// is returned. If filtering is needed but the tree cannot be filtered, the body's marking
        /// shape is used. Otherwise the filtered tree is built and moved by the body
        /// transformation.
        /// </summary>
        private static TopoDS_Shape PreviewWorldShapeCore(Body body, System.Func<Shape, bool> fillSource)
        {
            var branch = PreparePreviewBranch(
                body.Shape, null, new HashSet<Shape>(ReferenceEqualityComparer.Instance), fillSource);
            if (!branch.NeedsFiltering) return RedLightHelper.ToWorldBRep(body);
            if (!branch.CanFilter) return RotaryWorkAreaSession.MarkingShape(
                body, RedLightHelper.ToWorldBRep(body));
            var filtered = FilterPreviewGroup(branch);
            if (filtered == null || filtered.IsNull()) return null;
            using var transformer = new BRepBuilderAPI_Transform(
                filtered, body.GetTransformation(), true);
            // If the transformation fails, the filtered shape is returned untransformed.
            return transformer.IsDone() ? transformer.Shape() : filtered;
        }

        /// <summary>
        /// True when the shape's own engraving settings produce its output as a whole, so its
        /// children are not walked. The shape must be IEngravable with an EngravingConfig.
        /// </summary>
        private static bool PreviewOwnsAggregate(Shape shape, System.Func<Shape, bool> fillSource)
        {
            if (shape is not IEngravable { Engraving: EngravingConfig engraving }) return false;
            bool ownsFill = engraving.HasEnabledFill || fillSource?.Invoke(shape) == true;
            // A Group2D that has fill, its own or from fillSource, always owns its aggregate.
            if (shape is Group2D && ownsFill) return true;
            // Without an enabled 3D model the result is false. Any non-cylinder model gives true.
            // A cylinder model gives true only with fill; the final fillSource call repeats the
            // test already folded into ownsFill.
            return !engraving.Enable3D || engraving.Model3D == null
                ? false
                : engraving.Model3D is not CylinderModel || ownsFill
                    ? true
                    : fillSource != null && fillSource(shape);
        }

        /// <summary>
        /// Builds a tree recording, for each node, whether it must be dropped (Omit), whether
        /// anything under it needs filtering, and whether filtering can be done by re-assembling
        /// group children.
        /// </summary>
        private static PreviewBranch PreparePreviewBranch(
            Shape shape, ObjectProcessSnapshot outer, ISet<Shape> active,
            System.Func<Shape, bool> fillSource)
        {
            var branch = new PreviewBranch { Shape = shape };
            if (shape == null)
            {
                // A missing child shape is omitted, which marks its parent as needing filtering.
                branch.NeedsFiltering = branch.Omit = true;
                return branch;
            }
            // The active set uses reference equality and holds only the current recursion path. A
            // shape met again on that path is a cycle and throws.
            if (!active.Add(shape))
                throw new System.IO.InvalidDataException("A cyclic Group2D object graph is not allowed.");
            try
            {
                // Process settings from enclosing branches are overlaid with this shape's own, so
                // suppression set on a parent applies to its descendants.
                var snapshot = ObjectProcessSnapshot.Overlay(outer, ObjectProcessSnapshot.Capture(shape));
                // Delay timers, ports and shapes whose engraving is suppressed produce no preview
                // geometry and are omitted.
                if (shape is DelayTimer || shape is InputPort || shape is OutputPort || snapshot?.SuppressesEngraving == true)
                {
                    branch.NeedsFiltering = branch.Omit = true;
                    return branch;
                }

                // An aggregate that owns its engraving is kept whole: NeedsFiltering stays false
                // and its children are not visited.
                if (PreviewOwnsAggregate(shape, fillSource))
                    return branch;

                if (shape is Group2D group)
                {
                    foreach (var child in group.Children)
                        branch.Children.Add((child, PreparePreviewBranch(child?.Shape, snapshot, active, fillSource)));
                }
                else if (shape is MatrixArrayShape matrix)
                {
                    // Array shapes recurse into their single source shape with no child entry.
                    // Since they are not Group2D, an array whose source needs filtering cannot be
                    // filtered.
                    branch.Children.Add((null, PreparePreviewBranch(matrix.SourceShape, snapshot, active, fillSource)));
                }
                else if (shape is RingArrayShape ring)
                {
                    branch.Children.Add((null, PreparePreviewBranch(ring.SourceShape, snapshot, active, fillSource)));
                }
                // A leaf with no children never needs filtering. A node needs filtering if any
                // child does.
                branch.NeedsFiltering = branch.Children.Any(child => child.Branch.NeedsFiltering);
                if (branch.NeedsFiltering)
                {
                    // Only a plain group — not skipped, reversed, dashed or bound to a plane, with
                    // no active 3D model — can be re-assembled, and only when every child branch
                    // can be too.
                    branch.CanFilter = shape is Group2D { IsSkipped: false, IsReversed: false,
                        DashedMode: false, BoundToPlane: null } filterGroup
                        && (!filterGroup.Engraving.Enable3D || filterGroup.Engraving.Model3D == null)
                        && branch.Children.All(child => child.Branch.CanFilter);
                }
                return branch;
            }
            finally
            {
                // Removed in finally so a shape shared by sibling branches is not mistaken for a
                // cycle, even if recursion throws.
                active.Remove(shape);
            }
        }

        /// <summary>
        /// Called only on branches that can be filtered, so any branch that still needs filtering
        /// here is a Group2D and the cast holds. Omitted branches are handled before it.
        /// </summary>
        private static TopoDS_Shape FilterPreviewGroup(PreviewBranch branch)
        {
            if (branch.Omit) return null;
            if (!branch.NeedsFiltering) return branch.Shape.GetBRep();
            var group = (Group2D)branch.Shape;
            using var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            bool added = false;
            foreach (var childEntry in branch.Children)
            {
                var child = FilterPreviewGroup(childEntry.Branch);
                if (child == null || child.IsNull()) continue;
                // Each kept child is placed with the group's own direct-marking transform for that
                // entry, through a general transform.
                using var transform = group.CreateChildTransformForDirectMarking(childEntry.Entry);
                using var transformer = new BRepBuilderAPI_GTransform(child, transform, true);
                // Children whose transform fails are skipped. If none remain, the group yields
                // null rather than an empty compound.
                if (!transformer.IsDone()) continue;
                builder.Add(compound, transformer.Shape());
                added = true;
            }
            return added ? compound : null;
        }

        /// <summary>
        /// CanFilter defaults to true so leaves and omitted nodes never block their parent group
        /// from being filtered.
        /// </summary>
        private sealed class PreviewBranch
        {
            public Shape Shape;
            public bool Omit, NeedsFiltering, CanFilter = true;
            public readonly List<(Group2D.ChildEntry Entry, PreviewBranch Branch)> Children = new();
        }

        /// <summary>
        /// The first marking body, or null when none qualifies.
        /// </summary>
        private Body GetParamBody()
        {
            return GetMarkBodies().FirstOrDefault();
        }

        #endregion

        #region IExtensionAxisMarkDialog 接口实现

        /// <summary>
        /// The cancellation token is not passed on; interface starts take the same observed path as
        /// the command.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct) => StartMarkObservedAsync();

        /// <summary>
        /// Stops only the controller. Unlike OnStopMark it sends no hardware stop and changes
        /// neither the stopwatch nor the status.
        /// </summary>
        void IExtensionAxisMarkDialog.StopMark()
        {
            _controller.StopMark();
        }

        /// <summary>
        /// Runs the controller's before-mark step with no other panel state change.
        /// </summary>
        void IExtensionAxisMarkDialog.BeforeMark()
        {
            _controller.ExecuteBeforeMark();
        }

        /// <summary>
        /// Runs the controller's after-mark step with no other panel state change.
        /// </summary>
        void IExtensionAxisMarkDialog.AfterMark()
        {
            _controller.ExecuteAfterMark();
        }

        /// <summary>
        /// Unlike the command, the caller receives the homing task and the cancellation token.
        /// </summary>
        Task IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct)
        {
            return _controller.GoZeroAsync(ct);
        }

        /// <summary>
        /// The preview starts synchronously, so the returned task is already complete; any preview
        /// error shows in CurrentStatus, not in the task.
        /// </summary>
        System.Threading.Tasks.Task IExtensionAxisMarkDialog.StartRedLightAsync()
        {
            OnStartRedLight();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        void IExtensionAxisMarkDialog.StopRedLight()
        {
            OnStopRedLight();
        }

        #endregion
    }
}
