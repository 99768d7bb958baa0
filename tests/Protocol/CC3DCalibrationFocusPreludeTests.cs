/*
 * Checks how CC3DCalibrationFocusPrelude turns a focus change into list records: a long Z move
 * becomes timed jumps and then a rounded delay, a record cap is enforced, and an unchanged focus
 * gives no records.
 */
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class CC3DCalibrationFocusPreludeTests
{
    static readonly CC3DEncodedPosition Start = new(10, -5, 0);

    [Fact]
    public void FocusMoveSplitsIntoTimedJumpRecordsThenDelayTicks()
    {
        // 2048 S at 128 S/s = 16 s = 1 600 000 ticks: over the 1 048 575 per record, so two rows;
        // 125 us of settling rounds to 13 ticks.
        var plan = CC3DCalibrationFocusPrelude.Build(Start, 2048, 128, 125, firstNativeEvent: true, zeroJumpBypass: true);

        // The 1,600,000 ticks are halved into two jumps of 800,000 each, first to the midpoint Z
        // 1024 and then to 2048.
        Assert.Equal(
            [CC3DListProtocol.Jump3D(10, -5, 1024, 800_000, 8_000_000).Frame,
             CC3DListProtocol.Jump3D(10, -5, 2048, 800_000, 8_000_000).Frame,
             CC3DListProtocol.Delay(13).Frame],
            plan.Records.Select(r => r.Frame));
        // At 10 µs a tick, 16,000,000 µs of travel plus 13 ticks of delay gives 16,000,130.
        Assert.Equal(16_000_130, plan.DurationMicroseconds);
        Assert.True(plan.DelayWasQuantized);

        // Three records are needed, so a cap of two is refused.
        Assert.Throws<InvalidDataException>(() =>
            CC3DCalibrationFocusPrelude.Build(Start, 2048, 128, 125, true, true, maxRecordCount: 2));
        var same = CC3DCalibrationFocusPrelude.Build(Start, 2048, 128, 125, false, true, previousNativeFocusS: 2048);
        Assert.True(same.SameFocusBypassed);
        Assert.Empty(same.Records);
    }
}
