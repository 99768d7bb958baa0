using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// The state one protocol-trace execution shares with its list callbacks, recovery guards and
    /// polygon runs: the request, the owned transport and list session, the lease it runs under
    /// and the counters and flags the steps update.
    /// </summary>
    private sealed class ExecutionScope
    {
        public CC3DHardwareExecutor executor;
        public CC3DExecutionRequest request;
        public ICC3DUsbTransport transport;
        public CC3DListSession listSession;
        public CC3DMarkingAudit? audit;
        public OwnedSafetyFailures safetyFailures;
        public CC3DCompiledStream? binaryStream;
        public CC3DAnalogPowerOutput? analog;
        public IDisposable operationLease;
        public LaserOperationCapability capability;
        public CancellationTokenSource stop;
        public CancellationToken cancellationToken;
        public CC3DExecutionMode effectiveMode;
        public long framesWritten;
        public bool forceDark;
        public bool darkStreaming;
        public bool concurrentRotary;
        public bool firstStartPrepared;
        public bool initialPositionConfirmed;
        public bool polygonConfigurationAttempted;

        /// <summary>
        /// Judges one input snapshot with the request's safety check. A rejected snapshot is
        /// audited with the reply it came from; with raise set it stops the start, otherwise the
        /// caller (the list session) acts on the false result.
        /// </summary>
        internal bool CheckInputSafety(ushort inputs, bool raise, byte[]? response)
        {
            if (request.InputSafetyCheck is null || request.InputSafetyCheck(inputs)) return true;
            audit?.Write("input_safety_rejected", new
            {
                inputs = $"0x{inputs:X4}",
                response = response is null ? null : Convert.ToHexString(response),
            });
            if (raise)
                throw new CC3DHostPreStartRejectedException("上位机读取到已启用的输入互锁，加工未启动或已停止。");
            return false;
        }

        /// <summary>
        /// Waits until the incremental producer has compiled the whole job, then returns the
        /// completion timeout from the final estimate: the configured timeout, or 1.5 times the
        /// estimated duration plus 30000 ms when that is longer.
        /// </summary>
        internal async Task<int> FinalTimeoutMillisecondsAsync(CancellationToken token)
        {
            var stream = binaryStream ?? throw new InvalidOperationException("The CC3D execution has no incremental producer.");
            await stream.Completion.WaitAsync(token).ConfigureAwait(false);
            return (int)Math.Ceiling(Math.Min(int.MaxValue, Math.Max((double)request.CompletionTimeoutMilliseconds,
                stream.EstimatedDurationMilliseconds * 1.5 + 30000d)));
        }
    }

    /// <summary>The per-execution list state the list-session callbacks share.</summary>
    private sealed partial class ListRunScope
    {
        public ExecutionScope execution;
        public CC3DProtocolTraceDocument executionTrace;
        public CC3DCalibrationFocusPreludePlan? calibrationFocus;
        public byte[]? fiberTimingFrame;
        public bool splitPowers;
        public bool splitBinaryDelays;
        public bool completedFirstRun;
        public bool useAppliedCorrection;
        public uint firmwareVersion;
        /// <summary>Index of the last preview jump statement, or -1 when there is none.</summary>
        public int lastPreviewJump = -1;
        public int analogBatchIndex;
        public double analogPower;
        public ushort activePolygonDelay;
        public int completionTimeoutMilliseconds;
        public int observedListStarts;
        public int observedPowerBatch = -1;
    }

    /// <summary>The state one Polygon-delay run sequence shares with its start preparation.</summary>
    private sealed partial class PolygonRunScope
    {
        public ExecutionScope execution;
        public CC3DProtocolTraceDocument executionTrace;
        public CC3DCalibrationFocusPreludePlan? calibrationFocus;
        public IReadOnlyList<CC3DPolygonDelayRun> settingRuns = [];
        public byte[]? fiberTimingFrame;
        public bool splitPowers;
        public bool completedFirstRun;
        public bool useAppliedCorrection;
        public uint firmwareVersion;
        public int analogBatchIndex;
        public double analogPower;
        public ushort activePolygonDelay;
    }

    /// <summary>The checks one list-upload preparation hands to its dark moves.</summary>
    private sealed class DarkMoveChecks
    {
        public ListRunScope list;
        public CancellationToken token;

        /// <summary>The run's lease must still be current.</summary>
        internal void EnsureLeaseCurrent() => EnsureCurrentOperationLease(list.execution.operationLease, list.execution.capability, token);

        /// <summary>A dark move is allowed while the lease is current and the request allows the return.</summary>
        internal bool IsReturnAllowed()
        {
            EnsureLeaseCurrent();
            return list.execution.request.CanReturnOrigin?.Invoke() ?? true;
        }
    }
}
