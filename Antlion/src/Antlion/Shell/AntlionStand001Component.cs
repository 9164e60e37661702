/*
 * Sweeps tier sections around an axis into stand solids by passing the gathered inputs to
 * StandLogic.RunStand001. It then writes the combined stand object, the per-tier breps, the
 * barrier solids and the placed profiles. The data accessor is first wrapped by PanelIntake, so
 * every later input read goes through the Panel Values handling. Stand Sections items that are not
 * StandSection objects are dropped with a warning. The two toggles are found by input name and
 * keep their defaults when not found. On an exception the geometry outputs stay empty, but the
 * Debug line at output 4 is still written.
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
using Antlion.Shell.Panel;
using Rhino.Geometry;

using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionStand001Component : AntlionComponent
    {
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-stand-3d");

        public override GH_Exposure Exposure => GH_Exposure.quarternary;


        /// <summary>
        /// The display name starts with three hair-space characters (U+200A) before the visible
        /// text, so it is not the same string as the nickname.
        /// </summary>
        public AntlionStand001Component()
          : base("\u200A\u200A\u200AStand 3D", "Stand 3D",
              Contract.Desc.Wrap("Sweeps the closed section profile around the axis planes into the solid tier bodies. This is the raw stand — cuts and openings are applied later by Stand 3D Plus."), "Antlion", "Bowl")
        {
        }

        public override Guid ComponentGuid => new Guid("18293a4b-7586-497a-bc2d-262728293a4b");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Each Optional flag is set by index right after its input is added, so indices 0, 1,
            // 2 and 5 depend on this registration order.
            pManager.AddCurveParameter("Handrail Sections", "Rails", "Barrier section curves from Section Plus. Wire them to build barriers as solids", GH_ParamAccess.list); pManager[0].Optional = true;
            pManager.AddGenericParameter("Stand Sections", "SSD", "The tier sections to sweep. Wire from Stand 2D, or from Section Plus", GH_ParamAccess.list); pManager[1].Optional = true;
            pManager.AddGenericParameter("Axis", "Axis", "The axis system, passed along the chain. Wire from Stand 2D", GH_ParamAccess.item); pManager[2].Optional = true;
            // The two toggles are not optional; their registered defaults (true for Brep, false
            // for Handrail) apply when nothing is wired.
            pManager.AddBooleanParameter("Generate Brep", "Brep", "Build the stand solids. Off = fast wireframe-only check (default true)", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Generate Handrail", "Handrail", "Build the barriers as solids too. Needs Handrail Sections wired (default false)", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item); pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes these outputs by the fixed indices 0 to 4, so reordering them
            // here changes what each output receives.
            pManager.AddGenericParameter("Stand Body", "SBD", "The raw tier solids as one object. Cuts and openings are subtracted from this", GH_ParamAccess.item);
            pManager.AddBrepParameter("Stand Geometry", "Bodies", "The tier bodies as separate solids, one per tier", GH_ParamAccess.list);
            pManager.AddBrepParameter("Handrail Geometry", "Rails 3D", "The barriers as solids, one per tier. Empty unless Generate Handrail is on", GH_ParamAccess.list);
            pManager.AddCurveParameter("Section Profiles", "Profile", "The closed profile as actually placed on each axis plane - check here when a sweep looks wrong", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (GhGate.Blocked(this)) return;

            // DA is reassigned before any read, so every GetData call below goes through the
            // wrapped accessor, including the Panel Values input.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");

            string contractAsm = typeof(Contract.Warning).Assembly.GetName().Name ?? "Contract";
            // Counts the loaded copies of the Contract assembly for the Debug line, the same way
            // the merge component does.
            int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // Barrier section curves (Handrail Sections).
            var handrailSections = new List<Curve>();
            // The return value is ignored; with nothing wired the list simply stays empty.
            DA.GetDataList(0, handrailSections);

            var stands = new List<StandSection>();
            var sectionGoos = new List<IGH_Goo>();
            if (DA.GetDataList(1, sectionGoos))
                foreach (var g in sectionGoos)
                {
                    var section = g?.ScriptVariable() as StandSection;
                    if (section != null) stands.Add(section);
                }
            // Null items count as skipped too. For example, 5 items of which 2 are not
            // StandSection leave 3 sections and produce the warning "2 of 5".
            int skippedStand = sectionGoos.Count - stands.Count;
            if (skippedStand > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                    $"{skippedStand} of {sectionGoos.Count} items on Stand Sections are not tier sections and were ignored" +
                    $" - the remaining tiers are renumbered, so barrier sections can pair with the wrong tier." +
                    $" Wire Stand Sections from {"Stand 2D"} or {"Section Plus"}."));

            Axis axis = null;
            IGH_Goo axisGoo = null;
            // Axis stays null when the input is unwired or holds something other than an Axis, and
            // RunStand001 receives that null.
            if (DA.GetData(2, ref axisGoo) && axisGoo != null)
                axis = axisGoo.ScriptVariable() as Axis;

            bool generateBrep = true;
            int brepIdx = IndexOfInput("Generate Brep");
            // Looked up by name, so if the input cannot be found the default of true is used.
            if (brepIdx >= 0) DA.GetData(brepIdx, ref generateBrep);
            bool sweepRails = false;
            int railIdx = IndexOfInput("Generate Handrail");
            if (railIdx >= 0) DA.GetData(railIdx, ref sweepRails);

            var breps = new List<Brep>();
            var barrierBody = new List<Brep>();
            var profiles = new List<Curve>();
            StandResult stand = null;
            bool computeOk = false;
            var errors = new List<Warning>();

            string exceptionSummary = "none";
            string perfLine = "perf_ms: n/a";
            string wrapRollup = "";
            string warningsInfo = "warnings=SKIP(exception)";
            var sw = Stopwatch.StartNew();
            try
            {
                (breps, barrierBody, profiles, wrapRollup, errors, stand, perfLine) = StandLogic.RunStand001(stands, axis, generateBrep, handrailSections, sweepRails);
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
            string brepsInfo;
            if (computeOk)
            {
                // A null stand leaves Stand Body empty, while the three lists are written even
                // when they are empty.
                if (stand != null) DA.SetData(0, new GH_ObjectWrapper(stand));
                DA.SetDataList(1, breps);
                DA.SetDataList(2, barrierBody);
                DA.SetDataList(3, profiles);
                brepsInfo = breps.Count.ToString();

                warningsInfo = Diag.Surface(this, errors);
                // The rollup text is split on newlines so that Diag.DumpDbg receives one entry per
                // line, together with perfLine.
                Diag.DumpDbg(this, wrapRollup.Split('\n'), perfLine);
            }
            else
            {
                // Reports zero breps; the lists were never filled, so the outputs stay empty.
                brepsInfo = "0";
                warningsInfo = "warnings=SKIP(exception)";
            }
            // Adds the output-writing time in whole milliseconds, measured in raw timestamp ticks
            // from wrapStart.
            perfLine += " wrap=" + ((Stopwatch.GetTimestamp() - wrapStart) * 1000.0 / Stopwatch.Frequency).ToString("F0");

            // The Debug output is written by fixed index 4, after both the success path and the
            // failure path.
            Diag.SetDebug(DA, 4, BuildInfra(contractCount) + " | breps=" + brepsInfo + " | " + warningsInfo + " | compute_ms=" + computeMs.ToString("F1") + " | " + perfLine + " | exception=" + exceptionSummary);

            // Returns the first input whose Name matches exactly, or -1 when none does.
            int IndexOfInput(string nm)
            {
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == nm) return i;
                return -1;
            }
        }

        /// <summary>
        /// Builds the leading Debug fields: the component id, the ANTLION-STAND-001 tag, the
        /// contract copy count and the first 8 hex digits of StandLogic's module version id.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            var logicAsm = typeof(StandLogic).Assembly;
            string logicMvid = logicAsm.ManifestModule.ModuleVersionId.ToString("N")[..8];
            return "[" + Diag.CompId(this) + " (ANTLION-STAND-001)]" +
                   " mode=static" +
                   " | contract=" + contractCount +
                   " | logic=StandLogic" +
                   " | asm_mvid=" + logicMvid;
        }
    }
}
