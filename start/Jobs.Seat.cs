// Jobs for Seat and Custom Seat on the chain up to Vomitory (Jobs.Bowl2d.cs), each called as its
// component calls it after the gate, with the component's defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    /// <summary>
    /// Builds the axis and sections (given sections, if any, go to Bowl2dChain), runs Stand 2D and
    /// then Vomitory on them, and returns all four. The wheelchair marks are written into the
    /// sections only after both runs.
    /// </summary>
    internal static (Axis axis, List<StandSection> sections, Stand2DResult stand, VomitoryResult vd) SeatChain(Args a, List<StandSection> given = null)
    {
        var (axis, sections) = Bowl2dChain(a, given);
        var stand = Stand2d002Logic.RunStand2d002(sections, axis).result;
        // The int cast truncates each number toward zero, so 2.9 becomes 2.
        List<int> Ints(string name) => a.Nums(name).Select(v => (int)v).ToList();
        // Only the first element of Vomitory's result tuple is kept.
        var vd = VomitoryLogic.RunVomitory001(sections, axis, stand, new List<bool>(), Ints("Vom Strides"), a.Int("Vom Start Index", 0),
            a.Nums("Vom Widths"), Ints("Vom Start Treads"), Units.Norm(2400, 90), true, Ints("Vom Type Mode"), Units.Norm(2100, 80),
            new List<double>(), new List<double>(), 12, new List<bool>(), 0).Item1;
        // Wheelchair Tiers: the tiers whose top row Section Plus marks as the wheelchair row.
        foreach (int t in a.Nums("Wheelchair Tiers").Select(v => (int)v).Where(t => t < sections.Count))
        {
            // wc_row is the index of the tier's last row, so a tier with 12 rows gets "11". Tier
            // numbers at or past the section count are filtered out above, and a repeated tier
            // number just rewrites the same keys.
            sections[t].metadata["wc_row"] = (sections[t].rows.Count - 1).ToString();
            // Every listed tier gets the same platform flag, stored as the text "true" or "false".
            sections[t].metadata["wc_platform"] = a.Bool("Wheelchair Platform", false) ? "true" : "false";
        }
        return (axis, sections, stand, vd);
    }

    // What the Seat Result and the per-tier output trees carry.
    internal static void PrintSeats(SeatResult sr, IEnumerable<string> warnings)
    {
        // Takes the union of seat, wheelchair-unit and aisle-step tier numbers, deduplicated and
        // ascending. A tier with only wheelchair parts or aisle cells still prints, with 0 seats.
        var tiers = sr.seat_tier.Concat(sr.wc_unit_tier).Concat(sr.aisle_step_tier).Distinct().OrderBy(t => t);
        foreach (int t in tiers)
        {
            // These are indices into the parallel per-seat lists (seat_planes, seat_tier,
            // seat_poor, seat_row) that belong to tier t.
            var idx = Enumerable.Range(0, sr.seat_planes.Count).Where(i => sr.seat_tier[i] == t).ToList();
            Print($"tier {t}", $"seats {idx.Count} (poor {idx.Count(i => sr.seat_poor[i])}) rows {idx.Select(i => sr.seat_row[i]).Distinct().Count()}"
                + $" vom rects {sr.vom_tier.Count(v => v == t)} aisle cells {sr.aisle_step_tier.Count(v => v == t)}"
                + $" wheelchair platforms {sr.wc_platform_tier.Count(v => v == t)} wheelchair unit parts {sr.wc_unit_tier.Count(v => v == t)}");
            // Prints the origins of at most the first three seats of the tier.
            Print($"tier {t} first seats", idx.Take(3).Select(i => sr.seat_planes[i].Origin));
        }
        Print("Seat Result", $"seats {sr.seat_planes.Count} width {sr.seat_w.FirstOrDefault()} aisle axes {sr.aisle_axes.Count}");
        foreach (var w in warnings) Print("warning", w);
    }

    // Aisle Side Mode and Wheelchair Tiers: lists; End Offset moves the open ends of an open stand.
    [Job("Seat")]
    internal static void Seat(Args a)
    {
        var (axis, sections, stand, vd) = SeatChain(a);
        double seatW = a.Num("Seat Width", Units.Norm(500, 20)), seatD = a.Num("Seat Depth", Units.Norm(500, 20));
        bool endAisle = a.Bool("End Aisle Mode", false);
        var run = SeatLogic.RunSeat001(vd, stand, sections, seatW, seatD, a.Int("Max Seats Per Run", 28), a.Int("Min Seats Per Run", 4),
            a.Num("Aisle Width", Units.Norm(1000, 48)), a.Nums("Aisle Side Mode").Select(v => (int)v).ToList(), a.Bool("Aisle Split Mode", true),
            a.Bool("Aisle Full Height", true), a.Int("Vom Shift", 0), a.Num("Max Riser Step", Units.Norm(180, 7)), endAisle,
            a.Num("Wheelchair Ratio Target", 0), a.Num("Wheelchair Space Width", Units.Norm(900, 36)), a.Num("Wheelchair Space Depth", Units.Norm(1400, 48)));
        // The chain's axis is set on the result before the open-end offset and printing.
        run.wc.output.result.axis = axis;
        // Copies the warnings into a new list so ApplyOpenEndOffset can add to it before
        // PrintSeats prints them.
        var warnings = new List<string>(run.Item4);
        var (sr, line) = CutGraceLogic.ApplyOpenEndOffset(run.wc.output.result, a.Num("End Offset", 0), endAisle, warnings, run.Item6);
        Print("info", run.Item5);
        // The offset line is printed only when it is non-empty.
        if (line.Length > 0) Print("info", line);
        PrintSeats(sr, warnings);
    }
}
