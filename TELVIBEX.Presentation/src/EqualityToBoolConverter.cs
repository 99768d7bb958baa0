using System.Globalization;
using System.Windows.Data;

namespace TELVIBEX.Presentation;

/// <summary>
/// True when the bound value equals the converter parameter; a value and a parameter of
/// different types are compared by their text (an enum value against its name, a tool against
/// its name). Back, true gives the parameter and false changes nothing, so one parameter per
/// choice makes a set of radio items.
/// </summary>
public sealed class EqualityToBoolConverter : ConverterMarkupExtension<EqualityToBoolConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Equals(value, parameter)
        || value != null && parameter != null
        && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not true || parameter == null)
            return Binding.DoNothing;
        Type target = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (target.IsInstanceOfType(parameter))
            return parameter;
        if (target.IsEnum && parameter is string name)
            return Enum.Parse(target, name);
        return System.Convert.ChangeType(parameter, target, CultureInfo.InvariantCulture);
    }
}
