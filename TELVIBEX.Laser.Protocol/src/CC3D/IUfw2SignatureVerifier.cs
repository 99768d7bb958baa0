using System.Security.Cryptography;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The shown implementation sets error to an empty string on success and to a message on every
/// failure.
/// </summary>
internal interface IUfw2SignatureVerifier
{
    /// <summary>Never throws for an absent verifier, mismatch, or malformed signature.</summary>
    bool TryVerify(uint keyId, ReadOnlySpan<byte> digest, ReadOnlySpan<byte> signature, out string error);
}
