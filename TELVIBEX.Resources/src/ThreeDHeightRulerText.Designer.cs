using System;
using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization;

public static class ThreeDHeightRulerText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.ThreeDHeightRuler",
        typeof(ThreeDHeightRulerText).Assembly);

    public static string T(string key)
    {
        string locKey = "ThreeDHeightRuler_" + key;
        string loc = LangManager.Get(locKey);
        if (loc != locKey)
            return loc;

        static string DotNetCultureForPack(string? packId) => packId?.ToLowerInvariant() switch
        {
            null or "" or "chs" => "",
            "cht" => "zh-TW",
            _ => "en"
        };

        string cultureName = DotNetCultureForPack(LangManager.CurrentPackId);
        return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
    }

    public static string F(string key, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, T(key), values);
}
