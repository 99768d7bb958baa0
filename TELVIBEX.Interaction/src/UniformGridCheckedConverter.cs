using System.Globalization;
using System.Windows.Data;

namespace TELVIBEX.Interaction;

/// <summary>
/// Checks a uniform-grid checkbox when the bound finite step equals the parameter;
/// never writes a value back to the source.
/// </summary>
internal sealed class UniformGridCheckedConverter : IValueConverter
{
    internal static readonly UniformGridCheckedConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double actual && double.IsFinite(actual) && parameter is double expected && actual == expected;

    /// <summary>
    /// One-way binding: unchecking never alters the step.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
