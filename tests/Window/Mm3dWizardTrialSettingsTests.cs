/*
 * Checks how Mm3dCalibrationPenSnapshot copies a pen into trial settings for each laser type. It
 * also checks that the lens adjustment trial compiles from such a snapshot but refuses bare
 * settings. The second test exports a measured bench session as a lens package under a temporary
 * root and deletes that root afterwards.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Window.SystemParameters;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class Mm3dWizardTrialSettingsTests
{
    [Fact]
    public void TrialSettingsCopiedFromAPenSendThePulseWidthOnlyWhereTheLaserTakesIt()
    {
        var pen = new PenConfig { Index = 4, Power = 55, Frequency = 40, PulseWidth = 2, Cw = true, Passes = 3, CarvingsPasses = 2 };

        var uv = Mm3dCalibrationPenSnapshot.Create(pen, LaserPhysicalType.Uv, fiberPrrUs: 0.2);
        Assert.Equal(4, uv.CopiedPenNumber);
        // The expected repeat count of 6 comes from the pen's Passes 3 and CarvingsPasses 2.
        Assert.Equal(6, uv.RepeatCount);
        Assert.True(uv.ContinuousWave);
        Assert.False(uv.UsesPulseWidth(LaserPhysicalType.Uv));

        var fiber = Mm3dCalibrationPenSnapshot.Create(pen, LaserPhysicalType.Fiber, fiberPrrUs: 0.2);
        Assert.False(fiber.ContinuousWave);
        // The pulse width follows fiberPrrUs (0.2 µs, 200 ns), not the pen's PulseWidth of 2, and
        // the pen's Cw flag is not kept for the fiber laser.
        Assert.Equal(200, fiber.PulseWidthNs, 6);
        Assert.Equal(0.2, fiber.PulseWidthUs, 6);
        Assert.True(fiber.UsesPulseWidth(LaserPhysicalType.Fiber));
        Assert.False(fiber.UsesPulseWidth(LaserPhysicalType.Co2));

        // Without a pen the snapshot has no copied number and falls back to its initial power and
        // no laser-on delay.
        var noPen = Mm3dCalibrationPenSnapshot.Create(null, LaserPhysicalType.Co2, fiberPrrUs: 0.2);
        Assert.Null(noPen.CopiedPenNumber);
        Assert.Equal(Mm3dCalibrationPenSnapshot.InitialPowerPercent, noPen.PowerPercent);
        Assert.Null(noPen.LaserOnDelayUs);
    }

    /// <summary>The lens adjustment's trial takes the pen's snapshot: blank settings (no speeds) are refused.</summary>
    [Fact]
    public void ALensAdjustmentTrialCompilesWithThePensSettings()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var package = TELVIBEX.Window.Mm3dLensPackageService.Inspect(
                Path.Combine(CalibrationBenchTests.MeasuredSession().Export(root, "BenchLens"), "BenchLens.lens"));

            var pen = new PenConfig { Power = 40, Speed = 800, JumpSpeed = 3000, Frequency = 30 };
            var trial = Mm3dCalibrationPenSnapshot.Create(pen, LaserPhysicalType.Fiber, fiberPrrUs: 1);
            Assert.NotNull(Mm3dLensAdjustmentTrial.Compile(package, trial, preview: false));
            Assert.Throws<ArgumentException>(() => Mm3dLensAdjustmentTrial.Compile(package,
                new Mm3dWizardTrialSettings { LaserType = LaserPhysicalType.Fiber }, preview: false));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
