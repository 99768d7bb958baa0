using TELVIBEX.Interaction.Panels.Relief;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class ReliefProgressEstimatorTests
{
    /// <summary>
    /// Layer times are learned without the planned pause between layers, and the remaining time
    /// adds back the pauses still to come: two 10 s layers with a 2 s pause leave 2 × 10 s of
    /// engraving plus three pauses (the current one and one after each remaining layer).
    /// </summary>
    [Fact]
    public void Remaining_time_learns_layer_times_without_the_planned_pauses()
    {
        var estimator = new ReliefProgressEstimator();
        estimator.SetTotalLayers(4);
        estimator.ConfigurePlannedOverheads(2000, 0, 0, 0);
        estimator.Start(0);
        estimator.CompleteLayer(10, 0);
        estimator.CompleteLayer(22, 0);

        Assert.Equal(50, estimator.ProgressPercent, 6);
        Assert.Equal(26, estimator.EstimateRemainingSeconds()!.Value, 6);
    }

    /// <summary>
    /// Weighted by points, a job whose plan is not exact shows at most 99.5 % until every layer is
    /// done, and 100 % once it has finished.
    /// </summary>
    [Fact]
    public void Point_weighted_progress_stays_below_done_until_the_run_finishes()
    {
        var estimator = new ReliefProgressEstimator();
        estimator.SetTotalLayers(2);
        estimator.SetTotalPoints(100, pointWeightedProgress: true);
        estimator.Start(0);
        estimator.CompleteLayer(5, 100);

        Assert.Equal(99.5, estimator.ProgressPercent, 6);
        estimator.FinishSuccessfully();
        Assert.Equal(100, estimator.ProgressPercent, 6);
    }
}
