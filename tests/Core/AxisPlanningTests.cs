/*
 * Tests rotary-follow planning and rotary encoder calibration. A plan is built from the cylinder
 * diameter, the speed and the artwork width, then previewed partway through its sweep, and
 * unreachable settings are rejected with a validation code. The calibration derives a rotary scale
 * from commanded pulses and measured encoder counts, including counts that wrap past the int
 * range.
 */
using System;
using TELVIBEX.Core.ExtensionAxis;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class AxisPlanningTests
{
    /// <summary>Half the circumference of a 40 mm cylinder at 6 rpm sweeps 180° in 5 s.</summary>
    [Fact]
    public void RotaryFollowPlanSweepsTheArtworkAroundTheCylinder()
    {
        var settings = new RotaryFollowSettings { DiameterMm = 40, SpeedRpm = 6, StartAngleDegrees = 300, Clockwise = true };
        // The artwork width π·20 is half of the 40 mm circumference π·40, so the sweep is 180°; 6
        // rpm is 36°/s, so 180 / 36 = 5 s.
        Assert.True(RotaryFollowPlanner.TryCreate(settings, Math.PI * 20, 10, out var plan, out var validation));
        Assert.Equal(RotaryFollowValidation.None, validation);
        Assert.Equal(180, plan!.SweepDegrees, 9);
        Assert.Equal(5, plan.DurationSeconds, 9);

        var half = plan.PreviewAt(0.5);
        // Halfway through the sweep the unwrapped angle is 300 + 0.5·180 = 390, which wraps to 30
        // once reduced into one turn.
        Assert.Equal(390, half.UnwrappedAngleDegrees, 9);
        Assert.Equal(30, half.AngleDegrees, 9);
        Assert.Equal(2.5, half.ElapsedSeconds, 9);
    }

    /// <summary>
    /// Each row breaks one limit: 121 rpm is refused by speed, a zero diameter by diameter, and 40
    /// mm of artwork exceeds the π·10 ≈ 31.4 mm circumference of a 10 mm cylinder.
    /// </summary>
    [Theory]
    [InlineData(40, 121, 10, RotaryFollowValidation.SpeedRpm)]
    [InlineData(0, 6, 10, RotaryFollowValidation.DiameterMm)]
    [InlineData(10, 6, 40, RotaryFollowValidation.ArtworkExceedsCircumference)]
    public void RotaryFollowPlanRejectsUnreachableSettings(double diameter, double rpm, double width, RotaryFollowValidation expected)
    {
        var settings = new RotaryFollowSettings { DiameterMm = diameter, SpeedRpm = rpm };
        Assert.False(RotaryFollowPlanner.TryCreate(settings, width, 5, out var plan, out var validation));
        Assert.Null(plan);
        Assert.Equal(expected, validation);
    }

    private static ExtensionAxisConfig EncoderOnLoad() => new()
    {
        RotaryEncoderChannel = 0,
        RotaryEncoderCountsPerRevolution = 4096,
        RotaryEncoderOnLoad = true,
    };

    /// <summary>10000 pulses that turn the load 2000 of 4096 counts: 20480 pulses per load turn, scale 1.024.</summary>
    [Fact]
    public void RotaryEncoderCalibrationSuggestsTheScale()
    {
        // The encoder wraps from int.MaxValue - 1000 through int.MinValue to int.MinValue + 999,
        // which is 1000 + 1 + 999 = 2000 counts, not a huge negative jump.
        var result = RotaryEncoderCalibration.Evaluate(10000, int.MaxValue - 1000, int.MinValue + 999, EncoderOnLoad(), 5000, 4, 1);
        Assert.Equal(2000, result.PhysicalEncoderDeltaCounts);
        Assert.Equal(20480, result.EffectiveLoadPulsesPerRevolution, 6);
        Assert.Equal(1.024, result.SuggestedRotaryScale, 9);
        Assert.Equal(2000 / 4096.0 * 360, result.MeasuredAngleDegrees, 9);
    }

    [Fact]
    public void RotaryEncoderCalibrationRefusesAnEncoderTurningTheOtherWay()
    {
        // The pulses are positive but the encoder falls from 5000 to 3000, so the load turned
        // against the command.
        Assert.Throws<InvalidOperationException>(() =>
            RotaryEncoderCalibration.Evaluate(10000, 5000, 3000, EncoderOnLoad(), 5000, 4, 1));
    }
}
