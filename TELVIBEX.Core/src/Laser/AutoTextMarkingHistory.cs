/*
 * Keeps a per-file history of engraved auto-text values as newline-delimited JSON batches, and
 * refuses output whose value already appears in a recent batch. Prepare groups entries by full
 * path, opens each file for read and write, keeps the stream open, and checks the existing batches
 * before anything is marked. PrepareAdditional adds entries to those open streams or opens new
 * ones. CommitSuccessfulOutput then appends one batch per file and disposes the instance, so it is
 * the last call. A file problem on an entry that needs the duplicate check aborts preparation;
 * other file problems are collected and returned from the commit.
 */
using System.Text;
using System.Text.Json;

namespace TELVIBEX.Core.Laser;

internal sealed class AutoTextMarkingHistory : IDisposable
{
    /// <summary>
    /// Streams opened during preparation and held until commit or Dispose; each full path appears
    /// once, compared case-insensitively.
    /// </summary>
    private readonly List<ReservedFile> _Files = [];
    /// <summary>
    /// Non-fatal file errors; they are still kept after Dispose.
    /// </summary>
    private readonly List<AutoTextHistoryFailure> _Failures = [];
    /// <summary>
    /// Writes no BOM and throws on invalid bytes; that decoder error is an ArgumentException, so
    /// IsFileError counts a corrupt file as a file error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private bool _Closed, _Committed;

    private AutoTextMarkingHistory() { }

    internal static AutoTextMarkingHistory Prepare(IEnumerable<AutoTextHistoryEntry> entries,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var result = new AutoTextMarkingHistory();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var grouped = new Dictionary<string, List<AutoTextHistoryEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entry == null) continue;
                try
                {
                    if (string.IsNullOrWhiteSpace(entry.FilePath))
                        throw new IOException("请选择雕刻文字记录文件。");
                    var path = Path.GetFullPath(entry.FilePath);
                    if (!grouped.TryGetValue(path, out var group)) grouped.Add(path, group = []);
                    group.Add(entry);
                }
                catch (Exception error) when (IsFileError(error))
                {
                    // 文件路径无效时无法完成本次输出前的检查，不能让检查被关闭。
                    if (entry.CheckDuplicate) throw CheckFailure(entry, error);
                    result._Failures.Add(new(entry.FilePath, error));
                }
            }

            // Opening files in sorted path order gives the same order on every run.
            foreach (var pair in grouped.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                FileStream? stream = null;
                var values = pair.Value.ToArray();
                try
                {
                    // OpenOrCreate treats a missing history file as empty, and FileShare.Read lets
                    // others read but not write while the stream is held.
                    stream = new FileStream(pair.Key, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    ValidateExisting(stream, values, now, cancellationToken);
                    // 其他块可能在一次构建中输出到同一路径；保留同一文件句柄，避免二次打开产生共享冲突。
                    result._Files.Add(new ReservedFile(pair.Key, stream, values));
                    // Setting the local to null hands ownership to result, so the finally block
                    // closes the stream only when it was not kept.
                    stream = null;
                }
                catch (DuplicateTextException)
                {
                    // A found duplicate propagates unchanged instead of becoming a check failure
                    // or a recorded failure.
                    throw;
                }
                catch (Exception error) when (IsFileError(error))
                {
                    // A malformed record raises InvalidDataException, which is an IOException, so
                    // it lands here too; one checking entry in the group is enough to abort.
                    var duplicateCheck = values.FirstOrDefault(value => value.CheckDuplicate);
                    if (duplicateCheck != null) throw CheckFailure(duplicateCheck, error);
                    result._Failures.Add(new(pair.Key, error));
                }
                finally
                {
                    stream?.Dispose();
                }
            }
            return result;
        }
        catch
        {
            // Closes every stream reserved so far before rethrowing.
            result.Dispose();
            throw;
        }
    }

    private static bool IsFileError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException;

    private static InvalidOperationException CheckFailure(AutoTextHistoryEntry entry, Exception error) =>
        new("无法检查自动文字“" + entry.ConfigName + "”的雕刻记录，请检查记录文件。", error);

    private static void ValidateExisting(FileStream stream, AutoTextHistoryEntry[] entries, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Reading starts from the beginning because earlier validation may have moved the
        // position; leaveOpen true keeps the stream usable after the reader is disposed.
        stream.Position = 0;
        using var reader = new StreamReader(stream, Utf8, false, 4096, true);
        var firstLine = true;
        while (reader.ReadLine() is { } line)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (firstLine)
            {
                line = line.TrimStart('\uFEFF');
                firstLine = false;
            }
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Each non-blank line is one batch in the format that CommitSuccessfulOutput writes.
            var batch = JsonSerializer.Deserialize<HistoryBatch>(line);
            if (batch == null || batch.Version != 1 || batch.Entries == null || batch.CompletedAtUtc == default ||
                batch.Entries.Any(value => value == null || value.Value == null || value.ConfigName == null))
                throw new InvalidDataException("雕刻文字记录格式不完整，请保留文件并检查。");
            foreach (var candidate in entries.Where(entry => entry.CheckDuplicate))
            {
                if (candidate.Days < 0)
                    throw new InvalidDataException("记录天数不能为负数。");
                // Days 0 means no age limit; otherwise a batch 10 days old is skipped when Days is
                // 7 and checked when Days is 10.
                if (candidate.Days != 0 && (now - batch.CompletedAtUtc).TotalDays > candidate.Days) continue;
                // A duplicate needs the same config id and exactly the same value, compared
                // case-sensitively.
                var existing = batch.Entries.Any(value => value.ConfigId == candidate.ConfigId &&
                    string.Equals(value.Value, candidate.Value, StringComparison.Ordinal));
                if (existing)
                    throw new DuplicateTextException(candidate);
            }
        }
        // Repeats the negative-days check for an empty file, where the loop body never runs.
        if (entries.Any(entry => entry.CheckDuplicate && entry.Days < 0))
            throw new InvalidDataException("记录天数不能为负数。");
    }

    private sealed class DuplicateTextException : InvalidOperationException
    {
        public DuplicateTextException(AutoTextHistoryEntry entry)
            : base("自动文字“" + entry.ConfigName + "”的内容已有雕刻记录，请修改内容或关闭重复检查。") { }
    }

    // 同一块中的文件判断独立应用，已通过的文件仍可提交且取消不会追加记录。
    internal void PrepareAdditional(IEnumerable<AutoTextHistoryEntry> entries, DateTimeOffset now, CancellationToken ct)
    {
        // Only allowed before commit and Dispose, while the streams are still held.
        ObjectDisposedException.ThrowIf(_Closed, this);
        if (_Committed) throw new InvalidOperationException("History has already been committed.");
        var invalid = new List<AutoTextHistoryEntry>();
        var reserved = new Dictionary<int, List<AutoTextHistoryEntry>>();
        foreach (var entry in entries.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            var index = -1;
            try
            {
                if (!string.IsNullOrWhiteSpace(entry.FilePath))
                {
                    var path = Path.GetFullPath(entry.FilePath);
                    index = _Files.FindIndex(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception error) when (IsFileError(error))
            {
                // 后续重算会报告同一无效路径。
            }
            // Entries with a blank or unresolvable path, or with a path not yet held, are passed
            // to Prepare below.
            if (index < 0) { invalid.Add(entry); continue; }
            if (!reserved.TryGetValue(index, out var group)) reserved.Add(index, group = []);
            group.Add(entry);
        }
        foreach (var pair in reserved)
        {
            ct.ThrowIfCancellationRequested();
            var file = _Files[pair.Key];
            var values = pair.Value.ToArray();
            try
            {
                ValidateExisting(file.Stream, values, now, ct);
                // The record copy shares the same stream and adds the new entries, so the commit
                // also writes them to this file.
                _Files[pair.Key] = file with { Entries = file.Entries.Concat(values).Distinct().ToArray() };
            }
            catch (DuplicateTextException)
            {
                throw;
            }
            catch (Exception error) when (IsFileError(error))
            {
                var duplicateCheck = values.FirstOrDefault(value => value.CheckDuplicate);
                if (duplicateCheck != null) throw CheckFailure(duplicateCheck, error);
                _Failures.Add(new(file.Path, error));
            }
        }
        // Prepare opens new files for the unmatched entries or records their failures, and it
        // throws under the same rules as the first preparation.
        using var additional = Prepare(invalid, now, ct);
        _Files.AddRange(additional._Files);
        _Failures.AddRange(additional._Failures);
        // Clearing transfers stream ownership to this instance, so disposing additional does not
        // close the streams just taken over.
        additional._Files.Clear();
    }

    internal IReadOnlyList<AutoTextHistoryFailure> CommitSuccessfulOutput(
        DateTimeOffset completedAt,
        IEnumerable<AutoTextHistoryEntry>? actualOutput = null)
    {
        // A repeated call returns the failures without writing again; this check comes before the
        // disposed check because the commit disposes the instance.
        if (_Committed) return _Failures.ToArray();
        ObjectDisposedException.ThrowIf(_Closed, this);
        _Committed = true;
        // Null records every prepared entry; otherwise only entries found in this set, by their
        // own equality, are written.
        var actual = actualOutput?.ToHashSet();
        // The finally block disposes the instance even if a non-file error escapes, so all held
        // streams get closed.
        try
        {
            foreach (var file in _Files)
            {
                try
                {
                    // Entries with the same config id and value are written once per batch.
                    var batchEntries = file.Entries.Where(entry => actual == null || actual.Contains(entry))
                        .DistinctBy(entry => (entry.ConfigId, entry.Value))
                        .Select(entry => new HistoryValue(entry.ConfigId, entry.ConfigName, entry.Value))
                        .ToArray();
                    // A file with nothing to record gets no empty batch.
                    if (batchEntries.Length == 0) continue;
                    var batch = new HistoryBatch(1, completedAt.ToUniversalTime(), batchEntries);
                    var appendNewLine = false;
                    // If the file does not end with a newline, one is written first so that the
                    // new batch starts on its own line.
                    if (file.Stream.Length > 0)
                    {
                        file.Stream.Position = file.Stream.Length - 1;
                        appendNewLine = file.Stream.ReadByte() != (byte)'\n';
                    }
                    file.Stream.Position = file.Stream.Length;
                    var bytes = Utf8.GetBytes((appendNewLine ? "\n" : "") + JsonSerializer.Serialize(batch) + "\n");
                    file.Stream.Write(bytes);
                    // Flush(true) asks for the bytes to reach the disk before the next file is
                    // written.
                    file.Stream.Flush(true);
                }
                catch (Exception error) when (IsFileError(error))
                {
                    // A failure on one file is recorded and the loop moves on to the remaining
                    // files.
                    _Failures.Add(new(file.Path, error));
                }
            }
            return _Failures.ToArray();
        }
        finally { Dispose(); }
    }

    public void Dispose()
    {
        // Safe to call more than once; errors from closing a stream are recorded rather than
        // thrown.
        if (_Closed) return;
        _Closed = true;
        foreach (var file in _Files)
        {
            try { file.Stream.Dispose(); }
            catch (Exception error) when (IsFileError(error)) { _Failures.Add(new(file.Path, error)); }
        }
        _Files.Clear();
    }

    /// <summary>
    /// One history line; reading requires Version 1, and CompletedAtUtc holds the UTC completion
    /// time.
    /// </summary>
    private sealed record HistoryBatch(int Version, DateTimeOffset CompletedAtUtc, HistoryValue[] Entries);
    private sealed record HistoryValue(Guid ConfigId, string ConfigName, string Value);
    private sealed record ReservedFile(string Path, FileStream Stream, AutoTextHistoryEntry[] Entries);
}
