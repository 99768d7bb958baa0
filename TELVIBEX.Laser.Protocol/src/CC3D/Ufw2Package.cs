using System.Security.Cryptography;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// One complete UFW2 main-firmware package as the SDU1 update streams it: the exact bytes sent
/// between BEGIN and COMMIT, their CRC32 (checked by COMMIT) and SHA-256 (audit), and the header
/// fields the update records. The header fields, the signed digest and the signature are set by
/// whoever reads the package header; a package without a signature is never trusted.
/// </summary>
internal sealed class Ufw2Package
{
    private readonly byte[] _bytes = [];

    /// <summary>The complete package, header and signature included.</summary>
    internal byte[] Bytes
    {
        get => _bytes;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            _bytes = value;
            Sha256 = Convert.ToHexString(SHA256.HashData(value));
            Crc32 = ComputeCrc32(value);
        }
    }

    internal int Length => _bytes.Length;

    /// <summary>Uppercase hex SHA-256 of <see cref="Bytes"/>.</summary>
    internal string Sha256 { get; private init; } = Convert.ToHexString(SHA256.HashData([]));

    /// <summary>CRC32 of <see cref="Bytes"/>, as COMMIT sends it and the controller recomputes it.</summary>
    internal uint Crc32 { get; private init; }

    internal int FormatVersion { get; init; }
    internal uint KeyId { get; init; }
    internal uint ProductId { get; init; }
    internal uint FirmwareVersion { get; init; }
    internal uint BuildId { get; init; }
    internal uint LoadAddress { get; init; }
    internal uint EntryAddress { get; init; }
    internal uint Flags { get; init; }

    /// <summary>The digest the release key signed.</summary>
    internal ReadOnlyMemory<byte> SignedDigest { get; init; }

    /// <summary>Raw P-256 signature, r followed by s.</summary>
    internal ReadOnlyMemory<byte> Signature { get; init; }

    /// <summary>The raw 32-bit version as the controller reports it.</summary>
    internal static string FormatFirmwareVersion(uint version) => $"0x{version:X8}";

    /// <summary>
    /// Throws unless the trusted release key of <see cref="KeyId"/> verifies the signature.
    /// </summary>
    internal void RequireTrustedSignature(IUfw2SignatureVerifier verifier) =>
        RequireTrustedSignature(verifier, KeyId, SignedDigest, Signature, "UFW2");

    /// <summary>
    /// The check every signed package shares. A failure carries its package error code in
    /// Exception.Data, so the operator sees the short text for it.
    /// </summary>
    internal static void RequireTrustedSignature(IUfw2SignatureVerifier verifier, uint keyId,
        ReadOnlyMemory<byte> digest, ReadOnlyMemory<byte> signature, string format)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        if (signature.IsEmpty || digest.IsEmpty)
            throw PackageError("UnsupportedFormat",
                $"The {format} package carries no signature this version can read; it is not trusted.");
        if (verifier.TryVerify(keyId, digest.Span, signature.Span, out string error))
            return;
        var failure = new CryptographicException(error);
        failure.Data[FirmwareUpdateErrorText.PackageErrorContextKey] =
            (verifier as Ufw2PemSignatureVerifier)?.FailureCode ?? "InvalidSignature";
        throw failure;
    }

    internal static InvalidDataException PackageError(string code, string message)
    {
        var error = new InvalidDataException(message);
        error.Data[FirmwareUpdateErrorText.PackageErrorContextKey] = code;
        return error;
    }

    /// <summary>Reflected CRC-32 (polynomial 0xEDB88320).</summary>
    internal static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
