/*
 * Defines two input sample records and an immutable result object for a full-field calibration.
 * The result object holds the generated table bytes, a hash of the baseline table and error and
 * coverage metrics. It also derives two descriptive labels from the method name. Every value is
 * set once in the internal constructor and only read afterwards, so callers outside the assembly
 * receive results but cannot build them.
 */
using System;
using System.Security.Cryptography;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// Per-ring sample carrying four values A to D; nothing in this file reads them.
/// </summary>
public sealed record Mm3dProportionalSample(int Ring, double A, double B, double C, double D);
/// <summary>
/// Grid sample pairing an index with a measured X/Y position in millimetres.
/// </summary>
public sealed record Mm3dGridCalibrationSample(int Index, double MeasuredXmm, double MeasuredYmm);
public sealed class Mm3dFullFieldCalibrationResult
{
    private readonly byte[] _bytes;
    /// <summary>
    /// Arguments are stored without validation. The optional counts default to 0 and the diagnostic
    /// messages to null, so a caller that omits them reports no extrapolation and no non-positive
    /// cells.
    /// </summary>
    internal Mm3dFullFieldCalibrationResult(byte[] bytes, byte[] baseline, Mm3dCalibrationDomain domain, string method, double rms, double maximum, double residualRms, double residualMax, int extrapolated,
        int inheritedNonPositiveCells = 0,
        int workingFieldExtrapolatedSampleCount = 0,
        int workingFieldCoverageUnresolvedSampleCount = 0,
        string? workingFieldCoverageDiagnosticMessage = null,
        int nonPositiveCellsInWorkingField = 0,
        int newNonPositiveCellsOutsideWorkingField = 0,
        string? modelResidualDiagnosticMessage = null)
    {
        _bytes = bytes;
        // Only a digest of the baseline is kept, as lowercase hex: SHA-256 yields 32 bytes, giving
        // a 64-character string.
        BaselineCorSha256 = Convert.ToHexString(SHA256.HashData(baseline)).ToLowerInvariant();
        // Only the address span is taken from the domain.
        AddressSpanMm = domain.AddressSpanMm; Method = method; RmsBeforeMm = rms; MaxBeforeMm = maximum; RmsModelResidualMm = residualRms; MaxModelResidualMm = residualMax; ExtrapolatedNodeCount = extrapolated;
        InheritedNonPositiveCellsOutsideWorkingField = inheritedNonPositiveCells;
        WorkingFieldExtrapolatedSampleCount = workingFieldExtrapolatedSampleCount;
        WorkingFieldCoverageUnresolvedSampleCount = workingFieldCoverageUnresolvedSampleCount;
        WorkingFieldCoverageDiagnosticMessage = workingFieldCoverageDiagnosticMessage;
        NonPositiveCellsInWorkingField = nonPositiveCellsInWorkingField;
        NewNonPositiveCellsOutsideWorkingField = newNonPositiveCellsOutsideWorkingField;
        ModelResidualDiagnosticMessage = modelResidualDiagnosticMessage;
    }
    /// <summary>
    /// Each read returns a fresh copy, so a caller editing the array does not alter this result or
    /// later reads.
    /// </summary>
    public byte[] CorBytes => (byte[])_bytes.Clone();
    public string BaselineCorSha256 { get; }
    public double AddressSpanMm { get; }
    public string Method { get; }
    public double RmsBeforeMm { get; } public double MaxBeforeMm { get; }
    public double RmsModelResidualMm { get; } public double MaxModelResidualMm { get; }
    public int ExtrapolatedNodeCount { get; }
    public int WorkingFieldExtrapolatedSampleCount { get; }
    /// <summary>
    /// True as soon as one working-field sample was extrapolated.
    /// </summary>
    public bool HasWorkingFieldExtrapolation => WorkingFieldExtrapolatedSampleCount > 0;
    public int WorkingFieldCoverageUnresolvedSampleCount { get; }
    public string? WorkingFieldCoverageDiagnosticMessage { get; }
    public int InheritedNonPositiveCellsOutsideWorkingField { get; }
    public int NonPositiveCellsInWorkingField { get; }
    public int NewNonPositiveCellsOutsideWorkingField { get; }
    public string? ModelResidualDiagnosticMessage { get; }
    /// <summary>
    /// Fixed at false for every result.
    /// </summary>
    public bool HasPhysicalValidation => false;
    /// <summary>
    /// Prefixes are tested in order with case-sensitive ordinal matching, and the first match wins.
    /// For example, "SPARSE_XY_QUAD" yields the second label, and a method matching no prefix
    /// yields the last one.
    /// </summary>
    public string OutsidePolicy => Method.StartsWith("POLYNOMIAL_GRID", StringComparison.Ordinal) ? "BOUNDARY_CUBIC_COORDINATE_INVERSE; THREE_POINT_QUADRATIC_FULL_XY_TABLE_EXTENSION" :
        Method.StartsWith("SPARSE_XY", StringComparison.Ordinal) ? "FITTED_BOUNDARY_TANGENT_EXTENSION; WORKING_FIELD_COVERAGE_INFORMATIONAL" :
        Method.StartsWith("MANUAL_GRID", StringComparison.Ordinal) ? "THREE_POINT_QUADRATIC_FULL_XY_TABLE_EXTENSION_NO_TAPER" :
        Method.StartsWith("PROPORTIONAL", StringComparison.Ordinal) ? "GENSCALE_AXIS_STRIPS_OUTSIDE_AXES_KEEP_BASELINE_NO_EXTENSION" :
        "FULL_FIELD_EDGE_DERIVATIVE_EXTENSION_NO_TAPER";
    /// <summary>
    /// Uses the same prefix order and fallback as the outside policy, so both labels always
    /// describe the same method family.
    /// </summary>
    public string Compatibility => Method.StartsWith("POLYNOMIAL_GRID", StringComparison.Ordinal) ? "GLOBAL_NATURAL_CUBIC_COORDINATE_INVERSE; INTEGER_BASELINE_COMPOSITION; OFFLINE_MATH_ONLY" :
        Method.StartsWith("SPARSE_XY", StringComparison.Ordinal) ? "INDEPENDENT_QUADRATIC_RADIAL_LEAST_SQUARES; BASELINE_COMPOSED_INVERSE" :
        Method.StartsWith("MANUAL_GRID", StringComparison.Ordinal) ? "ELCALIB_GENZGRID_CLASSIC_ITERATIVE_RESIDUAL; LOCAL_SPLINE_BLOCKS; THREE_POINT_TABLE_EXTENSION" :
        Method.StartsWith("PROPORTIONAL", StringComparison.Ordinal) ? "ELCALIB_GENSCALE_CLASSIC_RESIDUAL_FULL_TABLE" :
        "MM3D_WORKFLOW_AND_COR_FORMAT; INDEPENDENT_NUMERICAL_INTERPOLATOR_AND_EXTENSION";
}
