/*
 * Records the paths and SHA-256 hashes of the lens, source grid, grid, STF and focus-config files,
 * with their field sizes, so they can be checked later against a package on disk. Create copies
 * these values from an Mm3dLensPackage and validates them. InspectPackage re-reads the package
 * from LensPath and requires every recorded value to match. ValidateMetadata checks the snapshot's
 * own values and runs before every other check.
 */
namespace TELVIBEX.Window;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Core.Laser.Calibration;
using Common.Serialization;

/// <summary>Physical identity of every optical file used by one document.</summary>
[SerializeType]
public sealed class OpticalLensBindingSnapshot
{
    [SerializeMember]
    public string BindingId { get; set; } = "";
    [SerializeMember]
    public double PhysicalFieldMm { get; set; }
    [SerializeMember]
    public double ProcessingFieldMm { get; set; }
    [SerializeMember]
    public string SerialNumber { get; set; } = "";
    [SerializeMember]
    public string LensPath { get; set; } = "";
    [SerializeMember]
    public string LensSha256 { get; set; } = "";
    [SerializeMember]
    public string SourceGridPath { get; set; } = "";
    [SerializeMember]
    public string SourceGridSha256 { get; set; } = "";
    [SerializeMember]
    public string GridPath { get; set; } = "";
    [SerializeMember]
    public string GridSha256 { get; set; } = "";
    [SerializeMember]
    public string StfPath { get; set; } = "";
    [SerializeMember]
    public string StfSha256 { get; set; } = "";
    [SerializeMember]
    public string FocusConfigPath { get; set; } = "";
    [SerializeMember]
    public string FocusConfigSha256 { get; set; } = "";
    [SerializeMember]
    public double CoordinateSpanMm { get; set; }

    internal static OpticalLensBindingSnapshot Create(Mm3dLensPackage package,
        double? processingFieldMm = null, string bindingId = null, string serialNumber = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        var snapshot = new OpticalLensBindingSnapshot
        {
            PhysicalFieldMm = package.PhysicalFieldSizeMm,
            ProcessingFieldMm = processingFieldMm ?? package.PhysicalFieldSizeMm,
            CoordinateSpanMm = package.Lens.CoordinateSpanMm,
            LensPath = package.LensPath,
            LensSha256 = package.Lens.SourceSha256,
            SourceGridPath = package.SourceGridPath,
            SourceGridSha256 = package.SourceGrid.SourceSha256,
            GridPath = package.GridPath,
            GridSha256 = package.Grid.SourceSha256,
            StfPath = package.StfPath,
            StfSha256 = package.StfFileSha256,
            FocusConfigPath = package.FocusConfigPath,
            FocusConfigSha256 = package.FocusConfigFileSha256,
            SerialNumber = LensSerialNumber.Normalize(serialNumber, allowEmpty: true),
        };
        // When no id is given, the id is a hash of the file hashes, so two snapshots of identical
        // files get the same id.
        snapshot.BindingId = bindingId ?? snapshot.SourceIdentity;
        // Create throws InvalidDataException instead of returning a snapshot with bad fields or
        // hashes.
        snapshot.ValidateMetadata();
        return snapshot;
    }

    internal string SourceIdentity
    {
        get
        {
            // The source grid hash is not part of this text, and empty STF or focus hashes still
            // add their separators, giving text such as "a…|b…||".
            var text = string.Join("|", LensSha256, GridSha256,
                StfSha256, FocusConfigSha256);
            // The text is lowercased first, so hashes recorded in upper or lower case give the
            // same identity, a 64-character lowercase hex string.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant())))
                .ToLowerInvariant();
        }
    }

    internal void ValidateMetadata()
    {
        // The processing field may not exceed the physical field, and the coordinate span must be
        // at least the physical field. The lens, source grid and grid paths and hashes are always
        // required. STF and focus config are all-or-nothing: if any of those four values is set,
        // both paths must be present and both hashes valid.
        if (!Mm3dFieldSize.IsValid(PhysicalFieldMm) || !Mm3dFieldSize.IsValid(ProcessingFieldMm) ||
            ProcessingFieldMm > PhysicalFieldMm ||
            !double.IsFinite(CoordinateSpanMm) || CoordinateSpanMm < PhysicalFieldMm ||
            string.IsNullOrWhiteSpace(BindingId) || !Hash(LensSha256) || !Hash(SourceGridSha256) ||
            !Hash(GridSha256) || string.IsNullOrWhiteSpace(LensPath) || string.IsNullOrWhiteSpace(SourceGridPath) ||
            string.IsNullOrWhiteSpace(GridPath) || ((!string.IsNullOrEmpty(StfPath) || !string.IsNullOrEmpty(FocusConfigPath) ||
            !string.IsNullOrEmpty(StfSha256) || !string.IsNullOrEmpty(FocusConfigSha256)) &&
            (string.IsNullOrWhiteSpace(StfPath) || string.IsNullOrWhiteSpace(FocusConfigPath) ||
            !Hash(StfSha256) || !Hash(FocusConfigSha256))))
        {
            throw new InvalidDataException("The exact optical binding is incomplete or has an invalid physical/processing field. Select its lens package again.");
        }
    }

    internal Mm3dLensPackage InspectPackage()
    {
        ValidateMetadata();
        // The package is read again from the recorded lens path, so files replaced on disk since
        // the snapshot are caught by the comparison below.
        var package = Mm3dLensPackageService.Inspect(LensPath, false);
        ValidatePackage(package);
        return package;
    }

    internal void ValidatePackage(Mm3dLensPackage package, bool requireMatchingPaths = true)
    {
        // Null and empty count as equal, and case is ignored for both paths and hex hashes.
        static bool Same(string left, string right)
            => string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        ValidateMetadata();
        // Field size and coordinate span must be exactly equal as doubles. Path checks can be
        // skipped for a package found elsewhere, but all five hashes are always compared.
        if (package is null || package.PhysicalFieldSizeMm != PhysicalFieldMm ||
            package.Lens.CoordinateSpanMm != CoordinateSpanMm ||
            (requireMatchingPaths && (!Same(LensPath, package.LensPath) || !Same(SourceGridPath, package.SourceGridPath) ||
            !Same(GridPath, package.GridPath) || !Same(StfPath, package.StfPath) ||
            !Same(FocusConfigPath, package.FocusConfigPath))) ||
            !Same(LensSha256, package.Lens.SourceSha256) || !Same(SourceGridSha256, package.SourceGrid.SourceSha256) ||
            !Same(GridSha256, package.Grid.SourceSha256) || !Same(StfSha256, package.StfFileSha256) ||
            !Same(FocusConfigSha256, package.FocusConfigFileSha256))
        {
            throw new InvalidDataException("The selected optical snapshot's files, hashes or exact fields changed. It will not fall back to another field profile.");
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null or any other length fails.
    /// </summary>
    private static bool Hash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
