/*
 * Looks up marking rail text, first in the active language pack under a MarkingRail_ prefix and
 * then in the embedded MarkingRail resources.
 */
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization
{
    public static class MarkingRailText
    {
        public static string T(string key)
        {
            string localizationKey = "MarkingRail_" + key;
            string value = LangManager.Get(localizationKey);
            if (value != localizationKey)
            {
                return value;
            }

            // cht picks zh-TW, and chs or null picks the invariant resources; an empty id, the
            // value before any pack loads, matches neither and picks en.
            string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
            {
                "cht" => "zh-TW",
                "chs" or null => "",
                _ => "en",
            };
            return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
        }

        /// <summary>
        /// Placeholders in the looked-up text are filled using the current culture.
        /// </summary>
        public static string F(string key, params object[] values) =>
            string.Format(CultureInfo.CurrentCulture, T(key), values);

        private static readonly ResourceManager Resources =
            new("TELVIBEX.Resources.Strings.MarkingRail", typeof(MarkingRailText).Assembly);
    }
}
