using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Immutable snapshot of the facts needed to write one marking-history line.
/// </summary>
internal sealed record AutoTextHistoryEntry(
    Guid ConfigId,
    string ConfigName,
    string FilePath,
    string Value,
    bool CheckDuplicate,
    int Days)
{
    /// <summary>
    /// Captures history intent before hardware transfer starts.
    /// </summary>
    internal static AutoTextHistoryEntry? Capture(AutoTextConfig? config, string? preparedValue)
    {
        // A null config, or a RecordMarkingText that is not exactly true, yields no entry.
        if (config?.RecordMarkingText != true)
            return null;

        // Null name, file and value become empty strings. Later edits to config do not change this
        // entry.
        return new AutoTextHistoryEntry(
            config.Id,
            config.Name ?? "",
            config.MarkingRecordFile ?? "",
            preparedValue ?? "",
            config.CheckDuplicateMarkingText,
            config.MarkingRecordDays);
    }
}
