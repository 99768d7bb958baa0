/*
 * Backs the rotary-axis text wrap engraving panel. It binds text, axis, timing and fill settings
 * to WPF. It collects the Text objects to engrave, either as whole bodies or by following the
 * selected-child chain inside Group2D bodies, and hands them to a RotTextMarkController for real
 * marking, offline preview and red-light outlines. The constructor points the controller's shape,
 * segment-filter, workpiece-preparation and real-mark callbacks back into this class, so each run
 * reads the document selection at the moment it starts. Mark, jog, go-zero and red-light share one
 * busy counter plus the _stopRequested and _stopFailureStatus pair, which together decide the
 * status text when an operation ends. Controller events feed IsMarking, the angle, counters and
 * timers back into the panel. Settings are loaded from and saved to a panel settings file and the
 * shared axis configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;
using TELVIBEX.Core.Topology;
using OcctShape = TELVIBEX.Occt.TopoDS_Shape;
using OcctPnt = TELVIBEX.Occt.Pnt;
using BRepBuilderAPI_Transform = TELVIBEX.Occt.BRepBuilderAPI_Transform;
using BRepBuilderAPI_GTransform = TELVIBEX.Occt.BRepBuilderAPI_GTransform;
using gp_GTrsf = TELVIBEX.Occt.gp_GTrsf;
using BRep_Builder = TELVIBEX.Occt.BRep_Builder;
using TopoDS_Compound = TELVIBEX.Occt.TopoDS_Compound;
using Bnd_Box = TELVIBEX.Occt.Bnd_Box;
using BRepBndLib = TELVIBEX.Occt.BRepBndLib;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 扩展转轴文本环雕面板：文本参数、转轴控制、预览与雕刻。
    /// </summary>
    public partial class RotTextMarkPanelViewModel : BaseObject, IExtensionAxisMarkDialog
    {
        // ═══ 核心组件 ═══
        private readonly RotTextMarkController _controller;
        /// <summary>
        /// Shared axis configuration. Diameter, direction inversion, accurate zero and focus length
        /// are written straight into it, so other panels using the same instance see the changes.
        /// </summary>
        private readonly ExtensionAxisConfig _config;

        // ═══ 文本 ═══
        private string _textContent = "";

        // 可用字体名称列表
        public IReadOnlyList<string> AvailableFontNames { get; }

        /// <summary>
        /// Starts as the first name returned by ProjectFontProvider, or empty when no fonts are
        /// available.
        /// </summary>
        private string _fontName = "";
        private double _charSpacing = 2.0;

        // ═══ 文字参数 ═══
        private double _textHeight = 10;
        private double _lineSpacing = 27;  // 行间距
        private double _textDirection;
        private double _startAngle;
        private bool _clockwise = true;
        /// <summary>
        /// Used only when the shared configuration holds no positive diameter; the constructor
        /// replaces it otherwise.
        /// </summary>
        private double _workDiameter = 20;

        // ═══ 文字选中 ═══
        private bool _selectMark = true;        // 默认 true = 只雕刻选中的文本
        private bool _returnToStart = true;     // 回起始点
        private bool _redLightReturnToZero = true;  // 开红光前回零

        // ═══ 点动步进 ═══
        private double _moveDistance = 5.0;

        // ═══ 分割 ═══
        private double _fieldWidthMm = 100;   // 视野宽度 mm
        /// <summary>
        /// Kept only so the SplitByCharacter setter can raise change notifications; the getter
        /// never reads it.
        /// </summary>
        private bool _splitByCharacter = true; // 按字分割
        private bool _rotate90 = false; // 文本旋转90度

        // ═══ 转轴 ═══
        private int _axisIndex;

        // ═══ 连续打标 ═══
        private bool _continuousMark;
        private int _totalCount;

        // ═══ 增强功能 ═══
        private bool _inputTriggerEnabled;

        // ═══ 时间和角度显示 ═══
        private bool _accurateZero;     // 精准零点
        private int _currentCharIndex;   // 当前字符索引
        private double _currentAngle;    // 当前计算角度
        private int _totalMarkCount;     // 总标记次数统计
        private bool _isMarking;         // 是否正在打标
        /// <summary>
        /// Restarted at the start of each mark and stopped when the controller leaves the Marking
        /// state or the start path exits; the 500 ms timer samples it.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _markStopwatch = new();  // 本次 Mark() 用的计时器
        private double _totalTime;          // 总用时（本次 + 历史累加）
        private double _currentTime;        // 当前用时（本次打标运行中）
        /// <summary>
        /// Sum of the seconds of all finished runs since the last reset; TotalTime shows this value
        /// plus the running stopwatch.
        /// </summary>
        private double _accumulatedTime;    // 历史累加用时（上次停止时保存）

        private Body _dialogTextBody;
        private Text _dialogTextShape;

        private readonly System.Windows.Threading.DispatcherTimer _elapsedTimer; // Mark 进行中每 500 ms 刷一次 UI

        // 用户手动停止标记——停止是预期动作，不能误报"打标完成"
        private bool _markStopRequested;
        /// <summary>
        /// True while RotaryOfflinePreviewRunner animates a plan in the wrap preview window; it
        /// also keeps the preview command enabled during a mark so playback can be stopped.
        /// </summary>
        private bool _isOfflinePreviewPlaying;
        private readonly RotaryWrapPreviewWindowHost _wrapPreview;

        private int _selectedTextCount;
        /// <summary>
        /// The SelectionManager whose SelectionChanged event is currently hooked, kept so the
        /// handler can be removed from the same instance later.
        /// </summary>
        private SelectionManager _selectionSubscribed;


        /// <summary>
        /// Counts UI-started mark, jog, go-zero and red-light-stop operations in flight; any value
        /// above zero blocks new jog and red-light starts through IsOperationRunning.
        /// </summary>
        private int _activeUiOperations;
        /// <summary>
        /// Set by every stop path and by cancellation; the finally blocks read it to show "stopped"
        /// instead of "done", and the start path checks it again after its first await.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Holds the first displayable error of the current or most recent stop or run. Stop and
        /// finish paths prefer it over a generic stopped message, so a failure is not hidden.
        /// </summary>
        private string _stopFailureStatus;
        /// <summary>
        /// Non-null only while StartRedLightCore builds its outline; GetTextSourceBodies then
        /// returns these contour bodies instead of the live selection.
        /// </summary>
        private IReadOnlyList<Body> _redLightContourBodies;

        /// <summary>
        /// Starts as the localized ready text; the setter passes every later value through
        /// OperatorErrorText.ForDisplay first.
        /// </summary>
        private string _currentStatus = Tr.T("Common_StatusReady");

        // ═══ 文字填充配置 ═══
        private readonly EngravingConfig _textEngraving = new();

        // ═══ Properties ═══

        public string TextContent
        {
            // Changing the text also changes CharCount and the controller-computed
            // TotalAngleRange, so those bindings are raised together.
            get => _textContent;
            set
            {
                if (_textContent != value)
                {
                    // Null is stored as an empty string, so CharCount and equality checks never
                    // see null in the field.
                    _textContent = value ?? "";
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(CharCount));
                    RaisePropertyChanged(nameof(TotalAngleRange));
                    // 同步到控制器（确保雕刻时使用最新文本）
                    if (_controller != null)
                        _controller.TextContent = value;
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        /// <summary>
        /// Counts every character, whitespace included, unlike the placeholder counting used at
        /// mark time.
        /// </summary>
        public int CharCount => _textContent?.Length ?? 0;

        /// <summary>
        /// Delegates to the controller, which uses the text, spacing, start angle, direction and
        /// diameter pushed into it; with no controller it reports 0.
        /// </summary>
        public double TotalAngleRange => _controller?.CalculateTotalAngleRange() ?? 0;

        public string FontName
        {
            get => _fontName;
            set
            {
                var v = value ?? "";
                // A null font name is stored as empty, so assigning null when the name is already
                // empty raises nothing.
                if (_fontName != v)
                {
                    _fontName = v;
                    RaisePropertyChanged();
                    // 换字体后使文本几何缓存失效
                    _dialogTextShape?.Invalidate();
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        /// <summary>
        /// 字间距（mm）。
        /// </summary>
        public double CharSpacing
        {
            get => _charSpacing;
            set
            {
                // A 1e-9 tolerance stops binding round-trips of the same double from re-triggering
                // preview rebuilds.
                if (Math.Abs(_charSpacing - value) > 1e-9)
                {
                    _charSpacing = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(TotalAngleRange));
                    // 同步到控制器
                    if (_controller != null)
                        _controller.CharSpacing = value;
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        public double TextHeight
        {
            get => _textHeight;
            set
            {
                // Heights at or below zero become 0.001 mm; for example, entering -5 stores 0.001
                // and a later 0.001 raises no change.
                double clamped = Math.Max(value, 0.001);
                if (Math.Abs(_textHeight - clamped) > 1e-9)
                {
                    _textHeight = clamped;
                    RaisePropertyChanged();
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        /// <summary>
        /// 行间距（mm），下限 1 mm。
        /// </summary>
        public double LineSpacing
        {
            get => _lineSpacing;
            set
            {
                double clamped = Math.Max(value, 1.0);
                if (Math.Abs(_lineSpacing - clamped) > 1e-9)
                {
                    _lineSpacing = clamped;
                    RaisePropertyChanged();
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        public double TextDirection
        {
            get => _textDirection;
            set
            {
                if (Math.Abs(_textDirection - value) > 1e-9)
                {
                    _textDirection = value;
                    RaisePropertyChanged();
                    if (_controller != null)
                        _controller.TextDirection = value;
                }
            }
        }

        public double StartAngle
        {
            get => _startAngle;
            set
            {
                if (Math.Abs(_startAngle - value) > 1e-9)
                {
                    _startAngle = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(TotalAngleRange));
                    if (_controller != null)
                        _controller.StartAngle = value;
                }
            }
        }

        public bool Clockwise
        {
            get => _clockwise;
            set
            {
                if (_clockwise != value)
                {
                    _clockwise = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(TotalAngleRange));
                    if (_controller != null)
                        _controller.Clockwise = value;
                }
            }
        }

        /// <summary>
        /// Changing the diameter also changes the angle that a given arc length spans, which is why
        /// TotalAngleRange is raised together with it.
        /// </summary>
        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                if (Math.Abs(_workDiameter - value) > 1e-9)
                {
                    _workDiameter = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(TotalAngleRange));
                    // 同步回共享硬件配置中的工件直径，保证两处一致。
                    if (_config != null && Math.Abs(_config.WorkDiameter - value) > 1e-9)
                    {
                        _config.WorkDiameter = value;
                        SaveSharedHardwareConfig();
                    }
                    // The controller needs the new diameter for segment angles, and the wrap
                    // preview is rebuilt around the new cylinder.
                    if (_controller != null)
                        _controller.WorkDiameter = value;
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        public double FieldWidthMm
        {
            get => _fieldWidthMm;
            set
            {
                if (Math.Abs(_fieldWidthMm - value) > 1e-9)
                {
                    _fieldWidthMm = value;
                    RaisePropertyChanged();
                    if (_controller != null) _controller.FieldWidthMm = value;
                }
            }
        }

        public bool SplitByCharacter
        {
            // 始终按字分割。
            get => true;
            // Any assigned value, including false, is forced to true, and the controller is always
            // told to split by character.
            set
            {
                if (!_splitByCharacter)
                {
                    _splitByCharacter = true;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(FieldWidthEnabled));
                }
                if (_controller != null) _controller.SplitByCharacter = true;
            }
        }

        /// <summary>
        /// Together with SplitByCharacter always being true, this keeps the field-width input
        /// disabled; SyncControllerSettings also sends a field width of 0 at mark time.
        /// </summary>
        public bool FieldWidthEnabled => false; // 禁用视野分割
        public bool CharSpacingEnabled => true;

        /// <summary>
        /// 90度旋转雕刻。
        /// </summary>
        public bool Rotate90
        {
            get => _rotate90;
            set
            {
                if (_rotate90 != value)
                {
                    _rotate90 = value;
                    RaisePropertyChanged();
                    if (_controller != null)
                        _controller.TextRotateQuadrant = value ? 1 : 0;
                    RefreshWrapPreviewIfOpen();
                }
            }
        }

        /// <summary>共享转轴配置。</summary>
        public ExtensionAxisConfig AxisConfiguration => _config;

        /// <summary>当前转轴索引，同步到控制器。</summary>
        public int AxisIndex
        {
            // Assigning a different index writes it to the controller at once; the setter
            // dereferences _controller without a null check, so it may only run after the
            // constructor has created the controller.
            get => _axisIndex;
            set
            {
                if (_axisIndex != value)
                {
                    _axisIndex = value;
                    _controller.AxisIndex = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>完成后是否回到起始点。</summary>
        public bool ReturnToStart
        {
            get => _returnToStart;
            set
            {
                if (_returnToStart != value)
                {
                    _returnToStart = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>精准回零，同步到共享配置。</summary>
        public bool AccurateZero
        {
            get => _accurateZero;
            set
            {
                // Writes the flag into the shared configuration in memory only; unlike
                // WorkDiameter and AxisReversed, no save to disk happens here.
                if (_accurateZero != value)
                {
                    _accurateZero = value;
                    RaisePropertyChanged();

                    // 同步到配置
                    if (_config != null)
                        _config.IsAccurateZero = value;
                }
            }
        }

        /// <summary>当前正在雕刻的字符索引。</summary>
        public int CurrentCharIndex
        {
            get => _currentCharIndex;
            private set
            {
                if (_currentCharIndex != value)
                {
                    _currentCharIndex = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>当前转轴角度。</summary>
        public double CurrentAngle
        {
            get => _currentAngle;
            set
            {
                if (Math.Abs(_currentAngle - value) > 1e-9)
                {
                    _currentAngle = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(CurrentAngleText));
                }
            }
        }

        /// <summary>当前角度格式化显示：数值 + 「°」（F2）</summary>
        public string CurrentAngleText => $"{_currentAngle:F2}°";

        /// <summary>本次打标用时（秒）</summary>
        public double CurrentTime
        {
            get => _currentTime;
            private set
            {
                // Changes of 0.05 s or less are dropped. With the 500 ms timer each tick passes,
                // but setting 0 while the value is 0.03 keeps 0.03.
                if (Math.Abs(_currentTime - value) > 0.05)
                {
                    _currentTime = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(CurrentTimeText));
                }
            }
        }

        /// <summary>当前用时格式化显示（HH:mm:ss）</summary>
        public string CurrentTimeText
        {
            get
            {
                // Shows only the hour, minute and second components; for example 3725 s becomes
                // 01:02:05.
                var ts = TimeSpan.FromSeconds(_currentTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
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
                    RaisePropertyChanged();
                }
            }
        }

        public bool AxisReversed
        {
            // Reads and writes the shared configuration's InvertDirection; a change is saved to
            // disk right away, and without a config it reports false and ignores writes.
            get => _config?.InvertDirection ?? false;
            set
            {
                if (_config != null && _config.InvertDirection != value)
                {
                    _config.InvertDirection = value;
                    SaveSharedHardwareConfig();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>把共享硬件配置类的更改持久化到磁盘，保证下次启动保留。</summary>
        private void SaveSharedHardwareConfig()
        {
            // Exceptions from ExtensionAxisConfig.Save are discarded, so the in-memory value stays
            // changed even when writing the file fails.
            try
            {
                if (_config != null)
                {
                    ExtensionAxisConfig.Save(_config);
                }
            }
            catch (Exception)
            {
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
                    RaisePropertyChanged();
                    if (_controller != null) _controller.ContinuousMark = value;
                }
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // Negative counts become 0 before comparison, so -3 is stored and sent to the
                // controller as 0.
                int clamped = Math.Max(0, value);
                if (_totalCount != clamped)
                {
                    _totalCount = clamped;
                    RaisePropertyChanged();
                    if (_controller != null) _controller.TotalCount = clamped;
                }
            }
        }

        /// <summary>
        /// 是否只雕刻选中的文本。
        /// <para><c>false</c> → 雕刻文档中的全部文本。</para>
        /// </summary>
        public bool SelectMark
        {
            get => _selectMark;
            set
            {
                // Switching between selection-only and whole-document mode changes which bodies
                // GetTextSourceBodies returns, so the selected count and wrap preview are
                // recomputed.
                if (_selectMark != value)
                {
                    _selectMark = value;
                    RaisePropertyChanged();
                    RefreshSelectedTextInfo();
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
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// 开红光前是否先回零。
        /// </summary>
        public bool RedLightReturnToZero
        {
            get => _redLightReturnToZero;
            set
            {
                if (_redLightReturnToZero != value)
                {
                    _redLightReturnToZero = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double TotalTime
        {
            get => _totalTime;
            private set
            {
                // Uses the same 0.05 s threshold as CurrentTime; finished runs set it to
                // _accumulatedTime and the timer sets accumulated plus current elapsed.
                if (Math.Abs(_totalTime - value) > 0.05)
                {
                    _totalTime = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(TotalTimeText));
                }
            }
        }

        /// <summary>累计计时格式化显示（HH:mm:ss）</summary>
        public string TotalTimeText
        {
            get
            {
                var ts = TimeSpan.FromSeconds(_totalTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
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
                    RaisePropertyChanged();
                }
            }
        }

        private string _axisDirection = "X";
        public string AxisDirection
        {
            get => _axisDirection;
            set
            {
                if (_axisDirection != value)
                {
                    _axisDirection = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>Mark/Jog/Red-light is occupying this rotary panel.</summary>
        public bool IsOperationRunning => _activeUiOperations > 0;

        /// <summary>Failure retained from the most recent stop path.</summary>
        public string StopFailureStatus => _stopFailureStatus;

        /// <summary>当前状态栏文本（"就绪" / "雕刻中" / "已完成"）</summary>
        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                // The value is normalized before comparison, so two raw messages that format the
                // same do not raise a second notification.
                value = OperatorErrorText.ForDisplay(value);
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    RaisePropertyChanged();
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
                    // CanMark, CanJog and CanOfflinePreview are derived from this flag, and the
                    // command manager is asked to requery so buttons enable and disable at once.
                    _isMarking = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(CanMark));
                    RaisePropertyChanged(nameof(CanJog));
                    RaisePropertyChanged(nameof(CanOfflinePreview));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Only the marking flag gates the start command; StartMarkObservedAsync separately rejects
        /// starts while another UI operation runs or the controller is busy.
        /// </summary>
        public bool CanMark => !IsMarking;

        /// <summary>
        /// 不在打标中且控制器空闲时才能点动。
        /// </summary>
        public bool CanJog => !IsMarking && !_controller.IsBusy;

        /// <summary>离线预览播放状态。</summary>
        public bool IsOfflinePreviewPlaying
        {
            get => _isOfflinePreviewPlaying;
            private set
            {
                if (_isOfflinePreviewPlaying != value)
                {
                    _isOfflinePreviewPlaying = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(OfflinePreviewButtonText));
                    RaisePropertyChanged(nameof(CanOfflinePreview));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// True when not marking, or while a preview plays even during a mark, so the same button
        /// can always stop playback.
        /// </summary>
        public bool CanOfflinePreview => !IsMarking || IsOfflinePreviewPlaying;

        /// <summary>
        /// The button caption switches between stop and start texts with the playing state, which
        /// is why the setter raises this name.
        /// </summary>
        public string OfflinePreviewButtonText => Tr.T(IsOfflinePreviewPlaying ? "RotAxis_StopPreview" : "RotAxis_Preview");

        /// <summary>当前已选中并会执行雕刻的文本对象数量。</summary>
        public int SelectedTextCount
        {
            get => _selectedTextCount;
            private set
            {
                if (_selectedTextCount != value)
                {
                    _selectedTextCount = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(SelectedTextSummary));
                    RaisePropertyChanged(nameof(CanMark));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>选中文本数量的 UI 文案。</summary>
        public string SelectedTextSummary =>
            _selectedTextCount <= 0
                ? Tr.T("RotText_NoSelectedSummary")
                : string.Format(Tr.T("RotText_SelectedSummaryFormat"), _selectedTextCount);

        /// <summary>
        /// 向后兼容旧绑定：与 <see cref="CurrentAngle"/> 同源，setter 转发到 CurrentAngle。
        /// </summary>
        public double CurrentPosition
        {
            // Reads the same field as CurrentAngle and forwards writes to it, so both names always
            // show the same value.
            get => _currentAngle;
            set => CurrentAngle = value;
        }

        public double FocusLength
        {
            // Falls back to 100 when there is no configuration; writes without a configuration are
            // dropped.
            get => _config?.FocusLength ?? 100;
            set
            {
                if (_config != null)
                    _config.FocusLength = value;
            }
        }

        /// <summary>
        /// 把预览定位到指定角度。
        /// </summary>
        public void ShowPositioningPreview(double angle)
            => _wrapPreview.ShowPositioningPreview(_workDiameter, 0, angle);

        /// <summary>
        /// The host builds the pane and calls back for the current diameter each time it needs one;
        /// the length is always 0 for this panel.
        /// </summary>
        public System.Windows.Controls.Expander PreviewPane
            => _wrapPreview.GetPane(() => (_workDiameter, 0.0));

        public void CloseWorkspacePreview() => _wrapPreview.Cleanup();

        public void OnShown(bool openPreview = true)
        {
            // Subscribing first lets RefreshSelectedTextInfo count the selection that is current
            // when the panel appears; the preview opens last so it builds from that state.
            SubscribeSelection();
            RefreshSelectedTextInfo();
            if (openPreview)
                _wrapPreview?.OpenAndRefresh(_workDiameter, 0);
        }

        private void RefreshWrapPreviewIfOpen()
        {
            // Any playing offline preview is stopped without resetting pose or status, so playback
            // never continues over geometry rebuilt from new parameters.
            StopOfflinePreviewInternal(resetPose: false, updateStatus: false);
            _wrapPreview?.RefreshIfOpen(_workDiameter, 0);
        }

        /// <summary>
        /// Several of these commands get can-execute predicates in the constructor; the setters
        /// that change those inputs call CommandManager.InvalidateRequerySuggested so WPF
        /// re-evaluates them.
        /// </summary>
        public ICommand StartMarkCommand { get; }
        public ICommand StopMarkCommand { get; }
        public ICommand OfflinePreviewCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand GoZeroCommand { get; }
        public ICommand StartRedLightCommand { get; }
        public ICommand StopRedLightCommand { get; }
        public ICommand OpenAxisParamsCommand { get; }
        public ICommand MoveLeftCommand { get; }
        public ICommand MoveRightCommand { get; }
        public ICommand StopMoveCommand { get; }
        public ICommand ResetCountCommand { get; }
        public ICommand EditDiameterCommand { get; }
        public ICommand OpenFillCommand { get; }
        public ICommand OpenAdvancedCommand { get; }

        /// <summary>点动步进可选值。</summary>
        public ObservableCollection<string> MoveStepOptions { get; } = new(new[]
        {
            "0.01", "0.05", "0.10", "0.50", "1.00", "2.00", "5.00", "10.00", "20.00", "50.00", "100.00"
        });

        // ═══ 构造函数 ═══

        public RotTextMarkPanelViewModel() : this(null, null)
        {
        }

        public RotTextMarkPanelViewModel(ExtensionAxisConfig config, IMotionCard motionCard)
        {
            // A null config falls back to the shared default instance, so the rest of the
            // constructor reads _config without null checks.
            _config = config ?? ExtensionAxisConfig.Default;
            // A stored diameter of 1e-6 or less keeps the 20 mm default.
            if (_config.WorkDiameter > 1e-6)
                _workDiameter = _config.WorkDiameter;

            // When no motion card is passed, the host supplies the extension-axis card together
            // with callbacks that read and update CurrentAngle, so hardware moves show up in the
            // angle display.
            motionCard ??= MotionCardHost.GetExtensionAxisMotionCard(
                _config,
                () => CurrentAngle,
                pos => CurrentAngle = pos);

            // Fonts are listed once per panel instance; later font installs are not picked up
            // until a new panel is created.
            AvailableFontNames = ProjectFontProvider.GetFontNames();
            _fontName = AvailableFontNames.FirstOrDefault() ?? "";

            // The controller must exist before any of the wiring below and before LoadSettings,
            // whose setters write into it.
            _controller = new RotTextMarkController(_config, motionCard);
            _axisIndex = _config.AxisIndex;
            _controller.WorkDiameter = _workDiameter;
            // The controller pulls its geometry through these callbacks on demand instead of being
            // given a fixed shape, so each mark or preview reads the selection current at that
            // moment.
            _controller.ShapeProvider = GetSelectedTextShape;
            _controller.SourceContainsOnlyMarkingGeometry = true;
            // Prepared segments are clipped to the rotary work area for the current diameter and
            // orientation before use.
            _controller.SegmentFilter = (segments, orientation) =>
                RotaryWorkAreaSession.ClipPreparedSegments(segments, _workDiameter, orientation);
            // Workpiece preparation transforms the frozen text sources, meaning bodies, Text
            // shapes and group transform chains, into the work area for the current diameter
            // before marking.
            _controller.PrepareWorkpieceAsync = ct =>
                RotaryMarkHelper.TransformTextAsync(
                    GetSelectedTextSources(),
                    _controller,
                    RotaryWorkAreaSession.GetWorkArea(_workDiameter, false),
                    _config,
                    ct);
            _controller.MarkWholeShape = false;
            // Real marking goes through a rotary driver and a mark delegate built around
            // GetParamBody, so pen parameters come from the first selected body with marking
            // geometry.
            _controller.RotaryDriver = new Cc3dRotaryAxisDriver(_config, false);
            _controller.RealMarkAsync = RotaryMarkHelper.CreateRealMarkForShape(GetParamBody, null, _config, null);

            // The wrap preview draws GetSelectedTextPreviewBodies, which holds oriented display
            // geometry, and uses GetTextPreviewToSource to map preview coordinates back to the
            // source.
            _wrapPreview = new RotaryWrapPreviewWindowHost(
                _config,
                GetSelectedTextPreviewBodies,
                "RotTextMarkPanelViewModel",
                null,
                false,
                GetTextPreviewToSource);
            // Closing the preview window ends offline playback and updates the status, but leaves
            // the pose as it is.
            _wrapPreview.Closed += () => StopOfflinePreviewInternal(resetPose: false, updateStatus: true);

            // State events drive IsMarking and the end-of-run bookkeeping; property events mirror
            // the angle, character index and counts.
            _controller.StateChanged += OnControllerStateChanged;
            _controller.PropertyChanged += OnControllerPropertyChanged;

            // Start is gated only by CanMark; the stop, red-light-stop, move-stop and reset
            // commands have no predicate, so they stay clickable while a mark runs.
            StartMarkCommand = new RelayCommand(OnStartMark, () => CanMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            OfflinePreviewCommand = new RelayCommand(OnOfflinePreview, () => CanOfflinePreview);
            RefreshCommand = new RelayCommand(OnRefresh, () => !IsMarking);
            GoZeroCommand = new RelayCommand(OnGoZero, () => !IsMarking);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, CanStartRedLight);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            OpenAxisParamsCommand = new RelayCommand(OnOpenAxisParams);
            MoveLeftCommand = new RelayCommand(OnMoveLeft, () => CanJog);
            MoveRightCommand = new RelayCommand(OnMoveRight, () => CanJog);
            StopMoveCommand = new RelayCommand(OnStopMove);
            ResetCountCommand = new RelayCommand(OnResetCount);
            EditDiameterCommand = new RelayCommand(OnEditDiameter);
            OpenFillCommand = new RelayCommand(OnOpenFill, () => !IsMarking);
            OpenAdvancedCommand = new RelayCommand(OnOpenAdvanced, () => !IsMarking);

            // A DispatcherTimer ticks on the UI thread, so the tick handler can set bound
            // properties directly.
            _elapsedTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            // The timer refreshes the displays only while the stopwatch runs; ticks after a run
            // has finished leave the final values untouched.
            _elapsedTimer.Tick += (_, _) =>
            {
                if (_markStopwatch.IsRunning)
                {
                    var elapsed = _markStopwatch.Elapsed.TotalSeconds;
                    CurrentTime = elapsed;
                    TotalTime = _accumulatedTime + elapsed;
                }
            };

            // Runs last because its property setters touch the controller, the shared config and
            // the preview host created above.
            LoadSettings();
        }

        /// <summary>
        /// 执行停止动作；StopFailureStatus 保留失败信息。
        /// </summary>
        private void StopActions(params Action[] actions)
        {
            // Marked before the actions run, so an operation that checks this flag after its own
            // await ends as stopped.
            _stopRequested = true;
            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
                }
            }

            // Status priority: a recorded stop failure first, then "stopping" while marking,
            // controller work or the laser launch gate is still active, otherwise "stopped".
            // Called with no actions, this only recomputes the status.
            CurrentStatus = _stopFailureStatus ?? (IsMarking || _controller.IsBusy || LaserOperationLaunchGate.IsHeld
                ? AxisSettingsText.T("RotaryWorkflowStopping")
                : Tr.T("Common_StatusStopped"));
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>最近一次点动的结果。</summary>
        public ManualJogOutcome LastJogOutcome { get; private set; }

        /// <summary>
        /// Wraps go-zero and jog requests so only one runs at a time and the outcome is reported
        /// the same way each time.
        /// </summary>
        private Task RunAxisOperationAsync(Func<Task> operation, bool manualJog = false)
        {
            // A request made while busy returns an already completed task with no status change,
            // so a double click is silently ignored.
            if (IsOperationRunning || !CanJog)
            {
                return Task.CompletedTask;
            }

            // The counter and stop state are reset synchronously before the local async function
            // first awaits, so a second click in the same dispatcher turn already sees the panel
            // busy.
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            var failed = false;
            if (manualJog)
            {
                LastJogOutcome = ManualJogOutcome.Running;
                CurrentStatus = AxisSettingsText.T("RotaryJogRunning");
            }

            return RunManagedAsync();

            async Task RunManagedAsync()
            {
                try
                {
                    await operation();
                    if (manualJog && !_stopRequested)
                    {
                        LastJogOutcome = ManualJogOutcome.SentToHardware;
                        CurrentStatus = AxisSettingsText.T("RotaryJogCompleted");
                    }
                }
                catch (AxisMotionNotSubmittedException) when (manualJog)
                {
                    // Only for jogs: the move was not submitted to hardware, so the outcome is
                    // preview-only rather than a failure; for go-zero this exception falls into
                    // the general handler below.
                    LastJogOutcome = ManualJogOutcome.PreviewOnly;
                    CurrentStatus = AxisSettingsText.T("RotaryJogPreviewOnly");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation counts as a stop request, so the finally block reports
                    // "stopped" instead of an error.
                    _stopRequested = true;
                    if (manualJog)
                    {
                        LastJogOutcome = ManualJogOutcome.Stopped;
                    }
                }
                catch (Exception ex)
                {
                    failed = true;
                    if (manualJog)
                    {
                        LastJogOutcome = ManualJogOutcome.Failed;
                    }
                    CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
                }
                finally
                {
                    // Stopped status is applied only when nothing failed, so an error message set
                    // in the catch stays visible. Example: a jog stopped by the user ends as
                    // Stopped with the stopped text, while a jog that threw ends as Failed with
                    // the error.
                    _activeUiOperations--;
                    if (manualJog && _stopRequested && !failed)
                    {
                        LastJogOutcome = ManualJogOutcome.Stopped;
                    }
                    if (_stopRequested && !failed)
                    {
                        CurrentStatus = _stopFailureStatus ?? Tr.T("Common_StatusStopped");
                    }
                    RaisePropertyChanged(nameof(CanJog));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        private void OnRefresh()
        {
            // Shows the summary text in the status bar as well as in its own binding.
            RefreshSelectedTextInfo();
            CurrentStatus = SelectedTextSummary;
        }

        /// <summary>
        /// Exceptions are handled inside StartMarkObservedAsync, so this async void handler does
        /// not let them reach the dispatcher.
        /// </summary>
        private async void OnStartMark() => await StartMarkObservedAsync();

        private async Task StartMarkObservedAsync(CancellationToken ct = default)
        {
            // Rejects overlap with a jog, a red-light stop, a mark already running, or a busy
            // controller.
            if (IsOperationRunning || IsMarking || _controller.IsBusy) return;
            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            var failed = false;

            try
            {
                // ConfigureAwait(true) keeps the finally block on the UI thread, where it updates
                // bound properties and timers.
                await StartMarkCoreAsync().ConfigureAwait(true);
                return;
            }
            catch (OperationCanceledException)
            {
                _stopRequested = true;
                return;
            }
            catch (Exception ex)
            {
                failed = true;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
                return;
            }
            finally
            {
                // The stopwatch and timer are stopped and IsMarking cleared on every exit,
                // including the early returns inside StartMarkCoreAsync, so the panel never stays
                // locked in the marking state.
                _activeUiOperations--;
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                IsMarking = false;
                // When the run was stopped without an exception, a recorded failure wins, then a
                // controller fault with its LastError, otherwise the stopped text.
                if (_stopRequested && !failed)
                    CurrentStatus = _stopFailureStatus ?? (_controller.State == ExtensionAxisRunState.Faulted
                        ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                        : Tr.T("Common_StatusStopped"));
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// 开始打标：校验文本与设备，关闭红光后把窗口最新值推给控制器并运行。
        /// </summary>
        private async Task StartMarkCoreAsync()
        {
            // Runs inside LayerOutputPolicy's output-selection scope, the same policy whose
            // AllowsCurrentSelection filter GetTextSourceBodies applies, for the whole check and
            // mark sequence.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                RefreshSelectedTextInfo();
                // No visible selected body with marking geometry means there is nothing to
                // engrave; the error is shown in the status and no hardware is touched.
                if (GetParamBody() == null)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotText_StatusNoText"));
                    return;
                }

                TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
                // A missing or disconnected laser service stops the start before the red light is
                // touched.
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("ExtAxis_NoDeviceForMark"));
                    return;
                }

                // The red light must be off before marking; a non-empty result is the already
                // formatted error, and it is kept as the stop failure.
                string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
                if (!string.IsNullOrEmpty(stopError))
                {
                    CurrentStatus = _stopFailureStatus = stopError;
                    return;
                }
                // A stop pressed while the red light was shutting down cancels the start here.
                if (_stopRequested) return;
                // Another mark may have begun, or the laser may have started processing, during
                // the await; in both cases this start does nothing.
                if (IsMarking || svc.IsProcessing) return;

                // IsMarking follows the controller's state; the stopwatch stops when it leaves Marking.
                StopOfflinePreviewInternal(resetPose: true, updateStatus: false);
                // Pushes the latest panel values to the controller before the preview pose reset
                // is followed by the run, so the mark uses the values on screen.
                SyncControllerSettings();
                // Cleared for each run so a stop from an earlier run cannot make this one report
                // "stopped".
                _markStopRequested = false;
                CurrentStatus = Tr.T("Common_StatusMarking");
                CurrentTime = 0;
                // Restart zeroes the stopwatch, so CurrentTime counts this run only while
                // _accumulatedTime keeps earlier runs.
                _markStopwatch.Restart();
                _elapsedTimer.Start();
                // IsMarking is not set here; it turns true through OnControllerStateChanged when
                // the controller enters Marking.
                await _controller.StartMarkAsync();
            }
        }

        /// <summary>
        /// 把当前窗口最新值推给控制器。
        /// </summary>
        private void SyncControllerSettings()
        {
            // The controller receives one X per visible selected character instead of the real
            // text, so character-count-based planning matches the selection. When the count is 0,
            // the panel's own TextContent is sent.
            _controller.TextContent = BuildSelectedTextCountPlaceholder();
            _controller.TextDirection = _textDirection;
            _controller.StartAngle = _startAngle;
            _controller.Clockwise = _clockwise;
            _controller.WorkDiameter = _workDiameter;
            // Field-width splitting is always off for marking; only per-character splitting is
            // used.
            _controller.FieldWidthMm = 0;
            _controller.MarkWholeShape = false;
            _controller.SplitByCharacter = true;
            _controller.TextRotateQuadrant = _rotate90 ? 1 : 0;
            _controller.InputTriggerEnabled = InputTriggerEnabled;
            _controller.ContinuousMark = _continuousMark;
            _controller.TotalCount      = _totalCount;
            // Return-to-start comes from the shared configuration value.
            _controller.ReturnToStartAfterMark = _config.ReturnToStartAfterMark;
            _controller.AxisIndex = _axisIndex;
        }

        // ═══ 离线预览 ═══
        private void OnOfflinePreview()
        {
            // Toggle starts or stops playback. BeforeBuild calls SyncControllerSettings so the
            // preview plan uses the same controller values as a real mark, and the length callback
            // is fixed at 0.
            RotaryOfflinePreviewRunner.Toggle(new RotaryOfflinePreviewRequest
            {
                Preview = _wrapPreview,
                IsPlaying = () => IsOfflinePreviewPlaying,
                SetPlaying = value => IsOfflinePreviewPlaying = value,
                SetStatus = value => CurrentStatus = value,
                Validate = ValidateOfflinePreview,
                BeforeBuild = SyncControllerSettings,
                BuildPlan = BuildOfflinePreviewPlan,
                WorkDiameter = () => _workDiameter,
                WorkLength = () => 0,
                CountUnit = Tr.T("RotAxis_SegmentUnit"),
                EmptyStatus = () => Tr.T("RotText_StatusNoText"),
                ErrorStatus = ex => RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)),
                LogTag = "RotTextMark"
            });
        }

        private bool ValidateOfflinePreview()
        {
            // Refreshes first so the check runs against the current selection, not the last cached
            // count.
            RefreshSelectedTextInfo();
            if (GetParamBody() == null)
            {
                CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotText_StatusNoText"));
                return false;
            }
            // A diameter of 1e-6 mm or less cannot be wrapped into a plan, so the preview is
            // refused with its own message.
            if (_workDiameter <= 1e-6)
            {
                CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotText_InvalidDiameterPreview"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// 用与实雕相同的段生成构建离线预览计划。
        /// </summary>
        private RotaryOfflinePreviewPlan BuildOfflinePreviewPlan()
            => RotaryOfflinePreviewPlanBuilder.BuildRotTextPlan(BuildTextSegmentsForOfflinePreview(), _workDiameter, _currentAngle, _startAngle, _clockwise, _config.ReturnToStartAfterMark, _config, _config.SettleTimeMs, GetParamBody(), false);

        /// <summary>
        /// Asks the controller for segments directly, so preview segments come from the same
        /// ShapeProvider and SegmentFilter path as a real mark.
        /// </summary>
        private IReadOnlyList<RotaryTextSplitter.TextSegment> BuildTextSegmentsForOfflinePreview()
            => _controller.PrepareSegments();

        public void StopOfflinePreview() => StopOfflinePreviewInternal(resetPose: true, updateStatus: true);

        private void StopOfflinePreviewInternal(bool resetPose, bool updateStatus)
        {
            // resetPose returns the preview model to its start pose; updateStatus controls whether
            // the runner writes a stopped message to CurrentStatus.
            RotaryOfflinePreviewRunner.Stop(
                _wrapPreview,
                IsOfflinePreviewPlaying,
                value => IsOfflinePreviewPlaying = value,
                value => CurrentStatus = value,
                resetPose,
                updateStatus);
        }

        // ═══ 文字填充 ═══

        /// <summary>
        /// 填充按钮：编辑文本级默认填充参数。
        /// </summary>
        private void OnOpenFill()
        {
            // The dialog edits the panel-wide _textEngraving object; the owner is the active
            // window, or the main window when none is active.
            var dlg = new FillDialog(_textEngraving, _dialogTextShape?.Body, null)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow,
            };

            // Geometry changes only when the dialog closes with OK; cancelling leaves the cached
            // text shape and the preview as they were.
            if (dlg.ShowDialog() == true)
            {
                // 填充参数变化后失效几何缓存
                _dialogTextShape?.Invalidate();
                RefreshWrapPreviewIfOpen();
            }
        }

        /// <summary>
        /// 收集高级对话框可编辑的文本对象：直接选中的文本，以及组合体中选中的文本子节点。
        /// </summary>
        private IReadOnlyList<RotTextAdvancedDialog.TextObjectItem> GetEditableTextItems()
        {
            // Items are deduplicated by Text instance, so a Text reached twice yields one dialog
            // entry.
            var result = new List<RotTextAdvancedDialog.TextObjectItem>();
            var seen = new HashSet<Text>();
            foreach (var body in GetTextSourceBodies())
            {
                if (body == null || !body.IsVisible) continue;
                // CodeBase shapes are excluded even though they match the Text type pattern.
                if (body.Shape is Text text && text is not CodeBase)
                {
                    AddItem(text, body.Name);
                }
                else if (_selectMark
                         && body.Shape is Group2D group
                         && TryGetSelectedTextChildBRep(group, out var selectedShape, out var selectedName, out _)
                         && selectedShape is Text childText && childText is not CodeBase)
                {
                    // A group child is labelled "Parent / Child", or with the parent name alone
                    // when the child has no name.
                    var sourceName = string.IsNullOrWhiteSpace(selectedName)
                        ? body.Name
                        : body.Name + " / " + selectedName;
                    AddItem(childText, sourceName);
                }
            }
            return result;

            void AddItem(Text item, string sourceName)
            {
                // A duplicate, null or CodeBase item returns without adding anything, because
                // HashSet.Add returns false for an instance already present.
                if (item is null || item is CodeBase || !seen.Add(item)) return;
                result.Add(new RotTextAdvancedDialog.TextObjectItem(item, sourceName));
            }
        }

        // ═══ 文字高级 ═══

        /// <summary>
        /// 高级按钮：逐个编辑选中文本对象的参数。
        /// </summary>
        private void OnOpenAdvanced()
        {
            // With no editable text the dialog is not opened and the status shows the no-text
            // error.
            var items = GetEditableTextItems();
            if (items.Count == 0)
            {
                CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotText_StatusNoText"));
                return;
            }

            // The dialog edits the Text objects in place, so after it closes the workspace view is
            // invalidated and the selection count recomputed, whatever result it returned.
            var vm = new RotTextAdvancedDialog(items)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow,
            };
            vm.ShowDialog();

            // 编辑后刷新视图与选中检测
            InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            RefreshSelectedTextInfo();
        }

        // ═══ 雕刻控制 ═══

        private bool CanStartRedLight() => !IsOperationRunning && CanJog;

        private void OnStartRedLight()
        {
            // The command predicate may be stale, so the guard is checked again when the handler
            // runs.
            if (!CanStartRedLight()) return;

            // Clearing the stop state here lets later stop and finish paths tell a fresh failure
            // from an older one.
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

        /// <summary>
        /// 按当前预览计划生成轮廓并启动红光。
        /// </summary>
        private void StartRedLightCore()
        {
            // Syncs the controller like a mark start, so the outline follows the same segment plan
            // as a real run.
            RefreshSelectedTextInfo();
            SyncControllerSettings();

            // Contour bodies are made from the current text sources and disposed at the end of
            // this method, after the outline has been built and sent.
            using var redLightSource = RedLightHelper.PrepareContourBodies(GetTextSourceBodies().ToArray());
            // While this field is set, GetTextSourceBodies returns the contour bodies, so
            // BuildOfflinePreviewPlan and everything below it plan from them.
            _redLightContourBodies = redLightSource;
            List<OcctPnt> outline;
            try { outline = RedLightHelper.PreviewPlanToContourOutline(BuildOfflinePreviewPlan()); }
            finally { _redLightContourBodies = null; }
            // The outline is cleared in the finally block above even if planning throws. A false
            // result with an empty error updates no status at all.
            if (RedLightHelper.StartRedLight(outline, out var err))
            {
                CurrentStatus = Tr.T("Common_StatusRedLightPreview");
            }
            else if (!string.IsNullOrEmpty(err))
            {
                CurrentStatus = RotaryOperationFeedback.Error(string.Format(Tr.T("RotText_StatusRedLightFailed"), err));
            }
        }

        /// <summary>停止红光并更新状态。</summary>
        private async void OnStopRedLight()
        {
            // Counted as a UI operation while the await runs, so jog and red-light start stay
            // blocked until the stop finishes.
            _activeUiOperations++;
            _stopRequested = true;
            CurrentStatus = _stopFailureStatus ?? AxisSettingsText.T("RotaryWorkflowStopping");
            try
            {
                // The helper reports failure as a formatted string rather than an exception;
                // either way the message is kept as the stop failure.
                var redLightStopError = await RedLightHelper.StopRedLightAsync(RotaryOperationFeedback.Error).ConfigureAwait(true);
                if (!string.IsNullOrEmpty(redLightStopError)) _stopFailureStatus = redLightStopError;
            }
            catch (Exception ex)
            {
                _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                // Decremented before StopActions so IsOperationRunning is already false when the
                // buttons are requeried.
                _activeUiOperations--;
                // With no actions this only recomputes the status from _stopFailureStatus and the
                // remaining busy flags.
                StopActions();
            }
        }

        private void OnControllerStateChanged(object sender, ExtensionAxisRunState state)
        {
            // The previous value is kept so the end-of-run block runs only on the Marking-to-other
            // transition, once per run.
            var wasMarking = IsMarking;
            IsMarking = state == ExtensionAxisRunState.Marking;
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();

            // The stopwatch is read after stopping so the run time is final. Example: 12.0 s
            // accumulated and a 3.4 s run give CurrentTime 3.4 and TotalTime 15.4.
            if (wasMarking && !IsMarking)
            {
                // 打标结束：记录用时和完成状态。
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                var elapsedSec = _markStopwatch.Elapsed.TotalSeconds;
                CurrentTime = elapsedSec;
                _accumulatedTime += elapsedSec;
                TotalTime = _accumulatedTime;

                // A fault shows the controller's LastError. Otherwise a stop requested through
                // _markStopRequested reports stopped, and a normal end reports done.
                TotalMarkCount = _controller.TotalMarkCount;
                // 用户点「停止」走到这里时不能再说「打标完成」(误导)；优先用 _markStopRequested 判断。
                CurrentStatus = state == ExtensionAxisRunState.Faulted
                    ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                    : (_markStopRequested ? Tr.T("Common_StatusStopped") : Tr.T("Common_StatusMarkDone"));
                _markStopRequested = false;
            }

            // Any Faulted state, even one not reached from Marking, records the error as the stop
            // failure so the start path's finally block keeps showing it.
            if (state == ExtensionAxisRunState.Faulted)
            {
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)));
            }
        }

        private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwarding matches the controller's property names through this panel's own member
            // names, so renaming either side silently stops the update.
            if (e.PropertyName == nameof(CurrentCharIndex))
            {
                CurrentCharIndex = _controller.CurrentCharIndex;
            }
            else if (e.PropertyName == nameof(CurrentAngle))
            {
                CurrentAngle = _controller.CurrentAngle;
            }
            else if (e.PropertyName == nameof(RotTextMarkController.CurrentPosition))
            {
                // 旧名兼容
                CurrentAngle = _controller.CurrentPosition;
            }
            else if (e.PropertyName == nameof(TotalMarkCount))
            {
                TotalMarkCount = _controller.TotalMarkCount;
            }
        }

        private void OnSegmentedMarkRejected(string operation)
        {
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            RotaryAxisDesktopLog.Log("[RotaryUI] Operation rejected: " + operation);
            CurrentStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException("another operation is busy")));
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnSegmentedMarkFault(Exception error)
        {
            var cancelled = error is OperationCanceledException;
            var status = error is OperationCanceledException
                ? _stopFailureStatus ?? Tr.T("Common_StatusStopped")
                : RotaryOperationFeedback.Error(OperatorErrorText.Format(error));
            if (!cancelled) _stopFailureStatus = status;
            _markStopwatch.Stop();
            _elapsedTimer.Stop();
            IsMarking = false;
            CurrentStatus = status;
            CommandManager.InvalidateRequerySuggested();
        }

        // ═══ 点动 ═══

        private void OnGoZero()
            => _ = RunAxisOperationAsync(() => _controller.GoZeroAsync());

        private void OnMoveLeft()
        {
            // The predicate is checked again at click time; RunAxisOperationAsync also rejects
            // while a UI operation runs. Left moves by minus the step distance, right by plus it.
            if (CanJog)
                _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(-_moveDistance), manualJog: true);
        }
        private void OnMoveRight()
        {
            if (CanJog)
                _ = RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(_moveDistance), manualJog: true);
        }

        // ═══ 转轴参数（打开控制面公共设置对话框）═══

        /// <summary>
        /// 构造转轴设置对话框，带入当前的次数、连续打标和选中设置。
        /// </summary>
        internal ExtensionAxisSetupDialog CreateAxisSettingsDialog()
        {
            // The dialog gets the shared configuration plus the panel's current count, continuous
            // and selection settings, which ApplyAxisSettings reads back afterwards.
            return new ExtensionAxisSetupDialog(_config,
                marking: new RotaryMarkingParameters
                {
                    TotalCount = TotalCount,
                    ContinuousMark = ContinuousMark,
                    SelectMark = SelectMark
                });
        }

        /// <summary>
        /// Opens the dialog and applies changes.
        /// </summary>
        private void OnOpenAxisParams()
        {
            // Settings are applied only on OK; cancel leaves the panel unchanged.
            var dlg = CreateAxisSettingsDialog();
            dlg.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;

            if (dlg.ShowDialog() == true)
            {
                ApplyAxisSettings(dlg);
            }
        }

        /// <summary>
        /// 把设置对话框与共享配置的最新值同步到本 ViewModel 并刷新绑定。
        /// </summary>
        internal void ApplyAxisSettings(ExtensionAxisSetupDialog dialog)
        {
            // Marking values go through the property setters, so the controller is updated and the
            // selection info refreshed.
            var marking = dialog.Marking;
            TotalCount = marking.TotalCount;
            ContinuousMark = marking.ContinuousMark;
            // An unset selection flag from the dialog becomes false, meaning the whole document is
            // engraved.
            SelectMark = marking.SelectMark ?? false;

            // 同步显示属性
            _axisIndex = _config.AxisIndex;
            // The axis index field was written directly without its setter, so the controller
            // keeps its old index until SyncControllerSettings pushes it at the next mark or
            // preview.
            RaisePropertyChanged(nameof(AxisIndex));

            // The diameter is taken from the shared configuration only when positive; going
            // through the setter updates the controller and the preview.
            if (_config.WorkDiameter > 1e-6)
                WorkDiameter = _config.WorkDiameter;

            RaisePropertyChanged(nameof(AxisReversed));
            RefreshWrapPreviewIfOpen();
            SaveSettings();
        }

        private void OnResetCount()
        {
            // Resets controller counters and both time totals; the angle display is zeroed without
            // moving the axis.
            _controller.ResetCounters();
            _elapsedTimer.Stop();
            _markStopwatch.Reset();
            TotalMarkCount      = 0;
            _accumulatedTime    = 0;
            TotalTime           = 0;
            CurrentTime         = 0;
            CurrentAngle        = 0;
            CurrentStatus       = Tr.T("Common_Reset");
        }

        /// <summary>
        /// 编辑工件直径。
        /// </summary>
        private void OnEditDiameter()
        {
            // The current diameter is prefilled with up to three decimals: 20 shows "20", 12.3456
            // shows "12.346".
            var dlg = new SimpleInputDialog(
                Tr.T("Common_WorkpieceDiameter"),
                Tr.T("RotText_InputDiameterPrompt"),
                _workDiameter.ToString("0.###"));

            if (dlg.ShowDialog() == true)
            {
                // Parsing uses the current culture. Non-numeric, zero or negative input is ignored
                // without a message.
                if (double.TryParse(dlg.InputText, out var v) && v > 0)
                    WorkDiameter = v;
            }
        }

        /// <summary>
        /// Releases resources when the dialog closes.
        /// </summary>
        public void Detach()
        {
            // Preview playback stops before saving and unhooking, and the preview window is
            // cleaned up last.
            StopOfflinePreviewInternal(resetPose: false, updateStatus: false);
            SaveSettings();
            UnsubscribeSelection();
            _wrapPreview?.Cleanup();
        }

        // ═══ 设置持久化 ═══

        private void LoadSettings()
        {
            // An unreadable or missing settings file leaves every field at its constructor
            // default.
            ExtensionAxisConfigPersistence.RotTextMarkConfig cfg;
            try
            {
                cfg = ExtensionAxisConfigPersistence.LoadRotTextMarkConfig(ExtensionAxisConfigPaths.RotTextMarkConfigPath);
            }
            catch
            {
                return;
            }
            if (cfg == null)
                return;

            // The raw file is scanned for each quoted property name to tell a key set to false or
            // 0 from a key that is absent, because both load as default values.
            bool hasContinuousMark = RotTextConfigHasProperty("ContinuousMark");
            bool hasSelectMark = RotTextConfigHasProperty("SelectMark");
            bool hasTotalCount = RotTextConfigHasProperty("TotalCount");
            TextDirection = cfg.TextDirection;
            StartAngle = cfg.StartAngle;
            Clockwise = cfg.Clockwise;
            Rotate90 = cfg.Rotate90;
            // An absent key gives continuous off and count 0, while an absent SelectMark gives
            // selection-only mode (true).
            ContinuousMark = hasContinuousMark && cfg.ContinuousMark;
            TotalCount = hasTotalCount ? cfg.TotalCount : 0;
            SelectMark = !hasSelectMark || cfg.SelectMark;
            AccurateZero = cfg.AccurateZero;
            // Loading goes through the setters, so the controller, the shared config (for
            // AccurateZero) and the preview are updated as if the user had changed each value.
            AxisIndex = cfg.AxisIndex;
            LoadFillConfig(cfg);
        }

        private static bool RotTextConfigHasProperty(string propertyName)
        {
            try
            {
                var path = ExtensionAxisConfigPaths.RotTextMarkConfigPath;
                if (!File.Exists(path))
                    return false;
                // A plain case-insensitive text search; any occurrence of the quoted name anywhere
                // in the file counts as present.
                return File.ReadAllText(path).IndexOf("\"" + propertyName + "\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Text, font, spacing, height and field width are stored as empty or zero because
                // the engraved text comes from document objects; the diameter prefers the shared
                // configuration value.
                ExtensionAxisConfigPersistence.SaveRotTextMarkConfig(new ExtensionAxisConfigPersistence.RotTextMarkConfig
                {
                    AxisIndex = _axisIndex,
                    TextContent = "",
                    FontName = "",
                    CharSpacing = 0,
                    TextHeight = 0,
                    LineSpacing = 0,
                    TextDirection = _textDirection,
                    StartAngle = _startAngle,
                    Clockwise = _clockwise,
                    WorkDiameter = _config?.WorkDiameter ?? _workDiameter,
                    ContinuousMark = _continuousMark,
                    TotalCount = _totalCount,
                    SelectMark = _selectMark,
                    FieldWidthMm = 0,
                    SplitByCharacter = false,
                    Rotate90 = _rotate90,
                    ReturnToStart = _config?.ReturnToStartAfterMark ?? false,
                    AccurateZero = _accurateZero,
                    FillEnabled = _textEngraving.IsFillEnabled,
                    FillStyle = _textEngraving.Style,
                    FillSpacing = _textEngraving.HatchSpacing,
                    FillAngle = _textEngraving.StartAngle,
                    FillCross = _textEngraving.CrossFill,
                    FillBeforeOutline = _textEngraving.FillBeforeOutline,
                    FillOutlineEnabled = _textEngraving.IsOutlineEnabled,
                    FillOutlineMargin = _textEngraving.OutlineMargin,
                    FillActiveSlot = _textEngraving.ActiveFillSlot,
                    FillSlot2Enabled = _textEngraving.Slot2Enabled,
                    FillSlot2Style = _textEngraving.Slot2Style,
                    FillSlot2Angle = _textEngraving.Slot2StartAngle,
                    FillSlot2Spacing = _textEngraving.Slot2HatchSpacing,
                    FillSlot2Margin = _textEngraving.Slot2OutlineMargin,
                    FillSlot3Enabled = _textEngraving.Slot3Enabled,
                    FillSlot3Style = _textEngraving.Slot3Style,
                    FillSlot3Angle = _textEngraving.Slot3StartAngle,
                    FillSlot3Spacing = _textEngraving.Slot3HatchSpacing,
                    FillSlot3Margin = _textEngraving.Slot3OutlineMargin,
                    FillEdgeOnce = _textEngraving.FillEdgeOnce,
                    FillDistributeEvenly = _textEngraving.DistributeEvenly,
                    FillStartOffset = _textEngraving.HatchOffset,
                    FillEndOffset = _textEngraving.HatchEndOffset,
                    FillLineShorten = _textEngraving.LineShorten,
                    FillLoopCount = _textEngraving.LoopCount,
                    FillLoopSpacing = _textEngraving.LoopSpacing,
                    FillAutoRotate = _textEngraving.AutoRotateHatchAngle,
                    FillIncrementAngle = _textEngraving.IncrementAngle,
                    TotalMarkCount = _totalMarkCount
                }, ExtensionAxisConfigPaths.RotTextMarkConfigPath);
            }
            catch
            {
            }
        }

        private void LoadFillConfig(ExtensionAxisConfigPersistence.RotTextMarkConfig cfg)
        {
            _textEngraving.IsFillEnabled = cfg.FillEnabled;
            // Fill enabled with style None loads as Unidirectional; fill disabled always loads
            // None, whatever style was stored.
            _textEngraving.Style = cfg.FillEnabled
                ? (cfg.FillStyle == HatchStyle.None ? HatchStyle.Unidirectional : cfg.FillStyle)
                : HatchStyle.None;
            // Zero or negative spacings fall back to 0.1 mm here, to 1.0 for slots 2 and 3, and to
            // 0.5 for loop spacing.
            _textEngraving.HatchSpacing = cfg.FillSpacing > 0 ? cfg.FillSpacing : 0.1;
            // An angle of exactly 0 (within 1e-9) becomes 0.001; the increment angle below follows
            // the same rule.
            _textEngraving.StartAngle = Math.Abs(cfg.FillAngle) > 1e-9 ? cfg.FillAngle : 0.001;
            _textEngraving.CrossFill = cfg.FillCross;
            _textEngraving.FillBeforeOutline = cfg.FillBeforeOutline;
            _textEngraving.IsOutlineEnabled = cfg.FillOutlineEnabled;
            _textEngraving.OutlineMargin = cfg.FillOutlineMargin;
            _textEngraving.ActiveFillSlot = cfg.FillActiveSlot;
            _textEngraving.Slot2Enabled = cfg.FillSlot2Enabled;
            _textEngraving.Slot2Style = cfg.FillSlot2Style == HatchStyle.None ? HatchStyle.Unidirectional : cfg.FillSlot2Style;
            _textEngraving.Slot2StartAngle = cfg.FillSlot2Angle;
            _textEngraving.Slot2HatchSpacing = cfg.FillSlot2Spacing > 0 ? cfg.FillSlot2Spacing : 1.0;
            _textEngraving.Slot2OutlineMargin = cfg.FillSlot2Margin;
            _textEngraving.Slot3Enabled = cfg.FillSlot3Enabled;
            _textEngraving.Slot3Style = cfg.FillSlot3Style == HatchStyle.None ? HatchStyle.Unidirectional : cfg.FillSlot3Style;
            _textEngraving.Slot3StartAngle = cfg.FillSlot3Angle;
            _textEngraving.Slot3HatchSpacing = cfg.FillSlot3Spacing > 0 ? cfg.FillSlot3Spacing : 1.0;
            _textEngraving.Slot3OutlineMargin = cfg.FillSlot3Margin;
            _textEngraving.FillEdgeOnce = cfg.FillEdgeOnce;
            _textEngraving.DistributeEvenly = cfg.FillDistributeEvenly;
            _textEngraving.HatchOffset = cfg.FillStartOffset;
            _textEngraving.HatchEndOffset = cfg.FillEndOffset;
            _textEngraving.LineShorten = cfg.FillLineShorten;
            _textEngraving.LoopCount = cfg.FillLoopCount;
            _textEngraving.LoopSpacing = cfg.FillLoopSpacing > 0 ? cfg.FillLoopSpacing : 0.5;
            _textEngraving.AutoRotateHatchAngle = cfg.FillAutoRotate;
            _textEngraving.IncrementAngle = Math.Abs(cfg.FillIncrementAngle) > 1e-9 ? cfg.FillIncrementAngle : 0.001;
        }

        /// <summary>
        /// Returns the first selected body with marking geometry; null means there is nothing to
        /// mark and the start and preview checks fail.
        /// </summary>
        private Body GetParamBody() => GetSelectedTextBodies().FirstOrDefault(RotaryWorkAreaSession.HasMarkingGeometry);

        /// <summary>供工作区示意图读取选中的文本体。</summary>
        public IEnumerable<Body> GetWorkAreaSourceBodies() => GetSelectedTextBodies();

        /// <summary>
        /// Each markable body's engraving BRep is moved to world coordinates and merged; with no
        /// markable bodies the result is null.
        /// </summary>
        private OcctShape GetSelectedTextShape() => BuildCompound(GetSelectedTextBodies()
            .Where(RotaryWorkAreaSession.HasMarkingGeometry)
            .Select(GetWorldBRep));
        private OcctShape GetSelectedTextOrientedShape()
        {
            // Returns null rather than an empty shape when nothing is selected, so callers test a
            // single condition.
            var shape = GetSelectedTextShape();
            if (shape == null || shape.IsNull())
                return null;
            if (_controller == null)
                return shape;

            // The quadrant is written before orientation so the preview reflects Rotate90 even
            // before SyncControllerSettings runs.
            _controller.TextRotateQuadrant = _rotate90 ? 1 : 0;
            return _controller.ApplyTextOrientation(shape);
        }

        private TELVIBEX.Occt.Trsf GetTextPreviewToSource()
        {
            // The controller fills this transform while orienting the selected shape; the method
            // returns its inverse.
            TELVIBEX.Occt.Trsf centeredToSource = default;
            _controller.ApplyTextOrientation(GetSelectedTextShape(), ref centeredToSource);
            return centeredToSource.Inverted();
        }


        /// <summary>仅用于预览显示的文本体，不参与打标。</summary>
        private IEnumerable<Body> GetSelectedTextPreviewBodies()
        {
            // Preview geometry is a new body built on each call from the oriented compound,
            // separate from the document bodies.
            var shape = GetSelectedTextOrientedShape();
            if (shape == null || shape.IsNull())
                return Enumerable.Empty<Body>();

            // The pen number is copied from the first markable body so the preview draws in that
            // pen's colour.
            var preview = Body.CreateForImport(Solid.Create(shape), "RotTextPreview");
            var source = GetParamBody();
            if (source != null) preview.PenNumber = source.PenNumber;
            return new[] { preview };
        }

        /// <summary>选中的文本体，以及组合体中选中文本子节点生成的临时体。</summary>
        private IReadOnlyList<Body> GetSelectedTextBodies()
        {
            // Direct text bodies are deduplicated by reference, while group bodies produce a new
            // temporary child body on each call.
            List<Body> result = new();
            HashSet<Body> sources = new();
            foreach (var body in GetTextSourceBodies())
            {
                if (body == null || !body.IsVisible) continue;
                if (IsTextBody(body))
                {
                    if (sources.Add(body)) result.Add(body);
                    continue;
                }
                // Group children are considered only in selection mode; in whole-document mode a
                // Group2D body contributes nothing here.
                var child = _selectMark ? CreateSelectedTextChildBody(body) : null;
                if (child != null) result.Add(child);
            }
            return result;
        }

        /// <summary>
        /// CodeBase shapes are excluded even though they match the Text pattern.
        /// </summary>
        private static bool IsTextBody(Body body) => body?.Shape is Text text && text is not CodeBase;

        /// <summary>Converts one direct selection or a resolved text-child chain into a detached temporary body for this job.</summary>
        private static Body CreateSelectedTextChildBody(Body parentBody)
        {
            if (parentBody?.Shape is not Group2D group) return null;
            if (!TryGetSelectedTextChildBRep(group, out var selectedShape, out var selectedName, out var selectedBRep)) return null;
            // Children that do not take part in marking under ObjectMarkingParticipation are
            // skipped.
            if (!ObjectMarkingParticipation.Participates(group, selectedShape)) return null;

            // The chain transform from TryGetSelectedTextChildBRep is local to the group; the
            // parent body's transformation places it in world space, and the untransformed shape
            // is used if that step fails.
            var localTransform = parentBody.GetTransformation();
            var transformed = new BRepBuilderAPI_Transform(selectedBRep, localTransform, true);
            var transformedShape = transformed.IsDone() ? transformed.Shape() : selectedBRep;
            if (transformedShape == null || transformedShape.IsNull()) return null;

            var shapeName = string.IsNullOrWhiteSpace(selectedName) ? "RotTextSelectedChild" : selectedName;
            var childBody = Body.CreateForImport(Solid.Create(transformedShape), shapeName);
            // The temporary body takes the parent's pen number, so the child is marked with the
            // group's parameters.
            childBody.PenNumber = parentBody.PenNumber;
            return childBody;
        }

        /// <summary>沿当前选择链解析文本形状与合成变换；全程只读，绝不改选择或成员可见性。</summary>
        private static bool TryGetSelectedTextChildBRep(
            Group2D group,
            out Shape2D selectedShape,
            out string selectedName,
            out OcctShape selectedBRep)
        {
            // Outputs are cleared first so every false return leaves them null.
            selectedShape = null;
            selectedName = null;
            selectedBRep = null;

            // A negative or out-of-range selected index means no child is selected and nothing is
            // returned.
            if (group == null || group.SelectedChildIndex < 0 || group.SelectedChildIndex >= group.Children.Count)
                return false;

            var child = group.Children[group.SelectedChildIndex];
            if (child?.Shape == null) return false;

            // Nested groups recurse down the selected-child chain; the inner result already
            // carries the inner transforms before this level's transform is added.
            if (child.Shape is Group2D childGroup)
            {
                if (!TryGetSelectedTextChildBRep(childGroup, out selectedShape, out selectedName, out selectedBRep))
                    return false;
            }
            else
            {
                if (child.Shape is not Text text || text is CodeBase)
                    return false;

                selectedShape = text;
                selectedName = child.Name;
                // Without an engraving BRep the child cannot be marked.
                selectedBRep = text.GetEngravingBRep();
                if (selectedBRep == null || selectedBRep.IsNull())
                    return false;
                // In point-cloud mode the vertex geometry is converted to stroke tracks so it can
                // be marked like outlines.
                if (text.IsPointCloudMode)
                    selectedBRep = RotaryWorkAreaSession.StrokesToShape(
                        new SketchConverter().ConvertVerticesToTracks(selectedBRep, TELVIBEX.Occt.Trsf.Identity));
            }

            // Applied at each level while the recursion unwinds, so the innermost child transform
            // is applied first and the outermost group's last.
            selectedBRep = ApplyGroupChildTransform(selectedBRep, group, child);
            return selectedBRep != null && !selectedBRep.IsNull();
        }

        /// <summary>
        /// Null inputs return the shape unchanged, and a failed general transform also keeps the
        /// original shape.
        /// </summary>
        private static OcctShape ApplyGroupChildTransform(OcctShape shape, Group2D group, Group2D.ChildEntry entry)
        {
            if (shape == null || shape.IsNull() || group == null || entry == null)
                return shape;

            // A general (affine) transform is used because the child matrix can contain skew and
            // non-uniform scale, which a rigid transform cannot hold.
            var transform = new BRepBuilderAPI_GTransform(shape, CreateChildTransform(group, entry), true);
            return transform.IsDone() ? transform.Shape() : shape;
        }

        /// <summary>
        /// Builds p' = diag(ScaleX, ScaleY) · (R(rotation) · K(skew) · diag(mirror) · p + offset).
        /// The mirror is applied first, then skew, rotation and the child offset, and the group
        /// scale is applied last.
        /// </summary>
        private static gp_GTrsf CreateChildTransform(Group2D group, Group2D.ChildEntry entry)
        {
            // Rotation and skew values go straight into Math functions, so they are radians.
            var cos = Math.Cos(entry.Rotation);
            var sin = Math.Sin(entry.Rotation);
            var tanSkewX = Math.Tan(entry.SkewX);
            var tanSkewY = Math.Tan(entry.SkewY);
            var sx = entry.MirrorX ? -1.0 : 1.0;
            var sy = entry.MirrorY ? -1.0 : 1.0;

            var transform = new gp_GTrsf();
            // Row i is scaled by the group scale and column j by that axis's mirror sign. Example:
            // rotation 0, no skew or mirror, ScaleX 2, ScaleY 1 give entries 2, 0, 0, 1.
            transform.SetValue(1, 1, group.ScaleX * sx * (cos - sin * tanSkewY));
            transform.SetValue(1, 2, group.ScaleX * sy * (cos * tanSkewX - sin));
            transform.SetValue(2, 1, group.ScaleY * sx * (sin + cos * tanSkewY));
            transform.SetValue(2, 2, group.ScaleY * sy * (sin * tanSkewX + cos));
            // Column 4 holds the translation; the offset is scaled by the group too, so offset (3,
            // 4) with scale (2, 1) moves by (6, 4).
            transform.SetValue(1, 4, entry.OffsetX * group.ScaleX);
            transform.SetValue(2, 4, entry.OffsetY * group.ScaleY);
            return transform;
        }

        /// <summary>
        /// Returns null for a null or all-empty input, so callers treat "nothing selected" and "no
        /// geometry" the same way.
        /// </summary>
        private static OcctShape BuildCompound(IEnumerable<OcctShape> shapes)
        {
            if (shapes == null)
                return null;

            var input = shapes
                .Where(static s => s != null && !s.IsNull())
                .ToList();
            if (input.Count == 0)
                return null;
            // A single shape is returned as it is, without a compound wrapper.
            if (input.Count == 1)
                return input[0];

            // Two or more shapes are collected into a new compound in input order.
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (var shape in input)
                builder.Add(compound, shape);
            return compound;
        }

        private static (double span, double xCenter, double xMin, double xMax) MeasureShapeX(OcctShape shape)
        {
            try
            {
                var box = new Bnd_Box();
                BRepBndLib.Add(shape, box);
                if (!box.IsVoid())
                {
                    double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                    box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                    return (Math.Max(0.001, xMax - xMin), (xMin + xMax) * 0.5, xMin, xMax);
                }
            }
            catch (Exception)
            {
            }

            return (0.001, 0, 0, 0);
        }

        private void RefreshSelectedTextInfo()
        {
            // Recounted from the live selection on each call; the setter only raises notifications
            // when the count actually changes.
            SelectedTextCount = GetSelectedTextBodies().Count;
            RefreshWrapPreviewIfOpen();
        }

        private string BuildSelectedTextCountPlaceholder()
        {
            // Counts visible characters across the same source bodies and selected group children
            // used for marking.
            var count = CountSelectedTextCharacters(); // 选中文本的可见字符数
            if (count <= 0)
                return _textContent;

            // Example: selected texts "AB C" and "D" contain 4 non-whitespace characters, so the
            // placeholder is "XXXX".
            return new string('X', count);
        }

        private int CountSelectedTextCharacters()
        {
            int count = 0;
            foreach (var body in GetTextSourceBodies())
            {
                if (body == null || !body.IsVisible) continue;
                // Whitespace is not counted, so spaces and line breaks take no per-character slot.
                if (body.Shape is Text { } text and not CodeBase) { count += CountVisibleCharacters(text.TextContent); continue; }
                // Like GetSelectedTextBodies, group children count only in selection mode.
                if (!_selectMark) continue;
                if (body.Shape is Group2D group && TryGetSelectedTextChildText(group, out var child))
                    count += CountVisibleCharacters(child.TextContent);
            }
            return count;
        }

        /// <summary>
        /// Null or empty text counts as 0.
        /// </summary>
        private static int CountVisibleCharacters(string text)
            => string.IsNullOrEmpty(text) ? 0 : text.Count(ch => !char.IsWhiteSpace(ch));

        /// <summary>
        /// Walks the same selected-child chain as TryGetSelectedTextChildBRep but returns the Text
        /// object without building geometry.
        /// </summary>
        private static bool TryGetSelectedTextChildText(Group2D group, out Text text)
        {
            text = null;
            if (group == null || group.SelectedChildIndex < 0 || group.SelectedChildIndex >= group.Children.Count)
                return false;

            var child = group.Children[group.SelectedChildIndex];
            if (child?.Shape is Group2D childGroup)
                return TryGetSelectedTextChildText(childGroup, out text);

            if (child?.Shape is Text childText && childText is not CodeBase)
            {
                text = childText;
                return true;
            }

            return false;
        }

        private void SubscribeSelection()
        {
            var sel = InteractiveContext.Current?.WorkspaceController?.Selection;
            // Calling again with the same manager is a no-op, so OnShown can run repeatedly
            // without adding duplicate handlers.
            if (ReferenceEquals(_selectionSubscribed, sel))
                return;

            // Any handler on a previous manager is removed before switching, so only one manager
            // is ever subscribed.
            UnsubscribeSelection();
            _selectionSubscribed = sel;
            if (_selectionSubscribed != null)
                _selectionSubscribed.SelectionChanged += OnSelectionChanged;
        }

        private void UnsubscribeSelection()
        {
            if (_selectionSubscribed != null)
            {
                _selectionSubscribed.SelectionChanged -= OnSelectionChanged;
                _selectionSubscribed = null;
            }
        }

        private void OnSelectionChanged(SelectionManager selectionManager)
        {
            var disp = Application.Current?.Dispatcher;
            // Selection events from another thread are queued to the UI dispatcher, because the
            // refresh sets bound properties and rebuilds the preview.
            if (disp != null && !disp.CheckAccess())
            {
                disp.BeginInvoke(RefreshSelectedTextInfo);
                return;
            }

            RefreshSelectedTextInfo();
        }

        /// <summary>
        /// Returns null when the body has no shape or no engraving BRep; BuildCompound then skips
        /// it.
        /// </summary>
        private static OcctShape GetWorldBRep(Body b)
        {
            var shape = b.Shape?.GetEngravingBRep();
            if (shape == null) return null;

            // The body transformation moves the geometry into world space; if the transform fails,
            // the untransformed shape is used.
            var t = b.GetTransformation();
            var transformed = new BRepBuilderAPI_Transform(shape, t, true);
            var worldShape = transformed.IsDone() ? transformed.Shape() : shape;
            // The final shape is whatever RotaryWorkAreaSession.MarkingShape returns for this body
            // and world shape.
            return RotaryWorkAreaSession.MarkingShape(b, worldShape);
        }

        /// <summary>
        /// External callers go through the same guarded path as the start button, including the
        /// busy counter and status handling.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct) => StartMarkObservedAsync(ct);

        void IExtensionAxisMarkDialog.StopMark() => OnStopMark();
        void IExtensionAxisMarkDialog.BeforeMark() => _controller.ExecuteBeforeMark();
        void IExtensionAxisMarkDialog.AfterMark() => _controller.ExecuteAfterMark();
        Task IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct) => _controller.GoZeroAsync(ct);
        /// <summary>
        /// Red-light start runs synchronously and reports errors through CurrentStatus, so the
        /// returned task is already complete and never faulted.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartRedLightAsync() { OnStartRedLight(); return Task.CompletedTask; }
        void IExtensionAxisMarkDialog.StopRedLight() => OnStopRedLight();

        /// <summary>
        /// Freeze selection as observable Body sources. Text children remain read-only geometry;
        /// rotary planning is responsible for all bounds and transforms.
        /// </summary>
        internal IReadOnlyList<RotaryTextSource> GetSelectedTextSources()
        {
            // Bodies are deduplicated by reference and skipped when hidden.
            var result = new List<RotaryTextSource>();
            var seen = new HashSet<Body>();
            foreach (var b in GetTextSourceBodies())
            {
                if (b == null || !b.IsVisible || !seen.Add(b)) continue;
                Shape shape = b.Shape; var parents = new List<Shape>(); var transforms = new List<gp_GTrsf>();
                // In selection mode the loop descends through each group's selected child,
                // recording each group and its child transform; in whole-document mode a group
                // stops the walk and is skipped.
                while (_selectMark && shape is Group2D g && g.SelectedChildIndex >= 0
                       && g.SelectedChildIndex < g.Children.Count && g.Children[g.SelectedChildIndex]?.Shape is Shape child)
                {
                    parents.Add(g); transforms.Add(CreateChildTransform(g, g.Children[g.SelectedChildIndex]));
                    shape = child;
                }
                // Only a final non-CodeBase Text that takes part in marking relative to the
                // top-level body's shape is kept.
                if (shape is not Text text || text is CodeBase || !ObjectMarkingParticipation.Participates(b.Shape, text)) continue;
                // The lists were filled outer to inner; reversing them puts the innermost group
                // and transform first.
                parents.Reverse(); transforms.Reverse();
                result.Add(new RotaryTextSource(b, text, b.GetTransformation(), transforms, parents));
            }
            return result;
        }

        /// <summary>停止当前控制器的 CC3D 输出。</summary>
        private void StopCc3dOutput() => RotaryCc3dOutputHost.StopFor(_controller);

        private IEnumerable<Body> GetTextSourceBodies()
        {
            // During red-light outline building the contour bodies replace the live selection for
            // every caller of this method.
            if (_redLightContourBodies != null) return _redLightContourBodies;
            var context = InteractiveContext.Current;
            if (context == null) return Enumerable.Empty<Body>();
            // Selection mode reads the selected entities and whole-document mode reads all
            // document bodies; both are filtered by LayerOutputPolicy, and a missing controller or
            // document yields an empty sequence.
            return _selectMark
                ? context.WorkspaceController?.Selection?.SelectedEntities?.OfType<Body>().Where(LayerOutputPolicy.AllowsCurrentSelection) ?? Enumerable.Empty<Body>()
                : context.Document?.OfType<Body>().Where(LayerOutputPolicy.AllowsCurrentSelection) ?? Enumerable.Empty<Body>();
        }
    }
}
