/*
 * Looks up text in the Strings resources only, returning a null or empty key unchanged and showing
 * any missing key as-is.
 */
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization
{
    public static class Tr
    {
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            return Strings.ResourceManager.GetString(key) ?? key;
        }

        /// <summary>
        /// A null args array is treated as no arguments; the current culture formats the values.
        /// </summary>
        public static string F(string key, params object[] args)
            => string.Format(CultureInfo.CurrentCulture, T(key), args ?? System.Array.Empty<object>());
    }
}
