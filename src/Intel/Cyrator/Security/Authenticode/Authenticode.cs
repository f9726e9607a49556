using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Cyrator.Security.Authenticode
{
    public class Authenticode
    {
        /// <summary>
        /// SHA-1 thumbprints accepted for the signing certificate, compared without regard to case.
        /// </summary>
        public static readonly string[] IntelHash =
        {
            "01A2CF108A599D56093E5CA645525FF186C95BF3",
            "5614077f884f5230aff20ef415a9158e90f18ff9",
            "c442d3bdf3d1bf5173cdb1b0ec361ea7d684c6bd"
        };

        // GUID of the action to perform
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");

        // Various flags and values used by WinVerifyTrust
        private const uint WTD_REVOCATION_CHECK_END_CERT = 0x00000020; // Revocation check on the end certificate
        /// <summary>
        /// Revocation data comes only from the local cache, so the check makes no network requests.
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        private const uint WTD_STATEACTION_IGNORE = 0x00000000; //  IGNORE
        private const uint WTD_UI_NONE = 2; // no UI

        private const uint WTD_UICONTEXT_EXECUTE = 0; // Use WTD_UICONTEXT_EXECUTE if code is being executed
        private const uint WTD_CHOICE_FILE = 1; // Verify an embedded signature on a file

        private const uint WTD_REVOKE_NONE = 0x00000000;

        /// <summary>
        ///     Verifies Authenticode signature and certificate.
        /// </summary>
        /// <param name="dllPath">Path to a dll file on your computer to be verified.</param>
        /// <returns>True if successfully authenticated, false otherwise.</returns>
        public static bool AuthenticateDLL(string dllPath)
        {
            // Both must pass: Windows trust verification, then a thumbprint match.
            return VerifyFileTrust(dllPath) &&
                   VerifyFileSignatureRootHash(dllPath, IntelHash);
        }

        public static bool VerifyFileTrust(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }


            // Environment variables in the path are expanded for the trust check, but the
            // thumbprint check uses the path unexpanded.
            string szFileName = Environment.ExpandEnvironmentVariables(fileName);

            // We declare a character string which must contain the path and file name of the file to be verified.
            IntPtr ptrWVTActionContext = IntPtr.Zero;
            IntPtr ptrVerificationData = IntPtr.Zero;
            try
            {
                // Allocate the marshal data for the WinVerifyTrust call
                ptrWVTActionContext = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                ptrVerificationData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));

                // Setup the file to be verified
                var FileInfo =
                    new WINTRUST_FILE_INFO
                    {
                        PcwszFilePath = szFileName,
                        PgKnownSubject = IntPtr.Zero,
                        HFile = IntPtr.Zero,
                        CbStruct = (uint) Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))
                    };

                var WVTData = new WINTRUST_DATA
                {
                    CbStruct = (uint) Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    DwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_END_CERT,
                    DwStateAction = WTD_STATEACTION_IGNORE,
                    DwUiChoice = WTD_UI_NONE,
                    DwUiContext = WTD_UICONTEXT_EXECUTE,
                    DwUnionChoice = WTD_CHOICE_FILE,
                    FdwRevocationChecks = WTD_REVOKE_NONE,
                    HWvtStateData = IntPtr.Zero,
                    PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                    PPolicyCallbackData = IntPtr.Zero,
                    PSipClientData = IntPtr.Zero,
                    PwszUrlReference = IntPtr.Zero
                };

                Marshal.StructureToPtr(FileInfo, WVTData.PFile, false);

                // fDeleteOld true on freshly allocated, uninitialized memory asks the marshaler to
                // free whatever that memory happens to hold.
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, ptrWVTActionContext, true);
                Marshal.StructureToPtr(WVTData, ptrVerificationData, true);

                // Check the file with WinVerifyTrust
                uint uiStatus = NativeMethods.WinVerifyTrust(IntPtr.Zero, ptrWVTActionContext, ptrVerificationData);

                // WinVerifyTrust returns 0 only for a trusted signature; any other code, or an
                // exception, yields false.
                return uiStatus == 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (IntPtr.Zero != ptrWVTActionContext)
                {
                    Marshal.FreeHGlobal(ptrWVTActionContext);
                }

                if (IntPtr.Zero != ptrVerificationData)
                {
                    Marshal.FreeHGlobal(ptrVerificationData);
                }
            }
        }

        public static bool VerifyFileSignatureRootHash(string fileName, string[] hashes)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException();
            }

            // Throws when the file has no signature. The thumbprint read here is of the signer
            // certificate in the file, not its chain root.
            var certificate = X509Certificate.CreateFromSignedFile(fileName);
            var rootHash = certificate.GetCertHashString();

            return hashes.Select(hash => String.Equals(hash, rootHash, StringComparison.InvariantCultureIgnoreCase)).Any(valid => valid);
        }

        /// <summary>
        /// Field order and sizes must match the native WINTRUST_FILE_INFO layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO : IDisposable
        {
            public uint CbStruct; // uint32

            [MarshalAs(UnmanagedType.LPTStr)] public string PcwszFilePath;

            public IntPtr HFile; // void *

            public IntPtr PgKnownSubject; // GUID*

            // Free PGUID field
            public void Dispose()
            {
                if (IntPtr.Zero != PgKnownSubject)
                {
                    Marshal.DestroyStructure(PgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(PgKnownSubject);
                }
            }
        }

        /// <summary>
        /// Sequential layout must match native WINTRUST_DATA field for field; CbStruct tells the
        /// API which size was passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA : IDisposable
        {
            public uint CbStruct;
            public IntPtr PPolicyCallbackData;
            public IntPtr PSipClientData;
            public uint DwUiChoice;
            public uint FdwRevocationChecks;
            public uint DwUnionChoice;
            public IntPtr PFile;
            public uint DwStateAction;
            public IntPtr HWvtStateData;
            public IntPtr PwszUrlReference;
            public uint DwProvFlags;
            public uint DwUiContext;

            // Used to free PFile
            public void Dispose()
            {
                switch (DwUnionChoice)
                {
                    // If the union member is initialized, free it
                    case WTD_CHOICE_FILE:
                    {
                        // Free the WINTRUST_FILE_INFO structure pointed to by the pFile member of the 
                        // WINTRUST_DATA structure
                        // First, get a copy of the data
                        var FileInfo = new WINTRUST_FILE_INFO();
                        // WINTRUST_FILE_INFO is a struct, so this overload targets a boxed copy
                        // and FileInfo itself stays empty.
                        Marshal.PtrToStructure(PFile, FileInfo);

                        // Now, free the structure's fields
                        FileInfo.Dispose();

                        // And free the PFile structure
                        Marshal.DestroyStructure(PFile, typeof(WINTRUST_FILE_INFO));
                        Marshal.FreeHGlobal(PFile);
                        break;
                    }
                }
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// CharSet.Auto makes LPTStr marshal as Unicode on current Windows, matching the
            /// wide-character file path field.
            /// </summary>
            [DllImport("Wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);
        }
    }
}
