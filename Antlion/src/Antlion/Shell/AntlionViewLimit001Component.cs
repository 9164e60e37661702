/*
 * Reads a field, an optional seat layout and per-sport settings, passes them to
 * ViewLimit001Logic.RunViewLimit001, and writes the returned limit curves, labels, seat counts,
 * beyond points, report and a debug line. It looks inputs and outputs up by name through local
 * helpers, and it first swaps DA for the accessor returned by PanelIntake.Wrap so the "Panel
 * Values" bundle is read through it. Any value list wired into the third input is refilled with
 * FieldConstants.ValidFieldTypes, both when the component is added to a document and on every
 * solve. The outcome of that refill is kept in _lastVlPopulate and shown only in Debug. If the
 * logic throws, only Report and Debug get values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionViewLimit001Component : AntlionComponent
    {
        public AntlionViewLimit001Component()
            : base(
                "View Limit",
                "View Limit",
                Contract.Desc.Wrap("Draws the optimum and maximum viewing distance circles for a sport and counts how many seats fall outside. Reference only — it never removes a seat; wire Limit Curves into Cut if you want it enforced."),
                "Antlion",
                "Bowl Analysis")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// Outcome of the last PopulateValueLists call: "n/a" before the first one, then
        /// "OK(changed=N)" or "FAIL: type: message". Only BuildInfra reads it.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        /// <summary>
        /// Optional flags are set by position, and PopulateValueLists reaches Sport Mode as
        /// Params.Input[2], so reordering these inputs means updating both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field", "The field, straight from Field. Sets the sport and what distances are measured from", GH_ParamAccess.item);
            pManager.AddGenericParameter("Seat Result", "SRD", "The seat layout from Seat or Cut. Wire it to get the seat counts", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddTextParameter("Sport Mode", "▾ Sports", "Which sports to draw limits for - one per sport. Empty = the field's own sport", GH_ParamAccess.list);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Optimum Overrides", "Opt Ovr", "Set the OPTIMUM viewing radius yourself - one per sport, matching Sport Mode. Empty = the built-in sourced value", GH_ParamAccess.list);
            pManager[3].Optional = true;
            pManager.AddNumberParameter("Maximum Overrides", "Max Ovr", "Set the MAXIMUM viewing radius yourself - one per sport, matching Sport Mode. Empty = the built-in sourced value", GH_ParamAccess.list);
            pManager[4].Optional = true;
            // Has a default of false, so it needs no Optional flag.
            pManager.AddBooleanParameter("Show Reference", "Show Ref", "For sports with no published limit, borrow the soccer figures (default false)", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Limit Curves", "Limits", "Reference envelopes: optimum, maximum, quality circle. Advisory - nothing is cut", GH_ParamAccess.list);
            pManager.AddTextParameter("Limit Labels", "Lim Lbl", "Sport, kind, radius, datum, source and whether the value is sourced or user-set", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Seats Inside", "Inside", "Seats inside the maximum limit, or the reference/override maximum when the sport has none (-1 = not counted: no seat layout wired, or no limit line drawn)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Seats Outside", "Outside", "Seats outside the maximum limit, or the reference/override maximum when the sport has none (-1 = not counted: no seat layout wired, or no limit line drawn)", GH_ParamAccess.item);
            pManager.AddPointParameter("Seats Beyond Points", "Beyond", "Positions of the seats outside the maximum limit - where, not just how many", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Report", "Sport, limit radii, seats inside versus outside", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        /// <summary>
        /// No solution is running at this point, so changed value lists are expired at once rather
        /// than scheduled.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before any output is set whenever GhGate.Blocked reports true.
            if (GhGate.Blocked(this)) return;
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // Runs while a solution is in progress, so changed lists are expired through a
            // scheduled solution instead of from inside this one.
            PopulateValueLists(scheduleExpire: true);

            // Counts loaded assemblies whose simple name matches the one defining Warning. The
            // number appears in Debug as contract=N.
            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            object? fieldObj = null;
            int fieldInfoIdx = IndexOf("Field Info");
            if (fieldInfoIdx >= 0) DA.GetData(fieldInfoIdx, ref fieldObj);
            // Unwrap strips a GH_ObjectWrapper. Anything that is not a FieldInfo becomes null and
            // is still passed to the logic.
            FieldInfo? field = Unwrap(fieldObj) as FieldInfo;
            var sportMode = new List<string>();
            int sportModeIdx = IndexOf("Sport Mode");
            if (sportModeIdx >= 0) DA.GetDataList(sportModeIdx, sportMode);
            bool showReference = false;
            int showReferenceIdx = IndexOf("Show Reference");
            if (showReferenceIdx >= 0) DA.GetData(showReferenceIdx, ref showReference);
            var optimumOverrides = new List<double>();
            int optimumOverridesIdx = IndexOf("Optimum Overrides");
            if (optimumOverridesIdx >= 0) DA.GetDataList(optimumOverridesIdx, optimumOverrides);
            var maximumOverrides = new List<double>();
            int maximumOverridesIdx = IndexOf("Maximum Overrides");
            if (maximumOverridesIdx >= 0) DA.GetDataList(maximumOverridesIdx, maximumOverrides);
            object? seatResultObj = null;
            int seatResultIdx = IndexOf("Seat Result");
            if (seatResultIdx >= 0) DA.GetData(seatResultIdx, ref seatResultObj);
            SeatResult? seatResult = Unwrap(seatResultObj) as SeatResult;
            List<Curve> vwLimitCurves = new List<Curve>();
            List<string> vwLimitLabels = new List<string>();
            // -1 is the "not counted" value that the output descriptions promise. It survives only
            // if the logic returns it.
            int vwSeatsInside = -1;
            int vwSeatsOutside = -1;
            List<Point3d> vwBeyondPoints = new List<Point3d>();
            List<Warning> warnings = new List<Warning>();

            string vwReport = "";
            string debugMsg = "perf_ms: n/a";
            bool didCompute = false;
            string exceptionSummary = "none";

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The tuple deconstruction replaces every default above in one step. debugMsg is
            // filled through the out parameter.
            try
            {
                (vwLimitCurves, vwLimitLabels, vwSeatsInside, vwSeatsOutside, vwBeyondPoints, warnings, vwReport) = ViewLimit001Logic.RunViewLimit001(field, sportMode, showReference, optimumOverrides, maximumOverrides, seatResult, out debugMsg);
                didCompute = true;
            }
            catch (Exception ex)
            {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;
            // Timing for setting outputs starts after the compute stopwatch stops. msPerTick
            // converts raw timestamps to milliseconds; for example, a Frequency of 10,000,000
            // gives 0.0001 ms per tick.
            var tSetStart = System.Diagnostics.Stopwatch.GetTimestamp();
            double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;

            string warningsSummary;
            string wrapTiming = "";
            // Curves, labels, counts and points are set only after a successful compute; after an
            // exception those outputs stay empty.
            if (didCompute)
            {
                SetOut("Limit Curves", vwLimitCurves);
                var tAfterCurves = System.Diagnostics.Stopwatch.GetTimestamp();
                SetOut("Limit Labels", vwLimitLabels);
                SetOutValue("Seats Inside", vwSeatsInside);
                SetOutValue("Seats Outside", vwSeatsOutside);
                var tAfterInts = System.Diagnostics.Stopwatch.GetTimestamp();
                SetOut("Seats Beyond Points", vwBeyondPoints);
                var tAfterPoints = System.Diagnostics.Stopwatch.GetTimestamp();
                // The "labels" figure covers the labels and both integer outputs, because no
                // timestamp is taken between them.
                wrapTiming = $" [wrap: curves={(tAfterCurves - tSetStart) * msPerTick:F1} labels={(tAfterInts - tAfterCurves) * msPerTick:F1} pts={(tAfterPoints - tAfterInts) * msPerTick:F1}({vwBeyondPoints.Count})]";
                warningsSummary = Antlion.Shell.Diag.SurfaceInfo(this, warnings);
            }
            else
            {
                vwReport = "FAILED (exception)";
                warningsSummary = "SKIP(exception)";
            }

            // The " | "-joined report becomes one list item per segment, so "A | B" gives
            // ["A","B"]. RemoveEmptyEntries turns an empty report into an empty list.
            SetOut("Report", vwReport.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries).ToList());

            long tSetEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            // wrap= is the total time from the first output write up to this point, including
            // setting Report.
            debugMsg = debugMsg + " wrap=" + ((tSetEnd - tSetStart) * msPerTick).ToString("F1") + wrapTiming;
            // Debug joins the infrastructure tag, the raw report, the warnings summary, the
            // compute time, the logic's debug text with wrap timing, and the exception summary.
            SetOutValue(
                "Debug",
                BuildInfra(contractCount) + " | " +
                vwReport + " | " +
                "warnings=" + warningsSummary + " | " +
                "compute_ms=" + computeMs.ToString("F1") + " | " +
                debugMsg + " | " +
                "exception=" + exceptionSummary
            );

            // Local functions capture DA, so they use the wrapped accessor assigned at the top of
            // SolveInstance.
            int IndexOf(string name)
            {
                // A linear scan on Name that returns the first match, or -1 so callers skip a
                // missing input.
                for (int n = 0; n < Params.Input.Count; n++)
                    if (Params.Input[n].Name == name) return n;
                return -1;
            }

            int IndexOfOutput(string name)
            {
                for (int n = 0; n < Params.Output.Count; n++)
                    if (Params.Output[n].Name == name) return n;
                return -1;
            }

            // Writes a list output by name and silently does nothing if no output has that name.
            void SetOut(string name, System.Collections.IEnumerable values)
            {
                int idx = IndexOfOutput(name);
                if (idx >= 0) DA.SetDataList(idx, values);
            }

            void SetOutValue(string name, object value)
            {
                int idx = IndexOfOutput(name);
                // Single values pass through Diag.PortValue before they are set.
                if (idx >= 0) DA.SetData(idx, Diag.PortValue(name, value));
            }
        }

        /// <summary>
        /// Returns the wrapped value for a GH_ObjectWrapper and the object unchanged otherwise,
        /// including null.
        /// </summary>
        private static object? Unwrap(object? o) => o is GH_ObjectWrapper w ? w.Value : o;

        private string BuildInfra(int contractCount)
        {
            // "N" formats the module version GUID as 32 hex digits without hyphens, and the first
            // 8 are kept as a short build tag.
            string logicMvid = typeof(ViewLimit001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return $"[{Shell.Diag.CompId(this)} (ANTLION-VIEWLIMIT)] mode=static | " +
                   $"contract={contractCount} | logic=View Limit001Logic | asm_mvid={logicMvid} | " +
                   $"vl_populate={_lastVlPopulate}";
        }

        /// <summary>
        /// Catches every exception so a failed refill never stops a solve. The failure is only
        /// recorded for Debug.
        /// </summary>
        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                // Fixed to the third input, which is Sport Mode in RegisterInputParams.
                int c = PopulateOne(Params.Input[2], FieldConstants.ValidFieldTypes, scheduleExpire);
                _lastVlPopulate = "OK(changed=" + c + ")";
            }
            catch (Exception ex)
            {
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// For each GH_ValueList feeding the parameter, compares item names in order with the
        /// options and leaves it alone if they match. Otherwise it replaces all items and counts
        /// it. For example, names [A,B] against options [A,B,C] are rebuilt, giving changed=1. Each
        /// item's expression is the option in double quotes, so the list outputs text.
        /// </summary>
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            foreach (var src in param.Sources)
            {
                if (src is not GH_ValueList vl) continue;
                var current = vl.ListItems.Select(it => it.Name).ToArray();
                if (current.SequenceEqual(options)) continue;

                vl.ListItems.Clear();
                foreach (var o in options)
                    vl.ListItems.Add(new GH_ValueListItem(o, "\"" + o + "\""));
                changed++;

                if (scheduleExpire)
                    OnPingDocument()?.ScheduleSolution(10, d => vl.ExpireSolution(true));
                else
                    vl.ExpireSolution(true);
            }
            return changed;
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-analysis-view-limit");
        public override Guid ComponentGuid => new Guid("55E40E84-EFFE-47D5-A7E2-BDA2C2A309EE");
    }
}
