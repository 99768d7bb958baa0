/*
 * Wraps correction table bytes with field size, manifest and hash references. The coordinate
 * meaning is fixed, and every capability flag reports false.
 */
namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>Manifest-validated full-field grid, parsed but not separately authorized.</summary>
public sealed class Mm3dVisualGridCandidate {
    private readonly byte[] _corBytes;
    internal Mm3dVisualGridCandidate(byte[] corBytes, double fieldSizeMm, string manifestPath, string manifestSha256, string corSha256, string sourceDescription) {
        // Bytes are copied on construction and on every CorBytes read, so callers cannot change
        // the stored table. Each read allocates a new array.
        _corBytes = (byte[])corBytes.Clone(); FieldSizeMm = fieldSizeMm; ManifestPath = manifestPath;
        ManifestSha256 = manifestSha256; CorSha256 = corSha256; SourceDescription = sourceDescription;
    }
    public byte[] CorBytes => (byte[])_corBytes.Clone();
    public double FieldSizeMm { get; }
    public string ManifestPath { get; }
    public string ManifestSha256 { get; }
    public string CorSha256 { get; }
    public string SourceDescription { get; }
    /// <summary>Absolute signed-16/0.1 address table; never an additive residual.</summary>
    public string CoordinateMeaning => "FULL_XY_INVERSE_COMMAND_TABLE_REPLACEMENT";
    public bool IsResidualDelta => false;
    public bool HasBaselineBinding => false;
    public bool HasPhysicalValidation => false;
}
