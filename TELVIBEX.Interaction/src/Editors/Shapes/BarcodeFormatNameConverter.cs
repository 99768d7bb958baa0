using System;
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Format a BarcodeFormat enum value for display. Only the labels need
/// special-casing — names that would otherwise render as ugly enum identifiers.
/// </summary>
public sealed class BarcodeFormatNameConverter : IValueConverter
{
    /// <summary>Static version of <see cref="Convert"/> for non-binding callers.</summary>
    public static string FormatName(BarcodeFormat format) => format switch
    {
        BarcodeFormat.CODE128   => "Code 128",
        BarcodeFormat.CODE128B  => "Code 128B",
        BarcodeFormat.CODE128A  => "Code 128A",
        BarcodeFormat.CODE128C  => "Code 128C",
        BarcodeFormat.CODE39    => "Code 39",
        BarcodeFormat.CODE93    => "Code 93",
        BarcodeFormat.ITF       => "Code 25",
        BarcodeFormat.CODABAR   => "Codabar",
        BarcodeFormat.POSTNET   => "US POSTNET",
        _ => format.ToString().Replace("_PLUS_", " + ").Replace('_', ' '),
    };

    /// <summary>
    /// Non-format values show as their ToString text, and a null value or null text becomes an
    /// empty string, so the bound target never receives null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is BarcodeFormat fmt ? FormatName(fmt) : value?.ToString()) ?? "";

    /// <summary>
    /// Labels are display-only and cannot map back to a format, so bind this converter one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
