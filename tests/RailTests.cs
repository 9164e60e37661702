using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Vom 3D, Rail 3D and Seat 3D behind the gate, on the Bowl chain (52 axes of 8 m,
    // tiers of 15 and 12 rows, a vomitory on every second ring segment).
    public class RailTests
    {
        // Seat Result of the chain; Tier Step Up and the Vomitory's Vom Type Mode as given.
        private static SeatResult Seats(double stepUp, int vomType) =>
            Bowl.Seat(Bowl.Section(new() { 1200, 1200 }, new() { 800, 850 }, new() { 15, 12 }, new() { 1500 }, new() { stepUp }), new() { vomType }).seats;

        private static readonly Lazy<SeatResult> Basic = new(() => Seats(3000, 1));

        // Inputs as Vom 3D hands them on: its defaults, lists unwired.
        private static (Vom3DResult, List<Brep> breps, List<int> tier, List<int> vomType, List<Curve> curves, List<int> curveTier, SeatResult srd,
            (List<string> alerts, string summary, List<string> dbg, string perfMs)) Vom(SeatResult sr, double wallT = 150) =>
            Vom3d001Logic.RunVom3d001(sr, wallT, 600, new(), new(), new(), 1200, new());

        private static string Box(Brep b)
        {
            var bb = b.GetBoundingBox(true);
            return $"{bb.Min.X:0},{bb.Min.Y:0},{bb.Min.Z:0}..{bb.Max.X:0},{bb.Max.Y:0},{bb.Max.Z:0}";
        }

        [Fact]
        public void Vom3dWallsEveryVomitoryWithAFarWallAndTwoSideWalls()
        {
            var r = Vom(Basic.Value);
            Assert.Equal((78, 78), (r.tier.Count(t => t == 0), r.tier.Count(t => t == 1)));
            Assert.All(r.breps, b => Assert.True(b.IsSolid));
            Assert.Equal(r.breps.Count, r.curves.Count);
            // The first vomitory of tier 0 (3000 wide at y 6500..9500, rings from x 58700): a far
            // wall 150 thick across its back, two side walls along it, all up to tread + rise 3680.
            Assert.Equal(new[] { "65750,6500,0..65900,9500,3680", "58700,9350,0..65750,9500,3680", "58700,6500,0..65750,6650,3680" },
                r.breps.Take(3).Select(Box));
            Assert.Equal(r.srd.vom_rects.Count, Basic.Value.vom_rects.Count);
            Assert.StartsWith("vom3d rects=52 → breps=156(far=52 side=104 step=0", r.Item8.summary);
        }

        [Fact]
        public void Vom3dFallsBackOnAZeroWallAndWarnsWithoutVomitories()
        {
            // A Wall Thickness of 0 takes the logic's default of 300: the far wall, still ending at
            // x 65900, grows inward to 65600.
            Assert.Equal("65600,6500,0..65900,9500,3680", Box(Vom(Basic.Value, 0).breps[0]));
            var none = Vom(new SeatResult());
            Assert.Empty(none.breps);
            Assert.Equal("no vomitories", none.Item8.summary);
            Assert.StartsWith("Seat Result carries no vomitory rectangles", Assert.Single(none.Item8.alerts));
        }

        [Fact]
        public void Vom3dStepsDownWhereTheTierGapAllowsADescent()
        {
            // Vom Type Mode 2 with tiers 2000 apart: tier 1 descends to tier 0 by a stair with a
            // landing and railings; tier 0 has no tier below and stays walls only.
            var r = Vom(Seats(2000, 2));
            Assert.StartsWith("vom3d rects=52 → breps=416(far=52 side=104 step=52 ramp=0 landing=52 rail=156) | drop_tiers=1", r.Item8.summary);
            Assert.Equal((78, 338), (r.tier.Count(t => t == 0), r.tier.Count(t => t == 1)));
        }

        [Fact]
        public void Seat3dRefusesABuildResultWithoutSeats()
        {
            string Code(BuildResult b) => Assert.Single(Seat3dLogic.RunSeat3d(b, true, false, null, null, null, true, false, 60, 60).warns).code;
            Assert.Equal("M601", Code(null));
            Assert.Equal("M615", Code(new BuildResult()));
            Assert.Equal("M602", Code(new BuildResult { seat_planes3d = { Plane.WorldXY } }));
        }

        // The chain through Section Plus (the sections then carry a 600 barrier) -> Stand 2D ->
        // Vomitory -> Seat, with open set: cut between axes 0 and 12 and an opening from axis 4 to
        // 3 over 5 rows (as the Cut and Opening Cut jobs); with a cut line: cut between axes 0 and 4
        // and along the line -> Stand 3D -> Stand 3D Plus.
        private static BuildResult Build(bool open, Curve cutLine = null)
        {
            var sec = HandrailLogic.RunHandrail001(Bowl.Sections.Value, new() { 600 }, new(), new(), null, new(), false, HandrailLogic.WcEyeVerticalDefault, -1).Item1;
            var sr = Bowl.Seat(sec, new()).seats;
            if (cutLine != null)
                sr = Cut001Logic.RunCut001Multi(sr, new() { cutLine }, new() { 0 }, new() { 4 }, new() { true }, false, true, new(), "AND", new(), new(), "EXTEND").SeatResult;
            if (open)
            {
                sr = Cut001Logic.RunCut001Multi(sr, new(), new() { 0 }, new() { 12 }, new() { true }, false, true, new(), "AND", new(), new(), "EXTEND").SeatResult;
                sr = Cut002Logic.RunCut002Multi(sr, new(), new() { 4 }, new() { 3 }, new() { 5 }, new(), new() { "SPAN" }, new(), "BOTH", 0, new(), "EXTEND").SeatResult;
            }
            return Build001Logic.RunBuild001(sr, new(), StandLogic.RunStand001(sec, Bowl.Plan.Value.axis, true, new(), false).result, 0).result;
        }

        private static readonly Lazy<BuildResult> ClosedBowl = new(() => Build(false)), OpenBowl = new(() => Build(true));

        // A V-shaped cut line whose tip (70000,20000) lies between rings 14 and 15 of tier 0: the
        // back ring is cut away whole and ring 14 keeps only the piece between the line's two legs.
        private static readonly Lazy<BuildResult> VCutBowl = new(() =>
            Build(false, new PolylineCurve(new[] { new Point3d(23500, -150000, 0), new Point3d(70000, 20000, 0), new Point3d(23500, 190000, 0) })));

        // Inputs as Rail 3D hands them on: its defaults unless given.
        private static (RailResult, List<Brep> breps, List<int> tiers, List<string> types, List<Curve> curves, List<int>, List<string> warnings,
            (string summary, List<string> dbg)) Rail(BuildResult brd, double sideH = 1200, double rearH = 1200) =>
            Rail001Logic.RunRail001(brd, new() { -1 }, new() { sideH }, new() { -1 }, new() { true }, new() { rearH }, new() { -1 }, new() { -1 },
                new() { -1 }, new() { "Hold Side H" });

        private static List<string> Kinds(List<string> types, List<int> tiers, List<Brep> breps) =>
            Enumerable.Range(0, breps.Count).Select(i => $"{types[i]} t{tiers[i]} {Box(breps[i])}").ToList();

        [Fact]
        public void Rail3dRingsEachTierWithAFrontAndARearParapet()
        {
            var r = Rail(ClosedBowl.Value);
            Assert.All(r.breps, b => Assert.True(b.IsSolid));
            // A 150 band outside the first ring (x 57500) up to the 600 barrier, and one outside
            // the last ring from its tread (4480) up 1200.
            Assert.Equal(new[] { "FRONT t0 -57650,-39150,0..57650,39150,600", "REAR t0 -70200,-51700,4480..70200,51700,5680",
                "FRONT t1 -71550,-53050,7480..71550,53050,8080", "REAR t1 -82250,-63750,12830..82250,63750,14030" }, Kinds(r.types, r.tiers, r.breps));
            Assert.Equal(4, r.curves.Count);
        }

        [Fact]
        public void Rail3dWallsCutEdgesAndOpeningsAndJoinsTheCorners()
        {
            var r = Rail(OpenBowl.Value);
            Assert.All(r.breps, b => Assert.True(b.IsSolid));
            var k = Kinds(r.types, r.tiers, r.breps);
            Assert.Equal((4, 4, 6, 6), (k.Count(x => x.StartsWith("FRONT")), k.Count(x => x.StartsWith("CUT_SIDE")),
                k.Count(x => x.StartsWith("REAR")), k.Count(x => x.StartsWith("OPENING_WALL"))));
            // The cut edge at y 4000 gets a side parapet from the front tread to 1200 over the
            // rear one; the rear meets it with a 150 corner block.
            Assert.Contains("CUT_SIDE t0 57650,3850,0..70050,4000,5680", k);
            Assert.Contains("REAR t0 70050,3850,4480..70200,4000,5680", k);
            // The opening's two sides climb from the front barrier (600) to row 5 (1450 + 600);
            // its back is level.
            Assert.Equal(new[] { "OPENING_WALL t0 57650,28000,0..61900,28150,2050", "OPENING_WALL t0 57650,35850,0..61900,36000,2050",
                "OPENING_WALL t0 61900,28000,0..62050,36000,2050" }, k.Where(x => x.StartsWith("OPENING_WALL t0")));
        }

        [Fact]
        public void Rail3dRearFollowsTheRowsUpAlongACutLine()
        {
            var r = Rail(VCutBowl.Value);
            // Mode B: ring 14's piece, both ends on the line, is cut down to its ends, which the
            // line's tip joins again; with the tails along both legs the rail climbs from row 9
            // (2740) to the extra level above the last row (4470) and down again.
            Assert.Contains("rearfollow[piece=1 cross=10 band=5 lift=350", r.Item8.summary);
            Assert.Contains("modeB[t0:knots=10 splice=1 envclamp=0 stub=0 zext=4470 behind=1/750", r.Item8.summary);
            Assert.Contains("ends=t0[r9→r9 z2740→2740 max 4470]", r.Item8.summary);
            Assert.Contains("REAR t0 65250,3932,2740..70156,36068,5670", Kinds(r.types, r.tiers, r.breps));
            Assert.All(r.breps, b => Assert.True(b.IsSolid));
        }

        [Fact]
        public void Rail3dRearStepsUpWhereTheRowChanges()
        {
            var r = Rail(VCutBowl.Value);
            // Along the first leg the top stays 1200 over row 9 up to a knot one thickness (150)
            // short of ring 10, and steps up to row 10 (3080) there.
            var top = r.curves.Select(c => c.TryGetPolyline(out var pl) ? pl.ToList() : new List<Point3d>())
                .Single(pl => pl.Any(p => p.DistanceTo(new Point3d(70000, 20000, 5670)) < 1));
            Assert.Equal(new[] { "65250,4000,3940", "65982,5426,3940", "66050,5559,4280" }, top.Take(3).Select(p => $"{p.X:0},{p.Y:0},{p.Z:0}"));
            Assert.Equal(150, top[1].DistanceTo(new Point3d(top[2].X, top[2].Y, top[1].Z)), 0);
        }

        [Fact]
        public void Rail3dLeavesOutRailsOfHeightZeroAndNeedsABuildResult()
        {
            var r = Rail(OpenBowl.Value, sideH: 0, rearH: 0);
            Assert.DoesNotContain("CUT_SIDE", r.types);
            Assert.DoesNotContain("REAR", r.types);
            Assert.Contains("SIDE t0: height 0 — 2 side rail(s) off", r.Item8.dbg);
            Assert.Contains("REAR t0: height 0 — rear rail off", r.Item8.dbg);
            var none = Rail(null);
            Assert.Empty(none.breps);
            Assert.Equal("no input", none.Item8.summary);
            Assert.StartsWith("[MISMATCH] build_result is not wired", Assert.Single(none.warnings));
        }

        [Fact]
        public void Seat3dPutsAChairOnEverySeatAndRebakingReplacesTheBlocks()
        {
            var brd = ClosedBowl.Value;
            var (chairs, humans, _, plan, _, _, _) = Seat3dLogic.RunSeat3d(brd, true, false, null, null, null, true, false, 60, 60);
            Assert.Equal((brd.seat_planes3d.Count, 0), (chairs.Count, humans.Count));
            Assert.Equal("C|500x500|g60,60|r15|v1", Assert.Single(plan.defs).key);
            // Each instance is placed on its seat's centre, 250 in from the seat corner on both axes.
            var p = brd.seat_planes3d[0];
            var o = Point3d.Origin;
            o.Transform(plan.inst_xf[0]);
            Assert.Equal(0, o.DistanceTo(p.Origin + p.XAxis * 250 + p.YAxis * 250), 6);
            // Bake Blocks on two solves: the second clears the first bake's instances.
            var comp = new Antlion.Shell.AntlionSeat3dComponent();
            typeof(Antlion.Shell.AntlionSeat3dComponent).GetField("_plan", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(comp, plan);
            var doc = new Rhino.RhinoDoc();
            for (int bake = 0; bake < 2; bake++) comp.BakeGeometry(doc, null, new List<Guid>());
            Assert.Equal(chairs.Count, doc.Objects.OfType<Rhino.DocObjects.InstanceObject>().Count());
            Assert.Single(doc.InstanceDefinitions);
        }
    }
}
