/*
 * WPF value converter that shows an enum value as the text of its DescriptionAttribute. When no
 * field matches the value's name (for example, a combined flags value) or the field has no
 * attribute, it falls back to ToString. Null stays null, and ConvertBack returns its input
 * unchanged.
 */
using System.ComponentModel;
using System.Windows.Data;

namespace TELVIBEX.Interaction.Panels.ZAxis;

/// <summary> 枚举 => DescriptionAttribute 文本。 </summary>
public class EnumDescriptionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is null) return null;
        var field = value.GetType().GetField(value.ToString()!);
        if (field is null) return value.ToString();
        var attrs = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
        return attrs.Length > 0 ? attrs[0].Description : value.ToString();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value!;
}
