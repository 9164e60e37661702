using System.Text.RegularExpressions;
using Antlion.Contract;

namespace Antlion.Logic;

/// <summary>How a result block becomes cell positions on its tab. Rhino-free, so the whole layout is testable.</summary>
internal static class SheetGrid
{
    /// <summary>
    /// No sign '+', no exponent, and no leading zeros such as "007", so strings like these stay
    /// text.
    /// </summary>
    static readonly Regex Num = new(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?$");

    /// <summary>
    /// Read one tab, taken as a plain two-dimensional grid from row 1 -- an empty first column does not
    /// move the header row. The first row that holds a cell is the header; later all-blank rows are
    /// skipped. Headers come out trimmed.
    /// </summary>
    internal static SheetPage ToPage(string name, List<List<string>> grid)
    {
        var page = new SheetPage { name = name };
        int header = -1;
        // The header is the first row with any non-blank cell, wherever it is; it is not always
        // row 0.
        for (int r = 0; r < grid.Count; r++)
        {
            bool any = false;
            foreach (var c in grid[r]) if (!string.IsNullOrWhiteSpace(c)) { any = true; break; }
            if (any) { header = r; break; }
        }
        // A tab with no non-blank cell gives a page with no headers and no rows.
        if (header < 0) return page;

        foreach (var c in grid[header]) page.headers.Add((c ?? "").Trim());
        for (int r = header + 1; r < grid.Count; r++)
        {
            var cells = grid[r];
            bool blank = true;
            foreach (var c in cells) if (!string.IsNullOrWhiteSpace(c)) { blank = false; break; }
            if (blank) continue;

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < page.headers.Count; i++)
            {
                string hdr = page.headers[i];
                // Blank headers are skipped. For headers that are the same ignoring case, only the
                // first column is kept, because the row dictionary does not tell case apart.
                if (hdr.Length == 0 || row.ContainsKey(hdr)) continue;
                // A row shorter than the header row gets "" for the missing cells, and cells past
                // the last header are dropped.
                row[hdr] = i < cells.Count ? (cells[i] ?? "") : "";
            }
            page.rows.Add(row);
        }
        return page;
    }

    /// <summary>Widest row in a grid.</summary>
    internal static int WidthOf(List<List<string>> grid)
    {
        int w = 0;
        foreach (var row in grid) if (row.Count > w) w = row.Count;
        return w;
    }

    /// <summary>
    /// A cell Sheets should store as a number rather than text. Spreadsheet locale decides how a
    /// separator is displayed, not what is stored, and a leading zero has to stay a string or it is lost.
    /// </summary>
    internal static bool IsNumeric(string s)
    {
        if (!Num.IsMatch(s)) return false;
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>Index in <paramref name="ordered"/> where a tab that sorts after it belongs.</summary>
    internal static int InsertIndexOf(IReadOnlyList<string> ordered, string page)
    {
        for (int i = 0; i < ordered.Count; i++)
            if (string.CompareOrdinal(ordered[i], page) > 0) return i;
        return ordered.Count;
    }

    /// <summary>Blocks grouped per tab, keeping the order they came in.</summary>
    internal static Dictionary<string, List<ResultBlock>> GroupByPage(IReadOnlyList<ResultBlock> blocks)
    {
        var pages = new Dictionary<string, List<ResultBlock>>(StringComparer.Ordinal);
        foreach (var b in blocks)
        {
            // Ordinal keys, so pages whose names differ only in case are kept as separate tabs.
            if (!pages.TryGetValue(b.page, out var v)) pages[b.page] = v = new List<ResultBlock>();
            v.Add(b);
        }
        return pages;
    }

    /// <summary>
    /// The class of each row, worked out from the flattened block layout: the anchor row is the one whose
    /// first cell begins ▸, the header sits directly under it, and everything else is a body row.
    ///
    /// 86_RESULT_SECTION_CALC is the one exception: its anchor is not followed by a single header but by
    /// a banner over sub-blocks, so the row after the anchor is a banner to merge and the row after that
    /// is the header.
    /// </summary>
    internal static RowRole[] RowRolesOf(string page, List<List<string>> grid)
    {
        var roles = new RowRole[grid.Count];
        bool sectionCalc = page == "86_RESULT_SECTION_CALC";
        bool wantHeader = false;
        bool wantBanner = false;
        for (int r = 0; r < grid.Count; r++)
        {
            string first = grid[r].Count > 0 ? (grid[r][0] ?? "") : "";
            // This has to match the "▸ " prefix that Flatten writes; a body cell that happens to
            // begin with ▸ would also be taken as an anchor.
            if (first.StartsWith("▸"))
            {
                roles[r] = RowRole.Anchor;
                // Each anchor starts over, so the header or banner expected after an earlier
                // anchor is dropped.
                wantHeader = true; wantBanner = false;
            }
            else if (wantHeader)
            {
                roles[r] = sectionCalc ? RowRole.Banner : RowRole.Header;
                wantHeader = false; wantBanner = sectionCalc;
            }
            else if (wantBanner)
            {
                roles[r] = RowRole.Header;   // the sub-block column names
                wantBanner = false;
            }
            else roles[r] = RowRole.Body;
        }
        return roles;
    }

    /// <summary>
    /// The column runs a banner row is merged over: each non-blank cell is a label, and it is merged
    /// with the blank cells that follow it. A label with no blank cell after it needs no merge. The
    /// first two columns stay out: they carry the page and anchor values.
    /// </summary>
    internal static List<(int First, int Last)> BannerMerges(List<string> banner)
    {
        var result = new List<(int, int)>();
        int i = 2;   // column A (= page) and B (= anchor) are outside the banner
        while (i < banner.Count)
        {
            // Blank cells with no label before them are not merged.
            if (string.IsNullOrEmpty(banner[i])) { i++; continue; }
            int j = i;
            while (j + 1 < banner.Count && string.IsNullOrEmpty(banner[j + 1])) j++;
            // Example: from column 2 the cells ["x","","","y"] give the merge (2,4); "y" has no
            // blank cell after it, so it gets no merge.
            if (j > i) result.Add((i, j));
            i = j + 1;
        }
        return result;
    }

    /// <summary>
    /// One page as a table: an anchor row, the header row under it, then the rows. Blocks on the same
    /// page are joined with a blank row, so a new anchor tells where the next block begins.
    /// </summary>
    internal static List<List<string>> Flatten(List<ResultBlock> page)
    {
        var grid = new List<List<string>>();
        foreach (var b in page)
        {
            // The blank row is only placed between blocks, never before the first one.
            if (grid.Count > 0) grid.Add(new List<string>());
            // A block with no anchor gets no anchor row; RowRolesOf then takes its header row to
            // be a body row.
            if (!string.IsNullOrEmpty(b.anchor))
                grid.Add(new List<string> { "▸ " + b.anchor, b.producer });
            if (b.headers.Count > 0) grid.Add(new List<string>(b.headers));
            foreach (var row in b.rows) grid.Add(new List<string>(row));
        }
        return grid;
    }

    internal static List<List<string>> RunGrid(SheetSource src, SheetWriteReport rep) =>
        // Run is a key/value tab describing the last write.
        new()
        {
            new() { "key", "value" },
            new() { "last_write_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture) },
            new() { "payload_hash", rep.Hash },
            new() { "project_id", src.project_id },
            new() { "schema_version", src.schema_version },
            new() { "blocks", rep.BlocksWritten.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            new() { "rows", rep.RowsWritten.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            new() { "units", Units.Label },
        };

    internal static bool WritesRun(IReadOnlyList<ResultBlock> blocks)
    {
        // The Run tab is written only when at least one block goes to a page whose name does not
        // start with "_"; a set of only _-prefixed pages does not update it.
        foreach (var b in blocks) if (!b.page.StartsWith("_")) return true;
        return false;
    }

    /// <summary>What a row is, decided from the flattened layout -- see <see cref="RowRolesOf"/>.</summary>
    internal enum RowRole : byte { Body, Anchor, Header, Banner }
}
