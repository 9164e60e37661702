using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Antlion.Contract;
using Antlion.Logic;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace Antlion.Shell;

/// <summary>
/// Creates a workbook in the user's Google Drive (GSHEET backend) with the template input pages, or
/// connects to one that already exists. Run once; the workbook reference is saved with the file.
/// It emits a Book handle - wire it into Table In and Table Out.
/// </summary>
[LicenseGated(new[] { "antlion.core" })]
public class AntlionWorkbookComponent : AntlionComponent
{
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// The workbook this component points at. Saved with the Grasshopper file.
    private SheetSource? _book;

    /// What Run does: connect to the held or pasted workbook, only sign in, or create a new workbook.
    private const string ActionConnect = "CONNECT";
    private const string ActionSignIn = "SIGN_IN";
    private const string ActionNewWorkbook = "NEW_WORKBOOK";

    /// The Action Mode value the first Run press is waiting to confirm. A change of Action Mode
    /// disarms it, so the next Run warns again instead of acting.
    private string? _armedAction;

    /// Whether Run was true on the previous solve - the rising edge is the press itself.
    private bool _lastRun;

    /// True while work runs on a worker thread; the next solve picks up the result.
    private bool _busy;
    private long _wallMs;

    private const int SignInTimeoutSec = 180;

    /// Run-status summary shown on the component face while busy.
    private string _phase = "idle";
    private string _busyNote = "";
    private string _exception = "none";
    
    private string _geoState = "none";
    private readonly ConcurrentQueue<Warning> _warnings = new();
    /// Outcome of the ValueList best-effort pre-populate - "n/a" until the first solve.
    private string _lastVlPopulate = "n/a";

    public AntlionWorkbookComponent()
        : base("Google Workbook", "Google Workbook",
            Desc.Wrap("Creates a spreadsheet you can fill in by hand, with the input pages already laid out, and hands the reference to Table In and Table Out. Press Run once - the reference is saved with the Grasshopper file, so reopening it stays connected to the same workbook. After that you only edit the sheet and press Run on Table In; you do not need this component again. The 10-series pages are yours and are written only at creation; the 80-series pages belong to the plugin."),
            "Antlion", "Table")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Field Info", "Field", "Optional. Seeds the focal-to-start-line reference the preview columns need", GH_ParamAccess.item);
        pManager.AddPointParameter("Focal Point", "Focal", "Optional. Overrides the field's focal point, same as Section", GH_ParamAccess.item);
        pManager.AddCurveParameter("Base Line", "Base", "The faceted line the stand is built on. Its outward normal sets which way it faces", GH_ParamAccess.item);

        pManager[0].Optional = true;
        pManager[1].Optional = true;
        pManager[2].Optional = true;

        pManager.AddTextParameter("Action Mode", "▾ Action", "What Run does: connect, sign in, or make a new workbook (default CONNECT)", GH_ParamAccess.item, ActionConnect);
        pManager.AddBooleanParameter("Run", "Run", "Wire a Boolean Button. Nothing goes over the network on an ordinary solve", GH_ParamAccess.item, false);
        pManager.AddTextParameter("Workbook Name", "Name", "Name for the new workbook (default Antlion Workbook)", GH_ParamAccess.item, string.Empty);
        pManager.AddTextParameter("Workbook URL", "URL", "Paste a workbook address to connect to that one instead of making a new one", GH_ParamAccess.item, string.Empty);
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Book", "Book", "The workbook reference. Wire it into Table In and Table Out", GH_ParamAccess.item);
        pManager.AddTextParameter("URL", "URL", "Web address of the workbook - open it to fill in the input pages", GH_ParamAccess.item);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Index by NAME, never a hard-coded positional number - inputs can be inserted above this group.
        int Ii(string nm)
        {
            for (var k = 0; k < Params.Input.Count; k++)
            {
                if (Params.Input[k].Name == nm) return k;
            }
            return -1;
        }
        if (SynoFen.Licensing.GhGate.Blocked(this)) return;
        // Pre-populate the Action Mode ValueList before the inputs are read.
        var sw = Stopwatch.StartNew();
        PopulateValueLists(scheduleExpire: true);

        var run = false;
        var action = ActionConnect;
        var workbookName = "";
        var attachTo = "";

        FieldInfo? field = null;
        Point3d? focal = null;
        Curve? outline = null;

        {
            var k = Ii("Run");
            if (k >= 0) DA.GetData(k, ref run);
        }
        {
            // Action mode is matched case-insensitively; spaces count as underscores.
            var k = Ii("Action Mode");
            var mode = ActionConnect;
            if (k >= 0 && DA.GetData(k, ref mode) && !string.IsNullOrWhiteSpace(mode))
            {
                // Normalised so that typed variants are accepted, for example " new workbook"
                // becomes "NEW_WORKBOOK". Blank input keeps CONNECT.
                action = mode.Trim().ToUpperInvariant().Replace(' ', '_');
            }
        }
        {
            var k = Ii("Workbook Name");
            if (k >= 0 && DA.GetData(k, ref workbookName)) workbookName = (workbookName ?? "").Trim();
        }
        {
            var k = Ii("Workbook URL");
            if (k >= 0 && DA.GetData(k, ref attachTo)) attachTo = (attachTo ?? "").Trim();
        }

        // Optional geometry - seeds the _GEO reference block so the START_LINE preview columns work.
        {
            var k = Ii("Field Info");
            IGH_Goo? f = null;
            if (k >= 0 && DA.GetData(k, ref f) && Unwrap(f) is FieldInfo fi) field = fi;
        }
        {
            var k = Ii("Focal Point");
            var fp = Point3d.Unset;
            // An unwired input leaves Point3d.Unset, which is not valid, so focal stays null and
            // does not override the field.
            if (k >= 0 && DA.GetData(k, ref fp) && fp.IsValid) focal = fp;
        }
        {
            var k = Ii("Base Line");
            Curve? c = null;
            if (k >= 0 && DA.GetData(k, ref c)) outline = c;
        }

        // Rising edge of Run, not the raw level.
        var runPressed = run && !_lastRun;
        // Stored on every solve, including presses that are refused. A Run held true therefore
        // acts once, and a new press needs a false solve in between.
        _lastRun = run;

        // Arm-and-confirm applies to creating a new workbook only. Any change to what Run does
        // disarms it.
        if (!string.Equals(action, _armedAction, StringComparison.Ordinal)) _armedAction = null;

        // Only a fresh press acts - never a solve, never a busy instance.
        if (runPressed && !_busy)
        {
            StartCreate(action, workbookName, attachTo, field, focal, outline);
        }

        Emit(DA, sw.ElapsedMilliseconds);
    }

    private static string? SheetIdFrom(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Takes the id segment from a full sheet address. It needs at least 20 id characters, so
        // truncated addresses fall through to the bare-id check and then to null.
        var m = Regex.Match(s, @"/spreadsheets/d/([A-Za-z0-9_\-]{20,})");
        if (m.Success) return m.Groups[1].Value;
        // A bare ID - no slashes, no scheme, nothing else to go wrong with.
        return Regex.IsMatch(s, @"^[A-Za-z0-9_\-]{20,}$") ? s : null;
    }

    /// Starts the background attempt for the mode asked for. Never a network call on the solve thread.
    private void StartCreate(string action, string workbookName, string attachTo, FieldInfo? field, Point3d? focal, Curve? outline)
    {
        // Each press starts from an empty warning list, so the output only shows messages from
        // this attempt.
        while (_warnings.TryDequeue(out _)) { }

        // Unknown modes never touch the network.
        if (action != ActionConnect && action != ActionSignIn && action != ActionNewWorkbook)
        {
            _warnings.Enqueue(Warn("ERROR", "TW019", $"Unknown Action Mode \"{action}\". Pick CONNECT, SIGN_IN or NEW_WORKBOOK."));
            return;
        }

        var attachId = SheetIdFrom(attachTo);
        // A filled-in URL that yields no id is refused before any mode logic runs, even for
        // SIGN_IN, so a mistyped address never gets quietly ignored.
        if (attachTo.Length > 0 && attachId is null)
        {
            _warnings.Enqueue(Warn("ERROR", "TW022", "That does not look like a workbook address. Paste the whole address from your browser."));
            return;
        }

        // NEW_WORKBOOK with an address still in the input is ambiguous. Say so
        // instead of quietly connecting somewhere the user did not ask to go.
        if (attachId is not null && action == ActionNewWorkbook)
        {
            _warnings.Enqueue(Warn("ERROR", "TW023", "Workbook URL is filled in, so nothing new was made. Clear it first, or use CONNECT to go to that one."));
            return;
        }

        // Attaching to nothing new, or to the one already held, is not leaving anything.
        var attaching = attachId is not null && attachId != _book?.id;

        var wantsNew = action == ActionNewWorkbook;

        // A live workbook is never discarded by a stray press - it has to arm, then a second
        // Run confirms it. ActionConnect and ActionSignIn never make one, so they never arm.
        if (wantsNew && _book is not null && _armedAction != ActionNewWorkbook)
        {
            _armedAction = ActionNewWorkbook;
            _warnings.Enqueue(Warn("WARNING", "TW018", $"Press Run once more to make a new workbook and let go of the one you are on now: {_book.url ?? _book.id}. Nothing is deleted - the old one stays in your Drive. Change Action Mode to cancel."));
            return;
        }

        // Cleared once the gate is passed, so every confirmed creation needs a fresh arm the next
        // time.
        _armedAction = null;

        // Optional _GEO seed - the focal-to-start-line block. Built offline here, written by the worker.
        ResultBlock? geoBlock = null;
        // Any single geometry input counts as wired. SheetGeo.Frame decides whether the
        // combination is enough, and it reports why through geoWarns when it is not.
        var geoWired = field is not null || focal is not null || outline is not null;
        if (geoWired)
        {
            var geoWarns = new List<Warning>();
            // Frame is computed on the solve thread because it is offline geometry. Only the block
            // write goes to the worker.
            var frame = SheetGeo.Frame(field, focal, outline, geoWarns);
            if (frame is not null)
            {
                geoBlock = SheetGeo.Block(frame.anchor_d, frame.anchor_v, frame.focal.Z, "STD-IO-004");
                _geoState = "computed";
            }
            else
            {
                foreach (var w in geoWarns)
                {
                    _warnings.Enqueue(Warn("HINT", "TW014",
                        $"Could not work out the focal-to-start-line reference, so only the START_LINE preview columns stay blank: {w.message}"));
                }
                _geoState = "failed";
            }
        }
        else
        {
            _geoState = "none";
        }


        // Comes after the geometry step, so the Debug output still shows geo=computed or
        // geo=failed when sign-in is not configured.
        if (!SheetCredentials.Available)
        {
            _warnings.Enqueue(Warn("ERROR", "TW002", SheetCredentials.Error ?? "Google sign-in is not configured."));
            return;
        }

        // CONNECT with a held book and no new address only re-opens that book. CONNECT with no
        // book held and no address falls through to the creation branch.
        var connectOnly = action == ActionSignIn || (action == ActionConnect && _book is not null && !attaching);
        var title = string.IsNullOrWhiteSpace(workbookName) ? "Antlion Workbook" : workbookName;
        // The first 12 hex characters of a "N"-format GUID, which has 32. It is used for a new
        // book, or as the seed project when a held book has none.
        var projectId = Guid.NewGuid().ToString("N")[..12];
        var version = PluginVersion;
        if (action == ActionSignIn)
        {
            _phase = "signing in";
            _busyNote = "Signing in to Google - approve access in the browser if it opens.";
        }
        else if (connectOnly || attaching)
        {
            _phase = "connecting";
            _busyNote = "Connecting to the workbook - approve access in the browser if it opens.";
        }
        else
        {
            _phase = "creating";
            _busyNote= "Creating the workbook - approve access in the browser if it opens.";
        }
        // Set before the worker starts, so a solve that lands before the task runs already sees
        // the instance as busy and cannot start a second attempt.
        _busy = true;
        _exception = "none";
        // Chosen here, on the solve thread, so the worker's outer catch reports the failure under
        // the mode that was actually started.
        var failWhat = action == ActionSignIn ? "Could not sign in to Google: "
            : (connectOnly || attaching) ? "Could not connect to the workbook: " : "Could not create the workbook: ";

        // Sign-in may open a browser and wait for the user; creation takes several API round
        // trips. Neither belongs on Grasshopper's solve thread.
        var wall = Stopwatch.StartNew();
        _ = Task.Run(async () =>
        {
            // A new backend for every attempt. The token lives in GoogleAuth, not here.
            var backend = new GoogleSheetsBackend(SheetCredentials.ClientId, SheetCredentials.ClientSecret);
            try
            {
                // Always for every action: no stored token -> browser sign-in; a token that can
                // no longer be used -> sign in again, once.
                await EnsureSignedInAsync().ConfigureAwait(false);

                if (action == ActionSignIn)
                {
                    _phase = "signed in";
                    _warnings.Enqueue(Warn("INFO", "TW020", "Signed in. The workbook link was left as it is."));
                    if (attachId is not null)
                    {
                        _warnings.Enqueue(Warn("HINT", "TW027", "Workbook URL was left alone - SIGN_IN only signs in. Switch Action Mode to CONNECT to go to that workbook."));
                    }
                }
                else if (attaching)
                {
                    // CONNECT to a workbook that already exists. Nothing is written and nothing
                    // is copied.
                    var attachUrl = attachTo.Contains("/spreadsheets/")
                        ? attachTo
                        : $"https://docs.google.com/spreadsheets/d/{attachId}";
                    SheetSource handle = new() { backend = "GSHEET", id = attachId!, url = attachUrl };

                    // Read _SCHEMA for the project id and schema version. A workbook that cannot
                    // be read is not connected.
                    SheetBook attached;
                    try
                    {
                        attached = await backend.ReadPagesAsync(handle, new[] { "_SCHEMA" }, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        _phase = "failed";
                        _warnings.Enqueue(Warn("ERROR", "TW024",
                            $"Could not open that workbook - the reference was left as it was. Only workbooks this plugin made can be opened this way: {SheetMessages.Explain(e)}"));
                        return;
                    }
                    if (attached.pages.TryGetValue("_SCHEMA", out var sp))
                    {
                        var pid = SheetReader.Lookup(sp, "project_id");
                        var sv = SheetReader.Lookup(sp, "schema_version");
                        // Empty _SCHEMA values leave the handle's project and schema fields unset,
                        // rather than storing empty strings.
                        if (pid.Length > 0) handle.project_id = pid;
                        if (sv.Length > 0) handle.schema_version = sv;
                    }

                    var previous = _book?.url ?? _book?.id;
                    // Only reported when a different book was held. Re-attaching the same id stays
                    // silent.
                    if (previous is not null && _book!.id != attachId)
                    {
                        _warnings.Enqueue(Warn("INFO", "TW025", $"Left the workbook you were on: {previous}"));
                    }

                    _book = handle;
                    _phase = "connected";
                    // Remembered so a later creation with no book held can point back at it in the
                    // TW029 hint.
                    LastWorkbook.Remember(handle.url, handle.id);
                    _warnings.Enqueue(Warn("INFO", "TW026", "Connected to the workbook - opening it in your browser."));
                    OpenInBrowser(handle.url);
                }
                else if (connectOnly)
                {
                    _phase = "connected";

                    // Write the current geometry into the connected book's _GEO reference.
                    // Best-effort: a refresh failure warns without undoing the connect.
                    if (geoBlock is not null && _book is not null)
                    {
                        try
                        {
                            await backend.WriteBlocksAsync(_book, new[] { geoBlock }, CancellationToken.None).ConfigureAwait(false);
                            _geoState = "refreshed";
                            _warnings.Enqueue(Warn("INFO", "TW015", "Refreshed the focal-to-start-line reference (_GEO)."));
                        }
                        catch (Exception e)
                        {
                            _warnings.Enqueue(Warn("HINT", "TW016", $"Could not refresh the _GEO reference: {SheetMessages.Explain(e)}"));
                        }
                    }

                    // Input pages left empty when the workbook was made are filled in on connect.
                    if (_book is not null)
                    {
                        try
                        {
                            // Prefers the book's own project id, so filled pages match the ones
                            // written at creation.
                            var seedProject = string.IsNullOrEmpty(_book.project_id) ? projectId : _book.project_id;
                            var filled = await backend.FillEmptySeedPagesAsync(
                                    _book, SheetTemplate.Seed(seedProject, version), CancellationToken.None)
                                .ConfigureAwait(false);
                            if (filled.Count > 0)
                            {
                                _warnings.Enqueue(Warn("INFO", "TW035",
                                    $"Filled in pages that were left empty when the workbook was made: {string.Join(", ", filled)}."));
                            }
                        }
                        catch (Exception e)
                        {
                            _warnings.Enqueue(Warn("HINT", "TW036", $"Could not check the workbook for empty input pages: {SheetMessages.Explain(e)}"));
                        }
                    }

                    _warnings.Enqueue(Warn("INFO", "TW003", "Signed in and opening the workbook in your browser. Set Action Mode to NEW_WORKBOOK if you want a new one."));
                    OpenInBrowser(_book?.url);
                }
                else
                {
                    // Only a genuine creation ever lets go of a held book - and only reached
                    // past the arm gate above.
                    var released = _book?.url ?? _book?.id;

                    // The last remembered workbook is only suggested when none was held.
                    var recalled = released is null ? LastWorkbook.Url : null;

                    // A failure here goes to the outer catch and leaves _book unchanged. Later
                    // steps each catch their own errors, so once the book exists it is always
                    // adopted.
                    SheetSource source = await backend.CreateWorkbookAsync(title, SheetTemplate.Pages, projectId, CancellationToken.None)
                        .ConfigureAwait(false);
                    try
                    {
                        // Fill the template's input pages with their seed rows.
                        var seed = await backend.SeedInputPagesAsync(source, SheetTemplate.Seed(projectId, version), CancellationToken.None).ConfigureAwait(false);
                        _warnings.Enqueue(Warn("INFO", "TW010", $"Seeded {seed.RowsWritten} template rows."));
                    }
                    catch (Exception e)
                    {
                        // Points to CONNECT because the connect path fills pages that are still
                        // empty, which repairs a partial seed.
                        _warnings.Enqueue(Warn("WARNING", "TW004", $"Workbook created but the input pages could not be filled in: {SheetMessages.Explain(e)} Set Action Mode to CONNECT and press Run to fill in the pages that are still empty."));
                    }

                    // Non-fatal: the workbook and the seed stay good even if formatting fails.
                    try { await backend.ApplyFormatAsync(source, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception e)
                    {
                        _warnings.Enqueue(Warn("HINT", "TW013", $"The workbook was created but could not be color-coded: {SheetMessages.Explain(e)}"));
                    }

                    // _GEO seed, written in the same creation run.
                    if (geoBlock is not null)
                    {
                        try
                        {
                            await backend.WriteBlocksAsync(source, new[] { geoBlock }, CancellationToken.None).ConfigureAwait(false);
                            _geoState = "seeded";
                            _warnings.Enqueue(Warn("INFO", "TW033", "Seeded the focal-to-start-line reference (_GEO)."));
                        }
                        catch (Exception e)
                        {
                            _warnings.Enqueue(Warn("HINT", "TW034", $"Could not seed the _GEO reference - START_LINE previews stay blank until Table Out runs once: {SheetMessages.Explain(e)}"));
                        }
                    }
                    else if (!geoWired)
                    {
                        _warnings.Enqueue(Warn("HINT", "TW017", "No field / focal point / Base Line wired - START_LINE previews stay blank until Table Out runs once."));
                    }

                    if (released is not null)
                    {
                        _warnings.Enqueue(Warn("WARNING", "TW021", $"Let go of the previous workbook - it is still in your Drive: {released}"));
                    }

                    _warnings.Enqueue(Warn("INFO", "TW028", $"Made a new workbook: {source.url}"));
                    if (recalled is not null && recalled != source.url)
                    {
                        _warnings.Enqueue(Warn("HINT", "TW029", $"If you meant to carry on in the one you had, paste it into Workbook URL and press Run: {recalled}"));
                    }
                    // Assigned from the worker thread. The next solve, queued by the finally
                    // block, is what shows the new book on the outputs.
                    _book = source;
                    _phase = "done";
                    LastWorkbook.Remember(source.url, source.id);
                    OpenInBrowser(source.url);
                }
            }
            catch (Exception e)
            {
                _exception = e.GetType().Name;
                _phase = "failed";

                // Explained, not raw: the type name plus the innermost message is what actually
                // identifies the failure.
                _warnings.Enqueue(Warn("ERROR", "TW005", $"{failWhat}{SheetMessages.Explain(e)}"));
            }
            finally
            {
                wall.Stop();
                _wallMs = wall.ElapsedMilliseconds;
                // Cleared before the expire is queued, so the solve that follows emits the final
                // state rather than the busy note.
                _busy = false;

                // Guarded because ExpireSolution needs the component alive on the canvas - the
                // work must not turn into an exception.
                RhinoApp.InvokeOnUiThread(() => { try { ExpireSolution(true); } catch { } });
            }
        });
    }

    /// Checks - and when needed gets - a usable Google token BEFORE Connect and New talk to the
    /// workbook. Cached token -> done, no browser. Nothing cached or the token is no longer
    /// accepted -> one browser sign-in. Runs on the worker: the browser wait is bounded
    /// (SignInTimeoutSec) so a forgotten consent tab cannot hold the component busy forever.
    private async Task EnsureSignedInAsync()
    {
        // A stored token is tried first without a browser. Only failures that
        // SheetMessages.NeedsSignIn recognises fall through. Any other error propagates and fails
        // the whole attempt.
        if (GoogleAuth.HasStoredToken)
        {
            try
            {
                await GoogleAuth.AcquireAsync(SheetCredentials.ClientId,
                    SheetCredentials.ClientSecret, CancellationToken.None).ConfigureAwait(false);
                return;
            }
            catch (Exception e) when (SheetMessages.NeedsSignIn(e))
            {
                // Expired beyond reach, or revoked in the account - fall through to a fresh sign-in.
            }
        }

        _phase = "signing in";
        _warnings.Enqueue(Warn("INFO", "TW011", "Opening the browser to sign in to Google."));
        // Bounded by SignInTimeoutSec, which is 180 seconds. A timeout propagates to the caller's
        // catch, so busy is still cleared in its finally.
        await GoogleAuth.SignInAsync(SheetCredentials.ClientId, SheetCredentials.ClientSecret,
            SignInTimeoutSec, CancellationToken.None).ConfigureAwait(false);
    }

    /// Opens the workbook in the default browser via its web address.
    private void OpenInBrowser(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only http and https addresses are handed to the shell. Any other scheme, or a relative
        // string, is dropped silently.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            // UseShellExecute is required on .NET to open a URL in the default browser rather than
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            _warnings.Enqueue(Warn("HINT", "TW030", $"Could not open the browser - the address is on the URL output: {e.Message}"));
        }
    }

    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu,
            GoogleAuth.HasStoredToken ? "Sign out of Google" : "Not signed in to Google",
            delegate
            {
                GoogleAuth.SignOut();
                while (_warnings.TryDequeue(out _)) { }
                _warnings.Enqueue(Warn("HINT", "TW012", "Signed out. To sign in again, set Action Mode to SIGN_IN and press Run - you can choose a different Google account."));
                ExpireSolution(true);
            },
            null, GoogleAuth.HasStoredToken);

        // Brings an existing workbook up to date with the current template WITHOUT wiping the input data.
        // Bound to THIS component so it acts on the workbook the canvas is pointed at.
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Bring this workbook up to date",
            delegate { StartMigrate(); }, null, _book is not null && !_busy);
    }

    /// Runs the backend-neutral migration on a worker so a slow Google write never blocks the canvas.
    private void StartMigrate()
    {
        // Works on a snapshot. If _book is replaced mid-run, the schema version is written to the
        // old handle, not the new one.
        var book = _book;
        var backend = book is null ? null : SheetBackends.For(book);
        // Returns before busy is set, so an unsupported backend leaves the component idle without
        // any message.
        if (book is null || backend is null) return;
        _busy = true;
        _phase = "migrating";
        _busyNote = "Bringing the workbook up to date…";
        while (_warnings.TryDequeue(out _)) { }
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await backend.MigrateAsync(book, CancellationToken.None).ConfigureAwait(false);
                // Only a changed migration bumps the stored version. The saved file then records
                // the new schema on the next Write.
                if (r.Changed) book.schema_version = r.ToVersion;
                _phase = "done";
                _warnings.Enqueue(Warn(r.Changed ? "INFO" : "HINT", "TW031", r.Summary));
            }
            catch (Exception e)
            {
                _phase = "failed";
                _warnings.Enqueue(Warn("ERROR", "TW032", $"Could not bring the workbook up to date: {SheetMessages.Explain(e)}"));
            }
            finally
            {
                _busy = false;
                RhinoApp.InvokeOnUiThread(() => { try { ExpireSolution(true); } catch { } });
            }
        });
    }

    private void Emit(IGH_DataAccess DA, long solveMs)
    {
        // A Remark rather than a warning, because waiting for the browser is not an error.
        if (_busy && _busyNote.Length > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, _busyNote);
        // While busy, the face shows only the phase. Otherwise it shows sign-in state, connection
        // state and a version tag.
        Message = _busy ? _phase : $"{(GoogleAuth.HasStoredToken ? "signed in" : "signed out")}{(_book is not null ? " · connected" : "")}{SheetVersionTag.Of(_book)}";
        // Self report with message text. Never the error detail, an access token, the OAuth
        // client secret, or the loopback redirect URL.
        var warnings = Diag.SurfaceInfo(this, _warnings);
        var bookOut = Params.IndexOfOutputParam("Book");
        // A null Book output while no book is held lets downstream Table components see an empty
        // input rather than a stale handle.
        if (bookOut >= 0) DA.SetData(bookOut, _book is not null ? new GH_ObjectWrapper(_book) : null);
        var urlOut = Params.IndexOfOutputParam("URL");
        if (urlOut >= 0) DA.SetData(urlOut, _book?.url ?? "");
        // The first 8 hex characters of the backend assembly's module id. It tells apart builds
        // loaded in the same session.
        var logicMvid = typeof(GoogleSheetsBackend).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];
        var diag = $"[{Diag.CompId(this)} (ANTLION-IO-004)] mode=static | logic=SheetsBackend | asm_mvid={logicMvid} | vl_populate={_lastVlPopulate} | "
            + $"phase={_phase} | signed_in={(GoogleAuth.HasStoredToken ? "yes" : "no")} | "
            + $"backend={_book?.backend ?? "none"} | book={(string.IsNullOrEmpty(_book?.id) ? "none" : _book!.id[..Math.Min(8, _book!.id.Length)])} | "
            + $"project={_book?.project_id ?? "none"} | schema={_book?.schema_version ?? "-"} | geo={_geoState} | net_ms={_wallMs} | "
            + $"warnings={warnings} | solve_ms={solveMs} | exception={_exception}";
        var debugOut = Params.IndexOfOutputParam("Debug");
        if (debugOut >= 0) Diag.SetDebug(DA, debugOut, diag);
    }

    private static Warning Warn(string level, string code, string message) => new()
    {
        level = level,
        code = code,
        message = message
    };

    /// Best-effort pre-populate of ValueLists on the named input port, from a FIXED options array.
    /// It replaces the items of wired ValueLists that differ and expires them.
    private int PopulateOne(string portName, string[] options, bool scheduleExpire)
    {
        int idx = -1;
        for (int i = 0; i < Params.Input.Count; i++)
        {
            if (Params.Input[i].Name == portName) { idx = i; break; }
        }
        if (idx < 0) return 0;

        int changed = 0;
        foreach (var src in Params.Input[idx].Sources)
        {
            if (src is not Grasshopper.Kernel.Special.GH_ValueList vl) continue;

            var currentNames = vl.ListItems.Select(it => it.Name).ToArray();
            // Lists already holding exactly these names, in this order, are left alone. Without
            // this, every solve would expire the list and trigger another solve.
            if (currentNames.SequenceEqual(options)) continue;

            vl.ListItems.Clear();
            foreach (var name in options)
                vl.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(name, "\"" + name + "\""));

            changed++;

            if (scheduleExpire)
            {
                // Expiring a source during this component's own solve is deferred by 10 ms through
                // the document schedule, instead of being done inline.
                OnPingDocument()?.ScheduleSolution(10, _ => vl.ExpireSolution(true));
            }
            else
            {
                vl.ExpireSolution(true);
            }
        }
        return changed;
    }

    /// Accepts both GH_ObjectWrapper and other goo.
    private static object? Unwrap(IGH_Goo? g)
    {
        if (g is null) return null;
        if (g is GH_ObjectWrapper w) return w.Value;
        // Non-wrapper goo yields its script value. A FieldInfo therefore only comes through when
        // goo of this kind exposes it that way.
        return g.ScriptVariable();
    }

    public override bool Write(GH_IWriter writer)
    {
        if (!base.Write(writer)) return false;
        // Nothing is written when no book is held. Read then finds no wb_id and keeps the
        // component unconnected.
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

    public override bool Read(GH_IReader reader)
    {
        if (!base.Read(reader)) return false;
        var id = "";
        // An empty or missing id means no book is restored. The other keys are only read when
        // there is an id.
        if (reader.TryGetString("wb_id", ref id) && !string.IsNullOrEmpty(id))
        {
            var book = new SheetSource
            {
                id = id
            };
            var value = "";
            if (reader.TryGetString("wb_backend", ref value))
            {
                book.backend = value;
            }
            if (reader.TryGetString("wb_url", ref value))
            {
                book.url = value;
            }
            if (reader.TryGetString("wb_project", ref value))
            {
                book.project_id = value;
            }
            if (reader.TryGetString("wb_schema", ref value))
            {
                book.schema_version = value;
            }
            _book = book;
            // "restored" shows on the face until the next Run. Only the reference comes back; the
            // sign-in state is not restored.
            _phase = "restored";
        }
        return true;
    }

    /// Best-effort pre-populate of the Action Mode value list. A failure is recorded, never thrown.
    private void PopulateValueLists(bool scheduleExpire)
    {
        try
        {
            var changed = 0;
            // Only Action Mode gets a list. The options come from PortValueLists.WorkbookActions,
            // which must match the accepted modes ActionConnect, ActionSignIn and
            // ActionNewWorkbook.
            changed += PopulateOne("Action Mode", PortValueLists.WorkbookActions, scheduleExpire);
            _lastVlPopulate = $"OK(changed={changed})";
        }
        catch (Exception e)
        {
            _lastVlPopulate = $"FAIL: {e.GetType().Name}: {e.Message}";
        }
    }

    protected override Bitmap? Icon => IconLoader.Load("table-google-workbook");

    public override Guid ComponentGuid => new Guid("5a1c9d40-7b23-4e88-9f16-3c0d8a2e6b41");
}
