/*
 * Looks up the converter parameter as a key in a Parameter's EditorHints; for the key
 * EnumDisplayList on an enum-typed parameter without that hint it builds a display list, and every
 * other case yields null.
 */
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Common;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 从 <see cref="Parameter.EditorHints"/> 按键取提示值，供 XAML 绑定使用。
/// 键不存在时返回 null。
/// </summary>
public sealed class ParameterHintConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Parameter descriptor || parameter is not string key)
            return null;
        // An explicit hint wins, even for EnumDisplayList.
        if (descriptor.EditorHints?.TryGetValue(key, out object? hint) == true)
            return hint;
        // 枚举的显示列表：每个值配上其 [Description] 文本，没有则用枚举名。
        if (key == "EnumDisplayList" && descriptor.ParameterType.IsEnum)
        {
            // Each entry is an anonymous object with Value and DisplayName properties, rebuilt as
            // a new array on every call.
            return descriptor.ParameterType.GetEnumValues().Cast<Enum>().Select(item =>
                new { Value = item, DisplayName = descriptor.ParameterType
                    .GetField(item.ToString())
                    ?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                    .OfType<System.ComponentModel.DescriptionAttribute>()
                    .FirstOrDefault()?.Description ?? item.ToString() }).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Hints are read-only; binding back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
