using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction;

/// <summary>
/// A HUD element showing the pointer's X and Y on the working plane.
/// </summary>
public class Coord2DHudElement : HudElement
{
    readonly TextBlock _X = CreateText();
    readonly TextBlock _Y = CreateText();

    public Coord2DHudElement()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_X);
        panel.Children.Add(_Y);
        Content = panel;
    }

    public void SetValues(double x, double y)
    {
        _X.Text = "X: " + FormatValue(x, ValueUnits.Length);
        _Y.Text = "Y: " + FormatValue(y, ValueUnits.Length);
    }
}
