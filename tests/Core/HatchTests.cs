using System;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class HatchTests
{
    private static EngravingConfig Fill(double spacing) =>
        new() { IsFillEnabled = true, Style = HatchStyle.ParallelNoConnect, HatchSpacing = spacing };

    private static Pnt2d[] Square(double min, double max) =>
        [new(min, min), new(max, min), new(max, max), new(min, max), new(min, min)];

    private static bool Horizontal(Pnt2d[] s) => Math.Abs(s[0].Y - s[1].Y) < 1e-9;

    /// <summary>
    /// The 10 × 10 mm rectangle at 1 mm spacing: ten rows, the first half a spacing inside, each
    /// across the full width.
    /// </summary>
    [Fact]
    public void RectangleIsHatchedIntoRowsAtTheSpacing()
    {
        var rectangle = new Rectangle();

        var segments = PreciseHatchAlgorithm.GenerateSegments(rectangle.GetDisplayPolylines(), Fill(1));

        Assert.All(segments, s => Assert.True(Horizontal(s)));
        Assert.Equal(Enumerable.Range(0, 10).Select(i => 0.5 + i), segments.Select(s => Math.Round(s[0].Y, 6)).Order());
        Assert.All(segments, s => Assert.Equal((0.0, 10.0), (Math.Round(Math.Min(s[0].X, s[1].X), 6), Math.Round(Math.Max(s[0].X, s[1].X), 6))));
    }

    /// <summary>
    /// A square hole (even-odd) splits the rows that cross it in two; rows beside it stay whole.
    /// </summary>
    [Fact]
    public void HoleSplitsTheRowsCrossingIt()
    {
        var segments = PreciseHatchAlgorithm.GenerateSegments([Square(0, 10), Square(3, 7)], Fill(1));

        var rows = segments.GroupBy(s => Math.Round(s[0].Y, 6)).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(10, rows.Count);
        Assert.All(rows, r => Assert.Equal(r.Key is > 3 and < 7 ? 2 : 1, r.Value));
        Assert.Equal(100 - 16, segments.Sum(s => Math.Abs(s[1].X - s[0].X)), 6);
    }

    /// <summary>
    /// Two contour loops 1 mm apart: the outline already marks the boundary, so only the inner
    /// loop (1..9) is added, and the rows fill what is left inside the last loop (2..8).
    /// </summary>
    [Fact]
    public void ContourLoopsInsetTheFill()
    {
        var config = Fill(1);
        config.LoopCount = 2;
        config.LoopSpacing = 1;

        var segments = PreciseHatchAlgorithm.GenerateSegments([Square(0, 10)], config).ToList();

        static bool OnInnerLoop(Pnt2d p) => new[] { p.X, p.Y }.Any(v => Math.Abs(v - 1) < 1e-6 || Math.Abs(v - 9) < 1e-6);
        var loop = segments.Where(s => s.All(OnInnerLoop)).ToList();
        Assert.Equal(32, loop.Sum(s => s[0].Distance(s[1])), 6);
        var rows = segments.Except(loop).ToList();
        Assert.Equal(new[] { 2.5, 3.5, 4.5, 5.5, 6.5, 7.5 }, rows.Select(s => Math.Round(s[0].Y, 6)).Order());
        Assert.All(rows, s => Assert.Equal(6, Math.Abs(s[1].X - s[0].X), 6));
    }

    /// <summary>
    /// Two passes 90° apart: the first pass runs at the start angle, the second turned by the
    /// increment, so the square gets ten rows and ten columns.
    /// </summary>
    [Fact]
    public void EachPassIsTurnedByTheIncrementAngle()
    {
        var config = Fill(1);
        config.HatchCount = 2;
        config.IncrementAngle = 90;

        var segments = PreciseHatchAlgorithm.GenerateSegments([Square(0, 10)], config).ToList();

        Assert.Equal(10, segments.Count(Horizontal));
        Assert.Equal(10, segments.Count(s => Math.Abs(s[0].X - s[1].X) < 1e-9));
    }
}
