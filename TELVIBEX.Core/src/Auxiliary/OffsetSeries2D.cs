/*
 * Builds offset segments at distances of one step, two steps, and so on up to count steps, using
 * the caller's builder, and joins them into one list. Bad input, an empty or non-finite batch, or
 * more than 100000 segments in total makes the whole call return null.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>二维等距偏移线系列的静态封装。</summary>
public static class OffsetSeries2D
{
    /// <summary>以 <paramref name="build"/> 依次按步距构建 <paramref name="count"/> 组线段并合并为列表。</summary>
    public static List<(Pnt2d P1, Pnt2d P2)>? Create(
        double stepDistance,
        int count,
        Func<double, List<(Pnt2d P1, Pnt2d P2)>?> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        // The last distance is checked too: a step of 2 with count 5 requires 10 to be valid.
        if (count < 1 || !OffsetAlgorithm2D.IsOffsetDistanceValid(stepDistance) ||
            !OffsetAlgorithm2D.IsOffsetDistanceValid(stepDistance * count))
        {
            return null;
        }

        var list = new List<(Pnt2d, Pnt2d)>();
        for (var i = 0; i < count; i++)
        {
            var g = build(stepDistance * (i + 1));
            // Comparing against the remaining room keeps the total at most 100000 without adding
            // the two counts.
            if (g == null || g.Count == 0 || g.Count > 100000 - list.Count)
            {
                return null;
            }
            foreach (var item in g)
            {
                if (!double.IsFinite(item.P1.X) || !double.IsFinite(item.P1.Y) ||
                    !double.IsFinite(item.P2.X) || !double.IsFinite(item.P2.Y))
                {
                    return null;
                }
            }
            list.AddRange(g);
        }
        return list;
    }
}
