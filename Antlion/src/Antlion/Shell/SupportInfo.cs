/*
 * Records the most recent error as a single timestamped line and collects environment details into
 * ordered key/value pairs for a problem report. Each probe runs through Safe, so a failing lookup
 * becomes a placeholder instead of aborting the collection. PrefillUrl renders those pairs as a
 * query string on the form link, and ClipboardText renders them as text lines. OpenInBrowser and
 * CopyToClipboard return false on failure. TierTree sorts parallel item and tier lists into
 * Grasshopper data trees, with one branch per tier index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Antlion.Logic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Microsoft.Win32;
using Rhino;
using SynoFen.Licensing;

namespace Antlion.Shell;

/// <summary>Support tooling: the last error is recorded, and a problem report collects
/// the environment for the clipboard and for a prefilled feedback form opened in the
/// browser.</summary>
internal static class SupportInfo
{
    internal const string FormUrl = "https://tally.so/r/FORM_ID";
    internal const string PublicReportPage = "https://synofen.github.io/antlion/troubleshooting/#report-a-problem";
    /// <summary>
    /// Maximum number of characters of last_error kept in the URL before "..." is appended.
    /// </summary>
    const int UrlErrorMax = 300;
    /// <summary>
    /// Guards _lastError and _lastErrorAt together, so a reader never pairs one message with
    /// another message's time.
    /// </summary>
    static readonly object _gate = new object();
    static string _lastError;          // one line
    static DateTime _lastErrorAt;      // local

    /// <summary>Record the last error as one line, prefixed with the component that
    /// reports it.</summary>
    internal static void NoteError(string component, string message)
    {
        // Blank or whitespace-only messages are ignored and leave any earlier error in place.
        if (string.IsNullOrWhiteSpace(message)) return;
        // Drops empty pieces after splitting on CR and LF, so "a\r\nb" becomes "a b" rather than
        // "a  b".
        string clean = string.Join(" ",
            message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        lock (_gate)
        {
            _lastError = component + ": " + clean;
            _lastErrorAt = DateTime.Now;
        }
    }

    /// <summary>The environment block: product, versions, OS, unit system, license key
    /// tail and the last recorded error.</summary>
    internal static List<KeyValuePair<string, string>> Collect()
    {
        string err, when;
        // With nothing recorded, err is "none" and when is empty, so last_error below is just
        // "none" with no timestamp.
        lock (_gate) { err = _lastError ?? "none"; when = _lastError == null ? "" : _lastErrorAt.ToString("yyyy-MM-dd HH:mm:ss"); }
        return new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("product", "antlion"),
            new KeyValuePair<string, string>("plugin_version", AntlionComponent.PluginVersionLabel),
            new KeyValuePair<string, string>("asm_mvid",
                Safe(() => typeof(Cut001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8))),
            new KeyValuePair<string, string>("host_version", Safe(HostVersion)),
            new KeyValuePair<string, string>("os", Safe(OsText)),
            new KeyValuePair<string, string>("unit_system",
                Safe(() => RhinoDoc.ActiveDoc?.ModelUnitSystem.ToString() ?? "no document")),
            new KeyValuePair<string, string>("license_tail", Safe(LicenseTail)),
            new KeyValuePair<string, string>("last_error", err.Length == 0 || when.Length == 0 ? err : err + " (" + when + ")"),
        };
    }

    /// <summary>The prefill link, with the error shortened for browsers.</summary>
    internal static string PrefillUrl(List<KeyValuePair<string, string>> fields)
    {
        // The first pair is joined with '?' and every later pair with '&'.
        var sb = new StringBuilder(FormUrl);
        char c = '?';
        foreach (var kv in fields)
        {
            string v = kv.Value;
            if (kv.Key == "last_error")
            {
                // The value is flattened again because the fields list may have been edited after
                // Collect. It is then cut to 300 characters plus "...", so at most 303 characters
                // before escaping.
                v = string.Join(" ", v.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                if (v.Length > UrlErrorMax) v = v.Substring(0, UrlErrorMax) + "...";
            }
            // Only values are escaped; keys are appended as they are.
            sb.Append(c).Append(kv.Key).Append('=').Append(Uri.EscapeDataString(v));
            c = '&';
        }
        return sb.ToString();
    }

    /// <summary>The clipboard body: same pairs, one per line.</summary>
    internal static string ClipboardText(List<KeyValuePair<string, string>> fields)
    {
        var sb = new StringBuilder("Antlion problem report - environment\r\n");
        foreach (var kv in fields) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>Open the prefilled form in the browser; false on any failure.</summary>
    internal static bool OpenInBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
        catch { return false; }
    }

    /// <summary>Copy to the clipboard; true when it stuck.</summary>
    internal static bool CopyToClipboard(string text)
    {
        // Arguments: keep the data after the process exits, and retry up to 5 times at 100 ms
        // intervals if the clipboard is busy.
        try { Clipboard.SetDataObject(text, true, 5, 100); return true; }
        catch { return false; }
    }

    static string HostVersion() =>
        RhinoApp.ExeVersion + " SR" + RhinoApp.ExeServiceRelease + " (" + RhinoApp.Version + ")";

    static string OsText()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimeInformation.OSDescription;
        int build = Environment.OSVersion.Version.Build;
        // Windows 11 is told apart by build number, 22000 or higher.
        string basis = build >= 22000 ? "Windows 11" : "Windows 10";
        using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // If the registry key or a value is missing, the version text and the ".UBR" suffix
            // are left out. For example, build 22631 with UBR 3007 gives "(build 22631.3007)".
            string displayVersion = k?.GetValue("DisplayVersion") as string ?? "";
            object ubr = k?.GetValue("UBR");
            return basis + (displayVersion.Length > 0 ? " " + displayVersion : "")
                + " (build " + build + (ubr != null ? "." + ubr : "") + ")";
        }
    }

    /// <summary>Last six characters of the license key: the first usable record,
    /// otherwise the first record.</summary>
    static string LicenseTail()
    {
        var all = LicenseCache.All();
        // Prefers the first usable record and falls back to the first record. An empty cache
        // yields null, which becomes "none" below.
        LicenseRecord r = all.FirstOrDefault(x => x.IsUsable) ?? all.FirstOrDefault();
        string key = (r?.Key ?? "").Trim();
        if (key.Length == 0) return "none";
        // A key "abcd-1234xy" yields "1234XY"; keys of six characters or fewer are kept whole.
        string tail = key.Length <= 6 ? key : key.Substring(key.Length - 6);
        return tail.ToUpperInvariant();
    }

    /// <summary>
    /// A null result becomes "". An exception becomes "unavailable (TypeName)", so one failing
    /// probe does not stop the report.
    /// </summary>
    static string Safe(Func<string> f) { try { return f() ?? ""; } catch (Exception e) { return "unavailable (" + e.GetType().Name + ")"; } }
}

/// <summary>Sorts items into one data-tree branch per tier.</summary>
internal static class TierTree
{
    public static GH_Structure<TGoo> Build<TItem, TGoo>(
        IList<TItem> items, IList<int> tiers, int tierCount,
        Func<TItem, TGoo> wrap, bool keepNull = false)
        where TGoo : class, IGH_Goo
    {
        var tree = new GH_Structure<TGoo>();
        // max starts at tierCount-1 and grows to the largest tier seen. For example, tierCount 3
        // with tiers {0, 5} gives branches 0 to 5.
        int max = tierCount - 1;
        if (tiers != null) for (int i = 0; i < tiers.Count; i++) if (tiers[i] > max) max = tiers[i];

        var branch = new Dictionary<int, List<TGoo>>();
        // Branches are created up front in ascending order, so empty tiers still appear and the
        // paths come out sorted.
        for (int t = 0; t <= max; t++) Branch(t);

        List<TGoo> Branch(int t)
        {
            // Caches the list from EnsurePath so each tier's path is looked up only once.
            if (!branch.TryGetValue(t, out var list)) { list = tree.EnsurePath(new GH_Path(t)); branch[t] = list; }
            return list;
        }

        if (items != null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Null items are skipped unless keepNull is set; in that case they are added as
                // null entries.
                if (items[i] == null && !keepNull) continue;
                int t;
                // Without tiers, every item goes to branch 0. Items past the end of tiers, or with
                // a negative tier, are dropped.
                if (tiers == null) t = 0;
                else if (i >= tiers.Count || tiers[i] < 0) continue;
                else t = tiers[i];
                Branch(t).Add(items[i] != null ? wrap(items[i]) : null);
            }
        }
        return tree;
    }

    public static int UnknownCount<TItem>(IList<TItem> items, IList<int> tiers)
    {
        // Counts non-null items that Build drops for a missing or negative tier. This is zero when
        // tiers is null, because then everything lands in branch 0.
        if (items == null || tiers == null) return 0;
        int n = 0;
        for (int i = 0; i < items.Count; i++)
            if (items[i] != null && (i >= tiers.Count || tiers[i] < 0)) n++;
        return n;
    }

    public static GH_Structure<GH_Curve> Curves(IList<Rhino.Geometry.Curve> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, c => new GH_Curve(c)); }

    public static GH_Structure<GH_Number> Numbers(IList<double> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, v => new GH_Number(v)); }

    public static GH_Structure<GH_Brep> Breps(IList<Rhino.Geometry.Brep> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, b => new GH_Brep(b)); }

    public static GH_Structure<GH_Point> Points(IList<Rhino.Geometry.Point3d> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, p => new GH_Point(p)); }

    public static GH_Structure<GH_String> Strings(IList<string> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, s => new GH_String(s)); }

    public static GH_Structure<GH_Colour> Colors(IList<System.Drawing.Color> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, c => new GH_Colour(c)); }

    /// <summary>
    /// keepNull keeps the positions of null hatches inside each branch.
    /// </summary>
    public static GH_Structure<GH_Hatch> Hatches(IList<Rhino.Geometry.Hatch> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, h => new GH_Hatch(h), keepNull: true); }

    /// <summary>Like Curves, but null items keep their slot as an empty entry, so the
    /// tree mirrors the array.</summary>
    public static GH_Structure<GH_Curve> CurvesN(IList<Rhino.Geometry.Curve> items, IList<int> tiers, int tierCount)
    { return Build(items, tiers, tierCount, c => new GH_Curve(c), keepNull: true); }
}
