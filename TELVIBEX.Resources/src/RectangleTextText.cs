/*
 * Fetches rectangle-text UI strings, preferring a global pack entry under a "RectangleText_"
 * prefix and otherwise an embedded resource table. The markup extension exposes T to XAML.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class RectangleTextText
{
    private static readonly ResourceManager Resources =
        new("TELVIBEX.Resources.Strings.RectangleText", typeof(RectangleTextText).Assembly);

    public static string T(string key)
    {
        var global = LangManager.Get("RectangleText_" + key);
        if (global != "RectangleText_" + key) return global;
        // Pack id "cht" reads the zh-TW resources, while "chs", empty or null read the invariant
        // ones. Any other id reads "en", e.g. "FRA" gives "en".
        var culture = (LangManager.CurrentPackId?.ToLowerInvariant()) switch
        {
            "cht" => "zh-TW",
            "chs" or "" or null => "",
            _ => "en"
        };
        return Resources.GetString(key, CultureInfo.GetCultureInfo(culture)) ?? key;
    }
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class RectangleTextLocExtension : MarkupExtension
{
    public RectangleTextLocExtension() { }
    public RectangleTextLocExtension(string key) => Key = key;
    [ConstructorArgument("key")]
    public string Key { get; set; } = null!;
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        RectangleTextText.T(Key);
}
