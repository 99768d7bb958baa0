/*
 * Builds the list of time-format presets for a picker. Each item pairs a .NET date/time format
 * string with a sample of the current local time rendered in that format as its display name. The
 * list starts with an entry named through Tr.T with an empty format. TimePresetItem.ToString
 * returns Name, so a list control shows the sample text.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

// A settings item for a common time-format picker.
public class TimePresetItem
{
    public string Name { get; set; } = null!;
    public string Format { get; set; } = null!;
    public override string ToString() => Name;
}

public static class TimeFormatRegistry
{
    private static readonly string[] _CommonFormats =
    [
        "HH:mm:ss", "hh:mm:ss tt", "hh:mm:ss t", "hh:mm t",
        "HH:mm", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy年M月d日",
        "yyyy年M月d日 dddd", "dddd, dd MMMM yyyy", "yyMMdd", "HHmmss",
        "o", "MM/dd/yy", "MM/dd/yyyy", "dd-MMM-yyyy", "ddd-dd",
    ];

    public static List<TimePresetItem> GetPresets()
    {
        var result = new List<TimePresetItem>();
        // Reading the clock once makes every sample show the same instant; the names change with
        // each call and with the current culture.
        var now = DateTime.Now;
        result.Add(new TimePresetItem { Name = Tr.T("Common_Custom"), Format = "" });
        foreach (var format in _CommonFormats)
        {
            result.Add(new TimePresetItem { Name = now.ToString(format), Format = format });
        }

        return result;
    }
}
