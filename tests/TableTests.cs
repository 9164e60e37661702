/*
 * Drives the spreadsheet components and XlsxBackend end to end against real .xlsx packages in a
 * per-instance temporary folder that Dispose removes. Components are pressed through reflection:
 * Press calls a private step method and polls the private _busy flag, State reads private fields
 * such as _book and _warnings, and Codes reduces the warnings to their codes. Input rows are typed
 * with the Open XML SDK the way Excel stores them and read back through Table In or
 * ReadPagesAsync. Written results are checked cell by cell with Cells. Chain builds the section
 * and analysis results once and shares them between the Table Out tests.
 */
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Grasshopper.Kernel;
using Xunit;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;

namespace Antlion.Tests
{
    // The workbook round trip behind the gate: each component's Run press (StartRun, StartRead,
    // StartWrite, StartMigrate) on an .xlsx in a fresh temporary folder, through XlsxBackend.
    public class TableTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the system temp path, named with a Guid in
        /// N format, so tests running side by side never share a workbook; FullName keeps the
        /// absolute path that Xlsx and the asserted ids are built from.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "antlion-tt-" + Guid.NewGuid().ToString("N"))).FullName;
        string Xlsx => Path.Combine(_dir, "stadium.xlsx");
        /// <summary>
        /// Deletes the folder recursively, taking the workbook and any lock file or empty file a
        /// test wrote along with it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Invokes the private instance step method named by step on comp with args. It then sleeps
        /// in 20 ms steps until the private _busy field reads false, so the work the step starts
        /// has finished before the caller reads state. Returns comp so a press can feed straight
        /// into State or Codes.
        /// </summary>
        static T Press<T>(T comp, string step, params object[] args) where T : GH_Component
        {
            typeof(T).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comp, args);
            while ((bool)State(comp, "_busy")) Thread.Sleep(20);
            return comp;
        }
        /// <summary>
        /// Reads a private instance field by name through reflection on the runtime type; a
        /// misspelt name makes GetField return null and the GetValue call throw.
        /// </summary>
        static object State(object comp, string field) => comp.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(comp);
        /// <summary>
        /// Projects the component's private _warnings list to its codes in order, for Contains
        /// checks against codes such as EW018.
        /// </summary>
        static List<string> Codes(object comp) => ((IEnumerable<Warning>)State(comp, "_warnings")).Select(w => w.code).ToList();
        /// <summary>
        /// Creates stadium.xlsx in this test's folder through the Excel Workbook component, passing
        /// null for its three trailing arguments, and returns the SheetSource the component keeps
        /// in _book.
        /// </summary>
        SheetSource Created() => (SheetSource)State(Press(new AntlionExcelWorkbookComponent(), "StartRun", _dir, "stadium", null, null, null), "_book");
        /// <summary>
        /// Blocks on ReadPagesAsync; a failure surfaces from Result as an AggregateException.
        /// </summary>
        static SheetBook Read(SheetSource book, params string[] pages) => new XlsxBackend().ReadPagesAsync(book, pages, CancellationToken.None).Result;

        // Rows typed under a page's header the way Excel saves them: text as shared strings.
        static void Type(string path, string page, params string[][] rows)
        {
            // Opened for editing; disposing at the end of the method saves the package, so a
            // component pressed afterwards reads the typed rows.
            using var doc = SpreadsheetDocument.Open(path, true);
            var wb = doc.WorkbookPart;
            // A workbook without a shared string table gets one, and an empty table element is
            // created when the part has none.
            var sst = wb.SharedStringTablePart ?? wb.AddNewPart<SharedStringTablePart>();
            sst.SharedStringTable ??= new SharedStringTable();
            var data = Data(wb, page);
            for (int i = 0; i < rows.Length; i++)
            {
                // Row 1 holds the page header, so typed row i lands on sheet row i + 2; the first
                // of four rows goes to row 2, the fourth to row 5.
                uint r = (uint)(i + 2);
                // An existing row with that index is reused; otherwise a new one is appended at
                // the end of the sheet data.
                var row = data.Elements<Row>().FirstOrDefault(x => x.RowIndex == r) ?? data.AppendChild(new Row { RowIndex = r });
                // Columns are walked from last to first and each cell is inserted at position 0,
                // which leaves them in A, B, C order: for { "1200", "400", "Lower" } the C cell
                // goes in first, then B and A in front of it.
                for (int c = rows[i].Length - 1; c >= 0; c--)
                {
                    // The reference is one letter plus the row number, so this helper covers
                    // columns A to Z only.
                    var cell = new Cell { CellReference = (char)('A' + c) + r.ToString() };
                    // Values that parse as invariant-culture numbers, such as "1200" or "-600",
                    // are stored as plain numeric cells.
                    if (double.TryParse(rows[i][c], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                        cell.CellValue = new CellValue(rows[i][c]);
                    else
                    {
                        sst.SharedStringTable.AppendChild(new SharedStringItem(new Text(rows[i][c])));
                        cell.DataType = CellValues.SharedString;
                        // The index is the table's item count minus one, the position of the item
                        // just appended; the first text typed into an empty table gets index 0.
                        cell.CellValue = new CellValue((sst.SharedStringTable.Count() - 1).ToString());
                    }
                    row.InsertAt(cell, 0);
                }
            }
        }
        /// <summary>
        /// Finds the sheet by its tab name (First throws when no sheet has it), follows its
        /// relationship id to the worksheet part and returns that part's SheetData, whose Row
        /// children carry the cells.
        /// </summary>
        static SheetData Data(WorkbookPart wb, string page) =>
            ((WorksheetPart)wb.GetPartById(wb.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == page).Id)).Worksheet.GetFirstChild<SheetData>();

        // Excel Workbook with two tiers of four rows typed in -> Table In -> Table Section -> Section
        // analysis, and Stand 2D ... Stand 3D Plus on those sections -> C-value Tread: the ⊞ outputs.
        static readonly Lazy<(List<StandSection> secs, List<AnalysisReport> reports, CmapSectionData csd)> Chain = new(() =>
        {
            // The chain runs in its own TableTests instance with its own folder, which the using
            // deletes once the in-memory results below are built; Lazy runs this at most once for
            // every test that reads Chain.Value.
            using var t = new TableTests();
            var book = t.Created();
            // Two tiers of four rows each, typed as tread depth, riser height and tier label; each
            // tier opens with a 1200 tread followed by three narrower ones.
            Type(t.Xlsx, "10_INPUT_SECTION", new[] { "1200", "400", "Lower" }, new[] { "800", "420", "Lower" }, new[] { "800", "440", "Lower" }, new[] { "800", "460", "Lower" },
                new[] { "1200", "450", "Upper" }, new[] { "850", "480", "Upper" }, new[] { "850", "500", "Upper" }, new[] { "850", "520", "Upper" });
            // Tier rows give index, label, start mode and two numbers, the last of which Table In
            // reads as start_v, as TableInReadsTheRowsTypedIntoTheWorkbook shows.
            Type(t.Xlsx, "12_INPUT_TIER", new[] { "0", "Lower", "START_LINE", "0", "-600" }, new[] { "1", "Upper", "PREV_TIER", "1500", "3000" });
            // Pressing Table In with the created SheetSource gives the SheetBook the section logic
            // reads.
            var read = (SheetBook)State(Press(new AntlionTableInComponent(), "StartRead", book), "_book");
            var (field, focal, axis, pc) = Bowl.Plan.Value;
            // Item1 is the StandSection list that every later step in the chain starts from.
            var secs = Section003Logic.RunSection003(read, field, null, pc, 0).Item1;
            var reports = Analysis001Logic.RunAnalysis001(secs, null, "STANDARD", false, 100, 50, null).analysisReportList;
            // Build001 takes the seats Bowl.Seat places on the sections together with the result
            // of Stand001 run on them along the plan's axis.
            var brd = Build001Logic.RunBuild001(Bowl.Seat(secs, new()).seats, new(), StandLogic.RunStand001(secs, axis, true, new(), false).result, 0).result;
            // Item4 of Analysis005, run with the plan's focal value, is the CmapSectionData that
            // feeds pages 85 and 86.
            return (secs, reports, Analysis005Logic.RunAnalysis005(brd, null, true, null, 120, new(), 1, focal, 0).Item4);
        });

        [Fact]
        public void ExcelWorkbookCreatesTheInputPagesThenConnects()
        {
            // A fresh folder and the name stadium make the component create stadium.xlsx there.
            var comp = Press(new AntlionExcelWorkbookComponent(), "StartRun", _dir, "stadium", null, null, null);
            var book = (SheetSource)State(comp, "_book");
            // The SheetSource names the XLSX backend, uses the full file path as its id and
            // carries schema 1.5.
            Assert.Equal(("XLSX", Xlsx, "1.5"), (book.backend, book.id, book.schema_version));
            // Creating the file adds EW018 to the warnings; the reopening press below reports
            // EW009.
            Assert.Contains("EW018", Codes(comp));
            // NOT_A_PAGE is asked for on purpose: the read returns only pages that exist and does
            // not fail on the unknown name.
            var read = Read(book, "10_INPUT_SECTION", "11_INPUT_SETTINGS", "12_INPUT_TIER", "_SCHEMA", "NOT_A_PAGE");
            // Keys are sorted ordinally, where the underscore sorts after the digits, so _SCHEMA
            // comes last.
            Assert.Equal(new[] { "10_INPUT_SECTION", "11_INPUT_SETTINGS", "12_INPUT_TIER", "_SCHEMA" }, read.pages.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(SheetTemplate.SectionHeaders, read.pages["10_INPUT_SECTION"].headers);
            Assert.Equal(SheetTemplate.TierColumns, read.pages["12_INPUT_TIER"].headers);
            // The settings page is seeded with one row per template setting, in template order,
            // keyed by its key column.
            Assert.Equal(SheetTemplate.Settings.Select(k => k.Key), read.pages["11_INPUT_SETTINGS"].rows.Select(r => r["key"]));
            // The project id carried by the SheetSource is the one written to the _SCHEMA page.
            Assert.Equal(book.project_id, SheetReader.Lookup(read.pages["_SCHEMA"], "project_id"));

            // Same folder with the name given as stadium.xlsx: the extension is not doubled and
            // the existing file is opened rather than created, so its project id is kept.
            var again = Press(new AntlionExcelWorkbookComponent(), "StartRun", _dir, "stadium.xlsx", null, null, null);
            Assert.Equal(Xlsx, ((SheetSource)State(again, "_book")).id);
            Assert.Equal(book.project_id, ((SheetSource)State(again, "_book")).project_id);
            Assert.Contains("EW009", Codes(again));
            // With no file name the folder's own name is used, also when the folder ends in a separator.
            var named = Press(new AntlionExcelWorkbookComponent(), "StartRun", _dir + "/", "", null, null, null);
            // _dir comes from FullName and has no trailing separator, so GetFileName yields the
            // folder's own name, which the component must also derive from the path with "/"
            // appended.
            Assert.Equal(Path.Combine(_dir, Path.GetFileName(_dir) + ".xlsx"), ((SheetSource)State(named, "_book")).id);
        }

        [Fact]
        public void TableInReadsTheRowsTypedIntoTheWorkbook()
        {
            var book = Created();
            Type(Xlsx, "10_INPUT_SECTION", new[] { "1200", "400", "Lower" }, new[] { "800", "420", "Lower" }, new[] { "900", "500", "Upper" });
            // Tier rows are typed out of order, index 1 before index 0, to show that reading
            // orders them by tier index.
            Type(Xlsx, "12_INPUT_TIER", new[] { "1", "Upper", "PREV_TIER", "8000", "9000" }, new[] { "0", "Lower", "START_LINE", "0", "-600" });
            var comp = Press(new AntlionTableInComponent(), "StartRead", book);
            var warnings = new List<Warning>();
            var inputs = SheetReader.Read((SheetBook)State(comp, "_book"), warnings);
            Assert.True(inputs.ok);
            // Section rows are numbered from 0 in sheet order, with tread and riser read as
            // doubles.
            Assert.Equal(new[] { (0, 1200.0, 400.0, "Lower"), (1, 800, 420, "Lower"), (2, 900, 500, "Upper") },
                inputs.rows.Select(r => (r.index, r.tread_depth, r.riser_height.Value, r.tier_label)));
            // Tiers come back sorted by index, each with its label, start mode and the fifth typed
            // column as start_v.
            Assert.Equal(new[] { (0, "Lower", "START_LINE", -600.0), (1, "Upper", "PREV_TIER", 9000) },
                inputs.tiers.Select(t => (t.tier_index, t.tier_label, t.start_mode, t.start_v)));
            // None of these settings were typed, so the values are those the workbook was created
            // with: 150 and 1200 for the eye offsets, 90 for the minimum C-value and wheelchair
            // merge off.
            Assert.Equal((150.0, 1200.0, 90.0, false), (inputs.eye_horizontal_offset, inputs.eye_vertical_offset, inputs.min_c_value, inputs.wc_merge));
            Assert.Empty(warnings);
        }

        [Fact]
        public void TableOutWritesEachRowsCValueFromSectionAnalysisOnceForTheSameResults()
        {
            // Only the sections and reports of the shared chain are used; the workbook is a new
            // one in this test's folder.
            var (secs, reports, _) = Chain.Value;
            var book = Created();
            // The component takes one mixed object list, here the sections followed by the
            // reports.
            var results = secs.Cast<object>().Concat(reports).ToList();
            var comp = Press(new AntlionTableOutComponent(), "StartWrite", book, results);
            Assert.True((bool)State(comp, "_success"));
            // Six C-values for eight rows: the last row of each tier has none. Upper row 0 at
            // 73.875 falls below the minimum of 90, the other five are above it.
            Assert.Equal(new[] { 283.212, 271.503, 263.905, 73.875, 97.004, 109.745 }, reports.SelectMany(r => r.row_cvalues).Where(c => c != null).Select(c => Math.Round(c.Value, 3)));
            // Each section is a block: a marker row with section number and producer, the column
            // names, then one row per seat row. Cells drops empty cells, so a row without a riser
            // or C-value reads shorter; the N/A rows are the last of each tier, and status is POOR
            // where c_value is below min_c_value.
            Assert.Equal(new[] { "▸ STAND_SECTION 1|STD-SECTION-003", "tread_depth|riser_height|tier_label|row_index|c_value|status|min_c_value|stand_section",
                "1200|400|Lower|0|283.212|OK|90|1", "800|420|Lower|1|271.503|OK|90|1", "800|440|Lower|2|263.905|OK|90|1", "800|Lower|3|N/A|90|1",
                "▸ STAND_SECTION 2|STD-SECTION-003", "tread_depth|riser_height|tier_label|row_index|c_value|status|min_c_value|stand_section",
                "1200|450|Upper|0|73.875|POOR|90|2", "850|480|Upper|1|97.004|OK|90|2", "850|500|Upper|2|109.745|OK|90|2", "850|Upper|3|N/A|90|2" }, Cells(Xlsx, "80_RESULT_ROWS"));
            // The hidden _RUN page records the hash of what was sent, equal to the component's
            // _sentHash, with the project id and schema version.
            var run = Read(book, "_RUN").pages["_RUN"];
            Assert.Equal(((string)State(comp, "_sentHash"), book.project_id, "1.5"),
                (SheetReader.Lookup(run, "payload_hash"), SheetReader.Lookup(run, "project_id"), SheetReader.Lookup(run, "schema_version")));

            // The second press with the same results must leave the file alone: sleeping over a
            // second lets any rewrite show as a newer last-write time, and TO010 reports the
            // skipped write.
            var stamp = File.GetLastWriteTimeUtc(Xlsx);
            Thread.Sleep(1100);
            Press(comp, "StartWrite", book, results);
            Assert.Contains("TO010", Codes(comp));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(Xlsx));
        }

        // One block per check section on 85 and 86; c_value on 85 is what the row sees, so on a
        // straight stretch row n + 1 there carries what 80 gives row n (283.212 above).
        [Fact]
        public void TableOutWritesCValueTreadsSectionsOnPages85And86()
        {
            var csd = Chain.Value.csd;
            // The plain string in the result list is not a result type; the write still goes ahead
            // and RB001 is raised.
            var comp = Press(new AntlionTableOutComponent(), "StartWrite", Created(), new List<object> { csd, "text" });
            Assert.Contains("RB001", Codes(comp));
            var s85 = Cells(Xlsx, "85_RESULT_SECTION");
            var s86 = Cells(Xlsx, "86_RESULT_SECTION_CALC");
            // Both pages hold one block per check section, each opened by a marker row with the
            // section label and producer.
            Assert.Equal(csd.sections.Select(x => "▸ SECTION " + x.label + "|STD-ANALYSIS-005"), s85.Where(r => r.StartsWith("▸")));
            Assert.Equal(csd.sections.Select(x => "▸ SECTION " + x.label + "|STD-ANALYSIS-005"), s86.Where(r => r.StartsWith("▸")));
            // Skip(1) passes over the first section's marker. Row 0 has no C-value and the FRONT
            // obstacle; its c_value and status cells are empty and so absent from the joined text.
            Assert.Equal(new[] { "axis_from|axis_to|tier|row|tread_depth|riser|c_value|status|obstacle|min_c_value",
                "0|1|0|0|1200|0|FRONT|90", "0|1|0|1|800|400|283.212|OK|SEAT|90", "0|1|0|2|800|420|271.503|OK|SEAT|90" }, s85.Skip(1).Take(4));
            // 86: a banner over the column pairs, then the column names; the points in the section's frame.
            Assert.Equal(new[] { "NOSING|EYE|RAIL|FOCAL|C-VALUE", "tier|row|nosing_x|nosing_y|eye_x|eye_y|rail_x|rail_y|focal_x|focal_y|c_value|status",
                "0|0|1200|0|1050|1200|-5000|600|FRONT", "0|1|2000|400|1850|1600|-5000|600|283.212|OK" }, s86.Skip(1).Take(4));
            using var doc = SpreadsheetDocument.Open(Xlsx, false);
            Assert.Equal(new[] { "C2", "E2", "G2", "I2", "K2" }, Data(doc.WorkbookPart, "86_RESULT_SECTION_CALC").Elements<Row>().ElementAt(1).Elements<Cell>().Select(c => c.CellReference.Value));
        }

        // A page as a second reader sees it in the package: each row's cells joined with |.
        static List<string> Cells(string path, string page)
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            // InnerText of a shared-string cell is its table index, so the texts expected here are
            // ones the writer stores in the cell itself; cells that are not written drop out of
            // the join.
            return Data(doc.WorkbookPart, page).Elements<Row>().Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.InnerText))).ToList();
        }

        [Fact]
        public void WorkbookUpdateAddsTheMissingSettingsAndStampsTheSchema()
        {
            var book = Created();
            // The using block closes and saves the edited package before the component reopens it.
            using (var doc = SpreadsheetDocument.Open(Xlsx, true))
            {
                // Removing every settings row whose text starts with wheelchair_merge leaves the
                // workbook one setting short of schema 1.5.
                foreach (var row in Data(doc.WorkbookPart, "11_INPUT_SETTINGS").Elements<Row>().Where(r => r.InnerText.StartsWith("wheelchair_merge")).ToList()) row.Remove();
                // The second cell of the second _SCHEMA row is set to an older version, which the
                // next press reads back as schema_version.
                Data(doc.WorkbookPart, "_SCHEMA").Elements<Row>().ElementAt(1).Elements<Cell>().ElementAt(1).CellValue = new CellValue("1.4");
            }
            // Opening the older workbook reports its version without migrating it.
            var comp = Press(new AntlionExcelWorkbookComponent(), "StartRun", _dir, "stadium", null, null, null);
            Assert.Equal("1.4", ((SheetSource)State(comp, "_book")).schema_version);
            // StartMigrate takes no arguments and works on the book the previous press opened, so
            // both presses must use the same comp.
            Press(comp, "StartMigrate");
            Assert.Equal("1.5", ((SheetSource)State(comp, "_book")).schema_version);
            // Single requires exactly one EW027 warning, whose message names the version step and
            // the settings added.
            var msg = ((IEnumerable<Warning>)State(comp, "_warnings")).Single(w => w.code == "EW027").message;
            Assert.StartsWith("Schema 1.4 -> 1.5. Added 1 setting(s): wheelchair_merge.", msg);
            var read = Read(book, "11_INPUT_SETTINGS", "_SCHEMA");
            // The removed setting comes back with FALSE as its value.
            Assert.Equal("FALSE", SheetReader.Lookup(read.pages["11_INPUT_SETTINGS"], "wheelchair_merge"));
            Assert.Equal("1.5", SheetReader.Lookup(read.pages["_SCHEMA"], "schema_version"));
            // A second migration of the same file finds nothing to do.
            Assert.True(new XlsxBackend().MigrateAsync(book, CancellationToken.None).Result.AlreadyCurrent);
        }

        [Fact]
        public void ExcelWorkbookRefusesAFolderThatIsNotThereOrIsAFile()
        {
            // A folder that does not exist gives EW004.
            Assert.Contains("EW004", Codes(Press(new AntlionExcelWorkbookComponent(), "StartRun", Path.Combine(_dir, "missing"), "stadium", null, null, null)));
            File.WriteAllText(Path.Combine(_dir, "a.xlsx"), "");
            // A path naming an existing file rather than a folder gives EW021.
            Assert.Contains("EW021", Codes(Press(new AntlionExcelWorkbookComponent(), "StartRun", Path.Combine(_dir, "a.xlsx"), "", null, null, null)));
            // The root folder with no file name gives EW020.
            Assert.Contains("EW020", Codes(Press(new AntlionExcelWorkbookComponent(), "StartRun", "/", "", null, null, null)));
            // None of the refused runs left a workbook behind; only the empty file written above
            // is there.
            Assert.Equal(new[] { "a.xlsx" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
        }

        [Fact]
        public void TheBackendKeepsItsPageRules()
        {
            var x = new XlsxBackend();
            // A bare backend creates a workbook with one input page and one result page for
            // project p1.
            var book = x.CreateWorkbookAsync(Xlsx, new[] { "10_INPUT_SECTION", "89_RESULT_WARNINGS" }, "p1", CancellationToken.None).Result;
            // B builds a minimal block aimed at the given page: anchor, producer, one header h and
            // one row holding 1.
            ResultBlock B(string page) => new ResultBlock { page = page, anchor = "A", producer = "T", headers = { "h" }, rows = { new List<string> { "1" } } };
            // Results never reach the input pages, seeding never reaches the result pages, and a page is seeded once.
            Assert.Equal(SheetsFailure.Local, Assert.IsType<SheetsException>(Record.Exception(() => x.WriteBlocksAsync(book, new[] { B("10_INPUT_SECTION") }, CancellationToken.None).Wait()).InnerException).Kind);
            Assert.IsType<SheetsException>(Record.Exception(() => x.SeedInputPagesAsync(book, new[] { B("81_RESULT_SUMMARY") }, CancellationToken.None).Wait()).InnerException);
            // Seeding an empty input page writes its one block.
            Assert.Equal(1, x.SeedInputPagesAsync(book, new[] { B("10_INPUT_SECTION") }, CancellationToken.None).Result.BlocksWritten);
            // Seeding the same page again is refused, with a hint that it already has content.
            var twice = Assert.IsType<SheetsException>(Record.Exception(() => x.SeedInputPagesAsync(book, new[] { B("10_INPUT_SECTION") }, CancellationToken.None).Wait()).InnerException);
            Assert.Contains("already has content", twice.Hint);
            // Missing pages are added in ordinal order, "_" pages hidden, and _RUN records a visible write.
            Assert.Equal(2, x.WriteBlocksAsync(book, new[] { B("81_RESULT_SUMMARY") }, CancellationToken.None).Result.PagesAdded);
            // The 81 page lands between 10 and 89 rather than at the end, and only _RUN carries a
            // State, hidden.
            using (var doc = SpreadsheetDocument.Open(Xlsx, false))
                Assert.Equal(new[] { "10_INPUT_SECTION", "81_RESULT_SUMMARY", "89_RESULT_WARNINGS", "_RUN:hidden" },
                    doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Select(s => s.Name + (s.State == null ? "" : ":" + s.State.InnerText)));
            // A file Excel holds open (its ~$ lock file) is not rewritten as a package: the write goes
            // to the open Excel window, which this machine does not have.
            File.WriteAllText(Path.Combine(_dir, "~$stadium.xlsx"), "");
            // The bytes are taken before the write so the check below can prove the package was
            // not touched.
            var bytes = File.ReadAllBytes(Xlsx);
            // With the lock file present the attempted write fails with a message naming ole32.
            Assert.Contains("ole32", Record.Exception(() => x.WriteBlocksAsync(book, new[] { B("81_RESULT_SUMMARY") }, CancellationToken.None).Wait()).InnerException.Message);
            Assert.Equal(bytes, File.ReadAllBytes(Xlsx));
            // Reading a file that does not exist is also a Local failure.
            Assert.Equal(SheetsFailure.Local, Assert.IsType<SheetsException>(Record.Exception(() =>
                x.ReadPagesAsync(new SheetSource { id = Path.Combine(_dir, "gone.xlsx") }, new[] { "_RUN" }, CancellationToken.None).Wait()).InnerException).Kind);
        }

        [Fact]
        public void TheWorkbookCarriesTheFormatOfSheetsFormat()
        {
            var x = new XlsxBackend();
            // All template pages are created and the input pages seeded for project p1 and version
            // 1.0.0, so the styles checked below are those of a full workbook.
            var book = x.CreateWorkbookAsync(Xlsx, SheetTemplate.Pages, "p1", CancellationToken.None).Result;
            x.SeedInputPagesAsync(book, SheetTemplate.Seed("p1", "1.0.0"), CancellationToken.None).Wait();
            // Page 86: the marker row, a banner row over the column names, then the column names.
            var calc = new ResultBlock { page = "86_RESULT_SECTION_CALC", anchor = "S1", producer = "T", headers = { "", "", "eye", "", "c" },
                rows = { new List<string> { "page", "anchor", "d_eye", "r_eye", "c_value" } } };
            x.WriteBlocksAsync(book, new[] { calc }, CancellationToken.None).Wait();
            using var doc = SpreadsheetDocument.Open(Xlsx, false);
            var wb = doc.WorkbookPart;
            var styles = wb.WorkbookStylesPart.Stylesheet;
            Worksheet Page(string name) => (Worksheet)Data(wb, name).Parent;
            // FillOf follows a cell's StyleIndex to its CellFormat, that format's FillId to the
            // Fill, and returns the pattern foreground colour as ARGB hex.
            string FillOf(Cell c) => ((Fill)styles.Fills.ElementAt((int)((CellFormat)styles.CellFormats.ElementAt((int)c.StyleIndex.Value)).FillId.Value))
                .PatternFill.ForegroundColor.Rgb.Value;
            // The first three cells of the section page share one fill and the fourth has another.
            Assert.Equal(new[] { "FFFFE082", "FFFFE082", "FFFFE082", "FFAECBFA" }, Page("10_INPUT_SECTION").Descendants<Cell>().Take(4).Select(FillOf));
            // Data validations are keyed by the cell range they cover, with their list formula as
            // value.
            var dropdowns = Page("11_INPUT_SETTINGS").Descendants<DataValidation>().ToDictionary(v => v.SequenceOfReferences.InnerText, v => v.Formula1.Text);
            // ElementAt is zero-based, so this is row 6, which holds c_value_mode; its value cell
            // is therefore B6.
            Assert.Equal("c_value_mode", Data(wb, "11_INPUT_SETTINGS").Elements<Row>().ElementAt(5).Elements<Cell>().First().InnerText);
            Assert.Equal("\"STANDARD,VARIABLE_CORNER\"", dropdowns["B6"]);
            // Each conditional formatting rule on page 80 is read as its formula followed by the
            // font colour of the differential format it points to.
            var rules = Page("80_RESULT_ROWS").Descendants<ConditionalFormattingRule>().Select(r => r.GetFirstChild<Formula>().Text + " " +
                ((DifferentialFormat)styles.DifferentialFormats.ElementAt((int)r.FormatId.Value)).Font.Color.Rgb.Value);
            // OK and POOR status cells each get their own font colour.
            Assert.Equal(new[] { "\"OK\" FF188038", "\"POOR\" FFC5221F" }, rules);
            Assert.NotNull(Page("80_RESULT_ROWS").GetFirstChild<SheetProtection>());
            // In the banner row, "eye" in C is followed by an empty header, so C2:D2 is merged;
            // "c" in E is the last header and gets no merge.
            Assert.Equal(new[] { "C2:D2" }, Page("86_RESULT_SECTION_CALC").Descendants<MergeCell>().Select(m => m.Reference.Value));
            // The pane freezes the first three rows: marker, banner and column names.
            Assert.Equal(3, (int)Page("86_RESULT_SECTION_CALC").Descendants<Pane>().Single().VerticalSplit.Value);
        }

        [Fact]
        public void TheHashSeparatesCellsAndIgnoresTheGeoTimestamp()
        {
            // B builds a block with only a page and one row of cells.
            ResultBlock B(string page, params string[] cells) => new ResultBlock { page = page, rows = { cells.ToList() } };
            string h = ResultBlockHash.Of(new[] { B("80_RESULT_ROWS", "ab", "c") });
            // The hash is 16 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{16}$", h);
            // "ab","c" and "a","bc" run together to the same text, so a differing hash shows cell
            // boundaries are part of what is hashed.
            Assert.NotEqual(h, ResultBlockHash.Of(new[] { B("80_RESULT_ROWS", "a", "bc") }));
            // On _GEO the updated_utc value is left out of the hash, so a new timestamp alone
            // gives the same hash.
            Assert.Equal(ResultBlockHash.Of(new[] { B("_GEO", "updated_utc", "1") }), ResultBlockHash.Of(new[] { B("_GEO", "updated_utc", "2") }));
            // The same row on a result page does count.
            Assert.NotEqual(ResultBlockHash.Of(new[] { B("81_RESULT_SUMMARY", "updated_utc", "1") }), ResultBlockHash.Of(new[] { B("81_RESULT_SUMMARY", "updated_utc", "2") }));
        }

        [Fact]
        public void SheetsFormatStampsOnlyTheAnchorAndHeaderRows()
        {
            var grid = new List<List<string>> { new() { "▸ A", "P" }, new() { "h" } };
            // Stamps counts the bold format requests in the request text SheetsFormat builds for
            // sheet 1 on page 80.
            int Stamps(List<List<string>> g) => System.Text.RegularExpressions.Regex.Matches(SheetsFormat.ResultPageWriteRequests(1, "80_RESULT_ROWS", g), "\"bold\":true").Count;
            // Marker row plus header row: two stamps.
            Assert.Equal(2, Stamps(grid));
            // Two data rows added below leave the count at two.
            Assert.Equal(2, Stamps(grid.Concat(new[] { new List<string> { "1" }, new List<string> { "2" } }).ToList()));
        }

        [Fact]
        public void OnlyAnExpiredOrMissingGrantAsksForASignIn()
        {
            // An unauthorized response and a missing grant both call for a sign-in; a local disk
            // failure does not.
            Assert.True(SheetMessages.NeedsSignIn(new SheetsException(SheetsFailure.Unauthorized, "401")));
            Assert.True(SheetMessages.NeedsSignIn(new SheetsException(SheetsFailure.NeedsSignIn, "none")));
            Assert.False(SheetMessages.NeedsSignIn(new SheetsException(SheetsFailure.Local, "disk")));
        }
    }
}
