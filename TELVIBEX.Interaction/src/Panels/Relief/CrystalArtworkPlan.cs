/*
 * Describes a crystal engraving job by its bounding points, top height and an estimated layer
 * count, and calls a supplied reader delegate afresh on every ReadLayers call. Merge lazily
 * combines several layer streams into one ordered by layer index, joining the tracks of layers
 * that share an index, under a total point budget and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 可重复读取的内雕图层流。
/// 单层数据只在按序枚举时存活，每次读取都从头开始。
/// </summary>
internal sealed class CrystalArtworkPlan
{
    readonly Func<bool, CancellationToken, IEnumerable<ReliefLayer>> _read;
    readonly bool _bottomUp;

    internal IReadOnlyList<Pnt> BoundsPoints { get; }
    internal double ZTop { get; }
    internal int LayerEstimate { get; }

    internal CrystalArtworkPlan(IReadOnlyList<Pnt> bounds, double zTop,
        ReliefMarkRequest request,
        Func<bool, CancellationToken, IEnumerable<ReliefLayer>> read)
    {
        BoundsPoints = bounds;
        ZTop = zTop;
        _bottomUp = request.BottomUp;
        _read = read;
        // Depth runs from the top down to the lowest bound point: zTop 10, lowest Z 7 and 0.5 mm
        // layers give 1 + ceil(3 / 0.5) = 7. Empty bounds give 1, and the clamp keeps the estimate
        // at least 1 before the cast.
        var depth = bounds.Count == 0
            ? 0
            : zTop - bounds.Min(p => p.Z);
        var estimate = 1 + Math.Ceiling(
            depth / Math.Max(0.0001, request.LayerHeightMm));
        LayerEstimate = (int)Math.Clamp(estimate, 1, int.MaxValue);
    }

    internal IEnumerable<ReliefLayer> ReadLayers(
        CancellationToken ct,
        bool? bottomUp = null)
        => _read(bottomUp ?? _bottomUp, ct);

    /// <summary>
    /// 把多个层流中的同号层合并。
    /// 每个输入流按序单次前进即可。
    /// </summary>
    internal static IEnumerable<ReliefLayer> Merge(
        IEnumerable<IEnumerable<ReliefLayer>> sources,
        bool bottomUp,
        CancellationToken ct)
    {
        var enumerators = new List<IEnumerator<ReliefLayer>>();
        var hasCurrent = new List<bool>();
        try
        {
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                var iterator = source.GetEnumerator();
                // The enumerator is stored before its first MoveNext, so the finally block
                // disposes it even if that call throws.
                enumerators.Add(iterator);
                hasCurrent.Add(iterator.MoveNext());
            }

            long trackPointBudget = 0;
            // Example bottom-up: source A yielding 0,1,2 and B yielding 1,2 gives layer 0 from A
            // alone, then 1 and 2 with A's tracks before B's; output stays ordered only if every
            // source runs in the same direction.
            while (hasCurrent.Any(b => b))
            {
                ct.ThrowIfCancellationRequested();
                var index = bottomUp
                    ? int.MaxValue
                    : int.MinValue;
                for (int i = 0; i < enumerators.Count; i++)
                {
                    if (hasCurrent[i])
                    {
                        index = bottomUp
                            ? Math.Min(index, enumerators[i].Current.Index)
                            : Math.Max(index, enumerators[i].Current.Index);
                    }
                }

                ReliefLayer? merged = null;
                for (int i = 0; i < enumerators.Count; i ++)
                {
                    // The loop also consumes consecutive layers with the same index within one
                    // source; the merged layer keeps the ZMm of the first contributor.
                    while (hasCurrent[i]
                        && enumerators[i].Current.Index == index)
                    {
                        ct.ThrowIfCancellationRequested();
                        var layer = enumerators[i].Current;
                        merged ??= new ReliefLayer
                        {
                            Index = index,
                            ZMm = layer.ZMm,
                        };
                        foreach (var track in layer.Tracks)
                        {
                            // The budget accumulates across the whole merge, not per layer; a null
                            // track or point list adds nothing, but the track is still added.
                            trackPointBudget += track?.Points?.Count ?? 0;
                            if (trackPointBudget > 2_000_000)
                            {
                                throw new InvalidOperationException(
                                    "Crystal artwork exceeds the point memory budget.");
                            }
                            merged.Tracks.Add(track);
                        }
                        hasCurrent[i] = enumerators[i].MoveNext();
                    }
                }

                // Indices whose merged layer fails the controller's machining-point check are
                // dropped, so output indices can have gaps.
                if (merged is not null
                    && ReliefMarkController.HasMachiningPoints(merged))
                {
                    yield return merged;
                }
            }
        }
        finally
        {
            // Runs when the caller stops enumerating, when the merge finishes, or when an
            // exception or cancellation escapes.
            foreach (var enumerator in enumerators)
            {
                enumerator.Dispose();
            }
        }
    }
}
