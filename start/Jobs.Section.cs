// Tier section jobs (Auto Section, Section, Table Section, Section Plus), behind the gate: each
// calls what the component's SolveInstance calls after GhGate.Blocked, with its defaults.
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

internal static partial class Jobs
{
    // Field (SOCCER) -> Startline Rect -> Axis, as the components run them with their defaults.
    internal static (FieldInfo Field, Curve BaseLine) SectionSite()
    {
        var field = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0, false, "HALF_S", null, "VERTICAL");
        var start = new StartlineLogic().RunStartline001(field.info, null, 5000, 5000, "NONE", 2000);
        var axis = Axis002Logic.RunAxis002(start.log, start.curve, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
        return (field.info, axis.pc);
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

    [Job("Auto Section")]
    private static void AutoSection(Args a)
    {
        var (field, baseLine) = SectionSite();
        var r = Section001Logic.RunSection001(field, a.Point("Focal Point"), baseLine,
            a.Has("Front Treads") ? a.Nums("Front Treads") : new List<double> { 1200 },
            a.Has("Other Treads") ? a.Nums("Other Treads") : new List<double> { 800 },
            a.Has("Rows Per Tier") ? a.Nums("Rows Per Tier").Select(x => (int)x).ToList() : new List<int> { 20 },
            a.Nums("Tier Step Back"), a.Nums("Tier Step Up"), a.Nums("Minimum C-Values"),
            a.Num("Minimum Riser", 150), a.Num("Maximum Riser", 540), a.Num("Eye Horizontal Offset", 150),
            a.Num("Eye Vertical Offset", 1200), null, null, a.Num("Slab Thickness", 150), false, a.Num("Riser Step", 10));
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
        var (field, baseLine) = SectionSite();
        var treads = a.Has("Tread Lines") ? a.Curves("Tread Lines") : Enumerable.Range(0, 2)
            .Select(i => (Curve)new PolylineCurve(new[] { new Point3d(0, -39000 - 800 * i, 400 * i), new Point3d(0, -39800 - 800 * i, 400 * i) })).ToList();
        var r = new Section002Logic().RunSection002(treads, field, a.Point("Focal Point"), baseLine,
            a.Num("Eye Horizontal Offset", 150), a.Num("Eye Vertical Offset", 1200), null, a.Num("Slab Thickness", 150));
        Console.WriteLine("Section");
        PrintSections(r.Tiers, r.Warnings);
    }

    // Auto Section's result (20 rows, 1200/800) through Section Plus with the component's defaults.
    [Job("Section Plus")]
    private static void SectionPlus(Args a)
    {
        var (field, baseLine) = SectionSite();
        var auto = Section001Logic.RunSection001(field, null, baseLine, new List<double> { 1200 }, new List<double> { 800 },
            new List<int> { 20 }, new List<double>(), new List<double>(), new List<double>(), 150, 540, 150, 1200, null, null, 150);
        var r = HandrailLogic.RunHandrail001(auto.stands, a.Has("Solid Heights") ? a.Nums("Solid Heights") : new List<double> { 600 },
            a.Nums("Solid Thicknesses"), a.Nums("Solid Skirts"), a.Has("Min C Over Rail") ? a.Num("Min C Over Rail", 0) : (double?)null,
            a.Has("Wheelchair Tiers") ? new List<bool> { a.Bool("Wheelchair Tiers", false) } : new List<bool>(),
            a.Bool("Wheelchair Merge", false), a.Num("Wheelchair Eye Vertical Offset", HandrailLogic.WcEyeVerticalDefault),
            a.Num("Wheelchair Eye Horizontal Offset", -1));
        Console.WriteLine("Section Plus");
        Print("handrail sections", r.Item4);
        PrintSections(r.Item1, r.Item8);
    }

    // The input pages Table In hands on, built in memory: 20 rows of 800/400 labelled LOW, one tier
    // on the start line and the settings page with its seeded defaults.
    internal static SheetBook SectionBook(int rows, string solidHeight)
    {
        static SheetPage Page(string name, string[] headers, IEnumerable<string[]> rows) => new SheetPage
        {
            name = name, headers = headers.ToList(),
            rows = rows.Select(r => headers.Zip(r, (h, v) => (h, v)).ToDictionary(x => x.h, x => x.v)).ToList(),
        };
        var book = new SheetBook();
        book.pages["10_INPUT_SECTION"] = Page("10_INPUT_SECTION", new[] { "tread_depth", "riser_height", "tier_label" },
            Enumerable.Repeat(new[] { "800", "400", "LOW" }, rows));
        book.pages["12_INPUT_TIER"] = Page("12_INPUT_TIER", SheetTemplate.TierColumns,
            new[] { new[] { "0", "LOW", "START_LINE", "0", "0", solidHeight, "", "", "" } });
        book.pages["11_INPUT_SETTINGS"] = Page("11_INPUT_SETTINGS", new[] { "key", "value", "unit" },
            SheetTemplate.Settings.Select(k => new[] { k.Key, k.Value, k.Unit }));
        return book;
    }

    [Job("Table Section")]
    private static void TableSection(Args a)
    {
        var (field, baseLine) = SectionSite();
        var r = Section003Logic.RunSection003(SectionBook(a.Int("Rows", 20), a.Text("Solid Height", "")), field,
            a.Point("Focal Point"), baseLine, a.Num("Slab Thickness", 0));
        Console.WriteLine("Table Section");
        Print("handrail sections", r.Item2);
        PrintSections(r.Item1, r.Item8.Item2);
    }
}
