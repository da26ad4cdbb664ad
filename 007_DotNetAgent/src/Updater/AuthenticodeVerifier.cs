using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace DotNetAgent.Updater
{
    /// <summary>
    /// Verifies the Authenticode digital signature of signed files (MSI, EXE, DLL).
    /// Uses WinVerifyTrust from wintrust.dll to validate the signature.
    /// </summary>
    [SecurityCritical]
    public static class AuthenticodeVerifier
    {
        /// <summary>
        /// Expected publisher name for Evdeza/WelreRel products.
        /// </summary>
        public const string EVDEZA_PUBLISHER = "EVDEZA Corporation Private Limited";

        // WinVerifyTrust constants
        private const uint WTD_UI_NONE = 2; // No UI
        /// <summary>
        /// With revocation checks off, a signing certificate that has been revoked still passes as
        /// long as the signature itself verifies.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0; // Don't check revocation (offline-friendly)
        private const uint WTD_CHOICE_FILE = 1; // Verify a file

        // WinVerifyTrust action
        private const uint WTD_STATEACTION_VERIFY = 1;
        /// <summary>
        /// Passed on a second call with the same WINTRUST_DATA to release the hWVTStateData that
        /// the verify call allocated.
        /// </summary>
        private const uint WTD_STATEACTION_CLOSE = 2;

        // Return codes
        private const int S_OK = 0;

        // Trust provider GUID for verification
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // Window handle passed to WinVerifyTrust, meaning there is no interactive user.
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        #region Native Structures

        /// <summary>
        /// The field order and types have to match the native WINTRUST_FILE_INFO layout, because
        /// cbStruct is computed from this managed size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The layout must line up with the native WINTRUST_DATA field for field. Reordering or
        /// dropping a member shifts every offset after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        #endregion

        /// <summary>
        /// The GUID is marshalled as a pointer to a GUID, which is the pointer the native function
        /// expects for its action id.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Verifies the Authenticode signature of an MSI file.
        /// </summary>
        /// <param name="filePath">Full path to the MSI file.</param>
        /// <param name="expectedPublisher">Expected certificate subject/publisher name (case-insensitive exact match of the signer's common name).</param>
        /// <param name="failureReason">Output parameter containing the reason for failure if verification fails.</param>
        /// <returns>True if the MSI is signed and the publisher matches; false otherwise.</returns>
        public static bool VerifyMsiSignature(string filePath, string expectedPublisher, out string failureReason)
        {
            failureReason = string.Empty;

            // The checks run cheapest first so that a bad path fails before any native call is
            // made.
            if (string.IsNullOrEmpty(filePath))
            {
                failureReason = "File path is null or empty.";
                return false;
            }

            if (!File.Exists(filePath))
            {
                failureReason = "File does not exist: " + filePath;
                return false;
            }

            // Step 1: Verify Authenticode signature is valid (not tampered)
            if (!VerifyAuthenticode(filePath, out failureReason))
            {
                return false;
            }

            // Step 2: Verify the publisher name matches expected value
            if (!VerifyPublisher(filePath, expectedPublisher, out failureReason))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Verifies the Authenticode signature using WinVerifyTrust.
        /// </summary>
        private static bool VerifyAuthenticode(string filePath, out string failureReason)
        {
            failureReason = string.Empty;
            IntPtr pFileInfo = IntPtr.Zero;

            try
            {
                // Setup file info structure
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                // The struct is copied into unmanaged memory because WINTRUST_DATA holds it as a
                // raw pointer. The finally block owns freeing it on every path.
                pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // fDeleteOld is false because the block is freshly allocated and contains no
                // earlier structure to release.
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                // Setup trust data structure
                WINTRUST_DATA trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE, // No UI
                    fdwRevocationChecks = WTD_REVOKE_NONE, // Skip revocation check (offline-friendly)
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwProvFlags = 0,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                // Call WinVerifyTrust
                Guid actionGuid = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // Any nonzero result counts as failure. This covers unsigned files, a hash
                // mismatch and an untrusted root.
                int result = WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuid, ref trustData);

                // Close the state data
                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                // The close call always runs after the verify call, whatever it returned, so the
                // state data is released even when verification fails. Its own result is ignored.
                WinVerifyTrust(INVALID_HANDLE_VALUE, actionGuid, ref trustData);

                if (result != S_OK)
                {
                    failureReason = string.Format(
                        "WinVerifyTrust failed with error code 0x{0:X8}. The file is not properly signed.",
                        result);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                failureReason = "Exception during Authenticode verification: " + ex.Message;
                return false;
            }
            finally
            {
                // The pointer stays Zero if the allocation throws, so only memory that was
                // actually allocated gets freed.
                if (pFileInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pFileInfo);
                }
            }
        }

        /// <summary>
        /// Verifies the publisher name in the signing certificate matches expected value.
        /// </summary>
        private static bool VerifyPublisher(string filePath, string expectedPublisher, out string failureReason)
        {
            failureReason = string.Empty;

            try
            {
                // CreateFromSignedFile throws when the file carries no signature, so an unsigned
                // file usually reaches the catch rather than the null check.
                X509Certificate signerCert = X509Certificate.CreateFromSignedFile(filePath);
                if (signerCert == null)
                {
                    failureReason = "No signing certificate found in file.";
                    return false;
                }

                X509Certificate2 cert2 = new X509Certificate2(signerCert);
                string subject = cert2.Subject;

                if (string.IsNullOrEmpty(subject))
                {
                    failureReason = "Certificate subject is empty.";
                    return false;
                }

                // Check that the signer's common name is exactly the expected publisher
                string signerName = cert2.GetNameInfo(X509NameType.SimpleName, false);
                if (!string.Equals(signerName, expectedPublisher, StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = string.Format(
                        "Publisher mismatch. Expected '{0}' in subject, found: '{1}'.",
                        expectedPublisher,
                        subject);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                failureReason = "Exception during publisher verification: " + ex.Message;
                return false;
            }
        }
    }
}
