using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class MarkJobTests
{
    /// <summary>A 20 × 10 mm rectangle at (100, 50) on pen 2 (700 mm/s), outlined and hatched 2 mm apart.</summary>
    private static (Model, Body) Document()
    {
        var model = new Model();
        var body = new Body();
        model.Add(body, addHistory: false);
        var rectangle = new Rectangle();
        body.AddShape(rectangle);
        rectangle.DimensionX = 20;
        rectangle.Engraving.IsFillEnabled = true;
        rectangle.Engraving.Style = HatchStyle.ParallelNoConnect;
        rectangle.Engraving.HatchSpacing = 2;
        body.PenNumber = 2;
        body.Position = new Pnt(100, 50, 0);
        model.Pens.GetPen(2).Speed = 700;
        return (model, body);
    }

    private static (double, double) XY(Pnt p) => (Math.Round(p.X, 6), Math.Round(p.Y, 6));

    /// <summary>
    /// The job gives one group for pen 2 at its speed: a closed outline through the four placed
    /// corners, and fill rows at the spacing (half a spacing inside) across the full width.
    /// </summary>
    [Fact]
    public void RectangleBecomesOutlineAndFillTracksOfItsPen()
    {
        var (model, body) = Document();

        var group = Assert.Single(MarkJobBuilder.BuildPenGroups([body], model.Pens, LaserPhysicalType.Fiber));

        Assert.Equal((2, 700.0), (group.SourcePenNumber, group.SpeedMmPerS));
        var outline = Assert.Single(group.Tracks, t => t.FillStyle == HatchStyle.None);
        Assert.True(outline.IsClosed);
        var ring = outline.Points.Select(XY).ToList();
        Assert.Equal(5, ring.Count);
        Assert.Equal(ring[0], ring[4]);
        Assert.Equal(new HashSet<(double, double)> { (100, 50), (120, 50), (120, 60), (100, 60) }, ring.ToHashSet());
        Assert.All(ring.Zip(ring.Skip(1)), e => Assert.True(e.First.Item1 == e.Second.Item1 ^ e.First.Item2 == e.Second.Item2));

        var rows = group.Tracks.Where(t => t.FillStyle == HatchStyle.ParallelNoConnect).Select(t => t.Points.Select(XY).ToList()).ToList();
        Assert.Equal(new[] { 51.0, 53, 55, 57, 59 }, rows.Select(r => r[0].Item2).Order());
        Assert.All(rows, r => Assert.Equal((r[0].Item2, 100.0, 120.0), (r[^1].Item2, r.Min(p => p.Item1), r.Max(p => p.Item1))));
    }

    /// <summary>
    /// The job refuses a pen faster than the machine's maximum; without strict validation (the
    /// animation's build) the group and its tracks are clamped to it; a disabled pen marks nothing.
    /// </summary>
    [Fact]
    public void PenOutOfRangeIsRefusedAndDisabledPenMarksNothing()
    {
        var (model, body) = Document();

        Assert.Throws<InvalidOperationException>(() =>
            MarkJobBuilder.BuildPenGroups([body], model.Pens, LaserPhysicalType.Fiber, maxSpeedMmPerS: 500));
        var clamped = Assert.Single(MarkJobBuilder.BuildPenGroups([body], model.Pens, LaserPhysicalType.Fiber,
            out _, maxSpeedMmPerS: 500, strictValidation: false));
        Assert.Equal(500, clamped.SpeedMmPerS);
        Assert.All(clamped.Tracks, t => Assert.Equal(500, t.MarkSpeed));
        model.Pens.GetPen(2).IsEnabled = false;
        Assert.Empty(MarkJobBuilder.BuildPenGroups([body], model.Pens, LaserPhysicalType.Fiber));
    }
}
