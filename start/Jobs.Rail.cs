// Jobs for Vom 3D, Rail 3D and Seat 3D on the chain up to Seat (Jobs.Seat.cs) and Stand 3D Plus,
// each called as its component calls it after the gate, with the component's defaults.
using System.Reflection;
using Antlion.Contract;
using Antlion.Logic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Opening Widths, Opening Heights, Band Opening Mode: lists; No Seats=true feeds an empty layout.
    [Job("Vom 3D")]
    internal static void Vom3d(Args a)
    {
        var sr = a.Bool("No Seats", false) ? new SeatResult() : SeatOf(a);
        var stair = a.Has("Stair Side Mode") ? new List<string> { a.Text("Stair Side Mode", "") } : new List<string>();
        var (_, breps, tiers, types, curves, curveTiers, srd, (warnings, summary, _, _)) = Vom3d001Logic.RunVom3d001(sr,
            a.Num("Wall Thickness", Units.Norm(150, 6)), a.Num("Wall Rise", Units.Norm(600, 24)), a.Nums("Opening Widths"),
            a.Nums("Opening Heights"), stair, a.Num("Stair Width", Units.Norm(1200, 48)), a.Nums("Band Opening Mode").Select(v => (int)v).ToList());
        foreach (int t in tiers.Concat(curveTiers).Distinct().OrderBy(t => t))
        {
            var idx = Enumerable.Range(0, breps.Count).Where(i => tiers[i] == t).ToList();
            Print($"tier {t} Vom Breps ({idx.Count}, solid {idx.Count(i => breps[i].IsSolid)})",
                idx.Take(6).Select(i => $"type {types[i]} box {Box(breps[i].GetBoundingBox(true))}"));
            Print($"tier {t} Vom Curves", curveTiers.Count(c => c == t));
        }
        Print("Seat Result", srd == null ? "none" : $"seats {srd.seat_planes.Count} vom rects {srd.vom_rects.Count}");
        Print("summary", summary);
        foreach (var w in warnings) Print("warning", w);
    }

    // The chain through Section Plus (Solid Heights 600, the rest at its defaults) so the sections
    // carry a barrier -> Stand 2D -> Vomitory -> Seat, then Cut with the Cut job's inputs when Axis From/To or
    // a Cut Curve are given and Opening Cut when Opening From/To/Rows are (as in Jobs.Cut.cs) -> Stand 3D -> Stand 3D Plus.
    internal static BuildResult BuildOf(Args a)
    {
        var (axis, auto) = Bowl2dChain(a);
        var sections = HandrailLogic.RunHandrail001(auto, new List<double> { 600 }, new List<double>(), new List<double>(), null,
            new List<bool>(), false, HandrailLogic.WcEyeVerticalDefault, -1).Item1;
        var stand = Stand2d002Logic.RunStand2d002(sections, axis).result;
        var vd = VomitoryLogic.RunVomitory001(sections, axis, stand, new List<bool>(), new List<int>(), 0, new List<double>(), new List<int>(),
            Units.Norm(2400, 90), true, new List<int>(), Units.Norm(2100, 80), new List<double>(), new List<double>(), 12, new List<bool>(), 0).Item1;
        var run = SeatLogic.RunSeat001(vd, stand, sections, Units.Norm(500, 20), Units.Norm(500, 20), 28, 4, Units.Norm(1000, 48), new List<int>(),
            true, true, 0, Units.Norm(180, 7), false, 0, Units.Norm(900, 36), Units.Norm(1400, 48));
        run.wc.output.result.axis = axis;
        var sr = run.wc.output.result;
        if (a.Has("Axis From") || a.Has("Cut Curve"))
            sr = Cut001Logic.RunCut001Multi(sr, a.Curves("Cut Curve"), Ints(a, "Axis From"), Ints(a, "Axis To"), Bools(a, "Keep Side", true),
                a.Bool("End Aisle", false), a.Bool("Keep Span", true), Bools(a, "Tier Enabled"), PortValueLists.Canon(a.Text("Cut Combine Mode", "AND")),
                a.Nums("From Offsets"), a.Nums("To Offsets"), PortValueLists.Canon(a.Text("Cut End Mode", "EXTEND"))).SeatResult;
        if (a.Has("Opening From"))
            sr = Cut002Logic.RunCut002Multi(sr, new List<Curve>(), Ints(a, "Opening From"), Ints(a, "Opening To"), Ints(a, "Rows"), new List<bool>(),
                new List<string> { "SPAN" }, new List<double>(), "BOTH", 0, new List<double>(), "EXTEND").SeatResult;
        var sbd = StandLogic.RunStand001(sections, axis, true, new List<Curve>(), false).Item6;
        var brd = Build001Logic.RunBuild001(sr, new List<bool>(), sbd, 0).result;
        Console.WriteLine($"build: seats={brd.seat_planes3d.Count} tiers={brd.tread_z.Count}");
        return brd;
    }

    // Side Top Mode: one text; the number lists one value per tier.
    [Job("Rail 3D")]
    internal static void Rail3d(Args a)
    {
        List<double> Or(string name, double d) => a.Has(name) ? a.Nums(name) : new List<double> { d };
        var (rr, breps, tiers, types, curves, curveTiers, warnings, (summary, dbg)) = Rail001Logic.RunRail001(BuildOf(a),
            Or("Front Skirt Depths", -1), Or("Side Heights", Units.Norm(1200, 42)), Or("Side Skirt Depths", -1), Bools(a, "Rear Enabled", true),
            Or("Rear Heights", Units.Norm(1200, 42)), Or("Rear Skirt Depths", -1), Or("Opening Rail Heights", -1), Or("Side Base Runs", -1),
            new List<string> { a.Text("Side Top Mode", PortValueLists.RailSideTopModes[0]) });
        foreach (var kind in new[] { "FRONT", "CUT_SIDE", "REAR", "OPENING_WALL" })
            foreach (int t in tiers.Distinct().OrderBy(t => t))
            {
                var idx = Enumerable.Range(0, breps.Count).Where(i => types[i] == kind && tiers[i] == t).ToList();
                if (idx.Count > 0)
                    Print($"{kind} tier {t} ({idx.Count}, solid {idx.Count(i => breps[i].IsSolid)})", idx.Take(4).Select(i => Box(breps[i].GetBoundingBox(true))));
            }
        Print("Rail Curves", curves.Count);
        Print("Rail Result", $"breps {rr.railing_breps.Count} front {rr.metadata["count_front"]} side {rr.metadata["count_cut_side"]} opening {rr.metadata["count_opening_wall"]} rear {rr.metadata["count_rear"]}");
        Print("summary", summary.Split('|').Where((s, i) => i < 3 || s.Contains("rearfollow")));
        foreach (var w in warnings) Print("warning", w);
        foreach (var d in dbg.Where(d => d.Contains("height 0") || d.Contains("follows rows"))) Print("debug", d);
    }

    // Bake Blocks is pressed twice, as two solves with the button held would: the second bake
    // replaces the blocks of the first in the document.
    [Job("Seat 3D")]
    internal static void Seat3d(Args a)
    {
        bool human = a.Bool("Human", false);
        var (chairs, humans, meshes, plan, warns, flags, perf) = Seat3dLogic.RunSeat3d(BuildOf(a), a.Bool("Chair", true), human, null, null, null,
            true, human, a.Num("Side Gap", Units.Norm(60, 2.25)), a.Num("Depth Gap", Units.Norm(60, 2.25)));
        Print("Chairs", chairs.Count);
        Print("Humans", humans.Count);
        Print("first chairs", chairs.Take(3).Select(c => c.GetBoundingBox(true).Center));
        Print("plan", $"definitions {string.Join(", ", plan.defs.Select(d => d.kind + " " + d.key))} instances {plan.inst_xf.Count}");
        Print("preview meshes", meshes.Count);
        Print("flags", flags);
        foreach (var w in warns) Print("warning", w);
        var comp = new Antlion.Shell.AntlionSeat3dComponent();
        typeof(Antlion.Shell.AntlionSeat3dComponent).GetField("_plan", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(comp, plan);
        var doc = RhinoDoc.ActiveDoc;
        for (int bake = 1; bake <= 2; bake++)
        {
            comp.BakeGeometry(doc, null, new List<Guid>());
            Print($"document after bake {bake}", $"block instances {doc.Objects.Count(o => o is InstanceObject)} definitions {doc.InstanceDefinitions.Count()}");
        }
    }

    private static string Box(BoundingBox b) =>
        $"{b.Min.X:0},{b.Min.Y:0},{b.Min.Z:0}..{b.Max.X:0},{b.Max.Y:0},{b.Max.Z:0}";
}
