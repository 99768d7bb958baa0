using System.Collections.Generic;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// A trial pattern of one wizard stage, ready to mark: its points in order, a description, the
/// state revision and baseline it was built from, and how the native controller is to run it.
/// </summary>
internal sealed record Mm3dWizardTrialPlan
{
    public Mm3dWizardTrialPlan(IReadOnlyList<Mm3dWizardTrialPoint> points, string description,
        Mm3dWizardStage stage, int revision = 0, string? baselineRevision = null)
    {
        Points = points;
        Description = description;
        Stage = stage;
        Revision = revision;
        BaselineRevision = baselineRevision;
    }

    public IReadOnlyList<Mm3dWizardTrialPoint> Points { get; init; }
    public string Description { get; }
    public Mm3dWizardStage Stage { get; }
    public int Revision { get; }
    public string? BaselineRevision { get; }

    /// <summary>
    /// The field span the points are addressed in; 0 when the plan uses the lens's own span.
    /// </summary>
    public double CoordinateSpanMm { get; init; }

    /// <summary>
    /// The correction table the points were mapped through, and the role it plays.
    /// </summary>
    public string? CorrectionSha256 { get; init; }
    public string? CorrectionRoleKey { get; init; }

    /// <summary>
    /// The points carry native MM3D focus (DAC) values rather than focus S values.
    /// </summary>
    public bool NativeMm3dDac { get; init; }
    public bool NativeContinuousMarkAtSharedEndpoints { get; init; }
    public bool NativeReturnFocusPreparation { get; init; }
    public bool NativeStartProbe { get; init; }
}
