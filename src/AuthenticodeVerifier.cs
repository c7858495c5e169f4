/*
 * Checks the Authenticode signature of a file on disk with WinVerifyTrust and reduces the returned
 * HRESULT to three outcomes. Verify copies a WINTRUST_FILE_INFO holding the path into unmanaged
 * memory and points a WINTRUST_DATA block at it. It then calls WinVerifyTrust with the generic
 * verify action and no UI. A zero result maps to Valid, the three "no signature / unknown subject
 * / unknown provider" codes map to Unsigned, and every other code or exception maps to Invalid.
 * Both unmanaged blocks are released in finally whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;

namespace MyVpnWindows
{
    /// <summary>
    /// Unsigned covers files with no recognised signature. Invalid covers a failing signature and
    /// any other error, so callers read rawStatus to tell those cases apart.
    /// </summary>
    public enum AuthenticodeResult
    {
        Valid,
        Unsigned,
        Invalid
    }

    /// <summary>
    /// Проверка Authenticode-подписи заранее скачанных файлов (WinVerifyTrust).
    /// </summary>
    public static class AuthenticodeVerifier
    {
        // Raw HRESULT значения WinVerifyTrust, которые означают «подписи в файле нет / не распознан»,
        // в отличие от «подпись есть, но несоответствие» (TRUST_E_BAD_DIGEST) и прочих ошибок.
        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;            // file has no signature
        private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;   // файл не PE/известного типа
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;       // нет зарегистрированного провайдера

        /// <summary>
        /// rawStatus stays -1 when an exception happens before WinVerifyTrust returns, so -1 means
        /// no HRESULT was obtained.
        /// </summary>
        public static AuthenticodeResult Verify(string filePath, out int rawStatus)
        {
            rawStatus = -1;
            IntPtr fileInfoPtr = IntPtr.Zero;
            IntPtr winDataPtr = IntPtr.Zero;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // StructureToPtr allocates a separate unmanaged UTF-16 copy of the path; passing
                // false is correct because the block is freshly allocated and holds no old string
                // to free.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                var winData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, // WTD_UI_NONE — без UI
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE — НЕ ходим в сеть за CRL/OCSP
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = fileInfoPtr,
                    dwStateAction = 0, // WTD_STATEACTION_IGNORE — однократная проверка
                    dwProvFlags = 0
                };
                winDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(winData, winDataPtr, false);

                // The call runs synchronously and no dialog is shown because dwUIChoice asks for
                // no UI; revocation checking is off, so the result reflects only the signature and
                // the local chain.
                int hr = WinVerifyTrust(INVALID_HANDLE_VALUE, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, winDataPtr);
                rawStatus = hr;

                if (hr == 0)
                    return AuthenticodeResult.Valid;

                // The cast reinterprets the signed HRESULT bit for bit: for example, hr =
                // -2146762496 becomes 0x800B0100 and yields Unsigned.
                uint ur = (uint)hr;
                if (ur == TRUST_E_NOSIGNATURE || ur == TRUST_E_SUBJECT_FORM_UNKNOWN || ur == TRUST_E_PROVIDER_UNKNOWN)
                    return AuthenticodeResult.Unsigned;

                return AuthenticodeResult.Invalid;
            }
            catch
            {
                return AuthenticodeResult.Invalid;
            }
            finally
            {
                if (winDataPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(winDataPtr);
                if (fileInfoPtr != IntPtr.Zero)
                {
                    // DestroyStructure frees the path string that StructureToPtr allocated, so it
                    // must run before FreeHGlobal releases the block holding that pointer. Its
                    // errors are swallowed so the block is still freed.
                    try { Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO)); } catch { }
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
        }

        /// <summary>
        /// Unicode charset plus LPWStr makes the path marshal as a wide string, matching the
        /// W-style pointer WinVerifyTrust reads.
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
        /// Field order must match the native structure exactly; C# structs default to sequential
        /// layout, and the native union is represented by the single pFile pointer.
        /// </summary>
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
        }

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Not readonly because it is passed by ref to WinVerifyTrust, and a static readonly field
        /// cannot be passed as a ref argument outside the static constructor.
        /// </summary>
        private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, IntPtr pWVTData);
    }
}
