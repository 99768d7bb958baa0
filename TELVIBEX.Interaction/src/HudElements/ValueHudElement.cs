using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

/// <summary>
/// A HUD element showing a value the tool measures, in which the user can type an exact value:
/// Enter reports it through ValueEntered.
/// </summary>
public class ValueHudElement : HudElement
{
    public delegate void ValueEnteredEventHandler(ValueHudElement hudElement, double newValue);

    readonly TextBlock _Label = CreateText();
    readonly ValueEditBox _ValueBox = new() { MinWidth = 60 };

    public ValueHudElement()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_Label);
        panel.Children.Add(_ValueBox);
        Content = panel;
        _ValueBox.KeyDown += _ValueBox_KeyDown;
    }

    /// <summary>
    /// Raised when the user confirms a typed value with Enter.
    /// </summary>
    public event ValueEnteredEventHandler ValueEntered;

    public string Label
    {
        get => _Label.Text;
        set => _Label.Text = value ?? string.Empty;
    }

    public double Value
    {
        get => _ValueBox.Value;
        set => _ValueBox.Value = value;
    }

    /// <summary>
    /// The box the value is shown and typed in (e.g. for its precision or read-only state).
    /// </summary>
    public ValueEditBox ValueEditBox => _ValueBox;

    public ValueUnits Units
    {
        get => _ValueBox.Units;
        set => _ValueBox.Units = value;
    }

    /// <summary>
    /// Shows a measured value, unless the user is typing one.
    /// </summary>
    public void SetValue(double value)
    {
        if (_ValueBox.IsKeyboardFocusWithin)
            return;
        _ValueBox.Value = value;
    }

    void _ValueBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        _ValueBox.TryCommitPendingText();
        if (_ValueBox.EvaluationError)
            return;
        e.Handled = true;
        ValueEntered?.Invoke(this, _ValueBox.Value);
    }
}
