/*
 * Appends single-line text entries to a file and rotates it into numbered archives when the next
 * write would take it past a byte limit. The constructor checks its arguments and fixes the full
 * path once. AppendLine caps and flattens the entry, then takes a lock that every instance in the
 * process shares for the same path. Under that lock it rotates and then appends. Any failure
 * during a write is swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace TELVIBEX.Core.Diagnostics;

/// <summary>
/// Self-contained append-only log with deterministic size-based rotation.
///
/// An individual diagnostic entry is also bounded before it reaches the file.
/// </summary>
public sealed class BoundedDiagnosticLog
{
  public const long DefaultMaximumBytes = 512L * 1024L;
  public const int DefaultArchiveCount = 2;
  public const int MaximumEntryCharacters = 16 * 1024;
  private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
  /// <summary>
  /// Keyed by full path and compared without case, so instances pointing at "C:\Logs\a.log" and
  /// "c:\logs\A.LOG" share one lock object. The lock only serializes writers inside this process.
  /// </summary>
  private static readonly ConcurrentDictionary<string, object> PathLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
  private readonly string _path;
  private readonly long _maximumBytes;
  private readonly int _archiveCount;

  public BoundedDiagnosticLog(string path,
    long maximumBytes = DefaultMaximumBytes,
    int archiveCount = DefaultArchiveCount)
  {
    if (string.IsNullOrWhiteSpace(path))
      throw new ArgumentException("A diagnostic log path is required.", nameof(path));
    if (maximumBytes < 128L)
      throw new ArgumentOutOfRangeException(nameof(maximumBytes));
    // With an archive count of 0, rotation deletes the file instead of keeping a copy.
    if (archiveCount < 0 || archiveCount > 8)
      throw new ArgumentOutOfRangeException(nameof(archiveCount));
    // Resolving the full path once keeps the lock key and the archive names independent of later
    // changes to the working directory.
    _path = System.IO.Path.GetFullPath(path);
    _maximumBytes = maximumBytes;
    _archiveCount = archiveCount;
  }

  public string Path => _path;
  public long MaximumBytes => _maximumBytes;
  public int ArchiveCount => _archiveCount;

  public void AppendLine(string safeText)
  {
    try {
      var newlineBytes = Utf8NoBom.GetByteCount(Environment.NewLine);
      // Dividing by 4 bounds the entry's UTF-8 size, so an entry plus its newline fits in an empty
      // file. With the default 524288 bytes and a two-byte newline, 524286 / 4 = 131071, which is
      // then capped at 16384 characters. At the 128-byte minimum it is 126 / 4 = 31 characters.
      var effectiveLimit = Math.Max(1L, _maximumBytes - newlineBytes);
      var maximumCharacters = (int)Math.Min((long)MaximumEntryCharacters, Math.Max(1L, effectiveLimit / 4L));
      var normalized = NormalizeEntry(safeText, maximumCharacters);
      var bytes = Utf8NoBom.GetBytes(normalized + Environment.NewLine);
      var fileLock = PathLocks.GetOrAdd(_path, _ => new object());
      lock (fileLock) {
        var directory = System.IO.Path.GetDirectoryName(_path);
        // The directory is recreated on every write, so logging continues if someone deletes it.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        RotateIfNeeded(bytes.Length);
        // Sharing read, write and delete lets other processes tail, append to or remove the file
        // while it is open.
        using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) {
          stream.Write(bytes, 0, bytes.Length);
          stream.Flush(false);
        }
      }
    } catch {
      // Diagnostic logging must never disturb an industrial workflow.
    }
  }

  private void RotateIfNeeded(int incomingBytes)
  {
    // A missing or empty file is never rotated, so an entry always lands somewhere. Example: with
    // a limit of 1000, a current size of 990 and 20 incoming bytes, 1010 > 1000 triggers rotation.
    var current = File.Exists(_path) ? new FileInfo(_path).Length : 0L;
    if (current == 0L || current + incomingBytes <= _maximumBytes)
      return;
    if (_archiveCount <= 0) {
      File.Delete(_path);
      return;
    }
    // Shifting starts from the oldest archive so no archive is overwritten before it has moved.
    // With a count of 2: delete .2, move .1 to .2, then move the live file to .1.
    var oldest = ArchivePath(_archiveCount);
    if (File.Exists(oldest)) File.Delete(oldest);
    for (var index = _archiveCount - 1; index >= 1; index--) {
      var source = ArchivePath(index);
      if (File.Exists(source)) File.Move(source, ArchivePath(index + 1), true);
    }
    File.Move(_path, ArchivePath(1), true);
  }

  private string ArchivePath(int index) => $"{_path}.{index}";

  private static string NormalizeEntry(string value, int maximumCharacters)
  {
    if (string.IsNullOrEmpty(value)) return string.Empty;
    // Truncation happens before newline replacement, so the character cap counts the original
    // characters. A null or empty value becomes an empty line.
    var length = Math.Min(value.Length, maximumCharacters);
    var builder = new StringBuilder(length);
    for (var index = 0; index < length; index++) {
      var c = value[index];
      // A newline in a single entry would make line-based parsing of the log ambiguous.
      builder.Append(c == '\n' || c == '\r' ? ' ' : c);
    }
    return builder.ToString();
  }
}
