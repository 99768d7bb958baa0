/*
 * Builds side-effect-free previews of the point stream a segmented rotary job would send, and runs
 * USB marking sessions on the controller, either as one buffered run or as a continuous multi-copy
 * run that also serves the focus-finder extension-axis session. The preview applies field size and
 * session configuration to the shared service fields for the length of the call and then restores
 * them, while the two start paths keep those settings. Both start paths run the same steps. They
 * check state and take session ownership with TryBeginProcessingSession, then convert pen groups
 * to points and compute per-group registers and a fiber range plan. They can also dump the session
 * to a log file, then run a V3SessionExecutor on a thread-pool thread and release ownership
 * through FinishProcessingSession in a finally block. A reservation and a counter guarded by
 * _ctsLock gate standalone EP2 output writes against active marking.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Laser.Protocol.V3.V3Protocol;

namespace TELVIBEX.Laser.Protocol.V3
{
    /// <summary>
    /// V3 激光硬件服务：主进程直接控制 USB 传输，负责轨迹回显、标刻会话与输出写入。
    /// </summary>
    public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
    {
        // ──────────────────────────────────────────────────────────
        // 轨迹回显 — 纯模型层
        // ──────────────────────────────────────────────────────────

        /// <summary>
        /// 按重复段的语义预演 USB 起刻会写入的点流，而不触碰 USB。
        /// 会话参数在预演结束后恢复原值。
        /// </summary>
        public V3TrajectoryEcho BuildSegmentedRotaryTrajectoryEcho(
            System.Collections.Generic.IReadOnlyList<TELVIBEX.Laser.Protocol.SegmentedRotaryMarkSegment> segments,
            double? fieldSize,
            object? sessionConfig,
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig? rotaryConfig,
            double initialLogicalAngleDegrees = 0.0)
        {
            // Returning early here keeps the preview from rewriting the shared session fields that
            // a running job is using. The caller gets an echo with no segments that still carries
            // the resolved field size and point width.
            if (_isProcessing)
            {
                return new V3TrajectoryEcho
                {
                    FieldSizeMm = ResolvePreviewFieldSize(fieldSize),
                    BytesPerPoint = TELVIBEX.Laser.Protocol.V3.V3Protocol.BytesPerPoint,
                    Segments = Array.Empty<V3TrajectoryEchoSegment>()
                };
            }

            // Null or empty input yields the same empty shape, so callers can read FieldSizeMm and
            // BytesPerPoint without first checking Segments.
            if (segments == null || segments.Count == 0)
            {
                return new V3TrajectoryEcho
                {
                    FieldSizeMm = ResolvePreviewFieldSize(fieldSize),
                    BytesPerPoint = TELVIBEX.Laser.Protocol.V3.V3Protocol.BytesPerPoint,
                    Segments = Array.Empty<V3TrajectoryEchoSegment>()
                };
            }

            // Snapshot the twelve session fields. The finally block writes each one back, so the
            // overrides from fieldSize, calibration and sessionConfig do not outlive the preview,
            // even when conversion throws.
            var oldFieldSizeMm = _fieldSizeMm;
            var oldLaserType = _laserType;
            var oldPwmPeriod = _pwmPeriod;
            var oldQPulse = _qPulseCycles;
            var oldFlags = _flags;
            var oldMoDelayUs = _moDelayUs;
            var oldFirstPulseSuppressionUs = _firstPulseSuppressionUs;
            var oldVectorPointMode = _vectorPointMode;
            var oldPointTimeMs = _pointTimeMs;
            var oldJitterEnabled = _jitterEnabled;
            var oldJitterDiameterMm = _jitterDiameterMm;
            var oldJitterSpacingMm = _jitterSpacingMm;

            try
            {
                // Field size precedence matches ResolvePreviewFieldSize and the start paths. A
                // calibration with a positive WorkSizeMm wins over the argument, and the argument
                // wins over the current field. Example: an argument of 100 with a calibration
                // WorkSizeMm of 110 leaves 110 in use.
                if (fieldSize.HasValue) _fieldSizeMm = fieldSize.Value;
                if (_calibration is { WorkSizeMm: > 0 }) _fieldSizeMm = _calibration.WorkSizeMm;
                // A sessionConfig that is not a TELVIBEXMarkingConfig reaches ApplySessionConfig
                // as null because of the as cast.
                ApplySessionConfig(sessionConfig as TELVIBEXMarkingConfig);

                var fieldSizeUsed = _fieldSizeMm;
                var bytesPerPoint = TELVIBEX.Laser.Protocol.V3.V3Protocol.BytesPerPoint;
                var outSegments = new List<V3TrajectoryEchoSegment>(segments.Count);
                // One RotaryEchoState is created for the whole call with the given starting angle.
                // It receives each segment's move in list order, so reordering segments changes
                // the sequence of Commit calls.
                var rotaryEcho = new RotaryEchoState(rotaryConfig, initialLogicalAngleDegrees);

                foreach (var seg in segments)
                {
                    // A null segment or null Groups becomes an empty list, and null groups are
                    // dropped. Such a segment still yields an output entry with no points, so
                    // output segments stay aligned with input segments.
                    var groups = (seg?.Groups ?? new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>())
                        .Where(g => g != null)
                        .ToList();

                    IReadOnlyList<V3TrajectoryEchoPoint> points = Array.Empty<V3TrajectoryEchoPoint>();
                    int[] groupEndIdx = Array.Empty<int>();
                    if (groups.Count > 0)
                    {
                        // Session parameters are built per segment from that segment's groups,
                        // after the session config above is applied. The groups are converted to
                        // board points with the same converter the start paths use, then mapped
                        // back to millimetres for display.
                        var sp = BuildSessionParams(groups);
                        var pts = V3TrackConverter.ConvertGroups(groups, fieldSizeUsed, sp, out groupEndIdx);
                        points = ConvertEchoPoints(pts, fieldSizeUsed, _calibration);
                    }
                    // MoveAfterDegrees is recorded for every segment. A rotary move echo is
                    // produced only when rotaryConfig marks a rotary axis; otherwise MoveAfterEcho
                    // stays null.
                    var moveAfterDegrees = seg?.MoveAfterDegrees ?? 0.0;
                    V3RotaryMoveEcho? moveEcho = null;
                    if (rotaryConfig?.IsRotaryAxis == true)
                    {
                        moveEcho = rotaryEcho.Commit(moveAfterDegrees);
                    }

                    // PointPacketBytes multiplies in long so a large point count cannot overflow
                    // int. TotalHoldMilliseconds divides the summed HoldCycles by 48000; for
                    // example, 96000 cycles in total gives 2.0 ms.
                    outSegments.Add(new V3TrajectoryEchoSegment
                    {
                        Label = seg?.Label,
                        Points = points,
                        GroupEndIndices = groupEndIdx,
                        MoveAfterDegrees = moveAfterDegrees,
                        MoveAfterEcho = moveEcho,
                        PointPacketBytes = points.Count * (long)bytesPerPoint,
                        TotalHoldMilliseconds = points.Sum(p => p.HoldCycles) / 48000.0
                    });
                }

                // CalibrationActive tells the caller whether XMm/YMm came through the calibration
                // inverse and may therefore differ from BoardXMm/BoardYMm.
                return new V3TrajectoryEcho
                {
                    FieldSizeMm = fieldSizeUsed,
                    BytesPerPoint = bytesPerPoint,
                    CalibrationActive = _calibration != null,
                    Segments = outSegments
                };
            }
            finally
            {
                _fieldSizeMm = oldFieldSizeMm;
                _laserType = oldLaserType;
                _pwmPeriod = oldPwmPeriod;
                _qPulseCycles = oldQPulse;
                _flags = oldFlags;
                _moDelayUs = oldMoDelayUs;
                _firstPulseSuppressionUs = oldFirstPulseSuppressionUs;
                _vectorPointMode = oldVectorPointMode;
                _pointTimeMs = oldPointTimeMs;
                _jitterEnabled = oldJitterEnabled;
                _jitterDiameterMm = oldJitterDiameterMm;
                _jitterSpacingMm = oldJitterSpacingMm;
            }
        }

        /// <summary>
        /// Uses the same precedence as the live path without touching any field: calibration
        /// WorkSizeMm if it is positive, else the argument, else the current _fieldSizeMm. The
        /// early empty returns above use it.
        /// </summary>
        private double ResolvePreviewFieldSize(double? fieldSize)
            => _calibration is { WorkSizeMm: > 0 }
                ? _calibration.WorkSizeMm
                : fieldSize ?? _fieldSizeMm;

        /// <summary>
        /// Produces one echo point per converter point, keeping the raw DAC values, hold cycles,
        /// laser enable, power and sequence. BoardXMm/BoardYMm is the plain linear DAC-to-mm scale.
        /// XMm/YMm is the calibrated work position when a calibration is given, otherwise the same
        /// board values.
        /// </summary>
        private static IReadOnlyList<V3TrajectoryEchoPoint> ConvertEchoPoints(
            IReadOnlyList<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points,
            double fieldSizeMm,
            TELVIBEX.Core.Laser.Calibration.TELVIBEXCalibrationParams? calibration)
        {
            if (points == null || points.Count == 0)
                return Array.Empty<V3TrajectoryEchoPoint>();

            // The calibration is compiled once per call rather than once per point. With no
            // calibration, the default Compiled value is never read, because the DacToWorkMm
            // branch is not taken.
            var compiled = calibration == null
                ? default
                : TELVIBEXGalvoCalibrator.Compile(calibration);

            var list = new List<V3TrajectoryEchoPoint>(points.Count);
            foreach (var p in points)
            {
                // The linear board position is kept as the board coordinate and also seeds the
                // inverse solve, so the search starts from the uncorrected position.
                var fallbackXMm = DacToMm(p.X, fieldSizeMm);
                var fallbackYMm = DacToMm(p.Y, fieldSizeMm);
                var workMm = calibration == null
                    ? (fallbackXMm, fallbackYMm)
                    : DacToWorkMm(p.X, p.Y, fieldSizeMm, in compiled, fallbackXMm, fallbackYMm);
                list.Add(new V3TrajectoryEchoPoint
                {
                    RawX = p.X,
                    RawY = p.Y,
                    HoldCycles = p.HoldCycles,
                    LaserEn = p.LaserEn,
                    Power = p.Power,
                    Seq = p.Seq,
                    XMm = workMm.Item1,
                    YMm = workMm.Item2,
                    BoardXMm = fallbackXMm,
                    BoardYMm = fallbackYMm,
                });
            }
            return list;
        }

        /// <summary>
        /// Centres the 16-bit DAC range on zero and scales it to the field width. With a 100 mm
        /// field: 32768 gives 0, 65535 gives 32767·100/65535 ≈ 49.9992, and 0 gives about −50.0008.
        /// The centre 32768 against the divisor 65535 makes the range slightly asymmetric.
        /// </summary>
        private static double DacToMm(ushort dac, double fieldSizeMm)
            => (dac - 32768) * fieldSizeMm / 65535.0;

        // Solves the inverse of the calibration kernel numerically so the echo can show
        // work coordinates for a given board DAC point.
        private static (double, double) DacToWorkMm(
            ushort dacX,
            ushort dacY,
            double fieldSizeMm,
            in TELVIBEXGalvoCalibrator.Compiled kernel,
            double fallbackX,
            double fallbackY)
        {
            // The negated comparison also catches NaN, so a zero, negative or NaN field size falls
            // back to 120 mm for the step sizes computed below.
            if (!(fieldSizeMm > 0))
                fieldSizeMm = 120.0;

            // Targets are the raw DAC counts, and ApplyRaw results are subtracted from them
            // directly, so errors below are measured in the same units as the DAC values.
            double targetX = dacX;
            double targetY = dacY;
            double x = fallbackX;
            double y = fallbackY;
            // The best iterate is tracked separately because a clamped or poorly conditioned step
            // can raise the error. The method returns the lowest-error point seen, not the last
            // one.
            double bestX = fallbackX;
            double bestY = fallbackY;
            double bestError = double.PositiveInfinity;

            // These limits scale with the field. For a 120 mm field, the finite-difference delta
            // is 0.0012, each step is limited to ±30, and positions to ±180. The floors matter for
            // small fields: 10 mm gives delta 0.001, maxStep 2.5 and maxCoordinate 15.
            double delta = Math.Max(0.001, fieldSizeMm * 0.00001);
            double maxCoordinate = Math.Max(1.0, fieldSizeMm * 1.5);
            double maxStep = Math.Max(0.25, fieldSizeMm * 0.25);

            // The solve makes at most eight Newton iterations, each costing three ApplyRaw calls.
            // If none converges, the best point found is returned, which can be the fallback seed
            // itself.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                var (curX, curY) = TELVIBEXGalvoCalibrator.ApplyRaw(x, y, in kernel);
                double errorX = targetX - curX;
                double errorY = targetY - curY;
                double error2 = errorX * errorX + errorY * errorY;
                if (error2 < bestError)
                {
                    bestError = error2;
                    bestX = x;
                    bestY = y;
                }

                // A squared error of 0.0625 means a distance of 0.25 DAC counts, which is accepted
                // as converged.
                if (error2 <= 0.0625)
                    break;

                // Forward differences estimate the 2×2 Jacobian: one evaluation with x shifted by
                // delta, and one, stored in matrixBaseX/matrixBaseY, with y shifted by delta.
                var (plusX, plusY) = TELVIBEXGalvoCalibrator.ApplyRaw(
                    x + delta,
                    y,
                    in kernel);
                var (matrixBaseX, matrixBaseY) = TELVIBEXGalvoCalibrator.ApplyRaw(
                    x,
                    y + delta,
                    in kernel);

                double dX_dx = (plusX - curX) / delta;
                double dY_dx = (plusY - curY) / delta;
                double dX_dy = (matrixBaseX - curX) / delta;
                double dY_dy = (matrixBaseY - curY) / delta;
                // A NaN, infinite or near-zero determinant means the local mapping cannot be
                // inverted reliably, so the search stops and returns the best point so far.
                double determinant = dX_dx * dY_dy - dX_dy * dY_dx;
                if (double.IsNaN(determinant)
                    || double.IsInfinity(determinant)
                    || Math.Abs(determinant) < 1e-9)
                {
                    break;
                }

                // Cramer's rule solves Jacobian · step = error for the Newton step in x and y.
                double stepX = (errorX * dY_dy - dX_dy * errorY) / determinant;
                double stepY = (dX_dx * errorY - errorX * dY_dx) / determinant;
                if (double.IsNaN(stepX) || double.IsInfinity(stepX)
                    || double.IsNaN(stepY) || double.IsInfinity(stepY))
                {
                    break;
                }

                // Clamping both the step and the new coordinate keeps a bad Jacobian from throwing
                // the estimate far outside the field. The returned value is still the best one
                // seen, whatever this step does.
                stepX = Math.Clamp(stepX, -maxStep, maxStep);
                stepY = Math.Clamp(stepY, -maxStep, maxStep);
                x = Math.Clamp(x + stepX, -maxCoordinate, maxCoordinate);
                y = Math.Clamp(y + stepY, -maxCoordinate, maxCoordinate);
            }

            return (bestX, bestY);
        }
        /// <summary>
        /// USB 多组（分色）批标——向后兼容重载。等价于 deferMarkEndOutput=false。
        /// </summary>
        public Task<bool> StartProcessingMultiGroupAsync(
            List<TELVIBEXPenGroup> groups,
            double? fieldSize,
            object? sessionConfig,
            int ackTimeoutMs = 3000,
            bool runPostProcess = true)
            => StartProcessingMultiGroupAsync(groups, fieldSize, sessionConfig, ackTimeoutMs, runPostProcess, deferMarkEndOutput: false);

        /// <summary>USB 多组（分色）批标：主进程直接走 V3SessionExecutor，多段共享一组硬件参数。</summary>
        public async Task<bool> StartProcessingMultiGroupAsync(
            List<TELVIBEXPenGroup> groups,
            double? fieldSize,
            object? sessionConfig,
            int ackTimeoutMs,
            bool runPostProcess,
            bool deferMarkEndOutput)
        {
            // Every request is logged with its options before any check, so rejected attempts also
            // appear in the runtime log.
            LogHardwareRuntime("V3.Mark.Request", null, groups,
                requestedFieldSize: fieldSize?.ToString(CultureInfo.InvariantCulture) ?? "<auto>",
                parameters: new Dictionary<string, object?>
                {
                    ["ackTimeoutMs"] = ackTimeoutMs,
                    ["runPostProcess"] = runPostProcess,
                    ["deferMarkEndOutput"] = deferMarkEndOutput
                });
            // The rejection checks run in this order, and each returns before session ownership is
            // taken, so none of them calls FinishProcessingSession. The _isProcessing test is a
            // quick pre-check; refusal by TryBeginProcessingSession below is handled separately.
            if (_isProcessing)
            {
                LogHardwareRuntime("V3.Mark.Rejected", "A processing session is already active.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "AlreadyProcessing" });
                return false;
            }
            if (groups == null || groups.Count == 0)
            {
                LogHardwareRuntime("V3.Mark.Rejected", "No pen groups were supplied.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "NoGroups" });
                return false;
            }
            if (IsDoorOpen)
            {
                LogHardwareRuntime("V3.Mark.Rejected", "Safety door is open.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "DoorOpen" });
                // Exceptions from the event handler are swallowed so a failing subscriber cannot
                // turn a rejection into an exception from this method.
                try { PortStatusChanged?.Invoke(Tr.T("Laser_DoorNotClosedCannotStart"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }
            // There are two readiness checks: the configured laser-ready input first, then the
            // controller status. Both raise the same Laser_NotReady alarm but log different
            // reasons.
            if (!IsLaserReadyInputOk)
            {
                LogHardwareRuntime("V3.Mark.Rejected", "Configured laser-ready input is inactive.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "LaserReadyInputInactive" });
                try { PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }
            if (!IsLaserReady)
            {
                LogHardwareRuntime("V3.Mark.Rejected", "Controller status is unavailable or alarmed.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "ControllerNotReady" });
                try { PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }

            var swStartLatency = Stopwatch.StartNew();

            // From here on the service owns the session, and every exit must reach
            // FinishProcessingSession, either through the startup catch below or through the
            // finally inside the Task.Run body.
            if (!TryBeginProcessingSession(out var runToken))
            {
                LogHardwareRuntime("V3.Mark.Rejected", "Processing-session ownership was denied.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "SessionOwnershipDenied" });
                return false;
            }
            V3TrackConverter.V3SessionParams sessionParams;
            try
            {
                // A newly-authorized session must start on the normal path.
                _pauseGate.Set();
                NotifyProcessingStateChanged(true, false);
                // Marking-state outputs must be driven before any points are sent. A failure
                // throws into the catch, which ends the session before anything is dispatched.
                if (!DriveMarkingStateOutputs(marking: true, deriveRequested: false))
                    throw new InvalidOperationException("标刻中输出置位失败，已阻止点流下发。");

                // Unlike the preview, these field-size and config changes are not restored; they
                // remain the service's current settings after the session.
                if (fieldSize.HasValue) _fieldSizeMm = fieldSize.Value;
                if (_calibration is { WorkSizeMm: > 0 }) _fieldSizeMm = _calibration.WorkSizeMm;
                ApplySessionConfig(sessionConfig as TELVIBEXMarkingConfig);
                sessionParams = BuildSessionParams(groups);
                LogFiberJobParameters("V3.Fiber.SessionParameters", groups, sessionParams);
                // The fiber log above records the parameters before this by-reference call can
                // change them. Conversion and the executor then use the armed values.
                ArmHardwareDarkRunSession(ref sessionParams, "single");
            }
            catch (Exception ex)
            {
                LogHardwareRuntime("V3.Mark.StartupException", null, groups, ex);
                // The positional arguments mean: not successful, restoreIdleMonitor true, and no
                // deferred red pointer, matching the named arguments used in the task's finally.
                FinishProcessingSession(false, true, false);
                return false;
            }

            // 线程池线程跑同步 executor。finally 是会话拥有权的唯一出口。
            bool completed = false;
            // finishOutputOk is overwritten by the inner finally. The method succeeds only when
            // the executor run and the session-finish output step both succeed.
            bool finishOutputOk = true;
            try
            {
            // Conversion and the executor run happen on a thread-pool thread. If the awaited task
            // produces no value, completed stays false and the outer finally clears
            // CurrentGroupLabel.
            completed = await Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    // Cancellation is checked before and after the conversion, using both the run
                    // token and the shared _cancelRequested flag.
                    if (runToken.IsCancellationRequested || _cancelRequested)
                    {
                        LogHardwareRuntime("V3.Mark.CancelledBeforeDispatch", null, groups);
                        return false;
                    }

                    // Queue IO tracks only raise a warning; the run continues with the converted
                    // points.
                    if (_HasQueueIoTracks(groups))
                    {
                        try
                        {
                            PortStatusChanged?.Invoke(
                                Tr.T("QueueIo_MarkSkippedLive"),
                                HardwareEventLevel.Warning);
                        }
                        catch { }
                    }

                    // 1. 路径 → 点序列
                    List<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points;
                    int[] getGroupEndIdx;
                    // ConvertGroups can throw V3PointBudgetExceededException, which the catch at
                    // the bottom turns into a PointBudget alarm. getGroupEndIdx is handed to the
                    // executor together with groupLabels and groupCb.
                    points = V3TrackConverter.ConvertGroups(
                        groups,
                        _fieldSizeMm,
                        sessionParams,
                        out getGroupEndIdx);
                    // Dark-run forcing is applied to the points before the zero-point check and
                    // before any dump, so a dump shows the points as they would be sent.
                    ForceHardwareDarkRunPoints(points, "single");
                    if (runToken.IsCancellationRequested || _cancelRequested)
                    {
                        LogHardwareRuntime("V3.Mark.CancelledAfterConversion", null, groups);
                        return false;
                    }
                    // An empty conversion counts as a rejection, not as a successful no-op.
                    if (points.Count == 0)
                    {
                        LogHardwareRuntime("V3.Mark.Rejected", "Track conversion generated zero points.", groups,
                            parameters: new Dictionary<string, object?> { ["reason"] = "NoPointsGenerated" });
                        return false;
                    }

                    // Labels and register arrays are indexed like groups; a null group entry gets
                    // a null label.
                    var groupLabels = new string[groups.Count];
                    for (int gi = 0; gi < groups.Count; gi++) groupLabels[gi] = groups[gi]?.Label;

                    uint[] groupRegs;
                    uint[] groupQRegs;
                    var groupFiber = BuildGroupMopaPulseParameters(groups, sessionParams.FiberConfiguration);
                    try
                    {
                        var configuration = sessionParams.FiberConfiguration;
                        // The MOPA window falls back to _firstPulseSuppressionUs when there is no
                        // fiber configuration. The resolved delay replaces MoDelayUs only for the
                        // MOPA laser type; other types keep the value from BuildSessionParams. Any
                        // exception here aborts the run before USB output.
                        double mopaWindow = configuration?.EffectiveMopaWindowUs ?? _firstPulseSuppressionUs;
                        TryResolveMopaStartDelay(configuration, mopaWindow, out uint globalMoDelay);
                        if (sessionParams.LaserType == (byte)LaserType.Mopa)
                            sessionParams.MoDelayUs = globalMoDelay;
                        LogMopaConfigurationEnsure(
                            configuration,
                            device: null,
                            valueMask: MopaHardwareConfiguration.V2CommandMask,
                            moDelay: sessionParams.LaserType == (byte)LaserType.Mopa ? globalMoDelay : null);
                    }
                    catch (Exception ex)
                    {
                        LogHardwareRuntime("V3.Mark.MopaConfigurationFailed", null, groups, ex);
                        return false;
                    }
                    // Each group contributes its own register pair through ComputeGroupRegs. These
                    // arrays feed both the range planning and the executor.
                    groupRegs = new uint[groups.Count];
                    groupQRegs = new uint[groups.Count];
                    for (int gi = 0; gi < groups.Count; gi++)
                    {
                        var (r, q) = ComputeGroupRegs(groups[gi]);
                        groupRegs[gi] = r;
                        groupQRegs[gi] = q;
                    }
                    // PlanSessionRanges splits the job by fiber profile. More than one range
                    // selects ExecuteBufferedFiberSessionRanges and raises a warning; a single
                    // range uses the plain ExecuteSession.
                    var fiberSessionRanges = V3FiberProfileCatalog.PlanSessionRanges(
                        sessionParams.FiberConfiguration,
                        groupRegs,
                        groupFiber);
                    bool fiberSplitSession = fiberSessionRanges.Length > 1;
                    LogFiberJobParameters(
                        "V3.Fiber.DispatchPlan",
                        groups,
                        sessionParams,
                        groupRegs,
                        groupQRegs,
                        groupFiber,
                        fiberSessionRanges);
                    if (fiberSplitSession)
                    {
                        try
                        {
                            PortStatusChanged?.Invoke(
                                Tr.T("Laser_FiberProfileRangeSplit"),
                                HardwareEventLevel.Warning);
                        }
                        catch { }
                    }

                    // 2. 仅当 DumpSessionPath 非空时创建文件 dump
                    StreamWriter? dumpWriter = null;
                    // Dumping is best effort: a failure while creating the directory, the file or
                    // the header disposes the writer, and the run continues without a log. The
                    // timestamp has one-second resolution and append is false, so an existing file
                    // with the same name is replaced.
                    if (!string.IsNullOrEmpty(this.DumpSessionPath))
                    {
                        try
                        {
                            if (!Directory.Exists(this.DumpSessionPath))
                                Directory.CreateDirectory(this.DumpSessionPath);
                            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            string path = Path.Combine(this.DumpSessionPath, $"session_{stamp}.log");
                            // AutoFlush=false: flush once after the dump header, then enable
                            // AutoFlush while the executor writes its runtime log.
                            dumpWriter = new StreamWriter(path, false, Encoding.UTF8)
                            {
                                AutoFlush = false
                            };
                            DumpV3SessionToWriter(dumpWriter, points, getGroupEndIdx, groups,
                                sessionParams);
                            dumpWriter.WriteLine();
                            dumpWriter.WriteLine("# ===== Executor Runtime Log =====");
                            dumpWriter.Flush();
                            dumpWriter.AutoFlush = true;

                        }
                        catch (Exception)
                        {
                            try { dumpWriter?.Dispose(); } catch { }
                            dumpWriter = null;
                        }
                    }

                    // 状态监视在 USB 数据阶段前停止
                    if (!DumpOnly)
                    {
                        // The preparation log is wrapped so that a logging failure cannot stop the
                        // run. It reports the converted byte size next to the current point
                        // budget.
                        try
                        {
                            LogHardwareRuntime("V3.Mark.PreparingExecutor", null, groups, parameters: new Dictionary<string, object?>
                            {
                                ["convertedPointBytes"] = (long)points.Count * V3Protocol.BytesPerPoint,
                                ["v3PointBudget"] = V3TrackConverter.CurrentMaxTotalPoints
                            });
                        }
                        catch { }
                        // Idle status polling is stopped before the executor uses the USB
                        // transport. It is restarted in the finally below only when the conditions
                        // checked there hold.
                        StopStatusMonitor();

                        // 3. 创建 V3SessionExecutor 并执行会话
                        V3SessionExecutor? executor = null;
                        // The delegate value is captured once, so handlers added during the run do
                        // not receive executor progress.
                        Action<int, int>? progressCb = ProcessingProgress;
                        IDisposable? frameLayoutScope = null;
                        try
                        {
                            // The executor reads cancel, safety-stop and pause state through these
                            // delegates while it runs, so requests made on the service during a
                            // session reach it. Volatile.Read makes the executor thread see the
                            // current _safetyStopRequested value.
                            executor = new V3SessionExecutor(
                                _transport,
                                _proto,
                                LatchDb25StopInterlock,
                                RecordDb25StopOutput,
                                RecordRedPointerOutput)
                            {
                                IsCancelRequested = () => _cancelRequested,
                                IsSafetyStopRequested = () => System.Threading.Volatile.Read(ref _safetyStopRequested) != 0,
                                PauseGate = _pauseGate,
                                IsPauseRequested = () => _isProcessing && _isPaused,
                                OnStatusFrame = AcceptStatus,
                                OnRegisterRead = AcceptRegisterRead,
                                LogWriter = dumpWriter,
                                PointTracePath = PointTracePath,
                                PointTraceFieldSizeMm = _fieldSizeMm,
                                OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                                OnAuthInvalidated = InvalidateCachedAuth,
                                OnMarkExecutionStarted = () =>
                                {
                                    MarkExecutionStarted?.Invoke();
                                },
                                OnMarkExecutionCompleted = elapsed =>
                                {
                                    MarkExecutionCompleted?.Invoke(elapsed);
                                }
                            };
                            // The layout scope opens after the executor is built and is the first
                            // thing disposed in the finally, so the layout reset also runs when
                            // execution throws.
                            frameLayoutScope = executor.BeginPointFrameLayoutScope();
                            // CurrentGroupLabel is set before GroupCompleted fires, so handlers
                            // can read it; the task's finally clears it again.
                            Action<int, string?>? groupCb = (gi, label) =>
                            {
                                CurrentGroupLabel = label;
                                GroupCompleted?.Invoke(gi, label);
                            };
                            // Both branches receive the same points, labels and registers; the
                            // split path additionally takes the planned fiber ranges. The result
                            // becomes ok, which later drives the deferred output and
                            // FinishProcessingSession.
                            ok = fiberSplitSession
                                ? ExecuteBufferedFiberSessionRanges(
                                    executor,
                                    points,
                                    progressCb,
                                    null,
                                    runToken,
                                    sessionParams,
                                    getGroupEndIdx,
                                    groupLabels,
                                    groupCb,
                                    groupRegs,
                                    groupQRegs,
                                    groupFiber,
                                    fiberSessionRanges,
                                    false)
                                : executor.ExecuteSession(
                                    points,
                                    progressCb,
                                    runToken,
                                    sessionParams.PwmPeriod,
                                    sessionParams.LaserType,
                                    sessionParams.QPulseCycles,
                                    sessionParams.Flags,
                                    getGroupEndIdx,
                                    groupLabels,
                                    groupCb,
                                    groupRegs,
                                    groupQRegs,
                                    false,
                                    sessionParams.FiberConfiguration,
                                    groupFiber);
                            // An executor error is published as an alarm only when the run failed
                            // without a cancel request, so a user cancel does not raise a hardware
                            // alarm.
                            if (!ok && !_cancelRequested && !string.IsNullOrEmpty(executor.LastError))
                            {
                                PublishTechnicalHardwareError(
                                    "MarkSession",
                                    executor.LastError!,
                                    HardwareEventLevel.Alarm);
                            }
                            LogHardwareRuntime("V3.Mark.ExecutorResult", ok ? "Executor completed." : "Executor returned false.", groups,
                                parameters: new Dictionary<string, object?>
                                {
                                    ["success"] = ok,
                                    ["executorLastError"] = executor.LastError ?? "<empty>",
                                    ["pointCount"] = points.Count,
                                    ["cancelRequested"] = _cancelRequested
                                });
                            LogHardwareDarkRunExecutorResult("single", ok, executor.LastError);
                            // The executor is remembered for the deferred mark-end output only
                            // after a successful run; the scheduling below runs only in that same
                            // case.
                            if (ok && deferMarkEndOutput)
                                RememberDeferredMarkEndOutput(executor);
                        }
                        finally
                        {
                            // Layout reset failures are logged and swallowed, and so are failures
                            // of that logging, so the reader check, dump disposal and monitor
                            // restart still run.
                            try { frameLayoutScope?.Dispose(); }
                            catch (Exception ex)
                            {
                                try
                                {
                                    LogHardwareRuntime(
                                        "V3.Driver.PointFrame.LayoutResetError",
                                        ex.Message,
                                        groups,
                                        ex);
                                }
                                catch
                                {
                                }
                            }
                            // Status polling restarts only when the executor's EP4 reader is
                            // confirmed released, and not when a cancel is in progress with
                            // recovery still pending.
                            bool executorReaderReleased = ConfirmExecutorEp4ReaderReleased(executor, "mark");
                            try { dumpWriter?.Dispose(); } catch { }
                            // Restore status polling only after execution finished.
                            if (executorReaderReleased
                                && (!_cancelRequested || !_cancelRecoveryPending))
                            {
                                StartStatusMonitor();
                            }
                        }
                    }
                    else
                    {
                        // DumpOnly never builds an executor, so the dump file is simply closed.
                        try { dumpWriter?.Dispose(); } catch { }
                    }
                    // Full progress is reported after any executor run, whatever its result;
                    // DumpOnly skips this report.
                    if (!DumpOnly)
                        ProcessingProgress?.Invoke(points.Count, points.Count);

                    // A scheduling failure raises an alarm and turns the whole result false, even
                    // though the marking itself completed. In DumpOnly mode ok is still false
                    // here, so nothing is scheduled.
                    if (ok && deferMarkEndOutput)
                    {
                        try
                        {
                            LogHardwareRuntime("V3.Mark.DeferredMarkEndOutput.Scheduling", null, groups,
                                parameters: new Dictionary<string, object?> { ["mode"] = DeferredMarkEndOutputMode });
                            ScheduleDeferredCompletionAfterActualEndpoint(ackTimeoutMs, "single");
                        }
                        catch (Exception ex)
                        {
                            LogHardwareRuntime("V3.Mark.DeferredMarkEndOutput.ScheduleFailed", ex.Message, groups, ex,
                                parameters: new Dictionary<string, object?> { ["mode"] = DeferredMarkEndOutputMode });
                            PublishTechnicalHardwareError("MarkEndOutput", ex.Message, HardwareEventLevel.Alarm);
                            return false;
                        }
                    }
                    // DumpOnly counts as success. The deferred-output block above has already been
                    // skipped, because ok was still false when it was checked.
                    if (DumpOnly) ok = true;
                    LogHardwareRuntime("V3.Mark.Completed", "Single-group mark task completed.", groups,
                        parameters: new Dictionary<string, object?> { ["success"] = ok });
                    return ok;
                }
                catch (TELVIBEX.Laser.Protocol.V3.V3TrackConverter.V3PointBudgetExceededException ex)
                {
                    // Point budget overruns get their own alarm; other exceptions below are only
                    // logged and return false.
                    LogHardwareRuntime("V3.Mark.PointBudgetExceeded", null, groups, ex);
                    PublishTechnicalHardwareError("PointBudget", ex.Message,
                        HardwareEventLevel.Alarm);
                    return false;
                }
                catch (Exception ex)
                {
                    LogHardwareRuntime("V3.Mark.UnhandledExecutionException", null, groups, ex);
                    return false;
                }
                finally
                {
                    // Runs on every exit of the task body, including early returns and caught
                    // exceptions, and ends the session. deferRedPointer is true only for a
                    // successful run with deferred output. The idle monitor is not restored here;
                    // status polling is restarted by the executor-path finally when its conditions
                    // hold.
                    CurrentGroupLabel = null;
                    finishOutputOk = FinishProcessingSession(
                        ok,
                        restoreIdleMonitor: false,
                        deferRedPointer: ok && deferMarkEndOutput);
                }
            });
            }
            finally
            {
                // Clears the label when the awaited task produced no result; otherwise the inner
                // finally has already cleared it.
                if (!completed) CurrentGroupLabel = null;
            }
            return completed && finishOutputOk;
        }

        /// <summary>
        /// USB 多组（分色）连续标刻——与 StartProcessingMultiGroupAsync 保持分离：
        /// copyCount 个副本经 <see cref="V3SessionExecutor.ExecuteContinuousSession"/> 连续下发，
        /// 各组使用自己的寄存器参数。
        /// </summary>
        public Task<bool> StartContinuousProcessingMultiGroupAsync(
            List<TELVIBEXPenGroup> groups,
            double? fieldSize,
            object? sessionConfig,
            int copyCount,
            Action<int>? onCopyFed)
            => StartContinuousProcessingMultiGroupCoreAsync(
                groups,
                fieldSize,
                sessionConfig,
                copyCount,
                onCopyFed,
                false);

        /// <summary>Drives only the optional second galvo as a ROI focus axis.</summary>
        public Task<bool> StartFocusFinderWithExtensionAxisAsync(
            List<TELVIBEXPenGroup> groups,
            double? fieldSize,
            object? sessionConfig)
            => StartContinuousProcessingMultiGroupCoreAsync(
                groups,
                fieldSize,
                sessionConfig,
                copyCount: 0,
                onCopyFed: null,
                focusFinderExtensionAxisSession: true);

        /// <summary>
        /// Shared body for continuous multi-copy marking and for the focus-finder extension-axis
        /// session. It mirrors the single-run path through validation, ownership, startup and
        /// conversion, then runs ExecuteContinuousSession or ExecuteContinuousFiberSessionRanges
        /// with copyCount and onCopyFed. It finishes the session with restoreIdleMonitor set and
        /// has no deferred mark-end output.
        /// </summary>
        private async Task<bool> StartContinuousProcessingMultiGroupCoreAsync(
            List<TELVIBEXPenGroup> groups,
            double? fieldSize,
            object? sessionConfig,
            int copyCount,
            Action<int>? onCopyFed,
            bool focusFinderExtensionAxisSession)
        {
            LogHardwareRuntime("V3.ContinuousMark.Request", null, groups,
                requestedFieldSize: fieldSize?.ToString(CultureInfo.InvariantCulture) ?? "<auto>",
                parameters: new Dictionary<string, object?> { ["copyCount"] = copyCount });
            // Same rejection sequence as the single run, logged under ContinuousMark events.
            // Nothing here needs cleanup because ownership has not been taken yet.
            if (_isProcessing)
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "A processing session is already active.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "AlreadyProcessing" });
                return false;
            }
            if (groups == null || groups.Count == 0)
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "No pen groups were supplied.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "NoGroups" });
                return false;
            }
            if (IsDoorOpen)
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "Safety door is open.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "DoorOpen" });
                try { PortStatusChanged?.Invoke(Tr.T("Laser_DoorNotClosedCannotStart"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }
            if (!IsLaserReadyInputOk)
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "Configured laser-ready input is inactive.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "LaserReadyInputInactive" });
                try { PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }
            if (!IsLaserReady)
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "Controller status is unavailable or alarmed.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "ControllerNotReady" });
                try { PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"), HardwareEventLevel.Alarm); } catch { }
                return false;
            }

            // Once ownership is granted, either the startup catch or the Task.Run finally must end
            // the session.
            if (!TryBeginProcessingSession(out var runToken))
            {
                LogHardwareRuntime("V3.ContinuousMark.Rejected", "Processing-session ownership was denied.", groups,
                    parameters: new Dictionary<string, object?> { ["reason"] = "SessionOwnershipDenied" });
                return false;
            }
            V3TrackConverter.V3SessionParams sessionParams;
            try
            {
                // Startup order matches the single run: open the pause gate, announce processing,
                // and drive the marking outputs, where a failure throws and blocks dispatch. Field
                // size, config and dark-run arming are then applied.
                _pauseGate.Set();
                NotifyProcessingStateChanged(true, false);
                if (!DriveMarkingStateOutputs(marking: true, deriveRequested: false))
                    throw new InvalidOperationException("标刻中输出置位失败，已阻止点流下发。");

                if (fieldSize.HasValue) _fieldSizeMm = fieldSize.Value;
                if (_calibration is { WorkSizeMm: > 0 }) _fieldSizeMm = _calibration.WorkSizeMm;
                ApplySessionConfig(sessionConfig as TELVIBEXMarkingConfig);
                sessionParams = BuildSessionParams(groups);
                LogFiberJobParameters("V3.Fiber.ContinuousSessionParameters", groups, sessionParams);
                ArmHardwareDarkRunSession(ref sessionParams, "continuous");
            }
            catch (Exception ex)
            {
                LogHardwareRuntime("V3.ContinuousMark.StartupException", null, groups, ex);
                FinishProcessingSession(false, true, false);
                return false;
            }

            // finishOutputOk is assigned in the task's finally. The await completes before the &&
            // is evaluated, so the combined return reads the final value.
            bool finishOutputOk = true;
            return await Task.Run(() =>
            {
                bool ok = false;
                try
                {
                    if (runToken.IsCancellationRequested || _cancelRequested)
                    {
                        LogHardwareRuntime("V3.ContinuousMark.CancelledBeforeDispatch", null, groups);
                        return false;
                    }

                    // Queue IO tracks only raise a warning here as well.
                    if (_HasQueueIoTracks(groups))
                    {
                        try
                        {
                            PortStatusChanged?.Invoke(Tr.T("QueueIo_ContinuousSkipped"),
                                HardwareEventLevel.Warning);
                        }
                        catch { }
                    }

                    // 1. 路径 → 点序列，与单次标刻同一转换。
                    var pts = V3TrackConverter.ConvertGroups(
                        groups,
                        _fieldSizeMm,
                        sessionParams,
                        out var getGroupEndIdx);
                    ForceHardwareDarkRunPoints(
                        pts,
                        "continuous");
                    if (runToken.IsCancellationRequested || _cancelRequested)
                    {
                        LogHardwareRuntime("V3.ContinuousMark.CancelledAfterConversion", null, groups);
                        return false;
                    }
                    if (pts.Count == 0)
                    {
                        LogHardwareRuntime("V3.ContinuousMark.Rejected", "Track conversion generated zero points.", groups,
                            parameters: new Dictionary<string, object?> { ["reason"] = "NoPointsGenerated" });
                        return false;
                    }

                    var labels = new string[groups.Count];
                    for (int gi = 0; gi < groups.Count; gi++) labels[gi] = groups[gi]?.Label;

                    var gregs = new uint[groups.Count];
                    var gqregs = new uint[groups.Count];
                    var gfiber = BuildGroupMopaPulseParameters(
                        groups,
                        sessionParams.FiberConfiguration);
                    for (int gi = 0; gi < groups.Count; gi++)
                    {
                        var (r, q) = ComputeGroupRegs(groups[gi]);
                        gregs[gi] = r;
                        gqregs[gi] = q;
                    }
                    // Range planning matches the single run; more than one range selects
                    // ExecuteContinuousFiberSessionRanges.
                    var fiberContinuousRanges = V3FiberProfileCatalog.PlanSessionRanges(
                        sessionParams.FiberConfiguration,
                        gregs,
                        gfiber);
                    bool fiberSplitSession = fiberContinuousRanges.Length > 1;
                    LogFiberJobParameters(
                        "V3.Fiber.ContinuousDispatchPlan",
                        groups,
                        sessionParams,
                        gregs,
                        gqregs,
                        gfiber,
                        fiberContinuousRanges);

                    // 2. dump（与主 mark 同源；文件名带 _cont）
                    StreamWriter? dumpWriter = null;
                    // Same best-effort dump as the single run, written to a session_cont_ file
                    // with a continuous runtime-log header.
                    if (!string.IsNullOrEmpty(this.DumpSessionPath))
                    {
                        try
                        {
                            if (!Directory.Exists(this.DumpSessionPath))
                                Directory.CreateDirectory(this.DumpSessionPath);
                            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            string path = Path.Combine(this.DumpSessionPath, $"session_cont_{stamp}.log");
                            dumpWriter = new StreamWriter(path, false, Encoding.UTF8)
                            {
                                AutoFlush = false
                            };
                            DumpV3SessionToWriter(dumpWriter, pts, getGroupEndIdx, groups, sessionParams);
                            dumpWriter.WriteLine();
                            dumpWriter.WriteLine("# ===== Continuous Executor Runtime Log =====");
                            dumpWriter.Flush();
                            dumpWriter.AutoFlush = true;
                        }
                        catch (Exception)
                        {
                            try { dumpWriter?.Dispose(); } catch { }
                            dumpWriter = null;
                        }
                    }

                    if (!DumpOnly)
                    {
                        // Status polling stops before the executor runs. The finally restarts it
                        // unless the reader is not released, or a cancel was requested while
                        // _continuousMarking is still set.
                        StopStatusMonitor();
                        V3SessionExecutor? executor = null;
                        IDisposable? frameLayoutScope = null;
                        try
                        {
                            Action<int, int>? progressCb = ProcessingProgress;
                            // Status monitoring inside the executor is turned off for focus-finder
                            // sessions; the other delegates match the single-run executor.
                            executor = new V3SessionExecutor(
                                _transport,
                                _proto,
                                LatchDb25StopInterlock,
                                RecordDb25StopOutput,
                                RecordRedPointerOutput,
                                enableStatusMonitoring: !focusFinderExtensionAxisSession)
                            {
                                IsCancelRequested = () => _cancelRequested,
                                IsSafetyStopRequested = () => Volatile.Read(ref _safetyStopRequested) != 0,
                                PauseGate = _pauseGate,
                                IsPauseRequested = () => _isProcessing && _isPaused,
                                OnStatusFrame = AcceptStatus,
                                OnRegisterRead = AcceptRegisterRead,
                                LogWriter = dumpWriter,
                                PointTracePath = PointTracePath,
                                PointTraceFieldSizeMm = _fieldSizeMm,
                                OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                                OnAuthInvalidated = InvalidateCachedAuth,
                                OnMarkExecutionStarted = () =>
                                {
                                    MarkExecutionStarted?.Invoke();
                                },
                                OnMarkExecutionCompleted = elapsed =>
                                {
                                    MarkExecutionCompleted?.Invoke(elapsed);
                                }
                            };
                            // A focus-finder session enables focus-axis interleaving and registers
                            // its executor in _focusFinderAxisExecutor with a compare-exchange. If
                            // another executor is already registered, the throw reaches the outer
                            // catch and the run returns false. The clearing compare-exchange in
                            // the finally leaves the other registration intact, because it only
                            // clears a field that still holds this executor.
                            if (focusFinderExtensionAxisSession)
                            {
                                executor.EnableFocusAxisInterleaving();
                                if (Interlocked.CompareExchange(
                                        ref _focusFinderAxisExecutor,
                                        executor,
                                        null) != null)
                                {
                                    throw new InvalidOperationException(
                                        "A focus-finder extension-axis session is already active.");
                                }
                            }
                            frameLayoutScope = executor.BeginPointFrameLayoutScope();
                            Action<int, string?>? groupCb = (gi, label) =>
                            {
                                CurrentGroupLabel = label;
                                GroupCompleted?.Invoke(gi, label);
                            };
                            // copyCount and onCopyFed are forwarded to whichever path runs, along
                            // with the same labels, registers and group callback as the single
                            // run.
                            ok = fiberSplitSession
                                ? ExecuteContinuousFiberSessionRanges(
                                    executor,
                                    pts,
                                    progressCb,
                                    runToken,
                                    sessionParams,
                                    getGroupEndIdx,
                                    labels,
                                    groupCb,
                                    gregs,
                                    gqregs,
                                    gfiber,
                                    fiberContinuousRanges,
                                    copyCount,
                                    onCopyFed)
                                : executor.ExecuteContinuousSession(
                                    pts,
                                    progressCb,
                                    runToken,
                                    sessionParams.PwmPeriod,
                                    sessionParams.LaserType,
                                    sessionParams.QPulseCycles,
                                    sessionParams.Flags,
                                    getGroupEndIdx,
                                    labels,
                                    groupCb,
                                    gregs,
                                    gqregs,
                                    copyCount,
                                    onCopyFed,
                                    sessionParams.FiberConfiguration,
                                    gfiber);
                            // As in the single run, an alarm is raised only for a failure without
                            // a cancel request.
                            if (!ok && !_cancelRequested && !string.IsNullOrEmpty(executor.LastError))
                            {
                                PublishTechnicalHardwareError(
                                    "ContinuousMark",
                                    executor.LastError!,
                                    HardwareEventLevel.Alarm);
                            }
                            LogHardwareRuntime("V3.ContinuousMark.ExecutorResult",
                                ok ? "Continuous executor completed." : "Continuous executor returned false.",
                                groups,
                                parameters: new Dictionary<string, object?>
                                {
                                    ["success"] = ok,
                                    ["executorLastError"] = executor.LastError ?? "<empty>",
                                    ["pointCount"] = pts.Count,
                                    ["cancelRequested"] = _cancelRequested
                                });
                            LogHardwareDarkRunExecutorResult("continuous", ok, executor.LastError);
                            // Returning inside this try skips the assignment below, so the ok =
                            // true further down is reached only in DumpOnly mode.
                            return ok;
                        }
                        finally
                        {
                            // Layout reset errors are swallowed here without logging.
                            try { frameLayoutScope?.Dispose(); }
                            catch
                            {
                            }
                            // Removes the focus-finder registration only if it still points to
                            // this executor.
                            if (focusFinderExtensionAxisSession && executor != null)
                                Interlocked.CompareExchange(ref _focusFinderAxisExecutor, null, executor);
                            bool executorReaderReleased = ConfirmExecutorEp4ReaderReleased(executor, "continuous mark");
                            try { dumpWriter?.Dispose(); } catch { }
                            // The condition is: EP4 reader released, and not (cancel requested
                            // while _continuousMarking is still set).
                            if (executorReaderReleased
                                && (!_cancelRequested || !_continuousMarking))
                            {
                                StartStatusMonitor();
                            }
                        }
                    }
                    else
                    {
                        // With no executor, DumpOnly reports full progress and one fed copy so
                        // callers still see completion.
                        ProcessingProgress?.Invoke(pts.Count, pts.Count);
                        onCopyFed?.Invoke(1);
                        try { dumpWriter?.Dispose(); } catch { }
                    }
                    // Only the DumpOnly path reaches this point, and it counts as success.
                    ok = true;
                    return ok;
                }
                catch (TELVIBEX.Laser.Protocol.V3.V3TrackConverter.V3PointBudgetExceededException ex)
                {
                    LogHardwareRuntime("V3.ContinuousMark.PointBudgetExceeded", null, groups, ex);
                    PublishTechnicalHardwareError("ContinuousPointBudget", ex.Message,
                        HardwareEventLevel.Alarm);
                    return false;
                }
                catch (Exception ex)
                {
                    LogHardwareRuntime("V3.ContinuousMark.UnhandledExecutionException", null, groups, ex);
                    return false;
                }
                finally
                {
                    // Ends the session on every exit of the task body, with restoreIdleMonitor set
                    // and no deferred red pointer.
                    CurrentGroupLabel = null;
                    finishOutputOk = FinishProcessingSession(
                        ok,
                        true,
                        false);
                }
            }) && finishOutputOk;
        }

        /// <summary>
        /// Reserves the EP2 output channel for one standalone write. It waits at most 250 ms for
        /// the reservation, then checks busy state under _ctsLock. A running deferred completion
        /// pulse always blocks. Marking, red-light, test-laser or auxiliary EP4 activity blocks
        /// unless allowActiveHardwareOperation is true. On success the reservation stays held and
        /// the counter rises, so each true return must be paired with EndStandaloneEp2OutputWrite.
        /// </summary>
        private bool TryBeginStandaloneEp2OutputWrite(
            bool allowActiveHardwareOperation,
            string operation)
        {
            if (!_ep2OutputReservation.Wait(250))
            {
                return false;
            }
            bool allowed;
            lock (_ctsLock)
            {
                bool endpointBusy = MarkLoopBusy || _isProcessing || _sessionFinishing
                    || _redLightStarting || IsRedLightRunning || _isTestLaserRunning
                    || _auxiliaryEp4OperationRunning;
                if (_deferredCompletionPulseRunning)
                {
                    allowed = false;
                }
                else if (!allowActiveHardwareOperation && endpointBusy)
                {
                    allowed = false;
                }
                else
                {
                    _standaloneEp2OutputWriteCount++;
                    allowed = true;
                }
            }
            // A refusal gives the reservation back at once, so only granted callers keep holding
            // it.
            if (!allowed)
            {
                _ep2OutputReservation.Release();
            }
            return allowed;
        }

        /// <summary>
        /// Undoes a granted TryBeginStandaloneEp2OutputWrite: the counter is decremented under
        /// _ctsLock, never below zero, and the reservation is then released.
        /// </summary>
        private void EndStandaloneEp2OutputWrite()
        {
            lock (_ctsLock)
            {
                if (_standaloneEp2OutputWriteCount > 0) _standaloneEp2OutputWriteCount--;
            }
            _ep2OutputReservation.Release();
        }
    }
}
