using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Seat behind the gate, on the Bowl chain (52 axis planes of 8 m, tiers of 15 and 12
    // rows) with Vomitory at its defaults: a vomitory on every second ring segment.
    public class SeatTests
    {
        // Inputs as the component hands them on: Aisle Side Mode unwired, the rest at its defaults.
        private static (SeatResult sr, List<string> warnings) Seat(int maxRun = 28, int minRun = 4, double aisleW = 1000,
            List<StandSection> sections = null, VomitoryResult vd = null)
        {
            var run = SeatLogic.RunSeat001(vd ?? Bowl.Seated.Value.vd, Bowl.Seated.Value.stand, sections ?? Bowl.Sections.Value, 500, 500, maxRun, minRun,
                aisleW, new(), true, true, 0, 180, false, 0, 900, 1400);
            var (sr, _) = CutGraceLogic.ApplyOpenEndOffset(run.wc.output.result, 0, false, run.Item4, run.Item6);
            return (sr, run.Item4);
        }

        // Seats of tier 0 on the straight side x > 0 between the vomitories at y 8000 and 24000.
        private static IEnumerable<IGrouping<int, int>> SideRows(SeatResult sr) =>
            Enumerable.Range(0, sr.seat_planes.Count).Where(i => sr.seat_tier[i] == 0 && sr.seat_planes[i].Origin.X > 0
                && sr.seat_planes[i].Origin.Y > 8000 && sr.seat_planes[i].Origin.Y < 24000).GroupBy(i => sr.seat_row[i]).OrderBy(g => g.Key);

        [Fact]
        public void SeatFillsEachTreadRingBetweenVomitoryAisles()
        {
            var (sr, _) = Seat();
            Assert.Equal((9512, 9938), (sr.seat_tier.Count(t => t == 0), sr.seat_tier.Count(t => t == 1)));
            Assert.Equal((26, 26), (sr.vom_tier.Count(t => t == 0), sr.vom_tier.Count(t => t == 1)));
            Assert.Equal((1040, 1744), (sr.aisle_step_tier.Count(t => t == 0), sr.aisle_step_tier.Count(t => t == 1)));
            var rows = SideRows(sr).ToList();
            Assert.Equal(15, rows.Count);
            // Rows 0-10 stop at the aisles beside the 3000 wide vomitories: 21 seats of 500 on the
            // back edge of their tread (ring 1 at x = 58700 for row 0), facing the field.
            var row0 = rows[0].Select(i => sr.seat_planes[i]).ToList();
            Assert.Equal(Enumerable.Range(0, 21).Select(k => new Point3d(58700, 10750 + 500 * k, 0)), row0.Select(p => p.Origin));
            Assert.All(row0, p => Assert.Equal((new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0)), (p.XAxis, p.YAxis)));
            Assert.Equal(new[] { 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 27, 27, 27, 27 }, rows.Select(g => g.Count()));
            Assert.DoesNotContain(rows[0], i => sr.seat_poor[i]);
        }

        [Fact]
        public void RunsOverTheMaximumOrUnderTheMinimumArePoor()
        {
            // The 21-seat runs of the side rows break Max Seats Per Run = 20 and Min Seats Per Run = 22.
            foreach (var sr in new[] { Seat(maxRun: 20).sr, Seat(minRun: 22).sr })
                Assert.All(SideRows(sr).First(), i => Assert.True(sr.seat_poor[i]));
        }

        [Fact]
        public void AWheelchairRowTakesUnitsOfSpaceAndCompanionSeat()
        {
            // Section Plus marks the top row of a wheelchair tier.
            var sections = Bowl.Sections.Value.Select(s => new StandSection { rows = s.rows, metadata = new(s.metadata) { ["wc_row"] = "14", ["wc_platform"] = "false" } }).ToList();
            sections[1] = Bowl.Sections.Value[1];
            var (sr, warnings) = Seat(sections: sections);
            Assert.Equal(544, sr.wc_unit_tier.Count(t => t == 0));
            Assert.DoesNotContain(Enumerable.Range(0, sr.seat_planes.Count), i => sr.seat_tier[i] == 0 && sr.seat_row[i] == 14);
            // Each unit is a 900 x 1400 space beside a 500 x 500 seat.
            var space = sr.wc_unit_rects[0].GetBoundingBox(true);
            Assert.Equal(new[] { 900.0, 1400 }, new[] { space.Max.X - space.Min.X, space.Max.Y - space.Min.Y }.Select(v => Math.Round(v, 6)).OrderBy(v => v));
            Assert.Contains(warnings, w => w.Contains("wheelchair units intrude"));
        }

        [Fact]
        public void MissingTiersAndAZeroAisleWidthAreReported()
        {
            var (none, w0) = Seat(vd: new VomitoryResult());
            Assert.Empty(none.seat_planes);
            Assert.Contains(w0, w => w.Contains("tiers are missing"));
            var (sr, w1) = Seat(aisleW: 0);
            Assert.Empty(sr.aisle_steps);
            Assert.Contains(w1, w => w.StartsWith("Aisle Width is 0"));
        }
    }
}
