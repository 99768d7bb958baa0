using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ReliefSlicerTests
{
    /// <summary>The closed 10 × 10 × 4 mm box from (0,0,0), two triangles per face.</summary>
    private static List<(Pnt, Pnt, Pnt)> Box()
    {
        Pnt P(int i) => new(10 * (i & 1), 10 * (i >> 1 & 1), 4 * (i >> 2));
        int[][] quads = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        return quads.SelectMany(q => new[] { (P(q[0]), P(q[1]), P(q[2])), (P(q[0]), P(q[2]), P(q[3])) }).ToList();
    }

    private static ReliefSliceOptions Options() => new() { LayerHeightMm = 1, HatchMm = 1, SpotSizeMm = 0 };

    private static double Length(LaserTrack t) => t.Points[0].Distance(t.Points[^1]);

    private static IEnumerable<double> WorldZ(List<ReliefLayer> layers) => layers.Select(l => Math.Round(l.WorldZMm!.Value, 4));

    /// <summary>
    /// 4 mm at 1 mm gives five planes from the top down. Each is filled first, in 1 mm rows
    /// turned 90° further per layer, then outlined by the 40 mm section of the walls.
    /// </summary>
    [Fact]
    public void BoxIsSlicedIntoTopDownLayersOfFillThenContour()
    {
        var layers = ReliefSlicer.Slice(Box(), Options());

        Assert.Equal([0, 1, 2, 3, 4], layers.Select(l => l.Index));
        Assert.Equal([4.0, 3, 2, 1, 0], WorldZ(layers));
        foreach (var layer in layers)
        {
            var fill = layer.Tracks.TakeWhile(t => t.FillStyle == HatchStyle.ParallelNoConnect).ToList();
            var contour = layer.Tracks.Skip(fill.Count).ToList();
            Assert.Equal(10, fill.Count);
            Assert.All(fill, t => Assert.Equal(10, Length(t), 6));
            Assert.All(fill, t => Assert.Equal(0, layer.Index % 2 == 0 ? t.Points[0].Y - t.Points[1].Y : t.Points[0].X - t.Points[1].X, 9));
            Assert.All(contour, t => Assert.Equal(HatchStyle.None, t.FillStyle));
            Assert.Equal(40, contour.Sum(Length), 6);
        }
    }

    /// <summary>
    /// Relief clears the stock between the model walls and the frame (2 mm margin) and outlines
    /// both; with the model's own outline as frame a box leaves nothing to clear.
    /// </summary>
    [Fact]
    public void ReliefClearsOnlyTheStockBetweenModelAndFrame()
    {
        var o = Options(); o.Relief = true; o.FrameShape = ReliefFrameShape.Rectangle;
        var layers = ReliefSlicer.Slice(Box(), o);

        Assert.Equal(5, layers.Count);
        foreach (var layer in layers)
        {
            var fill = layer.Tracks.Where(t => t.FillStyle == HatchStyle.ParallelNoConnect).ToList();
            Assert.NotEmpty(fill);
            Assert.All(fill, t => Assert.InRange(Math.Max(Math.Abs(t.Points[0].X + t.Points[^1].X), Math.Abs(t.Points[0].Y + t.Points[^1].Y)) / 2, 5, 7));
            Assert.Equal(56 + 40, layer.Tracks.Except(fill).Sum(Length), 6);
        }

        o.FrameShape = ReliefFrameShape.ModelOutline;
        Assert.Empty(ReliefSlicer.Slice(Box(), o));
    }

    /// <summary>
    /// A layer cap stretches the pitch so the stack still spans the model; the Z window is read
    /// in world millimetres, and the estimate used for the parameters counts the same layers.
    /// </summary>
    [Fact]
    public void LayerCapAndZWindowChooseTheLayersTheEstimateCounts()
    {
        var capped = Options(); capped.MaxLayers = 3;
        Assert.Equal([4.0, 2, 0], WorldZ(ReliefSlicer.Slice(Box(), capped)));

        var window = Options(); window.ZStartMm = 3.5; window.ZEndMm = 0.5;
        var layers = ReliefSlicer.Slice(Box(), window);
        Assert.Equal([3.0, 2, 1], WorldZ(layers));
        Assert.Equal(3, ReliefSlicer.EstimateLayerCount(Box(), window));
    }

    /// <summary>An empty mesh gives no layers; a cancelled run stops once enumeration starts.</summary>
    [Fact]
    public void EmptyMeshAndCancellation()
    {
        Assert.Empty(ReliefSlicer.Slice([], Options()));

        var lazy = ReliefSlicer.SliceLazy(Box(), Options(), new CancellationToken(true));
        Assert.ThrowsAny<OperationCanceledException>(() => lazy.First());
    }
}
