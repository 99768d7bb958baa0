/*
 * Confirms that a file carries a valid embedded Authenticode signature through WinVerifyTrust and,
 * only if it does, reduces the signing certificate's public key to a SHA-256 fingerprint.
 * TryGetSignerPublicKeyHash is the entry point: it runs VerifyEmbeddedSignature first, then reads
 * the signer certificate from the same file and feeds the key's algorithm OID, parameters and key
 * bytes into one hash, each with a length prefix. The interop structs mirror the native WinTrust
 * layouts field by field, so their field order must not change.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TELVIBEX.Window
{
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// Action identifier handed to WinVerifyTrust to select the generic verification policy.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns false with a null hash for a blank path, a missing file, a signature that fails
        /// verification, or a certificate read that throws CryptographicException. The hash covers
        /// only the key, so two certificates carrying the same key give the same 32 bytes.
        /// </summary>
        public static bool TryGetSignerPublicKeyHash(string? filePath, out byte[]? publicKeyHash)
        {
            publicKeyHash = null;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath) || !VerifyEmbeddedSignature(filePath))
                return false;

            try
            {
                using X509Certificate2 signer = new(X509Certificate.CreateFromSignedFile(filePath));
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

                // 长度前缀避免 OID、参数和密钥材料之间出现边界歧义。
                AppendLengthPrefixed(hash, Encoding.UTF8.GetBytes(signer.PublicKey.Oid?.Value ?? string.Empty));
                // A null part is replaced by an empty array, so it still contributes a zero length
                // prefix and the three fields stay aligned.
                AppendLengthPrefixed(hash, signer.PublicKey.EncodedParameters.RawData ?? Array.Empty<byte>());
                AppendLengthPrefixed(hash, signer.PublicKey.EncodedKeyValue.RawData ?? Array.Empty<byte>());

                publicKeyHash = hash.GetHashAndReset();
                return true;
            }
            catch (CryptographicException)
            {
                publicKeyHash = null;
                return false;
            }
        }

        private static void AppendLengthPrefixed(IncrementalHash hash, byte[] value)
        {
            // BitConverter writes the length as four bytes in machine byte order; for example "AB"
            // then "C" hashes as 2,A,B,1,C while "A" then "BC" hashes as 1,A,2,B,C, so the two
            // differ.
            hash.AppendData(BitConverter.GetBytes(value.Length));
            hash.AppendData(value);
        }

        private static bool VerifyEmbeddedSignature(string filePath)
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath
            };

            // The file info lives in unmanaged memory because WinTrustData refers to it only by
            // pointer; the finally block frees the marshaled path string and the block even if
            // WinVerifyTrust throws.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var trustData = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                    UiChoice = 2, // WTD_UI_NONE
                    RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    FileInfo = fileInfoPtr,
                    StateAction = 0, // WTD_STATEACTION_IGNORE
                    ProviderFlags = 0x00000080, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                    UiContext = 0 // WTD_UICONTEXT_EXECUTE
                };

                // Only a zero status counts as trusted; any nonzero status gives false. A null
                // window handle together with the no-UI choice keeps the check silent.
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref trustData) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
            ref WinTrustData trustData);

        /// <summary>
        /// StructSize is set from Marshal.SizeOf, so the native side reads exactly this sequential
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
        }
    }
}
