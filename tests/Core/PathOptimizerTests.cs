using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class PathOptimizerTests
{
    private static readonly Dictionary<string, Func<List<LaserTrack>, Pnt, List<LaserTrack>>> Optimizers = new()
    {
        ["ACO"] = (tracks, start) => ACOPathOptimizer.Optimize(tracks, 300, start),
        ["ILS"] = (tracks, start) => ILSPathOptimizer.Optimize(tracks, 300, start),
        ["Tabu"] = (tracks, start) => TabuPathOptimizer.Optimize(tracks, 300, start),
        ["GA"] = (tracks, start) => GAPathOptimizer.Optimize(tracks, 300, start),
        ["SA"] = (tracks, start) => SAPathOptimizer.Optimize(tracks, 300, start),
        ["Hilbert"] = (tracks, start) => HilbertPathOptimizer.Optimize(tracks, start),
        ["NearestNeighbour"] = (tracks, start) => PathOptimizer.Optimize(tracks, start),
    };

    /// <summary>Jump length from the start point through the tracks in the order they are marked.</summary>
    private static double Travel(IEnumerable<LaserTrack> tracks, Pnt start)
    {
        double travel = 0;
        var at = start;
        foreach (var track in tracks)
        {
            travel += at.Distance(track.Points[0]);
            at = track.Points[^1];
        }
        return travel;
    }

    /// <summary>
    /// Eight 1 mm strokes 10 mm apart on one line, handed over shuffled: the best order marks them
    /// left to right, forwards, with 9 mm jumps (63 mm), and every stroke is marked once.
    /// </summary>
    [Theory]
    [InlineData("ACO")]
    [InlineData("ILS")]
    [InlineData("Tabu")]
    [InlineData("NearestNeighbour")]
    public void OptimizerFindsTheShortestTourOverTheSameTracks(string name)
    {
        var tracks = new[] { 70, 0, 50, 20, 60, 10, 40, 30 }
            .Select(x => new LaserTrack { Points = [new Pnt(x, 0, 0), new Pnt(x + 1, 0, 0)] })
            .ToList();
        var start = new Pnt(0, 0, 0);
        Assert.True(Travel(tracks, start) > 300);

        var result = Optimizers[name](tracks, start);

        Assert.Equal(63, Travel(result, start), 6);
        Assert.Equal(Enumerable.Range(0, 8).Select(i => i * 10.0),
            result.Select(t => Math.Min(t.Points[0].X, t.Points[^1].X)));
    }

    /// <summary>
    /// Five 10 mm squares 30 mm apart on one line, closed as the mark job closes them (first
    /// point repeated), handed over as E A C B D. A repeated loop leaves where it was entered, so
    /// the best tour enters A at (10,0) and each other square at its lower left corner: 10 mm,
    /// then 20 and three times 30. Scoring a loop's exit as the corner before its entry costs
    /// 4.142 mm more.
    /// </summary>
    [Theory]
    [InlineData("ACO")]
    [InlineData("ILS")]
    [InlineData("Tabu")]
    [InlineData("GA")]
    [InlineData("SA")]
    [InlineData("Hilbert")]
    public void OptimizerReentersRepeatedLoopsWhereTheyLeaveBest(string name)
    {
        var loops = new[] { 120, 0, 60, 30, 90 }
            .Select(x => new LaserTrack
            {
                IsClosed = true,
                Points = [new Pnt(x, 0, 0), new Pnt(x + 10, 0, 0), new Pnt(x + 10, 10, 0), new Pnt(x, 10, 0), new Pnt(x, 0, 0)],
            })
            .ToList();
        var start = new Pnt(0, 0, 0);

        var result = Optimizers[name](loops, start);

        Assert.Equal(120, Travel(result, start), 6);
        Assert.Equal([0.0, 30, 60, 90, 120], result.Select(t => t.Points.Min(p => p.X)));
    }

    /// <summary>
    /// Three 1 mm strokes 10 mm apart and a track without points: the Hilbert order marks the
    /// strokes left to right with 9 mm jumps and hands every track back, the empty one last.
    /// </summary>
    [Fact]
    public void HilbertKeepsATrackWithoutPoints()
    {
        var empty = new LaserTrack { Points = [] };
        var strokes = new[] { 20, 0, 10 }
            .Select(x => new LaserTrack { Points = [new Pnt(x, 0, 0), new Pnt(x + 1, 0, 0)] })
            .ToList();
        var start = new Pnt(0, 0, 0);

        var result = HilbertPathOptimizer.Optimize([strokes[0], empty, strokes[1], strokes[2]], start);

        Assert.Equal([strokes[1], strokes[2], strokes[0], empty], result);
        Assert.Equal(18, Travel(result.Take(3), start), 6);
    }
}
