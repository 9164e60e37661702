/*
 * Builds vomitory solids for a Grasshopper bowl model. It reads a seat layout and the vomitory
 * settings by port name and passes them to Vom3d001Logic.RunVom3d001, which returns breps, curves,
 * an updated layout and diagnostics. Breps and curves are grouped into one branch per section
 * through TierTree. The returned layout is output only when it is not null, and an exception from
 * the logic becomes an error message with no geometry set. Wired Stair Side Mode and Band Opening
 * Mode value lists are rebuilt from PortValueLists when the component is added and on each
 * unblocked solve, and a Debug string records timing, assembly identity and how that rebuild went.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell;

[LicenseGated("antlion.core")]
public class AntlionVom3d001Component : AntlionComponent
{
    /// <summary>
    /// Used only as a label in the Debug header built by VomInfra.
    /// </summary>
    private const string LogicTypeNameConst = "Vom3d001Logic";
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, and [..8] keeps the first eight, so Debug
    /// shows which build of the assembly holding Vom3d001Logic was loaded.
    /// </summary>
    private static string LogicMvid
        => typeof(Vom3d001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

    /// <summary>
    /// The display name starts with three U+200A hair spaces before "Vom 3D". The component is
    /// placed in the "Antlion" tab, "Bowl" panel.
    /// </summary>
    public AntlionVom3d001Component()
        : base("\u200A\u200A\u200AVom 3D", "Vom 3D",
               Desc.Wrap("Builds the vomitories as solids — the side and end walls, the portal opening punched through, and the stair or ramp down to the concourse."),
               "Antlion", "Bowl") { }

    /// <summary>
    /// Puts the component in the fourth exposure group of its panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    /// <summary>
    /// Result of the last PopulateValueLists run, reported in Debug. It stays "n/a" until that
    /// method first runs.
    /// </summary>
    string _lastVlPopulate = "n/a";

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Optional. When nothing is wired, seatResult stays null and is still handed to the logic.
        pManager.AddGenericParameter("Seat Result", "SRD", "The 2D layout, from Seat or a Cut. It carries the footprints and tread ranges", GH_ParamAccess.item);
        pManager[0].Optional = true;
        // Defaults come from Units.Norm, the same call SolveInstance uses as its fallback, so the
        // port default and the code default agree.
        pManager.AddNumberParameter("Wall Thickness", "Wall T", "Thickness of the vomitory walls, measured inward (default " + Units.NormText(150, 6) + ")", GH_ParamAccess.item, Units.Norm(150, 6));
        pManager.AddNumberParameter("Wall Rise", "Wall R", "How far the end wall rises above the tread behind it (default " + Units.NormText(600, 24) + ")", GH_ParamAccess.item, Units.Norm(600, 24));
        // List inputs with no port default. When unwired, an empty list reaches the logic.
        pManager.AddNumberParameter("Opening Widths", "Open W", "Clear width of the portal through the end wall - one per tier (default " + Units.NormText(2700, 108) + ")", GH_ParamAccess.list);
        pManager[3].Optional = true;
        pManager.AddNumberParameter("Opening Heights", "Open H", "Clear height of the portal from the vomitory floor - one per tier (default " + Units.NormText(2400, 96) + ")", GH_ParamAccess.list);
        pManager[4].Optional = true;
        pManager.AddNumberParameter("Stair Width", "Stair W", "Width of each stair strip, inside the side wall. Type 2 only (default " + Units.NormText(1200, 48) + ")", GH_ParamAccess.item, Units.Norm(1200, 48));
        pManager.AddTextParameter("Stair Side Mode", "▾ Stair", "Which side the stairs run down: NONE, LEFT, RIGHT or BOTH - one per tier. Type 2 only (default BOTH)", GH_ParamAccess.list);
        pManager[6].Optional = true;
        // An integer port whose wired value list shows labels (from Vom3dBandOpeningLabels) but
        // emits the matching values.
        pManager.AddIntegerParameter("Band Opening Mode", "▾ Band", Desc.Wrap("Which end of each vomitory band bent along the rings (drawn in Custom Voms of Custom Seat) keeps its door: BOTH, LEFT or RIGHT - one per band, numbered in Custom Voms order from tier 1 (the Custom Seat message lists the numbers); the last value fills the rest. LEFT is the end towards higher axis numbers - the left end seen from the field on a closed bowl. With several sections, give each section's Vom 3D the same value for a band they share - Assemble Bowl points out a band left open at an end another section closes (default BOTH)"), GH_ParamAccess.list);
        pManager[7].Optional = true;
        // Read through PanelIntake.Wrap by this exact name, so renaming the port would disconnect
        // the bundle.
        pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
        pManager[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // Only set when the logic returns a layout. Otherwise the output is left empty.
        pManager.AddGenericParameter("Seat Result", "SRD", "The layout back again, cut range widened for stepped vomitories. Wire THIS on, not the original", GH_ParamAccess.item);
        pManager.AddBrepParameter("Vom Breps", "Vom 3D", "One branch per tier. Walls, portal surround, and the stair or ramp", GH_ParamAccess.tree);
        pManager.AddCurveParameter("Vom Curves", "Vom Crv", "One branch per tier. The lines the walls were built along", GH_ParamAccess.tree);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Passing false expires any rebuilt value list at once, since no solution is running yet.
        PopulateValueLists(false);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // A blocked gate returns before any output is set.
        if (GhGate.Blocked(this)) return;
        // Every later GetData call goes through the wrapper, which merges the panel bundle with
        // wired inputs.
        DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
        // Passing true makes PopulateValueLists schedule value-list expiry instead of expiring
        // lists in the middle of this solve.
        this.PopulateValueLists(true);

        // Counts loaded assemblies whose simple name matches the Contract assembly (ordinal
        // compare), for the Debug header. If the name is null, "Contract" is used.
        string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
        int contractCount = AppDomain.CurrentDomain.GetAssemblies()
            .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        SeatResult seatResult = null;
        IGH_Goo seatGoo = null;
        if (DA.GetData(0, ref seatGoo) && seatGoo != null)
        {
            // The `as` cast yields null for any goo that does not unwrap to a SeatResult.
            seatResult = seatGoo.ScriptVariable() as SeatResult;
        }

        // Each input is looked up by name, so a port that is absent on an older instance leaves
        // the local at its default, and declaration order does not matter.
        double wallThickness = Units.Norm(150, 6);
        int idxWallThickness = IndexOfInput("Wall Thickness");
        if (idxWallThickness >= 0) DA.GetData(idxWallThickness, ref wallThickness);

        double wallRise = Units.Norm(600, 24);
        int idxWallRise = IndexOfInput("Wall Rise");
        if (idxWallRise >= 0) DA.GetData(idxWallRise, ref wallRise);

        List<double> openingWidths = new List<double>();
        int idxOpeningWidths = IndexOfInput("Opening Widths");
        if (idxOpeningWidths >= 0) DA.GetDataList(idxOpeningWidths, openingWidths);

        List<double> openingHeights = new List<double>();
        int idxOpeningHeights = IndexOfInput("Opening Heights");
        if (idxOpeningHeights >= 0) DA.GetDataList(idxOpeningHeights, openingHeights);

        List<string> stairSideModes = new List<string>();
        int idxStairSideMode = IndexOfInput("Stair Side Mode");
        if (idxStairSideMode >= 0) DA.GetDataList(idxStairSideMode, stairSideModes);

        double stairWidth = Units.Norm(1200, 48);
        int idxStairWidth = IndexOfInput("Stair Width");
        if (idxStairWidth >= 0) DA.GetData(idxStairWidth, ref stairWidth);

        List<int> bandOpeningModes = new List<int>();
        int idxBandOpeningMode = IndexOfInput("Band Opening Mode");
        if (idxBandOpeningMode >= 0) DA.GetDataList(idxBandOpeningMode, bandOpeningModes);

        // Type and stair code inputs moved to Vomitory; flag instances that still carry the old ports
        var retired = new[] { "vom_type", "max_riser", "min_going", "max_stair_rise", "stair_clearance", "landing_depth" }.Where(HasInput).ToList();
        // Only a warning. The computation still runs with whatever the current ports supply.
        if (retired.Count > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                Diag.Wrap("This instance still has retired input ports (" + string.Join(", ", retired) + "). Type and stair code values moved to Vomitory — replace this component."));

        // Pre-initialised so they hold empty values if the logic throws. They are only used when
        // ok is true.
        List<Brep> breps = new List<Brep>();
        List<int> brepTiers = new List<int>();
        List<int> sectionPath = new List<int>();
        List<Curve> curves = new List<Curve>();
        SeatResult outSeatRD = null;
        List<string> warnings = new List<string>();
        List<string> dbg = new List<string>();
        string vomitoryInterpDbg = "";
        bool ok = false;
        string exMessage = "none";
        string stageDbg = "perf_ms: n/a";
        // Times just the RunVom3d001 call, reported as compute_ms.
        var sw = Stopwatch.StartNew();
        try
        {
            (
                _,
                breps,
                brepTiers,
                _,
                curves,
                sectionPath,
                outSeatRD,
                (warnings,
                vomitoryInterpDbg,
                dbg,
                stageDbg)
            ) = Vom3d001Logic.RunVom3d001(
                seatResult,
                wallThickness,
                wallRise,
                openingWidths,
                openingHeights,
                stairSideModes,
                stairWidth,
                bandOpeningModes);
            // Set only after the call returns, so any throw leaves ok false and skips output
            // assignment.
            ok = true;
        }
        catch (Exception ex)
        {
            // The same text goes to the runtime error and to the exception field of Debug.
            exMessage = ex.GetType().Name + ": " + ex.Message;
            this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exMessage));
        }
        sw.Stop();
        double tMs = sw.Elapsed.TotalMilliseconds;

        string warnInfo = "warnings=SKIP(exception)";
        // Raw timestamp for the wrap stage: tree building, output setting and diagnostic
        // surfacing.
        long tWrap = Stopwatch.GetTimestamp();
        if (ok)
        {
            // One branch per section; fall back to the input layout when no result layout came back.
            SeatResult layout = outSeatRD ?? seatResult;
            // Zero when there is no layout or it has no sections list.
            int sectionCount = layout?.sections?.Count ?? 0;
            // Breps are placed by brepTiers and curves by sectionPath. Both trees use the same
            // section count.
            SetTree("Vom Breps", TierTree.Breps(breps, brepTiers, sectionCount));
            SetTree("Vom Curves", TierTree.Curves(curves, sectionPath, sectionCount));

            // Only override "Seat Result" output when we have a successful result.
            if (outSeatRD != null)
            {
                int idxSeatRDOut = IndexOfOutput("Seat Result");
                if (idxSeatRDOut >= 0)
                    DA.SetData(idxSeatRDOut, new GH_ObjectWrapper(outSeatRD));
            }

            // Diag.Surface returns the summary string shown in Debug.
            warnInfo = Diag.Surface(this, warnings);
            Diag.DumpDbg(this, dbg, vomitoryInterpDbg);
        }
        else
        {
            vomitoryInterpDbg = "vom3d=SKIP(exception)";
        }

        // Ticks times 1000 divided by Frequency gives milliseconds, so 30000 ticks at a 10,000,000
        // Hz frequency gives "3".
        stageDbg += " wrap=" + ((Stopwatch.GetTimestamp() - tWrap) * 1000.0 / Stopwatch.Frequency).ToString("F0");
        int idxDbg = IndexOfOutput("Debug");
        // Debug is always written when the port exists, even after an exception, with fields in
        // this fixed order.
        if (idxDbg >= 0) Diag.SetDebug(DA, idxDbg, VomInfra(contractCount)
            + " | " + vomitoryInterpDbg
            + " | compute_ms=" + tMs.ToString("F1")
            + " | " + warnInfo
            + " | " + stageDbg
            + " | exception=" + exMessage);

        // Returns -1 when no output by that name exists.
        int IndexOfOutput(string name)
        {
            // The first output with an exact, case-sensitive name match wins.
            for (int i = 0; i < Params.Output.Count; i++)
                if (Params.Output[i].Name == name) return i;
            return -1;
        }

        void SetTree(string name, IGH_Structure tree)
        {
            int idx = IndexOfOutput(name);
            // A missing output is skipped silently.
            if (idx >= 0) DA.SetDataTree(idx, tree);
        }
    }

    // Returns -1 when no input by that name exists.
    private int IndexOfInput(string name)
    {
        // Exact, case-sensitive match on Name. The first match wins.
        for (int i = 0; i < Params.Input.Count; i++)
            if (Params.Input[i].Name == name) return i;
        return -1;
    }

    private bool HasInput(string name) => IndexOfInput(name) >= 0;

    // Drive the Stair Side Mode and Band Opening Mode value lists from the contract
    // rather than hard-coding their entries in the document.
    private void PopulateValueLists(bool scheduleExpire)
    {
        // Any exception is caught and recorded in _lastVlPopulate, so a failed population never
        // stops the solve.
        try
        {
            int changed = 0;
            int idxMode = -1, idxBandMode = -1;
            for (int i = 0; i < Params.Input.Count; i++)
            {
                // Only the first port of each name is used.
                if (Params.Input[i].Name == "Stair Side Mode" && idxMode < 0) idxMode = i;
                else if (Params.Input[i].Name == "Band Opening Mode" && idxBandMode < 0) idxBandMode = i;
            }
            // Returns early with this label whenever neither port exists.
            if (idxMode < 0 && idxBandMode < 0) { _lastVlPopulate = "skip(no stair_side port)"; return; }
            // Stair side expressions are the names wrapped in quotes, so "BOTH" becomes the
            // expression "\"BOTH\"" and the list emits text. Band modes use separate label and
            // value arrays.
            if (idxMode >= 0) changed += PopulateOne(Params.Input[idxMode], PortValueLists.Vom3dStairSides,
                PortValueLists.Vom3dStairSides.Select(o => "\"" + o + "\"").ToArray(), scheduleExpire);
            if (idxBandMode >= 0) changed += PopulateOne(Params.Input[idxBandMode], PortValueLists.Vom3dBandOpeningLabels,
                PortValueLists.Vom3dBandOpeningValues, scheduleExpire);
            // The count covers value lists rebuilt across both ports.
            _lastVlPopulate = "OK(changed=" + changed + ")";
        }
        catch (Exception ex) { _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>
    /// Labels come from names[i] and expressions from exprs[i], so exprs must be at least as long
    /// as names.
    /// </summary>
    private int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
    {
        int changed = 0;
        foreach (IGH_Param source in param.Sources)
        {
            // Sources that are not value lists, such as panels or sliders, are left untouched.
            if (!(source is GH_ValueList vl)) continue;
            // SequenceEqual checks count and order, so a list that already matches is skipped and
            // is not expired again on each solve.
            if (vl.ListItems.Select(it => it.Name).SequenceEqual(names)) continue;
            // Names differ: rebuild the list from the contract.
            vl.ListItems.Clear();
            for (int i = 0; i < names.Length; i++)
                vl.ListItems.Add(new GH_ValueListItem(names[i], exprs[i]));
            // Counted once per rebuilt list.
            changed++;
            // During a solve the list is expired on a scheduled solution instead of directly.
            if (scheduleExpire) OnPingDocument()?.ScheduleSolution(10, d => vl.ExpireSolution(true));
            else vl.ExpireSolution(true);
        }
        return changed;
    }

    /// <summary>
    /// Builds the Debug header: component id, fixed code tag, contract assembly count, logic type
    /// label, module id prefix and value-list status.
    /// </summary>
    private string VomInfra(int contractCount)
    {
        return "[" + Diag.CompId(this) + " (ANTLION-VOM3D-001)]"
            + " mode=static"
            + " | contract=" + contractCount.ToString()
            + " | logic=" + LogicTypeNameConst
            + " | asm_mvid=" + LogicMvid
            + " | vl_populate=" + _lastVlPopulate;
    }

    /// <summary>
    /// Icon is loaded by key through IconLoader.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-vom-3d");

    /// <summary>
    /// Grasshopper identifies the component in saved documents by this GUID, so changing it breaks
    /// existing definitions.
    /// </summary>
    public override Guid ComponentGuid =>
        new Guid("b7d1a3f9-2c46-4e58-9a1b-3f6c8d2e5a91");
}
