/*
 * Lays out and re-parents WPF controls for a canvas-based lens presentation and handles leaving
 * the manual XY correction table. NativePlace is the core step: it detaches a control from
 * whatever holds it, resets its look, and pins it at absolute coordinates on a Canvas host.
 * Editors found by automation ID are cached in _nativeEditors, so later layouts can reuse them
 * after they have left their original tree. Programmatic updates set _loading and restore its
 * previous value in a finally block, and most entry points first check _busy, _stage and the
 * stop-operation state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using SkiaSharp;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Runs only for the stage-3 directional-plane layout when both lens canvases exist. Before the
    /// first layout pass ActualWidth is 0, so fixed widths of 498 and 378 are used. Example: left
    /// width 498 gives squareSize Clamp(169.32, 180, 220) = 180, so the table starts at x 208 and
    /// is 498 - 208 - 14 = 276 wide.
    /// </summary>
    private void ArrangeDirectionalNativePresentation()
    {
        // Searches only the direct children of the given canvas, not nested elements, and returns
        // the first child whose automation ID matches.
        FrameworkElement? Child(Canvas host, string id) => host.Children.OfType<FrameworkElement>().FirstOrDefault(o => AutomationProperties.GetAutomationId(o) == id);
        void Label(string text, double x, double y) => MoveLabel(_nativeLensRight!, text, x, y);
        // Matches a TextBlock by its exact text, so only the first label with that text moves; if
        // no label has that text, nothing happens.
        static void MoveLabel(Canvas host, string text, double x, double y)
        {
            var control = host.Children.OfType<TextBlock>().FirstOrDefault(r => r.Text == text);
            if (control is null) return; Canvas.SetLeft(control, x); Canvas.SetTop(control, y);
        }
        // Trial editors are cached under "CalibrationInput_Trial_" plus the property name; a
        // property with no cached editor is skipped rather than created.
        void TrialEditor(string property, double x, double y, double width, double height)
        {
            if (_nativeEditors.TryGetValue("CalibrationInput_Trial_" + property, out var editor)) NativePlace(_nativeLensRight!, editor, x, y, width, height);
        }
        if (!_nativeLensPresentation || !DirectionalPlane || _stage is not 3 || _nativeLensLeft is null || _nativeLensRight is null) return;
        var leftWidth = _nativeLensLeft.ActualWidth > 0 ? _nativeLensLeft.ActualWidth : 498;
        var rightWidth = _nativeLensRight.ActualWidth > 0 ? _nativeLensRight.ActualWidth : 378;
        NativePlace(_nativeLensLeft, _planeFocusMethodEditor!, 14, 12, leftWidth - 28, 34);
        // Keeps the plane diagram between 180 and 220 wide however wide the left canvas is.
        var squareSize = Math.Clamp(leftWidth * .34, 180, 220);
        NativePlace(_nativeLensLeft, PlaneDiagram, 14, 64, squareSize, 224);
        var tableX = squareSize + 28;
        NativePlace(_nativeLensLeft, PlaneGrid, tableX, 64, leftWidth - tableX - 14, 224);
        NativePlace(_nativeLensLeft, Child(_nativeLensLeft, "NativeAdvancedFocus")!, leftWidth - 166, 312, 148, 36);
        NativePlace(_nativeLensLeft, ConfirmFocusButton, leftWidth - 118, 366, 100, 36);
        if (_nativeEditors.TryGetValue("NativePlaneFocusSlider", out var focusSlider)) NativePlace(_nativeLensLeft, focusSlider, 18, 421, leftWidth - 36, 30);
        MoveLabel(_nativeLensLeft, "65535", leftWidth - 70, 458);
        NativePlace(_nativeLensBottomLeft!, Child(_nativeLensBottomLeft!, "NativeFocusMethodOptions")!, 162, 2, leftWidth - 176, 36);
        // MOPA and UV each add a continuous-wave row; UV also adds a duty row. The field rows
        // below start lower for each extra row shown.
        var continuous = TrialLaserType is LaserPhysicalType.MOPA or LaserPhysicalType.UV;
        var uv = TrialLaserType == LaserPhysicalType.UV;
        var spray = _state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray;
        Label("速度模式:", 18, 29); TrialEditor("SpeedMode", 120, 20, rightWidth - 138, 34);
        Label("能量:", 18, 75); TrialEditor("PowerPercent", 120, 66, 110, 34); Label("%", 242, 75);
        if (continuous) TrialEditor("ContinuousWave", 18, 110, rightWidth - 36, 40);
        if (uv) TrialEditor("UvPowerDuty", 18, 154, rightWidth - 36, 34);
        // Example: MOPA gives 110 + 44 = 154, UV gives 110 + 44 + 40 = 194, other types start at
        // 110. Labels sit 9 below their row so their text lines up with the 34-high editors.
        var fieldY = 110 + (continuous ? 44 : 0) + (uv ? 40 : 0);
        // Spray mode uses two rows (step and delay), so fieldY moves an extra 44 inside this
        // branch. The other mode uses a single speed row.
        if (spray)
        {
            Label("步长:", 18, fieldY + 9); TrialEditor("SprayStepMm", 120, fieldY, 110, 34); Label("毫米", 242, fieldY + 9); fieldY += 44;
            Label("延迟:", 18, fieldY + 9); TrialEditor("SprayDelayMilliseconds", 120, fieldY, 110, 34); Label("毫秒", 242, fieldY + 9);
        }
        else
        {
            Label("速度:", 18, fieldY + 9); TrialEditor("MarkSpeedMmPerSecond", 120, fieldY, 110, 34); Label("mm/sec", 242, fieldY + 9);
        }
        fieldY += 44; Label("频率:", 18, fieldY + 9); TrialEditor("FrequencyKhz", 120, fieldY, 110, 34); Label("kHz", 242, fieldY + 9);
        // CO2 gets no pulse-width row. For the other types, continuous types and the rest get
        // different label text over the same editor.
        fieldY += 44; if (TrialLaserType != LaserPhysicalType.CO2) { Label(continuous ? "脉冲宽度:" : "触发高宽:", 18, fieldY + 9); TrialEditor("PulseWidthUs", 120, fieldY, 110, 34); Label("μs", 242, fieldY + 9); fieldY += 44; }
        // The capability text is laid out only when it already belongs to the right canvas;
        // otherwise it is left where it is.
        if (ReferenceEquals(TrialCapabilityText.Parent, _nativeLensRight)) { NativePlace(_nativeLensRight, TrialCapabilityText, 18, fieldY, rightWidth - 36, 42); fieldY += 46; }
        NativePlace(_nativeLensRight, Child(_nativeLensRight, "NativeTrialParameters")!, 18, fieldY, rightWidth - 36, 36); fieldY += 46;
        // Example with a width of 378: each button is (378 - 48) / 2 = 165 wide. The second column
        // starts at 195, which leaves a 12 gap after 18 + 165 = 183 and an 18 right margin at 360.
        var halfButton = (rightWidth - 48) / 2;
        NativePlace(_nativeLensRight, MarkButton, 18, fieldY, halfButton, 40);
        NativePlace(_nativeLensRight, RedPreviewButton, rightWidth / 2 + 6, fieldY, halfButton, 40);
        fieldY += 50;
        NativePlace(_nativeLensRight, Child(_nativeLensRight, "DirectionalContinuousMark")!, 18, fieldY, halfButton, 40);
        NativePlace(_nativeLensRight, Child(_nativeLensRight, "DirectionalFullFieldMark")!, rightWidth / 2 + 6, fieldY, halfButton, 40);
        if (_nativeEditors.TryGetValue("CalibrationInput_Trial_PlaneScope", out var planeScope) && ReferenceEquals(planeScope.Parent, _nativeLensRight)) planeScope.Visibility = Visibility.Collapsed;
        // A Canvas does not size itself to its children, so the height is set explicitly: the last
        // 40-high button row plus margin.
        _nativeLensRight.Height = fieldY + 54;
        var bottomWidth = _nativeLensBottomRight!.ActualWidth > 0 ? _nativeLensBottomRight.ActualWidth : rightWidth;
        // Stop and reset are placed in the same rectangle. UpdateNativeLensEnabled makes exactly
        // one of them visible, depending on whether the wizard is busy or a stop has failed.
        NativePlace(_nativeLensBottomRight, StopButton, 18, 2, 154, 36); NativePlace(_nativeLensBottomRight, Child(_nativeLensBottomRight, "NativeResetCorrection")!, 18, 2, 154, 36); NativePlace(_nativeLensBottomRight, PreviousButton, bottomWidth - 166, 0, 148, 38);
    }
    private void OpenNativeTrialParameters() => PresentNativeTrialParameters(dialog => { dialog.Owner = this; dialog.ShowDialog(); });
    /// <summary>
    /// The caller decides how to show the dialog through present. The original parents are recorded
    /// first, because the shared panels are moved into the dialog and must go back afterwards. Only
    /// a Panel parent is recorded, so an element is re-added only when it came from a Panel.
    /// </summary>
    internal void PresentNativeTrialParameters(Action<System.Windows.Window> present)
    {
        if (_busy) return;
        var oldFields = TrialFields.Parent as Panel;
        var oldAdvanced = TrialAdvancedFields.Parent as Panel;
        var oldReload = ReloadTrialPenButton.Parent as Panel;
        // MaxHeight tracks the work area but stays between 350 and 760. Example: a 1080 work area
        // gives Min(760, 1032) = 760, and a 360 work area gives Max(350, 312) = 350. Sharing
        // Resources lets moved controls keep resolving the window's resources.
        var dialog = new System.Windows.Window
        {
            Title = "试刻参数",
            Width = 560,
            MaxHeight = Math.Max(350, Math.Min(760, System.Windows.SystemParameters.WorkArea.Height - 48)),
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = SystemColors.ControlBrush,
            Resources = Resources
        };
        ConfigureCalibrationTypography(dialog);
        AutomationProperties.SetAutomationId(dialog, "NativeTrialParameters");
        var content = new StackPanel { Margin = new Thickness(18) };
        content.Children.Add(new TextBlock { Text = TrialSourceText.Text, Margin = new Thickness(0, 0, 0, 12) });
        // TrialFields is borrowed only on stage 4; on other stages it stays where it is and is not
        // restored afterwards.
        var trialStage = _stage == 4;
        if (trialStage) { DetachNative(TrialFields); content.Children.Add(TrialFields); }
        DetachNative(TrialAdvancedFields); content.Children.Add(TrialAdvancedFields);
        DetachNative(ReloadTrialPenButton); content.Children.Add(ReloadTrialPenButton);
        // IsCancel lets the Escape key or a click on this button close the modal dialog without
        // extra handlers.
        var close = new Button { Content = "关闭", IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, MinWidth = 80 };
        content.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ConfigureCalibrationTextTree(content);
        // The finally block moves the borrowed panels back even if present throws. Each panel is
        // detached from the dialog first, since an element can have only one logical parent.
        try { present(dialog); }
        finally
        {
            if (trialStage) { DetachNative(TrialFields); oldFields?.Children.Add(TrialFields); }
            DetachNative(TrialAdvancedFields); oldAdvanced?.Children.Add(TrialAdvancedFields);
            DetachNative(ReloadTrialPenButton); oldReload?.Children.Add(ReloadTrialPenButton);
        }
    }
    /// <summary>
    /// Pushes the current source values into the two cached plane editors through their bindings.
    /// _loading is restored to its earlier value rather than cleared, so an outer caller that
    /// already set it keeps it set.
    /// </summary>
    private void RefreshNativePlaneEditors()
    {
        if (!_nativeLensPresentation) return;
        var old = _loading;
        _loading = true;
        try
        {
            if (_nativeEditors.TryGetValue("CalibrationInput_Trial_PlaneUniformS", out var speed) && speed is TextBox box)
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            if (_nativeEditors.TryGetValue("NativePlaneFocusSlider", out var slider) && slider is Slider focusSlider)
                focusSlider.GetBindingExpression(Slider.ValueProperty)?.UpdateTarget();
        }
        finally { _loading = old; }
    }
    private void UpdateNativeLensEnabled()
    {
        if (!_nativeLensPresentation) return;
        // Stage 4 has its own enable logic and returns before the directional controls are
        // touched.
        RefreshNativeLensHeader(_stage == 1);
        if (_stage == 4) { UpdateNativeHeightPresentationEnabled(); return; }
        _nativeLensLeft!.IsEnabled = !_busy; _nativeLensBottomLeft!.IsEnabled = !_busy;
        if (_stage != 4) MarkButton.Content = DirectionalPlane && _stage == 3 ? T("FocusSingleMark") : "试刻";
        RedPreviewButton.Content = "预览";
        // Editors that were never positioned have a NaN Canvas.Left, and NaN >= 0 is false, so
        // only editors actually placed on the right canvas are updated.
        foreach (var control in _nativeEditors.Values)
            if (Canvas.GetLeft(control) >= 0 && ReferenceEquals(control.Parent, _nativeLensRight))
            {
                // Besides the busy flag, "selected only" is disabled for the Line pattern, and the
                // pulse-width editor is disabled when the trial does not use pulse width for the
                // current laser type.
                control.IsEnabled = !_busy && !(AutomationProperties.GetAutomationId(control) == "CalibrationInput_Trial_SelectedOnly" && _state.Trial.Pattern == Mm3dWizardPattern.Line)
                    && !(AutomationProperties.GetAutomationId(control) == "CalibrationInput_Trial_PulseWidthUs" && !_state.Trial.UsesPulseWidth(TrialLaserType));
            }
        // Mark, preview and stop are left out here; their state is handled elsewhere.
        foreach (var button in ((Canvas)_nativeLensRight!).Children.OfType<Button>()) if (button != StopButton && button != MarkButton && button != RedPreviewButton) button.IsEnabled = !_busy;
        foreach (var button in ((Canvas)_nativeLensBottomRight!).Children.OfType<Button>())
            if (button != StopButton)
            {
                button.IsEnabled = !_busy;
                if (AutomationProperties.GetAutomationId(button) == "NativeResetCorrection")
                    button.Visibility = _busy || _focusStopFailed ? Visibility.Hidden : Visibility.Visible;
            }
        // Stop is shown while busy or after a failed stop. This is the exact opposite of the reset
        // button's condition, so the two overlapping controls never show together.
        StopButton.Visibility = _busy || _focusStopFailed ? Visibility.Visible : Visibility.Hidden;
    }
    /// <summary>
    /// Dots in the property path become underscores. For example, "Trial.PowerPercent" becomes
    /// "CalibrationInput_Trial_PowerPercent", the same key TrialEditor reads. A freshly found
    /// editor replaces the cached one; otherwise the cache is used, because an editor already moved
    /// to a canvas is no longer under source.
    /// </summary>
    private void NativeEditor(DependencyObject source, string property, Canvas host, double x, double y, double width, double height = 34)
    {
        var id = "CalibrationInput_" + property.Replace('.', '_');
        if (FindNativeEditor(source, id) is { } editor) _nativeEditors[id] = editor; else _nativeEditors.TryGetValue(id, out editor);
        if (editor is not null) NativePlace(host, editor, x, y, width, height);
    }
    /// <summary>
    /// Depth-first, pre-order search of the logical tree that returns the first element whose
    /// automation ID equals id. Only logical children are visited, not visual ones.
    /// </summary>
    private static FrameworkElement? FindNativeEditor(DependencyObject root, string id)
    {
        if (root is FrameworkElement f && AutomationProperties.GetAutomationId(f) == id) return f;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (FindNativeEditor(child, id) is { } found) return found;
        return null;
    }
    /// <summary>
    /// Clears the parent link for the three container kinds that hold the presentation's controls;
    /// an element with any other parent is left attached.
    /// </summary>
    private static void DetachNative(FrameworkElement element)
    {
        if (element.Parent is Panel panel) panel.Children.Remove(element);
        else if (element.Parent is Decorator decorator) decorator.Child = null;
        else if (element.Parent is ContentControl content) content.Content = null;
    }
    /// <summary>
    /// WPF raises an error when an element with a logical parent is added to another panel, so the
    /// control is detached first. Margin, minimum sizes and visibility are reset so the absolute
    /// coordinates and size given here are exact.
    /// </summary>
    private static void NativePlace(Canvas host, FrameworkElement control, double x, double y, double width, double height)
    {
        DetachNative(control);
        control.Margin = new Thickness(0);
        control.Width = width;
        control.Height = height;
        control.MinWidth = control.MinHeight = 0;
        control.Visibility = Visibility.Visible;
        ConfigureCalibrationTypography(control);
        if (control is Control item && control is not System.Windows.Controls.DataGrid)
        {
            // A new empty Style for the control's own type replaces any explicit style. DataGrid
            // is excluded so that it keeps its existing styling.
            item.Style = new Style(control.GetType());
            item.FontSize = 15;
            item.FontWeight = FontWeights.Normal;
            item.FontFamily = item is TextBox ? NativeNumericFont : NativeUiFont;
            item.Padding = new Thickness(5, 2, 5, 2);
            item.Foreground = SystemColors.ControlTextBrush;
            if (item is TextBox or ComboBox) item.Background = System.Windows.Media.Brushes.White;
        }
        Canvas.SetLeft(control, x); Canvas.SetTop(control, y);
        host.Children.Add(control);
    }
    private static void NativeLabel(Canvas host, string text, double x, double y)
    {
        var label = new TextBlock { Text = text, FontFamily = NativeUiFont, FontSize = 15, Foreground = System.Windows.Media.Brushes.Black };
        Canvas.SetLeft(label, x); Canvas.SetTop(label, y); host.Children.Add(label);
    }
    /// <summary>
    /// The button starts disabled while busy, and its automation ID lets Child and
    /// UpdateNativeLensEnabled find it later.
    /// </summary>
    private void NativeAction(Canvas host, string text, string id, double x, double y, double width, RoutedEventHandler action)
    {
        var button = new Button { Content = text, IsEnabled = !_busy };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += action;
        NativePlace(host, button, x, y, width, 36);
    }
    /// <summary>
    /// True only for native factory geometry with manual XY input and no sparse fit;
    /// ReturnFromNativeXy and the table snapshot both depend on it.
    /// </summary>
    private bool NativeXy => _state.NativeFactoryGeometry && _state.XyInputKind == Mm3dWizardXyInputKind.Manual && !_state.SparseXyFit;
    /// <summary>
    /// Any row holding any measured or entered value counts as a change, and so does an unfinished
    /// edit in the grid.
    /// </summary>
    private bool NativeXyHasChanges => CurrentXyRows().Any(r => r.ValueA.HasValue || r.ValueB.HasValue || r.ValueC.HasValue || r.ValueD.HasValue || r.MeasuredX.HasValue || r.MeasuredY.HasValue || r.MeasuredZ.HasValue) || NativeXyHasPendingEditor;
    /// <summary>
    /// Checks that the current cell's column is bound to a non-empty path and that its editing
    /// TextBox has a dirty binding, meaning text has been typed but not yet committed to the row.
    /// </summary>
    private bool NativeXyHasPendingEditor => XyGrid.CurrentCell.Item is not null &&
        XyGrid.CurrentColumn is DataGridBoundColumn { Binding: Binding binding } column && !string.IsNullOrWhiteSpace(binding.Path.Path) &&
        NativeEditingText(column.GetCellContent(XyGrid.CurrentCell.Item))?.GetBindingExpression(TextBox.TextProperty)?.IsDirty == true;
    /// <summary>
    /// The save question is asked only when something would be lost. Cancel maps to null, Yes to
    /// true and No to false. An exception from the return is reported, and the wizard stays on its
    /// current stage.
    /// </summary>
    private void RequestReturnFromNativeXy()
    {
        if (_busy || _focusStopFailed || !_stopOperation.IsCompleted) return;
        var save = NativeXyHasChanges || HasValidationError(XyGrid) || _barrelGridDirty ? MessageBox.Show(this, T("NativeSaveCorrectionQuestion"), Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) : MessageBoxResult.No;
        try { ReturnFromNativeXy(save == MessageBoxResult.Cancel ? null : save == MessageBoxResult.Yes); }
        catch (Exception ex) { ShowError(ex); MessageBox.Show(this, Mm3dCalibrationErrorText.Format(ex), "校正返回未完成", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    /// <summary>
    /// The barrel-only table is handled first, before the other checks. Returns false, doing
    /// nothing, when busy, when a stop is pending or failed, when not in native XY on stage 2, or
    /// when save is null (cancel).
    /// </summary>
    internal bool ReturnFromNativeXy(bool? save)
    {
        if (_barrelGridOnly) return ReturnFromBarrelGrid(save);
        if (_busy || _focusStopFailed || !_stopOperation.IsCompleted || !NativeXy
            || _stage != 2 || save is null) return false;
        // Captured before commit or cancel, because CancelEdit would discard the pending edit that
        // NativeXyHasChanges looks at.
        var changed = NativeXyHasChanges || HasValidationError(XyGrid);
        var old = _loading;
        _loading = true;
        // phase records how far the return got, so a failure log names the step that threw.
        var phase = "commit_measurement";
        try
        {
            if (save.Value) CommitMeasurementGrid(XyGrid);
            else { XyGrid.CancelEdit(DataGridEditingUnit.Cell); XyGrid.CancelEdit(DataGridEditingUnit.Row); }
            // Calculation and export run only when saving actual changes. Saving with no changes
            // just commits the grid and returns.
            if (changed && save.Value)
            {
                phase = "calculate_xy"; _backend.CommitStage(Mm3dWizardStage.Xy, _state);
                if (_state.NativeOutputKEdited) _backend.PrepareNativeOutputKForSave(_state);
                phase = "save_candidate";
                ResultPackage = _backend.ExportCandidatePackage(_state, _state.OutputDirectory);
                ResultApplyRequested = true;
            }
            phase = "prepare_next_round";
            // Runs for both a save and a discard, with save telling the backend which one
            // happened. It is skipped when nothing changed.
            if (changed) _backend.PrepareNativeXyRound(_state, save.Value);
            _nativeCellDraft = null;
            _xyTrialRoundPending = false;
            _plan = null;
            phase = "return_range";
            // The cached plan, cell draft and pending trial round were cleared above, so the range
            // stage is rebuilt from the current state.
            _stage = 1; BuildFields(); BuildTables(); ShowStage(1);
            StatusText.Text = changed && save.Value ? "校正值已保存，已返回上一级。" : changed ? "未保存本次修改，已返回上一级。" : "已返回上一级。";
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            // Logs the failed phase and the save choice, then rethrows for
            // RequestReturnFromNativeXy to report; the finally block still restores _loading.
            HardwareRuntimeLog.Write("Calibration.NativeXyReturnFailed", null, new Dictionary<string, object?> { ["phase"] = phase, ["save"] = save.Value }, ex);
            throw;
        }
        finally { _loading = old; }
    }
    /// <summary>
    /// Collects every setting that shapes the XY table; RebindNativeXyRoundTable compares it with
    /// != to decide whether the remembered layout still applies.
    /// </summary>
    private NativeXyTableSignature NativeXyTableKey() => new(
        _state.NativeFactoryGeometry, _state.Method, _state.XyInputKind, _state.SparseXyFit, _barrelGridOnly,
        _state.GridSize, _state.FieldMm, _state.CalibrationSpanMm, _state.K);
    /// <summary>
    /// Returns the binding path of a bound column, or null for columns without a Binding, so column
    /// lists can be compared by path.
    /// </summary>
    private static string? NativeXyColumnPath(DataGridColumn column) => (column as DataGridBoundColumn)?.Binding is Binding binding ? binding.Path?.Path : null;
    /// <summary>
    /// A snapshot is kept only for the native XY grid method; otherwise it is cleared, which makes
    /// the next rebind rebuild the tables.
    /// </summary>
    private void RememberNativeXyTableBinding()
    {
        _nativeXyTableBinding = NativeXy && _state.Method == Mm3dWizardMethod.Grid ? new NativeXyTableBinding(
            NativeXyTableKey(), _state.GridRows, _state.GridRows.Count, _state.ProportionalRows,
            _state.PlaneRows, _state.HeightRows, _state.ValidationRows, XyGrid.Columns.ToArray(), XyGrid.Columns.Select(NativeXyColumnPath).ToArray()) : null;
    }
    /// <summary>
    /// Reuses the current columns only when the signature, row count, the grid's ItemsSource and
    /// every row collection (by reference), and the column objects and paths all match the
    /// snapshot. Any difference falls back to a full BuildTables.
    /// </summary>
    private void RebindNativeXyRoundTable()
    {
        if (_nativeXyTableBinding is not { } binding || !NativeXy || _state.Method != Mm3dWizardMethod.Grid
            || binding.Signature != NativeXyTableKey() || binding.RowCount != _state.GridRows.Count
            || !ReferenceEquals(XyGrid.ItemsSource, binding.GridRows)
            || !ReferenceEquals(_state.ProportionalRows, binding.ProportionalRows)
            || !ReferenceEquals(_state.PlaneRows, binding.PlaneRows)
            || !ReferenceEquals(_state.HeightRows, binding.HeightRows)
            || !ReferenceEquals(_state.ValidationRows, binding.ValidationRows)
            || !XyGrid.Columns.SequenceEqual(binding.Columns)
            || !XyGrid.Columns.Select(NativeXyColumnPath).SequenceEqual(binding.Paths))
        {
            BuildTables();
            return;
        }
        var old = _loading;
        _loading = true;
        try
        {
            XyGrid.ItemsSource = _state.GridRows;
            // Selects the first row marked Selected, or else the first row; an empty collection
            // gives a null selection.
            XyGrid.SelectedItem = _state.GridRows.FirstOrDefault(row => row.Selected) ?? _state.GridRows.FirstOrDefault();
            SyncNativeGridSelection();
            ObserveRows();
            RememberNativeXyTableBinding();
            UpdateDiagram();
        }
        finally { _loading = old; }
    }
    /// <summary>
    /// Applying a new output scale makes any exported package and cached plan stale, so they are
    /// dropped and every stage's fields, tables and diagrams are rebuilt.
    /// </summary>
    private void ApplyNativeOutputK()
    {
        _backend.ApplyNativeOutputK(_state);
        ResultPackage = null;
        ResultApplyRequested = false;
        _plan = null;
        _xyTrialRoundPending = false;
        TrialCanvas.Children.Clear();
        BuildRangeFields();
        BuildPlaneFields(false);
        BuildPlaneTable();
        BuildTrialFields();
        UpdateDiagram();
        UpdatePlaneDiagram();
        UpdateNavigation();
        if (_stage == 1) DrawPremarkDiagram();
        RenderNativeLensPresentation();
        StatusText.Text = "放缩比例已应用到当前镜头的打标与聚焦；保存镜头档后保留。";
    }
    /// <summary>
    /// Does nothing unless the output scale was edited on native geometry. Export is skipped when a
    /// package already exists and the accepted revision equals the last exported one, so repeated
    /// calls do not export again.
    /// </summary>
    internal void SaveNativeOutputKCandidate()
    {
        if (!_state.NativeFactoryGeometry || !_state.NativeOutputKEdited) return;
        _backend.PrepareNativeOutputKForSave(_state);
        var revision = _backend.GetAcceptedNativeOutputKRevision(_state);
        if (ResultPackage is not null && revision is not null && revision == _exportedNativeOutputKRevision) return;
        ResultPackage = _backend.ExportCandidatePackage(_state, _state.OutputDirectory);
        ResultApplyRequested = true;
        RememberExportedNativeCandidate();
    }
    /// <summary>
    /// Throws unless idle, with a plane row selected, plane focus enabled and the current-row scope
    /// chosen. Bindings are committed so the dialog sees the latest edits.
    /// </summary>
    internal Mm3dManualFocusSearchDialog CreateManualFocusSearchDialog()
    {
        if (_busy || PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row || !_state.EnablePlaneFocus || PlaneTrialScope != Mm3dPlaneTrialScope.Current)
            throw new InvalidOperationException(T("PhotoFocusSelectRow"));
        CommitBindings();
        return new Mm3dManualFocusSearchDialog(_backend, _state, row.Id, (trial, index) =>
        {
            // The backend update runs with _loading set, and its previous value is restored even
            // if the update throws.
            var old = _loading; _loading = true;
            try { _backend.ApplyManualFocusChoice(_state, trial, index); }
            finally { _loading = old; }
            // The row is marked as needing a whole trial and the current trial is invalidated, so
            // the chosen focus is checked again before use.
            _focusNeedsWholeTrial.Add(row.Id);
            InvalidateTrial();
            RefreshAllSessionFields();
            StatusText.Text = FocusRecheckHint;
        });
    }
    /// <summary>
    /// Dialog creation, and with it the precondition exception, runs inside Run; the dialog is
    /// owned by this window and shown modally.
    /// </summary>
    private void ManualFocusSearch_OnClick(object sender, RoutedEventArgs e)
        => Run(() => { var dialog = CreateManualFocusSearchDialog(); dialog.Owner = this; dialog.ShowDialog(); }, false);
    internal PhotoFocusDialog CreatePhotoFocusDialog()
    {
        // Same checks as the manual search except for the trial scope, which is not required here.
        if (_busy || PlaneGrid.SelectedItem is not Mm3dWizardMeasurementRow row || !_state.EnablePlaneFocus) throw new InvalidOperationException(T("PhotoFocusSelectRow"));
        CommitBindings(); return new PhotoFocusDialog(_backend, _state, row.Id, ApplyPhotoFocusCandidate);
    }
}
