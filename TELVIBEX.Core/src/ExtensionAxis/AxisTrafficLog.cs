/*
 * Stamps each log line with UTC time and holds it in an in-memory queue capped at 4096 entries. A
 * thread-pool drain writes the queue to a size-bounded file log. Log enqueues and requests a
 * drain, and a flag keeps at most one Drain queued or running. Drain reschedules itself if entries
 * arrive as it finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// AXIS 自己的一份日志：条目先入队，再由线程池异步写入有界诊断日志。
    /// </summary>
    public static class AxisTrafficLog
    {
        /// <summary>
        /// 日志位于扩展轴配置根目录下的 <c>diagnostics\extension-axis-relief.log</c>，1 MB 上限。
        /// </summary>
        private static readonly BoundedDiagnosticLog Sink = new BoundedDiagnosticLog(
            Path.Combine(ExtensionAxisConfigPaths.ConfigRootDirectory, "diagnostics", "extension-axis-relief.log"),
            1048576L,
            2);

        private const int MaximumQueuedEntries = 4096;
        private static readonly ConcurrentQueue<string> Pending = new ConcurrentQueue<string>();
        private static int _pendingCount;
        private static int _drainScheduled;

        public static string CurrentPath => Sink.Path;

        public static void Log(string line)
        {
            var stamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            Pending.Enqueue(stamp + " " + line);
            var count = Interlocked.Increment(ref _pendingCount);
            // Past the cap the oldest entries are dropped: the 4097th pending line discards one
            // from the front, bringing the count back to 4096.
            while (count > MaximumQueuedEntries && Pending.TryDequeue(out _))
            {
                count = Interlocked.Decrement(ref _pendingCount);
            }
            ScheduleDrain();
        }

        private static void ScheduleDrain()
        {
            // Only the caller that flips the flag from 0 to 1 queues a drain; any other caller
            // leaves its entry for that drain.
            if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(static _ => Drain());
        }

        private static void Drain()
        {
            try
            {
                while (Pending.TryDequeue(out var item))
                {
                    Interlocked.Decrement(ref _pendingCount);
                    Sink.AppendLine(item);
                }
            }
            finally
            {
                Volatile.Write(ref _drainScheduled, 0);
                // A Log call made after the loop emptied the queue but before the flag was cleared
                // had its schedule refused, so this recheck picks up its entry.
                if (!Pending.IsEmpty) ScheduleDrain();
            }
        }
    }
}
