using System.Security.Cryptography;

namespace Antlion.Logic;

// The long-lived Google credential. DPAPI binds it to this Windows user, so a copied file is
// useless elsewhere.
public static class TokenStore
{
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "plugin.dev.lab", "google_token.bin");

    public static bool Exists => File.Exists(Path);

    /// <summary>
    /// Any failure is rethrown as a Local SheetsException carrying a user-facing hint.
    /// </summary>
    public static void Save(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The write replaces any earlier token file.
            File.WriteAllBytes(Path, Dpapi(System.Text.Encoding.UTF8.GetBytes(refreshToken), true));
        }
        catch (Exception ex) { throw new SheetsException(SheetsFailure.Local, "토큰 저장 실패: " + ex.Message, $"Could not save the Google sign-in on this computer ({ex.Message}). Check that the folder %APPDATA%\\plugin.dev.lab can be written to, then sign in again.", ex); }
    }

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
        // Deleting is best effort; a failure leaves the file and is not reported.
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }

    /// <summary>
    /// protect true encrypts and false decrypts, both scoped to the current user with no extra
    /// entropy. ProtectedData is DPAPI on Windows; Mono serves it on Linux, where crypt32.dll is absent.
    /// </summary>
    private static byte[] Dpapi(byte[] input, bool protect) => protect
        ? ProtectedData.Protect(input, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(input, null, DataProtectionScope.CurrentUser);
}
