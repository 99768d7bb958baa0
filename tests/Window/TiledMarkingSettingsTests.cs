using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Occt;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class TiledMarkingSettingsTests
{
    /// <summary>A 100 × 90 mm frame in 50 mm tiles: a 2 × 2 plan.</summary>
    private static TiledMarkingPlan Plan() => TiledMarkingPlanner.CreatePlan(
    [
        new TELVIBEXPenGroup
        {
            Tracks = [new LaserTrack { IsClosed = true, Points = [new Pnt(0, 0, 0), new Pnt(100, 0, 0), new Pnt(100, 90, 0), new Pnt(0, 0, 0)] }],
        },
    ], new TiledMarkingConfig { TileWidthMm = 50, TileHeightMm = 50 });

    /// <summary>
    /// A clone is a separate copy of the saved setup, down to the tile compensation and an axis's
    /// position calibration, and starts with the run fields empty: with them put back it names
    /// the same run, and an edit to the copy leaves the original as it was.
    /// </summary>
    [Fact]
    public void CloneIsASeparateCopyOfTheSavedSetupWithTheRunFieldsEmpty()
    {
        var compensation = TiledCompensationProfile.Create(Plan());
        compensation.Blocks[1].OffsetX = 0.3;
        var settings = new TiledMarkingSettings
        {
            GantryMovesHead = false,
            Split = new TiledMarkingConfig { TileWidthMm = 80, CompensationEnabled = true, Compensation = compensation },
            XAxis = new CC3DXYAxisSettings
            {
                PulsesPerMm = 800,
                PositionCalibration = new CC3DLinearPositionCalibration
                {
                    BasisPulsesPerMm = 800,
                    Samples = [new CC3DLinearCalibrationSample { CommandedDistanceMm = 50, MeasuredDistanceMm = 50.2 }],
                },
            },
            CapturedDatumDeviceId = "board-1",
            RuntimeSpeedPercent = 40,
        };

        var clone = settings.Clone();

        Assert.Null(clone.CapturedDatumDeviceId);
        Assert.Equal(100, clone.RuntimeSpeedPercent);
        clone.CapturedDatumDeviceId = "board-1";
        clone.RuntimeSpeedPercent = 40;
        Assert.Equal(TiledMarkingSettings.CreateRevisionKey(settings), TiledMarkingSettings.CreateRevisionKey(clone));
        clone.Split.Compensation!.Blocks[1].OffsetX = 0;
        Assert.Equal(0.3, settings.Split.Compensation.Blocks[1].OffsetX);
        Assert.NotEqual(TiledMarkingSettings.CreateRevisionKey(settings), TiledMarkingSettings.CreateRevisionKey(clone));
    }

    /// <summary>
    /// The checkpoint a run resumes from: a tile counts complete once, when its last step closes,
    /// marked or not, and a step closed twice counts once. Until then a tile the stage arrived at
    /// may have been marked (a resumed run warns of it); a tile still being moved to has not.
    /// </summary>
    [Fact]
    public void ATileIsCompleteWhenItsLastStepCloses_AndOnlyAnArrivedUnfinishedTileMayHaveMarked()
    {
        var plan = Plan();
        var (tile0, tile1) = (plan.Tiles[0], plan.Tiles[1]);
        var layers = new TiledLayerRunCheckpoint(plan);
        // Two layer runs on the first tile and one on the second, as a frozen run plan counts them.
        var (first, second, other) = (new TiledLayerRunCheckpoint.Step(tile0, 0), new TiledLayerRunCheckpoint.Step(tile0, 1),
            new TiledLayerRunCheckpoint.Step(tile1, 0));
        layers.RemainingByTile[tile0.Index] = 2;
        layers.RemainingByTile[tile1.Index] = 1;
        var checkpoint = new TiledMarkingRunCheckpoint();

        checkpoint.Moving(tile0);
        Assert.False(checkpoint.CurrentTileMayHaveMarked);
        checkpoint.Arrived(tile0);
        layers.FinishStep(first, checkpoint, marked: false);
        layers.FinishStep(first, checkpoint, marked: true);
        Assert.Equal(0, checkpoint.CompletedCount);
        Assert.False(layers.AnyOptical);
        Assert.True(checkpoint.CurrentTileMayHaveMarked);

        layers.FinishStep(second, checkpoint, marked: true);
        Assert.Equal((1, tile0.Index + 1), (checkpoint.CompletedCount, checkpoint.NextTile));
        Assert.False(checkpoint.CurrentTileMayHaveMarked);
        Assert.True(layers.AnyOptical);

        checkpoint.Moving(tile1);
        checkpoint.Arrived(tile1);
        layers.FinishStep(other, checkpoint, marked: false);
        Assert.Equal(2, checkpoint.CompletedCount);
        Assert.False(checkpoint.CurrentTileMayHaveMarked);
    }

    /// <summary>
    /// A run waiting after a reconnect continues only while a board is connected at its device
    /// path again (matched whatever the case), and then warns that the tile it had arrived at may
    /// already be marked. Once continued, the wait ends and the same continuation can't be taken
    /// again.
    /// </summary>
    [Fact]
    public async Task AReconnectWaitContinuesOnlyWhenTheBoardIsBackAtItsPath()
    {
        LaserBoardConnection? connected = null;
        var gate = new TiledReconnectResumeGate(path => path == connected?.DevicePath ? connected : null);
        var checkpoint = new TiledMarkingRunCheckpoint();
        checkpoint.Arrived(Plan().Tiles[2]);

        var wait = gate.WaitAsync("USB#CC3D-1", checkpoint, CancellationToken.None);

        Assert.True(gate.MatchesDevice("usb#cc3d-1"));
        Assert.False(gate.TryContinue());
        connected = new LaserBoardConnection(1, "USB#CC3D-1", new SOLROVIALaserHardwareService());
        Assert.Equal(TilingText.F("ReconnectAmbiguousPathOnly", 3), gate.StatusText);
        Assert.True(gate.TryContinue());
        await wait.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(gate.CanContinue);
        Assert.False(gate.TryContinue());
    }

    /// <summary>
    /// Encoder counts match within the tolerance; two counts at opposite ends of the range are far
    /// apart and never match.
    /// </summary>
    [Fact]
    public void EncoderCountsAtOppositeEndsOfTheRangeDoNotMatch()
    {
        Assert.True(TiledMarkingDatum.EncoderMatches(1000, 1003, 5));
        Assert.False(TiledMarkingDatum.EncoderMatches(int.MinValue, int.MaxValue, 5));
    }

    /// <summary>
    /// A second reconnect in the same run, after the first was continued, waits again: it does not
    /// end with the earlier continue, and it can be continued while the board is at its path.
    /// </summary>
    [Fact]
    public async Task AReconnectWaitAfterAnEarlierContinueWaitsAgain()
    {
        var connected = new LaserBoardConnection(1, "USB#CC3D-1", new SOLROVIALaserHardwareService());
        var gate = new TiledReconnectResumeGate(path => path == connected.DevicePath ? connected : null);
        var checkpoint = new TiledMarkingRunCheckpoint();
        var first = gate.WaitAsync("USB#CC3D-1", checkpoint, CancellationToken.None);
        Assert.True(gate.TryContinue());
        await first.WaitAsync(TimeSpan.FromSeconds(10));

        var second = gate.WaitAsync("USB#CC3D-1", checkpoint, CancellationToken.None);

        Assert.False(second.IsCompleted);
        Assert.True(gate.CanContinue);
        Assert.True(gate.TryContinue());
        await second.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
