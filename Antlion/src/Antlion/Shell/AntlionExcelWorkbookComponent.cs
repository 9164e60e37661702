/*
 * Turns a folder and an optional file name into an .xlsx path. On the solve where Run turns true,
 * a background task either connects to that file or creates and seeds a new one, and it can also
 * write a _GEO block computed from the geometry inputs. Every solve, including ordinary ones,
 * reads the inputs and passes through Emit, which publishes the held reference, its path and a
 * diagnostic line. The background task and the solves share the fields _book, _phase, _busy,
 * _geoState, _exception, _wallMs and the warning queue, and the task ends by asking the UI thread
 * for a fresh solve so Emit picks up its results. A menu item runs a schema migration the same
 * way, and Write/Read store the reference in the Grasshopper file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino;
using Rhino.Geometry;

namespace Antlion.Shell;

/// The xlsx workbook: it creates the file (the template input pages and the
/// derived pages) or connects to one a person made. A local file, so it is the
/// back end that works on closed networks with no internet and no sign-in.
///
/// Solve = compute-only. It surfaces the reference and writes nothing. The things
/// that touch the disk are explicit, each with a message: the Run toggle
/// creates-or-connects, seeds and refreshes the _GEO reference, and the menu item
/// migrates.
[LicenseGated("antlion.core")]
public class AntlionExcelWorkbookComponent : AntlionComponent
{
    /// <summary>
    /// The workbook reference handed to Table In/Out. It is null until a run or Read sets it, and a
    /// run replaces it only after connecting or creating succeeds, so a failed run keeps the
    /// previous reference.
    /// </summary>
    SheetSource? _book;
    /// <summary>
    /// _lastRun is the Run value from the previous solve, used for edge detection. _busy is set
    /// before a background task starts and cleared in its finally, blocking a second run or
    /// migration meanwhile.
    /// </summary>
    bool _lastRun, _busy;
    /// <summary>
    /// Duration of the last background run in milliseconds, reported as io_ms.
    /// </summary>
    long _wallMs;
    /// <summary>
    /// Status strings written by the background tasks and read by Emit for the component Message
    /// and the Debug output.
    /// </summary>
    string _phase = "idle", _exception = "none", _geoState = "none";
    /// <summary>
    /// Concurrent because background tasks enqueue while UI-thread solves read it. StartRun and
    /// StartMigrate empty it first, so each action reports only its own messages.
    /// </summary>
    readonly ConcurrentQueue<Warning> _warnings = new();

    public AntlionExcelWorkbookComponent() : base("Excel Workbook", "Excel Workbook",
        Desc.Wrap("Creates an .xlsx workbook you can fill in with Excel, with the input pages already laid out, and " +
        "hands the reference to Table In and Table Out. Give the project folder, optionally a file name " +
        "(the folder name is used when empty), and press Run - an existing file connects, a missing file is " +
        "made there, and either way it opens in Excel. No internet or sign-in is needed, so this is the " +
        "path that works on closed networks. The reference is saved with the Grasshopper file; because it is " +
        "a file path, moving the workbook or the .gh means picking the file again. The 10-series pages are " +
        "yours and are written only at creation; the 80-series pages belong to the plugin."),
        "Antlion", "Table") { }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Field Info", "Field", "Optional. Seeds the focal-to-start-line reference the preview columns need", GH_ParamAccess.item);
        pManager.AddPointParameter("Focal Point", "Focal", "Optional. Overrides the field's focal point, same as Section", GH_ParamAccess.item);
        pManager.AddCurveParameter("Base Line", "Base", "The faceted line the stand is built on. Its outward normal sets which way it faces", GH_ParamAccess.item);
        // Only the three geometry inputs are optional; Run, Folder Path and File Name carry
        // defaults.
        pManager[0].Optional = pManager[1].Optional = pManager[2].Optional = true;
        pManager.AddBooleanParameter("Run", "Run", "Wire a Boolean Button. Nothing touches the disk on an ordinary solve", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Folder Path", "Folder", "Folder the workbook lives in (e.g. C:\\project). It must exist - it is not created for you. The file name comes from File Name, or from the folder name when File Name is empty", GH_ParamAccess.item, "");
        pManager.AddTextParameter("File Name", "Name", "Optional workbook name (e.g. stadium). Empty uses the folder name. The .xlsx is added for you. If that file exists Run connects to it; if not, Run makes it there", GH_ParamAccess.item, "");
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Book", "Book", "The workbook reference. Wire it into Table In and Table Out", GH_ParamAccess.item);
        pManager.AddTextParameter("Path", "Path", "Where the workbook file is - open it in Excel to fill in the input pages", GH_ParamAccess.item);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Name lookups, not positional indices.
        int Ii(string nm) { for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == nm) return i; return -1; }
        // When GhGate.Blocked is true the solve ends here, so no outputs are set and _lastRun is
        // not updated.
        if (GhGate.Blocked(this)) return;
        var wall = Stopwatch.StartNew();
        bool run = false; string folder = "", fileName = "";
        FieldInfo? field = null; Point3d? focal = null; Curve? outline = null;
        int iRun = Ii("Run"); if (iRun >= 0) DA.GetData(iRun, ref run);
        int iFolder = Ii("Folder Path"); string rawFolder = "";
        // Surrounding quotes are stripped, so a pasted "C:\project" with quotes becomes
        // C:\project. An unread input leaves folder empty, which StartRun rejects with EW001.
        if (iFolder >= 0 && DA.GetData(iFolder, ref rawFolder)) folder = (rawFolder ?? "").Trim().Trim('"');
        int iName = Ii("File Name"); string rawName = "";
        if (iName >= 0 && DA.GetData(iName, ref rawName)) fileName = (rawName ?? "").Trim().Trim('"');
        // Goo, not the raw generic: unwrapped, then cast.
        int iField = Ii("Field Info"); IGH_Goo? goo = null;
        // A value that does not unwrap to a FieldInfo becomes null and counts as not wired.
        if (iField >= 0 && DA.GetData(iField, ref goo)) field = Unwrap(goo) as FieldInfo;
        int iFocal = Ii("Focal Point"); Point3d pt = Point3d.Unset;
        // An invalid point, such as Point3d.Unset, leaves focal null.
        if (iFocal >= 0 && DA.GetData(iFocal, ref pt) && pt.IsValid) focal = pt;
        int iOutline = Ii("Base Line"); Curve? cv = null;
        if (iOutline >= 0 && DA.GetData(iOutline, ref cv)) outline = cv;

        // Only a false-to-true change counts. A button gives true then false, so one press starts
        // one run, and further solves while Run stays true start nothing. A rising edge that
        // arrives while _busy is set is dropped, yet _lastRun still records it, so that press is
        // not retried later.
        bool rising = run && !_lastRun;
        _lastRun = run;
        if (rising && !_busy) StartRun(folder, fileName, field, focal, outline);

        // Emit runs on every solve, busy or not, so outputs always reflect the latest shared
        // state.
        Emit(DA, wall.ElapsedMilliseconds);
    }

    /// <summary>
    /// Validation runs on the calling thread and stops at the first problem with one ERROR and no
    /// disk access. Only a valid path reaches the background task.
    /// </summary>
    void StartRun(string folder, string fileName, FieldInfo? field, Point3d? focal, Curve? outline)
    {
        while (_warnings.TryDequeue(out _)) { }
        if (folder.Length == 0) { _warnings.Enqueue(Warn("ERROR", "EW001", "Give the project folder, e.g. C:\\project. The workbook is made inside it.")); return; }
        // A relative path such as "project" stops here, before any existence check could resolve
        // it against the working directory.
        if (!Path.IsPathRooted(folder)) { _warnings.Enqueue(Warn("ERROR", "EW002", "That is not a full path. Include the drive letter, e.g. C:\\project.")); return; }
        // The folder must already exist - it is not created for you (EW004). The
        // file name is separate (EW020/EW021/EW022 cover it below).
        if (!Directory.Exists(folder)) { if (File.Exists(folder) || folder.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) _warnings.Enqueue(Warn("ERROR", "EW021", "Folder Path takes a folder, not a file. Put the folder here and the name in File Name - e.g. Folder Path C:\\project, File Name stadium.")); else _warnings.Enqueue(Warn("ERROR", "EW004", $"That folder does not exist: {folder}. Check the path - the folder is not created for you.")); return; }

        // File Name empty: the folder name is the name. Drive roots have no folder name.
        string baseName = fileName;
        // "stadium.xlsx" and "stadium.XLSX" both become "stadium", and "stadium .xlsx" becomes
        // "stadium" after the trim.
        if (baseName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) baseName = baseName[..^5].Trim();
        // Trimming the ending separator turns "C:\project\" into "C:\project" so GetFileName gives
        // "project" instead of an empty string. For "C:\" it stays empty, which EW020 catches.
        if (baseName.Length == 0) baseName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Reached when File Name is empty and the folder is a root like "C:\".
        if (baseName.Length == 0) { _warnings.Enqueue(Warn("ERROR", "EW020", "That is a drive root, so there is no folder name to use. Give a File Name or use a project folder.")); return; }
        // Only the base name is checked here; the folder already passed Directory.Exists.
        if (baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { _warnings.Enqueue(Warn("ERROR", "EW022", $"That file name has characters Windows does not allow in file names: {baseName}")); return; }
        string path = Path.Combine(folder, baseName + ".xlsx");
        // Create versus connect is decided now, on the calling thread, from whether the file
        // exists at this moment.
        bool creating = !File.Exists(path);

        // SheetGeo turns the geometry context into the focal-to-start-line
        // reference. For a new workbook it is seeded after the pages, for an
        // existing one it is written on connect.
        ResultBlock? geoBlock = null;
        // Any one geometry input is enough to attempt the frame. With none wired, _geoState
        // becomes "none" and no _GEO block is written.
        bool geoWired = field is not null || focal.HasValue || outline is not null;
        if (geoWired)
        {
            var why = new List<Warning>();
            // why collects the reasons when the frame cannot be built.
            var geo = SheetGeo.Frame(field, focal, outline, why, null);
            // The block is built from the frame's anchor_d, anchor_v and focal Z, tagged
            // "STD-IO-007".
            if (geo is not null) { geoBlock = SheetGeo.Block(geo.anchor_d, geo.anchor_v, geo.focal.Z, "STD-IO-007"); _geoState = "computed"; }
            else
            {
                // Each reason becomes a HINT, and the run carries on without a _GEO block.
                foreach (var w in why) _warnings.Enqueue(Warn("HINT", "EW005", $"Could not work out the focal-to-start-line reference, so only the START_LINE preview columns stay blank: {w.message}"));
                _geoState = "failed";
            }
        }
        else _geoState = "none";

        // A 12-hex-character id from a fresh GUID. It is generated on every run but used only on
        // the create path.
        string projectId = Guid.NewGuid().ToString("N").Substring(0, 12), version = PluginVersion;
        // Set before Task.Run so a solve that follows immediately already sees _busy and shows the
        // phase.
        _busy = true; _phase = creating ? "creating" : "connecting"; _exception = "none";
        var wall = Stopwatch.StartNew();

        // Fire-and-forget. Every exception is caught inside, and the finally always clears _busy
        // and asks for a new solve.
        _ = Task.Run(async () =>
        {
            try
            {
                var backend = new XlsxBackend();
                SheetSource book;
                if (!creating)
                {
                    // Connect: prove the file is readable and take what it says
                    // about itself. The input pages are the PERSON's - nothing
                    // is rewritten, and migrating is their choice via the menu.
                    book = new SheetSource { backend = "XLSX", id = path, url = path, schema_version = "1.5" };
                    // Only a hint: reading still goes ahead while Excel holds the file.
                    if (XlsxLock.IsHeld(path)) _warnings.Enqueue(Warn("HINT", "EW006", "Excel has this file open - reading gets the last saved values. Save in Excel if you changed something."));
                    try
                    {
                        // Only _SCHEMA is requested. If the read throws, the handler returns
                        // before _book changes, so the old reference stays.
                        var resource = await backend.ReadPagesAsync(book, new[] { "_SCHEMA" }, CancellationToken.None).ConfigureAwait(false);
                        // The _SCHEMA page may be absent - read it if it is there.
                        if (resource.pages.TryGetValue("_SCHEMA", out var sch))
                        {
                            // Empty lookups are ignored, so a missing key keeps the path-based
                            // defaults, including schema_version "1.5".
                            string pid = SheetReader.Lookup(sch, "project_id"), sv = SheetReader.Lookup(sch, "schema_version");
                            if (pid.Length > 0) book.project_id = pid;
                            if (sv.Length > 0) book.schema_version = sv;
                        }
                    }
                    catch (Exception ex) { _phase = "failed"; _warnings.Enqueue(Warn("ERROR", "EW007", $"Could not open that workbook - the reference was left as it was: {SheetMessages.Explain(ex)}")); return; }
                    // Paths are compared ignoring case, so reconnecting to the same file under
                    // different casing gives no EW008.
                    string? prev = _book?.id;
                    if (prev is not null && !string.Equals(prev, path, StringComparison.OrdinalIgnoreCase))
                        _warnings.Enqueue(Warn("INFO", "EW008", $"Left the workbook you were on: {prev}"));
                    // The reference is adopted before the _GEO write, so a failed write (EW011)
                    // still leaves the workbook connected.
                    _book = book; _phase = "connected"; _warnings.Enqueue(Warn("INFO", "EW009", $"Connected to the workbook at {path}"));

                    // The _GEO refresh belongs to the button - this is the
                    // explicit-write path.
                    if (geoBlock is not null)
                    {
                        try
                        {
                            // A non-empty Note on the result triggers EW029 below.
                            var refreshed = await backend.WriteBlocksAsync(book, new[] { geoBlock }, CancellationToken.None).ConfigureAwait(false);
                            _geoState = "refreshed";
                            _warnings.Enqueue(Warn("INFO", "EW010", "Refreshed the focal-to-start-line reference (_GEO)."));
                            // EW029 is raised solely because Note is non-empty; its text is this
                            // component's own.
                            if (refreshed.Note.Length > 0) _warnings.Enqueue(Warn("HINT", "EW029", "Excel has this workbook open, so the _GEO reference was written straight into the open window and the workbook was saved - including any unsaved edits you had made there."));
                        }
                        catch (Exception ex) { _warnings.Enqueue(Warn("HINT", "EW011", $"Could not refresh the _GEO reference: {SheetMessages.Explain(ex)}")); }
                    }
                    // Runs whether or not the _GEO write succeeded.
                    OpenInExcel(path);
                    return;
                }

                // Absent - create the workbook with the template pages, then seed
                // the input pages.
                book = await backend.CreateWorkbookAsync(path, SheetTemplate.Pages, projectId, CancellationToken.None).ConfigureAwait(false);
                // A seeding failure does not abort: the created workbook is still adopted below
                // with a WARNING.
                try
                {
                    var report = await backend.SeedInputPagesAsync(book, SheetTemplate.Seed(projectId, version), CancellationToken.None).ConfigureAwait(false);
                    _warnings.Enqueue(Warn("INFO", "EW012", $"Seeded {report.RowsWritten} template rows."));
                }
                catch (Exception ex) { _warnings.Enqueue(Warn("WARNING", "EW013", $"Workbook created but the input pages could not be filled in: {SheetMessages.Explain(ex)}")); }
                // If geometry was wired but the frame failed, EW005 was already reported, so EW016
                // appears only when nothing was wired.
                if (geoBlock is not null)
                {
                    try { await backend.WriteBlocksAsync(book, new[] { geoBlock }, CancellationToken.None).ConfigureAwait(false); _geoState = "seeded"; _warnings.Enqueue(Warn("INFO", "EW014", "Seeded the focal-to-start-line reference (_GEO).")); }
                    catch (Exception ex) { _warnings.Enqueue(Warn("HINT", "EW015", $"Could not seed the _GEO reference - START_LINE previews stay blank until Table Out runs once: {SheetMessages.Explain(ex)}")); }
                }
                else if (!geoWired) _warnings.Enqueue(Warn("HINT", "EW016", "No field / focal point / Base Line wired - START_LINE previews stay blank until Table Out runs once."));
                // Same case-insensitive comparison as the connect path; the old file is left
                // untouched.
                string? prev2 = _book?.id;
                if (prev2 is not null && !string.Equals(prev2, path, StringComparison.OrdinalIgnoreCase))
                    _warnings.Enqueue(Warn("INFO", "EW017", $"Left the workbook you were on - the file is still on disk: {prev2}"));
                _book = book; _phase = "done";
                _warnings.Enqueue(Warn("INFO", "EW018", $"Made a new workbook: {path}"));
                OpenInExcel(path);
            }
            catch (Exception ex) { _exception = ex.GetType().Name; _phase = "failed"; _warnings.Enqueue(Warn("ERROR", "EW019", $"Could not set up the workbook: {SheetMessages.Explain(ex)}")); }
            finally
            {
                // Runs on every path, including the early return after EW007. _busy is cleared
                // before the expire so the next Emit shows the final state.
                wall.Stop(); _wallMs = wall.ElapsedMilliseconds; _busy = false;
                // ExpireSolution is marshalled to the UI thread, and any exception it throws is
                // swallowed.
                RhinoApp.InvokeOnUiThread(() => { try { ExpireSolution(true); } catch { } });
            }
        });
    }

    /// <summary>
    /// Opens through the shell's .xlsx association. When the lock shows the file already open it
    /// only reports that, so Excel is not asked to open it again.
    /// </summary>
    void OpenInExcel(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        if (XlsxLock.IsHeld(path)) { _warnings.Enqueue(Warn("INFO", "EW030", "The workbook is already open in Excel.")); return; }
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            _warnings.Enqueue(Warn("INFO", "EW031", "Opening the workbook in Excel."));
        }
        catch (Exception ex) { _warnings.Enqueue(Warn("HINT", "EW031", $"Could not open the workbook in Excel - the file is on the Path output: {ex.Message}")); }
    }

    void Emit(IGH_DataAccess DA, long solveMs)
    {
        // A remark rather than a warning, shown on each solve while the task runs.
        if (_busy) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Working on the workbook file…");
        // A reference restored from a .gh file may point at a file that has since moved, which
        // this reports as "file missing".
        bool missing = _book is not null && !File.Exists(_book.id);
        // When idle the message reads, for example, "connected" plus the version tag plus " · open
        // in Excel" if the lock is held; while busy it shows the raw phase.
        if (!_busy) Message = (_book is null ? "no workbook" : missing ? "file missing" : "connected") + SheetVersionTag.Of(_book) + (_book is not null && !missing && XlsxLock.IsHeld(_book.id) ? " · open in Excel" : "");
        else Message = _phase;
        string warn = Diag.SurfaceInfo(this, _warnings);
        // With no workbook the Book output is null rather than an empty wrapper.
        int i0 = Params.IndexOfOutputParam("Book"); if (i0 >= 0) DA.SetData(i0, _book is not null ? new GH_ObjectWrapper(_book) : null);
        int iPath = Params.IndexOfOutputParam("Path"); if (iPath >= 0) DA.SetData(iPath, _book?.id ?? "");
        // The first 8 hex digits of the module version id of the assembly holding XlsxBackend,
        // which identifies the exact build loaded.
        string logicMvid = typeof(XlsxBackend).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        string d = $"[{Diag.CompId(this)} (ANTLION-IO-007)] mode=static | logic=XlsxBackend | asm_mvid={logicMvid} | phase={_phase} | backend={_book?.backend ?? "none"} | book={(string.IsNullOrEmpty(_book?.id) ? "none" : Path.GetFileName(_book!.id))} | file={(_book is null ? "none" : missing ? "missing" : "ok")} | locked={(_book is not null && !missing && XlsxLock.IsHeld(_book.id) ? "yes" : "no")} | project={_book?.project_id ?? "none"} | schema={_book?.schema_version ?? "-"} | geo={_geoState} | io_ms={_wallMs} | warnings={warn} | solve_ms={solveMs} | exception={_exception}";
        int iD = Params.IndexOfOutputParam("Debug"); if (iD >= 0) Diag.SetDebug(DA, iD, d);
    }

    // The write menu: a revision migration, explicit and reported.
    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalMenuItems(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        // Enabled only while a reference is held and no task is running.
        GH_DocumentObject.Menu_AppendItem(menu, "Bring this workbook up to date", (_, _) => StartMigrate(), null, _book is not null && !_busy);
    }

    void StartMigrate()
    {
        // Captures _book in a local so the task keeps working on that object even if a later run
        // replaces the field. It returns silently when SheetBackends.For yields no backend.
        var book = _book; var backend = book is null ? null : SheetBackends.For(book);
        if (book is null || backend is null) return;
        // Unlike StartRun, this does not touch _lastRun, and _exception keeps its previous value.
        _busy = true; _phase = "migrating"; while (_warnings.TryDequeue(out _)) { }
        _ = Task.Run(async () =>
        {
            try
            {
                var report = await backend.MigrateAsync(book, CancellationToken.None).ConfigureAwait(false);
                // The new version is written onto the captured object; while it is still _book,
                // Emit and Write see it.
                if (report.Changed) book.schema_version = report.ToVersion;
                _phase = "done";
                _warnings.Enqueue(Warn(report.Changed ? "INFO" : "HINT", "EW027", report.Summary));
            }
            catch (Exception ex) { _phase = "failed"; _warnings.Enqueue(Warn("ERROR", "EW028", $"Could not bring the workbook up to date: {SheetMessages.Explain(ex)}")); }
            finally { _busy = false; RhinoApp.InvokeOnUiThread(() => { try { ExpireSolution(true); } catch { } }); }
        });
    }

    /// <summary>
    /// Writes keys only when a reference is held, so a component without one reads back with _book
    /// null.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (!base.Write(writer)) return false;
        if (_book is not null)
        {
            writer.SetString("wb_backend", _book.backend);
            writer.SetString("wb_id", _book.id);
            writer.SetString("wb_url", _book.url);
            writer.SetString("wb_project", _book.project_id);
            writer.SetString("wb_schema", _book.schema_version);
        }
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (!base.Read(reader)) return false;
        string id = "";
        // A missing or empty wb_id means no reference; the remaining keys are not read.
        if (reader.TryGetString("wb_id", ref id) && !string.IsNullOrEmpty(id))
        {
            // Keys absent from the file leave the SheetSource defaults in place.
            var s = new SheetSource { id = id };
            string value = "";
            if (reader.TryGetString("wb_backend", ref value)) s.backend = value;
            if (reader.TryGetString("wb_url", ref value)) s.url = value;
            if (reader.TryGetString("wb_project", ref value)) s.project_id = value;
            if (reader.TryGetString("wb_schema", ref value)) s.schema_version = value;
            // The file is not checked here; Emit reports a missing file on the next solve.
            _book = s;
            // Restored, not run.
            _phase = "restored";
        }
        return true;
    }

    // Generic goo unwrapping.
    static object? Unwrap(IGH_Goo? g)
    {
        if (g is null) return null;
        switch (g)
        {
            // An object passed through a generic wrapper comes back as itself, which lets a
            // FieldInfo arrive intact.
            case GH_ObjectWrapper w: return w.Value;
            // Any other goo yields its script value, which the caller then casts.
            default: return g.ScriptVariable();
        }
    }

    static Warning Warn(string level, string code, string message) => new() { level = level, code = code, message = message };

    protected override System.Drawing.Bitmap? Icon => IconLoader.Load("table-excel-workbook");

    // Stable across rebuilds - embedded in user .gh files.
    public override Guid ComponentGuid => new("cc0a9f82-6774-49cb-87d5-4eb37d2e9a80");
}
