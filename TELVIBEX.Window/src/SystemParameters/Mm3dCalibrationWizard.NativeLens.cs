/*
 * Turns the 3D calibration wizard window into a fixed-width two-pane layout and redraws that
 * layout for the current stage. ConfigureNativeLensPresentation runs once: it replaces the window
 * Content with a grid holding a header, left and right canvas panes, and the status text, then
 * renders. RenderNativeLensPresentation reads _stage, _state.Method, the trial speed mode and
 * TrialLaserType, and hands stage 4 to RenderNativeHeightPresentation. For other stages it clears
 * the four canvases, places reused controls and editors at fixed coordinates, and updates enabled
 * states. The _nativeLensPresentation and _nativeLayoutUpdating flags make setup happen once and
 * stop a render from starting inside another render.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Builds the window's grid and panes once, reusing the wizard's existing buttons and
    /// StatusText, and then draws the first stage through RenderNativeLensPresentation.
    /// </summary>
    [SuppressMessage(
        "Maintainability",
        "CA1502:Avoid excessive complexity",
        Justification = "Native renderer parity with the MESM reference")]
    internal void ConfigureNativeLensPresentation()
    {
        // A second call does nothing, so the existing root, canvases and event handlers are never
        // built twice.
        if (_nativeLensPresentation)
        {
            return;
        }
        _nativeLensPresentation = true;
        AutomationProperties.SetAutomationId(NextButton, "NativeInputCorrections");
        AutomationProperties.SetAutomationId(PreviousButton, "NativeReturn");
        AutomationProperties.SetAutomationId(CloseButton, "NativeLeave");
        AutomationProperties.SetAutomationId(MarkButton, "NativeTrial");
        AutomationProperties.SetAutomationId(RedPreviewButton, "NativePreview");
        AutomationProperties.SetAutomationId(StopButton, "NativeStop");
        // Keeps the current content before Content is replaced below; the cast throws if that
        // content is not a FrameworkElement.
        _retainedGuideContent = (FrameworkElement)Content;
        MinWidth = 940d;
        Width = 940d;
        SetNativeWindowHeight(480d, 360d);
        ConfigureCalibrationTypography(this);
        ResizeMode = ResizeMode.NoResize;
        Background = SystemColors.ControlBrush;
        Grid root = new() { Margin = new Thickness(14), Background = SystemColors.ControlBrush };
        _nativeLensRoot = root;
        AutomationProperties.SetAutomationId(_nativeLensRoot, "Mm3dNativeLensSurface");
        // Three columns: a 500-unit left pane, a 16-unit gap, and a right pane that takes the rest
        // of the 940 width.
        _nativeLensRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500) });
        _nativeLensRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        _nativeLensRoot.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        // Rows are header (auto), the panes (fills remaining height) and the status text (auto).
        _nativeLensRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _nativeLensRoot.RowDefinitions.Add(new RowDefinition());
        _nativeLensRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FrameworkElement header = CreateNativeLensHeader();
        Grid.SetColumnSpan(header, 3);
        _nativeLensRoot.Children.Add(header);
        _nativeLensLeft = new();
        _nativeLensRight = new();
        _nativeLensBottomLeft = new();
        // Only the bottom-right canvas has a fixed height; the other canvas heights are set on
        // each render.
        _nativeLensBottomRight = new Canvas { Height = 44 };
        // Either pane changing size re-runs the directional arrangement so it follows the new pane
        // size.
        _nativeLensLeft.SizeChanged += delegate { ArrangeDirectionalNativePresentation(); };
        _nativeLensRight.SizeChanged += delegate { ArrangeDirectionalNativePresentation(); };
        // Wraps a field canvas in a vertical-only ScrollViewer with an action canvas under it. A
        // Canvas reports no size of its own, so the Height set on each render decides how far the
        // field area can scroll.
        Border Pane(Canvas fields, Canvas actions, string id)
        {
            Grid grid = new();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ScrollViewer scroll = new()
            {
                Content = fields,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetAutomationId(scroll, id);
            grid.Children.Add(scroll);
            Grid.SetRow(actions, 1);
            grid.Children.Add(actions);
            return new Border { BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(1), Child = grid };
        }
        Border leftPane = Pane(_nativeLensLeft, _nativeLensBottomLeft, "NativeLensLeftScroll");
        Border rightPane = Pane(_nativeLensRight, _nativeLensBottomRight, "NativeLensRightScroll");
        // Both panes go in the middle row; the right pane skips the gap column and sits in column
        // 2.
        Grid.SetRow(leftPane, 1); Grid.SetRow(rightPane, 1); Grid.SetColumn(rightPane, 2);
        _nativeLensRoot.Children.Add(leftPane); _nativeLensRoot.Children.Add(rightPane);
        // StatusText is detached from its current parent before it is added to the new root, since
        // a WPF element can belong to only one parent.
        DetachNative(StatusText);
        StatusText.Margin = new Thickness(0, 6, 0, 0); StatusText.FontSize = 14; StatusText.TextWrapping = TextWrapping.Wrap;
        // The status text spans all three columns in the bottom row under both panes.
        Grid.SetRow(StatusText, 2); Grid.SetColumnSpan(StatusText, 3); _nativeLensRoot.Children.Add(StatusText);
        Content = _nativeLensRoot;
        RefreshPlaneFocusMethodChoices();
        RenderNativeLensPresentation();
    }

    /// <summary>
    /// Re-places every control for the current stage. Controls are reused, not recreated, so each
    /// render first clears the canvases and then positions the same buttons, grids and editors
    /// again.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "Complete MESM native layout mapping")]
    private void RenderNativeLensPresentation()
    {
        // Returns early if the layout has not been set up yet, or while a render is already
        // running, so a nested call cannot refill the canvases being built.
        if (!_nativeLensPresentation || _nativeLayoutUpdating)
        {
            return;
        }
        _nativeLayoutUpdating = true;
        try
        {
        // Stage 1 is the range step, 2 the grid or proportional measurement, 3 the focus plane and
        // 4 the height step. Any other stage value only gets the shared right-pane controls.
        bool range = _stage == 1;
        bool grid = _stage == 2;
        bool proportional = grid && _state.Method == Mm3dWizardMethod.Proportional;
        bool plane = _stage == 3;
        bool spray = _state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray;
        bool continuous = TrialLaserType is LaserPhysicalType.Continuous or LaserPhysicalType.OptiFiber;
        // Continuous and OptiFiber lasers get a 44-unit ContinuousWave editor at top 126, so the
        // right-pane controls below it move down by 44. Spray mode adds another 44 for its step
        // and delay rows. A continuous laser in spray mode gives sprayShift 88.
        double modeTowerShift = continuous ? 44 : 0;
        double sprayShift = (spray ? 44 : 0) + modeTowerShift;
        // The return happens inside the try block, so the finally block still clears
        // _nativeLayoutUpdating.
        if (_stage == 4)
        {
            RenderNativeHeightPresentation();
            return;
        }
        RestoreNativeLensSurface();
        // Non-proportional grid is always 640 high. In other cases the height is 480, or 602 on
        // the plane stage, plus sprayShift. Range adds 52 with outer lens tools and 112 without.
        // Proportional and plane add 44. Example: plane, spray, continuous laser gives
        // 602+88+44=734. Range without outer tools and no shifts gives 480+112=592.
        SetNativeWindowHeight(
            grid && !proportional ? 640 :
            (plane ? 602 : 480) + sprayShift + (range ? _outerLensTools ? 52 : 112 : 0) + (proportional || plane ? 44 : 0),
            360);
        RefreshNativeLensHeader(range);
        Width = 940;
        // A directional plane makes the left column 1.32 star against the right column's 1 star,
        // so the left pane gets about 57% of the width after the gap.
        _nativeLensRoot.ColumnDefinitions[0].Width = plane && DirectionalPlane ? new GridLength(1.32, GridUnitType.Star) : new GridLength(500);
        Title = (plane ? T("FocusCalibrationTitle") : $"校正档: {(_state.Method == Mm3dWizardMethod.Grid ? "格点校正" : "比例校正")}") +
            (_libraryLensDisplayName is null ? "" : $" · {_libraryLensDisplayName}");
        // In barrel-grid-only mode the title is replaced, falling back to the backend lens name
        // when no library name is set.
        if (_barrelGridOnly)
        {
            Title = $"{T("BarrelGridTitle")} · {_libraryLensDisplayName ?? _backend.LensName}";
        }
        // Clearing all four canvases removes the controls placed by the previous render so they
        // can be placed again without ending up on two canvases.
        _nativeLensLeft.Children.Clear(); _nativeLensRight.Children.Clear();
        _nativeLensBottomLeft.Children.Clear(); _nativeLensBottomRight.Children.Clear();
        // Height 0 hides the bottom-left action strip on stages that have no actions for it.
        _nativeLensBottomLeft.Height = range || grid || plane ? 44 : 0;
        // Left pane height: range 348 with outer tools or 408 without, proportional 380, plane
        // 484, otherwise 480.
        _nativeLensLeft.Height = range ? (_outerLensTools ? 348 : 408) : proportional ? 380 : plane ? 484 : 480;
        // Right pane heights include sprayShift so the scroll area grows with the extra trial
        // rows.
        _nativeLensRight.Height = grid && !proportional ? 440 + sprayShift : plane ? 390 + sprayShift : 340 + sprayShift;
        if (range)
        {
            NativeLabel(_nativeLensLeft, "步骤 1:    放缩比例 (K):", 28, 37);
            NativeEditor(RangeFields, "K", _nativeLensLeft, 266, 28, 108, 34);
            NativeLabel(_nativeLensLeft, _state.Method == Mm3dWizardMethod.Grid ? "样本点数:" : "校正圈数:", 132, 91);
            NativeEditor(RangeFields, _state.Method == Mm3dWizardMethod.Grid ? "GridSize" : "RingCount", _nativeLensLeft, 266, 82, 108, 34);
            NativeLabel(_nativeLensLeft, "步骤 2:    执行试刻", 28, 151);
            NativeLabel(_nativeLensLeft, "步骤 3:    输入较短的中心线长度:", 28, 215);
            NativeEditor(RangeFields, "CenterLineMeasuredShortMm", _nativeLensLeft, 332, 206, 108, 34);
            NativeLabel(_nativeLensLeft, "毫米", 452, 215);
            NativeLabel(_nativeLensLeft, "步骤 4:", 28, 304);
            // The shared NextButton is reused here as the step-4 action and relabelled on each
            // range render.
            NativePlace(_nativeLensLeft, NextButton, 116, 294, 148, 38); NextButton.Content = "输入校正值";
            NativeAction(_nativeLensLeft, "校正聚焦轴", "NativeOpenPlane", 292, 294, 168, delegate { OpenPlane_OnClick(this, new RoutedEventArgs()); });
            // The step-5 2.5D action appears only without outer lens tools; this matches the 60
            // extra height in the range sizing above.
            if (!_outerLensTools)
            {
                NativeLabel(_nativeLensLeft, "步骤 5:", 28, 364);
                NativeAction(_nativeLensLeft, "2.5D校正", "NativeOpenHeight", 116, 354, 344, delegate { Run(OpenNativeHeightFromRange, false); });
            }
            NativeAction(_nativeLensBottomLeft, T("BarrelGridMethod"), "NativeOpenBarrelGrid", 14, 2, 280,
                delegate { Run(OpenBarrelGrid); });
        }
        else if (grid)
        {
            if (proportional)
            {
                // Proportional mode puts the diagram beside a header-less two-column table whose
                // second column takes the remaining width.
                NativePlace(_nativeLensLeft, MeasurementDiagram, 12, 62, 198, 200);
                NativePlace(_nativeLensLeft, XyGrid, 224, 12, 256, 354);
                ConfigureNativeTable(XyGrid);
                XyGrid.HeadersVisibility = DataGridHeadersVisibility.None;
                XyGrid.Columns[0].MinWidth = 100; XyGrid.Columns[0].Width = 124;
                XyGrid.Columns[1].MinWidth = 100; XyGrid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                NativePlace(_nativeLensLeft, ResetMeasurementValuesButton, 52, 304, 118, 36); ResetMeasurementValuesButton.Content = "重置";
            }
            else
            {
                NativePlace(_nativeLensLeft, MeasurementDiagram, 14, 12, 466, 200);
                NativePlace(_nativeLensLeft, XyGrid, 14, 228, 466, 246);
                ConfigureNativeTable(XyGrid);
                XyGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                // Column 0 stays narrow at 48 and every other column shares the remaining width
                // equally.
                for (int c = 0; c < XyGrid.Columns.Count; c++)
                {
                    XyGrid.Columns[c].MinWidth = c == 0 ? 48 : 108;
                    XyGrid.Columns[c].Width = c == 0 ? 48 : new DataGridLength(1, DataGridLengthUnitType.Star);
                }
                // Grid pattern options and the selected-only editor sit below the trial controls,
                // so they use sprayShift too.
                NativeAction(_nativeLensRight, "雕刻类型...", "NativeGridPatternOptions", 18, 340 + sprayShift, 154, delegate { OpenNativeGridOptions(); });
                NativeEditor(TrialFields, "Trial.SelectedOnly", _nativeLensRight, 18, 390 + sprayShift, 166, 34);
            }
            NativeAction(_nativeLensBottomLeft, "导入坐标", "NativeImportCoordinates", 14, 2, 132, delegate { Import_OnClick(this, new RoutedEventArgs()); });
            NativeAction(_nativeLensBottomLeft, "导出...", "NativeExportCoordinates", 162, 2, 132, delegate { ExportMeasurements_OnClick(this, new RoutedEventArgs()); });
        }
        else if (plane)
        {
            // The diagram uses its native style only when the plane is not directional.
            PlaneDiagram.NativeStyle = !DirectionalPlane;
            NativePlace(_nativeLensLeft, PlaneDiagram, 14, 12, 216, 224); NativePlace(_nativeLensLeft, PlaneGrid, 242, 12, 238, 224);
            ConfigureNativeTable(PlaneGrid);
            PlaneGrid.HeadersVisibility = DataGridHeadersVisibility.Column; PlaneGrid.IsReadOnly = true;
            foreach (DataGridColumn column in PlaneGrid.Columns)
            {
                column.MinWidth = 54;
            }
            PlaneGrid.Columns[0].Width = DirectionalPlane ? 48 : 82;
            PlaneGrid.Columns[1].Width = 62;
            // ^1 is the last column, which always takes the remaining width.
            PlaneGrid.Columns[^1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            // The directional layout sets fixed widths on the first three columns, so PlaneGrid
            // needs at least three columns at this point.
            if (DirectionalPlane)
            {
                PlaneGrid.Columns[0].MinWidth = 60; PlaneGrid.Columns[0].Width = 60;
                PlaneGrid.Columns[1].MinWidth = 40; PlaneGrid.Columns[1].Width = 40;
                PlaneGrid.Columns[2].MinWidth = 72; PlaneGrid.Columns[2].Width = 72;
                PlaneGrid.Columns[^1].MinWidth = 86;
            }
            NativeLabel(_nativeLensLeft, "校正圈数:", 18, 269);
            // A directional plane uses its own ring-count editor in place of the PlaneRingCount
            // field editor.
            if (DirectionalPlane) NativePlace(_nativeLensLeft, _directionalRingCountEditor, 132, 260, 104, 34);
            else NativeEditor(PlaneFields, "PlaneRingCount", _nativeLensLeft, 132, 260, 104, 34);
            NativeAction(_nativeLensLeft, "进阶...", "NativeAdvancedFocus", 320, 260, 148, delegate { Run(OpenNativeFocusAdvanced); });
            NativeLabel(_nativeLensLeft, "Z 焦距:", 18, 323);
            if (DirectionalPlane && _directionalRequestBox is not null) NativePlace(_nativeLensLeft, _directionalRequestBox, 132, 314, 142, 34);
            else NativeEditor(PlaneFields, "Trial.PlaneUniformS", _nativeLensLeft, 132, 314, 142, 34);
            NativePlace(_nativeLensLeft, ConfirmFocusButton, 300, 314, 100, 36); ConfirmFocusButton.Content = "设定";
            // The slider is taken from PlaneFields if it is still there, or else from the
            // _nativeEditors cache. Once it has been moved onto the canvas it may no longer be a
            // child of PlaneFields, and the cache lets later renders find it.
            Slider? sourceSlider = PlaneFields.Children.OfType<Slider>().FirstOrDefault() ??
                (_nativeEditors.TryGetValue("NativePlaneFocusSlider", out FrameworkElement? stored) ? stored as Slider : null);
            if (sourceSlider is not null)
            {
                _nativeEditors["NativePlaneFocusSlider"] = sourceSlider;
                NativePlace(_nativeLensLeft, sourceSlider, 18, 369, 456, 30);
            }
            NativeLabel(_nativeLensLeft, "-65535", 20, 406); NativeLabel(_nativeLensLeft, "65535", 418, 406);
            // Every plane control placed so far moves down 52. This frees the top of the pane for
            // the focus-method editor, which is placed after the loop so it is not shifted.
            // Example: PlaneDiagram moves from top 12 to 64.
            foreach (FrameworkElement child in _nativeLensLeft.Children)
            {
                Canvas.SetTop(child, Canvas.GetTop(child) + 52);
            }
            NativePlace(_nativeLensLeft, _planeFocusMethodEditor, 14, 12, 466, 34);
            NativeEditor(TrialFields, "Trial.PlaneScope", _nativeLensRight, 18, 340 + sprayShift, 166, 34);
            NativeAction(_nativeLensBottomLeft, "导出...", "NativeExportCoordinates", 14, 2, 132,
                delegate { ExportMeasurements_OnClick(this, new RoutedEventArgs()); });
            // A directional plane gets an extra focus-direction options action next to Export.
            if (DirectionalPlane)
            {
                NativeAction(_nativeLensBottomLeft, T("FocusDirectionOptions"), "NativeFocusMethodOptions",
                    162, 2, 184, delegate { Run(OpenFocusMethodOptions, false); });
            }
        }
        // The trial parameter block on the right pane is built for every stage except 4.
        NativeLabel(_nativeLensRight, "速度模式:", 18, 29); NativeEditor(TrialFields, "Trial.SpeedMode", _nativeLensRight, 136, 20, 218, 34);
        NativeLabel(_nativeLensRight, "能量:", 18, 91); NativeEditor(TrialFields, "Trial.PowerPercent", _nativeLensRight, 92, 82, 90, 34); NativeLabel(_nativeLensRight, "%", 192, 91);
        // The UV duty editor at top 126 shares the row with the continuous-wave editor and does
        // not shift, because a laser type is either UltraViolet or continuous, never both.
        if (continuous) NativeEditor(TrialFields, "Trial.ContinuousWave", _nativeLensRight, 18, 126, 184, 44);
        if (TrialLaserType == LaserPhysicalType.UltraViolet) NativeEditor(TrialFields, "Trial.UvPowerDuty", _nativeLensRight, 214, 126, 140, 34);
        if (spray)
        {
            NativeLabel(_nativeLensRight, "步长:", 18, 135 + modeTowerShift); NativeEditor(TrialFields, "Trial.SprayStepMm", _nativeLensRight, 92, 126 + modeTowerShift, 90, 34); NativeLabel(_nativeLensRight, "毫米", 192, 135 + modeTowerShift);
            NativeLabel(_nativeLensRight, "延迟:", 18, 179 + modeTowerShift); NativeEditor(TrialFields, "Trial.SprayDelayMilliseconds", _nativeLensRight, 92, 170 + modeTowerShift, 90, 34); NativeLabel(_nativeLensRight, "毫秒", 192, 179 + modeTowerShift);
        }
        else
        {
            NativeLabel(_nativeLensRight, "速度:", 18, 147 + modeTowerShift); NativeEditor(TrialFields, "Trial.MarkSpeedMmPerSecond", _nativeLensRight, 92, 138 + modeTowerShift, 90, 34); NativeLabel(_nativeLensRight, "mm/sec", 190, 147 + modeTowerShift);
        }
        // Frequency row top: 198 normally or 214 in spray mode, plus modeTowerShift. Example:
        // spray with a continuous laser gives 214+44=258.
        double rateTop = (spray ? 214 : 198) + modeTowerShift;
        NativeLabel(_nativeLensRight, "频率:", 18, rateTop + 9); NativeEditor(TrialFields, "Trial.FrequencyKhz", _nativeLensRight, 92, rateTop, 90, 34); NativeLabel(_nativeLensRight, "kHz", 192, rateTop + 9);
        // Pulse width is shown for every laser type except Fiber, with a different label for
        // continuous lasers.
        if (TrialLaserType != LaserPhysicalType.Fiber)
        {
            NativeLabel(_nativeLensRight, continuous ? "脉冲宽度:" : "触发高宽:", 250, 207 + modeTowerShift);
            NativeEditor(TrialFields, "Trial.PulseWidthUs", _nativeLensRight, 250, 236 + modeTowerShift, 76, 34);
            NativeLabel(_nativeLensRight, "μs", 337, 245 + modeTowerShift);
        }
        // The capability note is placed only when it has visible text.
        if (!string.IsNullOrWhiteSpace(TrialCapabilityText.Text))
        {
            NativePlace(_nativeLensRight, TrialCapabilityText, 18, (spray ? 258 : 244) + modeTowerShift, 214, 42);
            TrialCapabilityText.FontSize = 14;
            TrialCapabilityText.TextWrapping = TextWrapping.Wrap;
        }
        NativePlace(_nativeLensRight, MarkButton, 250, 80, 104, 42); MarkButton.Content = "试刻";
        NativePlace(_nativeLensRight, RedPreviewButton, 250, 138 + modeTowerShift, 104, 42); RedPreviewButton.Content = "预览";
        // Preview is hidden in spray mode and keeps its position for the next render.
        RedPreviewButton.Visibility = spray ? Visibility.Hidden : Visibility.Visible;
        NativePlace(_nativeLensBottomRight, StopButton, 18, 2, 154, 36); StopButton.Content = "停止";
        NativeAction(_nativeLensRight, "更多参数...", "NativeTrialParameters", 18, 288 + sprayShift, 154, delegate { OpenNativeTrialParameters(); });
        // On a directional plane the mark button becomes a single mark, and continuous and
        // full-field mark actions are added in the right column.
        if (plane && DirectionalPlane)
        {
            MarkButton.Content = T("FocusSingleMark");
            NativeAction(_nativeLensRight, T("FocusContinuousMark"), "DirectionalContinuousMark", 250,
                288 + sprayShift, 104, async delegate { await StartDirectionalContinuousAsync(true); });
            NativeAction(_nativeLensRight, T("FocusFullFieldMark"), "DirectionalFullFieldMark", 250,
                340 + sprayShift, 104, async delegate { await RunDirectionalFullFieldAsync(); });
        }
        // The reset action clears only this round's manual inputs in barrel-grid-only mode;
        // otherwise it runs the XY correction reset.
        NativeAction(_nativeLensBottomRight, _barrelGridOnly ? "重置本轮输入" : "重置 XY 校正", "NativeResetCorrection", 18, 2, 154,
            delegate { if (_barrelGridOnly) Run(ResetManualMeasurementValues); else ResetCorrection_OnClick(this, new RoutedEventArgs()); });
        // Single throws unless exactly one button has this id; the canvas was cleared earlier in
        // this render, so only the button just added matches.
        var reset = _nativeLensBottomRight.Children.OfType<Button>().Single(button =>
            AutomationProperties.GetAutomationId(button) == "NativeResetCorrection");
        reset.ToolTip = _barrelGridOnly
            ? "清空本轮测量输入，保留已接受的 XY 和聚焦轴校正。"
            : "保留现有焦点补偿；右键可重置 XY 和焦点表。";
        // The focus-table reset is offered only as a right-click menu on the full XY reset, never
        // in barrel-grid-only mode.
        if (!_barrelGridOnly)
        {
            MenuItem focusReset = new() { Header = T("ResetFocusCorrection") };
            focusReset.Click += ResetFocusCorrection_OnClick;
            reset.ContextMenu = new ContextMenu();
            reset.ContextMenu.Items.Add(focusReset);
        }
        // The range stage shows Leave in the bottom-right slot, and later stages put Return in the
        // same slot.
        if (range) { NativePlace(_nativeLensBottomRight, CloseButton, 250, 0, 104, 38); CloseButton.Content = "离开"; }
        else { NativePlace(_nativeLensBottomRight, PreviousButton, 250, 0, 104, 38); PreviousButton.Content = "返回"; }
        // Enabled states are updated only after every control for the stage is on a canvas.
        UpdateNativeLensEnabled();
        UpdateDirectionalFocusEnabled();
        ArrangeDirectionalNativePresentation();
        }
        finally
        {
            // Runs on every exit, including the stage-4 return and exceptions, so later renders
            // are not blocked.
            _nativeLayoutUpdating = false;
        }
    }
}
