using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class SurfaceMappingText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.SurfaceMapping",
        typeof(SurfaceMappingText).Assembly);

    public static string T(string key)
    {
        string loc = LangManager.Get("SurfaceMapping_" + key);
        if (loc != "SurfaceMapping_" + key)
            return loc;
        return Resources.GetString(key, CultureInfo.GetCultureInfo(LangManager.EmbeddedFallbackCultureName)) ?? key;
    }

    public static string F(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(key), args);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class SurfaceMappingLocExtension : MarkupExtension
{
    public SurfaceMappingLocExtension()
    {
    }

    public SurfaceMappingLocExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => SurfaceMappingText.T(Key!);
}
