using System.Globalization;
using Antlion.Contract;

namespace Antlion.Logic;

/// <summary>
/// The result objects wired into Table Out (the ⊞ outputs) as the blocks of the 80-series pages
/// SheetTemplate lays out. Stand sections fill 80_RESULT_ROWS, with the verdicts of the analysis
/// report made from the same section; analysis reports fill 81_RESULT_SUMMARY and their warnings
/// 89_RESULT_WARNINGS; seat maps fill 82_RESULT_SEAT and 83_RESULT_ZONE; C-value maps fill
/// 87_RESULT_SEAT_CVALUE and 88_RESULT_SEAT_SUMMARY (seats) or 84_RESULT_TREAD (treads);
/// C-value Tread's section data fills 85_RESULT_SECTION and 86_RESULT_SECTION_CALC. Anything
/// else is skipped with a hint.
/// </summary>
public static class ResultBlockRegistry
{
    public static List<ResultBlock> Convert(List<object> results, List<Warning> warnings)
    {
        var blocks = new List<ResultBlock>();
        var reports = results.OfType<AnalysisReport>().ToList();
        int section = 0;
        foreach (var o in results)
            switch (o)
            {
                case null: case AnalysisReport: break;
                case StandSection s: blocks.Add(Rows(s, ++section, reports.Find(r => r.section == s))); break;
                case SeatMapData m: blocks.Add(Seats(m)); blocks.Add(Zones(m)); break;
                case CmapPlanData d: blocks.AddRange(CValues(d)); break;
                case CmapSectionData d: blocks.AddRange(Sections(d)); break;
                default:
                    warnings.Add(new Warning { level = "HINT", code = "RB001", message = $"{o.GetType().Name} is not written to the workbook - it was skipped." });
                    break;
            }
        if (reports.Count == 0) return blocks;
        var summary = Block("81_RESULT_SUMMARY", "ANALYSIS", reports[0].producer_component,
            "tier", "rows", "evaluable", "ok_count", "poor_count", "pass_rate", "min_c", "max_c", "min_c_value", "barrier_c");
        var notes = Block("89_RESULT_WARNINGS", "WARNINGS", reports[0].producer_component, "tier", "level", "code", "message");
        foreach (var r in reports)
        {
            summary.rows.Add(new List<string> { I(r.tier), I(r.rows), I(r.evaluable), I(r.ok_count), I(r.poor_count),
                F(r.pass_rate), F(r.min_c), F(r.max_c), F(r.min_c_value), F(r.barrier_c) });
            foreach (var w in r.warnings) notes.rows.Add(new List<string> { I(r.tier), w.level ?? "", w.code ?? "", w.message ?? "" });
        }
        blocks.Add(summary);
        if (notes.rows.Count > 0) blocks.Add(notes);
        return blocks;
    }

    // The first three columns go back into 10_INPUT_SECTION as they are; c_value on a row is the
    // clearance over its heads as seen from the row behind (the report's), so the last row has none.
    static ResultBlock Rows(StandSection s, int n, AnalysisReport? report)
    {
        var b = Block("80_RESULT_ROWS", "STAND_SECTION " + n, s.metadata.TryGetValue("producer_component", out var p) ? p : "",
            "tread_depth", "riser_height", "tier_label", "row_index", "c_value", "status", "min_c_value", "stand_section");
        for (int i = 0; i < s.rows.Count; i++)
        {
            var row = s.rows[i];
            b.rows.Add(new List<string> { F(row.tread_depth), F(row.riser_height), row.tier_label ?? "", I(row.index),
                F(report != null && i < report.row_cvalues.Count ? report.row_cvalues[i] : row.c_value),
                report != null && i < report.row_statuses.Count ? report.row_statuses[i] : "", F(s.min_c_value ?? report?.min_c_value), I(n) });
        }
        return b;
    }

    // One row per numbered seat; seat_id is the key 87_RESULT_SEAT_CVALUE uses for the same seat.
    static ResultBlock Seats(SeatMapData m)
    {
        var b = Block("82_RESULT_SEAT", "SEAT", Producer(m.metadata), "seat_id", "tier", "row", "zone", "number", "address", "x", "y", "z");
        for (int i = 0; i < m.seat_address.Count; i++)
        {
            if (m.seat_number[i] < 0) continue;
            int tier = m.brd != null && i < m.brd.seat_tier.Count ? m.brd.seat_tier[i] : 0;
            var at = m.brd != null && i < m.brd.seat_planes3d.Count ? m.brd.seat_planes3d[i].Origin : Rhino.Geometry.Point3d.Unset;
            b.rows.Add(new List<string> { CmapCommon.SeatItemId(tier, i), I(tier), m.brd != null && i < m.brd.seat_row.Count ? I(m.brd.seat_row[i]) : "",
                I(m.seat_zone[i]), I(m.seat_number[i]), m.seat_address[i],
                at.IsValid ? F(at.X) : "", at.IsValid ? F(at.Y) : "", at.IsValid ? F(at.Z) : "" });
        }
        return b;
    }

    static ResultBlock Zones(SeatMapData m)
    {
        var b = Block("83_RESULT_ZONE", "ZONE", Producer(m.metadata), "tier", "tier_name", "zone", "zone_label", "rows", "seats", "wheelchair_units");
        foreach (var z in m.zones)
            b.rows.Add(new List<string> { I(z.tier_index), z.tier_name ?? "", I(z.zone_number), z.zone_label ?? "", I(z.rows.Count), I(z.seat_count), I(z.wc_units) });
        return b;
    }

    // c_value on a row is what the spectator there sees; the seat map also gets one summary line
    // per stand section plus a total.
    static IEnumerable<ResultBlock> CValues(CmapPlanData d)
    {
        bool seats = d.map_kind == "SEAT";
        var b = Block(seats ? "87_RESULT_SEAT_CVALUE" : "84_RESULT_TREAD", d.map_kind, d.producer,
            "kind", "id", "tier", "row", "c_value", "status", "obstacle", "min_c_value");
        foreach (var it in d.items)
            b.rows.Add(new List<string> { CmapCommon.ItemKindLabel(it.kind), it.id, I(it.tier), I(it.row), F(it.c), it.status, it.obstacle, F(d.min_c) });
        yield return b;
        if (!seats) yield break;
        var sum = Block("88_RESULT_SEAT_SUMMARY", "SEAT_SUMMARY", d.producer,
            "stand_section", "seats", "wheelchair_spaces", "blocked", "below_min_c", "at_or_above_min_c", "at_or_above_optimal_c");
        List<string> Line(string name, List<CmapPlanItem> items) => new List<string> { name,
            I(items.Count(x => x.kind == "SEAT")), I(items.Count(x => x.kind == "WC")), I(items.Count(x => x.status == "BLOCKED")),
            I(items.Count(x => x.status == "POOR")), I(items.Count(x => x.status == "OK")), I(items.Count(x => x.c >= d.optimal_c)) };
        foreach (var g in d.items.GroupBy(x => x.tier).OrderBy(g => g.Key)) sum.rows.Add(Line(I(g.Key + 1), g.ToList()));
        sum.rows.Add(Line("TOTAL", d.items));
        yield return sum;
    }

    // One block per section on each page: 85 its rows, 86 the points each row's C-value is taken
    // from, in the section's frame (x away from the field, y up from the first tread), under a
    // banner row that names each pair of columns.
    static IEnumerable<ResultBlock> Sections(CmapSectionData d)
    {
        string X(Rhino.Geometry.Point3d p) => p.IsValid ? F(p.X) : "";
        string Y(Rhino.Geometry.Point3d p) => p.IsValid ? F(p.Y) : "";
        foreach (var s in d.sections)
        {
            var rows = Block("85_RESULT_SECTION", "SECTION " + s.label, Producer(d.metadata),
                "axis_from", "axis_to", "tier", "row", "tread_depth", "riser", "c_value", "status", "obstacle", "min_c_value");
            var calc = Block("86_RESULT_SECTION_CALC", "SECTION " + s.label, Producer(d.metadata),
                "", "", "NOSING", "", "EYE", "", "RAIL", "", "FOCAL", "", "C-VALUE", "");
            calc.rows.Add(new List<string> { "tier", "row", "nosing_x", "nosing_y", "eye_x", "eye_y", "rail_x", "rail_y", "focal_x", "focal_y", "c_value", "status" });
            foreach (var r in s.rows)
            {
                rows.rows.Add(new List<string> { I(s.axis_from), I(s.axis_to), I(r.tier), I(r.row), F(r.tread_depth), F(r.riser),
                    F(r.c), r.status, r.obstacle, F(CmapCommon.MinCOf(d, r.tier)) });
                var focal = r.sightline?.PointAtEnd ?? Rhino.Geometry.Point3d.Unset;
                calc.rows.Add(new List<string> { I(r.tier), I(r.row), X(r.nosing), Y(r.nosing), X(r.eye), Y(r.eye),
                    X(r.rail_pt), Y(r.rail_pt), X(focal), Y(focal), F(r.c), r.status });
            }
            yield return rows;
            yield return calc;
        }
    }

    static ResultBlock Block(string page, string anchor, string producer, params string[] headers) =>
        new ResultBlock { page = page, anchor = anchor, producer = producer ?? "", headers = new List<string>(headers) };

    static string Producer(Dictionary<string, object> metadata) =>
        metadata.TryGetValue("producer_component", out var p) ? p?.ToString() ?? "" : "";

    static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    // Blank is not zero: a value not given, or not measured, is an empty cell.
    static string F(double? v) => v is double d && !double.IsNaN(d) ? d.ToString("0.###", CultureInfo.InvariantCulture) : "";
}
