using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;

namespace Antlion.Shell
{
    // Resolving the ACTIVE sheet's backend - the only place the UI learns which drivers exist.
    //
    // The XLSX backend is resolved without the credential pair: an xlsx file is plain xlsx on disk, so
    // its driver never needs Google credentials.
    internal static class SheetBackends
    {
        internal static ISheetBackend For(SheetSource src)
        {
            // Backend names are matched exactly and case-sensitively. "gsheet" resolves to no
            // driver.
            if (src.backend == "GSHEET")
                return new GoogleSheetsBackend(SheetCredentials.ClientId, SheetCredentials.ClientSecret);
            if (src.backend == "XLSX")
                return new XlsxBackend();
            return null;                    // a hand-set backend no driver claims: the caller handles it
        }

        // Only Google Sheets needs the credential pair.
        internal static bool NeedsCredentials(SheetSource src) => src.backend == "GSHEET";
    }

    // The ONE place the components learn which credential pair they may use. Two sources, highest
    // priority first:
    //   1. the plugin's own embedded resource google_oauth.json (it rides only inside the released build).
    //   2. google_oauth.json in the plugin's application-data folder.
    // When neither exists, Error carries the operator sentence below.
    //
    // Resolved once per process; the file cannot change without restarting Rhino.
    internal static class SheetCredentials
    {
        private const string ResourceName = "Antlion.Shell.google_oauth.json";   // matches the csproj EmbeddedResource id
        private static string _id, _secret, _error;
        private static bool _resolved;
        private static readonly object _lock = new object();

        internal static string ClientId     { get { Resolve(); return _id ?? ""; } }
        internal static string ClientSecret { get { Resolve(); return _secret ?? ""; } }
        internal static string Error        { get { Resolve(); return _error; } }
        internal static bool   Available    { get { Resolve(); return _error == null; } }

        private static void Resolve()
        {
            lock (_lock)
            {
                // The flag is set before the read, so a failed read is never retried and its error
                // sticks until restart.
                if (_resolved) return;
                _resolved = true;
                try
                {
                    // The embedded resource wins. The app-data file is read only when the resource
                    // is absent.
                    var json = FromResource() ?? FromAppData();
                    if (json == null) { _error = "Google sign-in is not configured in this build."; return; }
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    _id     = Str(doc, "client_id");
                    _secret = Str(doc, "client_secret");
                    // A key that is missing or not a string reads as empty, so it lands here
                    // rather than throwing.
                    if (string.IsNullOrWhiteSpace(_id) || string.IsNullOrWhiteSpace(_secret))
                        _error = "Google credentials file has no client_id / client_secret.";
                }
                catch (System.Exception e)
                {
                    // Malformed JSON and I/O failures both end here, and the message carries the
                    // exception text.
                    _error = "Google credentials could not be read: " + e.Message;
                }
            }
        }

        // The plugin's embedded credentials. A secret under a Desktop OAuth client is not a secret the
        // way a server key is (installed-app clients cannot keep one - RFC 8252 s8.5).
        private static string FromResource()
        {
            using var s = typeof(SheetCredentials).Assembly.GetManifestResourceStream(ResourceName);
            if (s == null) return null;
            using var r = new System.IO.StreamReader(s);
            return r.ReadToEnd();
        }

        private static string FromAppData()
        {
            var root = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "plugin.dev.lab");
            string p = System.IO.Path.Combine(root, "google_oauth.json");
            return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null;
        }

        private static string Str(System.Text.Json.JsonDocument d, string key)
            => d.RootElement.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() ?? "" : "";
    }

    // The ONE place that turns a SheetsException into operator words - keep it here, never scattered
    // across the components.
    internal static class SheetMessages
    {
        // The exception's own hint when it carries one; otherwise a local-step or request-failure sentence.
        // Any other exception passes its message through.
        internal static string Explain(System.Exception e) => e is SheetsException se
            ? (!string.IsNullOrEmpty(se.Hint) ? se.Hint
               : se.Kind == SheetsFailure.Local ? $"A local step failed: {se.Message}"
               : $"Google Sheets request failed: {se.Message}")
            : e.Message;

        // Expired, revoked, or no remembered grant: the caller SHOULD sign in again and retry.
        // Everything else is not fixable by re-signing.
        internal static bool NeedsSignIn(System.Exception e) => e is SheetsException se
            && (se.Kind == SheetsFailure.Unauthorized || se.Kind == SheetsFailure.NeedsSignIn);
    }
}
