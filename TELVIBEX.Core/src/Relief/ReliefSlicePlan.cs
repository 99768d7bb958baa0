/*
 * Describes how a relief is cut into layers: the XY bounds, optional world top and bottom Z, the
 * plane heights in world and relative terms, and a cancellable delegate that yields the layers.
 * ReliefPlaneHeights supplies a plane list that computes each height from its index on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TELVIBEX.Core.Relief
{
    /// <summary>浮雕切层计划：边界、切平面高度与逐层读取委托。</summary>
    public sealed record ReliefSlicePlan(
        int LayerCount,
        double MinX,
        double MinY,
        double MaxX,
        double MaxY,
        double? WorldTopZMm,
        double? WorldBottomZMm,
        IReadOnlyList<double> WorldPlanesMm,
        IReadOnlyList<double> RelativePlanesMm,
        Func<CancellationToken, IEnumerable<ReliefLayer>> ReadLayers);

    internal sealed class ReliefPlaneHeights : IReadOnlyList<double>
    {
        private readonly Func<int, double> _read;

        public ReliefPlaneHeights(int count, Func<int, double> read)
        {
            Count = count;
            _read = read;
        }

        public int Count { get; }

        /// <summary>
        /// Casting to uint folds the negative check into one compare: -1 becomes 4294967295, which
        /// is never below Count.
        /// </summary>
        public double this[int index] =>
            (uint)index < (uint)Count ? _read(index)
            : throw new ArgumentOutOfRangeException(nameof(index));

        public IEnumerator<double> GetEnumerator()
        {
            for (var i = 0; i < Count; i++) yield return _read(i);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
