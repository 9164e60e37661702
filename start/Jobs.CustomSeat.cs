// Job for Custom Seat on the chain up to Vomitory (Jobs.Seat.cs), called as its component calls it
// after the gate. The custom curves go into branch "Tier" (default 0) of each tree; with none
// given, two vomitory rects from the front edge to ring 5 and one wheelchair space on the +x side.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    [Job("Custom Seat")]
    internal static void CustomSeat(Args a)
    {
        var (axis, sections, stand, vd) = SeatChain(a);
        int tier = a.Int("Tier", 0);
        List<List<Curve>> Tree(string name, params string[] dflt)
        {
            var t = Enumerable.Range(0, tier + 1).Select(_ => new List<Curve>()).ToList();
            t[tier] = a.Has(name) ? a.Curves(name) : dflt.Select(s => (Curve)new PolylineCurve(s.Split(';').Select(Args.ParsePoint))).ToList();
            return t;
        }
        var voms = Tree("Custom Voms", "57500,6800;61900,6800;61900,9200;57500,9200;57500,6800", "57500,-9200;61900,-9200;61900,-6800;57500,-6800;57500,-9200");
        var wcs = Tree("Custom Wheelchair Spaces", "64300,20000;65700,20000;65700,20900;64300,20900;64300,20000");
        double seatW = a.Num("Seat Width", Units.Norm(500, 20)), seatD = a.Num("Seat Depth", Units.Norm(500, 20));
        var r = Seat002Logic.RunSeat002(sections, axis, stand, voms, Tree("Custom Steps"), Tree("Custom Seats"), wcs,
            seatW, seatD, a.Int("Max Seats Per Run", 28), a.Int("Min Seats Per Run", 4), a.Num("Aisle Width", Units.Norm(1000, 48)),
            a.Nums("Aisle Side Mode").Select(v => (int)v).ToList(), a.Bool("Aisle Split Mode", true), a.Num("Max Riser Step", Units.Norm(180, 7)),
            a.Num("Wheelchair Ratio Target", 0), a.Num("Wheelchair Space Width", Units.Norm(900, 36)), a.Num("Wheelchair Space Depth", Units.Norm(1400, 48)), vd);
        var warnings = new List<string>(r.prismIDs);
        var (sr, line) = CutGraceLogic.ApplyOpenEndOffset(r.result, a.Num("End Offset", 0), false, warnings, new List<string>());
        Print("info", r.commonRingsText);
        if (line.Length > 0) Print("info", line);
        Print("Seat Rects", SeatLogic.SeatRectsOf(sr, seatW, seatD).Item1.Count);
        Print("vom edge kinds", sr.vom_edge_kind.Select(k => string.Join("", k)));
        if (sr.metadata.TryGetValue("band_ends", out var be))
            Print("band_ends", ((List<BandEndInfo>)be).Select(b => $"band {b.band} tier {b.tier_index} sided {b.sided} ends {string.Join(",", b.ends)}"));
        PrintSeats(sr, warnings);
    }
}
