using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// One normalized auto-text output node.
///
/// Individual configurations keep their own stride. Because aggregate nodes are
/// shared across keys, their exact counts are materialized here: serial rows use
/// the deleted-output-aware row stride, while date/fixed rows remain shared. When
/// a serial source is later offset for array copy k, each configuration owns k ×
/// its own stride.
/// </summary>
public sealed class AutoTextOutputSource
{
    /// <summary>Aggregate source emitted after this capture.</summary>
    internal Text Text { get; }

    /// <summary>Configuration nodes and exact per-configuration counts.</summary>
    internal IReadOnlyList<ConfigEntry> Configs { get; }

    /// <summary>Snapshot of the exact History rows this output consumes.</summary>
    internal IReadOnlyList<AutoTextHistoryEntry> History { get; }

    /// <summary>
    /// Single-text form: every effective non-null configuration counts once (ordinal 1), and
    /// History comes from the text's own geometry history.
    /// </summary>
    internal AutoTextOutputSource(Text text)
        : this(text, text.GetEffectiveAutoTextConfigs()
            .Where(config => config != null)
            .Select(config => new ConfigEntry(config, config.Kind == AutoTextKind.SerialNumber, 1))
            .ToArray(), AutoTextGeometryHistory.ForText(text))
    {
    }

    /// <summary>
    /// Aggregate form: only configurations present in aggregateCounts are kept, and counts below 1
    /// are raised to 1. A null history yields an empty list.
    /// </summary>
    internal AutoTextOutputSource(
        Text text,
        IReadOnlyDictionary<AutoTextConfig, int> aggregateCounts,
        IReadOnlyList<AutoTextHistoryEntry>? history)
        : this(text, text.GetEffectiveAutoTextConfigs()
            .Where(config => config != null && aggregateCounts.ContainsKey(config))
            .Select(config => new ConfigEntry(
                config,
                config.Kind == AutoTextKind.SerialNumber,
                Math.Max(1, aggregateCounts[config])))
            .ToArray(), history)
    {
    }

    private AutoTextOutputSource(
        Text text,
        IReadOnlyList<ConfigEntry> configs,
        IReadOnlyList<AutoTextHistoryEntry>? history)
    {
        Text = text;
        Configs = configs;
        // Copied so later changes to the caller's list cannot alter what this output consumed.
        History = history == null ? Array.Empty<AutoTextHistoryEntry>() : history.ToArray();
    }

    /// <summary>
    /// Returns a copy whose serial rows represent this exact array-copy output.
    /// Non-counting rows are shared explicitly and never receive a non-zero
    /// stride by ordinary dispatch normalization.
    /// </summary>
    internal AutoTextOutputSource ForArrayCopy(
        int copyIndex,
        IReadOnlyDictionary<AutoTextConfig, int> strides)
    {
        var copied = Configs.Select(entry =>
        {
            // Non-serial rows and serial rows with no stride entry stay shared, unchanged.
            if (!entry.IsSerial || !strides.TryGetValue(entry.Config, out int stride))
                return entry;
            // Computed in long so a large copy index times stride cannot wrap. A negative index
            // counts as 0 and a stride below 1 as 1. For example, ordinal 3, stride 2, copy 4
            // gives 3 + 8 = 11.
            long next = entry.SerialOrdinal +
                (long)Math.Max(0, copyIndex) * Math.Max(1, stride);
            // Saturates at int.MaxValue instead of overflowing.
            return entry with { SerialOrdinal = (int)Math.Min(int.MaxValue, next) };
        }).ToArray();
        // Text and History are shared with the original, which stays untouched.
        return new AutoTextOutputSource(Text, copied, History);
    }

    /// <summary>One configuration's normalized recipe and includedness.</summary>
    internal readonly record struct ConfigEntry(
        AutoTextConfig Config,
        bool IsSerial,
        int SerialOrdinal);
}
