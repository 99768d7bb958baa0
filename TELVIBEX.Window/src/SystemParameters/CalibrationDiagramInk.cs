/*
 * Shared drawing resources and a text helper for the calibration diagrams. The brushes and pens
 * are built once and frozen in the static constructor, so every diagram can reuse the same
 * instances. Text lays out a string with FormattedText in the current culture and draws it on a
 * DrawingContext, using Ink unless another brush is given.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal static class CalibrationDiagramInk
{
    internal static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(32, 49, 77));
    internal static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(22, 100, 171));
    internal static readonly Brush Start = new SolidColorBrush(Color.FromRgb(196, 117, 23));
    internal static readonly Pen Gray = new(new SolidColorBrush(Color.FromRgb(164, 177, 193)), 1);
    internal static readonly Pen Blue = new(Accent, 3);

    /// <summary>
    /// Freezing makes the shared brushes and pens read-only. That lets any thread use them, and any
    /// later attempt to change one throws.
    /// </summary>
    static CalibrationDiagramInk()
    {
        Ink.Freeze();
        Accent.Freeze();
        Start.Freeze();
        Gray.Freeze();
        Blue.Freeze();
    }

    internal static string T(string key) => CalibrationText.T(key);

    internal static void Text(
        DrawingContext dc,
        string text,
        Point point,
        Brush? brush = null,
        double size = 12,
        bool centered = false)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI, Microsoft YaHei UI"),
            size,
            brush ?? Ink,
            1.0);
        // When centred, X moves left by half the measured width, so text 40 wide at X 100 starts
        // at 60; Y is always the top of the text.
        dc.DrawText(formatted, new Point(centered ? point.X - formatted.Width / 2 : point.X, point.Y));
    }
}
