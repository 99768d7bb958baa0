/*
 * Looks up optical-focus UI text, first in the global language pack under an "OpticalFocus_"
 * prefix, then in an embedded resource table chosen by the pack id. The XAML markup extension
 * resolves its key through the same T.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class OpticalFocusText
{
    private static readonly ResourceManager Resources =
        new("TELVIBEX.Resources.Strings.OpticalFocus", typeof(OpticalFocusText).Assembly);

    public static string T(string key)
    {
        var globalKey = "OpticalFocus_" + key;
        var global = LangManager.Get(globalKey);
        // LangManager.Get is treated as a miss when it returns the prefixed key unchanged, e.g.
        // "OpticalFocus_Title" coming back as itself.
        if (global != globalKey) return global;

        var lang = LangManager.CurrentPackId?.ToLowerInvariant();
        // The pack id is lowercased, so "ENU" matches. Listed ids read the "en" resources; any
        // other id, null included, reads the invariant ones, e.g. "CHT" gives "".
        var culture = lang is "enu" or "esp" or "jan" or "ara" or "fra" or "vie" or "korean"
            ? "en" : "";
        // A key missing from the table is returned as is.
        return Resources.GetString(
            key, CultureInfo.GetCultureInfo(culture)) ?? key;
    }

    public static string F(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class OpticalFocusLocExtension : MarkupExtension
{
    public OpticalFocusLocExtension() { }

    public OpticalFocusLocExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = null!;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        OpticalFocusText.T(Key);
}
