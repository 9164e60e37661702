/*
 * Lays a C-value map out on flat drawing sheets inside Grasshopper. It reads a list of map
 * bundles, an origin point and an optional sheet setup, and passes them to
 * Analysis007Logic.RunAnalysis007, which returns all the geometry, labels, report lines and
 * warnings as one tuple. That tuple is then wrapped into Grasshopper types and written to the
 * outputs, which are found by name rather than by position. If the logic throws, no geometry
 * output is set, but the Debug line is still written with the failure status and the timings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell
{
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionAnalysis007Component : AntlionComponent
    {
        /// <summary>
        /// Written into the Debug line by BuildInfra. It is a fixed string, so renaming the logic
        /// class does not change what Debug reports.
        /// </summary>
        private const string LogicTypeNameConst = "Analysis007Logic";

        /// <summary>
        /// The "N" format gives the 32 hex digits of the module version id with no dashes, and this
        /// keeps the first 8. The id changes with each compile of the logic assembly, so Debug
        /// shows which build is loaded.
        /// </summary>
        private static string LogicMvid
        {
            get
            {
                var a = typeof(Antlion.Logic.Analysis007Logic).Assembly;
                return a.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            }
        }

        public AntlionAnalysis007Component()
            : base("C-value Map", "C-value Map",
                   Antlion.Contract.Desc.Wrap("Lays the C-value map out flat - one sheet per tier, named TIER 1, TIER 2 and so on, with the seat layout drawing, the colored map and the tier's minimum, average and pass rate written top-left. In a bowl merged from several stands, tiers with the same tier label share one sheet named after it - by default that is the same tier number in each stand, or give Table Section tier_label values such as LOW. Wire the CMD output of C-value Seat for a seat map, or of C-value Tread for a tread map - one at a time."),
                   "Antlion", "Bowl Analysis")
        { }

        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access lets several bundles arrive at once even though one is expected; all of
            // them are passed on to the logic.
            pManager.AddGenericParameter("C-value Map Data", "CMD",
                "The map bundle from C-value Seat or C-value Tread. Wire exactly one",
                GH_ParamAccess.list);
            pManager.AddPointParameter("Origin", "Origin",
                "Bottom-left corner of the first sheet. Give each sheet component its own",
                GH_ParamAccess.item, Point3d.Origin);
            pManager.AddGenericParameter("Sheet Data", "SHD",
                "Paper size, columns, scale rounding, margins and text style from Sheet Setup",
                GH_ParamAccess.item);
            // Index 2 is the third port registered, Sheet Data; CMD and Origin stay required.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Sheets", "Sheets",
                "One sheet rectangle per tier - merged stands' tiers with the same tier label share one - sized so the drawing inside stays full size",
                GH_ParamAccess.list);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Hatch(), "Map Hatches", "Hatches",
                "The colored map on the sheets, one hatch per cell. Bake it and the colors keep",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Map Outlines", "Outlines",
                "The curve each hatch on the map was made from",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Drawing Curves", "Drawing",
                "The seat layout drawing on each sheet, flat on Z=0. Draw thin",
                GH_ParamAccess.list);
            pManager.AddGeometryParameter("Labels", "Labels",
                "Sheet titles as real Rhino text - the sheet's name, then minimum, average and pass rate",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Sheet Labels", "Sh Label",
                "The name on each sheet - TIER n, or a tier label that merged stands share - parallel to Sheets",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Report",
                "Sheet format, scale, what was drawn and the conventions used",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (SynoFen.Licensing.GhGate.Blocked(this))
                return;
            // Counts loaded assemblies that share the contract assembly's name. A count above 1
            // means two copies are loaded, and their types are distinct to the runtime, so the
            // `as` casts below would yield null; the count is reported in Debug.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // Ports are looked up by name, so a missing or renamed port gives -1 and the read is
            // skipped instead of reading the wrong slot.
            int iCmd = InputIndex("C-value Map Data");
            var cmdGoo = new List<Grasshopper.Kernel.Types.IGH_Goo>();
            if (iCmd >= 0) DA.GetDataList(iCmd, cmdGoo);
            // Items that are null or not a CmapPlanData become null entries rather than being
            // dropped. For example, three wired items with a number in the middle give a list of
            // length 3 whose middle entry is null.
            List<CmapPlanData> maps = cmdGoo
                .Select(g => (g != null ? g.ScriptVariable() : null) as CmapPlanData)
                .ToList();

            Point3d origin = Point3d.Origin;
            int iOrg = InputIndex("Origin");
            if (iOrg >= 0) DA.GetData(iOrg, ref origin);
            // Point3d.IsValid is false for unset or non-finite coordinates; such an origin falls
            // back to the world origin with a warning.
            if (!origin.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    Diag.Wrap("Origin is not a valid point - the sheets start at the world origin instead."));
                origin = Point3d.Origin;
            }

            // A default SheetSetup is used when SHD is unwired, empty or carries something other
            // than a SheetSetup.
            var setup = new Antlion.Contract.SheetSetup();
            int iSheet = InputIndex("Sheet Data");
            Grasshopper.Kernel.Types.IGH_Goo sheetGoo = null;
            if (iSheet >= 0 && DA.GetData(iSheet, ref sheetGoo) && sheetGoo != null)
            {
                var ss = sheetGoo.ScriptVariable() as Antlion.Contract.SheetSetup;
                if (ss != null) setup = ss;
            }
            String size = setup.size;
            Int32 columns = setup.columns;
            Int32 scaleStep = setup.scale_step;
            Double margin = setup.margin;
            Double gap = setup.gap;
            Rhino.DocObjects.DimensionStyle dim = setup.dim_style;
            // Resolves the hatch pattern index once per solve; the resolved name comes back
            // through the out parameter and is only used in Debug.
            int hatchPattern = SolidHatch.Resolve(out string hatchResolved);

            var outSheets = new List<Curve>();
            var outHatches = new List<Hatch>();
            var outMapOuter = new List<Curve>();
            var outDraw = new List<Curve>();
            var outLabels = new List<GeometryBase>();
            var outReport = new List<string>();
            var outSheetLabels = new List<string>();
            var warnings = new List<Warning>();
            string runStatus = "";
            bool computeOk = false;
            string exceptionSummary = "none";
            string perfLog = "perf_ms: n/a";
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Item1 to Item7 are the seven output lists in port order apart from Item6 (sheet
                // labels) and Item7 (report); Item8 is a tuple holding the warnings and, as its
                // second element, the run status text.
                var result = Analysis007Logic.RunAnalysis007(maps, origin,
                    size, columns, scaleStep, margin, gap, dim, hatchPattern, out perfLog);
                outSheets = result.Item1;
                outHatches = result.Item2;
                outMapOuter = result.Item3;
                outDraw = result.Item4;
                outLabels = result.Item5;
                outSheetLabels = result.Item6;
                outReport = result.Item7;
                warnings = result.Item8.warnings;
                runStatus = result.Item8.Item2;
                computeOk = true;
            }
            catch (Exception ex)
            {
                // On failure only the error message and Debug are produced; the geometry outputs
                // are never set, so they stay empty for this solve.
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            swTotal.Stop();
            double computeMs = swTotal.Elapsed.TotalMilliseconds;

            var swWrap = System.Diagnostics.Stopwatch.StartNew();
            string wrapLog = "";
            if (computeOk)
            {
                // Stopwatch.Frequency is ticks per second, so at 10,000,000 ticks per second one
                // tick is 0.0001 ms.
                double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                SetVals("Sheets", outSheets);

                // Hatch -> GH_Hatch wrap
                var hw = new List<Grasshopper.Kernel.Types.GH_Hatch>(outHatches.Count);
                // Each Rhino Hatch is wrapped in GH_Hatch so that the fill colors survive baking.
                foreach (var h in outHatches) hw.Add(new Grasshopper.Kernel.Types.GH_Hatch(h));
                SetVals("Map Hatches", hw);
                long t1 = System.Diagnostics.Stopwatch.GetTimestamp();

                var f = new List<Grasshopper.Kernel.Types.GH_Curve>(outMapOuter.Count);
                foreach (var c in outMapOuter) f.Add(new Grasshopper.Kernel.Types.GH_Curve(c));
                SetVals("Map Outlines", f);

                var f2 = new List<Grasshopper.Kernel.Types.GH_Curve>(outDraw.Count);
                foreach (var c in outDraw) f2.Add(new Grasshopper.Kernel.Types.GH_Curve(c));
                SetVals("Drawing Curves", f2);
                long t2 = System.Diagnostics.Stopwatch.GetTimestamp();

                // Text goes out in the GH_TextEntity wrapper; any other GeometryBase
                // (points, meshes, dots...) goes through GH_Convert.ToGoo.
                var f3 = new List<Grasshopper.Kernel.Types.IGH_Goo>(outLabels.Count);
                foreach (var g in outLabels)
                {
                    var te = g as Rhino.Geometry.TextEntity;
                    if (te != null) f3.Add(new Grasshopper.Kernel.Types.GH_TextEntity(te));
                    else { var goo = Grasshopper.Kernel.GH_Convert.ToGoo(g); if (goo != null) f3.Add(goo); }
                }
                SetVals("Labels", f3);
                SetVals("Sheet Labels", outSheetLabels);
                SetVals("Report", outReport);
                long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
                // The hatch figure also includes setting Sheets, because t0 is taken first. The
                // curves figure covers both outlines and drawing curves, and the labels figure
                // includes Sheet Labels and Report.
                wrapLog = $" [wrap: hatch={(t1 - t0) * msPerTick:F0} curves={(t2 - t1) * msPerTick:F0} labels={(t3 - t2) * msPerTick:F0}]";
            }
            else
            {
                runStatus = "FAILED (exception)";
            }
            // SurfaceInfo runs only after a successful compute; on failure the warnings field
            // reads SKIP(exception).
            string surfaceInfo = computeOk
                ? Diag.SurfaceInfo(this, warnings)
                : "SKIP(exception)";
            swWrap.Stop();
            // swWrap spans from after compute through SurfaceInfo, so it is at least the sum of
            // the wrap figures. perfLog keeps "perf_ms: n/a" unless the logic assigned it before
            // any throw.
            perfLog += " wrap=" + (swWrap.ElapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0") + wrapLog;
            // Debug is written on both success and failure, so it is the one output that always
            // explains a run.
            SetVal("Debug", BuildInfra(contractCount)
                + " | hatch_pattern=" + hatchPattern + "(" + hatchResolved + ")"
                + " | " + runStatus
                + " | warnings=" + surfaceInfo
                + " | compute_ms=" + computeMs.ToString("F1")
                + " | " + perfLog
                + " | exception=" + exceptionSummary);

            // Local functions capture DA and Params. The first port whose name matches wins, and
            // -1 makes both reads and writes silently skip a port that does not exist.
            int InputIndex(string nm)
            {
                for (int idx = 0; idx < Params.Input.Count; idx++)
                    if (Params.Input[idx].Name == nm) return idx;
                return -1;
            }

            int OutputIndex(string nm)
            {
                for (int idx = 0; idx < Params.Output.Count; idx++)
                    if (Params.Output[idx].Name == nm) return idx;
                return -1;
            }

            void SetVals(string nm, System.Collections.IEnumerable v)
            {
                int idx = OutputIndex(nm);
                if (idx >= 0) DA.SetDataList(idx, v);
            }

            // Unlike SetVals, single values pass through Diag.PortValue before being set.
            void SetVal(string nm, object v)
            {
                int idx = OutputIndex(nm);
                if (idx >= 0) DA.SetData(idx, Diag.PortValue(nm, v));
            }
        }

        /// <summary>
        /// Builds the fixed prefix of the Debug line: the component id, how many contract
        /// assemblies are loaded, the logic class name and the build id of the logic assembly.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            return "[" + Diag.CompId(this) + " (ANTLION-CMAP-MAP)]"
                + " mode=static"
                + " | contract=" + contractCount
                + " | logic=" + LogicTypeNameConst
                + " | asm_mvid=" + LogicMvid;
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-analysis-c-value-map");
        /// <summary>
        /// Grasshopper identifies the component in saved files by this value, so changing it breaks
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0717aa18-3c25-45fe-aed0-f98286d394f8");
    }
}
