using System;
using System.Collections.Generic;
using TELVIBEX.Core.SurfaceMapping;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class CoatMeshMapTests
{
    private static CoatTriangle[] Quad(CoatPoint a, CoatPoint b, CoatPoint c, CoatPoint d) => [new(a, b, c), new(a, c, d)];

    /// <summary>
    /// A roof over x -10..10, y 0..10: eaves at z = base, ridge along x = 0 at base + 5 (slopes
    /// of 1 in 2). The floor, when asked for, lies at z = 0 and reaches beyond the eaves.
    /// </summary>
    private static List<CoatTriangle> Roof(double eave, bool floor = false)
    {
        double r = eave + 5;
        List<CoatTriangle> mesh = [.. Quad(new(-10, 0, eave), new(0, 0, r), new(0, 10, r), new(-10, 10, eave)),
            .. Quad(new(0, 0, r), new(10, 0, eave), new(10, 10, eave), new(0, 10, r))];
        if (floor) mesh.AddRange(Quad(new(-20, -10, 0), new(20, -10, 0), new(20, 20, 0), new(-20, 20, 0)));
        return mesh;
    }

    private static readonly double Slope = Math.Sqrt(1.25);

    /// <summary>
    /// A plan offset of (10, 5) from the anchor runs √125 mm on the surface as if the roof were
    /// unfolded: up the left slope to the ridge, the rest down the right one, Y ending 5 mm on.
    /// </summary>
    [Fact]
    public void PlanOffsetIsLaidOverTheRidgeWithItsLengthKept()
    {
        using var map = new CoatMeshMap(Roof(0), new CoatPoint(-8, 1));

        var mapped = map.Map(new CoatPoint(2, 6));

        double down = (10 - 8 * Slope) / Slope;
        var ridge = new CoatPoint(0, 1 + 4 * Slope, 5);
        Assert.Equal(Round(new CoatPoint(down, 6, 5 - down / 2)), Round(mapped.Point));
        Assert.Equal(Math.Sqrt(125), (ridge - new CoatPoint(-8, 1, 1)).Length + (mapped.Point - ridge).Length, 9);
        Assert.Equal(0, mapped.Layer);
    }

    /// <summary>
    /// Past the eave the walk drops onto the floor below and goes on there (Layer 1); with no
    /// floor the point lies off the model, reported as a boundary. An anchor beside the model is
    /// a boundary too; a nonfinite point is a plain failure.
    /// </summary>
    [Fact]
    public void OpenEdgeDropsToTheFaceBelowOrIsReportedAsBoundary()
    {
        double floorRun = 23 - 18 * Slope;
        using (var map = new CoatMeshMap(Roof(2, floor: true), new CoatPoint(-8, 5)))
        {
            var landed = map.Map(new CoatPoint(15, 5));
            Assert.Equal(1, landed.Layer);
            Assert.Equal(Round(new CoatPoint(10 + floorRun, 5, 0)), Round(landed.Point));
        }

        using (var map = new CoatMeshMap(Roof(2), new CoatPoint(-8, 5)))
        {
            Assert.True(Assert.Throws<CoatMapException>(() => map.Map(new CoatPoint(15, 5))).IsBoundary);
            Assert.True(Assert.Throws<CoatMapException>(() => map.Map(new CoatPoint(-8, 25))).IsBoundary);
            Assert.False(Assert.Throws<CoatMapException>(() => map.Map(new CoatPoint(double.NaN, 5))).IsBoundary);
        }

        Assert.True(Assert.Throws<CoatMapException>(() => new CoatMeshMap(Roof(0), new CoatPoint(30, 5))).IsBoundary);
    }

    private static CoatPoint Round(CoatPoint p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));
}
