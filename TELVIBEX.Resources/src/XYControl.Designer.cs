using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class XYControlText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.XYControl",
        typeof(XYControlText).Assembly);

    public static string T(string key)
    {
        string prefixedKey = "XYControl_" + key;
        string loc = LangManager.Get(prefixedKey);
        if (loc != prefixedKey)
            return loc;
        return Resources.GetString(key, CultureInfo.GetCultureInfo(LangManager.EmbeddedFallbackCultureName)) ?? key;
    }

    public static string F(string key, params object?[] arguments)
        => string.Format(CultureInfo.CurrentCulture, T(key), arguments);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class XYControlLocExtension : MarkupExtension
{
    public XYControlLocExtension()
    {
    }

    public XYControlLocExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => XYControlText.T(Key!);
}
