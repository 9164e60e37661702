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

        public override GH_Exposure Exposure => GH_Exposure.tertiary;


        public AntlionStand2d002Component()
          : base("\u200A\u200A\u200AStand 2D", "Stand 2D",
              Contract.Desc.Wrap("Sweeps each tier section around the axis planes and flattens it into tread rings in plan. Everything downstream — seats, vomitories, cuts — works on these rings.", 78), "Antlion", "Bowl")
        {
        }

        public override Guid ComponentGuid => new Guid("d4e5f607-3142-4536-8809-202122232425");

        /// <summary>
        /// Never reassigned here, so it always reports its initial value.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Stand Sections", "SSD", "The sections to lay out, from Section or Section Plus. One branch per tier", GH_ParamAccess.list); pManager[0].Optional = true;
            pManager.AddGenericParameter("Axis", "Axis", "The axis system - supplies the placement planes and whether the ring closes", GH_ParamAccess.item); pManager[1].Optional = true;
        }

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
            if (GhGate.Blocked(this)) return;

            string contractAsm = typeof(Contract.Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            var sections = new List<StandSection>();
            var sGooList = new List<IGH_Goo>();
            // Non-section items are dropped, so later tiers are renumbered; the warning below
            // counts them.
            if (DA.GetDataList(0, sGooList)) foreach (var g in sGooList) { var sr = g?.ScriptVariable() as StandSection; if (sr != null) sections.Add(sr); }
            int skippedStand = sGooList.Count - sections.Count;
            if (skippedStand > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                    $"{skippedStand} of {sGooList.Count} items on Stand Sections are not tier sections and were ignored" +
                    $" - the remaining tiers are renumbered, so per-tier lists downstream ({"Vomitory"}, {"Seat"}) pair with the wrong tier." +
                    $" Wire Stand Sections from a Section component or {"Section Plus"}."));

            Axis axis = null;
            IGH_Goo woAxis = null;
            if (DA.GetData(1, ref woAxis) && woAxis != null)
                axis = woAxis.ScriptVariable() as Axis;

            // Pass-through: stand chain is axis-passing -
            // downstream Vomitory / Seat need the same axis to read placement planes.
            DA.SetDataList(0, sGooList);
            // The axis is forwarded even when it does not unwrap to an Axis.
            if (woAxis != null) DA.SetData(1, woAxis);

            Stand2DResult stand = null;
            var rings = new List<Curve>();
            var warnings = new List<string>();
            var fp = new List<string>();
            bool computeOk = false;

            string excType = "none";
            string perfLine = "perf_ms: n/a";
            string compStatus = "warnings=SKIP(exception)";
            var sw = Stopwatch.StartNew();
            try
            {
                (stand, rings, fp, warnings, perfLine) = Stand2d002Logic.RunStand2d002(sections, axis);
                computeOk = true;
            }
            catch (Exception ex)
            {
                excType = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + excType));
            }
            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;
            long wrapSw = Stopwatch.GetTimestamp();
            string vStrParts;
            if (computeOk)
            {
                if (stand != null) DA.SetData(2, new GH_ObjectWrapper(stand));
                DA.SetDataList(3, rings);
                // Shows "?" when the logic returns no stand, and the ring count is added only when
                // it does.
                vStrParts = (stand?.tier_count.ToString() ?? "?");
                if (stand != null) vStrParts += " rings=" + rings.Count;
                // Warnings plus the info lines, tagged, surfaced as one set.
                var allMessages = new List<string>(warnings);
                // Info lines go through the same surfacing as warnings; the "[INFO] " prefix is
                // what marks them apart.
                foreach (var info in fp) allMessages.Add("[INFO] " + info);
                compStatus = Diag.Surface(this, allMessages);
                Diag.DumpDbg(this, allMessages, perfLine);
            }
            else
            {
                vStrParts = "SKIP(exception)";
                compStatus = "warnings=SKIP(exception)";
            }
            perfLine += " wrap=" + ((Stopwatch.GetTimestamp() - wrapSw) * 1000.0 / Stopwatch.Frequency).ToString("F0");

            Diag.SetDebug(DA, 4, BuildInfra(contractCount) +
                " | tiers=" + vStrParts +
                " | " + compStatus +
                " | compute_ms=" + computeMs.ToString("F1") +
                " | " + perfLine +
                " | exception=" + excType);
        }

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
