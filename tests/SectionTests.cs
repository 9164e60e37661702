/*
 * Exercises the four tier-section builders on one shared site (a SOCCER field, a start line built
 * from it, and an axis along that line) in millimetres. Auto Section risers are checked against
 * the C-value formula and against what Section analysis measures on the built rows. Drawn tread
 * lines and sheet books are turned into rows. Section Plus is checked to pull rows back and
 * measure C over a front barrier. Small helpers build the tread polylines, sheet pages and books
 * these runs take, and compare points within a tolerance.
 */
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Tier sections behind the gate: Auto Section, Section, Table Section and Section Plus, over
    // Field (SOCCER) -> Startline Rect -> Axis with the components' defaults, in millimetres.
    public class SectionTests
    {
        /// <summary>
        /// Built once by the static initializer and shared by every test, so all runs read the same
        /// field and base line.
        /// </summary>
        private static readonly (FieldInfo Field, Curve BaseLine) Site = MakeSite();

        /// <summary>
        /// Chains three runs: the field info feeds the start line, whose log and curve feed the
        /// axis, whose pc output becomes the base line.
        /// </summary>
        private static (FieldInfo, Curve) MakeSite()
        {
            var field = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0, false, "HALF_S", null, "VERTICAL");
            var start = new StartlineLogic().RunStartline001(field.info, null, 5000, 5000, "NONE", 2000);
            return (field.info, Axis002Logic.RunAxis002(start.log, start.curve, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000).pc);
        }

        /// <summary>
        /// Shorthand for the per-tier double lists the section runs take; L() gives an empty list.
        /// </summary>
        private static List<double> L(params double[] v) => v.ToList();

        /// <summary>
        /// Built points carry float noise, so they are compared within 1e-6 mm, and both points are
        /// printed on failure.
        /// </summary>
        private static void Near(Point3d want, Point3d got) => Assert.True(want.DistanceTo(got) < 1e-6, $"{want} != {got}");

        /// <summary>
        /// Runs Auto Section on one tier with single-value lists 1200 and 800, the given row
        /// counts, minimum C, maximum riser and focal point; the last argument, 10, matches the
        /// grid step the first test steps down by.
        /// </summary>
        private static (List<StandSection> stands, List<AutoTierResult> results, List<Warning> warnings) Auto(
            List<int> rows, double minC, double maxRise = 540, Point3d? focal = null, FieldInfo field = null)
        {
            var r = Section001Logic.RunSection001(field ?? Site.Field, focal, Site.BaseLine, L(1200), L(800), rows,
                L(), L(), L(minC), 150, maxRise, 150, 1200, null, null, 150, false, 10);
            return (r.stands, r.results, r.warnings);
        }

        // Each row's C-value as Section analysis measures it on the built section.
        private static List<double?> MeasuredC(List<StandSection> s) =>
            Analysis001Logic.RunAnalysis001(s, null, "STANDARD", false, 100, 50, null).analysisReportList[0].row_cvalues;

        private static List<Curve> Treads(int n, double riser) => Enumerable.Range(0, n).Select(i => (Curve)new PolylineCurve(new[]
            { new Point3d(0, -39000 - 800 * i, riser * i), new Point3d(0, -39800 - 800 * i, riser * i) })).ToList();

        /// <summary>
        /// Each row maps a header to the value at its position; Zip stops at the shorter array, so
        /// surplus values are dropped and short rows leave keys absent.
        /// </summary>
        private static SheetPage Page(string[] headers, params string[][] rows) => new SheetPage
        {
            headers = headers.ToList(),
            rows = rows.Select(r => headers.Zip(r, (h, v) => (h, v)).ToDictionary(x => x.h, x => x.v)).ToList(),
        };

        /// <summary>
        /// Holds n identical section rows (800, 400, LOW), an optional LOW tier row whose barrier
        /// slot is solidHeight, and the settings page filled from the template's defaults.
        /// </summary>
        private static SheetBook Book(int rows, string solidHeight, bool tierPage = true)
        {
            var book = new SheetBook();
            book.pages["10_INPUT_SECTION"] = Page(new[] { "tread_depth", "riser_height", "tier_label" },
                Enumerable.Repeat(new[] { "800", "400", "LOW" }, rows).ToArray());
            // Leaving the tier page out is what the missing-tier-row test relies on.
            if (tierPage)
                book.pages["12_INPUT_TIER"] = Page(SheetTemplate.TierColumns, new[] { "0", "LOW", "START_LINE", "0", "0", solidHeight, "", "", "" });
            book.pages["11_INPUT_SETTINGS"] = Page(new[] { "key", "value", "unit" },
                SheetTemplate.Settings.Select(k => new[] { k.Key, k.Value, k.Unit }).ToArray());
            return book;
        }

        [Fact]
        public void AutoSectionGivesEachRowTheLowestGridRiserHoldingTheMinimumC()
        {
            // Twenty rows have 19 risers, one between each pair of neighbouring rows; the first
            // comes out at 270.
            var at90 = Auto(new List<int> { 20 }, 90);
            var t = at90.results.Single();
            Assert.Equal(19, t.risers.Count);
            Assert.Equal(270, t.risers[0]);
            Assert.All(t.c_values, c => Assert.True(c >= 90));
            // One grid step lower would fall short: C = d(N + h)/(d + 800) - h for an eye d in front
            // of the focal point (0,-34000,0) and h above it.
            for (int i = 0; i < 19; i++)
            {
                // d is the eye's distance in front of the focal point at y -34000 and h its
                // height, so dropping riser i by the grid step of 10 must bring C under 90.
                var eye = at90.stands[0].rows[i].eye_point;
                double d = -34000 - eye.Y, h = eye.Z;
                Assert.True(d * (t.risers[i] - 10 + h) / (d + 800) - h < 90);
            }
            // The section that comes out holds those C-values row by row.
            var measured = MeasuredC(at90.stands);
            // The auto result must agree with the independent measurement to 3 decimals.
            for (int i = 0; i < 19; i++) Assert.Equal(t.c_values[i], measured[i].Value, 3);
            Near(new Point3d(0, -40050, 1200), at90.stands[0].rows[0].eye_point);
            // A stricter minimum C of 120 must raise every riser, not just hold them level.
            var at120 = Auto(new List<int> { 20 }, 120).results.Single();
            Assert.All(at120.c_values, c => Assert.True(c >= 120));
            Assert.All(at120.risers.Zip(t.risers, (a, b) => a - b), d => Assert.True(d > 0));
        }

        [Fact]
        public void AutoSectionReportsWhatItCannotBuildOrHold()
        {
            // A single row gives no riser to choose; the run reports S105 and S112.
            var one = Auto(new List<int> { 1 }, 90).warnings;
            Assert.Contains(one, w => w.code == "S105");
            Assert.Contains(one, w => w.code == "S112");
            // With no row counts and empty per-tier lists nothing can be built, which is reported
            // as S101.
            Assert.Contains(Section001Logic.RunSection001(Site.Field, null, Site.BaseLine, L(), L(), new List<int>(),
                L(), L(), L(), 150, 540, 150, 1200, null, null, 150).warnings, w => w.code == "S101");
            // A FieldInfo with nothing set gives S102.
            Assert.Contains(Auto(new List<int> { 20 }, 90, field: new FieldInfo()).warnings, w => w.code == "S102");
            // Capped at 300, the back rows can't hold 90: counted short, and the C they got is kept.
            var capped = Auto(new List<int> { 20 }, 90, maxRise: 300);
            var t = capped.results.Single();
            Assert.True(t.below_min_c > 0);
            // below_min_c counts exactly the rows whose kept C is under 90.
            Assert.Equal(t.below_min_c, t.c_values.Count(c => c < 90));
            Assert.Contains(capped.warnings, w => w.code == "S109");
        }

        [Fact]
        public void SectionBuildsRowsFromDrawnTreadLines()
        {
            var r = new Section002Logic().RunSection002(Treads(2, 400), Site.Field, null, Site.BaseLine, 150, 1200, null, 0);
            var rows = r.Tiers.Single().rows;
            // The front row's riser is the 400 step up to the next tread; the last row has no row
            // behind it, so its riser is null.
            Assert.Equal(new double?[] { 400, null }, rows.Select(x => x.riser_height));
            Assert.Equal(new double?[] { 800, 800 }, rows.Select(x => x.tread_depth));
            Near(new Point3d(0, -39650, 1200), rows[0].eye_point);
            Near(new Point3d(0, -40450, 1600), rows[1].eye_point);
            Assert.Equal(150, r.Tiers[0].slab_thickness);
            // Worked: the back eye is 6450 from the focal point at height 1600, so the sightline
            // passes 1600 * 5650 / 6450 ≈ 1401.6 over the front eye 5650 out, which is 201.6 above
            // its 1200.
            Assert.Equal(1600 * 5650 / 6450.0 - 1200, MeasuredC(r.Tiers)[0].Value, 3);
        }

        [Fact]
        public void SectionRefusesNoTreadsAndALoneTread()
        {
            var logic = new Section002Logic();
            // No curves gives no tiers and S201.
            var none = logic.RunSection002(new List<Curve>(), Site.Field, null, Site.BaseLine, 150, 1200, null, 150);
            Assert.Empty(none.Tiers);
            Assert.Contains(none.Warnings, w => w.code == "S201");
            // One tread gives no riser to measure, so no tier is built and S220 is reported.
            var one = logic.RunSection002(Treads(1, 400), Site.Field, null, Site.BaseLine, 150, 1200, null, 150);
            Assert.Empty(one.Tiers);
            Assert.Contains(one.Warnings, w => w.code == "S220");
        }

        [Fact]
        public void TableSectionBuildsTheTierFromTheBook()
        {
            var r = Section003Logic.RunSection003(Book(20, ""), Site.Field, null, Site.BaseLine, 0);
            var s = r.Item1.Single();
            Assert.Equal("LOW", s.metadata["tier_id"]);
            Assert.Equal(20, s.rows.Count);
            // Twenty rows have 19 risers, all at the book's 400. The last eye works out as y
            // -39650 - 19 * 800 = -54850 and z 19 * 400 + 1200 = 8800.
            Assert.All(s.rows.Take(19), x => Assert.Equal(400, x.riser_height.Value, 6));
            Near(new Point3d(0, -54850, 8800), s.rows[19].eye_point);
            // The minimum C of 90 comes from the settings page defaults.
            Assert.Equal(90, s.min_c_value);
            Assert.Empty(r.Item2);
            // A barrier height on the tier row runs the Section Plus stage.
            var plus = Section003Logic.RunSection003(Book(20, "1100"), Site.Field, null, Site.BaseLine, 0);
            Assert.Single(plus.Item2);
            // The front eye is pulled back 150 to 5800 from the focal point, and the barrier top
            // is 5000 out: 1200 * 5000 / 5800 - 1100 ≈ -65.5.
            Assert.Equal(1200 * 5000 / 5800.0 - 1100, plus.Item1[0].rows[0].c_value_with_barrier.Value, 3);
        }

        [Fact]
        public void TableSectionNeedsRowsAndFillsAMissingTierRow()
        {
            var empty = new SheetBook();
            // A book with no pages gives no sections and TR008 among the Item8 warnings.
            var r = Section003Logic.RunSection003(empty, Site.Field, null, Site.BaseLine, 0);
            Assert.Empty(r.Item1);
            Assert.Contains(r.Item8.Item2, w => w.code == "TR008");
            var noTier = Section003Logic.RunSection003(Book(5, "", tierPage: false), Site.Field, null, Site.BaseLine, 0);
            // Without a tier page, S306 is reported but the tier is still built from the section
            // rows, with the same front eye as Section.
            Assert.Contains(noTier.Item8.Item2, w => w.code == "S306");
            Near(new Point3d(0, -39650, 1200), noTier.Item1.Single().rows[0].eye_point);
        }

        [Fact]
        public void SectionPlusPullsTheTreadsBackAndMeasuresCOverTheBarrier()
        {
            var auto = Auto(new List<int> { 20 }, 90);
            var r = HandrailLogic.RunHandrail001(auto.stands, L(600), L(), L(), null, new List<bool>(), false, 1150, -1);
            var rows = r.Item1.Single().rows;
            // The front eye moves 150 back, from y -40050 to -40200, and every later row moves by
            // the same 150.
            Near(new Point3d(0, -40200, 1200), rows[0].eye_point);
            Near(auto.stands[0].rows[19].eye_point + new Vector3d(0, -150, 0), rows[19].eye_point);
            Assert.Equal(600, rows[0].front_barrier_height.Value, 6);
            // The sightline from the pulled-back front eye passes the barrier top 5000 from the focal point.
            Assert.Equal(1200 * 5000 / 6200.0 - 600, rows[0].c_value_with_barrier.Value, 3);
            Assert.Equal(1500, r.Item4.Single().GetLength(), 6);
            // The sections wired in are left as they were.
            Near(new Point3d(0, -40050, 1200), auto.stands[0].rows[0].eye_point);
        }

        [Fact]
        public void SectionPlusChecksItsListsAndTheWheelchairRow()
        {
            // No sections gives H001.
            Assert.Contains(HandrailLogic.RunHandrail001(new List<StandSection>(), L(600), L(), L(), null, null, false, 1150, -1).Item8,
                w => w.code == "H001");
            var two = Auto(new List<int> { 20 }, 90).stands.Concat(Auto(new List<int> { 20 }, 90).stands).ToList();
            // Three barrier heights for two tiers gives H002.
            Assert.Contains(HandrailLogic.RunHandrail001(two, L(600, 700, 800), L(), L(), null, null, false, 1150, -1).Item8,
                w => w.code == "H002");
            // The top row of a wheelchair tier looks from 1150 above its nosing, then is pulled back.
            var wc = HandrailLogic.RunHandrail001(Auto(new List<int> { 20 }, 90).stands, L(600), L(), L(), null,
                new List<bool> { true }, false, 1150, -1).Item1.Single().rows[19];
            // Worked at a tolerance of 1e-6, the eye of row 19 must sit 1150 above its nosing
            // point.
            Assert.Equal(1150, wc.eye_point.Z - wc.nosing_point.Z, 6);
        }
    }
}
