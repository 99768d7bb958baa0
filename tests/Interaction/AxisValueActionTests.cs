using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class AxisValueActionTests
{
    /// <summary>
    /// A radius is the distance from the axis to the line of sight, a height the place on the
    /// axis where the line of sight passes closest: seen along the axis only the distance counts,
    /// across it the crossing height, and skewed both.
    /// </summary>
    [Fact]
    public void ValueAndDistanceFollowTheLineOfSight()
    {
        var axis = new Ax1(new Pnt(1, 1, 2), Dir.DZ);

        AxisValueAction.Measure(axis, new Ax1(new Pnt(4, 5, 30), Dir.DZ.Reversed()), out double value, out double distance);
        Assert.Equal(0, value, 9);
        Assert.Equal(5, distance, 9);

        AxisValueAction.Measure(axis, new Ax1(new Pnt(-10, 1, 9), Dir.DX), out value, out distance);
        Assert.Equal(7, value, 9);
        Assert.Equal(0, distance, 9);

        AxisValueAction.Measure(axis, new Ax1(new Pnt(3, -8, -4), Dir.DY), out value, out distance);
        Assert.Equal(-6, value, 9);
        Assert.Equal(2, distance, 9);
    }
}
