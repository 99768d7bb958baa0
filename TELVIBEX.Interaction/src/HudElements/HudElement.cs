using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TELVIBEX.Interaction;

/// <summary>
/// A small panel the viewport's overlay shows next to the pointer while a tool runs: a readout
/// or a field to type a value into. The overlay (IHudManager) places and removes it.
/// </summary>
public abstract class HudElement : UserControl, IDisposable
{
    protected HudElement()
    {
        Padding = new Thickness(4, 2, 4, 2);
        Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x20, 0x20, 0x20));
        Foreground = Brushes.White;
    }

    /// <summary>
    /// Builds a text block in the element's look.
    /// </summary>
    protected static TextBlock CreateText(string text = "")
    {
        return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
    }

    /// <summary>
    /// Formats a value for a readout: a length with the document's precision, an angle in degrees.
    /// </summary>
    protected static string FormatValue(double value, Presentation.ValueUnits units)
    {
        return units switch
        {
            Presentation.ValueUnits.Angle => $"{value:0.##}°",
            Presentation.ValueUnits.None => value.ToString("0.###"),
            _ => value.ToString("0.###"),
        };
    }

    /// <summary>
    /// Drops the element's content; it is not shown again.
    /// </summary>
    public virtual void Dispose()
    {
        Content = null;
    }
}
