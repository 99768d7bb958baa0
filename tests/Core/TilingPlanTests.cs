using System;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class TilingPlanTests
{
    /// <summary>The closed outline of a 100 × 90 mm frame, as one pen group.</summary>
    private static TELVIBEXPenGroup[] Frame() =>
    [
        new TELVIBEXPenGroup
        {
            Tracks = [new LaserTrack
            {
                IsClosed = true,
                Points = [new Pnt(0, 0, 0), new Pnt(100, 0, 0), new Pnt(100, 90, 0), new Pnt(0, 90, 0), new Pnt(0, 0, 0)],
            }],
        },
    ];

    private static readonly TiledMarkingConfig Fields = new() { TileWidthMm = 50, TileHeightMm = 50 };

    /// <summary>
    /// 50 mm fields over the frame: 2 × 2 tiles visited as a snake, each tile's share in its own
    /// field coordinates, and the shares add up to the outline once (380 mm), no gap, no overlap.
    /// </summary>
    [Fact]
    public void FrameIsSplitIntoSnakeOrderedTilesThatShareItsOutline()
    {
        var plan = TiledMarkingPlanner.CreatePlan(Frame(), Fields);

        Assert.Equal((2, 2), (plan.Columns, plan.Rows));
        Assert.Equal(new[] { (0, 0), (1, 0), (1, 1), (0, 1) }, plan.Tiles.Select(t => (t.Column, t.Row)));
        var fragments = plan.Tiles.SelectMany(tile => plan.GetTileGroups(tile)).SelectMany(g => g.Tracks).ToList();
        Assert.All(fragments, f => Assert.All(f.Points, p => Assert.True(Math.Abs(p.X) <= 25 + 1e-6 && Math.Abs(p.Y) <= 25 + 1e-6)));
        double length = fragments.Sum(f => f.Points.Zip(f.Points.Skip(1), (a, b) => a.Distance(b)).Sum());
        Assert.Equal(380, length, 6);
    }

    /// <summary>Artwork reaching past the declared workpiece is refused before anything is planned.</summary>
    [Fact]
    public void ArtworkOutsideTheWorkpieceIsRefused()
    {
        var error = Assert.Throws<ArgumentException>(() => TiledMarkingPlanner.CreateWorkpiecePlan(Frame(), 80, 90, Fields));
        Assert.True(error.Data.Contains("Tiling.ArtworkBounds"));
    }
}
