/*
 * Converts a ruler type into the unit text shown beside values: millimetres for the linear ruler,
 * degrees for disk and ring rulers.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 根据 RulerType 自动返回单位字符串
    /// </summary>
    public class RulerTypeToUnitConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TELVIBEX.Core.ExtensionAxis.RulerType rulerType)
            {
                // Any other enum value also maps to degrees.
                return rulerType switch
                {
                    TELVIBEX.Core.ExtensionAxis.RulerType.Linear => "mm",
                    TELVIBEX.Core.ExtensionAxis.RulerType.Disk => "°",
                    TELVIBEX.Core.ExtensionAxis.RulerType.Ring => "°",
                    _ => "°"
                };
            }
            // Input that is not a ruler type, including null, falls back to millimetres.
            return "mm";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always throws, so bindings using this converter must be one-way.
            throw new NotImplementedException();
        }
    }
}
