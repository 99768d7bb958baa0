/*
 * Looks up object array text, first in the active language pack under an ObjectArray_ prefix and
 * then in the embedded ObjectArray resources.
 */
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization
{
    public static class ObjectArrayText
    {
        public static string T(string key)
        {
            string localizationKey = "ObjectArray_" + key;
            string value = LangManager.Get(localizationKey);
            if (value != localizationKey)
            {
                return value;
            }

            // cht picks zh-TW, and chs or null picks the invariant resources; an empty id matches
            // neither and picks en, as does any other id.
            string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
            {
                "cht" => "zh-TW",
                "chs" or null => "",
                _ => "en",
            };
            return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
        }

        private static readonly ResourceManager Resources =
            new ResourceManager("TELVIBEX.Resources.Strings.ObjectArray", typeof(ObjectArrayText).Assembly);
    }
}
