/*
 * Tests the calibration bench session: writing and resuming checkpoints, the range step that
 * adjusts K and the span, and lens export. ConfiguredFlow gives a flow configured for the
 * four-lengths method. MeasuredSession takes that session through board binding, a completed
 * measure plan and Compute, leaving a candidate ready to export.
 */
using SOLROVIA.CalibrationBench;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class CalibrationBenchTests
{
    private static BenchWizardFlow ConfiguredFlow()
    {
        var flow = new BenchWizardFlow();
        flow.Configure(true, null, "BenchLens", new BenchGeometry(100, 105, 1, 5, 100), BenchMethod.FourLengths, false);
        return flow;
    }

    /// <summary>A configured session bound to a board, measured and computed: ready to export.</summary>
    internal static BenchSession MeasuredSession()
    {
        var session = ConfiguredFlow().Session;
        session.BindBoard("BOARD-1");
        session.MarkCompleted(session.BuildPlan(BenchPattern.Measure, 0, 200));
        // Four lengths are passed, one for each measurement the FourLengths method takes.
        session.Compute([50.2, 49.9, 50.1, 49.8]);
        return session;
    }

    /// <summary>
    /// A fixed UI snapshot for the named lens, saved in the checkpoint alongside the session and
    /// flow state.
    /// </summary>
    private static BenchUiState Ui() => new(new Dictionary<string, string> { ["name"] = "BenchLens" }, true, false, false, null,
        BenchMethod.FourLengths, 5, 2, false, false, -1, [], [], [-1, -1, -1, -1], new bool[4], [], [], 0);

    [Fact]
    public void ACheckpointResumesTheSessionAndAChangedFileIsRefused()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var flow = ConfiguredFlow();
            flow.Session.BindBoard("BOARD-1");
            string path = BenchCheckpoint.PathFor(flow.Session.Id, root);
            BenchCheckpoint.Write(path, flow.Session, flow.SaveState(), Ui());

            var resumed = BenchCheckpoint.Read(path);
            Assert.Equal(flow.Session.Id, resumed.Session.Id);
            Assert.Equal(flow.Session.Geometry, resumed.Session.Geometry);
            Assert.Equal("BOARD-1", resumed.Session.BoardSerial);
            Assert.Equal(BenchWizardStage.Lens, resumed.Flow.Stage);

            string text = File.ReadAllText(path);
            int at = text.IndexOf("\"Sha256\":\"", StringComparison.Ordinal) + 10;
            // The offset of 10 is the length of the "Sha256":" prefix, so at points at the first
            // character of the stored hash. That character is swapped between 0 and 1, or set to
            // 0, so it always changes and Read must refuse the file.
            File.WriteAllText(path, text[..at] + (text[at] == '0' ? '1' : '0') + text[(at + 1)..]);
            Assert.Throws<InvalidDataException>(() => BenchCheckpoint.Read(path));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void AFullFieldCrossTooSmallRaisesKOneStepToBeMarkedAgainAndOneWithinHalfAStepSetsTheSpan()
    {
        var session = ConfiguredFlow().Session;
        session.BindBoard("BOARD-1");
        session.SetK(0.5);
        session.MarkCompleted(session.BuildPlan(BenchPattern.Range, 0, 200));

        // A cross of 45 marked at K 0.5 is too small. ConfirmRange returns false and raises K one
        // step, from 16/32 to 17/32, and the range stays unconfirmed.
        Assert.False(session.ConfirmRange(45, 45, 45, 45, null, null));
        Assert.Equal(17 / 32.0, session.Geometry.K);
        Assert.False(session.RangeConfirmed);
        // The range pattern must be marked again at the new K before another confirmation is
        // accepted.
        Assert.Throws<InvalidOperationException>(() => session.ConfirmRange(50, 50, 50, 50, null, null));

        session.MarkCompleted(session.BuildPlan(BenchPattern.Range, 0, 200));
        // A cross of 50.5 is within half a step, so the range is confirmed and the span of 105
        // becomes 105 × 1.01 = 106.05.
        Assert.True(session.ConfirmRange(50.5, 50.5, 50.5, 50.5, null, null));
        Assert.True(session.RangeConfirmed);
        Assert.Equal(105 * 1.01, session.Geometry.Span, 6);
        // The ruler methods take their measurement from the same cross.
        Assert.NotNull(session.Candidate);
    }

    [Fact]
    public void AStepTestedSessionExportsOnlyADiagnosticLens()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var session = MeasuredSession();

            // Export writes into a directory and returns its path. The lens file inside records
            // the candidate's hash as its grid source.
            var production = TELVIBEX.Window.Mm3dLensPackageService.Inspect(Path.Combine(session.Export(root, "BenchLens"), "BenchLens.lens"));
            Assert.Equal(BenchSession.Hash(session.Candidate), production.Grid.SourceSha256);
            Assert.False(production.IsDiagnosticOnly);

            // Once step testing is enabled, the same export produces a lens marked
            // diagnostic-only.
            session.EnableStepTesting();
            Assert.True(TELVIBEX.Window.Mm3dLensPackageService.Inspect(Path.Combine(session.Export(root, "BenchLens"), "BenchLens.lens")).IsDiagnosticOnly);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
