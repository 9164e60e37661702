using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Antlion.Contract;

namespace Antlion.Logic;

/// <summary>Google Sheets v4 transport. HTTP 429/5xx and client timeouts are retried
/// (1s→3s backoff, three attempts total) only on calls that opt in; every other failure
/// surfaces on the first attempt. Values-write ranges are rewritten wholesale each attempt.</summary>
public class GoogleSheetsBackend : ISheetBackend
{
    private static string Root => GoogleAuth.At("https://sheets.googleapis.com/v4/spreadsheets");
    private readonly string _clientId, _clientSecret;

    public GoogleSheetsBackend(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }
    public string Name => "GSHEET";

    public async Task<SheetSource> CreateWorkbookAsync(string title, IReadOnlyList<string> pages,
        string? projectId, CancellationToken ct)
    {
        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        var sb = new StringBuilder();
        sb.Append("{\"properties\":{\"title\":").Append(J(title)).Append("},\"sheets\":[");
        for (int i = 0; i < pages.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"properties\":{\"title\":").Append(J(pages[i]));
            // Pages whose names start with "_" are created hidden here and in EnsurePagesAsync
            // alike.
            if (pages[i].StartsWith("_")) sb.Append(",\"hidden\":true");   // _SCHEMA/_GEN/_RUN: machine data
            sb.Append("}}");
        }
        sb.Append("]}");
        using var j = JsonDocument.Parse(await SendAsync(HttpMethod.Post, Root, access, sb.ToString(), ct)
            .ConfigureAwait(false));
        return new SheetSource
        { backend = Name, id = GoogleAuth.Str(j.RootElement, "spreadsheetId"),
            url = GoogleAuth.Str(j.RootElement, "spreadsheetUrl"),
            project_id = projectId, schema_version = "1.5" };
    }

    // Overlapping run buttons must not interleave format calls on one workbook: each
    // workbook's sheet writes + formatting (+ _RUN) run under its own page gate.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _writeGates =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A null id shares the gate keyed by the empty string.
    /// </summary>
    private static SemaphoreSlim GateOf(string? id)
        => _writeGates.GetOrAdd(id ?? "", _ => new SemaphoreSlim(1, 1));

    public async Task<SheetWriteReport> WriteBlocksAsync(SheetSource src,
        IReadOnlyList<ResultBlock> blocks, CancellationToken ct)
    {
        var gate = GateOf(src.id);
        // The wait sits outside the try, so Release runs only once the gate was actually taken. A
        // cancelled wait releases nothing.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await WriteBlocksCoreAsync(src, blocks, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<SheetWriteReport> WriteBlocksCoreAsync(SheetSource src,
        IReadOnlyList<ResultBlock> blocks, CancellationToken ct)
    {
        // The hash is computed even for an empty block list. That case returns before any request,
        // and _RUN is not touched.
        var rep = new SheetWriteReport { Hash = ResultBlockHash.Of(blocks) };
        if (blocks.Count == 0) return rep;
        // Any block aimed at a page whose name starts with "1" aborts the whole write before any
        // request is sent.
        foreach (var b in blocks)
            if (b.page.StartsWith("1"))
                throw new SheetsException(SheetsFailure.Local,
                    "입력 페이지에 쓰려는 시도: " + b.page,
                    "Result blocks may not target input pages (10-series).");

        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        var byPage = SheetGrid.GroupByPage(blocks);
        bool writeRun = SheetGrid.WritesRun(blocks);
        // _RUN is created only when this write will fill it.
        var missing = await EnsurePagesAsync(src.id, access, byPage.Keys, writeRun, ct).ConfigureAwait(false);
        rep.PagesAdded = missing.Count;

        var grids = new Dictionary<string, List<List<string>>>(StringComparer.Ordinal);
        foreach (var kv in byPage)
        {
            var grid = SheetGrid.Flatten(kv.Value);
            grids[kv.Key] = grid;
            int rows = 0;
            foreach (var b in kv.Value) rows += b.rows.Count;
            // The PUT below only overwrites cells inside the new grid. Without this clear, rows
            // from a longer earlier result would remain under the new one.
            await SendAsync(HttpMethod.Post,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString(kv.Key)}:clear",
                access, "{}", ct).ConfigureAwait(false);
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString(kv.Key + "!A1")}?valueInputOption=RAW",
                access, ValuesBody(grid), ct).ConfigureAwait(false);
            rep.BlocksWritten += kv.Value.Count;
            rep.RowsWritten += rows;
            rep.PageSummary.Add($"{kv.Key}: {kv.Value.Count} blocks / {rows} rows");
        }

        // _RUN is written after all result pages, so it reflects the finished page summaries and
        // counts in rep.
        if (writeRun) await WriteRunPageAsync(src, access, rep, ct).ConfigureAwait(false);

        // Formatting is cosmetic: a failure (e.g. a format batch Google rejects) must
        // not discard the written blocks on the sheet.
        try
        {
            var states = await PageStatesAsync(src.id, access, ct).ConfigureAwait(false);
            var requests = new List<string>();
            foreach (var key in byPage.Keys)
            {
                // Hidden machine pages are skipped, as are pages with no readable state. Other
                // non-result pages only get auto-width.
                if (key.StartsWith("_") || !states.TryGetValue(key, out var st)) continue;
                if (key.StartsWith("8"))
                {
                    var head = SheetsFormat.ResultPageStaticRequests(
                        st.Id, key, st.FrozenRows < SheetsFormat.FrozenRowsOf(key),
                        !st.Protected, st.OkIndex, st.PoorIndex);
                    if (head.Length > 0) requests.Add(head);
                    requests.Add(SheetsFormat.ResultPageWriteRequests(st.Id, key, grids[key]));
                }
                else
                    requests.Add(SheetsFormat.AutoWidthRequest(st.Id));
            }
            // All page formatting goes in one batchUpdate, so a rejected request drops the whole
            // formatting pass while leaving the values already written.
            if (requests.Count > 0)
                await SendAsync(HttpMethod.Post, Root + "/" + src.id + ":batchUpdate", access,
                    "{\"requests\":[" + string.Join(",", requests) + "]}", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Prefix the hash so it no longer matches the written content.
            rep.Hash = "fmtfail:" + rep.Hash;
            rep.Note = "Values were written, but the page formatting could not be applied (" +
                       ex.GetType().Name + "). Press Run again to retry the formatting.";
        }
        return rep;
    }

    public async Task<SheetWriteReport> SeedInputPagesAsync(SheetSource src,
        IReadOnlyList<ResultBlock> blocks, CancellationToken ct)
    {
        var gate = GateOf(src.id);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await SeedInputPagesCoreAsync(src, blocks, null, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>Fill-only seed: writes only the listed pages that already exist and
    /// hold no content; pages with any content are never overwritten. Returns the
    /// filled page names.</summary>
    public async Task<List<string>> FillEmptySeedPagesAsync(SheetSource src,
        IReadOnlyList<ResultBlock> blocks, CancellationToken ct)
    {
        var gate = GateOf(src.id);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        var filled = new List<string>();
        try
        {
            await SeedInputPagesCoreAsync(src, blocks, filled, ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
        return filled;
    }

    private async Task<SheetWriteReport> SeedInputPagesCoreAsync(SheetSource src,
        IReadOnlyList<ResultBlock> blocks, List<string>? fillOnly, CancellationToken ct)
    {
        var rep = new SheetWriteReport { Hash = ResultBlockHash.Of(blocks) };
        if (blocks.Count == 0) return rep;
        // Result pages and _RUN are refused for every seed, including the fill-only path, before
        // any token is acquired.
        foreach (var b in blocks)
            if (b.page.StartsWith("8") || b.page == "_RUN")
                throw new SheetsException(SheetsFailure.Local,
                    "시딩 경로에 출력 페이지가 들어옴: " + b.page,
                    "Seeding may only target the README, input and schema pages.");

        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        var byPage = SheetGrid.GroupByPage(blocks);
        if (fillOnly != null)
        {
            // Lazy repair may only ever ADD content: a page that already holds
            // content is never blanked or overwritten.
            var exists = new HashSet<string>(await PageTitlesAsync(src.id, access, ct).ConfigureAwait(false),
                StringComparer.Ordinal);
            var empty = new Dictionary<string, List<ResultBlock>>(StringComparer.Ordinal);
            foreach (var kv in byPage)
                if (exists.Contains(kv.Key) &&
                    !await HasContentAsync(src.id, access, kv.Key, ct).ConfigureAwait(false))
                    empty[kv.Key] = kv.Value;
            // Returning here skips the locale pin as well, so a workbook with nothing to fill gets
            // no write at all.
            if (empty.Count == 0) return rep;            // nothing seedable → no values request
            byPage = empty;
        }
        else
        {
            // Seeding never adds _RUN, but it may create missing input, README or schema pages.
            var missing = await EnsurePagesAsync(src.id, access, byPage.Keys, true, ct).ConfigureAwait(false);
            rep.PagesAdded = missing.Count;
        }

        // In a comma-decimal workbook locale, USER_ENTERED values with '.' decimals and
        // formulas would not parse as intended; the locale is pinned to en_US for the
        // seed window, then restored.
        string? restoreLocale = await PinFormulaLocaleAsync(src.id, access, ct).ConfigureAwait(false);
        try
        {
        foreach (var kv in byPage)
        {
            // Seed-once is a submission invariant: writing over a page that already
            // has values would destroy whatever the user is editing right now.
            if (await HasContentAsync(src.id, access, kv.Key, ct).ConfigureAwait(false))
                throw new SheetsException(SheetsFailure.Local,
                    "이미 값이 있는 페이지에 시딩 시도: " + kv.Key,
                    "'" + kv.Key + "' already has content. Antlion seeds input pages " +
                    "once, when the workbook is created.");
            var grid = SheetGrid.Flatten(kv.Value);
            bool hasFormula = false;
            foreach (var row in grid) foreach (var cell in row)
                if (cell.StartsWith("=")) { hasFormula = true; break; }
            // Formulas need USER_ENTERED to evaluate instead of showing as text; the
            // settings page is USER_ENTERED too, everything else RAW.
            var option = hasFormula || kv.Key == "11_INPUT_SETTINGS" ? "USER_ENTERED" : "RAW";
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString(kv.Key + "!A1")}?valueInputOption={option}",
                access, ValuesBody(grid), ct, retry: true).ConfigureAwait(false);
            rep.BlocksWritten += kv.Value.Count;
            // Rows here count flattened grid rows, whereas the result path counts block rows.
            rep.RowsWritten += grid.Count;
            rep.PageSummary.Add($"{kv.Key}: {grid.Count} rows");
            // A page is recorded as filled only after its write has returned successfully.
            fillOnly?.Add(kv.Key);
        }
        }
        finally
        {
            // Restore the original locale even when seeding failed.
            if (restoreLocale != null)
                try
                {
                    // CancellationToken.None lets the restore run even after the caller cancelled
                    // the seed.
                    await SetLocaleAsync(src.id, access, restoreLocale, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch { /* best-effort */ }
        }
        return rep;
    }

    /// <summary>If the workbook locale uses "," as its decimal separator, switch it to
    /// en_US for the seed window and return the original locale for restore.
    /// null = nothing changed.</summary>
    private static async Task<string?> PinFormulaLocaleAsync(string id, string access,
        CancellationToken ct)
    {
        string locale;
        try
        {
            // If the locale cannot be read or pinned, null is returned and seeding continues under
            // the workbook's own locale.
            using var d = JsonDocument.Parse(await SendAsync(HttpMethod.Get,
                Root + "/" + id + "?fields=properties.locale",
                access, null, ct).ConfigureAwait(false));
            locale = d.RootElement.TryGetProperty("properties", out var p)
                ? GoogleAuth.Str(p, "locale") : "";
        }
        catch (Exception) { return null; }   // unreadable locale → keep previous behaviour
        // Example: de_DE uses "," as its decimal separator, so it gets pinned; en_US returns null
        // and nothing is changed.
        if (!CommaDecimal(locale)) return null;
        try { await SetLocaleAsync(id, access, FormulaLocale, ct).ConfigureAwait(false); }
        catch (Exception) { return null; }   // pinning failed → leave as is, nothing to restore
        return locale;
    }

    private const string FormulaLocale = "en_US";

    private static bool CommaDecimal(string locale)
    {
        if (string.IsNullOrEmpty(locale)) return false;
        try
        {
            // Sheets writes locales with '_' but .NET culture names use '-', so de_DE is looked up
            // as de-DE.
            return CultureInfo.GetCultureInfo(locale.Replace('_', '-')).NumberFormat
                .NumberDecimalSeparator == ",";
        }
        catch (CultureNotFoundException) { return false; }
    }

    private static Task SetLocaleAsync(string id, string access, string locale, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Root + "/" + id + ":batchUpdate",
            access,
            "{\"requests\":[{\"updateSpreadsheetProperties\":{\"properties\":{\"locale\":" + J(locale) +
            "},\"fields\":\"locale\"}}]}", ct);

    public async Task<SheetMigrateReport> MigrateAsync(SheetSource src, CancellationToken ct)
    {
        var rep = new SheetMigrateReport();
        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        var states = await PageStatesAsync(src.id, access, ct).ConfigureAwait(false);

        // 1) Fetch every project page that exists; missing pages are skipped.
        var candidates = new List<string>();
        foreach (var p in SheetMigration.Pages)
            if (states.ContainsKey(p)) candidates.Add(p);
        // Every fetch happens in one batchGet before any write, so the plan below works from a
        // single snapshot.
        var got = await GridsAsync(src.id, access, candidates, ct).ConfigureAwait(false);
        got.TryGetValue("11_INPUT_SETTINGS", out var settingsGrid);
        got.TryGetValue("12_INPUT_TIER", out var tierGrid);
        // An existing but empty 00_README reads as an empty grid, so it still gets refreshed.
        List<List<string>>? readGrid = got.TryGetValue("00_README", out var rg) ? rg : null;
        if (states.ContainsKey("00_README") && readGrid == null)
            readGrid = new List<List<string>>();

        // 2) Schema version comes from the _SCHEMA record. A newer-schema workbook is
        // refused before anything is touched.
        var settingsPage = settingsGrid != null ? SheetGrid.ToPage("11_INPUT_SETTINGS", settingsGrid) : null;
        var schema = got.TryGetValue("_SCHEMA", out var schemaGrid)
            ? SheetGrid.ToPage("_SCHEMA", schemaGrid) : null;
        if (schema != null) rep.FromVersion = SheetReader.Lookup(schema, "schema_version");
        // This runs before any write, so a refused workbook is left exactly as it was.
        SheetMigration.RefuseIfNewer(rep.FromVersion);

        // 3) Plan: missing setting rows, legacy label renames and legacy result pages.
        // A workbook that is already current is left untouched.
        var missing = SheetMigration.MissingSettingRows(settingsPage, rep);
        // A missing settings table stops migration with no change, even when other edits are
        // planned.
        if (rep.SettingsTableMissing) return rep;          // settings table missing: change nothing
        var edits = SheetMigration.LegacyRelabels(settingsGrid, tierGrid, rep);
        var legacyResults = SheetMigration.LegacyResultRelabels(got, rep);
        if (SheetMigration.IsCurrent(rep.FromVersion, missing.Count + edits.Count + legacyResults.Count))
        {
            rep.AlreadyCurrent = true;                      // no write, no format pass
            return rep;
        }

        // 3b) Rewrite legacy result pages before the schema stamp, so a failed rewrite
        // leaves the old stamp and the next migration retries.
        foreach (var kv in legacyResults)
        {
            // Legacy result pages are cleared first, so a shorter rewritten grid leaves no old
            // rows behind.
            await SendAsync(HttpMethod.Post, $"{Root}/{src.id}/values/{Uri.EscapeDataString(kv.Key)}:clear",
                access, "{}", ct).ConfigureAwait(false);
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString(kv.Key + "!A1")}?valueInputOption=RAW",
                access, ValuesBody(kv.Value), ct).ConfigureAwait(false);
        }

        // 4) Relabels first, then missing settings rows below the last used row.
        if (edits.Count > 0)
        {
            // Live-sheet writes are RAW: a user label starting with '=' is text, not a formula.
            var sb = new StringBuilder();
            foreach (var e in edits)
            {
                if (sb.Length > 0) sb.Append(',');
                // Edit rows are zero-based and sheet rows one-based, so Row 0 maps to row 1 of the
                // page.
                sb.Append("{\"range\":").Append(J($"{e.Page}!{SheetReader.ColName(e.Col)}{e.Row + 1}"))
                  .Append(",\"values\":[[").Append(J(e.Text)).Append("]]}");
            }
            await SendAsync(HttpMethod.Post, Root + "/" + src.id + "/values:batchUpdate", access,
                "{\"valueInputOption\":\"RAW\",\"data\":[" + sb + "]}", ct).ConfigureAwait(false);
        }

        // README refresh is RAW too: its text must stay literal.
        var readme = SheetMigration.ReadmeRefresh(readGrid);
        if (readme != null)
        {
            // 00_README is cleared before rewriting for the same reason: a shorter refreshed text
            // must not keep old trailing lines.
            await SendAsync(HttpMethod.Post, $"{Root}/{src.id}/values/{Uri.EscapeDataString("00_README")}:clear",
                access, "{}", ct).ConfigureAwait(false);
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString("00_README!A1")}?valueInputOption=RAW",
                access, ValuesBody(readme), ct).ConfigureAwait(false);
            rep.ReadmeRefreshed = true;
        }

        if (missing.Count > 0)
        {
            // Settings rows are written USER_ENTERED, like the settings seed.
            int used = await UsedRowsAsync(src.id, access, "11_INPUT_SETTINGS", ct).ConfigureAwait(false);
            // Example: 5 used rows means writing from row 6. An empty page still starts at row 2,
            // below the header.
            int start = Math.Max(2, used + 1);                  // row 1 is the header
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString($"11_INPUT_SETTINGS!A{start}")}" +
                "?valueInputOption=USER_ENTERED",
                access, ValuesBody(missing), ct).ConfigureAwait(false);
        }

        int schemaRow = SchemaRowOf(schema, "schema_version");
        // With no _SCHEMA page or no schema_version row, no stamp is written, and the workbook
        // keeps reading as its old version.
        if (schemaRow > 0)
            await SendAsync(HttpMethod.Put,
                $"{Root}/{src.id}/values/{Uri.EscapeDataString($"_SCHEMA!B{schemaRow}")}?valueInputOption=RAW",
                access, "{\"values\":[[\"1.5\"]]}", ct).ConfigureAwait(false);

        return rep;
    }

    private static int SchemaRowOf(SheetPage? schema, string key)
    {
        if (schema == null) return 0;
        for (int i = 0; i < schema.rows.Count; i++)
            if (schema.rows[i].TryGetValue("key", out var k) &&
                string.Equals(k?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return i + 2;
        return 0;
    }

    public async Task<SheetBook> ReadPagesAsync(SheetSource src, IReadOnlyList<string> pages,
        CancellationToken ct)
    {
        var book = new SheetBook { source = src, project_id = src.project_id,
            schema_version = src.schema_version };
        if (pages.Count == 0) return book;
        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        foreach (var kv in await GridsAsync(src.id, access, pages, ct).ConfigureAwait(false))
            book.pages[kv.Key] = SheetGrid.ToPage(kv.Key, kv.Value);
        return book;
    }

    /// <summary>One batchGet for several pages. Empty cells are omitted by the API
    /// (trailing too) — SheetGrid.ToPage pads by row width.</summary>
    private async Task<Dictionary<string, List<List<string>>>> GridsAsync(
        string id, string access, IReadOnlyList<string> pages, CancellationToken ct)
    {
        var result = new Dictionary<string, List<List<string>>>(StringComparer.Ordinal);
        // An empty page list sends no request, since batchGet with no ranges has nothing to
        // return.
        if (pages.Count == 0) return result;
        var qs = new StringBuilder();
        foreach (var p in pages) qs.Append("&ranges=").Append(Uri.EscapeDataString(p));
        var body = await SendAsync(HttpMethod.Get,
            $"{Root}/{id}/values:batchGet?majorDimension=ROWS&valueRenderOption=UNFORMATTED_VALUE{qs}",
            access, null, ct).ConfigureAwait(false);
        using var j = JsonDocument.Parse(body);
        if (!j.RootElement.TryGetProperty("valueRanges", out var ranges)) return result;
        foreach (var vr in ranges.EnumerateArray())
        {
            string range = GoogleAuth.Str(vr, "range");
            string title = range;
            int bang = range.LastIndexOf('!');
            if (bang > 0) title = range.Substring(0, bang);
            // Titles come back quoted when needed, so the quotes are stripped and doubled quotes
            // unescaped. For example, 'It''s'!A1:C9 yields It's. LastIndexOf is used because a
            // title may itself contain '!'.
            title = title.Trim('\'').Replace("''", "'");
            var grid = new List<List<string>>();
            if (vr.TryGetProperty("values", out var vals))
                foreach (var row in vals.EnumerateArray())
                {
                    var cells = new List<string>();
                    foreach (var c in row.EnumerateArray())
                        cells.Add(c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.GetRawText());
                    grid.Add(cells);
                }
            result[title] = grid;        // duplicate ranges in the request: last one wins
        }
        return result;
    }

    /// <summary>Apply the contract formatting built by SheetsFormat to every page of the
    /// workbook in one batchUpdate.</summary>
    public async Task ApplyFormatAsync(SheetSource src, CancellationToken ct)
    {
        var access = await GoogleAuth.AcquireAsync(_clientId, _clientSecret, ct).ConfigureAwait(false);
        var states = await PageStatesAsync(src.id, access, ct).ConfigureAwait(false);
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in states) ids[kv.Key] = kv.Value.Id;
        // Every page present in the workbook is passed in, and an empty request list sends
        // nothing.
        var requests = SheetsFormat.BuildRequests(ids);
        if (requests.Length == 0) return;
        await SendAsync(HttpMethod.Post, Root + "/" + src.id + ":batchUpdate", access,
            "{\"requests\":[" + requests + "]}", ct).ConfigureAwait(false);
    }

    private class PageState
    {
        public int Id;
        public bool Protected;
        public int FrozenRows;
        /// <summary>
        /// -1 means no such rule was found on the page.
        /// </summary>
        public int OkIndex = -1, PoorIndex = -1;   // tracked status-rule indexes (duplicate guard)
    }

    /// <summary>True when any cell of the page holds a non-blank value.</summary>
    private async Task<bool> HasContentAsync(string id, string access, string page,
        CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get,
            $"{Root}/{id}/values/{Uri.EscapeDataString(page)}", access, null, ct, retry: true)
            .ConfigureAwait(false);
        using var j = JsonDocument.Parse(body);
        if (!j.RootElement.TryGetProperty("values", out var rows)) return false;
        foreach (var row in rows.EnumerateArray())
            foreach (var cell in row.EnumerateArray())
                if (!string.IsNullOrWhiteSpace(cell.GetString())) return true;
        return false;
    }

    /// <summary>One read: sheet ids + protected-range count + frozen-row count +
    /// the tracked status-rule indexes (the "OK" and "POOR" boolean rules).</summary>
    private async Task<Dictionary<string, PageState>> PageStatesAsync(string id, string access,
        CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get,
            Root + "/" + id +
            "?fields=sheets(properties(title,sheetId,gridProperties.frozenRowCount),protectedRanges(protectedRangeId),conditionalFormats(booleanRule(condition(type,values))))",
            access, null, ct).ConfigureAwait(false);
        var result = new Dictionary<string, PageState>(StringComparer.Ordinal);
        using var j = JsonDocument.Parse(body);
        if (!j.RootElement.TryGetProperty("sheets", out var sheets)) return result;
        foreach (var sh in sheets.EnumerateArray())
            if (sh.TryGetProperty("properties", out var pr) &&
                pr.TryGetProperty("sheetId", out var sid) && sid.TryGetInt32(out var sheetId))
            {
                var st = new PageState { Id = sheetId };
                if (pr.TryGetProperty("gridProperties", out var gp) &&
                    gp.TryGetProperty("frozenRowCount", out var fr) && fr.TryGetInt32(out var frozen))
                    st.FrozenRows = frozen;
                // One protected range of any kind marks the page as protected.
                if (sh.TryGetProperty("protectedRanges", out var pro) && pro.GetArrayLength() > 0)
                    st.Protected = true;
                if (sh.TryGetProperty("conditionalFormats", out var cfs))
                {
                    int i = 0;
                    foreach (var cf in cfs.EnumerateArray())
                    {
                        if (cf.TryGetProperty("booleanRule", out var br) &&
                            br.TryGetProperty("condition", out var cond) &&
                            cond.TryGetProperty("values", out var values) && values.GetArrayLength() > 0)
                        {
                            var formula = GoogleAuth.Str(values[0], "userEnteredValue");
                            // Only the first OK and first POOR rule are recorded, so existing
                            // status rules are detected and not added again.
                            if (formula == "OK" && st.OkIndex < 0) st.OkIndex = i;
                            else if (formula == "POOR" && st.PoorIndex < 0) st.PoorIndex = i;
                        }
                        // The index counts every conditional format, not only boolean ones, so it
                        // matches the rule's position on the page.
                        i++;
                    }
                }
                result[GoogleAuth.Str(pr, "title")] = st;
            }
        return result;
    }

    private async Task<int> UsedRowsAsync(string id, string access, string page, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get,
            $"{Root}/{id}/values/{Uri.EscapeDataString(page)}", access, null, ct)
            .ConfigureAwait(false);
        using var j = JsonDocument.Parse(body);
        // This counts the value rows the API returns, from row 1 to the last row with content.
        // Leading blank rows count; trailing blank rows do not.
        return j.RootElement.TryGetProperty("values", out var values) ? values.GetArrayLength() : 0;
    }

    private async Task WriteRunPageAsync(SheetSource src, string access, SheetWriteReport rep,
        CancellationToken ct)
    {
        var grid = SheetGrid.RunGrid(src, rep);
        await SendAsync(HttpMethod.Put,
            $"{Root}/{src.id}/values/{Uri.EscapeDataString("_RUN!A1")}?valueInputOption=RAW",
            access, ValuesBody(grid), ct).ConfigureAwait(false);
    }

    /// <summary>Create any missing target pages and, when a results run is involved, a
    /// missing _RUN ledger — never recreate or clear an existing _RUN.</summary>
    private async Task<List<string>> EnsurePagesAsync(string id, string access,
        IEnumerable<string> pages, bool withRun, CancellationToken ct)
    {
        var existing = await PageTitlesAsync(id, access, ct).ConfigureAwait(false);
        var have = new HashSet<string>(existing, StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var p in pages)
            if (!have.Contains(p)) missing.Add(p);
        // The _RUN check also looks at missing, so a _RUN already among the target pages is not
        // sent as a second addSheet.
        if (withRun && !have.Contains("_RUN") && !missing.Contains("_RUN"))
            missing.Add("_RUN");
        if (missing.Count == 0) return missing;
        var sb = new StringBuilder("{\"requests\":[");
        for (int i = 0; i < missing.Count; i++)
        {
            // Each new page is inserted into the local title list, so the next missing page's
            // index accounts for pages added earlier in the same batch.
            int idx = SheetGrid.InsertIndexOf(existing, missing[i]);
            existing.Insert(idx, missing[i]);
            if (i > 0) sb.Append(',');
            sb.Append("{\"addSheet\":{\"properties\":{\"title\":").Append(J(missing[i]))
              .Append(",\"index\":").Append(idx.ToString(CultureInfo.InvariantCulture));
            if (missing[i].StartsWith("_")) sb.Append(",\"hidden\":true");
            sb.Append("}}}");
        }
        sb.Append("]}");
        await SendAsync(HttpMethod.Post, Root + "/" + id + ":batchUpdate", access, sb.ToString(), ct)
            .ConfigureAwait(false);
        return missing;
    }

    private async Task<List<string>> PageTitlesAsync(string id, string access, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get,
            Root + "/" + id + "?fields=sheets.properties.title",
            access, null, ct, retry: true).ConfigureAwait(false);
        var titles = new List<string>();
        using var j = JsonDocument.Parse(body);
        if (j.RootElement.TryGetProperty("sheets", out var sheets))
            foreach (var s in sheets.EnumerateArray())
                if (s.TryGetProperty("properties", out var pr)) titles.Add(GoogleAuth.Str(pr, "title"));
        return titles;
    }

    // ---- transport ----

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Delays before retries 2..n (so attempts = length + 1); used only when the
    /// caller passes retry: true.</summary>
    private static readonly int[] RetryDelaysMs = { 1000, 3000 };

    private static bool IsTransient(int status) =>
        status == 429 || status == 500 || status == 502 || status == 503 || status == 504;

    /// <summary>retry: explicit opt-in for retrying HTTP 429/5xx and client timeouts —
    /// only for calls whose replay leaves the spreadsheet in the same state.</summary>
    private static async Task<string> SendAsync(HttpMethod m, string url, string access,
        string? body, CancellationToken ct, bool retry = false)
    {
        for (int attempt = 0; ; attempt++)
        {
            // With retry off, every attempt is the last; with it on, attempts 0 and 1 may retry
            // and attempt 2 is final, giving three attempts in all.
            bool last = !(retry && attempt < RetryDelaysMs.Length);
            try
            {
                using var req = new HttpRequestMessage(m, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                // Requests with no body, the GETs here, carry no content or content type.
                if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!res.IsSuccessStatusCode)
                {
                    int status = (int)res.StatusCode;
                    if (!last && IsTransient(status))
                    {
                        // The delay is indexed by attempt number: 1000 ms after the first failure
                        // and 3000 ms after the second. Cancelling ct during the wait ends the
                        // loop.
                        await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
                        continue;
                    }
                    // A 401 drops the cached access token so the next AcquireAsync fetches a fresh
                    // one. The current call still fails.
                    if (status == 401) GoogleAuth.InvalidateAccess();
                    throw new SheetsException(GoogleAuth.Classify(status),
                        $"{m} {status}: {GoogleAuth.Trim(text)}");
                }
                return text;
            }
            catch (SheetsException) { throw; }
            catch (TaskCanceledException) when (!last && !ct.IsCancellationRequested)
            {
                // HttpClient.Timeout surfaces as TaskCanceledException: safe for a GET,
                // unsafe for a create (the workbook may already exist server-side).
                await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
            }
            catch (Exception ex) { throw SheetsException.From(ex, m.Method.ToLowerInvariant()); }
        }
    }

    /// <summary>2-D list → {"values":[[...]]}: JsonNode escaping (quotes, commas, backslashes,
    /// newlines) + number passthrough ("7.97" stays a number, arbitrary text stays a string).</summary>
    private static string ValuesBody(List<List<string>> grid)
    {
        var rows = new JsonArray();
        foreach (var row in grid)
        {
            var cells = new JsonArray();
            foreach (var cell in row)
            {
                var s = cell ?? "";
                // IsNumeric cells are sent as JSON numbers and everything else as JSON strings.
                // Null cells become empty strings.
                cells.Add(SheetGrid.IsNumeric(s) ? JsonNode.Parse(s) : JsonValue.Create(s));
            }
            rows.Add(cells);
        }
        var sb = new StringBuilder("{\"values\":");
        sb.Append(rows.ToJsonString());
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// JSON-quotes and escapes the text; null becomes the JSON literal null.
    /// </summary>
    private static string J(string? s) => JsonSerializer.Serialize(s);
}
