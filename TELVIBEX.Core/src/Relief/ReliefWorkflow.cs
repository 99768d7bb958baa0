/*
 * Declares two layer-range records: a plain range with a note, an enabled flag and an interval,
 * and a range that carries override engraving parameters along with fill and angle settings. Both
 * start at layer 1 with EndLayer -1 and interval 1 by default.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Relief;
/// <summary>A layer interval.</summary>
public sealed record ReliefProcessingRange
{
    /// <summary>
    /// Each new instance gets a fresh id unless one is given.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Note { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;
    public int StartLayer { get; init; } = 1;
    public int EndLayer { get; init; } = -1;
    public int Interval { get; init; } = 1;
}
/// <summary>Overrides parameter groups for an explicit layer range.</summary>
public sealed record ReliefAdvancedParameters
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to 0 unless the creator sets it.
    /// </summary>
    public long CreationOrder { get; init; }
    public int StartLayer { get; init; } = 1;
    public int EndLayer { get; init; } = -1;
    public int Interval { get; init; } = 1;
    public ObjectEngravingValues Parameters { get; init; } = new(1000, 75, 30, 1, 1, 1, .1, true, true, true, ObjectProcessField.None);
    public bool OverrideFill { get; init; }
    public ReliefFillPattern FillPattern { get; init; } = ReliefFillPattern.ConstantRepeat;
    public double HatchMm { get; init; } = .05;
    public double AutoConnectMm { get; init; }
    public bool ProgressiveFill { get; init; }
    public double StartAngleDeg { get; init; }
    public double AngleIncrementDeg { get; init; }
}
