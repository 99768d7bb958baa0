/*
 * Checks a P-256 ECDSA signature over a digest the caller has already computed, using a public key
 * read from a PEM file named by key_id in a trust directory. Before verifying, the key file is
 * rejected if its text mentions a private key, if the key is not 256 bits, or if the SHA-256 of
 * its SubjectPublicKeyInfo differs from one pinned fingerprint, so any key_id can pass only with
 * that one key. Missing, unreadable or unusable key files are reported as false with a message and
 * a FailureCode.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>P-256 verifier backed by key_id PEM files independently supplied under FirmwareTrust.</summary>
internal sealed class Ufw2PemSignatureVerifier : IUfw2SignatureVerifier
{
    /// <summary>
    /// Compared ordinally with Convert.ToHexString output, which is uppercase, so this constant
    /// must stay uppercase.
    /// </summary>
    private const string TrustedSpkiSha256 = "2FAB9F7856091F86B803AF6FEB9723C5BD956CE0234B17DEF016D2CAC357A495";

    private readonly string _trustDirectory;

    /// <summary>
    /// Overwritten by every TryVerify call and left at InvalidSignature even when verification
    /// succeeds, so read it only after a false result.
    /// </summary>
    internal string FailureCode { get; private set; }

    internal Ufw2PemSignatureVerifier(string? trustDirectory = null)
    {
        // A null or blank argument means a FirmwareTrust folder beside the application; a relative
        // path is made absolute once, here, against the current directory.
        _trustDirectory = string.IsNullOrWhiteSpace(trustDirectory)
            ? Path.Combine(AppContext.BaseDirectory, "FirmwareTrust")
            : Path.GetFullPath(trustDirectory);
    }

    internal string GetKeyPath(uint keyId)
    {
        // Invariant culture keeps key_id 12 as ufw2-key-12.pem on any locale.
        return Path.Combine(_trustDirectory, string.Create(
            CultureInfo.InvariantCulture, $"ufw2-key-{keyId}.pem"));
    }

    public bool TryVerify(uint keyId, ReadOnlySpan<byte> digest, ReadOnlySpan<byte> signature, out string error)
    {
        FailureCode = "InvalidSignature";
        var path = GetKeyPath(keyId);
        try
        {
            var pem = File.ReadAllText(path, Encoding.ASCII);
            // Checked on the raw text before import and case-insensitively, so a file that also
            // holds a public key still fails.
            if (pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            {
                FailureCode = "InvalidTrustKey";
                error = $"UFW2 trust file '{path}' contains private key material and is rejected.";
                return false;
            }
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            // A size check alone does not fix the curve; the fingerprint pin below does.
            if (key.KeySize != 256)
            {
                FailureCode = "InvalidTrustKey";
                error = $"UFW2 trust key {keyId} is {key.KeySize} bits; P-256 is required.";
                return false;
            }
            var spki = key.ExportSubjectPublicKeyInfo();
            var fingerprint = Convert.ToHexString(SHA256.HashData(spki));
            if (!string.Equals(fingerprint, TrustedSpkiSha256, StringComparison.Ordinal))
            {
                FailureCode = "InvalidTrustKey";
                error = $"UFW2 trust key {keyId} fingerprint does not match the CC3D release trust root.";
                return false;
            }
            // IEEE P1363 format expects r and s concatenated (64 bytes for P-256), not DER, and
            // the digest is not hashed again.
            var ok = key.VerifyHash(digest, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            error = ok ? string.Empty : $"UFW2 P-256 signature is invalid for trusted key_id={keyId}.";
            return ok;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // This catch must stay before the IOException one, because both of these exceptions
            // derive from IOException and would otherwise be reported as UnreadableTrustKey.
            FailureCode = "MissingTrustKey";
            error = $"Trusted UFW2 public key {keyId} is not installed at '{path}'. Firmware update is refused. {ex.Message}";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FailureCode = "UnreadableTrustKey";
            error = $"Unable to read UFW2 trusted key {keyId}: {ex.Message}";
            return false;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            FailureCode = "InvalidTrustKey";
            error = $"Unable to use UFW2 trusted key {keyId}: {ex.Message}";
            return false;
        }
    }
}
