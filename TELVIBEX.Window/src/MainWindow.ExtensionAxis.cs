/*
 * Audits a rotary-surface marking plan offline, without touching hardware.
 * SimulateRotarySurfaceOffline first checks every pulse target with
 * ValidateRotarySurfacePulseTargets. For each optical segment it compiles a CC3D trace, and
 * ValidateRotarySurfaceSimulationTrace decodes it back and compares it statement by statement. For
 * each rotation it builds one finite axis frame and checks it with
 * DecodeRotarySurfaceSimulationMove. Two SHA-256 digests run through the whole pass: one over
 * inputs and one over every emitted frame in order, including virtual laser-off frames. A shared
 * laserActiveInSequence flag rejects any rotation frame that comes while the virtual optical
 * window is still open.
 */
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Runs two passes. The first rejects the whole trace if any non-null statement carries a
    /// mechanical-axis, motion-speed or laser-enable opcode. The second matches each point
    /// statement to its decoded point by Sequence and collects the mark count and the Z/S range.
    /// </summary>
    internal static RotarySurfaceTraceAudit ValidateRotarySurfaceSimulationTrace(
        CC3DProtocolTraceDocument trace,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(trace);
        foreach (var statement in trace.Statements)
        {
            ct.ThrowIfCancellationRequested();
            if (statement is not null && statement.Opcode is
                (byte)CC3DOpcode.GalvoZOut or (byte)CC3DOpcode.DoMove or (byte)CC3DOpcode.MotorMoveTo or
                (byte)CC3DOpcode.LaserSetFpk or (byte)CC3DOpcode.VectorStartSpeed or (byte)CC3DOpcode.VectorEndSpeed or
                (byte)CC3DOpcode.LaserEnable or (byte)CC3DOpcode.LaserDisable)
            {
                throw new InvalidDataException("光学曲面轨迹混入机械轴指令，离线验算未完成。");
            }
        }

        // The decoder runs once over the whole trace. The merge walk below assumes its Points are
        // in ascending Sequence order.
        var decoded = CC3DProtocolTraceDecoder.Decode(trace);
        ct.ThrowIfCancellationRequested();
        long markPoints = 0;
        // The minimum starts at short.MaxValue and the maximum at short.MinValue, so the first
        // matched point replaces both.
        short minS = short.MaxValue;
        short maxS = short.MinValue;
        var pointIndex = 0;
        foreach (var statement in trace.Statements)
        {
            ct.ThrowIfCancellationRequested();
            if (statement.Opcode is not ((byte)CC3DOpcode.ListMark3DAbsoluteReal or (byte)CC3DOpcode.ListJump3DAbsoluteReal or (byte)CC3DOpcode.ListMarkSpot))
            {
                continue;
            }

            // Merge step: skip decoded points whose Sequence is lower than this statement's.
            // Example: decoded sequences 3, 5, 8 and statement 5 skip 3 and stop on 5.
            while (pointIndex < decoded.Points.Count && decoded.Points[pointIndex].Sequence < statement.Sequence)
            {
                pointIndex++;
            }

            // A point statement with no decoded point of the same Sequence fails. The index
            // advances past each match, so each decoded point is used at most once.
            if (pointIndex >= decoded.Points.Count || decoded.Points[pointIndex].Sequence != statement.Sequence)
            {
                throw new InvalidDataException("离线解码缺少对应的 XYZ/S 轨迹记录。");
            }

            var point = decoded.Points[pointIndex++];
            // The 3D mark and the mark spot must decode as laser on and the 3D jump as laser off.
            // The X, Y and Z DAC values must match exactly.
            if (point.XDac != statement.XDac || point.YDac != statement.YDac || point.ZDac != statement.ZDac ||
                point.LaserOn != (statement.Opcode is (byte)CC3DOpcode.ListMark3DAbsoluteReal or (byte)CC3DOpcode.ListMarkSpot))
            {
                throw new InvalidDataException("离线解码的 XYZ/S 或出光窗口与编译记录不一致。");
            }
            // Only laser-on points count as marks, but jump points still widen the S range below.
            if (point.LaserOn)
            {
                markPoints++;
            }

            minS = Math.Min(minS, point.ZDac);
            maxS = Math.Max(maxS, point.ZDac);
        }

        // A trace that decodes only to jumps is rejected, so every returned audit has at least one
        // mark point.
        if (markPoints == 0)
        {
            throw new InvalidDataException("离线曲面段没有有效标刻记录。");
        }

        return new RotarySurfaceTraceAudit(
            markPoints,
            trace.Statements.Count,
            minS,
            maxS);
    }

    /// <summary>
    /// 解码资料库唯一转轴 API 构造的有限 DO 帧。
    ///
    /// 曲面补偿只更改 XYZ/S；转动链路必须保持该低层 DO 指令、轴编号与绝对脉冲保真。
    /// </summary>
    internal static int DecodeRotarySurfaceSimulationMove(byte[] frame, int expectedAxis, int expectedTarget)
    {
        // The frame must be exactly 16 bytes. Bytes 0 and 1 must hold the fixed header values,
        // byte 2 the expected axis and byte 3 zero. Bytes 8 to 15 are read as one big-endian U64
        // that must be zero. An expectedAxis outside 0..255 can never match a byte.
        if (frame is null || frame.Length != 16 || frame[0] != 0x2F || frame[1] != 0x10 ||
            frame[2] != expectedAxis || frame[3] != 0 ||
            BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(8)) != 0)
        {
            throw new InvalidDataException("旋转离线帧的轴号、同步模式或帧结构不符。");
        }

        // Bytes 4 to 7 hold the signed big-endian absolute pulse target. The method returns it
        // only if it equals the planned target.
        var target = BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(4));
        if (target != expectedTarget)
        {
            throw new InvalidDataException("旋转离线帧的绝对脉冲目标不符。");
        }

        return target;
    }

    /// <summary>
    /// Matches by ordinal, case-sensitive prefix. Warnings that start with one of these prefixes
    /// are reported as compiler notices and are not counted as warnings.
    /// </summary>
    private static bool IsRotarySimulationInformationalNotice(string text) =>
        new[]
        {
            "OPTIONAL CALIBRATION STEP 0 WAS SKIPPED:",
            "PLANE FOCUS COMPENSATION ACTIVE:",
            "OFFLINE TRACE NOTICE:",
            "CORRECTION OWNERSHIP:",
            "AREA ADJUSTMENT ACTIVE:"
        }.Any(prefix => text.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// 在本地重新执行当前曲面编译、CC3D 强类型往返解码与转轴帧验算。
    ///
    /// 从初始换算脉冲起统一累计每段请求角，并逐帧验证可量化有限轴指令；
    /// 任一段生成、解码、时序或虚拟轴指令与计划不符均直接抛错。
    /// </summary>
    internal RotarySurfaceSimulationReport SimulateRotarySurfaceOffline(
        IReadOnlyList<SegmentedRotaryMarkSegment> segments,
        ExtensionAxisConfig motor,
        NormalThreeDCompilationContext context,
        TELVIBEX.Core.Laser.LaserPhysicalType laserType,
        CancellationToken ct = default,
        RotarySurfaceExecutionPlan? orderedPlan = null)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(motor);
        if (segments.Count == 0)
        {
            throw new InvalidOperationException("没有可离线验算的曲面轨迹。");
        }
        // Only axis indices 0 to 3 are accepted. Index 3 gets an extra relative-distance check in
        // ValidateRotarySurfacePulseTargets.
        if (motor.AxisIndex is < 0 or > 3)
        {
            throw new InvalidOperationException("旋转输出通道无效。");
        }

        // The return value is unused. The call runs before any segment is compiled, so an
        // exception from it stops the audit early.
        CreateRotarySurfaceFocusMapper(context);
        // Targets are checked from a starting count of 0, the same virtual start that finalPulse
        // uses below.
        ValidateRotarySurfacePulseTargets(segments, motor, 0);

        var tailQualification = QualifyRotarySurfaceTails(segments, context, ct);
        // The load-side pulses per revolution turn the decoded pulse back into degrees and set the
        // half-pulse error limit.
        var pulsesPerRevolution = RotaryAxisUnits.GetEffectiveLoadPulsesPerRevolution(
            motor.PulsesPerRevolution,
            motor.ReductionRatio,
            motor.ScaleCompensation);

        // 用最终编译上下文与轨迹参数派生审计输入，确保校准参数变化后不会被校准文件重复校验掩盖。
        var inputFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{context.FieldSizeMm}|{context.CalibrationFieldSizeMm}|{context.CoordinateSpanMm:R}|" +
                $"{laserType}|{context.ProfileHash}|{context.CorGrid.SourceSha256}|" +
                $"{context.LensAffine?.SourceSha256}|{context.AreaCorrection?.Sha256}"))));
        // inputDigest takes each input as UTF-8 text ending in a newline. instructionDigest takes
        // raw frame bytes in emission order. Reordering any Input or AppendData call changes the
        // resulting fingerprints.
        using var inputDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Input(string value) => inputDigest.AppendData(Encoding.UTF8.GetBytes(value + "\n"));
        using var instructionDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Input(inputFingerprint);
        if (orderedPlan is not null)
        {
            // The schedule identity enters the input digest only when an ordered plan is given.
            Input(orderedPlan.AuditScheduleIdentity);
        }
        Input(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{motor.AxisIndex}|{motor.PulsesPerRevolution}|{motor.ReductionRatio:R}|{motor.ScaleCompensation:R}|{motor.InvertDirection}|" +
            $"{motor.RunSpeed}|{motor.StartSpeed}|{motor.MaxSpeed}|{motor.AccelTime:R}|{motor.DecelTime:R}"));
        var simulationSegments = new List<RotarySurfaceSimulationSegment>(segments.Count);
        var simulationNotices = new HashSet<string>(StringComparer.Ordinal);
        long markPoints = 0, compiledStatements = 0, originalSurfaceTailContours = 0, rotationMoves = 0;
        // This is the virtual axis count: the last decoded target, starting at 0.
        int finalPulse = 0;
        double cumulativeAngle = 0, maxAngleError = 0;
        var laserActiveInSequence = false;

        // 独立审计复现实加工关光屏障：开始时、所有有限转轴指令前及曲面段结束后关闭
        // 虚拟出光窗口。该序列与 SHA-256 一同校验，只生成 CC3D 帧，不接触硬件。
        var laserOff = CC3DFrameCodec.EncodeRequest(
            CC3DOpcode.LaserDisable,
            new CC3DPayloadWriter().U16(0).ToArray());
        // The encoded laser-off frame is checked before every use. It must be 4 bytes: the
        // LaserDisable opcode, then 0x04, then a zero big-endian U16.
        void EndVirtualOpticalOperation()
        {
            if (laserOff.Length != 4 || laserOff[0] != (byte)CC3DOpcode.LaserDisable ||
                laserOff[1] != 0x04 || BinaryPrimitives.ReadUInt16BigEndian(laserOff.AsSpan(2)) != 0)
            {
                throw new InvalidDataException("离线关光帧无效。");
            }

            instructionDigest.AppendData(laserOff);
            laserActiveInSequence = false;
        }
        // The opening laser-off frame is the first bytes in the instruction digest and starts the
        // sequence dark.
        EndVirtualOpticalOperation();

        for (var index = 0; index < segments.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var segment = segments[index];
            // Without a plan, or when RepeatIndex is not 1, a segment counts once. With a plan and
            // RepeatIndex 1 it counts RepeatCount − 1. For example, RepeatCount 5 gives 4. Mark,
            // statement, tail and move totals are multiplied by this in checked arithmetic.
            var scheduledExecutions = orderedPlan is null || segment?.EngravingStageIteration?.RepeatIndex != 1
                ? 1L
                : checked(segment!.EngravingStageIteration!.Occurrence.RepeatCount - 1L);
            // The plan checks the template before the null check below. A null segment has a null
            // MotionOnly, which is not false, so it skips this call and fails at the next check.
            if (orderedPlan is not null && segment?.MotionOnly == false)
            {
                orderedPlan.ValidateControlTemplate(segment.Groups);
            }
            // A segment fails if it is null, if its angle is non-finite, or if it is motion-only
            // and still carries groups.
            if (segment is null || !double.IsFinite(segment.MoveAfterDegrees) || (segment.MotionOnly && segment.Groups?.Count > 0))
            {
                throw new InvalidOperationException("离线曲面段结构无效。");
            }

            // The segment index, kind and angle in round-trip format go into the input digest for
            // every segment, including motion-only ones.
            Input(FormattableString.Invariant($"{index}|{segment.MotionOnly}|{segment.MoveAfterDegrees:R}"));
            string? fingerprint = null, contentFingerprint = null;
            IReadOnlyList<string> warnings = [], compilerNotices = [];
            RotarySurfaceTraceAudit? audit = null;
            if (!segment.MotionOnly)
            {
                // When no group has a track with points that is not delay, input-wait or
                // output-write, nothing is compiled. IO tracks then throw, and delay-only tracks
                // only add their delay to the input digest.
                if (!segment.Groups.Any(group => group.Tracks.Any(track =>
                        !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite &&
                        track.Points?.Count > 0)))
                {
                    foreach (var track in segment.Groups.SelectMany(group => group.Tracks))
                    {
                        if (track.IsInputWait || track.IsOutputWrite)
                        {
                            throw new NotSupportedException("CC3D IO tracks require an explicit IO mapping.");
                        }
                        if (track.IsDelayOnly)
                        {
                            Input(FormattableString.Invariant($"HOST_DELAY_MS|{track.DelayMs}"));
                        }
                    }
                }
                else
                {
                    // 实际 runSurface 生产同一曲面后再经独立 CC3D 强类型解码，不复制示意逻辑。
                    CC3DProtocolTraceDocument trace = CompileRotarySurfaceFocusSegment(
                        segment.Groups,
                        context,
                        laserType,
                        ct,
                        tailQualification,
                        segment.EngravingStageIteration);
                    originalSurfaceTailContours = checked(originalSurfaceTailContours + trace.Summary.OmittedGeneratedSurfaceTailContours * scheduledExecutions);
                    // 生成头部关光帧后本段才进入可见光窗口。只有板卡输出帧在本段内被消费后才转为关闭。
                    laserActiveInSequence = true;
                    // The audit throws on any mismatch, so the totals below only include segments
                    // that round-tripped.
                    audit = ValidateRotarySurfaceSimulationTrace(trace, ct);
                    markPoints = checked(markPoints + audit.Value.MarkPoints * scheduledExecutions);
                    compiledStatements = checked(compiledStatements + audit.Value.Statements * scheduledExecutions);
                    // Both trace hashes go into the segment record, but only the ordered-frame
                    // hash enters the input digest.
                    fingerprint = trace.OrderedFrameSha256;
                    contentFingerprint = trace.TraceContentSha256;
                    Input(fingerprint);
                    foreach (var statement in trace.Statements)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Each statement's frame bytes enter the instruction digest in trace
                        // order. Source coordinates enter the input digest only when SourceXMm is
                        // present.
                        instructionDigest.AppendData(CC3DProtocolTraceExporter.ParseHex(statement.FrameHex));
                        if (statement.SourceXMm is { } sourceX)
                        {
                            Input(FormattableString.Invariant(
                                $"{sourceX:R}|{statement.SourceYMm:R}|{statement.SourceZMm:R}"));
                        }
                    }

                    // Matching warnings become compiler notices. The rest are de-duplicated
                    // ordinally into warnings and then into simulationNotices, which controls the
                    // compiler-warnings check.
                    compilerNotices = trace.Warnings.Where(IsRotarySimulationInformationalNotice).Distinct(StringComparer.Ordinal).ToArray();
                    warnings = trace.Warnings.Where(w => !IsRotarySimulationInformationalNotice(w)).Distinct(StringComparer.Ordinal).ToArray();
                    foreach (var warning in warnings)
                    {
                        simulationNotices.Add(warning);
                    }

                    // The optical segment is closed after its frames, which lets the rotation that
                    // follows pass the laser-active check.
                    EndVirtualOpticalOperation();
                }
            }

            string? instructionHex = null;
            var delta = segment.MoveAfterDegrees;
            // An angle below 1e-12 emits no move and leaves the cumulative angle unchanged. The
            // segment still gets the angle check and a report entry.
            if (Math.Abs(delta) >= 1e-12)
            {
                cumulativeAngle += delta;
                // The target comes from the cumulative angle, not the delta, so each target is
                // tied to the total planned rotation.
                var nominalTarget = Cc3dRotaryAxisDriver.AngleToPulses(motor, cumulativeAngle);
                var signedTarget = motor.InvertDirection ? -nominalTarget : nominalTarget;
                // Inversion negates the target, and the checked cast throws if it falls outside
                // the int range.
                var target = checked((int)signedTarget);
                // A target equal to the current count emits no frame and does not count as a move.
                if (target != finalPulse)
                {
                    // A rotation while the virtual optical window is open is rejected. This keeps
                    // the rule of a laser-off frame before every axis command.
                    if (laserActiveInSequence)
                    {
                        throw new InvalidDataException("离线顺序在关光之前请求了转轴。");
                    }

                    var axisSettings = CreateCc3dRotaryAxisSettings(motor, false);
                    // XY stage 请求只表达单轴绝对目标。
                    var commands = CC3DXYStageExecutor.OrderedMotionRecords(new CC3DXYStageRequest { SingleAxisIndex = motor.AxisIndex, XAxis = axisSettings, YAxis = axisSettings }, new(finalPulse, finalPulse), new(target, target));
                    if (commands.Count != 1)
                    {
                        throw new InvalidDataException("离线转轴未生成唯一有限目标指令。");
                    }
                    var frame = commands[0].Frame;
                    // The decoded target becomes the new virtual count. The frame is hashed and
                    // kept as hex for the report.
                    finalPulse = DecodeRotarySurfaceSimulationMove(frame, motor.AxisIndex, target);
                    instructionDigest.AppendData(frame);
                    instructionHex = Convert.ToHexString(frame);
                    rotationMoves = checked(rotationMoves + scheduledExecutions);
                }
            }

            // The inversion sign is undone. Example: inverted, finalPulse −900 and 3600 pulses per
            // revolution give 90°.
            double decodedAngle = finalPulse * (motor.InvertDirection ? -1.0 : 1.0) /
                pulsesPerRevolution * 360.0;
            maxAngleError = Math.Max(maxAngleError, Math.Abs(decodedAngle - cumulativeAngle));
            // The limit is half a pulse in degrees plus a small relative margin. Example: 3600
            // pulses per revolution gives 180/3600 = 0.05°, plus max(1e-9, |angle|·1e-12).
            var errorLimit = 180.0 / pulsesPerRevolution +
                Math.Max(1e-9, Math.Abs(cumulativeAngle) * 1e-12);
            if (Math.Abs(decodedAngle - cumulativeAngle) > errorLimit)
            {
                throw new InvalidDataException("解码旋转角与累计计划不符，超过半脉冲量化误差。");
            }

            // Index is 1-based, and LogicalExecutions is 0 when there is no plan. Motion-only
            // segments report zero counts and null S bounds.
            simulationSegments.Add(new RotarySurfaceSimulationSegment
            {
                Index = index + 1,
                LogicalExecutions = orderedPlan is null ? 0 : scheduledExecutions,
                Label = segment.Label,
                MotionOnly = segment.MotionOnly,
                MarkPoints = audit?.MarkPoints ?? 0,
                CompiledStatements = audit?.Statements ?? 0,
                OpticalFrameFingerprint = fingerprint,
                OpticalContentFingerprint = contentFingerprint,
                RequestedCumulativeAngleDegrees = cumulativeAngle,
                DecodedCumulativeAngleDegrees = decodedAngle,
                DecodedPulseTarget = finalPulse,
                MotorFrameHex = instructionHex,
                LaserOffFrameHex = Convert.ToHexString(laserOff),
                MinimumOpticalS = audit?.MinimumOpticalS,
                MaximumOpticalS = audit?.MaximumOpticalS,
                Warnings = warnings,
                CompilerNotices = compilerNotices
            });
        }
        // The final laser-off frame means a successful return always reports the sequence as dark
        // at the end.
        EndVirtualOpticalOperation();

        ct.ThrowIfCancellationRequested();
        // The plan-wide mark total must be non-zero after scaling. An execution count of 0 can
        // bring it to zero.
        if (markPoints == 0)
        {
            throw new InvalidOperationException("离线计划没有实际光学加工记录。");
        }

        // These limits go into the report as NotChecked checks with the ids physical-0 to
        // physical-2.
        var notChecked = new[]
        {
            "初始轴计数假定为虚拟 0；没有读取现场轴位置、编码器或到位信号。",
            "脉冲/圈、减速比、方向均采用当前配置；真实电机每圈脉冲、角度、回差和打滑未测量。",
            "未连接板卡或激光器；USB 时序、停止回包、互锁、实物焦点、机械碰撞和加工质量未验收。"
        };
        // These are fixed as Passed because reaching this point means every throwing check above
        // succeeded.
        var checks = new List<RotarySurfaceSimulationCheck>
        {
            new("xyz-s-decode", "Passed", "实际 CC3D XYZ/S 帧经独立解码，结构、时序与编译注释一致。"),
            new("finite-rotation", "Passed", "有限轴目标从虚拟 0 起点编码并解码，与累计角度及配置方向一致。"),
            new("dark-boundaries", "Passed", "虚拟顺序中每次转轴前及结束时均有有效关光帧；不代表板卡已执行。"),
            new("optical-only-z", "Passed", "光学段没有机械轴指令；焦点由 XYZ 的 S 通道表达。")
        };
        if (simulationNotices.Count > 0)
        {
            checks.Add(new("compiler-warnings", "Warning", $"编译器报告 {simulationNotices.Count} 项提示，请查看详情。"));
        }
        checks.AddRange(notChecked.Select((text, i) => new RotarySurfaceSimulationCheck($"physical-{i}", "NotChecked", text)));
        // The instruction hash is read once and reset. The same bytes fill
        // TemplateInstructionFingerprint when there is a plan and InstructionFingerprint when
        // there is not.
        var pendingDigest = instructionDigest.GetHashAndReset();
        return new RotarySurfaceSimulationReport
        {
            Revision = orderedPlan is null ? 1 : 2, IsTemplateAudit = orderedPlan is not null,
            TemplateCount = orderedPlan?.CompilationTemplates.Count ?? 0,
            LogicalSubmissionCount = orderedPlan?.SubmissionCount ?? 0,
            PlannedWorkpieceCount = orderedPlan is null ? 0 : 1,
            CompletedWorkpieceCount = orderedPlan is null ? null : 0,
            TemplateInstructionFingerprint = orderedPlan is null ? null : Convert.ToHexString(pendingDigest),
            Completed = true, SoftwareChecksPassed = true, CompletedAtUtc = DateTimeOffset.UtcNow,
            SoftwareVersion = typeof(MainWindow).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? typeof(MainWindow).Assembly.GetName().Version?.ToString(),
            CalibrationFingerprint = inputFingerprint, InputFingerprint = Convert.ToHexString(inputDigest.GetHashAndReset()), InstructionFingerprint = orderedPlan is null ? Convert.ToHexString(pendingDigest) : null,
            Motor = new(motor.AxisIndex, motor.PulsesPerRevolution, motor.ReductionRatio, motor.ScaleCompensation, motor.InvertDirection, pulsesPerRevolution),
            Segments = simulationSegments, MarkPoints = markPoints, CompiledStatements = compiledStatements, RotationMoves = rotationMoves, OmittedGeneratedSurfaceTailContours = originalSurfaceTailContours, FinalPulseCount = finalPulse,
            MaxAngleQuantizationErrorDegrees = maxAngleError,
            LaserOffAtEndInVirtualSequence = !laserActiveInSequence,
            Warnings = simulationNotices.OrderBy(w => w, StringComparer.Ordinal).ToArray(), NotChecked = notChecked, Checks = checks,
            Summary = orderedPlan is null
                ? $"离线指令验算完成：{simulationSegments.Count} 段、{markPoints} 个标刻记录、{rotationMoves} 次转轴指令。" +
                  (simulationNotices.Count > 0 ? $"有 {simulationNotices.Count} 项提示。" : "") +
                  "未连接硬件，不代表实机验收。"
                : TELVIBEX.Resources.Localization.RotarySurfaceFocusText.F(
                    "SimulationOrderedTemplateSummary",
                    orderedPlan.CompilationTemplates.Count,
                    orderedPlan.SubmissionCount,
                    1,
                    0)
        };
    }

    // 无效角度必须最先被拒绝；只有有限顺序通过后才分配脉冲。
    internal static void ValidateRotarySurfacePulseTargets(
        IReadOnlyList<SegmentedRotaryMarkSegment> segments,
        ExtensionAxisConfig config,
        int initialPulses)
    {
        // Every segment is checked before anything runs. Targets start at initialPulses and, in
        // checked arithmetic, must stay within the int range.
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(config);
        // Converting 0 degrees first means an exception from the configuration alone surfaces
        // before any segment is checked.
        Cc3dRotaryAxisDriver.AngleToPulses(config, 0);
        double cumulativeAngle = 0;
        long previousPulse = 0;
        var finalPulse = initialPulses;
        for (var index = 0; index < segments.Count; index++)
        {
            // A null segment fails here with its 1-based index, the same message as a non-finite
            // angle.
            var angle = segments[index]?.MoveAfterDegrees
                ?? throw new InvalidOperationException($"旋转曲面第 {index + 1} 段的转角无效，未开始加工。");
            if (!double.IsFinite(angle))
            {
                throw new InvalidOperationException($"旋转曲面第 {index + 1} 段的转角无效，未开始加工。");
            }
            // A near-zero angle leaves the cumulative angle and targets unchanged, as in the
            // simulation loop.
            if (Math.Abs(angle) < 1e-12)
            {
                continue;
            }

            try
            {
                checked
                {
                    cumulativeAngle += angle;
                    var pulse = Cc3dRotaryAxisDriver.AngleToPulses(config, cumulativeAngle);
                    // In the checked block this subtraction throws on overflow even though its
                    // result is discarded.
                    _ = pulse - previousPulse;
                    var signedPulse = config.InvertDirection ? -pulse : pulse;
                    // initialPulses plus a long pulse is cast to int under checked arithmetic. A
                    // result beyond int throws OverflowException.
                    var nextPulse = checked((int)(initialPulses + signedPulse));
                    // R 轴的相对距离必须处于有符号有限范围内。
                    if (config.AxisIndex == 3 && Math.Abs((long)nextPulse - finalPulse) > int.MaxValue)
                    {
                        throw new OverflowException("R relative distance exceeds its signed finite range.");
                    }
                    previousPulse = pulse;
                    finalPulse = nextPulse;
                }
            }
            catch (OverflowException ex)
            {
                // Every overflow becomes an InvalidOperationException that names the 1-based
                // segment and keeps the original as the inner exception.
                throw new InvalidOperationException($"旋转曲面第 {index + 1} 段超出控制器有限脉冲目标范围，未开始加工。", ex);
            }
        }
    }
}
