using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class ExtensionAxisSetupTests
{
    private static readonly ExtensionAxisConfig Rotary = new()
    {
        IsRotaryAxis = true, PulsesPerRevolution = 10000, LengthPerRevolution = 5, ReductionRatio = 3,
        WorkDiameter = 50, MinCoord = -360, MaxCoord = 360, MinSpeed = 100, StartSpeed = 100, RunSpeed = 1000,
        MaxSpeed = 10000, HomeSpeed = 500, HomeTimeout = 30000, AccelTime = 0.1f, DecelTime = 0.1f
    };

    /// <summary>
    /// The setup dialog saves only what this rule accepts: with the rotary part shown, a positive
    /// focus and a settle time of zero or more pass, a zero or unreadable focus or a negative
    /// settle time is refused; without the rotary part they are not asked for.
    /// </summary>
    [Fact]
    public void CommitAcceptsValidRotaryValuesAndRefusesInvalidOnes()
    {
        Assert.Empty(ExtensionAxisSetupViewModel.Validate(Rotary, true, 100, 0));

        Assert.NotEmpty(ExtensionAxisSetupViewModel.Validate(Rotary, true, 0, 0));
        Assert.NotEmpty(ExtensionAxisSetupViewModel.Validate(Rotary, true, double.NaN, 0));
        Assert.NotEmpty(ExtensionAxisSetupViewModel.Validate(Rotary, true, 100, -1));
        Assert.Empty(ExtensionAxisSetupViewModel.Validate(Rotary, false, 0, -1));
    }

    /// <summary>
    /// The pulse setup turns the wanted pulses per load revolution (or per degree) into the scale
    /// over pulses × ratio; a linear axis ignores the ratio, and no pulses give no scale.
    /// </summary>
    [Fact]
    public void PulseSetupScaleComesFromPulsesAndRatio()
    {
        Assert.Equal(1.02, ExtensionAxisSetupViewModel.PulseSetupScale(30600, 0, 10000, 3, rotary: true), 9);
        Assert.Equal(1.02, ExtensionAxisSetupViewModel.PulseSetupScale(85, 1, 10000, 3, rotary: true), 9);
        Assert.Equal(3.06, ExtensionAxisSetupViewModel.PulseSetupScale(30600, 0, 10000, 3, rotary: false), 9);
        Assert.True(double.IsNaN(ExtensionAxisSetupViewModel.PulseSetupScale(30600, 0, 0, 3, rotary: true)));
        Assert.True(double.IsNaN(ExtensionAxisSetupViewModel.PulseSetupScale(-1, 0, 10000, 3, rotary: true)));
    }

    /// <summary>
    /// The project-mark panel's total Z range follows the layer count and step: a view that reads
    /// it when told it changed sees the new range (3 layers 0.5 mm apart span 1 mm).
    /// </summary>
    [Fact]
    public void ProjectMarkTotalZRangeIsNewWhenItsChangeIsRaised()
    {
        var config = new ExtensionAxisConfig();
        var panel = new ProjectMarkPanelViewModel(config, new ExtensionAxisSimulationMotionCard(config));
        var shown = new List<double>();
        panel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProjectMarkPanelViewModel.TotalZRange)) shown.Add(panel.TotalZRange);
        };

        panel.LayerStep = 0.5;
        panel.LayerCount = 3;
        Assert.Equal(1.0, shown[^1], 9);
        panel.LayerStep = 1.0;
        Assert.Equal(2.0, shown[^1], 9);
    }
}
