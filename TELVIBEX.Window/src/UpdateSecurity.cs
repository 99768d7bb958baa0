/*
 * Policy checks for update downloads: which URIs may be fetched, how an expected SHA-256 string is
 * put into canonical form, and whether a candidate file is signed with the same key as the running
 * executable. Publisher comparison uses AuthenticodeVerifier fingerprints of both files, compared
 * in constant time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TELVIBEX.Window
{
    internal static class UpdateSecurity
    {
        private const string AllowUnsignedDebugUpdateVariable = "TELVIBEX_ALLOW_UNSIGNED_UPDATE";

        /// <summary>
        /// HTTPS is accepted for any host, plain HTTP only for localhost or a local address
        /// literal; null or relative URIs are rejected.
        /// </summary>
        public static bool IsAllowedUpdateUri(Uri? uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
                return false;

            if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return true;

            // 明文传输仅允许局域网/回环源。
            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && IsLocalAddress(uri.Host);
        }

        /// <summary>
        /// Yields 64 uppercase hex characters after trimming, or an empty string for any other
        /// input, so empty means no usable digest. For example, a lowercase 64-digit value padded
        /// with spaces comes back trimmed and uppercased.
        /// </summary>
        public static string NormalizeSha256(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string normalized = value.Trim();
            if (normalized.Length != 64)
                return string.Empty;

            foreach (char c in normalized)
            {
                if (!Uri.IsHexDigit(c))
                    return string.Empty;
            }

            return normalized.ToUpperInvariant();
        }

        public static bool HasSameVerifiedPublisherAsCurrentProcess(string? candidatePath)
        {
            if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
                return false;

            // If either file lacks a verified signature, the result is false; FixedTimeEquals
            // compares the two 32-byte hashes without stopping at the first difference.
            return AuthenticodeVerifier.TryGetSignerPublicKeyHash(Environment.ProcessPath, out byte[]? currentHash)
                && AuthenticodeVerifier.TryGetSignerPublicKeyHash(candidatePath, out byte[]? candidateHash)
                && CryptographicOperations.FixedTimeEquals(currentHash, candidateHash);
        }

        private static bool IsLocalAddress(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            // Host names other than localhost are not resolved, so a DNS name for a LAN machine is
            // refused.
            if (!IPAddress.TryParse(host, out IPAddress? address))
                return false;

            if (IPAddress.IsLoopback(address))
                return true;

            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return bytes[0] == 10
                    || bytes[0] == 127
                    || (bytes[0] == 169 && bytes[1] == 254)
                    || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                    || (bytes[0] == 192 && bytes[1] == 168);
            }

            // Other IPv6 addresses pass only when they are link-local or site-local.
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;
        }
    }
}
