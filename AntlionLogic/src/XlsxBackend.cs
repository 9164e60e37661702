using Antlion.Contract;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;

namespace Antlion.Logic;

/// <summary>
/// The "XLSX" backend: a local .xlsx file, written and read as a package on disk, so it needs no
/// network and no sign-in. It keeps the rules of the Google backend: result blocks never reach the
/// 10-series pages, seeding never reaches the result pages or _RUN and never writes over a page
/// with content, a written page is cleared first, _RUN records a write that touched a visible page,
/// "_" pages are hidden and new pages go in ordinal order. While Excel has the file open (its ~$
/// lock file is there) a package write cannot reach it, so result blocks go into the open Excel
/// window through XlsxComWriter, and the report says so.
/// </summary>
public class XlsxBackend : ISheetBackend
{
    public string Name => "XLSX";

    /// <summary>The title is the full path of the new file.</summary>
    public Task<SheetSource> CreateWorkbookAsync(string title, IReadOnlyList<string> pages,
        string? projectId, CancellationToken ct) => Task.Run(() =>
    {
        Io(title, () =>
        {
            using var doc = SpreadsheetDocument.Create(title, SpreadsheetDocumentType.Workbook);
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook(new Sheets());
            foreach (var p in pages) AddPage(wb, p, false);
            Done(wb);
            return true;
        });
        return new SheetSource { backend = Name, id = title, url = title, project_id = projectId, schema_version = "1.5" };
    }, ct);

    public Task<SheetWriteReport> SeedInputPagesAsync(SheetSource src, IReadOnlyList<ResultBlock> blocks,
        CancellationToken ct) => Task.Run(() =>
    {
        var rep = new SheetWriteReport { Hash = ResultBlockHash.Of(blocks) };
        if (blocks.Count == 0) return rep;
        foreach (var b in blocks)
            if (b.page.StartsWith("8") || b.page == "_RUN")
                throw new SheetsException(SheetsFailure.Local, "seed aimed at a result page: " + b.page,
                    "Seeding may only target the README, input and schema pages.");
        Edit(src.id, wb =>
        {
            var byPage = SheetGrid.GroupByPage(blocks);
            rep.PagesAdded = Ensure(wb, byPage.Keys);
            foreach (var kv in byPage)
            {
                var data = DataOf(wb, kv.Key);
                if (Grid(wb, kv.Key)!.Exists(r => r.Exists(c => c.Length > 0)))
                    throw new SheetsException(SheetsFailure.Local, "seed over a page with content: " + kv.Key,
                        "'" + kv.Key + "' already has content. Antlion seeds input pages once, when the workbook is created.");
                var grid = SheetGrid.Flatten(kv.Value);
                // Formulas and the settings page are entered as typed, the rest as plain values.
                Fill(data, grid, grid.Exists(r => r.Exists(c => c.StartsWith("="))) || kv.Key == "11_INPUT_SETTINGS");
                rep.BlocksWritten += kv.Value.Count;
                rep.RowsWritten += grid.Count;
                rep.PageSummary.Add($"{kv.Key}: {grid.Count} rows");
            }
            return true;
        });
        return rep;
    }, ct);

    public Task<SheetWriteReport> WriteBlocksAsync(SheetSource src, IReadOnlyList<ResultBlock> blocks,
        CancellationToken ct) => Task.Run(() =>
    {
        var rep = new SheetWriteReport { Hash = ResultBlockHash.Of(blocks) };
        if (blocks.Count == 0) return rep;
        foreach (var b in blocks)
            if (b.page.StartsWith("1"))
                throw new SheetsException(SheetsFailure.Local, "result block aimed at an input page: " + b.page,
                    "Result blocks may not target input pages (10-series).");
        var grids = new Dictionary<string, List<List<string>>>(StringComparer.Ordinal);
        foreach (var kv in SheetGrid.GroupByPage(blocks))
        {
            grids[kv.Key] = SheetGrid.Flatten(kv.Value);
            int rows = kv.Value.Sum(b => b.rows.Count);
            rep.BlocksWritten += kv.Value.Count;
            rep.RowsWritten += rows;
            rep.PageSummary.Add($"{kv.Key}: {kv.Value.Count} blocks / {rows} rows");
        }
        if (SheetGrid.WritesRun(blocks)) grids["_RUN"] = SheetGrid.RunGrid(src, rep);
        if (XlsxLock.IsHeld(src.id))
        {
            XlsxComWriter.Write(src.id, grids);
            rep.Hash = ResultBlockHash.ComPrefix + rep.Hash;
            rep.Note = "Excel has this workbook open, so the values were written into the open window and the workbook was saved.";
            return rep;
        }
        Edit(src.id, wb =>
        {
            rep.PagesAdded = Ensure(wb, grids.Keys);
            foreach (var kv in grids)
            {
                Fill(DataOf(wb, kv.Key), kv.Value, false);
                if (kv.Key.StartsWith("8", StringComparison.Ordinal)) Stamp(wb, kv.Key, kv.Value);
            }
            return true;
        });
        return rep;
    }, ct);

    /// <summary>Every save formats the pages (Done), so this saves the file again.</summary>
    public Task ApplyFormatAsync(SheetSource src, CancellationToken ct) => Task.Run(() => Edit(src.id, _ => true), ct);

    public Task<SheetMigrateReport> MigrateAsync(SheetSource src, CancellationToken ct) => Task.Run(() =>
    {
        var rep = new SheetMigrateReport();
        Edit(src.id, wb =>
        {
            // One snapshot of every page the migration may touch, planned before any change.
            var got = new Dictionary<string, List<List<string>>>(StringComparer.Ordinal);
            foreach (var p in SheetMigration.Pages) if (Grid(wb, p) is { } g) got[p] = g;
            got.TryGetValue("11_INPUT_SETTINGS", out var settingsGrid);
            got.TryGetValue("12_INPUT_TIER", out var tierGrid);
            var settingsPage = settingsGrid != null ? SheetGrid.ToPage("11_INPUT_SETTINGS", settingsGrid) : null;
            got.TryGetValue("_SCHEMA", out var schemaGrid);
            if (schemaGrid != null) rep.FromVersion = SheetReader.Lookup(SheetGrid.ToPage("_SCHEMA", schemaGrid), "schema_version");
            SheetMigration.RefuseIfNewer(rep.FromVersion);

            var missing = SheetMigration.MissingSettingRows(settingsPage!, rep);
            if (rep.SettingsTableMissing) return false;
            var edits = SheetMigration.LegacyRelabels(settingsGrid!, tierGrid!, rep);
            var legacyResults = SheetMigration.LegacyResultRelabels(got, rep);
            if (SheetMigration.IsCurrent(rep.FromVersion, missing.Count + edits.Count + legacyResults.Count))
            {
                rep.AlreadyCurrent = true;
                return false;
            }
            foreach (var kv in legacyResults) Fill(DataOf(wb, kv.Key), kv.Value, false);
            foreach (var e in edits) Put(At(DataOf(wb, e.Page), e.Row, e.Col), e.Text, false);
            var readme = SheetMigration.ReadmeRefresh(got.TryGetValue("00_README", out var rg) ? rg : null!);
            if (readme != null) { Fill(DataOf(wb, "00_README"), readme, false); rep.ReadmeRefreshed = true; }
            // Missing settings go below the last used row, entered as the settings seed is.
            int start = Math.Max(1, settingsGrid!.FindLastIndex(r => r.Exists(c => c.Length > 0)) + 1);
            var settings = DataOf(wb, "11_INPUT_SETTINGS");
            for (int i = 0; i < missing.Count; i++)
                for (int c = 0; c < missing[i].Count; c++) Put(At(settings, start + i, c), missing[i][c], true);
            int schemaRow = schemaGrid?.FindIndex(r => r.Count > 0 && string.Equals(r[0].Trim(), "schema_version", StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (schemaRow >= 0) Put(At(DataOf(wb, "_SCHEMA"), schemaRow, 1), "1.5", false);
            return true;
        });
        return rep;
    }, ct);

    public Task<SheetBook> ReadPagesAsync(SheetSource src, IReadOnlyList<string> pages, CancellationToken ct) => Task.Run(() =>
    {
        var book = new SheetBook { source = src, project_id = src.project_id, schema_version = src.schema_version };
        if (pages.Count == 0) return book;
        Io(src.id, () =>
        {
            // Shared for reading, so a file Excel holds open reads as it was last saved.
            using var fs = new FileStream(src.id, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = SpreadsheetDocument.Open(fs, false);
            // A page the file lacks is skipped: the caller looks for what it needs.
            foreach (var p in pages)
                if (Grid(doc.WorkbookPart!, p) is { } g) book.pages[p] = SheetGrid.ToPage(p, g);
            return true;
        });
        return book;
    }, ct);

    // File trouble (a folder that is not there, a file another program holds) is a local failure.
    static T Io<T>(string path, Func<T> f)
    {
        try { return f(); }
        catch (IOException e) { throw new SheetsException(SheetsFailure.Local, e.Message + " (" + path + ")", inner: e); }
    }

    // Opens the file for writing; it is saved only when the edit says it changed something.
    static void Edit(string path, Func<WorkbookPart, bool> edit) => Io(path, () =>
    {
        using var doc = SpreadsheetDocument.Open(path, true, new OpenSettings { AutoSave = false });
        if (!edit(doc.WorkbookPart!)) return false;
        Done(doc.WorkbookPart!);
        doc.Save();
        return true;
    });

    // Before saving: Excel rebuilds its formula chain and recalculates on open (the previews read
    // _GEO), the pages are formatted, and the header rows are frozen as SheetsFormat.FrozenRowsOf
    // gives them.
    static void Done(WorkbookPart wb)
    {
        if (wb.CalculationChainPart is { } chain) wb.DeletePart(chain);
        (wb.Workbook.CalculationProperties ??= new CalculationProperties()).FullCalculationOnLoad = true;
        foreach (var sheet in wb.Workbook.Sheets!.Elements<Sheet>())
        {
            var ws = ((WorksheetPart)wb.GetPartById(sheet.Id!)).Worksheet;
            Format(wb, ws, sheet.Name!.Value!);
            int n = SheetsFormat.FrozenRowsOf(sheet.Name!.Value!);
            if (n == 0) continue;
            var view = ws.SheetViews?.GetFirstChild<SheetView>();
            if (view == null) ws.SheetViews = new SheetViews(view = new SheetView { WorkbookViewId = 0 });
            view.Pane = new Pane { VerticalSplit = n, TopLeftCell = "A" + (n + 1), ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen };
        }
        wb.Workbook.Save();
    }

    // The format SheetsFormat.BuildRequests gives a page, kept in the file: the colour bands of
    // columns A-Z from row 2 to row 1000 (the README's from row 1) with the header row above them,
    // column widths, the dropdowns of 12_INPUT_TIER and of the setting rows, the OK/POOR colouring,
    // and the protected README and result pages. A cell takes its band's colour when it has no style
    // yet, and the widths, dropdowns, rules and protection are added where the page lacks them, so
    // what a person changed in Excel stays. Excel's protection has no warning-only form: a page is
    // protected without a password.
    static void Format(WorkbookPart wb, Worksheet ws, string page)
    {
        var body = new string?[26];
        var head = new string?[26];
        var px = new int[26];
        void Set<T>(T[] a, int c0, int c1, T v) { for (int c = c0; c < c1; c++) a[c] = v; }
        int top = 1;
        if (page == "10_INPUT_SECTION")
        {
            Set(body, 0, 3, SheetsFormat.HexInputBg); Set(body, 4, 8, SheetsFormat.HexRefBg);
            Set(head, 0, 3, SheetsFormat.HexInputHead); Set(head, 4, 8, SheetsFormat.HexRefHead);
            Set(px, 0, 3, 100); Set(px, 3, 4, 30); Set(px, 4, 8, 105);
        }
        else if (page == "12_INPUT_TIER")
        {
            Set(body, 0, 26, SheetsFormat.HexInputBg); Set(head, 0, 26, SheetsFormat.HexInputHead); Set(px, 0, 9, 118);
            List(ws, "C2:C1000", "START_LINE", "FOCAL", "PREV_TIER");
            List(ws, "I2:I1000", "TRUE", "FALSE");
        }
        else if (page == "11_INPUT_SETTINGS")
        {
            // The value column B is the input colour over the reference band.
            Set(body, 0, 26, SheetsFormat.HexRefBg); Set(body, 1, 2, SheetsFormat.HexInputBg); Set(head, 0, 26, SheetsFormat.HexRefHead);
            Set(px, 0, 1, 190); Set(px, 1, 6, 90); Set(px, 6, 7, 470);
            int cv = SheetsFormat.SettingRowOf("c_value_mode"), wc = SheetsFormat.SettingRowOf("wheelchair_merge");
            if (cv > 0) List(ws, "B" + (cv + 1), PortValueLists.AnalysisCValueModes.Select(PortValueLists.Canon).ToArray());
            if (wc > 0) List(ws, "B" + (wc + 1), "TRUE", "FALSE");
        }
        else if (page == "00_README")
        {
            top = 0; Set(body, 0, 26, SheetsFormat.HexCodeBg);
        }
        if (page == "00_README" || page.StartsWith("8", StringComparison.Ordinal))
            if (ws.GetFirstChild<SheetProtection>() == null) ws.AddChild(new SheetProtection { Sheet = true });
        if (page == "10_INPUT_SECTION" || page.StartsWith("8", StringComparison.Ordinal))
            Verdicts(wb, ws);
        var bodyStyle = body.Select(b => b == null ? (uint?)null : Style(wb, b)).ToArray();
        var headStyle = head.Select(h => h == null ? (uint?)null : Style(wb, h, true)).ToArray();
        if (ws.GetFirstChild<Columns>() == null && Enumerable.Range(0, 26).Any(c => body[c] != null || px[c] > 0))
        {
            // Excel's column width counts characters of 7 pixels plus 5 pixels of margin; a column
            // without a width of its own keeps Excel's 64 pixels.
            var cols = new Columns();
            for (int c = 0; c < 26; c++)
                if (body[c] != null || px[c] > 0)
                    cols.Append(new Column { Min = (uint)c + 1, Max = (uint)c + 1, Width = Math.Round(((px[c] > 0 ? px[c] : 64) - 5) / 7.0, 2),
                        CustomWidth = px[c] > 0 ? true : null, Style = bodyStyle[c] });
            ws.AddChild(cols);
        }
        foreach (var row in ws.GetFirstChild<SheetData>()!.Elements<Row>())
        {
            int r = (int)row.RowIndex!.Value - 1;
            var band = r == 0 && top == 1 ? headStyle : r >= top && r < 1000 ? bodyStyle : null;
            if (band == null) continue;
            // A header band that reaches column Z colours the whole row, its empty cells too.
            if (band == headStyle && band[25] is uint whole && row.StyleIndex == null) { row.StyleIndex = whole; row.CustomFormat = true; }
            foreach (var cell in row.Elements<Cell>())
            {
                int c = ColOf(cell.CellReference!.Value!);
                if (cell.StyleIndex == null && c < 26 && band[c] is uint style) cell.StyleIndex = style;
            }
        }
    }

    // A dropdown of the options on the cells, unless those cells have one.
    static void List(Worksheet ws, string cells, params string[] options)
    {
        if (ws.GetFirstChild<DataValidations>() is not { } all) ws.AddChild(all = new DataValidations());
        if (all.Elements<DataValidation>().Any(v => v.SequenceOfReferences?.InnerText == cells)) return;
        all.Append(new DataValidation(new Formula1("\"" + string.Join(",", options) + "\""))
            { Type = DataValidationValues.List, AllowBlank = true, SequenceOfReferences = new ListValue<StringValue> { InnerText = cells } });
        all.Count = (uint)all.ChildElements.Count;
    }

    // The whole page shows a cell that reads OK or POOR in bold, in its colour, unless it has those rules.
    static void Verdicts(WorkbookPart wb, Worksheet ws)
    {
        var rules = ws.Elements<ConditionalFormatting>().SelectMany(f => f.Elements<ConditionalFormattingRule>()).ToList();
        if (rules.Any(x => x.GetFirstChild<Formula>()?.Text == "\"OK\"")) return;
        var dxfs = Styles(wb).DifferentialFormats ??= new DifferentialFormats();
        var all = new ConditionalFormatting { SequenceOfReferences = new ListValue<StringValue> { InnerText = "A1:XFD1048576" } };
        int priority = rules.Select(x => x.Priority?.Value ?? 0).DefaultIfEmpty(0).Max();
        foreach (var (word, argb) in new[] { ("OK", SheetsFormat.HexOkText), ("POOR", SheetsFormat.HexPoorText) })
            all.Append(new ConditionalFormattingRule(new Formula("\"" + word + "\""))
            {
                Type = ConditionalFormatValues.CellIs, Operator = ConditionalFormattingOperatorValues.Equal, Priority = ++priority,
                FormatId = Index(dxfs, new DifferentialFormat(new Font(new Bold(), new Color { Rgb = argb }))),
            });
        // A page may hold more than one conditionalFormatting, which AddChild would replace.
        if (ws.Elements<ConditionalFormatting>().LastOrDefault() is { } last) ws.InsertAfter(all, last);
        else ws.AddChild(all);
    }

    // What SheetsFormat.ResultPageWriteRequests gives a result page after a write: its styles and
    // merges cleared, each marker, banner and column-name row in the header colour and bold (as a
    // row style, so its empty cells show it too), a banner row centred and merged over each label's
    // run of blank cells.
    static void Stamp(WorkbookPart wb, string page, List<List<string>> grid)
    {
        var data = DataOf(wb, page);
        var ws = (Worksheet)data.Parent!;
        foreach (var cell in data.Descendants<Cell>()) cell.StyleIndex = null;
        ws.RemoveAllChildren<MergeCells>();
        var merges = new MergeCells();
        var roles = SheetGrid.RowRolesOf(page, grid);
        for (int r = 0; r < roles.Length; r++)
        {
            if (roles[r] == SheetGrid.RowRole.Body) continue;
            bool banner = roles[r] == SheetGrid.RowRole.Banner;
            uint style = Style(wb, SheetsFormat.HexCodeHead, true, banner);
            if (data.Elements<Row>().FirstOrDefault(x => x.RowIndex!.Value == r + 1) is not { } row) continue;
            row.StyleIndex = style; row.CustomFormat = true;
            foreach (var cell in row.Elements<Cell>()) cell.StyleIndex = style;
            if (banner)
                foreach (var (c0, c1) in SheetGrid.BannerMerges(grid[r]))
                    merges.Append(new MergeCell { Reference = SheetReader.ColName(c0) + (r + 1) + ":" + SheetReader.ColName(c1) + (r + 1) });
        }
        if (merges.HasChildren) { merges.Count = (uint)merges.ChildElements.Count; ws.AddChild(merges); }
    }

    // The styles part, made with Excel's defaults where the file has none.
    static Stylesheet Styles(WorkbookPart wb)
    {
        var part = wb.WorkbookStylesPart ?? wb.AddNewPart<WorkbookStylesPart>();
        return part.Stylesheet ??= new Stylesheet(
            new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" })),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
            new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder())),
            new CellFormats(new CellFormat()));
    }

    // The cell style of a fill colour, bold and centred as asked.
    static uint Style(WorkbookPart wb, string argb, bool bold = false, bool centre = false)
    {
        var ss = Styles(wb);
        uint fill = Index(ss.Fills!, new Fill(new PatternFill(new ForegroundColor { Rgb = argb }) { PatternType = PatternValues.Solid }));
        uint font = bold ? Index(ss.Fonts!, new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Calibri" })) : 0;
        var xf = new CellFormat { FontId = font, FillId = fill, BorderId = 0, ApplyFill = true, ApplyFont = bold ? true : null };
        if (centre) { xf.Append(new Alignment { Horizontal = HorizontalAlignmentValues.Center }); xf.ApplyAlignment = true; }
        return Index(ss.CellFormats!, xf);
    }

    // The place of an entry in a styles list, added at the end where the list has none like it.
    static uint Index(OpenXmlCompositeElement list, OpenXmlElement entry)
    {
        int i = list.ChildElements.ToList().FindIndex(e => e.OuterXml == entry.OuterXml);
        if (i >= 0) return (uint)i;
        list.Append(entry);
        list.SetAttribute(new OpenXmlAttribute("count", "", list.ChildElements.Count.ToString()));
        return (uint)list.ChildElements.Count - 1;
    }

    static Sheet? SheetOf(WorkbookPart wb, string page) =>
        wb.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault(s => s.Name?.Value == page);

    static SheetData DataOf(WorkbookPart wb, string page) =>
        ((WorksheetPart)wb.GetPartById(SheetOf(wb, page)!.Id!)).Worksheet.GetFirstChild<SheetData>()!;

    static void AddPage(WorkbookPart wb, string name, bool ordered)
    {
        var part = wb.AddNewPart<WorksheetPart>();
        part.Worksheet = new Worksheet(new SheetData());
        var sheets = wb.Workbook.Sheets!.Elements<Sheet>().ToList();
        var sheet = new Sheet { Name = name, Id = wb.GetIdOfPart(part),
            SheetId = sheets.Select(s => s.SheetId!.Value).DefaultIfEmpty(0u).Max() + 1 };
        if (name.StartsWith("_")) sheet.State = SheetStateValues.Hidden;
        int at = ordered ? SheetGrid.InsertIndexOf(sheets.Select(s => s.Name!.Value!).ToList(), name) : sheets.Count;
        if (at < sheets.Count) wb.Workbook.Sheets!.InsertBefore(sheet, sheets[at]);
        else wb.Workbook.Sheets!.Append(sheet);
    }

    // Adds the pages the file lacks; returns how many.
    static int Ensure(WorkbookPart wb, IEnumerable<string> pages)
    {
        int added = 0;
        foreach (var p in pages)
            if (SheetOf(wb, p) == null) { AddPage(wb, p, true); added++; }
        return added;
    }

    // A page as a grid from row 1 and column A, the way the Google backend gets it back; null when
    // the file has no such page.
    static List<List<string>>? Grid(WorkbookPart wb, string page)
    {
        if (SheetOf(wb, page) is not { } sheet) return null;
        var shared = wb.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToList();
        var grid = new List<List<string>>();
        foreach (var row in ((WorksheetPart)wb.GetPartById(sheet.Id!)).Worksheet.Descendants<Row>())
        {
            int r = row.RowIndex != null ? (int)row.RowIndex.Value - 1 : grid.Count;
            while (grid.Count <= r) grid.Add(new List<string>());
            foreach (var cell in row.Elements<Cell>())
            {
                int c = cell.CellReference?.Value is { } a ? ColOf(a) : grid[r].Count;
                while (grid[r].Count <= c) grid[r].Add("");
                string v = cell.CellValue?.Text ?? "";
                grid[r][c] = cell.DataType?.Value == CellValues.InlineString ? cell.InlineString?.InnerText ?? ""
                    : cell.DataType?.Value == CellValues.SharedString ? shared![int.Parse(v)]
                    : cell.DataType?.Value == CellValues.Boolean ? (v == "1" ? "TRUE" : "FALSE") : v;
            }
        }
        return grid;
    }

    static int ColOf(string reference)
    {
        int c = 0;
        foreach (char ch in reference.TakeWhile(char.IsLetter)) c = c * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
        return c - 1;
    }

    // Replaces the page's cells with the grid; a cell written where the page had one keeps its style.
    static void Fill(SheetData data, List<List<string>> grid, bool entered)
    {
        var styles = data.Descendants<Cell>().Where(x => x.StyleIndex != null).ToDictionary(x => x.CellReference!.Value!, x => x.StyleIndex!.Value);
        data.RemoveAllChildren();
        for (int r = 0; r < grid.Count; r++)
        {
            var row = new Row { RowIndex = (uint)(r + 1) };
            for (int c = 0; c < grid[r].Count; c++)
                if (!string.IsNullOrEmpty(grid[r][c]))
                {
                    string a = SheetReader.ColName(c) + (r + 1);
                    row.Append(Put(new Cell { CellReference = a, StyleIndex = styles.TryGetValue(a, out uint s) ? s : null }, grid[r][c], entered));
                }
            if (row.HasChildren) data.Append(row);
        }
    }

    // The cell at a 0-based row and column, made where the page has none; a cell keeps its style.
    static Cell At(SheetData data, int r, int c)
    {
        uint ri = (uint)(r + 1);
        var row = data.Elements<Row>().FirstOrDefault(x => x.RowIndex!.Value >= ri);
        if (row == null || row.RowIndex!.Value != ri)
        {
            var made = new Row { RowIndex = ri };
            if (row == null) data.Append(made); else data.InsertBefore(made, row);
            row = made;
        }
        var cell = row.Elements<Cell>().FirstOrDefault(x => ColOf(x.CellReference!.Value!) >= c);
        if (cell != null && ColOf(cell.CellReference!.Value!) == c) return cell;
        var fresh = new Cell { CellReference = SheetReader.ColName(c) + ri };
        if (cell == null) row.Append(fresh); else row.InsertBefore(fresh, cell);
        return fresh;
    }

    // Numbers are stored as numbers, as the Google backend sends them. Entered as typed, a leading =
    // is a formula (IFS, newer than the file format, is stored with Excel's _xlfn. prefix) and
    // TRUE/FALSE a boolean; everything else is text.
    static Cell Put(Cell cell, string s, bool entered)
    {
        cell.CellFormula = null; cell.CellValue = null; cell.InlineString = null; cell.DataType = null;
        if (s.Length == 0) return cell;
        if (SheetGrid.IsNumeric(s)) cell.CellValue = new CellValue(s);
        else if (entered && s.StartsWith("=")) cell.CellFormula = new CellFormula(System.Text.RegularExpressions.Regex.Replace(s.Substring(1), @"\bIFS\(", "_xlfn.IFS("));
        else if (entered && (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
        {
            cell.DataType = CellValues.Boolean;
            cell.CellValue = new CellValue(s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
        }
        else
        {
            cell.DataType = CellValues.InlineString;
            cell.InlineString = new InlineString(new Text(s) { Space = SpaceProcessingModeValues.Preserve });
        }
        return cell;
    }
}
