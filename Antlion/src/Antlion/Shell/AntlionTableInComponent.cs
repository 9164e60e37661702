/*
 * Reads a workbook's input pages on a background task when Run goes from false to true, and turns
 * them into Grasshopper outputs. SolveInstance detects that rising edge and calls StartRead, which
 * checks the wired book, queues any early warnings and launches the read. When the read finishes,
 * the task stores the result in _book, flattens three pages into tab-separated strings and expires
 * the solution, so the next solve emits the new values. Between reads, and after a file is
 * reopened, the outputs are rebuilt from those strings, which Write and Read save and restore with
 * the document. The warning queue is shared between the background task and the solve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell;

/// <summary>
/// TABLE IN. The reader for the workbook's input pages. Wire a workbook reference to Book and
/// press Run: the input pages are read in the background and their values are emitted.
///
/// What was read is cached as flattened text and stored with the .gh file, so the outputs keep
/// their values without pressing Run again. A hint is raised when the cache came from a
/// different workbook than the one wired now.
/// </summary>
[SynoFen.Licensing.LicenseGated("antlion.core")]
public class AntlionTableInComponent : AntlionComponent
{
    /// <summary>
    /// Registers the component under the Antlion category, Table subcategory.
    /// </summary>
    public AntlionTableInComponent()
        : base("Table In", "Table In", Desc.Wrap("Reads the workbook's input pages and gives you the values to build from. Wire the workbook reference and press run. Values are looked up by column and key name, so inserting rows or reordering columns in the spreadsheet is safe. What was read is stored with the Grasshopper file, so the canvas keeps working without pressing run again."), "Antlion", "Table") { }

    protected override System.Drawing.Bitmap Icon => IconLoader.Load("table-table-in");
    /// <summary>
    /// Saved .gh files find this component by this id, so changing it would leave existing files
    /// unable to load it.
    /// </summary>
    public override Guid ComponentGuid => new Guid("6b2da051-8c34-4f99-a027-4d1e9b3f7c52");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Wire from EITHER "Google Workbook" or "Excel Workbook". Both are generic parameters on
        // purpose: the shared backend interface means one input serves both.
        pManager.AddGenericParameter("Book", "Book", "Wire from Google Workbook or Excel Workbook. Each workbook has its own input pages, so switching it changes what is read", GH_ParamAccess.item);
        // Defaults to false, so with nothing wired no read is ever started.
        pManager.AddBooleanParameter("Run", "Run",
            "Wire a Boolean Button and press it to read. " +
            "An ordinary solve reads nothing and keeps the last values", GH_ParamAccess.item, false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Table Data", "Table", "One branch per step: row index, tread depth, riser height. Blank rows are left out", GH_ParamAccess.tree);
        pManager.AddNumberParameter("Eye Horizontal Offset", "Eye H", "How far back from the nosing the eye sits", GH_ParamAccess.item);
        pManager.AddNumberParameter("Eye Vertical Offset", "Eye V", "Eye height above the tread", GH_ParamAccess.item);
        pManager.AddNumberParameter("Slab Thickness", "Slab T", "Thickness of the stand slab", GH_ParamAccess.item);
        pManager.AddNumberParameter("Minimum C-Value", "Min C", "Smallest acceptable C-value", GH_ParamAccess.item);
        pManager.AddTextParameter("C-Value Mode", "C Val", "STANDARD or VARIABLE_CORNER", GH_ParamAccess.item);
        pManager.AddGenericParameter("Book", "Book", "The whole workbook as read. For diagnostics and for columns without a port", GH_ParamAccess.item);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        pManager.AddNumberParameter("Wheelchair Eye Vertical Offset", "♿ Eye V", "Eye height above the platform for a wheelchair user", GH_ParamAccess.item);
        pManager.AddNumberParameter("Wheelchair Eye Horizontal Offset", "♿ Eye H", "How far back from the nosing a wheelchair user's eye sits. -1 = same as seated", GH_ParamAccess.item);
    }

    // ------------------------------------------------------------------ solve

    private bool _lastRun;
    /// <summary>
    /// Set just before the background task starts and cleared in its finally block; while it is
    /// true, a further press is ignored rather than queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Wall-clock duration of the last background read, shown as net_ms in Debug; it stays 0 until
    /// a read finishes.
    /// </summary>
    private long _wallMs;

    /// <summary>
    /// Null until a read succeeds in this session and never saved, so after reopening a file the
    /// outputs come from the cache strings; when set, it takes precedence over the cache.
    /// </summary>
    private SheetBook _book;                       // live read this session
    /// <summary>
    /// Each cache string holds one page in the form Flatten produces: a header line, then one line
    /// per row, with cells separated by tabs.
    /// </summary>
    private string _cachedSection = "";            // TSV cache, rides with the .gh file
    private string _cachedSettings = "";
    private string _cachedTier = "";
    /// <summary>
    /// Compared against the wired book's backend and id to decide whether to raise the TI007 hint.
    /// </summary>
    private string _cachedBook = "";               // backend|id the cache came from
    private string _readAt = "";
    /// <summary>
    /// Takes the values idle, reading, done, failed or restored, and is only reported in Debug.
    /// </summary>
    private string _phase = "idle";
    private string _exception = "none";

    /// <summary>
    /// A concurrent queue because the background task enqueues warnings while the UI-thread solve
    /// copies them.
    /// </summary>
    private readonly ConcurrentQueue<Warning> _warnings = new ConcurrentQueue<Warning>();

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (SynoFen.Licensing.GhGate.Blocked(this)) return;

        var sw = Stopwatch.StartNew();
        // Finds an input by its Name rather than a fixed position; it returns -1 when no input has
        // that name, and every caller checks for that.
        int I(string nm) { for (int k = 0; k < Params.Input.Count; k++) if (Params.Input[k].Name == nm) return k; return -1; }

        SheetSource book = null;
        int iBook = I("Book");
        IGH_Goo bg = null;
        // Anything that does not unwrap to a SheetSource leaves book null.
        if (iBook >= 0 && DA.GetData(iBook, ref bg)) book = Unwrap(bg) as SheetSource;

        var run = false;
        int iRun = I("Run");
        if (iRun >= 0) DA.GetData(iRun, ref run);
        // Rising edge only: a button that goes true then false starts one read, and a toggle held
        // true reads once. The re-solve fired after the read also sees _lastRun true, so it does
        // not start another.
        bool press = run && !_lastRun;
        _lastRun = run;
        if (press && !_busy) StartRead(book);

        // Copied after StartRead, so errors StartRead queued synchronously show in this same
        // solve. TI007 is added to the copy only, never to the shared queue.
        var warnings = new List<Warning>(_warnings);
        // The live read wins; otherwise the cache is rebuilt, labelled with the currently wired
        // book as its source.
        var effective = _book ?? FromCache(book);
        var cachedKey = _book != null
            ? _book.source?.backend + "|" + _book.source?.id
            : _cachedBook;
        // Concatenating a null backend and a null id yields just "|", so the Length > 1 test skips
        // the hint when no source key is known at all.
        if (effective != null && book != null && cachedKey.Length > 1 && cachedKey != book.backend + "|" + book.id)
        {
            warnings.Add(Warn("HINT", "TI007",
                "The values below were read from a different workbook than the one wired now. Press Run to read this one."));
        }

        // effective may be null when nothing has been read or cached; it is passed to
        // SheetReader.Read as is, together with the local warning list.
        var inputs = SheetReader.Read(effective, warnings);
        Emit(DA, effective, inputs, warnings, sw.ElapsedMilliseconds);
    }

    private void StartRead(SheetSource book)
    {
        // Each press starts with an empty queue, so warnings from the previous read disappear even
        // if this press fails validation.
        while (_warnings.TryDequeue(out _)) { }
        // Every failed check queues one ERROR and returns without starting a task; _busy stays
        // false, and _book and the cache keep the last values.
        if (book == null || string.IsNullOrEmpty(book.id))
        {
            _warnings.Enqueue(Warn("ERROR", "TI001", "No workbook. Wire Book from Excel Workbook or Google Workbook."));
            return;
        }
        var chosen = SheetBackends.For(book);
        if (chosen == null)
        {
            _warnings.Enqueue(Warn("ERROR", "TI002", "Unknown workbook type \"" + book.backend + "\". Wire Book from Excel Workbook or Google Workbook."));
            return;
        }
        if (SheetBackends.NeedsCredentials(book) && !SheetCredentials.Available)
        {
            _warnings.Enqueue(Warn("ERROR", "TI003", SheetCredentials.Error ?? "Google sign-in is not configured."));
            return;
        }
        // Only the XLSX backend is checked for a lock, and the hint never stops the read.
        if (book.backend == "XLSX" && XlsxLock.IsHeld(book.id))
        {
            // The file can still be read, and Analysis has to keep working when someone has the
            // workbook open to look at it. The warning is for the person editing the inputs: Excel
            // holds the file locked, so the edits that prompted this press cannot be saved yet.
            _warnings.Enqueue(Warn("HINT", "TI006",
                "Excel has this workbook open - values were read from the last save. Unsaved edits are not included; save in Excel and press Run again to pick them up."));
        }

        // Set before Task.Run so the Emit in this same solve already shows the reading message and
        // Debug reports phase=reading.
        _busy = true;
        _phase = "reading";
        _exception = "none";
        var wall = Stopwatch.StartNew();

        _ = Task.Run(async () =>
        {
            try
            {
                // The read cannot be cancelled from here. ConfigureAwait(false) lets the rest run
                // off the UI thread, which is why the re-solve is posted back with
                // InvokeOnUiThread.
                var pages = await chosen.ReadPagesAsync(book, SheetReader.InputPages, CancellationToken.None).ConfigureAwait(false);
                // The workbook stamps its project on the _SCHEMA page. A read that names another
                // project is warned about, but the values are still used.
                var named = pages.pages.TryGetValue("_SCHEMA", out var schema) ? ValueOf(schema, "project_id") : "";
                // Warned only when both project ids are non-empty; a missing _SCHEMA page or
                // project_id row yields "" and no warning.
                if (!string.IsNullOrEmpty(named) && !string.IsNullOrEmpty(book.project_id) && named != book.project_id)
                    _warnings.Enqueue(Warn("WARNING", "TI004", "This workbook was created for a different project. Values were read anyway."));

                // Both the live book and the cache strings are updated before the finally block
                // requests the re-solve, so that solve sees both.
                _book = pages;
                Cache(pages);
                // Local time to the minute, reported as read_at in Debug and saved with the file.
                _readAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                _phase = "done";
            }
            catch (Exception ex)
            {
                // A failure leaves _book and the cache untouched, so the outputs keep their
                // previous values; only the exception's type name is kept for Debug.
                _exception = ex.GetType().Name;
                _phase = "failed";
                _warnings.Enqueue(Warn("ERROR", "TI005", "Could not read the workbook: " + SheetMessages.Explain(ex)));
            }
            finally
            {
                wall.Stop();
                _wallMs = wall.ElapsedMilliseconds;
                // Cleared before the re-solve is posted, so that solve drops the reading message
                // and a new press can start.
                _busy = false;
                // Solve again on the UI thread so the outputs pick up what was read.
                Rhino.RhinoApp.InvokeOnUiThread(() => { try { ExpireSolution(true); } catch { } });
            }
        });
    }

    /// <summary>
    /// A GH_ObjectWrapper yields its Value; any other goo yields ScriptVariable(), or the goo
    /// itself if that throws; null stays null.
    /// </summary>
    private static object Unwrap(IGH_Goo g)
    {
        if (g == null) return null;
        var wrap = g as GH_ObjectWrapper;
        if (wrap != null) return wrap.Value;
        try { return g.ScriptVariable(); } catch { return g; }
    }

    /// <summary>
    /// Returns the trimmed "value" cell of the first row whose trimmed "key" cell matches
    /// case-insensitively. It returns "" when no row matches or the matching row has no value cell.
    /// </summary>
    private static string ValueOf(SheetPage page, string key)
    {
        foreach (var row in page.rows)
            if (row.TryGetValue("key", out var k) && string.Equals(k?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                return row.TryGetValue("value", out var v) ? (v ?? "").Trim() : "";
        return "";
    }

    /// <summary>
    /// A page that is absent is stored as "". A null source gives a book key of just "|", which the
    /// TI007 check ignores.
    /// </summary>
    private void Cache(SheetBook book)
    {
        _cachedSection  = book.pages.TryGetValue("10_INPUT_SECTION",  out var s) ? Flatten(s) : "";
        _cachedSettings = book.pages.TryGetValue("11_INPUT_SETTINGS", out var t) ? Flatten(t) : "";
        _cachedTier     = book.pages.TryGetValue("12_INPUT_TIER",     out var u) ? Flatten(u) : "";
        _cachedBook     = book.source?.backend + "|" + book.source?.id;
    }

    //Tab-and-newline flattening: the cache rides inside the .gh file as plain strings.
    private static string Flatten(SheetPage page)
    {
        // Rows are written in header order with missing cells as "", so every line has as many
        // fields as the header line. For example, headers key and value with a row holding only
        // key "a" give "key\tvalue\na\t".
        var lines = new List<string> { string.Join("\t", page.headers.Select(Clean)) };
        foreach (var row in page.rows)
            lines.Add(string.Join("\t", page.headers.Select(h => Clean(row.TryGetValue(h, out var v) ? v : ""))));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Tabs, line feeds and carriage returns inside a cell become spaces so they cannot split a
    /// field or a row; those characters do not survive the round trip.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    private SheetBook FromCache(SheetSource src)
    {
        // The cache counts as empty only when both section and settings are blank; a tier page on
        // its own is not enough to rebuild a book.
        if (string.IsNullOrEmpty(_cachedSection) && string.IsNullOrEmpty(_cachedSettings)) return null;
        // project_id and schema_version come from the wired source, not from the workbook the
        // cache was read from, and are "" when nothing is wired.
        var book = new SheetBook { source = src, project_id = src?.project_id ?? "", schema_version = src?.schema_version ?? "" };
        if (Unflatten("10_INPUT_SECTION",  _cachedSection)  is SheetPage sp) book.pages["10_INPUT_SECTION"]  = sp;
        if (Unflatten("11_INPUT_SETTINGS", _cachedSettings) is SheetPage tp) book.pages["11_INPUT_SETTINGS"] = tp;
        if (Unflatten("12_INPUT_TIER",     _cachedTier)     is SheetPage up) book.pages["12_INPUT_TIER"]     = up;
        return book;
    }

    private static SheetPage Unflatten(string name, string blob)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        var lines = blob.Split('\n');
        var p = new SheetPage { name = name };
        foreach (var h in lines[0].Split('\t')) p.headers.Add(h);
        for (int i = 1; i < lines.Length; i++)
        {
            var cells = lines[i].Split('\t');
            // Row keys ignore case, matching how columns are looked up by name.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < p.headers.Count; j++)
            {
                var h = p.headers[j];
                // With headers such as "Key" and "key", only the first column's cell is kept; rows
                // with fewer cells than headers are padded with "".
                if (h.Length == 0 || row.ContainsKey(h)) continue;   //skip blank and duplicate headers
                row[h] = j < cells.Length ? cells[j] : "";
            }
            p.rows.Add(row);
        }
        return p;
    }

    private void Emit(IGH_DataAccess DA, SheetBook effective, SheetInputs inputs, List<Warning> warnings, long solveMs)
    {
        // Outputs are resolved by name, and each SetData is skipped when no output has that name.
        int O(string nm) => Params.IndexOfOutputParam(nm);

        if (_busy) AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Reading the workbook…");

        // The summary SurfaceInfo returns is written into Debug as warnings=.
        string warnSummary = Diag.SurfaceInfo(this, warnings);

        // Each branch's path is the row's list position, not its index value. For example, the
        // second row (i = 1) with index 5 goes to branch {1} holding 5, its tread depth and, only
        // when present, its riser height, so a branch has two or three numbers.
        var tree = new GH_Structure<GH_Number>();
        for (int i = 0; i < inputs.rows.Count; i++)
        {
            var row = inputs.rows[i];
            var path = new GH_Path(i);
            tree.Append(new GH_Number(row.index), path);
            tree.Append(new GH_Number(row.tread_depth), path);
            if (row.riser_height.HasValue) tree.Append(new GH_Number(row.riser_height.Value), path);
        }
        int iTable = O("Table Data");
        if (iTable >= 0) DA.SetDataTree(iTable, tree);

        int iEyeH = O("Eye Horizontal Offset");
        if (iEyeH >= 0) DA.SetData(iEyeH, inputs.eye_horizontal_offset);
        int iEyeV = O("Eye Vertical Offset");
        if (iEyeV >= 0) DA.SetData(iEyeV, inputs.eye_vertical_offset);
        int iWcEyeV = O("Wheelchair Eye Vertical Offset");
        if (iWcEyeV >= 0) DA.SetData(iWcEyeV, inputs.wc_eye_vertical_offset);
        int iWcEyeH = O("Wheelchair Eye Horizontal Offset");
        if (iWcEyeH >= 0) DA.SetData(iWcEyeH, inputs.wc_eye_horizontal_offset);
        int iSlab = O("Slab Thickness");
        if (iSlab >= 0) DA.SetData(iSlab, inputs.slab_t);
        int iMinC = O("Minimum C-Value");
        if (iMinC >= 0) DA.SetData(iMinC, inputs.min_c_value);
        int iMode = O("C-Value Mode");
        if (iMode >= 0) DA.SetData(iMode, inputs.c_value_mode);
        int iBookOut = O("Book");
        // The Book output is null when nothing has been read or cached.
        if (iBookOut >= 0) DA.SetData(iBookOut, effective != null ? new GH_ObjectWrapper(effective) : null);

        // Version stamp: the module version id of the logic assembly identifies which build a
        // given file is actually running.
        string logicMvid = typeof(GoogleSheetsBackend).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        string tdDebug = "[" + Diag.CompId(this) + " (ANTLION-IO-005)] mode=static | logic=SheetsBackend+SheetReader | asm_mvid=" + logicMvid +
            " | phase=" + _phase +
            " | source=" + (_book != null ? "live" : (_cachedSection.Length > 0 ? "cache" : "none")) +
            " | " + inputs.summary +
            " | read_at=" + (string.IsNullOrEmpty(_readAt) ? "never" : _readAt) +
            " | net_ms=" + _wallMs +
            " | warnings=" + warnSummary +
            " | solve_ms=" + solveMs +
            " | exception=" + _exception;
        int iDbg = O("Debug");
        if (iDbg >= 0) Diag.SetDebug(DA, iDbg, tdDebug);
    }

    private static Warning Warn(string level, string code, string message)
        => new Warning { level = level, code = code, message = message };

    // ------------------------------------------------------------ persistence

    public override bool Write(GH_IWriter writer)
    {
        // Only the five cache strings are saved; _book, the phase and the queued warnings live
        // only for the session.
        if (!base.Write(writer)) return false;
        writer.SetString("ti_section",  _cachedSection);
        writer.SetString("ti_settings", _cachedSettings);
        writer.SetString("ti_tier",     _cachedTier);
        writer.SetString("ti_book",     _cachedBook);
        writer.SetString("ti_read_at",  _readAt);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        if (!base.Read(reader)) return false;
        // Keys missing from the file leave the fields as they are, so a file without these entries
        // loads with an empty cache.
        string s = "";
        if (reader.TryGetString("ti_section",  ref s)) _cachedSection  = s;
        if (reader.TryGetString("ti_settings", ref s)) _cachedSettings = s;
        if (reader.TryGetString("ti_tier",     ref s)) _cachedTier     = s;
        if (reader.TryGetString("ti_book",     ref s)) _cachedBook     = s;
        if (reader.TryGetString("ti_read_at",  ref s)) _readAt         = s;
        // The phase shows "restored" only when a section page was saved; otherwise it keeps its
        // current value.
        if (_cachedSection.Length > 0) _phase = "restored";
        return true;
    }
}
