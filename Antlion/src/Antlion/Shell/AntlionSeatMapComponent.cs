/*
 * Reads a stand build result, a zone prefix, a sheet origin and an optional sheet setup, and
 * passes them to SeatMapLogic.RunSeatMap. It then spreads the returned tuple over the output
 * ports. BRD and the prefix are read by fixed input index, while Origin, Sheet Data and every
 * output are found by parameter name. The computation is wrapped in a try/catch, so a failure
 * leaves the data outputs unset. Debug is written in both cases, with assembly, intake, hatch,
 * timing and exception details.
 */
using System.Diagnostics;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.DocObjects;
using SynoFen.Licensing;

namespace Antlion.Shell;

[LicenseGated("antlion.core")]
public class AntlionSeatMapComponent : AntlionComponent
{
    /// <summary>
    /// Written verbatim into the Debug header as the logic name; it is a fixed literal and does not
    /// follow the SeatMapLogic type if that is renamed.
    /// </summary>
    const string LogicTypeNameConst = "SeatMapLogic";
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so Substring(0, 8) is always in range;
    /// the prefix identifies which build of the logic assembly is loaded.
    /// </summary>
    static string LogicMvid =>
        typeof(Antlion.Logic.SeatMapLogic).Assembly.ManifestModule.ModuleVersionId
            .ToString("N").Substring(0, 8);

    public AntlionSeatMapComponent() : base("Seat Map", "Seat Map",
        Antlion.Contract.Desc.Wrap(
            "Groups the seats into zones - the pieces left when the aisles, vomitories and cuts are taken out of the tier - and gives every seat " +
            "a readable address like \"T1 05 S 25\": prefix and tier number, zone number counted around the bowl in the axis direction, then the seat " +
            "number running from the lowest tread up. In a bowl merged from several stands, tiers with the same tier label - by default the same tier number in each " +
            "stand - count as one tier: one number, one run of zones around the bowl, one sheet. " +
            "Wheelchair units belong to their zone too, numbered \"W 1\", \"W 2\". " +
            "Outputs the SMD bundle for Seat View and Seat 3D, a zone map laid out one sheet per tier, and flat tables ready for a spreadsheet. " +
            "Wire the BRD output of Stand 3D Plus; wire SHD from Sheet Setup to place the sheets"),
        "Antlion", "Bowl Analysis") { }

    /// <summary>
    /// Tertiary exposure puts the component in the third group of its subcategory panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Input 0, handed to BowlIntake.Read by index rather than by name.
        pManager.AddGenericParameter("Build Result", "BRD",
            Antlion.Contract.Desc.Wrap("The build result from Stand 3D Plus - the seats after every cut, with tiers and rows. Merge several into one branch and they are numbered as one bowl"), GH_ParamAccess.item);
        pManager.AddPointParameter("Origin", "Origin",
            Antlion.Contract.Desc.Wrap("Bottom-left corner of the first sheet. Give each sheet component its own"), GH_ParamAccess.item,
            Rhino.Geometry.Point3d.Origin);
        pManager.AddGenericParameter("Sheet Data", "SHD",
            Antlion.Contract.Desc.Wrap("Paper size, columns, scale rounding, margins and text style from Sheet Setup"), GH_ParamAccess.item);
        pManager[2].Optional = true;
        // Input index 3, read by fixed index in SolveInstance, so it must stay fourth.
        pManager.AddTextParameter("Zone Prefix", "Prefix",
            Antlion.Contract.Desc.Wrap("The letter in front of every zone label - T and tier 1 give T1 01 (default T)"), GH_ParamAccess.item, "T");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // SolveInstance finds outputs by these Name strings, so renaming one here without changing
        // its lookup silently leaves that port empty.
        pManager.AddGenericParameter("Seat Map Data", "SMD ⊞",
            "Zones with their statistics, plus every seat's zone, number and address", GH_ParamAccess.item);
        pManager.AddCurveParameter("Sheets", "Sheets",
            "One sheet rectangle per tier - merged stands' tiers with the same tier label share one - sized so the drawing inside stays full size", GH_ParamAccess.list);
        pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Hatch(),
            "Zone Hatches", "Hatches",
            "One pastel hatch per zone - neighboring zones get different colors", GH_ParamAccess.list);
        pManager.AddCurveParameter("Zone Outlines", "Zones",
            "The boundary of each zone on the sheets", GH_ParamAccess.list);
        pManager.AddCurveParameter("Drawing Curves", "Drawing",
            "The seat layout drawing on each sheet, flat on Z=0. Draw thin", GH_ParamAccess.list);
        pManager.AddGeometryParameter("Labels", "Labels",
            "Zone labels, seat counts and sheet titles as real Rhino text", GH_ParamAccess.list);
        pManager.AddTextParameter("Sheet Labels", "Sh Label",
            "The name on each sheet - TIER n, or a tier label that merged stands share - parallel to Sheets", GH_ParamAccess.list);
        pManager.AddTextParameter("Zone Table", "Zone Tbl",
            "One tab-separated line per zone with a header row. Paste into a spreadsheet", GH_ParamAccess.list);
        pManager.AddTextParameter("Seat Table", "Seat Tbl",
            "One tab-separated line per seat. Built only while something is wired here", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "Report",
            "Zone-by-zone summary you can read like a legend", GH_ParamAccess.list);
        // The only output also written when the computation throws.
        pManager.AddTextParameter("Debug", "Debug",
            "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Linear scan that returns the first input with a matching Name, or -1; callers skip the
        // read on -1 and keep their default value.
        int IdxIn(string nm)
        {
            for (int i = 0; i < Params.Input.Count; i++)
                if (Params.Input[i].Name == nm) return i;
            return -1;
        }
        int IdxOut(string nm)
        {
            for (int i = 0; i < Params.Output.Count; i++)
                if (Params.Output[i].Name == nm) return i;
            return -1;
        }

        // A blocked licence returns before any output is set, Debug included.
        if (SynoFen.Licensing.GhGate.Blocked(this)) return;
        // Counts loaded assemblies that share the contract assembly's name, compared ordinally;
        // the count is only reported in the Debug header.
        string contractAsm = typeof(Antlion.Contract.Warning).Assembly.GetName().Name ?? "Contract";
        int contractCount = AppDomain.CurrentDomain.GetAssemblies()
            .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));
        // The second tuple element is discarded; intakeInfo feeds the Debug text and the preFail
        // check below.
        var (BRD, _, intakeInfo) = BowlIntake.Read(this, DA, 0, -1);
        string prefix = "T";
        // The return value is ignored, so with no prefix the "T" set above stays.
        DA.GetData(3, ref prefix);

        Rhino.Geometry.Point3d Origin = Rhino.Geometry.Point3d.Origin;
        { int _i = IdxIn("Origin"); if (_i >= 0) { DA.GetData(_i, ref Origin); } }
        // An invalid point, for example one with NaN coordinates, is replaced by the world origin
        // and a warning is raised rather than failing the solve.
        if (!Origin.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                Diag.Wrap("Origin is not a valid point - the sheets start at the world origin instead."));
            Origin = Rhino.Geometry.Point3d.Origin;
        }
        Antlion.Contract.SheetSetup _sheetSetup = null;
        { int _i = IdxIn("Sheet Data");
          Grasshopper.Kernel.Types.IGH_Goo sheetGoo = null;
          if (_i >= 0 && DA.GetData(_i, ref sheetGoo)
              && sheetGoo != null) _sheetSetup = sheetGoo.ScriptVariable() as Antlion.Contract.SheetSetup; }
        var _setup = _sheetSetup ?? new Antlion.Contract.SheetSetup();
        string sheetSize = _setup.size;
        int columns = _setup.columns;
        int scaleStep = _setup.scale_step;
        double margin = _setup.margin;
        double gap = _setup.gap;
        DimensionStyle dimStyle = _setup.dim_style;
        // The resolved hatch index goes to the logic, and the index plus patternDebug are echoed
        // in Debug.
        int solidHatch = SolidHatch.Resolve(out string patternDebug);
        int _seatIdx = IdxOut("Seat Table");
        // True only when the Seat Table output exists and has at least one recipient, so the
        // per-seat table is skipped when nothing reads it.
        bool WantSeatTable = _seatIdx >= 0 && Params.Output[_seatIdx].Recipients.Count > 0;

        Antlion.Contract.SeatMapData Smd = null;
        List<Rhino.Geometry.Curve> Sheets = new(), Outlines = new(), DrawingCurves = new();
        List<Rhino.Geometry.Hatch> Hatches = new();
        List<Rhino.Geometry.GeometryBase> Labels = new();
        List<String> ShLabels = new();
        List<String> ZoneTable = new(), SeatTable = new(), ReportLines = new();
        List<Antlion.Contract.Warning> Warnings = new();
        string Narrative = "";
        string warningsInfo;
        bool ok = false;
        string exceptionSummary = "none";
        var sw = Stopwatch.StartNew();
        // A failed combine is passed on as text: "combine=fail(tier mismatch)" yields "tier
        // mismatch"; TrimEnd strips every trailing ')', so "combine=fail(x))" yields "x"; any
        // other intakeInfo gives null.
        string preFail = intakeInfo.StartsWith("combine=fail(", StringComparison.Ordinal) ? intakeInfo.Substring("combine=fail(".Length).TrimEnd(')') : null;
        try
        {
            // Item8 is itself a five-value tuple, deconstructed below into tables, report,
            // warnings and narrative.
            var result = Logic.SeatMapLogic.RunSeatMap(
                BRD, prefix, Origin, sheetSize, columns, scaleStep, margin, gap, dimStyle, solidHatch, WantSeatTable, preFail);
            Smd = result.Item1;
            Sheets = result.Item2;
            Hatches = result.Item3;
            Outlines = result.Item4;
            DrawingCurves = result.Item5;
            Labels = result.Item6;
            ShLabels = result.Item7;
            (ZoneTable, SeatTable, ReportLines, Warnings, Narrative) = result.Item8;
            // Set only after every result field is assigned, so nothing from a throwing call
            // reaches the outputs.
            ok = true;
        }
        catch (Exception ex)
        {
            // The same type-and-message text is shown as the error balloon and in the Debug
            // exception field.
            exceptionSummary = ex.GetType().Name + ": " + ex.Message;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
        }
        // Timing covers only the RunSeatMap call and result unpacking, and it is recorded on
        // failure too.
        sw.Stop();
        double computeMs = sw.Elapsed.TotalMilliseconds;

        // On failure every data output is left unset, and only Debug is written.
        if (ok)
        {
            { int _i = IdxOut("Seat Map Data"); if (_i >= 0) { DA.SetData(_i, Diag.PortValue("Seat Map Data", Smd)); } }
            { int _i = IdxOut("Sheets"); if (_i >= 0) { DA.SetDataList(_i, Sheets); } }
            { int _i = IdxOut("Zone Hatches"); if (_i >= 0) { DA.SetDataList(_i, Hatches); } }
            { int _i = IdxOut("Zone Outlines"); if (_i >= 0) { DA.SetDataList(_i, Outlines); } }
            { int _i = IdxOut("Drawing Curves"); if (_i >= 0) { DA.SetDataList(_i, DrawingCurves); } }
            { int _i = IdxOut("Labels"); if (_i >= 0) { DA.SetDataList(_i, Labels); } }
            { int _i = IdxOut("Sheet Labels"); if (_i >= 0) { DA.SetDataList(_i, ShLabels); } }
            { int _i = IdxOut("Zone Table"); if (_i >= 0) { DA.SetDataList(_i, ZoneTable); } }
            { int _i = IdxOut("Seat Table"); if (_i >= 0) { DA.SetDataList(_i, SeatTable); } }
            { int _i = IdxOut("Report"); if (_i >= 0) { DA.SetDataList(_i, ReportLines); } }
            // Warnings are raised on the component by Diag, and its summary string goes into
            // Debug.
            warningsInfo = Diag.SurfaceInfo(this, Warnings);
        }
        else
        {
            // Fixed markers keep the Debug fields present when the computation threw.
            Narrative = "FAILED (exception)";
            warningsInfo = "SKIP(exception)";
        }
        { int _i = IdxOut("Debug"); if (_i >= 0) { DA.SetData(_i, Diag.PortValue("Debug", BuildInfra(contractCount) + " | " + intakeInfo + " | hatch_pattern=" + solidHatch.ToString() + "(" + patternDebug + ") | " + Narrative + " | warnings=" + warningsInfo + " | compute_ms=" + computeMs.ToString("F1") + " | exception=" + exceptionSummary)); } }
    }

    /// <summary>
    /// The Debug header: component id, the fixed "mode=static", contract assembly count, logic name
    /// and module version prefix.
    /// </summary>
    string BuildInfra(int contractCount) => "[" + Diag.CompId(this) + " (ANTLION-SEATMAP)] mode=static | contract=" + contractCount + " | logic=" + LogicTypeNameConst + " | asm_mvid=" + LogicMvid;
    protected override Bitmap Icon => IconLoader.Load("bowl-analysis-seat-map");
    /// <summary>
    /// Grasshopper identifies saved instances of this component by this value, so changing it stops
    /// existing definitions from resolving to this component.
    /// </summary>
    public override Guid ComponentGuid => new("8388638d-5898-46f4-9fec-5837cd85184d");
}
