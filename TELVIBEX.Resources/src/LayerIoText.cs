/*
 * Looks up layer I/O text, first in the active language pack under a LayerIo_ prefix and then in
 * the embedded LayerIo resources.
 */
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization
{
    public static class LayerIoText
    {
        public static string T(string key)
        {
            string localizationKey = "LayerIo_" + key;
            string value = LangManager.Get(localizationKey);
            if (value != localizationKey)
            {
                return value;
            }

            // chs, null and an empty id, which is the value before any pack loads, pick the
            // invariant resources; cht picks zh-TW, and every other id picks en.
            string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
            {
                "cht" => "zh-TW",
                "chs" or null or "" => "",
                _ => "en",
            };
            // When even the resources lack the key, the key itself is shown.
            return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
        }

        private static readonly ResourceManager Resources =
            new ResourceManager("TELVIBEX.Resources.Strings.LayerIo", typeof(LayerIoText).Assembly);
    }
}
