/*
 * Builds diagnostic traces of V3 marking trajectories and exposes a preview echo builder. For one
 * segment, LogRealF2SegmentTrace wraps the pen groups in a single-segment request and passes it to
 * BuildSegmentedRotaryTrajectoryEcho. It then writes "[F2Trace]" lines to RotaryAxisDesktopLog:
 * counts, bounding boxes of source tracks against echoed points, a rotary move plan and per-group
 * parameters. Per-point rows are appended to a CSV beside the log. Logging and CSV output are
 * skipped when the log path is blank, and a lock serialises CSV appends. BuildTrajectoryEcho
 * reuses the same echo builder for a preview segment with no rotary motion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.V3;

public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
{
    /// <summary>
    /// Traces one marking segment out of segmentCount. Any exception is caught and logged as "log
    /// failed", so tracing problems are not passed on to the caller. The echo is rebuilt here from
    /// the same inputs used for marking, which makes it a second conversion pass for each traced
    /// segment.
    /// </summary>
    private void LogRealF2SegmentTrace(
        int segmentIndex,
        int segmentCount,
        string label,
        IReadOnlyList<TELVIBEXPenGroup>? groups,
        double? fieldSize,
        object? sessionConfig,
        ExtensionAxisConfig? rotaryConfig,
        double moveAfterDegrees,
        double initialLogicalAngleDegrees)
    {
        // With no active log path, nothing is computed, including the echo build and the CSV
        // write.
        if (string.IsNullOrWhiteSpace(RotaryAxisDesktopLog.CurrentPath))
        {
            return;
        }

        try
        {
            // Null group entries are dropped and a null list becomes empty, so the echo builder
            // never receives null groups.
            var segment = new SegmentedRotaryMarkSegment
            {
                Label = label,
                Groups = groups?.Where(g => g != null).ToList() ?? new List<TELVIBEXPenGroup>(),
                MoveAfterDegrees = moveAfterDegrees
            };
            // Only one segment is passed in, so only the first echoed segment is read below.
            var echoResult = BuildSegmentedRotaryTrajectoryEcho(
                new[] { segment },
                fieldSize,
                sessionConfig,
                rotaryConfig,
                initialLogicalAngleDegrees);
            var echo = echoResult?.Segments?.FirstOrDefault();
            var points = echo?.Points ?? Array.Empty<V3TrajectoryEchoPoint>();
            // Tracks are flattened across all groups, skipping groups whose Tracks is null and any
            // null track, so source counts and bounds cover every group in the segment.
            var groupList = groups?.Where(t => t != null).ToList() ?? new List<TELVIBEXPenGroup>();
            var trackList = groupList.Where(g => g?.Tracks != null).SelectMany(g => g.Tracks).Where(t => t != null).ToList();
            int echoPointCount = points.Count;
            int laserOnCount = points.Count(p => p.LaserEn);
            // Every echoed point with LaserEn false is counted as a jump; for example, 100 points
            // with 70 laser-on gives jumpOff=30.
            int jumpOffCount = echoPointCount - laserOnCount;
            int trackCount = trackList.Count;
            int sourcePointCount = trackList.Sum(t => t?.Points?.Count ?? 0);
            // Source bounds come from the input tracks, while echo bounds come from the converted
            // points, once in mm and once in board coordinates, each with and without the laser-on
            // filter.
            var sourceBounds = ComputeTraceTrackBounds(trackList, markOnly: false);
            var sourceMarkBounds = ComputeTraceTrackBounds(trackList, markOnly: true);
            var echoBounds = ComputeTraceEchoBounds(points, laserOnly: false, boardCoordinates: false);
            var echoLaserBounds = ComputeTraceEchoBounds(points, laserOnly: true, boardCoordinates: false);
            var boardLinearBounds = ComputeTraceEchoBounds(points, laserOnly: false, boardCoordinates: true);
            var boardLinearLaserBounds = ComputeTraceEchoBounds(points, laserOnly: true, boardCoordinates: true);
            // Min and Max throw on an empty sequence, so the power range is taken only when some
            // point has the laser on; otherwise it logs 0..0.
            byte minPower = laserOnCount > 0 ? points.Where(p => p.LaserEn).Min(p => p.Power) : (byte)0;
            byte maxPower = laserOnCount > 0 ? points.Where(p => p.LaserEn).Max(p => p.Power) : (byte)0;

            // When the echo is null, the field size falls back to ResolvePreviewFieldSize, and the
            // calibration flag falls back to whether _calibration is set.
            RotaryAxisDesktopLog.Log(
                $"[F2Trace][MARK] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, " +
                $"groups={groups?.Count ?? 0}, tracks={trackCount}, sourcePoints={sourcePointCount}, " +
                $"field={echoResult?.FieldSizeMm ?? ResolvePreviewFieldSize(fieldSize):F6}mm, calibration={(echoResult?.CalibrationActive ?? _calibration != null)}, " +
                $"points={echoPointCount}, laserOn={laserOnCount}, jumpOff={jumpOffCount}, bytesPerPoint={echoResult?.BytesPerPoint ?? V3Protocol.BytesPerPoint}, " +
                $"packetBytes={echo?.PointPacketBytes ?? 0L}, holdMs={echo?.TotalHoldMilliseconds ?? 0:F6}, " +
                $"powerRange={minPower}..{maxPower}, " +
                $"sourceBBoxMm={FormatTraceBounds(sourceBounds)}, sourceMarkBBoxMm={FormatTraceBounds(sourceMarkBounds)}, " +
                $"echoBBoxMm={FormatTraceBounds(echoBounds)}, echoLaserBBoxMm={FormatTraceBounds(echoLaserBounds)}, " +
                $"boardLinearBBoxMm={FormatTraceBounds(boardLinearBounds)}, boardLinearLaserBBoxMm={FormatTraceBounds(boardLinearLaserBounds)}");

            // Compares X widths only when both bounds exist. The ratio is forced to 0 for a source
            // width at or below 1e-9 to avoid dividing by zero. For example, a source width of 50
            // mm and an echo width of 50.2 mm give diff=0.2 and ratio=1.004.
            if (sourceBounds.HasValue && echoBounds.HasValue)
            {
                var xDelta = echoBounds.WidthX - sourceBounds.WidthX;
                RotaryAxisDesktopLog.Log(
                    $"[F2Trace][WIDTH_CHECK] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, " +
                    $"sourceWidth={sourceBounds.WidthX:F6}mm, echoWidth={echoBounds.WidthX:F6}mm, " +
                    $"diff={xDelta:F6}mm, ratio={(sourceBounds.WidthX > 1e-9 ? echoBounds.WidthX / sourceBounds.WidthX : 0):F6}, " +
                    $"sourceMarkWidth={sourceMarkBounds.WidthX:F6}mm, echoLaserWidth={echoLaserBounds.WidthX:F6}mm");
            }

            var move = echo?.MoveAfterEcho;
            if (move != null)
            {
                // Circumference is π times WorkDiameter and is 0 without a rotary config or with a
                // diameter at or below 1e-9. In that case all three arcs log as 0. For example, a
                // 40 mm diameter gives about 125.66 mm, so a 90° delta becomes an arc of about
                // 31.42 mm.
                var circumference = rotaryConfig != null && rotaryConfig.WorkDiameter > 1e-9
                    ? Math.PI * rotaryConfig.WorkDiameter
                    : 0.0;
                var logicalArc = circumference > 1e-9
                    ? (move.LogicalDeltaDegrees / 360.0) * circumference
                    : 0.0;
                var quantizedArc = circumference > 1e-9
                    ? (move.QuantizedLogicalDeltaDegrees / 360.0) * circumference
                    : 0.0;
                var physicalArc = circumference > 1e-9
                    ? (move.PhysicalDeltaDegrees / 360.0) * circumference
                    : 0.0;

                RotaryAxisDesktopLog.Log(
                    $"[F2Trace][ROT_PLAN] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, " +
                    $"logicalDelta={move.LogicalDeltaDegrees:F9}deg, quantizedLogicalDelta={move.QuantizedLogicalDeltaDegrees:F9}deg, " +
                    $"physicalDelta={move.PhysicalDeltaDegrees:F9}deg, logicalArc={logicalArc:F6}mm, quantizedArc={quantizedArc:F6}mm, physicalArc={physicalArc:F6}mm, " +
                    $"pulses={move.Pulses}, dirBit={(move.DirectionBit ? "1" : "0")}, invert={move.InvertDirection}, " +
                    $"posPulses={move.StartPositionPulses}->{move.EndPositionPulses}, " +
                    $"pulsesPerRev={move.PulsesPerRevolution:F6}, reg0x41=0x{move.MoveRegisterValue:X8}");
            }

            // The null-conditional comparison is false when either the echo or its index array is
            // null, so this line appears only when group end indices exist.
            if (echo?.GroupEndIndices?.Length > 0)
            {
                RotaryAxisDesktopLog.Log(
                    $"[F2Trace][MARK] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, " +
                    $"groupEndIndices={string.Join(",", echo.GroupEndIndices)}");
            }

            // Iterates the unfiltered groups list, so the logged index matches each group's
            // original position even though null entries are skipped.
            if (groups != null)
            {
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    var group = groups[gi];
                    if (group == null)
                    {
                        continue;
                    }

                    // The effective open delay is the on-delay minus the on-lag, clamped at zero,
                    // with missing values treated as 0. The distance multiplies it by the speed,
                    // clamped at zero, and divides by 1e6 to turn µs·mm/s into mm. For example, a
                    // 300 µs delay and a 100 µs lag give 200 µs, which at 1000 mm/s is 0.2 mm.
                    var effectiveOpenDelayUs = Math.Max(
                        0.0,
                        (group.LaserOnDelayUs ?? 0.0) - (group.LaserOnLagUs ?? 0.0));
                    var openDelayDistance = effectiveOpenDelayUs * Math.Max(0.0, group.SpeedMmPerS) / 1000000.0;
                    RotaryAxisDesktopLog.Log(
                        $"[F2Trace][GROUP] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, " +
                        $"index={gi}, name={group.Label ?? ""}, power={group.PowerPercent:F3}%, " +
                        $"speed={group.SpeedMmPerS:F3}mm/s, freq={group.FrequencyHz:F3}Hz, " +
                        $"pulseWidthUs={(group.PulseWidthUs.HasValue ? group.PulseWidthUs.Value.ToString("F3", CultureInfo.InvariantCulture) : "null")}, " +
                        $"laserOnDelayUs={(group.LaserOnDelayUs.HasValue ? group.LaserOnDelayUs.Value.ToString(CultureInfo.InvariantCulture) : "null")}, " +
                        $"laserOnLagUs={(group.LaserOnLagUs.HasValue ? group.LaserOnLagUs.Value.ToString("F3", CultureInfo.InvariantCulture) : "null")}, " +
                        $"effectiveOpenDelayUs={effectiveOpenDelayUs:F3}, openDelayDistance={openDelayDistance:F6}mm, " +
                        $"endWaitUs={(group.EndWaitUs.HasValue ? group.EndWaitUs.Value.ToString(CultureInfo.InvariantCulture) : "null")}, " +
                        $"jumpBaseUs={(group.JumpBaseUs.HasValue ? group.JumpBaseUs.Value.ToString(CultureInfo.InvariantCulture) : "null")}, " +
                        $"jumpDistanceFactor={(group.JumpDistanceFactor.HasValue ? group.JumpDistanceFactor.Value.ToString("F3", CultureInfo.InvariantCulture) : "null")}, " +
                        $"tracks={group.Tracks?.Count ?? 0}");
                }
            }

            // A CSV path is returned only when rows were appended, so the POINTS line appears only
            // then.
            var pointCsvPath = WriteRealF2PointCsv(segmentIndex, label, echoResult, echo);
            if (!string.IsNullOrWhiteSpace(pointCsvPath))
            {
                RotaryAxisDesktopLog.Log($"[F2Trace][POINTS] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, csv={pointCsvPath}");
            }
        }
        catch (Exception ex)
        {
            RotaryAxisDesktopLog.Log($"[F2Trace][MARK] segment={segmentIndex}/{segmentCount}, label={label ?? ""}, log failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the axis-aligned bounding box of all points in non-empty tracks. With markOnly set,
    /// tracks whose MarkSpeed is at or below zero are excluded unless they are point-cloud or
    /// dot-mode tracks. Returns the default bounds when no point was counted.
    /// </summary>
    private static TraceBounds2D ComputeTraceTrackBounds(IReadOnlyList<LaserTrack> tracks, bool markOnly)
    {
        if (tracks == null || tracks.Count == 0)
        {
            return default;
        }

        // The infinite seeds let the first point set both the minimum and the maximum.
        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        bool hasPoint = false;

        foreach (var track in tracks)
        {
            if (track?.Points == null || track.Points.Count == 0)
            {
                continue;
            }

            if (markOnly && track.MarkSpeed <= 0.0 && !track.IsPointCloud && !track.IsDotMode)
            {
                continue;
            }

            foreach (var point in track.Points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
                hasPoint = true;
            }
        }

        return hasPoint ? new TraceBounds2D(minX, maxX, minY, maxY) : default;
    }

    /// <summary>
    /// Same bounding-box scan over echoed points. boardCoordinates selects BoardXMm/BoardYMm
    /// instead of XMm/YMm, and laserOnly skips points with LaserEn false.
    /// </summary>
    private static TraceBounds2D ComputeTraceEchoBounds(IReadOnlyList<V3TrajectoryEchoPoint> points, bool laserOnly, bool boardCoordinates)
    {
        if (points == null || points.Count == 0)
        {
            return default;
        }

        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        bool hasPoint = false;

        foreach (var point in points)
        {
            if (laserOnly && !point.LaserEn)
            {
                continue;
            }

            var x = boardCoordinates ? point.BoardXMm : point.XMm;
            var y = boardCoordinates ? point.BoardYMm : point.YMm;
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            hasPoint = true;
        }

        return hasPoint ? new TraceBounds2D(minX, maxX, minY, maxY) : default;
    }

    /// <summary>
    /// Prints "n/a" for bounds without a value, and otherwise prints both ranges plus width and
    /// height to six decimals.
    /// </summary>
    private static string FormatTraceBounds(TraceBounds2D bounds)
    {
        if (!bounds.HasValue)
        {
            return "n/a";
        }

        return $"X[{bounds.MinX:F6},{bounds.MaxX:F6}] Y[{bounds.MinY:F6},{bounds.MaxY:F6}] W={bounds.WidthX:F6} H={bounds.HeightY:F6}";
    }

    /// <summary>
    /// Writes the converted session to a dump file: the session parameters and groups as comment
    /// lines, then one row per point (its index, the 16-bit target, hold, laser, power and sequence,
    /// and the group it belongs to, taken from the exclusive group end indices).
    /// </summary>
    private static void DumpV3SessionToWriter(
        TextWriter writer,
        IReadOnlyList<TELVIBEX.Core.Laser.Usb.ILaserProtocol.V3Point> points,
        int[]? groupEndIndices,
        IReadOnlyList<TELVIBEXPenGroup>? groups,
        V3TrackConverter.V3SessionParams sessionParams)
    {
        writer.WriteLine("# ===== V3 Session Dump =====");
        // FormattableString.Invariant keeps the numbers in this header and in the rows below
        // culture-independent.
        writer.WriteLine(FormattableString.Invariant(
            $"# points={points.Count}, bytesPerPoint={V3Protocol.BytesPerPoint}, pwmPeriod={sessionParams.PwmPeriod}, qPulseCycles={sessionParams.QPulseCycles}, laserType={sessionParams.LaserType}, flags=0x{sessionParams.Flags:X}"));
        for (int g = 0; g < (groups?.Count ?? 0); g++)
        {
            var group = groups![g];
            // A group with no matching end index is shown with endIndex=-1.
            int end = groupEndIndices is not null && g < groupEndIndices.Length ? groupEndIndices[g] : -1;
            writer.WriteLine(FormattableString.Invariant(
                $"# group {g}: label={group?.Label ?? ""}, tracks={group?.Tracks?.Count ?? 0}, endIndex={end}"));
        }
        writer.WriteLine("index,x,y,hold_cycles,laser,power,seq,group");
        int groupIndex = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // Advances past every end index that is at or below i, so a group with zero points is
            // skipped. Points past the last end get a group number equal to the count of ends. For
            // example, with ends [3,3,5], points 0–2 go to group 0, points 3–4 to group 2, and
            // point 5 onward to group 3.
            while (groupEndIndices is not null && groupIndex < groupEndIndices.Length && i >= groupEndIndices[groupIndex])
                groupIndex++;
            var p = points[i];
            writer.WriteLine(FormattableString.Invariant(
                $"{i},{p.X},{p.Y},{p.HoldCycles},{(p.LaserEn ? 1 : 0)},{p.Power},{p.Seq},{groupIndex}"));
        }
    }

    // Serialises appends to the shared f2 trajectory CSV files.
    private static readonly object RealF2PointCsvGate = new();

    /// <summary>
    /// Appends one row per echoed point to "&lt;log name&gt;_f2_trajectory.csv" in the log's
    /// directory and returns that path. Returns null, writing nothing, when there is no log path,
    /// when the segment has no point list, or when the directory or file name cannot be taken from
    /// the path.
    /// </summary>
    private static string? WriteRealF2PointCsv(int segmentIndex, string? label, V3TrajectoryEcho? echo, V3TrajectoryEchoSegment? segment)
    {
        var logPath = RotaryAxisDesktopLog.CurrentPath;
        if (string.IsNullOrWhiteSpace(logPath) || segment?.Points == null)
        {
            return null;
        }

        var dir = Path.GetDirectoryName(logPath);
        var logName = Path.GetFileNameWithoutExtension(logPath);
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(logName))
        {
            return null;
        }

        var csvPath = Path.Combine(dir, logName + "_f2_trajectory.csv");
        lock (RealF2PointCsvGate)
        {
            // The header check runs inside the lock, so only one writer can see an empty file and
            // add the header. Later segments then append under that single header.
            var writeHeader = !File.Exists(csvPath) || new FileInfo(csvPath).Length == 0L;
            using var stream = new StreamWriter(csvPath, append: true, Encoding.UTF8);
            if (writeHeader)
            {
                stream.WriteLine("segmentIndex,label,pointIndex,rawX,rawY,xMm,yMm,boardXMm,boardYMm,holdCycles,holdUs,laserEn,power,seq,fieldSizeMm,bytesPerPoint");
            }

            // pointIndex restarts at 0 for each segment, so segmentIndex together with pointIndex
            // identifies a row. The field size and bytes per point come from the whole echo and
            // repeat on every row.
            for (int i = 0; i < segment.Points.Count; i++)
            {
                var point = segment.Points[i];
                stream.Write(segmentIndex.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(EscapeTraceCsv(label));
                stream.Write(',');
                stream.Write(i.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(point.RawX.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(point.RawY.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(FormatTraceNumber(point.XMm));
                stream.Write(',');
                stream.Write(FormatTraceNumber(point.YMm));
                stream.Write(',');
                stream.Write(FormatTraceNumber(point.BoardXMm));
                stream.Write(',');
                stream.Write(FormatTraceNumber(point.BoardYMm));
                stream.Write(',');
                stream.Write(point.HoldCycles.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                // The holdUs column is the cycle count divided by 48; for example, 96 cycles is
                // written as 2.
                stream.Write(FormatTraceNumber(point.HoldCycles / 48.0));
                stream.Write(',');
                stream.Write(point.LaserEn ? "1" : "0");
                stream.Write(',');
                stream.Write(point.Power.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(point.Seq.ToString(CultureInfo.InvariantCulture));
                stream.Write(',');
                stream.Write(FormatTraceNumber(echo?.FieldSizeMm ?? 0.0));
                stream.Write(',');
                stream.Write((echo?.BytesPerPoint ?? V3Protocol.BytesPerPoint).ToString(CultureInfo.InvariantCulture));
                stream.WriteLine();
            }
        }

        return csvPath;
    }

    /// <summary>
    /// Writes up to nine decimals with trailing zeros dropped, using invariant culture; for
    /// example, 1.5 becomes "1.5" and 2.0 becomes "2".
    /// </summary>
    private static string FormatTraceNumber(double value)
    {
        return value.ToString("0.#########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote, CR or LF, and doubles any
    /// embedded quotes, so a"b becomes "a""b". A null value becomes an empty field.
    /// </summary>
    private static string EscapeTraceCsv(string? value)
    {
        if (value == null)
        {
            value = string.Empty;
        }

        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Without groups, returns an echo with no segments without calling the segment builder.
    /// Otherwise the groups go into a single "Preview" segment with no move afterwards, no rotary
    /// config and a starting angle of 0.
    /// </summary>
    public V3TrajectoryEcho? BuildTrajectoryEcho(List<TELVIBEXPenGroup>? groups, double? fieldSize = null, object? sessionConfig = null)
    {
        if (groups == null || groups.Count == 0)
        {
            return new V3TrajectoryEcho
            {
                FieldSizeMm = ResolvePreviewFieldSize(fieldSize),
                BytesPerPoint = V3Protocol.BytesPerPoint,
                Segments = Array.Empty<V3TrajectoryEchoSegment>()
            };
        }

        var segment = new SegmentedRotaryMarkSegment
        {
            Label = "Preview",
            Groups = groups,
            MoveAfterDegrees = 0
        };

        return BuildSegmentedRotaryTrajectoryEcho(
            new[] { segment },
            fieldSize,
            sessionConfig,
            null,
            0);
    }
}
