using System.Globalization;
using System.Resources;

namespace TELVIBEX.Resources.Localization;

public static class TpmPreviewText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.TpmPreview",
        typeof(TpmPreviewText).Assembly);

    public static string T(string key)
    {
        string locKey = "TpmPreview_" + key;
        string loc = LangManager.Get(locKey);
        if (loc != locKey)
            return loc;

        static string DotNetCultureForPack(string? packId) => packId?.ToLowerInvariant() switch
        {
            null or "" or "chs" or "cht" => "",
            "enu" or "esp" or "jan" or "ara" or "fra" or "vie" or "korean" => "en",
            _ => ""
        };

        string cultureName = DotNetCultureForPack(LangManager.CurrentPackId);
        return Resources.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
    }
}
