/*
 * Holds a stock outline as a source path plus closed planar rings of alternating x and y values,
 * kept as private copies so callers cannot change them afterwards. The public constructor
 * validates each ring, while FromStored takes stored data unchecked; CopyContours and Equals both
 * honour whether the rings were given as null.
 */
using System;
using System.Linq;

namespace TELVIBEX.Core.Relief
{
    /// <summary>浮雕坯料轮廓：源路径与闭合平面环坐标（x、y 交替存放）。</summary>
    public sealed class ReliefStockOutline : IEquatable<ReliefStockOutline>
    {
        public static ReliefStockOutline Empty { get; } = new ReliefStockOutline(string.Empty, null);

        private readonly double[][] _rings;
        /// <summary>
        /// Records a null rings argument, which is otherwise stored as an empty array, so
        /// CopyContours returns null again and a null outline differs from an empty one.
        /// </summary>
        private readonly bool _wasNull;

        public string SourcePath { get; }
        public bool HasContours => _rings.Length != 0;
        public int RingCount => _rings.Length;

        public ReliefStockOutline(string sourcePath, double[][] rings)
            : this(sourcePath, rings, validate: true) { }

        internal static ReliefStockOutline FromStored(string path, double[][] rings)
            => new(path, rings, validate: false);

        private ReliefStockOutline(string sourcePath, double[][] rings, bool validate)
        {
            SourcePath = sourcePath ?? string.Empty;
            _wasNull = rings is null;
            _rings = rings is null ? Array.Empty<double[]>() : rings
                .Select(ring =>
                {
                    // A ring needs at least three x,y pairs (six values), an even length and only
                    // finite numbers; unvalidated input may keep null rings.
                    if (validate && (ring is null || ring.Length < 6 || (ring.Length & 1) != 0
                        || ring.Any(v => !double.IsFinite(v))))
                        throw new ArgumentException("The stock outline must contain finite closed planar rings.");
                    return ring is null ? null! : (double[])ring.Clone();
                })
                .ToArray();
        }

        public double[][] CopyContours() => _wasNull ? null! : _rings
            .Select(ring => ring is null ? null! : (double[])ring.Clone()).ToArray();

        public bool Equals(ReliefStockOutline? other) => ReferenceEquals(this, other)
            || (other is not null && SourcePath == other.SourcePath
                && _wasNull == other._wasNull && _rings.Length == other._rings.Length
                && !_rings.Where((ring, i) => !ReferenceEquals(ring, other._rings[i])
                    && (ring is null || other._rings[i] is null || !ring.SequenceEqual(other._rings[i]))).Any());

        public override bool Equals(object? value) => value is ReliefStockOutline other && Equals(other);
        /// <summary>
        /// Uses only fields that Equals also compares, so equal outlines hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(SourcePath, _rings.Length);
    }
}
