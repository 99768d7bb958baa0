/*
 * Computes a SHA-256 key, returned as uppercase hex, over everything that feeds a normal 3D
 * compilation: the laser type, the compilation context settings and profile, the hashes of the
 * correction sources, and every pen group with its tracks and points. Values are written with a
 * BinaryWriter into a CryptoStream that sends its output to Stream.Null, so only the hash is kept.
 * Null values are marked with a presence flag or a count of -1, so null, empty and filled inputs
 * hash differently. Inputs the key does not cover throw NotSupportedException instead of returning
 * a key: ordered stages, derived track types, dynamic or object-process tracks, and enabled layer
 * I/O.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Holds no state; each Create call builds its own hash and object-source table.
    /// </summary>
    internal static class NormalThreeDPreparationKey
    {
        /// <summary>
        /// The key depends on both the values and the exact order in which they are written.
        /// Reordering, adding or removing any write changes every key.
        /// </summary>
        internal static string Create(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            MainWindow.NormalThreeDCompilationContext compilationContext,
            LaserPhysicalType laserType)
        {
            // Writes pass from the writer through a 64 KiB buffer into the CryptoStream, which
            // feeds the hash. The writer uses leaveOpen so that disposing it does not close the
            // buffer. Disposal runs in reverse order, after the hash has been read.
            using var sha = SHA256.Create();
            using var digest = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
            using var buffer = new BufferedStream(digest, 65536);
            using var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true);
            // This tag is written first, length-prefixed in UTF-8. Changing it changes every key
            // at once.
            writer.Write("CC3D_FINITE_F2_V3");
            writer.Write((int)laserType);
            writer.Write(compilationContext.FirstPulseSuppressionUs);
            writer.Write(compilationContext.FiberPrrContinuous);
            // The flag comes before the optional value, so a missing width and a present width
            // give different byte sequences.
            writer.Write(compilationContext.FiberPrrPulseWidthUs.HasValue);
            if (compilationContext.FiberPrrPulseWidthUs.HasValue)
            {
                writer.Write(compilationContext.FiberPrrPulseWidthUs.Value);
            }

            // Fiber signal timing counts only for Ultrafast or FiberLPG lasers that have a signal.
            // For any other laser type a signal is ignored and leaves the key unchanged.
            var hasFiberSignal = laserType is LaserPhysicalType.Ultrafast or LaserPhysicalType.FiberLPG
                && compilationContext.FiberSignal != null;
            writer.Write(hasFiberSignal);
            if (hasFiberSignal)
            {
                writer.Write(compilationContext.FiberSignal!.MoOpenDelayMilliseconds);
                writer.Write(compilationContext.FiberSignal.PowerLatchMicroseconds);
            }

            writer.Write(compilationContext.FieldSizeMm);
            writer.Write(compilationContext.CalibrationFieldSizeMm);
            writer.Write(compilationContext.CoordinateSpanMm);
            writer.Write(compilationContext.CalibrationReady);
            writer.Write(compilationContext.HeightFocusReady);
            writer.Write(compilationContext.PlaneFocusReady);
            writer.Write(compilationContext.IsXyOnly);
            writer.Write(compilationContext.FixedFocusS.HasValue);
            if (compilationContext.FixedFocusS.HasValue)
            {
                writer.Write(compilationContext.FixedFocusS.Value);
            }

            // Each string is written through WriteString, so a null and an empty string give
            // different keys.
            WriteString(writer, compilationContext.ProfileHash);
            WriteString(writer, compilationContext.CorSelectionWarning);
            // The profile is included as its default JSON serialization, so every property the
            // serializer emits affects the key.
            WriteString(
                writer,
                JsonSerializer.Serialize(compilationContext.Profile));
            // Correction grids, lens affine data and area correction are represented by their
            // stored hashes, not by their contents.
            WriteString(writer, compilationContext.CorGrid?.SourceSha256);
            WriteString(writer, compilationContext.LensAffine?.SourceSha256);
            WriteString(writer, compilationContext.LensAffine?.ParameterSha256);
            WriteString(writer, compilationContext.AreaCorrection?.Sha256);
            // Maps each object source to the ordinal of its first appearance. One table is shared
            // by all tracks in all groups.
            var objectSources = new Dictionary<ProductionLogObjectSource, int>();
            // The group count is followed by a non-null flag for each group; null groups write
            // only that flag.
            writer.Write(groups.Count);
            foreach (var group in groups)
            {
                writer.Write(group != null);
                if (group == null)
                {
                    continue;
                }

                // A group with an engraving stage stops the whole key computation.
                if (group.EngravingStage != null)
                {
                    throw new NotSupportedException(
                        "Ordered stage preparation");
                }
                WriteScalars(writer, group);
                // A null track list writes -1, which keeps it distinct from an empty list, which
                // writes 0.
                writer.Write(group.Tracks?.Count ?? -1);
                if (group.Tracks == null)
                {
                    continue;
                }

                foreach (var track in group.Tracks)
                {
                    writer.Write(track != null);
                    if (track == null)
                    {
                        continue;
                    }

                    // The type must match LaserTrack exactly; any subclass throws.
                    if (track.GetType() != typeof(LaserTrack))
                    {
                        throw new NotSupportedException("Derived track snapshot");
                    }
                    // Any one of these attributes, or any non-empty auto-text or aggregate hatch
                    // list, throws. Empty lists pass.
                    if (track.ProcessSnapshot != null
                        || track.EngravingStage != null
                        || track.RotarySurfaceCut != null
                        || track.AutoTextSources?.Count > 0
                        || track.AutoTextOutputSources?.Count > 0
                        || track.AutoHatchOutputSource != null
                        || track.AggregateAutoHatchOutputSources?.Count > 0)
                    {
                        throw new NotSupportedException(
                            "Attributed/dynamic or object-process track preparation");
                    }
                    // Only enabled layer I/O throws. A missing source, missing settings or
                    // disabled settings pass, and nothing from them is hashed.
                    if (track.LayerIoSource?.Settings?.IsEnabled == true)
                    {
                        throw new NotSupportedException(
                            "Ordered layer I/O preparation");
                    }
                    // The object source is written before the track scalars.
                    WriteObjectSource(writer, track.ObjectOutputSource, objectSources);
                    WriteScalars(writer, track);
                    // The point count, or -1 for null, is followed by X, Y and Z for each point.
                    writer.Write(track.Points?.Count ?? -1);
                    if (track.Points != null)
                    {
                        foreach (var point in track.Points)
                        {
                            writer.Write(point.X);
                            writer.Write(point.Y);
                            writer.Write(point.Z);
                        }
                    }
                    // Sets are written sorted, so HashSet enumeration order cannot change the key.
                    WriteSet(writer, track.AnchorIndices);
                    WriteSet(writer, track.CornerIndices);
                    writer.Write(track.PointGrayscales?.Count ?? -1);
                    if (track.PointGrayscales != null)
                    {
                        foreach (var value in track.PointGrayscales)
                        {
                            writer.Write(value);
                        }
                    }

                    // The table length, or -1 for null, is followed by the table in one write.
                    writer.Write(track.GrayscalePowerTable?.Length ?? -1);
                    if (track.GrayscalePowerTable != null)
                    {
                        writer.Write(track.GrayscalePowerTable);
                    }
                }
            }

            // Bytes must flow from the writer through the buffer into the digest before
            // FlushFinalBlock finalizes the hash. sha.Hash can be read only after FlushFinalBlock.
            writer.Flush();
            buffer.Flush();
            digest.FlushFinalBlock();
            return Convert.ToHexString(sha.Hash!);
        }

        /// <summary>
        /// The first time a source appears, this writes its new ordinal followed by its id bytes,
        /// name, alias and content. Later appearances write only the ordinal, and null writes -1.
        /// For example, tracks using sources A, B, A write 0 with A's data, 1 with B's data, then
        /// 0. Matching uses the dictionary's default equality for ProductionLogObjectSource.
        /// </summary>
        private static void WriteObjectSource(
            BinaryWriter writer,
            ProductionLogObjectSource? source,
            Dictionary<ProductionLogObjectSource, int> sources)
        {
            if (source == null)
            {
                writer.Write(-1);
                return;
            }
            if (sources.TryGetValue(source, out var existing))
            {
                writer.Write(existing);
                return;
            }
            // Ordinals are assigned 0, 1, 2, … in order of first appearance.
            var ordinal = sources.Count;
            sources.Add(source, ordinal);
            writer.Write(ordinal);
            writer.Write(source.ObjectId.ToByteArray());
            WriteOrdinalString(writer, source.Name);
            WriteOrdinalString(writer, source.Alias);
            WriteOrdinalString(writer, source.Content);
        }

        /// <summary>
        /// Writes the length in UTF-16 chars, or -1 for null, followed by the raw UTF-16 bytes with
        /// no encoding step. For example, "ab" writes 2 and then 4 bytes; an empty string writes 0
        /// and no bytes.
        /// </summary>
        private static void WriteOrdinalString(BinaryWriter writer, string? value)
        {
            writer.Write(value?.Length ?? -1);
            if (value != null)
            {
                writer.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                    value.AsSpan()));
            }
        }

        /// <summary>
        /// Writes a presence flag, followed by BinaryWriter's length-prefixed UTF-8 form of the
        /// string.
        /// </summary>
        private static void WriteString(BinaryWriter w, string? value)
        {
            w.Write(value != null);
            if (value != null)
            {
                w.Write(value);
            }
        }

        /// <summary>
        /// Writes the count, or -1 for null, then the values in ascending order. For example, {3,
        /// 1} and {1, 3} both write 2, 1, 3.
        /// </summary>
        private static void WriteSet(BinaryWriter w, HashSet<int>? values)
        {
            w.Write(values?.Count ?? -1);
            if (values == null)
            {
                return;
            }

            foreach (var value in values.OrderBy(x => x))
            {
                w.Write(value);
            }
        }

        /// <summary>
        /// Names the pen-group members in the order WriteScalars writes them; keep this list and
        /// that method in step.
        /// </summary>
        internal static readonly string[] TELVIBEXPenGroupScalarMembers =
        [
            "Label", "SourcePenNumber", "PowerPercent", "SpeedMmPerS", "FrequencyHz",
            "PulseWidthUs", "ContinuousWave", "LaserOnLagUs", "LaserOnDelayUs",
            "EndWaitUs", "JumpSpeedMmPerS", "JumpBaseUs", "JumpDistanceFactor",
            "MinJumpDelayUs", "MaxJumpDelayUs", "MaxJumpDistanceMm",
            "VectorPointMode", "PulsesPerDot", "MarkStepMm", "PointTimeMs",
            "JitterEnabled", "JitterDiameterMm", "JitterSpacingMm"
        ];
        /// <summary>
        /// Names the track members in the order the LaserTrack overload of WriteScalars writes
        /// them; keep the two in step.
        /// </summary>
        internal static readonly string[] LaserTrackScalarMembers =
        [
            "Object25DHeightMm", "IsClosed", "MarkSpeed", "JumpSpeed", "JumpDelay",
            "MarkDelay", "PolyDelay", "EnableHighSpeedTurnCompensation",
            "HighSpeedTurnResponsePercent", "HighSpeedTurnCompensationStrength",
            "LaserOnDelay", "LaserOffDelay", "Passes", "IsCleaning", "FillPenIndex",
            "PenIndex", "FillStyle", "FillAngle", "FillBeforeOutline",
            "StitchTolerance", "TrajectoryStyle", "IsPointCloud", "IsBidirectional",
            "IsDotMode", "DotDurationMs", "AdjustPowerByGray", "YDirectionScan",
            "RowIncrement", "SkipLowGray", "LowGrayThreshold", "DotInterleaved",
            "OptimizeMode", "AccelDistance", "DecelDistance", "OverallOffset",
            "BidirectionalOffset", "IsDelayOnly", "DelayMs", "IsInputWait",
            "IsObjectPrerequisite", "InputMask", "InputExpected",
            "InputMessageEnabled", "InputMessage", "InputTimeoutMs", "IsOutputWrite",
            "OutputMask", "OutputHigh", "OutputPulseMode", "OutputPulseWidthMs",
            "OutputWholePortMode", "OutputWholeValue", "IsReversed", "NestingLevel"
        ];

        /// <summary>
        /// Writes each nullable member as a HasValue flag, followed by the value only when one is
        /// present.
        /// </summary>
        private static void WriteScalars(BinaryWriter w, TELVIBEXPenGroup value)
        {
            WriteString(w, value.Label); w.Write(value.SourcePenNumber.HasValue); if (value.SourcePenNumber.HasValue) w.Write(value.SourcePenNumber.Value);
            w.Write(value.PowerPercent); w.Write(value.SpeedMmPerS); w.Write(value.FrequencyHz); w.Write(value.PulseWidthUs.HasValue); if (value.PulseWidthUs.HasValue) w.Write(value.PulseWidthUs.Value);
            w.Write(value.ContinuousWave.HasValue); if (value.ContinuousWave.HasValue) w.Write(value.ContinuousWave.Value); w.Write(value.LaserOnLagUs.HasValue); if (value.LaserOnLagUs.HasValue) w.Write(value.LaserOnLagUs.Value);
            w.Write(value.LaserOnDelayUs.HasValue); if (value.LaserOnDelayUs.HasValue) w.Write(value.LaserOnDelayUs.Value); w.Write(value.EndWaitUs.HasValue); if (value.EndWaitUs.HasValue) w.Write(value.EndWaitUs.Value);
            w.Write(value.JumpSpeedMmPerS.HasValue); if (value.JumpSpeedMmPerS.HasValue) w.Write(value.JumpSpeedMmPerS.Value); w.Write(value.JumpBaseUs.HasValue); if (value.JumpBaseUs.HasValue) w.Write(value.JumpBaseUs.Value);
            w.Write(value.JumpDistanceFactor.HasValue); if (value.JumpDistanceFactor.HasValue) w.Write(value.JumpDistanceFactor.Value); w.Write(value.MinJumpDelayUs.HasValue); if (value.MinJumpDelayUs.HasValue) w.Write(value.MinJumpDelayUs.Value);
            w.Write(value.MaxJumpDelayUs.HasValue); if (value.MaxJumpDelayUs.HasValue) w.Write(value.MaxJumpDelayUs.Value); w.Write(value.MaxJumpDistanceMm.HasValue); if (value.MaxJumpDistanceMm.HasValue) w.Write(value.MaxJumpDistanceMm.Value);
            w.Write(value.VectorPointMode.HasValue); if (value.VectorPointMode.HasValue) w.Write(value.VectorPointMode.Value); w.Write(value.PulsesPerDot.HasValue); if (value.PulsesPerDot.HasValue) w.Write(value.PulsesPerDot.Value);
            w.Write(value.MarkStepMm.HasValue); if (value.MarkStepMm.HasValue) w.Write(value.MarkStepMm.Value); w.Write(value.PointTimeMs.HasValue); if (value.PointTimeMs.HasValue) w.Write(value.PointTimeMs.Value);
            w.Write(value.JitterEnabled.HasValue); if (value.JitterEnabled.HasValue) w.Write(value.JitterEnabled.Value); w.Write(value.JitterDiameterMm.HasValue); if (value.JitterDiameterMm.HasValue) w.Write(value.JitterDiameterMm.Value);
            w.Write(value.JitterSpacingMm.HasValue); if (value.JitterSpacingMm.HasValue) w.Write(value.JitterSpacingMm.Value);
        }

        /// <summary>
        /// Object25DHeightMm is written with a presence flag. FillStyle and TrajectoryStyle are
        /// written as int, and InputMessage goes through WriteString.
        /// </summary>
        private static void WriteScalars(BinaryWriter w, LaserTrack value)
        {
            w.Write(value.Object25DHeightMm.HasValue); if (value.Object25DHeightMm.HasValue) w.Write(value.Object25DHeightMm.Value);
            w.Write(value.IsClosed); w.Write(value.MarkSpeed); w.Write(value.JumpSpeed); w.Write(value.JumpDelay); w.Write(value.MarkDelay); w.Write(value.PolyDelay); w.Write(value.EnableHighSpeedTurnCompensation);
            w.Write(value.HighSpeedTurnResponsePercent); w.Write(value.HighSpeedTurnCompensationStrength); w.Write(value.LaserOnDelay); w.Write(value.LaserOffDelay); w.Write(value.Passes); w.Write(value.IsCleaning);
            w.Write(value.FillPenIndex); w.Write(value.PenIndex); w.Write((int)value.FillStyle); w.Write(value.FillAngle); w.Write(value.FillBeforeOutline); w.Write(value.StitchTolerance);
            w.Write((int)value.TrajectoryStyle); w.Write(value.IsPointCloud); w.Write(value.IsBidirectional); w.Write(value.IsDotMode); w.Write(value.DotDurationMs); w.Write(value.AdjustPowerByGray); w.Write(value.YDirectionScan); w.Write(value.RowIncrement);
            w.Write(value.SkipLowGray); w.Write(value.LowGrayThreshold); w.Write(value.DotInterleaved); w.Write(value.OptimizeMode); w.Write(value.AccelDistance); w.Write(value.DecelDistance); w.Write(value.OverallOffset); w.Write(value.BidirectionalOffset);
            w.Write(value.IsDelayOnly); w.Write(value.DelayMs); w.Write(value.IsInputWait); w.Write(value.IsObjectPrerequisite); w.Write(value.InputMask); w.Write(value.InputExpected); w.Write(value.InputMessageEnabled); WriteString(w, value.InputMessage); w.Write(value.InputTimeoutMs);
            w.Write(value.IsOutputWrite); w.Write(value.OutputMask); w.Write(value.OutputHigh); w.Write(value.OutputPulseMode); w.Write(value.OutputPulseWidthMs); w.Write(value.OutputWholePortMode); w.Write(value.OutputWholeValue); w.Write(value.IsReversed); w.Write(value.NestingLevel);
        }
    }
}
