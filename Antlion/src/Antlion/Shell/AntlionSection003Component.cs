/*
 * Builds tier sections from a SheetBook workbook wired from Table In, together with optional
 * field, focal point, base line and slab thickness overrides. SolveInstance checks the licence
 * gate, wraps the data access for Panel Values, reads inputs by name, and calls the static
 * Section003Logic.RunSection003 only when a workbook is present. The seven list outputs are
 * written on every solve that passes the gate, so a missing book or a thrown exception leaves them
 * as empty lists. The Debug text follows, and Wrap and Unwrap convert between plain objects and
 * Grasshopper goo.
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
using SynoFen.Licensing;

namespace Antlion.Shell
{
  /// <summary>
  /// The numeric section builder — builds the tier sections from the workbook's step and tier
  /// tables instead of drawn lines, with the barrier and the wheelchair positions taken from the
  /// workbook too. Runs Section003Logic.
  /// </summary>
  [LicenseGated("antlion.core")]
  public class AntlionSection003Component : AntlionComponent
  {
    /// <summary>
    /// Same category and subcategory as the drawn-line Section component, so both appear together
    /// in the Bowl panel.
    /// </summary>
    public AntlionSection003Component()
      : base("Table Section", "Table Section", Contract.Desc.Wrap("Builds the tier sections from the numbers in your workbook instead of lines you draw. Wire the book from Table In, plus the same field, focal point and Base Line that Section takes. The barrier settings live in the workbook too, so this one component does what Section and Section Plus do together - the outputs are the same."), "Antlion", "Bowl")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <summary>
    /// Book is not marked Optional, but a wired item that does not unwrap to a SheetBook still ends
    /// up as null and triggers the S300 warning.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddGenericParameter("Book", "Book",
        "Wire from Table In. Holds the step table, the tier table and the settings",
        GH_ParamAccess.item);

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

      // The 0 default is passed unchanged to RunSection003; no substitution happens here.
      pManager.AddNumberParameter("Slab Thickness", "Slab T",
        "Thickness of the stand slab. Leave at 0 to use the one in the workbook",
        GH_ParamAccess.item, 0.0);

      // Panel bundle — merged over this component's own inputs at intake.
      pManager.AddGenericParameter("Panel Values", "Panel",
        "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
        GH_ParamAccess.item);
      // Index 5 is the position of Panel Values, so it must track any change in input order, like
      // indices 1 to 3 above.
      pManager[5].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddGenericParameter("Stand Sections", "SSD ⊞",
        "The tier sections, with the barrier and any accessible rows written in",
        GH_ParamAccess.list);
      pManager.AddCurveParameter("Handrail Sections", "Rails",
        "The barrier itself, one closed section curve per tier",
        GH_ParamAccess.list);
      pManager.AddCurveParameter("Section Profiles", "Profile",
        "Tread-top stepped line, after the front row was pulled back for the barrier",
        GH_ParamAccess.list);
      pManager.AddCurveParameter("Closed Profiles", "Closed",
        "The closed profile the stand is swept from",
        GH_ParamAccess.list);
      pManager.AddPointParameter("Eye Points", "Eye Pts",
        "Eye point of every row, all tiers - the points the C-value check uses",
        GH_ParamAccess.list);
      pManager.AddGeometryParameter("Guide Geometry", "Guides",
        "The lines behind the barrier sightline check",
        GH_ParamAccess.list);
      // Wheelchair tier profiles.
      pManager.AddCurveParameter("Wheelchair Section Profiles", "♿ Prof",
        "Tread-top line through an accessible platform, one per wheelchair tier. The tier's own section is unchanged",
        GH_ParamAccess.list);
      pManager.AddTextParameter("Debug", "Debug",
        "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
        GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      int PIn(string nm)
      {
        for (int p = 0; p < this.Params.Input.Count; p++)
          if (this.Params.Input[p].Name == nm) return p;
        return -1;
      }

      // Uses Grasshopper's own name lookup; callers treat any negative index as a missing output
      // and skip the write.
      int O(string nm)
      {
        return this.Params.IndexOfOutputParam(nm);
      }

      if (GhGate.Blocked(this)) return;
      // Must replace DA before the reads below so that panel values can fill unwired inputs.
      DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");

      // Inputs
      SheetBook book = null;
      { int i = PIn("Book");
        // Unwrap handles both wrapped objects and native goo; anything other than a SheetBook
        // leaves book null.
        IGH_Goo ig = null; if (i >= 0 && DA.GetData(i, ref ig)) book = Unwrap(ig) as SheetBook; }

      FieldInfo fieldInfo = null;
      { int i = PIn("Field Info");
        IGH_Goo ig = null; if (i >= 0 && DA.GetData(i, ref ig) && ig != null) fieldInfo = Unwrap(ig) as FieldInfo; }

      Point3d? focal = null;
      { int i = PIn("Focal Point");
        Point3d pt = Point3d.Unset; if (i >= 0 && DA.GetData(i, ref pt) && pt.IsValid) focal = pt; }

      Curve baseline = null;
      { int i = PIn("Base Line");
        // An unwired Base Line leaves baseline null for the logic to handle.
        Curve crv = null; if (i >= 0 && DA.GetData(i, ref crv)) baseline = crv; }

      double slabThickness = 0;
      { int i = PIn("Slab Thickness");
        if (i >= 0) DA.GetData(i, ref slabThickness); }

      // Compute
      string exceptionSummary = "none";
      var sections       = new List<StandSection>();
      var railSections   = new List<Curve>();
      var profileCurves  = new List<Curve>();
      var closedProfiles = new List<Curve>();
      var eyes           = new List<Point3d>();
      var guides         = new List<GeometryBase>();
      var pipeLog        = new List<string>();
      var wheelchairProfiles = new List<Curve>();
      var warnings       = new List<Warning>();
      double ms = 0;

      // With no book, the logic is skipped and ms stays 0, but exceptionSummary stays "none", so
      // the S300 warning still reaches SurfaceInfo below.
      if (book == null)
      {
        warnings.Add(new Warning { level = "ERROR", code = "S300",
          message = "No workbook. Wire book from Table In." });
      }
      else
      {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The nested tuple splits the logic's log and warnings; if the call throws, every list
        // keeps its empty initial value.
        try
        {
          (sections, railSections, profileCurves, closedProfiles, eyes, guides, wheelchairProfiles,
           (pipeLog, warnings)) =
            Section003Logic.RunSection003(book, fieldInfo, focal, baseline, slabThickness);
        }
        catch (Exception ex) { exceptionSummary = ex.GetType().Name + ": " + ex.Message;
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                Diag.Wrap("Compute exception: " + exceptionSummary));
        }
        sw.Stop();
        ms = sw.Elapsed.TotalMilliseconds;
      }

      var surfaced = new List<object>(warnings);
      foreach (string lg in pipeLog) surfaced.Add("[INFO] " + lg);
      // Any caught exception changes exceptionSummary from "none", so surfacing is skipped for a
      // failed run.
      string warningsInfo = (exceptionSummary == "none") ? Diag.SurfaceInfo(this, surfaced) : "SKIP(exception)";

      // Outputs are written after the compute, so a failed solve clears them instead of
      // leaving the previous solve's data on the params.
      { int o = O("Stand Sections");              if (o >= 0) DA.SetDataList(o, Wrap(sections)); }
      { int o = O("Handrail Sections");           if (o >= 0) DA.SetDataList(o, railSections); }
      { int o = O("Section Profiles");            if (o >= 0) DA.SetDataList(o, profileCurves); }
      { int o = O("Closed Profiles");             if (o >= 0) DA.SetDataList(o, closedProfiles); }
      { int o = O("Wheelchair Section Profiles"); if (o >= 0) DA.SetDataList(o, wheelchairProfiles); }
      { int o = O("Eye Points");                  if (o >= 0) DA.SetDataList(o, eyes); }
      { int o = O("Guide Geometry");              if (o >= 0) DA.SetDataList(o, guides); }

      // Debug output
      // compute_ms reports only the logic call, not the whole solve.
      var logicAsm = typeof(Section003Logic).Assembly;
      // The first 8 hex digits of the logic module's version id identify which build produced the
      // result.
      string logicMvid = logicAsm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
      // The logic= label is a fixed string and does not come from the call itself.
      string buildInfo = Diag.CheckUnits(this) + " | "
        + "[" + Diag.CompId(this) + " (ANTLION-SECTION-003)] mode=static | logic=Section003Logic+Section002Logic+HandrailLogic"
        + " | asm_mvid=" + logicMvid
        + " | sections=" + sections.Count
        + " | rails=" + railSections.Count
        + " | eyes=" + eyes.Count
        + " | warnings=" + warningsInfo
        + " | compute_ms=" + ms.ToString("F1")
        + " | exception=" + exceptionSummary;
      int debugIdx = O("Debug"); if (debugIdx >= 0) Diag.SetDebug(DA, debugIdx, buildInfo);   // skip on stale output map
    }

    /// <summary>
    /// Each item, StandSection objects included, is wrapped so the generic output carries it as an
    /// opaque object.
    /// </summary>
    private static List<GH_ObjectWrapper> Wrap(IEnumerable<object> seq)
    {
      var wrapped = new List<GH_ObjectWrapper>();
      foreach (object item in seq) wrapped.Add(new GH_ObjectWrapper(item));
      return wrapped;
    }

    /// <summary>
    /// Null gives null, a GH_ObjectWrapper gives its Value, and other goo gives its script
    /// variable; if that throws, the goo itself is returned, and the callers' as-casts then turn it
    /// into null.
    /// </summary>
    private static object Unwrap(IGH_Goo goo)
    {
      if (goo == null) return null;
      if (goo is GH_ObjectWrapper wrapper) return wrapper.Value;
      try { return goo.ScriptVariable(); }
      catch { return goo; }
    }

    protected override Bitmap Icon => IconLoader.Load("bowl-table-section");
    /// <summary>
    /// Saved definitions locate this component by this GUID, so it must stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new Guid("8d4fc273-ae56-41bb-9249-6f3abd519e74");
  }
}
