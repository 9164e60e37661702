// Jobs for Cut and Opening Cut on the chain up to Seat (Jobs.Seat.cs), each called as its
// component calls it after the gate, with the component's defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // The Seat Result of the Seat job's chain, with Seat's defaults.
    internal static SeatResult SeatOf(Args a, List<StandSection> given = null)
    {
        var (axis, sections, stand, vd) = SeatChain(a, given);
        var run = SeatLogic.RunSeat001(vd, stand, sections, Units.Norm(500, 20), Units.Norm(500, 20), 28, 4, Units.Norm(1000, 48), new List<int>(),
            true, true, 0, Units.Norm(180, 7), false, 0, Units.Norm(900, 36), Units.Norm(1400, 48));
        run.wc.output.result.axis = axis;
        var sr = run.wc.output.result;
        Console.WriteLine($"seat: seats={sr.seat_planes.Count} vom rects={sr.vom_rects.Count} aisle cells={sr.aisle_steps.Count} axis points={axis.points.Count}");
        return sr;
    }

    private static List<int> Ints(Args a, string name) => a.Nums(name).Select(v => (int)v).ToList();
    private static List<bool> Bools(Args a, string name, params bool[] dflt) =>
        a.Has(name) ? a.Texts(name).SelectMany(v => v.Split(',')).Select(bool.Parse).ToList() : dflt.ToList();

    // What the cut outputs carry: seats, rings, voms and aisles per tier, records and lines.
    internal static void PrintCut(SeatResult sr, SeatResult cut, List<Curve> lines, string linesLabel, List<string> records, List<Curve> removed,
        List<Curve> seatRects, List<string> warnings, string info)
    {
        Print("info", info);
        foreach (var t in cut.stand2d.tiers)
        {
            int rows = t.seat_curves.Count, gone = Enumerable.Range(0, rows).Count(t.RowRemoved);
            int pieces = Enumerable.Range(0, rows).Where(r => !t.RowRemoved(r)).Sum(r => t.seat_curve_pieces?.ElementAtOrDefault(r)?.Count ?? 1);
            Print($"tier {t.tier_index}", $"seats {sr.seat_tier.Count(x => x == t.tier_index)} -> {cut.seat_tier.Count(x => x == t.tier_index)}"
                + $" rows removed {gone}/{rows} tread ring pieces {pieces} vom rects {cut.vom_tier.Count(x => x == t.tier_index)}"
                + $" aisle cells {sr.aisle_step_tier.Count(x => x == t.tier_index)} -> {cut.aisle_step_tier.Count(x => x == t.tier_index)}");
        }
        Print("Seat Result", $"seats {sr.seat_planes.Count} -> {cut.seat_planes.Count} (poor {cut.seat_poor.Count(p => p)}) footprints {cut.cut_footprints.Count} grace strips {(cut.metadata.TryGetValue("grace_strips", out var g) && g is List<GraceStrip> gs ? gs.Count : 0)} railing lines {cut.railing_lines.Count} [{string.Join(",", cut.railing_kind.Distinct())}]");
        Print("Seat Rects", seatRects.Count);
        Print("Removed Seat Rects", removed.Count);
        Print(linesLabel, lines);
        Print("Cut Records", records);
        foreach (var w in warnings) Print("warning", w);
    }

    // Cut Curve: polylines x,y,z;x,y,z (give it twice for two curves); Axis From / Axis To: lists;
    // Keep Side and Tier Enabled: comma-separated booleans.
    [Job("Cut")]
    internal static void Cut(Args a)
    {
        var sr = SeatOf(a);
        var curves = a.Curves("Cut Curve");
        var keep = Bools(a, "Keep Side", true);
        // The seats whose centre lies on the removed side of a single curve, counted before the cut.
        if (curves.Count == 1 && curves[0].TryGetPolyline(out var pl))
        {
            var d = pl[pl.Count - 1] - pl[0];
            int n = Enumerable.Range(0, sr.seat_planes.Count).Count(i =>
            {
                var c = sr.seat_planes[i].Origin + sr.seat_planes[i].XAxis * (sr.seat_w[i] * 0.5) + sr.seat_planes[i].YAxis * (sr.seat_d[i] * 0.5) - pl[0];
                return d.X * c.Y - d.Y * c.X >= 0 != keep[0];
            });
            Print("seats on the removed side", n);
        }
        var r = Cut001Logic.RunCut001Multi(sr, curves, Ints(a, "Axis From"), Ints(a, "Axis To"), keep, a.Bool("End Aisle", false),
            a.Bool("Keep Span", true), Bools(a, "Tier Enabled"), PortValueLists.Canon(a.Text("Cut Combine Mode", "AND")),
            a.Nums("From Offsets"), a.Nums("To Offsets"), PortValueLists.Canon(a.Text("Cut End Mode", "EXTEND")));
        PrintCut(sr, r.SeatResult, r.LiftedCurves, "Cut Lines", r.LiftApplied, r.LiftBoundaries, r.TrimRegions, r.BoundaryWarnings, r.Info);
    }

    // Opening From / To, Rows, Opening Widths, Opening Offsets: lists; Opening Type Mode: comma-separated.
    [Job("Opening Cut")]
    internal static void OpeningCut(Args a)
    {
        var sr = SeatOf(a);
        var types = a.Has("Opening Type Mode") ? a.Text("Opening Type Mode", "").Split(',').Select(s => PortValueLists.Canon(s)).ToList() : new List<string>();
        var r = Cut002Logic.RunCut002Multi(sr, a.Curves("Cut Curve"), Ints(a, "Opening From"), Ints(a, "Opening To"), Ints(a, "Rows"),
            Bools(a, "Tier Enabled"), types, a.Nums("Opening Widths"), PortValueLists.Canon(a.Text("Cut Combine Mode", "BOTH")),
            a.Num("Min Tread Depth", 0), a.Nums("Opening Offsets"), PortValueLists.Canon(a.Text("Opening End Mode", "EXTEND")));
        Print("Opening Rects", r.OpeningRects);
        PrintCut(sr, r.SeatResult, r.RailingLines, "Railing Lines", r.Records, r.RemovedRects, r.SeatRects, r.Warnings, r.Info);
    }
}
