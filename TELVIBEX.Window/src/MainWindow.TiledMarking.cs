/*
 * Carries edited tiled-marking settings onto the live machine settings, and manages the workpiece
 * datum, the table zero that tiling starts from. A draft is merged into a clone of the current
 * machine settings, and the datum captured under the old settings is carried across if it still
 * converts exactly. Before a start, CaptureForStartAsync either keeps a consistent zero or takes a
 * new one from two stationary reads. ReturnForStartAsync then drives the table back to that zero
 * and checks it. These steps share CapturedDatumPosition, CapturedDatumDeviceId,
 * Split.TableOriginX/Y and LastReadDeviceId on the settings object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Holds an edit session's settings and editor state; ApplyTo turns it into settings for the
    /// current machine.
    /// </summary>
    internal sealed class TiledMarkingEditorDraft
    {
        internal TiledMarkingSettings Settings;
        internal int Step;
        internal string EqualColumnsText;
        internal string EqualRowsText;
        internal TiledTravelEditorDraft? Travel;
        internal bool? OriginalMovingHead;
        internal int? OriginalEndPosition;
        /// <summary>
        /// Machine-owned values such as the table directions stay as on the current machine. A
        /// draft value wins only where the machine still holds the value recorded when the draft
        /// was made. For example, OriginalMovingHead true with the machine still moving the head
        /// applies the draft's MovesHead and its resolved directions. If the machine has since
        /// switched, its own setting is kept.
        /// </summary>
        internal TiledMarkingSettings ApplyTo(TiledMarkingSettings currentMachine)
        {
            var settings = currentMachine.Clone();
            settings.Split = Settings.Split.Clone();
            settings.Split.TableDirectionX = currentMachine.Split.TableDirectionX;
            settings.Split.TableDirectionY = currentMachine.Split.TableDirectionY;
            if (OriginalMovingHead.HasValue && currentMachine.MovesHead == OriginalMovingHead.Value)
            {
                settings.GantryMovesHead = Settings.MovesHead;
                (settings.Split.TableDirectionX, settings.Split.TableDirectionY) =
                    settings.ResolveTileDirections(Settings.MovesHead);
            }
            if (OriginalEndPosition.HasValue &&
                currentMachine.Positioning.WorkEndPreset == OriginalEndPosition.Value)
            {
                settings.Positioning.WorkEndPreset = Settings.Positioning.WorkEndPreset;
            }
            settings.WorkpieceWidthMm = Settings.WorkpieceWidthMm;
            settings.WorkpieceHeightMm = Settings.WorkpieceHeightMm;
            settings.UseArtworkBounds = Settings.UseArtworkBounds;
            settings.ManualTileSize = Settings.ManualTileSize;
            settings.UseLensFieldByDefault = Settings.UseLensFieldByDefault;
            // The datum is copied from the draft only if it converts exactly under the merged
            // settings, and RuntimeFieldSizeExact follows only on that success.
            if (TiledMarkingDatum.TryTransferCapture(Settings, settings))
                settings.RuntimeFieldSizeExact = Settings.RuntimeFieldSizeExact;
            // Draft travel applies only while it still matches the machine; applying it clears
            // MachinePresetName.
            if (Travel?.MatchesMachine(currentMachine) == true)
            {
                settings.XReference.TravelMm = Travel.AppliedX;
                settings.YReference.TravelMm = Travel.AppliedY;
                settings.MachinePresetName = null;
            }
            return settings;
        }
        internal readonly Dictionary<string, string> Text = new();
        internal readonly Dictionary<string, bool?> Flags = new();
        internal readonly Dictionary<string, int> Choices = new();
    }
    /// <summary>
    /// Datum lifecycle.  A failed status or encoder feedback check never silently recaptures
    /// the workpiece reference; the original zero remains authoritative and the operator
    /// must perform an explicit recapture.
    /// </summary>
    internal static class TiledMarkingDatum
    {
        /// <summary>
        /// Consistent means the stored capture has motor status 0, its pulses equal the origin
        /// millimetres converted back to pulses, and, when required, encoder counts are present
        /// with a non-negative tolerance. Validate against itself checks exactly that.
        /// </summary>
        internal static bool HasConsistentCapture(TiledMarkingSettings? settings)
        {
            if (settings?.CapturedDatumPosition is not { } captured) return false;
            try { Validate(settings, captured); return true; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Returns false when the existing zero is reused and true when a new one was captured. An
        /// FirstTile reference, an inconsistent capture or a different board always forces a fresh
        /// capture.
        /// </summary>
        internal static async Task<bool> CaptureForStartAsync(
            TiledMarkingSettings settings,
            Func<CancellationToken, Task<CC3DXYPosition>> read,
            CancellationToken ct)
        {
            var first = await read(ct);
            // With no recorded capture device, the device counts as the same only if the last read
            // also reported none. Otherwise the IDs are compared case-insensitively.
            bool sameDevice = string.IsNullOrEmpty(settings.CapturedDatumDeviceId)
                ? string.IsNullOrEmpty(settings.LastReadDeviceId)
                : string.Equals(settings.CapturedDatumDeviceId,
                                settings.LastReadDeviceId,
                                StringComparison.OrdinalIgnoreCase);
            // This is the reuse path, taken only for a non-FirstTile reference with a consistent
            // capture on the same board. The table must still be stopped, and nothing is changed.
            if (settings.Split.TableOriginReference != TileTableOriginReference.FirstTile &&
                HasConsistentCapture(settings) && sameDevice)
            {
                if (first.MotorStatus != 0)
                    throw new InvalidOperationException(TilingText.T("DatumMoving"));
                ct.ThrowIfCancellationRequested();
                return false;
            }

            // The ID is taken before the second read so that a board switch between the two reads
            // can be detected.
            string firstDevice = settings.LastReadDeviceId;
            // The 100 ms gap lets motion show up as differing pulses between the two reads.
            await Task.Delay(100, ct);
            var second = await read(ct);
            if (!string.Equals(firstDevice, settings.LastReadDeviceId,
                               StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(TilingText.T("BoardError"));
            // The table counts as still only if both reads are stopped, pulses are identical, and
            // encoders agree within tolerance when feedback is required.
            if (first.MotorStatus != 0 || second.MotorStatus != 0 ||
                first.XPulses != second.XPulses || first.YPulses != second.YPulses ||
                !FeedbackMatches(settings, first, second))
                throw new InvalidOperationException(TilingText.T("DatumMoving"));

            // Both axes are validated before conversion, and any non-finite millimetre result is
            // refused rather than stored as the zero.
            settings.XAxis.Validate();
            settings.YAxis.Validate();
            double x = settings.XAxis.ToMillimeters(second.XPulses);
            double y = settings.YAxis.ToMillimeters(second.YPulses);
            if (!double.IsFinite(x) || !double.IsFinite(y))
                throw new InvalidOperationException(TilingText.T("DatumScaleRequired"));
            ct.ThrowIfCancellationRequested();

            // Only a completely validated measurement becomes the workpiece zero.
            settings.Split.TableOriginX = x;
            settings.Split.TableOriginY = y;
            // The second read is the one stored, matching the millimetre origin computed from it.
            settings.CapturedDatumPosition = second;
            settings.CapturedDatumDeviceId = settings.LastReadDeviceId;
            return true;
        }
        /// <summary>
        /// Treats two settings as sharing coordinates when the axis swap and both axis signatures
        /// are equal.
        /// </summary>
        internal static bool SameCoordinateSystem(
            TiledMarkingSettings previous, TiledMarkingSettings current)
        {
            return previous.Positioning.SwapAxes == current.Positioning.SwapAxes &&
                   MechanicalXYCoordinateSystem.AxisSignature(previous.XAxis) ==
                       MechanicalXYCoordinateSystem.AxisSignature(current.XAxis) &&
                   MechanicalXYCoordinateSystem.AxisSignature(previous.YAxis) ==
                       MechanicalXYCoordinateSystem.AxisSignature(current.YAxis);
        }
        /// <summary>
        /// Carries a datum to new settings without touching the table. The previous logical capture
        /// is mapped to device pulses with the old positioning, then back with the new positioning.
        /// It is then converted to millimetres with the new axes.
        /// </summary>
        internal static bool TryTransferCapture(
            TiledMarkingSettings previous, TiledMarkingSettings current)
        {
            if (!HasConsistentCapture(previous) ||
                previous.CapturedDatumPosition is not { } captured) return false;
            try
            {
                var device = previous.Positioning.MapToDevice(captured);
                var logicalMappedByCurrent = current.Positioning.MapFromDevice(device);
                double x = current.XAxis.ToMillimeters(logicalMappedByCurrent.XPulses);
                double y = current.YAxis.ToMillimeters(logicalMappedByCurrent.YPulses);
                // The millimetres must convert back to the same pulses, or the stored origin would
                // not reproduce the capture. Feedback is compared with itself, so this only checks
                // encoder presence and tolerance. On any false or caught exception, current is
                // left unchanged.
                if (!double.IsFinite(x) || !double.IsFinite(y) ||
                    current.XAxis.ToPulses(x) != logicalMappedByCurrent.XPulses ||
                    current.YAxis.ToPulses(y) != logicalMappedByCurrent.YPulses ||
                    !FeedbackMatches(current, logicalMappedByCurrent, logicalMappedByCurrent))
                    return false;
                current.Split.TableOriginX = x;
                current.Split.TableOriginY = y;
                current.CapturedDatumPosition = logicalMappedByCurrent;
                current.CapturedDatumDeviceId = previous.CapturedDatumDeviceId;
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (OverflowException) { return false; }
        }
        /// <summary>
        /// Requires a stopped table and a consistent capture. If the table is already on the
        /// captured pulses, no move is made. Otherwise it moves to the stored origin and checks the
        /// position the move returns.
        /// </summary>
        internal static async Task<CC3DXYPosition> ReturnForStartAsync(
            TiledMarkingSettings settings, CC3DXYPosition current,
            Func<double, double, CancellationToken, Task<CC3DXYPosition>> move,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (current.MotorStatus != 0)
                throw new InvalidOperationException(TilingText.T("DatumMoving"));
            if (!HasConsistentCapture(settings))
                throw new InvalidOperationException(TilingText.T("AlignError"));
            // The null-forgiving access relies on HasConsistentCapture having confirmed a captured
            // position.
            if (current.XPulses != settings.CapturedDatumPosition!.Value.XPulses ||
                current.YPulses != settings.CapturedDatumPosition.Value.YPulses)
            {
                // With a FirstTile reference the table is never driven to the zero, so being off it
                // is an error.
                if (settings.Split.TableOriginReference == TileTableOriginReference.FirstTile)
                    throw new InvalidOperationException(TilingText.T("DatumMoving"));
                // Both targets are checked against their axes before any motion is commanded.
                MainWindow.ValidateTilingTarget(settings.XAxis, settings.Split.TableOriginX);
                MainWindow.ValidateTilingTarget(settings.YAxis, settings.Split.TableOriginY);
                current = await move(settings.Split.TableOriginX, settings.Split.TableOriginY, ct);
            }
            Validate(settings, current);
            return current;
        }
        /// <summary>
        /// Throws AlignError unless the table is stopped and on the captured pulses, those pulses
        /// equal the millimetre origin, and feedback matches.
        /// </summary>
        internal static void Validate(
            TiledMarkingSettings settings, CC3DXYPosition current)
        {
            if (settings.CapturedDatumPosition is not { } captured ||
                current.MotorStatus != 0 ||
                current.XPulses != captured.XPulses ||
                current.YPulses != captured.YPulses ||
                current.XPulses != settings.XAxis.ToPulses(settings.Split.TableOriginX) ||
                current.YPulses != settings.YAxis.ToPulses(settings.Split.TableOriginY) ||
                !FeedbackMatches(settings, captured, current))
                throw new InvalidOperationException(TilingText.T("AlignError"));
        }
        /// <summary>
        /// Passes whenever encoder feedback is not required. Otherwise both axes must match within
        /// their own tolerances.
        /// </summary>
        internal static bool FeedbackMatches(
            TiledMarkingSettings settings, CC3DXYPosition expected, CC3DXYPosition observed)
        {
            return !settings.RequireEncoderFeedback ||
                   (EncoderMatches(expected.XEncoderCounts, observed.XEncoderCounts,
                                   settings.XAxis.EncoderToleranceCounts) &&
                    EncoderMatches(expected.YEncoderCounts, observed.YEncoderCounts,
                                   settings.YAxis.EncoderToleranceCounts));
        }
        /// <summary>
        /// A missing count or a negative tolerance fails. The subtraction is done in long so
        /// extreme int counts cannot overflow. For example, captured 1000, current 1003 and
        /// tolerance 5 gives 3 ≤ 5, so true.
        /// </summary>
        internal static bool EncoderMatches(int? captured, int? current, int tolerance)
        {
            return captured.HasValue && current.HasValue && tolerance >= 0 &&
                   Math.Abs((long)current.Value - captured.Value) <= tolerance;
        }
    }
}
