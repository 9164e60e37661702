using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Cut and Opening Cut behind the gate, on the Bowl chain (52 axes of 8 m, tiers of
    // 15 and 12 rows, 19450 seats) with the axis wired into the Seat Result as Seat sets it.
    public class CutTests
    {
        private static Point3d Centre(SeatResult sr, int i) =>
            sr.seat_planes[i].Origin + sr.seat_planes[i].XAxis * (sr.seat_w[i] * 0.5) + sr.seat_planes[i].YAxis * (sr.seat_d[i] * 0.5);

        // Inputs as the Cut component hands them on: Keep Side [true], the rest at its defaults.
        private static (SeatResult SeatResult, List<Curve> LiftedCurves, List<Point3d> TableStartPt, List<string> LiftedInfo, List<string> LiftApplied,
            List<Curve> LiftBoundaries, List<string> BoundaryWarnings, string Info, List<string> Debug, List<Curve> TrimRegions, List<Curve> TrimmedRegions,
            List<Curve> TrimSourceCurves, string CombinedCutLine) Cut(List<Curve> curves, List<int> from, List<int> to, bool keepSpan = true,
            List<double> fromOffsets = null, List<bool> keepSides = null) =>
            Cut001Logic.RunCut001Multi(Bowl.Seated.Value.seats, curves, from, to, keepSides ?? new() { true }, false, keepSpan, new(), "AND", fromOffsets ?? new(), new(), "EXTEND");

        private static (SeatResult SeatResult, List<Curve> RailingLines, List<Curve> OpeningRects, List<Point3d> AxisPts, List<string> AxisInfo,
            List<string> Records, List<Curve> RemovedRects, List<string> Warnings, string Info, List<string> Debug, List<Curve> SeatRects,
            List<Curve> VomRects, List<Curve> Aisles, string Perf) Opening(List<Curve> curves, List<int> from, List<int> to, List<int> rows, List<double> offsets = null) =>
            Cut002Logic.RunCut002Multi(Bowl.Seated.Value.seats, curves, from, to, rows, new(), new() { "SPAN" }, new(), "BOTH", 0, offsets ?? new(), "EXTEND");

        private static Curve Rect(double x0, double y0, double x1, double y1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) });

        [Fact]
        public void CutKeepsTheSpanBetweenTwoAxes()
        {
            var r = Cut(new(), new() { 0 }, new() { 12 });
            // 12 of the 52 axis segments are kept: a quarter of the bowl, less what the runs lose.
            Assert.Equal((4532, 14918), (r.SeatResult.seat_planes.Count, r.LiftBoundaries.Count));
            Assert.Equal(new[] { "CUT_EDGE" }, r.SeatResult.railing_kind.Distinct());
            Assert.Equal(4, r.SeatResult.railing_lines.Count);
            Assert.Equal(new[] { true, true }, r.SeatResult.cut_fp_invert);
            Assert.Equal(new[] { "CutRecord(tier=0, seg=0..11, row=0..14, GLOBAL)", "CutRecord(tier=1, seg=0..11, row=0..11, GLOBAL)" }, r.LiftApplied);
            // Keep Span off removes that span instead.
            var off = Cut(new(), new() { 0 }, new() { 12 }, false);
            Assert.InRange(off.SeatResult.seat_planes.Count + r.SeatResult.seat_planes.Count, 19450 - 200, 19450);
        }

        [Fact]
        public void CutEndExtendReLaysSeatsAlongTheStraightRun()
        {
            var r0 = Cut(new(), new() { 0 }, new() { 12 });
            var r = Cut(new(), new() { 0 }, new() { 12 }, fromOffsets: new() { 2000 });
            var res = r.SeatResult;
            // Axis 0 (57500, 4000) is cut on its axis and each of the 27 rows runs on down its
            // tread to the offset line 2000 beyond it, with four seats of 500.
            var added = Enumerable.Range(r0.SeatResult.seat_planes.Count, res.seat_planes.Count - r0.SeatResult.seat_planes.Count).ToList();
            Assert.Equal(108, added.Count);
            Assert.All(added, i => Assert.True(Centre(res, i) is var c && c.X > 57500 && c.Y > 2000 && c.Y < 4000));
            Assert.All((List<GraceStrip>)res.metadata["grace_strips"], g => Assert.Equal((0, -1), (Math.Round(g.sx, 6), Math.Round(g.sy, 6))));
            // An opening side carried on by 1000 gets two seats back on each of its 5 rows.
            Assert.Equal(Opening(new(), new() { 3 }, new() { 4 }, new() { 5 }).SeatResult.seat_planes.Count + 40,
                Opening(new(), new() { 3 }, new() { 4 }, new() { 5 }, new() { 1000 }).SeatResult.seat_planes.Count);
            // On a tier whose seats were drawn in Custom Seat (here Seat's own on the +x side) they
            // come back instead: on the straight run, the very seats FOLLOW keeps.
            var c = Bowl.Seated.Value;
            var drawn = c.seats.seat_planes.Where((p, i) => c.seats.seat_tier[i] == 0 && p.Origin.X > 57000 && Math.Abs(p.Origin.Y) < 20000)
                .Select(p => SeatLogic.SeatCurve(p.Origin.X + p.XAxis.X * 250, p.Origin.Y + p.XAxis.Y * 250, p.Origin.Z, p.XAxis.X, p.XAxis.Y, p.YAxis.X, p.YAxis.Y, 250, 500)).ToList();
            var custom = Seat002Logic.RunSeat002(Bowl.Sections.Value, Bowl.Plan.Value.axis, c.stand, new(), new(), new() { drawn }, new(), 500, 500, 28, 4, 1000,
                new(), false, 180, 0, 900, 1400, c.vd).result;
            List<(double, double)> Kept(string mode) => Cut001Logic.RunCut001Multi(custom, new(), new() { 0 }, new() { 12 }, new() { true }, false, true, new(), "AND",
                new() { 2000 }, new(), mode).SeatResult.seat_planes.Select(p => (Math.Round(p.Origin.X), Math.Round(p.Origin.Y))).OrderBy(p => p).ToList();
            var follow = Kept("FOLLOW");
            Assert.Equal(368, follow.Count);
            Assert.Equal(follow, Kept("EXTEND"));
        }

        [Fact]
        public void SpansBothWaysPastAxisZeroShareNoSeat()
        {
            (HashSet<(double, double)> kept, HashSet<(double, double)> removed) Run(int f, int t)
            {
                var r = Cut(new(), new() { f }, new() { t });
                return (new(Enumerable.Range(0, r.SeatResult.seat_planes.Count).Select(i => Centre(r.SeatResult, i)).Select(p => (Math.Round(p.X), Math.Round(p.Y)))),
                    new(r.LiftBoundaries.Select(c => Cut001Logic.RectCenter(c)).Select(p => (Math.Round(p.x), Math.Round(p.y)))));
            }
            var a = Run(6, 30);
            var b = Run(30, 6);
            // No seat is kept by both, not even one laid again beside the vomitory cut at axis 30;
            // both remove only the corner seats on axes 6 and 30.
            Assert.Empty(a.kept.Intersect(b.kept));
            Assert.Equal(Bowl.Seated.Value.seats.seat_planes.Count, a.removed.Union(b.removed).Count());
            Assert.Equal(39, a.removed.Intersect(b.removed).Count());
        }

        [Fact]
        public void ASecondCutCurveRebasesTheExtendStrips()
        {
            LineCurve Line(double x0, double y0, double x1, double y1) => new(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
            List<GraceStrip> Strips(Curve second, bool keep) => (List<GraceStrip>)Cut(new() { Line(0, -150000, 0, 150000), second }, new() { 0 }, new() { 12 },
                fromOffsets: new() { 2000 }, keepSides: new() { false, keep }).SeatResult.metadata["grace_strips"];
            // A curve 37 m off the strips at axis 0 leaves them whole.
            var far = Strips(Line(20000, -150000, 20000, 150000), false);
            Assert.Equal(new[] { 16, 13 }, far.Select(g => g.stations.Count));
            Assert.All(far, g => Assert.Equal(2000, Math.Sqrt(g.tx.Max(x => x * x) + g.ty.Max(y => y * y)), 3));
            // A curve across them drops the ring ends on its removed side and trims the runs it crosses.
            var cross = Strips(Line(-100000, -66200, 100000, 20800), true).Single();
            Assert.Equal(0, cross.tier_index);
            Assert.InRange(cross.stations.Count, 2, 15);
            Assert.Contains(cross.ty, y => y > -2000 && y < -1);
        }

        [Fact]
        public void CutWithACurveRemovesTheSeatsOnItsRemovedSide()
        {
            var sr = Bowl.Seated.Value.seats;
            // Looking along +Y, Keep Side true keeps the left (x < 0).
            int right = Enumerable.Range(0, sr.seat_planes.Count).Count(i => Centre(sr, i).X > 0);
            var r = Cut(new() { new LineCurve(new Point3d(0, -150000, 0), new Point3d(0, 150000, 0)) }, new(), new());
            Assert.Equal(9725, right);
            Assert.Equal(right, r.LiftBoundaries.Count);
            var res = r.SeatResult;
            Assert.DoesNotContain(Enumerable.Range(0, res.seat_planes.Count), i => Centre(res, i).X > 1);
            // The seats laid where four cut vomitories were: the kept count is the rest plus these.
            Assert.Equal(sr.seat_planes.Count - right + 166, res.seat_planes.Count);
            Assert.Equal(new[] { "CURVE_EDGE", "CURVE_EDGE" }, res.railing_kind);
            Assert.Equal(new[] { 0, 1 }, res.railing_tier);
        }

        [Fact]
        public void CutCurveOffTheBowlAndAxesOutOfRangeAreIgnored()
        {
            var r = Cut(new() { new LineCurve(new Point3d(200000, 0, 0), new Point3d(200000, 1000, 0)) }, new() { 0 }, new() { 60 });
            Assert.Equal((19450, 0), (r.SeatResult.seat_planes.Count, r.LiftBoundaries.Count));
            Assert.Contains(r.BoundaryWarnings, w => w.StartsWith("Cut Curve does not cross any tread ring"));
            Assert.Contains("span[0] axis index out of range 0..51 (from=0 to=60) — skipped.", r.BoundaryWarnings);
        }

        [Fact]
        public void OpeningUnderACurveAcrossTwoTiersRemovesWhatItCovers()
        {
            var sr = Bowl.Seated.Value.seats;
            var inside = Enumerable.Range(0, sr.seat_planes.Count).Where(i => Centre(sr, i) is var c && c.X > 65010 && c.X < 77990 && Math.Abs(c.Y) < 2900).ToList();
            var r = Opening(new() { Rect(65010, -2900, 77990, 2900) }, new(), new(), new());
            Assert.Equal(inside.Count, r.RemovedRects.Count);
            Assert.Equal((143, "0,1"), (inside.Count, string.Join(",", inside.Select(i => sr.seat_tier[i]).Distinct().OrderBy(t => t))));
            Assert.Equal(sr.seat_planes.Count - inside.Count, r.SeatResult.seat_planes.Count);
            Assert.Equal(new[] { "OPENING_EDGE", "OPENING_EDGE" }, r.SeatResult.railing_kind);
            Assert.Equal(new[] { 0, 1 }, r.SeatResult.railing_tier);
            Assert.Equal(new[] { "OPENING", "OPENING" }, r.SeatResult.cut_fp_kind);
            Assert.Equal(new[] { -1, -1 }, r.SeatResult.cut_fp_row_to);
            // Its records name the rows whose tread rings it splits.
            Assert.Equal(new[] { "CutRecord(tier=0, seg=-1..-1, row=9..14, OPENING)", "CutRecord(tier=1, seg=-1..-1, row=0..7, OPENING)" }, r.Records);
            // Every tread ring the footprint crosses is split around it.
            var t0 = r.SeatResult.stand2d.tiers[0];
            var crossed = Enumerable.Range(0, t0.seat_curves.Count).Where(k => t0.seat_curves[k].GetBoundingBox(false).Max.X is var x && x > 65010 && x < 77990);
            Assert.Equal(crossed, Enumerable.Range(0, t0.seat_curves.Count).Where(k => t0.seat_curve_pieces[k].Count == 1 && !t0.seat_curve_pieces[k][0].IsClosed));
            Assert.Equal(7, crossed.Count());
        }

        [Fact]
        public void AxisOpeningRemovesTheFirstRowsBetweenItsAxes()
        {
            var r = Opening(new(), new() { 4 }, new() { 3 }, new() { 5 });
            var sr = Bowl.Seated.Value.seats;
            Assert.Equal(150, r.RemovedRects.Count);
            Assert.Equal(sr.seat_planes.Count - 150, r.SeatResult.seat_planes.Count);
            // Rows 5 and up keep all their seats.
            Assert.Equal(Enumerable.Range(0, sr.seat_planes.Count).Count(i => sr.seat_row[i] >= 5), r.SeatResult.seat_row.Count(x => x >= 5));
            Assert.Equal(new[] { "CutRecord(tier=0, seg=2..3, row=0..4, OPENING)", "CutRecord(tier=1, seg=2..3, row=0..4, OPENING)" }, r.Records);
            // Two side lines and the back edge per tier, the footprints reaching row 4.
            Assert.Equal(6, r.RailingLines.Count);
            Assert.Equal(new[] { 4, 4 }, r.SeatResult.cut_fp_row_to);
        }

        [Fact]
        public void OpeningRecordsTheRowsAndSegmentsItRemoves()
        {
            var sr = Bowl.Seated.Value.seats;
            // Rows 0 (the default) opens every tread; From 0 To 40 opens axis 0 round to axis 40,
            // never past axis 0.
            var r = Opening(new(), new() { 0 }, new() { 40 }, new() { 0 });
            Assert.Equal(new[] { "CutRecord(tier=0, seg=0..39, row=0..14, OPENING)", "CutRecord(tier=1, seg=0..39, row=0..11, OPENING)" }, r.Records);
            var kept = new HashSet<(double, double, double)>(r.SeatResult.seat_planes.Select(p => (p.Origin.X, p.Origin.Y, p.Origin.Z)));
            var gone = Enumerable.Range(0, sr.seat_planes.Count).Where(i => !kept.Contains((sr.seat_planes[i].Origin.X, sr.seat_planes[i].Origin.Y, sr.seat_planes[i].Origin.Z))).ToList();
            Assert.Equal(r.RemovedRects.Count, gone.Count);
            Assert.Equal(new[] { (0, 0, 14), (1, 0, 11) }, gone.GroupBy(i => sr.seat_tier[i]).OrderBy(g => g.Key).Select(g => (g.Key, g.Min(i => sr.seat_row[i]), g.Max(i => sr.seat_row[i]))));
            // The seats between axes 41 and 0 stay: the bottom side right of axis 41, the right side below axis 0.
            Assert.DoesNotContain(gone, i => Centre(sr, i) is var c && (c.X > 12100 && c.Y < -39000 || c.X > 57500 && c.Y < 4000));
        }

        [Fact]
        public void OpeningChecksItsInputs()
        {
            var open = new PolylineCurve(new[] { new Point3d(65000, 0, 0), new Point3d(78000, 0, 0) });
            var r = Opening(new() { open, Rect(200000, 0, 201000, 1000) }, new() { 3 }, new() { 99 }, new() { 5 });
            Assert.Empty(r.RemovedRects);
            Assert.Equal(new[] { "opening[0] axis index out of range 0..51 (from=3 to=99) — skipped.", "Cut Curve 0 is not a closed curve - ignored.",
                "Cut Curve 1 does not cover any tread of an enabled tier - it may be off the bowl. The curve was ignored; nothing was removed by it." }, r.Warnings);
            Assert.Equal("Seat Result missing — no output.", Cut002Logic.RunCut002Multi(null, new(), new(), new(), new(), new(), new(), new(), "BOTH", 0, new(), "EXTEND").Warnings.Single());
        }

        [Fact]
        public void SplitByFootprintCutsSegmentsCrossingBetweenVertices()
        {
            var ring = new List<Point3d> { new(0, 0, 0), new(10000, 0, 0), new(10000, 5000, 0), new(0, 5000, 0), new(0, 0, 0) };
            bool In(double x, double y) => x > 4000 && x < 6000 && y < 1000;
            var outside = Cut002Logic.SplitByFootprint(new() { ring }, In, false);
            // The closed ring opens at the footprint: one run from x 6000 round to x 4000.
            Assert.Equal(new Point3d(6000, 0, 0), outside.Single()[0], new PointTol());
            Assert.Equal(new Point3d(4000, 0, 0), outside.Single()[outside.Single().Count - 1], new PointTol());
            var inside = Cut002Logic.SplitByFootprint(new() { ring }, In, true).Single();
            Assert.Equal(2000, inside[0].DistanceTo(inside[inside.Count - 1]), 3);
            var far = new List<Point3d> { new(0, 2000, 0), new(10000, 2000, 0) };
            Assert.Same(far, Cut002Logic.SplitByFootprint(new() { far }, In, false).Single());
        }

        [Fact]
        public void RemovedRowsAreDroppedAtTheEndsAndRestoredInTheMiddle()
        {
            var zs = new List<double> { 0, 1, 2, 3, 4 };
            var rings = RemovedRings.Trim(new List<string> { null, "a", null, "c", null, null }, zs, true, out int front, out int back, out var mid, i => "r" + i);
            Assert.Equal(new[] { "a", "r2", "c" }, rings);
            Assert.Equal((1, 2, 2), (front, back, mid.Single()));
            Assert.Equal(new double[] { 1, 2 }, zs);
        }

        private sealed class PointTol : IEqualityComparer<Point3d>
        {
            public bool Equals(Point3d a, Point3d b) => a.DistanceTo(b) < 0.01;
            public int GetHashCode(Point3d p) => 0;
        }
    }
}
