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
    /// The logic instance is kept for the component's lifetime, so LastPerf read after a solve
    /// belongs to that solve.
    /// </summary>
    private readonly Section002Logic _logic = new Section002Logic();

    public AntlionSection002Component() 
      : base("\u200ASection", "Section", Contract.Desc.Wrap("Turns the tread lines you draw into a tier section — rows, nosing and eye points, and the closed profile the stand is swept from. Draw one line per step; the component sorts them and works out the tiers.",78), "Antlion", "Bowl")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    // Resolve an output param by name at runtime (the numbered index is not stable
    // across versions). Missing name resolves to -1 and the write is simply skipped.
    private int Oi(string nm)
    {
      for (int i = 0; i < this.Params.Output.Count; i++)
        if (this.Params.Output[i].Name == nm) return i;
      return -1;
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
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

      pManager.AddNumberParameter("Eye Horizontal Offset", "Eye H",
        "How far back from the nosing a seated spectator's eye sits (default " +
        Antlion.Contract.Units.NormText(150, 6) + ")",
        GH_ParamAccess.item, Antlion.Contract.Units.Norm(150, 6));

      pManager.AddNumberParameter("Eye Vertical Offset", "Eye V",
        "Eye height above the tread, seated spectator (default " +
        Antlion.Contract.Units.NormText(1200, 48) + ")",
        GH_ParamAccess.item, Antlion.Contract.Units.Norm(1200, 48));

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
      // Inputs are looked up by name for the same reason as outputs. A missing name gives -1, and
      // that input keeps its default value.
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

      // A blocked licence returns before any output is set, so the outputs stay empty for this
      // solve.
      if (SynoFen.Licensing.GhGate.Blocked(this)) return;
      // DA is replaced before any read, so each GetData below already sees panel values merged
      // under the wired inputs.
      DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
      // ----------------------
      // 0. Infra observables
      // ----------------------
      string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
      // This counts how many loaded assemblies share the contract assembly's name. A count above 1
      // can make the "as FieldInfo" cast fail across copies and leave the field null.
      int contractCount = AppDomain.CurrentDomain.GetAssemblies().Count(a =>
        string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

      // ----------------------
      // 1. INPUT
      // ----------------------
      var gh_treads = new List<Curve>();
      { int i = PIn("Tread Lines"); if (i >= 0) DA.GetDataList(i, gh_treads); }

      FieldInfo gh_field = null;
      { int i = PIn("Field Info"); IGH_Goo ig = null;if(i>=0 && DA.GetData(i, ref ig) && ig != null) gh_field = ig.ScriptVariable() as FieldInfo; }

      Point3d? gh_focal = null;
      { int i = PIn("Focal Point"); Point3d pt = Point3d.Unset; if (i >= 0 && DA.GetData(i, ref pt) && pt.IsValid) gh_focal = pt; }

      Curve gh_baseline = null;
      { int i = PIn("Base Line"); if (i >= 0) DA.GetData(i, ref gh_baseline); }

      // The default is repeated here because the value is only overwritten when GetData succeeds.
      double gh_evo = Antlion.Contract.Units.Norm(150, 6);
      { int i = PIn("Eye Horizontal Offset"); if (i >= 0) DA.GetData(i, ref gh_evo); }

      double gh_evv = Antlion.Contract.Units.Norm(1200, 48);
      { int i = PIn("Eye Vertical Offset"); if (i >= 0) DA.GetData(i, ref gh_evv); }

      double? gh_ft = null;
      { int i = PIn("First Tread Height"); double tmp = 0; if (i >= 0 && DA.GetData(i, ref tmp)) gh_ft = tmp; }

      // This starts at 0, not at the registered default. It only holds 0 if the input is missing
      // or the read fails.
      double gh_st = 0.0;
      { int i = PIn("Slab Thickness");
        if (i >= 0) DA.GetData(i, ref gh_st); }

      // ----------------------
      // 2. COMPUTE — static
      // ----------------------
      var gh_sections       = new List<StandSection>();
      var gh_eyes           = new List<Point3d>();
      var gh_profileCurves  = new List<Curve>();
      var gh_closedProfiles = new List<Curve>();

      var gh_warnings = new List<Warning>();
      var gh_pipeLog = new List<string>();
      // This flag decides whether any output is written. It is set only after the tuple assignment
      // completes.
      bool _computed  = false;
      string excType = "none";

      var swAlgo = System.Diagnostics.Stopwatch.StartNew();
      try
      {
        (gh_sections, _, gh_eyes, gh_profileCurves, gh_closedProfiles, gh_pipeLog, gh_warnings) =
            this._logic.RunSection002(gh_treads, gh_field, gh_focal, gh_baseline,
                                      gh_evo, gh_evv, gh_ft, gh_st,
                                      false);
        _computed = true;
      }
      catch (Exception ex) { excType = ex.GetType().Name + ": " + ex.Message;
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                Diag.Wrap("Compute exception: " + excType));
      }
      // compute_ms covers only the logic call, not the input reads or the output wrapping.
      swAlgo.Stop();
      double ms = swAlgo.Elapsed.TotalMilliseconds;
      #region [perf + wrap]
      string perf = this._logic.LastPerf;
      // A raw timestamp is taken here so the later wrap figure measures output writing separately
      // from compute.
      long swWrap0 = System.Diagnostics.Stopwatch.GetTimestamp();
      #endregion

      // ----------------------
      // 3. OUTPUT
      // ----------------------
      string _secs;
      string _warn;
      if (_computed) {
      var gh_wrapped = new List<GH_ObjectWrapper>();
      // Each section is wrapped so it passes through Grasshopper as an opaque object and is not
      // cast to geometry.
      foreach (var sec in gh_sections) gh_wrapped.Add(new GH_ObjectWrapper(sec));
      SetList("Stand Sections",       gh_wrapped);
      SetList("Eye Points",           gh_eyes);
      SetList("Section Profiles",     gh_profileCurves);
      SetList("Closed Profiles",      gh_closedProfiles);
      #region [_surfInfo]
      // A section with a null rows list counts as zero rows rather than throwing.
      int rc = 0; foreach (var sec in gh_sections) rc += sec.rows?.Count ?? 0;
      _secs = gh_sections.Count + " rows=" + rc +
         " closed=" + gh_closedProfiles.Count ;
      var _si = new List<object>(gh_warnings);
      foreach (string lg in gh_pipeLog) _si.Add("[INFO] " + lg);
      _warn = Diag.SurfaceInfo(this, _si);
      #endregion
      } else { _secs = "0"; _warn = "SKIP(exception)"; }   // outputs are left unset on a failed solve
      #region [perf_wrap]
      // Ticks are converted to milliseconds. For example, 30000 ticks at a frequency of 10000000
      // gives 3 ms.
      perf += " wrap=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - swWrap0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0");
      int _di = Oi("Debug");
      if (_di >= 0)
      {
        // A slab value of 0 or less is reported as the default thickness. This only describes the
        // value; gh_st itself is passed to the logic unchanged.
        string _stOut = (gh_st > 0) ? gh_st.ToString("F0") : (Units.Norm(150, 6).ToString("F0") + "(default)");   // mm-normalised fallback shown
        Diag.SetDebug(DA, _di, BuildInfra(contractCount)
            + " | sections=" + _secs
            + " | slab_t=" + _stOut
            + " | warnings=" + _warn
            + " | compute_ms=" + ms.ToString("F1")
            + " | " + perf
            + " | exception=" + excType);
      }
      #endregion
    }

    private string BuildInfra(int contractCount)
    {
      var asm = typeof(Section002Logic).Assembly;
      // The first 8 hex characters of the module version id identify which logic build was loaded.
      string mvid = asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
      return Diag.CheckUnits(this) + " | " + "[" + Diag.CompId(this) + " (ANTLION-SECTION-002)] mode=static | contract=" + contractCount + " | logic=" + _logic.GetType().Name + " | asm_mvid=" + mvid;
    }

    protected override Bitmap Icon => IconLoader.Load("bowl-section");
    /// <summary>
    /// The GUID identifies the component in saved files and must stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new Guid("f6071829-5364-4758-9a0b-232425262728");
  }
}
