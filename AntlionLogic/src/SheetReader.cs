/*
 * Turns a parsed workbook into SheetInputs and appends coded Warning records instead of stopping
 * on bad cells. Read runs a fixed sequence: it checks the schema version (writing schema_version
 * and project_id back onto the book), reports repeated column names, then reads the settings, the
 * section rows and the tiers. Settings pages are key/value tables searched case-insensitively by
 * the lookup helpers. Blank or unreadable cells leave the defaults already on SheetInputs. The
 * result counts as usable only when at least one section row was read.
 */
using System.Globalization;
using Antlion.Contract;

namespace Antlion.Logic;

public static class SheetReader
{
    /// <summary>
    /// Names of the pages this reader looks up. A new array is built on each access.
    /// </summary>
    public static IReadOnlyList<string> InputPages => new[]
    {
        "10_INPUT_SECTION", "11_INPUT_SETTINGS", "12_INPUT_TIER", "_SCHEMA",
    };

    /// <summary>
    /// The caller owns warnings and may pass a list that already has entries. A null book adds
    /// TR001 and returns a SheetInputs whose ok is left at its default.
    /// </summary>
    public static SheetInputs Read(SheetBook? book, List<Warning> warnings)
    {
        var o = new SheetInputs();
        if (book is null)
        {
            warnings.Add(W("ERROR", "TR001", "Nothing was read from the workbook."));
            return o;
        }

        // Each step appends its own warnings, so the list follows this order of steps.
        CheckSchema(book, warnings);
        WarnDuplicateHeaders(book, warnings);
        ReadSettings(book, o, warnings);
        ReadSection(book, o, warnings);
        ReadTiers(book, o, warnings);

        // Only section rows decide ok. Missing settings or tiers only produce warnings.
        o.ok = o.rows.Count > 0;
        o.summary =
            $"rows={o.rows.Count}{(o.auto_indexed ? "(auto-index)" : "")} tiers={o.tiers.Count} " +
            $"eye_h={F(o.eye_horizontal_offset)} eye_v={F(o.eye_vertical_offset)} " +
            $"wc_eye_v={F(o.wc_eye_vertical_offset)} wc_eye_h={F(o.wc_eye_horizontal_offset)} " +
            $"slab_t={F(o.slab_t)} min_c={F(o.min_c_value)} mode={o.c_value_mode}";
        return o;
    }

    // Reads the version from _SCHEMA and warns when the workbook is newer or older than
    // this build. A workbook without a version is read as-is.
    private static void CheckSchema(SheetBook book, List<Warning> warnings)
    {
        // The book's own schema_version is the fallback. A non-blank _SCHEMA value replaces it and
        // is trimmed.
        var version = book.schema_version;
        if (book.pages.TryGetValue("_SCHEMA", out var schema))
        {
            var v = Lookup(schema, "schema_version");
            if (!string.IsNullOrWhiteSpace(v)) version = v.Trim();
            var id = Lookup(schema, "project_id");
            if (!string.IsNullOrWhiteSpace(id)) book.project_id = id.Trim();
        }
        // With no version anywhere, no schema warning is given at all.
        if (string.IsNullOrWhiteSpace(version)) return;
        book.schema_version = version;

        // From the messages, a positive result means the workbook is newer than 1.5 and a negative
        // one means it is older.
        var cmp = SheetMigration.CompareVersion(version, "1.5");
        if (cmp is null) return;                                   // unparseable version
        if (cmp > 0)
        {
            warnings.Add(W("ERROR", "TR002",
                $"This workbook is schema {version} but the plugin knows 1.5. Update Antlion."));
            return;
        }
        if (cmp < 0)
        {
            var missing = "";
            // The list of missing keys is built only when the settings page exists and holds a
            // settings table. If a page is absent, s or t stays null and is passed to
            // LegacyNamesIn as it is.
            if (book.pages.TryGetValue("11_INPUT_SETTINGS", out var s) && SheetMigration.HasSettingsTable(s))
            {
                var miss = SheetMigration.MissingKeys(s);
                missing = miss.Count == 0
                    ? " No setting is missing."
                    : $" Not in this workbook, so the default was used: {string.Join(", ", miss)}. " +
                      "Right-click Google Workbook or Excel Workbook " +
                      "and choose Bring this workbook up to date to add them.";
            }
            book.pages.TryGetValue("12_INPUT_TIER", out var t);
            var legacy = SheetMigration.LegacyNamesIn(s, t);
            if (legacy.Count > 0)
                missing += " Old names " + string.Join(", ", legacy) +
                           " were read as their new wheelchair_ names; Bring this workbook up to date" +
                           " renames them in the sheet without touching the values.";
            warnings.Add(W("HINT", "TR003",
                $"This workbook is schema {version}, older than 1.5. Values were read as-is." + missing));
        }
    }

    private static void ReadSettings(SheetBook book, SheetInputs o, List<Warning> warnings)
    {
        if (!book.pages.TryGetValue("11_INPUT_SETTINGS", out var page))
        {
            warnings.Add(W("WARNING", "TR004", "No 11_INPUT_SETTINGS page - defaults were used for every setting."));
            return;
        }
        // Counts settings that had a non-blank value under either the canonical or a legacy name.
        var seen = 0;
        foreach (var k in SheetTemplate.Settings)
        {
            // key tracks the name actually found in the sheet, so messages and the unit lookup use
            // the legacy name when that is what matched.
            var key = k.Key;
            var raw = Lookup(page, k.Key);
            // The canonical name wins. Legacy names are tried in LegacyOf order, and the first
            // non-blank one is used.
            if (string.IsNullOrWhiteSpace(raw))               // canon missing -> an old name decides
                foreach (var old in SheetTemplate.LegacyOf(k.Key))
                {
                    var found = Lookup(page, old);
                    if (!string.IsNullOrWhiteSpace(found)) { raw = found; key = old; break; }
                }
            if (string.IsNullOrWhiteSpace(raw)) continue;      // row missing -> keep default
            seen++;

            if (k.Key == "wheelchair_merge")
            {
                // An unreadable value adds TR016 and leaves o.wc_merge as it was.
                var b = BoolOrNull(raw);
                if (b is null) warnings.Add(W("WARNING", "TR016", $"{key} = \"{raw}\" is not TRUE or FALSE - FALSE was used."));
                else o.wc_merge = b.Value;
                continue;
            }
            if (k.Key == "c_value_mode")
            {
                // Both the cell and every known mode go through Canon before comparing, and the
                // canonical form is what gets stored.
                var m = PortValueLists.Canon(raw);
                var known = false;
                foreach (var mode in PortValueLists.AnalysisCValueModes)
                    if (PortValueLists.Canon(mode) == m) { known = true; break; }
                if (!known)
                    warnings.Add(W("WARNING", "TR006", $"c_value_mode \"{raw}\" is not a known mode - STANDARD was used."));
                else o.c_value_mode = m;
                continue;
            }
            // A non-numeric value keeps the default. The warning quotes k.Value as that default
            // text.
            if (!Num(raw, out var v)) { warnings.Add(W("WARNING", "TR005", $"{key} = \"{raw}\" is not a number - the default {k.Value} was used.")); continue; }
            // Only settings with a unit get the unit and range checks. Because of the else, a unit
            // mismatch skips the range check.
            if (k.Unit.Length > 0)
            {
                // Reads the "unit" column of the same row that supplied the value.
                var unitCell = LookupCol(page, key, "unit");
                if (unitCell.Length > 0 && !string.Equals(unitCell, k.Unit, StringComparison.OrdinalIgnoreCase))
                    warnings.Add(W("WARNING", "TR020",
                        $"{key} is written in {unitCell} but this document is in {k.Unit} - the value {raw} was used as {k.Unit}. " +
                        $"Convert it or use a workbook made in this document."));
                else if ((Num(k.Min, out var lo) && v < lo) || (Num(k.Max, out var hi) && v > hi))
                    warnings.Add(W("WARNING", "TR021",
                        $"{key} = {raw} is outside the usual range {k.Min} to {k.Max} {k.Unit} - it was used as " +
                        $"given. Check for a typo."));
            }
            // The value is stored even after a TR020 or TR021 warning. A numeric key not named
            // here is checked but not stored.
            switch (k.Key)
            {
                case "eye_horizontal_offset":            o.eye_horizontal_offset = v; break;
                case "eye_vertical_offset":              o.eye_vertical_offset = v; break;
                case "slab_t":                           o.slab_t = v; break;
                case "min_c_value":                      o.min_c_value = v; break;
                case "wheelchair_eye_vertical_offset":   o.wc_eye_vertical_offset = v; break;
                case "wheelchair_eye_horizontal_offset": o.wc_eye_horizontal_offset = v; break;
            }
        }

        if (seen == 0) warnings.Add(W("WARNING", "TR007", "11_INPUT_SETTINGS has no recognized keys - defaults were used."));
    }

    private static void ReadSection(SheetBook book, SheetInputs o, List<Warning> warnings)
    {
        if (!book.pages.TryGetValue("10_INPUT_SECTION", out var page))
        {
            warnings.Add(W("ERROR", "TR008", "No 10_INPUT_SECTION page in this workbook."));
            return;
        }
        var missing = new List<string>();
        // Headers are matched trimmed and case-insensitively. If any required column is absent, no
        // rows are read.
        foreach (var c in SheetTemplate.SectionRequired) if (!HasHeader(page, c)) missing.Add(c);
        if (missing.Count > 0)
        {
            warnings.Add(W("ERROR", "TR009", $"10_INPUT_SECTION is missing required column(s): {string.Join(", ", missing)}."));
            return;
        }

        // autoIndex counts rows that were read, not rows on the page. With rows 1 and 3 read and
        // row 2 skipped, the auto indexes are 0 and 1.
        var skipped = 0;
        var autoIndex = 0;
        var explicitIndex = false;
        var unread = new List<string>();
        for (var i = 0; i < page.rows.Count; i++)
        {
            var r = page.rows[i];
            // tread_depth is the only cell that decides whether a row is skipped. Other bad cells
            // become null or default and are reported through Unread.
            if (!Num(Get(r, "tread_depth"), out var tread)) { skipped++; continue; }
            var row = new SectionRow { tread_depth = tread };
            row.riser_height = NumOrNull(Get(r, "riser_height"));
            Unread(unread, i, r, "riser_height", false);
            // A fractional row_index is truncated toward zero, so 2.7 becomes 2.
            if (Num(Get(r, "row_index"), out var ri))
            { row.index = (int)ri; explicitIndex = true; }
            else { row.index = autoIndex; Unread(unread, i, r, "row_index", false); }
            // The counter also advances for rows with an explicit index. For example, an explicit
            // 5 followed by a blank row_index gives the second row 1.
            autoIndex++;
            row.tier_label = Get(r, "tier_label").Trim();
            row.seat_count = Num(Get(r, "seat_count"), out var sc) ? (int)sc : null;    // a blank count leaves seat_count empty; the row is still read
            Unread(unread, i, r, "seat_count", false);
            o.rows.Add(row);
        }
        // A single numeric row_index anywhere turns auto_indexed off, even when other rows were
        // auto-numbered.
        o.auto_indexed = o.rows.Count > 0 && !explicitIndex;
        if (skipped > 0) warnings.Add(W("WARNING", "TR010", $"{skipped} row(s) in 10_INPUT_SECTION had a blank or non-numeric required cell and were skipped."));
        WarnUnread(warnings, "10_INPUT_SECTION", unread);
        // With no rows, Read also sets ok to false.
        if (o.rows.Count == 0) warnings.Add(W("ERROR", "TR011", "10_INPUT_SECTION has no usable rows."));
    }

    private static void ReadTiers(SheetBook book, SheetInputs o, List<Warning> warnings)
    {
        // Without this page o.tiers stays empty.
        if (!book.pages.TryGetValue("12_INPUT_TIER", out var page)) return;   // absent is not an error
        var unread = new List<string>();

        for (var i = 0; i < page.rows.Count; i++)
        {
            var r = page.rows[i];
            // The default tier_index is the row's position, because every row is added to o.tiers.
            var t = new TierStart { tier_index = o.tiers.Count };
            if (Num(Get(r, "tier_index"), out var idx)) t.tier_index = (int)idx;
            else warnings.Add(W("WARNING", "TR017", $"Row {i + 1} of 12_INPUT_TIER has a blank or non-numeric tier_index - its position ({t.tier_index}) was used."));

            // Upper-casing makes the mode case-insensitive. A blank mode means START_LINE for tier
            // 0 and PREV_TIER for any other tier.
            var mode = Get(r, "start_mode").Trim().ToUpperInvariant();
            if (mode.Length == 0) mode = t.tier_index == 0 ? "START_LINE" : "PREV_TIER";
            if (mode != "START_LINE" && mode != "FOCAL" && mode != "PREV_TIER")
            { warnings.Add(W("WARNING", "TR012", $"start_mode \"{Get(r, "start_mode")}\" on tier {t.tier_index + 1} (tier_index {t.tier_index}) is not a known mode - START_LINE was used.")); mode = "START_LINE"; }
            // This check runs after defaulting and validation, so an explicit or defaulted
            // PREV_TIER on tier 0 both end as START_LINE.
            if (t.tier_index == 0 && mode == "PREV_TIER")
            { warnings.Add(W("WARNING", "TR013", "Tier 1 (tier_index 0) cannot be PREV_TIER - there is no tier below it. START_LINE was used.")); mode = "START_LINE"; }
            t.start_mode = mode;

            // The non-short-circuit | parses both cells. A failed one is 0 because Num zeroes its
            // output, while the other keeps its parsed value.
            if (!Num(Get(r, "start_h"), out var sh) | !Num(Get(r, "start_v"), out var sv))
                warnings.Add(W("WARNING", "TR014", $"Tier {t.tier_index + 1} (tier_index {t.tier_index}) has a blank or non-numeric start_h / start_v - 0 was used."));
            t.start_h = sh; t.start_v = sv;

            t.tier_label = Get(r, "tier_label").Trim();
            t.solid_height = NumOrNull(Get(r, "solid_height"));
            t.solid_thickness = NumOrNull(Get(r, "solid_thickness"));
            t.solid_depth_minus = NumOrNull(Get(r, "solid_depth_minus"));
            // wheelchair_row is preferred whenever the row has that key, even if it is blank.
            // Otherwise the older wc_row column is read.
            var wcCol = r.ContainsKey("wheelchair_row") ? "wheelchair_row" : "wc_row";
            t.wc_row = BoolOrNull(Get(r, wcCol));
            Unread(unread, i, r, "solid_height", false);
            Unread(unread, i, r, "solid_thickness", false);
            Unread(unread, i, r, "solid_depth_minus", false);
            Unread(unread, i, r, wcCol, true);
            o.tiers.Add(t);
        }
        WarnUnread(warnings, "12_INPUT_TIER", unread);

        // Every row stays in o.tiers. A TR018 warning is added for each repeat after the first,
        // and then the list is sorted ascending by tier_index.
        var seen = new HashSet<int>();
        foreach (var t in o.tiers)
            if (!seen.Add(t.tier_index))
                warnings.Add(W("WARNING", "TR018", $"tier_index {t.tier_index} appears more than once in 12_INPUT_TIER - the first row is used."));
        o.tiers.Sort((a, b) => a.tier_index.CompareTo(b.tier_index));
    }

    // Only the leftmost of two same-named columns is read, so repeated headers are reported.
    private static void WarnDuplicateHeaders(SheetBook book, List<Warning> warnings)
    {
        // _SCHEMA is not scanned.
        foreach (var name in new[] { "10_INPUT_SECTION", "11_INPUT_SETTINGS", "12_INPUT_TIER" })
        {
            if (!book.pages.TryGetValue(name, out var page)) continue;
            // Names are compared case-insensitively, so "Key" and "key" count as a repeat. A third
            // copy is reported against the first column.
            var first = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var dupes = new List<string>();
            for (var c = 0; c < page.headers.Count; c++)
            {
                // Null or blank header cells are skipped.
                var h = (page.headers[c] ?? "").Trim();
                if (h.Length == 0) continue;
                if (first.TryGetValue(h, out var was)) dupes.Add($"{h} (columns {ColName(was)} and {ColName(c)})");
                else first[h] = c;
            }
            if (dupes.Count > 0)
                warnings.Add(W("WARNING", "TR022",
                    $"{name} has the same column name more than once: {string.Join(", ", dupes)}. " +
                    $"Only the leftmost column is read - delete or rename the other one."));
        }
    }

    /// <summary>
    /// Converts a zero-based column number to spreadsheet letters in bijective base 26. For 27:
    /// n=28 gives r=1 ('B') and n=1, which gives r=0 ('A'), so the result is "AB". 0 becomes "A"
    /// and 25 becomes "Z".
    /// </summary>
    internal static string ColName(int c)
    {
        var n = c + 1; var s = "";
        while (n > 0) { var r = (n - 1) % 26; s = (char)('A' + r) + s; n = (n - 1) / 26; }
        return s;
    }

    // --- lookups -----------------------------------------------------------

    public static string Lookup(SheetPage page, string key)
    {
        // The first row whose trimmed key matches case-insensitively wins, and its value is
        // trimmed. A missing key and a blank value both return "".
        foreach (var r in page.rows)
            if (string.Equals(Get(r, "key").Trim(), key, StringComparison.OrdinalIgnoreCase))
                return Get(r, "value").Trim();
        return "";
    }

    // Another column of the row whose key matches.
    private static string LookupCol(SheetPage page, string key, string col)
    {
        foreach (var r in page.rows)
            if (string.Equals(Get(r, "key").Trim(), key, StringComparison.OrdinalIgnoreCase))
                return Get(r, col).Trim();
        return "";
    }

    /// <summary>
    /// A missing column and a null cell both read as "".
    /// </summary>
    private static string Get(Dictionary<string, string> row, string col)
        => row.TryGetValue(col, out var v) ? v ?? "" : "";

    private static bool HasHeader(SheetPage page, string name)
    {
        foreach (var h in page.headers)
            if (string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Uses the invariant culture, so a comma is only a thousands separator: "1,200.5" gives 1200.5
    /// and "1e3" gives 1000. Blank input returns false with v=0.
    /// </summary>
    private static bool Num(string s, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        return double.TryParse(s.Trim(),
            NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out v);
    }
    private static double? NumOrNull(string s) => Num(s, out var v) ? v : null;

    /// <summary>
    /// Accepts TRUE/FALSE, 1/0, Y/N and YES/NO in any case. Anything else returns null, the same as
    /// a blank cell.
    /// </summary>
    private static bool? BoolOrNull(string s)
    {
        var u = (s ?? "").Trim().ToUpperInvariant();
        if (u.Length == 0) return null;
        if (u == "TRUE" || u == "1" || u == "Y" || u == "YES") return true;
        if (u == "FALSE" || u == "0" || u == "N" || u == "NO") return false;
        return null;
    }

    // A blank cell is fine; text where a number or TRUE/FALSE belongs is collected
    // so it can be reported.
    private static void Unread(List<string> into, int i, Dictionary<string, string> r, string col, bool isBool)
    {
        // Row numbers are i+1, counted from the first data row of page.rows.
        var raw = Get(r, col).Trim();
        if (raw.Length == 0) return;
        if (!(isBool ? BoolOrNull(raw).HasValue : Num(raw, out _)))
            into.Add($"row {i + 1} {col} \"{raw}\"");
    }

    private static void WarnUnread(List<Warning> warnings, string page, List<string> unread)
    {
        if (unread.Count == 0) return;
        // At most five cells are quoted. With 8 entries, five are shown followed by "and 3 more".
        var shown = string.Join(", ", unread.GetRange(0, Math.Min(5, unread.Count)))
                    + (unread.Count > 5 ? $" and {unread.Count - 5} more" : "");
        warnings.Add(W("WARNING", "TR019", $"{unread.Count} cell(s) in {page} could not be read and were treated as empty: {shown}."));
    }

    /// <summary>
    /// Up to three decimals in invariant form, so 1.23456 becomes "1.235" and 2 becomes "2".
    /// </summary>
    private static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
    private static Warning W(string level, string code, string msg) => new() { level = level, code = code, message = msg };
}
