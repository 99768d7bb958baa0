using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Occt;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class TiledMarkingAreaOverflowTests
{
    /// <summary>
    /// A 100 × 90 mm frame against a device area that stops 4.00004 mm short on the right and
    /// 0.0000005 mm short at the top: the right side is reported rounded to 1 µm, the top's
    /// sub-nanometre gap is not, and inside the area nothing is outside.
    /// </summary>
    [Fact]
    public void ArtworkPastTheDeviceAreaIsReportedPerSide()
    {
        TELVIBEXPenGroup[] frame =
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
        var plan = TiledMarkingPlanner.CreatePlan(frame, new TiledMarkingConfig { TileWidthMm = 50, TileHeightMm = 50 });

        var overflow = TiledMarkingAreaOverflow.Create(plan, new TiledMarkingBounds(-5, -5, 95.99996, 89.9999995));
        Assert.True(overflow.IsOutside);
        Assert.Equal((0, 4, 0, 0), (overflow.Left, overflow.Right, overflow.Top, overflow.Bottom));

        Assert.False(TiledMarkingAreaOverflow.Create(plan, new TiledMarkingBounds(-5, -5, 105, 95)).IsOutside);
        Assert.False(TiledMarkingAreaOverflow.Create(plan, null).IsOutside);
    }
}
