/*
 * Runs the field, start-line and axis logic end to end. Each test builds a field with FieldLogic,
 * or starts from a drawn curve, and passes the FieldInfo or curve to one of the four start-line
 * logics. The axis tests then hand the resulting StartLine to Axis002Logic or CustomAxisLogic.
 * Shared helpers build the default pitch, a plain rectangular start line around it, polylines from
 * flat coordinate lists, and point-to-curve distances. Most assertions are exact lengths or
 * positions worked out from the pitch's 105000 by 68000 size, checked alongside the warning codes
 * each run reports.
 */
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Field -> start lines -> axes, through the Logic entries the components call after the gate,
    // with the components' defaults, in a millimetre model.
    public class FieldTests
    {
        /// <summary>
        /// Runs RunField001 with the same defaults as the first test and keeps only the FieldInfo.
        /// Passing "TRACK_400M" gives the track field used by the capsule and axis tests.
        /// </summary>
        static FieldInfo Soccer(string sport = "SOCCER") =>
            new FieldLogic().RunField001(sport, null, Plane.WorldXY, 0.0, false, "HALF_S", null, "VERTICAL").info;

        /// <summary>
        /// Rectangular start line around a field, keeping only the StartLine. With the 5000
        /// defaults on the pitch it is a 115000 by 78000 rectangle, 386000 round, as the
        /// zero-radius case below confirms.
        /// </summary>
        static StartLine Rect(FieldInfo f, double offLong = 5000, double offShort = 5000, string corner = "NONE") =>
            new StartlineLogic().RunStartline001(f, null, offLong, offShort, corner, 2000).log;

        /// <summary>
        /// Distance from p to the nearest point of c, found through the closest parameter. It is 0
        /// when p lies on the curve, which is how most tests check that a point was hit.
        /// </summary>
        static double Gap(Curve c, Point3d p) { c.ClosestPoint(p, out var t); return c.PointAt(t).DistanceTo(p); }

        /// <summary>
        /// Reads the arguments as x,y pairs and places each point at z = 0; integer halving drops
        /// an unpaired last value. The polyline is closed only when the last pair repeats the
        /// first.
        /// </summary>
        static PolylineCurve Poly(params double[] xy) =>
            new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

        [Fact]
        public void FieldDrawsTheDefaultPitchWithItsFocalPointMidSouth()
        {
            // Deconstructs all six results: outline, focal curve, focal point, info, warnings and
            // base point.
            var (outline, focalCurve, focal, info, warnings, basePoint) =
                new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0.0, false, "HALF_S", null, "VERTICAL");
            var bb = outline.GetBoundingBox(true);
            // A 105000 by 68000 pitch centred on the world origin.
            Assert.Equal((-52500.0, -34000.0, 52500.0, 34000.0), (bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y));
            // Perimeter 2 × (105000 + 68000) = 346000.
            Assert.Equal(346000, outline.GetLength(), 6);
            // HALF_S puts the focal point at the middle of the south edge, y = -34000.
            Assert.Equal(new Point3d(0, -34000, 0), focal);
            Assert.Equal(new Point3d(0, -34000, 0), basePoint);
            Assert.Equal((105000.0, 68000.0), (info.dimensions["length"], info.dimensions["width"]));
            Assert.Empty(warnings);
            // A vertical focal offset lifts the focal point, as it lifts the focal curve.
            var lifted = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 1200, false, "HALF_S", null, "VERTICAL");
            // Item3 is the focal point. The 1200 offset shows up only in Z, so the plan position
            // stays mid-south.
            Assert.Equal(new Point3d(0, -34000, 1200), lifted.Item3);
            // Item2 is the focal curve, and the lifted focal point still lies on it.
            Assert.Equal(0, Gap(lifted.Item2, lifted.Item3.Value), 6);
        }

        [Fact]
        public void FieldMeasuresACustomCurveAndPullsAHorizontalFocalCurveInside()
        {
            // A closed 120000 by 80000 rectangle; the last pair repeats the first.
            var rect = Poly(-60000, -40000, 60000, -40000, 60000, 40000, -60000, 40000, -60000, -40000);
            var (outline, focalCurve, focal, info, warnings, _) =
                new FieldLogic().RunField001("SOCCER", rect, Plane.WorldXY, 1000, false, "HALF_E", null, "HORIZONTAL");
            // The dimensions are measured from the drawn curve, not taken from the SOCCER preset.
            // Tol compares both within 1e-6.
            Assert.Equal((120000.0, 80000.0), (info.dimensions["length"], info.dimensions["width"]), new Tol(1e-6));
            Assert.Equal("custom", info.source);
            Assert.Contains(warnings, w => w.code == "F014");
            // The focal curve is the outline inset by 1000 all round, and the focal point sits on it.
            Assert.Equal(400000 - 8000, focalCurve.GetLength(), 6);
            // The focal point is 1000 from the outline and on the inset curve.
            Assert.Equal(1000, Gap(outline, focal.Value), 6);
            Assert.Equal(0, Gap(focalCurve, focal.Value), 6);
            // On the track the east point is the far point of the bend, so the inset point lies on the axis.
            var track = new FieldLogic().RunField001("TRACK_400M", null, Plane.WorldXY, 1000, false, "HALF_E", null, "HORIZONTAL");
            // Item6 is the base point at the east extreme, x = 42195 + 36800 = 78995, on the axis
            // of the 400 m track.
            Assert.Equal(new Point3d(42195 + 36800, 0, 0), track.Item6);
            // The focal point sits 1000 further in, at x = 77995.
            Assert.Equal(0, track.Item3.Value.DistanceTo(new Point3d(42195 + 35800, 0, 0)), 6);
        }

        [Fact]
        public void FieldRefusesInputsItCannotPlace()
        {
            // Three points that do not return to the start, so the curve is open.
            var open = Poly(-60000, -40000, 60000, -40000, 60000, 40000);
            // Closed five-sided polygon; the last pair repeats the first.
            var pentagon = Poly(0, 0, 100000, 0, 100000, 60000, 40000, 80000, 0, 60000, 0, 0);
            // Runs one field build that must fail. The outline must be null and exactly one ERROR
            // warning must be present; Single throws on zero or several. The ERROR's code is
            // returned.
            string Code(string sport, Curve c, Point3d? focal = null, string pos = "HALF_S")
            {
                // Every argument but sport, curve, focal position and focal point stays at the
                // defaults used by Soccer.
                var r = new FieldLogic().RunField001(sport, c, Plane.WorldXY, 0.0, false, pos, focal, "VERTICAL");
                Assert.Null(r.outline);
                return r.warnings.Single(w => w.level == "ERROR").code;
            }
            // Each line feeds one bad input and expects its own error code: a CUSTOM sport with no
            // curve, an unknown sport, unsupported focal positions, the pentagon, and an open
            // curve with a focal point given outside it.
            Assert.Equal("F020", Code("CUSTOM", null));
            Assert.Equal("F001", Code("CRICKET", null));
            Assert.Equal("F011", Code("SOCCER", null, null, "MIDDLE"));
            Assert.Equal("F012", Code("SOCCER", null, null, "CUSTOM"));
            Assert.Equal("F022", Code("SOCCER", pentagon));
            Assert.Equal("F003", Code("SOCCER", open, new Point3d(0, -45000, 0)));
        }

        [Fact]
        public void StartlineRectOffsetsTheLongAndShortSidesByTheirOwnGaps()
        {
            var f = Soccer();
            // Add Long 8000 and Add Short 12000, with square corners.
            var (sl, curve, centers, radii, warnings) = new StartlineLogic().RunStartline001(f, null, 8000, 12000, "NONE", 2000);
            Assert.True(curve.IsClosed);
            // Width 105000 + 2 × 12000 = 129000 and depth 68000 + 2 × 8000 = 84000, so the
            // perimeter is 2 × (129000 + 84000) = 426000.
            Assert.Equal(2 * (129000 + 84000), curve.GetLength(), 6);
            // The long (south) side sits 8000 off the pitch edge.
            Assert.Equal(8000, Gap(curve, new Point3d(0, -34000, 0)), 6);
            // The short (east) side sits 12000 off.
            Assert.Equal(12000, Gap(curve, new Point3d(52500, 0, 0)), 6);
            Assert.Equal(("OFFSET", "field_preset"), (sl.method, sl.source));
            Assert.Empty(centers);
            Assert.Empty(warnings);
        }

        [Fact]
        public void StartlineRectCornersRoundChamferOrFallBackToSquare()
        {
            var f = Soccer();
            // The lowercase name with a trailing space still rounds, as the arc length below
            // proves.
            var round = new StartlineLogic().RunStartline001(f, null, 5000, 5000, "round ", 10000);
            // Each of the four corners trades 2 × 10000 of straight for a quarter circle: 386000 -
            // 80000 + 2π × 10000.
            Assert.Equal(2 * (115000 + 78000) - 8 * 10000 + 2 * Math.PI * 10000, round.curve.GetLength(), 6);
            // The first arc centre is the south-east corner pulled in by the radius: (57500 -
            // 10000, -39000 + 10000).
            Assert.Equal(new Point3d(47500, -29000, 0), round.pts[0]);
            // The curve's parameter midpoint lies on the arc around the third centre.
            Assert.Equal(10000, round.curve.PointAt(round.curve.Domain.Mid).DistanceTo(round.pts[2]), 6);
            var chamfer = new StartlineLogic().RunStartline001(f, null, 5000, 5000, "CHAMFER", 2000);
            // A 2000 chamfer trades 2 × 2000 of straight per corner for a 2000√2 diagonal.
            Assert.Equal(2 * (115000 + 78000) - 8 * 2000 + 4 * 2000 * Math.Sqrt(2), chamfer.curve.GetLength(), 6);
            // A zero radius leaves the square 386000 outline and adds SL012.
            var zero = new StartlineLogic().RunStartline001(f, null, 5000, 5000, "ROUND", 0);
            Assert.Equal(386000, zero.curve.GetLength(), 6);
            Assert.Contains(zero.warnings, w => w.code == "SL012");
            // An unknown corner name reports SL010.
            var odd = new StartlineLogic().RunStartline001(f, null, 5000, 5000, "BEVEL", 2000);
            Assert.Contains(odd.warnings, w => w.code == "SL010");
            // A negative offset puts the line inside the field by that amount, and the message
            // says so.
            var inside = new StartlineLogic().RunStartline001(f, null, -2000, 5000, "NONE", 2000);
            Assert.Contains(inside.warnings, w => w.code == "SL013" && w.message.StartsWith("The start line cuts 2000 mm into the field"));
            // With neither a field nor a source curve, SL001 is the only warning.
            Assert.Equal("SL001", new StartlineLogic().RunStartline001(null, null, 5000, 5000, "NONE", 2000).warnings.Single().code);
        }

        [Fact]
        public void StartlineRectBoxesACorneredSourceOutlineAndOffsetsASmoothOne()
        {
            // Closed L shape whose bounding box is 100000 by 60000. The L covers 4.5e9 of that
            // box's 6e9 area, leaving the 25% the warning reports.
            var l = Poly(0, 0, 100000, 0, 100000, 30000, 50000, 30000, 50000, 60000, 0, 60000, 0, 0);
            // Add Long 3000 and Add Short 6000 against the drawn L.
            var (_, curve, _, _, warnings) = new StartlineLogic().RunStartline001(null, l, 3000, 6000, "NONE", 2000);
            var bb = curve.GetBoundingBox(true);
            // The rectangle boxes the whole bounding box: 6000 beyond each short side and 3000
            // beyond each long side.
            Assert.Equal((-6000.0, -3000.0, 106000.0, 63000.0), (bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y));
            Assert.Contains(warnings, w => w.code == "SL113" && w.message.Contains("dropping 25%"));
            var circle = new ArcCurve(new Circle(Plane.WorldXY, 40000));
            // A circle has no corners, so it is offset by Add Long 5000 (radius 45000) rather than
            // boxed. The ROUND setting only draws the two warnings.
            var smooth = new StartlineLogic().RunStartline001(null, circle, 5000, 8000, "ROUND", 2000);
            Assert.True(smooth.curve.TryGetCircle(out var c));
            Assert.Equal(45000, c.Radius, 6);
            Assert.Equal(new[] { "SL110", "SL111" }, smooth.warnings.Select(w => w.code));
        }

        [Fact]
        public void StartlineOvalJoinsFourTangentArcsThroughTheFourExtremes()
        {
            var (sl, curve, centers, radii, warnings) =
                new Startline002Logic().RunStartline002(Soccer(), null, 25000, 25000, "ARC_4CENTER", false, 100);
            // a = 52500 + 25000 and b = 34000 + 25000 are the oval's half extents. c = b² / a ≈
            // 44916.13 is the end-arc radius the test expects.
            double a = 77500, b = 59000, c = b * b / a;
            // The two end arcs share radius c, and the two side arcs share the other radius.
            Assert.Equal(new[] { c, radii[1], c, radii[1] }, radii);
            // The east arc centre lies a - c ≈ 32583.87 from the origin, so radius c reaches
            // exactly x = a.
            Assert.Equal(new Point3d(a - c, 0, 0), centers[0]);
            foreach (var p in new[] { new Point3d(a, 0, 0), new Point3d(0, b, 0), new Point3d(-a, 0, 0), new Point3d(0, -b, 0) })
                Assert.Equal(0, Gap(curve, p), 6);
            // No G1 break anywhere, so the four arcs meet tangentially.
            Assert.False(curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, curve.Domain.T0, curve.Domain.T1, out _));
            for (int i = 0; i < 4; i++)
                Assert.Equal(radii[i], ((ArcCurve)((PolyCurve)curve).SegmentCurve(i)).Radius, 6);
            Assert.Empty(warnings);
            var ellipse = new Startline002Logic().RunStartline002(Soccer(), null, 25000, 25000, "TRUE_ELLIPSE", false, 100);
            // The true ellipse passes through the same extremes, and the sum of two gaps checks
            // both at once.
            Assert.Equal(0, Gap(ellipse.Preview, new Point3d(a, 0, 0)) + Gap(ellipse.Preview, new Point3d(0, -b, 0)), 6);
            Assert.Empty(ellipse.ArcCenters);
            // Add Long and Add Short that make the short half the larger lay the oval taller than wide.
            var tall = new Startline002Logic().RunStartline002(Soccer(), null, -20000, 10000, "ARC_4CENTER", false, 100);
            Assert.Equal(0, Gap(tall.Preview, new Point3d(32500, 0, 0)) + Gap(tall.Preview, new Point3d(0, -44000, 0)), 6);
            Assert.Contains(tall.Warnings, w => w.code == "SL205");
        }

        [Fact]
        public void StartlineOvalSnapsRadiiAndRefusesDegenerateSizes()
        {
            var f = Soccer();
            // Snap on with a 1000 step rounds the end radius 44916.13 to 45000 and the side radius
            // to 90000, reported as SL212.
            var snap = new Startline002Logic().RunStartline002(f, null, 25000, 25000, "ARC_4CENTER", true, 1000);
            Assert.Equal(new[] { 45000.0, 90000, 45000, 90000 }, snap.ArcRadii.Select(r => Math.Round(r, 6)));
            Assert.Contains(snap.Warnings, w => w.code == "SL212");
            // Runs one oval on the pitch without snapping and returns the code of its single ERROR
            // warning.
            string Error(double addLong, double addShort, string mode = "ARC_4CENTER") =>
                new Startline002Logic().RunStartline002(f, null, addLong, addShort, mode, false, 100).Warnings.Single(w => w.level == "ERROR").code;
            // Add Long -60000 leaves a = -7500.
            Assert.Equal("SL203", Error(-60000, 25000));
            // Add Short 43500 makes b = 77500, equal to a.
            Assert.Equal("SL204", Error(25000, 43500));
            // An unknown mode draws SL210.
            Assert.Contains(new Startline002Logic().RunStartline002(f, null, 25000, 25000, "SQUARE", false, 100).Warnings, w => w.code == "SL210");
        }

        [Fact]
        public void StartlineCapsuleRunsTwoSemicirclesAroundTheTrack()
        {
            var track = Soccer("TRACK_400M");
            // On the track, a shift of 42195 and a radius of 48000.
            var (sl, curve, centers, radii, warnings) = new Startline003Logic().RunStartline003(track, null, 42195, 48000);
            // Two straights of 2 × 42195 each plus two semicircles, which make one full circle of
            // radius 48000.
            Assert.Equal(4 * 42195 + 2 * Math.PI * 48000, curve.GetLength(), 6);
            // The semicircle centres sit at plus and minus the shift on the X axis.
            Assert.Equal(new[] { new Point3d(42195, 0, 0), new Point3d(-42195, 0, 0) }, centers);
            Assert.Equal(11200, Gap(curve, new Point3d(0, -36800, 0)), 6);
            // Both the track's south point and its east point lie 48000 - 36800 = 11200 inside the
            // line.
            Assert.Equal(11200, Gap(curve, new Point3d(42195 + 36800, 0, 0)), 6);
            Assert.Empty(warnings);
        }

        [Fact]
        public void StartlineCapsuleRulesOnShiftAndRadius()
        {
            var f = Soccer();
            // A zero shift collapses the capsule into a single circle of the given radius, with
            // SL303.
            var circle = new Startline003Logic().RunStartline003(f, null, 0, 70000);
            Assert.True(circle.Preview.TryGetCircle(out var c));
            Assert.Equal(70000, c.Radius, 6);
            Assert.Contains(circle.Warnings, w => w.code == "SL303");
            Assert.Equal("SL302", new Startline003Logic().RunStartline003(f, null, 42195, 0).Warnings.Single().code);
            Assert.Equal("SL304", new Startline003Logic().RunStartline003(f, null, -1, 48000).Warnings.Single().code);
            // A radius of 40000, under the pitch's 52500 half-length, adds SL305.
            Assert.Contains(new Startline003Logic().RunStartline003(f, null, 0, 40000).Warnings, w => w.code == "SL305");
        }

        [Fact]
        public void CustomStartlineTurnsAClockwiseCurveOntoTheFieldFrame()
        {
            // The first leg runs north up the west side, so this 120000 by 84000 rectangle is
            // clockwise.
            var cw = Poly(-60000, -42000, -60000, 42000, 60000, 42000, 60000, -42000, -60000, -42000);
            var (sl, curve, _, _, warnings) = new Startline004Logic().RunStartline004(
                new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0.0, true, "HALF_S", null, "VERTICAL").info, cw);
            Assert.Equal(CurveOrientation.CounterClockwise, curve.ClosedCurveOrientation());
            var bb = curve.GetBoundingBox(true);
            // The X and Y extents come out swapped from the input's 120000 by 84000.
            Assert.Equal((84000.0, 120000.0), (bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y), new Tol(1e-6));
            Assert.Equal(new[] { "SL403", "SL406" }, warnings.Select(w => w.code));
            // The input curve still starts at y = -42000, so the logic reoriented a copy.
            Assert.Equal(-42000, cw.PointAtStart.Y);
        }

        [Fact]
        public void CustomStartlineKeepsOpenCurvesAndReportsArcs()
        {
            // A single straight segment stays open and is reported with SL402.
            var open = new Startline004Logic().RunStartline004(Soccer(), Poly(-52500, -39000, 52500, -39000));
            Assert.False(open.Preview.IsClosed);
            Assert.Contains(open.Warnings, w => w.code == "SL402");
            // A capsule built with no field, around a short diagonal, is fed back into the custom
            // start line.
            var capsule = new Startline003Logic().RunStartline003(null, Poly(-1, -1, 1, 1), 30000, 40000).Preview;
            var arcs = new Startline004Logic().RunStartline004(null, capsule);
            // Both semicircles are recognised as arcs of radius 40000.
            Assert.Equal(new[] { 40000.0, 40000 }, arcs.ArcRadii);
            Assert.Equal("SL401", new Startline004Logic().RunStartline004(Soccer(), null).Warnings.Single().code);
        }

        [Fact]
        public void AxisDividesTheRectStartLineByModuleWithAnAxisAtEachCorner()
        {
            // The start line is the 115000 by 78000 rectangle, with a Module of 8000 and a guide
            // length of 5000.
            var (axis, pts, planes, guides, _, warnings, baseLine) =
                Axis002Logic.RunAxis002(Rect(Soccer()), null, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            // 52 axes: the 4 corners plus 48 along the sides.
            Assert.Equal(52, pts.Count);
            Assert.True(axis.is_closed);
            Assert.Equal(4, axis.axis_type.Count(t => t == "CORNER"));
            Assert.Equal(386000, baseLine.GetLength(), 6);
            // Gaps between neighbours, wrapping from the last point to the first around the closed
            // line.
            var gaps = pts.Select((p, i) => p.DistanceTo(pts[(i + 1) % pts.Count])).ToList();
            // 44 gaps are a full 8000. The other 8 are the shorter end gaps on the four sides,
            // none under 2000.
            Assert.Equal(44, gaps.Count(g => Math.Abs(g - 8000) < 1e-6));
            Assert.All(gaps, g => Assert.InRange(g, 2000, 8000 + 1e-6));
            // The short side is split evenly about its middle: 3000 + 9 x 8000 + 3000.
            Assert.Equal(new[] { 4000.0, 12000, 20000, 28000, 36000, 39000 }, pts.Take(6).Select(p => Math.Round(p.Y, 6)));
            // Each plane sits on the start line with its X axis pointing away from the field.
            Assert.All(planes, p => Assert.True(p.XAxis * (p.Origin - Point3d.Origin) > 0));
            // The first axis is on the east side, so its X axis points in +X.
            Assert.Equal(new Vector3d(1, 0, 0), planes[0].XAxis);
            // Each guide is as long as the last argument.
            Assert.Equal(5000, guides[0].GetLength(), 6);
        }

        [Fact]
        public void AxisDividesKnownArcsByArcDivisionAndOtherCurvesByModule()
        {
            // Capsule start line on the track: arc centres at ±42195, radius 48000.
            var sl = new Startline003Logic().RunStartline003(Soccer("TRACK_400M"), null, 42195, 48000).StartLine;
            var (axis, pts, planes, _, _, warnings, _) = Axis002Logic.RunAxis002(sl, null, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            var onRight = pts.Where(p => p.X >= 42195 - 1e-6).ToList();
            // Five axes fall on the east semicircle, all on its radius of 48000.
            Assert.Equal(5, onRight.Count);
            Assert.All(onRight, p => Assert.Equal(48000, p.DistanceTo(new Point3d(42195, 0, 0)), 6));
            // One axis sits at the arc's far point, 42195 + 48000 = 90195.
            Assert.Contains(pts, p => p.DistanceTo(new Point3d(90195, 0, 0)) < 1e-6);
            Assert.Contains(warnings, w => w.code == "AX020" && w.message.Contains("matched center"));
            // A true ellipse has no arc data: its curved ring is divided evenly by Module.
            var ellipse = new Startline002Logic().RunStartline002(Soccer(), null, 25000, 25000, "TRUE_ELLIPSE", false, 100).StartLine;
            var e = Axis002Logic.RunAxis002(ellipse, null, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            Assert.Equal(56, e.axis.axis_type.Count(t => t == "RADIAL"));
            // The ring is split into equal gaps a little under the 8000 Module.
            Assert.All(e.pts.Zip(e.pts.Skip(1), (p, q) => p.DistanceTo(q)), g => Assert.InRange(g, 7650, 7700));
        }

        [Fact]
        public void AxisFallsBackOnBadSettingsAndStopsWithoutAStartLine()
        {
            var sl = Rect(Soccer());
            // Zero Module, an unknown fill mode, and zero, negative and zero numbers fall back to
            // settings giving the same 52 axes as the defaults. Four warnings are raised, in the
            // order asserted.
            var r = Axis002Logic.RunAxis002(sl, null, 0, "SIDEWAYS", false, 0, -1, 0);
            Assert.Equal(52, r.pts.Count);
            Assert.Equal(new[] { "AX015", "AX016", "AX027", "AX014" }, r.warnings.Where(w => w.level == "WARNING").Select(w => w.code));
            // Without a start line no axis is made, and AX011 is the only warning.
            var none = Axis002Logic.RunAxis002(null, null, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            Assert.Null(none.axis);
            Assert.Equal("AX011", none.warnings.Single().code);
            var drop = Axis002Logic.RunAxis002(sl, null, 8000, "FILL_DROP", false, 4, 0, 5000);
            // FILL_DROP leaves 8 fewer axes than FILL_BOTH_ENDS on the same line.
            Assert.Equal(52 - 8, drop.pts.Count);
        }

        [Fact]
        public void CustomAxisPutsAnAxisWhereEachDrawnCurveCrossesTheStartLine()
        {
            // Eight 80000 rays from the origin at 45° steps, reversed so they arrive from 315°
            // down to 0°.
            var rays = Enumerable.Range(0, 8).Select(i => (Curve)new LineCurve(Point3d.Origin,
                new Point3d(80000 * Math.Cos(i * Math.PI / 4), 80000 * Math.Sin(i * Math.PI / 4), 0))).Reverse().ToList();
            var (axis, pts, planes, _, _, warnings, baseLine) = CustomAxisLogic.RunCustomAxis(Rect(Soccer()), null, rays, 5000);
            // Crossings come back counterclockwise from east whatever the input order. The 45°
            // rays meet the long sides at y = 39000, so x = 39000 there. Coordinates are rounded
            // to compare exactly.
            Assert.Equal(new[] { new Point3d(57500, 0, 0), new Point3d(39000, 39000, 0), new Point3d(0, 39000, 0), new Point3d(-39000, 39000, 0),
                new Point3d(-57500, 0, 0), new Point3d(-39000, -39000, 0), new Point3d(0, -39000, 0), new Point3d(39000, -39000, 0) },
                pts.Select(p => new Point3d(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))));
            Assert.True(axis.is_closed);
            Assert.Equal(new Vector3d(1, 0, 0), planes[0].XAxis);
        }

        [Fact]
        public void CustomAxisNeedsAStartLineAndEnoughCurves()
        {
            var sl = Rect(Soccer());
            // Returns the code of the first ERROR, since other warnings may come with it.
            string Error(StartLine s, List<Curve> c) => CustomAxisLogic.RunCustomAxis(s, null, c, 5000).warnings.First(w => w.level == "ERROR").code;
            Assert.Equal("AC01", Error(null, new List<Curve> { new LineCurve(Point3d.Origin, new Point3d(80000, 0, 0)) }));
            Assert.Equal("AC02", Error(sl, new List<Curve>()));
            // Two curves are too few and give AC15.
            Assert.Equal("AC15", Error(sl, new List<Curve> { new LineCurve(Point3d.Origin, new Point3d(80000, 0, 0)), new LineCurve(Point3d.Origin, new Point3d(0, 80000, 0)) }));
        }

        // Pairs of doubles compared within a tolerance.
        sealed class Tol : IEqualityComparer<(double, double)>
        {
            /// <summary>
            /// Largest allowed difference for each element of the pair.
            /// </summary>
            readonly double _t;
            public Tol(double t) { _t = t; }
            public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) <= _t && Math.Abs(a.Item2 - b.Item2) <= _t;
            /// <summary>
            /// Every pair hashes alike, since pairs within tolerance of each other cannot be given
            /// matching hashes. Equality is left entirely to Equals.
            /// </summary>
            public int GetHashCode((double, double) a) => 0;
        }
    }
}
