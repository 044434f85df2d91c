/*
 * Checks a file on disk in two separate ways. IsSignatureValid calls the nested
 * NativeMethods.VerifyAuthenticode, which asks WinVerifyTrust to verify the file's Authenticode
 * signature with no UI and no revocation checking. Before closing the verification state, it
 * copies out the signer's certificate, and the outer method then matches that certificate's
 * organization or common name against the expected signer. IsHashValid streams the file through
 * SHA-256 and compares the hex text. Both methods log the outcome and turn any exception into
 * false, so callers only ever get a boolean.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Checks a downloaded installer before it is run: its Authenticode signature and signer, and its SHA-256 hash.
/// </summary>
public static class InstallerValidator
{
    /// <summary>
    /// X.500 attribute type OIDs of organization (O) and common name (CN), the only subject parts a
    /// signer name is matched against.
    /// </summary>
    private const string OrganizationOid = "2.5.4.10";
    private const string CommonNameOid = "2.5.4.3";

    /// <summary>
    /// True when the file carries a valid Authenticode signature (WinVerifyTrust) and its signing certificate
    /// names <paramref name="expectedSigner"/> as its organization or common name.
    /// </summary>
    public static bool IsSignatureValid(string path, ILogger logger, string expectedSigner)
    {
        // A missing or locked file, or any interop exception, is logged and reported as an invalid
        // signature rather than thrown.
        try
        {
            var trustResult = NativeMethods.VerifyAuthenticode(path, out var certificate);
            // The using block disposes the certificate on every path out of it, and is a no-op
            // when the certificate is null.
            using (certificate)
            {
                // Any nonzero WinVerifyTrust result is a failure; it is logged as an HRESULT in
                // 8-digit hex.
                if (trustResult != 0 || certificate is null)
                {
                    logger.Error($"InstallerValidator.IsSignatureValid() '{path}' signature not trusted, WinVerifyTrust result: 0x{trustResult:X8}");
                    return false;
                }

                // Keeps only single-valued RDNs of type O or CN. For a subject "CN=Example Corp,
                // O=Example Corp, C=US" the list holds two "Example Corp" entries, and C is
                // dropped.
                var signerNames = certificate.SubjectName.EnumerateRelativeDistinguishedNames()
                    .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value is OrganizationOid or CommonNameOid)
                    .Select(rdn => rdn.GetSingleElementValue())
                    .ToList();

                // The match is exact except for case: "example corp" matches "Example Corp", but
                // "Example Corp Inc" does not.
                if (!signerNames.Any(name => string.Equals(name, expectedSigner, StringComparison.OrdinalIgnoreCase)))
                {
                    logger.Error($"InstallerValidator.IsSignatureValid() '{path}' is signed by '{certificate.Subject}', expected '{expectedSigner}'");
                    return false;
                }

                logger.Information($"InstallerValidator.IsSignatureValid() '{path}' signature is valid, signer '{expectedSigner}'");
                return true;
            }
        }
        catch (Exception e)
        {
            logger.Error($"InstallerValidator.IsSignatureValid() '{path}' signature check failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// True when the SHA-256 hash of the file equals <paramref name="expectedSha256"/> (hex, any case).
    /// </summary>
    public static bool IsHashValid(string path, string expectedSha256, ILogger logger)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Convert.ToHexString gives 64 uppercase hex characters with no separators. The
            // expected value is trimmed and compared ignoring case, so a lowercase hash followed
            // by a newline still matches.
            var actualSha256 = Convert.ToHexString(SHA256.HashData(stream));

            if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                logger.Error($"InstallerValidator.IsHashValid() '{path}' SHA-256 {actualSha256} does not match the expected '{expectedSha256}'");
                return false;
            }

            logger.Information($"InstallerValidator.IsHashValid() '{path}' SHA-256 matches");
            return true;
        }
        catch (Exception e)
        {
            logger.Error($"InstallerValidator.IsHashValid() '{path}' hash check failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Within InstallerValidator, this nested class takes precedence over the WinHTTP NativeMethods
    /// of the same namespace.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: verify a file's Authenticode signature.</summary>
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private static readonly IntPtr NoInteractiveUser = new(-1); // INVALID_HANDLE_VALUE

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x100;

        /// <summary>
        /// Mirrors the wintrust.h struct field for field; cbStruct carries its size so the API
        /// knows which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public char* pcwszFilePath;
            public IntPtr hFile;
            public Guid* pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the wintrust.h WINTRUST_DATA; pFile fills the union selected by dwUnionChoice =
        /// WTD_CHOICE_FILE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public WINTRUST_FILE_INFO* pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern unsafe int WinVerifyTrust(IntPtr hwnd, Guid* pgActionId, WINTRUST_DATA* pWVTData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner,
            [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

        /// <summary>
        /// Runs WinVerifyTrust on the file; 0 means the signature is present, intact and trusted. On success
        /// <paramref name="signerCertificate"/> is the certificate that made the verified signature.
        /// </summary>
        internal static unsafe int VerifyAuthenticode(string path, out X509Certificate2? signerCertificate)
        {
            signerCertificate = null;
            // Pinning the string keeps the path pointer valid through both WinVerifyTrust calls;
            // .NET strings end with a null character, as the API needs.
            fixed (char* filePath = path)
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)sizeof(WINTRUST_FILE_INFO),
                    pcwszFilePath = filePath
                };
                var trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)sizeof(WINTRUST_DATA),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = &fileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_SAFER_FLAG
                };
                // The GUID is copied to a local because the address of a static field can't be
                // taken without pinning, while a local's can.
                var action = GenericVerifyV2;

                // With the VERIFY state action, WinVerifyTrust keeps state data in hWVTStateData.
                // The signer is read from that state, and the CLOSE call below releases it.
                var result = WinVerifyTrust(NoInteractiveUser, &action, &trustData);
                try
                {
                    // The signer is read only after a successful verification; on failure the
                    // certificate stays null.
                    if (result == 0)
                    {
                        signerCertificate = GetSignerCertificate(trustData.hWVTStateData);
                    }
                }
                finally
                {
                    // release the state data WinVerifyTrust kept for the verification
                    trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                    // The close call runs even if reading the signer throws, so the state data is
                    // always released; its result is ignored.
                    WinVerifyTrust(NoInteractiveUser, &action, &trustData);
                }

                return result;
            }
        }

        private static X509Certificate2? GetSignerCertificate(IntPtr stateData)
        {
            var providerData = WTHelperProvDataFromStateData(stateData);
            // Each helper returns a null pointer on failure, and a zero pointer skips the
            // following calls. Index 0 selects the primary signer (not a countersigner) and then
            // the first certificate in its chain, the signer's own.
            var signer = providerData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
            var providerCert = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            if (providerCert == IntPtr.Zero)
            {
                return null;
            }

            // CRYPT_PROVIDER_CERT { DWORD cbStruct; PCCERT_CONTEXT pCert; ... }: pCert follows cbStruct at pointer alignment
            var certContext = Marshal.ReadIntPtr(providerCert, IntPtr.Size);

            // the certificate duplicates the context, so it outlives the state data closed above
            return certContext == IntPtr.Zero ? null : new X509Certificate2(certContext);
        }
    }
}
