using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class TilingText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.Tiling",
        typeof(TilingText).Assembly);

    public static string T(string key)
    {
        string loc = LangManager.Get("Tiling_" + key);
        if (loc != "Tiling_" + key)
            return loc;
        return Resources.GetString(key, CultureInfo.GetCultureInfo(LangManager.EmbeddedFallbackCultureName)) ?? key;
    }

    public static string F(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(key), args);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class TilingLocExtension : MarkupExtension
{
    public TilingLocExtension()
    {
    }

    public TilingLocExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => TilingText.T(Key!);
}
