namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// When a polishing curve runs during a relief job: every <paramref name="StageInterval"/> main
/// layers, and once more after the last layer when <paramref name="FinishPass"/> is set. The
/// options dialog is seeded with the last curve's schedule and a new curve takes the chosen one.
/// </summary>
public readonly record struct ReliefPolishingSchedule(int StageInterval, bool FinishPass);
