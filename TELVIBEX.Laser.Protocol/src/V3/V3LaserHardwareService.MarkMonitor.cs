/*
 * Turns V3 status frames and group boundaries into text for monitor subscribers, and writes trace
 * entries to the hardware runtime log. MarkStatusMonitor raises the session-status string on every
 * Publish, but raises phase and output events only when their value changes. MarkTrace serializes
 * optional data to JSON and ignores any failure.
 */
using System.Globalization;
using System.Text.Json;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

public sealed partial class V3LaserHardwareService
{
    /// <summary>
    /// 打标监视：把状态帧与分组边界整理成监视窗口的文字字段(会话状态、阶段、图层、出光)。
    /// 只有订阅者存在时才会格式化。
    /// </summary>
    private sealed class MarkStatusMonitor
    {
        /// <summary>
        /// Starts as null, and every computed phase is non-null, so the first Publish always raises
        /// PhaseUpdated.
        /// </summary>
        private string? _phase;
        /// <summary>
        /// Starts at -1 while on is only 0 or 1, so the first Publish always raises
        /// OutputOnChanged.
        /// </summary>
        private int _outputOn = -1;

        public event Action<string>? LayerInfoUpdated;
        public event Action<string>? SessionStatusUpdated;
        public event Action<string>? PhaseUpdated;
        public event Action<bool>? OutputOnChanged;

        public void Publish(ILaserProtocol.V3Status status)
        {
            // The handler is read into a local once, so the null check and the call use the same
            // delegate.
            var sessionStatus = SessionStatusUpdated;
            if (sessionStatus != null)
            {
                sessionStatus(string.Format(
                    CultureInfo.InvariantCulture,
                    "session=0x{0:X2} alarm=0x{1:X2} fifo={2} x={3} y={4}",
                    status.SessionStatus, status.AlarmFlags, status.FifoFill, status.CurrentX, status.CurrentY));
            }

            // Paused outranks marking: an active, paused frame that is also marking reports
            // "Paused".
            string phase = !status.SessionActive ? "Idle"
                : status.Paused ? "Paused"
                : status.MarkingActive ? "Marking"
                : "Session";
            // Exchange returns the previous phase, so the event fires only when the new phase
            // differs from it.
            if (!string.Equals(Interlocked.Exchange(ref _phase, phase), phase, StringComparison.Ordinal))
                PhaseUpdated?.Invoke(phase);

            int on = status.MarkingActive ? 1 : 0;
            if (Interlocked.Exchange(ref _outputOn, on) != on)
                OutputOnChanged?.Invoke(on == 1);
        }

        /// <summary>
        /// A null label becomes empty, so group 3 gives "#3 " with a trailing space.
        /// </summary>
        public void PublishLayer(int groupIndex, string? label)
            => LayerInfoUpdated?.Invoke(string.Format(
                CultureInfo.InvariantCulture, "#{0} {1}", groupIndex, label ?? string.Empty));
    }

    /// <summary>打标过程的结构化诊断记录，写入硬件运行日志。</summary>
    private sealed class MarkTrace
    {
        public void Add(string area, string eventName, string message, object? data = null)
        {
            // Serialization and log failures are swallowed, so tracing cannot abort a mark.
            try
            {
                // Area "mark" with event "monitor.phase" is logged as
                // "V3.Trace.mark.monitor.phase".
                HardwareRuntimeLog.Write(
                    "V3.Trace." + area + "." + eventName,
                    message,
                    data == null ? null : new Dictionary<string, object>
                    {
                        ["data"] = JsonSerializer.Serialize(data)
                    });
            }
            catch
            {
            }
        }
    }

    private readonly MarkStatusMonitor _statusMonitor = new();
    private readonly MarkTrace _pointTrace = new();

    /// <summary>监视窗口标题：板卡型号、序列号与开始时刻。</summary>
    private string BuildMarkMonitorTitle()
        => string.Format(
            CultureInfo.InvariantCulture,
            "V3 {0} {1} {2:yyyy-MM-dd HH:mm:ss}",
            string.IsNullOrEmpty(_boardModelName) ? "<unknown>" : _boardModelName,
            string.IsNullOrEmpty(_boardSerialNumber) ? "<no-sn>" : _boardSerialNumber,
            DateTime.Now);
}
