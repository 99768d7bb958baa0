/*
 * Estimates how much extra memory freezing a tiled execution will take, and decides whether a
 * snapshot of process memory can admit it. Each array is costed at 32 bytes plus count times
 * stride, and each list, set and track adds a fixed overhead. All of this uses checked arithmetic,
 * so an overflow throws instead of wrapping. Estimator keeps a running total and the single
 * largest array as groups and distinct tracks are added, and Finish turns them into an Estimate.
 * Evaluate compares an Estimate against the snapshot, and Ensure turns a refusal into an
 * exception.
 */
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Tiling;

/// <summary>
/// Conservative pre-flight estimation and admission for frozen tiled execution.
/// </summary>
internal static class TiledExecutionMemoryBudget
{
    private const long ArrayOverhead = 32;
    private const long TrackOverhead = 512;
    private const long ListOverhead = 32;
    private const long SetOverhead = 64;
    /// <summary>
    /// A 1 MiB safety margin that every estimate starts from.
    /// </summary>
    private const long Margin = 1L << 20;

    /// <summary>
    /// AdditionalBytes is the total tested for admission, and LargestAllocationBytes is the biggest
    /// single array, tested against the largest free region; the remaining fields are counts, which
    /// LookupEstimate leaves at zero.
    /// </summary>
    internal readonly record struct Estimate(
        long AdditionalBytes,
        long LargestAllocationBytes,
        int DistinctTracks,
        long Points,
        long GrayBytes,
        long PowerTableBytes,
        long AnchorCapacity,
        long CornerCapacity,
        long ProvenanceReferences);

    private static long ArrayBytes(long count, int stride) => checked(ArrayOverhead + (count * stride));
    internal static Estimate LookupEstimate(int sourceReferences)
    {
        if (sourceReferences < 0) throw new ArgumentOutOfRangeException(nameof(sourceReferences));
        // Four slots per source reference plus seven: for 10 references the capacity is 47, the
        // total is 1 MiB + 64 + (32 + 47·4) + (32 + 47·16) = 1,049,644 bytes, and the 784-byte
        // array is the largest.
        long capacity = checked((4L * sourceReferences) + 7);
        long bytes = checked(Margin + 64 + ArrayBytes(capacity, 4) + ArrayBytes(capacity, 16));
        return new Estimate(bytes, ArrayBytes(capacity, 16), 0, 0, 0, 0, 0, 0, 0);
    }

    internal static SurfaceMeshMemoryBudget.Decision Evaluate(Estimate estimate, SurfaceMeshMemoryBudget.Snapshot snapshot)
    {
        long additional = estimate.AdditionalBytes, largest = estimate.LargestAllocationBytes;
        // A 64-bit process is admitted whatever the snapshot holds.
        if (!snapshot.Is32BitProcess) return new(true, string.Empty, additional, largest);
        // Checks run in order and the first failure supplies the reason. Any negative reading
        // means the memory cannot be confirmed. Then available commit must exceed the addition by
        // 128 MiB and free address space by 256 MiB. Finally the largest free region must hold the
        // largest array plus 16 MiB, and never less than 64 MiB.
        string reason = snapshot.PrivateBytes < 0 || snapshot.FreeAddressBytes < 0 || snapshot.LargestFreeRegionBytes < 0 || snapshot.AvailableCommitBytes < 0
            ? "无法确认分图快照所需的可用内存。"
            : snapshot.AvailableCommitBytes < checked(additional + 128L * (1L << 20))
                ? "当前可用内存不足以冻结分图轨迹。"
                : snapshot.FreeAddressBytes < checked(additional + 256L * (1L << 20))
                    ? "当前可用地址空间不足以冻结分图轨迹。"
                    : snapshot.LargestFreeRegionBytes < Math.Max(64L * (1L << 20), checked(largest + 16L * (1L << 20)))
                        ? "当前连续可用内存不足以冻结分图轨迹。"
                        : string.Empty;
        // Admission is decided solely by whether a reason was set.
        return new(reason.Length == 0, reason, additional, largest);
    }

    internal static void Ensure(Estimate estimate, SurfaceMeshMemoryBudget.Snapshot snapshot)
    {
        SurfaceMeshMemoryBudget.Decision decision = Evaluate(estimate, snapshot);
        // On refusal, the estimated sizes are attached in Exception.Data so callers can report
        // them.
        if (!decision.Allowed)
            throw new InvalidOperationException(decision.Reason) { Data = { ["EstimatedAdditionalBytes"] = decision.EstimatedAdditionalBytes, ["LargestAllocationBytes"] = decision.LargestAllocationBytes } };
    }

    /// <summary>Incremental estimator used by the freezer; it records observed adds rather than recomputing whole plans.</summary>
    internal sealed class Estimator
    {
        /// <summary>
        /// The running total begins at the margin, and the largest allocation starts at zero.
        /// </summary>
        private long _additional = Margin, _largest;
        private int _tracks;
        private long _points, _gray, _power, _anchors, _corners, _provenance;
        internal Estimator(int groups, int tiles)
        {
            // Fixed costs of 640 bytes per group and 208 per tile; the two index arrays below are
            // only recorded as largest-allocation candidates and are not added to the total.
            _additional = checked(_additional + (640L * groups) + (208L * tiles));
            Observe(ArrayBytes(groups, 4));
            Observe(ArrayBytes(tiles, 4));
        }

        internal void AddGroup(int sourceReferences)
        {
            _additional = checked(_additional + 80L * sourceReferences);
            // Each group adds 80 bytes per reference and observes an int array of 4n + 4 entries;
            // for example, 7 references give a 32 + 32·4 = 160-byte candidate.
            Observe(ArrayBytes(checked(4L * sourceReferences + 4), 4));
        }

        internal void AddDistinctTrack(LaserTrack track)
        {
            ArgumentNullException.ThrowIfNull(track);
            _tracks++;
            // A null point list counts as zero points, but the track and list overheads and a
            // 32-byte empty array are still charged.
            long points = track.Points?.Count ?? 0;
            _points = checked(_points + points);
            _additional = checked(_additional + TrackOverhead + ListOverhead);
            AddArray(points, 24);
            if (track.PointGrayscales != null)
            {
                _gray = checked(_gray + track.PointGrayscales.Count);
                _additional = checked(_additional + ListOverhead);
                AddArray(track.PointGrayscales.Count, 1);
            }

            if (track.GrayscalePowerTable != null)
            {
                _power = checked(_power + track.GrayscalePowerTable.Length);
                // The power table is charged as a byte array with no list overhead.
                AddArray(track.GrayscalePowerTable.Length, 1);
            }

            _anchors = checked(_anchors + AddSet(track.AnchorIndices));
            _corners = checked(_corners + AddSet(track.CornerIndices));
            if (track.AutoTextSources != null)
            {
                _provenance = checked(_provenance + track.AutoTextSources.Count);
                _additional = checked(_additional + ListOverhead);
                AddArray(track.AutoTextSources.Count, 4);
                // Provenance adds two int arrays: one with an entry per source, and one with 2n +
                // 4 entries.
                AddArray(checked((2L * track.AutoTextSources.Count) + 4), 4);
            }
        }

        private long AddSet(System.Collections.Generic.HashSet<int>? set)
        {
            if (set == null) return 0;
            _additional = checked(_additional + SetOverhead);
            // EnsureCapacity(0) reports the set's current capacity without growing it, so an empty
            // set is charged only its overhead.
            int capacity = set.Count == 0 ? 0 : set.EnsureCapacity(0);
            // Two arrays are charged per capacity slot, at 4 and 12 bytes; the anchor and corner
            // totals accumulate this capacity, not the set's Count.
            if (capacity != 0) { AddArray(capacity, 4); AddArray(capacity, 12); }
            return capacity;
        }
        private void AddArray(long count, int stride) { long bytes = ArrayBytes(count, stride); _additional = checked(_additional + bytes); Observe(bytes); }
        private void Observe(long bytes) => _largest = Math.Max(_largest, bytes);
        /// <summary>
        /// Finish only reads the fields, so it can be called repeatedly, and later adds keep
        /// accumulating.
        /// </summary>
        internal Estimate Finish() => new(_additional, _largest, _tracks, _points, _gray, _power, _anchors, _corners, _provenance);
    }
}
