// Field, start line and axis jobs (Field, Startline Rect/Oval/Capsule, Custom Startline, Axis,
// Custom Axis), behind the gate: each calls what the component's SolveInstance calls after
// GhGate.Blocked, with the component's defaults; the upstream chain is built inside the job.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Field as its component runs it: Sport Mode, Custom Curve, Focal Position/Direction Mode,
    // Focal Offset, Rotate 90, Custom Focal Point; in a chain its Custom Curve is named Field Curve.
    internal static (Curve outline, Curve focalCurve, Point3d? focalPoint, FieldInfo info, List<Warning> warnings, Point3d? basePoint) FieldOf(Args a, string curve = "Field Curve") =>
        new FieldLogic().RunField001(a.Text("Sport Mode", "SOCCER"), a.Curve(curve), Plane.WorldXY, a.Num("Focal Offset", 0.0),
            a.Bool("Rotate 90", false), a.Text("Focal Position Mode", "HALF_S"), a.Point("Custom Focal Point"), a.Text("Focal Direction Mode", "VERTICAL"));

    // The start line a chain runs on: Startline=Rect (default), Oval, Capsule or Custom. Field Info
    // is wired unless a Source Outline is given.
    internal static (StartLine sl, Curve curve, List<Point3d> centers, List<double> radii, List<Warning> warnings) StartlineOf(Args a, string mode = null)
    {
        var field = a.Has("Source Outline") ? null : FieldOf(a).info;
        switch ((mode ?? a.Text("Startline", "Rect")).ToUpperInvariant())
        {
            case "OVAL":
                return new Startline002Logic().RunStartline002(field, a.Curve("Source Outline"), a.Num("Add Long", StartlineConstants.DefaultAddLong),
                    a.Num("Add Short", StartlineConstants.DefaultAddShort),
                    PortValueLists.Canon(a.Text("Oval Mode", "ARC_4CENTER"), StartlineConstants.OvalModes, StartlineConstants.OvalModeValues),
                    a.Bool("Radius Snap", false), a.Num("Snap Unit", StartlineConstants.DefaultSnapUnit));
            case "CAPSULE":
                return new Startline003Logic().RunStartline003(field, a.Curve("Source Outline"), a.Num("Arc Shift", StartlineConstants.DefaultArcShift),
                    a.Num("Arc Radius", StartlineConstants.DefaultArcRadius));
            case "CUSTOM":
                return new Startline004Logic().RunStartline004(field, a.Curve("Custom Curve"));
            default:
                return new StartlineLogic().RunStartline001(field, a.Curve("Source Outline"), a.Num("Offset Long", StartlineConstants.DefaultOffsetLong),
                    a.Num("Offset Short", StartlineConstants.DefaultOffsetShort), a.Text("Corner Mode", "NONE"), a.Num("Corner Size", StartlineConstants.DefaultCornerSize));
        }
    }

    static void PrintWarnings(IEnumerable<Warning> warnings)
    {
        foreach (var w in warnings) Print(w.level + " " + w.code, w.message);
    }

    // Corners of a curve: its polyline vertices (up to 12), or its bounding box in plan.
    static IEnumerable<Point3d> Corners(Curve c) =>
        c.TryGetPolyline(out var pl) && pl.Count <= 13 ? pl.Take(pl.Count - (c.IsClosed ? 1 : 0)) : c.GetBoundingBox(true).GetCorners().Take(4);

    [Job("Field")]
    private static void Field(Args a)
    {
        var (outline, focalCurve, focalPoint, info, warnings, basePoint) = FieldOf(a, "Custom Curve");
        Console.WriteLine("Field");
        if (info != null)
        {
            Print("Field Outline", outline);
            Print("outline corners", Corners(outline));
            Print("dimensions", info.dimensions.Select(kv => kv.Key + "=" + kv.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
            Print("Focal Curve", focalCurve);
            Print("Focal Point", focalPoint);
            Print("Base Point", basePoint);
        }
        PrintWarnings(warnings);
    }

    static void StartlineJob(string name, Args a, string mode)
    {
        var (sl, curve, centers, radii, warnings) = StartlineOf(a, mode);
        var outline = a.Has("Source Outline") ? a.Curve("Source Outline") : FieldOf(a).outline;
        Console.WriteLine(name);
        if (curve != null)
        {
            Print("Start Line", sl.method + " " + sl.source);
            Print("Start Line Curve", curve);
            Print("corners", Corners(curve));
            if (outline != null)
            {
                var bb = curve.GetBoundingBox(sl.base_plane);
                var fb = outline.GetBoundingBox(sl.base_plane);
                Print("offset long/short", new[] { fb.Min.Y - bb.Min.Y, bb.Max.X - fb.Max.X });
            }
            Print("Arc Centers", centers);
            Print("Arc Radii", radii);
        }
        PrintWarnings(warnings);
    }

    [Job("Startline Rect")] private static void StartlineRect(Args a) => StartlineJob("Startline Rect", a, "RECT");
    [Job("Startline Oval")] private static void StartlineOval(Args a) => StartlineJob("Startline Oval", a, "OVAL");
    [Job("Startline Capsule")] private static void StartlineCapsule(Args a) => StartlineJob("Startline Capsule", a, "CAPSULE");
    [Job("Custom Startline")] private static void CustomStartline(Args a) => StartlineJob("Custom Startline", a, "CUSTOM");

    static void PrintAxes(Axis axis, List<Point3d> pts, List<Warning> warnings, Curve baseLine)
    {
        if (axis != null)
        {
            Print("Axis", axis);
            Print("Base Line", baseLine);
            Print("axis types", axis.axis_type.GroupBy(t => t).Select(g => g.Key + "=" + g.Count()));
            Print("Axis Points", pts);
            Print("spacing", pts.Zip(pts.Skip(1), (p, q) => p.DistanceTo(q)));
        }
        PrintWarnings(warnings);
    }

    // Field -> Startline (Startline=Rect|Oval|Capsule|Custom) -> Axis.
    [Job("Axis")]
    private static void AxisJob(Args a)
    {
        var sl = StartlineOf(a);
        var r = Axis002Logic.RunAxis002(sl.sl, sl.curve, a.Num("Module", Units.Norm(8000, 312)), PortValueLists.Canon(a.Text("End Mode", "FILL_BOTH_ENDS")),
            a.Bool("Center Axis", false), a.Int("Arc Division", 4), a.Num("Chamfer Module", 0.0), a.Num("Guide Length", Units.Norm(5000, 200)));
        Console.WriteLine("Axis");
        PrintAxes(r.axis, r.pts, r.warnings, r.pc);
    }

    // Field -> Startline -> Custom Axis on the drawn Axis Curves (give the input once per curve).
    [Job("Custom Axis")]
    private static void CustomAxis(Args a)
    {
        var sl = StartlineOf(a);
        var r = CustomAxisLogic.RunCustomAxis(sl.sl, sl.curve, a.Curves("Axis Curves"), a.Num("Guide Length", Units.Norm(5000.0, 200.0)));
        Console.WriteLine("Custom Axis");
        PrintAxes(r.axis, r.points, r.warnings, r.outline);
    }
}
