// Jobs for the seat map and the views (View Axis, View Limit, Seat Map, Seat View), each called as
// its component calls it after the gate, with the component's defaults; the chain is built inside.
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Field -> Startline -> Axis -> View Axis: one tag per axis (merged axes share one).
    [Job("View Axis")]
    internal static void ViewAxis(Args a)
    {
        var sl = StartlineOf(a);
        var axis = Axis002Logic.RunAxis002(sl.sl, sl.curve, a.Num("Module", Units.Norm(8000, 312)), PortValueLists.Canon("FILL_BOTH_ENDS"),
            false, 4, 0.0, Units.Norm(5000, 200)).axis;
        var (guides, circles, texts, names, warnings, log) = ViewAxis001Logic.RunViewAxis001(axis, a.Num("Guide Length", Units.Norm(5000, 200)),
            a.Num("Text Height", Units.Norm(800, 32)), a.Num("Circle Radius", Units.Norm(1500, 60)));
        Console.WriteLine("View Axis");
        Print("Label Names", names);
        Print("Guide Lines", guides.Count);
        Print("tag centres", circles.Select(c => c.GetBoundingBox(true).Center).Take(4));
        Print("Labels", texts.OfType<TextEntity>().Take(4).Select(t => t.PlainText));
        Print("log", log);
        PrintWarnings(warnings);
    }

    // Field (+ Seat unless No Seats=true) -> View Limit. Its Sport Mode is named Limit Sports here
    // (comma list; Sport Mode is the Field's); Optimum and Maximum Overrides are lists, one per sport.
    [Job("View Limit")]
    internal static void ViewLimit(Args a)
    {
        var field = FieldOf(a).info;
        var srd = a.Bool("No Seats", false) ? null : SeatOf(a);
        var (curves, labels, inside, outside, beyond, warnings, summary) = ViewLimit001Logic.RunViewLimit001(field, a.Text("Limit Sports", "").Split(',').ToList(),
            a.Bool("Show Reference", false), a.Nums("Optimum Overrides"), a.Nums("Maximum Overrides"), srd, out string perf);
        Console.WriteLine("View Limit");
        Print("Limit Curves", curves);
        foreach (var l in labels) Print("Limit Label", l);
        Print("Seats Inside", inside);
        Print("Seats Outside", outside);
        Print("Seats Beyond Points", beyond.Count);
        foreach (var s in summary.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries)) Print("Report", s);
        PrintWarnings(warnings);
    }

    // Seat -> Stand 3D (Stand Body) -> Stand 3D Plus (Build Result) -> Seat Map, with the Sheet
    // Setup defaults and the solid hatch the component resolves; Origin as the component's.
    internal static SeatMapData SeatMapOf(Args a, bool print)
    {
        var brd = Stand3dPlusOf(SeatOf(a));
        var setup = new SheetSetup();
        var hatchArgs = new object[] { null };
        int hatch = (int)typeof(Antlion.Shell.AntlionViewSeatComponent).Assembly.GetType("Antlion.Shell.SolidHatch")
            .GetMethod("Resolve", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, hatchArgs);
        var r = SeatMapLogic.RunSeatMap(brd, a.Text("Zone Prefix", "T"), a.Point("Origin") ?? Point3d.Origin, setup.size, setup.columns, setup.scale_step,
            setup.margin, setup.gap, setup.dim_style, hatch, true, null);
        var (zoneTable, seatTable, report, warnings, info) = r.Item8;
        if (!print) return r.Item1;
        Console.WriteLine("Seat Map");
        var smd = r.Item1;
        Print("zones", smd.zones.Count);
        Print("zone labels", smd.zones.Take(6).Select(z => $"{z.zone_label} ({z.seat_count} seats, rows {z.rows.Count})"));
        Print("addressed seats", $"{smd.seat_address.Count(s => s.Length > 0)} of {smd.seat_address.Count}");
        Print("first addresses", smd.seat_address.Take(3));
        Print("Sheets", r.Item2);
        Print("Sheet Labels", r.Item7);
        Print("Zone Hatches / Zone Outlines / Drawing Curves / Labels", new[] { r.Item3.Count, r.Item4.Count, r.Item5.Count, r.Item6.Count });
        Print("Zone Table rows", zoneTable.Count);
        foreach (var l in zoneTable.Take(3)) Print("Zone Table", l.Replace('\t', ' '));
        Print("Seat Table rows", seatTable.Count);
        foreach (var l in seatTable.Take(3)) Print("Seat Table", l.Replace('\t', ' '));
        foreach (var l in report.Take(4)) Print("Report", l);
        PrintWarnings(warnings);
        return smd;
    }

    [Job("Seat Map")]
    internal static void SeatMap(Args a) => SeatMapOf(a, true);

    // Seat Map -> Seat View with Address (or Tier, Zone, Seat Number), Yaw, Pitch and Lens; Apply
    // moves the Perspective view's camera as the component does.
    [Job("Seat View")]
    internal static void SeatView(Args a)
    {
        var smd = SeatMapOf(a, false);
        var (eye, focal, gaze, sight, warnings, status) = ViewSeatLogic.RunViewSeat(smd, a.Int("Tier", 1), a.Int("Zone", 1), a.Int("Seat Number", 1),
            a.Num("Yaw", 0), a.Num("Pitch", 0), a.Has("Address") ? a.Text("Address", "") : null);
        Console.WriteLine("Seat View");
        Print("status", status);
        if (eye.IsValid && gaze.IsValid)
        {
            Print("Eye Point", eye);
            Print("Focal Point", focal);
            Print("Sight Line", $"{sight.Length:0.#} long");
            bool moved = (bool)typeof(Antlion.Shell.AntlionViewSeatComponent).GetMethod("ApplyCamera", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { eye, gaze, a.Num("Lens", 50) });
            var vp = Rhino.RhinoDoc.ActiveDoc.Views.Find("Perspective", false).ActiveViewport;
            Print("camera", $"moved {moved}: location {Show(vp.CameraLocation)} (the eye point: {vp.CameraLocation == eye}) target {Show(vp.CameraTarget)} lens {vp.Camera35mmLensLength}");
        }
        PrintWarnings(warnings);
    }
}
