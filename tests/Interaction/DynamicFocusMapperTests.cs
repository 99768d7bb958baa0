using TELVIBEX.Interaction.Tools.Laser;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class DynamicFocusMapperTests
{
    private static CalibrationProfile Profile(params (double Z, double E, bool Reference)[] points)
    {
        var profile = new CalibrationProfile { FieldSizeMm = 100 };
        foreach (var (z, e, reference) in points)
            profile.FocusParams.Points.Add(new FocusPoint { Z = z, E = e, IsReference = reference });
        profile.FocusParams.IsCalibrated = true;
        return profile;
    }

    /// <summary>
    /// A height between two calibrated samples maps linearly onto the focus signal, a height above
    /// the table is clamped to its end, and the focus command resolves back to the height.
    /// </summary>
    [Fact]
    public void Heights_map_piecewise_onto_focus_and_back()
    {
        var mapper = new DynamicFocusMapper(Profile((10, 1100, false), (0, 100, true), (4, 500, false)));

        Assert.Equal(DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear, mapper.HeightMappingKind);
        Assert.Equal(0, mapper.ReferenceZMm);
        var mid = mapper.MapHeight(7);
        Assert.Equal(800, mid.FocusDac);
        Assert.False(mid.HeightWasClamped);
        var above = mapper.MapHeight(12);
        Assert.Equal(1100, above.FocusDac);
        Assert.True(above.HeightWasClamped);

        Assert.True(mapper.TryResolvePreCorCommandHeight(800, out var height));
        Assert.Equal(7, height, 6);
        Assert.False(mapper.TryResolvePreCorCommandHeight(5000, out _));
    }

    /// <summary>
    /// Without a calibrated table the mapper reports no height calibration and a zero focus, and an
    /// explicit coordinate span smaller than the field is refused.
    /// </summary>
    [Fact]
    public void Uncalibrated_profile_gives_zero_focus_and_a_short_span_is_refused()
    {
        var profile = Profile((0, 100, true));
        var mapper = new DynamicFocusMapper(profile);

        Assert.False(mapper.HasHeightCalibration);
        Assert.Equal(0, mapper.MapHeight(3).FocusDac);
        Assert.Throws<System.ArgumentOutOfRangeException>(() => new DynamicFocusMapper(profile, coordinateSpanMm: 90));
    }
}
