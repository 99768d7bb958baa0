using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

/// <summary>
/// A HUD element showing two labelled values, e.g. a width and a height.
/// </summary>
public class MultiValueHudElement : HudElement
{
    readonly TextBlock _Label1 = CreateText();
    readonly TextBlock _Label2 = CreateText();

    public MultiValueHudElement()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_Label1);
        panel.Children.Add(ValueEditBox1);
        panel.Children.Add(_Label2);
        panel.Children.Add(ValueEditBox2);
        Content = panel;
    }

    public ValueEditBox ValueEditBox1 { get; } = new() { MinWidth = 60 };

    public ValueEditBox ValueEditBox2 { get; } = new() { MinWidth = 60 };

    public string Label1
    {
        get => _Label1.Text;
        set => _Label1.Text = value ?? string.Empty;
    }

    public string Label2
    {
        get => _Label2.Text;
        set => _Label2.Text = value ?? string.Empty;
    }

    public ValueUnits Units1
    {
        get => ValueEditBox1.Units;
        set => ValueEditBox1.Units = value;
    }

    public ValueUnits Units2
    {
        get => ValueEditBox2.Units;
        set => ValueEditBox2.Units = value;
    }

    /// <summary>
    /// Shows two measured values, leaving a box the user is typing in alone.
    /// </summary>
    public void SetValues(double value1, double value2)
    {
        if (!ValueEditBox1.IsKeyboardFocusWithin)
            ValueEditBox1.Value = value1;
        if (!ValueEditBox2.IsKeyboardFocusWithin)
            ValueEditBox2.Value = value2;
    }
}
