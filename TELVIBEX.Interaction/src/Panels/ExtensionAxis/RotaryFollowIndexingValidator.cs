
/*
 * Holds the text fields of a rotary follow draft with jog and count defaults, and an execution
 * gate that returns a denial.
 */
namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public sealed record RotaryFollowDraft(
    string DiameterText,
    string RpmText,
    string StartAngleText,
    bool Clockwise)
{
    public string JogStepText { get; init; } = "10";
    public bool ContinuousMark { get; init; }
    public int TotalCount { get; init; } = 1;
    public bool SelectMark { get; init; }
}

public readonly record struct RotaryFollowExecutionDecision(
    bool Allowed,
    RotaryFollowMarkBlockCode Code);

public static class RotaryFollowExecutionGate
{
    /// <summary>
    /// Returns SynchronizationContractUnavailable regardless of the license argument.
    /// </summary>
    public static RotaryFollowExecutionDecision Evaluate(bool continuousModeLicensed = false) => new(
        false, RotaryFollowMarkBlockCode.SynchronizationContractUnavailable);
}
