using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // View Axis, View Limit, Seat Map and Seat View behind the gate, on the Bowl chain
    // (SOCCER field 105 x 68 m, 52 axis planes of 8 m, tiers of 15 and 12 rows, Seat defaults).
    public class SeatMapTests
    {
        private static readonly Lazy<SeatResult> Seats = new(() =>
        {
            var run = Bowl.Seated.Value;
            return CutGraceLogic.ApplyOpenEndOffset(run.seats, 0, false, run.debug, run.seatDebug).Item1;
        });

        // Seat -> Stand 3D -> Stand 3D Plus -> Seat Map with the Sheet Setup defaults and both tables.
        private static readonly Lazy<(SeatMapData smd, List<string> zoneTable, List<string> seatTable, List<string> report)> Map = new(() =>
        {
            var brd = Build001Logic.RunBuild001(Seats.Value, new List<bool>(), Bowl.Body.Value.result, 0).result;
            var r = SeatMapLogic.RunSeatMap(brd, "T", new Point3d(0, 300000, 0), "A3", 4, 100, 10, 10, null, 0, true, null);
            return (r.Item1, r.Item8.Item1, r.Item8.Item2, r.Item8.Item3);
        });

        [Fact]
        public void ViewAxisTagsEachAxisWithItsNumberBeyondItsGuide()
        {
            var axis = Bowl.Plan.Value.axis;
            var (guides, circles, texts, names, warnings, _) = ViewAxis001Logic.RunViewAxis001(axis, 5000, 800, 1500);
            Assert.Equal(Enumerable.Range(0, 52).Select(i => "A" + i), names);
            Assert.Equal(52, texts.Count);
            Assert.Empty(warnings);
            for (int i = 0; i < 52; i += 13)
            {
                // Guide from the axis point outward along its plane, the tag circle beyond it.
                var d = axis.planes[i].XAxis; d.Unitize();
                Assert.Equal(5000, guides[i].GetLength(), 6);
                Assert.True(circles[i].GetBoundingBox(true).Center.DistanceTo(axis.points[i] + d * 6500) < 1e-6);
                Assert.Equal("A" + i, ((TextEntity)texts[i]).PlainText);
            }
        }

        [Fact]
        public void ViewAxisMergesCoincidentNeighboursAndRefusesNoAxis()
        {
            var p = new Plane(new Point3d(10, 0, 0), Vector3d.XAxis, Vector3d.YAxis);
            var axis = new Axis { base_plane = Plane.WorldXY, points = { p.Origin, p.Origin, new Point3d(0, 10, 0) },
                planes = { p, p, new Plane(new Point3d(0, 10, 0), Vector3d.YAxis, -Vector3d.XAxis) } };
            Assert.Equal(new[] { "A0/1", "A2" }, ViewAxis001Logic.RunViewAxis001(axis, 5, 1, 1).axisLabels);
            var none = ViewAxis001Logic.RunViewAxis001(null, 5, 1, 1);
            Assert.Equal(("VX001", 0), (none.warnings.Single().code, none.guideLines.Count));
        }

        // Seats of the plan beyond a far-corner radius: farther than it from any field corner.
        private static int Beyond(SeatResult sr, double r) => sr.seat_planes.Count(s =>
            new[] { (-52500, -34000), (52500, -34000), (52500, 34000), (-52500, 34000) }.Any(c => Math.Sqrt(Math.Pow(s.Origin.X - c.Item1, 2) + Math.Pow(s.Origin.Y - c.Item2, 2)) > r + Units.Tol));

        [Fact]
        public void ViewLimitCountsTheSeatsBeyondEachDistance()
        {
            var sr = Seats.Value;
            var r = ViewLimit001Logic.RunViewLimit001(Bowl.Plan.Value.field, new(), false, new() { 130000 }, new() { 150000 }, sr, out _);
            // Optimum and maximum overridden, the fixed 90 m quality circle about the centre.
            Assert.Equal(3, r.curves.Count);
            Assert.StartsWith("SOCCER OPTIMUM R=130 m | far-corner arcs", r.labels[0]);
            Assert.Contains("USER OVERRIDE", r.labels[1]);
            int beyondOpt = Beyond(sr, 130000), beyondMax = Beyond(sr, 150000);
            Assert.True(beyondOpt > beyondMax && beyondMax > 0);
            Assert.Contains($"OPTIMUM 130 m, {beyondOpt:N0} seats outside", r.summary);
            Assert.Contains($"MAXIMUM 150 m, {beyondMax:N0} seats outside", r.summary);
            // The maximum is the judgement line.
            Assert.Equal((sr.seat_planes.Count - beyondMax, beyondMax, beyondMax), (r.inside, r.outside, r.outsidePts.Count));
        }

        private static SeatResult At(params double[] ys) => new SeatResult { seat_planes = ys.Select(y => new Plane(new Point3d(0, y, 0), Vector3d.ZAxis)).ToList() };

        [Fact]
        public void ViewLimitSourcedSoccerLimitsAndTheirFallbacks()
        {
            var field = Bowl.Plan.Value.field;
            // 0 m, 130 m and 170 m from the centre line: 172 m and 211 m from the far corners.
            var seats = At(0, 130000, 170000);
            var r = ViewLimit001Logic.RunViewLimit001(field, new(), false, new(), new(), seats, out _);
            Assert.Equal(new[] { "OPTIMUM 150 m, 2 seats outside", "MAXIMUM 190 m, 1 seats outside", "OPTIMUM_CIRCLE 90 m, 2 seats outside" },
                r.summary.Split(new[] { " | " }, StringSplitOptions.None).Skip(1).Take(3));
            Assert.Equal((2, 1), (r.inside, r.outside));
            Assert.Equal(565486.678, r.curves[2].GetLength(), 3);
            // A sport with no published limit: skipped, seats not judged ...
            r = ViewLimit001Logic.RunViewLimit001(field, new() { "tennis" }, false, new(), new(), seats, out _);
            Assert.Equal((0, -1, -1), (r.curves.Count, r.inside, r.outside));
            Assert.Equal(new[] { "V010", "V041" }, r.warnings.Select(w => w.code).Where(c => c != "V050"));
            // ... soccer values borrowed as reference when asked, and counted against them ...
            r = ViewLimit001Logic.RunViewLimit001(field, new() { "tennis" }, true, new(), new(), seats, out _);
            Assert.Equal((3, 2, 1), (r.curves.Count, r.inside, r.outside));
            Assert.Contains("counted against the REFERENCE maximum", r.summary);
            // ... or the user's own radius drawn alone, with no quality circle.
            r = ViewLimit001Logic.RunViewLimit001(field, new() { "TENNIS" }, false, new(), new() { 180000 }, seats, out _);
            Assert.Equal((1, 2, 1), (r.curves.Count, r.inside, r.outside));
            Assert.Contains(r.warnings, w => w.code == "V013");
            // Radii inside the half diagonal (62.5 m) draw no arcs: the quality circle judges instead.
            r = ViewLimit001Logic.RunViewLimit001(field, new(), false, new() { 60000 }, new() { 60000 }, seats, out _);
            Assert.Equal(2, r.warnings.Count(w => w.code == "V020"));
            Assert.Equal((1, 1, 2), (r.curves.Count, r.inside, r.outside));
        }

        [Fact]
        public void ViewLimitWithoutFieldOrSeats()
        {
            var r = ViewLimit001Logic.RunViewLimit001(null, new(), false, new(), new(), At(0), out string perf);
            Assert.Equal(("V001", -1, "perf_ms: n/a"), (r.warnings.Single().code, r.inside, perf));
            r = ViewLimit001Logic.RunViewLimit001(Bowl.Plan.Value.field, new(), false, new(), new(), new SeatResult(), out _);
            Assert.Equal((3, -1), (r.curves.Count, r.outside));
            Assert.Contains("seats not judged (seat layout carries no seats)", r.summary);
        }
        [Fact]
        public void SeatMapNumbersZonesAndEverySeatInThem()
        {
            var (smd, zoneTable, seatTable, report) = Map.Value;
            int n = smd.brd.seat_planes3d.Count;
            Assert.Equal(n, smd.seat_address.Count);
            Assert.All(smd.seat_address, a => Assert.Matches(@"^T[12] \d\d S \d+$", a));
            for (int i = 0; i < n; i++) Assert.Equal($"{smd.zones[smd.seat_zone[i]].zone_label} S {smd.seat_number[i]}", smd.seat_address[i]);
            // Each zone numbers its seats 1..seat_count, row by row; zones count around each tier.
            foreach (var g in Enumerable.Range(0, n).GroupBy(i => smd.seat_zone[i]))
                Assert.Equal(Enumerable.Range(1, smd.zones[g.Key].seat_count), g.Select(i => smd.seat_number[i]).OrderBy(x => x));
            foreach (var t in smd.zones.GroupBy(z => z.tier_index))
                Assert.Equal(Enumerable.Range(1, t.Count()), t.Select(z => z.zone_number).OrderBy(x => x));
            Assert.Equal(112, smd.zones.Count);
            Assert.Equal((112 + 1, n + 1), (zoneTable.Count, seatTable.Count));
            var z2 = smd.zones[1];
            Assert.Equal($"1\t1\t2\t{z2.zone_label}\t1\t{z2.rows.Count}\t{z2.seat_count}\t0\t{string.Join("/", z2.row_seats)}", zoneTable[2]);
            var s1 = smd.brd.seat_planes3d[0].Origin;
            Assert.Equal($"{smd.seat_address[0]}\t1\t{smd.zones[smd.seat_zone[0]].zone_label}\t1\t0\t{smd.seat_number[0]}\t{s1.X:F1}\t{s1.Y:F1}\t{s1.Z:F1}\t0", seatTable[1]);
            Assert.StartsWith($"TIER 1 (1) - {smd.zones.Count(z => z.tier_index == 0)} zones, {smd.brd.seat_tier.Count(t => t == 0):N0} seats", report[0]);
        }

        // The Seat View component's camera move (Apply), on the document's Perspective view.
        private static bool ApplyCamera(Point3d eye, Point3d target, double lens) => (bool)typeof(Antlion.Shell.AntlionViewSeatComponent)
            .GetMethod("ApplyCamera", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { eye, target, lens });

        [Fact]
        public void SeatViewPutsTheCameraAtTheSeatsEyePoint()
        {
            var smd = Map.Value.smd;
            // The result is positional: eye, focal point, end of the swivelled gaze, sight line.
            var (eye, focal, gaze, _, _, _) = ViewSeatLogic.RunViewSeat(smd, 1, 1, 1, 0, 0, "T1 05 S 25");
            int si = smd.seat_address.IndexOf("T1 05 S 25");
            var p = smd.brd.seat_planes3d[si];
            // Half a seat along the seat, the tier's eye offsets back and up (eye height 1200).
            var off = eye - (p.Origin + p.XAxis * 250);
            Assert.Equal((0, 1200), (Math.Round(off * p.XAxis, 6), Math.Round(off.Z, 6)));
            Assert.Equal(focal, gaze);
            Assert.True(ApplyCamera(eye, gaze, 35));
            var vp = Rhino.RhinoDoc.ActiveDoc.Views.Find("Perspective", false).ActiveViewport;
            Assert.Equal((eye, focal, 35.0), (vp.CameraLocation, vp.CameraTarget, vp.Camera35mmLensLength));
        }

        [Fact]
        public void SeatViewSwivelsTheGazeAndClampsAGridPick()
        {
            var smd = Map.Value.smd;
            var (eye, focal, _, _, _, status) = ViewSeatLogic.RunViewSeat(smd, 1, 5, 25, 0, 0, null);
            Assert.StartsWith("T1 05 S 25/", status);
            // Yaw turns the gaze about the vertical, keeping its length and height.
            Vector3d d0 = focal - eye, d1 = ViewSeatLogic.RunViewSeat(smd, 1, 5, 25, 90, 0, null).Item3 - eye;
            Assert.Equal(new[] { d0.Z * d0.Z, d0.Length, d0.Z }.Select(x => Math.Round(x, 3)), new[] { d0 * d1, d1.Length, d1.Z }.Select(x => Math.Round(x, 3)));
            // Pitch lifts it.
            Assert.True(ViewSeatLogic.RunViewSeat(smd, 1, 5, 25, 0, 10, null).Item3.Z > focal.Z);
            // Tier 9 and seat 99999 are out of range: the last tier, the zone's last seat.
            var clamped = ViewSeatLogic.RunViewSeat(smd, 9, 1, 99999, 0, 0, null);
            var z = smd.zones.Where(q => q.tier_index == 1).OrderBy(q => q.zone_number).First();
            Assert.StartsWith($"{z.zone_label} S {z.seat_count}/{z.seat_count} (tier clamped) (seat clamped)", clamped.status);
            Assert.Contains(clamped.warnings, w => w.code == "M632");
        }

        // Two zones of one tier: T1 01 with seats 1-2, T1 02 with seat 1.
        private static SeatMapData TwoZones(BuildResult brd = null) => new SeatMapData
        {
            brd = brd,
            zones = { new SeatMapZone { zone_label = "T1 01", seat_count = 2 }, new SeatMapZone { zone_label = "T1 02", seat_count = 1, zone_number = 2 } },
            seat_zone = { 0, 0, 1 }, seat_number = { 1, 2, 1 }, seat_address = { "T1 01 S 1", "T1 01 S 2", "T1 02 S 1" },
        };

        [Fact]
        public void AddressesResolveByZoneLabelKindAndNumber()
        {
            var smd = TwoZones();
            // Spaces and case do not matter.
            Assert.Equal((1, ""), (SeatMapLogic.ResolveAddress(smd, "t1 01 s 2", out string err), err));
            Assert.Equal(2, SeatMapLogic.ResolveAddress(smd, "T102S1", out _));
            Assert.Equal((-1, "zone T1 01 has no seat 3 (seats 1..2)."), (SeatMapLogic.ResolveAddress(smd, "T1 01 S 3", out err), err));
            Assert.Equal(-2, SeatMapLogic.ResolveAddress(smd, "T1 01 W 1", out err));
            Assert.Contains("wheelchair unit", err);
            Assert.Equal((-1, "no zone label matches 'T2 01 S 1'."), (SeatMapLogic.ResolveAddress(smd, "T2 01 S 1", out err), err));
        }

        [Fact]
        public void SeatViewRefusesWhatItCannotView()
        {
            var none = ViewSeatLogic.RunViewSeat(null, 1, 1, 1, 0, 0, null);
            Assert.Equal(("M621", "no SMD"), (none.warnings.Single().code, none.status));
            var empty = ViewSeatLogic.RunViewSeat(TwoZones(new BuildResult()), 1, 1, 1, 0, 0, null);
            Assert.Equal("M623", empty.warnings.Single().code);
            var brd = new BuildResult { seat_planes3d = { Plane.WorldXY, Plane.WorldXY, Plane.WorldXY }, seat_tier = { 0, 0, 0 },
                seat_result = new SeatResult { sections = { new StandSection() } } };
            var lost = ViewSeatLogic.RunViewSeat(TwoZones(brd), 1, 1, 1, 0, 0, "T1 01 S 3");
            Assert.Equal(("M629", "address 'T1 01 S 3': not found"), (lost.warnings.Single().code, lost.status));
            Assert.False(lost.eye.IsValid);
        }
    }
}
