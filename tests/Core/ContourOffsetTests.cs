using System;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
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

    /// <summary>
    /// A closed outline ending in a half circle back to its first point: dragging that first point
    /// keeps the half circle, so its centre lands on the middle of the new chord.
    /// </summary>
    [Fact]
    public void DraggingTheFirstNodeKeepsTheClosingArcsSweep()
    {
        var arc = new Boolean2DTool.ArcSegment(new Pnt2d(5, 5), Math.Sqrt(50), Math.PI / 4, Math.PI * 5 / 4);
        var path = new Boolean2DTool.CurvePath { IsClosed = true };
        path.Segments.Add(new Boolean2DTool.LineSegment(arc.EndPoint, new Pnt2d(10, 0)));
        path.Segments.Add(new Boolean2DTool.LineSegment(new Pnt2d(10, 0), arc.StartPoint));
        path.Segments.Add(arc);
        var paths = new System.Collections.Generic.List<Boolean2DTool.CurvePath> { path };
        var first = Boolean2DNodeEditor.ExtractEditableNodes(paths)[0];

        Assert.True(Boolean2DNodeEditor.UpdateNodePosition(paths, first, new Pnt2d(0, -2)));
        Assert.Equal(5, arc.Center.X, 6);
        Assert.Equal(4, arc.Center.Y, 6);
    }

    /// <summary>
    /// A hole drawn in the same direction as its outline stays a hole: shrinking by 1 mm gives the
    /// 8 mm outline and the 4 mm hole grown to 6 mm.
    /// </summary>
    [Fact]
    public void HoleDrawnInTheOutlinesDirectionStaysAHole()
    {
        Pnt2d[] hole = { new(3, 3), new(7, 3), new(7, 7), new(3, 7), new(3, 3) };
        var lines = OffsetAlgorithm2D.OffsetPolylines(new[] { Square, hole }, -1, roundCorners: false);
        Assert.Equal(32 + 24, Length(lines), 3);
    }

    /// <summary>
    /// An unclamped uniform cubic (knots 0 to 7, each once) runs from knot 3 to knot 4: its points
    /// (0,0), (1,3), (2,3), (3,0) give a curve from (1, 2.5) to (2, 2.5) through (1.5, 2.875).
    /// </summary>
    [Fact]
    public void UnclampedBSplineIsFlattenedAlongItsCurve()
    {
        var spline = new Boolean2DTool.BSplineSegment
        {
            Degree = 3, StartPoint = new Pnt2d(1, 2.5), EndPoint = new Pnt2d(2, 2.5),
            ControlPoints = { new(0, 0), new(1, 3), new(2, 3), new(3, 0) },
            Knots = { 0, 1, 2, 3, 4, 5, 6, 7 }, Multiplicities = { 1, 1, 1, 1, 1, 1, 1, 1 },
        };
        var path = new Boolean2DTool.CurvePath();
        path.Segments.Add(spline);
        var points = Assert.Single(ManagedCurveTessellator.Build([path], requireTolerance: true));
        Assert.Contains(points, p => p.Distance(new Pnt2d(1.5, 2.875)) < 1e-9);
    }
}
