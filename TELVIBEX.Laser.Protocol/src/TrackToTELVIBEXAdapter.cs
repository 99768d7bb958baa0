/*
 * Turns laser tracks into a FrameStream of galvo and I/O commands. Convert walks the tracks in
 * order and sends each one down one path: delay-only, GPIO output, input-wait, vector-dot,
 * dot-mode or plain polyline. Polylines can get jitter, a per-pass power ramp, laser-off before
 * the path end, and corner dwell. Every coordinate goes through MmToDac into 16-bit DAC counts,
 * and every move goes through EmitJumpSplit or EmitMarkSplit, which break long moves into pieces.
 * The galvo position curX/curY is passed by ref through the emitters, so each new jump is measured
 * from where the previous command ended.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol.Frames;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Holds only constants and static methods, so each Convert call builds its own stream, and the
/// galvo position lives in Convert's locals and ref parameters.
/// </summary>
internal static class TrackToTELVIBEXAdapter
{
    /// <summary>
    /// Longest time in microseconds that one mark, jump or wait command may cover. Longer moves are
    /// split into equal pieces no longer than this, and delay-only tracks are cut into waits of
    /// this size. The value also fits the ushort time field.
    /// </summary>
    private const int SegTimeMaxUs = 60000;

    /// <summary>
    /// Z is ignored. With a calibration, the calibrator's result is cast straight to ushort.
    /// Otherwise the mapping is linear around galvoCenter, rounded half-to-even and clamped to
    /// 0..65535. Example: a 120 mm field gives galvoK = 546.125, so x = 10 mm becomes round(5461.25
    /// + 32768) = 38229.
    /// </summary>
    private static (ushort dacX, ushort dacY) MmToDac(double xMm, double yMm, TELVIBEXSessionParams p, double galvoK, double galvoCenter)
    {
        // When a calibration has been loaded and selected, the linear mapping is replaced
        // entirely by the calibrator.
        if (p.Calibration is { } cal)
        {
            var (sx, sy) = TELVIBEXGalvoCalibrator.Apply(xMm, yMm, cal);
            return ((ushort)sx, (ushort)sy);
        }

        // Linear mapping: 0 mm = 32768 DAC (center)
        var dx = (ushort)Math.Clamp(Math.Round(xMm * galvoK + galvoCenter, MidpointRounding.ToEven), 0, 65535);
        var dy = (ushort)Math.Clamp(Math.Round(yMm * galvoK + galvoCenter, MidpointRounding.ToEven), 0, 65535);
        return (dx, dy);
    }

    /// <summary>
    /// prevX/prevY give the galvo position left by earlier output, so the first jump is timed from
    /// there; they default to the field centre.
    /// </summary>
    public static FrameStream Convert(
        IReadOnlyList<LaserTrack> tracks,
        TELVIBEXSessionParams p,
        ushort prevX = 32768, ushort prevY = 32768)
    {
        // Only mode value zero (Outline, per the message) and VectorDot are accepted. Any other
        // mode throws before any output is built, even when tracks is null.
        if ((byte)p.Mode != 0 && p.Mode != MarkMode.VectorDot)
            throw new NotSupportedException($"Mode {p.Mode} not implemented. Supported: Outline, VectorDot.");

        var stream = new FrameStream();

        // Linear mapping: 0 mm = 32768 (center)
        double k = 65535.0 / (p.FieldSizeMm > 0 ? p.FieldSizeMm : 120.0);
        // k scales millimetres so the whole field spans 65535 DAC counts centred on 32768. A
        // non-positive FieldSizeMm falls back to 120 mm for this scale only.
        const double galvoCenter = 32768.0;

        // These follow the DAC position after the last emitted command. Every emitter updates
        // them, so each jump distance and jump delay is measured from the real previous endpoint.
        ushort curX = prevX;
        ushort curY = prevY;

        if (tracks is null)
            return stream;

        int closedCount = 0, anchorCount = 0, totalPoints = 0;
        foreach (var t in tracks)
        {
            if (t.IsClosed) closedCount++;
            if (t.AnchorIndices is { Count: > 0 }) anchorCount++;
            totalPoints += t.Points?.Count ?? 0;
        }

        // Delay, output and input-wait flags are tested before any geometry, so such tracks emit
        // no moves even if they carry points.
        foreach (var track in tracks)
        {
            // F1601-8: Process delay-only track
            if (track.IsDelayOnly)
            {
                // Milliseconds become microseconds and are emitted as waits of at most
                // SegTimeMaxUs each. Example: 150 ms gives waits of 60000, 60000 and 30000 µs. A
                // zero or negative delay emits nothing.
                int remaining = track.DelayMs * 1000; // convert ms to us
                while (remaining > 0)
                {
                    int chunk = Math.Min(remaining, SegTimeMaxUs);
                    stream.Append(Commands.BuildWait(chunk));
                    remaining -= chunk;
                }
                continue;
            }

            // F1601-10: Process GPIO output track
            if (track.IsOutputWrite)
            {
                EmitGpioOutput(stream, track);
                continue;
            }

            // F1601-10: Process input-wait track
            if (track.IsInputWait)
            {
                // 记录当前 stream 中这条 input-wait 的帧索引
                int markerFrameId = stream.Frames.Count;
                // The marker id is read before anything is appended, so it equals the index of the
                // first of the three 50 µs placeholder waits that follow. A null message is stored
                // as an empty string.
                stream.InputWaitMarkers.Add((
                    MarkerId: markerFrameId,
                    Mask: track.InputMask,
                    Expected: track.InputExpected,
                    MessageEnabled: track.InputMessageEnabled,
                    Message: track.InputMessage ?? ""));

                // 预留序列：3×50µs Wait
                stream.Append(Commands.BuildWait(50));
                stream.Append(Commands.BuildWait(50));
                stream.Append(Commands.BuildWait(50));
                continue;
            }

            // Tracks with no points emit nothing and leave curX/curY unchanged.
            if (track.Points is not { Count: > 0 })
                continue;

            // Per-element mark/jump speeds override session defaults
            double markSpd = track.MarkSpeed > 0 ? track.MarkSpeed : p.MarkSpeedMmPerS;
            // A per-track speed of zero or less falls back to the session speed.
            double jumpSpd = track.JumpSpeed > 0 ? track.JumpSpeed : p.JumpSpeedMmPerS;

            // Any FillStyle other than None counts as fill. This flag decides vector-dot
            // eligibility, jitter, and whether the last vertex gets the laser-off dwell.
            bool fillTrack = track.FillStyle != HatchStyle.None;

            // Vector dot mode: emit point dots for stroke/path (fills use MarkObject.DotHatch when point mode applies)
            if (p.Mode == MarkMode.VectorDot && (!fillTrack || p.VectorPointModeAppliesToFill))
            {
                // Vector-dot session mode takes priority over the track's own IsDotMode flag.
                // Fills take this path only when VectorPointModeAppliesToFill is set.
                EmitVectorDotTrack(stream, track, p, k, galvoCenter, ref curX, ref curY, jumpSpd);
                continue;
            }

            if (track.IsDotMode)
            {
                EmitDotModeTrack(stream, track, p, k, galvoCenter, ref curX, ref curY, jumpSpd);
                continue;
            }

            var pts = track.Points;

            // Jitter applies only to stroke tracks that are not point clouds, and only when both
            // spacing and diameter are positive.
            if (p.JitterEnabled && p.JitterSpacingMm > 0 && p.JitterDiameterMm > 0 && !track.IsPointCloud && !fillTrack)
                pts = ApplyJitter(pts, p.JitterDiameterMm, p.JitterSpacingMm);

            // ApplyJitter always returns a new list, so this is true only when no jitter ran.
            // Corner dwell relies on it, because CornerIndices refer to positions in the original
            // point list.
            bool isGeomOnly = ReferenceEquals(pts, track.Points);

            // A positive LaserOffDelay is passed unchanged as the last mark's trailing delay. A
            // negative value instead means the laser goes off that many microseconds before the
            // path end, and only when markSpd is positive.
            var laserOffMs = double.IsFinite(track.LaserOffDelay) && track.LaserOffDelay > 0
                ? track.LaserOffDelay
                : 0;
            var laserOffAtEndUs = track.LaserOffDelay < 0 && markSpd > 0
                ? -track.LaserOffDelay
                : 0;
            // The sign of PolyDelay is ignored, and NaN or infinity give no corner dwell.
            var cornerDelayUs = double.IsFinite(track.PolyDelay) ? Math.Abs(track.PolyDelay) : 0;

            double[]? pointSegmentMarkUs = null;
            double[]? laserOffRemainingUs = null;
            if (laserOffAtEndUs > 0 && pts.Count > 1)
            {
                pointSegmentMarkUs = new double[pts.Count];
                laserOffRemainingUs = new double[pts.Count];

                for (int i = 1; i < pts.Count; i++)
                {
                    var prev = pts[i - 1];
                    var current = pts[i];
                    double distance = Math.Sqrt(
                        (current.X - prev.X) * (current.X - prev.X) +
                        (current.Y - prev.Y) * (current.Y - prev.Y));
                    double segmentUs = distance > 0
                        ? distance / markSpd * 1_000_000.0
                        : 0.0;
                    // pointSegmentMarkUs[i] is the mark time, at markSpd, of the segment that ends
                    // at vertex i; index 0 stays 0.
                    pointSegmentMarkUs[i] = double.IsFinite(segmentUs) && segmentUs > 0
                        ? segmentUs
                        : 0.0;
                }

                double remainingUs = 0;
                // Walking backwards, laserOffRemainingUs[i] becomes the total mark time of all
                // segments after vertex i. Example: with three 100 µs segments, the values at
                // vertices 3, 2 and 1 are 0, 100 and 200.
                for (int i = pts.Count - 1; i >= 1; i--)
                {
                    laserOffRemainingUs[i] = remainingUs;
                    remainingUs += pointSegmentMarkUs[i];
                }
            }

            // Each pass traverses the points again from pts[0], starting with a jump from the
            // previous pass's end point.
            int passes = Math.Max(1, track.Passes);
            for (int pass = 0; pass < passes; pass++)
            {
                // F1601-18: Emit per-pass laser params when PowerRamp is enabled.
                // Frequency/Q-pulse stay session-level; only power varies per pass.
                if (p.EnablePowerRamp && passes > 1 && Math.Abs(p.PowerIncrementPercent) > 1e-9)
                {
                    // Power for this pass is start plus pass times increment, clamped to
                    // 0..PowerPercent. Example: start 20, increment 15, PowerPercent 50 over four
                    // passes gives 20, 35, 50, 50. The parameters are sent before the pass's first
                    // jump.
                    double powerPct = p.StartPowerPercent + pass * p.PowerIncrementPercent;
                    if (powerPct < 0) powerPct = 0;
                    if (powerPct > p.PowerPercent) powerPct = p.PowerPercent;
                    var (pFreq, pPow, pPulse) =
                        SessionBuilder.SanitizeLaserParams(p, p.FrequencyKHz, powerPct, p.QPulseUs);
                    stream.Append(Commands.BuildLaserParams(p.LaserType, pFreq, pPow, pPulse));
                }

                for (int pi = 0; pi < pts.Count; pi++)
                {
                    var pt = pts[pi];
                    var (dacX, dacY) = MmToDac(pt.X, pt.Y, p, k, galvoCenter);

                    if (pi == 0)
                    {
                        // First vertex: jump to start
                        int distDac = ComputeDistDac(curX, curY, dacX, dacY);
                        // The first vertex is reached by a jump. Its delay grows with the DAC
                        // distance from the current position.
                        ushort jumpDelayUs = ComputeJumpDelay(track, p, distDac);
                        EmitJumpSplit(stream, curX, curY, dacX, dacY, jumpSpd, p.FieldSizeMm, jumpDelayUs);
                    }
                    else
                    {
                        bool handledOffBeforeEnd = false;
                        if (laserOffAtEndUs > 0 && pointSegmentMarkUs is not null && laserOffRemainingUs is not null)
                        {
                            double segmentUs = pointSegmentMarkUs[pi];
                            // remainUs is how much of the laser-off window falls inside this
                            // segment. Example: with 150 µs and three 100 µs segments, vertex 1
                            // gives -50 and is marked normally. Vertex 2 gives 50, so half is
                            // marked and the rest jumped. Vertex 3 gives 150, so the whole segment
                            // is jumped.
                            double remainUs = laserOffAtEndUs - laserOffRemainingUs[pi];
                            if (segmentUs > 0 && remainUs > 0)
                            {
                                if (remainUs >= segmentUs)
                                {
                                    // The whole segment lies inside the laser-off window, so it is
                                    // traversed as a jump at mark speed with no delay.
                                    EmitJumpSplit(stream, curX, curY, dacX, dacY, markSpd, p.FieldSizeMm, 0);
                                }
                                else
                                {
                                    // fraction is the share of the segment marked before the laser
                                    // goes off. Z is interpolated too, but only X and Y reach the
                                    // DAC.
                                    double fraction = Math.Clamp((segmentUs - remainUs) / segmentUs, 0.0, 1.0);
                                    var prev = pts[pi - 1];
                                    var mid = new Pnt(
                                        prev.X + (pt.X - prev.X) * fraction,
                                        prev.Y + (pt.Y - prev.Y) * fraction,
                                        prev.Z + (pt.Z - prev.Z) * fraction);
                                    var (midX, midY) = MmToDac(mid.X, mid.Y, p, k, galvoCenter);

                                    // These checks drop a piece whose DAC length is zero, which
                                    // happens when the cut point rounds onto either end.
                                    if (midX != curX || midY != curY)
                                        EmitMarkSplit(stream, curX, curY, midX, midY, markSpd, p.FieldSizeMm, 0);
                                    if (midX != dacX || midY != dacY)
                                        EmitJumpSplit(stream, midX, midY, dacX, dacY, markSpd, p.FieldSizeMm, 0);
                                }
                                // A segment handled here gets neither corner dwell nor end dwell.
                                handledOffBeforeEnd = true;
                            }
                        }

                        if (!handledOffBeforeEnd)
                        {
                            ushort dwell = 0;
                            // Only the last vertex of a stroke track gets the LaserOffDelay dwell.
                            // Corner dwell goes to interior vertices of unjittered tracks that
                            // IsCorner accepts: an index listed in CornerIndices, or a turn above
                            // 45° by default.
                            if (pi == pts.Count - 1)
                            {
                                dwell = track.FillStyle == HatchStyle.None
                                    ? (ushort)Math.Clamp(laserOffMs, 0, 65535)
                                    : (ushort)0;
                            }
                            else if (isGeomOnly && cornerDelayUs > 0 && CornerDetection.IsCorner(track.CornerIndices, pts, pi))
                            {
                                dwell = (ushort)Math.Clamp(cornerDelayUs, 0, 65535);
                            }

                            EmitMarkSplit(stream, curX, curY, dacX, dacY, markSpd, p.FieldSizeMm, dwell);
                        }
                    }

                    // Every mark or jump path ends exactly at dacX/dacY, so this position is
                    // correct even after a split.
                    curX = dacX;
                    curY = dacY;
                }
            }
        }

        return stream;
    }

    // F1601-10: Emit GPIO output command(s) into the stream
    private static void EmitGpioOutput(FrameStream stream, LaserTrack t)
    {
        // In whole-port mode all 16 pins are driven from the bits of OutputWholeValue. Otherwise
        // only the pins set in OutputMask are driven, all to OutputHigh. Example: mask 0x0005
        // selects pins 0 and 2.
        ushort mask = t.OutputWholePortMode ? (ushort)0xFFFF : t.OutputMask;
        if (mask == 0) return;

        for (int ch = 0; ch < 16; ch++)
        {
            if ((mask & (1 << ch)) == 0) continue;
            byte pinNum = (byte)ch;

            bool level;
            if (t.OutputWholePortMode)
            {
                level = ((t.OutputWholeValue >> ch) & 1) == 1;
            }
            else
            {
                level = t.OutputHigh;
            }

            // In pulse mode each selected pin gets a set command with a pulse width of at least 1
            // ms, followed at once by a release command. Level mode emits a single set per pin.
            if (t.OutputPulseMode)
            {
                // Pulse mode: set level with pulse width, then release
                int pulseMs = Math.Max(1, t.OutputPulseWidthMs);
                stream.Append(Commands.BuildGpioOutSet(pinNum, true, level, pulseMs));
                stream.Append(Commands.BuildGpioOutRelease());
            }
            else
            {
                // Level mode: set level permanently
                stream.Append(Commands.BuildGpioOutSet(pinNum, false, level, 0));
            }
        }
    }

    /// <summary>
    /// F1601-17D: Compute per-vertex jump delay from user settings and DAC travel distance.
    /// </summary>
    private static ushort ComputeJumpDelay(LaserTrack track, TELVIBEXSessionParams p, int distDac)
    {
        // Convert DAC distance back to mm for the formula (65535 DAC ≈ FieldSizeMm)
        double distanceMm = distDac * p.FieldSizeMm / 65535.0;
        // The DAC distance is turned back into millimetres. Example: 6553 counts in a 120 mm field
        // is about 12.0 mm. The encoder then combines this with the truncated base JumpDelay, the
        // distance factor and the session limits.
        return Encoders.EncodeJumpDelay((int)track.JumpDelay, p.JumpDistanceFactor, distanceMm,
            p.MinJumpDelayUs, p.MaxJumpDelayUs, p.MaxJumpDistanceMm);
    }

    /// <summary>
    /// F1601-18A: Apply Jitter to a vertex list.
    /// 算法：弧长均匀采样 + 摆动（Lissajous 1:1）
    ///   - 采样间隔 = SpacingMm/16
    ///   - 摆动幅度 = DiameterMm/2（振幅）
    ///   - 切向: cos(2π·arc/spacing) × R
    ///   - 法向: sin(2π·arc/spacing) × R
    /// </summary>
    private static List<Pnt> ApplyJitter(IReadOnlyList<Pnt> input, double diameterMm, double spacingMm)
    {
        // With fewer than two points or non-positive settings, an unchanged copy is returned.
        int n = input.Count;
        if (n < 2 || spacingMm <= 0 || diameterMm <= 0)
        {
            var copy = new List<Pnt>(n);
            for (int i = 0; i < n; i++) copy.Add(input[i]);
            return copy;
        }

        double r = diameterMm * 0.5;
        // omega makes the phase complete one cycle per spacing of arc. Example: a spacing of 0.8
        // mm samples every 0.05 mm, which is 16 samples per loop.
        double step = spacingMm / 16.0;
        double omega = 2.0 * Math.PI / spacingMm;

        var output = new List<Pnt>(Math.Max(4, n));
        output.Add(input[0]);

        // nextSampleArc and the phase are measured along the whole path, so the loops continue
        // smoothly across vertices. arcEps keeps float error at segment ends from producing
        // duplicate samples.
        double arc = 0.0;
        double nextSampleArc = step;
        double arcEps = Math.Max(1e-12, step * 1e-9);

        for (int i = 1; i < n; i++)
        {
            Pnt p = input[i - 1];
            Pnt q = input[i];
            double dx = q.X - p.X;
            double dy = q.Y - p.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Zero-length segments are skipped without advancing arc.
            if (length < 1e-9) continue;

            double txx = dx / length;
            double txy = dy / length;
            // The normal is the tangent rotated +90°, so the sin term pushes the point to the left
            // of the direction of travel.
            double nx = -txy;
            double ny = txx;

            double segEnd = arc + length;

            // Samples lie strictly before the segment end. Each one sits on a circle of radius r
            // around its base point on the segment.
            while (nextSampleArc < segEnd - arcEps)
            {
                double localS = nextSampleArc - arc;
                double tangentOffset = nextSampleArc * omega;
                double ampOffset = r * Math.Cos(tangentOffset);
                double normalOffset = r * Math.Sin(tangentOffset);
                double sampleX = p.X + txx * (localS + ampOffset) + nx * normalOffset;
                double sampleY = p.Y + txy * (localS + ampOffset) + ny * normalOffset;
                double sampleZ = p.Z + (q.Z - p.Z) * (localS / length);
                output.Add(new Pnt(sampleX, sampleY, sampleZ));
                nextSampleArc += step;
            }

            // A sample that lands exactly on an interior vertex is placed around q using this
            // segment's directions. At the final vertex such a sample is dropped instead.
            if (i < n - 1 && Math.Abs(nextSampleArc - segEnd) <= arcEps)
            {
                double tangentOffset = nextSampleArc * omega;
                double ampOffset = r * Math.Cos(tangentOffset);
                double normalOffset = r * Math.Sin(tangentOffset);
                double cornerX = q.X + txx * ampOffset + nx * normalOffset;
                double cornerY = q.Y + txy * ampOffset + ny * normalOffset;
                output.Add(new Pnt(cornerX, cornerY, q.Z));
                nextSampleArc += step;
            }

            arc = segEnd;
        }

        // The source endpoints are kept without jitter, so the path starts and ends where the
        // source path does.
        output.Add(input[n - 1]);
        return output;
    }

    /// <summary>
    /// Each dot is a jump followed by a pulse burst. Frequency defaults to 20 kHz and is clamped to
    /// the laser limits. Passes, corner dwell and laser-off settings are not used on this path.
    /// </summary>
    private static void EmitVectorDotTrack(
        FrameStream stream, LaserTrack track, TELVIBEXSessionParams p,
        double galvoK, double galvoCenter, ref ushort curX, ref ushort curY, double jumpSpd)
    {
        // Vector dot: emit dots at uniform distance along the vector path
        int pulsesPerDot = Math.Max(1, p.PulsesPerDot);
        int vecFreq = p.FrequencyKHz > 0 ? p.FrequencyKHz : 20;
        vecFreq = Encoders.ClampFrequency(vecFreq, p.FrequencyMinKHz, p.FrequencyMaxKHz);

        var pts = track.Points;
        int n = pts?.Count ?? 0;
        if (n == 0) return;

        if (n == 1)
        {
            EmitVectorDotSample(stream, track, p, galvoK, galvoCenter,
                ref curX, ref curY, jumpSpd, vecFreq, pulsesPerDot, pts![0].X, pts[0].Y);
            return;
        }

        // The first dot is one spacing from the start, so pts[0] itself gets no dot unless the
        // track has a single point. A sample within 1e-9 of a segment end is still emitted.
        // Example: a 0.25 mm path with 0.1 mm spacing gets dots at 0.1 and 0.2.
        double spacingMm = p.MarkStepMm > 0 ? p.MarkStepMm : 0.01;
        double nextSampleArc = spacingMm;
        double arc = 0.0;

        for (int i = 1; i < n; i++)
        {
            Pnt p1 = pts![i - 1];
            Pnt p2 = pts[i];
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Degenerate segments are skipped without advancing arc.
            if (length < 1e-12) continue;

            double invLen = 1.0 / length;
            double dirX = dx * invLen;
            double dirY = dy * invLen;

            while (nextSampleArc <= arc + length + 1e-9)
            {
                double local = nextSampleArc - arc;
                double sampleX = p1.X + dirX * local;
                double sampleY = p1.Y + dirY * local;
                EmitVectorDotSample(stream, track, p, galvoK, galvoCenter,
                    ref curX, ref curY, jumpSpd, vecFreq, pulsesPerDot, sampleX, sampleY);
                nextSampleArc += spacingMm;
            }

            arc += length;
        }
    }

    /// <summary>
    /// The dot command uses the same DAC coordinates as the jump target, and the position is then
    /// updated for the next sample.
    /// </summary>
    private static void EmitVectorDotSample(
        FrameStream stream, LaserTrack track, TELVIBEXSessionParams p,
        double galvoK, double galvoCenter, ref ushort curX, ref ushort curY, double jumpSpd,
        int freqKHz, int pulsesPerDot, double xMm, double yMm)
    {
        var (dacX, dacY) = MmToDac(xMm, yMm, p, galvoK, galvoCenter);
        int distDac = ComputeDistDac(curX, curY, dacX, dacY);
        ushort jumpDelayUs = ComputeJumpDelay(track, p, distDac);
        EmitJumpSplit(stream, curX, curY, dacX, dacY, jumpSpd, p.FieldSizeMm, jumpDelayUs);
        stream.Append(Commands.BuildVectorDotMark(freqKHz, pulsesPerDot, dacX, dacY, 0));
        curX = dacX;
        curY = dacY;
    }

    /// <summary>
    /// For each pass, every kept point gets a jump followed by pulseCount point-dot commands. Laser
    /// parameters are sent only when the power changes by more than 0.01 percent.
    /// </summary>
    private static void EmitDotModeTrack(
        FrameStream stream, LaserTrack track, TELVIBEXSessionParams p,
        double galvoK, double galvoCenter, ref ushort curX, ref ushort curY, double jumpSpd)
    {
        // Per-point gray mode: when active, power is resolved per point from its grayscale
        // instead of the session power / power ramp.
        // When GrayscalePowerTable is set, power per point comes from the pre-computed
        // Gray→Power 256-entry LUT, which is NOT reversed (direct arr[gray] lookup).
        bool perPointGray = track.AdjustPowerByGray
            && track.PointGrayscales is not null
            && track.PointGrayscales.Count == track.Points.Count;
        // The lookup table is used only with exactly 256 entries; otherwise the inverse mapping is
        // used. Per-point gray also needs exactly one grayscale value per point.
        byte[]? grayLut = (track.GrayscalePowerTable is not null && track.GrayscalePowerTable.Length == 256)
            ? track.GrayscalePowerTable
            : null;

        // F1601-DP: Resolve dot mode params from TELVIBEXSessionParams (sole source).
        int dotFreq = p.FrequencyKHz > 0 ? p.FrequencyKHz : 20;
        double dotQP = p.QPulseUs;

        // F1601-5: Clamp dot freq and QPulse to laser limits before emission
        dotFreq = Encoders.ClampFrequency(dotFreq, p.FrequencyMinKHz, p.FrequencyMaxKHz);
        dotQP = Encoders.ClampQPulse(dotQP, p.QPulseMinUs, p.QPulseMaxUs);

        // F1601-12: compute N from the point time.
        // N = PointTime * freq (e.g. 0.5ms * 20kHz = 10 pulses), clamped to [1, 50].
        int pulseCount = 1;
        if (p.PointTimeMs > 0 && dotFreq > 0)
        {
            // Example: 0.5 ms at 20 kHz gives 10 pulses, while 3 ms at 20 kHz gives 60, clamped to
            // 50. A non-positive PointTimeMs leaves a single pulse.
            pulseCount = Math.Clamp((int)Math.Round(p.PointTimeMs * dotFreq,
                MidpointRounding.AwayFromZero), 1, 50);
        }

        // NaN forces parameters before the first dot. The value carries across passes, so an
        // unchanged power is not re-sent at the start of a pass.
        double lastEmittedPower = double.NaN;

        int passes = Math.Max(1, track.Passes);
        for (int pass = 0; pass < passes; pass++)
        {
            // F1601-PowerRamp: per-pass power step (+IncrementPercent), clamped to PowerPercent.
            // Frequency/Qpulse stay constant. Per-pass ramp is SKIPPED in per-point-gray mode.
            double basePowerPct = p.PowerPercent;
            // The ramp matches Convert's per-pass ramp but is applied per dot rather than once per
            // pass.
            if (p.EnablePowerRamp && !perPointGray && passes > 1 && Math.Abs(p.PowerIncrementPercent) > 1e-9)
            {
                basePowerPct = p.StartPowerPercent + pass * p.PowerIncrementPercent;
                if (basePowerPct < 0) basePowerPct = 0;
                if (basePowerPct > p.PowerPercent) basePowerPct = p.PowerPercent;
            }

            for (int i = 0; i < track.Points.Count; i++)
            {
                double passPowerPct;

                if (perPointGray)
                {
                    // Two paths produce the per-point Power %:
                    //   (a) the supplied 256-entry Gray→Power LUT;
                    //   (b) inverse mapping: low gray (black) → high power, high gray (white) → low power,
                    //       scaled to 0..100.
                    // Points whose power is <= 0.01 are skipped.
                    byte graySrc = track.PointGrayscales![i];
                    // A skipped point emits no jump and leaves the galvo position unchanged.
                    if (track.SkipLowGray && graySrc <= track.LowGrayThreshold) continue;
                    double gray01;
                    if (grayLut is not null)
                    {
                        // The table byte, 0..255, is taken directly as a power percent, with no
                        // inversion.
                        gray01 = grayLut[graySrc];
                    }
                    else
                    {
                        // Invert so low-gray (pos 0, black) → high power, high-gray (pos 255, white) → low power.
                        gray01 = (255.0 - graySrc) * 100.0 / 255.0;
                    }
                    // Inverse mapping example: gray 0 gives 100%, gray 128 gives about 49.8%, and
                    // gray 255 gives 0%, which this check skips.
                    if (gray01 <= 0.01) continue;
                    passPowerPct = gray01;
                }
                else
                {
                    passPowerPct = basePowerPct;
                }

                // F1601-5: Emit laser params on the first dot, and afterwards only when
                // the power actually changes.
                double curPower = passPowerPct;
                if (double.IsNaN(lastEmittedPower) || Math.Abs(curPower - lastEmittedPower) > 0.01)
                {
                    // Only power is mapped through the table. Frequency and Q-pulse stay fixed for
                    // the whole track.
                    double encodedPower = Encoders.MapPower(curPower, p.PowerMappingTable);
                    stream.Append(Commands.BuildLaserParams(p.LaserType, dotFreq, encodedPower, dotQP));
                    lastEmittedPower = curPower;
                }

                var pt = track.Points[i];
                var (dacX, dacY) = MmToDac(pt.X, pt.Y, p, galvoK, galvoCenter);

                // Jump to dot position with per-vertex delay
                int distDac = ComputeDistDac(curX, curY, dacX, dacY);
                ushort jumpDelayUs = ComputeJumpDelay(track, p, distDac);

                EmitJumpSplit(stream, curX, curY, dacX, dacY, jumpSpd, p.FieldSizeMm, jumpDelayUs);

                // F1601-2: Emit dot command(s). DAC coords match the JumpTo target exactly.
                for (int d = 0; d < pulseCount; d++)
                {
                    // The dot commands carry no coordinates, so they fire where the preceding jump
                    // left the galvo.
                    stream.Append(Commands.BuildPointDot(p.LaserType));
                }

                curX = dacX;
                curY = dacY;
            }
        }
    }

    /// <summary>
    /// The squares are taken in double because 65535² exceeds the int range. Example: (0,0) to
    /// (3,4) gives 5.
    /// </summary>
    private static int ComputeDistDac(ushort sX, ushort sY, ushort eX, ushort eY)
    {
        int dx = (int)eX - (int)sX;
        int dy = (int)eY - (int)sY;
        return (int)Math.Round(Math.Sqrt((double)dx * dx + (double)dy * dy), MidpointRounding.ToEven);
    }

    /// <summary>
    /// Mark segment: if the segment time ≤ SegTimeMax use a single command,
    /// otherwise split into N = ⌈seg_us / SegTimeMax⌉ equal-length commands.
    /// Speed formula: seg_us = (dist_mm / speed_mm_s) × 1e6.
    /// </summary>
    private static void EmitMarkSplit(
        FrameStream stream, ushort sX, ushort sY, ushort eX, ushort eY,
        double speedMmPerS, double fieldMm, ushort trailingDelayUs)
    {
        int dist = ComputeDistDac(sX, sY, eX, eY);
        // With zero distance or no usable speed, a single 1 µs mark is still emitted so the
        // trailing delay is not lost.
        if (dist == 0 || speedMmPerS <= 0)
        {
            stream.Append(Commands.BuildMark(1, eX, eY, trailingDelayUs));
            return;
        }

        // seg_us = (dist_dac × fieldMm / 65535) / speed_mm_s × 1e6
        double segUs = dist * fieldMm / 65535.0 / speedMmPerS * 1_000_000.0;
        // Example: a 0.05 mm segment at 1000 mm/s takes 50 µs and fits in one command. A 120000 µs
        // move becomes two 60000 µs pieces, and only the last piece carries the trailing delay.
        if (segUs <= SegTimeMaxUs)
        {
            ushort us = (ushort)Math.Max(1, Math.Ceiling(segUs));
            stream.Append(Commands.BuildMark(us, eX, eY, trailingDelayUs));
            return;
        }

        int count = (int)Math.Ceiling(segUs / SegTimeMaxUs);
        double subUs = segUs / count;
        ushort subUsU = (ushort)Math.Max(1, Math.Ceiling(subUs));

        int dxTotal = eX - sX;
        int dyTotal = eY - sY;
        for (int k = 1; k <= count; k++)
        {
            // Integer division truncates the intermediate endpoints toward the start. The k ==
            // count piece lands exactly on eX/eY.
            ushort subEx = (ushort)Math.Clamp(sX + ((long)dxTotal * k) / count, 0, 65535);
            ushort subEy = (ushort)Math.Clamp(sY + ((long)dyTotal * k) / count, 0, 65535);
            ushort delay = (k == count) ? trailingDelayUs : (ushort)0;
            stream.Append(Commands.BuildMark(subUsU, subEx, subEy, delay));
        }
    }

    /// <summary>
    /// Jump segment: same-speed split as for marks. It never alters speed, only breaks the jump
    /// into multiple equal-length segments when the segment time exceeds SegTimeMax.
    /// </summary>
    private static void EmitJumpSplit(
        FrameStream stream, ushort sX, ushort sY, ushort eX, ushort eY,
        double speedMmPerS, double fieldMm, ushort jumpDelayUs)
    {
        // Same time and split rules as EmitMarkSplit. The jump delay goes only on the final piece,
        // and a zero-length jump still emits one 1 µs command carrying the delay.
        int dist = ComputeDistDac(sX, sY, eX, eY);
        if (dist == 0 || speedMmPerS <= 0)
        {
            stream.Append(Commands.BuildJump(1, eX, eY, jumpDelayUs));
            return;
        }

        double segUs = dist * fieldMm / 65535.0 / speedMmPerS * 1_000_000.0;
        if (segUs <= SegTimeMaxUs)
        {
            ushort us = (ushort)Math.Max(1, Math.Ceiling(segUs));
            stream.Append(Commands.BuildJump(us, eX, eY, jumpDelayUs));
            return;
        }

        int count = (int)Math.Ceiling(segUs / SegTimeMaxUs);
        double subUs = segUs / count;
        ushort subUsU = (ushort)Math.Max(1, Math.Ceiling(subUs));

        int dxTotal = eX - sX;
        int dyTotal = eY - sY;
        for (int k = 1; k <= count; k++)
        {
            ushort subEx = (ushort)Math.Clamp(sX + ((long)dxTotal * k) / count, 0, 65535);
            ushort subEy = (ushort)Math.Clamp(sY + ((long)dyTotal * k) / count, 0, 65535);
            ushort delay = (k == count) ? jumpDelayUs : (ushort)0;
            stream.Append(Commands.BuildJump(subUsU, subEx, subEy, delay));
        }
    }
}
