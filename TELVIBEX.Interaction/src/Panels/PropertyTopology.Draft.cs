/*
 * Snapshots edit-box state and collects keyed draft field values for a shape's property page.
 * TopologyNumber saves a ValueEditBox so its text and error flag can be put back later, and checks
 * whether that text differs from the formatted value. PropertyTopologyDraft gathers fields by key,
 * and Remaining compares it with an earlier draft to keep only the fields still to carry forward.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels;

internal sealed record TopologyNumber(
    double Value,
    string Text,
    bool EvaluationError,
    bool IsMixed)
{
    internal static TopologyNumber Read(ValueEditBox box) =>
        new(box.Value, box.Text, box.EvaluationError, box.IsMixed);

    /// <summary>
    /// Negative precision leaves the format as plain "F", which gives two decimals in the invariant
    /// culture, so value 1.5 with text "1.50" is not raw.
    /// </summary>
    internal bool HasRawText(ValueEditBox box) =>
        Text != Value.ToString(
            "F" + (box.Precision >= 0
                ? box.Precision.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : ""),
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Value and IsMixed are not written back.
    /// </summary>
    internal void RestoreText(ValueEditBox box)
    {
        box.Text = Text;
        box.EvaluationError = EvaluationError;
    }
}

internal sealed class PropertyTopologyDraft
{
    internal readonly Type PageType;
    internal readonly Shape Source;
    internal readonly EngravingConfig Config;
    internal readonly Dictionary<string, TopologyDraftField> Fields = new();

    internal object? Presentation;

    internal PropertyTopologyDraft(Type pageType, Shape source, EngravingConfig config)
    {
        PageType = pageType;
        Source = source;
        Config = config;
    }

    /// <summary>
    /// Dictionary.Add throws on a key already present.
    /// </summary>
    internal void Add(string key, object value, bool dirty) =>
        Fields.Add(key, new TopologyDraftField(value, dirty));

    internal PropertyTopologyDraft Remaining(PropertyTopologyDraft before, bool participated)
    {
        PropertyTopologyDraft remaining = new(PageType, Source, Config) { Presentation = Presentation };
        foreach (var item in Fields)
        {
            bool changedWhileRunning = !before.Fields.TryGetValue(item.Key, out var beforeField) ||
                                       !Equals(beforeField.Token, item.Value.Token);
            // When participated, a dirty field whose token matches the earlier draft is dropped;
            // otherwise dirty fields are kept too.
            bool shouldKeep = participated ? changedWhileRunning : item.Value.Dirty || changedWhileRunning;
            if (shouldKeep)
            {
                remaining.Fields.Add(item.Key, item.Value);
            }
        }
        return remaining;
    }
}
