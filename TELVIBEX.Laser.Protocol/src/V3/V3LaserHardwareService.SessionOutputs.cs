using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Laser.Protocol.V3;

public sealed partial class V3LaserHardwareService
{
    /// <summary>Build defaults of the live coordinator's FIFO guard, as the job log reports them.</summary>
    private static class V3LiveCoordinatorGuardSettings
    {
        /// <summary>The guard is off unless TELVIBEX_V3_FIFO_GUARD=1 asks for it.</summary>
        public const bool UseLongTimeoutGuard = V3SessionExecutor.FifoGuardBuildDefault;
        /// <summary>Lead (ms) below which the streaming guard plans a refill.</summary>
        public const double LongTimeoutMs50 = V3StreamingDeliveryGuardSettings.ProductionRefillTriggerLeadMilliseconds;
        /// <summary>Lead (ms) a refill restores.</summary>
        public const double LongTimeoutMs100 = V3StreamingDeliveryGuardSettings.ProductionTargetLeadMilliseconds;
        /// <summary>Per-action refill ceiling (ms).</summary>
        public const double LongTimeoutMs200 = V3StreamingDeliveryGuardSettings.ProductionMaxRefillMilliseconds;
    }

    /// <summary>Build defaults of the streaming flight recorder, as the job log reports them.</summary>
    private static class V3LiveCoordinatorStreamingFlightSettings
    {
        public const bool UseStreamingFlightRecorder = V3StreamingFlightRecorder.BuildDefaultEnabled;
        /// <summary>Classic and segmented streaming sessions read the same recorder switch.</summary>
        public const string ClassicOverrideEnvironmentName = V3StreamingFlightRecorder.EnvironmentVariable;
        public const string SegmentedOverrideEnvironmentName = V3StreamingFlightRecorder.EnvironmentVariable;
    }

    /// <summary>Named events of the desktop process go to the hardware runtime log.</summary>
    private static class V3DesktopLog
    {
        public static void Log(string eventName, string message) => HardwareRuntimeLog.Write(eventName, message);
    }

    /// <summary>Free-text lines of the mark pipeline go to the hardware runtime log.</summary>
    private static class PipelineDesktopLog
    {
        public static void Log(string message) => HardwareRuntimeLog.Write("V3.Pipeline", message);
    }

    /// 厂商加密会话的缓存元数据与身份凭据；执行器复位授权时清空，下次握手重新取得。
    private readonly object _vendorCipherMetadataLock = new();
    private byte[]? _vendorCipherMetadata;
    private byte[]? _vendorIdentityProof;

    /// <summary>取消后等待恢复(重连/复位)期间为 true；此时执行器收尾不重启状态监视。</summary>
    private volatile bool _cancelRecoveryPending;

    /// <summary>Marking-engine runs (<see cref="RunMarkingEngineAsync"/>) read these at submission.</summary>
    private volatile bool _deferMarkEndOutput;
    private volatile bool _runPostProcess = true;

    /// <summary>How a deferred mark-end output is released, as logged.</summary>
    private const string DeferredMarkEndOutputMode = "PulseAfterActualEndpoint";

    /// <summary>Set for a session admitted with forbidNonMarkingLightWhileBusy: no red light may start until it ends.</summary>
    private bool _nonMarkingLightForbidden;

    /// <summary>Processing generation whose successful executor still owes the mark-end pulse; -1 none.</summary>
    private long _deferredMarkEndGeneration = -1;

    /// <summary>出光输出（标刻中）在首个 EP2 批被接受后才置位。</summary>
    private bool TryDriveLightOutputForTransmission() => DriveMarkingStateOutputs(marking: true);

    /// <summary>Records that the executor of this session ended successfully, so the mark-end pulse is owed.</summary>
    private void RememberDeferredMarkEndOutput(V3SessionExecutor executor)
    {
        if (executor == null) return;
        Interlocked.Exchange(ref _deferredMarkEndGeneration, Interlocked.Read(ref _processingGeneration));
    }

    /// <summary>
    /// Sends the owed mark-end pulse in the background once the session has finished and no other
    /// operation holds the outputs; gives up after <paramref name="ackTimeoutMs"/>.
    /// </summary>
    private void ScheduleDeferredCompletionAfterActualEndpoint(int ackTimeoutMs, string dispatchMode)
    {
        long generation = Interlocked.Exchange(ref _deferredMarkEndGeneration, -1);
        if (generation < 0)
            throw new InvalidOperationException("No successful executor endpoint was recorded for the deferred mark-end output.");
        int timeoutMs = Math.Max(0, ackTimeoutMs);
        _ = Task.Run(async () =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // A newer session owns the outputs: the owed pulse belongs to a finished job.
                if (Interlocked.Read(ref _processingGeneration) != generation)
                    break;
                if (await PulseDeferredMarkEndOutputAsync().ConfigureAwait(false))
                    return;
                if (sw.ElapsedMilliseconds >= timeoutMs)
                    break;
                await Task.Delay(10).ConfigureAwait(false);
            }
            LogHardwareRuntime(
                "V3.Mark.DeferredMarkEndOutput.Dropped",
                "The deferred mark-end output could not be sent after the session endpoint.",
                parameters: new Dictionary<string, object?>
                {
                    ["mode"] = DeferredMarkEndOutputMode,
                    ["dispatchMode"] = dispatchMode,
                    ["ackTimeoutMs"] = ackTimeoutMs
                });
        });
    }

    /// <summary>Group boundary of a buffered session: the finished group becomes the current label and is announced.</summary>
    private void OnBufferedSessionBoundary(int groupIndex, string label)
    {
        CurrentGroupLabel = label;
        GroupCompleted?.Invoke(groupIndex, label);
        _statusMonitor.PublishLayer(groupIndex, label);
    }

    /// <summary>
    /// MOPA start delay in whole microseconds: the configured MO delay, raised to the MOPA window
    /// when the window is longer. False when no MOPA fiber configuration applies (the delay is
    /// then the configured MO delay alone).
    /// </summary>
    private bool TryResolveMopaStartDelay(V3FiberSessionConfig? configuration, double mopaWindowUs, out uint moDelayUs)
    {
        double window = double.IsFinite(mopaWindowUs) && mopaWindowUs > 0 ? mopaWindowUs : 0.0;
        double configured = double.IsFinite(_moDelayUs) && _moDelayUs > 0 ? _moDelayUs : 0.0;
        bool mopa = configuration is { Applies: true } && configuration.LaserType == (byte)V3Protocol.LaserType.Mopa;
        double delay = mopa ? Math.Max(configured, window) : configured;
        moDelayUs = (uint)Math.Min(Math.Round(delay), uint.MaxValue);
        return mopa;
    }

    /// <summary>Logs the MOPA configuration a job is about to rely on (AUX words masked to their command bits).</summary>
    private void LogMopaConfigurationEnsure(
        V3FiberSessionConfig? configuration,
        string? device = null,
        uint valueMask = uint.MaxValue,
        uint? moDelay = null)
    {
        LogHardwareRuntime(
            "V3.Mopa.ConfigurationEnsure",
            configuration == null ? "No fiber configuration applies." : null,
            parameters: new Dictionary<string, object?>
            {
                ["device"] = device ?? _openedDevicePath ?? "<none>",
                ["fiberModel"] = configuration?.ModelName ?? "<none>",
                ["laserType"] = configuration?.LaserType,
                ["usesMopaAux"] = configuration?.UsesMopaAux ?? false,
                ["auxTiming"] = configuration == null ? null : $"0x{configuration.AuxTiming & valueMask:X8}",
                ["profile"] = configuration == null ? null : $"0x{configuration.ProfileValue & valueMask:X8}",
                ["mopaWindowUs"] = configuration?.EffectiveMopaWindowUs,
                ["moDelayUs"] = moDelay.HasValue ? moDelay.Value : (object)"<unchanged>"
            });
    }

    /// <summary>A job that sets no marking flow control streams with it on (the safe refill
    /// boundaries the FIFO guard refills at).</summary>
    private static bool NormalizeMarkingFlowControl(bool? markingFlowControl) => markingFlowControl ?? true;
}
