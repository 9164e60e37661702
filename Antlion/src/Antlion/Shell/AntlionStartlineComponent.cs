/*
 * Wraps a start-line calculation as a Grasshopper component. It reads field info or a fallback
 * outline, two offsets and corner settings, passes them to StartlineLogic.RunStartline001, and
 * writes the resulting object, curve, arc centres and radii to outputs. Ports are looked up by
 * name rather than position, so a missing port is skipped instead of throwing. A value list wired
 * into Corner Mode is rewritten with the allowed modes when the component joins a document and
 * again on each solve. Every solve ends with a one-line Debug string that combines build info,
 * result summaries, timing and any caught exception.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point2d;
using Vector = Rhino.Geometry.Vector2d;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;

namespace Antlion.Shell
{
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionStartlineComponent : AntlionComponent
    {
        /// <summary>
        /// One logic instance per component, reused across every solve.
        /// </summary>
        private readonly StartlineLogic _logic = new StartlineLogic();
        /// <summary>
        /// Status text from the latest value-list refresh; it stays "n/a" until PopulateValueLists
        /// runs, and BuildInfra reports it as vl_populate.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        public AntlionStartlineComponent()
            : base("\u200A\u200A\u200A\u200AStartline Rect",
                   "Startline Rect",
                   Desc.Wrap("Start line for the front row, offset outward from the field edge by a long-side and a short-side distance. Optional rounded or chamfered corners."),
                   "Antlion", "Bowl")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field", "The field, straight from Field - gives the outline and its rotation", GH_ParamAccess.item);
            // The indexes 0, 1 and 6 depend on registration order, so inserting an input above one
            // of them shifts which port is marked optional.
            pManager[0].Optional = true;
            pManager.AddCurveParameter("Source Outline", "Source", "Offset from this curve instead. Used only when Field Info is not wired", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddTextParameter("Corner Mode", "▾ Corner", "How the four corners are treated: square, arc or straight cut (default NONE)", GH_ParamAccess.item, "NONE");
            pManager.AddNumberParameter("Offset Long", "Off Long", $"Gap from the long sides of the field to the front row (default {Units.NormText(5000, 192)})", GH_ParamAccess.item, StartlineConstants.DefaultOffsetLong);
            pManager.AddNumberParameter("Offset Short", "Off Short", $"Gap from the short (goal) ends of the field to the front row (default {Units.NormText(5000, 192)})", GH_ParamAccess.item, StartlineConstants.DefaultOffsetShort);
            pManager.AddNumberParameter("Corner Size", "Corner S", $"Corner arc radius, or chamfer cut-back. Ignored when Corner Mode is NONE (default {Units.NormText(2000, 78)})", GH_ParamAccess.item, StartlineConstants.DefaultCornerSize);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Start Line", "Start", "The start line as one object - curve plus its arc data. Wire into Axis", GH_ParamAccess.item);
            pManager.AddCurveParameter("Start Line Curve", "Curve", "The start line itself, a closed curve in plan", GH_ParamAccess.item);
            pManager.AddPointParameter("Arc Centers", "Centers", "Center point of each rounded corner (empty unless Corner Mode is ROUND)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Arc Radii", "Radii", "Radius of each corner arc, matching Arc Centers", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Outside a solve, a value list that needs rewriting is expired immediately instead of
            // through a scheduled solution.
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // The wrap happens before any reads, so every later GetData through DA sees panel
            // values for inputs left blank.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");           // Input Panel bundle -> blank inputs
            // During a solve, list expiry is deferred through ScheduleSolution instead of expiring
            // another object inside the running solution.
            PopulateValueLists(scheduleExpire: true);
            // Counts loaded assemblies whose simple name matches the contract assembly; in Debug,
            // a count above 1 shows several copies loaded side by side.
            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // These name lookups return -1 for a missing port, and callers then keep their default
            // or skip the output.
            int InputIndex(string nm)
            {
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == nm) return i;
                return -1;
            }
            int OutputIndex(string nm)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == nm) return i;
                return -1;
            }
            void SetDataList(string nm, System.Collections.IEnumerable v)
            {
                int i = OutputIndex(nm);
                if (i >= 0) DA.SetDataList(i, v);
            }
            void SetData(string nm, object v)
            {
                int i = OutputIndex(nm);
                // Single-item outputs go through Diag.PortValue with the port name, but the list
                // outputs in SetDataList do not.
                if (i >= 0) DA.SetData(i, Diag.PortValue(nm, v));
            }

            Antlion.Contract.FieldInfo fieldInfo = null;
            IGH_Goo fieldGoo = null;
            { int s=InputIndex("Field Info");
              // The goo is unwrapped and cast. Anything that isn't a FieldInfo leaves fieldInfo
              // null while fieldGoo keeps the original, which lets the warning rewrite below tell
              // a wrong type apart from no input.
              if (s>=0 && DA.GetData(s,ref fieldGoo) && fieldGoo!=null) { fieldInfo = fieldGoo.ScriptVariable() as Antlion.Contract.FieldInfo; } }
            Curve sourceOutline = null;
            { int s=InputIndex("Source Outline"); if (s>=0) DA.GetData(s,ref sourceOutline); }
            // Each variable starts at its default, so an unwired or failed GetData leaves that
            // default in place.
            double offsetLong = StartlineConstants.DefaultOffsetLong;
            { int s=InputIndex("Offset Long"); if (s>=0) DA.GetData(s,ref offsetLong); }
            double offsetShort = StartlineConstants.DefaultOffsetShort;
            { int s=InputIndex("Offset Short"); if (s>=0) DA.GetData(s,ref offsetShort); }
            string cornerMode = "NONE";
            { int s=InputIndex("Corner Mode"); if (s>=0) DA.GetData(s,ref cornerMode); }
            double cornerSize = StartlineConstants.DefaultCornerSize;
            { int s=InputIndex("Corner Size"); if (s>=0) DA.GetData(s,ref cornerSize); }

            // These diagnostics start out describing the failure case, so they still read
            // correctly in Debug if the logic throws.
            string exceptionSummary = "none";
            string curveInfo = "FAIL(null)";
            string arcsInfo = "0";
            string surfInfo = "SKIP(exception)";
            var computeTimer = Stopwatch.StartNew();
            try
            {
                // The tuple carries: Item1 the start-line object, Item2 the curve, Item3 the arc
                // centres, Item4 the radii, Item5 the warnings.
                var rs = _logic.RunStartline001(fieldInfo, sourceOutline, offsetLong, offsetShort, cornerMode, cornerSize);
                // If something was wired into Field Info but didn't cast, each SL001 warning's
                // message is replaced with one naming the received type.
                if (fieldGoo is not null && fieldInfo is null)
                    foreach (var w in rs.Item5)
                    {
                        if (w.code != "SL001") continue;
                        w.message = $"Field Info received {fieldGoo.TypeName}" +
                                    " - wire the Field Info output of Field (or a Source Outline).";
                    }

                // A null object or curve is simply not set, which leaves that output empty; the
                // two lists are set every time.
                if (rs.Item1 != null) SetData("Start Line", new GH_ObjectWrapper(rs.Item1));
                if (rs.Item2 != null) SetData("Start Line Curve", rs.Item2);
                SetDataList("Arc Centers", rs.Item3);
                SetDataList("Arc Radii", rs.Item4);

                // These summaries are filled only after the outputs are set, so an exception
                // earlier in the block leaves the failure defaults.
                curveInfo = rs.Item2 is not null ? $"OK(span={rs.Item2.SpanCount})" : "FAIL(null)";
                arcsInfo  = rs.Item3.Count.ToString();
                surfInfo  = Diag.SurfaceInfo(this, rs.Item5);
            }
            catch (Exception ex)
            {
                // Exceptions become a runtime error and are recorded for Debug rather than
                // rethrown, so the Debug output below is still written.
                exceptionSummary = $"{ex.GetType().Name}: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap(
                    $"Compute exception: {exceptionSummary}"));
            }

            computeTimer.Stop();
            double computeMs = computeTimer.Elapsed.TotalMilliseconds;

            // This runs after the try/catch, so Debug is written on both success and failure.
            SetData("Debug", BuildInfra(contractCount) +
                " | curve=" + curveInfo + " | arcs=" + arcsInfo + " | warnings=" + surfInfo +
                " | compute_ms=" + computeMs.ToString("F1") + " | exception=" + exceptionSummary);
        }

        private string BuildInfra(int contractCount)
        {
            // asm_mvid is the first 8 hex digits of the logic assembly's module version id,
            // formatted "N" (32 digits, no hyphens). The id changes with each build, so it
            // identifies which build is loaded.
            return "[" + Diag.CompId(this) + " (ANTLION-STARTLINE)] mode=static | contract=" + contractCount +
                   " | logic=" + nameof(StartlineLogic) +
                   " | asm_mvid=" + typeof(StartlineLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8) +
                   " | vl_populate=" + _lastVlPopulate;
        }

        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                // Only Corner Mode is backed by a value list; changed counts how many lists were
                // rewritten.
                int changed = 0;
                changed += PopulateOne("Corner Mode", StartlineConstants.CornerModes, scheduleExpire);
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception ex)
            {
                // A failure is recorded rather than thrown, so AddedToDocument and SolveInstance
                // carry on.
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private int PopulateOne(string portName, string[] options, bool scheduleExpire)
        {
            foreach (var param in Params.Input)
                if (param.Name == portName) return PopulateOne(param, options, scheduleExpire);
            // If no input has this name, a FAIL status is recorded and 0 is returned.
            _lastVlPopulate = "FAIL: port not found " + portName;
            return 0;
        }

        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            // Only sources that are GH_ValueList objects are touched; any other wire into Corner
            // Mode is left as it is.
            foreach (var src in param.Sources)
            {
                if (!(src is GH_ValueList vl)) continue;
                // The comparison is on item names in order, so a list holding the same modes in
                // another order also counts as different and is rebuilt. A list that already
                // matches is not expired, so repeated solves don't trigger more solutions.
                bool match = vl.ListItems.Select(it => it.Name).SequenceEqual(options);
                if (!match)
                {
                    vl.ListItems.Clear();
                    foreach (var opt in options)
                        vl.ListItems.Add(new GH_ValueListItem(opt, "\"" + opt + "\""));
                    changed++;
                    if (scheduleExpire)
                    {
                        var doc = OnPingDocument();
                        // With no owning document, doc is null and no expiry is scheduled.
                        doc?.ScheduleSolution(10, d => vl.ExpireSolution(true));
                    }
                    else vl.ExpireSolution(true);
                }
            }
            return changed;
        }

        protected override System.Drawing.Bitmap Icon
            => IconLoader.Load("bowl-startline-rect");
        /// <summary>
        /// The GUID identifies this component type in saved definitions; changing it stops existing
        /// files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b4e7c9a2-1d3f-4a86-9c05-7e2f8b1a6d40");
    }
}
