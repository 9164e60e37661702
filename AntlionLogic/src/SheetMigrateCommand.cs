/*
 * Plans a template refresh of a workbook as pure data: each static helper reads sheet grids or
 * parsed pages and returns replacement grids, cell edits or rows to append, and records what it
 * planned in a SheetMigrateReport. Legacy renaming covers result pages (exact cells, kind-column
 * values, composite ids) and settings keys and tier headers. MissingKeys counts a populated legacy
 * spelling as present, so rows appended for missing settings do not duplicate a key that
 * LegacyRelabels renames. README refresh rebuilds the template README and diffs it as text, and
 * the version helpers compare dotted numbers against "1.5" to decide whether a workbook is current
 * or too new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;

namespace Antlion.Logic
{
    // Template refresh: present-if-missing + add-if-missing. Keys already
    // present are never rewritten. Cancel = no write.
    public static class SheetMigration
    {
        // ----- pure planning -----

        // Pages this command may touch.
        public static readonly string[] Pages = new[]
        {
            "11_INPUT_SETTINGS", "_SCHEMA", "12_INPUT_TIER", "00_README",
            "80_RESULT_ROWS", "82_RESULT_SEAT", "83_RESULT_ZONE",
            "87_RESULT_SEAT_CVALUE", "88_RESULT_SEAT_SUMMARY"
        };

        // ----- legacy result-label relabel -----

        /// <summary>
        /// Result pages that may still carry legacy wheelchair labels.
        /// </summary>
        static readonly string[] LegacyResultPages = new[]
        {
            "80_RESULT_ROWS", "82_RESULT_SEAT", "83_RESULT_ZONE",
            "87_RESULT_SEAT_CVALUE", "88_RESULT_SEAT_SUMMARY"
        };
        // The rename map — EXACT cells only (substrings would also hit
        // unrelated labels).
        static readonly System.Collections.Generic.Dictionary<string, string> LegacyResultCells =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["▸ SEAT_WC"] = "▸ SEAT_WHEELCHAIR", // section divider
                ["wc_units"] = "wheelchair_units",
                ["wc_spaces"] = "wheelchair_spaces",
                ["wc_companions"] = "companion_seats",
                ["wc_row"] = "wheelchair_row"
            };
        /// <summary>Composite ITEM ids ("T2 WC_COMP 3") are rewritten with the
        /// kind token renamed and the counter kept.</summary>
        static readonly System.Text.RegularExpressions.Regex LegacyWcId =
            new System.Text.RegularExpressions.Regex(@"^T(\d+) (WC|WC_COMP) (\d+)$");

        /// <summary>
        /// Per-page replacements of legacy RESULT labels.
        /// Key = page name, value = REPLACEMENT grid for that page
        /// (a copy with only the renamed cells changed, every other cell verbatim).
        /// Pages without any rename are left out.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>>
            LegacyResultRelabels(
                System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<string>>> grids,
                SheetMigrateReport rep)
        {
            // Ordinal keys; a page gets an entry only when at least one cell was renamed, so the
            // caller can replace just those pages and leave the rest alone.
            var fixes = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.List<System.Collections.Generic.List<string>>>(StringComparer.Ordinal);
            foreach (string p in LegacyResultPages)
            {
                System.Collections.Generic.List<System.Collections.Generic.List<string>> g;
                // A page absent from the input or mapped to null is skipped with no report entry.
                if (!grids.TryGetValue(p, out g) || g == null) continue;
                // deep copy — verbatim other cells, mutate only the copy
                var cp = new System.Collections.Generic.List<System.Collections.Generic.List<string>>(g.Count);
                // Each row becomes a new list, so renames on cp never reach the caller's grids;
                // the strings are shared, which is harmless because strings are immutable.
                foreach (var r in g) cp.Add(new System.Collections.Generic.List<string>(r));
                int renamed = 0;
                // kind/id columns of the current table (scanned per band);
                // a section marker row resets them.
                int kc = -1, ic = -1;
                // kc and ic carry over from row to row until the next marker or header row, so
                // every data row of a band is checked against the columns found in that band's
                // header.
                for (int rIdx = 0; rIdx < cp.Count; rIdx++)
                {
                    var r = cp[rIdx];
                    // A marker row resets the columns but still falls through to the cell loop,
                    // e.g. "▸ SEAT_WC" clears kc and ic and is then renamed to "▸ SEAT_WHEELCHAIR"
                    // by the exact map.
                    if (r.Count > 0 && (r[0] ?? "").StartsWith("▸", StringComparison.Ordinal)) kc = ic = -1;
                    else
                    {
                        int k2 = ColOf(r, "kind");
                        // A row with a "kind" cell is taken as the table header and skipped by
                        // continue, so its own cells are never renamed; if it has no "id" cell, ic
                        // is -1 and the id rewrite cannot fire in that band.
                        if (k2 >= 0) { kc = k2; ic = ColOf(r, "id"); continue; }
                    }
                    for (int c = 0; c < r.Count; c++)
                    {
                        // Lookup uses the trimmed text, but a hit overwrites the whole cell, so
                        // any surrounding whitespace is dropped.
                        string k = (r[c] ?? "").Trim();
                        string repl;
                        if (LegacyResultCells.TryGetValue(k, out repl))
                        { r[c] = repl; renamed++; continue; }
                        // legacy kind values in the kind column
                        if (c == kc && (k == "WC" || k == "WC_COMP")) { r[c] = CmapCommon.ItemKindLabel(k); renamed++; continue; }
                        // ITEM ids embedding the legacy kind token ("T2 WC_COMP 3")
                        // rename the kind token only, the counter keeps its
                        // ORIGINAL digits.
                        if (c == ic)
                        {
                            // Example: "T2 WC_COMP 3" yields groups "2", "WC_COMP", "3" and
                            // becomes "T2 " + ItemKindLabel("WC_COMP") + " 3"; the anchors reject
                            // text such as "T2 WC_COMPX 3".
                            var m = SheetMigration.LegacyWcId.Match(k);
                            if (m.Success)
                            { r[c] = "T" + m.Groups[1].Value + " " + CmapCommon.ItemKindLabel(m.Groups[2].Value) + " " + m.Groups[3].Value; renamed++; }
                        }
                    }
                }
                // Pages with no renames appear neither in the result nor in the report.
                if (renamed == 0) continue;
                fixes[p] = cp;
                // Reports one entry per page with its count, e.g. "82_RESULT_SEAT (4 cell(s))".
                rep.RenamedLabels.Add(p + " (" + renamed + " cell(s))");
            }
            return fixes;
        }

        // Legacy key renames on 11_INPUT_SETTINGS (key column) and 12_INPUT_TIER (header cells).
        public static System.Collections.Generic.List<SheetCellEdit> LegacyRelabels(
            System.Collections.Generic.List<System.Collections.Generic.List<string>> settingsGrid,
            System.Collections.Generic.List<System.Collections.Generic.List<string>> tierGrid,
            SheetMigrateReport rep)
        {
            var planned = new System.Collections.Generic.List<SheetCellEdit>();
            // The header is the first row with any non-blank cell; a null or blank grid gives -1
            // and the settings page is skipped.
            int hr = HeaderRow(settingsGrid);
            if (hr >= 0)
            {
                var rows = settingsGrid;
                int keyCol = ColOf(rows[hr], "key");
                int descCol = ColOf(rows[hr], "description");
                if (keyCol >= 0)
                {
                    // Every key present below the header, trimmed and case-insensitive, so a
                    // rename is refused when its target name already exists.
                    var have = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int r = hr + 1; r < rows.Count; r++)
                    {
                        string k = Cell(rows[r], keyCol).Trim();
                        if (k.Length > 0) have.Add(k);
                    }
                    for (int r = hr + 1; r < rows.Count; r++)
                    {
                        string key = Cell(rows[r], keyCol).Trim();
                        string legacy;
                        // LegacyKeys maps the key found in the sheet to the name written into the
                        // cell, held here in the variable legacy.
                        if (!SheetTemplate.LegacyKeys.TryGetValue(key, out legacy)) continue;
                        // Writing the mapped name here would create a second row with the same
                        // key, so the row is left as is and listed in LegacyKept.
                        if (have.Contains(legacy))
                        {
                            // both present: leave, never auto-delete the user's row
                            rep.LegacyKept.Add(key);
                            continue;
                        }
                        // Row and Col are 0-based indices into the grid passed in; only the key
                        // cell is edited, and the value cell keeps the user's data.
                        planned.Add(new SheetCellEdit { Page = "11_INPUT_SETTINGS", Row = r, Col = keyCol, Text = legacy });
                        rep.RenamedLabels.Add(key + " -> " + legacy);
                        // Recording the new name means a later row whose key maps to the same name
                        // is kept rather than renamed into a duplicate.
                        have.Add(legacy);
                        if (descCol >= 0)
                        {
                            // The description cell is set to the template description of the
                            // mapped key, and only when the text differs, so an unchanged
                            // description produces no edit.
                            foreach (var kd in SheetTemplate.Settings)
                                if (kd.Key == legacy && Cell(rows[r], descCol) != kd.Description)
                                    planned.Add(new SheetCellEdit { Page = "11_INPUT_SETTINGS", Row = r, Col = descCol, Text = kd.Description });
                        }
                    }
                }
            }
            // 12_INPUT_TIER header cells = keys
            int thr = HeaderRow(tierGrid);
            // Tier keys live in the header cells themselves, so the same rename rules apply across
            // row thr, one cell per column.
            if (thr >= 0)
            {
                var hdr = tierGrid[thr];
                var have = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Trim is safe here because blank and null headers were filtered out first.
                foreach (var h in hdr) if (!string.IsNullOrWhiteSpace(h)) have.Add(h.Trim());
                for (int c = 0; c < hdr.Count; c++)
                {
                    string key = (hdr[c] ?? "").Trim();
                    string legacy;
                    if (!SheetTemplate.LegacyKeys.TryGetValue(key, out legacy)) continue;
                    if (have.Contains(legacy)) { rep.LegacyKept.Add(key); continue; }
                    planned.Add(new SheetCellEdit { Page = "12_INPUT_TIER", Row = thr, Col = c, Text = legacy });
                    rep.RenamedLabels.Add(key + " -> " + legacy);
                    have.Add(legacy);
                }
            }
            return planned;
        }

        // Returns the legacy keys present on the two pages (settings key
        // column and tier headers).
        public static System.Collections.Generic.List<string> LegacyNamesIn(
            SheetPage settings, SheetPage tier)
        {
            // Settings keys are read through the "key" column and trimmed, while tier headers are
            // matched untrimmed; null pages add nothing, and a name found twice is listed twice.
            var legacy = new System.Collections.Generic.List<string>();
            if (settings != null)
                foreach (var row in settings.rows)
                {
                    string k;
                    if (row.TryGetValue("key", out k) && k != null && SheetTemplate.LegacyKeys.ContainsKey(k.Trim()))
                        legacy.Add(k.Trim());
                }
            if (tier != null)
                foreach (var h in tier.headers)
                    if (SheetTemplate.LegacyKeys.ContainsKey(h)) legacy.Add(h);
            return legacy;
        }

        // README refresh against the CURRENT template README block;
        // the sheet's "Created <stamp>" row is preserved, and the template's
        // "Created" row is dropped when the sheet has none. Returns the
        // refreshed grid, or null = the sheet README already matches.
        public static System.Collections.Generic.List<System.Collections.Generic.List<string>> ReadmeRefresh(
            System.Collections.Generic.List<System.Collections.Generic.List<string>> readmeGrid)
        {
            if (readmeGrid == null) return null;
            // Builds a fresh template and takes its 00_README block; if no such block exists,
            // nothing is refreshed.
            var fresh = SheetTemplate.Seed("", "");
            var want = fresh.Find(b => b.page == "00_README");
            if (want == null) return null;
            // Flattening the single block gives row lists in the same shape as the sheet grid, so
            // the two can be compared cell by cell.
            var current = SheetGrid.Flatten(new System.Collections.Generic.List<Antlion.Contract.ResultBlock> { want });
            string preservedCreated = null;
            // Only the first sheet row whose column A starts with "Created " is kept, verbatim.
            foreach (var r in readmeGrid)
                if (Cell(r, 0).StartsWith("Created ", StringComparison.Ordinal)) { preservedCreated = Cell(r, 0); break; }
            // Only the first "Created" row of the template is handled; the break also stops
            // RemoveAt from shifting the rows the loop is walking.
            for (int r = 0; r < current.Count; r++)
                if (Cell(current[r], 0).StartsWith("Created ", StringComparison.Ordinal))
                {
                    // a preserved DATE beats the template's stamp;
                    // a row WITHOUT a date stays absent (never fabricated)
                    if (preservedCreated != null) current[r][0] = preservedCreated;
                    else current.RemoveAt(r);
                    break;
                }
            // The comparison ignores trailing empty cells and rows; null tells the caller no write
            // is needed.
            return SameText(readmeGrid, current) ? null : current;
        }
        /// <summary>
        /// Returns the index of the first row with a non-whitespace cell, or -1 for null or
        /// all-blank grids.
        /// </summary>
        static int HeaderRow(System.Collections.Generic.List<System.Collections.Generic.List<string>> grid)
        {
            if (grid == null) return -1;
            for (int r = 0; r < grid.Count; r++)
                foreach (var c in grid[r]) if (!string.IsNullOrWhiteSpace(c)) return r;
            return -1;
        }
        /// <summary>
        /// Returns the first matching column, trimmed and case-insensitive; -1 when absent.
        /// </summary>
        static int ColOf(System.Collections.Generic.List<string> row, string name)
        {
            for (int i = 0; i < row.Count; i++)
                if (string.Equals((row[i] ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        /// <summary>
        /// Out-of-range indices and null cells read as "", so callers can Trim or compare without
        /// checks.
        /// </summary>
        static string Cell(System.Collections.Generic.List<string> row, int c)
        {
            return c >= 0 && c < row.Count ? (row[c] ?? "") : "";
        }
        static bool SameText(System.Collections.Generic.List<System.Collections.Generic.List<string>> a,
            System.Collections.Generic.List<System.Collections.Generic.List<string>> b)
        {
            // Normalises a copy by dropping trailing null or empty cells in each row and then
            // trailing empty rows; whitespace-only cells still count, e.g. ["a","",null] equals
            // ["a"] but ["a"," "] does not.
            Func<System.Collections.Generic.List<System.Collections.Generic.List<string>>,
                 System.Collections.Generic.List<System.Collections.Generic.List<string>>> trim = g =>
            {
                var o = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                foreach (var r in g)
                {
                    var rr = new System.Collections.Generic.List<string>(r);
                    while (rr.Count > 0 && String.IsNullOrEmpty(rr[rr.Count - 1])) rr.RemoveAt(rr.Count - 1);
                    o.Add(rr);
                }
                while (o.Count > 0 && o[o.Count - 1].Count == 0) o.RemoveAt(o.Count - 1);
                return o;
            };
            var x = trim(a); var y = trim(b);
            if (x.Count != y.Count) return false;
            for (int r = 0; r < x.Count; r++)
            {
                if (x[r].Count != y[r].Count) return false;
                // Remaining cells must match exactly, with ordinal and case-sensitive string
                // equality.
                for (int c = 0; c < x[r].Count; c++) if (x[r][c] != y[r][c]) return false;
            }
            return true;
        }

        /// <summary>
        /// Settings rows to append for missing keys (key, value, unit, value,
        /// min, max, description). Without a settings table the report is
        /// flagged and nothing is returned; keys already present are never
        /// rewritten.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<string>>
            MissingSettingRows(SheetPage settings, SheetMigrateReport rep)
        {
            var rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            // Without both key and value headers nothing can be appended; the flag lets the caller
            // report it, and the empty list means no write.
            if (!HasSettingsTable(settings)) { rep.SettingsTableMissing = true; return rows; }
            var missing = new System.Collections.Generic.HashSet<string>(
                MissingKeys(settings), StringComparer.Ordinal);
            foreach (var kd in SheetTemplate.Settings)
            {
                // Rows follow the order of SheetTemplate.Settings, not the order MissingKeys
                // returned.
                if (!missing.Contains(kd.Key)) continue;
                rep.AddedKeys.Add(kd.Key);
                // The template value fills both the second and the fourth column of the appended
                // row.
                rows.Add(new System.Collections.Generic.List<string>
                { kd.Key, kd.Value, kd.Unit, kd.Value, kd.Min, kd.Max, kd.Description });
            }
            return rows;
        }

        /// <summary>
        /// True only when the headers hold both "key" and "value", trimmed and case-insensitive; a
        /// null page has no table.
        /// </summary>
        public static bool HasSettingsTable(SheetPage settings)
        {
            if (settings == null) return false;
            bool k = false, v = false;
            foreach (var h in settings.headers)
            {
                if (String.Equals(h == null ? null : h.Trim(), "key", StringComparison.OrdinalIgnoreCase)) k = true;
                else if (String.Equals(h == null ? null : h.Trim(), "value", StringComparison.OrdinalIgnoreCase)) v = true;
            }
            return k && v;
        }

        public static System.Collections.Generic.List<string> MissingKeys(SheetPage settings)
        {
            // Case-insensitive, so "Slab_T" counts as "slab_t"; a null page leaves the set empty
            // and every template key is reported missing.
            var have = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (settings != null)
                foreach (var row in settings.rows)
                {
                    string k;
                    if (row.TryGetValue("key", out k) && !String.IsNullOrWhiteSpace(k))
                    {
                        have.Add(k.Trim());
                        // a populated legacy spelling counts as present —
                        // the LegacyRelabels pass renames it, MISSING then never
                        // appends a duplicate
                        string achieves;
                        if (SheetTemplate.LegacyKeys.TryGetValue(k.Trim(), out achieves)) have.Add(achieves);
                    }
                }
            var missing = new System.Collections.Generic.List<string>();
            foreach (var kd in SheetTemplate.Settings)
                if (!have.Contains(kd.Key)) missing.Add(kd.Key);
            return missing;
        }

        // Idempotency key: schema version == current AND no missing keys.
        public static bool IsCurrent(string version, int missingCount)
        {
            // CompareVersion returns null for a blank or unparseable version, and null == 0 is
            // false, so such a workbook is never current.
            return missingCount == 0 && CompareVersion(version, "1.5") == 0;
        }

        // Dotted-numeric compare (segments compared numerically);
        // null if either side unparseable.
        public static int? CompareVersion(string a, string b)
        {
            int[] va = VersionParts(a), vb = VersionParts(b);
            if (va == null || vb == null) return null;
            // The shorter version is padded with zeros, so "1.5" equals "1.5.0", and "1.10" is
            // newer than "1.5" because 10 > 5 numerically.
            int n = Math.Max(va.Length, vb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < va.Length ? va[i] : 0, y = i < vb.Length ? vb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }
        static int[] VersionParts(string v)
        {
            if (String.IsNullOrWhiteSpace(v)) return null;
            string[] p = v.Trim().Split('.');
            var r = new int[p.Length];
            for (int i = 0; i < p.Length; i++)
                if (!Int32.TryParse(p[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out r[i])) return null;
            return r;
        }

        // A workbook NEWER than this App's schema is one calm Local refusal.
        public static void RefuseIfNewer(string fromVersion)
        {
            var c = CompareVersion(fromVersion, "1.5");
            // Only a parseable version above "1.5" throws; equal, older, blank or unparseable
            // versions pass through.
            if (c.HasValue && c.Value > 0)
                throw new SheetsException(SheetsFailure.Local,
                    "새 스키마 워크북: " + fromVersion + " > 1.5",
                    "This workbook is schema " + fromVersion + ", newer than this Antlion (schema "
                    + "1.5" + "). Update Antlion - nothing was changed.", null);
        }
    }

    /// <summary>
    /// Start settings of one tier; the nullable fields stay null when no value is given, which
    /// keeps them apart from an explicit zero.
    /// </summary>
    public class TierStart
    {
        public int tier_index;
        public string tier_label = "";
        public string start_mode = "START_LINE";
        public double start_h, start_v;
        public double? solid_height, solid_thickness, solid_depth_minus;
        public bool? wc_row;
    }

    /// <summary>
    /// One section row of a tier; riser_height and seat_count are nullable, so a row can leave them
    /// out.
    /// </summary>
    public class SectionRow
    {
        public int index;
        public string tier_label = "";
        public double tread_depth;
        public double? riser_height;
        public int? seat_count;
    }

    /// <summary>
    /// Parsed sheet inputs; numeric fields are initialised from SheetTemplate.DefaultOf with their
    /// registry key and a number, so a field keeps that value when the sheet does not set it.
    /// </summary>
    public class SheetInputs
    {
        public bool wc_merge;
        public bool ok;
        public bool auto_indexed; // indices were missing -> assignment order
        public double eye_horizontal_offset = SheetTemplate.DefaultOf("eye_horizontal_offset", 150);
        public double eye_vertical_offset = SheetTemplate.DefaultOf("eye_vertical_offset", 1200);
        public double slab_t = SheetTemplate.DefaultOf("slab_t", 150);
        public double min_c_value = SheetTemplate.DefaultOf("min_c_value", 90);
        // STANDARD by default
        public string c_value_mode = "STANDARD";
        // wheelchair/companion eye height — registry key wheelchair_eye_vertical_offset
        public double wc_eye_vertical_offset = SheetTemplate.DefaultOf("wheelchair_eye_vertical_offset", 1150);
        // -1 = not set
        public double wc_eye_horizontal_offset = -1;
        /// <summary>
        /// Both lists start empty rather than null, so callers can add and iterate without null
        /// checks.
        /// </summary>
        public List<TierStart> tiers = new List<TierStart>();
        public List<SectionRow> rows = new List<SectionRow>();
        public string summary = "";
    }
}
