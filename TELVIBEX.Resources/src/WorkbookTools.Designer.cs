using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace TELVIBEX.Resources.Localization;

public static class WorkbookToolsText
{
    private static readonly ResourceManager Resources = new(
        "TELVIBEX.Resources.Strings.WorkbookTools",
        typeof(WorkbookToolsText).Assembly);

    public static string T(string key)
    {
        // Prefer LangManager pack entries ("WorkbookTools_*") first.
        // When the pack does not define this key, fall back
        // to the satellite resources for the pack's culture.
        string loc = LangManager.Get("WorkbookTools_" + key);
        if (loc != "WorkbookTools_" + key)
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
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class WorkbookToolsLocExtension : MarkupExtension
{
    public WorkbookToolsLocExtension()
    {
    }

    public WorkbookToolsLocExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string? Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => WorkbookToolsText.T(Key!);
}
