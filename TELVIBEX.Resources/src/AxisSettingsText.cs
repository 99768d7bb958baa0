using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization
{
    public static class AxisSettingsText
    {
        /// <summary>
        /// Pack entry "AxisSettings_" + key first. Otherwise embedded resources: cht uses zh-TW, chs
        /// or null uses the neutral culture, and other ids, even empty, use en. Returns the key if
        /// nothing is found.
        /// </summary>
        public static string T(string key)
        {
            string localizationKey = "AxisSettings_" + key;
            string value = LangManager.Get(localizationKey);
            if (value != localizationKey)
            {
                return value;
            }

            string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
            {
                "cht" => "zh-TW",
                "chs" or null => "",
                _ => "en",
            };
            return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
        }

        /// <summary>
        /// Uses the current culture for numbers. A placeholder beyond the supplied arguments throws
        /// FormatException.
        /// </summary>
        public static string F(string key, params object[] arguments) =>
            string.Format(CultureInfo.CurrentCulture, T(key), arguments);

        private static readonly ResourceManager Resources =
            new("TELVIBEX.Resources.Strings.AxisSettings", typeof(AxisSettingsText).Assembly);
    }
}
