/*
 * Turns a list of drawn tread lines, plus optional field, focal point, base line, eye offsets,
 * first tread height and slab thickness, into per-tier stand sections, open and closed profiles
 * and eye points. SolveInstance first checks the licence gate, then wraps the data access in the
 * panel intake so that Panel Values can fill inputs. It reads each input by name, runs the shared
 * Section002Logic instance once, and writes outputs by name only if that run returned without
 * throwing. The Debug text is written either way, combining build details, counts, timings and any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Antlion.Shell
{
  /// <summary>
  /// Static-mode section: turns tread-line geometry into a StandSection per tier.
  /// Runs Section002Logic.
  /// </summary>
  [SynoFen.Licensing.LicenseGated("antlion.core")]
  public class AntlionSection002Component : AntlionComponent
  {
    /// <summary>
    /// One logic instance per component, reused across solves; its LastPerf text is read straight
    /// after each run.
    /// </summary>
    private readonly Section002Logic _logic = new Section002Logic();

    public AntlionSection002Component() 
      : base("\u200ASection", "Section", Contract.Desc.Wrap("Turns the tread lines you draw into a tier section — rows, nosing and eye points, and the closed profile the stand is swept from. Draw one line per step; the component sorts them and works out the tiers."), "Antlion", "Bowl")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    // Resolve an output param by name at runtime (the numbered index is not stable
    // across versions). Missing name resolves to -1 and the write is simply skipped.
    private int Oi(string nm)
    {
      // The first output with a matching name wins, so duplicate names always resolve to the lower
      // index.
      for (int i = 0; i < this.Params.Output.Count; i++)
        if (this.Params.Output[i].Name == nm) return i;
      return -1;
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      // The Optional flags below are set by position (0, 1, 2, 3, 6, 8), so adding or reordering
      // inputs means updating those indices too.
      pManager.AddCurveParameter("Tread Lines", "Treads",
        "One line per step, at least two per tier, all in one plane. Order does not " +
        "matter - a large gap between them starts a new tier",
        GH_ParamAccess.list);
      pManager[0].Optional = true;

      pManager.AddGenericParameter("Field Info", "Field",
        "The field, straight from Field. Supplies the focal point",
        GH_ParamAccess.item);
      pManager[1].Optional = true;

      pManager.AddPointParameter("Focal Point", "Focal",
        "Aim the sightlines somewhere else. Wired here it wins over Field Info",
        GH_ParamAccess.item);
      pManager[2].Optional = true;

      pManager.AddCurveParameter("Base Line", "Base",
        "The faceted line the stand is built on. Its outward normal sets which way it faces",
        GH_ParamAccess.item);
      pManager[3].Optional = true;

      // The default value and the default shown in the description use the same Units arguments,
      // and SolveInstance repeats them as its local fallback, so all three must change together.
      pManager.AddNumberParameter("Eye Horizontal Offset", "Eye H",
        "How far back from the nosing a seated spectator's eye sits (default " +
        Antlion.Contract.Units.NormText(150, 6) + ")",
        GH_ParamAccess.item, Antlion.Contract.Units.Norm(150, 6));

      pManager.AddNumberParameter("Eye Vertical Offset", "Eye V",
        "Eye height above the tread, seated spectator (default " +
        Antlion.Contract.Units.NormText(1200, 48) + ")",
        GH_ParamAccess.item, Antlion.Contract.Units.Norm(1200, 48));

      // Has no default value, so an unwired input leaves firstTreadHeight null rather than zero.
      pManager.AddNumberParameter("First Tread Height", "First H",
        "Height of the first step above field level. Unwired = take it from the drawn lines",
        GH_ParamAccess.item);
      pManager[6].Optional = true;

      pManager.AddNumberParameter("Slab Thickness", "Slab T",
        "Thickness of the stand slab. Set it once here - everything downstream reads it (default " +
        Antlion.Contract.Units.NormText(150, 6) + ")",
        GH_ParamAccess.item, Antlion.Contract.Units.Norm(150, 6));

      // Panel bundle — merged over this component's own inputs at intake.
      pManager.AddGenericParameter("Panel Values", "Panel",
        "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
        GH_ParamAccess.item);
      pManager[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddGenericParameter("Stand Sections", "SSD ⊞",
        "One section object per tier - rows, eye points, profiles. Wire into Stand 2D",
        GH_ParamAccess.list);
      pManager.AddCurveParameter("Section Profiles", "Profile",
        "The stepped line along the tread tops, one per tier. Open curve, for preview",
        GH_ParamAccess.list);
      pManager.AddCurveParameter("Closed Profiles", "Closed",
        "The closed profile per tier - what Stand sweeps into a solid",
        GH_ParamAccess.list);
      pManager.AddPointParameter("Eye Points", "Eye Pts",
        "Eye point of every row, all tiers - the points the C-value check uses",
        GH_ParamAccess.list);
      pManager.AddTextParameter("Debug", "Debug",
        "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", 
        GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // Input lookup by name, matching Oi; a name with no match gives -1, which skips the read and
      // keeps the local default.
      int PIn(string nm)
      {
        for (int p = 0; p < this.Params.Input.Count; p++)
          if (this.Params.Input[p].Name == nm) return p;
        return -1;
      }

      void SetList(string nm, System.Collections.IEnumerable values)
      {
        int o = Oi(nm);
        if (o >= 0) DA.SetDataList(o, values);
      }

      // Returns before any output is set when the gate blocks the component.
      if (SynoFen.Licensing.GhGate.Blocked(this)) return;
      // Every read below goes through this wrapper, so it must replace DA before the first GetData
      // call.
      DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
      // Diagnostics for the Debug output
      string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
      // Counts loaded assemblies whose name ordinally matches the contract assembly, shown as
      // contract= in Debug; a value above 1 means more than one copy is loaded.
      int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a =>
        string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

      // Inputs
      var treads = new List<Curve>();
      { int i = PIn("Tread Lines"); if (i >= 0) DA.GetDataList(i, treads); }

      FieldInfo fieldInfo = null;
      { int i = PIn("Field Info"); IGH_Goo ig = null;if(i>=0 && DA.GetData(i, ref ig) && ig != null) fieldInfo = ig.ScriptVariable() as FieldInfo; }

      Point3d? focal = null;
      { int i = PIn("Focal Point"); Point3d pt = Point3d.Unset; if (i >= 0 && DA.GetData(i, ref pt) && pt.IsValid) focal = pt; }

      Curve baseline = null;
      { int i = PIn("Base Line"); if (i >= 0) DA.GetData(i, ref baseline); }

      double eyeH = Antlion.Contract.Units.Norm(150, 6);
      { int i = PIn("Eye Horizontal Offset"); if (i >= 0) DA.GetData(i, ref eyeH); }

      double eyeV = Antlion.Contract.Units.Norm(1200, 48);
      { int i = PIn("Eye Vertical Offset"); if (i >= 0) DA.GetData(i, ref eyeV); }

      double? firstTreadHeight = null;
      { int i = PIn("First Tread Height"); double tmp = 0; if (i >= 0 && DA.GetData(i, ref tmp)) firstTreadHeight = tmp; }

      // Starts at 0 rather than the registered default; if the read fails, 0 reaches the logic,
      // and the Debug line labels it as the default.
      double slabThickness = 0.0;
      { int i = PIn("Slab Thickness");
        if (i >= 0) DA.GetData(i, ref slabThickness); }

      // Compute
      var sections       = new List<StandSection>();
      var eyes           = new List<Point3d>();
      var profileCurves  = new List<Curve>();
      var closedProfiles = new List<Curve>();

      var warnings = new List<Warning>();
      var pipeLog = new List<string>();
      bool computed  = false;
      string exceptionSummary = "none";

      // Times only the logic call; output wrapping is timed separately from swWrap0.
      var swAlgo = System.Diagnostics.Stopwatch.StartNew();
      try
      {
        (sections, _, eyes, profileCurves, closedProfiles, pipeLog, warnings) =
            this._logic.RunSection002(treads, fieldInfo, focal, baseline,
                                      eyeH, eyeV, firstTreadHeight, slabThickness,
                                      false);
        computed = true;
      }
      catch (Exception ex) { exceptionSummary = ex.GetType().Name + ": " + ex.Message;
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                Diag.Wrap("Compute exception: " + exceptionSummary));
      }
      swAlgo.Stop();
      double ms = swAlgo.Elapsed.TotalMilliseconds;
      // Read even when the run threw, so perf may describe an earlier solve.
      string perf = this._logic.LastPerf;
      long swWrap0 = System.Diagnostics.Stopwatch.GetTimestamp();

      // Outputs
      string sectionsInfo;
      string warningsInfo;
      if (computed) {
      var wrapped = new List<GH_ObjectWrapper>();
      // Each StandSection is wrapped so it can travel through the generic output as an object.
      foreach (var sec in sections) wrapped.Add(new GH_ObjectWrapper(sec));
      SetList("Stand Sections",       wrapped);
      SetList("Eye Points",           eyes);
      SetList("Section Profiles",     profileCurves);
      SetList("Closed Profiles",      closedProfiles);
      // Null rows count as zero; for example, two tiers with 12 and 8 rows and two closed profiles
      // give "2 rows=20 closed=2".
      int rc = 0; foreach (var sec in sections) rc += sec.rows?.Count ?? 0;
      sectionsInfo = sections.Count + " rows=" + rc +
         " closed=" + closedProfiles.Count ;
      // Warnings and pipeline log lines, the latter tagged "[INFO] ", are surfaced together, and
      // the returned summary goes into Debug.
      var surfaced = new List<object>(warnings);
      foreach (string lg in pipeLog) surfaced.Add("[INFO] " + lg);
      warningsInfo = Diag.SurfaceInfo(this, surfaced);
      } else { sectionsInfo = "0"; warningsInfo = "SKIP(exception)"; }   // outputs are left unset on a failed solve
      // Converts timestamp ticks to milliseconds: 42,000 ticks at a 10,000,000 Hz frequency is 4.2
      // ms, printed as "4".
      perf += " wrap=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - swWrap0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0");
      int debugIdx = Oi("Debug");
      if (debugIdx >= 0)
      {
        // A slab value of 0 or less is reported as the default thickness. This only describes the
        // value; slabThickness itself is passed to the logic unchanged.
        string slabText = (slabThickness > 0) ? slabThickness.ToString("F0") : (Units.Norm(150, 6).ToString("F0") + "(default)");   // mm-normalised fallback shown
        // The field order of this line is fixed: build details, then sections, slab, warnings,
        // timings, perf and exception.
        Diag.SetDebug(DA, debugIdx, BuildInfra(contractCount)
            + " | sections=" + sectionsInfo
            + " | slab_t=" + slabText
            + " | warnings=" + warningsInfo
            + " | compute_ms=" + ms.ToString("F1")
            + " | " + perf
            + " | exception=" + exceptionSummary);
      }
    }

    private string BuildInfra(int contractCount)
    {
      var asm = typeof(Section002Logic).Assembly;
      // The "N" format gives 32 hex digits without hyphens; the first 8 tag the logic build in
      // Debug.
      string mvid = asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
      return Diag.CheckUnits(this) + " | " + "[" + Diag.CompId(this) + " (ANTLION-SECTION-002)] mode=static | contract=" + contractCount + " | logic=" + _logic.GetType().Name + " | asm_mvid=" + mvid;
    }

    protected override Bitmap Icon => IconLoader.Load("bowl-section");
    /// <summary>
    /// Saved definitions find this component by this GUID, so it must never change.
    /// </summary>
    public override Guid ComponentGuid => new Guid("f6071829-5364-4758-9a0b-232425262728");
  }
}
