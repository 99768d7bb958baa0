/*
 * Immutable record types carry calibration-bench data: a plan record bundling a trial plan with
 * its byte payload, focus values and optional focus groups, plus three result records. Every
 * property of those three has an explicit JSON name, so their serialized keys stay fixed even if a
 * property is renamed.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TELVIBEX.Laser.Protocol;


namespace SOLROVIA.CalibrationBench
{
    internal sealed record BenchFocusGroup(
        [property: JsonPropertyName("SampleIndex")] int SampleIndex,
        [property: JsonPropertyName("Name")] string Name,
        [property: JsonPropertyName("Xmm")] double Xmm,
        [property: JsonPropertyName("Ymm")] double Ymm,
        [property: JsonPropertyName("Angle")] double Angle);

    /// <summary>
    /// Groups and GroupValues default to null, so constructors may omit both and readers must
    /// handle their absence.
    /// </summary>
    internal sealed record BenchPlan(
        TELVIBEX.Window.SystemParameters.Mm3dWizardTrialPlan Plan,
        byte[] Cor,
        double AddressSpan,
        string Revision,
        string Description,
        bool Candidate,
        BenchPattern Kind,
        double[] FocusValues,
        BenchFocusGroup[]? Groups = null,
        double[][]? GroupValues = null);

    /// <summary>
    /// Passed is stored rather than computed, so it holds whatever the producer decided against
    /// ToleranceMm.
    /// </summary>
    internal sealed record BenchDimensionCheck(
        [property: JsonPropertyName("TargetMm")] double TargetMm,
        [property: JsonPropertyName("MeasuredXmm")] double MeasuredXmm,
        [property: JsonPropertyName("MeasuredYmm")] double MeasuredYmm,
        [property: JsonPropertyName("ToleranceMm")] double ToleranceMm,
        [property: JsonPropertyName("MaximumErrorMm")] double MaximumErrorMm,
        [property: JsonPropertyName("Passed")] bool Passed,
        [property: JsonPropertyName("CandidateSha256")] string CandidateSha256);

    /// <summary>
    /// Rows is typed object[], so System.Text.Json writes each element using its runtime type.
    /// </summary>
    internal sealed record BenchFieldCheck(
        [property: JsonPropertyName("Points")] int Points,
        [property: JsonPropertyName("MaximumErrorMm")] double MaximumErrorMm,
        [property: JsonPropertyName("RmsErrorMm")] double RmsErrorMm,
        [property: JsonPropertyName("ToleranceMm")] double ToleranceMm,
        [property: JsonPropertyName("Passed")] bool Passed,
        [property: JsonPropertyName("CandidateSha256")] string CandidateSha256,
        [property: JsonPropertyName("Rows")] object[] Rows);
}
