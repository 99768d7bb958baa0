/*
 * Packages the output of a manual correction: the generated COR bytes, error statistics and node
 * counts, a SHA-256 fingerprint of the baseline COR and a geometry snapshot, plus fixed labels
 * describing how the result was composed.
 */
using System;
using System.Security.Cryptography;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// 纯计算手动校正结果。不修改日志、不写入 COR/MO 或光机。
/// </summary>
public sealed class Mm3dManualCorrectionResult {
    private readonly byte[] _bytes;
    private readonly Mm3dLensGeometry _geometry;
    internal Mm3dManualCorrectionResult(byte[] bytes, double rms, double maximum, int full, int blended, int unchanged, double edgeBlendFraction, byte[] baselineCor, Mm3dLensGeometry geometry, int preservedBaselineNonPositiveCellCount) {
        _bytes = bytes; RmsBeforeMm = rms; MaxBeforeMm = maximum; FullStrengthNodeCount = full; BlendedNodeCount = blended; UnchangedNodeCount = unchanged; EdgeBlendFraction = edgeBlendFraction;
        // Only the lowercase hex digest of the baseline is kept, not its bytes.
        BaselineCorSha256 = Convert.ToHexString(SHA256.HashData(baselineCor)).ToLowerInvariant();
        _geometry = geometry.Clone();
        PreservedBaselineNonPositiveCellCount = preservedBaselineNonPositiveCellCount;
    }
    /// <summary>
    /// Each read returns a fresh copy, so callers cannot change the stored bytes.
    /// </summary>
    public byte[] CorBytes => (byte[])_bytes.Clone();
    public double RmsBeforeMm { get; }
    public double MaxBeforeMm { get; }
    public int FullStrengthNodeCount { get; }
    public int BlendedNodeCount { get; }
    public int UnchangedNodeCount { get; }
    public double EdgeBlendFraction { get; }
    public string BaselineCorSha256 { get; }
    /// <summary>
    /// The geometry is cloned when stored and again on every read.
    /// </summary>
    public Mm3dLensGeometry GeometrySnapshot => _geometry.Clone();
    /// <summary>基准 COR 原本已经非正的悬空槽在本次计算中被保留的数量。</summary>
    public int PreservedBaselineNonPositiveCellCount { get; }
    /// <summary>
    /// Always false for this type.
    /// </summary>
    public bool HasPhysicalValidation => false;
    public string CoordinateMeaning => "MANUAL_INVERSE_COMPOSED_WITH_BASELINE_COR_AND_HOST_AFFINE";
    public string OutsidePolicy => "BASELINE_OUTSIDE_MEASURED_MESH_WITH_INTERIOR_SMOOTHSTEP_TAPER";
}
