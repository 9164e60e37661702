// Jobs for the 2D bowl (Stand 2D, Vomitory) on the chain Field -> Startline (Rect unless
// Startline= says otherwise) -> Axis -> Auto Section, each step called as its component calls it
// after the gate, with its defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Auto Section tiers: Rows, Front Treads, Other Treads, Step Back, Step Up (one per tier gap).
    internal static (Axis axis, List<StandSection> sections) Bowl2dChain(Args a, List<StandSection> given = null)
    {
        var field = FieldOf(a).info;
        var sl = StartlineOf(a);
        var ax = Axis002Logic.RunAxis002(sl.sl, sl.curve, a.Num("Module", Units.Norm(8000, 312)), PortValueLists.Canon("FILL_BOTH_ENDS"),
            false, 4, 0.0, Units.Norm(5000, 200));
        List<double> Or(string name, params double[] d) => a.Has(name) ? a.Nums(name) : d.ToList();
        // Given sections (Table Section's) stand on the same axis in place of Auto Section's.
        var stands = given ?? Section001Logic.RunSection001(field, null, ax.pc, Or("Front Treads", 1200, 1200), Or("Other Treads", 800, 850),
            Or("Rows Per Tier", 15, 12).Select(v => (int)v).ToList(), Or("Tier Step Back", 1500), Or("Tier Step Up", 3000), new List<double>(),
            Units.Norm(150, 6), Units.Norm(540, 21), Units.Norm(150, 6), Units.Norm(1200, 48), null, null, Units.Norm(150, 6), false, Units.Norm(10, 0.5)).stands;
        Console.WriteLine($"chain: axis planes={ax.axis.planes.Count} closed={ax.axis.is_closed} sections={stands.Count} rows=[{string.Join(",", stands.Select(s => s.rows.Count))}]");
        return (ax.axis, stands);
    }

    [Job("Stand 2D")]
    internal static void Stand2d(Args a)
    {
        var (axis, sections) = Bowl2dChain(a);
        var (stand, rings, _, warnings, _) = Stand2d002Logic.RunStand2d002(sections, axis);
        Print("Stand 2D tiers", stand.tier_count);
        foreach (var t in stand.tiers)
            Print($"tier {t.tier_index} rings ({t.seat_curves.Count})", t.seat_curves.Select(c => c.GetLength()));
        Print("Tread Rings", rings.Count);
        foreach (var w in warnings) Print("warning", w);
    }

    // Vom Strides, Vom Start Treads, Vom Type Mode: lists; Vom Start Index: one integer.
    [Job("Vomitory")]
    internal static void Vomitory(Args a)
    {
        var (axis, sections) = Bowl2dChain(a);
        var stand = Stand2d002Logic.RunStand2d002(sections, axis).result;
        List<int> Ints(string name) => a.Nums(name).Select(v => (int)v).ToList();
        var (vd, rects, _, _, _, warnings, secLines, secRects) = VomitoryLogic.RunVomitory001(sections, axis, stand,
            new List<bool>(), Ints("Vom Strides"), a.Int("Vom Start Index", 0), a.Nums("Vom Widths"), Ints("Vom Start Treads"),
            Units.Norm(2400, 90), a.Bool("Align Tiers", true), Ints("Vom Type Mode"), Units.Norm(2100, 80), a.Nums("Vom Drops"),
            new List<double>(), 12, new List<bool>(), 0);
        Print("Vomitory tiers", vd.tier_count);
        foreach (var t in vd.tiers)
        {
            Print($"tier {t.tier_index} vomitories ({t.vomitory_rects.Count}) on ring segments", t.seg_indices);
            object M(string k) => t.metadata.TryGetValue(k, out var v) ? v : "-";
            Print($"tier {t.tier_index} treads", $"{M("start_tread")}..{M("end_tread")} length {M("length")} type {M("vom_type")}");
            Print($"tier {t.tier_index} centres", t.vomitory_rects.Select(c => c.GetBoundingBox(true).Center));
        }
        Print("Vom Lines", rects);
        Print("Section Lines", secLines);
        Print("Vom Section Rects", secRects);
        foreach (var w in warnings) Print("warning", w);
    }
}
