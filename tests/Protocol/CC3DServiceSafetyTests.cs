/*
 * Checks SOLROVIALaserHardwareService over CC3DStandInBoard while no board is connected. The
 * tiled-input rule always blocks on stop and door inputs, and it requires laser-ready only when
 * marking. Execution summaries are dropped, and bound operations, explicit starts and lens
 * corrections are refused, all before the board is reached.
 */
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class CC3DServiceSafetyTests
{
    static SOLROVIALaserHardwareService Service() => new(() => new CC3DStandInBoard());

    [Fact]
    public void TiledInputRuleBlocksStopAndDoorAlwaysAndNeedsLaserReadyOnlyForMarking()
    {
        using var service = Service();
        service.StartPortMonitoring(new PortMonitorConfig
        {
            DoorInput = new PortMonitorPortConfig { PortIndex = 1 },
            LaserReadyInput = new PortMonitorPortConfig { PortIndex = 2 },
            StopIoHighMask = 0x0010,
        });

        // Ports 1 and 2 read here as bits 0x0002 and 0x0004; with 0x0004 set the laser is ready,
        // so marking may go on.
        Assert.True(service.IsTiledMotionInputSafe(0x0004, true));
        Assert.True(service.IsTiledMotionInputSafe(0x0000));
        // Marking with bit 0x0004 clear lacks laser-ready.
        Assert.False(service.IsTiledMotionInputSafe(0x0000, true));
        // 0x8004 holds the stop bit 0x8000, 0x0014 the stop mask 0x0010, and 0x0006 the door bit
        // 0x0002; each blocks whether or not marking.
        foreach (ushort blocked in new ushort[] { 0x8004, 0x0014, 0x0006 })
        {
            Assert.False(service.IsTiledMotionInputSafe(blocked));
            Assert.False(service.IsTiledMotionInputSafe(blocked, true));
        }
    }

    [Fact]
    public void ExecutionSummaryFromABoardThatIsNotConnectedIsDropped()
    {
        using var service = Service();
        service.ObserveExecutionSummary(CC3DStandInBoard.DevicePath, CC3DSummaryStatus.ProgramReady);
        Assert.False(service.CaptureConnectionReadiness().HasSummary);
    }

    [Fact]
    public void AnOperationBoundToAConnectionThatClosedAsksForAReconnect()
    {
        using var service = Service();
        var recovery = new CC3DStartRecovery();
        // The epoch captured from a service that was never connected does not count as a current
        // connection.
        recovery.BindConnection(service, service.CaptureConnectionEpoch().Generation);
        Assert.Throws<CC3DReconnectRequiredException>(recovery.EnsureConnectionCurrent);
    }

    [Fact]
    public async Task AnExplicitStartOnABoardThatIsNotConnectedIsRefusedBeforeTheBoardIsReached()
    {
        using var service = Service();
        // A memory stream is passed as the lease object.
        using var lease = new System.IO.MemoryStream();
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.PrepareExplicitStartAsync(CC3DStandInBoard.DevicePath, lease, _ => true, default));
        // The refusal comes from the connection check, before the board is opened.
        Assert.Contains("板卡连接已改变", failure.Message);
    }

    [Fact]
    public async Task AnOperationsLensCorrectionOnABoardThatIsNotConnectedIsRefusedBeforeTheBoardIsReached()
    {
        using var service = Service();
        using var lease = new System.IO.MemoryStream();
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ApplyLensCorrectionAsync(TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid.Identity, false, default,
                CC3DStandInBoard.DevicePath, true, lease, _ => true, CC3DStartRecovery.ForLease(lease, CC3DStandInBoard.DevicePath)));
        Assert.Contains("板卡连接已改变", failure.Message);
    }
}
