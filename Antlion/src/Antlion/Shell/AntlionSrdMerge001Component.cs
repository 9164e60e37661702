/*
 * Joins several parallel seat layouts and their stand solids into one layout and one stand by
 * handing both lists to SrdMergeLogic.RunSrdMerge. It then spreads the merged plan's rings, seats,
 * vomitories and aisles into per-tier curve trees. Layouts and stand solids are paired by list
 * position, so null or unconvertible items stay in the lists as null entries instead of being
 * dropped. The merge runs inside a try block. On an exception no geometry output is set, but the
 * Debug text is still written with assembly identity, timings and the exception summary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Antlion.Logic;
using Antlion.Contract;
using Rhino.Geometry;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionSrdMerge001Component : AntlionComponent
    {
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-assemble-bowl");
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        public override Guid ComponentGuid => new Guid("b7d3f1a4-2c68-4e95-8a10-6f4b2d9c3e71");

        private const string LogicTypeNameConst = "SrdMergeLogic";

        /// <summary>
        /// Readonly and set only here, so the vl_populate field of the Debug line reads "n/a" on
        /// every solve.
        /// </summary>
        private readonly string _lastVlPopulate = "n/a";

        // MVID of the CURRENTLY deployed logic DLL, computed at solve time (never a guessed constant).
        private static string LogicMvid =>
            typeof(Antlion.Logic.SrdMergeLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

        public AntlionSrdMerge001Component()
            : base("Assemble Bowl", "Assemble Bowl",
                Contract.Desc.Wrap("Assembles the final bowl plan before Stand 3D Plus: merges parallel seat layouts (tiers renumbered) with their stand solids, and previews the finished plan. Cut ends are pulled where they are cut - Cut, Opening Cut and Seat each carry their own offset."), "Antlion", "Bowl") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both inputs are optional lists. With nothing wired, GetDataList leaves the lists
            // empty, and the merge still runs with empty input.
            pManager.AddGenericParameter("Stand Bodies", "SBD", "The stand solids for each branch, in the same order as the layouts below", GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddGenericParameter("Seat Results", "SRD", "One layout per branch. Tiers are renumbered in the order you supply them", GH_ParamAccess.list);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Body", "SBD", "The merged stand solids, same tier order. Empty when nothing was wired above", GH_ParamAccess.item);
            pManager.AddGenericParameter("Seat Result", "SRD", "The assembled layout, carrying every branch's tiers. Wire into Stand 3D Plus", GH_ParamAccess.item);

            // The final plan. One branch per tier.
            pManager.AddCurveParameter("Tread Rings", "Rings", "One branch per tier. The tread rings of the final plan, pulled ends included", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Seat Rects", "Seats", "One branch per tier. Every seat in the final plan, including the seats added on pulled ends", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Vom Rects", "Voms", "One branch per tier. The vomitories in the final plan", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Aisles", "Aisles", "One branch per tier. The aisle cells in the final plan", GH_ParamAccess.tree);

            // Debug is registered last, at index 6, which keeps the hard-coded indices 4 and 5 in
            // the loop below pointing at Vom Rects and Aisles; inserting an output before them
            // would hide the wrong previews.
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs (includes the tier map). Copy this when reporting a problem", GH_ParamAccess.item);

            // The Vom Rects and Aisles tree outputs start with their preview hidden.
            for (int i = 4; i <= 5; i++)
                if (pManager[i] is IGH_PreviewObject pp)
                    pp.Hidden = true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When the gate blocks, the method returns before any input is read or output set, so
            // every output stays empty for this solve.
            if (GhGate.Blocked(this)) return;
            string contractAsm = typeof(Contract.Warning).Assembly.GetName().Name ?? "Contract";
            // Counts the loaded assemblies whose simple name matches the Contract assembly; this
            // is a diagnostic for the Debug line, where a value above 1 means more than one copy
            // is loaded.
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            var stands = new List<StandResult>();
            var standGoos = new List<IGH_Goo>();
            // A null item, or one whose script value is not a StandResult, becomes a null entry
            // rather than being skipped, so index i here still lines up with layout i.
            if (DA.GetDataList(0, standGoos)) foreach (var g in standGoos) stands.Add(g?.ScriptVariable() as StandResult);

            var layouts = new List<SeatResult>();
            var rGooList = new List<IGH_Goo>();
            if (DA.GetDataList(1, rGooList)) foreach (var g in rGooList) layouts.Add(g?.ScriptVariable() as SeatResult);

            // Seat rects are only generated when the Seat Rects output is wired or visibly previewed.
            var seatRectsIdx = OutputIndex("Seat Rects");
            // If the name lookup returns -1, seat rects are never requested. Otherwise one wired
            // recipient or a visible preview is enough.
            bool wantSeatRects = seatRectsIdx >= 0 &&
                             (Params.Output[seatRectsIdx].Recipients.Count > 0 ||
                              (Params.Output[seatRectsIdx] is IGH_PreviewObject drop && !drop.Hidden));

            // These defaults are what the Debug line reports if RunSrdMerge throws, because the
            // tuple deconstruction below never completes in that case.
            SeatResult mergedSeat = null; StandResult mergedStand = null;
            var warnings = new List<string>();
            var infoLines = new List<string>();
            var seatRings = new List<Curve>();
            var seatRects = new List<Curve>();
            var seatTier = new List<int>();
            string dbgSrd = "";
            string perfLine = "perf_ms: n/a";
            string warningsInfo = "warnings=SKIP(exception)";
            bool computeOk = false;
            string exceptionSummary = "none";
            var sw = Stopwatch.StartNew();
            try
            {
                (mergedSeat, mergedStand, warnings, dbgSrd, infoLines, seatRings, seatTier, (seatRects, perfLine)) = SrdMergeLogic.RunSrdMerge(layouts, stands, wantSeatRects);
                computeOk = true;
            }
            catch (Exception ex)
            {
                // Produces text such as "ArgumentException: message", which is used both for the
                // error balloon and for the exception field of the Debug line.
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            sw.Stop();
            // The wrap timer starts only after sw stops, so compute_ms covers just RunSrdMerge and
            // the wrap figure covers writing outputs.
            long wrapStart = Stopwatch.GetTimestamp();

            if (computeOk)
            {
                // Outputs are found by name. A null merge result leaves that output empty instead
                // of wrapping null.
                if (mergedSeat != null) { int idx = OutputIndex("Seat Result"); if (idx >= 0) DA.SetData(idx, new GH_ObjectWrapper(mergedSeat)); }
                if (mergedStand != null) { int idx = OutputIndex("Stand Body"); if (idx >= 0) DA.SetData(idx, new GH_ObjectWrapper(mergedStand)); }

                // Surface warnings as runtime messages automatically.
                warningsInfo = Diag.Surface(this, warnings);

                // The final plan, one branch per tier. Root order is the merge order, so it
                // is the count taken from the merge itself.
                int tierCount = mergedSeat?.stand2d?.tiers?.Count ?? mergedSeat?.sections?.Count ?? 0;
                // tierCount prefers stand2d.tiers, then sections, then 0. For example, a merge
                // with no stand2d but four sections passes 4 to every TierTree.Curves call, so all
                // four trees are built against the same tier count.
                SetTree("Tread Rings", TierTree.Curves(seatRings, seatTier, tierCount));
                // Seat rects are grouped by the merged layout's seat_tier list, while the rings
                // use the seatTier list returned alongside them by the merge.
                SetTree("Seat Rects", TierTree.Curves(seatRects, mergedSeat?.seat_tier, tierCount));
                SetTree("Vom Rects", TierTree.Curves(mergedSeat?.vom_rects, mergedSeat?.vom_tier, tierCount));
                SetTree("Aisles", TierTree.Curves(mergedSeat?.aisle_steps, mergedSeat?.aisle_step_tier, tierCount));
            }
            else
            {
                // Marks the merge section of the Debug line as skipped. warningsInfo keeps its
                // SKIP default because Diag.Surface never ran.
                dbgSrd = "merge=SKIP(exception)";
            }
            // Converts raw timestamp ticks to whole milliseconds. For example, 20000 ticks at a
            // Frequency of 10,000,000 gives 2.0, printed as "2".
            perfLine += " wrap=" + ((Stopwatch.GetTimestamp() - wrapStart) * 1000.0 / Stopwatch.Frequency).ToString("F0");

            int dbgIdx = OutputIndex("Debug");
            // Fields are joined with " | " in a fixed order, and the info lines from the merge
            // appear only when there are any.
            if (dbgIdx >= 0) Diag.SetDebug(DA, dbgIdx, "[" + Diag.CompId(this) + " (ANTLION-UTIL-004)]" + " mode=static" + " | contract=" + contractCount + " | logic=SrdMergeLogic" + " | asm_mvid=" + LogicMvid + " | vl_populate=" + _lastVlPopulate + " | " + dbgSrd + " | " + warningsInfo + " | compute_ms=" + sw.Elapsed.TotalMilliseconds.ToString("F1") + " | " + perfLine + (infoLines.Count > 0 ? " | " + string.Join(" | ", infoLines) : "") + " | exception=" + exceptionSummary);

            // This local function captures Params and returns the first output whose Name matches
            // exactly, or -1. Renaming an output therefore silently stops it from being filled.
            int OutputIndex(string nm)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == nm) return i;
                return -1;
            }

            // Writes nothing when the name is not found, so a missing output is skipped without an
            // error.
            void SetTree(string nm, IGH_Structure tree)
            {
                int idx = OutputIndex(nm);
                if (idx >= 0) DA.SetDataTree(idx, tree);
            }
        }
    }
}
