// Job for Stand 3D Plus on the chain up to Cut (Jobs.Cut.cs), called as its component calls it after
// the gate, with its defaults. The stand-in's solid booleans do not cut, so cuts and vomitory
// openings leave the stand solids whole (counted, not carved).
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Cut Curve (optional): the layout is cut first, as the Cut job does. Mistake=true wires a Stand
    // Body made with Generate Brep off (no solids), which the build warns about and rebuilds from rings.
    [Job("Stand 3D Plus")]
    internal static void Stand3dPlus(Args a)
    {
        var sr = SeatOf(a);
        var curves = a.Curves("Cut Curve");
        if (curves.Count > 0)
            sr = Cut001Logic.RunCut001Multi(sr, curves, new List<int>(), new List<int>(), Bools(a, "Keep Side", true), false, true, new List<bool>(),
                PortValueLists.Canon("AND"), new List<double>(), new List<double>(), PortValueLists.Canon("EXTEND")).SeatResult;
        var body = StandLogic.RunStand001(sr.sections, sr.axis, !a.Bool("Mistake", false), new List<Curve>(), false).result;
        var (br, breps, planes, planeTier, steps, stepTier, decks, (deckTier, warnings, info, _)) =
            Build001Logic.RunBuild001(sr, Bools(a, "Tier Enabled"), body, a.Int("Wheelchair Deck Mode", 0));
        Print("info", info.Length > 300 ? info.Substring(0, 300) + "..." : info);
        foreach (var t in br.stand_tier.Distinct().OrderBy(t => t))
        {
            var idx = Enumerable.Range(0, breps.Count).Where(i => br.stand_tier[i] == t).ToList();
            var seats = Enumerable.Range(0, planes.Count).Where(i => planeTier[i] == t).ToList();
            Print($"tier {t}", $"solids {idx.Count} (closed {idx.Count(i => breps[i].IsSolid)}) volume {idx.Sum(i => breps[i].GetVolume()) * 1e-9:0.#} m3"
                + $" seats {seats.Count} aisle steps {stepTier.Count(s => s == t)} tread z [{string.Join(",", br.tread_z[t].Select(z => z.ToString("0")))}]");
            foreach (int i in seats.Count == 0 ? seats : new List<int> { seats[0], seats.OrderBy(i => br.seat_row[i]).Last() })
                Print($"tier {t} seat", $"row {br.seat_row[i]} at ({planes[i].Origin.X:0},{planes[i].Origin.Y:0}) lifted to z {planes[i].Origin.Z:0}, tread z {br.tread_z[t][br.seat_row[i]]:0}");
        }
        Print("note", "the stand-in's solid booleans do not cut: cut footprints and vomitory boxes leave the solids whole");
        Print("Stand Breps", breps.Count);
        Print("Aisles 3D", steps.Count);
        Print("Wheelchair Decks", decks.Count);
        foreach (var w in warnings) Print("warning", w);
    }
}
