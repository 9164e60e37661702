/*
 * Grasshopper component that colours each seat of one or more built bowls by its C-value.
 * SolveInstance folds any Input Panel bundle into the data access, refreshes the Focal Aim Mode
 * ValueList and reads the build, rail, focal, scheme and threshold inputs. It hands them to
 * Analysis004Logic.RunAnalysis004 inside a timed try/catch, then spreads the per-seat results into
 * trees with one branch per tier. Outputs are looked up by name, and the Debug line is written
 * whether or not the computation succeeded. The outcome of the latest ValueList refresh is kept in
 * _lastVlPopulate and reported by BuildInfra in that line.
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
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell
{
    /// <summary>
    /// Paints every seat with its own C-value, measured from that seat's eye to its own focus,
    /// straight into 3D. The hatches sit in world space at the real tread heights of the build.
    /// </summary>
    [LicenseGated(new[] { "antlion.core" })]
    public class AntlionAnalysis004Component : AntlionComponent
    {
        // Name of the assembly that defines Warning, falling back to "Contract" when the runtime
        // reports no name; CountContractAssemblies compares loaded assemblies against it
        // ordinally.
        private static readonly string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";

        // Holds "n/a" until the first ValueList refresh, then "OK(changed=N)" or "FAIL: ..."; only
        // BuildInfra reads it.
        private string _lastVlPopulate = "n/a";

        // Number of loaded assemblies that carry the contract assembly's name.
        private static int CountContractAssemblies() => System.AppDomain.CurrentDomain.GetAssemblies()
            .Count(static a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        // The display name begins with two U+200A hair spaces, so it differs from the nickname as
        // a string while looking the same on the canvas.
        public AntlionAnalysis004Component()
            : base(
                "\u200A\u200AC-value Seat",
                "C-value Seat",
                Desc.Wrap(
                    "Paints every seat with its own C-value, measured in 3D from that seat's eye "
                    + "to its own focus. Wire the Stand 3D Plus BRD output. A railing or "
                    + "vomitory wall in front of a seat counts as the obstruction too; add Rail "
                    + "3D RLD for the railings' exact built tops."),
                "Antlion",
                "Bowl Analysis"
        )
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // SolveInstance reads ports 2, 4, 5, 6, 7 and 8 by index and PopulateValueLists uses index
        // 4, so inserting or reordering ports here shifts what those reads get; only Rail Check
        // and Color Scheme are found by name.
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access so several merged build results arrive together; BowlIntake.Read takes
            // ports 0 and 1 as the build and rail inputs.
            pManager.AddGenericParameter(
                "Build Result",
                "BRD",
                "The built bowl, straight from Stand 3D Plus - or Rail 3D's Rail Result, "
                + "which carries it. Merge several into one branch and they are checked as one bowl",
                GH_ParamAccess.list);
            pManager.AddGenericParameter(
                "Rail Result",
                "RLD",
                "Railings from Rail 3D - their exact built tops. Unwired, railings are rebuilt from the "
                + "cut and opening edges. Merge several to match the bowls above",
                GH_ParamAccess.list);
            pManager[1].Optional = true;

            pManager.AddCurveParameter(
                "Focal Curve",
                "Focal C",
                "The line every seat aims at. Wire Field's Focal Curve, or draw your own",
                GH_ParamAccess.item);
            pManager[2].Optional = true;

            pManager.AddGenericParameter(
                "Color Scheme",
                "Scheme",
                "A scheme from C-value Legend - it decides the colors and prints on every "
                + "sheet. Unwired, the code's four steps are used and no legend prints",
                GH_ParamAccess.item);
            pManager[3].Optional = true;

            // The default here matches the fallback string in SolveInstance, so the aim mode is
            // THROUGH_CORNER whether the port is empty or the read fails.
            pManager.AddTextParameter(
                "Focal Aim Mode",
                "▾ Aim",
                Desc.Wrap(
                    "Which point on the pitch each seat is measured against. THROUGH_CORNER walks the "
                    + "boundary to the first point the row in front hides, so corners come out "
                    + "right on a closed bowl. PERPENDICULAR takes the point straight ahead of "
                    + "the seat, at the focal line's real height - use it on open stands and on a "
                    + "focal line that rises and falls, like a ballpark's infield to outfield "
                    + "(default THROUGH_CORNER)"),
                GH_ParamAccess.item,
                "THROUGH_CORNER");
            // No default value is given, so an unwired port can be told apart from a wired one and
            // becomes a null minimum in SolveInstance.
            pManager.AddNumberParameter(
                "Minimum C-Value",
                "Min C",
                $"Seats below this are POOR. Leave it empty to judge each tier by the value its " +
                $"section was designed for (Table Section min_c_value, Auto Section Minimum C-Values; " +
                $"{Units.NormText(90.0, 3.5)} if the " +
                $"section has none). {Units.NormText(60.0, 2.25)} tolerable, " +
                $"{Units.NormText(90.0, 3.5)} good, {Units.NormText(120.0, 4.75)} excellent",
                GH_ParamAccess.item);
            pManager[5].Optional = true;
            // The same constant is the fallback in SolveInstance, so a missing value and the
            // default agree.
            pManager.AddNumberParameter(
                "Optimal C-Value",
                "Opt C",
                "Upper end of the published band. Seats above it are drawn blue " +
                $"(default {Units.NormText(120.0, 4.75)})",
                GH_ParamAccess.item,
                CmapConstants.OptimalCValueDefault
            );
            // An empty list is passed to the logic unchanged; per the description that means every
            // tier is built.
            pManager.AddBooleanParameter(
                "Tier Enabled",
                "Tiers",
                "Which tiers to build - one per tier, empty = every tier (default true)",
                GH_ParamAccess.list
            );
            pManager[7].Optional = true;
            pManager.AddBooleanParameter(
                "Show Sightlines",
                "Show Sgt",
                "Draw the eye-to-focus line for every seat that has a focus - filter by "
                + "Seat Statuses to keep only POOR or BLOCKED (default false)",
                GH_ParamAccess.item,
                false
            );
            pManager.AddBooleanParameter(
                "Rail Check",
                "Rail Chk",
                "Count railings and vomitory walls as sightline obstructions - the walls come with "
                + "the build result, so they count without Rail Result too. Off = ignore them all, "
                + "as if none were built (default on)",
                GH_ParamAccess.item,
                true
            );
            // The input panel. A bundle goes in here; whatever the panel carried is read at every
            // port that was left unwired above - wiring a value directly always wins.
            pManager.AddGenericParameter("Panel Values",
                "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            // The name "Panel Values" must match the string PanelIntake.Wrap is given in
            // SolveInstance.
            pManager[10].Optional = true;
        }

        // Every output is set by name through SetItem, SetTree and SetList, so a renamed port
        // silently stays empty unless the matching string in SolveInstance changes too.
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "C-value Map Data",
                "CMD ⊞",
                "The whole seat map flattened to 2D plan. Feed it to C-value Map for sheets",
                GH_ParamAccess.item);
            pManager.AddParameter(
                new Param_Hatch(),
                "Map Hatches",
                "Hatches",
                "One branch per tier. One hatch per seat - the map itself. Bake it and the colors keep",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter(
                "Seat Outlines",
                "Outlines",
                "One branch per tier. The curve each seat hatch was made from",
                GH_ParamAccess.tree
            );
            pManager.AddNumberParameter(
                "Seat C-Values",
                "Seat C",
                "One branch per tier. Negative means the view is cut, NaN means no value",
                GH_ParamAccess.tree
            );
            pManager.AddTextParameter(
                "Seat Statuses",
                "Status",
                "One branch per tier. OK / POOR / BLOCKED / OPEN / FRONT / NA",
                GH_ParamAccess.tree
            );
            pManager.AddPointParameter(
                "Seat Eyes",
                "Eyes",
                "One branch per tier. Eye position each seat was measured from",
                GH_ParamAccess.tree
            );
            pManager.AddPointParameter(
                "Seat Focals",
                "Focals",
                "One branch per tier. The focal point each seat was measured to",
                GH_ParamAccess.tree
            );
            pManager.AddCurveParameter(
                "Effective Focal Curves",
                "Eff Focal",
                "One branch per tier. Where the pitch first comes into view looking straight ahead",
                GH_ParamAccess.tree
            );
            pManager.AddCurveParameter(
                "Sightlines",
                "Sightlns",
                "One branch per tier. Drawn only when Show Sightlines is on",
                GH_ParamAccess.tree
            );
            pManager.AddTextParameter(
                "Report",
                "Report",
                "Per-tier summary. Seat-governed and railing-governed pass rates are separate",
                GH_ParamAccess.list);
            // Debug is the only output written when the computation throws.
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        // Bring the wired ValueLists up to the current options as soon as the component joins a document.
        public override void AddedToDocument(GH_Document document)
        {
            // Outside a solution, so PopulateValueLists is told to expire a changed ValueList
            // immediately rather than schedule it.
            base.AddedToDocument(document);
            PopulateValueLists(false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returning here leaves every output, Debug included, unset for this solve.
            if (GhGate.Blocked(this))
            {
                return;
            }

            // Copy any Input Panel bundle into the ports that were left unwired. A port's own
            // wire always wins over its panel cell.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");

            // Run on each solve so a ValueList wired after the component was placed is also
            // brought up to date; expiry is scheduled because this runs inside a solution.
            PopulateValueLists(scheduleExpire: true);

            // Counted anew each solve for the contract= field of the Debug line.
            int contractCount = CountContractAssemblies();
            // resultTag is only shown in the Debug line; the build and rail data go to the logic.
            var (buildResult, railResult, resultTag) = BowlIntake.Read(this, DA, 0, 1);
            // Stays true, the port's own default, when the port is not found or GetData yields
            // nothing.
            bool railCheck = true;
            // Find the Rail Check input by name so adding the Rail Results input above
            // doesn't shift this port's index
            {
                int railCheckIdx = -1;
                for (int i = 0; i < Params.Input.Count; i++)
                {
                    if (Params.Input[i].Name == "Rail Check")
                    {
                        railCheckIdx = i;
                        break;
                    }
                }
                if (railCheckIdx >= 0)
                {
                    DA.GetData(railCheckIdx, ref railCheck);
                }
            }
            double optimalCValue = CmapConstants.OptimalCValueDefault;
            // TryGiven reports whether a minimum was actually supplied, from the port, the panel
            // or the LegacyMinC key; if not, null reaches the logic, which then judges each tier
            // by its section's own value. A wired 60 arrives as 60.0.
            double? givenMinC = PanelIntake.TryGiven(this, DA, 5, PanelIntake.LegacyMinC, out double givenMinCValue)
                ? givenMinCValue
                : null;
            // GetData leaves the default in place when the port holds nothing.
            DA.GetData(6, ref optimalCValue);

            string focalAimMode = "THROUGH_CORNER";
            DA.GetData(4, ref focalAimMode);
            focalAimMode = PortValueLists.Canon(focalAimMode);

            var tierEnabledList = new List<bool>();
            DA.GetDataList(7, tierEnabledList);
            bool showSightlines = false;
            DA.GetData(8, ref showSightlines);

            // Stays null when unwired, and null is what the logic receives.
            Curve focCurve = null;
            DA.GetData(2, ref focCurve);

            // Optional port - null when none is wired, which is the carry-the-four-steps path.
            LegendScheme scheme = null;
            {
                int schemeIdx = -1;
                for (int i = 0; i < Params.Input.Count; i++)
                {
                    if (Params.Input[i].Name == "Color Scheme") { schemeIdx = i; break; }
                }
                if (schemeIdx >= 0)
                {
                    // Any goo whose script value is a scheme is taken as the scheme
                    IGH_Goo g = null;
                    // ScriptVariable exposes the value inside the goo; the as cast yields null for
                    // anything that is not a LegendScheme, which keeps the four-step colours.
                    if (DA.GetData(schemeIdx, ref g) && g != null)
                    {
                        scheme = g.ScriptVariable() as LegendScheme;
                    }
                }
            }

            // The index goes to the logic for building hatches and, with hatchMode, into the Debug
            // line.
            int patternModeIdx = SolidHatch.Resolve(out string hatchMode);

            // These start empty so the variables are assigned even when the logic throws and the
            // outputs are skipped.
            var hatches = new List<Hatch>();
            var outlines = new List<Curve>();
            CmapPlanData mapData = new CmapPlanData();
            var cValues = new List<double>();
            var statuses = new List<string>();
            var eyes = new List<Point3d>();
            var focals = new List<Point3d>();

            var effFocAll = new List<Curve>();
            var effFocTier = new List<int>();
            var sightlines = new List<Curve>();
            var reportLines = new List<string>();
            var warnings = new List<Warning>();
            var dbg = new List<string>();
            string surfInfo = "";
            string warningInfo;
            bool computed = false;
            string lastCompExMsg = "none";
            string perfMsg = "perf_ms: n/a";
            long tWrapStart = 0;

            var computeWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                (hatches, outlines, mapData, cValues, statuses, eyes, focals,
                 (effFocAll, effFocTier, sightlines, reportLines, warnings, surfInfo, dbg, perfMsg)) = Analysis004Logic.RunAnalysis004(
                    buildResult, railResult, givenMinC, optimalCValue, focalAimMode,
                    tierEnabledList, showSightlines, focCurve, patternModeIdx, scheme, railCheck);
                // Taken right after the logic returns so the wrap= figure measures only the time
                // spent writing outputs.
                tWrapStart = System.Diagnostics.Stopwatch.GetTimestamp();
                computed = true;
            }
            catch (Exception ex)
            {
                // The exception text is kept for the Debug line; the error message shows it on the
                // component.
                lastCompExMsg = $"{ex.GetType().Name}: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {lastCompExMsg}"));
            }
            computeWatch.Stop();
            // On failure this is the time up to the throw.
            double computeMs = computeWatch.Elapsed.TotalMilliseconds;

            // The time spent writing the outputs is appended to the perf line as wrap=
            if (computed)
            {
                // One tier index per map item; every per-seat list below is branched with this
                // same list, so they must be in the same seat order as mapData.items.
                var tiers = new List<int>(mapData.items.Count);
                foreach (var item in mapData.items) tiers.Add(item.tier);
                int tierCount = mapData.tier_count;
                SetItem("C-value Map Data", mapData);
                SetTree("Map Hatches", TierTree.Hatches(hatches, tiers, tierCount));
                SetTree("Seat Outlines", TierTree.Curves(outlines, tiers, tierCount));
                SetTree("Seat C-Values", TierTree.Numbers(cValues, tiers, tierCount));
                SetTree("Seat Statuses", TierTree.Strings(statuses, tiers, tierCount));
                SetTree("Seat Eyes", TierTree.Points(eyes, tiers, tierCount));
                SetTree("Seat Focals", TierTree.Points(focals, tiers, tierCount));
                // Effective focal curves are not per seat, so they carry their own tier list from
                // the logic.
                SetTree("Effective Focal Curves", TierTree.Curves(effFocAll, effFocTier, tierCount));
                SetTree("Sightlines", TierTree.CurvesN(sightlines, tiers, tierCount));
                SetList("Report", reportLines);
                // Only reached on success; the failure branch writes fixed skip markers instead.
                warningInfo = Diag.SurfaceInfo(this, warnings);
                Diag.DumpDbg(this, dbg, surfInfo);
                // Converts stopwatch ticks to milliseconds; for example 2,500,000 ticks at a
                // frequency of 10,000,000 per second gives 250, appended as "wrap=250".
                perfMsg = $"{perfMsg} wrap={(System.Diagnostics.Stopwatch.GetTimestamp() - tWrapStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:F0}";
            }
            else
            {
                surfInfo = "FAILED (exception)";
                warningInfo = "SKIP(exception)";
            }
            // Fields are joined with " | " in a fixed order, so each solve's Debug line reads the
            // same way whether or not it succeeded.
            SetItem("Debug", $"{BuildInfra(contractCount)} | {resultTag} | hatch_pattern={patternModeIdx}({hatchMode}) | {surfInfo} | warnings={warningInfo} | compute_ms={computeMs:F1} | {perfMsg} | exception={lastCompExMsg}");

            // Outputs are addressed by name, so a port added later does not shift the others
            int OutputIndex(string name)
            {
                // Linear search by port name, returning -1 when no port has that name, in which
                // case the setters below do nothing.
                for (int i = 0; i < Params.Output.Count; i++)
                {
                    if (Params.Output[i].Name == name)
                    {
                        return i;
                    }
                }
                return -1;
            }

            void SetList(string name, IEnumerable values)
            {
                int idx = OutputIndex(name);
                if (idx >= 0)
                {
                    DA.SetDataList(idx, values);
                }
            }

            void SetItem(string name, object value)
            {
                int idx = OutputIndex(name);
                if (idx >= 0)
                {
                    // The value passes through Diag.PortValue, together with the port name, before
                    // it is set.
                    DA.SetData(idx, Diag.PortValue(name, value));
                }
            }

            void SetTree(string name, IGH_Structure tree)
            {
                int idx = OutputIndex(name);
                if (idx >= 0)
                {
                    DA.SetDataTree(idx, tree);
                }
            }
        }

        /// <summary>
        /// Returns the value a GH_ObjectWrapper carries, or the object itself when it is not wrapped.
        /// </summary>
        private static object? Unwrap(object? o)
        {
            // Pattern matching unwraps only a GH_ObjectWrapper; null and any other object come
            // back as given.
            return (o is GH_ObjectWrapper gw) ? gw.Value : o;
        }

        // contract:    number of loaded assemblies named like the contract assembly.
        // logic:       mvid prefix of the logic assembly that served this solve.
        // vl_populate: outcome of the last ValueList refresh.
        private string BuildInfra(int contractCount)
        {
            // "N" formats the module version id as 32 hex digits without hyphens; the first 8 are
            // enough to tell loaded builds of the logic assembly apart in the Debug line.
            string mvid = typeof(Analysis004Logic).Assembly.ManifestModule.ModuleVersionId
                .ToString("N").Substring(0, 8);
            return $"[{Diag.CompId(this)} (ANTLION-CMAP-SEAT)] mode=static | contract={contractCount} | logic=Analysis004Logic | asm_mvid={mvid} " +
                   $"| vl_populate={_lastVlPopulate}";
        }

        /// <summary>
        /// Rewrites the ValueList wired into Focal Aim Mode so it holds exactly the current options.
        /// An old file's ValueList may still hold a value that nothing accepts any more.
        /// </summary>
        /// <param name="scheduleExpire">
        /// True while solving: the changed ValueList is expired on a scheduled solution instead of inline.
        /// </param>
        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                // Only input 4 is refreshed, addressed by index, so it must stay the Focal Aim
                // Mode port.
                int changed = PopulateOne(Params.Input[4], Antlion.Contract.PortValueLists.CmapFocalModes, scheduleExpire);
                _lastVlPopulate = $"OK(changed={changed})";
            }
            catch (Exception ex)
            {
                // The failure is recorded instead of thrown, so neither AddedToDocument nor
                // SolveInstance is interrupted by a ValueList problem.
                _lastVlPopulate = $"FAIL: {ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// Replaces the items of every ValueList source of <paramref name="param"/> whose item names
        /// differ from <paramref name="options"/>. Returns how many lists were changed.
        /// </summary>
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            // Every source is checked; sources that are not ValueLists are skipped.
            foreach (IGH_Param src in param.Sources)
            {
                if (src is not GH_ValueList vl)
                {
                    continue;
                }
                // Item names are compared in order; an already-matching list is left alone and not
                // expired, so the rewrite-and-expire happens once rather than on every solve.
                if (vl.ListItems.Select(static it => it.Name).SequenceEqual(options))
                {
                    continue;
                }
                vl.ListItems.Clear();
                foreach (string it in options)
                {
                    // The expression is the option in quotes, so the list outputs it as text.
                    vl.ListItems.Add(new GH_ValueListItem(it, $"\"{it}\""));
                }
                changed++;
                if (scheduleExpire)
                {
                    // The new items are already in place; the expiry runs in a solution scheduled
                    // 10 ms later, and nothing is scheduled when the component has no document.
                    OnPingDocument()?.ScheduleSolution(10, doc =>
                    {
                        vl.ExpireSolution(true);
                    });
                }
                else
                {
                    // Expired at once, which is only requested outside a solution.
                    vl.ExpireSolution(true);
                }
            }
            return changed;
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-analysis-c-value-seat");

        // Grasshopper matches saved components to their class by this GUID, so changing it stops
        // existing definitions from loading this component.
        public override Guid ComponentGuid =>
            new Guid("1038330f-9ffd-4725-a1ee-3abc6307bb3e");
    }
}
