/*
 * Turns a 3D bowl build result and per-tier railing settings into railing solids and their guide
 * curves, grouped into one branch per tier. SolveInstance first wraps data access with the Panel
 * Values bundle and re-syncs the Side Top Mode value list. It then reads the ten value ports and
 * passes everything to Rail001Logic.RunRail001, unpacking its tuple into a combined tree, four
 * per-kind trees and a curve tree. Value-list repair also runs when the component is added to a
 * document, and it records its outcome in a field that the Debug string reads. Debug is written
 * even when the logic call throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;

namespace Antlion.Shell;

[SynoFen.Licensing.LicenseGated(new[] { "antlion.core" })]
public class AntlionRail001Component : AntlionComponent
{
    // The display name differs from the nickname only by a leading U+200A hair-space character.
    public AntlionRail001Component()
        : base("\u200ARail 3D", "Rail 3D",
            Desc.Wrap("Builds the railings and parapets as solids — the front barrier, the rear parapet, the edges left by a cut, and the walls around entrance openings. In a bowl assembled from several stands, a per-tier list shorter than the assembled tier count is read per stand: three values set tiers 1, 2 and 3 of every stand. Give one per assembled tier to set each on its own."),
            "Antlion", "Bowl")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.quarternary;

    // Registration order fixes the input indices: 0 Build Result through 10 Panel Values.
    // GetDataList calls in SolveInstance, pManager[10] and Params.Input[1] in PopulateValueLists
    // all rely on these numbers, so reordering ports breaks them.
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Build Result", "BRD",
            "The 3D bowl from Stand 3D Plus. This one wire is the only input needed", GH_ParamAccess.item);
        // Only Build Result and Panel Values are marked optional here; the other ports are
        // registered with default values instead.
        pManager[0].Optional = true;
        // The default is the first entry of RailSideTopModes, the same array PopulateOne writes
        // into any value list wired to this port.
        pManager.AddTextParameter("Side Top Mode", "▾ SideTop",
            Desc.Wrap("How tall the cut-edge parapet is along its run - one per tier. Hold Side H keeps Side H the whole way, so it meets the rear parapet at a step. Blend to Rear H starts at Side H and eases to Rear H by the back, so the two meet flush (default Hold Side H)"),
            GH_ParamAccess.list, PortValueLists.RailSideTopModes[0]);
        pManager.AddNumberParameter("Front Skirt Depths", "Front Sk",
            Desc.Wrap("How far the front parapet drops below the first tread - one per tier. Leave it at -1 to use the barrier depth from Section Plus. 0 = no skirt"),
            GH_ParamAccess.list, -1.0);
        pManager.AddNumberParameter("Side Heights", "Side H",
            Desc.Wrap($"Height of the parapet along a cut edge, measured above each tread - one per tier. 0 leaves the side railings out (default {Units.NormText(1200.0, 42.0)})"),
            GH_ParamAccess.list, Units.Norm(1200.0, 42.0));
        pManager.AddNumberParameter("Side Skirt Depths", "Side Sk",
            Desc.Wrap("How far the cut-edge parapet drops below the tread at each end of its run - in between it hangs lower still, covering the cut face and the structure below - one per tier. Leave it at -1 to use the barrier depth from Section Plus. 0 = no skirt"),
            GH_ParamAccess.list, -1.0);
        pManager.AddNumberParameter("Rear Heights", "Rear H",
            Desc.Wrap($"Height of the rear parapet above the last tread - one per tier. 0 leaves it out, the same as switching it off (default {Units.NormText(1200.0, 42.0)})"),
            GH_ParamAccess.list, Units.Norm(1200.0, 42.0));
        pManager.AddNumberParameter("Rear Skirt Depths", "Rear Sk",
            Desc.Wrap("How far the rear parapet drops below the last tread - one per tier. Leave it at -1 to use the barrier depth from Section Plus. 0 = no skirt"),
            GH_ParamAccess.list, -1.0);
        pManager.AddNumberParameter("Opening Rail Heights", "Open H",
            Desc.Wrap("Height of the parapet around an entrance opening, above the tread - one per tier. Leave it at -1 to follow the front parapet height from Section Plus (no front parapet in the section = no opening parapet either). Give a height to use that instead - it still meets the front parapet at its height where the two join. 0 leaves it out"),
            GH_ParamAccess.list, -1.0);
        pManager.AddNumberParameter("Side Base Runs", "Side Run",
            Desc.Wrap("How far the underside of the cut-edge parapet runs level from the front before it starts to climb, hiding the structure below - one per tier. -1 = the depth of the first row, 0 = climbs right away"),
            GH_ParamAccess.list, -1.0);
        pManager.AddBooleanParameter("Rear Enabled", "Rear On",
            "Build the rear parapet at the back of each tier (default true)", GH_ParamAccess.list, true);
        pManager.AddGenericParameter("Panel Values", "Panel",
            "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
        // Index 10 is Panel Values, the eleventh port registered above.
        pManager[10].Optional = true;
    }

    // SolveInstance finds outputs by Name through OutIndex, so these names must match the strings
    // used there exactly.
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Rail Result", "RLD", "All the railings as one object - solids, their kinds and tiers", GH_ParamAccess.item);
        pManager.AddBrepParameter("Railing Breps", "Rails", "One branch per tier. Every railing as a solid, all kinds together", GH_ParamAccess.tree);
        pManager.AddBrepParameter("Front Rails", "Front", "One branch per tier. The front parapet at the leading edge of each tier", GH_ParamAccess.tree);
        pManager.AddBrepParameter("Side Rails", "Side", "One branch per tier. The parapet along each cut edge, rising with the treads", GH_ParamAccess.tree);
        pManager.AddBrepParameter("Rear Rails", "Rear", "One branch per tier. The parapet at the back of each tier", GH_ParamAccess.tree);
        pManager.AddBrepParameter("Opening Rails", "Open", "One branch per tier. The parapet around each entrance opening, climbing along its sides and level across the back", GH_ParamAccess.tree);
        pManager.AddCurveParameter("Rail Curves", "Rail Crv", "One branch per tier. The lines each railing was built along", GH_ParamAccess.tree);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        // Indices 2 to 5 are Front, Side, Rear and Opening Rails, whose breps are subsets of
        // Railing Breps at index 1.
        for (int i = 2; i <= 5; i++)
        {
            // The per-kind outputs are hidden from preview; the data is still there.
            if (pManager[i] is IGH_PreviewObject p) p.Hidden = true;
        }
    }

    // This string is only reported in Debug; it is not derived from the type, so renaming the
    // logic class does not update it.
    private const string LogicTypeNameConst = "Rail001Logic";

    // MVID of the loaded Logic assembly (first 8 hex), surfaced in the component's Debug output.
    private static string LogicMvid =>
        typeof(Rail001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

    // Outcome of the last value-list populate step, surfaced in the component's Debug.
    private string _lastVlPopulate = "n/a";

    // scheduleExpire is false here, so a repaired list is expired at once rather than on a
    // scheduled solution.
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Repair any value lists in this saved document carrying a stale/short list.
        PopulateValueLists(scheduleExpire: false);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // A blocked solve returns before any output is set, so not even Debug is written.
        if (SynoFen.Licensing.GhGate.Blocked(this))
            return;

        DA = PanelIntake.Wrap(this, DA,            // wired ports always win; panel fills the rest
            "Panel Values");

        // Re-populate value lists whose options differ, so these ports always present
        // their full options.
        PopulateValueLists(scheduleExpire: true);

        // The name falls back to "Contract" if the assembly name is null.
        var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
        // This counts how many loaded assemblies share the Contract assembly's name. A count above
        // 1 means two copies are loaded, which can make the BuildResult cast fail and leave
        // buildResult null.
        int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(
            a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        // A missing input or a wrapped object that isn't a BuildResult leaves buildResult null.
        // Logic still runs, and every tree then has zero branches.
        BuildResult? buildResult = null;
        // ScriptVariable unwraps the goo, and the as-cast yields null for any other type.
        IGH_Goo? buildGoo = null;
        if (DA.GetData(0, ref buildGoo) && buildGoo != null)
            buildResult = buildGoo.ScriptVariable() as BuildResult;
        // Indices follow registration order, not the order of these reads; for example Rear
        // Enabled is port 9 but is read before ports 5 to 8.
        List<double> frontSkirts = new(); DA.GetDataList(2, frontSkirts);
        List<double> sideHeights = new(); DA.GetDataList(3, sideHeights);
        List<double> sideSkirts = new(); DA.GetDataList(4, sideSkirts);
        List<bool> rearEnabled = new(); DA.GetDataList(9, rearEnabled);
        List<double> rearHeights = new(); DA.GetDataList(5, rearHeights);
        List<double> rearSkirts = new(); DA.GetDataList(6, rearSkirts);
        List<double> openingHeights = new(); DA.GetDataList(7, openingHeights);
        List<double> sideBaseRuns = new(); DA.GetDataList(8, sideBaseRuns);
        List<string> sideTopModes = new(); DA.GetDataList(1, sideTopModes); // ▾ string dropdown

        RailResult? railResult = null;
        // These start as empty lists so that, if RunRail001 throws, the later code still has
        // non-null values.
        var breps = new List<Rhino.Geometry.Brep>();
        var brepTiers = new List<int>();
        var curveTiers = new List<int>();
        var brepTypes = new List<string>();
        var warnings = new List<string>();
        var dbgLines = new List<string>();

        var curves = new List<Rhino.Geometry.Curve>();
        string railSummary = "";
        // computed gates every output except Debug.
        bool computed = false; string exceptionSummary = "none";
        var computeWatch = Stopwatch.StartNew();
        // Wrap the Logic call defensively: any exception (Logic/Contract
        // type mismatch, TypeLoadException, etc.) must NOT bubble out of
        // the compute phase and bury the debug report.
        try
        {
            (railResult, breps, brepTiers, brepTypes, curves, curveTiers, warnings, (railSummary, dbgLines)) =
                Rail001Logic.RunRail001(
                    buildResult, frontSkirts, sideHeights, sideSkirts, rearEnabled,
                    rearHeights, rearSkirts, openingHeights, sideBaseRuns, sideTopModes);
            // This is reached only after the whole tuple has been deconstructed, so a throw inside
            // the call leaves computed false.
            computed = true;
        }
        catch (Exception ex) { exceptionSummary = ex.GetType().Name + ": " + ex.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {exceptionSummary}")); }
        // The timing covers failed runs too, so compute_ms is reported in both paths.
        computeWatch.Stop();
        double computeMs = computeWatch.Elapsed.TotalMilliseconds;

        // This placeholder survives only when the logic call threw.
        string warningsInfo = "warnings=SKIP(exception)";
        if (computed)
        {
            // A null railResult leaves Rail Result unset while the trees are still filled.
            if (railResult is not null)
            {
                int iRes = OutIndex("Rail Result");
                if (iRes >= 0) DA.SetData(iRes, new GH_ObjectWrapper(railResult));
            }

            // One branch per tier the bowl is assembled at, even a tier with
            // nothing in it.
            int tierCount = buildResult?.seat_result?.sections?.Count ?? 0;

            // The breps whose structural kind is the given kind, per tier.
            Grasshopper.Kernel.Data.GH_Structure<GH_Brep> KindTree(string kind)
            {
                // breps, brepTypes and brepTiers are parallel lists matched by index. A brep with
                // no type entry is skipped, and one with no tier entry goes to tier 0. For
                // example, with 3 breps and types ["FRONT","REAR"], KindTree("FRONT") gets only
                // brep 0 and the third brep is in no kind tree.
                var bs = new List<Rhino.Geometry.Brep>();
                var ts = new List<int>();
                for (int i = 0; i < breps.Count; i++)
                {
                    if (i >= brepTypes.Count
                        || !string.Equals(brepTypes[i], kind, StringComparison.Ordinal))
                        continue;
                    bs.Add(breps[i]);
                    ts.Add(i < brepTiers.Count ? brepTiers[i] : 0);
                }
                // All kind trees share tierCount, so a given branch index points to the same tier
                // across the Rails, Front, Side, Rear and Opening outputs.
                return TierTree.Breps(bs, ts, tierCount);
            }

            // Outputs that can't be found by name are silently skipped.
            void SetTree(string nm, Grasshopper.Kernel.Data.IGH_Structure tr)
            { int i = OutIndex(nm); if (i >= 0) DA.SetDataTree(i, tr); }
            SetTree("Railing Breps", TierTree.Breps(breps, brepTiers, tierCount));
            // Kind strings are compared ordinally, so case must match what the logic emits; any
            // other kind appears only in Railing Breps.
            SetTree("Front Rails",  KindTree("FRONT"));
            SetTree("Side Rails",   KindTree("CUT_SIDE"));
            SetTree("Rear Rails",   KindTree("REAR"));
            SetTree("Opening Rails", KindTree("OPENING_WALL"));
            SetTree("Rail Curves",  TierTree.Curves(curves, curveTiers, tierCount));

            // Diag.Surface returns the summary text that goes into Debug.
            warningsInfo = Diag.Surface(this, warnings);
            Diag.DumpDbg(this, dbgLines, railSummary);
        }
        else { railSummary = "rail=SKIP(exception)"; } // fallthrough: Debug still emits

        // Both the success path and the exception path reach here, so Debug carries the exception
        // text when the call failed.
        int iDbg = OutIndex("Debug");
        if (iDbg >= 0)
            Diag.SetDebug(DA, iDbg, RailInfra(contractCount) + " | " + railSummary + " | compute_ms=" + computeMs.ToString("F1") + " | " + warningsInfo + " | exception=" + exceptionSummary);
    }

    // The text assembles the component id, the count of loaded Contract assemblies, the logic type
    // name, the assembly MVID prefix and the last value-list outcome, separated by " | ".
    private string RailInfra(int contractCount) =>
        "[" + Diag.CompId(this) + " (ANTLION-RAIL-001)] mode=static | contract=" + contractCount.ToString()
        + " | logic=" + LogicTypeNameConst + " | asm_mvid=" + LogicMvid + " | vl_populate=" + _lastVlPopulate;

    // Any exception is caught and stored in _lastVlPopulate, so a failed repair never stops the
    // solve and shows up in Debug instead.
    private void PopulateValueLists(bool scheduleExpire) // the shared Side Top Mode dropdown list
    {
        try
        {
            // p1 is the number of wired value lists that were rewritten; it is 0 when all of them
            // already matched.
            int p1 = PopulateOne(Params.Input[1], PortValueLists.RailSideTopModes, scheduleExpire); // Side Top Mode (input 1)
            _lastVlPopulate = $"OK(changed={p1})";
        }
        catch (Exception ex) { _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message; }
    }

    // Only GH_ValueList sources whose item names differ in content or order from options are
    // rebuilt. Matching lists are left untouched, so repeated solves do not keep expiring them.
    private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
    {
        int changed = 0;
        foreach (var src in param.Sources)
        {
            if (src is Grasshopper.Kernel.Special.GH_ValueList vl &&
                !vl.ListItems.Select(it => it.Name).SequenceEqual(options))
            {
                vl.ListItems.Clear();
                foreach (var s in options)
                    vl.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(s, "\"" + s + "\""));
                changed++;
                // During a solve the expiry is deferred through ScheduleSolution with a 10 ms
                // delay instead of expiring the source in the middle of the running solution.
                if (scheduleExpire)
                    OnPingDocument()?.ScheduleSolution(10, d => vl.ExpireSolution(true));
                else
                    vl.ExpireSolution(true);
            }
        }
        return changed;
    }

    protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-rail-3d");

    // This is a linear search by output Name that returns the first match, or -1 when no output
    // has that name.
    private int OutIndex(string nm)
    {
        for (int i = 0; i < Params.Output.Count; i++)
            if (Params.Output[i].Name == nm) return i;
        return -1;
    }

    // Grasshopper uses this GUID to identify the component in saved documents, so changing it
    // orphans existing instances.
    public override Guid ComponentGuid => new Guid("a3c9e5f1-6d28-4b74-9e07-4f8b2c6d0a83");
}
