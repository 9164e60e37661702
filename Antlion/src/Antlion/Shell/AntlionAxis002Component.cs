/*
 * Turns a start line into the axis planes on which stand sections are placed, as a Grasshopper
 * component. Inputs are read by name through a Panel Values wrapper around DA, so values in a
 * wired panel bundle fill any port the user left unwired. Axis002Logic.RunAxis002 does all the
 * dividing and returns a tuple; this class maps that tuple onto the outputs and reports counts and
 * timings in Debug. Separately, any value list wired into End Mode is kept filled with
 * PortValueLists.AxisEndModes, both when the component is added to a document and on each solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell
{
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionAxis002Component : AntlionComponent
    {
        /// <summary>
        /// Result of the last value-list refresh, reported in Debug. It stays "n/a" until the first
        /// refresh runs.
        /// </summary>
        private string _lastVlPopulate = "n/a";
        public AntlionAxis002Component()
            : base("Axis", "Axis",
                   Antlion.Contract.Desc.Wrap("Divides the start line into the planes each stand section is placed on. Straight runs are split by an even module, arcs by a fixed count — so section spacing follows the shape."),
                   "Antlion", "Bowl")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Start Line", "Start",
                "The start line from any Startline component - the normal way to feed this",
                GH_ParamAccess.item);
            // Both Start Line and Start Line Curve are optional. Both values are handed to the
            // logic, which makes the choice between them.
            pManager[0].Optional = true;
            pManager.AddCurveParameter("Start Line Curve", "Curve",
                "Divide this curve instead. Used only when Start Line is not wired",
                GH_ParamAccess.item); pManager[1].Optional = true;
            pManager.AddTextParameter("End Mode", "▾ End",
                "What to do with the leftover at the end of a straight run (default FILL_BOTH_ENDS)",
                GH_ParamAccess.item, "FILL_BOTH_ENDS");
            pManager.AddIntegerParameter("Arc Division", "Arc Div",
                "How many sections each corner arc is divided into (default 4)",
                GH_ParamAccess.item, 4);
            pManager.AddNumberParameter("Module", "Module",
                "Section spacing on the straight runs, adjusted to fit each run evenly (default " + Antlion.Contract.Units.NormText(8000, 312) + ")",
                GH_ParamAccess.item, Antlion.Contract.Units.Norm(8000, 312));
            pManager.AddNumberParameter("Chamfer Module", "Chamfer",
                "Spacing along chamfered corner edges. 0 = one section per chamfer (default 0)",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guide Length", "Guide",
                "Length of the preview line drawn at each axis. Display only (default " + Antlion.Contract.Units.NormText(5000, 200) + ")",
                GH_ParamAccess.item, Antlion.Contract.Units.Norm(5000, 200));
            pManager.AddBooleanParameter("Center Axis", "Center",
                "Also put a section on the center of each run (default false)",
                GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            // Index 8 is Panel Values, the ninth port registered.
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Axis", "Axis",
                "The axis system as one object. It also sets the axis numbers Cut refers to",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Base Line", "Base",
                "The faceted line the stand is built on. Its outward normal sets which way it faces",
                GH_ParamAccess.item);
            pManager.AddPointParameter("Axis Points", "Points",
                "One point per axis, sitting on the start line",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Axis Planes", "Planes",
                "One plane per axis - where each stand section gets placed",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Axis Lines", "Lines",
                "Preview line at each axis, for checking direction and spacing",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // No solution is running at this point, so a changed value list is expired immediately
            // (false).
            PopulateValueLists(false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (SynoFen.Licensing.GhGate.Blocked(this))
                return;
            // DA is replaced before any read so that every GetData below goes through the panel
            // wrapper; reading earlier would bypass the panel values.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // Inside a solve, expiring a value list is deferred through ScheduleSolution rather
            // than done directly.
            PopulateValueLists(true);
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            StartLine axisStart = null;
            Grasshopper.Kernel.Types.IGH_Goo inStart = null;
            int iStart = InputIndex("Start Line");
            // A wired object that is not a StartLine leaves axisStart null while inStart still
            // holds it; the warning rewrite below relies on that.
            if (iStart >= 0 && DA.GetData(iStart, ref inStart) && inStart != null)
                axisStart = inStart.ScriptVariable() as StartLine;
            Curve inCurve = null;
            int iCurve = InputIndex("Start Line Curve");
            if (iCurve >= 0) DA.GetData(iCurve, ref inCurve);
            // Locals start at the registered defaults, and GetData leaves them unchanged when a
            // port is missing or empty.
            Double module = Antlion.Contract.Units.Norm(8000, 312);
            int moduleIdx = InputIndex("Module");
            if (moduleIdx >= 0) DA.GetData(moduleIdx, ref module);
            String endMode = "FILL_BOTH_ENDS";
            int endModeIdx = InputIndex("End Mode");
            if (endModeIdx >= 0) DA.GetData(endModeIdx, ref endMode);
            endMode = Antlion.Contract.PortValueLists.Canon(endMode);
            Boolean centerAxis = false;
            int centerAxisIdx = InputIndex("Center Axis");
            if (centerAxisIdx >= 0) DA.GetData(centerAxisIdx, ref centerAxis);
            Int32 arcDivision = 4;
            int arcDivisionIdx = InputIndex("Arc Division");
            if (arcDivisionIdx >= 0) DA.GetData(arcDivisionIdx, ref arcDivision);
            Double chamferModule = 0.0;
            int chamferModuleIdx = InputIndex("Chamfer Module");
            if (chamferModuleIdx >= 0) DA.GetData(chamferModuleIdx, ref chamferModule);
            Double guideLength = Antlion.Contract.Units.Norm(5000, 200);
            int guideLengthIdx = InputIndex("Guide Length");
            if (guideLengthIdx >= 0) DA.GetData(guideLengthIdx, ref guideLength);

            Axis axisOut = null;
            var points = new List<Point3d>();
            var planes = new List<Plane>();
            var lines = new List<Curve>();
            var warnings = new List<Warning>();
            Curve baseLine = null;
            bool computeOk = false;
            string exceptionSummary = "none";
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var result = Axis002Logic.RunAxis002(axisStart, inCurve,
                    module, endMode,
                    centerAxis, arcDivision, chamferModule, guideLength);
                axisOut = result.Item1;
                points = result.Item2;
                planes = result.Item3;
                lines = result.Item4;
                warnings = result.Item6;
                baseLine = result.Item7;
                computeOk = true;
                // When something was wired to Start Line but was not a StartLine, the text of
                // every AX011 warning is replaced so that it names the type actually received.
                // Warnings with other codes are left as they are.
                if (inStart != null && axisStart == null)
                    foreach (var w in warnings) if (w.code == "AX011") w.message = "Start Line received " + inStart.TypeName + " - wire the Start Line output of a Startline component.";
            }
            catch (Exception ex)
            {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            swTotal.Stop();
            double computeMs = swTotal.Elapsed.TotalMilliseconds;

            // Outputs are set only on success; Axis and Base Line are also skipped when the logic
            // returned null for them.
            if (computeOk)
            {
                if (axisOut != null) SetVal("Axis", new Grasshopper.Kernel.Types.GH_ObjectWrapper(axisOut));
                if (baseLine != null) SetVal("Base Line", baseLine);
                SetVals("Axis Points", points);
                SetVals("Axis Planes", planes);
                SetVals("Axis Lines", lines);
            }
            // Example: 12 points with 4 corner flags, 8 ORTHO and 4 RADIAL types on a closed line
            // read "12 corners=4 ortho=8 radial=4 closed=1".
            string output = computeOk
                ? points.Count
                  + " corners=" + (axisOut != null ? axisOut.is_corner.Count(c => c) : 0)
                  + " ortho=" + (axisOut != null ? axisOut.axis_type.Count(t => t == "ORTHO") : 0)
                  + " radial=" + (axisOut != null ? axisOut.axis_type.Count(t => t == "RADIAL") : 0)
                  + " closed=" + (axisOut != null && axisOut.is_closed ? 1 : 0)
                : "0";
            string surfaceInfo = computeOk
                ? Diag.SurfaceInfo(this, warnings)
                : "SKIP(exception)";
            SetVal("Debug", BuildInfra(contractCount)
                + " | pts=" + output
                + " | warnings=" + surfaceInfo
                + " | compute_ms=" + computeMs.ToString("F1")
                + " | exception=" + exceptionSummary);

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

            void SetVal(string nm, object v)
            {
                int idx = OutputIndex(nm);
                if (idx >= 0) DA.SetData(idx, Diag.PortValue(nm, v));
            }
        }

        private string BuildInfra(int contractCount)
        {
            // The first 8 hex digits of the logic assembly's module version id, which changes with
            // each compile.
            string logicMvid = typeof(Axis002Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            // The units check result leads the Debug line, ahead of the component id and the
            // assembly data.
            return Diag.CheckUnits(this)
                + " | [" + Diag.CompId(this) + " (ANTLION-AXIS-002)]"
                + " mode=static"
                + " | contract=" + contractCount
                + " | logic=Axis002Logic"
                + " | asm_mvid=" + logicMvid
                + " | vl_populate=" + _lastVlPopulate;
        }

        /// <summary>
        /// Any exception is caught and recorded in _lastVlPopulate, so a failed refresh can neither
        /// stop a solve nor stop the component being added to a document.
        /// </summary>
        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                int n = PopulateOne("End Mode", PortValueLists.AxisEndModes, scheduleExpire);
                _lastVlPopulate = "OK(changed=" + n + ")";
            }
            catch (Exception ex) { _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Finds the input port by name and refreshes its sources. Returns the number of value
        /// lists that were rewritten.
        /// </summary>
        private int PopulateOne(string portName, string[] options, bool scheduleExpire)
        {
            foreach (var param in Params.Input)
                if (param.Name == portName)
                    return PopulateOne(param, options, scheduleExpire);
            _lastVlPopulate = "FAIL: port not found " + portName;
            return 0;
        }

        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            // Only sources that are GH_ValueList objects are touched; any other kind of source is
            // skipped.
            foreach (var src in param.Sources)
            {
                var vl = src as Grasshopper.Kernel.Special.GH_ValueList;
                if (vl == null) continue;
                var current = new List<string>();
                foreach (var it in vl.ListItems) current.Add(it.Name);
                // The comparison is by item name and in order, so the same options in a different
                // order count as a change and are rewritten.
                if (current.SequenceEqual(options)) continue;
                vl.ListItems.Clear();
                foreach (var o in options)
                    vl.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(o, "\"" + o + "\""));
                changed++;
                // The scheduled callback runs 10 ms after the current solution. If the document is
                // null, no expire happens and the list only shows its new items on its next solve.
                if (scheduleExpire)
                {
                    var doc = OnPingDocument();
                    // The foreach variable is fresh on each iteration, so each scheduled callback
                    // expires its own list.
                    if (doc != null) doc.ScheduleSolution(10, d => vl.ExpireSolution(true));
                }
                else
                {
                    vl.ExpireSolution(true);
                }
            }
            return changed;
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-axis");
        /// <summary>
        /// This value identifies the component in saved Grasshopper files and must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e5f60718-4253-4647-890a-212223242526");
    }
}
