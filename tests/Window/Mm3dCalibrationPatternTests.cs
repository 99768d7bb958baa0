using System.IO;
using TELVIBEX.Window.SystemParameters;
using Xunit;

namespace TELVIBEX.Tests.Window;

/// <summary>
/// The calibration wizard's trial plans, built from its measurement rows.
/// </summary>
public class Mm3dCalibrationPatternTests
{
    /// <summary>A 3 × 3 grid at -10, 0 and 10 mm, row by row; row Ids 1 to 9.</summary>
    private static List<Mm3dWizardMeasurementRow> Grid() =>
    [
        .. new[] { -10d, 0, 10 }.SelectMany(y => new[] { -10d, 0, 10 }.Select(x => (x, y)))
            .Select((p, i) => new Mm3dWizardMeasurementRow { Id = i + 1, TargetX = p.x, TargetY = p.y, TargetZ = 2 }),
    ];

    private static Mm3dCalibrationWizardState GridState() => new()
    {
        Method = Mm3dWizardMethod.Grid,
        Revision = 4,
        Trial = new Mm3dWizardTrialSettings { Pattern = Mm3dWizardPattern.Line, FeatureSizeMm = 2, FillSpacingMm = 0.1 },
    };

    /// <summary>
    /// A complete grid of one focus is trialled as whole lines: one per grid row, then one per
    /// column, each a stroke of its own at the shared focus and the rows' design height.
    /// </summary>
    [Fact]
    public void GridTrialDrawsEachGridLineWholeAtTheSharedFocus()
    {
        var plan = Mm3dCalibrationPatternBuilder.Build(Mm3dWizardStage.Xy, GridState(), Grid(), _ => 5);

        Assert.Equal(Mm3dWizardStage.Xy, plan.Stage);
        Assert.Equal(4, plan.Revision);
        var strokes = plan.Points.Chunk(2).ToArray();
        Assert.Equal(6, strokes.Length);
        Assert.All(strokes, stroke => Assert.True(stroke[0].StartStroke && !stroke[1].StartStroke));
        Assert.All(plan.Points, point => Assert.True(point is { Z: 5, DesignZMm: 2 }));
        Assert.Equal([(-10d, -10d, 10d, -10d), (10d, -10d, 10d, 10d)],
            new[] { strokes[0], strokes[^1] }.Select(s => (s[0].X, s[0].Y, s[1].X, s[1].Y)));
    }

    /// <summary>
    /// Whole lines need every X paired with every Y and one focus for all rows; rows must be
    /// told apart by their Ids. Each is refused before anything is drawn.
    /// </summary>
    [Fact]
    public void IncompleteGridsMixedFocusAndRepeatedRowIdsAreRefused()
    {
        var missing = Grid();
        missing.RemoveAt(4);
        Assert.Throws<InvalidDataException>(() =>
            Mm3dCalibrationPatternBuilder.Build(Mm3dWizardStage.Xy, GridState(), missing, _ => 5));

        Assert.Throws<InvalidDataException>(() =>
            Mm3dCalibrationPatternBuilder.Build(Mm3dWizardStage.Xy, GridState(), Grid(), row => row.Id));

        var repeated = Grid();
        repeated[8].Id = 1;
        Assert.Throws<InvalidDataException>(() =>
            Mm3dCalibrationPatternBuilder.Build(Mm3dWizardStage.Validation, GridState(), repeated, _ => 5));
    }

    /// <summary>
    /// A row's shown labels follow what they are made of: the wizard's grids hear of the list
    /// label when the number or label changes, of the focus-grid label when the target moves, and
    /// of nothing when a value is set to what it was. A row with no label shows its number.
    /// </summary>
    [Fact]
    public void ARowsShownLabelsFollowWhatTheyAreMadeOf()
    {
        var row = new Mm3dWizardMeasurementRow { Id = 7, TargetX = 12.5 };
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal("#7", row.PositionLabel);
        row.Id = 8;
        row.Label = "P8";
        row.TargetY = -3;
        row.TargetY = -3;
        row.TargetZ = 1;

        Assert.Equal(["Id", "PositionLabel", "Label", "PositionLabel", "TargetY", "NativeFocusPositionLabel", "TargetZ"], changed);
        Assert.Equal(("P8", "(12.5, -3)"), (row.PositionLabel, row.NativeFocusPositionLabel));
    }

    /// <summary>
    /// A directional trial is split where a segment leaves the trial box [-span, 0], even at a
    /// single edge, and under a mapping that moves the points each point is kept once.
    /// </summary>
    [Fact]
    public void ADirectionalTrialSplitsAtASingleBoxEdgeAndKeepsMappedPointsOnce()
    {
        static Mm3dWizardTrialPoint P(double x, double y, bool start = false) => new() { X = x, Y = y, StartStroke = start };

        var crossing = Mm3dCalibrationWorkflow.RefineDirectionalTrial([P(-5, -5, true), P(3, -5)], 10,
            p => (p.X, p.Y), (_, _) => 0);
        Assert.Equal([-5d, 0, 3], crossing.Select(p => p.X));

        var halved = Mm3dCalibrationWorkflow.RefineDirectionalTrial([P(-4, -4, true), P(-8, -4), P(-8, -8)], 10,
            p => (p.X / 2, p.Y / 2), (_, _) => 0);
        Assert.Equal([(-4d, -4d), (-8d, -4d), (-8d, -8d)], halved.Select(p => (p.X, p.Y)));
    }
}
