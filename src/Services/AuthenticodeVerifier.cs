/*
 * Verifies a file's Authenticode signature in two stages. First, WinVerifyTrust must accept the
 * file. Then the signer certificate's hash must match one of the configured thumbprints.
 * VerifyWithWinTrust copies the two native trust structures into unmanaged memory, calls
 * wintrust.dll with no UI, and frees the buffers in a finally block. Both thumbprints go through
 * NormalizeThumbprint, so spaces and letter case don't affect the match. Each failure is reported
 * as an exception, and a normal return means both stages passed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace HL7MllpTool.Services;

/// <summary>
/// Prüft Authenticode-Signaturen nativ über WinVerifyTrust.
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Action identifier passed unchanged as pgActionId on every WinVerifyTrust call.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The Guid is marshalled as a pointer to a GUID (LPStruct). The native function returns 0 when
    /// it trusts the file.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionId, IntPtr pWinTrustData);

    /// <summary>
    /// Validiert die Windows-Authenticode-Signatur und stellt sicher, dass der Absender
    /// genau mit einem der erwarteten Zertifikate übereinstimmt.
    /// </summary>
    public static void VerifyTrustedSignature(string filePath, IReadOnlyCollection<string> expectedThumbprints)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Es wurde keine Datei zur Signaturprüfung angegeben.", nameof(filePath));

        // The signature is checked by Windows before the thumbprint list is examined. A file is
        // therefore rejected for a bad signature even when no thumbprints are configured.
        VerifyWithWinTrust(filePath);

        if (expectedThumbprints == null || expectedThumbprints.Count == 0)
            throw new InvalidOperationException("Für die Updateprüfung ist kein erwartetes Code-Signing-Zertifikat konfiguriert.");

        // Reads the signer certificate from the file that WinVerifyTrust has just accepted. The
        // using statement disposes the certificate on every exit path, including the throw below.
        using var certificate = X509Certificate.CreateFromSignedFile(filePath);
        // GetCertHashString yields the certificate hash as hex, which is normalized the same way
        // as the configured values.
        var actualThumbprint = NormalizeThumbprint(certificate.GetCertHashString());
        foreach (var expected in expectedThumbprints)
        {
            // The first matching entry returns at once. Null or blank entries normalize to an
            // empty string and can never match a real hash.
            if (string.Equals(actualThumbprint, NormalizeThumbprint(expected), StringComparison.OrdinalIgnoreCase))
                return;
        }

        throw new InvalidOperationException(
            $"Die digitale Signatur ist gültig, stammt aber nicht vom erwarteten Code-Signing-Zertifikat. Ermittelter Fingerabdruck: {actualThumbprint}");
    }

    /// <summary>
    /// Builds the native WINTRUST_FILE_INFO and WINTRUST_DATA blocks by hand. The data block must
    /// point at the file-info block, so the file info is allocated and copied first.
    /// </summary>
    private static void VerifyWithWinTrust(string filePath)
    {
        var fileInfo = new WinTrustFileInfo(filePath);
        // Both pointers start as Zero so the finally block can tell which allocations actually
        // happened.
        var fileInfoPointer = IntPtr.Zero;
        var trustDataPointer = IntPtr.Zero;

        try
        {
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var trustData = new WinTrustData(fileInfoPointer);
            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);

            // IntPtr.Zero as hWnd means no owner window. Together with dwUIChoice this keeps the
            // check free of dialogs.
            var status = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
            // Any non-zero status is a rejection. It is shown as eight uppercase hex digits, for
            // example 0x0000000A for the value 10.
            if (status != 0)
                throw new InvalidOperationException($"Die Windows-Authenticode-Prüfung des Updates ist fehlgeschlagen (0x{status:X8}).");
        }
        finally
        {
            // Frees in reverse order of allocation. The Zero checks cover an AllocHGlobal or
            // StructureToPtr call that threw before the second pointer was assigned.
            if (trustDataPointer != IntPtr.Zero)
                Marshal.FreeHGlobal(trustDataPointer);
            if (fileInfoPointer != IntPtr.Zero)
                Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    /// <summary>
    /// Removes spaces and uppercases the value, so " ab 12 cd " becomes "AB12CD". A null value
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeThumbprint(string value)
    {
        return (value ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Sequential layout with Unicode strings, matching the native field order that WinVerifyTrust
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            // cbStruct carries the marshalled size, which the native side uses to read the
            // structure.
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            pcwszFilePath = filePath;
            hFile = IntPtr.Zero;
            pgKnownSubject = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Field order and widths follow the native WINTRUST_DATA. Reordering or retyping any field
    /// would shift every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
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

        /// <summary>
        /// Fills in a file-based, UI-less request whose pFile points at the already marshalled
        /// file-info block.
        /// </summary>
        public WinTrustData(IntPtr fileInfoPointer)
        {
            // The size is taken from the marshalled layout, not the managed one, so it matches
            // what StructureToPtr writes.
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = 2; // WTD_UI_NONE: kein Explorer-Vertrauensdialog, Fehler wird deterministisch gemeldet.
            fdwRevocationChecks = 0; // WTD_REVOKE_NONE
            dwUnionChoice = 1; // WTD_CHOICE_FILE
            pFile = fileInfoPointer;
            dwStateAction = 0; // WTD_STATEACTION_IGNORE
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0x00000080; // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            dwUIContext = 0; // WTD_UICONTEXT_EXECUTE
            pSignatureSettings = IntPtr.Zero;
        }
    }
}
