using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Custom Seat behind the gate, on the Bowl chain (tier 0: front edge x = 57500 and tread
    // rings every 800 from x = 58700 on the straight +x side, vertices every 8000 in y).
    public class CustomSeatTests
    {
        private static Curve Rect(double x0, double y0, double x1, double y1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });

        // Inputs as the component hands them on (one tree branch per tier), split off unless asked.
        private static (SeatResult sr, List<string> warnings) Run(List<List<Curve>> voms, List<List<Curve>> wcs = null, List<List<Curve>> seats = null, bool split = false)
        {
            var c = Bowl.Seated.Value;
            var r = Seat002Logic.RunSeat002(Bowl.Sections.Value, Bowl.Plan.Value.axis, c.stand, voms, new(), seats ?? new(), wcs ?? new(), 500, 500, 28, 4, 1000,
                new(), split, 180, 0, 900, 1400, c.vd);
            var (sr, _) = CutGraceLogic.ApplyOpenEndOffset(r.result, 0, false, r.prismIDs, new List<string>());
            return (sr, r.prismIDs);
        }

        // Seat origins (left edge, +y along the ring) of tier 0, row `row`, on the straight +x side.
        private static List<double> SideRow(SeatResult sr, int row) => Enumerable.Range(0, sr.seat_planes.Count)
            .Where(i => sr.seat_tier[i] == 0 && sr.seat_row[i] == row && sr.seat_planes[i].Origin.X > 57000 && Math.Abs(sr.seat_planes[i].Origin.Y) < 28000)
            .Select(i => sr.seat_planes[i].Origin.Y).OrderBy(y => y).ToList();

        [Fact]
        public void CustomVomitoriesCutTheirRowsAndWheelchairSpaceIsKept()
        {
            var voms = new List<List<Curve>> { new() { Rect(57500, 6800, 61900, 9200), Rect(57500, -9200, 61900, -6800) } };
            var wcs = new List<List<Curve>> { new() { Rect(64300, 20000, 65700, 20900) } };
            var (sr, warnings) = Run(voms, wcs);
            Assert.Equal(2, sr.vom_tier.Count(t => t == 0));
            Assert.Equal(1, sr.wc_unit_tier.Count(t => t == 0));
            Assert.Equal(0, sr.seat_tier.Count(t => t == 1));
            Assert.Contains(warnings, w => w.Contains("1 tier(s) had no custom input"));
            // Row 0 (ring 1, x = 58700) lies in the vomitory rows: 500 seats from -27500 to 28000
            // with the 2400 wide vomitory plus a 1000 aisle on each side cleared (5800..10200, whole
            // seats: 5500..10500) at both vomitories: 55500 - 2 * 5000 = 45500, 91 seats.
            var row0 = SideRow(sr, 0);
            Assert.Equal((91, -27500d, 27500d), (row0.Count, row0[0], row0[^1]));
            Assert.Contains(5000d, row0); Assert.Contains(10500d, row0); Assert.DoesNotContain(5500d, row0);
            // Row 6 is past the vomitories' rows (0..4, one tread beyond): only the 1000 aisle on the
            // axis y = 8000 stays clear, 55500 - 2 * 1000 = 53500, 107 seats.
            var row6 = SideRow(sr, 6);
            Assert.Equal(107, row6.Count);
            Assert.Contains(7000d, row6); Assert.Contains(8500d, row6); Assert.DoesNotContain(7500d, row6); Assert.DoesNotContain(8000d, row6);
        }

        private static Curve Outline(params double[] xy) =>
            new PolylineCurve(Enumerable.Range(0, xy.Length / 2 + 1).Select(i => new Point3d(xy[2 * i % xy.Length], xy[(2 * i + 1) % xy.Length], 0)));

        // A band bent along rings 2..4 round the +x/+y corner, beside the two rects: its two legs
        // are corridor rects of one group, seats under them and on the tread in front are removed,
        // and each leg keeps its door (kind 3) on the deep ring, the band's ends ordered along it.
        [Fact]
        public void BandAlongTheRingsIsPlacedWithDoorsAtBothEnds()
        {
            var band = Outline(59500, 30000, 61100, 30000, 61100, 42600, 50000, 42600, 50000, 41000, 59500, 41000);
            var (sr, warnings) = Run(new List<List<Curve>> { new() { band, Rect(57500, 6800, 61900, 9200), Rect(57500, -9200, 61900, -6800) } });
            Assert.Equal(new[] { "4341", "4341", "3014", "3410" }, sr.vom_edge_kind.Select(k => string.Join("", k)));
            Assert.Equal(new[] { 1, 2, 0, 0 }, sr.vom_group);
            var ends = Assert.Single((List<BandEndInfo>)sr.metadata["band_ends"]);
            Assert.Equal((0, 0, true), (ends.tier_index, ends.band, ends.sided));
            Assert.Equal(new[] { 60300d, 35900, 55150, 41800 }, ends.ends);
            Assert.Contains("[INFO] 90 seat(s) and 0 aisle cell(s) removed under the corridor rects of grouped vomitories.", warnings);
            Assert.Contains(warnings, w => w.StartsWith("[INFO] 45 seat(s) and 0 aisle step(s) removed on the entry-level tread"));
            Assert.DoesNotContain(warnings, w => w.Contains("[MISMATCH]"));
        }

        // A U outline (bar on rings 2..4, arms back to ring 7): the arms are vomitories with their
        // door on the deep ring and rakers at the sides; the bar is open to the front (cap) and
        // walled behind (flank), cut where the arms join (body).
        [Fact]
        public void UOutlineEdgesAreLabelledArmBarArm()
        {
            var u = Outline(59500, -9200, 63500, -9200, 63500, -6800, 61100, -6800, 61100, 6800, 63500, 6800, 63500, 9200, 59500, 9200);
            var (sr, _) = Run(new List<List<Curve>> { new() { u } });
            Assert.Equal(new[] { "4340", "4340", "4241" }, sr.vom_edge_kind.Select(k => string.Join("", k)));
            Assert.Equal(new[] { 0, 0, 0 }, sr.vom_group);
            Assert.Equal(new[] { true, true, false }, Enumerable.Range(0, 3).Select(i => SeatLogic.VomIsArm(sr, i)));
        }

        // No branch matches a tier: nothing is placed, and a branch past the last tier is named.
        [Fact]
        public void UnmatchedOrMissingInputPlacesNoSeats()
        {
            var (sr, warnings) = Run(new List<List<Curve>> { new(), new(), new() { Rect(0, 0, 1, 1) } });
            Assert.Empty(sr.seat_planes);
            Assert.Contains(warnings, w => w.StartsWith("no custom input matched any tier (2 tier(s) skipped)"));
            Assert.Contains(warnings, w => w.Contains("1 custom input branch(es) sit beyond the last tier (1)"));
            var r = Seat002Logic.RunSeat002(Bowl.Sections.Value, Bowl.Plan.Value.axis, new Stand2DResult(), new(), new(), new(), new(), 500, 500, 28, 4, 1000,
                new(), true, 180);
            Assert.Equal("SEAT2: input missing -> 0 seats", r.commonRingsText);
            Assert.Contains("the tread-ring tiers are missing", r.prismIDs[0]);
        }
    }
}
