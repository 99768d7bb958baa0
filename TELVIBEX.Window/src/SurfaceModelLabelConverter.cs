using System;
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The label of a surface model body, as the projection target list and the model import hint
    /// show it: the body's name, or the display name of its shape type when it has none.
    /// </summary>
    public sealed class SurfaceModelLabelConverter : IValueConverter
    {
        public static string DisplayName(Body body)
        {
            if (body == null)
                return string.Empty;
            if (!string.IsNullOrWhiteSpace(body.Name))
                return body.Name;
            return Body.GetChineseDisplayName(body.Shape?.Name) ?? string.Empty;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Body body ? DisplayName(body) : value?.ToString() ?? string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
