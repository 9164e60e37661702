using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using SynoFen.Licensing;

namespace Antlion.Shell {
    [LicenseGated("antlion.core")]
    public class AntlionTableOutComponent : AntlionComponent {
        // One solution's worth of contract records, surfaced at the end of the next solution.
        private readonly ConcurrentQueue<Warning> _warnings = new ConcurrentQueue<Warning>();

        // Leading edge for the Run button. Without it every Grasshopper solution - a wire
        // moving, a slider ticking - would send another copy of everything and pile identical
        // pages up in the workbook.
        private bool _lastRun;
        /// <summary>
        /// Set before the background write starts and cleared in its finally block; while true, a
        /// fresh press is ignored rather than starting a second overlapping write.
        /// </summary>
        private bool _busy;

        // The last solve's outputs, replayed when nothing changed. Run is a momentary button -
        // it is False again on every solution after the one it was pressed - so an output that
        // stayed False left Success and Written reading blank until you pressed it again.
        private long _wallMs;
        /// <summary>
        /// Counts from the last finished write, shown in Debug; a skipped send leaves them at the
        /// values from the write before.
        /// </summary>
        private int _blocks, _rows;
        private bool _success, _skipped;

        // Identity of what was last sent, persisted in the archive. Survives Grasshopper
        // reopening the document - without it a reopened workbook looks new and rewrites in
        // full. Keyed on the blocks, not the picked objects, so a reconnected wire with the
        // same values does not count as a change.
        private string _sentHash = "";
        /// <summary>
        /// Backend, id and project id joined with '|'. The hash alone is not enough, because the
        /// same results sent to a different workbook must still be written.
        /// </summary>
        private string _sentBook = "";

        // Debug status. Write errors are carried out to the Debug output rather than hidden.
        private string _phase = "idle", _exception = "none", _recv = "none";
        /// <summary>
        /// Page summary lines joined with '\n', split back into the Written list by Emit and stored
        /// in the archive with the hash.
        /// </summary>
        private string _written = "";

        public AntlionTableOutComponent()
            : base("Table Out", "Table Out",
                   Desc.Wrap("Writes analysis results into the workbook's result pages. "
                           + "Wire the workbook reference and the result objects - section, "
                           + "analysis, seat map or C-value map - and press run. Each result "
                           + "type knows which page it belongs on. The plugin owns those "
                           + "pages and rewrites them whenever the results change - the same "
                           + "results are not sent twice to the same workbook unless you "
                           + "right-click and choose Send again. Copy rows into the input "
                           + "pages if you want to keep and edit them."),
                   "Antlion", "Table") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddGenericParameter("Book", "Book",
                                         "Wire from Google Workbook or Excel Workbook",
                                         GH_ParamAccess.item);
            pManager.AddGenericParameter("Results", "Results",
                                         "Wire outputs marked ⊞, in any combination. "
                                       + "Anything with no table form is skipped",
                                         GH_ParamAccess.list);
            pManager.AddBooleanParameter("Run", "Run",
                                         "Wire a Boolean Button and press it to write. An ordinary "
                                       + "solve writes nothing",
                                         GH_ParamAccess.item, false);
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddBooleanParameter("Success", "Success",
                                         "True when the last write finished, or was skipped because nothing changed",
                                         GH_ParamAccess.item);
            pManager.AddTextParameter("Written", "Written",
                                      "What landed where - one line per page", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug",
                                      "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                                      GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA) {
            // Inputs are found by name rather than fixed position, so a missing parameter gives -1
            // and is then skipped instead of reading the wrong slot.
            int Ii(string nm) {
                for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == nm) return i;
                return -1;
            }
            if (GhGate.Blocked(this)) return;
            Stopwatch wall = Stopwatch.StartNew();

            SheetSource book = null;
            List<object> results = new List<object>();
            bool run = false;

            int iB = Ii("Book");   IGH_Goo gB = null;
            if (iB >= 0 && DA.GetData(iB, ref gB)) book = Unwrap(gB) as SheetSource;
            int iR = Ii("Results");
            // Reads the whole volatile tree, not one branch, so every wired result reaches a
            // single write whatever its branch structure.
            if (iR >= 0) foreach (var goo in Params.Input[iR].VolatileData.AllData(true)) results.Add(Unwrap(goo));
            { int iRun = Ii("Run"); if (iRun >= 0) DA.GetData(iRun, ref run); }
            var types = new Dictionary<string, int>();
            foreach (var o in results) { string k = o?.GetType().Name ?? "null"; types[k] = types.TryGetValue(k, out var c) ? c + 1 : 1; }
            // Example: two sections and one report give "StandSectionx2+AnalysisReportx1". Null
            // items are counted under "null".
            _recv = results.Count == 0 ? "none" : string.Join("+", types.Select(kv => $"{kv.Key}x{kv.Value}"));

            // Momentary button: write once, on the leading edge. An ordinary solve never
            // writes. Leading-edge only: with a falling edge too, "make change then press"
            // would fire two writes.
            bool pressed = run && !_lastRun;
            // Updated on every solve, including while busy, so a press during a write is used up
            // and is not replayed once the write ends.
            _lastRun = run;
            if (pressed && !_busy) StartWrite(book, results);

            // Runs on every solve so the stored outputs from the last write are shown even when
            // nothing was pressed.
            Emit(DA, wall.ElapsedMilliseconds);
        }

        private void StartWrite(SheetSource book, List<object> results) {
            // Each press starts a fresh list of messages, so warnings from an earlier write do not
            // show up with this one.
            while (_warnings.TryDequeue(out _)) { }
            _skipped = false;

            if (book == null || string.IsNullOrEmpty(book.id)) {
                _warnings.Enqueue(Warn("ERROR", "TO001",
                    "No workbook. Wire Book from Excel Workbook or Google Workbook."));
                return;
            }
            // Pick the writer from the book's backend, and say so when it is unknown rather
            // than saying it succeeded.
            var chosen = SheetBackends.For(book);
            if (chosen == null) {
                _warnings.Enqueue(Warn("ERROR", "TO002",
                    $"Unknown workbook type \"{book.backend}\". Wire Book from Excel Workbook or Google Workbook."));
                return;
            }
            if (SheetBackends.NeedsCredentials(book) && !SheetCredentials.Available) {
                _warnings.Enqueue(Warn("ERROR", "TO003",
                    SheetCredentials.Error ?? "Google sign-in is not configured."));
                return;
            }

            var conv = new List<Warning>();
            var blocks = ResultBlockRegistry.Convert(results, conv);
            foreach (var w in conv) _warnings.Enqueue(w);

            // Any conversion warnings are already queued, so this empty-result warning appears
            // after the reasons the results were dropped.
            if (blocks.Count == 0) {
                _warnings.Enqueue(Warn("WARNING", "TO004",
                    "Nothing to write - no result object produced a table."));
                return;
            }

            // Only the raw inputs are checked here; a section wired without a report still writes,
            // and the message is a hint rather than an error.
            bool hasSection = false, hasReport = false;
            foreach (var o in results) {
                if (o is StandSection) hasSection = true;
                else if (o is AnalysisReport) hasReport = true;
            }
            if (hasSection && !hasReport)
                _warnings.Enqueue(Warn("HINT", "TO012",
                    "Wire the analysis report as well if you want the status column filled in - "
                    + "the section carries the tread and riser, the report carries the OK/POOR verdict."));

            string hash = ResultBlockHash.Of(blocks);
            // Example: "XLSX|C:\\books\\a.xlsx|" for an Excel book whose project_id is empty.
            string bookKey = book.backend + "|" + book.id + "|" + book.project_id;
            // A workbook held open in Excel is keyed with a com: prefix; either form of the
            // last hash counts as unchanged.
            bool held = book.backend == "XLSX" && XlsxLock.IsHeld(book.id);
            string key = held ? "com:" + hash : hash;
            // The held form and the plain hash both count as a match, so opening or closing the
            // book in Excel between presses does not by itself force a rewrite.
            bool unchanged = _sentHash == key || (held && _sentHash == hash);
            // The unchanged check does not apply when the Excel file is no longer on disk.
            bool gone = book.backend == "XLSX" && !File.Exists(book.id);
            // All three must hold to skip: the same blocks, the same workbook, and for Excel the
            // file still on disk.
            if (unchanged && _sentBook == bookKey && !gone) {
                _skipped = true; _success = true; _phase = "skipped";
                _warnings.Enqueue(Warn("HINT", "TO010",
                    "Same values as the last write - nothing was sent. Right-click this component "
                  + "and choose Send again if you want to write it anyway."));
                return;
            }

            // Set on the calling thread before the task starts, so any solve that runs during the
            // write already sees it as busy.
            _busy = true; _phase = "writing"; _exception = "none";
            var wall = Stopwatch.StartNew();
            Task.Run(async () => {
                try {
                    var report = await chosen.WriteBlocksAsync(book, blocks,
                        CancellationToken.None).ConfigureAwait(false);
                    // The stored hash comes from the backend's report, not the local hash, so the
                    // next unchanged check matches whatever form the backend recorded.
                    _sentHash = report.Hash; _sentBook = bookKey;
                    _blocks = report.BlocksWritten; _rows = report.RowsWritten;
                    _written = string.Join("\n", report.PageSummary);
                    _success = true; _phase = "done";
                    if (report.PagesAdded > 0)
                        _warnings.Enqueue(Warn("INFO", "TO011",
                            $"Added {report.PagesAdded} missing page(s) to the workbook."));
                    if (report.Note.Length > 0)
                        _warnings.Enqueue(Warn("HINT", "TO014", report.Note));
                } catch (Exception ex) {
                    // A failure leaves _sentHash and _sentBook unchanged, so the next press with
                    // the same results tries to write again.
                    _exception = ex.GetType().Name; _success = false; _phase = "failed";
                    _warnings.Enqueue(Warn("ERROR", "TO005",
                        "Could not write to the workbook: " + SheetMessages.Explain(ex)));
                } finally {
                    // Cleared before the re-solve is queued, so the solve it triggers shows the
                    // result rather than the busy remark.
                    wall.Stop(); _wallMs = wall.ElapsedMilliseconds; _busy = false;
                    // The expire call is wrapped so an exception from it does not escape
                    // this background continuation.
                    RhinoApp.InvokeOnUiThread(() => {
                        try { ExpireSolution(true); } catch { }
                    });
                }
            });
        }

        private static object Unwrap(IGH_Goo g) {
            if (g == null) return null;
            if (g is GH_ObjectWrapper w) return w.Value;
            // A goo that throws from ScriptVariable is passed on as it is; later code only
            // type-tests it, and anything with no table form is dropped.
            try { return g.ScriptVariable(); } catch { return g; }
        }

        private void Emit(IGH_DataAccess DA, long solveMs) {
            // A remark, not an error, so the canvas shows progress without marking the component
            // as failed.
            if (_busy) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Writing to the workbook…");
            string warnings = Diag.SurfaceInfo(this, _warnings);

            int iSuccess = Params.IndexOfOutputParam("Success");
            if (iSuccess >= 0) DA.SetData(iSuccess, _success);
            int iWritten = Params.IndexOfOutputParam("Written");
            if (iWritten >= 0) {
                var lines = string.IsNullOrEmpty(_written)
                    ? new List<string>() : new List<string>(_written.Split('\n'));
                // The marker is added only when earlier page lines exist, so a skip with no
                // recorded summary gives an empty list.
                if (_skipped && lines.Count > 0) lines.Add("(unchanged - nothing sent this time)");
                DA.SetDataList(iWritten, lines);
            }

            // First eight hex digits of the backend assembly's module id, so the Debug text shows
            // which build was loaded.
            string mvid = typeof(GoogleSheetsBackend).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            string debug = "[" + Diag.CompId(this) + " (ANTLION-IO-006)] mode=static | logic=SheetsBackend+ResultBlockRegistry"
                         + " | asm_mvid=" + mvid
                         + " | phase=" + _phase + " | recv=" + _recv
                         + " | blocks=" + _blocks + " | rows=" + _rows + " | skipped=" + (_skipped ? "1" : "0")
                         + " | hash=" + (_sentHash.Length > 0 ? _sentHash : "none")
                         + " | sent_to=" + (_sentBook.Length > 0 ? Short(_sentBook) : "none")
                         + " | net_ms=" + _wallMs
                         + " | warnings=" + warnings + " | solve_ms=" + solveMs
                         + " | exception=" + _exception;
            int iDebug = Params.IndexOfOutputParam("Debug");
            if (iDebug >= 0) Diag.SetDebug(DA, iDebug, debug);
        }

        // Kind and a short name, not the long key: the file name for an Excel book, the
        // first eight characters of the id otherwise.
        private static string Short(string bookKey) {
            // A key with no '|' is shown whole.
            int bar = bookKey.IndexOf('|');
            if (bar < 0) return bookKey;
            string kind = bookKey.Substring(0, bar), rest = bookKey.Substring(bar + 1);
            if (kind == "XLSX") rest = Path.GetFileName(rest);
            else if (rest.Length > 8) rest = rest.Substring(0, 8);
            return kind + "|" + rest;
        }

        private static Warning Warn(string level, string code, string message)
            => new Warning { level = level, code = code, message = message };

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Send again (ignore the unchanged check)",
                (_, __) => {
                    // Clearing both fields makes the next unchanged check fail, so the next press
                    // writes. This resets the check only and does not send anything.
                    _sentHash = "";
                    _sentBook = "";
                    while (_warnings.TryDequeue(out var _)) { }
                    _warnings.Enqueue(Warn("HINT", "TO013",
                        "The unchanged check was cleared. Press run to write again."));
                    ExpireSolution(true);
                }, null, _sentHash.Length > 0);
        }

        // Sent state is kept in the archive, so a saved canvas does not re-send on reopen.
        public override bool Write(GH_IO.Serialization.GH_IWriter writer) {
            if (!base.Write(writer)) return false;
            writer.SetString("to_hash", _sentHash);
            writer.SetString("to_book", _sentBook);
            // The summary is stored with the hash so the Written output still lists the pages
            // after reopening, even though no write has happened.
            writer.SetString("to_written", _written);
            return true;
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader) {
            if (!base.Read(reader)) return false;
            string s = "";
            // Missing keys leave the defaults in place, so archives saved without them open as
            // never sent.
            if (reader.TryGetString("to_hash", ref s)) _sentHash = s;
            if (reader.TryGetString("to_book", ref s)) _sentBook = s;
            if (reader.TryGetString("to_written", ref s)) _written = s;
            return true;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("table-table-out");
        public override Guid ComponentGuid => new Guid("7c3eb162-9d45-40aa-b138-5e2fac408d63");
    }
}
