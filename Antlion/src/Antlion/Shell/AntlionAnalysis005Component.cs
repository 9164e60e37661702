/*
 * Reads a built bowl and optional railings, collects the analysis settings and hands them all to
 * Analysis005Logic.RunAnalysis005 in one call. The flat lists it returns are split into per-tier
 * output trees, keyed by each plan item's tier. Value lists wired to the Focal Aim Mode port are
 * rewritten to the canonical options when the component joins a document and again at the start of
 * each solve, and the result of that sync is kept in a field for the Debug port. A compute
 * exception becomes an error message and leaves every port but Debug unset. Unless the license
 * gate stops the solve, Debug is written on every run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Antlion.Logic;
using Antlion.Contract;
using Antlion.Shell;
using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SynoFen.Licensing;
using Antlion.Shell.Panel;

namespace Antlion.Shell
{
    /// <summary>
    /// Static per-band C-value on the treads.
    /// One representative section per axis gap is measured and painted as a
    /// tread hatch; statuses are OK / POOR / BLOCKED / FRONT / EMPTY / NA, and
    /// the sections, eyes, focals and sightlines behind each value come out on
    /// their own ports.
    /// </summary>
    [LicenseGated("antlion.core")]
    public class AntlionAnalysis005Component : AntlionComponent
    {
        // Last value-list sync result, surfaced in the Debug output port.
        private string _lastVlPopulate = "n/a";

        public AntlionAnalysis005Component()
            : base(
              "\u200AC-value Tread",
              "C-value Tread",
              Desc.Wrap("Paints each tread band with the C-value of one representative section taken between two axes. One value per axis gap, so it is light enough to leave on while you tune the section. C-value Seat measures every seat instead - the two differ most on curves, where one section cannot stand for the whole band."),
              "Antlion", "Bowl Analysis") { }

        // Its outputs feed the C-value Map / Section Check, which sit
        // downstream of it.
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// SolveInstance reads ports 0, 1, 2, 5, 6 and 7 by position, and the rest by name, so
        /// inserting or reordering ports here shifts those positional reads.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Build Result", "BRD", "The built bowl from Stand 3D Plus - or Rail 3D's Rail Result, which carries it. Merge several into one branch and they are checked as one bowl", GH_ParamAccess.item);
            pManager.AddGenericParameter("Rail Result", "RLD", "Railings from Rail 3D - their exact built tops, the front row's included. Unwired, railings are rebuilt from the cut and opening edges. Merge several to match the bowls above", GH_ParamAccess.item);
            // Each Optional flag is set by index straight after its port is added, so pManager[1]
            // is Rail Result, [2] Focal Curve, [3] Color Scheme.
            pManager[1].Optional = true;
            pManager.AddCurveParameter("Focal Curve", "Focal C", "The line every band aims at. Wire Field's Focal Curve, or draw your own", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddGenericParameter("Color Scheme", "Scheme", "A scheme from C-value Legend - it decides the colors and prints on every sheet. Unwired, the code's four steps are used and no legend prints", GH_ParamAccess.item);
            pManager[3].Optional = true;
            // This port has a default value and so is not marked optional. Whatever arrives is
            // canonicalised by PortValueLists.Canon before use.
            pManager.AddTextParameter("Focal Aim Mode", "▾ Aim", Desc.Wrap("Which point on the pitch each band is measured against. THROUGH_CORNER walks the boundary to the first point the row in front hides, so corners come out right on a closed bowl. PERPENDICULAR takes the point straight ahead of the band's section, at the focal line's real height - use it on open stands and on a focal line that rises and falls, like a ballpark's infield to outfield (default THROUGH_CORNER)"), GH_ParamAccess.item, "THROUGH_CORNER");
            // There is no default and the port is optional, so an unwired port reads as "not
            // given" in SolveInstance rather than as a number.
            pManager.AddNumberParameter("Minimum C-Value", "Min C", $"Bands below this are POOR. Leave it empty to judge each tier by the value its section was designed for (Table Section min_c_value, Auto Section Minimum C-Values; {Antlion.Contract.Units.NormText(90, 3.5)} if the section has none). {Antlion.Contract.Units.NormText(60, 2.25)} tolerable, {Antlion.Contract.Units.NormText(90, 3.5)} good, {Antlion.Contract.Units.NormText(120, 4.75)} excellent", GH_ParamAccess.item);
            pManager[5].Optional = true;
            pManager.AddNumberParameter("Optimal C-Value", "Opt C", $"Upper end of the published band. Bands above it are drawn blue (default {Antlion.Contract.Units.NormText(120, 4.75)})", GH_ParamAccess.item, CmapConstants.OptimalCValueDefault);
            // List access: an empty list is passed through to the logic as-is, which the port text
            // describes as enabling every tier.
            pManager.AddBooleanParameter("Tier Enabled", "Tiers", "Which tiers to build - one per tier, empty = every tier (default true)", GH_ParamAccess.list);
            pManager[7].Optional = true;
            // Default on - railings and vomitory walls count as sightline
            // obstructions.
            pManager.AddBooleanParameter("Rail Check", "Rail Chk", "Count railings and vomitory walls as sightline obstructions - the walls come with the build result, so they count without Rail Result too. Off = ignore them all, as if none were built (default on)", GH_ParamAccess.item, true);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[9].Optional = true;
        }

        /// <summary>
        /// SolveInstance finds outputs by these exact names through OutputIndex, so renaming a port
        /// here silently stops its data being set.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("C-value Map Data", "CMD ⊞", "The whole tread map flattened to 2D plan. Feed it to C-value Map for sheets");
            pManager.AddGenericParameter("C-value Section Data", "CSD ⊞", "Every axis section in one bundle. Feed it to C-value Section Check for sheets");
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Hatch(), "Map Hatches", "Hatches", "One branch per tier. One hatch per tread cell - the tread between two axes, in one row", GH_ParamAccess.tree);
            pManager.AddColourParameter("Cell Colors", "Colors", "One branch per tier. Wire into Custom Preview to override how the map is drawn", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Cell Outlines", "Outlines", "One branch per tier. Check here that the cells break on the axis lines", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Band C-Values", "Band C", "One branch per tier. Negative means the view is cut, NaN means no value", GH_ParamAccess.tree);
            pManager.AddTextParameter("Band Statuses", "Status", "One branch per tier. OK / POOR / BLOCKED / FRONT / EMPTY / NA - EMPTY is a row cell with no seat in it, so nothing is measured there", GH_ParamAccess.tree);
            // Evidence for the numbers above - one branch per tier. The
            // measured section, the notional eye and focal point of each band,
            // the focal line the tier actually used, and the sightline each
            // value was argued on.
            pManager.AddCurveParameter("Band Sections", "Sections", "One branch per tier. The section actually measured - the evidence behind the colors", GH_ParamAccess.tree);
            pManager.AddPointParameter("Band Eyes", "Eyes", "One branch per tier. The notional eye each band value was measured from", GH_ParamAccess.tree);
            pManager.AddPointParameter("Band Focals", "Focals", "One branch per tier. The focal point each band value was measured to", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Effective Focal Curves", "Eff Focal", "One branch per tier. The same curve C-value Seat draws, built from band focals", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Sightlines", "Sightlns", "One branch per tier. The section being measured, drawn", GH_ParamAccess.tree);
            pManager.AddTextParameter("Report", "Report", "Per-tier summary plus how well one section represents each band", GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem");
        }

        /// <summary>
        /// Here each rewritten value list is expired directly, whereas during a solve the expiry is
        /// scheduled for a later solution instead.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // SynoFen license gate - must be the first statement.
            if (SynoFen.Licensing.GhGate.Blocked(this))
            {
                // Returning here sets no output, not even Debug.
                return;
            }

            // Fill empty ports from the connected Input Panel BEFORE anything
            // below reads DA - see PanelIntake.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");

            // Re-sync the value-list defaults first, so the population that
            // makes a freshly-dropped component usable does not depend on a
            // later run.
            PopulateValueLists(scheduleExpire: true);

            // Counts the loaded assemblies whose simple name matches the contract assembly's,
            // compared ordinally, falling back to "Contract" when the name is null. The count is
            // printed in Debug by BuildInfra.
            var contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = System.Linq.Enumerable.Count(AppDomain.CurrentDomain.GetAssemblies(), a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            // Reads ports 0 and 1. src is echoed verbatim into the Debug line.
            var (build, rail, src) = BowlIntake.Read(this, DA, 0, 1);
            double optimalCValue = CmapConstants.OptimalCValueDefault;
            // Read as double? so an empty port - no Input Panel behind it - reads as
            // "not given" and the component falls back to each tier's designed
            // threshold, instead of silently judging every band by 90°.
            double? givenMinC = PanelIntake.TryGiven(this, DA, 5, PanelIntake.LegacyMinC, out double givenMinCValue) ? givenMinCValue : null;
            // GetData leaves optimalCValue unchanged when nothing arrives, so the default stands.
            DA.GetData(6, ref optimalCValue);
            var tierEnabled = new List<bool>();
            DA.GetDataList(7, tierEnabled);
            Curve focalCurve = null;
            // Stays null when unwired, and null is what the logic receives.
            DA.GetData(2, ref focalCurve);

            bool includeRailings = true;
            int railChkIdx = -1;
            // Looked up by name, so the read follows the port even if its index moves. When the
            // port is absent, railings stay included.
            for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == "Rail Check") { railChkIdx = i; break; }
            if (railChkIdx >= 0) DA.GetData(railChkIdx, ref includeRailings);

            string focalAimMode = "THROUGH_CORNER";
            int focalModeIdx = -1;
            for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == "Focal Aim Mode") { focalModeIdx = i; break; }
            // Same name lookup. When the port is absent the text stays THROUGH_CORNER before
            // canonicalisation.
            if (focalModeIdx >= 0) DA.GetData(focalModeIdx, ref focalAimMode);
            // Tolerate a legacy/hand-set value (numeric, wrong case, blank) that would
            // otherwise throw inside the aim math - see PortValueLists.Canon.
            focalAimMode = PortValueLists.Canon(focalAimMode);

            // Read by PORT NAME: unwired or not a LegendScheme leaves it null,
            // and the logic falls back to the component's own 4-step scheme.
            LegendScheme colorScheme = null;
            int legendIdx = -1;
            for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == "Color Scheme") { legendIdx = i; break; }
            if (legendIdx >= 0)
            {
                object legendObj = null;
                // Unwrap strips a GH_ObjectWrapper, and anything that is not a LegendScheme leaves
                // colorScheme null.
                if (DA.GetData(legendIdx, ref legendObj))
                    colorScheme = Unwrap(legendObj) as LegendScheme;
            }

            // The pattern index goes to the logic, and the resolved name only appears in Debug.
            int hatchPat = SolidHatch.Resolve(out string hatchName);

            // These placeholders are replaced wholesale by the tuple on success. On failure they
            // are never output.
            var hatches = new List<Hatch>();
            var colors = new List<System.Drawing.Color>();
            var outlines = new List<Curve>();
            var cmapData = new CmapSectionData();
            var planData = new CmapPlanData();
            var cVals = new List<double>();
            var statuses = new List<string>();
            var reportLines = new List<string>();
            var bandSection = new List<Curve>();
            var bandSecTier = new List<int>();
            var bandEye = new List<Point3d>();
            var bandFocal = new List<Point3d>();
            var bandEffFocal = new List<Curve>();
            var bandEffTier = new List<int>();
            var bandSightline = new List<Curve>();
            var componentWarnings = new List<Warning>();
            string logicInfo = "";
            // Left unassigned here because both branches below set it before Debug is built.
            string surfInfo;

            bool computeOk = false;
            string exceptionInfo = "none";
            var computeSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                (hatches, colors, outlines, cmapData, planData, cVals, statuses, bandSection, bandSecTier, bandEye, bandFocal, bandEffFocal, bandEffTier, bandSightline, reportLines, componentWarnings, logicInfo) = Analysis005Logic.RunAnalysis005(build, rail, includeRailings, givenMinC, optimalCValue, tierEnabled, 1, focalCurve, hatchPat, colorScheme, focalAimMode);
                computeOk = true;
            }
            catch (Exception ex)
            {
                // Only the exception type name and message are kept. The same text reaches both
                // the error balloon and Debug.
                exceptionInfo = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionInfo));
            }
            computeSw.Stop();
            // The timing covers only the logic call, not input reading or output tree building.
            double solveMs = computeSw.Elapsed.TotalMilliseconds;

            if (computeOk)
            {
                // gTier holds the tier of each plan item in order, and the per-cell lists that use
                // it pair their i-th value with gTier[i]. Section and effective-focal lists carry
                // their own tier lists instead.
                var gTier = new List<int>(planData.items.Count);
                foreach (var p in planData.items) gTier.Add(p.tier);
                // tier_count is passed separately from gTier, so the tier count comes from
                // planData rather than only from the tiers that appear in gTier.
                int gTierCount = planData.tier_count;
                SetDataRaw("C-value Map Data", planData);
                SetDataRaw("C-value Section Data", cmapData);
                SetDataTree("Map Hatches", TierTree.Hatches(hatches, gTier, gTierCount));
                SetDataTree("Cell Colors", TierTree.Colors(colors, gTier, gTierCount));
                SetDataTree("Cell Outlines", TierTree.Curves(outlines, gTier, gTierCount));
                SetDataTree("Band C-Values", TierTree.Numbers(cVals, gTier, gTierCount));
                SetDataTree("Band Statuses", TierTree.Strings(statuses, gTier, gTierCount));
                SetDataTree("Band Sections", TierTree.Curves(bandSection, bandSecTier, gTierCount));
                SetDataTree("Band Eyes", TierTree.Points(bandEye, gTier, gTierCount));
                SetDataTree("Band Focals", TierTree.Points(bandFocal, gTier, gTierCount));
                SetDataTree("Effective Focal Curves", TierTree.Curves(bandEffFocal, bandEffTier, gTierCount));
                // Uses the CurvesN builder, unlike the other curve ports.
                SetDataTree("Sightlines", TierTree.CurvesN(bandSightline, gTier, gTierCount));
                SetDataList("Report", reportLines);
                // Summarises componentWarnings for Debug only when the compute succeeded.
                surfInfo = Diag.SurfaceInfo(this, componentWarnings);
            }
            else
            {
                // Overwrites whatever logicInfo held, so a failed run always reports FAILED in
                // Debug.
                logicInfo = "FAILED (exception)";
                surfInfo = "SKIP(exception)";
            }

            // One pipe-separated line: infrastructure, intake source, hatch pattern, logic info,
            // warnings summary, compute time and exception. With "F1", 12.345 ms prints as 12.3 in
            // the current culture.
            SetDataRaw("Debug", BuildInfra(contractCount) + " | " + src + " | hatch_pattern=" + hatchPat + "(" + hatchName + ") | " + logicInfo + " | warnings=" + surfInfo + " | compute_ms=" + solveMs.ToString("F1") + " | exception=" + exceptionInfo);

            // Outputs are addressed by port name; a missing port is skipped.
            int OutputIndex(string name)
            {
                // The first port with a matching name wins. If none matches, -1 tells the setters
                // to skip.
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == name) return i;
                return -1;
            }

            void SetDataList(string name, System.Collections.IEnumerable values)
            {
                int idx = OutputIndex(name);
                // Silently writes nothing when the named port does not exist.
                if (idx >= 0) DA.SetDataList(idx, values);
            }

            void SetDataRaw(string name, object value)
            {
                int idx = OutputIndex(name);
                // Single values are passed through Diag.PortValue with the port name before being
                // set.
                if (idx >= 0) DA.SetData(idx, Diag.PortValue(name, value));
            }

            void SetDataTree(string name, IGH_Structure tree)
            {
                int idx = OutputIndex(name);
                // Trees are set as built by TierTree, with no wrapping.
                if (idx >= 0) DA.SetDataTree(idx, tree);
            }
        }

        /// <summary>
        /// A GH_ObjectWrapper yields its inner Value. Any other object, including null, comes back
        /// unchanged.
        /// </summary>
        private static object Unwrap(object o) =>
            o is GH_ObjectWrapper w ? w.Value : o;

        private string BuildInfra(int contractCount)
        {
            // Format "N" gives the module version id as 32 hex digits without hyphens, and the
            // first 8 of them are kept.
            string logicMvid = typeof(Analysis005Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            // The line also reports the last value-list sync result from PopulateValueLists.
            return "[" + Diag.CompId(this) + " (ANTLION-CMAP-TREAD)] mode=static | contract=" + contractCount + " | logic=Analysis005Logic | asm_mvid=" + logicMvid
                + " | vl_populate=" + _lastVlPopulate;
        }

        // Value-list sync: rebuild the canned list on the Focal Aim Mode port
        // from PortValueLists. A list that cannot be written is recorded for
        // the Debug port, never a reason to abort.
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Any failure during the sync is caught and recorded, so neither AddedToDocument nor
            // SolveInstance is interrupted by it.
            try
            {
                int changed = 0;
                int focalAimModeIdx = -1;
                for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == "Focal Aim Mode") { focalAimModeIdx = i; break; }
                // Only the Focal Aim Mode port is synced. When that port is missing, changed stays
                // 0 and the result reads OK(changed=0).
                if (focalAimModeIdx >= 0) changed += PopulateOne(Params.Input[focalAimModeIdx], PortValueLists.CmapFocalModes, scheduleExpire);

                // Set on every successful pass, so Debug shows the latest sync, not the first one.
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception ex)
            {
                _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Rebuild every ValueList on the port from the canon order - one port can have several ValueLists connected to it at once - returns how many were changed.
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            // Every source of the port is visited, because several value lists can feed one input.
            int changed = 0;
            foreach (var src in param.Sources)
            {
                // Sources that are not value lists, such as a panel or a wire from another
                // component, are left alone.
                if (src is not Grasshopper.Kernel.Special.GH_ValueList vl) continue;
                // A list whose item names already match the options in order is skipped. Expiring
                // a source list re-triggers this component's own solve, which calls this method
                // again, and this check is what stops that repeating.
                if (vl.ListItems.Select(it => it.Name).SequenceEqual(options)) continue;
                vl.ListItems.Clear();
                foreach (var name in options)
                    vl.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(name, "\"" + name + "\""));
                changed++;
                // During a solve the expiry is deferred by scheduling a new solution 10 ms out. If
                // the component has no document, nothing is expired.
                if (scheduleExpire)
                    OnPingDocument()?.ScheduleSolution(10, _ => vl.ExpireSolution(true));
                else
                    vl.ExpireSolution(true);
            }
            // The count of lists actually rewritten, summed into the Debug message.
            return changed;
        }

        /// <summary>
        /// Loaded by key through IconLoader.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-analysis-c-value-tread");

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it breaks the link to
        /// copies already in documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0966c24f-4592-49d9-b573-7949fefb4fa8");
    }
}
