/*
 * Works out how many times each auto-text config must advance after a laser mark job, then either
 * applies those advances or restores the runtime state the configs had before preparation. Callers
 * capture snapshots with CaptureBeforePreparation, record marked shapes and output sources, may
 * narrow the result with RestrictToMarkedTexts and prepare output history, and then finish with
 * AdvanceAfterSuccessfulMark or with RollbackUnsuccessfulMark or Dispose. Counts start from shape
 * traversal. For configs seen in converted tracks, they are rebuilt from the attributed output
 * sources. Either ending sets _Completed, after which the mutators return early or throw.
 */
using System.Threading;
using System.Text.Json;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Counter advances produced by a mark job. A state keeps the prepared runtime snapshots
/// and either commits the advances after a successful mark or restores the snapshots.
/// </summary>
public sealed class AutoTextMarkingState : IDisposable
{
    /// <summary>
    /// Fallback document to mark unsaved when no recorded shape supplied an owner document.
    /// </summary>
    private readonly Model? _CreationDocument;
    /// <summary>
    /// Number of AutoTextEngine.Increment calls per config. Merges keep the maximum, never the sum.
    /// </summary>
    private readonly Dictionary<AutoTextConfig, int> _AdvanceCounts = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Text> _Texts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Configs found in converted tracks; their counts come only from _OutputSources, never from
    /// traversal.
    /// </summary>
    private readonly HashSet<AutoTextConfig> _KnownOutputConfigs = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<AutoTextOutputSource> _OutputSources = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Shape> _RootShapes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The first snapshot taken per config; later preparations of the same config do not overwrite
    /// it.
    /// </summary>
    private readonly Dictionary<AutoTextConfig, RuntimeSnapshot> _PreparationSnapshots = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Text> _PreparedTexts = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Shape> _PreparedRootShapes = new(ReferenceEqualityComparer.Instance);
    private Model? _OwningDocument;
    private AutoTextMarkingHistory? _OutputHistory;
    private HashSet<AutoTextHistoryEntry>? _PreparedHistoryEntries;
    private bool _Completed;

    public void PrepareAdditionalOutputHistory(
        MarkOutputAttribution output,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ct.ThrowIfCancellationRequested();
        if (_Completed)
            throw new InvalidOperationException("The auto-text transaction is already completed.");

        // History entries of the output's text sources that this state also recorded; sources it
        // never recorded are ignored.
        var entries = output.TextSources
            .Where(_OutputSources.Contains)
            .SelectMany(source => source.History)
            .ToHashSet();
        // Only entries not yet prepared are added, so calling this repeatedly with the same output
        // is a no-op after the first call.
        if (_PreparedHistoryEntries != null)
            entries.ExceptWith(_PreparedHistoryEntries);
        if (entries.Count == 0)
            return;

        // With no history open, an empty history is prepared first so the new entries have
        // something to extend.
        _OutputHistory ??= AutoTextMarkingHistory.Prepare(
            Array.Empty<AutoTextHistoryEntry>(),
            DateTimeOffset.UtcNow,
            ct);
        _OutputHistory.PrepareAdditional(entries, DateTimeOffset.UtcNow, ct);
        (_PreparedHistoryEntries ??= []).UnionWith(entries);
    }

    public AutoTextMarkingState() : this(CoreContext.Current?.Document)
    {
    }

    public AutoTextMarkingState(Model? document)
    {
        _CreationDocument = document;
    }

    public bool IsEmpty => _AdvanceCounts.Count == 0;

    public bool HasOutputHistory => !_Completed && _OutputSources.Any(source => source.History.Count > 0);

    public void PrepareOutputHistory(
        MarkOutputAttribution output,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        cancellationToken.ThrowIfCancellationRequested();
        if (_Completed)
            throw new InvalidOperationException("The auto-text transaction is already completed.");

        var entries = output.TextSources
            .Where(_OutputSources.Contains)
            .SelectMany(source => source.History)
            .ToHashSet();
        // An unchanged entry set keeps the open history; any difference discards it and prepares a
        // new one from the full set.
        if (_PreparedHistoryEntries?.SetEquals(entries) == true)
            return;

        CloseOutputHistory();
        _OutputHistory = AutoTextMarkingHistory.Prepare(entries, DateTimeOffset.UtcNow, cancellationToken);
        _PreparedHistoryEntries = entries;
    }

    private void CommitOutputHistory()
    {
        if (_OutputHistory is null)
            return;
        try
        {
            // Confirmed entries come from the sources still present after any narrowing, so
            // sources removed since preparation are not confirmed.
            var confirmedEntries = _OutputSources
                .SelectMany(source => source.History)
                .Distinct()
                .ToArray();
            var failures = _OutputHistory.CommitSuccessfulOutput(DateTimeOffset.UtcNow, confirmedEntries);
            // Failures are logged and reported to the user only when at least one entry was
            // confirmed.
            if (confirmedEntries.Length == 0 || failures.Count == 0)
                return;
            foreach (var failure in failures)
                HardwareRuntimeLog.Write(
                    "AutoText.History.WriteFailed",
                    data: new Dictionary<string, object?> { ["file"] = failure.FilePath },
                    exception: failure.Error);
            MarkingOperationFeedback.Publish("加工已完成，但雕刻文字记录未保存，请检查记录文件。");
        }
        finally
        {
            // The history is disposed and cleared whether or not the commit threw.
            CloseOutputHistory();
        }
    }

    private void CloseOutputHistory()
    {
        _OutputHistory?.Dispose();
        _OutputHistory = null;
        _PreparedHistoryEntries = null;
    }

    internal void CaptureBeforePreparation(AutoTextConfig? config, Text? text, Shape rootShape)
    {
        // Captures nothing once completed or without a config, so a later rollback has no snapshot
        // to restore for it.
        if (_Completed || config == null)
            return;

        CaptureOwningDocument(rootShape);
        // TryAdd keeps the earliest state, so a rollback returns the config to where it was before
        // the first preparation.
        _PreparationSnapshots.TryAdd(config, RuntimeSnapshot.Capture(config));
        if (text != null)
            _PreparedTexts.Add(text);
        if (rootShape != null)
            _PreparedRootShapes.Add(rootShape);
    }

    internal void RecordMarkedShape(Shape? shape)
        => RecordMarkedShape(shape, null);

    internal void RecordMarkedShape(Shape? shape, ISet<Text>? includedTexts)
    {
        CaptureOwningDocument(shape);
        // A null includedTexts admits every enabled text that participates in marking the shape.
        var eligibleTexts = AutoTextShapeTraversal.GetEnabledTexts(shape)
            .Where(text => (includedTexts == null || includedTexts.Contains(text)) &&
                           ObjectMarkingParticipation.Participates(shape!, text))
            .ToHashSet<Text>(ReferenceEqualityComparer.Instance);
        var traversalCounts = AutoTextShapeTraversal.GetAdvanceCounts(
            shape, eligibleTexts);
        var enabledTexts = AutoTextShapeTraversal.GetEnabledTexts(shape);
        bool hasSelectedEnabledText = false;
        foreach (var item in traversalCounts)
        {
            // Max merge: with an existing count of 2, a traversal count of 3 raises it to 3, while
            // a count of 1 leaves it at 2.
            if (!_AdvanceCounts.TryGetValue(item.Key, out var current) || item.Value > current)
                _AdvanceCounts[item.Key] = item.Value;
        }

        foreach (var text in enabledTexts)
        {
            if (eligibleTexts.Contains(text))
            {
                _Texts.Add(text);
                hasSelectedEnabledText = true;
            }
        }

        // A root shape is kept only if at least one of its enabled texts was eligible, so
        // RestrictToMarkedTexts traverses only relevant roots.
        if (shape != null && hasSelectedEnabledText)
            _RootShapes.Add(shape);
    }

    internal void RecordOutputSources(
        Shape? shape,
        ISet<Text>? includedTexts,
        IEnumerable<LaserTrack> convertedTracks,
        IEnumerable<LaserTrack> enabledTracks)
    {
        if (_Completed)
            return;
        var converted = MarkOutputAttribution.CaptureTracks(convertedTracks);
        var enabled = MarkOutputAttribution.CaptureTracks(enabledTracks);

        // Configs from converted tracks become known even when their source is missing from the
        // enabled tracks; they then end up with no count and are restored rather than advanced.
        foreach (var source in converted.TextSources)
        {
            foreach (var configEntry in source.Configs)
                _KnownOutputConfigs.Add(configEntry.Config);
        }

        _OutputSources.UnionWith(enabled.TextSources);
        RebuildKnownOutputCounts();
    }

    private void RebuildKnownOutputCounts()
    {
        // Counts of known configs are dropped first, so values from traversal or earlier rebuilds
        // never survive.
        foreach (var config in _KnownOutputConfigs)
            _AdvanceCounts.Remove(config);

        foreach (var source in _OutputSources)
        {
            foreach (var configEntry in source.Configs)
            {
                // A serial entry counts as its ordinal and any other entry as 1. Two sources of
                // one serial config with ordinals 1 and 3 give 3.
                var outputCount = configEntry.IsSerial ? configEntry.SerialOrdinal : 1;
                if (!_AdvanceCounts.TryGetValue(configEntry.Config, out var previous) ||
                    outputCount > previous)
                {
                    _AdvanceCounts[configEntry.Config] = outputCount;
                }
            }
        }
    }

    public void AdvanceAfterSuccessfulMark(MarkOutputAttribution output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (_Completed)
            return;
        // Only sources that appear in the actual output still count, and their configs' counts are
        // rebuilt before advancing.
        _OutputSources.IntersectWith(output.TextSources);
        RebuildKnownOutputCounts();
        AdvanceAfterSuccessfulMark();
    }

    public void AdvanceAfterSuccessfulMark()
    {
        if (_Completed)
            return;

        // Restore the prepared runtime of configs that do not advance.
        RestoreSnapshots(config => !_AdvanceCounts.TryGetValue(config, out var count) || count <= 0);

        // Set only for the listed kinds. Other kinds still increment but do not mark the document
        // unsaved.
        bool advanced = false;
        foreach (var item in _AdvanceCounts)
        {
            for (int i = 0; i < item.Value; i++)
                AutoTextEngine.Increment(item.Key);
            if (item.Value > 0 && item.Key.Kind is AutoTextKind.SerialNumber or AutoTextKind.File
                or AutoTextKind.Keyboard or AutoTextKind.Serial or AutoTextKind.SQL or AutoTextKind.Network)
            {
                advanced = true;
            }
        }

        // Set before the history commit, so HasOutputHistory reads false from here on and a later
        // Dispose only closes the history.
        _Completed = true;
        CommitOutputHistory();
        if (advanced)
            (_OwningDocument ?? _CreationDocument)?.MarkAsUnsaved();

        // Prepared texts are notified first, then recorded texts not already notified, so each
        // text is notified once; root shapes follow the same pattern.
        foreach (var text in _PreparedTexts)
            text.NotifyAutoTextRuntimeChanged();
        foreach (var text in _Texts)
            if (!_PreparedTexts.Contains(text))
                text.NotifyAutoTextRuntimeChanged();
        foreach (var root in _PreparedRootShapes)
            root.InvalidateAutoTextRuntimeState();
        foreach (var root in _RootShapes)
            if (!_PreparedRootShapes.Contains(root))
                root.InvalidateAutoTextRuntimeState();
    }


    public void RestrictToMarkedTexts(ISet<Text> actuallyMarked)
    {
        ArgumentNullException.ThrowIfNull(actuallyMarked);
        if (_Completed)
            throw new InvalidOperationException("The auto-text transaction is already completed.");

        // Narrowing is done before completion, so AdvanceAfterSuccessfulMark uses only texts and
        // sources that were really marked.
        _Texts.IntersectWith(actuallyMarked);
        _OutputSources.RemoveWhere(source => !actuallyMarked.Contains(source.Text));

        // Multiple texts sharing a config contribute only the actually marked
        // maximum, not the sum of their individual traversals.
        _AdvanceCounts.Clear();
        // Counts are recomputed from scratch over the kept roots using only the remaining texts,
        // then output attribution overrides the counts of known configs.
        foreach (var root in _RootShapes)
        {
            foreach (var item in AutoTextShapeTraversal.GetAdvanceCounts(root, _Texts))
            {
                if (!_AdvanceCounts.TryGetValue(item.Key, out var current) || item.Value > current)
                    _AdvanceCounts[item.Key] = item.Value;
            }
        }

        RebuildKnownOutputCounts();
    }

    /// <summary>
    /// Returns true when an enabled text object was gathered without any prepared
    /// track attributing auto-text output to it.
    /// </summary>
    public bool HasUnattributedText(IEnumerable<LaserTrack> preparedTracks)
    {
        // Reference equality matches the sets used elsewhere, so texts with equal values are still
        // treated as distinct.
        var attributed = new HashSet<Text>(ReferenceEqualityComparer.Instance);
        foreach (var track in preparedTracks)
        {
            if (track?.AutoTextSources != null)
                attributed.UnionWith(track.AutoTextSources);
        }

        // False when no texts were recorded.
        return _Texts.Any(text => !attributed.Contains(text));
    }

    public void RollbackUnsuccessfulMark()
    {
        // The history is closed even after a successful advance, which makes Dispose safe to call
        // after either ending.
        CloseOutputHistory();
        if (_Completed)
            return;
        // Every snapshot is restored, including those of configs that had a positive count.
        RestoreSnapshots(_ => true);
        _Completed = true;
        // Only prepared texts and roots are notified here, because recorded but unprepared ones
        // had no runtime changed by preparation.
        foreach (var text in _PreparedTexts)
            text.NotifyAutoTextRuntimeChanged();
        foreach (var root in _PreparedRootShapes)
            root.InvalidateAutoTextRuntimeState();
    }

    /// <summary>
    /// Disposing an uncompleted state rolls it back, so a using block undoes any mark that never
    /// called AdvanceAfterSuccessfulMark.
    /// </summary>
    public void Dispose() => RollbackUnsuccessfulMark();

    private void RestoreSnapshots(Func<AutoTextConfig, bool> predicate)
    {
        foreach (var item in _PreparationSnapshots)
        {
            if (predicate(item.Key))
                item.Value.Restore(item.Key);
        }
    }

    private void CaptureOwningDocument(Shape? shape)
    {
        // The first shape with an owner document wins; later shapes from other documents do not
        // replace it.
        if (_OwningDocument == null && shape?.OwnerDocument is Model model)
            _OwningDocument = model;
    }

    /// <summary>
    /// Copies the runtime fields of source onto destination by capturing a snapshot and restoring
    /// it.
    /// </summary>
    internal static void CopyPreparedRuntime(AutoTextConfig source, AutoTextConfig destination)
    {
        RuntimeSnapshot.Capture(source).Restore(destination);
    }

    /// <summary>
    /// Serializes the runtime fields, so two configs with equal runtime state produce equal keys.
    /// </summary>
    internal static string PreparedRuntimeKey(AutoTextConfig? config)
        => config == null ? "" : JsonSerializer.Serialize(RuntimeSnapshot.Capture(config));

    /// <summary>
    /// Value record of every runtime field a mark can change. A field added to AutoTextConfig must
    /// be added to both Capture and Restore, or a rollback leaves it changed.
    /// </summary>
    private readonly record struct RuntimeSnapshot(
        long CurrentValue,
        int CurrentRepeat,
        DateTime LastResetTime,
        string LastNetworkInput,
        string LastSerialInput,
        string LastFileInput,
        bool HasPreparedFileInput,
        int LastFileRecordCount,
        string LastKeyboardInput,
        string LastSqlInput,
        int LastSqlRecordCount,
        bool HasPreparedSqlInput)
    {
        internal static RuntimeSnapshot Capture(AutoTextConfig config) => new(
            config.CurrentValue,
            config.CurrentRepeat,
            config.LastResetTime,
            config.LastNetworkInput,
            config.LastSerialInput,
            config.LastFileInput,
            config.HasPreparedFileInput,
            config.LastFileRecordCount,
            config.LastKeyboardInput,
            config.LastSqlInput,
            config.LastSqlRecordCount,
            config.HasPreparedSqlInput);

        internal void Restore(AutoTextConfig config)
        {
            config.CurrentValue = CurrentValue;
            config.CurrentRepeat = CurrentRepeat;
            config.LastResetTime = LastResetTime;
            config.LastNetworkInput = LastNetworkInput;
            config.LastSerialInput = LastSerialInput;
            config.LastFileInput = LastFileInput;
            config.HasPreparedFileInput = HasPreparedFileInput;
            config.LastFileRecordCount = LastFileRecordCount;
            config.LastKeyboardInput = LastKeyboardInput;
            config.LastSqlInput = LastSqlInput;
            config.LastSqlRecordCount = LastSqlRecordCount;
            config.HasPreparedSqlInput = HasPreparedSqlInput;
        }
    }
}
