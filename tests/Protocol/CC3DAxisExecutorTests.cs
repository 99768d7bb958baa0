/*
 * Checks the single-axis and XY-stage executors of the CC3D board. Moves taken under a motion
 * lease against CC3DStandInBoard stop at authentication, after only the firmware-info and
 * authentication queries have been sent. A lease without positioning rights opens no channel at
 * all. The static helpers enforce the travel limits, convert millimetres to pulses and order the
 * motion records. Each hardware test holds its lease inside a using block, so the launch gate is
 * free again for the next test.
 */
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

// Takes a lease from the program-wide launch gate, so it runs apart from the gate's own tests.
[Collection("Launch gate")]
public class CC3DAxisExecutorTests
{
    /// <summary>
    /// The first bytes, in order, of the only two frames a refused move may send.
    /// </summary>
    private static readonly byte[] AuthenticationOnly =
        [CC3DFirmwareUpdateProtocol.FirmwareInfoOpcode, CC3DFirmwareUpdateProtocol.AuthenticationOpcode];

    [Fact]
    public async Task SingleAxisMoveOnTheStandInBoardIsRefusedByAuthenticationWithNothingSent()
    {
        var board = new CC3DStandInBoard();
        using var axis = new CC3DSingleAxisExecutor(() => board);
        // The gate must grant the lease before the move starts, because the executor takes it as
        // the permission to move.
        Assert.True(LaserOperationLaunchGate.TryAcquire("z move", LaserOperationCapability.Motion, out var lease));
        using (lease)
        {
            var request = new CC3DSingleAxisRequest { DevicePath = CC3DStandInBoard.DevicePath, AxisIndex = 2, TargetMm = 5 };

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => axis.MoveToAsync(request, lease!, CancellationToken.None));
        }
        // Comparing only the first byte of each frame shows that no motion frame followed the
        // authentication query, and the board ran no record.
        Assert.Equal(AuthenticationOnly, board.ReceivedFrames.Select(frame => frame[0]));
        Assert.Equal(0, board.ExecutedRecords);
    }

    [Fact]
    public async Task StageMoveOnTheStandInBoardIsRefusedByAuthenticationWithNothingSent()
    {
        var board = new CC3DStandInBoard();
        using var stage = new CC3DXYStageExecutor(() => board);
        Assert.True(LaserOperationLaunchGate.TryAcquire("xy move", LaserOperationCapability.Motion, out var lease));
        using (lease)
        {
            var request = new CC3DXYStageRequest { DevicePath = CC3DStandInBoard.DevicePath, TargetXmm = 10, TargetYmm = -10 };

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => stage.MoveToAsync(request, lease!, CancellationToken.None));
        }
        Assert.Equal(AuthenticationOnly, board.ReceivedFrames.Select(frame => frame[0]));
        Assert.Equal(0, board.ExecutedRecords);
    }

    [Fact]
    public async Task AxisOperationWithALeaseThatHoldsNoPositioningOpensNoChannel()
    {
        var board = new CC3DStandInBoard();
        using var axis = new CC3DSingleAxisExecutor(() => board);
        // SafeOutputOnly does not cover positioning, so even a position read is refused before any
        // frame is written.
        Assert.True(LaserOperationLaunchGate.TryAcquire("io", LaserOperationCapability.SafeOutputOnly, out var lease));
        using (lease)
        {
            var request = new CC3DSingleAxisRequest { DevicePath = CC3DStandInBoard.DevicePath, AxisIndex = 2 };

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => axis.ReadPositionAsync(request, lease!, CancellationToken.None));
        }
        Assert.Empty(board.ReceivedFrames);
    }

    [Fact]
    public void ManualTargetOutsideTheTravelIsRefusedUnlessItMovesBackTowardIt()
    {
        var axis = new CC3DXYAxisSettings { MinimumMm = 0, MaximumMm = 500 };

        // A target equal to MaximumMm passes, so the upper limit is inclusive; 520 lies 20 mm past
        // it, and NaN fails every range check.
        CC3DXYStageExecutor.ValidateManualTarget(axis, 250, 500);
        Assert.Throws<ArgumentOutOfRangeException>(() => CC3DXYStageExecutor.ValidateManualTarget(axis, 250, 520));
        Assert.Throws<ArgumentOutOfRangeException>(() => CC3DXYStageExecutor.ValidateManualTarget(axis, 250, double.NaN));
        // From beyond the maximum, coming down is a recovery; going further out is not.
        CC3DXYStageExecutor.ValidateManualTarget(axis, 530, 510);
        Assert.Throws<ArgumentOutOfRangeException>(() => CC3DXYStageExecutor.ValidateManualTarget(axis, 530, 540));
        // A move that is not a recovery gets no such allowance.
        Assert.Throws<ArgumentOutOfRangeException>(() => CC3DXYStageExecutor.ValidateTarget(axis, 530, 510, allowRecovery: false));
        // Without soft limits any finite target passes.
        CC3DXYStageExecutor.ValidateManualTarget(new CC3DXYAxisSettings { SoftLimitsEnabled = false }, 0, 900);
    }

    [Fact]
    public void SingleAxisTargetIsConvertedToPulsesAndItsAxisMustBeNative()
    {
        var settings = new CC3DXYAxisSettings { PulsesPerMm = 2000, MinimumMm = -10, MaximumMm = 50 };

        // 12.5 mm at 2000 pulses per mm gives 25,000 pulses; axis 4 is refused as not native, and
        // 60 mm lies past the 50 mm maximum.
        Assert.Equal(25_000, new CC3DSingleAxisRequest { AxisIndex = 2, AxisSettings = settings, TargetMm = 12.5 }.TargetPulses(0));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new CC3DSingleAxisRequest { AxisIndex = 4, AxisSettings = settings, TargetMm = 1 }.TargetPulses(0));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new CC3DSingleAxisRequest { AxisIndex = 2, AxisSettings = settings, TargetMm = 60 }.TargetPulses(0));
    }

    [Fact]
    public void MotionRecordsMoveXBeforeYAndSkipAnAxisAlreadyOnTarget()
    {
        var request = new CC3DXYStageRequest();

        // Both axes start at 0, so both move and X's record comes first; byte 2 of each frame
        // holds the axis index.
        var both = CC3DXYStageExecutor.OrderedMotionRecords(request, new(0, 0), new(400, -800));
        // X already sits at 400, so only the Y record is produced.
        var onlyY = CC3DXYStageExecutor.OrderedMotionRecords(request, new(400, 0), new(400, -800));
        // With SingleAxisIndex set, only that axis moves, and a single record for axis 3 comes
        // back.
        var single = CC3DXYStageExecutor.OrderedMotionRecords(new CC3DXYStageRequest { SingleAxisIndex = 3 }, new(10, 10), new(3600, 3600));

        Assert.Equal([0, 1], both.Select(record => (int)record.Frame[2]));
        Assert.Equal("2F10000000000190" + "0000000000000000", Convert.ToHexString(both[0].Frame));
        Assert.Equal([1], onlyY.Select(record => (int)record.Frame[2]));
        Assert.Equal("2F10030000000E10" + "0000000000000000", Convert.ToHexString(Assert.Single(single).Frame));
        // When current and target match on both axes the list is empty, so nothing would be sent.
        Assert.Empty(CC3DXYStageExecutor.OrderedMotionRecords(request, new(5, 5), new(5, 5)));
    }
}
