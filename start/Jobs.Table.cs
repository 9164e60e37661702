// Workbook jobs (Excel Workbook, Table In, Table Out, the workbook update), behind the gate: each
// calls what the component's SolveInstance calls after GhGate.Blocked (its Run press: StartRun,
// StartRead, StartWrite, and the menu's StartMigrate), waits for the background work, and prints
// what the outputs carry. Files go to a temporary folder unless Folder Path is given.
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;

internal static partial class Jobs
{
    static string TableFolder(Args a)
    {
        if (a.Has("Folder Path")) return a.Text("Folder Path", "");
        var dir = Path.Combine(Path.GetTempPath(), "antlion-table");
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string TablePath(Args a) => Path.Combine(TableFolder(a), a.Text("File Name", "stadium") + ".xlsx");

    // A private step of a component, as its solve calls it; the background work is waited for.
    internal static T Press<T>(T comp, string step, params object[] args) where T : GH_Component
    {
        typeof(T).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comp, args);
        while ((bool)State(comp, "_busy")) Thread.Sleep(20);
        return comp;
    }

    internal static object State(object comp, string field) =>
        comp.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(comp);

    static void PrintQueue(object comp)
    {
        foreach (var w in (IEnumerable<Warning>)State(comp, "_warnings")) Print(w.level + " " + w.code, w.message);
    }

    // A person typing rows under a page's header in Excel, which keeps text as shared strings.
    internal static void TypeRows(string path, string page, params string[][] rows)
    {
        using var doc = SpreadsheetDocument.Open(path, true);
        var wb = doc.WorkbookPart;
        var sst = wb.SharedStringTablePart ?? wb.AddNewPart<SharedStringTablePart>();
        sst.SharedStringTable ??= new SharedStringTable();
        var sheet = wb.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == page);
        var data = ((WorksheetPart)wb.GetPartById(sheet.Id)).Worksheet.GetFirstChild<SheetData>();
        for (int i = 0; i < rows.Length; i++)
        {
            uint r = (uint)(i + 2);
            var row = data.Elements<Row>().FirstOrDefault(x => x.RowIndex == r) ?? data.AppendChild(new Row { RowIndex = r });
            for (int c = rows[i].Length - 1; c >= 0; c--)
            {
                var cell = new Cell { CellReference = (char)('A' + c) + r.ToString() };
                if (double.TryParse(rows[i][c], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                    cell.CellValue = new CellValue(rows[i][c]);
                else
                {
                    sst.SharedStringTable.AppendChild(new SharedStringItem(new Text(rows[i][c])));
                    cell.DataType = CellValues.SharedString;
                    cell.CellValue = new CellValue((sst.SharedStringTable.Count() - 1).ToString());
                }
                row.InsertAt(cell, 0);
            }
        }
    }

    [Job("Excel Workbook")]
    private static void ExcelWorkbook(Args a)
    {
        var comp = Press(new AntlionExcelWorkbookComponent(), "StartRun", TableFolder(a),
            a.Text("File Name", "stadium"), null, a.Point("Focal Point"), a.Curve("Base Line"));
        Console.WriteLine("Excel Workbook");
        var book = (SheetSource)State(comp, "_book");
        Print("Book", book == null ? null : $"{book.backend} project={book.project_id} schema={book.schema_version}");
        Print("Path", book?.id ?? "");
        PrintQueue(comp);
        if (book == null) return;
        var pages = new XlsxBackend().ReadPagesAsync(book, SheetTemplate.Pages, CancellationToken.None).Result.pages;
        foreach (var p in pages.Values) Print(p.name, $"{string.Join(",", p.headers)} ({p.rows.Count} rows)");
    }

    // Types rows into 10_INPUT_SECTION and 12_INPUT_TIER (Rows=tread,riser,label;... and
    // Tiers=index,label,mode,h,v;...) the way a person would, then presses Table In's Run.
    [Job("Table In")]
    private static void TableIn(Args a)
    {
        var path = TablePath(a);
        string[][] Split(string s) => s.Split(';').Select(r => r.Split(',')).ToArray();
        if (a.Has("Rows")) TypeRows(path, "10_INPUT_SECTION", Split(a.Text("Rows", "")));
        if (a.Has("Tiers")) TypeRows(path, "12_INPUT_TIER", Split(a.Text("Tiers", "")));
        var comp = Press(new AntlionTableInComponent(), "StartRead", new SheetSource { backend = "XLSX", id = path, url = path });
        var book = (SheetBook)State(comp, "_book");
        var warnings = ((IEnumerable<Warning>)State(comp, "_warnings")).ToList();
        var inputs = SheetReader.Read(book, warnings);
        Console.WriteLine("Table In");
        Print("Book", book == null ? null : string.Join(", ", book.pages.Values.Select(p => $"{p.name} {p.rows.Count} rows")));
        Print("Table Data", inputs.rows.Select(r => $"{{{r.index}; {r.tread_depth}; {r.riser_height}}}"));
        Print("tiers", inputs.tiers.Select(t => $"{t.tier_index} {t.tier_label} {t.start_mode} {t.start_h},{t.start_v}"));
        Print("Eye Horizontal Offset", inputs.eye_horizontal_offset);
        Print("Eye Vertical Offset", inputs.eye_vertical_offset);
        Print("Slab Thickness", inputs.slab_t);
        Print("Minimum C-Value", inputs.min_c_value);
        Print("C-Value Mode", inputs.c_value_mode);
        foreach (var w in warnings) Print(w.level + " " + w.code, w.message);
    }

    // The ⊞ outputs of the chain on a workbook as Table In read it: Table Section's sections and
    // Section analysis' reports, and C-value Tread's section data on the bowl built from those
    // sections (Stand 2D -> ... -> Stand 3D Plus on the same axis). Table Section waits for a Book.
    internal static List<object> TableResults(Args a, SheetBook read)
    {
        if (read == null) return new List<object>();
        var (field, baseLine) = SectionSite();
        var r = Section003Logic.RunSection003(read, field, null, baseLine, 0);
        var sections = r.Item1;
        Console.WriteLine("Table Section");
        PrintSections(sections, r.Item8.Item2);
        var results = sections.Cast<object>().ToList();
        if (sections.Count == 0) return results;
        results.AddRange(Analysis001Logic.RunAnalysis001(sections, null, "STANDARD", false, 100, 50, null).analysisReportList);
        results.Add(Tread(a, sections).csd);
        return results;
    }

    // The Book as Excel Workbook hands it on (none with No Book=true), through Table In and the
    // chain; Table Out's Run pressed twice with the same results: the second press sends nothing.
    [Job("Table Out")]
    private static void TableOut(Args a)
    {
        var book = a.Bool("No Book", false) ? null : (SheetSource)State(Press(new AntlionExcelWorkbookComponent(), "StartRun",
            TableFolder(a), a.Text("File Name", "stadium"), null, null, null), "_book");
        var tableIn = Press(new AntlionTableInComponent(), "StartRead", book);
        Console.WriteLine("Table In");
        PrintQueue(tableIn);
        var results = TableResults(a, (SheetBook)State(tableIn, "_book"));
        var comp = new AntlionTableOutComponent();
        for (int press = 1; press <= 2; press++)
        {
            Press(comp, "StartWrite", book, results);
            Console.WriteLine($"Table Out (press {press})");
            Print("Success", State(comp, "_success"));
            Print("Written", ((string)State(comp, "_written")).Split('\n'));
            Print("hash", State(comp, "_sentHash"));
            PrintQueue(comp);
        }
        if (book != null) PrintResultPages(page => XlsxGrid(book.id, page));
    }

    // A page's cells as a second reader sees them in the package (a blank cell is not stored).
    static List<List<string>> XlsxGrid(string path, string page)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var sheet = doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => s.Name == page);
        if (sheet == null) return new List<List<string>>();
        return ((WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id)).Worksheet.GetFirstChild<SheetData>().Elements<Row>().Select(r =>
        {
            var cells = new List<string>();
            foreach (var c in r.Elements<Cell>())
            {
                int col = c.CellReference.Value.TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
                while (cells.Count < col) cells.Add("");
                cells.Add(c.InnerText);
            }
            return cells;
        }).ToList();
    }

    // What landed on 80 (each row's c_value and status), 85 and 86 (a block per section), and _RUN.
    internal static void PrintResultPages(Func<string, List<List<string>>> grid)
    {
        string At(List<string> r, int i) => i < r.Count ? r[i] : "";
        foreach (var block in Blocks(grid("80_RESULT_ROWS")))
            Print("80 " + block[0][0] + " c_value/status", block.Skip(2).Select(r => $"{At(r, 4)}/{At(r, 5)}"));
        foreach (var page in new[] { "85_RESULT_SECTION", "86_RESULT_SECTION_CALC" })
        {
            var blocks = Blocks(grid(page));
            Print(page, $"{blocks.Count} blocks, {blocks.Sum(b => b.Count)} rows");
            foreach (var r in blocks.FirstOrDefault() ?? new List<List<string>>()) Print("  ", string.Join("|", r));
        }
        Print("_RUN", grid("_RUN").Select(r => string.Join("=", r)));
    }

    // A result page cut at its anchor rows (▸).
    static List<List<List<string>>> Blocks(List<List<string>> grid)
    {
        var blocks = new List<List<List<string>>>();
        foreach (var r in grid.Where(r => r.Any(c => c.Length > 0)))
            if (r[0].StartsWith("▸")) blocks.Add(new List<List<string>> { r });
            else blocks.LastOrDefault()?.Add(r);
        return blocks;
    }

    // "Bring this workbook up to date" from Excel Workbook's menu, on the connected workbook.
    // Drop=key,key takes those settings out first, as in a workbook made by an older version.
    [Job("Workbook Update")]
    private static void WorkbookUpdate(Args a)
    {
        var path = TablePath(a);
        if (a.Has("Drop"))
        {
            var drop = a.Text("Drop", "").Split(',');
            using var doc = SpreadsheetDocument.Open(path, true);
            var wb = doc.WorkbookPart;
            foreach (var name in new[] { "11_INPUT_SETTINGS", "_SCHEMA" })
            {
                var data = ((WorksheetPart)wb.GetPartById(wb.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == name).Id)).Worksheet.GetFirstChild<SheetData>();
                foreach (var row in data.Elements<Row>().ToList())
                {
                    var key = row.Elements<Cell>().FirstOrDefault()?.InnerText;
                    if (drop.Contains(key)) row.Remove();
                    if (key == "schema_version") row.Elements<Cell>().ElementAt(1).CellValue = new CellValue("1.4");
                }
            }
        }
        var comp = Press(new AntlionExcelWorkbookComponent(), "StartRun", Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path), null, null, null);
        Console.WriteLine("Workbook Update");
        Print("schema before", ((SheetSource)State(comp, "_book")).schema_version);
        Press(comp, "StartMigrate");
        Print("schema after", ((SheetSource)State(comp, "_book")).schema_version);
        PrintQueue(comp);
        var settings = new XlsxBackend().ReadPagesAsync((SheetSource)State(comp, "_book"), new[] { "11_INPUT_SETTINGS" }, CancellationToken.None).Result.pages["11_INPUT_SETTINGS"];
        Print("settings keys", settings.headers.Contains("key") ? settings.rows.Select(r => r["key"] + "=" + r["value"]) : new[] { "(no key / value header row)" });
    }
}
