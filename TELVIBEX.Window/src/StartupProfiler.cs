/*
 * Records named startup milestones with high-resolution timestamps and writes them as a
 * tab-separated UTF-8 trace, controlled entirely by environment variables that are read once.
 * Initialize, called directly or lazily through EnsureInitialized from every public member,
 * captures the start time and the flags under the Sync lock. Mark appends samples, and each of the
 * three Signal methods records its stage once. When UI, hardware and splash have all been
 * signalled, a FullReady sample is added and the snapshot is written; in benchmark mode with exit
 * enabled, the application is then asked to shut down. Each write rewrites the whole file from the
 * shared sample list, so a later flush supersedes an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using SysApplication = System.Windows.Application;
using SysThread = System.Threading.Thread;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 启动阶段计时器。默认关闭，启用后写入 UTF-8 跟踪文件。
    /// </summary>
    internal static class StartupProfiler
    {
        /// <summary>
        /// Guards Samples, _sequence and the ready flags; file output happens outside the lock on a
        /// copied list.
        /// </summary>
        private static readonly object Sync = new();
        private static readonly List<Sample> Samples = [];
        private static bool _initialized;
        private static bool _enabled;
        private static bool _benchmarkMode;
        private static bool _benchmarkExit;
        private static bool _benchmarkSkipWindowPlacement;
        private static string? _benchmarkLanguage;
        private static bool _uiReady;
        private static bool _hardwareReady;
        private static bool _splashClosed;
        private static bool _fullReady;
        private static long _startTimestamp;
        /// <summary>
        /// Increasing counter that breaks ties between samples with identical timestamps when
        /// sorting.
        /// </summary>
        private static long _sequence;
        private static DateTime _startUtc;
        private static string? _traceFile;

        internal static bool IsEnabled
        {
            get
            {
                EnsureInitialized();
                return _enabled;
            }
        }

        internal static bool IsBenchmarkMode
        {
            get
            {
                EnsureInitialized();
                return _benchmarkMode;
            }
        }

        /// <summary>
        /// Skipping window placement requires both benchmark mode and its own flag.
        /// </summary>
        internal static bool SkipWindowPlacementForBenchmark
        {
            get
            {
                EnsureInitialized();
                return _benchmarkMode && _benchmarkSkipWindowPlacement;
            }
        }

        internal static string? BenchmarkLanguage
        {
            get
            {
                EnsureInitialized();
                return _benchmarkMode ? _benchmarkLanguage : null;
            }
        }

        /// <summary>
        /// Runs once under the lock: the first caller fixes the start timestamp, so
        /// Program.Main.Enter sits at 0 ms and all elapsed values are measured from that call.
        /// </summary>
        internal static void Initialize()
        {
            lock (Sync)
            {
                if (_initialized)
                    return;

                _startTimestamp = Stopwatch.GetTimestamp();
                _startUtc = DateTime.UtcNow;
                // Each flag accepts 1, true or yes in any letter case; anything else, including an
                // unset variable, means off.
                _enabled = IsTrue(Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_TRACE"));
                _benchmarkMode = IsTrue(Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_BENCHMARK"));
                _benchmarkExit = IsTrue(Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_BENCHMARK_EXIT"));
                _benchmarkSkipWindowPlacement = IsTrue(Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_SKIP_WINDOW_PLACEMENT"));
                _benchmarkLanguage = Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_BENCHMARK_LANGUAGE");
                _traceFile = Environment.GetEnvironmentVariable("TELVIBEX_STARTUP_TRACE_FILE");
                _initialized = true;

                if (_enabled)
                    AddSampleLocked("Program.Main.Enter", _startTimestamp);
            }
        }

        /// <summary>
        /// Blank stage names are dropped, and when tracing is off the method returns before taking
        /// the lock.
        /// </summary>
        internal static void Mark(string stage)
        {
            EnsureInitialized();
            if (!_enabled || string.IsNullOrWhiteSpace(stage))
                return;

            lock (Sync)
                AddSampleLocked(stage, Stopwatch.GetTimestamp());
        }

        internal static void SignalUiReady()
        {
            SignalReady(ref _uiReady, "Startup.UiReady");
        }

        internal static void SignalHardwareReady()
        {
            SignalReady(ref _hardwareReady, "Startup.HardwareReady");
        }

        internal static void SignalSplashClosed()
        {
            SignalReady(ref _splashClosed, "Startup.SplashClosed");
        }

        /// <summary>
        /// Adds an optional final stage, then writes every sample collected so far; does nothing
        /// when tracing is disabled.
        /// </summary>
        internal static void Flush(string stage)
        {
            EnsureInitialized();
            if (!_enabled)
                return;

            if (!string.IsNullOrWhiteSpace(stage))
                Mark(stage);

            WriteSnapshot();
        }

        /// <summary>
        /// The flag is passed by ref so one routine serves all three signals. Checking and setting
        /// it under the lock records each stage once even with concurrent callers, and only the
        /// call that completes the set writes the snapshot, after the lock is released.
        /// </summary>
        private static void SignalReady(ref bool flag, string stage)
        {
            EnsureInitialized();
            if (!_enabled)
                return;

            bool writeSnapshot = false;
            lock (Sync)
            {
                if (flag)
                    return;

                flag = true;
                AddSampleLocked(stage, Stopwatch.GetTimestamp());
                // _fullReady keeps FullReady from being added a second time.
                if (!_fullReady && _uiReady && _hardwareReady && _splashClosed)
                {
                    _fullReady = true;
                    AddSampleLocked("Startup.FullReady", Stopwatch.GetTimestamp());
                    writeSnapshot = true;
                }
            }

            if (!writeSnapshot)
                return;

            WriteSnapshot();
            if (_benchmarkMode && _benchmarkExit)
                RequestBenchmarkExit();
        }

        /// <summary>
        /// Shutdown is posted to the application's dispatcher at Send priority, so the request can
        /// come from any thread. It is skipped once shutdown has started, and any failure is
        /// ignored.
        /// </summary>
        private static void RequestBenchmarkExit()
        {
            try
            {
                var dispatcher = SysApplication.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                static void RequestExit()
                {
                    SysApplication.Current?.Shutdown();
                }

                dispatcher.BeginInvoke(RequestExit, System.Windows.Threading.DispatcherPriority.Send);
            }
            catch
            {
            }
        }

        private static void WriteSnapshot()
        {
            try
            {
                List<Sample> samples;
                string traceFile;
                DateTime startUtc;
                lock (Sync)
                {
                    // Sorting by timestamp, then sequence, keeps the file chronological even when
                    // samples were added out of order; ToList copies the list so formatting can
                    // run outside the lock.
                    samples = Samples.OrderBy(sample => sample.Timestamp).ThenBy(sample => sample.Sequence).ToList();
                    traceFile = ResolveTraceFileLocked();
                    startUtc = _startUtc;
                }

                string? directory = Path.GetDirectoryName(traceFile);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                var builder = new StringBuilder(2048);
                builder.AppendLine("# TELVIBEX startup trace v1");
                builder.Append("# pid=").Append(Process.GetCurrentProcess().Id)
                    .Append(" start_utc=").Append(startUtc.ToString("O", CultureInfo.InvariantCulture))
                    .Append(" clr=").Append(Environment.Version)
                    .Append(" os=").AppendLine(Environment.OSVersion.VersionString);
                builder.AppendLine("elapsed_ms\tdelta_ms\tthread_id\tstage");

                // Each delta is measured from the previous row, and the first row's delta equals
                // its elapsed time; rows at 0.000 and 12.500 ms give deltas 0.000 and 12.500.
                double previousMs = 0;
                foreach (var sample in samples)
                {
                    double elapsedMs = ToMilliseconds(sample.Timestamp - _startTimestamp);
                    double deltaMs = elapsedMs - previousMs;
                    builder.Append(elapsedMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\t')
                        .Append(deltaMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\t')
                        .Append(sample.ThreadId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                        .AppendLine(Sanitize(sample.Stage));
                    previousMs = elapsedMs;
                }

                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(traceFile, builder.ToString(), new UTF8Encoding(false));
            }
            catch
            {
                // 性能采集绝不允许影响业务启动。
            }
        }

        private static void AddSampleLocked(string stage, long timestamp)
        {
            Samples.Add(new Sample
            {
                Sequence = ++_sequence,
                Timestamp = timestamp,
                ThreadId = SysThread.CurrentThread.ManagedThreadId,
                Stage = stage
            });
        }

        /// <summary>
        /// An explicit path may contain %VAR% references, which are expanded and made absolute.
        /// Otherwise the name combines the start time to the millisecond with the process id, under
        /// a TELVIBEX\StartupTrace folder in the temp directory.
        /// </summary>
        private static string ResolveTraceFileLocked()
        {
            if (!string.IsNullOrWhiteSpace(_traceFile))
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(_traceFile));

            string name = "startup-" + _startUtc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
                + "-" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + ".log";
            return Path.Combine(Path.GetTempPath(), "TELVIBEX", "StartupTrace", name);
        }

        private static double ToMilliseconds(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds; at 10,000,000 ticks per second, 25,000
            // ticks give 2.5 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        private static bool IsTrue(string? value)
        {
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static string Sanitize(string? value)
        {
            // Tabs and line breaks would split a column or a row, so they become spaces; null
            // becomes an empty string.
            return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void EnsureInitialized()
        {
            // Unlocked fast path; Initialize checks the flag again under the lock.
            if (!_initialized)
                Initialize();
        }

        private sealed class Sample
        {
            public long Sequence;
            public long Timestamp;
            public int ThreadId;
            public string Stage = string.Empty;
        }
    }
}
