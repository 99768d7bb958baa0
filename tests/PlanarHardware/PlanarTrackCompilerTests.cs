/*
 * Checks that the planar track compiler turns a job into pen groups, outline tracks, path length
 * and counts, and that it enforces its point limit. Square builds a job whose first profile runs a
 * closed 4-point polyline a given number of times. One test checks a compiled square, the other a
 * compile that fails.
 */
using SOLROVIA.PlanarMarking.Hardware;
using SOLROVIA.PlanarMarking.Sdk;
using Xunit;

namespace TELVIBEX.Tests.PlanarHardware;

public class PlanarTrackCompilerTests
{
    private static PlanarJob Square(double side, int passes)
    {
        var job = new PlanarJob();
        // The pass count is set on profile 0, which the entity uses here.
        job.Profiles[0].PassCount = passes;
        job.Entities.Add(new PolylineEntity
        {
            Points = [new Point2D(0, 0), new Point2D(side, 0), new Point2D(side, side), new Point2D(0, side)],
            Closed = true,
        });
        return job;
    }

    [Fact]
    public void ClosedSquare_CompilesToOnePenGroupWithAClosedTrackAndAnOutline()
    {
        // A 10 mm square run twice.
        var compiled = new PlanarTrackCompiler().Compile(Square(10, 2));

        var group = Assert.Single(compiled.PenGroups);
        Assert.Equal("default", group.Label);
        var track = Assert.Single(group.Tracks);
        Assert.True(track.IsClosed);
        Assert.Equal(2, track.Passes);
        // The closed contour repeats its start point at the end.
        Assert.Equal(5, track.Points.Count);
        Assert.Equal(track.Points[0].X, track.Points[^1].X);
        Assert.Equal(10d, track.Points[1].X, 9);
        // The overlay copy runs once; the path length counts both passes of the 40 mm outline.
        Assert.Equal(1, Assert.Single(compiled.OutlineTracks).Passes);
        Assert.Equal(80d, compiled.EffectivePathLengthMm, 6);
        // The total is 1 while an outline track also exists, so outline tracks are not counted in
        // this total.
        Assert.Equal(1, compiled.TotalTrackCount);
    }

    [Fact]
    public void JobOverThePointLimit_IsRejectedWithTheBudgetCode()
    {
        // `with` copies the production limits and lowers only the point limit; the square's 4
        // points are already over it.
        var compiler = new PlanarTrackCompiler(PlanarCompilerLimits.ProductionDefault with { MaximumPoints = 3 });

        var error = Assert.Throws<PlanarCompilationException>(() => compiler.Compile(Square(10, 1)));

        // The failure is identified by the exception's code, not by its message.
        Assert.Equal("SOURCE_POINT_BUDGET_EXCEEDED", error.Code);
    }
}
