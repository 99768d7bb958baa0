using TELVIBEX.Core.Shapes;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class AutoTextTests
{
    /// <summary>A serial number holds for RepeatCount marks, advances by Step and loops back to StartValue past EndValue.</summary>
    [Fact]
    public void SerialAdvancesAfterItsRepeatsAndLoops()
    {
        var config = new AutoTextConfig
        {
            Kind = AutoTextKind.SerialNumber, Prefix = "SN", Digits = 4,
            StartValue = 7, CurrentValue = 7, EndValue = 9, Step = 2, RepeatCount = 2, AutoLoop = true,
        };
        var seen = new List<string>();
        for (int mark = 0; mark < 5; mark++)
        {
            seen.Add(AutoTextEngine.Evaluate(config));
            AutoTextEngine.Increment(config);
        }
        Assert.Equal(new[] { "SN0007", "SN0007", "SN0009", "SN0009", "SN0007" }, seen);
    }

    /// <summary>A keyboard auto text can't be prepared for marking without an operator prompt.</summary>
    [Fact]
    public void KeyboardTextWithoutAPromptIsRefused()
    {
        AutoTextEngine.UIProvider = null;
        var config = new AutoTextConfig { Kind = AutoTextKind.Keyboard };
        Assert.Throws<InvalidOperationException>(() => AutoTextEngine.PrepareForMarking(config));
    }

    /// <summary>The legacy lowercase year token prints two digits, the uppercase one four.</summary>
    [Fact]
    public void LegacyLowercaseYearTokenGivesTwoDigits()
    {
        Assert.Equal("yy-MM-dd", AutoTextEngine.NormalizeFormat("%y-%M-%D"));
        Assert.Equal("yyyy-MM-dd", AutoTextEngine.NormalizeFormat("%Y-%M-%D"));
    }
}
