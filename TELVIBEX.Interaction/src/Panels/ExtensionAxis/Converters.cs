/*
 * Two WPF binding converters. The first turns true into the localized marking status text, and any
 * other value, null included, into the ready text; it cannot convert back. The second turns true
 * into Visible and anything else into Collapsed. Converting back gives true only for Visible, and
 * false for any other value.
 */
using System;
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Data;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>布尔值转状态文本（仅用于绑定，无需单元测试）。</summary>
public class BoolToStatusTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b && b)
            return Tr.T("Common_StatusMarking");
        return Tr.T("Common_StatusReady");
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>布尔值转 Visibility（仅用于绑定，无需单元测试）。</summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b && b)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is Visibility v)
            return v == Visibility.Visible;
        return false;
    }
}
