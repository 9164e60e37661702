/*
 * A Grasshopper component that places vomitories in the bowl. It reads the stand sections, axis
 * and 2D stand plus per-tier vomitory settings, taking each value from a wire or else from the
 * Input Panel bundle. It passes the first three through unchanged and hands everything to
 * VomitoryLogic.RunVomitory001. It then publishes the result object, a per-tier footprint tree,
 * section lines, section rectangles and a one-line debug string. Separately, it keeps any value
 * list wired into "Vom Type Mode" in step with a fixed label set, both on placement and on every
 * solve, and records the outcome in _lastVlPopulate for the debug string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using SynoFen.Licensing;

namespace Antlion.Shell;

[LicenseGated("antlion.core")]
public class AntlionVomitory001Component : AntlionComponent
{
    // Outcome of the last PopulateValueLists run
    private string _lastVlPopulate = "n/a";

    public AntlionVomitory001Component()
        : base("\u200A\u200A\u200A" + "Vomitory", "Vomitory",
               Desc.Wrap("Places the vomitories — the tunnels spectators enter the bowl through — in the tread rings, and sets how each one gets down to the concourse: flat, stepped, stair or ramp."),
               "Antlion", "Bowl")
    { }

    /// <summary>
    /// Tertiary exposure puts the component in the third group of its subcategory's toolbar panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// The pManager[n] indices in this method must match the order of the Add calls, so inserting a
    /// parameter means renumbering every later Optional line. SolveInstance reads ports 0–2 by
    /// position and every other input by name.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // These three inputs are generic so that upstream objects arrive wrapped. They are
        // unwrapped later with ScriptVariable and a type check.
        pManager.AddGenericParameter("Stand Sections", "SSD", "The tier sections, passed along the chain. Wire from Stand 2D SSD", GH_ParamAccess.list); pManager[0].Optional = true;
        pManager.AddGenericParameter("Axis", "Axis", "The axis system, passed along the chain. Wire from Stand 2D", GH_ParamAccess.item); pManager[1].Optional = true;
        pManager.AddGenericParameter("Stand 2D", "Stand 2D", "The 2D bowl the vomitories are cut into. Wire from Stand 2D", GH_ParamAccess.item); pManager[2].Optional = true;
        pManager.AddIntegerParameter("Vom Strides", "Stride", "Place a vomitory every N ring segments - one per tier (default 2)", GH_ParamAccess.list); pManager[3].Optional = true;
        // Start Index is not marked optional but carries a default of 0, so an unwired port still
        // yields a value.
        pManager.AddIntegerParameter("Vom Start Index", "Start Ix", "Which ring segment the first vomitory lands on (default 0)", GH_ParamAccess.item, 0);
        pManager.AddIntegerParameter("Vom Start Treads", "Start Tr", "Which tread the opening starts at, front row = 1 - one per tier (default 1)", GH_ParamAccess.list); pManager[5].Optional = true;
        pManager.AddIntegerParameter("Vom Type Mode", "▾ Type", "How each tier reaches the concourse: 1 BASIC, 2 STEPPED, 3 STAIR, 4 RAMP (default 1)", GH_ParamAccess.list); pManager[6].Optional = true;
        pManager.AddNumberParameter("Vom Widths", "Vom W", $"Clear width of the vomitory opening - one per tier (default {Units.NormText(3000, 120)})", GH_ParamAccess.list); pManager[7].Optional = true;
        // The default built here is repeated as the fallback in SolveInstance. Keep the two in
        // step.
        pManager.AddNumberParameter("Min Clearance", "Min Clr", $"Headroom kept over the flat parts. Openings that fall short are warned (default {Units.NormText(2400, 90)})", GH_ParamAccess.item, Units.Norm(2400, 90));
        pManager.AddNumberParameter("Stair Clearance", "Stair Clr", $"Headroom kept over the sloping part of a stair or ramp (default {Units.NormText(2100, 80)})", GH_ParamAccess.item, Units.Norm(2100, 80));
        pManager.AddNumberParameter("Vom Drops", "Drop", "How far the vomitory drops to reach the concourse - one per tier. Types 3 and 4 only (default 0)", GH_ParamAccess.list); pManager[10].Optional = true;
        pManager.AddNumberParameter("Landing Depths", "Land D", "Depth of the flat waiting space at the top - one per tier. 0 = the tread it replaces (Stepped) or the code minimum landing depth - a ramp needs a deeper landing than a stair (default 0)", GH_ParamAccess.list); pManager[11].Optional = true;
        pManager.AddNumberParameter("Ramp Slope", "Slope", "Ramp gradient as 1:N - 12 means 1 in 12. Type 4 only (default 12)", GH_ParamAccess.item, 12.0);
        pManager.AddNumberParameter("Mid Landing Depth", "Mid D", "Depth of each intermediate landing. 0 = code minimum (default 0)", GH_ParamAccess.item, 0.0);
        pManager.AddBooleanParameter("Vom Enabled", "Vom On", "Which tiers get vomitories - one per tier, empty = all on (default true)", GH_ParamAccess.list); pManager[14].Optional = true;
        pManager.AddBooleanParameter("Align Tiers", "Align", "On = vomitory axes derive from tier 1 and line up across tiers (default true)", GH_ParamAccess.item, true);
        pManager.AddBooleanParameter("Mid Landings", "Mid Land", "Break long descents with intermediate landings - one per tier (default true)", GH_ParamAccess.list); pManager[16].Optional = true;
        // PanelIntake.Wrap finds this port by its name "Panel Values", so renaming it breaks the
        // panel intake.
        pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item); pManager[17].Optional = true;
    }

    /// <summary>
    /// SolveInstance writes outputs by index 0–7, so this order is load-bearing. Debug must stay at
    /// index 7.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Vomitory", "VD", "The vomitories as one object - footprints, tread ranges, descent data. Wire into Seat", GH_ParamAccess.item);
        pManager.AddGenericParameter("Stand 2D", "Stand 2D", "Pass-through of the 2D bowl, unchanged. Wire straight on to Seat", GH_ParamAccess.item);
        pManager.AddGenericParameter("Stand Sections", "SSD", "Pass-through of the sections, unchanged. Wire straight on to Seat", GH_ParamAccess.list);
        pManager.AddGenericParameter("Axis", "Axis", "Pass-through of the axis, unchanged. It carries the axis numbers to Cut", GH_ParamAccess.item);
        pManager.AddCurveParameter("Vom Lines", "Vom Lns", "One branch per tier. The vomitory footprints in plan, empty branch when none", GH_ParamAccess.tree);
        pManager.AddCurveParameter("Section Lines", "Sec Lns", "The tier section lines the descent was worked out against", GH_ParamAccess.list);
        pManager.AddCurveParameter("Vom Section Rects", "Vom Sec", "The vomitory opening seen in section - what gets cut out of the stand", GH_ParamAccess.list);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    // Re-populate the value lists when the component lands on the canvas
    public override void AddedToDocument(GH_Document document)
    {
        // On placement the sync passes scheduleExpire false, so a mismatched value list is expired
        // directly rather than through ScheduleSolution.
        base.AddedToDocument(document);
        PopulateValueLists(scheduleExpire: false);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // LICENSE GATE -- clear message on the node, no solve.
        if (GhGate.Blocked(this)) return;

        // wire values win; anything not wired is read from Input Panel
        DA = PanelIntake.Wrap(this, DA, "Panel Values");

        // This runs on every solve so that a value list wired after placement also gets synced.
        // Once a list's labels match, PopulateOne leaves it alone and schedules nothing, which
        // stops the scheduled re-solve from looping.
        PopulateValueLists(scheduleExpire: true);

        // ---- which Contract build Grasshopper actually loaded ----
        string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
        // A count above 1 means two copies of the Contract assembly are loaded side by side. In
        // .NET, a type from one copy does not match the same-named type from the other, so the
        // `is`/`as` checks below would quietly drop inputs.
        int contractCount = AppDomain.CurrentDomain.GetAssemblies()
            .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        // ---- inputs ----
        var ssd = new List<StandSection>();
        // The raw goo list is kept so that the pass-through on output 2 forwards exactly what was
        // wired, including items that are not StandSection.
        var goos = new List<IGH_Goo>();
        if (DA.GetDataList(0, goos))
            foreach (var g in goos) if (g?.ScriptVariable() is StandSection sb) ssd.Add(sb);

        Axis? axis = null;
        IGH_Goo? axisGoo = null;
        // A wired object of the wrong type leaves axis null, but the original goo is still passed
        // through on output 3.
        if (DA.GetData(1, ref axisGoo) && axisGoo != null) axis = axisGoo.ScriptVariable() as Axis;

        Stand2DResult? stand2D = null;
        IGH_Goo? stand2DGoo = null;
        if (DA.GetData(2, ref stand2DGoo) && stand2DGoo != null) stand2D = stand2DGoo.ScriptVariable() as Stand2DResult;
        // The pass-throughs are written before the compute, so they reach downstream even if
        // RunVomitory001 throws.
        if (stand2DGoo != null) DA.SetData(1, stand2DGoo); // pass-through
        DA.SetDataList(2, goos); // pass-through
        if (axisGoo != null) DA.SetData(3, axisGoo); // pass-through

        // Each input is found by name. If no port has that name, the initialised default is kept;
        // unwired list inputs stay empty and go to the logic as empty lists.
        var stride = new List<int>();       { int ix = InputIndex("Vom Strides"); if (ix >= 0) DA.GetDataList(ix, stride); }
        int startIndex = 0;                  { int ix = InputIndex("Vom Start Index"); if (ix >= 0) DA.GetData(ix, ref startIndex); }
        var widths = new List<double>();     { int ix = InputIndex("Vom Widths"); if (ix >= 0) DA.GetDataList(ix, widths); }
        var startTreads = new List<int>();   { int ix = InputIndex("Vom Start Treads"); if (ix >= 0) DA.GetDataList(ix, startTreads); }
        double minClear = Units.Norm(2400, 90);    { int ix = InputIndex("Min Clearance"); if (ix >= 0) DA.GetData(ix, ref minClear); }
        var enabled = new List<bool>();      { int ix = InputIndex("Vom Enabled"); if (ix >= 0) DA.GetDataList(ix, enabled); }
        var alignTiers = true;               { int ix = InputIndex("Align Tiers"); if (ix >= 0) DA.GetData(ix, ref alignTiers); }

        var typeModes = new List<int>();     { int ix = InputIndex("Vom Type Mode"); if (ix >= 0) DA.GetDataList(ix, typeModes); }
        double stairClear = Units.Norm(2100, 80);  { int ix = InputIndex("Stair Clearance"); if (ix >= 0) DA.GetData(ix, ref stairClear); }
        var drops = new List<double>();      { int ix = InputIndex("Vom Drops"); if (ix >= 0) DA.GetDataList(ix, drops); }
        var landingDepths = new List<double>(); { int ix = InputIndex("Landing Depths"); if (ix >= 0) DA.GetDataList(ix, landingDepths); }
        double rampSlope = 12;               { int ix = InputIndex("Ramp Slope"); if (ix >= 0) DA.GetData(ix, ref rampSlope); }
        var midLandings = new List<bool>();  { int ix = InputIndex("Mid Landings"); if (ix >= 0) DA.GetDataList(ix, midLandings); }
        double midLandingDepth = 0;          { int ix = InputIndex("Mid Landing Depth"); if (ix >= 0) DA.GetData(ix, ref midLandingDepth); }

        // ---- compute ----
        VomitoryResult? result = null;
        var footprints = new List<Rhino.Geometry.Curve>();
        var rows = new List<Rhino.Geometry.Curve>();
        var sections = new List<Rhino.Geometry.Curve>();
        var indices = new List<int>();
        var messages = new List<string>();
        var infoMsgs = new List<string>();
        bool ran = false;
        string exception = "none";
        var sw = Stopwatch.StartNew();
        try
        {
            (result, footprints, indices, _, infoMsgs, messages, rows, sections) =
                VomitoryLogic.RunVomitory001(ssd, axis, stand2D, enabled, stride, startIndex, widths,
                    startTreads, minClear, alignTiers, typeModes, stairClear, drops, landingDepths,
                    rampSlope, midLandings, midLandingDepth);
            // ran is set only after a normal return, so outputs 0 and 4–6 are written only on
            // success.
            ran = true;
        }
        catch (Exception ex)
        {
            // The exception text is kept for the debug string. Result, footprint, section and
            // rectangle outputs are left unset for this solve.
            exception = ex.GetType().Name + ": " + ex.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exception));
        }
        sw.Stop();
        double computeMs = sw.Elapsed.TotalMilliseconds;

        // ---- outputs ----
        string warnsState = "warnings=SKIP(exception)";
        if (ran)
        {
            // A null result leaves output 0 empty but still writes the footprint tree and lists.
            if (result != null)
                DA.SetData(0, new GH_ObjectWrapper(result));
            // One branch per tier, even when that tier reports nothing.
            int tierCount = result?.tier_count ?? ssd.Count;
            DA.SetDataTree(4, TierTree.Curves(footprints, indices, tierCount));

            // Informational notices ride along in the same message list as the warnings, after
            // them, each marked [INFO].
            var allMessages = new List<string>(messages);
            // For example, messages ["A"] and infos ["B"] surface as ["A", "[INFO] B"].
            foreach (var m in infoMsgs) allMessages.Add("[INFO] " + m);
            // Diag.Surface returns a state string that is reused in the debug line.
            warnsState = Diag.Surface(this, allMessages);
            Diag.DumpDbg(this, allMessages, warnsState); // dev-only
            DA.SetDataList(5, rows);      // Section Lines
            DA.SetDataList(6, sections);  // Vom Section Rects
        }

        // "?" means the compute returned normally but gave no result object.
        string tiersStr = ran ? (result?.tier_count.ToString() ?? "?") : "SKIP(exception)";
        string outLines = ran ? footprints.Count.ToString() : "0";
        // one developer diagnostic output (last port).
        Diag.SetDebug(DA, 7,
            BuildInfra(contractCount)
            + " | tiers=" + tiersStr + " | vom=" + outLines
            + " | widths_in=[" + string.Join(",", widths.Select(v => v.ToString("F0"))) + "]"
            + " | compute_ms=" + computeMs.ToString("F1")
            + " | " + warnsState + " | exception=" + exception);
    }

    /// <summary>
    /// This is a linear search on the exact, case-sensitive parameter Name; the first match wins.
    /// It returns -1 when no input has that name, and callers then skip the read.
    /// </summary>
    private int InputIndex(string name)
    {
        for (int i = 0; i < Params.Input.Count; i++)
            if (Params.Input[i].Name == name) return i;
        return -1;
    }

    /// <summary>
    /// All failures are caught, so a value-list problem never stops the solve; the outcome string
    /// is kept for BuildInfra.
    /// </summary>
    private void PopulateValueLists(bool scheduleExpire)
    {
        try
        {
            int inIdx = -1;
            for (int i = 0; i < Params.Input.Count; i++)
                if (Params.Input[i].Name == "Vom Type Mode") { inIdx = i; break; }
            // If no input is named "Vom Type Mode", nothing is touched and the skip is recorded.
            if (inIdx < 0) { _lastVlPopulate = "skip(no vom_type port)"; return; }
            // The recorded count is the number of wired value lists that were rewritten this pass.
            int replaced = PopulateOne(Params.Input[inIdx], PortValueLists.VomitoryTypeLabels, PortValueLists.VomitoryTypeValues, scheduleExpire);
            _lastVlPopulate = $"OK(changed={replaced})";
        }
        catch (Exception e) { _lastVlPopulate = "FAIL: " + e.GetType().Name + ": " + e.Message; }
    }

    /// <summary>
    /// Only sources that are GH_ValueList are touched; any other source is ignored. exprs is
    /// indexed by names.Length, so both arrays are expected to be the same length.
    /// </summary>
    private int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
    {
        int replaced = 0;
        foreach (var source in param.Sources)
        {
            if (source is GH_ValueList vl)
            {
                // Only the labels are compared. A list whose labels already match keeps its items
                // and is not expired.
                if (!vl.ListItems.Select(it => it.Name).SequenceEqual(names))
                {
                    vl.ListItems.Clear();
                    for (int i = 0; i < names.Length; i++)
                        vl.ListItems.Add(new GH_ValueListItem(names[i], exprs[i]));
                    replaced++;
                    // During a solve the expire is deferred by 10 ms through ScheduleSolution
                    // rather than done inline.
                    if (scheduleExpire)
                        OnPingDocument()?.ScheduleSolution(10, d => vl.ExpireSolution(true));
                    else
                        vl.ExpireSolution(true);
                }
            }
        }
        // Each rewritten list is counted, so two stale value lists wired to the same port give 2.
        return replaced;
    }

    /// <summary>
    /// The module version id differs between builds of the logic assembly, so its first 8 hex
    /// characters show which VomitoryLogic build Grasshopper actually loaded.
    /// </summary>
    private string BuildInfra(int contractCount)
    {
        string logicMvid = typeof(VomitoryLogic).Assembly.ManifestModule.ModuleVersionId
                              .ToString("N").Substring(0, 8);
        return "[" + Diag.CompId(this) + " (ANTLION-VOMITORY-001)]"
            + " mode=static"
            + " | contract=" + contractCount
            + " | logic=VomitoryLogic"
            + " | asm_mvid=" + logicMvid
            + " | vl_populate=" + _lastVlPopulate;
    }

    /// <summary>
    /// The icon is loaded by its resource key "bowl-vomitory".
    /// </summary>
    protected override Bitmap? Icon => IconLoader.Load("bowl-vomitory");

    // Fixed GUID -- set once; never change for a released plugin
    public override Guid ComponentGuid => new Guid("293a4b5c-8697-4a8b-cd3e-2728293a4b5c");
}
