/*
 * Turns a bound value into Visible only when it is the boolean true; false, null or any
 * non-boolean value gives Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TELVIBEX.Window.SystemParameters
{
    public sealed class BoolToVisibleConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is bool booleanValue && booleanValue ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Converting back always throws, so bind one-way only.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
