/*
 * Turns a list of prepared rotary-divide items into mark segments and sends them to the laser as
 * one batch. Each item's shape strokes are filtered, joined and projected onto the cylinder of the
 * configured work diameter. They are then built into a pen group with a laser-off lead-in. Items
 * that produce no tracks become motion-only segments that still carry their rotation. The batch is
 * marked only if at least one segment fires the laser, and errors end in false instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public static partial class RotaryMarkHelper
    {
        /// <summary>
        /// Returns true only when marking reports success and no cancellation was requested. Any
        /// early guard failure returns false before the after-mark callback would run.
        /// </summary>
        private static async Task<bool> MarkRotaryDivideSegmentsAsync(
            IReadOnlyList<RotaryDividePreparedSegment> items,
            ExtensionAxisConfig rotaryConfig,
            Func<Body?> paramBodyProvider,
            CancellationToken ct,
            Action<double>? onMoveCommitted,
            Action? onAfterMark)
        {
            try
            {
                var laserService = LaserHardwareServiceFactory.Instance;
                if (laserService == null) return false;
                if (items == null || items.Count == 0) return false;
                if (rotaryConfig == null || !rotaryConfig.IsRotaryAxis) return false;

                // With no body the pen number falls back to 0, so pen 0's settings apply.
                var body = paramBodyProvider?.Invoke();
                int penNumber = body?.PenNumber ?? 0;
                var pen = CoreContext.Current?.Document?.Pens?.GetPen(penNumber);

                //【铁律】当特号笔被禁用时直接跳过，不参与特号标记
                if (pen != null && !pen.IsEnabled)
                    return false;

                var converter = new SketchConverter();
                // Power, speed and frequency are read once for the whole batch, and every group is
                // built with the same body and pen.
                var (power, speed, freqHz, pulseWidthUs) = ExtractParams(body, pen);
                var segments = new List<SegmentedRotaryMarkSegment>();
                RotaryAxisDesktopLog.Log(
                    $"[RotaryDivideBatch] inputItems={items.Count}, pen={penNumber}, " +
                    $"power={power:F3}, speed={speed:F3}, freqHz={freqHz:F3}, " +
                    $"pulseWidthUs={pulseWidthUs?.ToString("F3") ?? "null"}");
                foreach (var item in items)
                {
                    ct.ThrowIfCancellationRequested();
                    List<LaserTrack>? runTracks = null;
                    // A null item aborts the entire batch rather than being skipped.
                    if (item == null) return false;

                    // Only items with exposure and a non-null shape yield tracks; the rest fall
                    // through to the motion-only branch.
                    if (item.HasExposure && item.Shape != null && !item.Shape.IsNull())
                    {
                        runTracks = RotaryWorkAreaSession.ShapeStrokes(item.Shape);
                        // The snapshot is captured from the unfiltered strokes, before
                        // participation filtering can drop any of them.
                        ObjectProcessSnapshot.EnsureCaptured(body?.Shape, runTracks, null);
                        runTracks = ObjectMarkingParticipation.FilterTracks(runTracks);
                        // Joining and cylindrical projection run only when tracks survive the
                        // filter.
                        if (runTracks.Count > 0)
                        {
                            runTracks = SketchConverter.StitchAdjacentTracks(runTracks, 0.01);
                            RotaryCylindricalProjection.ApplyInPlace(runTracks, rotaryConfig.WorkDiameter, 0.002);
                        }
                    }

                    // The segment keeps the item's MoveAfterDegrees, so this item's rotation stays
                    // in the batch with an empty group list.
                    if (runTracks == null || runTracks.Count == 0)
                    {
                        segments.Add(new SegmentedRotaryMarkSegment
                        {
                            MotionOnly = true,
                            MoveAfterDegrees = item.MoveAfterDegrees,
                            Label = item.Label,
                            Groups = new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>()
                        });
                        continue;
                    }

                    // The fallback label is 1-based; Index 0 gives "RotaryDivide segment 1".
                    var label = item.Label ?? $"RotaryDivide segment {item.Index + 1}";
                    var group = MarkJobBuilder.BuildGroupFromTracks(runTracks, body, pen,
                        LaserDeviceState.CurrentType, label);
                    // A group that ends up with no tracks fails the whole batch instead of
                    // becoming motion-only.
                    if (group?.Tracks == null || group.Tracks.Count == 0) return false;

                    // The lead-in length comes from the built group's timing together with the
                    // body and pen. The returned count of laser-off tracks is only used for
                    // logging.
                    var leadInMm = ComputeLaserOnLeadInMm(group, body, pen);
                    var leadTrackCount = PrependLaserOffLeadIn(group.Tracks, leadInMm);

                    var segment = new SegmentedRotaryMarkSegment
                    {
                        Label = label,
                        MoveAfterDegrees = item.MoveAfterDegrees,
                        Groups = new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup> { group }
                    };
                    segments.Add(segment);
                    RotaryAxisDesktopLog.Log(
                        $"[RotaryDivideBatch] emit item[{item.Index + 1}] " +
                        $"window=[{item.WindowMin:F6},{item.WindowMax:F6}], " +
                        $"clip=[{item.ClipMin:F6},{item.ClipMax:F6}], " +
                        $"x=[{item.XMin:F6},{item.XMax:F6}], center={item.CenterXMm:F6}, width={item.WidthMm:F6}, " +
                        $"pitch={item.PitchMm:F6}mm/{item.PitchPulses}p, overlap={item.BoundaryOverlapMm:F6}, " +
                        $"moveAfterDeg={item.MoveAfterDegrees:F9}, tracks={group.Tracks.Count}, points={CountTrackPoints(group.Tracks)}, " +
                        $"leadIn={leadInMm:F6}mm, leadTracks={leadTrackCount}, " +
                        $"laserOnDelayUs={group.LaserOnDelayUs?.ToString() ?? "null"}, " +
                        $"laserOnLagUs={group.LaserOnLagUs?.ToString("F3") ?? "null"}");
                }

                // A batch made only of motion-only segments is never sent and returns false.
                if (!segments.Any(segment => !segment.MotionOnly))
                {
                    return false;
                }

                // Motion-only items count too; for example, four items of 90 degrees log 360.
                var totalMoveDegrees = items.Sum(item => item.MoveAfterDegrees);
                RotaryAxisDesktopLog.Log(
                    $"[RotaryDivideBatch] emittedSegments={segments.Count}, actualMoveSumDeg={totalMoveDegrees:F9}");
                // The pen's setting wins. Otherwise the body shape's engraving setting applies
                // when the shape is IEngravable, and false is used when neither is available.
                var vectorPointMode = pen?.VectorPointMode
                    ?? ((body?.Shape as IEngravable)?.Engraving?.VectorPointMode ?? false);
                var markConfig = new TELVIBEXMarkingConfig { VectorPointMode = vectorPointMode };
                var ok = await MarkSegmentsAsync(laserService, segments, markConfig, rotaryConfig, ct, onMoveCommitted);
                // Exceptions from the callback are swallowed so they cannot change the marking
                // result.
                try { onAfterMark?.Invoke(); } catch { }
                // A cancellation that arrives after marking still turns a successful result into
                // false.
                if (ct.IsCancellationRequested) return false;
                return ok;
            }
            catch (OperationCanceledException)
            {
                // The callback also runs here, so callers get it whether the batch finished, was
                // cancelled, or threw.
                try { onAfterMark?.Invoke(); } catch { }
                return false;
            }
            catch (Exception)
            {
                try { onAfterMark?.Invoke(); } catch { }
                return false;
            }
        }
    }
}
