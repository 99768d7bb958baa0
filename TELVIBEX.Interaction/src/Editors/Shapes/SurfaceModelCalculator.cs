/*
 * A small form that takes a width and one or two heights in millimetres and turns them into a
 * slope angle or a radius through SlopeModel. The constructor builds the inputs, a hint, an error
 * line and OK and Cancel buttons. The slope flag chooses the texts, whether the low row is shown
 * and which calculation Accept runs. Accept either stores Result and raises Completed(true), or
 * shows an error and leaves the form open. Cancel clears Result and raises Completed(false).
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class SurfaceModelCalculator : UserControl
{
    /// <summary>
    /// Fixed in the constructor; it switches the texts, the low row and the calculation.
    /// </summary>
    private readonly bool _Slope;
    private readonly TextBlock _Error;

    public TextBox WidthInput { get; }
    public TextBox HighInput { get; }
    public TextBox LowInput { get; }
    public Button AcceptButton { get; }
    public Button CancelButton { get; }
    /// <summary>
    /// Null until an accept succeeds, and reset to null by Cancel and by a rejected accept.
    /// </summary>
    public double? Result { get; private set; }
    /// <summary>
    /// Raised with true after a successful accept and false on Cancel; a rejected input does not
    /// raise it.
    /// </summary>
    public event Action<bool>? Completed;

    public SurfaceModelCalculator(bool slope)
    {
        // With the defaults 10, 5 and 0 the form can be accepted unchanged. The automation ids
        // name each box for UI automation.
        WidthInput = Input("SurfaceCalcWidth", "10");
        HighInput = Input("SurfaceCalcHigh", "5");
        LowInput = Input("SurfaceCalcLow", "0");
        // IsDefault and IsCancel let Enter click OK and Escape click Cancel.
        AcceptButton = new Button
        {
            Content = Tr.T("Common_OK"),
            MinWidth = 76,
            Height = 26,
            Padding = new System.Windows.Thickness(0),
            IsDefault = true
        };
        CancelButton = new Button
        {
            Content = Tr.T("Common_Cancel"),
            MinWidth = 76,
            Height = 26,
            Padding = new System.Windows.Thickness(0),
            Margin = new System.Windows.Thickness(6, 0, 0, 0),
            IsCancel = true
        };
        _Error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        Background = SystemColors.ControlBrush;
        Foreground = SystemColors.ControlTextBrush;

        _Slope = slope;
        var body = new StackPanel { Margin = new System.Windows.Thickness(12) };
        body.Children.Add(new TextBlock
        {
            Text = Tr.T(slope ? "Obj3D_SlopeCalcHint" : "Obj3D_RadiusCalcHint"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        });
        body.Children.Add(Row(Tr.T("Obj3D_CalcWidth"), WidthInput));
        body.Children.Add(Row(Tr.T(slope ? "Obj3D_CalcHigh" : "Obj3D_CalcHeight"), HighInput));
        // In radius mode the low input is never shown, yet Accept still parses it, so its default
        // of 0 must stay a valid number.
        if (slope) body.Children.Add(Row(Tr.T("Obj3D_CalcLow"), LowInput));
        body.Children.Add(_Error);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(AcceptButton);
        actions.Children.Add(CancelButton);
        body.Children.Add(actions);
        Content = body;

        AcceptButton.Click += (_, _) => Accept();
        CancelButton.Click += (_, _) =>
        {
            Result = null;
            Completed?.Invoke(false);
        };
    }

    private void Accept()
    {
        try
        {
            // A parse failure is thrown as ArgumentOutOfRangeException so it shares the catch with
            // any such exception from the SlopeModel call; other exception types are not caught
            // here.
            if (!TryNumber(WidthInput, out var width) || !TryNumber(HighInput, out var high) || !TryNumber(LowInput, out var low))
                throw new ArgumentOutOfRangeException();
            // Slope mode uses the width, high and low values, while radius mode uses only the
            // width and high values.
            Result = _Slope ? SlopeModel.CalculateAngle(width, high, low) : SlopeModel.CalculateRadius(width, high);
            _Error.Text = "";
            Completed?.Invoke(true);
        }
        catch (ArgumentOutOfRangeException)
        {
            Result = null;
            _Error.Text = Tr.T(_Slope ? "Obj3D_SlopeCalcInvalid" : "Obj3D_RadiusCalcInvalid");
        }
    }

    private static TextBox Input(string id, string text)
    {
        var input = new TextBox
        {
            Text = text,
            Height = 24,
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center
        };
        AutomationProperties.SetAutomationId(input, id);
        return input;
    }

    private static Grid Row(string label, TextBox input)
    {
        var grid = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        var unit = new TextBlock { Text = "mm", Margin = new System.Windows.Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(unit, 2);
        grid.Children.Add(unit);
        return grid;
    }

    /// <summary>
    /// Parsing uses the current culture, so the decimal separator follows the user's settings.
    /// IsFinite rejects the NaN and infinity values that TryParse accepts.
    /// </summary>
    internal static bool TryNumber(TextBox input, out double value)
        => double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value);
}
