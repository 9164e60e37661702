/*
 * Punches openings into a seat layout and splits the result across the outputs. SolveInstance
 * reads the layout and the opening settings, mostly by input index. It passes them in one call to
 * Cut002Logic.RunCut002Multi. It then writes each returned piece to the output port it finds by
 * name, and groups the per-tier curves into one branch per tier. Value-list sources on the three
 * mode inputs are rebuilt to match fixed option sets when the component is added to a document and
 * on every solve. The outcome of that rebuild, the timings and any compute exception all end up in
 * the single Debug string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;

namespace Antlion.Shell
{
    // Opening Cut — local entrance openings through the stand.
    //
    //   •  TYPE "Span" empties everything between the lines.
    //   •  TYPE "VOM"  cuts a rectangle at the midpoint of the lines and
    //      leaves the seats either side — a door, not a clearance.
    //   •  A closed CURVE drawn in plan takes out whatever it covers.
    //
    // Every new edge is reported back as a railing line, so "Railing Lines"
    // feeds Rail 3D directly.
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionCut002Component : AntlionComponent
    {
        /// <summary>
        /// Reported verbatim as the logic name in the Debug string built by BuildInfra.
        /// </summary>
        private const string LogicTypeNameConst = "Cut002Logic";

        /// <summary>
        /// The "N" format gives the module version id as 32 hex digits without hyphens, and the
        /// first 8 are kept. This tells apart which build of the assembly holding Cut002Logic is
        /// actually loaded.
        /// </summary>
        private static string LogicMvid
        {
            get
            {
                return typeof(Antlion.Logic.Cut002Logic).Assembly
                    .ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            }
        }

        /// <summary>
        /// Written only by PopulateValueLists, as "OK(changed=n)" or "FAIL: ..."; it stays "(none)"
        /// until that first runs, and is read only by BuildInfra.
        /// </summary>
        private string _lastVlPopulate = "(none)";

        public AntlionCut002Component()
            : base(
                "Opening Cut",
                "Opening Cut",
                Desc.Wrap(
                    "Punches local entrance openings through the stand — between two axis numbers, or under a closed curve you draw. Unlike Cut it removes only what the opening covers, and it records the new edges as railing lines."),
                "Antlion",
                "Bowl")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// SolveInstance reads inputs 0 to 9 by index, and PopulateValueLists reaches
        /// Params.Input[5] and [6] by index. Reordering these registrations would therefore feed
        /// values to the wrong settings. Only Opening Offsets and Opening End Mode are looked up by
        /// name.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Seat Result",
                "SRD",
                "The layout to open up. Wire from Seat SRD, or from a Cut to stack them",
                GH_ParamAccess.item);
            // Each pManager[n] index must match the registration order just above it. Combine
            // Mode, Min Tread Depth and End Mode get default values instead of being made
            // optional.
            pManager[0].Optional = true;

            pManager.AddCurveParameter(
                "Cut Curve",
                "Curve",
                "CLOSED curves in plan, as many as you like - everything inside each is opened up, one after another. Open curves are ignored",
                GH_ParamAccess.list);
            pManager[1].Optional = true;

            pManager.AddIntegerParameter(
                "Opening From",
                "From",
                "One axis number per opening. Order does not matter - the span runs the short way, never wrapping past axis 0 (no default)",
                GH_ParamAccess.list);
            pManager[2].Optional = true;

            pManager.AddIntegerParameter(
                "Opening To",
                "To",
                "The other axis number of each opening, matching Opening From item for item (no default)",
                GH_ParamAccess.list);
            pManager[3].Optional = true;

            pManager.AddIntegerParameter(
                "Rows",
                "Rows",
                Desc.Wrap("How many treads each axis opening removes, counting up from the bottom of the tier - one per opening, so opening 1 can cut 3 rows while opening 2 cuts 10. Cut Curve does not use it - the curve opens everything inside it (default 0)"),
                GH_ParamAccess.list);
            pManager[4].Optional = true;

            pManager.AddTextParameter(
                "Opening Type Mode",
                "▾ Type",
                "SPAN empties the whole width, VOM cuts a rectangle at the midpoint - one per opening (default SPAN)",
                GH_ParamAccess.list);
            pManager[5].Optional = true;

            pManager.AddTextParameter(
                "Cut Combine Mode",
                "▾ Comb",
                "With both openings and a curve set: BOTH cuts either, or use only one (default BOTH)",
                GH_ParamAccess.item,
                "BOTH");

            pManager.AddNumberParameter(
                "Opening Widths",
                "Open W",
                "Width of a VOM opening - one per opening, ignored by SPAN (default " + Antlion.Contract.Units.NormText(1200, 48) + ")",
                GH_ParamAccess.list);
            pManager[7].Optional = true;

            pManager.AddNumberParameter(
                "Min Tread Depth",
                "Min Trd",
                "Where a curve leaves a tread shallower than this, its seats go too. 0 = off (default 0)",
                GH_ParamAccess.item,
                0.0);

            pManager.AddBooleanParameter(
                "Tier Enabled",
                "Tiers",
                "Which tiers these openings cut through. Empty = every tier (default true)",
                GH_ParamAccess.list);
            pManager[9].Optional = true;

            pManager.AddNumberParameter(
                "Opening Offsets",
                "Open Off",
                Desc.Wrap("Narrow each SPAN opening on both sides by this much, one per opening: + keeps more seats beside the axis lines, - widens the opening, 0 = cut on the axes. Ignored by VOM openings and the Cut Curve (default 0)"),
                GH_ParamAccess.list);
            pManager[10].Optional = true;

            pManager.AddTextParameter(
                "Opening End Mode",
                "▾ End",
                Desc.Wrap("How an offset opening side runs out to its line: FOLLOW cuts on the offset line and keeps the seats there as drawn, EXTEND cuts on the axis and runs each tread straight on to the line, re-laying seats along it - on a tier whose seats you drew in Custom Seat, your own seats and aisle cells there come back instead. Same choices as Cut (default EXTEND)"),
                GH_ParamAccess.item,
                "EXTEND");

            // SolveInstance looks this port up by its name "Panel Values" through
            // PanelIntake.Wrap, so renaming it would detach the bundle.
            pManager.AddGenericParameter(
                "Panel Values",
                "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            pManager[12].Optional = true;
        }

        /// <summary>
        /// SolveInstance writes outputs by name, so their order matters only to the index-based
        /// HideParameter call below.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Seat Result",
                "SRD",
                "The layout after the openings. Chain straight into another cut or Stand 3D Plus",
                GH_ParamAccess.item);

            pManager.AddCurveParameter(
                "Railing Lines",
                "Rail Lns",
                "Every edge that now needs a railing, running total. Rail 3D builds from these",
                GH_ParamAccess.list);

            pManager.AddCurveParameter(
                "Opening Rects",
                "Openings",
                "The outline of each opening this component cut",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Cut Records",
                "Records",
                "A line per opening made here - tier, axis range, row range",
                GH_ParamAccess.list);

            pManager.AddCurveParameter(
                "Removed Seat Rects",
                "Removed",
                "The seats these openings removed, drawn in plan",
                GH_ParamAccess.list);
            // Index 4 is the fifth output registered so far, Removed Seat Rects, so its curves are
            // hidden from the preview.
            pManager.HideParameter(4);

            pManager.AddCurveParameter(
                "Tread Rings",
                "Rings",
                "One branch per tier. The tread rings after the openings",
                GH_ParamAccess.tree);

            pManager.AddCurveParameter(
                "Seat Rects",
                "Seats",
                "One branch per tier. The seats that survived",
                GH_ParamAccess.tree);

            pManager.AddCurveParameter(
                "Vom Rects",
                "Voms",
                "One branch per tier. The vomitories that survived",
                GH_ParamAccess.tree);

            pManager.AddCurveParameter(
                "Aisles",
                "Aisles",
                "One branch per tier. The aisle cells that survived",
                GH_ParamAccess.tree);

            pManager.AddCurveParameter(
                "Wheelchair Units",
                "♿ Units",
                "One branch per tier. A unit loses its floor if an opening took the treads under it",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "Debug",
                "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Not solving yet, so the rebuilt value lists can be expired at once instead of being
            // scheduled.
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returning here leaves every output, Debug included, unset for this solution.
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // Every read below goes through the wrapper returned for the "Panel Values" port
            // rather than the original DA.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // During a solution the value-list expiries are deferred through ScheduleSolution,
            // because Grasshopper does not allow expiring other objects while a solution is
            // running.
            PopulateValueLists(scheduleExpire: true);
            // Counts loaded assemblies whose simple name matches the one defining Warning, falling
            // back to "Contract" if the name is null. A count above 1 in Debug means same-named
            // copies are loaded side by side.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            SeatResult srd = null;
            IGH_Goo srdGoo = null;
            // A null srd is still passed to the logic; `as` also leaves it null when the wrapped
            // value is not a SeatResult.
            if (DA.GetData(0, ref srdGoo) && srdGoo != null)
            {
                srd = srdGoo.ScriptVariable() as SeatResult;
            }

            List<Curve> cutCurves = new List<Curve>();
            // Unconnected optional list inputs leave these lists empty, and the logic receives
            // them that way.
            DA.GetDataList(1, cutCurves);

            List<int> fromAxis = new List<int>();
            DA.GetDataList(2, fromAxis);
            List<int> toAxis = new List<int>();
            DA.GetDataList(3, toAxis);
            List<int> rows = new List<int>();
            DA.GetDataList(4, rows);
            List<bool> tierEnabled = new List<bool>();
            DA.GetDataList(9, tierEnabled);
            List<string> openingTypes = new List<string>();
            DA.GetDataList(5, openingTypes);
            List<double> openingWidths = new List<double>();
            DA.GetDataList(7, openingWidths);
            string combineMode = "BOTH";
            // On a failed read GetData leaves "BOTH" in place, and Canon then normalises whatever
            // text came in.
            DA.GetData(6, ref combineMode);
            combineMode = Antlion.Contract.PortValueLists.Canon(combineMode);
            double minDepth = 0.0;
            DA.GetData(8, ref minDepth);
            List<double> openingOffsets = new List<double>();
            // Stays -1 when no input carries this name, and then openingOffsets is passed on
            // empty.
            int offIdx = -1;
            for (int pi = 0; pi < Params.Input.Count; pi++)
            {
                if (Params.Input[pi].Name == "Opening Offsets")
                {
                    offIdx = pi;
                    break;
                }
            }
            if (offIdx >= 0) DA.GetDataList(offIdx, openingOffsets);

            // Opening End Mode: EXTEND (default) or FOLLOW. Cut and Opening Cut speak
            // the same words, so the two stay interchangeable through a Panel.
            string endMode = "EXTEND";
            int endIdx = -1;
            for (int pi = 0; pi < Params.Input.Count; pi++)
            {
                if (Params.Input[pi].Name == "Opening End Mode")
                {
                    endIdx = pi;
                    break;
                }
            }
            // Without a port named Opening End Mode, "EXTEND" is kept and still goes through
            // Canon.
            if (endIdx >= 0) DA.GetData(endIdx, ref endMode);
            endMode = Antlion.Contract.PortValueLists.Canon(endMode);

            SeatResult outSrd = null;
            List<Curve> railLines = new List<Curve>();
            List<Curve> openings = new List<Curve>();
            List<Curve> removed = new List<Curve>();
            List<Curve> seats = new List<Curve>();
            List<Curve> voms = new List<Curve>();
            List<Curve> aisles = new List<Curve>();
            List<string> records = new List<string>();
            List<string> warnings = new List<string>();
            List<string> dbg = new List<string>();
            string dbgBase = "";
            bool ran = false;
            string exceptionMsg = "none";
            string perfMs = "perf_ms: n/a";
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The logic returns everything as one tuple, and each ItemN below is mapped to the
                // matching output by position in that tuple.
                var r = Cut002Logic.RunCut002Multi(
                    srd, cutCurves, fromAxis, toAxis, rows, tierEnabled, openingTypes,
                    openingWidths, combineMode, minDepth, openingOffsets, endMode);
                outSrd = r.Item1;
                railLines = r.Item2;
                openings = r.Item3;
                records = r.Item6;
                removed = r.Item7;
                warnings = r.Item8;
                dbgBase = r.Item9;
                dbg = r.Item10;
                seats = r.Item11;
                voms = r.Item12;
                aisles = r.Item13;
                perfMs = r.Item14;
                ran = true;
                // Reached only if the logic call returned without throwing.
                Diag.DumpDbg(this, dbg, dbgBase);
            }
            catch (Exception ex)
            {
                // The exception is reported as a runtime error and recorded for Debug. Because ran
                // stays false, no data output except Debug is set.
                exceptionMsg = ex.GetType().Name + ": " + ex.Message;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    Diag.Wrap("Compute exception: " + exceptionMsg));
            }
            // The stopwatch covers only the logic call and DumpDbg, so compute_ms leaves out
            // output writing.
            sw.Stop();
            double innerMs = sw.Elapsed.TotalMilliseconds;

            string warningsInfo = "warnings=SKIP(exception)";
            if (ran)
            {
                long wrapStart = Stopwatch.GetTimestamp();

                // Seat Result is written only when the logic produced a layout, while the four
                // lists are written even when empty.
                if (outSrd != null)
                {
                    int idx = PortByName("Seat Result");
                    if (idx >= 0) DA.SetData(idx, new GH_ObjectWrapper(outSrd));
                }
                SetList("Railing Lines", railLines);
                SetList("Opening Rects", openings);
                SetList("Cut Records", records);
                SetList("Removed Seat Rects", removed);
                // Diag.Surface returns the warnings summary that goes into Debug.
                warningsInfo = Diag.Surface(this, warnings);

                // Bucket every per-tier piece by the tier it came from.
                var tierCount = outSrd?.stand2d?.tiers?.Count
                              ?? outSrd?.sections?.Count
                              ?? 0;
                // The tier count prefers stand2d.tiers, then sections, then 0. treads and
                // treadTier are parallel lists: each tread curve sits next to the index of its
                // tier.
                var treads = new List<Curve>();
                var treadTier = new List<int>();
                var stand2d = outSrd?.stand2d;
                if (stand2d != null)
                {
                    if (stand2d.tiers != null)
                    {
                        for (int ti = 0; ti < stand2d.tiers.Count; ti++)
                        {
                            var t = stand2d.tiers[ti];
                            if (t == null || t.seat_curves == null) continue;
                            for (int ri = 0; ri < t.seat_curves.Count; ri++)
                            {
                                // Rows the tier reports as removed contribute nothing.
                                if (t.RowRemoved(ri)) continue;
                                var pieces = t.seat_curve_pieces != null
                                             && ri < t.seat_curve_pieces.Count
                                    ? t.seat_curve_pieces[ri]
                                    : null;
                                // A row split into pieces adds each non-null piece under its tier.
                                // For example, row 3 of tier 1 cut into 2 pieces adds two curves,
                                // each tagged 1. A row with no pieces falls back to its whole seat
                                // curve.
                                if (pieces != null && pieces.Count > 0)
                                {
                                    foreach (var pc in pieces)
                                    {
                                        if (pc != null)
                                        {
                                            treads.Add(pc);
                                            treadTier.Add(ti);
                                        }
                                    }
                                }
                                else if (t.seat_curves[ri] != null)
                                {
                                    treads.Add(t.seat_curves[ri]);
                                    treadTier.Add(ti);
                                }
                            }
                        }
                    }
                }
                // Each tree is built from a curve list, a parallel tier-index list and the tier
                // count.
                SetTree("Tread Rings", TierTree.Curves(treads, treadTier, tierCount));
                SetTree("Seat Rects", TierTree.Curves(seats, outSrd?.seat_tier, tierCount));
                SetTree("Vom Rects", TierTree.Curves(voms, outSrd?.vom_tier, tierCount));
                SetTree("Aisles", TierTree.Curves(aisles, outSrd?.aisle_step_tier, tierCount));
                SetTree("Wheelchair Units",
                    TierTree.Curves(outSrd?.wc_unit_rects, outSrd?.wc_unit_tier, tierCount));

                // Timestamp ticks times 1000 divided by Frequency gives milliseconds. For example,
                // 2,500,000 ticks at a frequency of 10,000,000 gives 250.
                perfMs = perfMs + " wrap="
                          + ((((Stopwatch.GetTimestamp() - wrapStart) * 1000.0) / Stopwatch.Frequency).ToString("F0"));
            }
            else
            {
                dbgBase = "cut=SKIP(exception)";
            }

            // Debug is written whether or not the compute succeeded, so an exception still shows
            // up there.
            int dbgIdx = PortByName("Debug");
            if (dbgIdx >= 0)
            {
                Diag.SetDebug(
                    DA,
                    dbgIdx,
                    BuildInfra(contractCount) + " | " + dbgBase
                    + " | compute_ms=" + innerMs.ToString("F1")
                    + " | " + perfMs
                    + " | " + warningsInfo
                    + " | exception=" + exceptionMsg);
            }

            // Linear search by output name, returning -1 when absent. Every writer below skips the
            // port in that case.
            int PortByName(string nm)
            {
                for (int port = 0; port < Params.Output.Count; port++)
                {
                    if (Params.Output[port].Name == nm) return port;
                }
                return -1;
            }

            // A null value fails the IEnumerable pattern match, so the port is then left unset
            // instead of cleared.
            void SetList(string nm, object v)
            {
                int port = PortByName(nm);
                if (port >= 0 && v is System.Collections.IEnumerable items)
                {
                    DA.SetDataList(port, items);
                }
            }

            void SetTree(string nm, IGH_Structure tree)
            {
                int port = PortByName(nm);
                if (port >= 0) DA.SetDataTree(port, tree);
            }
        }

        /// <summary>
        /// The line starts with the component id and then adds the contract-assembly count, logic
        /// name, assembly id and last value-list outcome. It is joined in front of the logic's own
        /// debug base.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            return "[" + Diag.CompId(this) + " (ANTLION-CUT-002)] "
                + "mode=static | contract=" + contractCount + " | logic=" + LogicTypeNameConst
                + " | asm_mvid=" + LogicMvid + " | vl_populate=" + _lastVlPopulate;
        }

        /// <summary>
        /// Any exception is caught and stored in _lastVlPopulate, so a failed value-list rebuild
        /// never stops the solve. Inputs 5 and 6 are taken by index, and End Mode by name.
        /// </summary>
        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                int changed = 0;
                changed += PopulateOne(Params.Input[5], PortValueLists.CutOpeningTypes, scheduleExpire);
                changed += PopulateOne(Params.Input[6], PortValueLists.Cut2CombineModes, scheduleExpire);
                int endIdx = -1;
                for (int pi = 0; pi < Params.Input.Count; pi++)
                {
                    if (Params.Input[pi].Name == "Opening End Mode")
                    {
                        endIdx = pi;
                        break;
                    }
                }
                if (endIdx >= 0)
                {
                    changed += PopulateOne(Params.Input[endIdx], PortValueLists.CutEndModes, scheduleExpire);
                }
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception ex)
            {
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Returns how many value lists it rebuilt. Two value lists wired into the same input can
        /// add 2.
        /// </summary>
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            foreach (var source in param.Sources)
            {
                if (source is Grasshopper.Kernel.Special.GH_ValueList vl)
                {
                    // SequenceEqual compares names in order, so the same options in a different
                    // order still trigger a rebuild.
                    bool same = vl.ListItems.Select(it => it.Name).SequenceEqual(options);
                    if (!same)
                    {
                        vl.ListItems.Clear();
                        foreach (string opt in options)
                        {
                            vl.ListItems.Add(
                                new Grasshopper.Kernel.Special.GH_ValueListItem(opt, "\"" + opt + "\""));
                        }
                        changed++;
                        if (scheduleExpire)
                        {
                            // With no owning document, OnPingDocument() is null and nothing is
                            // scheduled. The list then stays rebuilt but is not expired.
                            OnPingDocument()?.ScheduleSolution(10, _ =>
                            {
                                vl.ExpireSolution(true);
                            });
                        }
                        else
                        {
                            vl.ExpireSolution(true);
                        }
                    }
                }
            }
            return changed;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-opening-cut");

        /// <summary>
        /// Grasshopper identifies this component type in saved files by this GUID, so changing it
        /// makes existing documents lose the component.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("c8a4d2e6-7b3f-4e19-9d5a-2f6b8c0d4a72");
    }
}
