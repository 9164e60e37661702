// Sightline analysis jobs (Section analysis, C-value Seat, C-value Tread, C-value Section Check,
// C-value Map), behind the gate: each calls what the component's SolveInstance calls after
// GhGate.Blocked, with its defaults, on the chain built inside the job.
using System.Drawing;
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Minimum C-Value: one number (none = each section's own design value).
    [Job("Section analysis")]
    internal static void SectionAnalysis(Args a)
    {
        var (_, sections) = Bowl2dChain(a);
        var minC = MinCOf(a);
        // The mode defaults to "STANDARD" and goes through PortValueLists.Canon before the call;
        // Text Offset and Text Height default to Units.Norm(100, 4) and Units.Norm(50, 2).
        var r = Analysis001Logic.RunAnalysis001(sections, minC, PortValueLists.Canon(a.Text("C-Value Mode", "STANDARD")),
            a.Bool("Show Dimensions", true), a.Num("Text Offset", Units.Norm(100, 4)), a.Num("Text Height", Units.Norm(50, 2)), null);
        foreach (var rep in r.analysisReportList)
        {
            // Tiers are zero-based in the report, so the label adds one and tier 0 prints as "tier
            // 1".
            Print($"tier {rep.tier + 1}", rep);
            Print("C-values", rep.row_cvalues.Select(c => (object)c));
            Print("statuses", rep.row_statuses);
        }
        // Dimensions print only their NumericValue, and riser dimensions only as a count.
        Print("OK Dimensions", r.okDimList.Select(d => (object)d.NumericValue));
        Print("Poor Dimensions", r.poorDimList.Select(d => (object)d.NumericValue));
        Print("Riser Dimensions", r.riserDimList.Count);
        Print("Sightlines", $"ok {r.okCurveList.Count} poor {r.poorCurveList.Count}");
        // The same nullable minimum goes to BuildReport as to RunAnalysis001, so the report and
        // the analysis use one threshold.
        Print("Report", Analysis001Logic.BuildReport(r.analysisReportList, minC));
        // INFO warnings are dropped, and every other level prints with its code in the label.
        foreach (var w in r.warningList.Where(w => w.level != "INFO")) Print(w.level + " " + w.code, w.message);
    }

    // Stand 3D -> Stand 3D Plus with their defaults on a Seat Result.
    internal static BuildResult Stand3dPlusOf(SeatResult sr) =>
        Build001Logic.RunBuild001(sr, new List<bool>(), StandLogic.RunStand001(sr.sections, sr.axis, true, new List<Curve>(), false).result, 0).result;

    // Seat (Jobs.Cut.cs SeatOf) -> Stand 3D -> Stand 3D Plus with their defaults, and Field's focal
    // curve unless No Focal Curve=true.
    internal static (BuildResult brd, Curve focal) BowlOf(Args a, List<StandSection> given = null)
    {
        // SeatOf builds the seat result, from the given sections when there are any, and
        // Stand3dPlusOf runs Stand 3D and Stand 3D Plus on it.
        var brd = Stand3dPlusOf(SeatOf(a, given));
        Console.WriteLine($"stand 3D plus: seats 3D={brd.seat_planes3d.Count}");
        // When No Focal Curve is true the focal curve is null and FieldOf is not called.
        return (brd, a.Bool("No Focal Curve", false) ? null : FieldOf(a).focalCurve);
    }

    // Ungated utilities (C-value Legend, Sheet Setup) run as the host runs them; their first output.
    private static T Utility<T>(GH_Component c, Args a, params string[] inputs) where T : class
    {
        // The component runs in its own new GH_Document so that its solution goes through the
        // host's normal solve.
        var doc = new GH_Document();
        doc.AddObject(c, false);
        // Only inputs that are both named in the call and present in Args get data, so all other
        // inputs keep the component's defaults.
        foreach (var p in c.Params.Input.Where(p => inputs.Contains(p.Name) && a.Has(p.Name)))
            p.GetType().GetMethod("SetPersistentData").Invoke(p, new object[] { new object[] { p is Param_String ? a.Text(p.Name, "")
                : p is Param_Integer ? a.Int(p.Name, 0) : (object)a.Num(p.Name, 0) } });
        // Error messages from the solve are printed but do not stop the call.
        doc.NewSolution(false);
        foreach (var m in c.RuntimeMessages(GH_RuntimeMessageLevel.Error)) Print(c.NickName + " error", m);
        // The first carried output is cast with as, so a missing output or one of another type
        // yields null.
        return Carried(c).FirstOrDefault() as T;
    }

    /// <summary>
    /// Only the three band inputs can be set here, and the legend's other inputs stay at the
    /// component's defaults.
    /// </summary>
    private static LegendScheme LegendOf(Args a) => Utility<LegendScheme>(new AntlionLegendComponent(), a, "Band Min", "Band Max", "Band Step");

    // The solid hatch pattern the component resolves in the document (internal to the plug-in).
    private static int SolidHatchIndex()
    {
        // The one-element array takes Resolve's out argument, which is read back as args[0] after
        // Invoke.
        var args = new object[] { null };
        // Resolve is static and non-public on a type in the plug-in's assembly, so it is reached
        // through AntlionComponent's assembly by reflection.
        int i = (int)typeof(AntlionComponent).Assembly.GetType("Antlion.Shell.SolidHatch")
            .GetMethod("Resolve", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        Print("hatch pattern", $"{i} ({args[0]})");
        return i;
    }

    /// <summary>
    /// The colour is the gradient's first stop, and a null hatch, a missing gradient or an empty
    /// stop list gives Color.Empty.
    /// </summary>
    private static Color HatchColor(Hatch h) => h?.Gradient?.GetColorStops().FirstOrDefault()?.Color ?? Color.Empty;

    /// <summary>
    /// Presence decides the result, not the value: a given 0 passes 0, while an absent input passes
    /// null.
    /// </summary>
    private static double? MinCOf(Args a) => a.Has("Minimum C-Value") ? a.Num("Minimum C-Value", 0) : (double?)null;

    // Per tier: item count, C range and mean, statuses; then the report and warnings.
    private static void PrintMap(CmapPlanData cmd, IEnumerable<Color> colors, IEnumerable<string> report, IEnumerable<Warning> warnings)
    {
        // Zip pairs items and colours by position and stops at the shorter list, so items without
        // a colour are dropped.
        var items = cmd.items.Zip(colors, (it, col) => (it, col)).ToList();
        foreach (var g in items.GroupBy(x => x.it.tier))
        {
            // NaN C-values are left out of the range and mean, and a tier whose C-values are all
            // NaN prints "n/a".
            var cs = g.Where(x => !double.IsNaN(x.it.c)).Select(x => x.it.c).ToList();
            Print($"tier {g.Key + 1} {cmd.map_kind}", $"{g.Count()} items, C {(cs.Count > 0 ? $"{cs.Min():0.#}..{cs.Max():0.#} mean {cs.Average():0.#}" : "n/a")}, "
                + string.Join(" ", g.GroupBy(x => x.it.status).Select(s => $"{s.Key}={s.Count()}"))
                + $", below the minimum {g.Count(x => x.it.status == "POOR" || x.it.status == "BLOCKED")}");
            // At most the first four measured items of each tier are listed.
            Print("measured (id C status colour)", g.Where(x => !double.IsNaN(x.it.c)).Take(4).Select(x => $"{x.it.id} {x.it.c:0.##} {x.it.status} {x.col.R},{x.col.G},{x.col.B}"));
        }
        Print("Report", report);
        foreach (var w in warnings.Where(w => w.level != "INFO")) Print(w.level + " " + w.code, w.message);
    }

    // Minimum C-Value, Optimal C-Value, Focal Aim Mode, Band Min/Max/Step (C-value Legend).
    [Job("C-value Seat")]
    internal static void CvalueSeat(Args a)
    {
        var (brd, focal) = BowlOf(a);
        // Optimal C-Value falls back to CmapConstants.OptimalCValueDefault and Focal Aim Mode to
        // THROUGH_CORNER. SolidHatchIndex resolves and prints the pattern on every call.
        var r = Analysis004Logic.RunAnalysis004(brd, null, MinCOf(a), a.Num("Optimal C-Value", CmapConstants.OptimalCValueDefault),
            PortValueLists.Canon(a.Text("Focal Aim Mode", "THROUGH_CORNER")), new List<bool>(), false, focal, SolidHatchIndex(), LegendOf(a), true);
        Console.WriteLine("C-value Seat");
        // The hatch colours reach PrintMap in the order of the hatches, where they are matched to
        // map items by position.
        PrintMap(r.cmd, r.hatch.Select(HatchColor), r.viz.report, r.viz.warnings);
    }

    /// <summary>
    /// The section and plan data are returned as well as printed, so Section Check reuses this run.
    /// </summary>
    private static (CmapSectionData csd, CmapPlanData cmd) Tread(Args a, List<StandSection> given = null)
    {
        var (brd, focal) = BowlOf(a, given);
        var r = Analysis005Logic.RunAnalysis005(brd, null, true, MinCOf(a), a.Num("Optimal C-Value", CmapConstants.OptimalCValueDefault),
            new List<bool>(), 1, focal, SolidHatchIndex(), LegendOf(a), PortValueLists.Canon(a.Text("Focal Aim Mode", "THROUGH_CORNER")));
        Console.WriteLine("C-value Tread");
        // Items 5, 2, 15 and 16 of the result tuple are passed as PrintMap's plan data, colours,
        // report and warnings.
        PrintMap(r.Item5, r.Item2, r.Item15, r.Item16);
        Print("C-value Section Data", $"{r.Item4.sections.Count} sections over {r.Item4.axis_count} axes, {r.Item4.tier_count} tiers");
        return (r.Item4, r.Item5);
    }

    [Job("C-value Tread")]
    internal static void CvalueTread(Args a) => Tread(a);

    // The Sheet Setup wired in when any of its inputs is given; otherwise the component's default.
    private static SheetSetup SheetOf(Args a, SheetSetup unwired) =>
        new[] { "Sheet Size Mode", "Sheet Columns", "Scale Step", "Margin", "Gap" }.Any(a.Has)
            ? Utility<SheetSetup>(new AntlionSheetSetupComponent(), a, "Sheet Size Mode", "Sheet Columns", "Scale Step", "Margin", "Gap") : unwired;

    // C-value Tread's section data, one sheet per axis section; Axis Filter: a list of axis numbers.
    [Job("C-value Section Check")]
    internal static void SectionCheck(Args a)
    {
        // The whole Tread run, printout included, comes first, and only its section data is kept.
        var csd = Tread(a).csd;
        // With no sheet inputs given, the setup defaults to six columns.
        var s = SheetOf(a, new SheetSetup { columns = 6 });
        // Origin falls back to the world origin, Axis Filter values are truncated to int, and the
        // out result is discarded.
        var r = Analysis006Logic.RunAnalysis006(csd, a.Point("Origin") ?? Point3d.Origin, s.size, s.columns, s.scale_step, s.margin, s.gap,
            a.Num("Text Height", Units.Norm(50, 2)), a.Num("Text Offset", Units.Norm(100, 4)), PortValueLists.Canon(a.Text("Label Mode", "C_ONLY")),
            s.dim_style, a.Nums("Axis Filter").Select(v => (int)v).ToList(), out _);
        Console.WriteLine("C-value Section Check");
        // Each sheet is reported by the minimum corner of its bounding box.
        Print("Sheets", r.sheets.Select(c => c.GetBoundingBox(true).Min));
        Print("Sheet Labels", r.labelText);
        // The labels hold both dimensions and text entities, which OfType separates here and in
        // Titles.
        Print("C-value labels", r.labels.OfType<LinearDimension>().Take(8).Select(d => (object)d.NumericValue));
        Print("Titles", r.labels.OfType<TextEntity>().Take(4).Select(t => t.PlainText));
        Print("curves", $"tread {r.tread.Count}/{r.treadHidden.Count} sight {r.sight.Count}/{r.sightHidden.Count} field {r.field.Count} part {r.part.Count}/{r.partHidden.Count}");
        Print("Report", r.digest.Take(3));
        foreach (var w in r.warnings.Where(w => w.level != "INFO")) Print(w.level + " " + w.code, w.message);
    }

    // C-value Seat's map data laid out per tier with the given Sheet Setup.
    [Job("C-value Map")]
    internal static void CvalueMap(Args a)
    {
        var (brd, focal) = BowlOf(a);
        // Unlike the C-value Seat job, Optimal C-Value and Focal Aim Mode are fixed at their
        // defaults here and are not read from Args.
        var cmd = Analysis004Logic.RunAnalysis004(brd, null, MinCOf(a), CmapConstants.OptimalCValueDefault, "THROUGH_CORNER",
            new List<bool>(), false, focal, SolidHatchIndex(), LegendOf(a), true).cmd;
        // With no sheet inputs, a plain default SheetSetup is used, without Section Check's six
        // columns.
        var s = SheetOf(a, new SheetSetup());
        // The single plan is wrapped in a list, and the hatch pattern is resolved a second time
        // for the layout.
        var r = Analysis007Logic.RunAnalysis007(new List<CmapPlanData> { cmd }, a.Point("Origin") ?? Point3d.Origin, s.size, s.columns,
            s.scale_step, s.margin, s.gap, s.dim_style, SolidHatchIndex(), out _);
        Console.WriteLine("C-value Map");
        Print("Sheets", r.Item1.Select(c => c.GetBoundingBox(true).Min));
        Print("Sheet Labels", r.sheets);
        // Colours are reduced to their distinct values across all map hatches before printing.
        Print("Map Hatches", $"{r.Item2.Count}, colours {string.Join(" ", r.Item2.Select(HatchColor).Distinct().Select(c => $"{c.R},{c.G},{c.B}"))}");
        Print("Map Outlines", r.Item3.Count);
        Print("Drawing Curves", r.items.Count);
        Print("Titles", r.labels.OfType<TextEntity>().Select(t => t.PlainText).Take(6));
        Print("Report", r.summary.Take(4));
        // Warnings come from the eighth item of the result, again without INFO.
        foreach (var w in r.Item8.warnings.Where(w => w.level != "INFO")) Print(w.level + " " + w.code, w.message);
    }
}
