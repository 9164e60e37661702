/*
 * Reads tier sections and an axis, forwards both unchanged to the first two outputs, and hands the
 * unwrapped values to Stand2d002Logic.RunStand2d002, which returns the plan stand, its tread
 * rings, info lines, warnings and a timing line. The pass-through is written before the compute,
 * so sections and axis still flow downstream when the logic throws. Results are written only when
 * the call returns, and the debug line at index 4 is written on success and failure alike.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Antlion.Logic;
using Antlion.Contract;
using Rhino.Geometry;

using SynoFen.Licensing;

namespace Antlion.Shell
{
    /// <summary>
    /// Grasshopper component that lays tier sections out as tread rings in plan, passing sections
    /// and axis through unchanged.
    /// </summary>
    [LicenseGated("antlion.core")]
    public class AntlionStand2d002Component : AntlionComponent
    {
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-stand-2d");

        /// <summary>
        /// Sits in the tertiary group, while Stand 3D and Assemble Bowl sit in the quarternary
        /// group.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;


        /// <summary>
        /// Three U+200A hair spaces lead the display name; the nickname has none.
        /// </summary>
        public AntlionStand2d002Component()
          : base("\u200A\u200A\u200AStand 2D", "Stand 2D",
              Contract.Desc.Wrap("Sweeps each tier section around the axis planes and flattens it into tread rings in plan. Everything downstream — seats, vomitories, cuts — works on these rings."), "Antlion", "Bowl")
        {
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it breaks existing
        /// definitions that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d4e5f607-3142-4536-8809-202122232425");

        /// <summary>
        /// Never reassigned here, so it always reports its initial value.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        /// <summary>
        /// Both inputs are optional, so the component still solves and writes its debug line with
        /// nothing wired.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Sections", "SSD", "The sections to lay out, from Section or Section Plus. One branch per tier", GH_ParamAccess.list); pManager[0].Optional = true;
            pManager.AddGenericParameter("Axis", "Axis", "The axis system - supplies the placement planes and whether the ring closes", GH_ParamAccess.item); pManager[1].Optional = true;
        }

        /// <summary>
        /// SolveInstance writes these outputs by fixed index 0 to 4, so their registration order
        /// must not change.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Sections", "SSD", "Pass-through of the sections, unchanged. Wire straight on to Vomitory", GH_ParamAccess.list);
            pManager.AddGenericParameter("Axis", "Axis", "Pass-through of the axis, unchanged. Wire straight on to Vomitory", GH_ParamAccess.item);
            pManager.AddGenericParameter("Stand 2D", "Stand 2D", "The 2D bowl as one object - every tier's tread rings in plan", GH_ParamAccess.item);
            pManager.AddCurveParameter("Tread Rings", "Rings", "The tread rings themselves, all tiers in one flat list. For preview", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A blocked solve returns before any output is set, so not even the debug line is
            // written.
            if (GhGate.Blocked(this)) return;

            string contractAsm = typeof(Contract.Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            var sections = new List<StandSection>();
            var sectionGoos = new List<IGH_Goo>();
            // Non-section items are dropped, so later tiers are renumbered; the warning below
            // counts them.
            if (DA.GetDataList(0, sectionGoos)) foreach (var g in sectionGoos) { var section = g?.ScriptVariable() as StandSection; if (section != null) sections.Add(section); }
            // Null items count as skipped too; for example, 5 items of which one is a curve gives
            // 4 sections and a skip count of 1.
            int skippedStand = sectionGoos.Count - sections.Count;
            if (skippedStand > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                    $"{skippedStand} of {sectionGoos.Count} items on Stand Sections are not tier sections and were ignored" +
                    $" - the remaining tiers are renumbered, so per-tier lists downstream ({"Vomitory"}, {"Seat"}) pair with the wrong tier." +
                    $" Wire Stand Sections from a Section component or {"Section Plus"}."));

            Axis axis = null;
            IGH_Goo axisGoo = null;
            // When nothing is wired, or the item is not an Axis, the logic receives a null axis.
            if (DA.GetData(1, ref axisGoo) && axisGoo != null)
                axis = axisGoo.ScriptVariable() as Axis;

            // Pass-through: stand chain is axis-passing -
            // downstream Vomitory / Seat need the same axis to read placement planes.
            DA.SetDataList(0, sectionGoos);
            // The axis is forwarded even when it does not unwrap to an Axis.
            if (axisGoo != null) DA.SetData(1, axisGoo);

            Stand2DResult stand = null;
            var rings = new List<Curve>();
            var warnings = new List<string>();
            var infoLines = new List<string>();
            bool computeOk = false;

            string exceptionSummary = "none";
            string perfLine = "perf_ms: n/a";
            string warningsInfo = "warnings=SKIP(exception)";
            var sw = Stopwatch.StartNew();
            // Deconstruction assigns only after the call returns, so a throw leaves every variable
            // at its default above.
            try
            {
                (stand, rings, infoLines, warnings, perfLine) = Stand2d002Logic.RunStand2d002(sections, axis);
                computeOk = true;
            }
            catch (Exception ex)
            {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;
            long wrapStart = Stopwatch.GetTimestamp();
            string tiersInfo;
            if (computeOk)
            {
                // A null stand leaves output 2 empty, while the ring list is written even when it
                // is empty.
                if (stand != null) DA.SetData(2, new GH_ObjectWrapper(stand));
                DA.SetDataList(3, rings);
                // Shows "?" when the logic returns no stand, and the ring count is added only when
                // it does.
                tiersInfo = (stand?.tier_count.ToString() ?? "?");
                if (stand != null) tiersInfo += " rings=" + rings.Count;
                // Warnings plus the info lines, tagged, surfaced as one set.
                var allMessages = new List<string>(warnings);
                // Info lines go through the same surfacing as warnings; the "[INFO] " prefix is
                // what marks them apart.
                foreach (var info in infoLines) allMessages.Add("[INFO] " + info);
                // The summary string returned here replaces the exception placeholder in the debug
                // line.
                warningsInfo = Diag.Surface(this, allMessages);
                Diag.DumpDbg(this, allMessages, perfLine);
            }
            else
            {
                // The tier count is not reported on exception, because no stand was returned.
                tiersInfo = "SKIP(exception)";
                warningsInfo = "warnings=SKIP(exception)";
            }
            // Wrap time covers only the output writing since wrapStart; it is converted from ticks
            // to whole milliseconds.
            perfLine += " wrap=" + ((Stopwatch.GetTimestamp() - wrapStart) * 1000.0 / Stopwatch.Frequency).ToString("F0");

            // Written after both branches, so the debug line appears even when the compute threw.
            Diag.SetDebug(DA, 4, BuildInfra(contractCount) +
                " | tiers=" + tiersInfo +
                " | " + warningsInfo +
                " | compute_ms=" + computeMs.ToString("F1") +
                " | " + perfLine +
                " | exception=" + exceptionSummary);
        }

        /// <summary>
        /// Module version id formatted with "N" gives 32 hex digits, and the first 8 are kept to
        /// identify the loaded logic build.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            var logicAsm = typeof(Stand2d002Logic).Assembly;
            string logicMvid = logicAsm.ManifestModule.ModuleVersionId.ToString("N")[..8];
            return "[" + Diag.CompId(this) + " (ANTLION-STAND2D-002)]" +
                   " mode=static" +
                   " | contract=" + contractCount +
                   " | logic=Stand2d002Logic" +
                   " | asm_mvid=" + logicMvid +
                   " | vl_populate=" + _lastVlPopulate;
        }
    }
}
