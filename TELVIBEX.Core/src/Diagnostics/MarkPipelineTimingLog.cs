using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TELVIBEX.Core.Diagnostics;

/// <summary>
/// Timing log of the marking pipeline (click, build, dispatch, board stages).
///
/// The log is on only while TELVIBEX_MARK_PIPELINE_LOG names a file; each entry is one JSON line
/// appended to it. The same switches also carry the two safety run modes the pipeline checks:
/// a preflight-only run (nothing is sent) and a hardware dark run (the board runs with zero emission).
/// </summary>
public static class MarkPipelineTimingLog
{
  public const string PathEnvironmentVariable = "TELVIBEX_MARK_PIPELINE_LOG";
  public const string PreflightOnlyEnvironmentVariable = "TELVIBEX_MARK_PREFLIGHT_ONLY";
  public const string HardwareDarkRunEnvironmentVariable = "TELVIBEX_MARK_HARDWARE_DARK_RUN";

  private static readonly object Sync = new object();
  private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
  private static long _sequence;
  private static string _sessionName;
  private static Stopwatch _sessionClock;

  /// <summary>The log path, or null while the log is off.</summary>
  public static string LogPath
  {
    get
    {
      var path = Environment.GetEnvironmentVariable(PathEnvironmentVariable);
      return string.IsNullOrWhiteSpace(path) ? null : path;
    }
  }

  public static bool IsEnabled => LogPath != null;

  /// <summary>Only the exact value "1" turns a mode on.</summary>
  public static bool IsPreflightOnly => IsSwitchOn(PreflightOnlyEnvironmentVariable);

  public static bool IsHardwareDarkRun => IsSwitchOn(HardwareDarkRunEnvironmentVariable);

  /// <summary>One id per operation, so every stage of it can be found under the same id.</summary>
  public static string NewOperationId(string prefix)
  {
    var sequence = Interlocked.Increment(ref _sequence);
    return $"{(string.IsNullOrWhiteSpace(prefix) ? "op" : prefix)}-{Environment.ProcessId}-{sequence}";
  }

  /// <summary>Starts the clock that later summaries of this marking session are measured from.</summary>
  public static void BeginSession(string name)
  {
    lock (Sync) {
      _sessionName = name;
      _sessionClock = Stopwatch.StartNew();
    }
  }

  /// <summary>Writes the time elapsed since <see cref="BeginSession"/> under the given label.</summary>
  public static void EmitSummary(string label)
  {
    string session;
    long? elapsed;
    lock (Sync) {
      session = _sessionName;
      elapsed = _sessionClock?.ElapsedMilliseconds;
    }
    Write(session, "Summary", label, elapsed, null, null);
  }

  public static void Write(
    string operationId,
    string eventName,
    string stage,
    long? elapsedMs = null,
    string status = null,
    IReadOnlyDictionary<string, object> data = null,
    Exception exception = null)
  {
    var path = LogPath;
    if (path == null)
      return;
    try {
      var entry = new Dictionary<string, object>
      {
        ["time"] = DateTimeOffset.Now.ToString("O"),
        ["pid"] = Environment.ProcessId,
        ["tid"] = Environment.CurrentManagedThreadId,
        ["operationId"] = operationId,
        ["event"] = eventName,
        ["stage"] = stage,
      };
      if (elapsedMs.HasValue)
        entry["elapsedMs"] = elapsedMs.Value;
      if (status != null)
        entry["status"] = status;
      if (data != null) {
        var values = new Dictionary<string, object>();
        foreach (var pair in data)
          values[pair.Key] = ToJsonValue(pair.Value);
        entry["data"] = values;
      }
      if (exception != null) {
        entry["exceptionType"] = exception.GetType().FullName;
        entry["exception"] = exception.ToString();
      }
      var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
      var directory = Path.GetDirectoryName(Path.GetFullPath(path));
      if (!string.IsNullOrEmpty(directory))
        Directory.CreateDirectory(directory);
      lock (Sync) { File.AppendAllText(path, line, Utf8NoBom); }
    } catch {
      // Timing diagnostics never change the marking run.
    }
  }

  private static bool IsSwitchOn(string variable) =>
    string.Equals(Environment.GetEnvironmentVariable(variable), "1", StringComparison.Ordinal);

  // Numbers, text and flags go into the line as they are; anything else as its text.
  private static object ToJsonValue(object value) => value switch
  {
    null => null,
    string or bool or int or long or double or float or decimal or short or byte or uint or ulong => value,
    Enum e => e.ToString(),
    IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
    _ => value.ToString(),
  };
}
