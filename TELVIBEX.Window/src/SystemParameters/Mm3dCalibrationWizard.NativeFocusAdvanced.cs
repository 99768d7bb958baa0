/*
 * Builds, in code, the dialogs for the wizard's focus-axis step: an advanced settings form and a
 * factor calculator that the form can open. The settings form fills ten text boxes from _state.
 * Apply or the 2.5D button parses the boxes into one Mm3dFocusConfigValues, hands it to _backend,
 * refreshes the wizard and closes; a Closed handler then opens the height stage if the 2.5D path
 * was taken. The calculator turns Zmax, W1 and W2 into ((W2/W1)−1)/Zmax, rounded to six decimals,
 * and writes the result back into the form's XZFactor or YZFactor box through callbacks. Shared
 * helpers build the text boxes and buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    /// <summary>
    /// Returns the dialog without showing it. The inputs dictionary, the openHeight flag and the
    /// status line live in locals captured by the local functions and lambdas, so each call gets
    /// its own independent set.
    /// </summary>
    internal System.Windows.Window CreateNativeFocusAdvanced()
    {
        var dialog = new System.Windows.Window
        {
            Title = T("NativeAdvanced"),
            Width = 560,
            Height = 490,
            MaxHeight = Math.Max(360, System.Windows.SystemParameters.WorkArea.Height - 48),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = SystemColors.ControlBrush,
            Resources = Resources
        };
        dialog.Height = Math.Min(dialog.Height, dialog.MaxHeight);
        ConfigureCalibrationTypography(dialog);
        AutomationProperties.SetAutomationId(dialog, "NativeFocusAdvanced");
        // The first row is star-sized and holds the scrolling field table. The three auto rows
        // below it hold the hint, the status text and the buttons, in that order.
        var root = new Grid { Margin = new Thickness(14) };
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dialog.Content = root;

        // A fixed 334-px label column sits beside an input column that takes the rest. Row 0 is
        // the 30-px header, and the loop appends one 30-px row per field.
        var panel = new Grid { Background = System.Windows.Media.Brushes.White };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(334) });
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(157, 183, 207)),
            BorderBrush = System.Windows.Media.Brushes.DarkGray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = "聚焦轴设定",
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        Grid.SetColumnSpan(header, 2);
        panel.Children.Add(header);

        // The table scrolls only vertically: a 30-px header plus ten 30-px rows is 330 px. If
        // MaxHeight shrinks the dialog, the table scrolls instead of being clipped.
        var fieldViewer = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BorderBrush = System.Windows.Media.Brushes.DarkGray,
            BorderThickness = new Thickness(1)
        };
        root.Children.Add(fieldViewer);

        // Keyed by field Id. The local functions below look boxes up by these same strings, so an
        // Id in fields must match the string used when reading it. A duplicate Id would make Add
        // throw.
        var inputs = new Dictionary<string, TextBox>();
        // LargeField shows -32768, NonLargeField shows 0, and any other mode shows the stored
        // custom value.
        var naturePosition = _state.HeightMode == Mm3dWizardHeightMode.LargeField
            ? -32768
            : _state.HeightMode == Mm3dWizardHeightMode.NonLargeField
                ? 0
                : _state.CustomNaturePosition;
        // A null Value leaves the box empty. WorkingDistance shows 244 when the stored value is
        // zero or negative.
        var fields = new (string Id, string Label, double? Value)[]
        {
            ("WorkingDistance", "焦距高度 (WorkingDistance) [毫米]",
                _state.WorkingDistanceMm > 0 ? _state.WorkingDistanceMm : 244),
            ("SMin", "Smin [像素]", _state.SMin),
            ("SMax", "Smax [像素]", _state.SMax),
            ("ZMin", "最低工作高度 (Zmin) [毫米]", _state.ZMinMm),
            ("ZMax", "最高工作高度 (Zmax) [毫米]", _state.ZMaxMm),
            ("XZFactor", "XZFactor", _state.XZFactor),
            ("YZFactor", "YZFactor", _state.YZFactor),
            ("FocusJumpSpeedMmPerSecond", "位移速度 (JumpSpeed) [毫米/秒]", _state.FocusJumpSpeedMmPerSecond),
            ("FocusJumpDelayMilliseconds", "位移延迟 (JumpDelay) [毫秒]", _state.FocusJumpDelayMilliseconds),
            ("NaturePosition", T("NaturePosition"), naturePosition)
        };
        foreach (var regular in fields)
        {
            // The count is read before the row is added, so the first field lands in row 1 under
            // the header and the nth field in row n.
            var row = panel.RowDefinitions.Count;
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            var label = new TextBlock
            {
                Text = regular.Label,
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 3, 0)
            };
            // Values are formatted with the current culture, so the parsers must read the same
            // culture's decimal separator. Under a comma-decimal culture, 0.5 appears as "0,5".
            var input = NativeFocusTextBox(
                regular.Value?.ToString("G", CultureInfo.CurrentCulture) ?? "");
            input.BorderThickness = new Thickness(0);
            input.Padding = new Thickness(3, 0, 2, 0);
            // Only the two FocusJump fields get this tooltip; they are the ones read through
            // OptionalInputDouble, where blank means unset.
            if (regular.Id.StartsWith("FocusJump", StringComparison.Ordinal))
            {
                input.ToolTip = "留空表示未设置，沿用现有聚焦轴位移参数。";
            }
            // The automation id is the field Id with a prefix, for example
            // NativeFocusSetting_SMin.
            AutomationProperties.SetAutomationId(input, "NativeFocusSetting_" + regular.Id);
            AutomationProperties.SetName(input, regular.Label);
            inputs.Add(regular.Id, input);
            // The label cell draws right and bottom borders and the input cell draws only a bottom
            // border, so together they form table grid lines.
            var labelBorder = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.DarkGray,
                BorderThickness = new Thickness(0, 0, 1, 1),
                Child = label
            };
            var inputBorder = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.DarkGray,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = input
            };
            Grid.SetRow(labelBorder, row);
            Grid.SetRow(inputBorder, row);
            Grid.SetColumn(inputBorder, 1);
            panel.Children.Add(labelBorder);
            panel.Children.Add(inputBorder);
        }

        // Stays collapsed until a button action throws; the click handler then fills and shows it.
        var status = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 4, 0, 4),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(status, "NativeFocusAdvancedStatus");
        var hint = new TextBlock
        {
            Text = "平面聚焦试刻会先切换聚焦位置，再等待设定的延时。",
            FontSize = 14,
            Foreground = System.Windows.Media.Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetAutomationId(hint, "NativeFocusMotionSupportInfo");
        Grid.SetRow(hint, 1);
        root.Children.Add(hint);
        Grid.SetRow(status, 2);
        root.Children.Add(status);

        var buttons = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(buttons, 3);
        root.Children.Add(buttons);
        // Set only by ApplyFocusSettings after the backend call succeeds, and read only by the
        // Closed handler.
        var openHeight = false;
        // Buttons line up left to right, one column each.
        void AddNativeButton(string text, string id, Action action)
        {
            var button = NativeFocusButton(text, id);
            // The first button gets no left margin and each later one an 8-px gap. The column
            // index is read before the column is added, so buttons take columns 0, 1, 2, 3.
            button.Margin = new Thickness(buttons.ColumnDefinitions.Count == 0 ? 0 : 8, 0, 0, 0);
            Grid.SetColumn(button, buttons.ColumnDefinitions.Count);
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.Children.Add(button);
            // Any exception from an action, whether a parse failure or a backend error, is shown
            // in the status line. The dialog stays open, because closing is the last step of
            // ApplyFocusSettings.
            button.Click += (_, _) =>
            {
                try { action(); }
                catch (Exception ex)
                {
                    status.Text = Mm3dCalibrationErrorText.Format(ex);
                    status.Visibility = Visibility.Visible;
                }
            };
        }
        // The dictionary indexer throws KeyNotFoundException for an id that is not in fields.
        int InputInt(string id) => NativeParseInt(inputs[id].Text, id);
        double InputDouble(string id) => NativeParseDouble(inputs[id].Text, id);
        // An empty jump field stays unset.
        double? OptionalInputDouble(string id) => string.IsNullOrWhiteSpace(inputs[id].Text) ? null : NativeParseDouble(inputs[id].Text, id);
        // Every box is parsed before the backend is called, so one bad entry throws before
        // anything is applied. openHeight is assigned only after the backend returns, so a failed
        // apply never opens the height stage.
        void ApplyFocusSettings(bool height)
        {
            // The constructor arguments are positional: SMin, SMax, ZMin, ZMax, XZFactor,
            // YZFactor, NaturePosition, WorkingDistance. Reordering them would assign values to
            // the wrong settings without any error.
            var values = new TELVIBEX.Core.Laser.Calibration.Mm3dFocusConfigValues(
                InputInt("SMin"), InputInt("SMax"), InputDouble("ZMin"), InputDouble("ZMax"), InputDouble("XZFactor"), InputDouble("YZFactor"),
                InputInt("NaturePosition"), InputDouble("WorkingDistance"))
            {
                FocusJumpSpeedMmPerSecond = OptionalInputDouble("FocusJumpSpeedMmPerSecond"),
                FocusJumpDelayMilliseconds = OptionalInputDouble("FocusJumpDelayMilliseconds")
            };
            _backend.ApplyNativeFocusSettings(values, _state);
            openHeight = height;
            // Rebuilds and refreshes the wizard after the backend has applied the values, so it
            // shows the new state.
            BuildFields();
            UpdateView();
            // Setting DialogResult closes a window shown with ShowDialog. When the dialog is not
            // visible, Close is used instead.
            if (dialog.IsVisible) dialog.DialogResult = true;
            else dialog.Close();
        }
        void NativeApply() => ApplyFocusSettings(false);
        void NativeOpenHeightWorkbench() => ApplyFocusSettings(true);
        // The calculator is given this dialog as its owner. ShowDialog blocks until the calculator
        // closes, and it may have written the factor boxes by then.
        void NativeOpenFactorCalculator()
        {
            // The factors computed there are written into this dialog's factor fields.
            var calculator = CreateNativeFactorCalculator(dialog,
                x => inputs["XZFactor"].Text = x.ToString("G", CultureInfo.CurrentCulture),
                y => inputs["YZFactor"].Text = y.ToString("G", CultureInfo.CurrentCulture));
            calculator.ShowDialog();
        }
        AddNativeButton("2.5D校正", "NativeAdvancedHeight", NativeOpenHeightWorkbench);
        AddNativeButton("Factor计算", "NativeFactorCalculator", NativeOpenFactorCalculator);
        AddNativeButton(T("NativeApply"), "NativeAdvancedApply", NativeApply);
        // Cancel leaves openHeight false, so the Closed handler does nothing.
        AddNativeButton(T("Cancel"), "NativeAdvancedCancel", () => dialog.DialogResult = false);
        // Closing this dialog after the 2.5D button opens the height stage, as the plane stage's own
        // height action does.
        void OnClosed(EventArgs e)
        {
            // Calls the wizard's own height handler with the wizard as sender.
            if (openHeight) OpenHeight_OnClick(this, new RoutedEventArgs());
        }
        // Runs on every close, including the title-bar close button, but only the 2.5D path leaves
        // openHeight true.
        dialog.Closed += (_, _) => OnClosed(EventArgs.Empty);
        return dialog;
    }

    /// <summary>
    /// Rejects any non-finite input, a zero zMax and a zero or negative width; a negative zMax is
    /// accepted. Example: zMax 5, w1 5, w2 5.5 gives (1.1 − 1) / 5, about 0.020000000000000018 in
    /// floating point, which the final step rounds to 0.02.
    /// </summary>
    internal static double CalculateNativeFactor(
        double zMax, double w1, double w2)
    {
        if (!double.IsFinite(zMax) || zMax == 0 ||
            !double.IsFinite(w1) || w1 <= 0 ||
            !double.IsFinite(w2) || w2 <= 0)
        {
            throw new InvalidOperationException(T("NativeFactorInvalid"));
        }
        // The inputs can be finite while the quotient is not, for example with a tiny zMax and a
        // large width ratio, so the result is checked again.
        var factor = (w2 / w1 - 1) / zMax;
        if (!double.IsFinite(factor))
        {
            throw new InvalidOperationException(T("NativeFactorInvalid"));
        }
        // Formatting with F6 and parsing back, both with the invariant culture, rounds to six
        // decimals. Using the same culture both ways keeps the decimal separator consistent.
        return double.Parse(factor.ToString("F6", CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    internal System.Windows.Window CreateNativeFactorCalculator(
        System.Windows.Window? owner,
        Action<double> setX,
        Action<double> setY)
    {
        // Holds the last successful calculation. The two Set buttons are enabled only while it has
        // a value.
        double? result = null;
        var dialog = new System.Windows.Window
        {
            Title = T("NativeFactorCalculator"),
            Width = 620,
            Height = 420,
            MaxHeight = Math.Max(360, System.Windows.SystemParameters.WorkArea.Height - 48),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = SystemColors.ControlBrush,
            Resources = Resources
        };
        dialog.Height = Math.Min(dialog.Height, dialog.MaxHeight);
        // WPF throws if Owner is set to a window that has not been shown, so the owner is attached
        // only when it is visible.
        if (owner?.IsVisible == true)
        {
            dialog.Owner = owner;
        }
        ConfigureCalibrationTypography(dialog);
        AutomationProperties.SetAutomationId(dialog, "NativeFactorCalculatorDialog");
        var root = new Grid { Margin = new Thickness(14) };
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row holds the scrolling body, the auto row the error text, and the 46-px row
        // the Set buttons.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
        dialog.Content = root;

        var body = new Grid();
        // A 300-px diagram column, a 16-px gap, then the input panel in the remaining width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var viewer = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        AutomationProperties.SetAutomationId(viewer, "NativeFactorScroll");
        root.Children.Add(viewer);

        var diagram = new Mm3dFactorMeasurementDiagram
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        body.Children.Add(diagram);
        var panel = new Grid();
        Grid.SetColumn(panel, 2);
        body.Children.Add(panel);
        // Three input rows of 36 px, the Calculate button (44), the divider (20), the formula (56)
        // and the result box (40).
        var measurementRows = new[] { 36d, 36d, 36d, 44d, 20d, 56d, 40d };
        foreach (var height in measurementRows)
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
        }
        // Filled in the order Zmax, W1, W2. The Calculate handler reads indexes 0, 1 and 2, which
        // matches CalculateNativeFactor's (zMax, w1, w2) order. The row index is the count before
        // Add, so the rows are 0, 1 and 2.
        var inputs = new List<TextBox>();
        foreach (var regular in new[] { "Zmax", "W1", "W2" })
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            Grid.SetRow(row, inputs.Count);
            panel.Children.Add(row);
            var label = new TextBlock
            {
                Text = regular + ":",
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.Black,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // With every box at its default 5.000, W2/W1 is 1 and the factor comes out 0.
            var input = NativeFocusTextBox("5.000");
            input.Height = 30;
            input.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(input, "NativeFactor_" + regular);
            AutomationProperties.SetName(input, regular + " (mm)");
            // The default branch supplies the Zmax tooltip.
            input.ToolTip = regular switch
            {
                "W1" => "Zmax 平面的实测宽度",
                "W2" => "Z0 平面的实测宽度",
                _ => "Zmax 与 Z0 的高度差（毫米）"
            };
            var unit = new TextBlock
            {
                Text = "毫米",
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.Black,
                Margin = new Thickness(3, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(input, 1);
            Grid.SetColumn(unit, 2);
            row.Children.Add(label);
            row.Children.Add(input);
            row.Children.Add(unit);
            inputs.Add(input);
        }
        var calculate = NativeFocusButton(T("NativeCalculate"), "NativeFactorCalculate");
        calculate.Width = 100;
        calculate.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        calculate.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetRow(calculate, 3);
        panel.Children.Add(calculate);
        var divider = new Border
        {
            Height = 1,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(0, 1, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetRow(divider, 4);
        panel.Children.Add(divider);
        var resultGrid = new Grid();
        resultGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resultGrid.ColumnDefinitions.Add(new ColumnDefinition());
        resultGrid.Children.Add(new TextBlock
        {
            Text = "Factor =",
            FontSize = 15,
            Foreground = System.Windows.Media.Brushes.Black,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        var fraction = new Grid();
        fraction.RowDefinitions.Add(new RowDefinition());
        fraction.RowDefinitions.Add(new RowDefinition());
        var numerator = new Border
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new TextBlock
            {
                Text = "(W2 / W1) − 1",
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            }
        };
        var denominator = new TextBlock
        {
            Text = "Zmax",
            FontSize = 15,
            Foreground = System.Windows.Media.Brushes.Black,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        Grid.SetRow(denominator, 1);
        fraction.Children.Add(numerator);
        fraction.Children.Add(denominator);
        Grid.SetColumn(fraction, 1);
        resultGrid.Children.Add(fraction);
        // The formula is drawn as a visual fraction in two pieces, so its automation name spells
        // it out as one string.
        AutomationProperties.SetName(resultGrid, "Factor = ((W2 / W1) - 1) / Zmax");
        Grid.SetRow(resultGrid, 5);
        panel.Children.Add(resultGrid);
        var outputGrid = new Grid();
        outputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        outputGrid.ColumnDefinitions.Add(new ColumnDefinition());
        outputGrid.Children.Add(new TextBlock
        {
            Text = "=",
            FontSize = 15,
            Foreground = System.Windows.Media.Brushes.Black,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        // Read-only and given the control background so it reads as output; only a successful
        // calculation fills it.
        var output = NativeFocusTextBox("");
        output.IsReadOnly = true;
        output.Background = SystemColors.ControlBrush;
        output.Height = 30;
        output.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(output, "NativeFactorResult");
        Grid.SetColumn(output, 1);
        outputGrid.Children.Add(output);
        Grid.SetRow(outputGrid, 6);
        panel.Children.Add(outputGrid);
        // The left margin is 316 = 300 + 16, the widths of the diagram and gap columns, so the
        // buttons line up under the input panel.
        var buttonRow = new Grid { Margin = new Thickness(316, 0, 0, 0) };
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition());
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition());
        var setFactorX = NativeFocusButton(T("NativeFactorSetX"), "NativeFactorSetX");
        var setFactorY = NativeFocusButton(T("NativeFactorSetY"), "NativeFactorSetY");
        setFactorX.Margin = new Thickness(0, 0, 3, 0);
        setFactorY.Margin = new Thickness(3, 0, 0, 0);
        setFactorX.FontSize = setFactorY.FontSize = 15;
        // Both buttons start disabled until a calculation succeeds.
        setFactorX.IsEnabled = setFactorY.IsEnabled = false;
        setFactorX.VerticalAlignment = setFactorY.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        Grid.SetColumn(setFactorY, 1);
        buttonRow.Children.Add(setFactorX);
        buttonRow.Children.Add(setFactorY);
        Grid.SetRow(buttonRow, 2);
        root.Children.Add(buttonRow);
        var error = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(error, "NativeFactorError");
        Grid.SetRow(error, 1);
        root.Children.Add(error);
        // On success the output uses six decimals in the current culture and both buttons are
        // enabled. Any exception clears result and output, disables the buttons and shows the
        // message.
        calculate.Click += (_, _) =>
        {
            try
            {
                result = CalculateNativeFactor(
                    NativeNumber(inputs[0].Text),
                    NativeNumber(inputs[1].Text),
                    NativeNumber(inputs[2].Text));
                output.Text = result.Value.ToString("F6", CultureInfo.CurrentCulture);
                setFactorX.IsEnabled = setFactorY.IsEnabled = true;
                error.Text = "";
                error.Visibility = Visibility.Collapsed;
            }
            catch (Exception exception)
            {
                result = null;
                output.Clear();
                setFactorX.IsEnabled = setFactorY.IsEnabled = false;
                error.Text = Mm3dCalibrationErrorText.Format(exception);
                error.Visibility = Visibility.Visible;
            }
        };
        // After the value is handed over, result is cleared and both buttons are disabled. Writing
        // the same value to the Y factor as well takes another Calculate.
        setFactorX.Click += (_, _) =>
        {
            if (result.HasValue)
            {
                setX(result.Value);
            }
            result = null;
            setFactorX.IsEnabled = setFactorY.IsEnabled = false;
        };
        setFactorY.Click += (_, _) =>
        {
            if (result.HasValue)
            {
                setY(result.Value);
            }
            result = null;
            setFactorX.IsEnabled = setFactorY.IsEnabled = false;
        };
        return dialog;
    }

    /// <summary>
    /// An explicit empty Style stops the TextBox from picking up an implicit style from the shared
    /// resources, so only the properties set here shape it.
    /// </summary>
    private static TextBox NativeFocusTextBox(string text)
    {
        var input = new TextBox
        {
            Text = text,
            Style = new Style(typeof(TextBox)),
            FontFamily = NativeNumericFont,
            FontSize = 15,
            Foreground = System.Windows.Media.Brushes.Black,
            Background = System.Windows.Media.Brushes.White,
            Padding = new Thickness(3, 1, 3, 1),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        return input;
    }

    /// <summary>
    /// Like the text box helper, an empty Style blocks implicit styles. The 36-px height matches
    /// the calculator's input rows, and the automation id is applied here for every button.
    /// </summary>
    private static Button NativeFocusButton(string text, string id)
    {
        var button = new Button
        {
            Content = text,
            Style = new Style(typeof(Button)),
            FontFamily = NativeUiFont,
            FontSize = 15,
            Foreground = System.Windows.Media.Brushes.Black,
            Background = SystemColors.ControlBrush,
            Height = 36,
            Padding = new Thickness(2, 1, 2, 1)
        };
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>
    /// Does nothing while the wizard is busy. Otherwise it opens the grid options window modally,
    /// owned by the wizard.
    /// </summary>
    private void OpenNativeGridOptions()
    {
        if (_busy)
        {
            return;
        }
        var dialog = CreateNativeGridOptionsWindow();
        dialog.Owner = this;
        dialog.ShowDialog();
    }
}
