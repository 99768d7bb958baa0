using TELVIBEX.Interaction.Dialogs;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class Mm3dRotaryPulseImportTests
{
    /// <summary>
    /// The extension-axis setup imports pulses per degree from an MM3D config.ini as pulses per
    /// revolution; two keys that disagree, or a file with neither, are refused with a warning.
    /// </summary>
    [Fact]
    public void PulsesPerDegreeBecomePerRevolutionAndDisagreementIsRefused()
    {
        Assert.True(Mm3dRotaryPulseSettings.TryParse("[ROTARY]\nPulsesPerDegree=85\nScale=1.3\n", out var settings, out _));
        Assert.Equal(30600, settings.PulsesPerWorkpieceRevolution, 6);

        Assert.False(Mm3dRotaryPulseSettings.TryParse("PulsesPerDegree=85\nPulsesPerRevolution=10000", out _, out var warning));
        Assert.NotEmpty(warning);
        Assert.False(Mm3dRotaryPulseSettings.TryParse("; nothing\n", out _, out _));
    }
}
