/*
 * Negates numbers for WPF bindings in both directions, so converting a value twice gives it back;
 * null becomes 0.0 and a value that cannot be turned into a double is returned as it is.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 数值取反转换器。
    /// 空值转换为 0，无法转换为数值时原样返回。
    /// </summary>
    public class NegateDoubleConverter : IValueConverter
    {
        /// <summary>
        /// WPF 正向转换，将值取反。
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Negate(value);
        }

        /// <summary>
        /// WPF 反向转换（取反与正向相同）。
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Negate(value);
        }

        private static object Negate(object value)
        {
            if (value == null)
            {
                return 0.0;
            }

            try
            {
                // Strings are parsed with the invariant culture, so "1.5" becomes -1.5 whatever
                // the UI culture is; input that fails to convert drops into the catch.
                return -System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return value;
            }
        }
    }
}
