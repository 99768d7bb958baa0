using System.Security.Cryptography;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// A signed update package the bundled UFU1 updater installs: a full ".ufp" (RTL bitstream, Boot
/// and main firmware) or a main-firmware-only ".ufw2". The package bytes go to the updater
/// unchanged; optional RTL identity data ("package.ufp.json" next to the package) travels with a
/// full package as an extra check and is not covered by the package signature. The identity
/// fields and the signature are set by whoever reads the package header; a package without a
/// signature is never trusted.
/// </summary>
internal sealed class UfuPackage
{
    private readonly byte[] _bytes = [];

    /// <summary>"ufp" for a full package, "ufw2" for main firmware only.</summary>
    internal string Kind { get; init; } = "ufw2";

    /// <summary>The file extension of <see cref="Kind"/>, with its dot.</summary>
    internal string Extension => "." + Kind;

    internal byte[] Bytes
    {
        get => _bytes;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            _bytes = value;
            Sha256 = Convert.ToHexString(SHA256.HashData(value));
        }
    }

    internal int Length => _bytes.Length;

    /// <summary>Uppercase hex SHA-256 of the whole package.</summary>
    internal string Sha256 { get; private init; } = Convert.ToHexString(SHA256.HashData([]));

    /// <summary>The RTL identity data that came with the package, empty when none did.</summary>
    internal byte[] Metadata { get; init; } = [];

    internal bool HasRtlMetadata => Metadata.Length > 0;

    internal uint KeyId { get; init; }
    internal uint FirmwareVersion { get; init; }
    internal uint BuildId { get; init; }
    /// <summary>Hex SHA-256 of the main firmware inside the package.</summary>
    internal string? FirmwareSha256 { get; init; }
    /// <summary>Hex SHA-256 of the RTL bitstream of a full package.</summary>
    internal string? BitSha256 { get; init; }
    internal uint BootVersion { get; init; }
    internal uint Release { get; init; }

    /// <summary>The digest the release key signed.</summary>
    internal ReadOnlyMemory<byte> SignedDigest { get; init; }

    /// <summary>Raw P-256 signature, r followed by s.</summary>
    internal ReadOnlyMemory<byte> Signature { get; init; }

    /// <summary>
    /// Reads a package file. The kind follows the extension; anything other than .ufp or .ufw2
    /// is refused. RTL identity data is read from the file's name plus ".json" when present.
    /// </summary>
    internal static UfuPackage Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A package path is required.", nameof(path));
        string kind = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".ufp" => "ufp",
            ".ufw2" => "ufw2",
            _ => throw Ufw2Package.PackageError("UnsupportedFormat",
                $"'{Path.GetFileName(path)}' is neither a .ufp nor a .ufw2 package."),
        };
        byte[] bytes, metadata = [];
        try
        {
            bytes = File.ReadAllBytes(path);
            string sidecar = path + ".json";
            if (kind == "ufp" && File.Exists(sidecar))
                metadata = File.ReadAllBytes(sidecar);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ex.Data[TELVIBEX.Resources.Localization.FirmwareUpdateErrorText.PackageErrorContextKey] = "UnreadablePackage";
            throw;
        }
        if (bytes.Length == 0)
            throw Ufw2Package.PackageError("InvalidPackage", $"'{Path.GetFileName(path)}' is empty.");
        return new UfuPackage { Kind = kind, Bytes = bytes, Metadata = metadata };
    }

    /// <summary>Throws unless the trusted release key verifies the package signature.</summary>
    internal void RequireTrustedSignature(IUfw2SignatureVerifier verifier) =>
        Ufw2Package.RequireTrustedSignature(verifier, KeyId, SignedDigest, Signature, Kind.ToUpperInvariant());
}
