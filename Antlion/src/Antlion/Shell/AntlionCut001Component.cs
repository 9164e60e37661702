using System;
using System.Collections.Generic;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    // Cut tool. A Shell over Cut001Logic: this
    // component reads its ports, runs the Logic and writes the results out.
    // Cut → Cut chaining works by wiring one Cut's Seat Result into the next.
    // Outputs: Seat Result, Cut Lines, Cut Records, Removed Seat Rects, then
    // the per-tier trees Tread Rings, Seat Rects, Vom Rects, Aisles, and Debug.
    [LicenseGated("antlion.core")]
    public class AntlionCut001Component : AntlionComponent
    {
        private const string LogicTypeNameConst = "Cut001Logic";
        /// <summary>
        /// The first 8 hex digits of the Logic module's version id. They show in Debug which Logic
        /// build actually ran.
        /// </summary>
        private static string LogicMvid => typeof(Cut001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        private string _lastVlPopulate = "(none)";
        public AntlionCut001Component()
            : base("Cut", "Cut",
                   Desc.Wrap("Cuts the bowl to shape — keep or remove a whole span between two axis numbers, or everything on one side of each curve you draw. Seats, aisles, vomitories and rings are all filtered together."),
                   "Antlion", "Bowl")
        { }

        // Exposure is overridden locally. Cut is an advanced, layout-modifying
        // tool, so it sits in the tertiary band.
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // 0 — Seat Result: optional, so an unwired Cut still attaches. A
            // second Cut chains from here (Cut → Cut).
            pManager.AddGenericParameter("Seat Result", "SRD",
                "The layout to cut. Wire from Seat SRD, or from another Cut to stack cuts",
                GH_ParamAccess.item);
            // Optional, so the component can run with nothing wired. cutIn then reaches the Logic
            // as null.
            pManager[0].Optional = true;

            // 1 — Cut Curve: optional list, drawn in plan (XY).
            pManager.AddCurveParameter("Cut Curve", "Curve",
                Desc.Wrap("Cut along these curves, drawn in plan - as many as you like. Each one cuts what the one before it left. An end that stops inside the stand is extended until it leaves the stand. A closed bowl needs a line that crosses it twice, or two lines in this Cut that each end in the field - they are joined there into one"),
                GH_ParamAccess.list);
            // Curves and spans are both optional, and either one alone can drive a cut.
            pManager[1].Optional = true;

            // 2 — Axis From: optional numeric list.
            pManager.AddIntegerParameter("Axis From", "From",
                "Start axis number of each span to cut. Read the numbers off View Axis. -1 = skip",
                GH_ParamAccess.list);
            pManager[2].Optional = true;

            // 3 — Axis To: optional numeric list, item for item with From.
            pManager.AddIntegerParameter("Axis To", "To",
                "End axis number of each span, matching Axis From item for item (no default)",
                GH_ParamAccess.list);
            pManager[3].Optional = true;

            // 4 — Cut Combine Mode: text, default AND. A wired Value List is
            // filled with the choices by PopulateValueLists.
            pManager.AddTextParameter("Cut Combine Mode", "▾ Comb",
                "With both a curve and a span set: AND applies both, or use only one (default AND)",
                GH_ParamAccess.item, "AND");

            // 5 — Keep Side: per-curve list, parallel to Cut Curve. Default true.
            pManager.AddBooleanParameter("Keep Side", "Keep Sd",
                Desc.Wrap("Which side of each curve survives, looking along its direction: on = left. Give as many as the curves, item for item - the last one repeats (default true). If the wrong side survived, toggle that item"),
                GH_ParamAccess.list, true);

            // 6 — End Aisle: off by default.
            pManager.AddBooleanParameter("End Aisle", "End Aisle",
                "Curve mode only. Clears seats within one aisle width of the curve so the new edge has a way out - it adds no stairs (default false)",
                GH_ParamAccess.item, false);

            // 7 — Keep Span: default true.
            // true (checked) = KEEP what is INSIDE the spans — everything else
            // removed; false = REMOVE what is inside the spans, keep the rest.
            pManager.AddBooleanParameter("Keep Span", "Keep Sp",
                "On = keep only what is inside the spans, off = remove what is inside (default true)",
                GH_ParamAccess.item, true);

            // 8 — Tier Enabled: per-tier bool list. Optional.
            pManager.AddBooleanParameter("Tier Enabled", "Tiers",
                "Which tiers this cut applies to. Tiers switched off pass through untouched (default true)",
                GH_ParamAccess.list);
            pManager[8].Optional = true;

            // 9 — From Offset: per-span offset list, parallel to Axis From.
            pManager.AddNumberParameter("From Offsets", "From Off",
                Desc.Wrap("Move each span's start end off its axis, one per span: + keeps more of the stand past the axis, - stops short of it, 0 = cut on the axis. Ignored by the Cut Curve (default 0)"),
                GH_ParamAccess.list);
            pManager[9].Optional = true;

            // 10 — To Offset: same, parallel to Axis To.
            pManager.AddNumberParameter("To Offsets", "To Off",
                Desc.Wrap("Same for each span's end end, matching To item for item. Give the two stands that meet at one axis + on one side and - on the other (default 0)"),
                GH_ParamAccess.list);
            pManager[10].Optional = true;

            // 11 — Cut End Mode: text, default EXTEND.
            pManager.AddTextParameter("Cut End Mode", "▾ End",
                Desc.Wrap("How a + offset end runs out to its line: FOLLOW cuts on the offset line and keeps the seats there as drawn, EXTEND cuts on the axis and runs each tread straight on to the line, re-laying seats along it - on a tier whose seats you drew in Custom Seat, your own seats and aisle cells there come back instead. A - offset is cut on its line either way. Same choices as Opening Cut (default EXTEND)"),
                GH_ParamAccess.item, "EXTEND");

            // 12 — Panel Values bundle. Optional; an explicit wire on any port
            // above wins over the bundle value.
            pManager.AddGenericParameter("Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            pManager[12].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output order: Seat Result, Cut Lines, Cut Records, Removed Seat
            // Rects, Tread Rings, Seat Rects, Vom Rects, Aisles, Debug.
            pManager.AddGenericParameter("Seat Result", "SRD",
                "The layout after the cut. Chain straight into another Cut or Stand 3D Plus",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Cut Lines", "Cut Lns",
                "Where the cut actually landed. Check this first when a cut looks wrong",
                GH_ParamAccess.list);
            // Cut Records — one line per cut. Flat text list.
            pManager.AddTextParameter("Cut Records", "Records",
                "A line per cut made here - tier, axis range, row range and kind",
                GH_ParamAccess.list);
            // Removed Seat Rects — the seats this cut removed. Hidden by default.
            pManager.AddCurveParameter("Removed Seat Rects", "Removed",
                "The seats this cut removed, drawn in plan",
                GH_ParamAccess.list);
            // Index 3 is Removed Seat Rects. It must match the registration order above.
            pManager.HideParameter(3);
            // Geometry trees, one branch per tier (TierTree.Curves in SolveInstance).
            pManager.AddCurveParameter("Tread Rings", "Rings",
                "One branch per tier. The tread rings after the cut, whole bowl included",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Seat Rects", "Seats",
                "One branch per tier. The seats that survived",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Vom Rects", "Voms",
                "One branch per tier. The vomitories that survived",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Aisles", "Aisles",
                "One branch per tier. The aisle cells that survived",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        // Fill any wired Value Lists with this component's choices.
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Called with no deferral, since the document is not solving when the component is
            // added.
            PopulateValueLists(false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before any input is read, so a blocked component writes no outputs at all.
            if (GhGate.Blocked(this)) return;
            // Input Panel intake: filled ports read exactly as before, an
            // empty port falls back to the panel bundle.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            PopulateValueLists(true);
            // Diagnostic infrastructure: count of loaded Contract assemblies.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            // Counts the loaded assemblies that share the Contract assembly's name. A count above
            // 1 means two copies are loaded. Types from different copies are distinct in .NET, so
            // a Seat Result built against the other copy fails the cast below.
            int contractCount = System.Linq.Enumerable.Count(AppDomain.CurrentDomain.GetAssemblies(), a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // ---- inputs ----
            SeatResult cutIn = null;
            IGH_Goo goo = null;
            if (DA.GetData(0, ref goo) && goo != null)
                cutIn = goo.ScriptVariable() as SeatResult;
            var cutCurves = new List<Curve>();
            DA.GetDataList(1, cutCurves);
            var idxFrom = new List<int>();
            DA.GetDataList(2, idxFrom);
            var idxTo = new List<int>();
            DA.GetDataList(3, idxTo);
            var keepSides = new List<bool>();
            DA.GetDataList(5, keepSides);
            bool endAisle = false;
            DA.GetData(6, ref endAisle);
            bool keepSpan = true;
            DA.GetData(7, ref keepSpan);     // Keep Span; true = keep inside spans
            var tierEnabled = new List<bool>();
            DA.GetDataList(8, tierEnabled);
            string combineMode = "BOTH"; DA.GetData(4, ref combineMode); combineMode = PortValueLists.Canon(combineMode);
            // Per-span offsets.
            var fromOffs = new List<double>(); DA.GetDataList(9, fromOffs);
            var toOffs = new List<double>(); DA.GetDataList(10, toOffs);
            string cutEndMode = "EXTEND"; DA.GetData(11, ref cutEndMode); cutEndMode = PortValueLists.Canon(cutEndMode);

            // ---- compute (cut Logic) ----
            SeatResult cutOut = null;
            var seatRects = new List<Curve>();
            var vomRects = new List<Curve>();
            var aisles = new List<Curve>();
            var cutLines = new List<Curve>();
            var cutRecords = new List<string>();
            var removedRects = new List<Curve>();
            var warnings = new List<string>();
            string dbg = ""; bool ran = false;
            // Debug dump from the logic (from the unpacked result tuple).
            string dumpText = ""; var dbgBullets = new List<string>();
            // Replaced by the Logic's string on return. The wrap time is appended later only on
            // success.
            string perfMsg = "perf_ms: n/a"; // overwritten with values after Logic return
            var swCompute = System.Diagnostics.Stopwatch.StartNew();
            // Exception carrier:
            // "none" = no throw; "<Type>: <Message>" = caught.
            string exCarrier = "none";
            try
            {
                (cutOut, cutLines, _, _, cutRecords, removedRects, warnings, dumpText, dbgBullets, seatRects, vomRects, aisles, perfMsg) =
                    Cut001Logic.RunCut001Multi(cutIn, cutCurves, idxFrom, idxTo,
                        keepSides, endAisle, keepSpan,
                        tierEnabled, combineMode, fromOffs, toOffs, cutEndMode);
                // Set only after a clean return, so outputs are never written from a half-filled
                // tuple.
                ran = true;
                Diag.DumpDbg(this, dbgBullets, dumpText);
            }
            catch (Exception ex)
            {
                // Kept as "Type: Message" for the Debug line's exception field. The outputs stay
                // unset on this path.
                exCarrier = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    Diag.Wrap("Compute exception: " + exCarrier));
            }
            // Compute time covers the Logic call, and the exception path when it throws.
            swCompute.Stop(); double dComputeMs = swCompute.Elapsed.TotalMilliseconds;
            // Stays at this value when the Logic threw, because warnings are surfaced only after a
            // successful run.
            string dbgWarn = "warnings=SKIP(exception)";
            if (ran)
            {
                long wrapStart = System.Diagnostics.Stopwatch.GetTimestamp();
                // A null result leaves Seat Result unset instead of passing a null downstream to a
                // chained Cut.
                if (cutOut != null)
                {
                    int iSeat = OutIndex("Seat Result");
                    if (iSeat >= 0) DA.SetData(iSeat, new GH_ObjectWrapper(cutOut));
                }
                SetOut("Cut Lines", cutLines);
                SetOut("Cut Records", cutRecords);
                SetOut("Removed Seat Rects", removedRects);
                dbgWarn = Diag.Surface(this, warnings);
                // Geometry trees, one branch per tier.
                {
                    // Branch count comes from the 2D stand's tiers, otherwise from sections,
                    // otherwise 0. This keeps all four trees at the same branch count.
                    int nT = cutOut?.stand2d?.tiers?.Count ?? cutOut?.sections?.Count ?? 0;
                    // Tread-ring branches come from each tier's seat curves (cut
                    // pieces where present), skipping rows marked removed.
                    var treadRings = new List<Curve>();
                    // Runs parallel to treadRings, one tier index per curve, so TierTree can place
                    // each ring in its branch.
                    var treadRingTier = new List<int>();
                    if (cutOut?.stand2d?.tiers != null)
                        for (int t = 0; t < cutOut.stand2d.tiers.Count; t++)
                        {
                            var tt = cutOut.stand2d.tiers[t];
                            if (tt?.seat_curves == null) continue;
                            for (int i = 0; i < tt.seat_curves.Count; i++)
                            {
                                // Rows marked removed are left out of the rings even when they
                                // still hold curves.
                                if (tt.RowRemoved(i)) continue;
                                // When a row has cut pieces they replace the whole seat curve. An
                                // empty or missing piece list falls back to the uncut curve.
                                var pieces = tt.seat_curve_pieces != null && i < tt.seat_curve_pieces.Count ? tt.seat_curve_pieces[i] : null;
                                if (pieces != null && pieces.Count > 0)
                                {
                                    // Null pieces are skipped, and no tier index is added for
                                    // them, so the two lists stay the same length.
                                    foreach (var p in pieces) if (p != null) { treadRings.Add(p); treadRingTier.Add(t); }
                                }
                                else if (tt.seat_curves[i] != null)
                                { treadRings.Add(tt.seat_curves[i]); treadRingTier.Add(t); }
                            }
                        }
                    SetTree("Tread Rings",
                        TierTree.Curves(treadRings, treadRingTier, nT));
                    SetTree("Seat Rects",
                        TierTree.Curves(seatRects, cutOut?.seat_tier, nT));
                    SetTree("Vom Rects",
                        TierTree.Curves(vomRects, cutOut?.vom_tier, nT));
                    SetTree("Aisles",
                        TierTree.Curves(aisles, cutOut?.aisle_step_tier, nT));
                }
                // Debug carries the Logic's dump only on success. Otherwise it shows the skip
                // marker below.
                dbg = dumpText;
                // Converts raw timestamp ticks to milliseconds, using Frequency in ticks per
                // second. For example, 5,000,000 ticks at a frequency of 10,000,000 gives 500 ms.
                perfMsg += " wrap=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - wrapStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0");
            }
            else
            {
                dbg = "cut=SKIP(exception)";
            }

            int ixDbg = OutIndex("Debug");
            // A single pipe-separated line: infrastructure, dump, compute time, wrap time,
            // warnings, exception.
            if (ixDbg >= 0) Diag.SetDebug(DA, ixDbg, BuildInfra(contractCount) + " | " + dbg + " | compute_ms=" + dComputeMs.ToString("F1") + " | " + perfMsg + " | " + dbgWarn + " | exception=" + exCarrier);

            // Output lookup by name.
            int OutIndex(string nm)
            {
                // Outputs are found by name, so a removed or reordered output is skipped (-1)
                // instead of receiving the wrong data.
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == nm) return i;
                return -1;
            }

            void SetOut(string nm, object v)
            {
                int i = OutIndex(nm);
                // A value that is not enumerable is silently not written.
                if (i >= 0 && v is System.Collections.IEnumerable list)
                    DA.SetDataList(i, list);
            }

            void SetTree(string nm, IGH_Structure tree)
            {
                int i = OutIndex(nm);
                if (i >= 0) DA.SetDataTree(i, tree);
            }
        }

        private string BuildInfra(int contractCount) => "[" + Diag.CompId(this) + " (ANTLION-CUT-001)] mode=static | contract=" + contractCount + " | logic=Cut001Logic | asm_mvid=" + LogicMvid + " | vl_populate=" + _lastVlPopulate;

        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                // Indices 4 and 11 are the Cut Combine Mode and Cut End Mode ports. They must
                // follow any reordering in RegisterInputParams.
                int n = PopulateOne(Params.Input[4], PortValueLists.CutCombineModes, scheduleExpire)    // Combine Mode
                      + PopulateOne(Params.Input[11], PortValueLists.CutEndModes, scheduleExpire);      // Cut End Mode
                _lastVlPopulate = "OK(changed=" + n + ")";
            }
            catch (Exception ex)
            {
                // A failure here is only recorded for the Debug line, so a Value List problem
                // never stops the cut from running.
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int n = 0;
            foreach (var src in param.Sources)
            {
                if (src is not GH_ValueList vl) continue;
                // A list that already holds exactly these choices, in this order, is left alone.
                // Without this check every solve would rewrite and expire the list, which would
                // trigger another solve, endlessly.
                if (System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(vl.ListItems, it => it.Name), options))
                    continue;
                // The user's current choice is lost here. Each new item's expression is the quoted
                // option, so the list emits it as text.
                vl.ListItems.Clear();
                foreach (var opt in options)
                    vl.ListItems.Add(new GH_ValueListItem(opt, "\"" + opt + "\""));
                // Counts only lists that were actually rewritten. The count is shown in the Debug
                // output as changed=n.
                n++;
                if (scheduleExpire)
                {
                    var doc = OnPingDocument();
                    // Expiring another object while this solution is still running is not allowed
                    // in Grasshopper, so during SolveInstance the Value List refresh is deferred
                    // into a new solution scheduled 10 ms later.
                    doc?.ScheduleSolution(10, _ => vl.ExpireSolution(true));
                }
                else
                {
                    // Outside a solve (from AddedToDocument) the Value List can be expired at
                    // once.
                    vl.ExpireSolution(true);
                }
            }
            return n;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-cut");

        public override Guid ComponentGuid => new Guid("b4f21c87-6e0d-4a95-8c3e-9d7f5a2b1c60");
    }
}
