/*
 * A Grasshopper component that lays out seats, aisles, vomitories and wheelchair spaces from
 * user-drawn curves. It reads stand sections, an optional axis, a Stand 2D result, optional
 * vomitory settings and four per-tier curve trees, and hands them with the size settings to
 * Seat002Logic.RunSeat002. If that returns a result, CutGraceLogic.ApplyOpenEndOffset may shift
 * its open ends, and the flat output lists are then re-read from the shifted result. Each flat
 * curve list travels with a parallel list of tier indices, which TierTree.Curves turns back into
 * one branch per tier. Ports are found by name, and PopulateValueLists keeps any value list wired
 * into Aisle Side Mode filled, recording a status that appears in the Debug output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell
{
  [LicenseGated(new[] { "antlion.core" })]
  public class AntlionSeat002Component : AntlionComponent
  {
    // Status text of the last PopulateValueLists call, shown in the Debug line by BuildInfra; it
    // stays "n/a" until the first call.
    string _lastVlPopulate = "n/a";

    // Passes name, nickname, description, then the Antlion tab and the Bowl panel.
    public AntlionSeat002Component()
      : base(
          "\u200ACustom Seat",  // hair-space prefix: sort order trick
          "Custom Seat",
          Desc.Wrap("Same seat placement as Seat, but the vomitories, aisles and even the seats come from curves you draw instead of being generated. Use it where the automatic layout cannot express what you want."),
          "Antlion", "Bowl")
    { }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    // The Optional flags below are set by position right after each add: [1] Axis, [3] Vomitory,
    // [4] to [7] the custom curve trees, [10] Aisle Side Mode, [20] Panel Values. Inserting or
    // reordering a port shifts these indices, while SolveInstance reads every input by name.
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddGenericParameter("Stand Sections", "SSD", "The tier sections, passed along the chain. Wire from Stand 2D SSD", GH_ParamAccess.list);
      pManager.AddGenericParameter("Axis", "Axis", "The axis system from Stand 2D. Without it, curves are found from turn angles", GH_ParamAccess.item);
      pManager[1].Optional = true;
      pManager.AddGenericParameter("Stand 2D", "Stand 2D", "The tread rings seats are placed on. Wire from Stand 2D", GH_ParamAccess.item);
      pManager.AddGenericParameter("Vomitory", "VD", "Optional. How each tier gets down to the concourse - Vom Type Mode, drops, landings and clearances from Vomitory. Only these settings are used: your Custom Voms stay exactly as drawn, and each one is given its tier's stair, stepped or ramp descent. Wire from Vomitory VD", GH_ParamAccess.item);
      pManager[3].Optional = true;
      pManager.AddCurveParameter("Custom Voms", "Cust Vom", "One branch per tier. Draw each opening over the treads it spans: a closed rect, a band bent along the rings (4 corners, plus 2 per bend - split into rects, doors at both ends of the band - Vom 3D's Band Opening Mode can keep one), or a U-shaped outline (arms at or inside the bar's ends - split into arm, bar and arm). Two rects may share a segment only on different rows", GH_ParamAccess.tree);
      pManager[4].Optional = true;
      pManager.AddCurveParameter("Custom Steps", "Cust Step", "One branch per tier. Feed baked Aisles cells back, or draw your own - open curve = the aisle centerline, closed rect = one cell placing the aisle and its tread range", GH_ParamAccess.tree);
      pManager[5].Optional = true;
      pManager.AddCurveParameter("Custom Seats", "Cust Seat", "One branch per tier. A tier given seats here is only judged, not laid out", GH_ParamAccess.tree);
      pManager[6].Optional = true;
      pManager.AddCurveParameter("Custom Wheelchair Spaces", "Cust ♿", "One branch per tier. Draw each accessible space - wheelchair and companion alike - exactly where you want it. The rects are kept as drawn, seats underneath are removed, and automatic wheelchair units are replaced by yours - the accessible row itself stays cleared and merged", GH_ParamAccess.tree);
      pManager[7].Optional = true;
      // The trailing argument is the default used when nothing is wired, so these ports need no
      // Optional flag.
      pManager.AddIntegerParameter("Max Seats Per Run", "Max Run", "Longest run allowed when spectators can leave from both ends (default 28)", GH_ParamAccess.item, 28);
      pManager.AddIntegerParameter("Min Seats Per Run", "Min Run", "Shortest run worth keeping. Anything shorter is flagged POOR (default 4)", GH_ParamAccess.item, 4);
      // Registered without a default, so when unwired, and not filled from Panel Values, the list
      // read in SolveInstance stays empty.
      pManager.AddIntegerParameter("Aisle Side Mode", "▾ Side", Desc.Wrap("Where the end aisles go: BOTH, LEFT, RIGHT or NONE - one per tier, the last value fills the rest (default BOTH)"), GH_ParamAccess.list);
      pManager[10].Optional = true;
      // The description text and the default come from the same Units pair, so the stated default
      // matches the real one.
      pManager.AddNumberParameter("Seat Width", "Seat W", "Width of one seat (default " + Units.NormText(500, 20) + ")", GH_ParamAccess.item, Units.Norm(500, 20));
      pManager.AddNumberParameter("Seat Depth", "Seat D", "Depth of one seat (default " + Units.NormText(500, 20) + ")", GH_ParamAccess.item, Units.Norm(500, 20));
      pManager.AddNumberParameter("Aisle Width", "Aisle W", "Clear width of each aisle (default " + Units.NormText(1000, 48) + ")", GH_ParamAccess.item, Units.Norm(1000, 48));
      pManager.AddNumberParameter("Max Riser Step", "Max Step", "Comfortable rise per aisle step. Taller risers get up to 2 steps (default " + Units.NormText(180, 7) + ")", GH_ParamAccess.item, Units.Norm(180, 7));
      pManager.AddBooleanParameter("Aisle Split Mode", "Split", "Add a mid aisle to runs still too long. Tiers with Custom Steps use only your aisles (default true)", GH_ParamAccess.item, true);
      pManager.AddNumberParameter("Wheelchair Ratio Target", "♿ %", "Target share of wheelchair spaces, percent of capacity. Reporting only (default 0)", GH_ParamAccess.item, 0.0);
      pManager.AddNumberParameter("Wheelchair Space Width", "♿ W", Desc.Wrap("Width of one wheelchair space. 900 mm follows FIFA and EN 13200-1, 36 in follows ADA (default " + Units.NormText(900, 36) + ")"), GH_ParamAccess.item, Units.Norm(900, 36));
      pManager.AddNumberParameter("Wheelchair Space Depth", "♿ D", Desc.Wrap("Depth of one wheelchair space. 1400 mm follows FIFA and EN 13200-1, 48 in follows ADA (default " + Units.NormText(1400, 48) + ")"), GH_ParamAccess.item, Units.Norm(1400, 48));
      pManager.AddNumberParameter("End Offset", "End Off", Desc.Wrap("How far each open end of the stand moves past its end axis - one value for both ends. Positive carries the stand on in a straight line and fills the new length with standard seats, negative pulls the whole stand back (seats, treads and body). Use + on one stand and - on its neighbor to meet on the same line. 0 = end on the axis. A closed bowl has no open ends (default 0)"), GH_ParamAccess.item, 0.0);
      pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
      pManager[20].Optional = true;
    }

    // SolveInstance writes these by name through PortIndex, and every tree output gets one branch
    // per tier.
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddGenericParameter("Seat Result", "SRD", "The whole 2D layout as one object. Wire into Cut, Stand 3D Plus or Vom 3D", GH_ParamAccess.item);
      pManager.AddCurveParameter("Seat Rects", "Seats", "One branch per tier. Every seat as a rectangle in plan", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Good Seat Rects", "Good", "One branch per tier. Seats in runs that meet the egress rules", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Poor Seat Rects", "Poor", "One branch per tier. Seats in runs that break the rules", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Vom Rects", "Voms", "One branch per tier. Your vomitory footprints as actually applied", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Aisles", "Aisles", "One branch per tier. The aisle floor as cells, tread by tread - intermediate steps where the riser needs them (up to 2), one full-tread cell where it does not", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Wheelchair Platforms", "♿ Plat", "One branch per tier. The level platform an accessible row sits on", GH_ParamAccess.tree);
      pManager.AddCurveParameter("Wheelchair Units", "♿ Units", "One branch per tier. Two rects per unit - wheelchair space, then companion seat", GH_ParamAccess.tree);
      pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    // No solution is running at this point, so the value lists can be expired at once instead of
    // being scheduled.
    public override void AddedToDocument(GH_Document document)
    {
      base.AddedToDocument(document);
      PopulateValueLists(false);
    }

    // Builds a list indexed by tier, taking the last index of each branch path as the tier, or the
    // branch position when the path has no indices. Gaps are padded with empty lists, so paths
    // {0;0} and {0;2} give three tiers with tier 1 empty. Negative indices are dropped, branches
    // sharing a last index are merged, and null items are skipped.
    static List<List<Curve>> TreeToTiers(GH_Structure<GH_Curve> tree)
    {
      var tiers = new List<List<Curve>>();
      for (int i = 0; i < tree.PathCount; i++)
      {
        var path = tree.get_Path(i);
        int t = path.Indices.Length > 0 ? path.Indices[path.Indices.Length - 1] : i;
        if (t < 0) continue;
        while (tiers.Count <= t) tiers.Add(new List<Curve>());
        foreach (var o in tree.get_Branch(path))
        {
          var g = o as GH_Curve;
          if (g != null && g.Value != null) tiers[t].Add(g.Value);
        }
      }
      return tiers;
    }

    // Reads the inputs, runs the layout, optionally shifts the open ends, then writes the outputs.
    // After an exception, only the Debug output is set.
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // Returns before any output is set when the gate blocks this component.
      if (GhGate.Blocked(this)) return;

      // Inputs left unwired are filled from the "Panel Values" bundle.
      DA = Panel.PanelIntake.Wrap(this, DA, "Panel Values");

      // Called with true because a solution is in progress, so any rewritten value list is expired
      // on a later pass.
      PopulateValueLists(true);

      // "contract=N" = loaded Antlion.Contract assemblies in the AppDomain. Normally 1;
      // other values mean a GHA or IGA bundles its own Contract and Grasshopper loaded
      // both, so the same value type exists twice and plan.* hands back nulls.
      string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
      // Counts loaded assemblies by simple name, so two copies loaded from different places both
      // count.
      int contractCount = AppDomain.CurrentDomain.GetAssemblies()
        .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

      // Items that do not unwrap to a StandSection are dropped silently, so sec.Count, later used
      // as the tier count, counts only the usable sections.
      var sec = new List<StandSection>();
      var secGoos = new List<IGH_Goo>();
      if (DA.GetDataList(0, secGoos))
      {
        foreach (var g in secGoos)
        {
          var s = g?.ScriptVariable() as StandSection;
          if (s != null) sec.Add(s);
        }
      }
      Axis axis = null;
      IGH_Goo axisGoo = null;
      // Axis and Stand 2D stay null when unwired or of another type, and the nulls go on to
      // RunSeat002 as they are.
      if (DA.GetData(1, ref axisGoo) && axisGoo != null) axis = axisGoo.ScriptVariable() as Axis;
      Stand2DResult s2 = null;
      IGH_Goo s2Goo = null;
      if (DA.GetData(2, ref s2Goo) && s2Goo != null) s2 = s2Goo.ScriptVariable() as Stand2DResult;

      VomitoryResult vsd = null;
      {
        // A negative index, meaning no port by that name, leaves vsd null.
        int pIdx = InputIndexByName("Vomitory");
        IGH_Goo vsdGoo = null;
        if (pIdx >= 0 && DA.GetData(pIdx, ref vsdGoo) && vsdGoo != null)
          vsd = vsdGoo.ScriptVariable() as VomitoryResult;
      }

      // Each custom tree becomes a list per tier; an unwired tree gives an empty list, not null.
      var customVoms = ReadCustomTiers("Custom Voms");
      var customSteps = ReadCustomTiers("Custom Steps");
      var customSeats = ReadCustomTiers("Custom Seats");
      var customWc = ReadCustomTiers("Custom Wheelchair Spaces");
      double seatW = ReadOr("Seat Width", Units.Norm(500.0, 20.0));
      double seatD = ReadOr("Seat Depth", Units.Norm(500.0, 20.0));
      int maxRun = ReadOr("Max Seats Per Run", 28);
      int minRun = ReadOr("Min Seats Per Run", 4);
      double aisleW = ReadOr("Aisle Width", Units.Norm(1000.0, 48.0));

      var aisleSideMode = new List<int>();
      // Starts at true, the registered default, so a missing port leaves splitting on.
      bool aisleSplitMode = true;
      {
        int pIdx = InputIndexByName("Aisle Side Mode");
        if (pIdx >= 0) DA.GetDataList(pIdx, aisleSideMode);
        int pIdx2 = InputIndexByName("Aisle Split Mode");
        if (pIdx2 >= 0) DA.GetData(pIdx2, ref aisleSplitMode);
      }
      double maxRiser = ReadOr("Max Riser Step", Units.Norm(180.0, 7.0));
      double wcTarget = ReadOr("Wheelchair Ratio Target", 0.0);
      double wcW = ReadOr("Wheelchair Space Width", Units.Norm(900.0, 36.0));
      double wcD = ReadOr("Wheelchair Space Depth", Units.Norm(1400.0, 48.0));
      double endOffset = ReadOr("End Offset", 0.0);

      // Stays empty unless the end offset changed the result; its length later decides whether
      // outputs are re-read and whether the seat count is annotated.
      var offsetLine = "";

      // Each flat curve list pairs with the tier list declared next to it, item by item in the
      // same order.
      var seatFlat = new List<Curve>();
      var seatTiers = new List<int>();
      var warnLines = new List<string>();
      var dbgLines = new List<string>();
      var goodFlat = new List<Curve>();
      var poorFlat = new List<Curve>();
      var vomRects = new List<Curve>();
      var vomTier = new List<int>();
      var aisleFlat = new List<Curve>();
      var aisleTier = new List<int>();
      var wcPlatformRects = new List<Curve>();
      var wcPlatformTier = new List<int>();
      var wcUnitRects = new List<Curve>();
      var wcUnitTier = new List<int>();

      SeatResult res = null;
      // computed is set only when the whole try block finishes, and excMsg and dPerf keep their
      // placeholder text for the Debug line otherwise.
      bool computed = false;
      string excMsg = "none";
      string dPerf = "perf_ms: n/a";
      long t0 = 0;
      string logicNote = "";
      // Times RunSeat002 together with the end-offset step; the result becomes compute_ms.
      var sw = Stopwatch.StartNew();
      try
      {
        (_, seatFlat, seatTiers, warnLines, logicNote, dbgLines,
            goodFlat, poorFlat, vomRects, vomTier, aisleFlat, aisleTier,
            wcPlatformRects, wcPlatformTier, wcUnitRects, wcUnitTier, res, dPerf)
          = Seat002Logic.RunSeat002(
              sec, axis, s2, customVoms, customSteps, customSeats, customWc,
              seatW, seatD, maxRun, minRun, aisleW,
              aisleSideMode, aisleSplitMode, maxRiser,
              wcTarget, wcW, wcD, vsd);

        // With no result, the end offset is skipped and the flat lists from RunSeat002 go out
        // unchanged.
        if (res != null)
        {
          var endNote = new List<string>();
          (res, offsetLine) = CutGraceLogic.ApplyOpenEndOffset(res, endOffset, false, warnLines, endNote);
          // Notes from the offset step go only to the debug dump, not to the surfaced warnings.
          dbgLines.AddRange(endNote);
          // A non-empty offset line means res was reshaped, so every flat list is replaced from
          // it; seat rects are rebuilt with the same seat size, and the two discarded items are
          // not used here.
          if (offsetLine.Length > 0)
          {
            (seatFlat, seatTiers, goodFlat, _, poorFlat, _) = SeatLogic.SeatRectsOf(res, seatW, seatD);
            vomRects = res.vom_rects;
            vomTier = res.vom_tier;
            aisleFlat = res.aisle_steps;
            aisleTier = res.aisle_step_tier;
            wcPlatformRects = res.wc_platform_rects;
            wcPlatformTier = res.wc_platform_tier;
            wcUnitRects = res.wc_unit_rects;
            wcUnitTier = res.wc_unit_tier;
            warnLines.Add("[INFO] " + offsetLine);
          }
        }

        // Marks the start of output wrapping; the elapsed wrap time is appended to dPerf once the
        // outputs are set.
        t0 = Stopwatch.GetTimestamp();
        computed = true;
      }
      catch (Exception ex)
      {
        // Type name plus message, shown as an error on the component and repeated in the Debug
        // line.
        excMsg = ex.GetType().Name + ": " + ex.Message;
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + excMsg));
      }
      sw.Stop();
      double inner = sw.Elapsed.TotalMilliseconds;

      string dWarn = "warnings=SKIP(exception)";
      string seat;
      if (!computed)
      {
        seat = "SKIP(exception)";
      }
      else
      {
        // Seat Result is wrapped in GH_ObjectWrapper so downstream components can unwrap the
        // SeatResult object.
        int vSrd = PortIndex("Seat Result");
        if (vSrd >= 0 && res != null) DA.SetData(vSrd, new GH_ObjectWrapper(res));

        // The tier count comes from the usable stand sections and is passed to TierTree.Curves for
        // every tree.
        int nTiers = sec.Count;
        SetTree("Seat Rects", TierTree.Curves(seatFlat, seatTiers, nTiers));
        // Good and poor tier lists are rebuilt from seat_poor in seat order: seat k goes to
        // poorTier when seat_poor[k] is true, and to goodTier otherwise, including when seat_poor
        // is null or too short. For example, tiers [0,0,1] with seat_poor [false,true,false] give
        // goodTier [0,1] and poorTier [0]. This pairing holds only if goodFlat and poorFlat list
        // their seats in that same order.
        List<bool> seatPoor = res?.seat_poor;
        var goodTier = new List<int>(); var poorTier = new List<int>();
        // Stops at the shorter of the two lists, so a length mismatch cannot index past either
        // one.
        int nPair = Math.Min(seatFlat.Count, seatTiers.Count);
        for (int k = 0; k < nPair; k++)
          (seatPoor != null && k < seatPoor.Count && seatPoor[k] ? poorTier : goodTier).Add(seatTiers[k]);
        SetTree("Good Seat Rects", TierTree.Curves(goodFlat, goodTier, nTiers));
        SetTree("Poor Seat Rects", TierTree.Curves(poorFlat, poorTier, nTiers));
        SetTree("Vom Rects", TierTree.Curves(vomRects, vomTier, nTiers));
        SetTree("Aisles", TierTree.Curves(aisleFlat, aisleTier, nTiers));
        SetTree("Wheelchair Platforms", TierTree.Curves(wcPlatformRects, wcPlatformTier, nTiers));
        SetTree("Wheelchair Units", TierTree.Curves(wcUnitRects, wcUnitTier, nTiers));

        // Copies the labels so the added logic note reaches the surfaced warnings without changing
        // warnLines.
        var debLines = new List<string>(warnLines);
        if (!string.IsNullOrEmpty(logicNote)) debLines.Add("[INFO] " + logicNote);
        // The returned text replaces the dWarn placeholder in the Debug line.
        dWarn = Diag.Surface(this, debLines);
        Diag.DumpDbg(this, dbgLines, logicNote);

        // Seat count, followed by the offset line when one was applied, for example "412 | " and
        // then the offset text.
        seat = seatFlat.Count.ToString() + (offsetLine.Length > 0 ? " | " + offsetLine : "");
        // Converts timestamp ticks to milliseconds; for example, 20000 ticks at a frequency of
        // 10,000,000 gives 2 ms.
        dPerf += " wrap=" + ((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency).ToString("F0");
      }

      // Written whether or not the compute succeeded, so a failure still reports its exception and
      // infra line.
      int vDbg = PortIndex("Debug");
      if (vDbg >= 0)
        Diag.SetDebug(DA, vDbg,
          BuildInfra(contractCount) +
          " | seats=" + seat +
          " | compute_ms=" + inner.ToString("F1") +
          " | " + dPerf +
          " | " + dWarn +
          " | exception=" + excMsg);

      // ---- port access by name ----
      int InputIndexByName(string nm)
      {
        // Returns the first input whose Name matches exactly, so renaming a port in
        // RegisterInputParams without changing the names used here makes that input read as
        // missing.
        for (int j = 0; j < Params.Input.Count; j++)
          if (Params.Input[j].Name == nm) return j;
        return -1;
      }

      // Returns an empty list when the port is missing, the tree cannot be read, or the tree is
      // null.
      List<List<Curve>> ReadCustomTiers(string nm)
      {
        int idx = InputIndexByName(nm);
        if (idx < 0 || !DA.GetDataTree(idx, out GH_Structure<GH_Curve> tierTree) || tierTree == null)
          return new List<List<Curve>>();
        return TreeToTiers(tierTree);
      }

      // val starts at dflt, which is returned unchanged when no port has this name.
      T ReadOr<T>(string nm, T dflt)
      {
        T val = dflt;
        int idx = InputIndexByName(nm);
        if (idx >= 0) DA.GetData(idx, ref val);
        return val;
      }

      // Same name lookup over the outputs; -1 makes the setters below do nothing.
      int PortIndex(string nm)
      {
        for (int j = 0; j < Params.Output.Count; j++)
          if (Params.Output[j].Name == nm) return j;
        return -1;
      }

      // Silently skips an output that no longer exists under this name.
      void SetTree(string nm, IGH_Structure outTree)
      {
        int idx = PortIndex(nm);
        if (idx >= 0) DA.SetDataTree(idx, outTree);
      }
    }

    // ---- Panel: populate the value list sources attached to enum-Int ports ----
    // Guarded: a lookup failure here must never abort the SolveInstance that follows.
    void PopulateValueLists(bool scheduleExpire)
    {
      try
      {
        int aisleSideIdx = -1;
        // Finds the Aisle Side Mode port by name, since its position may change.
        for (int i = 0; i < Params.Input.Count; i++)
          if (Params.Input[i].Name == "Aisle Side Mode") { aisleSideIdx = i; break; }
        // The skip is recorded in the status so the Debug line shows why nothing was populated.
        if (aisleSideIdx < 0) { _lastVlPopulate = "skip(no aisle_side port)"; return; }
        int changed = PopulateOne(Params.Input[aisleSideIdx], PortValueLists.SeatAisleSideLabels, PortValueLists.SeatAisleSideValues, scheduleExpire);
        _lastVlPopulate = "OK(changed=" + changed + ")";
      }
      catch (Exception ex)
      {
        _lastVlPopulate = "FAIL: " + ex.GetType().Name + ": " + ex.Message;
      }
    }

    // For each source that is a GH_ValueList, the items are replaced only when their names differ
    // from names in order, so a list that is already correct is neither rewritten nor expired, and
    // repeated solves do not keep triggering new ones. Labels and values pair by index, so exprs
    // needs at least as many entries as names. Sources of any other type are ignored.
    int PopulateOne(IGH_Param param, string[] names, string[] exprs, bool scheduleExpire)
    {
      int changed = 0;
      foreach (var src in param.Sources)
      {
        var vl = src as GH_ValueList;
        if (vl == null) continue;
        if (!vl.ListItems.Select(it => it.Name).SequenceEqual(names))
        {
          vl.ListItems.Clear();
          for (int k = 0; k < names.Length; k++)
            vl.ListItems.Add(new GH_ValueListItem(names[k], exprs[k]));
          changed++;
          // Inside a solve, expire on the next solution pass instead of re-entering it.
          if (scheduleExpire)
            OnPingDocument()?.ScheduleSolution(10, doc => { vl.ExpireSolution(true); });
          else
            vl.ExpireSolution(true);
        }
      }
      // Number of value lists rewritten, reported as changed= in the status.
      return changed;
    }

    // ---- debug: infra line ----
    string BuildInfra(int contractCount)
    {
      // Identifies the loaded build of the logic assembly by the first 8 hex digits of its module
      // version id; the "N" format gives 32 digits with no hyphens.
      var logicAsm = typeof(Antlion.Logic.Seat002Logic).Assembly;
      string logicMvid = logicAsm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
      return "[" + Diag.CompId(this) + " (ANTLION-SEAT-002)] mode=static | contract=" + contractCount + " | logic=Seat002Logic | asm_mvid=" + logicMvid
        + " | vl_populate=" + _lastVlPopulate;
    }

    protected override Bitmap Icon => IconLoader.Load("bowl-custom-seat");
    // Grasshopper matches saved component instances by this id, so changing it breaks existing
    // documents.
    public override Guid ComponentGuid => new Guid("b8e4f0a2-6c17-4d5e-9a3b-52c8d1e7f904");
  }
}
