/*
 * Appends one JSON object per line to a log file in a folder on the user's desktop, recording
 * events of a multi-board marking dispatch. Write flattens optional board and job data into one
 * entry, using empty strings or zero where the board, job or their members are null. It then
 * serializes the entry and appends it. NewOperationId gives callers one id that ties together the
 * events of a single dispatch. Any exception while building or writing an entry is swallowed, so a
 * logging failure is never seen by the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Append-only fact log for multi-board dispatch.
/// It records inputs, target board identity, and outcome timing.
/// </summary>
internal static class MultiBoardDispatchAuditLog
{
    private const string DirectoryName = "TELVIBEX_MultiHeadLogs";
    private const string FileName = "multi-board-dispatch.jsonl";
    private static readonly object WriteLock = new();
    /// <summary>
    /// With no byte-order mark, no preamble bytes are written ahead of the first JSON line.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        DirectoryName);

    public static string DefaultLogPath => Path.Combine(DefaultDirectory, FileName);

    /// <summary>
    /// The id is "multi-board-", a UTC timestamp in yyyyMMddTHHmmssfff form, a hyphen, then 32 hex
    /// digits from a new Guid with no hyphens.
    /// </summary>
    public static string NewOperationId()
        => $"multi-board-{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}";

    public static void Write(
        string operationId,
        string eventName,
        string dispatchMode,
        LaserBoardConnection? board = null,
        MultiHeadBoardJob? job = null,
        bool? success = null,
        string? error = null,
        long? durationMs = null)
    {
        try
        {
            var entry = new MultiBoardDispatchAuditEntry
            {
                TimestampUtc = DateTime.UtcNow.ToString("O"),
                ProcessId = Environment.ProcessId,
                OperationId = operationId ?? string.Empty,
                Event = eventName ?? string.Empty,
                DispatchMode = dispatchMode ?? string.Empty,
                BoardNumber = board?.Number,
                BoardStableId = board?.StableId ?? string.Empty,
                BoardDisplayName = board?.DisplayName ?? string.Empty,
                SerialNumber = board?.SerialNumber ?? string.Empty,
                ModelName = board?.ModelName ?? string.Empty,
                ModelCode = board?.ModelCode,
                HeadId = job?.Head?.HeadId ?? string.Empty,
                HeadName = job?.Head?.Name ?? string.Empty,
                GroupCount = job?.Groups?.Count ?? 0,
                TrackCount = job?.TrackCount ?? 0,
                PointCount = job?.PointCount ?? 0,
                Success = success,
                Error = Truncate(error, maxLength: 2048),
                DurationMs = durationMs,
            };

            // The folder is created on every call because AppendAllText creates the file but not a
            // missing directory; the call does nothing if the folder already exists.
            Directory.CreateDirectory(DefaultDirectory);
            var json = JsonSerializer.Serialize(entry);
            // The lock only serializes appends within this process, so lines from threads don't
            // interleave; other processes are not coordinated, which is why ProcessId is recorded.
            lock (WriteLock)
            {
                File.AppendAllText(DefaultLogPath, json + Environment.NewLine, Utf8NoBom);
            }
        }
        catch (Exception)
        {
            // Dispatch auditing must never change the hardware result visible to the marking flow.
        }
    }

    /// <summary>
    /// Null becomes an empty string, and longer text keeps only its first maxLength characters: an
    /// error of 3000 characters keeps its first 2048.
    /// </summary>
    private static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value ?? string.Empty;
        }

        return value[..maxLength];
    }

    /// <summary>
    /// Property names become the JSON keys, and nullable values such as Success are written as null
    /// when not given.
    /// </summary>
    private sealed class MultiBoardDispatchAuditEntry
    {
        public string TimestampUtc { get; init; } = string.Empty;
        public int ProcessId { get; init; }
        public string OperationId { get; init; } = string.Empty;
        public string Event { get; init; } = string.Empty;
        public string DispatchMode { get; init; } = string.Empty;
        public int? BoardNumber { get; init; }
        public string BoardStableId { get; init; } = string.Empty;
        public string BoardDisplayName { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public string ModelName { get; init; } = string.Empty;
        public int? ModelCode { get; init; }
        public string HeadId { get; init; } = string.Empty;
        public string HeadName { get; init; } = string.Empty;
        public int GroupCount { get; init; }
        public int TrackCount { get; init; }
        public int PointCount { get; init; }
        public bool? Success { get; init; }
        public string Error { get; init; } = string.Empty;
        public long? DurationMs { get; init; }
    }
}
