using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>The one recovery write: the list abort, E5 with a zero word.</summary>
    private const string IdleRecoveryAbortFrame = "E5040000";

    /// <summary>
    /// The exact frames an idle recovery sends: its status, queue and axis queries and its abort.
    /// An optical positioning session lets these through only while it prepares a new operation.
    /// </summary>
    private static readonly byte[][] IdleRecoveryFrames =
    [
        CC3DListProtocol.QueryTaskStatus(),
        CC3DListProtocol.QueryVmStatus(),
        CC3DListProtocol.QueryDetailedStatus(),
        CC3DListProtocol.QueryTotalCapacity(),
        CC3DListProtocol.QueryFreeCapacity(),
        CC3DListProtocol.QueryWritePointer(false),
        Frame(CC3DOpcode.MotorStatus, W().U16(0)),
        Convert.FromHexString(IdleRecoveryAbortFrame),
    ];

    private static bool IsIdleRecoveryFrame(byte[] frame) =>
        frame is not null && IdleRecoveryFrames.Any(known => known.AsSpan().SequenceEqual(frame));

    /// <summary>
    /// The fault an idle board keeps from its last job: a LIST execution error with its tag, no
    /// command error, and no summary flag beyond those an idle board keeps.
    /// </summary>
    private static bool IsKnownIdleLatch(CC3DListDetailedStatus detailed, CC3DSummaryStatus summary) =>
        detailed.ListErrorTag is not null &&
        (summary & ~IdleRecoveryFlags) == 0 &&
        (detailed.Status & ~IdleRecoveryFlags) == 0;

    /// <summary>
    /// Prepares the board for a new operation. The task must be idle (not busy, not waiting) and
    /// program ready; a board still initializing is refused with the flag the explicit start
    /// retries on. The only fault accepted is the known idle latch, and only at the operation's
    /// first recovery boundary: the queue must be idle, the latch unchanged, and then one abort
    /// clears it, after which the status must be clean and the queue reset. Every query and the
    /// abort go through the recovery scope, which records them; owned is called just before the
    /// abort, from which point the caller's cleanup owns the board.
    /// </summary>
    private static async Task PrepareNewOperationAsync(
        ICC3DUsbTransport transport,
        CC3DStartRecovery? recovery,
        Func<CancellationToken, Task> check,
        Action owned,
        CC3DMarkingAudit? audit = null,
        CancellationToken ct = default,
        bool knownFirstBoundary = false)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(check);
        var scope = new IdleRecoveryScope
        {
            allowance = recovery,
            originalCheck = check,
            recent = [],
            transport = transport,
            ct = ct,
            audit = audit,
            diagnostics = [],
        };
        scope.check = scope.CheckCurrentAsync;
        await scope.check(ct).ConfigureAwait(false);
        var detailed = await scope.ReadRecoverableStatusAsync(requireOriginal: false).ConfigureAwait(false);
        if ((detailed.Status & CC3DSummaryStatus.ProgramReady) == 0)
        {
            var initializing = new CC3DHostPreStartRejectedException(
                $"CC3D board is not program ready (status 0x{(ushort)detailed.Status:X4}); nothing was configured.");
            initializing.Data["CC3D.Preparation.Initializing"] = true;
            throw initializing;
        }
        if (!detailed.HasError)
        {
            await scope.CheckQueueIdleAsync(reset: false).ConfigureAwait(false);
            return;
        }
        bool boundary = knownFirstBoundary || recovery?.TryEnterBoundary() == true;
        if (!boundary || !IsKnownIdleLatch(detailed, detailed.Status))
            throw new CC3DListSessionException("The controller reports a fault that this operation may not clear; nothing was configured.",
                scope.diagnostics, scope.recent, null, null, "Preparation", (ushort)detailed.Status);
        scope.previous = new CC3DListSessionException("A latched idle controller fault is cleared before this operation.",
            scope.diagnostics.ToArray(), scope.recent.ToArray(), null, null, "Preparation", (ushort)detailed.Status);
        await scope.CheckQueueIdleAsync(reset: false).ConfigureAwait(false);
        await scope.check(ct).ConfigureAwait(false);
        await scope.ReadRecoverableStatusAsync(requireOriginal: true).ConfigureAwait(false);
        owned();
        await scope.WriteRecoveryFrameAsync(IdleRecoveryAbortFrame).ConfigureAwait(false);
        var cleared = await scope.ReadRecoverableStatusAsync(requireOriginal: false).ConfigureAwait(false);
        if (cleared.HasError)
            throw new CC3DListSessionException("The latched idle controller fault did not clear; nothing was configured.",
                scope.diagnostics, scope.recent, null, null, "Preparation", (ushort)cleared.Status);
        await scope.CheckQueueIdleAsync(reset: true).ConfigureAwait(false);
        audit?.Write("idle_recovery_completed", new { frames = scope.frames, listErrorTag = detailed.ListErrorTag });
        HardwareRuntimeLog.Write("CC3D.IdleRecovery.Completed", $"frames={scope.frames}");
    }

    /// <summary>
    /// Requires the board's pool to be empty: all of the LIST capacity free and the write pointer on
    /// a segment boundary; with identityRequired the pointer must also be back at zero, as after an
    /// abort.
    /// </summary>
    private static async Task RequireEmptyCorrectionPoolAsync(
        ICC3DUsbTransport transport,
        bool identityRequired,
        CancellationToken ct)
    {
        byte[] response = await ExchangeAsync(transport, CC3DListProtocol.QueryTotalCapacity(), ct).ConfigureAwait(false);
        uint capacity = CC3DListProtocol.DecodeTotalCapacity(response, response.Length);
        response = await ExchangeAsync(transport, CC3DListProtocol.QueryFreeCapacity(), ct).ConfigureAwait(false);
        uint free = CC3DListProtocol.DecodeFreeCapacity(response, response.Length, capacity);
        response = await ExchangeAsync(transport, CC3DListProtocol.QueryWritePointer(false), ct).ConfigureAwait(false);
        uint pointer = CC3DListProtocol.DecodeWritePointer(response, response.Length, false, capacity);
        if (free != capacity || pointer % 10000u != 0u || identityRequired && pointer != 0u)
            throw new CC3DHostPreStartRejectedException(
                $"CC3D pool is not empty (free {free} of {capacity}, pointer {pointer}); nothing was configured.");
    }

    /// <summary>
    /// Before a new grid is downloaded, a board whose status showed no valid correction is given
    /// the blank (identity) grid first, so no earlier table is left half replaced.
    /// </summary>
    private static async Task InitializeBlankLegacyCorrectionAsync(
        ICC3DUsbTransport transport,
        CC3DSummaryStatus initialStatus,
        CC3DMarkingAudit? audit = null,
        CancellationToken ct = default)
    {
        if ((initialStatus & CC3DSummaryStatus.CorrectionInvalid) == 0) return;
        var blank = Mm3dCorrectionGridProtocol.BuildPlan(Mm3dCorGrid.Identity, useCustomizedGrid: false,
            requiresIdentityOnDevice: true);
        await DownloadCorrectionGridAsync(transport, blank, ct).ConfigureAwait(false);
        audit?.Write("blank_correction_initialized", new { crc32 = $"0x{blank.NormalizedCrc32:X8}", physicalOutputVerified = false });
    }

    /// <summary>
    /// Drives the optics dark and throws when any write fails: laser disable, the laser mode
    /// gate and the scan enable, each with a zero word (the dark-cleanup frames an optical
    /// positioning session always lets through). Resuming the periodic position stream would take
    /// PositionStreamSet, whose wire byte no file shows: that is never sent, only logged.
    /// </summary>
    private static async Task WriteOpticalDarkStrictAsync(ICC3DUsbTransport transport, bool resumePeriodic)
    {
        await WriteAsync(transport, Frame(CC3DOpcode.LaserDisable, W().U16(0)), CancellationToken.None).ConfigureAwait(false);
        await WriteAsync(transport, Frame(CC3DOpcode.LaserSetMode, W().U16(0)), CancellationToken.None).ConfigureAwait(false);
        await WriteAsync(transport, Frame(CC3DOpcode.GalvoScanEnable, W().U16(0)), CancellationToken.None).ConfigureAwait(false);
        if (resumePeriodic)
            HardwareRuntimeLog.Write("CC3D.Optical.PeriodicResumeNotSent", "the position stream command has no known wire byte");
    }

    /// <summary>
    /// Reads the rotary output pulse counter (0xBD, asked for the rotary axis 3 like the jog stop)
    /// and requires the expected count; the reply is one big-endian 32-bit counter.
    /// </summary>
    private static async Task RequireRotaryOutputCountAsync(
        ICC3DUsbTransport transport,
        uint expected,
        CC3DMarkingAudit? audit,
        string eventName,
        CancellationToken ct)
    {
        byte[] response = await ExchangeAsync(transport, CC3DFrameCodec.EncodeRequest(RotaryOutputPulseQuery, [3]), ct).ConfigureAwait(false);
        var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)RotaryOutputPulseQuery, response, response.Length);
        if (payload.Length != 4)
            throw new CC3DProtocolException("CC3D rotary output count response must contain one 32-bit counter.");
        uint observed = CC3DBigEndian.ReadUInt32(payload.Span);
        audit?.Write(eventName, new { expected, observed, physicalMotionVerified = false });
        if (observed != expected)
            throw new CC3DHostPreStartRejectedException(
                $"旋转轴输出脉冲计数已改变（期望 {expected}，实际 {observed}），本次未启动。");
    }

    /// <summary>
    /// The output commands of the digital-output protocol carry a layout variant with the
    /// payload. The frame goes to the one encoder first, which refuses every opcode whose wire
    /// byte is unknown; no file shows what a variant changes on the wire, so none is built.
    /// </summary>
    private static byte[] Frame(CC3DOpcode opcode, CC3DPayloadWriter payload, int layout)
    {
        byte[] frame = Frame(opcode, payload);
        throw new NotSupportedException(
            $"The layout {layout} of the CC3D {opcode} frame is not known, so no frame {Convert.ToHexString(frame)} is built.");
    }

    /// <summary>The standard reply of a control command: it echoes the request's opcode.</summary>
    private static ReadOnlyMemory<byte> Standard(byte[] request, byte[] response) =>
        CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)request[0], response, response.Length);

    /// <summary>Sends one output command and checks its reply with the given decoder.</summary>
    private static async Task OutputCommandAsync(
        ICC3DUsbTransport transport,
        byte[] frame,
        Func<byte[], byte[], ReadOnlyMemory<byte>> decode,
        CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, frame, token).ConfigureAwait(false);
        decode(frame, response);
    }

    /// <summary>
    /// Confirms an output write by the board's detailed status: any command or LIST error fails
    /// the write (or its pulse return) with the status read kept as the diagnostic.
    /// </summary>
    private static async Task VerifyOutputCoreAsync(ICC3DUsbTransport transport, ushort mask, ushort value, bool returning)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        byte[] response = await ExchangeAsync(transport, CC3DListProtocol.QueryDetailedStatus(), deadline.Token).ConfigureAwait(false);
        var status = CC3DListProtocol.DecodeDetailedStatus(response, response.Length);
        if (status.HasError)
            throw new CC3DListSessionException(
                $"The CC3D controller did not confirm the output {(returning ? "pulse return" : "write")} (mask 0x{mask:X4}, value 0x{value:X4}).",
                [status], [0x9F], null, null, returning ? "IoPulseReturn" : "IoWrite", (ushort)status.Status);
    }

    /// <summary>
    /// The LIST records of a continuous Fiber test, in the order the exporter gives a Fiber mark:
    /// the pulse timing, MO on, the MO settling delay (10 µs ticks rounded up, at most 65535 a
    /// record), power on channel 1, then one mark spot dwelling for the longest count the record
    /// holds, and MO off. A dark run keeps the sequence with MO off, power 0 and the laser signal
    /// off before the dwell.
    /// </summary>
    private static List<CC3DListCommand> BuildFiberTestSignalRecords(
        CC3DTestLaserRequest request,
        (uint SkyWriting, uint Grid, uint Laser) timing,
        bool dark)
    {
        ushort power = dark ? (ushort)0 : checked((ushort)Math.Round(request.PowerPercent * 1023d / 100d, MidpointRounding.AwayFromZero));
        var records = new List<CC3DListCommand>
        {
            CC3DListProtocol.FromCompiledFrame(CC3DFrameCodec.EncodeRequest(8, W().U32(timing.SkyWriting).U32(timing.Grid).ToArray()), 1),
            CC3DListProtocol.OrderedPort(6, dark ? (short)0 : (short)1),
        };
        long ticks = checked((long)Math.Ceiling(request.FiberMoOpenDelayMilliseconds * 100d));
        while (ticks > 0)
        {
            ushort chunk = (ushort)Math.Min(ticks, ushort.MaxValue);
            records.Add(CC3DListProtocol.Delay(chunk));
            ticks -= chunk;
        }
        records.Add(CC3DListProtocol.OrderedPower(1, power));
        if (dark) records.Add(CC3DListProtocol.LaserSignalOff());
        records.Add(CC3DListProtocol.FromCompiledFrame(CC3DFrameCodec.EncodeRequest(
            (byte)CC3DOpcode.ListMarkSpot, W().I16(0).U32(CC3DTestLaserRequest.MaximumFiberDwellTicks).ToArray()), 1));
        records.Add(CC3DListProtocol.OrderedPort(6, 0));
        return records;
    }

    /// <summary>
    /// A trace moves the focus only through explicit 3D records: the exporter's check of the
    /// records an execution rests on, under which every 3D jump and mark binds its wire X, Y and Z
    /// (and every laser-on record its pen group's standby timing).
    /// </summary>
    private static void ValidateExplicitDynamicFocus(CC3DProtocolTraceDocument trace)
    {
        ArgumentNullException.ThrowIfNull(trace);
        int? activeStandbyGroup = null;
        CC3DProtocolTraceExporter.ValidateCriticalRecords(trace.Statements, ref activeStandbyGroup);
    }

    private sealed partial class PolygonRunScope
    {
        /// <summary>
        /// The list options of one Polygon settings run: the request's list mode (automatic for
        /// marking, single otherwise) from the trace's start segment, the trigger wait only before
        /// the first run, a valid correction required, the owned queue discarded, and the run's
        /// start prepared by <see cref="PrepareStartAsync"/>.
        /// </summary>
        internal CC3DListSessionOptions PreviousEpoch() => new()
        {
            Mode = execution.request.ListMode ?? (execution.effectiveMode == CC3DExecutionMode.Mark
                ? CC3DListMode.Automatic : CC3DListMode.Single),
            StartSegment = executionTrace.StartListNumber,
            RequireUninterruptedExecution = execution.effectiveMode == CC3DExecutionMode.Mark && fiberTimingFrame is not null,
            DiscardOwnedQueue = true,
            PollIntervalMilliseconds = execution.request.PollIntervalMilliseconds,
            CompletionTimeoutMilliseconds = execution.request.CompletionTimeoutMilliseconds,
            TriggerTimeoutMilliseconds = execution.request.TriggerTimeoutMilliseconds,
            WaitForTrigger = !completedFirstRun && (execution.request.WaitForTrigger || execution.request.StartInput != 0),
            RequireValidCorrection = true,
            ReadOnlyObserverAsync = execution.request.ReadOnlyObserverAsync,
            InputSafetyCheck = execution.request.InputSafetyCheck is null ? null : bits => execution.CheckInputSafety(bits, false, null),
            Progress = progress => execution.request.SummaryStatusObserved?.Invoke(progress.Status),
            BeforeFirstStart = PrepareStartAsync,
        };
    }
}
