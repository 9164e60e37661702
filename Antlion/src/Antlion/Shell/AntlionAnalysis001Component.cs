/*
 * Reads stand sections and drawing settings, runs the sightline check in
 * Analysis001Logic.RunAnalysis001, and routes its results to outputs: per-tier reports, C-value
 * dimensions split into passing, failing, riser and barrier sets, passing and failing sightlines,
 * a text summary and a Debug line. Inputs and outputs are found by name rather than by position,
 * so a missing port falls back to its default or is skipped. Each solve first checks the licensing
 * gate, then wraps the data access with the panel intake, then re-syncs the C-Value Mode value
 * lists. If the logic throws, no result outputs are set, but a warning is raised and Debug is
 * still written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using Grasshopper.Kernel;
using SynoFen.Licensing;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Antlion.Shell
{
    /// <summary>
    /// Section analysis - sightline check over a bowl: C-value per row, pass/fail, sightlines and dimensions.
    /// </summary>
    [LicenseGated("antlion.core")]
    public class AntlionAnalysis001Component : AntlionComponent
    {
        /// <summary>
        /// Outcome of the last value-list sync, shown in Debug through BuildInfra; it reads "n/a"
        /// until the first sync runs.
        /// </summary>
        string _lastVlPopulate = "n/a";

        /// <summary>
        /// Passes name, nickname, wrapped description, category "Antlion" and subcategory "Bowl
        /// Analysis" to the base component.
        /// </summary>
        public AntlionAnalysis001Component()
            : base(
                "Section analysis",
                "Section analysis",
                Desc.Wrap("Checks the sightline over the row in front, row by row, and reports the C-value. Draws the sightlines and dimensions so you can see where the view fails."),
                "Antlion",
                "Bowl Analysis")
        {
        }

        /// <summary>
        /// Primary exposure places the component in the first group of its subcategory.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registration order sets the positional indexes used by pManager[n] below and by
        /// PopulateValueLists, which takes Params.Input[1] as C-Value Mode.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Sections", "SSD", "The sections to check, from Section or Section Plus. One branch per tier", GH_ParamAccess.list);
            // Optional, so the component still solves with nothing wired and the logic receives an
            // empty section list.
            pManager[0].Optional = true;
            pManager.AddTextParameter("C-Value Mode", "▾ C Val", "STANDARD aims straight at the focal point, VARIABLE_CORNER allows for the corners (default STANDARD)", GH_ParamAccess.item, "STANDARD");
            // Optional with no default: when nothing is given, minCValue stays null and the logic
            // judges each section by its own design value.
            pManager.AddNumberParameter("Minimum C-Value", "Min C", "Rows below this are reported POOR. Leave it empty to judge each section by the value it was designed for (" + "Table Section" + " min_c_value, " + "Auto Section" + " Minimum C-Values; " + Units.NormText(90,3.5) + " if the section has none). " + Units.NormText(60, 2.25) + " tolerable, " + Units.NormText(90, 3.5) + " good, " + Units.NormText(120, 4.75) + " excellent", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddBooleanParameter("Show Dimensions", "Show Dim", "Draw the dimension annotations. Off = faster solve when you only want numbers (default true)", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Text Offset", "Text Off", "How far the dimension lines sit from the geometry (default " + Units.NormText(100, 4) + ")", GH_ParamAccess.item, Units.Norm(100, 4));
            pManager.AddNumberParameter("Text Height", "Text H", "Dimension text height (default " + Units.NormText(50, 2) + ")", GH_ParamAccess.item, Units.Norm(50, 2));
            // Left unwired, dimensionStyle stays null and goes to the logic as null.
            pManager.AddGenericParameter("Dimension Style", "Dim Styl", "A Rhino dimension style to draw with. Leave unwired for the default", GH_ParamAccess.item);
            pManager[6].Optional = true;
            // Read by PanelIntake.Wrap through this exact name, so renaming the port breaks the
            // panel bundle.
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        /// <summary>
        /// Solve writes outputs by name through SetDataListPort and SetPort, so renaming an output
        /// here without changing those calls silently drops its data.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Analysis Reports", "Reports ⊞", "The full result per tier - C-value per row, pass/fail and the warnings behind them", GH_ParamAccess.list);
            pManager.AddGeometryParameter("OK Dimensions", "OK Dims", "C-value dimensions for rows that pass", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Poor Dimensions", "Poor Dim", "C-value dimensions for rows that fail - these are the rows to fix", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Riser Dimensions", "Riser Dm", "Riser height dimension on each step", GH_ParamAccess.list);
            pManager.AddCurveParameter("OK Sightlines", "OK Sight", "Sightlines for rows that pass, plus each tier's last row", GH_ParamAccess.list);
            pManager.AddCurveParameter("Poor Sightlines", "Poor Sgt", "Sightlines for rows that fail - look here first", GH_ParamAccess.list);
            pManager.AddGeometryParameter("Barrier Dimensions", "Barr Dim", "C-value dimension at the barrier top point", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Report", "Per-tier summary - rows, min and max C-value, pass rate", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        /// <summary>
        /// Re-sync the List-mode choices on load and when added to the canvas. Defensive: a pre-existing
        /// wired slider is left alone rather than replaced.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // Syncs with scheduleExpire false, so any changed list is expired at once instead of
            // through a scheduled solution.
            base.AddedToDocument(document);
            PopulateValueLists(false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Linear search by parameter Name, returning -1 when no input matches; every read
            // below checks for a non-negative index and otherwise keeps its default.
            int ResolveParamIndex(string nm)
            {
                for (int _i = 0; _i < Params.Input.Count; _i++)
                {
                    if (Params.Input[_i].Name == nm)
                        return _i;
                }
                return -1;
            }

            int ResolveOutputIndex(string nm)
            {
                for (int _i = 0; _i < Params.Output.Count; _i++)
                {
                    if (Params.Output[_i].Name == nm)
                        return _i;
                }
                return -1;
            }

            // Writes a list only when the named output exists; an unknown name does nothing.
            void SetDataListPort(string nm, IEnumerable v)
            {
                int _o = ResolveOutputIndex(nm);
                if (_o >= 0)
                    DA.SetDataList(_o, v);
            }

            // Passes the value through Diag.PortValue before setting the single-item output.
            void SetPort(string nm, object v)
            {
                int _o = ResolveOutputIndex(nm);
                if (_o >= 0)
                    DA.SetData(_o, Antlion.Shell.Diag.PortValue(nm, v));
            }

            // Returns before any output is written when the licensing gate blocks the component.
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // From here on every read goes through the accessor returned by the panel intake
            // rather than the original DA.
            DA = global::Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // True on every solve, not just the first: a wire or Panel change arrives as an input event,
            // NOT a solution-state change.
            PopulateValueLists(true);

            // Falls back to "Contract" when the assembly's simple name is null.
            string contractAsm = typeof(global::Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
            // Counts loaded assemblies sharing the contract assembly's simple name; a count above
            // one means more than one copy is loaded, and it goes into Debug.
            int referencedContractAssemblyCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            var sectionsIn = new List<Antlion.Contract.StandSection>();
            var sectionGoos = new List<IGH_Goo>();
            int sectionsIdx = ResolveParamIndex("Stand Sections");
            if (sectionsIdx >= 0 && DA.GetDataList(sectionsIdx, sectionGoos))
            {
                foreach (var g in sectionGoos)
                {
                    // An item that is not a StandSection, or a null item, adds null instead of
                    // being dropped, so the list keeps one entry per input and the logic receives
                    // the nulls.
                    sectionsIn.Add(g?.ScriptVariable() as Antlion.Contract.StandSection);
                }
            }
            // Number of inputs that did not resolve to a section, reported in Debug as
            // not_section.
            int notSectionCount = sectionsIn.Count(s => s == null);
            double? minCValue = null;
            {
            int minCIdx = ResolveParamIndex("Minimum C-Value");
            // minCValue is set only when TryGiven reports a value was given; otherwise it stays
            // null.
            if (minCIdx >= 0 && global::Antlion.Shell.Panel.PanelIntake.TryGiven(this, DA, minCIdx, global::Antlion.Shell.Panel.PanelIntake.LegacyMinC, out double mc)) minCValue = mc;
            }
            string cValueMode = "STANDARD";
            int modeIdx = ResolveParamIndex("C-Value Mode");
            if (modeIdx >= 0)
                DA.GetData(modeIdx, ref cValueMode);
            // Normalises the mode text to its canonical form before it reaches the logic.
            cValueMode = PortValueLists.Canon(cValueMode);
            bool showDimensions = true;
            int showDimIdx = ResolveParamIndex("Show Dimensions");
            if (showDimIdx >= 0)
                DA.GetData(showDimIdx, ref showDimensions);

            // Same default as the Text Offset registration; it is used only if the port cannot be
            // found.
            double textOffset = Units.Norm(100, 4);
            int textOffsetIdx = ResolveParamIndex("Text Offset");
            if (textOffsetIdx >= 0)
                DA.GetData(textOffsetIdx, ref textOffset);
            double textHeight = Units.Norm(50, 2);
            int textHeightIdx = ResolveParamIndex("Text Height");
            if (textHeightIdx >= 0)
                DA.GetData(textHeightIdx, ref textHeight);

            DimensionStyle dimensionStyle = null;
            IGH_Goo dimStyleGoo = null;
            int dimStyleIdx = ResolveParamIndex("Dimension Style");
            // A goo holding anything other than a DimensionStyle leaves dimensionStyle null.
            if (dimStyleIdx >= 0 && DA.GetData(dimStyleIdx, ref dimStyleGoo) && dimStyleGoo != null)
                dimensionStyle = dimStyleGoo.ScriptVariable() as DimensionStyle;

            var reports = new List<Antlion.Contract.AnalysisReport>();
            var okDimensions = new List<LinearDimension>();
            var poorDimensions = new List<LinearDimension>();
            var riserDimensions = new List<LinearDimension>();
            var barrierDimensions = new List<LinearDimension>();
            var okCurves = new List<Curve>();
            var poorCurves = new List<Curve>();
            var warnings = new List<Antlion.Contract.Warning>();
            // Section analysis: SSD -> C-value verdict + dims + report.
            {
            // Set to true only after every result field is assigned, so a throw part-way leaves it
            // false.
            bool computed = false;
            string exceptionSummary = "none";
            string method = "";
            var computeWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The result is a tuple with more than seven items; fields are taken by position,
                // so any reordering in the logic's return shifts outputs without a compile error.
                var result = Antlion.Logic.Analysis001Logic.RunAnalysis001(sectionsIn, minCValue, cValueMode, showDimensions, textOffset, textHeight, dimensionStyle);
                reports = result.Item1;
                okDimensions = result.Item2;
                poorDimensions = result.Item3;
                riserDimensions = result.Item4;
                okCurves = result.Item5;
                poorCurves = result.Item6;
                warnings = result.Item7;
                barrierDimensions = result.Rest.Item4;
                method = result.Rest.Item5;
                computed = true;
            }
            catch (Exception ex)
            {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                // The exception is caught and reported as a Warning so the Debug output below can
                // still be written.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Antlion.Shell.Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            computeWatch.Stop();
            double computeMs = computeWatch.Elapsed.TotalMilliseconds;
            string reportsInfo;
            string warningsInfo;
            // Result outputs are set only on success; after an exception they stay empty.
            if (computed)
            {
                // Reports are wrapped so Grasshopper passes the contract objects through
                // unchanged.
                SetDataListPort("Analysis Reports", Wrap(reports));
                SetDataListPort("OK Dimensions", okDimensions);
                SetDataListPort("Poor Dimensions", poorDimensions);
                SetDataListPort("Riser Dimensions", riserDimensions);
                SetDataListPort("OK Sightlines", okCurves);
                SetDataListPort("Poor Sightlines", poorCurves);
                SetDataListPort("Barrier Dimensions", barrierDimensions);
                // The summary receives minCValue, which may be null when no minimum was given.
                SetDataListPort("Report", Antlion.Logic.Analysis001Logic.BuildReport(reports, minCValue));
                // Sightlines are counted as one total: for example 4 passing plus 2 failing curves
                // give 6.
                reportsInfo = reports.Count.ToString() + " | " + Antlion.Logic.Analysis001Logic.CountsLine(reports, okDimensions.Count, poorDimensions.Count, riserDimensions.Count, barrierDimensions.Count, okCurves.Count + poorCurves.Count);
                // Summarises the logic's warnings for the Debug line through Diag.SurfaceInfo.
                warningsInfo = Antlion.Shell.Diag.SurfaceInfo(this, warnings);
            }
            else
            {
                reportsInfo = "0";
                warningsInfo = "SKIP(exception)";
            }
            // The method text is appended only when non-empty, and compute time uses one decimal,
            // so 12.345 ms prints as "12.3".
            SetPort("Debug", BuildInfra(referencedContractAssemblyCount) + " | reports=" + reportsInfo + " [inputs=" + sectionGoos.Count.ToString() + " not_section=" + notSectionCount.ToString() + "]" + (method.Length > 0 ? " | " + method : "") + " | warnings=" + warningsInfo + " | compute_ms=" + computeMs.ToString("F1") + " | exception=" + exceptionSummary);
            }
        }

        /// <summary>
        /// Wraps each item, nulls included, in its own GH_ObjectWrapper, keeping order and count.
        /// </summary>
        static List<GH_ObjectWrapper> Wrap(IEnumerable seq)
        {
            var result = new List<GH_ObjectWrapper>();
            foreach (var item in seq)
                result.Add(new GH_ObjectWrapper(item));
            return result;
        }

        string BuildInfra(int contractCount)
        {
            // Takes the first 8 of the 32 hex digits of the logic module's version id, which
            // identifies the exact build of the logic assembly that is loaded.
            string logicMvid = typeof(Antlion.Logic.Analysis001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return "[" + Antlion.Shell.Diag.CompId(this) + " (ANTLION-ANALYSIS-001)]" +
                   " mode=static" +
                   " | contract=" + contractCount.ToString() +
                   " | logic=Analysis001Logic" +
                   " | asm_mvid=" + logicMvid +
                   " | vl_populate=" + _lastVlPopulate;
        }

        /// <summary>Set every "C-Value Mode" list source to the canonical names; on change, defer a solution.</summary>
        void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                // Each canonical name is quoted to form its list expression, so STANDARD becomes
                // "\"STANDARD\"" and the list item evaluates to that text.
                var _changed = PopulateOne(Params.Input[1], Antlion.Contract.PortValueLists.AnalysisCValueModes, Antlion.Contract.PortValueLists.AnalysisCValueModes.Select((string o) => "\"" + o + "\"").ToArray(), scheduleExpire);
                _lastVlPopulate = "OK(changed=" + _changed.ToString() + ")";
            }
            catch (Exception _pEx)
            {
                // A failure is recorded for Debug instead of thrown, so loading or solving
                // continues.
                _lastVlPopulate = "FAIL: " + _pEx.GetType().Name + ": " + _pEx.Message;
            }
        }

        /// <summary>Set every VL source on one input param so its GUI List offers the canonical options; returns how many lists changed.</summary>
        int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
        {
            int changed = 0;
            // Only wired value lists are rebuilt; sliders, panels and other sources are skipped.
            foreach (var src in param.Sources)
            {
                if (!(src is GH_ValueList lst)) continue;
                // Compares only item names, in order; expressions are not checked, so a list with
                // matching names but different expressions is left as it is.
                bool same = lst.ListItems.Select(it => it.Name).SequenceEqual(names);
                if (same) continue;
                // Rebuilds the list from scratch, indexing exprs by the position in names, so both
                // arrays need the same length.
                lst.ListItems.Clear();
                for (int _li = 0; _li < names.Length; _li++) lst.ListItems.Add(new GH_ValueListItem(names[_li], exprs[_li]));
                changed++;
                // Grasshopper does not allow expiring another object during a running solution, so
                // during a solve the list is expired in a solution scheduled 10 ms later.
                if (scheduleExpire)
                {
                    var doc = OnPingDocument();
                    // When the component has no document, nothing is scheduled and the list is not
                    // expired.
                    doc?.ScheduleSolution(10, d => { lst.ExpireSolution(true); });
                }
                else lst.ExpireSolution(true);
            }
            // Number of lists rebuilt; zero when every wired list already matched.
            return changed;
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-analysis-section-analysis");

        /// <summary>
        /// Saved definitions find this component by this fixed GUID, so changing it breaks existing
        /// files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0718293a-6475-4869-ab1c-25262728293a");
    }
}
