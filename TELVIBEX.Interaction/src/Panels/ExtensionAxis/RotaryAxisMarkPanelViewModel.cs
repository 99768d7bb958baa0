/*
 * Runs a WPF panel that marks a laser job around a rotary axis. It holds the bindable settings,
 * draws a flat preview of the markable bodies, and marks the content in segments: each piece is
 * marked and then the workpiece is rotated, through a RotaryDivideMarkController or, in
 * surface-focus mode, through surface jobs prepared by RotaryMarkHelper. Marking, jogging,
 * red-light outline preview, offline playback and the offline surface simulation share three
 * pieces of state: _activeUiOperations, IsMarking and the simulation-running flag. The
 * CanMark/CanJog predicates and the early-return guards read these so that an action does not
 * start while another is in flight. Panel settings are loaded in the constructor and saved on
 * Cleanup. Hardware values such as diameter, settle time and inversion are written into the shared
 * ExtensionAxisConfig and saved at once. The offline check hashes its inputs with SHA-256, so a
 * finished report can be flagged stale when the drawing or the settings change.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Dialogs;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 旋转轴打标面板ViewModel — WPF MVVM 分离的状态管理
    /// </summary>
    public partial class RotaryAxisMarkPanelViewModel : BaseObject, IExtensionAxisMarkDialog
    {
        /// <summary>
        /// Lower bound for the split width in millimetres. NormalizeSplitSize clamps to it, so 0,
        /// negative values, NaN and infinities all become 0.1.
        /// </summary>
        private const double MinSplitSize = 0.1;
        /// <summary>
        /// Two divide lines closer than this count as the same line, and AddDivideLine ignores the
        /// new one. Example: with a line at 10.00, a click at 10.03 is dropped, while a click at
        /// 10.06 adds a second line.
        /// </summary>
        private const double DivideLineDuplicateToleranceMm = 0.05;
        /// <summary>
        /// Removal uses a wider capture radius than the duplicate check so a click near a line
        /// still hits it. Example: with lines at 10 and 20, a click at 10.7 removes the line at 10,
        /// and a click at 11 removes nothing.
        /// </summary>
        private const double DivideLineDeleteToleranceMm = 0.75;

        /// <summary>
        /// Owns the axis state and segment preparation. Its CurrentPosition, CurrentPart and
        /// CurrentAngle are mirrored into this view model through OnControllerPropertyChanged and
        /// the Commit calls in the marking loop.
        /// </summary>
        private readonly RotaryDivideMarkController _controller;
        /// <summary>
        /// Shared hardware configuration. The constructor falls back to
        /// ExtensionAxisConfig.Default, so it is non-null for the rest of the object's life.
        /// Several setters write into it directly.
        /// </summary>
        private readonly ExtensionAxisConfig _config;
        /// <summary>
        /// Hosts the wrap preview window and pane. It draws GetPreviewBodies with the current
        /// diameter and work length supplied on every refresh call.
        /// </summary>
        private readonly RotaryWrapPreviewWindowHost _wrapPreview;

        /// <summary>分段打标的独立取消源，停止打标时取消它以立即中断分段任务</summary>
        private CancellationTokenSource _segmentedMarkCts;

        // 停表/秒表
        private readonly Stopwatch _markStopwatch = new Stopwatch();
        /// <summary>
        /// Ticks every 500 ms while marking. On each tick, while the stopwatch runs, it pushes the
        /// elapsed seconds into CurrentTime and sets TotalTime to the accumulated time of earlier
        /// runs plus this one.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Separates a user stop from a normal finish when the final status is chosen. Every start
        /// clears it, and FinishSingleSessionDivideMarkUi and OnControllerStateChanged clear it
        /// again after they use it.
        /// </summary>
        private bool _markStopRequested;

        // ===== UI Binding Members =====

        private int _axisIndex;
        /// <summary>
        /// Either "X" or "Y". The surface and simulation paths read "Y" as reverseX = true, which
        /// is serialized as CircumferenceAlongY in the simulation snapshot.
        /// </summary>
        private string _axisDirection = "X";
        /// <summary>
        /// Jog step fed to MoveAxisRelativeAsync as degrees. MoveLeft negates it, so 5.0 jogs −5°
        /// and MoveRight jogs +5°.
        /// </summary>
        private double _motionStep = 5.0;
        /// <summary>
        /// Piece limit for continuous marking. A value of 0 or less means no limit (see
        /// ShouldContinue). Single-shot mode ignores it.
        /// </summary>
        private int _totalCount;
        private bool _continuousMark;
        private bool _selectMark;
        /// <summary>
        /// Automatic split width in millimetres. It feeds RotaryDividePlanner and the surface job
        /// preparation.
        /// </summary>
        private double _splitSize = 50.0;
        /// <summary>
        /// This flag and _splitWhole form an exclusive pair. The two setters and
        /// EnsureSplitModeSelected keep exactly one of them true.
        /// </summary>
        private bool _markByDivideLine;
        private bool _splitWhole = true;
        private double _workDiameter = 100.0;
        private double _workLength = 50.0;
        private double _focusLength = 200.0;
        /// <summary>
        /// Settle delay in milliseconds after motion. The setter clamps it to zero or more, and it
        /// is passed to the offline preview plan.
        /// </summary>
        private int _settleTimeMs = 30;
        /// <summary>
        /// Pieces marked since the last reset. Runs add to it (startPart + completedThisRun)
        /// instead of restarting at zero.
        /// </summary>
        private int _currentPart;
        private double _totalTime;
        private double _currentTime;
        /// <summary>
        /// Sum of the durations of finished runs. TotalTime shows this sum plus the running
        /// stopwatch while a run is active.
        /// </summary>
        private double _accumulatedTime;
        private bool _isMarking;
        private bool _isOfflinePreviewPlaying;

        private double _currentPosition;
        private double _currentAngle;
        /// <summary>
        /// The initial status text is resolved once, at construction, through the localization
        /// lookup.
        /// </summary>
        private string _currentStatus = Tr.T("Common_StatusNotStarted");
        /// <summary>
        /// Count of UI-started operations in flight (marking, jogs, zeroing, red-light stop). It is
        /// incremented before work and decremented in finally blocks. IsOperationRunning is true
        /// while it is above zero.
        /// </summary>
        private int _activeUiOperations;
        /// <summary>
        /// Set by stop paths and by caught cancellations. The finally blocks read it to show
        /// "stopped" instead of "completed". Each new operation clears it at start.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Holds the first failure text from a stop or run, so a later generic "Stopped" status
        /// does not overwrite it. It is cleared when a new operation starts.
        /// </summary>
        private string _stopFailureStatus;

        // 预览
        private Geometry _previewGeometry;
        /// <summary>
        /// Filled only by the wireframe fallback in BuildGeometryFromWireframe. It holds the small
        /// vertex markers drawn on top of the edge geometry.
        /// </summary>
        private Geometry _previewDotGeometry;
        /// <summary>
        /// Starts as Rect.Empty, whose Height in WPF is negative infinity. ApplyAutoWorkLength
        /// reads that as "no graphics" and leaves the work length unchanged.
        /// </summary>
        private Rect _previewBounds = Rect.Empty;
        /// <summary>
        /// Work-area rectangle for the current diameter, from RotaryWorkAreaSession. It is
        /// Rect.Empty when the session has no area.
        /// </summary>
        private Rect _previewWorkRange = Rect.Empty;

        // 红光预览使用的临时路径轮廓（非 null 表示红光预览进行中）
        private IReadOnlyList<Body> _redLightContourBodies;

        // 曲面离线检查
        private CancellationTokenSource _surfaceSimulationCancellation;
        /// <summary>
        /// Kept so that a second RunSurfaceSimulationAsync call returns the same running task, and
        /// so CancelSurfaceSimulationAsync can await the run it cancelled.
        /// </summary>
        private Task _surfaceSimulationTask;
        private bool _surfaceSimulationRunning;
        /// <summary>
        /// Set when the drafts no longer match the baseline fingerprint taken for the last report.
        /// It stays set until a new simulation starts.
        /// </summary>
        private bool _surfaceSimulationStale;
        /// <summary>
        /// User-entered reference pulses per revolution. It is compared against the effective value
        /// derived from the motor settings, and it is part of both fingerprints.
        /// </summary>
        private double _surfaceSimulationIndependentReferencePpr;
        /// <summary>
        /// Indented JSON snapshot of every input to the last simulation. The export embeds it as a
        /// parsed object.
        /// </summary>
        private string _surfaceSimulationInputJson;
        /// <summary>
        /// SHA-256 hex of the input JSON. It is shown and exported, and DescribeSurfaceSimulation
        /// prints its first 12 characters.
        /// </summary>
        private string _surfaceSimulationInputFingerprint;
        /// <summary>
        /// Fingerprint of the current drafts, taken right after the surface job is prepared. Later
        /// drafts are compared against it to decide staleness.
        /// </summary>
        private string _surfaceSimulationBaselineFingerprint;
        private string _surfaceSimulationVisibilityNotice;
        private DateTimeOffset _surfaceSimulationStartedAtUtc;
        /// <summary>
        /// Time of the last throttled staleness check. Unforced refreshes within one second of it
        /// are skipped.
        /// </summary>
        private DateTime _surfaceSimulationLastRefresh;
        private RotarySurfaceSimulationReport _surfaceSimulationReport;
        private RotaryIndependentPulseReferenceResult _surfaceSimulationReference;
        private string _surfaceSimulationStatus = RotarySurfaceFocusText.T("SimulationNotRun");

        // 曲面打标设置
        private RotarySurfaceFocusOptions _surfaceFocus = new RotarySurfaceFocusOptions();
        /// <summary>
        /// Result text of the last profile CSV import, either the parse error or the imported point
        /// count.
        /// </summary>
        private string _surfaceFocusStatus = string.Empty;

        /// <summary>
        /// Jog step choices are strings. The view must convert the selected string into the double
        /// MotionStep.
        /// </summary>
        public ObservableCollection<string> MotionStepOptions { get; } = new ObservableCollection<string>(
            new[] { "0.01", "0.05", "0.10", "0.50", "1.00", "2.00", "5.00", "10.00", "20.00", "50.00", "100.00" });

        /// <summary>
        /// Manual divide positions, in the same units as the content X bounds. The list is kept
        /// unsorted; PreviewDivideLines sorts it, and the marking paths apply Distinct and then
        /// sort.
        /// </summary>
        public ObservableCollection<double> DivideLines { get; } = new ObservableCollection<double>();

        // 属性

        public int CurrentPart
        {
            get => _currentPart;
            // Also raises TotalMarkCount, because that property only aliases this counter.
            private set { if (_currentPart != value) { _currentPart = value; RaisePropertyChanged(nameof(CurrentPart)); RaisePropertyChanged(nameof(TotalMarkCount)); } }
        }

        public int TotalMarkCount => _currentPart;

        public int TotalCount
        {
            get => _totalCount;
            set { if (_totalCount != value) { _totalCount = value; RaisePropertyChanged(nameof(TotalCount)); } }
        }

        public double CurrentTime
        {
            get => _currentTime;
            // Changes of 0.05 s or less are ignored. The 500 ms timer always passes this threshold
            // while running, and tiny jitter raises no notifications.
            private set { if (Math.Abs(_currentTime - value) > 0.05) { _currentTime = value; RaisePropertyChanged(nameof(CurrentTime)); RaisePropertyChanged(nameof(CurrentTimeText)); } }
        }

        public string CurrentTimeText
        {
            get
            {
                // Formats hours, minutes and whole seconds. Fractions are truncated, so 3725.9 s
                // shows as "01:02:05".
                var ts = TimeSpan.FromSeconds(_currentTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public double TotalTime
        {
            get => _totalTime;
            private set { if (Math.Abs(_totalTime - value) > 0.05) { _totalTime = value; RaisePropertyChanged(nameof(TotalTime)); RaisePropertyChanged(nameof(TotalTimeText)); } }
        }

        public string TotalTimeText
        {
            get
            {
                var ts = TimeSpan.FromSeconds(_totalTime);
                return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public bool ContinuousMark
        {
            get => _continuousMark;
            set { if (_continuousMark != value) { _continuousMark = value; RaisePropertyChanged(nameof(ContinuousMark)); } }
        }

        public bool SelectMark
        {
            get => _selectMark;
            set { if (_selectMark != value) { _selectMark = value; RaisePropertyChanged(nameof(SelectMark)); } }
        }

        public bool AxisReversed
        {
            // Reads and writes InvertDirection on the shared config. A change is saved immediately
            // through SaveSharedHardwareConfig, not on Cleanup.
            get => _config?.InvertDirection ?? false;
            set
            {
                if (_config != null && _config.InvertDirection != value)
                {
                    _config.InvertDirection = value;
                    SaveSharedHardwareConfig();
                    RaisePropertyChanged(nameof(AxisReversed));
                }
            }
        }

        public bool SplitWhole
        {
            get { return _splitWhole; }
            set
            {
                // Choosing the whole-split mode switches manual divide lines off; clearing it
                // switches them on. Each backing field notifies only when it actually changes, and
                // the plan bindings are refreshed in every case.
                if (value)
                {
                    if (!_splitWhole) { _splitWhole = true; RaisePropertyChanged(nameof(SplitWhole)); }
                    if (_markByDivideLine) { _markByDivideLine = false; RaisePropertyChanged(nameof(MarkByDivideLine)); }
                    RaiseSplitPlanProperties();
                    return;
                }

                if (_splitWhole) { _splitWhole = false; RaisePropertyChanged(nameof(SplitWhole)); }
                if (!_markByDivideLine) { _markByDivideLine = true; RaisePropertyChanged(nameof(MarkByDivideLine)); }
                RaiseSplitPlanProperties();
            }
        }

        public bool MarkByDivideLine
        {
            get { return _markByDivideLine; }
            set
            {
                // Mirror of the SplitWhole setter. Whichever of the two is set last decides the
                // mode, and the other always becomes its complement.
                if (value)
                {
                    if (!_markByDivideLine) { _markByDivideLine = true; RaisePropertyChanged(nameof(MarkByDivideLine)); }
                    if (_splitWhole) { _splitWhole = false; RaisePropertyChanged(nameof(SplitWhole)); }
                    RaiseSplitPlanProperties();
                    return;
                }

                if (_markByDivideLine) { _markByDivideLine = false; RaisePropertyChanged(nameof(MarkByDivideLine)); }
                if (!_splitWhole) { _splitWhole = true; RaisePropertyChanged(nameof(SplitWhole)); }
                RaiseSplitPlanProperties();
            }
        }

        /// <summary>三轴加工参数对象，供停靠预览器等外部调用者使用。</summary>
        public ExtensionAxisConfig AxisConfiguration => _config;

        public int AxisIndex
        {
            get => _axisIndex;
            set
            {
                // The controller's AxisIndex is updated together with the field, so later moves
                // and marks use the new axis without a separate configure step.
                if (_axisIndex != value)
                {
                    _axisIndex = value;
                    _controller.AxisIndex = value;
                    RaisePropertyChanged(nameof(AxisIndex));
                }
            }
        }

        public string AxisDirection
        {
            get => _axisDirection;
            set { if (_axisDirection != value) { _axisDirection = value; RaisePropertyChanged(nameof(AxisDirection)); } }
        }

        public double MotionStep
        {
            get => _motionStep;
            // Differences below 1e-9 count as equal, so bindings that push back the same double do
            // not raise notifications.
            set { if (Math.Abs(_motionStep - value) > 0.000000001) { _motionStep = value; RaisePropertyChanged(nameof(MotionStep)); } }
        }

        public double SplitSize
        {
            get => _splitSize;
            set
            {
                // The value is normalized before comparing. Example: setting −3 stores 0.1, and
                // setting 0.1 again is then a no-op.
                double normalized = NormalizeSplitSize(value);
                if (Math.Abs(_splitSize - normalized) > 0.000000001)
                {
                    _splitSize = normalized;
                    RaisePropertyChanged(nameof(SplitSize));
                    RaiseSplitPlanProperties();
                }
            }
        }

        public double WorkDiameter
        {
            get => _workDiameter;
            set
            {
                // The diameter drives the config, the work area and the split plan. The config is
                // saved only when its stored value differs, and the work range, wrap preview and
                // plan bindings are refreshed afterwards.
                if (Math.Abs(_workDiameter - value) > 0.000000001)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                    if (_config != null && Math.Abs(_config.WorkDiameter - value) > 0.000000001)
                    {
                        _config.WorkDiameter = value;
                        SaveSharedHardwareConfig();
                    }
                    ApplyCircumferenceToWorkRange();
                    RefreshWrapPreview();
                    RaiseSplitPlanProperties();
                }
            }
        }

        public double WorkLength
        {
            get => _workLength;
            set
            {
                if (Math.Abs(_workLength - value) > 0.000000001)
                {
                    // The config copy is updated but not saved here. When a preview shape exists,
                    // RefreshWrapPreview → ApplyAutoWorkLength replaces the entered length with
                    // the automatic one.
                    _workLength = value;
                    RaisePropertyChanged(nameof(WorkLength));
                    if (_config != null) _config.WorkLength = value;
                    RefreshWrapPreview();
                }
            }
        }


        /// <summary>
        /// Stops any offline playback and resets its pose first, because the preview geometry is
        /// about to change. It then recomputes the automatic work length and redraws the wrap
        /// preview only if the window is open.
        /// </summary>
        private void RefreshWrapPreview()
        {
            StopOfflinePreviewInternal(resetPose: true, updateStatus: false);
            ApplyAutoWorkLength();
            _wrapPreview?.RefreshIfOpen(_workDiameter, _workLength);
        }

        private void ApplyAutoWorkLength()
        {
            // Rect.Empty reports negative infinity here, and a zero-height box yields zero. Both
            // keep the current length.
            double graphicsHeight = PreviewBounds.Height;
            if (graphicsHeight <= 0.000001) return;

            // The drum is a cylindrical preview surface, not a planar workbench.
            // Keep only a modest loading margin around the graphics height.
            double workingMargin = Math.Max(graphicsHeight * 0.20, 5.0);
            double length = graphicsHeight + 2 * workingMargin;
            // Skips near-equal values, so repeated refreshes with the same graphics raise no
            // WorkLength notification.
            if (Math.Abs(_workLength - length) <= 0.000001) return;

            // Writes the field directly instead of going through the WorkLength setter. The setter
            // would call RefreshWrapPreview, which calls back into this method.
            _workLength = length;
            if (_config != null) _config.WorkLength = length;
            RaisePropertyChanged(nameof(WorkLength));
        }

        public void ShowPositioningPreview(double angle) => _wrapPreview.ShowPositioningPreview(_workDiameter, _workLength, angle);

        /// <summary>The right-bar transient panel shares the ViewModel and drawn bodies with the guarded preview window.</summary>
        public System.Windows.Controls.Expander PreviewPane => _wrapPreview.GetPane(() => (_workDiameter, _workLength));

        /// <summary>Closes only the guarded offline preview; it never stops hardware.</summary>
        public void CloseWorkspacePreview() => _wrapPreview.Cleanup();

        /// <summary>
        /// Computes the automatic length before opening, so the preview window starts with a length
        /// derived from the current graphics. Callers pass false to skip opening the window.
        /// </summary>
        public void OnShown(bool openPreview = true)
        {
            ApplyAutoWorkLength();
            if (openPreview)
                _wrapPreview?.OpenAndRefresh(_workDiameter, _workLength);
        }

        public void Cleanup()
        {
            // While a simulation runs, cleanup is deferred: CleanupAfterSurfaceSimulation cancels
            // it, awaits it and calls Cleanup again, when the running flag is already false.
            if (IsSurfaceSimulationRunning) { CleanupAfterSurfaceSimulation(); return; }
            SaveSettings();
            // The pose is not reset, because the preview host is about to be cleaned up anyway.
            StopOfflinePreviewInternal(resetPose: false, updateStatus: false);
            _wrapPreview?.Cleanup();
        }

        /// <summary>
        /// 按新直径刷新图形预览和工作区范围。
        /// </summary>
        private void ApplyCircumferenceToWorkRange()
        {
            // Exceptions from the work-area lookup are swallowed. PreviewWorkRange then keeps its
            // previous value and the setter that called this does not fail.
            try
            {
                UpdateWorkRangePreview();
            }
            catch (Exception) { }
        }

        public double FocusLength
        {
            get => _focusLength;
            set
            {
                if (Math.Abs(_focusLength - value) > 0.000000001)
                {
                    _focusLength = value;
                    RaisePropertyChanged(nameof(FocusLength));
                    if (_config != null) _config.FocusLength = value;
                }
            }
        }

        public int SettleTimeMs
        {
            get => _settleTimeMs;
            set
            {
                // Negative input is clamped to zero. Example: −5 is stored as 0, and then compared
                // and persisted like any other value.
                var normalized = value < 0 ? 0 : value;
                if (_settleTimeMs != normalized) 
                { 
                    _settleTimeMs = normalized; 
                    RaisePropertyChanged(nameof(SettleTimeMs)); 
                    // Saves the shared config only when its stored settle time differs, so loading
                    // an equal value does not rewrite the file.
                    if (_config != null && _config.SettleTimeMs != normalized)
                    {
                        _config.SettleTimeMs = normalized;
                        SaveSharedHardwareConfig();
                    }
                }
            }
        }

        private void SaveSharedHardwareConfig()
        {
            try
            {
                // Save failures are swallowed, so a property setter that persists hardware values
                // never throws into the binding.
                if (_config != null) ExtensionAxisConfig.Save(_config);
            }
            catch (Exception) { }
        }

        public bool IsMarking
        {
            get => _isMarking;
            private set
            {
                // CanMark and CanJog depend on this flag, so they are re-raised.
                // InvalidateRequerySuggested makes the RelayCommand predicates re-evaluate.
                if (_isMarking != value)
                {
                    _isMarking = value;
                    RaisePropertyChanged(nameof(IsMarking));
                    RaisePropertyChanged(nameof(CanMark));
                    RaisePropertyChanged(nameof(CanJog));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool CanMark => !IsMarking && !IsSurfaceSimulationRunning;
        /// <summary>
        /// Also depends on controller.IsBusy, which raises nothing here. The operation paths
        /// therefore raise CanJog explicitly when they finish.
        /// </summary>
        public bool CanJog => !IsMarking && !_controller.IsBusy && !IsSurfaceSimulationRunning;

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

        /// <summary>
        /// Stays enabled during playback even while marking, so the same button can stop a running
        /// preview.
        /// </summary>
        public bool CanOfflinePreview => !IsMarking || IsOfflinePreviewPlaying;

        public string OfflinePreviewButtonText => Tr.T(IsOfflinePreviewPlaying ? "RotAxis_StopPreview" : "RotAxis_Preview");

        // 三轴参数

        public double CurrentPosition
        {
            get => _currentPosition;
            set
            {
                if (Math.Abs(_currentPosition - value) > 0.000000001)
                {
                    _currentPosition = value;
                    RaisePropertyChanged(nameof(CurrentPosition));
                }
            }
        }

        public double CurrentAngle
        {
            get => _currentAngle;
            private set
            {
                if (Math.Abs(_currentAngle - value) > 0.000000001)
                {
                    _currentAngle = value;
                    RaisePropertyChanged(nameof(CurrentAngle));
                }
            }
        }

        /// <summary>
        /// True while any UI operation counter is positive or the offline surface simulation runs.
        /// Jogs, marking and the red-light start all refuse to begin while it is true.
        /// </summary>
        public bool IsOperationRunning => _activeUiOperations > 0 || IsSurfaceSimulationRunning;
        public string StopFailureStatus => _stopFailureStatus;

        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                // The text is mapped through OperatorErrorText.ForDisplay before the equality
                // check, so comparisons and notifications use the displayed form.
                value = OperatorErrorText.ForDisplay(value);
                if (_currentStatus != value) { _currentStatus = value; RaisePropertyChanged(nameof(CurrentStatus)); }
            }
        }

        // 预览

        public Geometry PreviewGeometry
        {
            get => _previewGeometry;
            // Uses reference equality, because geometries are not compared by value. Each
            // UpdateShapePreview builds new groups and therefore always notifies.
            private set { if (!ReferenceEquals(_previewGeometry, value)) { _previewGeometry = value; RaisePropertyChanged(nameof(PreviewGeometry)); } }
        }

        public Geometry PreviewDotGeometry
        {
            get => _previewDotGeometry;
            private set { if (!ReferenceEquals(_previewDotGeometry, value)) { _previewDotGeometry = value; RaisePropertyChanged(nameof(PreviewDotGeometry)); } }
        }

        public Rect PreviewBounds
        {
            get => _previewBounds;
            private set
            {
                // Rect uses value equality. A changed content box also refreshes the split-plan
                // bindings shown next to the preview.
                if (_previewBounds != value)
                {
                    _previewBounds = value;
                    RaisePropertyChanged(nameof(PreviewBounds));
                    RaiseSplitPlanProperties();
                }
            }
        }

        public Rect PreviewWorkRange
        {
            get => _previewWorkRange;
            private set { if (_previewWorkRange != value) { _previewWorkRange = value; RaisePropertyChanged(nameof(PreviewWorkRange)); } }
        }

        private void UpdateWorkRangePreview()
        {
            // The work area is looked up for the current diameter. A null result clears the range
            // to Rect.Empty instead of keeping the old rectangle.
            RotaryWorkArea? workArea = RotaryWorkAreaSession.GetWorkArea(_workDiameter);
            PreviewWorkRange = workArea.HasValue
                ? new Rect(workArea.Value.MinX, workArea.Value.MinY, workArea.Value.Width, workArea.Value.Height)
                : Rect.Empty;
        }

        public IReadOnlyList<double> PreviewDivideLines
        {
            get
            {
                // Manual mode returns a sorted copy of the user's lines (duplicates are kept).
                // Automatic mode returns the lines of a freshly built plan, or an empty array when
                // no plan can be built.
                if (_markByDivideLine) return DivideLines.OrderBy(value => value).ToArray();
                return TryBuildDisplayedSplitPlan(out RotaryDividePlan plan) ? plan.DivideLines : Array.Empty<double>();
            }
        }

        public int PlannedSegmentCount
        {
            get
            {
                // Automatic mode reports the plan's segment count, or 0 without content. Manual
                // mode reports lines + 1. Example: 3 lines give 4 segments.
                if (!_markByDivideLine)
                    return TryBuildDisplayedSplitPlan(out RotaryDividePlan plan) ? plan.SegmentCount : 0;
                return Math.Max(1, DivideLines.Count + 1);
            }
        }

        /// <summary>
        /// Rotations between segments. Example: 4 segments give 3 rotations, and 0 segments clamp
        /// to 0.
        /// </summary>
        public int PlannedRotationCount => Math.Max(0, PlannedSegmentCount - 1);

        public string SplitPlanSummary
        {
            get
            {
                if (_markByDivideLine)
                    return string.Format(Tr.T("RotAxis_SplitPlanManualSummary"), PlannedSegmentCount, PlannedRotationCount);

                // A missing plan (no content X bounds, or a planner failure) shows the empty-plan
                // text instead of zeros.
                if (!TryBuildDisplayedSplitPlan(out RotaryDividePlan plan))
                    return Tr.T("RotAxis_SplitPlanEmpty");

                return string.Format(Tr.T("RotAxis_SplitPlanSummary"), plan.SegmentCount, plan.RotationCount, plan.PitchMm);
            }
        }

        private bool TryBuildDisplayedSplitPlan(out RotaryDividePlan plan)
        {
            // The plan is built from the X bounds of the combined markable shape. Because
            // GetDocumentShape runs with updateStatus true, evaluating these bindings in select
            // mode with nothing selected also sets CurrentStatus to the select-none message.
            plan = null;
            if (!RotaryTextSplitter.TryGetContentXBounds(GetDocumentShape(), out double left, out double right, true)) return false;
            return RotaryDividePlanner.TryCreate(left, right, _splitSize, _config, out plan);
        }

        private void RaiseSplitPlanProperties()
        {
            // Every binding that depends on the split mode, width, lines or content bounds is
            // raised together, so the lines, counts and summary never disagree.
            RaisePropertyChanged(nameof(PreviewDivideLines));
            RaisePropertyChanged(nameof(PlannedSegmentCount));
            RaisePropertyChanged(nameof(PlannedRotationCount));
            RaisePropertyChanged(nameof(SplitPlanSummary));
        }

        public void AddDivideLine(double position)
        {
            // Near-duplicates within 0.05 mm are ignored without a status message.
            if (DivideLines.Any(p => Math.Abs(p - position) < DivideLineDuplicateToleranceMm)) return;
            DivideLines.Add(position);
            // Adding a line switches to manual mode through the setter, which also clears
            // SplitWhole.
            MarkByDivideLine = true;
            RaiseSplitPlanProperties();
            CurrentStatus = string.Format(Tr.T("RotAxis_StatusDivideLineAdded"), position, DivideLines.Count);
        }

        public void RemoveDivideLineNear(double position)
        {
            if (DivideLines.Count == 0) return;
            // The nearest line is chosen first and then checked against the 0.75 mm tolerance. On
            // a tie, OrderBy keeps the earlier-inserted line.
            var nearest = DivideLines.OrderBy(p => Math.Abs(p - position)).First();
            if (Math.Abs(nearest - position) <= DivideLineDeleteToleranceMm)
            {
                DivideLines.Remove(nearest);
                RaiseSplitPlanProperties();
                CurrentStatus = string.Format(Tr.T("RotAxis_StatusDivideLineRemoved"), nearest, DivideLines.Count);
            }
        }

        // 命令

        public ICommand StartMarkCommand { get; }
        public ICommand StopMarkCommand { get; }
        public ICommand StartRedLightCommand { get; }
        public ICommand StopRedLightCommand { get; }
        public ICommand OpenAxisParamsCommand { get; }
        public ICommand ResetCountCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand OfflinePreviewCommand { get; }
        public ICommand CorrectZeroCommand { get; }
        public ICommand EditDiameterCommand { get; }
        public ICommand EditFocusCommand { get; }
        public ICommand MoveLeftCommand { get; }
        public ICommand MoveRightCommand { get; }
        public ICommand StopMoveCommand { get; }

        /// <summary>
        /// With both arguments null, the constructor falls back to the default config and to the
        /// motion card supplied by MotionCardHost.
        /// </summary>
        public RotaryAxisMarkPanelViewModel() : this(null, null) { }

        public RotaryAxisMarkPanelViewModel(ExtensionAxisConfig config, IMotionCard motionCard)
        {
            _config = config ?? ExtensionAxisConfig.Default;
            // The config diameter is taken only when positive; otherwise the 100 mm default stays.
            if (_config.WorkDiameter > 0.000001) _workDiameter = _config.WorkDiameter;
            _settleTimeMs = _config.SettleTimeMs;
            // Without an injected card, the host card receives a getter and setter for
            // CurrentPosition, so it can read and report the axis position through this view
            // model.
            if (motionCard == null)
                motionCard = MotionCardHost.GetExtensionAxisMotionCard(_config, () => CurrentPosition, pos => CurrentPosition = pos);

            _controller = new RotaryDivideMarkController(_config, motionCard);
            _axisIndex = _config.AxisIndex;
            // The controller pulls content lazily through GetDocumentShape, so it always sees the
            // current selection mode and any red-light contour override.
            _controller.ShapeProvider = GetDocumentShape;
            _controller.SourceContainsOnlyMarkingGeometry = true;
            // The filter reads _workDiameter when it runs, not when it is created, so prepared
            // segments are clipped to the work area of the diameter that is current at preparation
            // time.
            _controller.SegmentFilter = segments => RotaryWorkAreaSession.ClipPreparedSegments(segments, _workDiameter, Trsf.Identity);
            _controller.StateChanged += OnControllerStateChanged;
            _controller.PropertyChanged += OnControllerPropertyChanged;

            _wrapPreview = new RotaryWrapPreviewWindowHost(_config, GetPreviewBodies, "RotaryAxisMarkPanelViewModel", null, false, null);
            // Closing the preview window ends playback without resetting the pose, but does update
            // the status text.
            _wrapPreview.Closed += () => StopOfflinePreviewInternal(resetPose: false, updateStatus: true);
            // A positive config length replaces the 50 mm default. LoadSettings and
            // ApplyAutoWorkLength may override it later in this constructor.
            _workLength = _config.WorkLength > 0.000001 ? _config.WorkLength : _workLength;

            _controller.RotaryDriver = new Cc3dRotaryAxisDriver(_config, true);
            // RealMarkAsync marks using GetParamBody, the first markable body, as the parameter
            // source.
            _controller.RealMarkAsync = RotaryMarkHelper.CreateRealMarkForShape(GetParamBody, null, _config, null);

            // Commands with predicates rely on the InvalidateRequerySuggested calls made wherever
            // IsMarking, CanJog or the simulation state change.
            StartMarkCommand = new RelayCommand(OnStartMark, () => CanMark);
            StopMarkCommand = new RelayCommand(OnStopMark);
            StartRedLightCommand = new RelayCommand(OnStartRedLight, CanStartRedLight);
            StopRedLightCommand = new RelayCommand(OnStopRedLight);
            OpenAxisParamsCommand = new RelayCommand(OnOpenAxisParams);
            ResetCountCommand = new RelayCommand(OnResetCount);
            RefreshCommand = new RelayCommand(OnRefresh);
            OfflinePreviewCommand = new RelayCommand(OnOfflinePreview, () => CanOfflinePreview);
            CorrectZeroCommand = new RelayCommand(OnCorrectZero, () => !IsMarking);
            EditDiameterCommand = new RelayCommand(OnEditDiameter);
            EditFocusCommand = new RelayCommand(OnEditFocus);
            MoveLeftCommand = new RelayCommand(OnMoveLeft, () => CanJog);
            MoveRightCommand = new RelayCommand(OnMoveRight, () => CanJog);
            StopMoveCommand = new RelayCommand(OnStopMove);

            // Created here but started only when a run begins; every finish path stops it again.
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _elapsedTimer.Tick += (_, _) =>
            {
                if (_markStopwatch.IsRunning)
                {
                    double elapsed = _markStopwatch.Elapsed.TotalSeconds;
                    CurrentTime = elapsed;
                    TotalTime = _accumulatedTime + elapsed;
                }
            };

            // Order matters. Persisted settings such as the selection mode and split width must be
            // applied before UpdateShapePreview collects bodies, and the work range is refreshed
            // last for the final diameter.
            LoadSettings();
            UpdateShapePreview();
            ApplyCircumferenceToWorkRange();
        }

        /// <summary>最近一次手动 JOG 的语义结果；旧字符状态难以稳健区分真实写卡和离线预览。</summary>
        public ManualJogOutcome LastJogOutcome { get; private set; }

        /// <summary>手动 JOG 与自动打标的所有权必须短暂收紧；协议调用和硬件停止仍可立即执行。</summary>
        private async Task RunAxisOperationAsync(Func<Task> operation, bool manualJog = false)
        {
            // Returns silently when another operation runs or jogging is not allowed. The caller
            // gets no error and LastJogOutcome is left unchanged.
            if (IsOperationRunning || !CanJog) return;
            _activeUiOperations++;
            // Stop state from an earlier operation is cleared, so only a stop issued during this
            // operation marks it as stopped.
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            if (manualJog)
            {
                LastJogOutcome = ManualJogOutcome.Running;
                CurrentStatus = AxisSettingsText.T("RotaryJogRunning");
            }
            // A jog counts as completed only if no stop arrived while it was awaited. A stopped
            // jog is resolved in the finally block.
            try { await operation(); if (manualJog && !_stopRequested) { LastJogOutcome = ManualJogOutcome.Completed; CurrentStatus = AxisSettingsText.T("RotaryJogCompleted"); } }
            catch (AxisMotionNotSubmittedException) when (manualJog) { LastJogOutcome = ManualJogOutcome.PreviewOnly; CurrentStatus = AxisSettingsText.T("RotaryJogPreviewOnly"); }
            catch (OperationCanceledException) { _stopRequested = true; if (manualJog) LastJogOutcome = ManualJogOutcome.Stopped; }
            catch (Exception ex) { failed = true; if (manualJog) LastJogOutcome = ManualJogOutcome.Failed; CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally
            {
                _activeUiOperations--;
                // Stop wins over completion, but not over failure. Example: a cancelled jog ends
                // as Stopped, while a jog that threw ends as Failed.
                if (manualJog && _stopRequested && !failed) LastJogOutcome = ManualJogOutcome.Stopped;
                // A stored stop failure takes precedence over the plain stopped text.
                if (_stopRequested && !failed) CurrentStatus = _stopFailureStatus ?? Tr.T("Common_StatusStopped");
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// async void wrapper for the command. StartMarkObservedAsync catches its own exceptions,
        /// so none escape to the dispatcher.
        /// </summary>
        private async void OnStartMark() => await StartMarkObservedAsync();

        private async Task StartMarkObservedAsync(CancellationToken ct = default)
        {
            // Refuses to start while any operation, run or controller motion is active. The ct
            // parameter is not consulted.
            if (IsOperationRunning || IsMarking || _controller.IsBusy) return;

            _activeUiOperations++;
            _stopRequested = false;
            _stopFailureStatus = null;
            bool failed = false;
            try { await StartMarkCoreAsync(); }
            catch (OperationCanceledException) { _stopRequested = true; }
            catch (Exception ex)
            {
                failed = true;
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                _activeUiOperations--;
                // These resets run on every exit, including early returns from validation, so the
                // timer and IsMarking never stay set after the run ends.
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                IsMarking = false;
                // On a stop, a controller Error state is shown as an error built from LastError;
                // otherwise the status says stopped.
                if (_stopRequested && !failed)
                    CurrentStatus = _stopFailureStatus
                        ?? (_controller.State == ExtensionAxisRunState.Error
                            ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                            : Tr.T("Common_StatusStopped"));
                RaisePropertyChanged(nameof(CanJog));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// 开始打标：校验内容与设备，关闭红光后按单会话分段执行。
        /// </summary>
        private async Task StartMarkCoreAsync()
        {
            // Everything inside this block, including the awaited marking run, happens inside the
            // output-selection scope returned here. The scope ends when the block is left.
            using (LayerOutputPolicy.EnterOutputSelection())
            {
                // 曲面模式下仅含延时轨迹的任务只做控制等待
                bool handled = SurfaceFocusEnabled && await TryRunSurfaceControlOnlyAsync();
                // Surface mode handles delay-only jobs first. If they were handled, no content or
                // device checks run.
                if (handled) return;

                // Manual mode requires at least one divide line.
                if (_markByDivideLine && DivideLines.Count == 0)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotAxis_StatusNeedDivideLine"));
                    return;
                }

                // Surface mode needs at least one body with marking geometry. Flat mode needs a
                // non-null combined shape.
                bool noContent = SurfaceFocusEnabled
                    ? !GetMarkBodies().Any(RotaryWorkAreaSession.HasMarkingGeometry)
                    : GetDocumentShape() == null;
                if (noContent)
                {
                    // Keeps the select-none message set by GetMarkBodyShapes instead of replacing
                    // it with the generic no-bodies text, then marks whichever text remains as an
                    // error.
                    if (!string.Equals(CurrentStatus, Tr.T("RotAxis_StatusSelectMarkNone"), StringComparison.Ordinal))
                        CurrentStatus = Tr.T("RedLight_NoBodies");
                    CurrentStatus = RotaryOperationFeedback.Error(CurrentStatus);
                    return;
                }

                TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
                // The laser device must be alive before the red light is stopped and the axis
                // moves.
                if (svc == null || !svc.IsDeviceAlive)
                {
                    CurrentStatus = RotaryOperationFeedback.Error(Tr.T("ExtAxis_NoDeviceForMark"));
                    return;
                }

                // The red light must be off before marking. A non-empty return is an already
                // formatted error that aborts the start.
                string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
                if (!string.IsNullOrEmpty(stopError))
                {
                    CurrentStatus = _stopFailureStatus = stopError;
                    return;
                }
                // Re-checked after the await, because the user may have pressed stop or another
                // job may have begun while the red light was stopping.
                if (_stopRequested) return;
                if (IsMarking || svc.IsProcessing) return;

                // Playback is stopped and its pose reset, and the controller receives the current
                // settings, before IsMarking flips on.
                StopOfflinePreviewInternal(resetPose: true, updateStatus: false);
                ConfigureControllerForCurrentSettings();
                _markStopRequested = false;
                IsMarking = true;
                CurrentStatus = Tr.T("Common_StatusMarking");
                CurrentTime = 0;
                CurrentAngle = 0;
                _markStopwatch.Restart();
                _elapsedTimer.Start();

                // 启动前取消上一次残留的分段任务，避免两次点击叠加
                try { _segmentedMarkCts?.Cancel(); } catch { }
                // A fresh source per run. The local copy lets FinishSingleSessionDivideMarkUi
                // dispose exactly this run's source, even if a later start replaces the field.
                _segmentedMarkCts = new CancellationTokenSource();
                CancellationTokenSource ownedMarkCts = _segmentedMarkCts;
                await StartSingleSessionDivideMarkAsync(svc, ownedMarkCts.Token, ownedMarkCts);
            }
        }

        /// <summary>
        /// 曲面模式下图形只含延时轨迹时，按延时逐段等待而不出光。返回 true 表示已处理。
        /// </summary>
        private async Task<bool> TryRunSurfaceControlOnlyAsync()
        {
            // Applies only when bodies exist and none carries marking geometry; otherwise normal
            // marking continues.
            List<Body> bodies = GetMarkBodies();
            if (bodies.Count == 0 || bodies.Any(RotaryWorkAreaSession.HasMarkingGeometry)) return false;

            Core.Topology.Model document = Core.CoreContext.Current?.Document;
            // Builds the pen schedule as the marking engine would. If any batch has geometry, the
            // job is not delay-only and the method declines.
            ObjectEngravingSchedule schedule = ObjectEngravingSchedule.Capture(
                MarkJobBuilder.BuildPenGroups(bodies, document?.Pens, LaserDeviceState.CurrentType, double.PositiveInfinity, 0.0,
                    MarkJobBuilder.PreserveBodyOrderForExternalMarkingEntries(), false, null, false, null, true),
                CancellationToken.None);
            if (schedule.Batches.Any(batch => batch.HasGeometry)) return false;

            // Flattens the tracks of every batch with repeat index 0 into one array.
            LaserTrack[] tracks = schedule.Batches
                .SelectMany(batch => batch.CreateGroupsForRepeat(0, CancellationToken.None))
                .SelectMany(group => group.Tracks)
                .ToArray();
            if (tracks.Length == 0) return false;
            // IO wait and IO write tracks are rejected outright, not skipped.
            if (tracks.Any(track => track.IsInputWait || track.IsOutputWrite))
                throw new NotSupportedException("CC3D IO tracks require an explicit IO mapping.");

            // Collects the delay-only tracks in order. If there are none, nothing is handled here.
            int[] delays = tracks.Where(track => track.IsDelayOnly).Select(track => track.DelayMs).ToArray();
            if (delays.Length == 0) return false;

            TELVIBEX.Laser.Protocol.ILaserHardwareService svc = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;
            // If the hardware is already processing, the method reports the job as handled, so
            // StartMarkCoreAsync returns without starting anything.
            if (svc?.IsProcessing ?? false) return true;

            string stopError = await RedLightHelper.StopForMarkingAsync(svc, RotaryOperationFeedback.Error, CancellationToken.None);
            if (!string.IsNullOrEmpty(stopError))
            {
                CurrentStatus = _stopFailureStatus = stopError;
                return true;
            }
            // The same post-await re-check as the normal path: a stop or a busy device ends the
            // start as handled.
            if (_stopRequested || (svc?.IsProcessing ?? false)) return true;

            StopOfflinePreviewInternal(resetPose: true, updateStatus: false);
            _markStopRequested = false;
            try { _segmentedMarkCts?.Cancel(); } catch { }
            var ownedCts = new CancellationTokenSource();
            _segmentedMarkCts = ownedCts;
            bool completed = false;
            try
            {
                // The launch gate runs the waits only if no other laser operation holds it. The
                // delays run in sequence and observe the owned token between and during waits.
                // completed becomes true only after the last delay.
                bool started = await LaserOperationLaunchGate.TryRunAsync("rotary surface control-only wait", async () =>
                {
                    IsMarking = true;
                    CurrentStatus = Tr.T("Common_StatusMarking");
                    CurrentTime = 0;
                    _markStopwatch.Restart();
                    _elapsedTimer.Start();
                    foreach (int delay in delays)
                    {
                        ownedCts.Token.ThrowIfCancellationRequested();
                        if (delay > 0) await Task.Delay(delay, ownedCts.Token);
                    }
                    ownedCts.Token.ThrowIfCancellationRequested();
                    completed = true;
                }, null);
                // The gate refused the start. The finally block still tidies the UI, and the
                // exception reaches StartMarkObservedAsync's generic catch.
                if (!started)
                    throw new InvalidOperationException("another operation is busy");
                return true;
            }
            finally
            {
                // A run counts as failed here exactly when a stop failure text exists. Otherwise
                // the completed flag chooses between done and stopped.
                FinishSingleSessionDivideMarkUi(completed, !string.IsNullOrEmpty(_stopFailureStatus), _stopFailureStatus, ownedCts);
            }
        }

        private void ConfigureControllerForCurrentSettings()
        {
            // A valid split mode is guaranteed, and the split size passes through its normalizing
            // setter, before the values are pushed into the controller.
            EnsureSplitModeSelected();
            SplitSize = _splitSize;

            // 配置控制器
            _controller.InputTriggerEnabled = false;
            _controller.ContinuousMark = _continuousMark;
            _controller.MarkByDivideLine = _markByDivideLine;
            _controller.TotalCount = _totalCount;
            _controller.AxisDirection = _axisDirection;
            _controller.SplitSize = _splitSize;
            _controller.MotionStep = _motionStep;
            // The controller receives the raw, unsorted line list.
            _controller.SetDivideLinePositions(DivideLines);
            _controller.AxisIndex = _axisIndex;
        }

        private void OnOfflinePreview()
        {
            // Direct surface simulation stays in the panel that owns its cancellation and status.
            if (SurfaceFocusEnabled) { ShowSurfaceFocusPreview(); return; }

            // Toggle starts playback or, if it is already playing, stops it. Validation,
            // controller configuration and plan building run in that order before the preview
            // opens.
            RotaryOfflinePreviewRunner.Toggle(new RotaryOfflinePreviewRequest
            {
                Preview = _wrapPreview,
                IsPlaying = () => IsOfflinePreviewPlaying,
                SetPlaying = v => IsOfflinePreviewPlaying = v,
                SetStatus = v => CurrentStatus = v,
                Validate = ValidateOfflinePreview,
                BeforeBuild = ConfigureControllerForCurrentSettings,
                BuildPlan = BuildOfflinePreviewPlan,
                BeforeOpenPreview = ApplyAutoWorkLength,
                WorkDiameter = () => _workDiameter,
                WorkLength = () => _workLength,
                CountUnit = Tr.T("RotAxis_SegmentUnit"),
                EmptyStatus = () => Tr.T("RedLight_NoBodies"),
                ErrorStatus = ex => RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)),
                LogTag = "RotaryAxisMark"
            });
        }

        private bool ValidateOfflinePreview()
        {
            // Same content rules as marking, minus the device check: manual mode needs lines and a
            // shape must exist. It sets the status and returns false otherwise.
            if (_markByDivideLine && DivideLines.Count == 0)
            {
                CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RotAxis_StatusNeedDivideLine"));
                return false;
            }
            if (GetDocumentShape() != null) return true;
            if (!string.Equals(CurrentStatus, Tr.T("RotAxis_StatusSelectMarkNone"), StringComparison.Ordinal))
                CurrentStatus = RotaryOperationFeedback.Error(Tr.T("RedLight_NoBodies"));
            return false;
        }

        /// <summary>
        /// Requires ConfigureControllerForCurrentSettings to run first, because
        /// PrepareSingleSessionSegments reads the controller's split settings. OnOfflinePreview and
        /// StartRedLightCore both call it beforehand.
        /// </summary>
        private RotaryOfflinePreviewPlan BuildOfflinePreviewPlan()
            => RotaryOfflinePreviewPlanBuilder.BuildRotaryDividePlan(
                _controller.PrepareSingleSessionSegments(), GetParamBody(), _config, _settleTimeMs);

        public void StopOfflinePreview() => StopOfflinePreviewInternal(resetPose: true, updateStatus: true);

        private void StopOfflinePreviewInternal(bool resetPose, bool updateStatus)
        {
            // resetPose returns the preview model to its start pose. updateStatus controls whether
            // a stopped message is written.
            RotaryOfflinePreviewRunner.Stop(_wrapPreview, IsOfflinePreviewPlaying,
                value => IsOfflinePreviewPlaying = value, value => CurrentStatus = value, resetPose, updateStatus);
        }

        /// <summary>
        /// 统一分段打标入口（单会话多段）：逐段打标并旋转，曲面模式按曲面任务执行。
        /// </summary>
        private async Task StartSingleSessionDivideMarkAsync(TELVIBEX.Laser.Protocol.ILaserHardwareService svc,
            CancellationToken ct = default, CancellationTokenSource ownedCts = null)
        {
            // These locals are shared by RunPiecesAsync, the runner callbacks and the finally
            // block. Each exit path sets them before FinishSingleSessionDivideMarkUi reads them.
            bool completed = false;
            bool failed = false;
            string failureMessage = null;

            async Task RunPiecesAsync(CancellationToken token)
            {
                // Settings are snapshotted once per run, so edits during marking do not change
                // later pieces. Surface bodies are captured once, while the flat path re-reads
                // bodies for every piece.
                RotarySurfaceFocusOptions surfaceOptions = CaptureSurfaceFocusOptions();
                ExtensionAxisConfig surfaceMotor = surfaceOptions.Enabled ? RotaryMarkHelper.CaptureSurfaceMotor(_config) : null;
                List<Body> surfaceBodies = surfaceOptions.Enabled ? GetMarkBodies() : null;
                double splitSize = _splitSize;
                bool reverseX = _axisDirection == "Y";
                // Manual lines are deduplicated and sorted. Example: [30, 10, 30] becomes [10,
                // 30].
                double[] divideLines = _markByDivideLine ? DivideLines.Distinct().OrderBy(value => value).ToArray() : null;
                int completedThisRun = 0;
                // Piece numbers continue from the counter shown before this run.
                int startPart = CurrentPart;

                // Single mode marks exactly one piece. Continuous mode stops after _totalCount
                // pieces, or never when the count is 0 or less. Example: a count of 3 marks pieces
                // 1–3.
                bool ShouldContinue() => !_continuousMark
                    ? completedThisRun < 1
                    : _totalCount <= 0 || completedThisRun < _totalCount;

                while (!token.IsCancellationRequested && ShouldContinue())
                {
                    if (surfaceOptions.Enabled)
                    {
                        // Looks one piece ahead. Example: with a count of 3 and 2 done, 2 + 1 < 3
                        // is false, so this piece is the last one. The job is told to return the
                        // axis when more pieces follow or when return-to-start is configured.
                        bool moreSurfacePieces = _continuousMark && (_totalCount <= 0 || completedThisRun + 1 < _totalCount);
                        using (RotaryMarkHelper.SurfaceJob job = RotaryMarkHelper.PrepareSurfaceJob(
                            surfaceBodies, surfaceMotor, surfaceOptions, splitSize, reverseX,
                            moreSurfacePieces || surfaceMotor.ReturnToStartAfterMark, token, divideLines))
                        {
                            double confirmedSurfaceMove = 0;
                            bool surfaceExecuted;
                            try
                            {
                                // The job reports confirmed motion increments through the
                                // callback, so the sum reflects only moves the hardware confirmed.
                                surfaceExecuted = await job.ExecuteAsync(delta => confirmedSurfaceMove += delta, token);
                            }
                            catch
                            {
                                // On an exception, a piece with confirmed laser output is still
                                // counted and its rotation committed. Otherwise only the partial
                                // move is committed. The error is then rethrown to the batch
                                // runner.
                                if (job.HasConfirmedOutput)
                                {
                                    completedThisRun++;
                                    _controller.CommitSingleSessionPiece(startPart + completedThisRun, confirmedSurfaceMove);
                                    CurrentPart = startPart + completedThisRun;
                                }
                                else
                                {
                                    _controller.CommitSingleSessionPartialMove(confirmedSurfaceMove);
                                }
                                CurrentAngle = _controller.CurrentAngle;
                                throw;
                            }
                            // A job that did not execute stops the whole run with an exception
                            // after its partial motion is recorded.
                            if (!surfaceExecuted)
                            {
                                _controller.CommitSingleSessionPartialMove(confirmedSurfaceMove);
                                CurrentAngle = _controller.CurrentAngle;
                                throw new InvalidOperationException("旋转曲面加工未完成，已停止后续分段。");
                            }
                            // Executed but with no confirmed output: the motion is recorded and
                            // the loop ends without counting a piece or setting completed.
                            if (!job.HasConfirmedOutput)
                            {
                                _controller.CommitSingleSessionPartialMove(confirmedSurfaceMove);
                                CurrentAngle = _controller.CurrentAngle;
                                return;
                            }
                            completedThisRun++;
                            _controller.CommitSingleSessionPiece(startPart + completedThisRun, confirmedSurfaceMove);
                            CurrentPart = startPart + completedThisRun;
                            CurrentAngle = _controller.CurrentAngle;
                            // The surface job handles its own return motion, so this branch
                            // rotates nothing itself. It only decides whether the loop continues.
                            if (!moreSurfacePieces)
                            {
                                completed = true;
                                return;
                            }
                        }
                        continue;
                    }

                    // Each iteration prepares a fresh workpiece from the current bodies and the
                    // work area for the current diameter.
                    using (RotaryMarkHelper.DivideWorkpiece workpiece = RotaryMarkHelper.PrepareDivideWorkpiece(
                        GetMarkBodies(), () => _controller.PrepareSingleSessionSegments(),
                        RotaryWorkAreaSession.GetWorkArea(_workDiameter), _config, token))
                    {
                        // An empty workpiece fails the run with the no-bodies message instead of
                        // looping on nothing.
                        if (workpiece.Items.Count == 0)
                        {
                            failed = true;
                            failureMessage = Tr.T("RedLight_NoBodies");
                            return;
                        }
                        double confirmedMoveAngle = 0;
                        bool executed;
                        try
                        {
                            executed = await workpiece.ExecuteAsync(moved => confirmedMoveAngle += moved, token);
                        }
                        catch
                        {
                            if (workpiece.HasConfirmedOutput)
                            {
                                completedThisRun++;
                                _controller.CommitSingleSessionPiece(startPart + completedThisRun, confirmedMoveAngle);
                                CurrentPart = startPart + completedThisRun;
                            }
                            else
                            {
                                _controller.CommitSingleSessionPartialMove(confirmedMoveAngle);
                            }
                            CurrentAngle = _controller.CurrentAngle;
                            throw;
                        }
                        // A partial move is committed only if it is non-zero. The run counts as
                        // failed unless the token was cancelled or the user asked to stop.
                        if (!executed)
                        {
                            if (Math.Abs(confirmedMoveAngle) > 0.000000001)
                            {
                                _controller.CommitSingleSessionPartialMove(confirmedMoveAngle);
                                CurrentAngle = _controller.CurrentAngle;
                            }
                            failed = !token.IsCancellationRequested && !_markStopRequested;
                            if (failed) failureMessage = "旋转轴分段打标失败";
                            return;
                        }
                        // Nothing was confirmed: the move is recorded and the run ends quietly,
                        // neither failed nor completed.
                        if (!workpiece.HasConfirmedOutput)
                        {
                            _controller.CommitSingleSessionPartialMove(confirmedMoveAngle);
                            CurrentAngle = _controller.CurrentAngle;
                            return;
                        }
                        double pieceAngle = confirmedMoveAngle;
                        completedThisRun++;
                        int part = startPart + completedThisRun;
                        _controller.CommitSingleSessionPiece(part, pieceAngle);
                        CurrentPart = part;
                        CurrentAngle = _controller.CurrentAngle;
                        bool morePieces = ShouldContinue();
                        // Rotates back by the confirmed angle before the next piece or for
                        // return-to-start. Example: a piece that moved 270° is followed by a −270°
                        // move. A zero angle skips the move.
                        if ((morePieces || _config.ReturnToStartAfterMark) && Math.Abs(pieceAngle) > 0.000000001)
                        {
                            await _controller.RotatePreparedMarkAsync(-pieceAngle, token);
                            CurrentAngle = _controller.CurrentAngle;
                        }
                        if (!morePieces)
                        {
                            completed = true;
                            return;
                        }
                    }
                }
            }

            try
            {
                // Checked again here because the interface entry point calls this method directly,
                // without StartMarkCoreAsync's checks.
                if (svc == null || !svc.IsDeviceAlive)
                {
                    failed = true;
                    failureMessage = Tr.T("ExtAxis_NoDeviceForMark");
                    return;
                }

                // Only the interface entry point reaches this with IsMarking still false. The
                // panel's own start has already set up the timer and status.
                if (!IsMarking)
                {
                    _markStopRequested = false;
                    IsMarking = true;
                    CurrentStatus = Tr.T("Common_StatusMarking");
                    CurrentTime = 0;
                    CurrentAngle = 0;
                    _markStopwatch.Restart();
                    _elapsedTimer.Start();
                }

                // The runner calls the rejection callback when another operation is busy. It calls
                // the error callback with a thrown error, which counts as a user stop only when it
                // is a cancellation.
                await SegmentedMarkBatchRunner.RunAsync(
                    svc,
                    RunPiecesAsync,
                    ct,
                    "extension-axis rotary divide mark",
                    operation => { failed = true; RotaryAxisDesktopLog.Log("[RotaryUI] Operation rejected: " + operation); failureMessage = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException("another operation is busy"))); },
                    error => { if (error is OperationCanceledException) { _markStopRequested = true; failed = false; } else { failed = true; failureMessage = RotaryOperationFeedback.Error(OperatorErrorText.Format(error)); } },
                    _controller);
            }
            catch (OperationCanceledException)
            {
                // User stop: the already-completed segments stand, but this run must not be counted as done.
            }
            catch (Exception ex)
            {
                // Any other escape is formatted as an operator error. The finally block then shows
                // it and records it as the stop failure.
                failed = true;
                failureMessage = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex));
            }
            finally
            {
                FinishSingleSessionDivideMarkUi(completed, failed, failureMessage, ownedCts);
            }
        }

        /// <summary>Wall-clock/UI cleanup shared by mark and control-only CC3D rotation.</summary>
        private void FinishSingleSessionDivideMarkUi(bool completed, bool failed, string failureMessage, CancellationTokenSource ownedCts)
        {
            // Time is added only if this run still looks active. OnControllerStateChanged may
            // already have stopped the stopwatch and cleared IsMarking, and then the run's time is
            // not added a second time. Example: 120 s accumulated plus a 30 s run gives TotalTime
            // 150.
            if (IsMarking || _markStopwatch.IsRunning)
            {
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                double t = _markStopwatch.Elapsed.TotalSeconds;
                CurrentTime = t;
                _accumulatedTime += t;
                TotalTime = _accumulatedTime;
            }
            IsMarking = false;
            // Status precedence: failure, then user stop or an unfinished run, then done.
            if (failed)
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(failureMessage ?? CurrentStatus);
            else
                CurrentStatus = _markStopRequested || !completed
                    ? Tr.T("Common_StatusStopped")
                    : Tr.T("Common_StatusMarkDone");
            _markStopRequested = false;
            // The field is cleared only if it still points at this run's source; a newer run may
            // have replaced it. The owned source is always disposed.
            if (ownedCts != null)
            {
                if (ReferenceEquals(_segmentedMarkCts, ownedCts)) _segmentedMarkCts = null;
                ownedCts.Dispose();
            }
        }

        private void OnMoveLeft()
        {
            // Left jogs by the negative step, right by the positive step.
            JogAxis(-_motionStep);
        }

        private void OnMoveRight()
        {
            JogAxis(_motionStep);
        }

        private async void JogAxis(double deltaDeg)
        {
            // Checked here and again inside RunAxisOperationAsync. The second check covers state
            // that changed before the call ran.
            if (!CanJog) return;
            await RunAxisOperationAsync(() => _controller.MoveAxisRelativeAsync(deltaDeg), manualJog: true);
        }

        private void OnCorrectZero()
        {
            CurrentStatus = Tr.T("RotAxis_StatusCorrectingZero");
            // Fire-and-forget. Completion and failure text come from RunAxisOperationAsync.
            _ = RunAxisOperationAsync(() => _controller.GoZeroAsync());
        }

        private void OnRefresh()
        {
            UpdateShapePreview();
            // Either edge geometry or vertex markers count as a visible shape. The message then
            // reports the preview box width and height.
            bool hasShape =
                (PreviewGeometry != null && !PreviewGeometry.IsEmpty()) ||
                (PreviewDotGeometry != null && !PreviewDotGeometry.IsEmpty());
            CurrentStatus = hasShape
                ? string.Format(Tr.T("RotAxis_StatusRefreshedShape"), PreviewBounds.Width, PreviewBounds.Height)
                : Tr.T("RotAxis_StatusRefreshedNoShape");
        }

        public void UpdateShapePreview()
        {
            // The work range is refreshed first, because the clip below uses the same diameter.
            UpdateWorkRangePreview();
            try
            {
                var bodies = GetMarkBodies();
                // No markable bodies clears every preview property. The finally-level
                // RefreshWrapPreview still runs afterwards.
                if (bodies == null || bodies.Count == 0)
                {
                    PreviewGeometry = null;
                    PreviewDotGeometry = null;
                    PreviewBounds = Rect.Empty;
                    return;
                }

                var group = new GeometryGroup { FillRule = FillRule.Nonzero };
                var dotGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

                // 文字/图形对象优先使用建模阶段缓存的 BREP。这里是 UI 刷新路径，
                // 不能先显示整个抻模对象再靠后续事件纠正。
                foreach (var body in bodies.Where(RotaryWorkAreaSession.HasMarkingGeometry))
                {
                    // Each body's marking shape is clipped to the work area of the current
                    // diameter before drawing.
                    TopoDS_Shape brep = RotaryWorkAreaSession.ClipWorldShape(
                        RotaryWorkAreaSession.MarkingShape(body, body.GetTransformedBRep()), _workDiameter,
                        circumferenceAlongY: false);
                    // Null clips are skipped, and so are shapes containing any solid, because the
                    // explorer reports More() for the first solid found.
                    if (brep == null || new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_SOLID).More()) continue;
                    var renderer = new WpfShapeRenderer();
                    // Direct rendering is preferred. If it fails or yields empty geometry, the
                    // edges are sampled instead, and that also adds vertex markers.
                    bool renderedDirectly = BrepRenderHelper.RenderShape(renderer, brep);
                    Geometry geo = renderer.BuildGeometry();
                    if (!renderedDirectly || geo == null || geo.IsEmpty())
                    {
                        geo = BuildGeometryFromWireframe(brep, dotGroup, ref minX, ref minY, ref maxX, ref maxY);
                    }
                    else
                    {
                        // Bounds come from the renderer's polylines, in the same coordinates as
                        // the geometry it built.
                        foreach (var line in renderer.Polylines)
                        {
                            foreach (var p in line)
                            {
                                if (p.X < minX) minX = p.X;
                                if (p.X > maxX) maxX = p.X;
                                if (p.Y < minY) minY = p.Y;
                                if (p.Y > maxY) maxY = p.Y;
                            }
                        }
                    }

                    if (geo != null && !geo.IsEmpty()) group.Children.Add(geo);
                }

                // Bounds are replaced only for a non-degenerate box. A single point or a straight
                // horizontal or vertical line keeps the previous bounds.
                if (minX < maxX && minY < maxY) PreviewBounds = new Rect(minX, minY, maxX - minX, maxY - minY);
                PreviewGeometry = group.Children.Count > 0 ? group : null;
                PreviewDotGeometry = dotGroup.Children.Count > 0 ? dotGroup : null;
            }
            catch (Exception)
            {
                PreviewGeometry = null;
                PreviewDotGeometry = null;
                PreviewBounds = Rect.Empty;
            }

            // Always refreshes the wrap preview afterwards, which also stops playback and
            // re-derives the automatic work length from the new bounds.
            RefreshWrapPreview();
        }

        /// <summary>
        /// Draws each edge as a polyline: its 3D curve is projected onto the XOY plane, sampled,
        /// and its Y is negated for WPF's downward axis. Vertices become small filled squares in
        /// dotGroup. The min and max refs are shared across bodies and only grow.
        /// </summary>
        private static Geometry BuildGeometryFromWireframe(
            TopoDS_Shape brep,
            GeometryGroup dotGroup,
            ref double minX,
            ref double minY,
            ref double maxX,
            ref double maxY)
        {
            var edgeGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
            var pln = Pln.XOY;

            foreach (var ed in brep.Edges())
            {
                double first = 0.0;
                double last = 0.0;
                // Edges without a 3D curve are skipped.
                Geom_Curve curve = BRep_Tool.Curve(ed, ref first, ref last);
                if (curve == null) continue;

                Geom2d_Curve c2d = GeomAPI.To2d(curve, pln);
                if (c2d == null) continue;

                // Each edge is cut into 24 equal parameter steps, giving 25 points. Example: a
                // full circle from 0 to 2π uses steps of about 0.2618.
                const int samples = 24;
                double step = (last - first) / samples;
                var pts = new List<System.Windows.Point>(samples + 1);
                for (int i = 0; i <= samples; i++)
                {
                    double parameter = first + i * step;
                    Pnt2d p = c2d.Value(parameter);
                    // Y is negated because WPF's Y axis points down.
                    var wpfPoint = new System.Windows.Point(p.X, -p.Y);
                    pts.Add(wpfPoint);

                    if (wpfPoint.X < minX) minX = wpfPoint.X;
                    if (wpfPoint.X > maxX) maxX = wpfPoint.X;
                    if (wpfPoint.Y < minY) minY = wpfPoint.Y;
                    if (wpfPoint.Y > maxY) maxY = wpfPoint.Y;
                }

                if (pts.Count >= 2)
                {
                    var fig = new PathFigure { StartPoint = pts[0], IsClosed = false };
                    for (int i = 1; i < pts.Count; i++)
                        fig.Segments.Add(new LineSegment(pts[i], true));
                    edgeGroup.Children.Add(new PathGeometry(new[] { fig }));
                }
            }

            var vertices = brep.Vertices();
            if (vertices != null && vertices.Count > 0)
            {
                var dotPoints = new List<System.Windows.Point>(vertices.Count);
                foreach (var v in vertices)
                {
                    Pnt p3 = BRep_Tool.Pnt(v);
                    var wpfPoint = new System.Windows.Point(p3.X, -p3.Y);
                    dotPoints.Add(wpfPoint);

                    if (wpfPoint.X < minX) minX = wpfPoint.X;
                    if (wpfPoint.X > maxX) maxX = wpfPoint.X;
                    if (wpfPoint.Y < minY) minY = wpfPoint.Y;
                    if (wpfPoint.Y > maxY) maxY = wpfPoint.Y;
                }

                // Marker size scales with the smaller side of the bounds collected so far.
                // Example: 50 mm gives 0.3; 5 mm gives 0.03, raised to 0.05; 200 mm gives 1.2,
                // capped at 0.6.
                double scale = Math.Min(
                    maxX > minX ? maxX - minX : 1.0,
                    maxY > minY ? maxY - minY : 1.0);
                // 以对象尺寸为基准限制节点标记大小，避免节点菱形被放大到单个字符高度。
                double half = Math.Max(0.05, Math.Min(0.6, scale * 0.006));
                var dotGeom = new StreamGeometry();
                // Each vertex becomes its own closed, filled four-corner figure in one stream
                // geometry. It is frozen once built.
                using (StreamGeometryContext ctx = dotGeom.Open())
                {
                    foreach (var p in dotPoints)
                    {
                        ctx.BeginFigure(new System.Windows.Point(p.X - half, p.Y - half), isFilled: true, isClosed: true);
                        ctx.LineTo(new System.Windows.Point(p.X + half, p.Y - half), true, false);
                        ctx.LineTo(new System.Windows.Point(p.X + half, p.Y + half), true, false);
                        ctx.LineTo(new System.Windows.Point(p.X - half, p.Y + half), true, false);
                    }
                }
                dotGeom.Freeze();
                dotGroup.Children.Add(dotGeom);
            }

            // Returns null when no edge produced points, and UpdateShapePreview then adds nothing
            // for that body.
            return edgeGroup.Children.Count > 0 ? edgeGroup : null;
        }

        private void OnOpenAxisParams()
        {
            var dlg = CreateAxisSettingsDialog();
            // The dialog is owned by the active window, or by the main window when none is active.
            dlg.Owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow;
            if (dlg.ShowDialog() == true)
                ApplyAxisSettings(dlg);
        }

        internal TELVIBEX.Interaction.Dialogs.ExtensionAxisSetupDialog CreateAxisSettingsDialog()
        {
            // The dialog receives the shared config object and the panel's current marking
            // counters. The focus length is copied into its first axis page separately.
            var dlg = new TELVIBEX.Interaction.Dialogs.ExtensionAxisSetupDialog(_config, showRotary: true,
                marking: new TELVIBEX.Interaction.Dialogs.RotaryMarkingParameters { TotalCount = TotalCount, ContinuousMark = ContinuousMark, SelectMark = SelectMark });
            dlg.Axis1.FocusLength = FocusLength;
            return dlg;
        }

        internal void ApplyAxisSettings(TELVIBEX.Interaction.Dialogs.ExtensionAxisSetupDialog dialog)
        {
            // Marking values come back from the dialog's marking section. An undecided SelectMark
            // counts as false.
            TotalCount = dialog.Marking.TotalCount;
            ContinuousMark = dialog.Marking.ContinuousMark;
            SelectMark = dialog.Marking.SelectMark ?? false;
            _axisIndex = _config.AxisIndex;
            RaisePropertyChanged(nameof(AxisIndex));

            if (_config != null)
            {
                // Config values are written to the backing fields directly, bypassing the setters,
                // so they are neither saved back nor re-validated. Change notifications are raised
                // explicitly below.
                if (_config.WorkDiameter > 0.000001) _workDiameter = _config.WorkDiameter;
                _settleTimeMs = _config.SettleTimeMs;
                _focusLength = _config.FocusLength;
            }
            RaisePropertyChanged(nameof(WorkDiameter));
            RaisePropertyChanged(nameof(SettleTimeMs));
            RaisePropertyChanged(nameof(FocusLength));
            RaisePropertyChanged(nameof(AxisReversed));
            RaiseSplitPlanProperties();
            ApplyCircumferenceToWorkRange();
            // Redraws, fits the preview to the new dimensions and persists the panel settings in
            // one step.
            RefreshWrapPreview(); _wrapPreview?.FitView(); SaveSettings();
        }

        private void OnResetCount()
        {
            // The controller counters and the stopwatch are reset together with the displayed
            // counts, so the next run's part numbers restart at 1.
            _controller.ResetCounters();
            _elapsedTimer.Stop();
            _markStopwatch.Reset();
            CurrentPart = 0;
            _accumulatedTime = 0;
            TotalTime = 0;
            CurrentTime = 0;
            CurrentStatus = Tr.T("Common_Reset");
        }

        private void OnEditDiameter()
        {
            var input = new SimpleInputDialog(Tr.T("Common_WorkpieceDiameter"), Tr.T("RotAxis_InputDiameterPrompt"), _workDiameter.ToString("0.###"));
            // double.TryParse uses the current culture here. Cancelling, unparsable text and
            // values of 0 or less leave the diameter unchanged.
            if (input.ShowDialog() == true && double.TryParse(input.InputText, out double v) && v > 0)
                WorkDiameter = v;
        }

        private void OnEditFocus()
        {
            var input = new SimpleInputDialog(Tr.T("Common_FocalLength"), Tr.T("RotAxis_InputFocusPrompt"), _focusLength.ToString("0.###"));
            if (input.ShowDialog() == true && double.TryParse(input.InputText, out double v) && v > 0)
                FocusLength = v;
        }

        // ===== 红光预览 =====

        /// <summary>红光预览启动条件：空闲且无任一轴忙碌（直接复用 CanJog）。</summary>
        private bool CanStartRedLight() => !IsOperationRunning && CanJog;

        /// <summary>
        /// 始终按旋转轴红光探边预览提交。
        /// 该路径不依赖通用引擎是否支持特定轴型。
        /// </summary>
        private void OnStartRedLight()
        {
            // Stop state is cleared before starting. Exceptions from building or submitting the
            // outline become an error status instead of escaping the command.
            if (!CanStartRedLight()) return;
            _stopRequested = false;
            _stopFailureStatus = null;
            try { StartRedLightCore(); }
            catch (Exception ex) { CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
        }

        /// <summary>提交一条旋转轴红光探边线。</summary>
        private void StartRedLightCore()
        {
            // The controller needs the current split settings before BuildOfflinePreviewPlan
            // prepares segments.
            ConfigureControllerForCurrentSettings();

            using (RedLightContourGeometry contourBodies = RedLightHelper.PrepareContourBodies(GetMarkBodies()))
            {
                // While set, GetMarkBodies returns the contour bodies. The plan, parameter body
                // and controller shape therefore come from the contour, and the override is
                // cleared before the contour object is disposed.
                _redLightContourBodies = contourBodies;
                List<Pnt> outline;
                try
                {
                    outline = RedLightHelper.PreviewPlanToContourOutline(BuildOfflinePreviewPlan());
                }
                finally
                {
                    _redLightContourBodies = null;
                }
                // On success the status shows red-light preview. A failure with an empty error
                // text leaves the status unchanged.
                if (RedLightHelper.StartRedLight(outline, out string err))
                {
                    CurrentStatus = Tr.T("Common_StatusRedLightPreview");
                    return;
                }
                if (!string.IsNullOrEmpty(err)) CurrentStatus = RotaryOperationFeedback.Error(string.Format(Tr.T("RotAxis_StatusRedLightFailed"), err));
            }
        }

        /// <summary>停止红光探边并关闭红光。</summary>
        private async void OnStopRedLight()
        {
            // The stop button doubles as the simulation cancel. While a simulation runs, nothing
            // else is stopped.
            if (IsSurfaceSimulationRunning) { RequestSurfaceSimulationCancellation(); return; }
            // The counter stays raised during the asynchronous red-light stop, so jogs and marking
            // cannot start mid-stop.
            _activeUiOperations++;
            _stopRequested = true;
            // An earlier failure text stays visible instead of the stopping message.
            CurrentStatus = _stopFailureStatus ?? AxisSettingsText.T("RotaryWorkflowStopping");
            try { string error = await RedLightHelper.StopRedLightAsync(RotaryOperationFeedback.Error); if (!string.IsNullOrEmpty(error)) _stopFailureStatus = error; }
            catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            finally { _activeUiOperations--; StopActions(); }
        }

        /// <summary>
        /// Runs every action even if earlier ones throw, keeping the last failure text. It then
        /// sets a status: the failure, "stopping" while hardware or the launch gate is still busy,
        /// or "stopped".
        /// </summary>
        private void StopActions(params Action[] actions)
        {
            _stopRequested = true;
            foreach (Action action in actions)
            {
                try { action(); }
                catch (Exception ex) { _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(ex)); }
            }
            CurrentStatus = _stopFailureStatus ??
                (IsMarking || _controller.IsBusy || LaserOperationLaunchGate.IsHeld
                    ? AxisSettingsText.T("RotaryWorkflowStopping")
                    : Tr.T("Common_StatusStopped"));
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();
        }

        // ===== Private Methods =====

        private void OnControllerStateChanged(object sender, ExtensionAxisRunState state)
        {
            // IsMarking follows the controller's state directly, so controller-driven runs also
            // update the panel.
            bool wasMarking = IsMarking;
            IsMarking = state == ExtensionAxisRunState.Marking;
            RaisePropertyChanged(nameof(CanJog));
            CommandManager.InvalidateRequerySuggested();

            // Runs once when marking ends: it adds the run's time, syncs the part counter and
            // picks the error, stopped or done text.
            if (wasMarking && !IsMarking)
            {
                _markStopwatch.Stop();
                _elapsedTimer.Stop();
                double t = _markStopwatch.Elapsed.TotalSeconds;
                CurrentTime = t;
                _accumulatedTime += t;
                TotalTime = _accumulatedTime;
                CurrentPart = _controller.CurrentPart;
                CurrentStatus = state == ExtensionAxisRunState.Error
                    ? RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)))
                    : _markStopRequested
                        ? Tr.T("Common_StatusStopped")
                        : Tr.T("Common_StatusMarkDone");
                _markStopRequested = false;
            }

            // An Error state always overwrites the status and stores it as the stop failure, even
            // when no marking was in progress.
            if (state == ExtensionAxisRunState.Error)
                CurrentStatus = _stopFailureStatus = RotaryOperationFeedback.Error(OperatorErrorText.Format(new InvalidOperationException(_controller.LastError)));
        }

        private void OnControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Matches by property name string. The controller's CurrentPosition, CurrentPart and
            // CurrentAngle names are mirrored into the same-named properties here.
            if (e.PropertyName == nameof(ExtensionAxisMarkController.CurrentPosition))
            {
                CurrentPosition = _controller.CurrentPosition;
            }
            else if (e.PropertyName == nameof(RotaryDivideMarkController.CurrentPart))
            {
                CurrentPart = _controller.CurrentPart;
            }
            else if (e.PropertyName == nameof(RotaryDivideMarkController.CurrentAngle))
            {
                CurrentAngle = _controller.CurrentAngle;
            }
        }

        private TopoDS_Shape GetDocumentShape()
        {
            // Empty means no markable shape. One shape is returned as is. Several are combined
            // into a compound without copying geometry.
            var shapes = GetMarkBodyShapes(updateStatus: true);
            if (shapes.Count == 0) return null;
            if (shapes.Count == 1) return shapes[0].Shape;
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (var item in shapes) builder.Add(compound, item.Shape);
            return compound;
        }

        /// <summary>参数模型体：取第一个可打标体。</summary>
        private Body GetParamBody()
        {
            // The first markable body in document or selection order supplies the marking
            // parameters.
            var shapes = GetMarkBodyShapes(updateStatus: false);
            return shapes.Count > 0 ? shapes[0].Body : null;
        }

        private IEnumerable<Body> GetPreviewBodies()
        {
            return GetMarkBodies();
        }

        public IEnumerable<Body> GetWorkAreaSourceBodies() => GetMarkBodies();

        private List<Body> GetMarkBodies()
        {
            // A red-light contour override, when set, replaces every other body source.
            if (_redLightContourBodies != null)
                return _redLightContourBodies.ToList();

            var context = InteractiveContext.Current;
            if (context?.Document == null) return new List<Body>();
            // Select mode reads the workspace selection and otherwise the whole document. A
            // missing selection chain yields an empty list.
            IEnumerable<Body> candidateSource = _selectMark
                ? context.WorkspaceController?.Selection?.SelectedEntities?.OfType<Body>()
                : context.Document.OfType<Body>();
            return candidateSource == null
                ? new List<Body>()
                : candidateSource
                  .Where(b => b.IsVisible && b.Shape is Core.Shapes.IEngravable && LayerOutputPolicy.AllowsCurrentSelection(b))
                  .ToList();
        }

        private List<(Body Body, TopoDS_Shape Shape)> GetMarkBodyShapes(bool updateStatus)
        {
            var bodies = GetMarkBodies();
            var result = new List<(Body Body, TopoDS_Shape Shape)>();
            // Bodies without marking geometry or without a marking shape are dropped. In select
            // mode an empty result sets the select-none status, but only when updateStatus is
            // true.
            foreach (Body body in bodies.Where(RotaryWorkAreaSession.HasMarkingGeometry))
            {
                TopoDS_Shape shape = RotaryWorkAreaSession.MarkingShape(body, body.GetTransformedBRep());
                if (shape != null) result.Add((body, shape));
            }
            if (_selectMark && result.Count == 0 && updateStatus)
                CurrentStatus = Tr.T("RotAxis_StatusSelectMarkNone");
            return result;
        }

        // ===== 配置持久化 =====

        private void LoadSettings()
        {
            // Surface options are applied first. The remaining values go through their setters, so
            // clamping, mode exclusivity and notifications apply. Diameter, settle time, axis
            // index and reversal are not read from this file; they come from the shared config.
            try
            {
                var settings = ExtensionAxisConfigPersistence.LoadRotaryAxisMarkConfig(
                    ExtensionAxisConfigPaths.RotaryAxisMarkConfigPath);
                // A missing file keeps the constructor defaults. Exceptions are swallowed, so a
                // bad file can leave values only partly applied.
                if (settings == null) return;
                LoadSurfaceFocusOptions(settings.SurfaceFocus);
                AxisDirection = string.IsNullOrEmpty(settings.AxisDirection) ? "X" : settings.AxisDirection;
                if (settings.MotionStep > 0) MotionStep = settings.MotionStep;
                if (settings.SplitSize > 0) SplitSize = settings.SplitSize;
                if (settings.WorkLength > 0.000001) WorkLength = settings.WorkLength;
                if (settings.FocusLength > 0.000001) FocusLength = settings.FocusLength;

                TotalCount = settings.TotalCount;
                ContinuousMark = settings.ContinuousMark;
                SelectMark = settings.SelectMark;
                // MarkByDivideLine is applied after SplitWhole and therefore decides the final
                // mode, because each setter forces the other to its complement.
                SplitWhole = settings.SplitWhole;
                MarkByDivideLine = settings.MarkByDivideLine;
                EnsureSplitModeSelected();

                // Saved lines replace the current list and are kept in the stored order.
                DivideLines.Clear();
                if (settings.DivideLines != null)
                    foreach (var line in settings.DivideLines)
                        DivideLines.Add(line);
                RaiseSplitPlanProperties();
            }
            catch (Exception) { }
        }

        private void SaveSettings()
        {
            try
            {
                // A valid mode is ensured so the stored pair is never both false.
                EnsureSplitModeSelected();

                var settings = new ExtensionAxisConfigPersistence.RotaryAxisMarkConfig
                {
                    AxisIndex = _axisIndex,
                    AxisDirection = _axisDirection,
                    MotionStep = _motionStep,
                    SplitSize = _splitSize,
                    WorkDiameter = _config?.WorkDiameter ?? _workDiameter,
                    WorkLength = _workLength,
                    FocusLength = _focusLength,
                    SettleTimeMs = _config?.SettleTimeMs ?? _settleTimeMs,
                    TotalCount = _totalCount,
                    ContinuousMark = _continuousMark,
                    SelectMark = _selectMark,
                    SplitWhole = _splitWhole,
                    MarkByDivideLine = _markByDivideLine,
                    AxisReversed = _config?.InvertDirection ?? false,
                    DivideLines = new List<double>(DivideLines),
                    SurfaceFocus = CaptureSurfaceFocusOptions()
                };
                ExtensionAxisConfigPersistence.SaveRotaryAxisMarkConfig(settings, ExtensionAxisConfigPaths.RotaryAxisMarkConfigPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// If both modes are off, the whole-split mode is chosen.
        /// </summary>
        private void EnsureSplitModeSelected()
        {
            // One mark-mode property owns UI checkboxes, preview lines and the single-session schedule.
            if (!_splitWhole && !_markByDivideLine)
                SplitWhole = true;
        }

        private static double NormalizeSplitSize(double value)
        {
            // Non-finite input maps to the minimum instead of propagating into the planner.
            if (double.IsNaN(value) || double.IsInfinity(value)) return MinSplitSize;
            return Math.Max(MinSplitSize, value);
        }

        // ================================================================
        // IExtensionAxisMarkDialog 显式接口实现（供旋转预览器使用）
        // ================================================================

        Task IExtensionAxisMarkDialog.StartMarkAsync(CancellationToken ct)
            => StartSingleSessionDivideMarkAsync(TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance, ct);

        /// <summary>
        /// StopMark from the external previewer goes through the panel's own stop handler.
        /// </summary>
        void IExtensionAxisMarkDialog.StopMark() => OnStopMark();

        void IExtensionAxisMarkDialog.BeforeMark() => _controller.ExecuteBeforeMark();

        void IExtensionAxisMarkDialog.AfterMark() => _controller.ExecuteAfterMark();

        Task IExtensionAxisMarkDialog.GoZeroAsync(CancellationToken ct) => _controller.GoZeroAsync(ct);

        /// <summary>
        /// Returns a completed task at once. Any start error is reported through CurrentStatus, not
        /// through the task.
        /// </summary>
        Task IExtensionAxisMarkDialog.StartRedLightAsync()
        {
            // Do not route composite preview through the optional generic red-light engine.
            OnStartRedLight();
            return Task.CompletedTask;
        }

        void IExtensionAxisMarkDialog.StopRedLight() => OnStopRedLight();

        // ---------- CC3D 曲面 UV 旋转打标扩展 ----------
        public bool IsSurfaceSimulationRunning => _surfaceSimulationRunning;
        /// <summary>
        /// Requires surface mode, no running simulation, no UI operation, no marking, an idle
        /// controller and a free launch gate.
        /// </summary>
        public bool CanStartSurfaceSimulation => SurfaceFocusEnabled && !_surfaceSimulationRunning && _activeUiOperations == 0 && !IsMarking && !_controller.IsBusy && !LaserOperationLaunchGate.IsHeld;
        public bool CanCancelSurfaceSimulation => _surfaceSimulationRunning;
        /// <summary>
        /// Export is allowed only after a completed report and while nothing is running.
        /// </summary>
        public bool CanExportSurfaceSimulation => !_surfaceSimulationRunning && _surfaceSimulationReport != null;
        public bool SurfaceSimulationResultIsStale => _surfaceSimulationStale;
        public string SurfaceSimulationStatus => _surfaceSimulationStatus;
        public RotarySurfaceSimulationReport SurfaceSimulationReport => _surfaceSimulationReport;
        public string SurfaceSimulationInputFingerprint => _surfaceSimulationInputFingerprint;
        public double SurfaceSimulationIndependentReferencePpr
        {
            get => _surfaceSimulationIndependentReferencePpr;
            set
            {
                // Equals also treats NaN as equal to NaN, so repeated NaN input does not notify
                // again.
                if (_surfaceSimulationIndependentReferencePpr.Equals(value))
                    return;
                _surfaceSimulationIndependentReferencePpr = value;
                RaisePropertyChanged(nameof(SurfaceSimulationIndependentReferencePpr));
                // The reference value is part of the fingerprint, so changing it can mark an
                // existing report stale.
                RefreshSurfaceSimulationSnapshotStatus(force: true);
            }
        }

        public Task RunSurfaceSimulationAsync()
        {
            // A second call while running returns the task already in progress instead of starting
            // another.
            if (_surfaceSimulationRunning) return _surfaceSimulationTask ?? Task.CompletedTask;
            if (!CanStartSurfaceSimulation) return Task.CompletedTask;
            var cts = new CancellationTokenSource();
            _surfaceSimulationCancellation = cts;
            _surfaceSimulationRunning = true;
            // Clears the previous report and fingerprints before the run, so an export cannot mix
            // the old report with new inputs.
            _surfaceSimulationStale = false;
            _surfaceSimulationReport = null;
            _surfaceSimulationInputJson = _surfaceSimulationInputFingerprint = _surfaceSimulationBaselineFingerprint = null;
            _surfaceSimulationStartedAtUtc = DateTimeOffset.UtcNow;
            SetSurfaceSimulationStatus(RotarySurfaceFocusText.T("SimulationPreparing"));
            RaiseSurfaceSimulationState();
            // The task is stored before it is returned, so cancellation can await this exact run.
            return _surfaceSimulationTask = RunSurfaceSimulationCoreAsync(cts);
        }

        private async Task RunSurfaceSimulationCoreAsync(CancellationTokenSource owner)
        {
            try
            {
                // Let the button release, menu close and stale preview painting settle first.
                await Dispatcher.Yield(DispatcherPriority.Render);
                // Cancellation during the yield ends the run as cancelled before any work.
                owner.Token.ThrowIfCancellationRequested();
                // The check is refused while a real job holds the launch gate.
                if (LaserOperationLaunchGate.IsHeld)
                    throw new InvalidOperationException("已有真实加工任务正在使用图纸，等待其结束后再进行离线检查。");
                var options = CaptureSurfaceFocusOptions();
                if (!options.Enabled) throw new InvalidOperationException(RotarySurfaceFocusText.T("SimulationEnableFirst"));
                IRotaryCc3dOutput output = RotaryCc3dOutputHost.Current ?? throw new InvalidOperationException(RotarySurfaceFocusText.T("SimulationUnavailable"));
                TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig motor = RotaryMarkHelper.CaptureSurfaceMotor(_config);
                var bodies = GetMarkBodies();
                double splitSize = _splitSize;
                bool reverseX = _axisDirection == "Y";
                double[] divideLines = _markByDivideLine
                    ? DivideLines.Distinct().OrderBy(v => v).ToArray()
                    : null;
                double independentIdealPpr = _surfaceSimulationIndependentReferencePpr;
                // The effective load pulses per revolution are derived from the motor's pulses,
                // reduction ratio and scale compensation, then compared with the user's
                // independent reference.
                _surfaceSimulationReference = RotaryIndependentPulseReference.Evaluate(
                    RotaryAxisUnits.GetEffectiveLoadPulsesPerRevolution(
                        motor.PulsesPerRevolution, motor.ReductionRatio, motor.ScaleCompensation),
                    independentIdealPpr);
                // Snapshots every input, including all source bodies, as indented JSON. The input
                // fingerprint is the SHA-256 of this exact text.
                _surfaceSimulationInputJson = JsonSerializer.Serialize(new
                {
                    StartedAtUtc = _surfaceSimulationStartedAtUtc,
                    Surface = options,
                    Motor = SurfaceSimulationMotorSnapshot(motor),
                    SplitWidthMm = splitSize,
                    CircumferenceAlongY = reverseX,
                    ManualSplitPositions = divideLines,
                    ReturnToStart = motor.ReturnToStartAfterMark,
                    IndependentReferencePpr = independentIdealPpr,
                    SourceBodies = bodies.Select(SurfaceSimulationBodySnapshot).ToArray(),
                    Note = "输入与校正均为本次快照；校正幅面和指纹见 Report，不代表实机测量。"
                }, SurfaceSimulationJson);
                _surfaceSimulationInputFingerprint = SurfaceSimulationHash(_surfaceSimulationInputJson);
                TELVIBEX.Laser.Protocol.RotarySurfaceExecutionPlan plan;
                // The job is prepared only to obtain its segment plan and visibility notice. It is
                // disposed before the simulation starts.
                using (RotaryMarkHelper.SurfaceJob job = RotaryMarkHelper.PrepareSurfaceJob(
                    bodies, motor, options, splitSize, reverseX, motor.ReturnToStartAfterMark, owner.Token, divideLines))
                {
                    // At least one segment must expose the laser; a plan of motion-only segments
                    // is rejected.
                    if (!job.Segments.Any(segment => !segment.MotionOnly)) throw new InvalidOperationException("没有可检查的曲面曝光轨迹。");
                    plan = job.Segments;
                    _surfaceSimulationVisibilityNotice = job.VisibilityNotice;
                }
                owner.Token.ThrowIfCancellationRequested();
                // The baseline is taken after preparation. Drafts changed during the simulation
                // are detected when the result arrives.
                _surfaceSimulationBaselineFingerprint = CaptureCurrentSurfaceSimulationFingerprint();
                SetSurfaceSimulationStatus(RotarySurfaceFocusText.T("SimulationCompiling"));
                RotarySurfaceSimulationReport report = await output.SimulateSurfaceAsync(plan, motor, owner.Token);
                owner.Token.ThrowIfCancellationRequested();
                // A missing or incomplete report is an error, never recorded as a pass.
                if (report == null || !report.Completed) throw new InvalidOperationException("离线检查未生成完整结果，不能记为通过。");
                _surfaceSimulationReport = report;
                // Compares the drafts now with the baseline. Any edit made while simulating marks
                // the fresh result stale at once.
                _surfaceSimulationStale = _surfaceSimulationBaselineFingerprint != CaptureCurrentSurfaceSimulationFingerprint();
                SetSurfaceSimulationStatus(DescribeSurfaceSimulation());
            }
            catch (OperationCanceledException) when (owner.IsCancellationRequested)
            {
                _surfaceSimulationReport = null;
                SetSurfaceSimulationStatus(RotarySurfaceFocusText.T("SimulationCancelled"));
            }
            catch (Exception ex)
            {
                _surfaceSimulationReport = null;
                SetSurfaceSimulationStatus(RotarySurfaceFocusText.T("SimulationIncomplete") + " " + ex.Message);
            }
            finally
            {
                // Shared state is cleared only if this run still owns it. The owned source is
                // disposed in any case.
                if (_surfaceSimulationCancellation == owner)
                {
                    _surfaceSimulationCancellation = null;
                    _surfaceSimulationRunning = false;
                    _surfaceSimulationTask = null;
                    RaiseSurfaceSimulationState();
                }
                owner.Dispose();
            }
        }

        public void RequestSurfaceSimulationCancellation()
        {
            if (!_surfaceSimulationRunning) return;
            SetSurfaceSimulationStatus(RotarySurfaceFocusText.T("SimulationCancelling"));
            // The run observes the token at its checkpoints and inside the simulation call. The
            // status already says cancelling while it winds down.
            _surfaceSimulationCancellation?.Cancel();
        }

        public async Task CancelSurfaceSimulationAsync()
        {
            // The task is captured before cancelling, because the run's finally block clears the
            // field.
            Task run = _surfaceSimulationTask;
            RequestSurfaceSimulationCancellation();
            if (run != null) await run;
        }

        private async void CleanupAfterSurfaceSimulation()
        {
            // Awaits the cancelled run, so the second Cleanup call sees the running flag off and
            // saves normally.
            await CancelSurfaceSimulationAsync();
            Cleanup();
        }

        public void RefreshSurfaceSimulationSnapshotStatus(bool force = false)
        {
            // Skipped when there is no report, when a run is active, or when the report is already
            // stale. Staleness is one-way until the next run.
            if (_surfaceSimulationReport == null || _surfaceSimulationRunning || _surfaceSimulationStale) return;
            // Unforced calls run at most once per second, because each check serializes the whole
            // document.
            if (!force && DateTime.UtcNow - _surfaceSimulationLastRefresh < TimeSpan.FromSeconds(1)) return;
            _surfaceSimulationLastRefresh = DateTime.UtcNow;
            if (_surfaceSimulationBaselineFingerprint == CaptureCurrentSurfaceSimulationFingerprint()) return;
            _surfaceSimulationStale = true;
            RaisePropertyChanged(nameof(SurfaceSimulationResultIsStale));
            SetSurfaceSimulationStatus(DescribeSurfaceSimulation());
        }

        public string ExportSurfaceSimulationJson()
        {
            // Throws when no complete report exists; callers are expected to check
            // CanExportSurfaceSimulation first.
            if (!CanExportSurfaceSimulation) throw new InvalidOperationException("当前没有完整离线报告可导出。");
            // One-second fingerprint sampling is for panel freshness and can race UI edits.
            RefreshSurfaceSimulationSnapshotStatus(force: true);
            // The stored input JSON is parsed back into an element, so it is embedded as an
            // object, not as an escaped string. HardwareVerified is always false.
            return JsonSerializer.Serialize(new
            {
                Schema = "SOLROVIA.RotarySurfaceOfflineAudit/1",
                ExportedAtUtc = DateTimeOffset.UtcNow,
                StartedAtUtc = _surfaceSimulationStartedAtUtc,
                InputFingerprint = _surfaceSimulationInputFingerprint,
                IsStaleSnapshot = _surfaceSimulationStale,
                HardwareVerified = false,
                Inputs = JsonSerializer.Deserialize<JsonElement>(_surfaceSimulationInputJson),
                ConfigurationConsistency = _surfaceSimulationReport.SoftwareChecksPassed ? "PassedOffline" : "NotPassed",
                IndependentPulseReference = _surfaceSimulationReference,
                GeometryVisibilityNotice = _surfaceSimulationVisibilityNotice,
                Report = _surfaceSimulationReport
            }, SurfaceSimulationJson);
        }

        private string DescribeSurfaceSimulation()
        {
            var report = _surfaceSimulationReport;
            if (report == null) return _surfaceSimulationStatus;
            // The grade and reference texts combine into one line. Any failed check, warning,
            // missing or mismatched reference, or visibility notice switches the headline to
            // "completed with warnings".
            string grade = report.SoftwareChecksPassed ? "通过（仅离线软件）" : "未通过";
            string reference = !_surfaceSimulationReference.HasIndependentReference ? "未核对"
                : _surfaceSimulationReference.ReferenceMatches ? "与独立参考一致（非实测）" : "不一致";
            bool hasWarning = !report.SoftwareChecksPassed || report.HasWarnings ||
                !_surfaceSimulationReference.HasIndependentReference ||
                !_surfaceSimulationReference.ReferenceMatches ||
                !string.IsNullOrWhiteSpace(_surfaceSimulationVisibilityNotice);
            var lines = new List<string>
            {
                _surfaceSimulationStale ? RotarySurfaceFocusText.T("SimulationStale")
                    : RotarySurfaceFocusText.T(hasWarning ? "SimulationCompletedWithWarnings" : "SimulationCompleted"),
                $"配置一致性检验：{grade}；独立当量核对：{reference}；实机：未验收。",
                _surfaceSimulationReference.Description
            };
            if (!string.IsNullOrWhiteSpace(report.Summary)) lines.Add(report.Summary);
            if (!string.IsNullOrWhiteSpace(_surfaceSimulationVisibilityNotice)) lines.Add("未检查：" + _surfaceSimulationVisibilityNotice);
            lines.AddRange(report.Warnings.Select(w => "警告：" + w));
            lines.AddRange(report.NotChecked.Select(w => "未检查：" + w));
            lines.Add(RotarySurfaceFocusText.F("SimulationCalibrationSnapshot", report.CalibrationFingerprint ?? ""));
            // Shows the first 12 of the 64 uppercase hex characters of the input fingerprint.
            lines.Add($"快照 {_surfaceSimulationStartedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}，指纹 {_surfaceSimulationInputFingerprint[..12]}。");
            return string.Join(Environment.NewLine, lines);
        }

        private void SetSurfaceSimulationStatus(string status)
        {
            _surfaceSimulationStatus = status;
            RaisePropertyChanged(nameof(SurfaceSimulationStatus));
        }

        private void RaiseSurfaceSimulationState()
        {
            // Raises every binding that depends on the running flag or the report, including the
            // marking and jog predicates this state blocks.
            foreach (string name in new[]
            {
                nameof(IsSurfaceSimulationRunning), nameof(CanStartSurfaceSimulation),
                nameof(CanCancelSurfaceSimulation), nameof(CanExportSurfaceSimulation),
                nameof(SurfaceSimulationReport), nameof(SurfaceSimulationInputFingerprint),
                nameof(SurfaceSimulationResultIsStale), nameof(IsOperationRunning), nameof(CanMark), nameof(CanJog)
            }) RaisePropertyChanged(name);
            CommandManager.InvalidateRequerySuggested();
        }

        private string CaptureCurrentSurfaceSimulationFingerprint()
        {
            try
            {
                // The fingerprint covers surface options, motor settings, split width, axis,
                // selection mode, the raw unsorted divide lines, the reference PPR, the selected
                // body IDs, every document body and all pen parameters. Reordering the lines
                // therefore counts as a change.
                Core.Topology.Model document = Core.CoreContext.Current?.Document;
                var options = CaptureSurfaceFocusOptions();
                var motor = SurfaceSimulationMotorSnapshot(_config);
                double split = _splitSize;
                string axis = _axisDirection;
                bool selectMark = _selectMark, byLine = _markByDivideLine;
                double[] lines = DivideLines.ToArray();
                double independentIdealPpr = _surfaceSimulationIndependentReferencePpr;
                Guid[] selection = GetMarkBodies().Select(body => body.Guid).ToArray();
                object[] bodies = document?.OfType<Core.Topology.Body>().Select(SurfaceSimulationBodySnapshot).ToArray();
                var pens = document?.Pens?.Pens?.Select(p => new
                {
                    p.Index, p.IsEnabled, p.Passes, p.Speed, p.Power, p.Frequency, p.Current, p.Cw,
                    p.PulseWidth, p.StartDelay, p.EndDelay, p.HatchDelay, p.PolyDelay, p.JumpSpeed,
                    p.JumpDelay, p.JumpDistanceDelay, p.MinJumpDelay, p.MaxJumpDelay, p.MaxJumpDistance,
                    p.VectorPointMode, p.PointPulseCount, p.MarkStepMm, p.PointTime,
                    p.JitterEnabled, p.JitterDiameter, p.JitterSpacing
                }).ToArray();
                // Hashes compact JSON of a different object than the input snapshot. It is
                // compared only with other results of this method, never with the input
                // fingerprint.
                return SurfaceSimulationHash(JsonSerializer.Serialize(new
                {
                    Surface = options, Motor = motor, Width = split, Axis = axis,
                    SelectedOnly = selectMark, Manual = byLine, Cuts = lines,
                    Independent = independentIdealPpr,
                    SelectedSources = selection, Bodies = bodies, Pens = pens
                }));
            }
            catch { return "invalid-current-draft"; }
        }

        private static object SurfaceSimulationBodySnapshot(Core.Topology.Body body)
        {
            // The transform is stored as its 3×4 matrix in row-major order (rows 1–3, columns 1–4,
            // 12 values), along with identity, visibility, pen and shape revision.
            Occt.Trsf transform = body.GetTransformation();
            double[] matrix = new double[12];
            int index = 0;
            for (int row = 1; row <= 3; row++)
                for (int column = 1; column <= 4; column++) matrix[index++] = transform.Value(row, column);
            return new
            {
                body.Guid, body.Name, body.IsVisible, body.PenNumber,
                Shape = body.Shape?.GetType().FullName,
                ShapeRevision = body.Shape?.DisplaySignature,
                Transform = matrix
            };
        }

        /// <summary>
        /// Captures the motor and limit fields that affect simulated motion. It is shared by the
        /// input snapshot and the fingerprint.
        /// </summary>
        private static object SurfaceSimulationMotorSnapshot(ExtensionAxisConfig m) => new
        {
            m.AxisIndex, m.PulsesPerRevolution, m.ReductionRatio, m.ScaleCompensation,
            m.InvertDirection, m.WorkDiameter, m.WorkLength, m.RunSpeed, m.StartSpeed,
            m.MinSpeed, m.MaxSpeed, m.AccelTime, m.DecelTime, m.SettleTimeMs,
            m.ReturnToStartAfterMark, m.IsEnabled, m.IsRotaryAxis, m.LimitEnabled,
            m.MinCoord, m.MaxCoord, m.Cc3dRStartActiveHigh, m.Cc3dRStopActiveHigh
        };

        /// <summary>
        /// Indented output is used for the input snapshot and the export, so the input fingerprint
        /// depends on this formatting.
        /// </summary>
        private static readonly JsonSerializerOptions SurfaceSimulationJson = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// SHA-256 of the UTF-8 text as 64 uppercase hex characters.
        /// </summary>
        private static string SurfaceSimulationHash(string text)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(text)));
        // ---------- 曲面 UV 聚焦打标 UI 状态 ----------
        public bool SurfaceFocusEnabled
        {
            get => _surfaceFocus.Enabled;
            // Toggling surface mode re-raises CanStartSurfaceSimulation and rechecks report
            // staleness through SurfaceFocusChanged.
            set { if (_surfaceFocus.Enabled != value) { _surfaceFocus.Enabled = value; SurfaceFocusChanged(); } }
        }

        /// <summary>曲面来源：0=圆柱 1=闭合轮廓 2=投影几何。</summary>
        public string[] SurfaceFocusSourceOptions => new[]
        {
            RotarySurfaceFocusText.T("Cylinder"),
            RotarySurfaceFocusText.T("ClosedProfile"),
            RotarySurfaceFocusText.T("ProjectedGeometry")
        };
        public int SurfaceFocusSourceSelection
        {
            get => (int)_surfaceFocus.Source;
            set
            {
                // The index is cast to the enum without a range check; the indices follow the
                // summary above (0 cylinder, 1 closed profile, 2 projected geometry).
                var newSource = (RotarySurfaceSource)value;
                if (_surfaceFocus.Source == newSource) return;
                _surfaceFocus.Source = newSource;
                SurfaceFocusChanged();
                RaisePropertyChanged(nameof(SurfaceFocusUsesProfile));
                RaisePropertyChanged(nameof(SurfaceFocusUsesProjectedGeometry));
            }
        }

        /// <summary>回转轴方向选项。</summary>
        public string[] SurfaceFocusAxisOptions => new[] { "Y", "X", "Z" };
        public int SurfaceFocusAxisSelection
        {
            get
            {
                // The display order is Y, X, Z, so index 0 is Y. Any other enum value, including
                // Invalid, shows as index 2.
                switch (_surfaceFocus.Axis)
                {
                    case RotarySurfaceAxis.Y: return 0;
                    case RotarySurfaceAxis.X: return 1;
                    default:     return 2;
                }
            }
            set
            {
                RotarySurfaceAxis newAxis;
                switch (value)
                {
                    case 0:  newAxis = RotarySurfaceAxis.Y; break;
                    case 1:  newAxis = RotarySurfaceAxis.X; break;
                    case 2:  newAxis = RotarySurfaceAxis.Z; break;
                    // Indices outside 0–2 store Invalid instead of throwing.
                    default: newAxis = RotarySurfaceAxis.Invalid; break;
                }
                if (_surfaceFocus.Axis == newAxis) return;
                _surfaceFocus.Axis = newAxis;
                SurfaceFocusChanged();
            }
        }

        /// <summary>回转轴原点坐标（毫米）。</summary>
        public double SurfaceFocusAxisOriginX
        {
            get => _surfaceFocus.AxisOriginX;
            // The origin and offset setters have no equality check. Every write notifies and
            // forces a staleness check.
            set { _surfaceFocus.AxisOriginX = value; SurfaceFocusChanged(); }
        }
        public double SurfaceFocusAxisOriginY
        {
            get => _surfaceFocus.AxisOriginY;
            set { _surfaceFocus.AxisOriginY = value; SurfaceFocusChanged(); }
        }
        public double SurfaceFocusAxisOriginZ
        {
            get => _surfaceFocus.AxisOriginZ;
            set { _surfaceFocus.AxisOriginZ = value; SurfaceFocusChanged(); }
        }

        /// <summary>Focus offset along the optical Z axis, in millimetres.</summary>
        public double SurfaceFocusOpticalZOffset
        {
            get => _surfaceFocus.OpticalZOffsetMm;
            set { _surfaceFocus.OpticalZOffsetMm = value; SurfaceFocusChanged(); }
        }

        /// <summary>Layout origin in surface UV coordinates.</summary>
        public double SurfaceFocusLayoutOriginU
        {
            get => _surfaceFocus.LayoutOriginU;
            set { _surfaceFocus.LayoutOriginU = value; SurfaceFocusChanged(); }
        }

        public double SurfaceFocusLayoutOriginV
        {
            get => _surfaceFocus.LayoutOriginV;
            set { _surfaceFocus.LayoutOriginV = value; SurfaceFocusChanged(); }
        }

        /// <summary>曲面插补公差（毫米）。</summary>
        public double SurfaceFocusTolerance
        {
            get => _surfaceFocus.SurfaceToleranceMm;
            set { _surfaceFocus.SurfaceToleranceMm = value; SurfaceFocusChanged(); }
        }

        /// <summary>当前曲面来源为闭合轮廓时为 true。</summary>
        public bool SurfaceFocusUsesProfile => _surfaceFocus.Source == RotarySurfaceSource.ClosedProfile;
        public bool SurfaceFocusUsesProjectedGeometry => _surfaceFocus.Source == RotarySurfaceSource.ProjectedGeometry;

        /// <summary>截面来源摘要（来源名称与点数）。</summary>
        public string SurfaceFocusProfileSummary => RotarySurfaceFocusText.F(
            "ProfileSummary", string.IsNullOrWhiteSpace(_surfaceFocus.SourceLabel)
                ? RotarySurfaceFocusText.T("NoProfile") : _surfaceFocus.SourceLabel, _surfaceFocus.Profile?.Count ?? 0);

        public string SurfaceFocusStatus => _surfaceFocusStatus;

        /// <summary>返回当前曲面打标设置的副本，用于保存配置和生成任务。</summary>
        public RotarySurfaceFocusOptions CaptureSurfaceFocusOptions() => _surfaceFocus.Clone();

        /// <summary>恢复曲面打标设置并刷新相关绑定。</summary>
        public void LoadSurfaceFocusOptions(RotarySurfaceFocusOptions options)
        {
            // Stores a clone, so the caller's object cannot change panel state later. Null resets
            // to defaults, and every surface binding is re-raised.
            _surfaceFocus = options?.Clone() ?? new RotarySurfaceFocusOptions();
            foreach (string p in new[] {
                nameof(SurfaceFocusEnabled), nameof(SurfaceFocusSourceSelection), nameof(SurfaceFocusAxisSelection),
                nameof(SurfaceFocusAxisOriginX), nameof(SurfaceFocusAxisOriginY), nameof(SurfaceFocusAxisOriginZ),
                nameof(SurfaceFocusOpticalZOffset), nameof(SurfaceFocusLayoutOriginU), nameof(SurfaceFocusLayoutOriginV), nameof(SurfaceFocusTolerance),
                nameof(SurfaceFocusUsesProfile), nameof(SurfaceFocusUsesProjectedGeometry), nameof(SurfaceFocusProfileSummary)
            }) RaisePropertyChanged(p);
            RaisePropertyChanged(nameof(CanStartSurfaceSimulation));
            RefreshSurfaceSimulationSnapshotStatus(force: true);
        }

        /// <summary>Validates and atomically stores a physical drum profile CSV.</summary>
        public bool TryImportSurfaceProfileCsv(string text, string sourceLabel, out string error)
        {
            // On a parse failure the current profile stays untouched and only the status shows the
            // error.
            if (!TryParseSurfaceProfileCsv(text, out var points, out error))
            {
                _surfaceFocusStatus = error;
                RaisePropertyChanged(nameof(SurfaceFocusStatus));
                return false;
            }
            // The profile, file name and source are changed on a clone and then applied in one
            // step through LoadSurfaceFocusOptions, so bindings never see a half-updated profile.
            var updated = _surfaceFocus.Clone();
            updated.Profile = points;
            updated.SourceLabel = Path.GetFileName(sourceLabel ?? string.Empty);
            updated.Source = RotarySurfaceSource.ClosedProfile;
            LoadSurfaceFocusOptions(updated);
            _surfaceFocusStatus = RotarySurfaceFocusText.F("Imported", points.Count);
            RaisePropertyChanged(nameof(SurfaceFocusStatus));
            return true;
        }

        internal static bool TryParseSurfaceProfileCsv(string text, out List<RotaryProfilePoint> points, out string error)
        {
            points = null;
            error = RotarySurfaceFocusText.T("InvalidCsv");
            // Empty input, whitespace-only input and text over 1 MiB are rejected with the generic
            // invalid-CSV error.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 1024 * 1024) return false;
            var parsed = new List<RotaryProfilePoint>();
            // A leading byte-order mark is removed before reading.
            using (var reader = new StringReader(text.TrimStart('\uFEFF')))
            {
                string line;
                bool first = true;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Blank lines and lines starting with # are ignored.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // A semicolon anywhere in the line makes it the separator; otherwise commas
                    // split. Every data line must yield exactly two columns.
                    string[] columns = line.Split(line.Contains(';') ? ';' : ',');
                    if (columns.Length != 2) return false;
                    // A RightMm,FrontMm header is accepted only as the first non-comment line, in
                    // any letter case.
                    if (first && columns[0].Trim().Equals("RightMm", StringComparison.OrdinalIgnoreCase) &&
                        columns[1].Trim().Equals("FrontMm", StringComparison.OrdinalIgnoreCase))
                    { first = false; continue; }
                    first = false;
                    // Numbers parse with the invariant culture and must be finite. A 4097th point
                    // rejects the whole file.
                    if (!double.TryParse(columns[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double right) ||
                        !double.TryParse(columns[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double front) ||
                        !double.IsFinite(right) || !double.IsFinite(front) || parsed.Count >= 4096)
                        return false;
                    parsed.Add(new RotaryProfilePoint(right, front));
                }
                // Needs at least 4 points and at least 3 distinct ones among all but the closing
                // point. Example: 0,0 10,0 10,10 0,10 0,0 has 5 points and 4 distinct ones and
                // passes.
                if (parsed.Count < 4 ||
                    parsed.Take(parsed.Count - 1).Select(p => (p.RightMm, p.FrontMm)).Distinct().Count() < 3)
                    return false;
                var first0 = parsed[0];
                var last0 = parsed[^1];
                // The last point must repeat the first within 1e-8 mm; otherwise the
                // profile-not-closed error is returned.
                if (Math.Abs(first0.RightMm - last0.RightMm) > 0.00000001 ||
                    Math.Abs(first0.FrontMm - last0.FrontMm) > 0.00000001)
                {
                    error = RotarySurfaceFocusText.T("ProfileNotClosed");
                    return false;
                }
                // The closing point is snapped to exactly the first point, so later code sees an
                // exactly closed loop.
                parsed[^1] = new RotaryProfilePoint(first0.RightMm, first0.FrontMm);
                points = parsed;
                error = string.Empty;
                return true;
            }
        }

        private void SurfaceFocusChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the name of the property whose setter called this, so that
            // binding is raised before the simulation state refresh.
            RaisePropertyChanged(propertyName);
            RaisePropertyChanged(nameof(CanStartSurfaceSimulation));
            RefreshSurfaceSimulationSnapshotStatus(force: true);
        }

        /// <summary>
        /// 曲面 UV 直接预览：按当前文档 + 本次设置生成轨迹并弹出 3D 预览。
        /// 只生成模拟轨迹，不动电机、不发激光。
        /// </summary>
        private void ShowSurfaceFocusPreview()
        {
            // Refuses to open while any operation or marking is active. Errors are reported
            // through the status.
            if (IsOperationRunning || IsMarking) return;
            try
            {
                StopOfflinePreviewInternal(resetPose: true, updateStatus: false);
                List<Body> bodies = GetMarkBodies();
                double splitSize = _splitSize;
                bool reverseX = _axisDirection == "Y";
                double[] divideLines = _markByDivideLine ? DivideLines.Distinct().OrderBy(v => v).ToArray() : null;
                TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig motor = RotaryMarkHelper.CaptureSurfaceMotor(_config);
                var options = CaptureSurfaceFocusOptions();
                // The job prepares trajectory geometry with an uncancellable token. It is disposed
                // after the modal preview window closes.
                using (RotaryMarkHelper.SurfaceJob job = RotaryMarkHelper.PrepareSurfaceJob(
                    bodies, motor, options, splitSize, reverseX, _config.ReturnToStartAfterMark, CancellationToken.None, divideLines))
                {
                    // Requires at least one segment that is not motion-only before a window opens.
                    if (!job.Geometry.Any(segment => !segment.MotionOnly)) throw new InvalidOperationException("没有可预览的曲面轨迹。");
                    var previewWindow = new RotarySurfaceTrajectoryPreview(job.Geometry) { Owner = System.Windows.Application.Current?.MainWindow };
                    previewWindow.ShowDialog();
                    CurrentStatus = "曲面轨迹已生成；预览为几何 XYZ，不代表实物焦点或出光验收。";
                }
            }
            catch (Exception ex)
            {
                CurrentStatus = RotaryOperationFeedback.Error(ex.Message);
            }
        }
    }
}
