/*
 * Builds an axis system from axis curves that the user draws, crossed with a start line, and
 * publishes the points, planes, preview lines and base line that result. SolveInstance reads and
 * writes every port by its name rather than its position, through the local Idx/IdxOut helpers, so
 * a document saved with a different port order still reaches the right slots. The inputs go to
 * CustomAxisLogic.RunCustomAxis. Result ports are filled only when that call returns, while the
 * Debug port gets a line either way. GhGate is checked first and ends the solve before any input
 * is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell;

// Start-line axis generation: each axis curve's crossing point on the start line, sorted along it.
[LicenseGated("antlion.core")]
public class AntlionCustomAxisComponent : AntlionComponent
{
    public AntlionCustomAxisComponent()
        : base("Custom Axis", "Custom Axis",
            Desc.Wrap("Section placement planes from axis curves you draw yourself. Each curve's crossing with the start line "
                + "becomes an axis, numbered along the start line - those numbers are what Cut refers to."),
            "Antlion", "Bowl")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// SolveInstance looks these ports up by their exact names, so renaming one here means its
    /// input is no longer read and its default is used instead.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Start Line", "Start", "The start line from any Startline component - the normal way to feed this", GH_ParamAccess.item);
        pManager[0].Optional = true;
        pManager.AddCurveParameter("Start Line Curve", "Curve", "Cross your curves with this instead. Used only when Start Line is not wired", GH_ParamAccess.item);
        pManager[1].Optional = true;
        pManager.AddCurveParameter("Axis Curves", "Curves", "Your axis curves, each crossing the start line (a short curve pointing at it works too) - two or more, three on a closed start line. Axes are numbered along the start line, not by list order", GH_ParamAccess.list);
        pManager[2].Optional = true;
        // This default must stay equal to the fallback that SolveInstance assigns before reading
        // the port, or the result would differ depending on whether the port exists.
        pManager.AddNumberParameter("Guide Length", "Guide",
            $"Length of the preview line drawn at each axis. Display only (default {Units.NormText(5000.0, 200.0)})", GH_ParamAccess.item, Units.Norm(5000.0, 200.0));
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        // Outputs are written through IdxOut by name, so a renamed port here silently receives
        // nothing.
        pManager.AddGenericParameter("Axis", "Axis", "The axis system as one object. It also sets the axis numbers Cut refers to", GH_ParamAccess.item);
        pManager.AddCurveParameter("Base Line", "Base", "The faceted line the stand is built on. Its outward normal sets which way it faces", GH_ParamAccess.item);
        pManager.AddPointParameter("Axis Points", "Points", "One point per axis, numbered along the start line", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Axis Planes", "Planes", "One plane per axis - facing follows your curve, away from the field", GH_ParamAccess.list);
        pManager.AddCurveParameter("Axis Lines", "Lines", "Preview line at each axis, for checking direction and spacing", GH_ParamAccess.list);
        pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (GhGate.Blocked(this)) return;
        // Counts the loaded assemblies whose simple name matches the one that defines Warning; a
        // value above one in Debug shows that copies of it are loaded side by side.
        var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
        int contractCount = AppDomain.CurrentDomain.GetAssemblies()
            .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

        // Returns the first input with exactly this name, or -1, in which case the read below is
        // skipped and the local keeps its default.
        int Idx(string nm)
        {
            for (int i = 0; i < Params.Input.Count; i++)
                if (Params.Input[i].Name == nm)
                    return i;
            return -1;
        }
        int IdxOut(string nm)
        {
            for (int i = 0; i < Params.Output.Count; i++)
                if (Params.Output[i].Name == nm)
                    return i;
            return -1;
        }
        // Writes only when the named output exists, so a missing port is skipped rather than
        // indexed out of range.
        void OptSet(string nm, IEnumerable v)
        {
            int i = IdxOut(nm);
            if (i >= 0) DA.SetDataList(i, v);
        }
        void OptSetPort(string nm, object v)
        {
            // Single values pass through Diag.PortValue before being set.
            int i = IdxOut(nm);
            if (i >= 0) DA.SetData(i, Diag.PortValue(nm, v));
        }

        var startLineIdx = Idx("Start Line");
        StartLine startLine = null;
        IGH_Goo goo = null;
        if (startLineIdx >= 0)
        {
            // goo is kept even when it is not a StartLine, so the AC01 warning below can name the
            // type that was actually wired.
            if (DA.GetData(startLineIdx, ref goo) && goo != null)
                startLine = goo.ScriptVariable() as StartLine;
        }
        Curve startLineCurve = null;
        int iStartLineCurve = Idx("Start Line Curve");
        if (iStartLineCurve >= 0) DA.GetData(iStartLineCurve, ref startLineCurve);
        var axisCurves = new List<Curve>();
        int iAxisCurves = Idx("Axis Curves");
        if (iAxisCurves >= 0) DA.GetDataList(iAxisCurves, axisCurves);
        // Fallback used when the Guide Length port is absent; it matches the registered default.
        double guideLength = Units.Norm(5000.0, 200.0);
        int iGuideLength = Idx("Guide Length");
        if (iGuideLength >= 0) DA.GetData(iGuideLength, ref guideLength);

        Axis axis = null;
        var pts = new List<Point3d>();
        var planes = new List<Plane>();
        var guides = new List<Curve>();
        var warnings = new List<Warning>();
        Curve baseline = null;
        bool ran = false;
        string exc = "none";
        var swCompute = System.Diagnostics.Stopwatch.StartNew();

        // The fifth element of the logic's result is discarded with _.
        try
        {
            (axis, pts, planes, guides, _, warnings, baseline) = CustomAxisLogic.RunCustomAxis(startLine, startLineCurve, axisCurves, guideLength);
            ran = true;
            // A value of the wrong type on the Start Line input gets told what to wire instead.
            if (goo != null && startLine == null)
                foreach (var w in warnings)
                    if (w.code == "AC01")
                        w.message = "Start Line received " + goo.TypeName + " - wire the Start Line output of a Startline component.";
        }
        catch (Exception ex)
        {
            // On failure the locals keep their initial empty values, ran stays false, and no
            // result port is set.
            exc = $"{ex.GetType().Name}: {ex.Message}";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exc));
        }

        swCompute.Stop();
        var msCompute = swCompute.Elapsed.TotalMilliseconds;

        // Only the success path sets results; both paths end by writing one pipe-separated Debug
        // line with the compute time formatted to one decimal place.
        if (ran)
        {
            if (axis != null) OptSetPort("Axis", new GH_ObjectWrapper(axis));
            if (baseline != null) OptSetPort("Base Line", baseline);
            OptSet("Axis Points", pts);
            OptSet("Axis Planes", planes);
            OptSet("Axis Lines", guides);
            // The summary records the point count, the number of curves received, and closed as 1
            // or 0; closed is 0 when no axis was returned.
            string ptsInfo = $"{pts.Count} curves={axisCurves.Count} closed={(axis != null && axis.is_closed ? 1 : 0)}";
            string warnInfo = Diag.SurfaceInfo(this, warnings);
            OptSetPort("Debug", BuildInfra(contractCount) + " | pts=" + ptsInfo + " | warnings=" + warnInfo + " | compute_ms=" + msCompute.ToString("F1") + " | exception=" + exc);
        }
        else
        {
            // The failure line fixes pts at 0 and marks the warnings as skipped, since no warnings
            // list came back.
            OptSetPort("Debug", BuildInfra(contractCount) + " | pts=0 | warnings=SKIP(exception) | compute_ms=" + msCompute.ToString("F1") + " | exception=" + exc);
        }
    }

    private string BuildInfra(int contractCount)
    {
        // The module version id is formatted as 32 hex digits without hyphens, and the first 8 are
        // kept as a short tag for the build of the logic assembly.
        string logicMvid = typeof(CustomAxisLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        return Diag.CheckUnits(this) + " | [" + Diag.CompId(this) + " (ANTLION-AXIS-003)] mode=static | contract=" + contractCount
            + " | logic=CustomAxisLogic | asm_mvid=" + logicMvid;
    }

    protected override Bitmap Icon => IconLoader.Load("bowl-custom-axis");

    /// <summary>
    /// Grasshopper uses this GUID to match saved component instances to this class, so changing it
    /// stops existing documents from finding the component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("83325ad8-5a51-473e-ba87-a8a24e3a0e08");
}
