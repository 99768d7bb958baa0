/*
 * Holds the runtime state of a lens calibration window and builds its input controls. The
 * constructor takes a backend and seeds the session state from a given state or the backend
 * default. It restores saved setup preferences only for a fresh session, then builds the fields
 * and tables and wires the diagram and window events. The `_loading` flag is kept true while code
 * rewrites controls; each helper here saves its previous value and restores it in a finally block.
 * Trial pen settings come from an injected capture delegate, and every reload carries over the
 * trial geometry, plus the power when the user has edited it. `BuildRangeFields` derives the K
 * choices and the allowed ring or grid counts from K.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>镜头校正单窗口；此类只保存运行时状态与控件装配。</summary>
public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    /// <summary>
    /// Reads measurement text from the clipboard as Unicode by default; the internal setter lets
    /// other code in the assembly replace the source.
    /// </summary>
    internal Func<string> MeasurementClipboardTextReader { get; set; } = () => System.Windows.Clipboard.GetText(TextDataFormat.UnicodeText);

    /// <summary>
    /// The focus S limits start at the full `short` range with a step of 1, so no bound applies
    /// until other values are assigned.
    /// </summary>
    private int _stage = 1, _focusMinimumS = short.MinValue, _focusMaximumS = short.MaxValue, _focusStepS = 1;
    private Task _focusContinuousTask = Task.CompletedTask;
    private readonly HashSet<int> _focusNeedsWholeTrial = [];
    /// <summary>
    /// Starts true and is cleared only as the constructor's last step, so every field built during
    /// construction happens while loading is set.
    /// </summary>
    private bool _loading = true;
    private readonly Dictionary<string, string> _heightEntryDrafts = [];
    private readonly List<HeightRangeDraft> _heightRangeDrafts = [];
    private int _proportionalRing = 1;
    /// <summary>
    /// Native drafts are kept as raw text: focus and offsets default to "0", and the four scale
    /// values default to "1".
    /// </summary>
    private string _nativeFocusDraft = "0", _nativeMinusX = "1", _nativeMinusY = "1", _nativePlusX = "1", _nativePlusY = "1", _nativeOffsetX = "0", _nativeOffsetY = "0";
    private bool _nativeSameScale = true;
    private readonly Dictionary<string, FrameworkElement> _nativeHeightControls = new();
    private readonly Dictionary<string, string> _nativeTrialDrafts = new();
    private readonly Dictionary<string, FrameworkElement> _nativeEditors = [];
    internal Func<string, Task<string>> EditHeightSample { get; set; } = Mm3dCalibrationSampleEditor.EditAsync;
    /// <summary>
    /// 刷新 UV 的能量模式提示与由频率、能量派生的脉宽显示；直接读取编辑框的当前文本。
    /// </summary>
    private void RefreshUvEnergyMode()
    {
        // Only ultraviolet trials that have the energy-mode checkbox get this refresh; any other
        // laser type returns at once.
        if (TrialLaserType != LaserPhysicalType.Ultraviolet || _uvEnergyMode is null) return;
        // The prior flag is saved so that nested callers that already set loading get their own
        // value back, not false.
        var was = _loading; _loading = true;
        try
        {
            // Pushes the bound source value back into the checkbox, so the box shows the current
            // state rather than a stale check.
            _uvEnergyMode.GetBindingExpression(CheckBox.IsCheckedProperty)?.UpdateTarget();
            if (NativeTrialEditors().TryGetValue("CalibrationInput_Trial_PowerPercent", out var powerField))
                powerField.ToolTip = _state.Trial.ContinuousWave ? "当前为连续出光，能量值已保留；需按能量调节时勾选对应选项。" : "修改能量会启用按能量调节。";
            // The tooltip above is refreshed in any case, but the pulse width is derived only when
            // power-duty mode is on.
            if (!_state.Trial.UvPowerDuty || _uvPulseEditor is null) return;
            // Removing the binding detaches the pulse box from its source, so the computed text
            // written below is for display only.
            BindingOperations.ClearBinding(_uvPulseEditor, TextBox.TextProperty);
            _uvPulseEditor.IsReadOnly = true; _uvPulseEditor.IsEnabled = true;
            _uvPulseEditor.ToolTip = "由频率和能量自动计算；取消“按能量调节”可独立设置脉宽。";
            var editors = NativeTrialEditors();
            // Uses the editor's live text, parsed in the current culture, and falls back to the
            // stored trial value when the editor is missing or its text will not parse.
            double Read(string id, double fallback)
                => editors.TryGetValue(id, out var field)
                   && double.TryParse(field.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                   ? value : fallback;
            var percent = Read("CalibrationInput_Trial_PowerPercent", _state.Trial.PowerPercent);
            var frequency = Read("CalibrationInput_Trial_FrequencyKhz", _state.Trial.FrequencyKhz);
            // A percent outside 0–100, or a frequency that is not positive and finite, shows a
            // dash instead of a computed width.
            if (!double.IsFinite(percent) || percent is < 0 or > 100 || !double.IsFinite(frequency) || frequency <= 0)
            {
                _uvPulseEditor.Text = "—";
                return;
            }
            // Example: 20 kHz gives period 1000/20 = 50; 50 % gives power round(511.5) = 512 (away
            // from zero); the pulse is round(50·512/1024) = 25, which lies inside [1, 49].
            var period = Math.Round(1000d / frequency, MidpointRounding.AwayFromZero);
            var power = Math.Round(percent * 1023d / 100d, MidpointRounding.AwayFromZero);
            // Full power (1023) uses the whole period. Otherwise the pulse is clamped to at least
            // 1 and at most period − 1, with the upper bound itself kept at 1 or more.
            var pulse = power == 1023 ? period : Math.Clamp(Math.Round(period * power / 1024d, MidpointRounding.AwayFromZero), 1, Math.Max(1, period - 1));
            // A zero percent always shows "0", overriding the clamp's minimum of 1.
            _uvPulseEditor.Text = percent == 0 ? "0" : pulse.ToString("G", CultureInfo.CurrentCulture);
        }
        finally { _loading = was; }
    }
    /// <summary>
    /// Makes a copy by a JSON round trip with the snapshot options, so later edits to `_state` do
    /// not reach the returned object for the members that were serialized.
    /// </summary>
    private Mm3dCalibrationWizardState ReferenceSnapshot()
        => JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(
            JsonSerializer.Serialize(_state, ReferenceSnapshotOptions), ReferenceSnapshotOptions)!;
    /// <summary>
    /// When the trial names no laser type, the current device type is used.
    /// </summary>
    private LaserPhysicalType TrialLaserType => _state.Trial.LaserType ?? LaserDeviceState.CurrentType;

    /// <summary>注入试打笔捕获逻辑并立即重读试打参数；已编辑的能量与试打几何设置保留。</summary>
    internal void ConfigureTrialPen(Func<Mm3dWizardTrialSettings> capture)
    {
        // Kept for later reloads by the reload button; a null delegate is rejected before any
        // state changes.
        _captureTrialPen = capture ?? throw new ArgumentNullException(nameof(capture));
        var before = _state.Trial;
        _state.Trial = capture();
        // Once the user has edited power, a fresh capture must not overwrite the energy and duty
        // mode they chose.
        if (_trialPowerEdited)
        {
            _state.Trial.PowerPercent = before.PowerPercent;
            _state.Trial.UvPowerDuty = before.UvPowerDuty;
        }
        // Pattern and layout settings always come from the previous trial, whether or not power
        // was edited.
        CopyTrialGeometry(before, _state.Trial);
        RefreshAllSessionFields();
    }

    /// <summary>
    /// Does nothing until `ConfigureTrialPen` has supplied a capture delegate.
    /// </summary>
    private void ReloadTrialPen_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (_captureTrialPen is null) return;
        var capture = _captureTrialPen();
        if (_trialPowerEdited)
        {
            capture.PowerPercent = _state.Trial.PowerPercent;
            capture.UvPowerDuty = _state.Trial.UvPowerDuty;
        }
        // Here the current trial is the source and the new capture the target, the reverse of the
        // argument order in `ConfigureTrialPen`, with the same result.
        CopyTrialGeometry(_state.Trial, capture);
        _state.Trial = capture;
        RefreshAllSessionFields();
    });

    /// <summary>
    /// Copies only pattern, scope, point and Z layout settings; laser type, frequency and power are
    /// left as captured.
    /// </summary>
    private static void CopyTrialGeometry(Mm3dWizardTrialSettings source, Mm3dWizardTrialSettings target)
    {
        target.Pattern = source.Pattern; target.SelectedOnly = source.SelectedOnly;
        target.PlaneScope = source.PlaneScope; target.PlaneUniformS = source.PlaneUniformS;
        target.PlaneLocalProbe = source.PlaneLocalProbe;
        target.ShowPointNumbers = source.ShowPointNumbers;
        target.FocusHalfCount = source.FocusHalfCount; target.FeatureSizeMm = source.FeatureSizeMm;
        target.FillSpacingMm = source.FillSpacingMm; target.TestZMm = source.TestZMm;
        target.GridZLineSpacingMm = source.GridZLineSpacingMm; target.GridZLineHeightMm = source.GridZLineHeightMm;
    }

    internal Mm3dLensPackage ResultPackage { get; private set; }
    internal bool ResultApplyRequested { get; private set; }
    /// <summary>宿主需要把当前阶段和参数迁移给下一个幅面时使用；不暴露可变业务对象之外的 UI 控件。</summary>
    internal Mm3dCalibrationWizardState SessionState => _state;
    internal int StageIndex => _stage;
    /// <summary>镜头校正适配窗口在关闭前确认的底层停止/结果操作。</summary>
    internal Task PendingStopOperation => _stopOperation;
    /// <summary>
    /// True while the window's busy flag is set.
    /// </summary>
    internal bool TrialIsActive => _busy;
    private readonly List<FrameworkElement> _stagePanels = [];
    private readonly List<Mm3dWizardMeasurementRow> _observedRows = [];
    private Mm3dAutoMarkOptions _nativeAutoMarkOptions = new(false, 0, false);
    /// <summary>
    /// Focus values still waiting to be handled during native auto-marking.
    /// </summary>
    private readonly Queue<double> _pendingNativeAutoMarkFocus = new();
    private Task _stopOperation = Task.CompletedTask;
    /// <summary>
    /// Stage to return to after the native plane step; it defaults to stage 1.
    /// </summary>
    private int _nativePlaneReturnStage = 1;

    /// <summary>创建用于真实镜头生产的窗口；不启动设备操作，因此可在非设备会话中构造和测试。</summary>
    public Mm3dCalibrationWizard(string lensPath)
        : this(new Mm3dCalibrationWorkflow(lensPath)) { }

    /// <summary>
    /// Takes any backend. When a state is passed in, it is used as is and saved preferences are not
    /// restored.
    /// </summary>
    internal Mm3dCalibrationWizard(IMm3dCalibrationWizardBackend backend, Mm3dCalibrationWizardState initialState = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _state = initialState ?? backend.CreateDefaultState();
        // A failing height-sample setup is recorded and shown as a warning, and construction goes
        // on.
        try { InitializeHeightSample(); }
        catch (Exception exception)
        {
            _heightSampleSelectionError = exception;
            Messages.Warning(exception.Message);
        }
        // K is captured before the preferences may overwrite it.
        var importedK = _state.K;
        try
        {
            // Saved preferences apply only to a new session; on failure the lens defaults stay in
            // place and a warning is shown.
            if (initialState is null) Mm3dCalibrationSetupPreferences.Restore(_backend.LensPath, _state);
        }
        catch (Exception error)
        {
            Messages.Warning("常用校正设置无法恢复，已使用镜头默认值：" + error.Message);
        }
        // For native factory geometry with a real workflow and an existing lens file, K from the
        // lens wins over the restored preference.
        if (_state.NativeFactoryGeometry && backend is Mm3dCalibrationWorkflow && File.Exists(_backend.LensPath)) _state.K = importedK;
        // A non-native session without proportional rows starts with one ring.
        if (!_state.NativeFactoryGeometry && _state.ProportionalRows.Count == 0) _state.RingCount = 1;
        _state.DirectProportional = !_state.NativeFactoryGeometry;
        InitializeComponent();
        if (initialState is null) RestoreNativeAutoMarkSettings();
        // The window owns the backend: closing stops grid trial preparation and then disposes the
        // backend.
        Closed += (_, _) => { CloseGridTrialPreparation(); _backend.Dispose(); };
        Loaded += (_, _) => QueueGridTrialPreparation();
        _stagePanels.AddRange([SetupPanel, XyPanel, PlanePanel, HeightPanel, ValidationPanel]);
        LensTitle.Text = backend.LensName;
        SourcePathText.Text = T("CurrentLens");
        SourcePathText.ToolTip = backend.LensPath;
        MeasurementDiagram.PointSelected += SelectDiagramPoint;
        // The axis picked on the diagram selects the matching "Value" + axis input of that row.
        MeasurementDiagram.ProportionalMeasurementSelected += (id, axis) => SelectMeasurementInput(id, "Value" + axis, true);
        // 点击平面图中的点即选中并滚动到同一行。
        PlaneDiagram.PositionSelected += id => { PlaneGrid.SelectedItem = _state.PlaneRows.FirstOrDefault(r => r.Id == id); PlaneGrid.ScrollIntoView(PlaneGrid.SelectedItem); };
        // With no output directory set, it defaults to a lens-library folder under the user's
        // application data.
        if (string.IsNullOrWhiteSpace(_state.OutputDirectory))
            _state.OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLROVIA", "Laser", "LensLibrary");
        // The `&=` can only turn these off; a backend without focus support disables height and
        // plane-focus stages.
        _state.EnableHeight &= backend.SupportsFocus;
        _state.EnablePlaneFocus &= backend.SupportsFocus;
        BuildFields(); BuildTables(); UpdateView();
        // Loading ends only after all fields, tables and the view exist.
        StatusText.Text = T("PremarkInstruction"); _loading = false;
    }

    private void BuildFields()
    {
        // Every panel is cleared first, so this method can run again; `ChooseBaseFile` does so
        // after a new file is picked.
        foreach (var panel in new[] { BaselineFields, BaseFileFields, RangeFields, PlaneFields, HeightFields, HeightReferenceFields, HeightFactorFields, HeightEnableFields, HeightCurrentFields, ValidationFields, TrialFields, TrialAdvancedFields }) panel.Children.Clear();
        AddText(BaselineFields, "WorkField", "FieldMm", Mm3dWizardStage.Baseline, false);
        AddChoice(BaselineFields, "Method", "Method", ["Proportional", "Grid"], Mm3dWizardStage.Baseline);
        AddText(BaseFileFields, "BaseFile", "BaseFilePath", Mm3dWizardStage.Baseline, false);
        var chooseBase = new Button { Content = T("ChooseBase"), HorizontalAlignment = HorizontalAlignment.Left };
        chooseBase.Click += (_, _) => ChooseBaseFile();
        BaseFileFields.Children.Add(chooseBase);
        // The Z-offset choice (−32768 or 0) appears only for a base file with a .gcd extension,
        // matched case-insensitively.
        if (string.Equals(Path.GetExtension(_state.BaseFilePath), ".gcd", StringComparison.OrdinalIgnoreCase))
            AddValueChoice(BaseFileFields, "GcdZOffset", "GcdZOffset", [new("−32768", -32768), new("0", 0)], Mm3dWizardStage.Baseline);
        // The base-file section opens by itself when a base file is already set.
        BaseFileExpander.IsExpanded = !string.IsNullOrWhiteSpace(_state.BaseFilePath);
        BuildRangeFields();
        BuildPlaneFields(false);
        AddCheck(HeightEnableFields, "UseHeight", "EnableHeight", Mm3dWizardStage.Height, true);
        AddChoice(HeightFields, "HeightMode", "HeightMode", ["LargeField", "NonLargeField", "CustomMode"], Mm3dWizardStage.Height);
        AddText(HeightFields, "NaturePosition", "CustomNaturePosition", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "WorkingDistance", "WorkingDistanceMm", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "Z0", "Z0Mm", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "ZMin", "ZMinMm", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "ZMax", "ZMaxMm", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "ZStep", "ZStepMm", Mm3dWizardStage.Height, false);
        AddCheck(HeightFields, "HeightStartFromMinimum", "HeightStartFromMinimum", Mm3dWizardStage.Height, true);
        AddText(HeightFields, "SMin", "SMin", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "SMax", "SMax", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "XZFactor", "XZFactor", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "YZFactor", "YZFactor", Mm3dWizardStage.Height, false);
        AddText(HeightFields, "HeightScaleFrame", "HeightScaleFrameMm", Mm3dWizardStage.Height, false);
        AddCheck(HeightFields, "UseExistingHeightBaseline", "UseExistingHeightBaseline", Mm3dWizardStage.Height, true);
        BuildHeightReferenceFields();
        BuildHeightFactorFields();
        AddText(ValidationFields, "Tolerance", "ValidationToleranceMm", Mm3dWizardStage.Validation, false);
        BuildTrialFields();
    }

    /// <summary>选择初始校正文件，并按新文件重建字段。</summary>
    private void ChooseBaseFile()
    {
        var d = new OpenFileDialog { Filter = "Correction source (*.scx;*.cor;*.ctb;*.gcd;*.xml;*.tsc)|*.scx;*.cor;*.ctb;*.gcd;*.xml;*.tsc", CheckFileExists = true, Multiselect = false };
        if (d.ShowDialog(this) != true) return;
        _state.BaseFilePath = d.FileName;
        // Picking a file clears the reset-to-base flag.
        _state.ResetBase = false;
        // The change is reported first, and the fields are then rebuilt under loading, since the
        // new extension may add or remove the GCD option.
        InputChanged(Mm3dWizardStage.Baseline, nameof(_state.BaseFilePath));
        var was = _loading; _loading = true;
        try { BuildFields(); }
        finally { _loading = was; }
    }

    private void BuildRangeFields()
    {
        RangeFields.Children.Clear(); XyPatternFields.Children.Clear();
        // Native geometry offers K in steps of 1/16 (16 values), and other geometry in steps of
        // 1/32 (32 values).
        var kOptions = Enumerable.Range(1, _state.NativeFactoryGeometry ? 16 : 32)
                                 .Select(i => i / (_state.NativeFactoryGeometry ? 16d : 32d)).ToList();
        // A native K in [0.03125, 1] that is off the 1/16 grid is kept as an extra choice rather
        // than dropped.
        if (_state.NativeFactoryGeometry && double.IsFinite(_state.K) && _state.K is >= 0.03125 and <= 1 && !kOptions.Contains(_state.K)) kOptions.Add(_state.K);
        AddValueChoice(RangeFields, "K", "K", kOptions.OrderByDescending(k => k)
            .Select(k => new KeyValuePair<string, object>(k.ToString(_state.NativeFactoryGeometry ? "0.0000" : "0.#######", CultureInfo.CurrentCulture), k)).ToArray(), Mm3dWizardStage.Range);
        if (!_state.NativeFactoryGeometry) AddText(RangeFields, "ShorterCenterLine", "CenterLineMeasuredShortMm", Mm3dWizardStage.Range, false);
        // Example: K = 0.5 gives 16 intervals, whose divisors 1, 2, 4, 8 and 16 become the allowed
        // counts.
        int intervals = (int)Math.Round(_state.K * 32d);
        int[] PatternCounts = intervals is >= 1 and <= 32
            ? [.. Enumerable.Range(1, intervals).Where(n => intervals % n == 0)] : [1];
        if ((int)_state.Method is 0)
        {
            // Rings are limited to 1 or even counts up to 16; K = 0.75 (24 intervals) leaves 1, 2,
            // 4, 6, 8 and 12.
            PatternCounts = [.. PatternCounts.Where(n => n == 1 || (n <= 16 && n % 2 == 0))];
            // 读取旧会话时，保留与已有比例行数一致的有效环数。
            if (_state.ProportionalRows.Count == _state.RingCount && _state.RingCount > 0 && intervals % _state.RingCount == 0 && !PatternCounts.Contains(_state.RingCount))
                PatternCounts = [.. PatternCounts.Append(_state.RingCount).OrderBy(n => n)];
            // An invalid ring count snaps to the largest allowed count not above it, or else to
            // the smallest allowed count.
            if (!PatternCounts.Contains(_state.RingCount)) _state.RingCount = PatternCounts.LastOrDefault(n => n <= _state.RingCount, PatternCounts[0]);
            AddValueChoice(_state.NativeFactoryGeometry ? RangeFields : XyPatternFields, "RingCount", "RingCount",
                PatternCounts.Select(n => new KeyValuePair<string, object>(n.ToString(), n)).ToArray(), Mm3dWizardStage.Xy);
            var quickRings = new Button { Content = T("QuickRings"), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = T("QuickRingsHelp") };
            AutomationProperties.SetAutomationId(quickRings, "CalibrationQuickRings");
            quickRings.Click += QuickRings_OnClick;
            // The button is built in every case but added only for non-native geometry.
            if (!_state.NativeFactoryGeometry) XyPatternFields.Children.Add(quickRings);
        }
        else if (!_state.SparseXyFit)
        {
            // Each count n gives a grid of 2n + 1 points per side; K = 0.5 yields 3, 5, 9, 17 and
            // 33.
            var nativeGridSizes = PatternCounts.Select(n => n * 2 + 1).ToArray();
            // An unlisted grid size snaps down the same way the ring count does.
            if (!nativeGridSizes.Contains(_state.GridSize)) _state.GridSize = nativeGridSizes.LastOrDefault(n => n <= _state.GridSize, nativeGridSizes[0]);
            AddValueChoice(_state.NativeFactoryGeometry ? RangeFields : XyPatternFields, "GridSize", "GridSize",
                nativeGridSizes.Select(n => new KeyValuePair<string, object>($"{n} × {n}", n)).ToArray(), Mm3dWizardStage.Xy);
            if (!_state.NativeFactoryGeometry)
                AddChoice(XyPatternFields, "Interpolation", "Interpolation", ["BiLinear", "BiSpline", "Polynomial"], Mm3dWizardStage.Xy);
        }
        // Native geometry places the premark step note and the center-line field after the range
        // choices.
        if (_state.NativeFactoryGeometry)
        {
            RangeFields.Children.Add(new TextBlock { Text = T("NativePremarkStep"), Margin = new Thickness(0, 8, 0, 12) });
            AddText(RangeFields, "ShorterCenterLine", "CenterLineMeasuredShortMm", Mm3dWizardStage.Range, false);
        }
        // The sparse XY entry is added for every method and geometry.
        AddSparseXyEntry();
    }

}
