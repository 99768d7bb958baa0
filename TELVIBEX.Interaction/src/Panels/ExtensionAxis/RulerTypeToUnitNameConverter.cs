using System;
using System.Globalization;
using System.Windows.Data;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Maps <see cref="RulerType"/> to the unit label displayed next to the
    /// distance text box. Step rulers use the degree label.
    /// </summary>
    public class RulerTypeToUnitNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RulerType rt)
            {
                // Step rulers share the degree label, and an enum value not listed here falls back
                // to the literal "mm".
                return rt switch
                {
                    RulerType.Millimeter => Tr.T("Common_Millimeter"),
                    RulerType.Degree => Tr.T("Common_Degree"),
                    RulerType.Step => Tr.T("Common_Degree"),
                    _ => "mm"
                };
            }
            // A null or non-RulerType value, such as an unset binding, also shows "mm" instead of
            // failing.
            return "mm";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
