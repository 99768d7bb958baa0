/*
 * Looks up rotary-surface-focus strings in the global pack under a "RotarySurfaceFocus_" prefix,
 * falling back to an embedded table; F formats the result with the current culture.
 */
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization;

public static class RotarySurfaceFocusText
{
    private static readonly ResourceManager Resources =
        new("TELVIBEX.Resources.Strings.RotarySurfaceFocus", typeof(RotarySurfaceFocusText).Assembly);

    public static string T(string key)
    {
        var global = LangManager.Get("RotarySurfaceFocus_" + key);
        if (global != "RotarySurfaceFocus_" + key) return global;
        // Both Chinese ids and null use the invariant resources, so no zh-TW table is read; all
        // others use "en".
        var culture = LangManager.CurrentPackId?.ToLowerInvariant() is "chs" or "cht" or null
            ? "" : "en";
        return Resources.GetString(key, CultureInfo.GetCultureInfo(culture)) ?? key;
    }

    public static string F(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, T(key), values);
}
