/*
 * Runs the legacy direct-send marking paths for rotary jobs: a single angle item, a queued batch
 * of angle items, a set of strokes marked as one segment, and a segmented batch. Each path gets
 * the hardware service and resolves a pen from the current document. It then builds track groups,
 * either per item or from tracks that are filtered, stitched and projected onto the cylinder. A
 * point-mode flag goes into a TELVIBEXMarkingConfig, and the groups are handed to MarkGroupsAsync
 * or MarkSegmentsAsync. HistoryPreflightException always propagates; other exceptions and
 * cancellation run onAfterMark, swallowing its own errors, and return false, while the early
 * returns skip the callback.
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

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// 旋转轴标刻辅助：离散角度模式标刻。
/// </summary>
public static partial class RotaryMarkHelper
{
    /// <summary>
    /// 单个角度条目的旧版直发标刻路径。笔被关闭时视为已处理并直接返回 true。
    /// </summary>
    private static async Task<bool> ExecuteItemMarkAsLegacyAsync(ExtensionAxisConfig cylindricalConfig, RotAngleMarkItem item, CancellationToken ct, Action? onAfterMark)
    {
        try
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            // Without a hardware service nothing can be sent; this returns false before
            // onAfterMark is ever reached.
            if (hardware == null) return false;
            if (item?.Tracks == null || item.Tracks.Count == 0) return false;

            var shape = item.Source as Body;
            var shapeEntity = item.SourceShape ?? shape?.Shape;

            // The pen index comes from the item, and a missing document or pen table simply leaves
            // pen null rather than failing.
            int penIndex = ResolvePenIndex(item);

            var doc = CoreContext.Current?.Document;
            var pens = doc?.Pens;
            var pen = pens?.GetPen(penIndex);
            // A disabled pen returns true before any groups are built, and onAfterMark is not
            // invoked on this path.
            if (pen is not null && !pen.IsEnabled) return true;  // 用户关闭 → 跳过

            // The single item is wrapped in a one-element array, so the batch group builder serves
            // this case too.
            var groups = BuildItemTrackGroups(
                new[] { item }, pens, cylindricalConfig, LaserDeviceState.CurrentType,
                $"RotAngle item {item.Name}");

            // No groups means nothing to mark, so the result is false and the callback is skipped.
            if (groups.Count == 0) return false;

            // The pen's setting wins whenever a pen exists; only without a pen is the shape's own
            // engraving consulted, and a missing engraving counts as point mode off.
            bool vectorPointMode = pen is not null
                ? pen.VectorPointMode
                : (shapeEntity as IEngravable)?.Engraving?.VectorPointMode == true;
            var config = new TELVIBEXMarkingConfig
            {
                VectorPointMode = vectorPointMode
            };

            bool success = await MarkGroupsAsync(hardware, groups, config, ct);
            // The callback runs after marking whatever the outcome, and its exceptions are
            // swallowed so they cannot change the returned value.
            try { onAfterMark?.Invoke(); } catch { }
            // Even if MarkGroupsAsync reports success, a cancellation requested in the meantime
            // makes the result false.
            return !ct.IsCancellationRequested && success;
        }
        catch (OperationCanceledException)
        {
            // The callback still runs on cancellation, as it does for other exceptions.
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
        catch (RotaryCc3dOutputHost.HistoryPreflightException)
        {
            // Preflight failures reach the caller directly, without running onAfterMark.
            throw;
        }
        catch (Exception)
        {
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// 按队列批量标刻的旧版直发路径。队列次序即物理执行顺序，这里不再重排。
    /// </summary>
    private static async Task<bool> ExecuteDiscreteRotaryMarkAsLegacyAsync(ExtensionAxisConfig cylindricalConfig, Func<IReadOnlyList<RotAngleMarkItem>>? itemProvider, CancellationToken ct, Action? onAfterMark)
    {
        try
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            if (hardware == null) return false;

            // Null entries are dropped; a null provider or a null list becomes an empty list and
            // returns false.
            var items = itemProvider?.Invoke()?.Where(item => item != null).ToList()
                        ?? new List<RotAngleMarkItem>();
            if (items.Count == 0) return false;

            var pens = CoreContext.Current?.Document?.Pens;
            // Items are passed in the order the provider returned them, and that order is not
            // changed here.
            var groups = BuildItemTrackGroups(
                items, pens, cylindricalConfig, LaserDeviceState.CurrentType, "RotAngle batch");

            if (groups.Count == 0) return false;

            // 任一轨迹或任一条目的笔开启点模式，则整次作业以点模式发送；
            // 条目没有笔配置时回退到图形自身的刻印配置。
            bool vectorPointMode = groups.SelectMany(g => g.Tracks ?? Enumerable.Empty<LaserTrack>())
                                          .Any(t => t.IsDotMode)
                                   || items.Any(i =>
                                   {
                                       // This per-item check mirrors the single-item rule. For
                                       // example, if item A has a pen with point mode off and item
                                       // B has no pen but its shape engraving enables point mode,
                                       // the whole job is sent in point mode.
                                       var source = i.Source as Body;
                                       var shapeEntity = i.SourceShape ?? source?.Shape;
                                       var itemPen = pens?.GetPen(ResolvePenIndex(i));
                                       if (itemPen is not null) return itemPen.VectorPointMode;
                                       return (shapeEntity as IEngravable)?.Engraving?.VectorPointMode == true;
                                   });
            var config = new TELVIBEXMarkingConfig
            {
                VectorPointMode = vectorPointMode
            };

            bool success = await MarkGroupsAsync(hardware, groups, config, ct);
            try { onAfterMark?.Invoke(); } catch { }
            return !ct.IsCancellationRequested && success;
        }
        catch (OperationCanceledException)
        {
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
        catch (RotaryCc3dOutputHost.HistoryPreflightException)
        {
            throw;
        }
        catch (Exception)
        {
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// 图形轮廓按旋转标刻的旧版直发路径：把整个图形的轨迹作为一段发送。
    /// </summary>
    private static Task<bool> ExecuteRotaryShapeMarkAsLegacyAsync(
        ExtensionAxisConfig cylindricalConfig,
        Func<Body?>? paramBodyProvider,
        Func<bool>? cylindricalProjectionEnabled,
        TopoDS_Shape shape,
        CancellationToken ct,
        Action? onAfterMark)
        => ExecuteRotaryStrokesMarkAsLegacyAsync(cylindricalConfig, paramBodyProvider, cylindricalProjectionEnabled,
            shape == null || shape.IsNull() ? null : () => RotaryWorkAreaSession.ShapeStrokes(shape),
            "RotText segment", ct, onAfterMark);

    /// <summary>
    /// 已备轨迹按旋转标刻的旧版直发路径：与图形路径相同，只是轨迹由调用方给出（先复制，不改动调用方的轨迹）。
    /// </summary>
    private static Task<bool> ExecuteRotaryTrackMarkAsLegacyAsync(
        ExtensionAxisConfig cylindricalConfig,
        Func<Body?>? paramBodyProvider,
        Func<bool>? cylindricalProjectionEnabled,
        IReadOnlyList<LaserTrack> sourceTracks,
        CancellationToken ct,
        Action? onAfterMark)
        => ExecuteRotaryStrokesMarkAsLegacyAsync(cylindricalConfig, paramBodyProvider, cylindricalProjectionEnabled,
            sourceTracks == null || sourceTracks.Count == 0
                ? null
                : () => sourceTracks.Where(t => t != null).Select(t => t.DeepClone()).ToList(),
            "Ruler segment", ct, onAfterMark);

    /// <summary>
    /// The legacy direct send of both: the strokes (none: nothing to mark) are filtered, stitched,
    /// projected onto the cylinder and sent as one segment.
    /// </summary>
    private static async Task<bool> ExecuteRotaryStrokesMarkAsLegacyAsync(
        ExtensionAxisConfig cylindricalConfig,
        Func<Body?>? paramBodyProvider,
        Func<bool>? cylindricalProjectionEnabled,
        Func<List<LaserTrack>>? strokes,
        string segmentLabel,
        CancellationToken ct,
        Action? onAfterMark)
    {
        try
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            if (hardware == null) return false;
            // A null provider is how both wrappers signal that there is no input: a null or empty
            // shape, or no tracks at all.
            if (strokes == null) return false;

            var paramBody = paramBodyProvider?.Invoke();
            // Without a parameter body, pen index 0 is used.
            int penIndex = paramBody?.PenNumber ?? 0;
            var pen = CoreContext.Current?.Document?.Pens?.GetPen(penIndex);

            var tracks = strokes();
            // The snapshot call receives the unfiltered tracks, because participation filtering
            // only happens on the next line.
            ObjectProcessSnapshot.EnsureCaptured(paramBody?.Shape, tracks, null);
            tracks = ObjectMarkingParticipation.FilterTracks(tracks);
            if (tracks.Count == 0) return false;

            // Adjacent tracks are joined with a 0.01 tolerance. An empty list after filtering or
            // stitching returns false without the callback.
            tracks = SketchConverter.StitchAdjacentTracks(tracks, 0.01);
            if (tracks.Count == 0) return false;

            // Projection defaults to on when no predicate is given. It runs after stitching, so it
            // is the stitched tracks that get projected.
            ApplyCylindricalProjectionIfConfigured(tracks, cylindricalConfig, cylindricalProjectionEnabled?.Invoke() ?? true);
            // The parameter body's shape is passed for both shape arguments.
            var groups = BuildLegacyProcessGroups(
                tracks, paramBody?.Shape, paramBody?.Shape, pen, LaserDeviceState.CurrentType, segmentLabel);

            bool vectorPointMode = pen is not null
                ? pen.VectorPointMode
                : (paramBody?.Shape as IEngravable)?.Engraving?.VectorPointMode == true;
            var config = new TELVIBEXMarkingConfig
            {
                VectorPointMode = vectorPointMode
            };

            bool success = await MarkGroupsAsync(hardware, groups, config, ct);
            try { onAfterMark?.Invoke(); } catch { }
            return !ct.IsCancellationRequested && success;
        }
        catch (OperationCanceledException)
        {
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
        catch (RotaryCc3dOutputHost.HistoryPreflightException)
        {
            throw;
        }
        catch (Exception)
        {
            try { onAfterMark?.Invoke(); } catch { }
            // When a SupRulerController owns the output, general failures are rethrown after the
            // callback instead of becoming false.
            if (RotaryCc3dOutputHost.CurrentOwner is SupRulerController) throw;
            return false;
        }
    }

    /// <summary>
    /// 分段批量标刻的旧版直发路径：每个有效条目生成一段，空条目的移动角度
    /// 并入上一段，保证后续段的角度仍然对齐。
    /// </summary>
    private static async Task<bool> MarkSegmentBatchAsLegacyAsync(
        Func<Body?>? paramBodyProvider,
        ExtensionAxisConfig rotaryConfig,
        Func<bool>? cylindricalProjectionEnabled,
        Action<double>? onMoveCommitted,
        IReadOnlyList<SupRulerSegmentBatchItem> items,
        CancellationToken ct,
        Action? onAfterMark)
    {
        try
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            if (hardware == null) return false;
            // A null or empty batch returns false before the parameter body or pen is resolved.
            if (items == null || items.Count == 0) return false;

            var paramBody = paramBodyProvider?.Invoke();
            int penIndex = paramBody?.PenNumber ?? 0;
            var pen = CoreContext.Current?.Document?.Pens?.GetPen(penIndex);

            var segments = new List<SegmentedRotaryMarkSegment>();
            SegmentedRotaryMarkSegment? lastSegment = null;
            SupRulerSegmentBatchItem? lastItem = null;

            foreach (var item in items)
            {
                List<LaserTrack>? tracks = null;
                if (item?.Tracks != null && item.Tracks.Count > 0)
                {
                    // The tracks are deep-cloned so that filtering, stitching and projection never
                    // alter item.Tracks. The snapshot call gets no shape here.
                    tracks = item.Tracks.Where(t => t != null).Select(t => t.DeepClone()).ToList();
                    ObjectProcessSnapshot.EnsureCaptured(null, tracks, null);
                    tracks = SketchConverter.StitchAdjacentTracks(ObjectMarkingParticipation.FilterTracks(tracks), 0.01);
                }

                // For example, take items A (move 10°), B (empty, move 5°) and C (move 20°). B's
                // 5° is added to A's segment and to A's item, giving 15°, and B is reset to 0, so
                // C still starts at the same total angle.
                if (tracks == null || tracks.Count == 0)
                {
                    double moveAfter = item?.MoveAfterDegrees ?? 0d;
                    if (item != null) item.MoveAfterDegrees = 0d;
                    // If an empty item comes before any marked one, there is no earlier segment,
                    // so its move is dropped after being zeroed on the item.
                    if (lastSegment != null)
                    {
                        lastSegment.MoveAfterDegrees += moveAfter;
                        // lastItem is always set together with lastSegment, so it is non-null
                        // here. Updating it keeps the caller's items matching the segments that
                        // are sent.
                        lastItem!.MoveAfterDegrees += moveAfter;
                    }
                    continue;
                }

                ApplyCylindricalProjectionIfConfigured(tracks, rotaryConfig, cylindricalProjectionEnabled?.Invoke() ?? true);
                // The item is non-null here because non-empty tracks can only come from its own
                // Tracks list.
                var segment = new SegmentedRotaryMarkSegment
                {
                    Label = item!.Label,
                    MoveAfterDegrees = item.MoveAfterDegrees,
                    Groups = BuildLegacyProcessGroups(
                        tracks, paramBody?.Shape, paramBody?.Shape, pen, LaserDeviceState.CurrentType,
                        item.Label ?? "PowerRuler segment")
                };
                segments.Add(segment);
                lastSegment = segment;
                lastItem = item;
            }

            // If every item was empty, the result is false; their moves have already been zeroed
            // on the items.
            if (segments.Count == 0) return false;

            bool vectorPointMode = pen is not null
                ? pen.VectorPointMode
                : (paramBody?.Shape as IEngravable)?.Engraving?.VectorPointMode == true;
            var config = new TELVIBEXMarkingConfig
            {
                VectorPointMode = vectorPointMode
            };

            // Unlike the other paths, segments go through MarkSegmentsAsync, which also receives
            // the rotary config and the move-committed callback.
            bool success = await MarkSegmentsAsync(hardware, segments, config, rotaryConfig, ct, onMoveCommitted);
            try { onAfterMark?.Invoke(); } catch { }
            return !ct.IsCancellationRequested && success;
        }
        catch (OperationCanceledException)
        {
            try { onAfterMark?.Invoke(); } catch { }
            return false;
        }
        catch (RotaryCc3dOutputHost.HistoryPreflightException)
        {
            throw;
        }
        catch (Exception)
        {
            try { onAfterMark?.Invoke(); } catch { }
            // As in the strokes path, failures under a SupRulerController owner are rethrown once
            // the callback has run.
            if (RotaryCc3dOutputHost.CurrentOwner is SupRulerController) throw;
            return false;
        }
    }
}
