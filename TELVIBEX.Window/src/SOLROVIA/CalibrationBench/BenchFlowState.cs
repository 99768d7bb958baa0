using System.Text.Json.Serialization;

namespace SOLROVIA.CalibrationBench;

/// <summary>
/// Where the bench wizard stands, as a checkpoint saves it and RestoreState takes it back: the
/// stage, the lens route choices, the explicit skips and the stage to resume at.
/// </summary>
internal sealed record BenchFlowState(
    [property: JsonPropertyName("Stage")] BenchWizardStage Stage,
    [property: JsonPropertyName("NewLens")] bool NewLens,
    [property: JsonPropertyName("PreservePlane")] bool PreservePlane,
    [property: JsonPropertyName("Configured")] bool Configured,
    [property: JsonPropertyName("BowSkipped")] bool BowSkipped,
    [property: JsonPropertyName("SaveUnverifiedExplicitly")] bool SaveUnverifiedExplicitly,
    [property: JsonPropertyName("LensName")] string LensName,
    [property: JsonPropertyName("ConfigurationKey")] string? ConfigurationKey,
    [property: JsonPropertyName("ResumeTarget")] BenchWizardStage? ResumeTarget);
