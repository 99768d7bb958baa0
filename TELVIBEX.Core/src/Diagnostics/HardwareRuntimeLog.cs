/*
 * Writes one-line diagnostic records to a single file shared by the whole process. Each record
 * holds a local timestamp, process and thread ids, an event name, an optional message, key=value
 * data and an optional exception. The file path is built lazily under the user's roaming
 * application-data folder unless ConfigureDirectory replaces it first. One Sync object guards both
 * the path and every append. Any failure while building or writing a record is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TELVIBEX.Core.Diagnostics;

/// <summary>
/// Lightweight diagnostics for hardware communication.
///
/// Every consumer in the process appends to one common log file; each line carries the process and
/// thread identifiers so incidents can be correlated.
/// </summary>
public static class HardwareRuntimeLog
{
  private const int MaxValueLength = 4096;
  private const int MaxExceptionLength = 32768;
  private static readonly object Sync = new object();
  private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
  /// <summary>
  /// Stays null until the first read of LogPath or a successful ConfigureDirectory call. After that
  /// it only changes through ConfigureDirectory.
  /// </summary>
  private static string _logPath;

  public static string LogPath
  {
    get
    {
      lock (Sync) {
        if (_logPath == null) {
          // The Create option makes the application-data root exist. The deeper subfolders are
          // created in Write.
          var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "MivaNo",
            "Crash");
          _logPath = Path.Combine(directory, "TELVIBEX_Runtime.log");
        }
        return _logPath;
      }
    }
  }

  /// <summary>
  /// Only the directory can change; the file name stays fixed. A blank argument is ignored. A path
  /// that GetFullPath rejects leaves the previous path in place. Calling this after records are
  /// written sends later records to the new file.
  /// </summary>
  public static void ConfigureDirectory(string directory)
  {
    if (string.IsNullOrWhiteSpace(directory))
      return;
    try {
      var fullDirectory = Path.GetFullPath(directory);
      lock (Sync) { _logPath = Path.Combine(fullDirectory, "TELVIBEX_Runtime.log"); }
    } catch {
      // Diagnostics must never change application startup.
    }
  }

  public static void Write(string eventName, string message = null, IReadOnlyDictionary<string, object> data = null, Exception exception = null)
  {
    try {
      var builder = new StringBuilder(512);
      // The "O" format of a local DateTime includes the UTC offset, so records from different
      // machines or time zones can be ordered.
      builder.Append('[').Append(DateTime.Now.ToString("O", CultureInfo.InvariantCulture)).Append("] ")
             .Append("[pid=").Append(Environment.ProcessId).Append(" tid=").Append(Environment.CurrentManagedThreadId).Append("] ")
             .Append('[').Append(Clean(eventName, 256)).Append(']');
      // A message that is null, empty or only whitespace is left out entirely.
      if (!string.IsNullOrWhiteSpace(message))
        builder.Append(" message=\"").Append(Clean(message, MaxValueLength)).Append('"');
      if (data != null) {
        // Pairs are written in the dictionary's enumeration order. Keys are cut to 256 characters
        // and values to 4096, and values are not quoted.
        foreach (var pair in data) {
          builder.Append(' ').Append(Clean(pair.Key, 256)).Append('=').Append(Clean(FormatValue(pair.Value), MaxValueLength));
        }
      }
      if (exception != null) {
        // exception.ToString() carries the stack trace and inner exceptions, so it gets the larger
        // 32768-character cap.
        builder.Append(" exceptionType=").Append(Clean(exception.GetType().FullName, 512))
               .Append(" exception=\"").Append(Clean(exception.ToString(), MaxExceptionLength)).Append('"');
      }
      // This is the only line break in a record, because Clean has already escaped every CR, LF
      // and tab inside the fields.
      builder.AppendLine();
      // Reading LogPath takes Sync on its own, so the path is resolved before the append lock is
      // taken. Creating the directory happens outside that lock.
      var filePath = LogPath;
      var directory = Path.GetDirectoryName(filePath);
      if (!string.IsNullOrWhiteSpace(directory))
        Directory.CreateDirectory(directory);
      lock (Sync) { File.AppendAllText(filePath, builder.ToString(), Utf8NoBom); }
    } catch {
      // Never let diagnostics break factory operation. The caller's own exception handling remains authoritative.
    }
  }

  /// <summary>
  /// Null becomes "&lt;null&gt;". Formattable values use the invariant culture, so 1.5 is written
  /// as "1.5" whatever the machine's locale is.
  /// </summary>
  private static string FormatValue(object value)
  {
    if (value == null) return "<null>";
    if (value is DateTime dateTime) return dateTime.ToString("O", CultureInfo.InvariantCulture);
    if (value is DateTimeOffset dateTimeOffset) return dateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
    if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
    return value.ToString();
  }

  private static string Clean(string value, int maximumLength)
  {
    if (string.IsNullOrEmpty(value)) return string.Empty;
    var cleaned = value.Replace("\r", "\\r", StringComparison.Ordinal)
                       .Replace("\n", "\\n", StringComparison.Ordinal)
                       .Replace("\t", "\\t", StringComparison.Ordinal);
    // Escaping happens before the length check, so the escape sequences count toward the limit.
    // For example, a 5000-character message keeps its first 4096 characters followed by
    // "...<truncated>".
    return cleaned.Length <= maximumLength ? cleaned : cleaned.Substring(0, maximumLength) + "...<truncated>";
  }
}
