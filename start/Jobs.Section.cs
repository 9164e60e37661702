// Tier section jobs (Auto Section, Section, Table Section, Section Plus), behind the gate: each
// calls what the component's SolveInstance calls after GhGate.Blocked, with its defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Field -> Startline (Rect unless Startline= says otherwise) -> Axis, as Stand 2D's chain reads
    // Sport Mode, Startline and Module; the components' defaults elsewhere.
    internal static (FieldInfo Field, Curve BaseLine) SectionSite(Args a = null)
    {
        a ??= new Args(new string[0]);
        var start = StartlineOf(a);
        var axis = Axis002Logic.RunAxis002(start.sl, start.curve, a.Num("Module", Units.Norm(8000, 312)), "FILL_BOTH_ENDS", false, 4, 0, Units.Norm(5000, 200));
        return (FieldOf(a).info, axis.pc);
    }

    // Rows, risers, treads and eye points of each section, and each row's C-value as Section
    // analysis measures it on the section.
    internal static void PrintSections(List<StandSection> sections, IEnumerable<Warning> warnings)
    {
        var reports = sections.Count == 0 ? null : Analysis001Logic.RunAnalysis001(sections, null, "STANDARD", false, 100, 50, null).analysisReportList;
        for (int i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            Print($"{s.metadata["tier_id"]} rows", s.rows.Count);
            Print("risers", s.rows.Select(r => (object)r.riser_height));
            Print("treads", s.rows.Select(r => (object)r.tread_depth));
            Print("eye points", s.rows.Select(r => r.eye_point));
            Print("C-values (analysis)", reports[i].row_cvalues.Select(c => (object)c));
            if (s.rows[0].c_value_with_barrier != null) Print("C over barrier", s.rows[0].c_value_with_barrier);
        }
        foreach (var w in warnings.Where(w => w.level != "INFO")) Print(w.level + " " + w.code, w.message);
    }

    // Auto Section's tiers: Rows Per Tier, Front Treads, Other Treads (one per tier), Tier Step
    // Back and Tier Step Up (one per tier gap).
    private static (List<StandSection> stands, List<AutoTierResult> results, List<Curve> isopticLines, List<Curve> sightLines,
        List<Point3d> points, List<string> log, List<Warning> warnings, string perfMsg) AutoSectionOf(Args a)
    {
        var (field, baseLine) = SectionSite(a);
        return Section001Logic.RunSection001(field, a.Point("Focal Point"), baseLine,
            a.Has("Front Treads") ? a.Nums("Front Treads") : new List<double> { 1200 },
            a.Has("Other Treads") ? a.Nums("Other Treads") : new List<double> { 800 },
            a.Has("Rows Per Tier") ? a.Nums("Rows Per Tier").Select(x => (int)x).ToList() : new List<int> { 20 },
            a.Nums("Tier Step Back"), a.Nums("Tier Step Up"), a.Nums("Minimum C-Values"),
            a.Num("Minimum Riser", 150), a.Num("Maximum Riser", 540), a.Num("Eye Horizontal Offset", 150),
            a.Num("Eye Vertical Offset", 1200), null, null, a.Num("Slab Thickness", 150), false, a.Num("Riser Step", 10));
    }

    [Job("Auto Section")]
    private static void AutoSection(Args a)
    {
        var r = AutoSectionOf(a);
        Console.WriteLine("Auto Section");
        foreach (var t in r.results)
        {
            Print(t.tier_label + " risers", t.risers);
            Print(t.tier_label + " C-values", t.c_values);
        }
        PrintSections(r.stands, r.warnings);
    }

    // Two 800 mm treads 400 mm apart in the YZ plane south of the pitch, unless Tread Lines are given.
    [Job("Section")]
    private static void Section(Args a)
    {
        var (field, baseLine) = SectionSite(a);
        var treads = a.Has("Tread Lines") ? a.Curves("Tread Lines") : Enumerable.Range(0, 2)
            .Select(i => (Curve)new PolylineCurve(new[] { new Point3d(0, -39000 - 800 * i, 400 * i), new Point3d(0, -39800 - 800 * i, 400 * i) })).ToList();
        var r = new Section002Logic().RunSection002(treads, field, a.Point("Focal Point"), baseLine,
            a.Num("Eye Horizontal Offset", 150), a.Num("Eye Vertical Offset", 1200),
            a.Has("First Tread Height") ? a.Num("First Tread Height", 0) : (double?)null, a.Num("Slab Thickness", 150));
        Console.WriteLine("Section");
        PrintSections(r.Tiers, r.Warnings);
    }

    // Auto Section's result (its job's inputs and defaults) through Section Plus with the component's defaults.
    [Job("Section Plus")]
    private static void SectionPlus(Args a)
    {
        var auto = AutoSectionOf(a);
        var r = HandrailLogic.RunHandrail001(auto.stands, a.Has("Solid Heights") ? a.Nums("Solid Heights") : new List<double> { 600 },
            a.Nums("Solid Thicknesses"), a.Nums("Solid Skirts"), a.Has("Min C Over Rail") ? a.Num("Min C Over Rail", 0) : (double?)null,
            Bools(a, "Wheelchair Tiers"),
            a.Bool("Wheelchair Merge", false), a.Num("Wheelchair Eye Vertical Offset", HandrailLogic.WcEyeVerticalDefault),
            a.Num("Wheelchair Eye Horizontal Offset", -1));
        Console.WriteLine("Section Plus");
        Print("handrail sections", r.Item4);
        PrintSections(r.Item1, r.Item8);
    }

    // The input pages Table In hands on, built in memory: rows of 800/400 per tier (Rows, once per
    // tier, default 20; the first tier labelled LOW, then T2, T3...), each tier with its Solid Height,
    // the first on the start line, the next from the tier below by Tier Step Back/Up (one per gap,
    // default 0), and the settings page with its seeded defaults.
    internal static SheetBook SectionBook(Args a)
    {
        var rows = a.Has("Rows") ? Ints(a, "Rows") : new List<int> { 20 };
        string Label(int t) => t == 0 ? "LOW" : "T" + (t + 1);
        string Nth(string name, int i, string dflt) => a.Texts(name).ElementAtOrDefault(i) ?? dflt;
        static SheetPage Page(string name, string[] headers, IEnumerable<string[]> rows) => new SheetPage
        {
            name = name, headers = headers.ToList(),
            rows = rows.Select(r => headers.Zip(r, (h, v) => (h, v)).ToDictionary(x => x.h, x => x.v)).ToList(),
        };
        var book = new SheetBook();
        book.pages["10_INPUT_SECTION"] = Page("10_INPUT_SECTION", new[] { "tread_depth", "riser_height", "tier_label" },
            rows.SelectMany((n, t) => Enumerable.Repeat(new[] { "800", "400", Label(t) }, n)));
        book.pages["12_INPUT_TIER"] = Page("12_INPUT_TIER", SheetTemplate.TierColumns,
            rows.Select((_, t) => new[] { $"{t}", Label(t), t == 0 ? "START_LINE" : "PREV_TIER",
                t == 0 ? "0" : Nth("Tier Step Back", t - 1, "0"), t == 0 ? "0" : Nth("Tier Step Up", t - 1, "0"), Nth("Solid Height", t, ""), "", "", "" }));
        book.pages["11_INPUT_SETTINGS"] = Page("11_INPUT_SETTINGS", new[] { "key", "value", "unit" },
            SheetTemplate.Settings.Select(k => new[] { k.Key, k.Value, k.Unit }));
        return book;
    }

    [Job("Table Section")]
    private static void TableSection(Args a)
    {
        var (field, baseLine) = SectionSite(a);
        var r = Section003Logic.RunSection003(SectionBook(a), field,
            a.Point("Focal Point"), baseLine, a.Num("Slab Thickness", 0));
        Console.WriteLine("Table Section");
        Print("handrail sections", r.Item2);
        PrintSections(r.Item1, r.Item8.Item2);
    }
}
