/*
 * Runs the shared bowl's sections and axis through Stand 2D and Vomitory, then checks what comes
 * out. Stand 2D is checked for ring counts and ring lengths. Vomitory is checked for which ring
 * segments get an opening at a given stride and start, how bad inputs fall back, how descent types
 * change the end tread, and which warnings name missing inputs. Vom reads the cached stand; with
 * wired false it passes null for the Stand 2D result instead, which sends Vomitory down its
 * unwired path.
 */
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Stand 2D and Vomitory behind the gate, on Field -> Startline Rect -> Axis -> Auto Section:
    // a 115 x 78 m start line, 8 m module (52 axis planes), tiers of 15 and 12 rows.
    public class Bowl2dTests
    {
        // Inputs as the component hands them on: unwired lists empty, numbers at their defaults.
        private static (VomitoryResult vd, List<string> warnings) Vom(List<int> strides, List<int> startTreads, int startIndex = 0,
            List<int> types = null, List<double> drops = null, List<bool> enabled = null, bool wired = true)
        {
            // Unwired options come in as empty lists, so a test sets only what it checks.
            var r = VomitoryLogic.RunVomitory001(Bowl.Sections.Value, Bowl.Plan.Value.axis, wired ? Bowl.Seated.Value.stand : null, enabled ?? new(),
                strides, startIndex, new(), startTreads, 2400, true, types ?? new(), 2100, drops ?? new(), new(), 12, new(), 0);
            return (r.result, r.warnings);
        }

        [Fact]
        public void Stand2dLaysOneClosedRingPerTreadEdgeAtItsWorldDepth()
        {
            var (stand, rings, _, warnings, _) = Stand2d002Logic.RunStand2d002(Bowl.Sections.Value, Bowl.Plan.Value.axis);
            Assert.Equal(2, stand.tier_count);
            // Each tier gives one ring per row plus its front edge: 16 for tier 0 and 13 for tier
            // 1, 29 in all.
            Assert.Equal(29, rings.Count);
            Assert.Empty(warnings);
            // A mitered rectangle grows by 8 x depth: tier 1 starts 12400 + 1500 behind tier 0.
            var depths0 = new[] { 0.0, 1200 }.Concat(Enumerable.Repeat(800.0, 14));
            var depths1 = new[] { 13900.0, 1200 }.Concat(Enumerable.Repeat(850.0, 11));
            double d = 0;
            // 386000 is the perimeter of the 115000 x 78000 start line. The second ring is 386000
            // + 8 x 1200 = 395600, the third is 395600 + 6400 = 402000. d is advanced inside the
            // Select, so it must be reset before the second tier's sequence.
            Assert.Equal(depths0.Select(x => 386000 + 8 * (d += x)), stand.tiers[0].seat_curves.Select(c => c.GetLength()), new Near());
            d = 0;
            Assert.Equal(depths1.Select(x => 386000 + 8 * (d += x)), stand.tiers[1].seat_curves.Select(c => c.GetLength()), new Near());
            Assert.All(rings, c => Assert.True(c.IsClosed));
        }

        [Fact]
        public void VomitoriesTakeEveryStrideThRingSegmentAndRunToTheClearance()
        {
            var (vd, _) = Vom(new() { 4 }, new() { 6 });
            // Stride 4 from segment 0 over 52 segments gives 13 picks, the last on segment 48.
            Assert.Equal(new[] { 0, 4, 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 48 }, vd.tiers[0].seg_indices);
            Assert.Equal(vd.tiers[0].seg_indices, vd.tiers[1].seg_indices);
            // Start tread 6 over 8 treads of 800 ends at tread 13 and gives a length of 6400; tier
            // 1 runs 6 treads of 850, for 5100.
            Assert.Equal((6, 13, 6400.0), ((int)vd.tiers[0].metadata["start_tread"], (int)vd.tiers[0].metadata["end_tread"], (double)vd.tiers[0].metadata["length"]));
            Assert.Equal((6, 11, 5100.0), ((int)vd.tiers[1].metadata["start_tread"], (int)vd.tiers[1].metadata["end_tread"], (double)vd.tiers[1].metadata["length"]));
            // On segment 0 (x = 57500, y 4000..12000) the opening runs from the back of tread 6
            // (1200 + 5 x 800) over 8 treads, 3000 wide.
            var box = vd.tiers[0].vomitory_rects[0].GetBoundingBox(true);
            // x runs from 57500 + 1200 + 5 x 800 = 62700 to 62700 + 6400. y is centred on 8000,
            // the middle of segment 0.
            Assert.Equal((62700.0, 69100.0, 6500.0, 9500.0), (box.Min.X, box.Max.X, box.Min.Y, box.Max.Y));

            var (other, _) = Vom(new() { 6, 3 }, new() { 6 }, startIndex: 1);
            // Strides are read per tier: tier 0 takes stride 6 and tier 1 stride 3, both starting
            // at segment 1.
            Assert.Equal(new[] { 1, 7, 13, 19, 25, 31, 37, 43, 49 }, other.tiers[0].seg_indices);
            Assert.Equal(Enumerable.Range(0, 17).Select(i => 1 + 3 * i), other.tiers[1].seg_indices);
        }

        [Fact]
        public void VomitoryFallsBackOnBadStridesStartsAndTreads()
        {
            var (zero, w) = Vom(new() { 0 }, new() { 6 });
            // The fallback stride of 2 over 52 segments gives 26 openings.
            Assert.Equal(26, zero.tiers[0].vomitory_rects.Count);
            Assert.Contains("Vom Strides < 1 on 2 tier(s) - ignored, spacing falls back to every 2 axes.", w);
            // Warnings number tiers from 1, so "tier 2" is the second tier.
            var (late, w2) = Vom(new() { 4 }, new() { 6, 12 }, startIndex: 60);
            Assert.All(late.tiers, t => Assert.Empty(t.vomitory_rects));
            Assert.Contains(w2, m => m.StartsWith("tier 2: Vom Start Index (60) is beyond the 52 ring segment(s)"));
            var (deep, w3) = Vom(new() { 4 }, new() { 6, 12 });
            Assert.Empty(deep.tiers[1].vomitory_rects);
            // Tier 1 has 12 treads, so a start tread of 12 leaves it no room for an opening.
            Assert.Contains(w3, m => m.StartsWith("tier 2: Vom Start Treads (12) >= tread count(12)"));
            var (off, _) = Vom(new() { 4 }, new() { 6 }, enabled: new() { true, false });
            // With the second tier's flag false, that tier is marked aisle_only but still has 13
            // aisle points, one for each stride-4 pick.
            Assert.Equal((true, 13), ((bool)off.tiers[1].metadata["aisle_only"], ((List<Point3d>)off.tiers[1].metadata["aisle_pts"]).Count));
        }

        [Fact]
        public void DescentTypesFallBackOrMoveTheEndTread()
        {
            // Stepped needs a lower tier to step down to: the front tier has none.
            var (stepped, w) = Vom(new() { 4 }, new() { 6 }, types: new() { 2 });
            Assert.Equal(1, (int)stepped.tiers[0].metadata["vom_type"]);
            Assert.Contains(w, m => m.StartsWith("tier 1: Vom Type Mode 2 (STEPPED_AUTO) requested but the descent conditions are not met"));
            // A 1500 stair (9 risers of 167, going 280) reaches headroom sooner than the flat run.
            var (stair, _) = Vom(new() { 4 }, new() { 6 }, types: new() { 3 }, drops: new() { 1500 });
            var m0 = stair.tiers[0].metadata;
            // Five treads of 800 (6 to 10) make up the 4000 length.
            Assert.Equal((3, 10, 9, 4000.0), ((int)m0["vom_type"], (int)m0["end_tread"], (int)m0["descent_steps"], (double)m0["length"]));
        }

        [Fact]
        public void Stand2dAndVomitoryNameWhatIsMissing()
        {
            var none = Stand2d002Logic.RunStand2d002(new List<StandSection>(), Bowl.Plan.Value.axis);
            Assert.Equal((0, "Stand Sections input missing (empty list) — no output."), (none.result.tier_count, none.warnings.Single()));
            var flat = Stand2d002Logic.RunStand2d002(Bowl.Sections.Value, new Axis());
            // A default Axis has no placement planes.
            Assert.Contains("fewer than 2 placement planes", flat.warnings.Single());
            // Without Stand 2D the picks come from the 48 segments between non-corner axis planes,
            // tier 2 keeps tier 1's positions, and says so.
            var (unwired, w) = Vom(new() { 4 }, new() { 6 }, wired: false);
            Assert.Contains(w, m => m.StartsWith("Stand 2D is not wired, so the vomitories of tiers 2-2"));
            // 48 segments at stride 4 give 12 openings; the -1 indices mark positions copied from
            // tier 1 rather than picked on a ring.
            Assert.Equal(12, unwired.tiers[1].vomitory_rects.Count);
            Assert.All(unwired.tiers[1].seg_indices, si => Assert.Equal(-1, si));
        }

        private sealed class Near : IEqualityComparer<double>
        {
            /// <summary>
            /// Ring lengths are sums of doubles, so equality allows a 1e-6 gap.
            /// </summary>
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
            /// <summary>
            /// A constant hash puts every value in one bucket, so only Equals decides a match.
            /// </summary>
            public int GetHashCode(double v) => 0;
        }
    }
}
