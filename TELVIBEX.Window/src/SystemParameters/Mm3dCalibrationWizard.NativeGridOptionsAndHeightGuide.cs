/*
 * Builds the wizard's native-style grid options dialog and the height-calibration guide, all
 * reading and writing the shared `_state` object and handing saving and invalidation to
 * `_backend`. The grid dialog gathers grid density, interpolation and trial-pattern inputs, and on
 * confirm turns them into a trial draft plus measurement support for `_backend.SaveTrial`.
 * `RenderNativeHeightGuide` rebuilds `NativeHeightFields` from `_state`'s progress flags: mode
 * choice, reference probes, start, resume or position. `UpdateNativeHeightNavigation` runs before
 * and after each rebuild to set panel visibility and button enablement. Choosing a mode, directly
 * or through the custom dialog, resets the reference state in `ChooseNativeHeightMode`. Each
 * reference probe is confirmed by `AdvanceNativeReference`, and most actions end with `UpdateView`
 * to redraw.
 */
using TELVIBEX.Core.Laser.Calibration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfGridLength = System.Windows.GridLength;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfThickness = System.Windows.Thickness;
using WpfWindow = System.Windows.Window;

namespace TELVIBEX.Window.SystemParameters;
public partial class Mm3dCalibrationWizard : WpfWindow
{
    /// <summary>
    /// Returns the dialog without showing it. `_state` is written only by the confirm handler,
    /// which sets `DialogResult` to true only after `SaveTrial` succeeds; failures stay inside the
    /// dialog as an error line.
    /// </summary>
    internal WpfWindow CreateNativeGridOptionsWindow()
    {
        var dialog = new WpfWindow
        {
            Title = T("NativeGridOptions"),
            Width = 600d, MaxHeight = Math.Max(360d, System.Windows.SystemParameters.WorkArea.Height - 48d),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Background = SystemColors.ControlBrush, Resources = Resources,
        };
        // The height is 530 unless the work area is too small. A 1040-pixel work area gives
        // MaxHeight 992 and Height 530. A 300-pixel work area gives MaxHeight 360 and Height 360.
        dialog.Height = Math.Min(530d, dialog.MaxHeight);
        ConfigureCalibrationTypography(dialog);
        AutomationProperties.SetAutomationId(dialog, "NativeGridOptionsDialog");
        // The root grid has three rows: a star row for the scrolling options, an auto row for the
        // error text, and a fixed 46-pixel row for the buttons.
        var root = new Grid { Margin = new WpfThickness(14d) };
        root.RowDefinitions.Add(new WpfRowDefinition());
        root.RowDefinitions.Add(new WpfRowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new WpfRowDefinition { Height = new WpfGridLength(46d) });
        dialog.Content = root;
        var panel = new WpfStackPanel();
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        AutomationProperties.SetAutomationId(scroll, "NativeGridOptionsScroll");
        root.Children.Add(scroll);
        // The offered grid sizes come from a calibration domain whose field is capped at the
        // calibration span. The same array supplies both the combo labels and the value chosen at
        // confirm.
        var sizes = new Mm3dCalibrationDomain(
            Math.Min(_state.FieldMm, _state.CalibrationSpanMm), _state.K,
            _state.CalibrationSpanMm, 65536).SupportedGridSizes.ToArray();
        // If `_state.GridSize` is not in `sizes`, `IndexOf` yields -1 and nothing is selected.
        // Confirm then falls back to the first size.
        var density = new WpfComboBox
        {
            ItemsSource = sizes.Select(n => $"{n} × {n}").ToArray(),
            SelectedIndex = Array.IndexOf(sizes, _state.GridSize),
            Width = 150d, HorizontalAlignment = HorizontalAlignment.Left, Height = 34d,
        };
        AutomationProperties.SetAutomationId(density, "NativeGridDensity");
        // Each option block is wrapped in a captioned GroupBox with its own automation id and
        // appended to the scrolling panel in call order.
        void AddNativeRow(string label, string automationId, FrameworkElement content)
        {
            var group = new GroupBox { Header = label, Content = content };
            AutomationProperties.SetAutomationId(group, automationId);
            panel.Children.Add(group);
        }
        AddNativeRow("样本点数:", "NativeGridDensityGroup", density);
        var algorithm = new WpfStackPanel();
        // The three radio buttons share one GroupName, so at most one is checked. If the stored
        // interpolation matches none of them, confirm treats the result as Polynomial.
        var polynomial = new System.Windows.Controls.RadioButton { Content = T("GridPolynomial"), GroupName = "NativeGridAlgorithm",
            IsChecked = _state.Interpolation == Mm3dWizardInterpolation.Polynomial, MinHeight = 27d,
            ToolTip = T(_barrelGridOnly ? "PolynomialFocusPreserved" : "PolynomialFocusPolicy") };
        var spline = new System.Windows.Controls.RadioButton { Content = T("GridBiSpline"), GroupName = "NativeGridAlgorithm",
            IsChecked = _state.Interpolation == Mm3dWizardInterpolation.BiSpline, MinHeight = 27d };
        var linear = new System.Windows.Controls.RadioButton { Content = T("GridBiLinear"), GroupName = "NativeGridAlgorithm",
            IsChecked = _state.Interpolation == Mm3dWizardInterpolation.BiLinear, MinHeight = 27d };
        AutomationProperties.SetAutomationId(linear, "NativeGridBiLinear");
        AutomationProperties.SetAutomationId(spline, "NativeGridBiSpline");
        AutomationProperties.SetAutomationId(polynomial, "NativeGridPolynomial");
        algorithm.Children.Add(polynomial); algorithm.Children.Add(spline); algorithm.Children.Add(linear);
        AddNativeRow("选择算法:", "NativeGridAlgorithmGroup", algorithm);

        // The pattern row splits into two equal columns with a 16-pixel gap. Barrel-only mode
        // later zeroes the gap and the right column.
        var typeRow = new Grid();
        typeRow.ColumnDefinitions.Add(new WpfColumnDefinition());
        typeRow.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(16d) });
        typeRow.ColumnDefinitions.Add(new WpfColumnDefinition());
        var typeLeft = new WpfStackPanel();
        var typeRight = new WpfStackPanel();
        Grid.SetColumn(typeRight, 2);
        typeRow.Children.Add(typeLeft); typeRow.Children.Add(typeRight);
        AddNativeRow("雕刻类型:", "NativeGridPatternGroup", typeRow);
        // `names` is trimmed to `kinds.Length`, so combo index i always labels `kinds[i]`.
        // Barrel-only mode simply drops ZSteps, the last entry.
        var kinds = _barrelGridOnly
            ? new[] { Mm3dWizardPattern.Line, Mm3dWizardPattern.Point, Mm3dWizardPattern.Cross }
            : new[] { Mm3dWizardPattern.Line, Mm3dWizardPattern.Point, Mm3dWizardPattern.Cross, Mm3dWizardPattern.ZSteps };
        var names = new[] { T("NativeGridLines"), T("NativeGridPoints"), T("NativeGridCrosses"), T("NativeGridZSteps") };
        // A pattern outside `kinds`, such as Mm3dSample set by `ChooseNativeHeightMode`, selects
        // index 0, which is Line.
        var type = new WpfComboBox { ItemsSource = names.Take(kinds.Length).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(kinds, _state.Trial.Pattern)),
            Height = 34d, Margin = new WpfThickness(0d, 0d, 0d, 4d) };
        AutomationProperties.SetAutomationId(type, "NativeGridPattern");
        typeLeft.Children.Add(type);
        var number = new WpfCheckBox { Content = T("NativeOutputText"), IsChecked = _state.Trial.ShowPointNumbers,
            MinHeight = 30d, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(number, "NativeGridNumbers");
        typeLeft.Children.Add(number);
        // Maps each input box to its whole labelled row, so `Refresh` can hide rows and confirm
        // can test row visibility.
        var inputRows = new Dictionary<WpfTextBox, FrameworkElement>();
        WpfTextBox Input(WpfStackPanel target, string label, string unit, string automationId, double value)
        {
            // Values are shown with up to three decimals in the current culture. For example,
            // 2.34567 becomes "2.346" and 0.1 stays "0.1".
            var (row, box) = AddNativeInput(target, label, value.ToString("0.###", CultureInfo.CurrentCulture), automationId, unit);
            inputRows[box] = row;
            return box;
        }
        var diameter = Input(typeLeft, "直径:", "mm", "NativeGridDiameter", _state.Trial.FeatureSizeMm);
        var fill = Input(typeLeft, "填满间距:", "mm", "NativeGridFill", _state.Trial.FillSpacingMm);
        var half = Input(typeRight, "单边线数:", "条", "NativeGridHalfCount", _state.Trial.FocusHalfCount);
        var step = Input(typeRight, "Z轴单步高:", "mm", "NativeGridStep", _state.FocusSearchStepMm);
        // When the trial has no stored line spacing or height, the boxes start at 0.1 and 5.
        var spacing = Input(typeRight, "线间距:", "mm", "NativeGridSpacing", _state.Trial.GridZLineSpacingMm ?? .1d);
        var height = Input(typeRight, "线高度:", "mm", "NativeGridHeight", _state.Trial.GridZLineHeightMm ?? 5d);
        // In barrel-only mode the right column is hidden and its width and the gap are set to
        // zero, so the left column takes the whole row.
        if (_barrelGridOnly)
        {
            typeRight.Visibility = Visibility.Collapsed;
            typeRow.ColumnDefinitions[2].Width = typeRow.ColumnDefinitions[1].Width = new WpfGridLength(0d);
        }
        // The error text sits in root row 1 and stays collapsed until a confirm attempt fails.
        var error = new WpfTextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(error, "NativeGridOptionsError");
        Grid.SetRow(error, 1); root.Children.Add(error);
        var actions = new Grid { Margin = new WpfThickness(0d, 8d, 0d, 0d) };
        actions.ColumnDefinitions.Add(new WpfColumnDefinition()); actions.ColumnDefinitions.Add(new WpfColumnDefinition());
        var confirm = NativeFocusButton(T("NativeConfirm"), "NativeGridConfirm");
        confirm.Width = 104d; confirm.HorizontalAlignment = HorizontalAlignment.Left;
        var cancel = NativeFocusButton(T("NativeCancel"), "NativeGridCancel");
        cancel.Width = 104d; cancel.HorizontalAlignment = HorizontalAlignment.Right;
        // `IsCancel` lets Escape close the dialog as well as the click handler.
        cancel.IsCancel = true;
        Grid.SetColumn(cancel, 1);
        actions.Children.Add(confirm); actions.Children.Add(cancel);
        Grid.SetRow(actions, 2); root.Children.Add(actions);
        ConfigureCalibrationTextTree(root);

        // Reapplies visibility for the currently selected pattern. A selection of -1 is read as
        // the first pattern.
        void Refresh()
        {
            var selected = kinds[Math.Max(0, type.SelectedIndex)];
            foreach (var pair in inputRows)
                pair.Value.Visibility = selected == Mm3dWizardPattern.Point || pair.Key == half || pair.Key == step
                    ? Visibility.Collapsed : Visibility.Visible;
            // In barrel-only mode a Line pattern cannot carry number labels, so the checkbox is
            // disabled and a tooltip gives the reason.
            var barrelSingleLine = _barrelGridOnly && selected == Mm3dWizardPattern.Line;
            number.IsEnabled = !barrelSingleLine;
            number.ToolTip = barrelSingleLine ? "桶形畸变栅格仅使用 TELVIBEX 单线，不提供数字标记" : null;
        }
        // `Refresh` runs once immediately so the initial layout matches the preselected pattern
        // before the dialog is shown.
        type.SelectionChanged += (_, _) => Refresh(); Refresh();
        cancel.Click += (_, _) => dialog.DialogResult = false;
        confirm.Click += (_, _) => {
            // An `ArgumentException` whose message has no translation and contains the translated
            // parameter name is shown with the parameter name in front. Other exceptions show
            // their translated message. In both cases the dialog stays open.
            try
            {
                error.Visibility = Visibility.Collapsed;
                // Grid size and interpolation are written to `_state` before any text is parsed.
                // They therefore remain applied even if a later parse or `SaveTrial` throws.
                _state.GridSize = sizes[Math.Max(0, density.SelectedIndex)];
                _state.Interpolation = spline.IsChecked == true ? Mm3dWizardInterpolation.BiSpline
                    : linear.IsChecked == true ? Mm3dWizardInterpolation.BiLinear : Mm3dWizardInterpolation.Polynomial;
                var chosen = kinds[Math.Max(0, type.SelectedIndex)];
                // Hidden diameter and fill boxes are forced to "0", so the Point pattern always
                // saves zero for both.
                if (!inputRows[diameter].IsVisible) diameter.Text = "0";
                if (!inputRows[fill].IsVisible) fill.Text = "0";
                var draft = new Mm3dWizardTrialDraft
                {
                    Pattern = chosen,
                    FeatureSizeMm = NativeParseDouble(diameter.Text, nameof(diameter)),
                    FillSpacingMm = NativeParseDouble(fill.Text, nameof(fill)),
                    FocusHalfCount = inputRows[half].IsVisible ? NativeParseInt(half.Text, nameof(half)) : _state.Trial.FocusHalfCount,
                    GridZLineSpacingMm = chosen == Mm3dWizardPattern.Line ? NativeParseDouble(spacing.Text, nameof(spacing)) : null,
                    GridZLineHeightMm = chosen == Mm3dWizardPattern.Line ? NativeParseDouble(height.Text, nameof(height)) : null,
                    ShowPointNumbers = number.IsChecked == true,
                };
                // The measurement support starts from `_state`, and only `HeightCoordinateSteps`
                // is replaced. Because the step row is hidden, it keeps the current value.
                var support = new Mm3dWizardMeasurementSupport(_state)
                {
                    HeightCoordinateSteps = inputRows[step].IsVisible ? NativeParseInt(step.Text, nameof(step)) : _state.HeightCoordinateSteps,
                };
                // `UpdateView` runs only after a successful save. Setting `DialogResult` then
                // closes the modal dialog.
                _backend.SaveTrial(_state, draft, support);
                UpdateView(); dialog.DialogResult = true;
            }
            catch (ArgumentException ex) { error.Text = T(ex.Message) == ex.Message && ex.Message.Contains(T(ex.ParamName ?? "")) ? $"{ex.ParamName} {T(ex.Message)}" : T(ex.Message); error.Visibility = Visibility.Visible; }
            catch (Exception ex) { error.Text = T(ex.Message); error.Visibility = Visibility.Visible; }
        };
        return dialog;
    }

    internal Func<double, bool> ConfirmNativeHeightStart { get; set; }
    /// <summary>
    /// The native height guide is shown only at wizard stage 4 when native factory geometry is
    /// enabled.
    /// </summary>
    private bool NativeHeightVisible => _stage == 4 && _state.NativeFactoryGeometry;

    /// <summary>
    /// Sets visibility and enablement of the height guide and its buttons from `_state`. It is
    /// called both before and after each guide rebuild.
    /// </summary>
    private void UpdateNativeHeightNavigation()
    {
        NativeHeightPanel.Visibility = NativeHeightVisible ? Visibility.Visible : Visibility.Collapsed;
        // When the guide is hidden, only its panel is collapsed. The other navigation controls are
        // left as they are.
        if (!NativeHeightVisible)
            return;
        HeightPanel.Visibility = Visibility.Collapsed;
        GuideNavigationBar.Visibility = Visibility.Collapsed;
        PreviousButton.Visibility = NextButton.Visibility = AcceptButton.Visibility =
            ExportButton.Visibility = RemeasureButton.Visibility = Visibility.Collapsed;
        // While the wizard is busy, the panel stays usable only if auto-mark focus editing is
        // allowed.
        NativeHeightPanel.IsEnabled = !_busy || CanEditNativeAutoMarkFocus;
        // When a focus-apply button exists, busy mode disables every field button except that one,
        // and that one stays enabled only while focus editing is allowed.
        if (_nativeHeightFocusApply is not null && !_nativeLensPresentation)
            foreach (var button in HeightControls(NativeHeightFields).OfType<WpfButton>())
                button.IsEnabled = !_busy || (CanEditNativeAutoMarkFocus && button == _nativeHeightFocusApply);
        // Marking is allowed in three phases: Z0 before the reference is measured, Zmin after it
        // is measured but before any layers exist, and an unfinished layer sequence that the user
        // has acknowledged.
        var needsZ0 = _state.NativeHeightSequence && !_state.HeightReferenceMeasured;
        var needsZmin = _state.NativeHeightSequence && _state.HeightReferenceMeasured && _state.HeightRows.Count == 0;
        var needsLayers = _state.HeightRows.Count > 0 && _state.HeightSubstep != Mm3dWizardHeightSubstep.Complete &&
            _state.NativeHeightStartAcknowledged;
        var ready = needsZ0 || needsZmin || needsLayers;
        // The `&=` assignments can only disable these buttons. A button disabled elsewhere stays
        // disabled even when `ready` is true.
        MarkButton.IsEnabled &= ready;
        RedPreviewButton.IsEnabled &= ready;
        RebuildTrialButton.IsEnabled &= ready;
        // The Mark button label takes the second marker only in the XyScale substep of the layer
        // phase.
        MarkButton.Content = string.Format(CultureInfo.CurrentCulture, T("NativeMarkObject"), needsLayers && _state.HeightSubstep ==
            Mm3dWizardHeightSubstep.XyScale ? "__Mark2" : "__Mark1");
    }

    /// <summary>
    /// Rebuilds the guide's field area for the current phase. It returns early when the guide is
    /// not shown.
    /// </summary>
    private void RenderNativeHeightGuide()
    {
        UpdateNativeHeightNavigation();
        if (!NativeHeightVisible)
            return;
        // `_nativeRendering` is true only while fields are rebuilt. The finally block clears it
        // and refreshes navigation so enablement reflects the newly created controls, such as a
        // new focus-apply button.
        _nativeRendering = true;
        try
        {
            // These references are cleared first so navigation never points at buttons from the
            // previous render.
            _nativeHeightFocusEditor = null;
            _nativeHeightFocusApply = null;
        NativeHeightFields.Children.Clear();
        StageTitle.Text = T("HeightAdjustment");

        if (!_nativeLensPresentation)
        {
            NativeHeightFields.Children.Add(CreateHeightSampleButton());
        }
        // Before a sequence exists, only the mode buttons are offered. The custom mode opens its
        // own dialog instead of choosing a mode directly.
        if (!_state.NativeHeightSequence)
        {
            NativeHeading(T("NativeChooseMode"));
            (Mm3dWizardHeightMode Mode, string Label)[] choices =
            [
                (Mm3dWizardHeightMode.LargeField, "NativeLarge"),
                (Mm3dWizardHeightMode.NonLargeField, "NativeNonLarge"),
                (Mm3dWizardHeightMode.CustomNatural, "NativeCustom")
            ];
            foreach (var choice in choices)
                NativeButton(T(choice.Label), "NativeMode_" + choice.Mode, () => {
                    if (choice.Mode == Mm3dWizardHeightMode.CustomNatural)
                    {
                        // The nature dialog is modal and owned by this window. It chooses the mode
                        // itself when confirmed.
                        var nature = CreateNativeNatureDialog();
                        nature.Owner = this;
                        nature.ShowDialog();
                        return;
                    }
                    ChooseNativeHeightMode(choice.Mode);
                });
            // Returning here still runs the finally block, but it skips the auto-mark button
            // below.
            return;
        }
        // Phase order: reference probes, then the start step, then a resume prompt for layers not
        // yet acknowledged, then position guidance.
        if (!_state.HeightReferenceMeasured)
            RenderNativeReference();
        else if (_state.HeightRows.Count == 0)
            RenderNativeStart();
        else if (!_state.NativeHeightStartAcknowledged)
        {
            NativeHeading(T("NativeResumePosition"));
            // `CurrentHeightLayerIndex` must index an existing row here. The row count is already
            // known to be non-zero.
            NativeNote(string.Format(CultureInfo.CurrentCulture, T("NativePosition"),
                _state.HeightRows[_state.CurrentHeightLayerIndex].TargetZ));
            // Restart discards every layer row and invalidates from the height stage onward, which
            // leads back to the start step.
            NativeButton(T("NativeRestart"), "NativeRestart", () => { _state.HeightRows.Clear(); _backend.InvalidateFrom(Mm3dWizardStage.Height, _state); UpdateView(); });
        }
        else
            RenderNativePosition();
        } finally { _nativeRendering = false; UpdateNativeHeightNavigation(); }
        // Auto marking is offered while no layers exist or the layer sequence is unfinished.
        if (_state.NativeHeightSequence && (_state.HeightRows.Count == 0 || _state.HeightSubstep != Mm3dWizardHeightSubstep.Complete))
            NativeButton("自动雕刻", "NativeAutoMark", OpenNativeAutoMarkSettings);
    }


    /// <summary>
    /// Starts or restarts the native height sequence in the given mode and resets every reference
    /// and layer field before redrawing.
    /// </summary>
    internal void ChooseNativeHeightMode(Mm3dWizardHeightMode mode)
    {
        _state.NativeHeightSequence = true;
        _state.HeightMode = mode;
        // The backend sees the new mode. The assignments that follow override any of these fields
        // it may have set.
        _backend.SelectNativeHeightMode(_state);
        _state.EnableHeight = true;
        _state.HeightReferenceUsesDistance = true;
        _state.HeightReferenceMeasured = false; _state.HeightReferenceCaptured = 0;
        _state.HeightReferenceProbe = Mm3dWizardHeightReferenceProbe.Nature;
        _state.HeightReferencePositionConfirmed = false;
        _state.NativeHeightStartAcknowledged = false; _state.HeightRows.Clear();
        _state.NativeHeightStartZ = 0d;
        _state.ZStepMm = 1d;
        _nativeStartPositionDraft = _nativeDescentDraft = null;
        // The trial pattern becomes Mm3dSample. The grid options dialog does not list it and shows
        // Line instead.
        _state.Trial.Pattern = Mm3dWizardPattern.Mm3dSample;
        _state.UseExistingHeightBaseline = true;
        // The reference distance starts at the working distance, or at 244 when the working
        // distance is not positive.
        _state.HeightReferenceDistanceMm = _state.WorkingDistanceMm > 0d ? _state.WorkingDistanceMm : 244d;
        _nativeReferenceEdited = false;
        _nativeReferenceDraftText = null;
        _nativeReferenceDraftState = null;
        ResetNativeDrafts();
        // Later stages are invalidated before `UpdateView` so the redraw shows the reset state.
        _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
        UpdateView();
    }

    /// <summary>
    /// Builds the small custom-mode dialog that asks for a whole-number neutral position. It
    /// returns the dialog unshown.
    /// </summary>
    internal WpfWindow CreateNativeNatureDialog()
    {
        var content = new StackPanel { Margin = new WpfThickness(18d) };
        var setting = new WpfWindow
        {
            Title = T("NativeCustom"), Width = 320d, Height = 180d,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = SystemColors.ControlBrush, Resources = Resources, Content = content,
        };
            ConfigureCalibrationTypography(setting);
            AutomationProperties.SetAutomationId(setting, "NativeNatureDialog");
            var row = new Grid { Margin = new WpfThickness(0d, 0d, 0d, 16d) };
            row.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(88) });
            row.ColumnDefinitions.Add(new WpfColumnDefinition());
            row.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new WpfGridLength(44) });
            row.Children.Add(new WpfTextBlock { Text = "中立位置:", VerticalAlignment = VerticalAlignment.Center });
            var input = new WpfTextBox
            {
                Text = _state.CustomNaturePosition.ToString(CultureInfo.CurrentCulture)
            };
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            var unit = new WpfTextBlock
            {
                Text = "像素", Margin = new WpfThickness(8d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(unit, 2);
            row.Children.Add(unit);
            content.Children.Add(row);
            AutomationProperties.SetAutomationId(input, "NativeNatureValue");
            // `IsDefault` lets Enter trigger confirm.
            var confirm = new Button { Content = T("NativeConfirm"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90d };
            AutomationProperties.SetAutomationId(confirm, "NativeNatureConfirm");
            content.Children.Add(confirm);
            confirm.Height = 36d;
            ConfigureCalibrationTextTree(content);
        confirm.Click += (_, _) =>
        {
            // Only integers in the current culture between -32768 and 32767, the 16-bit signed
            // range, are accepted. Invalid input turns the border red and keeps the dialog open.
            if (!int.TryParse(input.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) || value is < -32768 or > 32767)
            { input.BorderBrush = Brushes.IndianRed; return; }
            try
            {
                // The position is stored before `ChooseNativeHeightMode` runs. If that throws, the
                // error is shown, the stored position remains, and the dialog stays open.
                _state.CustomNaturePosition = value;
                ChooseNativeHeightMode(Mm3dWizardHeightMode.CustomNatural);
                setting.Close();
            }
            catch (Exception ex) { ShowError(ex); }
        };
        return setting;
    }

    /// <summary>
    /// Renders one reference probe (Z0, Zmin or Zmax): a focus distance box with previous and next
    /// buttons.
    /// </summary>
    private void RenderNativeReference()
    {
        var probe = _state.HeightReferenceProbe;
        var title = probe == Mm3dWizardHeightReferenceProbe.Nature ? "Z0" : probe == Mm3dWizardHeightReferenceProbe.Minimum ? "Zmin" : "Zmax";
        // The step suffix is the probe's integer value plus one.
        NativeHeading($"{T("NativeStep")} 1-{(int)probe + 1} · {title}");
        NativeNote(T("NativeFindFocus"));
        NativeButton(T("NativeZControl"), "NativeZControl", OpenNativeZControl);
        // The `??` binds after the subtraction, so a stored distance wins. With no stored
        // distance, a working distance of 250 and `ZMinMm` of 5, the Minimum target is 245.
        var target = _state.HeightReferenceDistanceMm ?? _state.WorkingDistanceMm -
            (probe == Mm3dWizardHeightReferenceProbe.Minimum ? _state.ZMinMm : probe == Mm3dWizardHeightReferenceProbe.Maximum ? _state.ZMaxMm : 0d);
        // Unsaved draft text is reused only if it was typed for this same state object and probe.
        // Otherwise the computed target is shown.
        var text = _nativeReferenceEdited && ReferenceEquals(_nativeReferenceDraftState, _state) &&
            _nativeReferenceEditedProbe == probe
            ? _nativeReferenceDraftText : target.ToString("0.###", CultureInfo.CurrentCulture);
        // Writing the parsed text back on every render keeps the stored distance in step with what
        // the box displays.
        _state.HeightReferenceDistanceMm = NativeTryNumber(text);
        // Each edit clears the position confirmation, records the draft for this probe and
        // invalidates the trial.
        NativeInput(T("NativeFocusDistance"), text, "NativeReferenceDistance", value =>
        { _state.HeightReferenceDistanceMm = NativeTryNumber(value);
            _state.HeightReferencePositionConfirmed = false;
            _nativeReferenceEdited = true;
            _nativeReferenceEditedProbe = probe;
            _nativeReferenceDraftText = value;
            _nativeReferenceDraftState = _state;
            InvalidateTrial();
        });
        var actions = NativeActions();
        // Stepping back from Zmin or Zmax clears the distance so the earlier probe recomputes its
        // target. From Z0, Previous leaves the sequence and returns to mode choice.
        if (probe != Mm3dWizardHeightReferenceProbe.Nature)
            NativeButton(T("NativePrevious"), "NativeReferencePrevious", () =>
            {
                _state.HeightReferenceProbe = probe - 1; _state.HeightReferenceDistanceMm = null; UpdateView();
            }, actions);
        else NativeButton(T("NativePrevious"), "NativeModePrevious", () => { _state.NativeHeightSequence = false; UpdateView(); }, actions);
        NativeButton(T("NativeNext"), "NativeReferenceNext", AdvanceNativeReference, actions);
    }

    /// <summary>
    /// Confirms the current probe, captures it and lets the backend accept it. Then it drops the
    /// draft and redraws.
    /// </summary>
    internal void AdvanceNativeReference()
    {
        // A custom neutral position outside the 16-bit signed range is rejected before anything is
        // captured.
        if (_state.HeightMode == Mm3dWizardHeightMode.CustomNatural && _state.CustomNaturePosition is < -32768 or > 32767)
            throw new InvalidOperationException(T("ValidationError"));
        // Records whether the Z0 probe is being confirmed, read before the capture call.
        var natural = _state.HeightReferenceProbe == Mm3dWizardHeightReferenceProbe.Nature;
        _state.HeightReferencePositionConfirmed = true;
        // The confirmation flag is set only for the capture call and is always cleared afterwards,
        // even if the capture throws.
        try { Mm3dHeightGuide.CaptureReference( _state); } finally { _state.HeightReferencePositionConfirmed = false; }
        _backend.AcceptNativeHeightReference(_state, natural);
        _nativeReferenceEdited = false;
        _nativeReferenceDraftText = null;
        _nativeReferenceDraftState = null;
        _backend.InvalidateFrom(Mm3dWizardStage.Height, _state);
        UpdateView();
    }

    /// <summary>
    /// On leaving the guide, advances automatically only when a valid, positive, finite draft
    /// distance was typed for the current probe and the reference is not yet measured.
    /// </summary>
    private void AcceptEditedNativeReferenceOnExit()
    {
        if (!NativeHeightVisible || !_state.NativeHeightSequence || _state.HeightReferenceMeasured ||
            !_nativeReferenceEdited || !ReferenceEquals(_nativeReferenceDraftState, _state) ||
            _nativeReferenceEditedProbe != _state.HeightReferenceProbe ||
            _state.HeightReferenceDistanceMm is not { } parsed || !double.IsFinite(parsed) || parsed <= 0d)
            return;
        // Zmin and Zmax advance only once bit 0 of the captured mask is set.
        // `ChooseNativeHeightMode` resets the mask to 0.
        if (_state.HeightReferenceProbe != Mm3dWizardHeightReferenceProbe.Nature &&
            (_state.HeightReferenceCaptured & 1) == 0)
            return;
        // A Minimum draft must exceed the working distance. With a working distance of 244, 250
        // advances and 240 does not.
        if (_state.HeightReferenceProbe == Mm3dWizardHeightReferenceProbe.Minimum && parsed <= _state.WorkingDistanceMm)
            return;
        // A Maximum draft must be below the working distance, and it never advances automatically
        // in custom neutral mode.
        if (_state.HeightReferenceProbe == Mm3dWizardHeightReferenceProbe.Maximum &&
            (_state.HeightMode == Mm3dWizardHeightMode.CustomNatural || parsed >= _state.WorkingDistanceMm))
            return;
        AdvanceNativeReference();
    }
}
