using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Window.SystemParameters;
using Xunit;

namespace TELVIBEX.Tests.Window;

/// <summary>
/// The calibration wizard's XY rounds as its calculate-only and recheck commands drive the
/// calibration workflow: the first round's measurements give a correction with no trial mark,
/// and the recheck starts the next round on that correction.
/// </summary>
public class Mm3dCalibrationRoundTests
{
    private sealed class CountingRunner : IMm3dCalibrationTrialRunner
    {
        public int Runs;

        public Task RunAsync(CC3DProtocolTraceDocument trace, bool preview, bool explicitEmissionAuthorization,
            CancellationToken cancellationToken)
        {
            Runs++;
            return Task.CompletedTask;
        }

        public Task StopAsync() => Task.CompletedTask;
    }

    private static (Mm3dCalibrationWorkflow Workflow, Mm3dCalibrationWizardState State) MeasuredFirstRound(CountingRunner runner)
    {
        var workflow = new Mm3dCalibrationWorkflow("", runner);
        var state = workflow.CreateDefaultState();
        state.Method = Mm3dWizardMethod.Grid;
        workflow.CommitStage(Mm3dWizardStage.Baseline, state);
        workflow.CommitStage(Mm3dWizardStage.Range, state);
        workflow.GenerateRows(Mm3dWizardStage.Xy, state);
        foreach (var row in state.GridRows)
        {
            row.MeasuredX = row.TargetX * 1.01;
            row.MeasuredY = row.TargetY * 0.99;
        }
        return (workflow, state);
    }

    [Fact]
    public void CalculateOnlyComputesTheXyCorrectionWithoutATrialMark()
    {
        var runner = new CountingRunner();
        var (workflow, state) = MeasuredFirstRound(runner);
        string original = workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256;

        workflow.CommitStage(Mm3dWizardStage.Xy, state);

        Assert.Contains(Mm3dWizardStage.Xy, state.CompletedStages);
        Assert.True(workflow.CanSaveCorrectionTable);
        Assert.NotEqual(original, workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256);
        Assert.Equal(0, runner.Runs);
    }

    [Fact]
    public void TheRecheckStartsASecondRoundOnTheFirstRoundsCorrection()
    {
        var (workflow, state) = MeasuredFirstRound(new CountingRunner());
        workflow.CommitStage(Mm3dWizardStage.Xy, state);
        string firstRound = workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256;

        workflow.GenerateRows(Mm3dWizardStage.Xy, state);

        Assert.DoesNotContain(Mm3dWizardStage.Xy, state.CompletedStages);
        Assert.NotEmpty(state.GridRows);
        Assert.All(state.GridRows, row => Assert.Null(row.MeasuredX));
        Assert.Equal(firstRound, workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256);
    }
}
