/*
 * Keeps one Google refresh token in a file under the user's ApplicationData folder, encrypted with
 * the current user's data protection. On Windows, Dpapi calls crypt32 directly through P/Invoke;
 * on other platforms it goes through ProtectedData. Save raises a SheetsException of kind Local
 * when it fails, TryLoad reports any missing or unreadable file as null, and Clear ignores errors.
 */
using System.Runtime.InteropServices;

namespace Antlion.Logic;

// The long-lived Google credential. DPAPI binds it to this Windows user, so a copied file is
// useless elsewhere.
public static class TokenStore
{
    /// <summary>
    /// The path is recomputed on each access from the user's ApplicationData folder.
    /// </summary>
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "plugin.dev.lab", "google_token.bin");

    /// <summary>
    /// Only checks that the file is there. TryLoad can still return null if the file cannot be
    /// decrypted.
    /// </summary>
    public static bool Exists => File.Exists(Path);

    /// <summary>
    /// Creates the folder if needed and overwrites any earlier token. The token is encoded as UTF-8
    /// before protection.
    /// </summary>
    public static void Save(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllBytes(Path, Dpapi(System.Text.Encoding.UTF8.GetBytes(refreshToken), true));
        }
        catch (Exception ex) { throw new SheetsException(SheetsFailure.Local, "토큰 저장 실패: " + ex.Message, $"Could not save the Google sign-in on this computer ({ex.Message}). Check that the folder %APPDATA%\\plugin.dev.lab can be written to, then sign in again.", ex); }
    }

    /// <summary>
    /// Returns null for a missing file, a failed decryption, or any other error, so callers cannot
    /// tell these cases apart.
    /// </summary>
    public static string? TryLoad()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            return System.Text.Encoding.UTF8.GetString(Dpapi(File.ReadAllBytes(Path), false));
        }
        catch { return null; }   // a bad file is as good as no file
    }

    public static void Clear()
    {
        // Delete failures are swallowed, so the file may still exist afterwards.
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;   // a headless run must never block on a prompt

    /// <summary>
    /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int cbData; public IntPtr pbData; }

    /// <summary>
    /// The input is copied into unmanaged memory for the native call. The output buffer is
    /// allocated by crypt32 and released with LocalFree.
    /// </summary>
    private static byte[] Dpapi(byte[] input, bool protect)
    {
        // crypt32.dll is Windows-only; elsewhere Mono serves the same user-scoped protection.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return protect ? System.Security.Cryptography.ProtectedData.Protect(input, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)
                : System.Security.Cryptography.ProtectedData.Unprotect(input, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var @in = new DataBlob { cbData = input.Length, pbData = Marshal.AllocHGlobal(input.Length) };
        var @out = new DataBlob();
        try
        {
            Marshal.Copy(input, 0, @in.pbData, input.Length);
            var ok = protect
                ? CryptProtectData(ref @in, "Antlion Google refresh token", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out @out)
                : CryptUnprotectData(ref @in, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out @out);
            // SetLastError=true on the imports makes GetLastWin32Error report this call's error
            // code.
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[@out.cbData];
            Marshal.Copy(@out.pbData, result, 0, @out.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(@in.pbData);
            // @out.pbData stays zero when the call did not produce output, so there is nothing to
            // free.
            if (@out.pbData != IntPtr.Zero) LocalFree(@out.pbData);
        }
    }
}
