/*
 * Drives the calibration workflow through its baseline, range and XY stages, using a runner that
 * only counts trial runs. The tests check the XY correction, the rows of the next round, the saved
 * setup preferences and a JSON copy of the wizard state. MeasuredFirstRound gives each round test
 * the same starting point: a grid-method state whose XY rows hold scaled measurements. Corrections
 * are compared through the CorrectionSha256 of a built XY trial, so a test can tell whether the
 * correction changed without reading the table.
 */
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
    /// <summary>
    /// Completes at once and only counts calls, so a Runs value of zero shows that no trial was
    /// sent to the runner.
    /// </summary>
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
        // Stages are committed in the wizard's order, baseline then range, before XY rows can be
        // generated for the grid method.
        workflow.CommitStage(Mm3dWizardStage.Baseline, state);
        workflow.CommitStage(Mm3dWizardStage.Range, state);
        workflow.GenerateRows(Mm3dWizardStage.Xy, state);
        foreach (var row in state.GridRows)
        {
            // The scaling makes the error grow with distance from the centre: a row targeting (10,
            // 10) is measured at (10.1, 9.9), so the correction cannot equal the one built before
            // measuring.
            row.MeasuredX = row.TargetX * 1.01;
            row.MeasuredY = row.TargetY * 0.99;
        }
        return (workflow, state);
    }

    /// <summary>A lower K that the stored plane ring count no longer divides still saves the setup.</summary>
    [Fact]
    public void ASetupSavedWithALowerKFallsBackToOnePlaneRing()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            string lens = Path.Combine(CalibrationBenchTests.MeasuredSession().Export(root, "BenchLens"), "BenchLens.lens");
            var state = new Mm3dCalibrationWizardState { FieldMm = 100, K = 1, PlaneRingCount = 16, GridSize = 3, RingCount = 1, CalibrationSpanMm = 100 };
            Mm3dCalibrationSetupPreferences.Save(lens, state, Mm3dCalibrationTool.Xy, root);
            // The second save overwrites the first with K = 0.25 while PlaneRingCount is still 16;
            // the restore below is expected to return one plane ring.
            state.K = 0.25;
            Mm3dCalibrationSetupPreferences.Save(lens, state, Mm3dCalibrationTool.Xy, root);

            var restored = new Mm3dCalibrationWizardState { FieldMm = 100 };
            Assert.True(Mm3dCalibrationSetupPreferences.Restore(lens, restored, root));
            Assert.Equal((0.25, 1), (restored.K, restored.PlaneRingCount));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void CalculateOnlyComputesTheXyCorrectionWithoutATrialMark()
    {
        var runner = new CountingRunner();
        var (workflow, state) = MeasuredFirstRound(runner);
        // The correction hash of a trial built before the commit is the reference for detecting
        // that committing changed the correction.
        string original = workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256;

        workflow.CommitStage(Mm3dWizardStage.Xy, state);

        Assert.Contains(Mm3dWizardStage.Xy, state.CompletedStages);
        Assert.True(workflow.CanSaveCorrectionTable);
        Assert.NotEqual(original, workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256);
        // No runner call means the commit computed the correction without marking a trial.
        Assert.Equal(0, runner.Runs);
    }

    [Fact]
    public void TheRecheckStartsASecondRoundOnTheFirstRoundsCorrection()
    {
        var (workflow, state) = MeasuredFirstRound(new CountingRunner());
        workflow.CommitStage(Mm3dWizardStage.Xy, state);
        string firstRound = workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256;

        // Generating XY rows again after the commit opens the recheck round; the checks below
        // expect the stage reopened, fresh unmeasured rows and the first round's correction kept.
        workflow.GenerateRows(Mm3dWizardStage.Xy, state);

        Assert.DoesNotContain(Mm3dWizardStage.Xy, state.CompletedStages);
        Assert.NotEmpty(state.GridRows);
        Assert.All(state.GridRows, row => Assert.Null(row.MeasuredX));
        Assert.Equal(firstRound, workflow.BuildTrial(Mm3dWizardStage.Xy, state).CorrectionSha256);
    }

    /// <summary>Manual input turned photo-grid inversion off; a copy of the state keeps it off.</summary>
    [Fact]
    public void TheStateCopyKeepsPhotoGridInversionOff()
    {
        // The same source-generated type info is used to serialize and to deserialize, so the
        // round trip goes through the snapshot context's own contract.
        var info = Mm3dTrialSnapshotJsonContext.Default.Mm3dCalibrationWizardState;
        var copy = System.Text.Json.JsonSerializer.Deserialize(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Mm3dCalibrationWizardState { UsePhotoGridInverse = false }, info), info);

        Assert.False(copy!.UsePhotoGridInverse);
    }

}
