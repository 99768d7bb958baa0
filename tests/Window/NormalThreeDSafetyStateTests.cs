using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class NormalThreeDSafetyStateTests
{
    /// <summary>
    /// A live board whose laser is not ready refuses a mark. With laser-ready excused, as the
    /// normal-3D session opening takes the state, it passes, and an open door still refuses.
    /// </summary>
    [Fact]
    public void UnreadyLaserRefusesAMarkAndAnOpenDoorStillDoesWhenItIsExcused()
    {
        var unready = new NormalThreeDCc3dSafetyState(true, true, false, false, false, false);
        Assert.NotNull(unready.GetFailureReason(CC3DExecutionMode.Mark));

        var excused = unready with { IsLaserReadyInputOk = true, IsLaserReady = true };
        Assert.Null(excused.GetFailureReason(CC3DExecutionMode.Mark));
        Assert.NotNull((excused with { IsDoorOpen = true }).GetFailureReason(CC3DExecutionMode.Mark));
    }
}
