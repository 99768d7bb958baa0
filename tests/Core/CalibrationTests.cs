using System;
using System.IO;
using System.Linq;
using TELVIBEX.Core.Laser.Calibration;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class CalibrationTests
{
    private static Mm3dCalibrationDomain Domain() => new(100, 0.5, 100);

    /// <summary>A measured 5×5 grid with scale and bow: the polynomial grid maps and inverts back.</summary>
    [Fact]
    public void PolynomialGridInvertsAMeasuredDistortion()
    {
        var domain = Domain();
        var measured = domain.CreateGridTargets(5)
            .Select(t => new Mm3dGridCalibrationSample(t.Index,
                t.MeasuredXmm * 1.02 + 0.0004 * t.MeasuredYmm * t.MeasuredYmm,
                t.MeasuredYmm * 0.99 - 0.0003 * t.MeasuredXmm * t.MeasuredXmm))
            .ToArray();
        var grid = new Mm3dPolynomialGrid(domain, 5, measured);
        Assert.False(grid.IsIdentity);

        var mapped = grid.Map(12.5, -30);
        var back = grid.Inverse(mapped.X, mapped.Y);
        Assert.Equal(12.5, back.X, 4);
        Assert.Equal(-30, back.Y, 4);
    }

    /// <summary>A target beyond the measured grid is found by extrapolating the end segments.</summary>
    [Fact]
    public void PolynomialGridInvertsBeyondTheMeasuredEdge()
    {
        var domain = Domain();
        var measured = domain.CreateGridTargets(3)
            .Select(t => new Mm3dGridCalibrationSample(t.Index, t.MeasuredXmm * 0.98, t.MeasuredYmm * 0.98))
            .ToArray();
        var grid = new Mm3dPolynomialGrid(domain, 3, measured);

        var back = grid.Inverse(49.5, 0);
        Assert.Equal(49.5 / 0.98, back.X, 4);
        Assert.Equal(0, back.Y, 4);
    }

    [Fact]
    public void PolynomialGridRejectsARepeatedPointIndex()
    {
        var domain = Domain();
        var targets = domain.CreateGridTargets(3).ToArray();
        targets[4] = targets[3];
        Assert.Throws<InvalidDataException>(() => new Mm3dPolynomialGrid(domain, 3, targets));
    }

    /// <summary>A focus surface that is exactly quadratic is fitted without residual and passes the holdout check.</summary>
    [Fact]
    public void SparseFocusFitRecoversAQuadraticSurface()
    {
        static double Focus(double x, double y) => 100 + 0.5 * x - 0.2 * y + 0.01 * x * x + 0.003 * x * y;
        var positions = Mm3dSparseFocusFit.Positions(100);
        var training = positions.Take(9).Select(p => new Mm3dSpatialFocusSample(p.Id, p.Xmm, p.Ymm, Focus(p.Xmm, p.Ymm))).ToArray();
        var holdout = positions.Skip(9).Select(p => new Mm3dSpatialFocusSample(p.Id, p.Xmm, p.Ymm, Focus(p.Xmm, p.Ymm))).ToArray();

        var fit = new Mm3dSparseFocusFit(100, training);
        Assert.True(fit.MaxTrainingResidualS < 1e-6);
        Assert.Equal(Focus(10, 20), fit.Evaluate(10, 20), 6);
        Assert.True(fit.Validate(holdout, 1) < 1e-6);
        Assert.Throws<InvalidDataException>(() => fit.Evaluate(60, 0));
    }

    [Fact]
    public void SparseFocusFitRejectsSamplesOffTheLayout()
    {
        var positions = Mm3dSparseFocusFit.Positions(100);
        // Right positions but the wrong ids: the samples do not match the fixed layout.
        var shuffled = positions.Take(9).Select((p, i) => new Mm3dSpatialFocusSample((i + 1) % 9, p.Xmm, p.Ymm, 0)).ToArray();
        Assert.Throws<InvalidDataException>(() => new Mm3dSparseFocusFit(100, shuffled));
    }
    /// <summary>Centre, two rings and the corner confirmed: focus between rings is interpolated linearly.</summary>
    [Fact]
    public void PlanarFocusSessionInterpolatesBetweenConfirmedRings()
    {
        var session = Mm3dPlanarFocusSession.Create(100, 100, 2);
        Assert.Equal(Mm3dPlanarFocusSampleKind.Corner, session.Samples[3].Kind);
        double[] focus = { 100, 120, 160, 200 };
        for (int i = 0; i < focus.Length; i++)
        {
            session.SetFocusS(i, focus[i]);
            session.ConfirmSample(i);
        }
        // Rings sit at grid radius 0, 16 and 32; radius 24 lies halfway between 120 and 160.
        Assert.Equal(140, session.InterpolateFocusS(24), 9);
    }

    [Fact]
    public void PlanarFocusSessionRequiresTheCentreFirst()
    {
        var session = Mm3dPlanarFocusSession.Create(100, 100, 2);
        session.SetFocusS(1, 120);
        Assert.Throws<InvalidOperationException>(() => session.ConfirmSample(1));
    }
    /// <summary>A text correction file whose header comment is written in Chinese is still read as text.</summary>
    [Fact]
    public void CorrectionFileParserReadsUtf8TextWithChineseComments()
    {
        var path = Path.Combine(Path.GetTempPath(), $"correction-{Guid.NewGuid():N}.txt");
        try
        {
            File.WriteAllText(path,
                "# 振镜校正文件，请勿手工修改\n" +
                "XA = -20000, 0, 20000\nXR = -0.002, 0, 0.002\n" +
                "YA = -20000, 0, 20000\nYR = 0.001, 0, -0.001\n");
            Assert.True(CorrectionFileParser.TryParse(path, out var xa, out var xr, out var ya, out var yr, out var errors),
                string.Join("; ", errors));
            Assert.Equal(new[] { -20000d, 0, 20000 }, xa);
            Assert.Equal(new[] { 0.001, 0, -0.001 }, yr);
        }
        finally { File.Delete(path); }
    }

    /// <summary>Past the corner sample, negative focus values keep their linear trend instead of stopping at zero.</summary>
    [Fact]
    public void PlanarFocusSessionExtrapolatesNegativeFocusPastTheCorner()
    {
        // K = 0.5: centre at grid radius 0, one ring at 16 and the corner at √2·16.
        var session = Mm3dPlanarFocusSession.Create(100, 100, 1, 0.5);
        double[] focus = { 0, -20, -40 };
        for (int i = 0; i < focus.Length; i++)
        {
            session.SetFocusS(i, focus[i]);
            session.ConfirmSample(i);
        }
        double corner = Math.Sqrt(2.0) * 16;
        Assert.Equal(-20 - 20 * (32 - 16) / (corner - 16), session.InterpolateFocusS(32), 9);
    }

    /// <summary>A last segment whose carried remainder completes a step exactly places that sample on the end vertex.</summary>
    [Fact]
    public void SpraySamplerPlacesTheCarriedStepOnTheEndVertex()
    {
        var points = new[] { new Mm3dNativeSprayPoint(0, 0), new Mm3dNativeSprayPoint(2.5, 0), new Mm3dNativeSprayPoint(3, 0) };
        var samples = Mm3dNativeSpraySampler.SampleCurve(points, 1, 100);
        Assert.Equal(new[] { 0d, 1, 2, 3 }, samples.Select(s => s.Position.X).ToArray());
    }
}
