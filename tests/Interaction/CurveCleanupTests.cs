using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using Xunit;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Tests.Interaction;

public class CurveCleanupTests
{
    private static CurvePath Path(bool closed, params (double X, double Y)[] points)
    {
        var path = new CurvePath { IsClosed = closed };
        for (int i = 0; i + 1 < points.Length; i++)
            path.Segments.Add(new LineSegment(new Pnt2d(points[i].X, points[i].Y), new Pnt2d(points[i + 1].X, points[i + 1].Y)));
        return path;
    }

    /// <summary>
    /// A line no longer than the threshold is removed and splits its path; a later line lying over
    /// an earlier one keeps only the part that is not covered.
    /// </summary>
    [Fact]
    public void ShortLinesAndOverlapsAreRemoved()
    {
        var first = Path(false, (0, 0), (10, 0), (10, 0.05), (10, 5));
        var second = Path(false, (6, 0), (14, 0));

        var result = CurveCleanup.Clean(new List<CurvePath> { first, second }, 0.1, overlaps: true);

        Assert.Equal(1, result.ShortSegments);
        Assert.Equal(1, result.Overlaps);
        Assert.True(result.Changed);
        Assert.Equal(3, result.Paths.Count);
        var kept = result.Paths[2].Segments.Single();
        Assert.Equal(10, kept.StartPoint.X, 9);
        Assert.Equal(14, kept.EndPoint.X, 9);
    }

    [Fact]
    public void NegativeThresholdIsRefused()
    {
        Assert.Throws<System.ArgumentOutOfRangeException>(() => CurveCleanup.Clean(new List<CurvePath>(), -1, false));
    }
}

[Collection(InteractiveContextCollection.Name)]
public class CurveCleanupCommandTests
{
    /// <summary>
    /// The overlap cleanup of a selected path curve drops a path repeated whole (a duplicate) and
    /// the covered part of another (an overlap), as one undo step.
    /// </summary>
    [Fact]
    public void OverlapCleanupCountsDuplicatesAndOverlapsInOneUndoStep()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var curve = new PathCurve();
        curve.SetCurvePaths(new List<CurvePath> { Line(0, 10), Line(0, 10), Line(6, 14) });
        var body = Body.Create(curve);
        model.Add(body, true);
        model.UndoHandler.Commit();
        context.WorkspaceController!.WithoutEditors().Selection.SelectEntity(body);

        Assert.Equal((0, 1, 1), ModelCommands.ApplyOverlapCleanup());
        Assert.Equal(2, curve.GetCurvePaths().Count);

        Assert.True(model.UndoHandler.Undo());
        Assert.Equal(3, curve.GetCurvePaths().Count);
    }

    private static CurvePath Line(double fromX, double toX)
    {
        var path = new CurvePath();
        path.Segments.Add(new LineSegment(new Pnt2d(fromX, 0), new Pnt2d(toX, 0)));
        return path;
    }
}
