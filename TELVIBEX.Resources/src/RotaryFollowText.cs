/*
 * Gives rotary-follow UI strings straight from an embedded resource table, with no global pack
 * lookup, and exposes them to XAML through a markup extension.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class RotaryFollowText
{
    private static readonly ResourceManager Resources =
        new("TELVIBEX.Resources.Strings.RotaryFollow", typeof(RotaryFollowText).Assembly);

    public static string T(string key)
    {
        // "chs" or null read the invariant resources and "cht" reads zh-TW. All other ids, an
        // empty one included, read "en".
        var culture = (LangManager.CurrentPackId?.ToLowerInvariant()) switch
        {
            "chs" or null => "",
            "cht" => "zh-TW",
            _ => "en"
        };
        return Resources.GetString(key, CultureInfo.GetCultureInfo(culture)) ?? key;
    }

    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class RotaryFollowLocExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;
    public override object ProvideValue(IServiceProvider _)
        => RotaryFollowText.T(Key);
}
