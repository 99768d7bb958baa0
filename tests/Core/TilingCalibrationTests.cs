using System;
using TELVIBEX.Core.Tiling;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class TilingCalibrationTests
{
    // Forward, back, back, forward strokes of 2 mm at 400 pulses/mm: X pulses 0, 800, 0, -800, 0.
    private static EncoderCalibrationReading[] Strokes(int start, int countsPerStroke) =>
    [
        new(0, 0, start, 7),
        new(800, 0, unchecked(start + countsPerStroke), 7),
        new(0, 0, start, 8),
        new(-800, 0, unchecked(start - countsPerStroke), 7),
        new(0, 0, start, 7),
    ];

    /// <summary>An encoder counting against the pulses at 1000 counts/mm, across the 32-bit wrap.</summary>
    [Fact]
    public void XEncoderScaleIsMeasuredFromFourStrokes()
    {
        var proposal = XEncoderScaleCalibration.Evaluate(Strokes(int.MaxValue - 500, -2000));
        Assert.Equal(1000, proposal.CountsPerMm, 9);
        Assert.True(proposal.Reverse);
        Assert.Equal(2, proposal.ToleranceCounts);
    }

    [Fact]
    public void XEncoderScaleRefusesAnEncoderThatDoesNotReturnToStart()
    {
        var readings = Strokes(0, 2000);
        readings[2] = readings[2] with { XEncoderCounts = 40 };
        Assert.Throws<InvalidOperationException>(() => XEncoderScaleCalibration.Evaluate(readings));
    }
}
