/*
 * Grasshopper component that lays out stand sections on sheets. It reads the section bundle,
 * origin, sheet setup, axis filter and text settings, hands them all to
 * Analysis006Logic.RunAnalysis006, and writes the returned curve lists, annotations and text to
 * the outputs. Inputs and outputs are looked up by their registered names at solve time, so
 * renaming a port without updating those strings makes reads fall back to local defaults and makes
 * writes skip silently. Around the compute it keeps any Label Mode value lists in step with
 * PortValueLists, unhides the Labels preview once after the component is added, and assembles a
 * Debug line with timings and assembly diagnostics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell
{
    [SynoFen.Licensing.LicenseGated("antlion.core")]
    public class AntlionAnalysis006Component : AntlionComponent
    {
        /// <summary>
        /// Name and nickname are the same string; the description states the layout rules the logic
        /// class is expected to keep: one shared scale and the same placement on every sheet.
        /// </summary>
        public AntlionAnalysis006Component()
            : base("C-value Section Check",
                "C-value Section Check",
                Desc.Wrap(
                    "Lays every axis section out on its own sheet so you can flip " +
                    "through them. One scale for the whole set, chosen so the " +
                    "largest section fits, and every section sits at the same " +
                    "place on its sheet."),
                "Antlion", "Bowl Analysis")
        {
        }

        /// <summary>
        /// Secondary exposure places the component in the lower group of its ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are registered in a fixed order, and the Optional flags below address them by
            // that index (2 is Sheet Data, 3 is Axis Filter, 7 is Panel Values), so inserting a
            // port here shifts which input each flag lands on.
            pManager.AddGenericParameter(
                "C-value Section Data", "CSD",
                "The section bundle from C-value Tread. One wire is all this " +
                "component needs",
                GH_ParamAccess.item);
            // Origin is not flagged optional but carries a default of the world origin, so an
            // unwired Origin still yields a point.
            pManager.AddPointParameter(
                "Origin", "Origin",
                "Bottom-left corner of the first sheet. Give each sheet " +
                "component its own",
                GH_ParamAccess.item, Point3d.Origin);
            pManager.AddGenericParameter(
                "Sheet Data", "SHD",
                "Paper size, columns, scale rounding, margins and text style from Sheet Setup",
                GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter(
                "Axis Filter", "Filter",
                Desc.Wrap("Draw only these axis numbers - as many as you need. A sheet is named " +
                    "after the two axes it sits between, so sheet A8-9 is picked " +
                    "by typing 8 (the number it starts at); stands facing several " +
                    "ways get S1, S2 and so on in front, and 8 picks A8-9 on each. " +
                    "Clear it to lay out the whole set"),
                GH_ParamAccess.list);
            pManager[3].Optional = true;
            // The registered default and the local fallback in SolveInstance both come from
            // Units.Norm with the same arguments, so the two agree.
            pManager.AddNumberParameter(
                "Text Offset", "Text Off", "How far the dimension lines sit from the geometry (default " + Antlion.Contract.Units.NormText(100.0, 4.0) + ")",
                GH_ParamAccess.item, Antlion.Contract.Units.Norm(100.0, 4.0));
            pManager.AddNumberParameter(
                "Text Height", "Text H", "Text height as drawn - the sheet scale is never applied to it (default " + Antlion.Contract.Units.NormText(50.0, 2.0) + ")",
                GH_ParamAccess.item, Antlion.Contract.Units.Norm(50.0, 2.0));
            pManager.AddTextParameter(
                "Label Mode", "▾ Label", "C_ONLY, C_AND_TR adds tread and riser, NONE draws none (default C_ONLY)",
                GH_ParamAccess.item, "C_ONLY");
            pManager.AddGenericParameter(
                "Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are written by name through SetList and SetV, so their order here matters
            // only for display.
            pManager.AddCurveParameter(
                "Sheets", "Sheets", "One sheet rectangle per axis, sized so the drawing inside stays full size", GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Tread Curves", "Treads", "The stand where the tread is really built, one closed curve per run. Draw solid", GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Tread Hidden Curves", "Trd Hidn", "The stand where nothing is built - what a vomitory took out. Draw dashed", GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Sight Lines", "Sight", "Eye to focal point, one per row that has a spectator. Draw solid", GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Hidden Sight Lines", "Sght Hdn", "Sightlines for rows the cut does not pass through. Draw dashed", GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Field Curves", "Field Cv", "The drawing datums - field line at focal height, focal point circle and cross", GH_ParamAccess.list);
            pManager.AddGeometryParameter(
                "Labels", "Labels", "C-value and tread dimensions plus the sheet title, as real Rhino annotations", GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Sheet Labels", "Sh Label", "The axis label on each sheet, parallel to Sheets", GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Report", "Report", "Sheet format, scale, and how the largest section fits the usable area", GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
            pManager.AddCurveParameter(
                "Part Curves", "Parts",
                Desc.Wrap("Railings and vomitories where the cut really passes through them, " +
                          "one curve per piece. Draw solid - these are real sections, not datums"),
                GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Part Hidden Curves", "Part Hidn",
                Desc.Wrap("The same parts where the cut misses them. Draw dashed"),
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs when the component is placed or loaded. Value lists are filled and expired
        /// immediately because no solution is running yet. The preview flag is raised so the next
        /// SolveInstance runs the Labels check once.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            PopulateValueLists(scheduleExpire: false);
            _needPreviewCheck = true;
        }

        /// <summary>
        /// Diagnostic state strings surfaced through BuildInfra in the Debug output; they stay
        /// "n/a" until the first populate or preview check has run.
        /// </summary>
        private string _lastVlPopulate = "n/a";
        private string _previewState = "n/a";
        private bool _needPreviewCheck = true;

        /// <summary>
        /// Finds the Labels output by name and, if its preview is switched off, switches it back
        /// on, recording the result in _previewState. Any exception is caught and stored as text
        /// rather than allowed to break the solve.
        /// </summary>
        private void CheckLabelsPreview()
        {
            try
            {
                string comp = this.Hidden ? "comp:hidden" : "comp:shown";
                int labelsIdx = -1;
                for (int i = 0; i < this.Params.Output.Count; i++)
                    if (this.Params.Output[i].Name == "Labels") { labelsIdx = i; break; }
                if (labelsIdx < 0)
                {
                    _previewState = comp + " labels:port_not_found";
                    return;
                }
                // An output that does not implement IGH_PreviewObject cannot be shown or hidden,
                // so that case is only recorded.
                if (!(this.Params.Output[labelsIdx] is IGH_PreviewObject po))
                {
                    _previewState = comp + " labels:not_previewable";
                    return;
                }
                if (po.Hidden)
                {
                    po.Hidden = false;
                    _previewState = comp + " labels:hidden->shown(repaired)";
                }
                else
                {
                    _previewState = comp + " labels:shown";
                }
            }
            catch (Exception ex)
            {
                _previewState = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When the license gate reports the component as blocked, the solve returns before
            // touching any output.
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // The data access is wrapped before any input is read, so every read below goes
            // through the panel bundle wiring.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // Called on every solve; PopulateOne leaves lists whose items already match untouched,
            // so this does not keep expiring them.
            PopulateValueLists(scheduleExpire: true);
            if (_needPreviewCheck) { _needPreviewCheck = false; CheckLabelsPreview(); }

            // Counts loaded assemblies that share the contract assembly's name. The count is
            // reported in Debug, where a value above one shows the same assembly name loaded more
            // than once.
            string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // Idx and OutIdx return -1 for an unknown name. SetList and SetV then skip the write,
            // so a mistyped output name produces no error and simply leaves the port empty.
            int Idx(string nm)
            {
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == nm) return i;
                return -1;
            }
            int OutIdx(string nm)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == nm) return i;
                return -1;
            }
            void SetList(string nm, IEnumerable v)
            {
                int i = OutIdx(nm);
                if (i >= 0) DA.SetDataList(i, v);
            }
            void SetV(string nm, object v)
            {
                int i = OutIdx(nm);
                if (i >= 0) DA.SetData(i, Diag.PortValue(nm, v));
            }

            object sectionDataObj = null;
            {
                int i = Idx("C-value Section Data");
                if (i >= 0) DA.GetData(i, ref sectionDataObj);
            }
            // The bundle may arrive inside a GH_ObjectWrapper. A value of any other type becomes
            // null through the `as` cast and is still passed on to the logic.
            var sectionData = Unwrap(sectionDataObj) as CmapSectionData;

            double offset = Antlion.Contract.Units.Norm(100.0, 4.0);
            { int i = Idx("Text Offset"); if (i >= 0) DA.GetData(i, ref offset); }
            double textHeight = Antlion.Contract.Units.Norm(50.0, 2.0);
            { int i = Idx("Text Height"); if (i >= 0) DA.GetData(i, ref textHeight); }
            string labelMode = "C_ONLY";
            { int i = Idx("Label Mode"); if (i >= 0) DA.GetData(i, ref labelMode); }
            // Label Mode is passed through PortValueLists.Canon before use, so the logic receives
            // the canonical spelling of whatever was typed or picked.
            labelMode = PortValueLists.Canon(labelMode);

            // Left empty when nothing is wired, which the input description defines as laying out
            // the whole set.
            var filter = new List<int>();
            { int i = Idx("Axis Filter"); if (i >= 0) DA.GetDataList(i, filter); }

            var origin = Point3d.Origin;
            { int i = Idx("Origin"); if (i >= 0) DA.GetData(i, ref origin); }
            // An invalid point, for example one with NaN coordinates, is replaced by the world
            // origin with a warning rather than aborting the layout.
            if (!origin.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    Diag.Wrap("Origin is not a valid point - the sheets start at the world origin instead."));
                origin = Point3d.Origin;
            }

            // Fallback setup used when Sheet Data is unwired or holds something other than a
            // SheetSetup; only columns is set here, and every other field keeps the SheetSetup
            // default.
            var setup = new SheetSetup { columns = 6 };
            int setupIdx = Idx("Sheet Data");
            IGH_Goo setupObj = null;
            if (setupIdx >= 0 && DA.GetData(setupIdx, ref setupObj) && setupObj != null)
            {
                // A wrong type on the Sheet Data wire is ignored without a message and the
                // fallback stays in effect.
                if (setupObj.ScriptVariable() is SheetSetup s) setup = s;
            }
            string size = setup.size;
            int columns = setup.columns;
            int scaleStep = setup.scale_step;
            double margin = setup.margin;
            double gap = setup.gap;
            DimensionStyle dimStyle = setup.dim_style;

            var curveOut = new List<Curve>();
            var treadCurves = new List<Curve>();
            var treadHiddenCurves = new List<Curve>();
            var sightCurves = new List<Curve>();
            var sightHiddenCurves = new List<Curve>();
            var fieldCurves = new List<Curve>();
            var partCurves = new List<Curve>();
            var partHiddenCurves = new List<Curve>();
            var labels = new List<GeometryBase>();
            var sheetLabels = new List<string>();
            var reportOut = new List<string>();
            var warningList = new List<Warning>();
            string status = "";
            bool ran = false;
            string exc = "none";
            string perfVal = "perf_ms: n/a";
            var swAll = System.Diagnostics.Stopwatch.StartNew();
            // The logic returns all thirteen results as one tuple plus timing text through
            // perfVal. If it throws, every list stays empty, ran stays false, and the error is
            // reported as a runtime message.
            try
            {
                (curveOut, treadCurves, treadHiddenCurves, sightCurves, sightHiddenCurves, fieldCurves, partCurves, partHiddenCurves, labels, sheetLabels, reportOut, warningList, status) =
                    Analysis006Logic.RunAnalysis006(
                        sectionData, origin, size, columns, scaleStep, margin, gap, textHeight, offset, labelMode, dimStyle, filter,
                        out perfVal);
                ran = true;
            }
            catch (Exception ex)
            {
                exc = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    Diag.Wrap("Compute exception: " + exc));
            }
            swAll.Stop();
            double elAll = swAll.Elapsed.TotalMilliseconds;

            long wrapStart = System.Diagnostics.Stopwatch.GetTimestamp();
            string wrapVal = "";
            string warnings;
            // Only a completed run writes the geometry and text outputs. After an exception those
            // ports get no data and just Debug is written.
            if (ran)
            {
                var swCurves = System.Diagnostics.Stopwatch.StartNew();
                SetList("Sheets", curveOut);
                SetList("Tread Curves", treadCurves);
                SetList("Tread Hidden Curves", treadHiddenCurves);
                SetList("Sight Lines", sightCurves);
                SetList("Hidden Sight Lines", sightHiddenCurves);
                SetList("Field Curves", fieldCurves);
                SetList("Part Curves", partCurves);
                SetList("Part Hidden Curves", partHiddenCurves);
                swCurves.Stop();

                // Wrap concrete geometry into GH parameters.
                var swLabels = System.Diagnostics.Stopwatch.StartNew();
                // Annotations are wrapped by hand: dimensions and text entities get their
                // dedicated goo types, and anything else goes through GH_Convert.ToGoo. A geometry
                // that ToGoo cannot convert is dropped and counted nowhere. The dimension check
                // must stay ahead of the generic conversion so dimensions keep their specific
                // wrapper.
                var goos = new List<IGH_Goo>(labels.Count);
                int nDim = 0, nText = 0, nOther = 0;
                foreach (GeometryBase g in labels)
                {
                    if (g is LinearDimension ld) { goos.Add(new GH_LinearDimension(ld)); nDim++; }
                    else if (g is TextEntity te) { goos.Add(new GH_TextEntity(te)); nText++; }
                    else if (GH_Convert.ToGoo(g) is IGH_Goo goo) { goos.Add(goo); nOther++; }
                }
                SetList("Labels", goos);
                swLabels.Stop();
                // This stopwatch covers both the Sheet Labels and Report writes, reported together
                // as "text".
                var swSheetLabels = System.Diagnostics.Stopwatch.StartNew();
                SetList("Sheet Labels", sheetLabels);

                SetList("Report", reportOut);
                swSheetLabels.Stop();
                // Converts stopwatch ticks to milliseconds. With a frequency of 10,000,000 ticks
                // per second each tick is 0.0001 ms, so 50,000 ticks format as "5".
                double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                wrapVal = " [wrap: curves=" + ((swCurves.ElapsedTicks) * msPerTick).ToString("F0") +
                          " labels=" + ((swLabels.ElapsedTicks) * msPerTick).ToString("F0") +
                          "(dim=" + nDim + " text=" + nText + " other=" + nOther + ")" +
                          " text=" + ((swSheetLabels.ElapsedTicks) * msPerTick).ToString("F0") + "]";
                // Warnings from the logic are passed through Diag.SurfaceInfo, and its return
                // value is kept for the Debug line.
                warnings = Diag.SurfaceInfo(this, warningList);
            }
            else
            {
                status = "FAILED (exception)";
                warnings = "SKIP(exception)";
            }
            // The wrap time runs from wrapStart to here, so it includes output writing, goo
            // wrapping and the warning surfacing, but not the Debug write itself.
            perfVal = perfVal + " wrap=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - wrapStart)
                * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0") + wrapVal;
            // Debug is written whether or not the compute succeeded, so the exception text and
            // timings are still available after a failure.
            SetV("Debug", BuildInfra(contractCount) + " | " + status +
                          " | warnings=" + warnings +
                          " | compute_ms=" + elAll.ToString("F1") +
                          " | " + perfVal + " | exception=" + exc);
        }

        /// <summary>
        /// Returns the wrapped value for a GH_ObjectWrapper and anything else unchanged, including
        /// null.
        /// </summary>
        private static object Unwrap(object o) =>
            o is GH_ObjectWrapper w ? w.Value : o;

        /// <summary>
        /// Builds the fixed diagnostic prefix of the Debug output. The "N" format prints the module
        /// version id as 32 hex digits without hyphens, and the first 8 of them identify which
        /// build of the logic assembly is loaded.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            string mvid = typeof(Analysis006Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return "[" + Diag.CompId(this) + " (ANTLION-CMAP-SECTION)] " +
                   "mode=static | contract=" + contractCount +
                   " | logic=" + nameof(Analysis006Logic) + " | asm_mvid=" + mvid +
                   " | vl_populate=" + _lastVlPopulate +
                   " | preview=" + _previewState;
        }

        // ValueList options come from PortValueLists.
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Looks for the Label Mode input by name; if it is absent nothing is populated and
            // changed is reported as 0. Failures are stored in _lastVlPopulate instead of being
            // thrown.
            try
            {
                int lmIdx = -1;
                for (int i = 0; i < this.Params.Input.Count; i++)
                    if (this.Params.Input[i].Name == "Label Mode") { lmIdx = i; break; }
                int changed = lmIdx >= 0
                    ? PopulateOne(this.Params.Input[lmIdx], PortValueLists.CmapLabelModes, scheduleExpire)
                    : 0;
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception ex)
            {
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// For each source of the given input that is a GH_ValueList, compares its item names in
        /// order with the options. Only lists that differ are rebuilt. Returns how many lists were
        /// rewritten; sources of any other kind are skipped.
        /// </summary>
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            foreach (IGH_Param source in param.Sources)
            {
                if (!(source is GH_ValueList vl)) continue;
                bool same = vl.ListItems
                    .Select(it => it.Name)
                    .SequenceEqual(options);
                // Skipping matching lists is what keeps repeated calls from SolveInstance from
                // expiring the value list on every solve.
                if (same) continue;
                vl.ListItems.Clear();
                // Each item's value is the option wrapped in double quotes, so the list feeds the
                // option as a text value.
                foreach (var option in options)
                    vl.ListItems.Add(new GH_ValueListItem(option, "\"" + option + "\""));
                changed++;
                // Inside a running solution the expire is deferred through ScheduleSolution with a
                // 10 ms delay instead of being done immediately, as it is when called from
                // AddedToDocument.
                if (scheduleExpire)
                {
                    OnPingDocument()?.ScheduleSolution(10, _ => vl.ExpireSolution(true));
                }
                else
                    vl.ExpireSolution(true);
            }
            return changed;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-analysis-c-value-section-check");

        /// <summary>
        /// Grasshopper uses this id to match saved components to their class when a document loads,
        /// so it has to stay the same.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("b4e7d290-5c31-4a86-9f02-6d1e8a3c7b45");
    }
}
