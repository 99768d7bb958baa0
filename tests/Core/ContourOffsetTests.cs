using System;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ContourOffsetTests
{
    private static readonly Pnt2d[] Square =
        { new(0, 0), new(10, 0), new(10, 10), new(0, 10), new(0, 0) };

    private static double Length(System.Collections.Generic.List<(Pnt2d From, Pnt2d To)> lines) =>
        lines.Sum(l => Math.Sqrt(Math.Pow(l.To.X - l.From.X, 2) + Math.Pow(l.To.Y - l.From.Y, 2)));

    /// <summary>A closed outline follows the sign of the distance: -1 mm turns the 10 mm square into an 8 mm one.</summary>
    [Fact]
    public void ClosedContourShrinksByANegativeDistance()
    {
        var lines = OffsetAlgorithm2D.OffsetPolylines(new[] { Square }, -1, roundCorners: false);
        Assert.Equal(32, Length(lines), 3);
        Assert.All(lines, l => Assert.InRange(l.From.X, 1 - 1e-6, 9 + 1e-6));
    }

    /// <summary>Contour rings stepping inward 1, 2, 3 mm; a shrink that consumes the outline gives nothing.</summary>
    [Fact]
    public void OffsetSeriesStepsInwardUntilTheOutlineIsConsumed()
    {
        var series = OffsetSeries2D.Create(1, 3, d => OffsetAlgorithm2D.OffsetPolylines(new[] { Square }, -d, false));
        Assert.Equal(32 + 24 + 16, Length(series!), 3);

        Assert.Null(OffsetAlgorithm2D.OffsetPolylines(new[] { Square }, -6, false));
        Assert.Null(OffsetSeries2D.Create(2, 3, d => OffsetAlgorithm2D.OffsetPolylines(new[] { Square }, -d, false)));
    }
}
