/*
 * Holds one bench check result as an immutable record for JSON, with each key pinned by attribute
 * so renaming a property leaves the output unchanged.
 */
namespace SOLROVIA.CalibrationBench;

/// <summary>
/// Rows is object[], so System.Text.Json writes each element by its runtime type but reads it back
/// as JsonElement.
/// </summary>
internal sealed record BenchFocusCheck(
    [property: System.Text.Json.Serialization.JsonPropertyName("StepS")]
    double StepS,
    [property: System.Text.Json.Serialization.JsonPropertyName("MaximumAbsResidualS")]
    double MaximumAbsResidualS,
    [property: System.Text.Json.Serialization.JsonPropertyName("Unclear")]
    int Unclear,
    [property: System.Text.Json.Serialization.JsonPropertyName("Passed")]
    bool Passed,
    [property: System.Text.Json.Serialization.JsonPropertyName("CandidateSha256")]
    string CandidateSha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("Rows")]
    object[] Rows);
