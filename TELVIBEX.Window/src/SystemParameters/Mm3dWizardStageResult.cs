namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The outcome of committing a wizard stage: whether it was accepted, and what was done.
/// </summary>
internal sealed record Mm3dWizardStageResult(bool Accepted, string Message);
