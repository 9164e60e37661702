// Jobs for the 3D stands (Stand 3D, Assemble Bowl) on the chain up to Cut, each step
// called as its component calls it after the gate, with its defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    [Job("Stand 3D")]
    internal static void Stand3d(Args a)
    {
        var (axis, sections) = Bowl2dChain(a);
        var (breps, rails, profiles, _, warnings, stand, perf) = StandLogic.RunStand001(sections, axis, true, new List<Curve>(), false);
        Print("Stand Geometry", breps.Count);
        foreach (var b in breps)
        {
            var bb = b.GetBoundingBox(true);
            Print("solid", $"faces {b.Faces.Count} closed {b.IsSolid} volume {b.GetVolume() * 1e-9:0.#} m3 box x {bb.Min.X:0}..{bb.Max.X:0} y {bb.Min.Y:0}..{bb.Max.Y:0} z {bb.Min.Z:0}..{bb.Max.Z:0}");
        }
        Print("Section Profiles", $"{profiles.Count} ({profiles.Count(c => c.IsClosed)} closed)");
        Print("tier_front_z", (List<double>)stand.metadata["tier_front_z"]);
        foreach (var w in warnings) Print("warning", $"{w.level} {w.code} {w.message}");
    }

    // Two layouts of one bowl: the Seat Result cut to the span Split From -> Split To (axis numbers)
    // and to the span back round; both paired with the Stand 3D body of the sections.
    // Mistake=true wires Stand Bodies for the first layout only.
    [Job("Assemble Bowl")]
    internal static void AssembleBowl(Args a)
    {
        var sr = SeatOf(a);
        int from = a.Int("Split From", 0), to = a.Int("Split To", 12);
        SeatResult Span(int f, int t) => Cut001Logic.RunCut001Multi(sr, new List<Curve>(), new List<int> { f }, new List<int> { t }, new List<bool> { true },
            false, true, new List<bool>(), PortValueLists.Canon("AND"), new List<double>(), new List<double>(), PortValueLists.Canon("EXTEND")).SeatResult;
        var layouts = new List<SeatResult> { Span(from, to), Span(to, from) };
        var body = StandLogic.RunStand001(sr.sections, sr.axis, true, new List<Curve>(), false).result;
        var stands = a.Bool("Mistake", false) ? new List<StandResult> { body } : new List<StandResult> { body, body };
        var (seat, stand, warnings, info, _, rings, ringTier, (rects, perf)) = SrdMergeLogic.RunSrdMerge(layouts, stands, true);
        Print("info", info);
        Print("layouts (seats)", layouts.Select(l => l.seat_planes.Count));
        if (seat != null)
        {
            Print("Seat Result", $"tiers {seat.sections.Count} seats {seat.seat_planes.Count} per tier [{string.Join(",", seat.seat_tier.GroupBy(t => t).OrderBy(g => g.Key).Select(g => g.Count()))}] vom rects {seat.vom_rects.Count} aisle cells {seat.aisle_steps.Count}");
            Print("Stand Body", $"solids {stand?.stand_breps.Count ?? 0} tier_front_z {string.Join(",", (stand?.metadata.TryGetValue("tier_front_z", out var z) == true ? (List<double>)z : new List<double>()))}");
            Print("Tread Rings per tier", rings.Zip(ringTier, (c, t) => t).GroupBy(t => t).OrderBy(g => g.Key).Select(g => $"{g.Key}:{g.Count()}"));
            Print("Seat Rects", rects.Count);
        }
        foreach (var w in warnings) Print("warning", w);
    }
}
