/*
 * Drives XYStageController against RecordingCard, an in-memory IXYMotionCard whose X and Y fields
 * hold the last commanded pulse positions and report them back as both encoder and command
 * position, so each test sees exactly what the controller commanded. One test loads a TXT
 * linearization table and checks the corrected X target. Another sets Stuck and calls StopAll
 * while a move is pending. The last points the table path at a file that does not exist.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.XYStage;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class XYStageTests
{
    /// <summary>A card that lands every move at once and records the commanded pulses.</summary>
    private sealed class RecordingCard : IXYMotionCard
    {
        /// <summary>
        /// Absolute pulse positions per axis; relative moves add to them and ResetCommandPosition
        /// zeroes one axis.
        /// </summary>
        public int X, Y;
        public bool Stuck; // moves are taken but never carried out, and no position signal comes
        public bool IsSimulated => true;
        public bool IsAnyAxisMoving => false;
        public bool IsDigitalInputActive(int ioIndex) => false;
        public void ConfigureAxisSignals(XYAxis axis, int l, int h, int i, int p, int s) { }
        public void SetEncoderOffset(XYAxis axis, int offsetPulses) { }
        /// <summary>
        /// Relative moves go through the absolute path, so Stuck holds them back as well.
        /// </summary>
        public Task MoveAxisRelativeAsync(XYAxis axis, int pulses, CancellationToken ct = default) => MoveAxisAbsoluteAsync(axis, Get(axis) + pulses, ct);
        public Task MoveAxisAbsoluteAsync(XYAxis axis, int pulses, CancellationToken ct = default) { if (Stuck) return Task.CompletedTask; if (axis == XYAxis.X) X = pulses; else Y = pulses; return Task.CompletedTask; }
        public Task MoveXYAbsoluteAsync(int xPulses, int yPulses, CancellationToken ct = default) { X = xPulses; Y = yPulses; return Task.CompletedTask; }
        public bool IsMoving(XYAxis axis) => false;
        public void Stop(XYAxis axis) { }
        public void StopAll() { }
        public void SetAxisSpeed(XYAxis axis, double startSpeed, double maxSpeed, double accelTime) { }
        public int GetEncoderPosition(XYAxis axis) => Get(axis);
        public int GetCommandPosition(XYAxis axis) => Get(axis);
        public void ResetCommandPosition(XYAxis axis) { if (axis == XYAxis.X) X = 0; else Y = 0; }
        public Task HomeAxisAsync(XYAxis axis, bool reverse = false, CancellationToken ct = default) => Task.CompletedTask;
        public bool IsHomeSwitchActive(XYAxis axis) => false;
        public bool IsPositiveLimitActive(XYAxis axis) => false;
        public bool IsNegativeLimitActive(XYAxis axis) => false;
        /// <summary>
        /// With Stuck set this is the one query that changes, so a controller waiting for the
        /// position signal never sees arrival.
        /// </summary>
        public bool IsPositionReached(XYAxis axis) => !Stuck;
        public bool IsIndexActive(XYAxis axis) => false;
        private int Get(XYAxis axis) => axis == XYAxis.X ? X : Y;
    }

    /// <summary>A TXT linearization table corrects the X target by the value interpolated at it.</summary>
    [Fact]
    public async Task MoveToAppliesTheLinearizationTable()
    {
        string table = Path.Combine(Path.GetTempPath(), "c2-xy-" + Guid.NewGuid().ToString("N") + ".txt");
        // Axis 1 has correction 0 at 0 mm and 0.4 at 100 mm; interpolating at 50 mm gives 0.2, so
        // the commanded X should be 50.2 mm.
        File.WriteAllText(table, "# axis position correction\n1 0 0\n1 100 0.4\n2 0 0\n");
        try
        {
            var config = new XYStageConfig { CompensationMode = CompensationMode.LoadTxt, CompensationFilePath = table };
            var card = new RecordingCard();
            var stage = new XYStageController(config, card, (_, _) => { });
            Assert.True(stage.IsCompensationLoaded);

            await stage.MoveToAsync(50, 0);
            // Compared through the config's own mm-to-pulse conversion, so the check holds for any
            // pulse scale.
            Assert.Equal(config.X_MmToPulses(50.2), card.X);
        }
        finally
        {
            File.Delete(table);
        }
    }

    /// <summary>A stop while a move waits for its position signal never reports the unreached target.</summary>
    [Fact]
    public async Task StopAllDuringAMoveKeepsTheCardPosition()
    {
        var reported = new System.Collections.Generic.List<double>();
        var stage = new XYStageController(new XYStageConfig(), new RecordingCard { Stuck = true }, (x, _) => reported.Add(x));

        // Not awaited yet: StopAll runs while the move waits for a position signal the stuck card
        // never gives.
        var move = stage.MoveToAsync(50, 0);
        stage.StopAll();
        await move;
        Assert.DoesNotContain(50.0, reported);
        // The stuck card never moved, so the last reported X is its unchanged 0.
        Assert.Equal(0, reported[^1], 6);
    }

    [Fact]
    public void AMissingLinearizationTableIsReported()
    {
        var config = new XYStageConfig { CompensationMode = CompensationMode.LoadTxt, CompensationFilePath = "/nonexistent/c2-table.txt" };
        var stage = new XYStageController(config, new RecordingCard(), (_, _) => { });
        Assert.False(stage.IsCompensationLoaded);
        // A failed load gives a false result, both in the constructor and on an explicit reload,
        // rather than an exception.
        Assert.False(stage.LoadCompensationTables());
    }
}
