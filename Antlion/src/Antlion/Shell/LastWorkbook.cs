using System;
using System.IO;
using System.Text.Json;

namespace Antlion.Shell
{
    // The last sign-in target, so re-signing-in comes back to the user's OWN sheet instead of making a
    // fresh one. Its own file, not bundled with the sign-in token file (google_token.bin), because
    // that file is overwritten on every sign-in.
    internal static class LastWorkbook
    {
        private static string FilePath
        {
            get
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "plugin.dev.lab");
                return System.IO.Path.Combine(dir, "antlion_workbook.json");
            }
        }

        // The URL to paste back into the sign-in field, or null when there is nothing remembered.
        public static string Url
        {
            get
            {
                try
                {
                    if (!File.Exists(FilePath)) return null;
                    var e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(FilePath));
                    var u = e?.url;
                    // An empty url falls back to the id, so an entry holding only an id still
                    // restores.
                    if (string.IsNullOrWhiteSpace(u)) u = e?.id;
                    return string.IsNullOrWhiteSpace(u) ? null : u;
                }
                catch { return null; }                // a broken cache must not block sign-in
            }
        }

        public static void Remember(string url, string id)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(FilePath) ?? "";
                if (dir.Length > 0) Directory.CreateDirectory(dir);
                // Nulls are stored as empty strings, and those read back as nothing remembered.
                var e = new Entry { url = url ?? "", id = id ?? "",
                                    at = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
                // The whole file is replaced each time, so only the last target is kept.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(e));
            }
            catch { /* remembering is a convenience, never fatal */ }
        }

        private sealed class Entry
        {
            public string url { get; set; } = "";
            public string id  { get; set; } = "";
            public string at  { get; set; } = "";
        }
    }
}
