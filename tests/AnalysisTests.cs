using System.Drawing;
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Sightline analysis behind the gate, on a hand-worked section: treads 800 deep, risers 400, the
    // eye 150 behind the nosing and 1200 above the tread, the focal point at (0,-34000,0), in mm.
    // C = D(N + R)/(D + T) - R, D and R the eye's distance and height from the focal point, N the
    // riser up to the row behind and T that row's tread; the seat and tread maps measure the same
    // over the bowl up to Stand 3D Plus.
    public class AnalysisTests
    {
        private static double C(double d, double r) => d * (400 + r) / (d + 800) - r;

        private static List<StandSection> Treads(int n)
        {
            var field = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0, false, "HALF_S", null, "VERTICAL");
            var start = new StartlineLogic().RunStartline001(field.info, null, 5000, 5000, "NONE", 2000);
            var baseLine = Axis002Logic.RunAxis002(start.log, start.curve, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000).pc;
            var treads = Enumerable.Range(0, n).Select(i => (Curve)new PolylineCurve(new[]
                { new Point3d(0, -39000 - 800 * i, 400 * i), new Point3d(0, -39800 - 800 * i, 400 * i) })).ToList();
            return new Section002Logic().RunSection002(treads, field.info, new Point3d(0, -34000, 0), baseLine, 150, 1200, null, 0).Tiers;
        }

        [Fact]
        public void SectionAnalysisGivesEachRowItsCValueOverTheRowInFront()
        {
            var r = Analysis001Logic.RunAnalysis001(Treads(3), 190, "STANDARD", true, 100, 50, null);
            var rep = r.analysisReportList.Single();
            // Eyes at 5650 and 6450 from the focal point, 1200 and 1600 above it.
            Assert.Equal(C(5650, 1200), rep.row_cvalues[0].Value, 6);
            Assert.Equal(C(6450, 1600), rep.row_cvalues[1].Value, 6);
            Assert.Null(rep.row_cvalues[2]);
            Assert.Equal(new[] { "OK", "POOR", "N/A" }, rep.row_statuses);
            Assert.Equal(0.5, rep.pass_rate);
            Assert.Equal(C(6450, 1600), r.poorDimList.Single().NumericValue, 6);
            Assert.Equal(C(5650, 1200), r.okDimList.Single().NumericValue, 6);
            Assert.Equal(2, r.riserDimList.Count);
            Assert.Contains("1/2 pass (50.0%)", Analysis001Logic.BuildReport(r.analysisReportList, 190)[0]);
        }

        [Fact]
        public void SectionAnalysisReportsWhatItCannotMeasure()
        {
            Assert.Contains(Analysis001Logic.RunAnalysis001(new List<StandSection>(), null, "STANDARD", true, 100, 50, null).warningList,
                w => w.level == "ERROR" && w.code == "A001");
            // A focal curve that never meets the section plane: every row is N/A.
            var s = Treads(3);
            s[0].focal_curve = new FocalCurve { curve = new PolylineCurve(new[] { new Point3d(50000, 0, 0), new Point3d(60000, 0, 0),
                new Point3d(60000, 10000, 0), new Point3d(60000, 10000, 5000) }) };
            var r = Analysis001Logic.RunAnalysis001(s, null, "STANDARD", true, 100, 50, null);
            Assert.Contains(r.warningList, w => w.code == "A005");
            Assert.All(r.analysisReportList[0].row_cvalues, c => Assert.Null(c));
        }

        // Axis sections of the hand-worked rows as C-value Tread hands them on: each row's C over the
        // eye of the row in front, the focal point at the origin of the flat section.
        private static CmapSectionData Csd(int sections)
        {
            var csd = new CmapSectionData { axis_count = sections, tier_count = 1, bbox_max = new BoundingBox(Point3d.Origin, new Point3d(8050, 2000, 0)) };
            for (int s = 0; s < sections; s++)
            {
                var sec = new CmapSection { axis_from = s, axis_to = s + 1, label = "AXIS " + (s + 1), focal_pt = Point3d.Origin };
                for (int r = 0; r < 3; r++)
                {
                    var eye = new Point3d(5650 + 800 * r, 1200 + 400 * r, 0);
                    sec.rows.Add(new CmapSectionRow { tier = 0, row = r, eye = eye, nosing = eye - new Vector3d(150, 1200, 0), tread_depth = 800,
                        riser = 400, status = r == 0 ? "FRONT" : "OK", c = r == 0 ? double.NaN : C(4850 + 800 * r, 800 + 400 * r),
                        sightline = new LineCurve(eye, Point3d.Origin) });
                }
                csd.sections.Add(sec);
            }
            return csd;
        }

        [Fact]
        public void SectionCheckDrawsOneSheetPerAxisWithEachCOnTheEyeInFront()
        {
            var r = Analysis006Logic.RunAnalysis006(Csd(2), Point3d.Origin, "A3", 6, 100, 10, 10, 50, 100, "C_ONLY", null, null, out _);
            // 8050 x 2000 on the 400 x 277 inside an A3 margin needs 1:100; the second sheet sits a sheet and a gap over.
            Assert.Equal(2, r.sheets.Count);
            Assert.Equal(new Point3d(43000, 0, 0), r.sheets[1].GetBoundingBox(true).Min);
            Assert.Equal(new[] { "AXIS 1", "AXIS 2" }, r.labelText);
            // Centred on the sheet: x 1000 + (40000 - 8050)/2, y 1000 + (27700 - 2000)/2.
            var dims = r.labels.OfType<LinearDimension>().ToList();
            Assert.Equal(4, dims.Count);
            Assert.Equal(C(5650, 1200), dims[0].NumericValue, 6);
            Assert.Equal(new Point3d(5650 + 16975, 1200 + 13850, 0), dims[0].Plane.Origin);
            Assert.Equal(C(6450, 1600), dims[1].NumericValue, 6);
            Assert.Equal(new Point3d(6450 + 16975 + 43000, 1600 + 13850, 0), dims[3].Plane.Origin);
            Assert.Contains(r.labels.OfType<TextEntity>(), t => t.PlainText == $"min C {C(6450, 1600):0.0}    tiers 1");
            Assert.Equal(6, r.sight.Count);
        }

        [Fact]
        public void SectionCheckFiltersAxesAtOneScaleAndRefusesWhatItCannotLayOut()
        {
            var one = Analysis006Logic.RunAnalysis006(Csd(2), Point3d.Origin, "A3", 6, 100, 10, 10, 50, 100, "NONE", null, new List<int> { 1 }, out _);
            Assert.Equal(new[] { "AXIS 2" }, one.labelText);
            Assert.Empty(one.labels.OfType<LinearDimension>());
            Assert.Contains("AXIS 2    1:100", one.labels.OfType<TextEntity>().Select(t => t.PlainText));
            Assert.Contains(Analysis006Logic.RunAnalysis006(Csd(2), Point3d.Origin, "A3", 6, 100, 10, 10, 50, 100, "C_ONLY", null, new List<int> { 7 }, out _).warnings,
                w => w.code == "M404");
            Assert.Contains(Analysis006Logic.RunAnalysis006(null, Point3d.Origin, "A3", 6, 100, 10, 10, 50, 100, "C_ONLY", null, null, out _).warnings,
                w => w.level == "ERROR" && w.code == "M401");
            Assert.Contains(Analysis006Logic.RunAnalysis006(Csd(1), Point3d.Origin, "A3", 6, 100, 200, 10, 50, 100, "C_ONLY", null, null, out _).warnings,
                w => w.level == "ERROR" && w.code == "M405");
        }

        // Four seats of tier 1 as C-value Seat hands them on (no seat layout), 500 square, 600 apart.
        private static CmapPlanData Cmd(LegendScheme legend = null)
        {
            var cmd = new CmapPlanData { producer = "ANALYSIS-004", map_kind = "SEAT", tier_count = 1, min_c = 90, optimal_c = 120 };
            var c = new[] { 120.0, 100, 80, -20 };
            var st = new[] { "OK", "OK", "POOR", "BLOCKED" };
            for (int i = 0; i < 4; i++)
                cmd.items.Add(new CmapPlanItem { tier = 0, kind = "SEAT", row = 0, c = c[i], status = st[i], outer = new PolylineCurve(new[] {
                    new Point3d(600 * i, 0, 0), new Point3d(600 * i + 500, 0, 0), new Point3d(600 * i + 500, 500, 0), new Point3d(600 * i, 500, 0), new Point3d(600 * i, 0, 0) }) });
            if (legend != null) cmd.metadata["legend"] = legend;
            return cmd;
        }

        private static Color Fill(Hatch h) => h.Gradient.GetColorStops()[0].Color;

        [Fact]
        public void CValueMapLaysEachTierOnASheetWithItsFiguresAndColours()
        {
            var r = Analysis007Logic.RunAnalysis007(new List<CmapPlanData> { Cmd() }, Point3d.Origin, "A3", 4, 100, 10, 10, null, 0, out _);
            Assert.Single(r.Item1);
            Assert.Equal(new[] { "TIER 1" }, r.sheets);
            // The 2300 x 500 map sits at the centre of the 42000 x 29700 sheet at 1:100.
            Assert.Equal(new Point3d(21000 - 1150, 14850 - 250, 0), r.Item3[0].GetBoundingBox(true).Min);
            var titles = r.labels.OfType<TextEntity>().Select(t => t.PlainText).ToList();
            Assert.Contains("TIER 1 - SEAT C-VALUE MAP", titles);
            Assert.Contains("min C -20.0 | avg C 70.0 | OK 2/4 (50.0%) | items 4 | 1:100", titles);
            // Green to the optimum, orange below the minimum, the blocked colour below zero.
            Assert.Equal(new[] { CmapConstants.SeatGreen, CmapConstants.SeatGreen, CmapConstants.SeatOrange, CmapConstants.SeatBlocked }.Select(x => x.ToArgb()),
                r.Item2.Select(h => Fill(h).ToArgb()));
            Assert.Contains(r.Item8.warnings, w => w.code == "M304");
            // A legend's bands colour the measured seats instead.
            var legend = new LegendScheme { edges = new List<double> { 90 }, colors = new List<Color> { Color.Red, Color.Blue }, specials = LegendScheme.DefaultSpecials() };
            var withLegend = Analysis007Logic.RunAnalysis007(new List<CmapPlanData> { Cmd(legend) }, Point3d.Origin, "A3", 4, 100, 10, 10, null, 0, out _);
            Assert.Equal(new[] { Color.Blue, Color.Blue, Color.Red, CmapConstants.SeatBlocked }.Select(x => x.ToArgb()), withLegend.Item2.Take(4).Select(h => Fill(h).ToArgb()));
        }

        [Fact]
        public void CValueMapRefusesMissingMapsAndNoRoom()
        {
            string Err(List<CmapPlanData> maps, double margin) =>
                Analysis007Logic.RunAnalysis007(maps, Point3d.Origin, "A3", 4, 100, margin, 10, null, 0, out _).Item8.warnings.Single(w => w.level == "ERROR").code;
            Assert.Equal("M301", Err(null, 10));
            Assert.Equal("M311", Err(new List<CmapPlanData> { null }, 10));
            Assert.Equal("M312", Err(new List<CmapPlanData> { Cmd() }, 200));
        }

        // The bowl up to Stand 3D Plus: one tier of 10 rows (1200 then 800 treads) round Field's
        // start line, Seat at its defaults, Stand 3D, Stand 3D Plus; Field's focal curve.
        private static readonly Lazy<(BuildResult brd, Curve focal, StandSection sec)> Built = new(() =>
        {
            var secs = Bowl.Section(new() { 1200 }, new() { 800 }, new() { 10 }, new(), new());
            var run = Bowl.Seat(secs, new());
            var sr = CutGraceLogic.ApplyOpenEndOffset(run.seats, 0, false, run.debug, run.seatDebug).Item1;
            var body = StandLogic.RunStand001(secs, Bowl.Plan.Value.axis, true, new(), false).result;
            return (Build001Logic.RunBuild001(sr, new(), body, 0).result, Bowl.Plan.Value.focal, secs[0]);
        });

        // C over the eye in front from an eye E and its focal point F: D and R from E to F, N the
        // riser up to E's row, T its tread.
        private static double Hand(Point3d e, Point3d f, double n, double t)
        {
            double d = new Vector3d(f.X - e.X, f.Y - e.Y, 0).Length, r = e.Z - f.Z;
            return n - t * r / d;
        }

        [Fact]
        public void CValueSeatGivesEachSeatItsCOverTheSeatInFront()
        {
            var (brd, focal, sec) = Built.Value;
            var r = Analysis004Logic.RunAnalysis004(brd, null, 95, 120, "THROUGH_CORNER", new(), false, focal, 0, null, true);
            // Seats facing the straight south touchline, away from its ends.
            var mid = Enumerable.Range(0, r.cmd.items.Count).Where(k => r.cmd.items[k].row >= 1 && r.cmd.items[k].obstacle == "SEAT"
                && Math.Abs(r.seatEyes[k].X) < 20000 && r.seatEyes[k].Y < -40000).ToList();
            Assert.True(mid.Count > 100);
            foreach (int k in mid)
            {
                int row = r.cmd.items[k].row;
                Assert.Equal(Hand(r.seatEyes[k], r.seatFocal[k], sec.rows[row - 1].riser_height.Value, sec.rows[row].tread_depth.Value), r.cList[k], 6);
            }
            // Seats below the minimum of 95 are POOR, and the colour follows the status.
            var measured = Enumerable.Range(0, r.cList.Count).Where(k => !double.IsNaN(r.cList[k])).ToList();
            Assert.Equal(measured.Count(k => r.cList[k] >= 0 && r.cList[k] < 95), r.statusList.Count(st => st == "POOR"));
            Assert.Contains("POOR", r.statusList);
            Assert.All(mid.Where(k => r.statusList[k] == "POOR"), k => Assert.Equal(CmapConstants.SeatOrange.ToArgb(), Fill(r.hatch[k]).ToArgb()));
        }

        [Fact]
        public void CValueTreadGivesEachBandItsRowsCAndASectionPerAxis()
        {
            var (brd, focal, sec) = Built.Value;
            var r = Analysis005Logic.RunAnalysis005(brd, null, true, null, 120, new(), 1, focal, 0, null, "THROUGH_CORNER");
            var items = r.Item5.items;
            var mid = Enumerable.Range(0, items.Count).Where(k => items[k].row >= 1 && !double.IsNaN(items[k].c)
                && Math.Abs(r.Item10[k].X) < 20000 && r.Item10[k].Y < -40000).ToList();
            Assert.True(mid.Count > 10);
            foreach (int k in mid)
                Assert.Equal(Hand(r.Item10[k], r.Item11[k], sec.rows[items[k].row - 1].riser_height.Value, sec.rows[items[k].row].tread_depth.Value), items[k].c, 6);
            // One check section per axis gap, carrying the same C row by row.
            Assert.Equal(52, r.Item4.sections.Count);
            Assert.All(r.Item4.sections, x => Assert.Equal(sec.rows.Count, x.rows.Count));
        }

        [Fact]
        public void CValueSeatAndTreadReportWhatTheyCannotMeasure()
        {
            var (brd, focal, _) = Built.Value;
            Assert.Contains(Analysis004Logic.RunAnalysis004(null, null, null, 120, "THROUGH_CORNER", new(), false, focal, 0).viz.warnings,
                w => w.level == "ERROR" && w.code == "M101");
            Assert.Contains(Analysis004Logic.RunAnalysis004(brd, null, null, 120, "THROUGH_CORNER", new() { false }, false, focal, 0).viz.warnings,
                w => w.level == "ERROR" && w.code == "M107");
            Assert.Contains(Analysis005Logic.RunAnalysis005(null, null, true, null, 120, new(), 1, focal, 0).Item16, w => w.level == "ERROR" && w.code == "M201");
            // Without Field's focal curve every band aims at the section's one focal point, and no legend
            // means the four built-in steps.
            var bare = Analysis005Logic.RunAnalysis005(brd, null, true, null, 120, new(), 1, null, 0).Item16;
            Assert.Contains(bare, w => w.code == "M250");
            Assert.Contains(bare, w => w.code == "M208");
        }
    }
}
