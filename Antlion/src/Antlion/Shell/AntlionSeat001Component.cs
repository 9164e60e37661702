/*
 * Grasshopper component that lays seats onto the tread rings of a stand and sorts them into runs
 * that pass or break the egress limits. SolveInstance reads the vomitory, stand, section and axis
 * objects by position and every setting by name, falling back to the Input Panel bundle, then
 * hands everything to SeatLogic.RunSeat001. It then shifts open ends via
 * CutGraceLogic.ApplyOpenEndOffset and writes one branch per tier to each geometry output. Value
 * lists wired into the aisle side input are rewritten to the shared labels when the component is
 * added and again on every solve. The outcome of that rewrite is kept in a field and reported,
 * with timings, warnings and any exception, on the Debug output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    /// <summary>
    /// Apart from the solve inputs, the only state kept between solves is the status text of the
    /// last value list rewrite.
    /// </summary>
    [LicenseGated("antlion.core")]
    public class AntlionSeat001Component : AntlionComponent
    {
        /// <summary>
        /// Stays "n/a" until the first rewrite, then holds "OK(changed=N)" or "FAIL: type:
        /// message". SolveInstance rewrites it before computing, so the Debug line shows the status
        /// from the current solve.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        public AntlionSeat001Component()
          : base("\u200a\u200aSeat", "Seat",
                Desc.Wrap("Fills the tread rings with seats, breaking each row at the vomitories and aisles, and flags rows that break the egress limits. Wheelchair spaces are placed here too."),
                "Antlion", "Bowl")
        {
        }

        /// <summary>
        /// Tertiary places the component in the third group of its subcategory on the toolbar.
        /// </summary>
        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }

        /// <summary>
        /// Positions matter here: SolveInstance reads VD, Stand 2D, SSD and Axis as indices 0 to 3,
        /// and pManager[6] and pManager[19] must stay on Aisle Side Mode and Panel Values. Adding a
        /// parameter before them shifts those indices. The other inputs are read by name, so
        /// reordering them does no harm.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Vomitory", "VD", "The vomitories seats must avoid. Wire from Vomitory VD", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddGenericParameter("Stand 2D", "Stand 2D", "The tread rings seats are placed on. Wire from Vomitory", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddGenericParameter("Stand Sections", "SSD", "The tier sections, passed along the chain. Wire from Vomitory SSD", GH_ParamAccess.list);
            pManager[2].Optional = true;
            pManager.AddGenericParameter("Axis", "Axis", "The axis system, passed along. It carries the axis numbers Cut refers to", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddIntegerParameter("Max Seats Per Run", "Max Run", "Longest run allowed when spectators can leave from both ends (default 28)", GH_ParamAccess.item, 28);
            pManager.AddIntegerParameter("Min Seats Per Run", "Min Run", "Shortest run worth keeping. Anything shorter is flagged POOR (default 4)", GH_ParamAccess.item, 4);
            // No default is registered and the input is optional, so an unwired port reaches the
            // logic as an empty list.
            pManager.AddIntegerParameter("Aisle Side Mode", "▾ Side",
                Desc.Wrap("Which side of a tier gets a stepped aisle: BOTH, LEFT, RIGHT or NONE - one per tier. This is about walking up and down, not about the open ends - for those see End Aisle Mode (default BOTH)"),
                GH_ParamAccess.list);
            pManager[6].Optional = true;
            pManager.AddIntegerParameter("Vom Shift", "Shift", "1 = let vomitory centerlines slide along straight runs to cut seat stubs (default 0)", GH_ParamAccess.item, 0);
            // Each default is a metric and imperial pair passed to Units.Norm, and GetOr in
            // SolveInstance repeats the same pair, so a changed default has to be changed in both
            // places.
            pManager.AddNumberParameter("Seat Width", "Seat W", "Width of one seat - this sets how many fit per row (default " + Units.NormText(500, 20) + ")", GH_ParamAccess.item, Units.Norm(500, 20));
            pManager.AddNumberParameter("Seat Depth", "Seat D", "Depth of one seat (default " + Units.NormText(500, 20) + ")", GH_ParamAccess.item, Units.Norm(500, 20));
            pManager.AddNumberParameter("Aisle Width", "Aisle W", "Clear width of each aisle (default " + Units.NormText(1000, 48) + ")", GH_ParamAccess.item, Units.Norm(1000, 48));
            pManager.AddNumberParameter("Max Riser Step", "Max Step", "Comfortable rise per aisle step. Taller risers get up to 2 steps (default " + Units.NormText(180, 7) + ")", GH_ParamAccess.item, Units.Norm(180, 7));
            pManager.AddNumberParameter("Wheelchair Ratio Target", "♿ %", "Target share of wheelchair spaces, percent of capacity. Reporting only (default 0)", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Wheelchair Space Width", "♿ W",
                Desc.Wrap("Width of one wheelchair space. 900 mm follows FIFA and EN 13200-1, 36 in follows ADA (default " + Units.NormText(900, 36) + ")"),
                GH_ParamAccess.item, Units.Norm(900, 36));
            pManager.AddNumberParameter("Wheelchair Space Depth", "♿ D",
                Desc.Wrap("Depth of one wheelchair space. 1400 mm follows FIFA and EN 13200-1, 48 in follows ADA (default " + Units.NormText(1400, 48) + ")"),
                GH_ParamAccess.item, Units.Norm(1400, 48));
            pManager.AddBooleanParameter("Aisle Split Mode", "Split", "Add a mid aisle to any run still too long. Off leaves them alone and flagged (default true)", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Aisle Full Height", "Full H", "On = the aisle runs the full tier height, off = only from where the row gets too long", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("End Aisle Mode", "End A",
                Desc.Wrap("On = leave a walking strip along each open end of a run instead of seats, so spectators can get out sideways. Off = seat right up to the end (default false)"),
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("End Offset", "End Off",
                Desc.Wrap("How far each open end of the stand moves past its end axis - one value for both ends. Positive carries the stand on in a straight line and fills it with seats, negative pulls the whole stand back (seats, treads and body). Use + on one stand and - on its neighbor to meet on the same line. 0 = end on the axis. A closed bowl has no open ends (default 0)"),
                GH_ParamAccess.item, 0d);
            // Panel Values must stay the twentieth input (index 19) for the Optional flag set
            // right after it to reach it.
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[19].Optional = true;
        }

        /// <summary>
        /// SolveInstance finds outputs by Name, so a renamed output makes SetOut find index -1 and
        /// quietly write nothing to it.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Receives the SeatResult returned by ApplyOpenEndOffset, wrapped in GH_ObjectWrapper.
            pManager.AddGenericParameter("Seat Result", "SRD", "The whole 2D layout as one object. Wire into Cut, Stand 3D Plus or Vom 3D", GH_ParamAccess.item);
            pManager.AddCurveParameter("Seat Rects", "Seats", "One branch per tier. Every seat as a rectangle in plan", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Good Seat Rects", "Good", "One branch per tier. Seats in runs that meet the egress rules", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Poor Seat Rects", "Poor", "One branch per tier. Seats in runs that break the rules - these are what to fix", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Vom Rects", "Voms", "One branch per tier. The vomitory footprints as actually used here", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Vom Shifts", "Shifts", "One branch per tier. How far each vomitory slid, 0 = not moved", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Aisles", "Aisles",
                "One branch per tier. The aisle floor as cells, tread by tread - intermediate steps " +
                "where the riser needs them (up to 2), one full-tread cell where it does not",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Wheelchair Platforms", "♿ Plat", "One branch per tier. The level platform an accessible row sits on", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Wheelchair Units", "♿ Units", "One branch per tier. Two rects per unit - wheelchair space, then companion seat", GH_ParamAccess.tree);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        /// <summary>
        /// Here there is no running solution, so the value lists are rewritten and expired right
        /// away instead of being scheduled.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            PopulateValueLists(false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A blocked component returns before anything is read or written, so no output, not
            // even Debug, gets data.
            if (SynoFen.Licensing.GhGate.Blocked(this)) { return; }
            // Anything left unwired falls through to the one Input Panel, so every value
            // can be set up front in one place and only what needs changing per run.
            DA = Panel.PanelIntake.Wrap(this, DA, "Panel Values");

            // Linear search by display name that returns the first match, or -1 when no input has
            // that name.
            int IndexOfParam(string nm)
            {
                for (int k = 0; k < Params.Input.Count; k++)
                    if (Params.Input[k].Name == nm) return k;
                return -1;
            }

            int IndexOfOut(string nm)
            {
                for (int k = 0; k < Params.Output.Count; k++)
                    if (Params.Output[k].Name == nm) return k;
                return -1;
            }

            // The value starts at the fallback. When the name is not found the fallback is
            // returned without reading the port.
            T GetOr<T>(IGH_DataAccess da, string nm, T dflt)
            {
                T value = dflt;
                int k = IndexOfParam(nm);
                if (k >= 0) da.GetData(k, ref value);
                return value;
            }

            // Uses the outer DA, which local functions capture by reference, so after the
            // reassignment above they write through the panel-wrapped accessor.
            void SetOut(string nm, IGH_Structure tree)
            {
                int k = IndexOfOut(nm);
                if (k >= 0) DA.SetDataTree(k, tree);
            }

            // Passing true defers each value list's expiry to a solution scheduled 10 ms later, so
            // no list is expired while this solution is still running.
            PopulateValueLists(true);

            // Looks up the name of the assembly that holds the contract types, falling back to
            // "Contract" if the name is null.
            string contractAsm = (typeof(Antlion.Contract.Warning).Assembly.GetName().Name) ?? "Contract";
            // Counts how many loaded assemblies carry that exact name. BuildInfra reports it, and
            // a count above 1 shows several copies loaded side by side.
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // ---- Inputs.
            VomitoryResult vomRes = null;
            // The `as` cast turns a wrong kind of object on the wire into null rather than an
            // exception, so RunSeat001 sees the same thing as an unwired port.
            IGH_Goo vomGoo = null;
            if (DA.GetData(0, ref vomGoo) && vomGoo != null) vomRes = vomGoo.ScriptVariable() as VomitoryResult;
            Stand2DResult standRes = null;
            IGH_Goo standGoo = null;
            if (DA.GetData(1, ref standGoo) && standGoo != null) standRes = standGoo.ScriptVariable() as Stand2DResult;
            var standSections = new List<StandSection>();
            var standSectionGoos = new List<IGH_Goo>();
            // Null items and items that are not StandSection are dropped. tierCount is taken from
            // this filtered list, so dropped items also reduce the number of output branches.
            if (DA.GetDataList(2, standSectionGoos))
            {
                foreach (var goo in standSectionGoos)
                {
                    StandSection ssec = goo == null ? null : (goo.ScriptVariable() as StandSection);
                    if (ssec != null) standSections.Add(ssec);
                }
            }
            Axis axisVal = null;
            IGH_Goo axisGoo = null;
            if (DA.GetData(3, ref axisGoo) && axisGoo != null) axisVal = axisGoo.ScriptVariable() as Axis;
            double seatW = GetOr(DA, "Seat Width", Units.Norm(500, 20));
            double seatD = GetOr(DA, "Seat Depth", Units.Norm(500, 20));
            int maxSeatsPerRow = GetOr(DA, "Max Seats Per Run", 28);
            int minSeatsPerRow = GetOr(DA, "Min Seats Per Run", 4);
            double aisleW = GetOr(DA, "Aisle Width", Units.Norm(1000, 48));
            // The list is filled only when the port exists. Otherwise it stays empty.
            var aisleSideMode = new List<int>();
            {
                int i = IndexOfParam("Aisle Side Mode");
                if (i >= 0) DA.GetDataList(i, aisleSideMode);
            }
            bool aisleSplitMode = GetOr(DA, "Aisle Split Mode", true);
            bool aisleFullHeight = GetOr(DA, "Aisle Full Height", true);
            int vomShift = GetOr(DA, "Vom Shift", 0);
            double maxRiserStep = GetOr(DA, "Max Riser Step", Units.Norm(180, 7));
            bool endAisle = GetOr(DA, "End Aisle Mode", false);
            double wheelchairRatioTarget = GetOr(DA, "Wheelchair Ratio Target", 0d);
            double wheelchairSpaceW = GetOr(DA, "Wheelchair Space Width", Units.Norm(900, 36));
            double wheelchairSpaceD = GetOr(DA, "Wheelchair Space Depth", Units.Norm(1400, 48));
            double openEndOffset = GetOr(DA, "End Offset", 0d);

            // ---- Run.
            string computeExc = "none";
            // These placeholders reach the Debug line unchanged when an exception is thrown before
            // the steps that replace them.
            string seatsInfo = "SKIP(exception)";
            string warningsInfo = "warnings=SKIP(exception)";
            string perf = "perf_ms: n/a";
            // Times the whole try block: the logic, the offset and the writing of outputs.
            var computeSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Results are used by position below: Item2 and Item3 are seat rects and their
                // tiers, Item4 the warnings, Item5 an info line, Item6 the debug lines, Item7 the
                // good seat rects. Under wc, Item1 holds the poor seat rects, and output.Item4 is
                // the SeatResult itself.
                var run = SeatLogic.RunSeat001(vomRes, standRes, standSections, seatW, seatD, maxSeatsPerRow, minSeatsPerRow,
                    aisleW, aisleSideMode, aisleSplitMode, aisleFullHeight, vomShift, maxRiserStep, endAisle,
                    wheelchairRatioTarget, wheelchairSpaceW, wheelchairSpaceD);
                // Marks where post-processing starts. The wrap= figure in perf is the milliseconds
                // from here to the end of the try block.
                long pwT0 = System.Diagnostics.Stopwatch.GetTimestamp();

                // The axis is set before the offset runs, so it is already on the SeatResult that
                // ApplyOpenEndOffset receives.
                run.wc.output.Item4.axis = axisVal;

                var offsetWarnings = new List<string>();
                var offsetDbg = new List<string>();
                // Returns the adjusted SeatResult and a summary line. Warnings and debug lines are
                // appended to the two lists passed in.
                var grace = CutGraceLogic.ApplyOpenEndOffset(run.wc.output.Item4, openEndOffset, endAisle, offsetWarnings, offsetDbg);
                SeatResult sr = grace.Item1;
                string offsetLine = grace.Item2;
                bool hasOffset = offsetLine.Length > 0; // an empty line means nothing was moved.

                // Every TierTree call gets this count, so all per-tier outputs share the same
                // number of branches.
                int tierCount = standSections.Count;

                // The curves in the run tuple were built before the offset, so once anything has
                // moved, every tree is rebuilt from the adjusted SeatResult instead.
                if (hasOffset)
                {
                    // Gives pairs of rect list and tier list: Item1/Item2 all seats, Item3/Item4
                    // good seats, Item5/Item6 poor seats.
                    var rects = SeatLogic.SeatRectsOf(sr, seatW, seatD);
                    SetOut("Seat Rects", TierTree.Curves(rects.Item1, rects.Item2, tierCount));
                    SetOut("Good Seat Rects", TierTree.Curves(rects.Item3, rects.Item4, tierCount));
                    SetOut("Poor Seat Rects", TierTree.Curves(rects.Item5, rects.Item6, tierCount));
                    SetOut("Vom Rects", TierTree.Curves(sr.vom_rects, sr.vom_tier, tierCount));
                    SetOut("Vom Shifts", TierTree.Numbers(sr.vom_shift_mm, sr.vom_tier, tierCount));
                    SetOut("Aisles", TierTree.Curves(sr.aisle_steps, sr.aisle_step_tier, tierCount));
                    SetOut("Wheelchair Platforms", TierTree.Curves(sr.wc_platform_rects, sr.wc_platform_tier, tierCount));
                    SetOut("Wheelchair Units", TierTree.Curves(sr.wc_unit_rects, sr.wc_unit_tier, tierCount));
                }
                else
                {
                    SetOut("Seat Rects", TierTree.Curves(run.Item2, run.Item3, tierCount));
                    // Seats are split by position using the seat_poor flags. A missing flag list,
                    // or a seat past its end, counts as good.
                    var poorFlags0 = run.wc.output.Item4.seat_poor;
                    var goodSeatIds = new List<int>();
                    var poorSeatIds = new List<int>();
                    // Using the shorter count keeps run.Item3[i] in range if the two lists differ
                    // in length.
                    int nS = Math.Min(run.Item2.Count, run.Item3.Count);
                    for (int i = 0; i < nS; i++)
                    {
                        // Example: tiers [0,0,1] with flags [false,true] give poor tiers [0] and
                        // good tiers [0,1], since the third seat has no flag.
                        if (poorFlags0 != null && i < poorFlags0.Count && poorFlags0[i]) poorSeatIds.Add(run.Item3[i]);
                        else goodSeatIds.Add(run.Item3[i]);
                    }
                    // TierTree pairs each rect with the tier at the same position, so run.Item7
                    // and run.wc.Item1 must list good and poor seats in the same seat order as the
                    // flags.
                    SetOut("Good Seat Rects", TierTree.Curves(run.Item7, goodSeatIds, tierCount));
                    SetOut("Poor Seat Rects", TierTree.Curves(run.wc.Item1, poorSeatIds, tierCount));
                    SetOut("Vom Rects", TierTree.Curves(run.wc.Item2, run.wc.Item3, tierCount));
                    SetOut("Vom Shifts", TierTree.Numbers(run.wc.Item4, run.wc.Item3, tierCount));
                    SetOut("Aisles", TierTree.Curves(run.wc.Item5, run.wc.Item6, tierCount));
                    SetOut("Wheelchair Platforms", TierTree.Curves(run.wc.Item7, run.wc.output.Item1, tierCount));
                    SetOut("Wheelchair Units", TierTree.Curves(run.wc.output.Item2, run.wc.output.Item3, tierCount));
                }

                // Lines are merged in a fixed order: logic warnings, then offset warnings, then
                // the INFO run summary, then the INFO offset line.
                var warnLines = new List<string>(run.Item4);
                warnLines.AddRange(offsetWarnings);
                if (!string.IsNullOrEmpty(run.Item5)) warnLines.Add("[INFO] " + run.Item5);
                if (hasOffset) warnLines.Add("[INFO] " + offsetLine);
                // Offset debug lines are added to the run's debug list before it is dumped, so one
                // dump holds both.
                run.Item6.AddRange(offsetDbg);
                warningsInfo = Diag.Surface(this, warnLines);
                Diag.DumpDbg(this, run.Item6, run.Item5);

                // In both branches sr is the object returned by ApplyOpenEndOffset.
                int oi = IndexOfOut("Seat Result");
                if (oi >= 0) DA.SetData(oi, new GH_ObjectWrapper(sr));
                // For example "1200 | " followed by the offset line, or just "1200" when nothing
                // moved.
                seatsInfo = sr.seat_planes.Count + (hasOffset ? " | " + offsetLine : "");
                // Timestamp ticks are converted to milliseconds as ticks × 1000 / Frequency. With
                // a Frequency of 10,000,000, a gap of 250,000 ticks prints wrap=25.
                perf = run.wc.output.Item5 + " wrap=" + (((System.Diagnostics.Stopwatch.GetTimestamp() - pwT0) * 1000.0) / System.Diagnostics.Stopwatch.Frequency).ToString("F0");
            }
            catch (Exception ex)
            {
                // Trees already set before the throw keep their data. The error is shown on the
                // component, and the Debug line below is still written.
                computeExc = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + computeExc));
            }
            computeSw.Stop();
            double computeMs = computeSw.Elapsed.TotalMilliseconds;
            // For example "seats=1200 | compute_ms=35.2 | <perf> | <warnings> | exception=none".
            string debugTail = "seats=" + seatsInfo + " | compute_ms=" + computeMs.ToString("F1") + " | " + perf + " | " + warningsInfo + " | exception=" + computeExc;
            int di = IndexOfOut("Debug");
            if (di >= 0) Diag.SetDebug(DA, di, BuildInfra(contractCount) + " | " + debugTail);
        }

        /// Fills value lists wired into "Aisle Side Mode" with the shared aisle side labels.
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Every failure is caught and turned into status text, so a problem with the value
            // lists never stops the solve that called this.
            try
            {
                int idx = -1;
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == "Aisle Side Mode") { idx = i; break; }
                int changed = idx >= 0
                    ? PopulateOne(Params.Input[idx], Antlion.Contract.PortValueLists.SeatAisleSideLabels, Antlion.Contract.PortValueLists.SeatAisleSideValues, scheduleExpire)
                    : 0;
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception ex) { _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Only value lists are touched, and a list counts as current when its item names match the
        /// labels in count and order. Expressions are not compared, so a list with the right labels
        /// but other values is left as it is. Otherwise all items are replaced with label and
        /// expression pairs, which relies on exprs being at least as long as names. The return
        /// value counts the lists rewritten.
        /// </summary>
        private int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
        {
            int changed = 0;
            foreach (var src in param.Sources)
            {
                if (!(src is Grasshopper.Kernel.Special.GH_ValueList vl)) continue;
                bool same = vl.ListItems.Count == names.Length
                    && vl.ListItems.Select(it => it.Name).SequenceEqual(names);
                if (same) continue;
                vl.ListItems.Clear();
                for (int i = 0; i < names.Length; i++)
                    vl.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(names[i], exprs[i]));
                changed++;
                // Inside a running solve the expiry is scheduled. Outside one, the list is expired
                // at once.
                if (scheduleExpire)
                    OnPingDocument()?.ScheduleSolution(10, _ => vl.ExpireSolution(true));
                else
                    vl.ExpireSolution(true);
            }
            return changed;
        }

        /// <summary>
        /// Builds the Debug prefix: component id, contract assembly count, logic type name, and the
        /// first 8 hex digits of the logic module's version id, which tell loaded builds apart,
        /// plus the last value list status.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            string logicMvid = typeof(SeatLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return "[" + Diag.CompId(this) + " (ANTLION-SEAT-001)] mode=static | contract=" + contractCount
                + " | logic=" + nameof(SeatLogic) + " | asm_mvid=" + logicMvid
                + " | vl_populate=" + _lastVlPopulate;
        }
        protected override Bitmap Icon => IconLoader.Load("bowl-seat");
        /// <summary>
        /// Grasshopper identifies saved instances of the component by this value, so it must never
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3a4b5c6d-97a8-4b9c-de4f-28293a4b5c6d");
    }
}
