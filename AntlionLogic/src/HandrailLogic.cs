/*
 * Adds a front handrail, or barrier, to each stand tier section and checks how far it blocks the
 * view from the front row. RunHandrail001 first marks wheelchair rows with ApplyWcRows and expands
 * the per-tier inputs with ResolveBroadcast. For each tier it then finds the front point and the
 * field-ward axis, shifts every row away from the field, builds the barrier rectangle and measures
 * the sightline clearance over the barrier's top corner. A second pass over the built sections
 * rebuilds the stepped top, the wheelchair platform line and the closed profile. The info and
 * warnings lists are threaded through every helper and returned with the geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public class HandrailLogic
    {
        private const string Version = "v0.2.0-draft";
        /// <summary>
        /// Metadata key under which each output section records the tread shift, written with the
        /// "R" format and invariant culture so it parses back to the exact double.
        /// </summary>
        public const string MetaTreadShift = "tread_shift";

        /// <summary>
        /// Used when the thickness input is null or empty; it becomes the single value that
        /// ResolveBroadcast repeats for every tier.
        /// </summary>
        private static double SolidThicknessDefault => Units.Norm(150.0, 6.0);
        private const double MinusYDefault = 0.0;
        public static double WcEyeVerticalDefault => Units.Norm(1150.0, 45.0);
        /// <summary>
        /// Any negative horizontal eye value means "keep the eye's current horizontal offset" (the
        /// check in ApplyWcRows is `wcEyeH &lt; 0`, not equality with this constant).
        /// </summary>
        public const double WcEyeHorizontalFollow = -1.0;

        /// <summary>
        /// Returns p + v*s component by component without unitizing v, so s is measured in
        /// multiples of v's length; callers pass either unit axes or a full shift vector with s =
        /// 1.
        /// </summary>
        private static Point3d PtAdd(Point3d p, Vector3d v, double s)
        {
            return new Point3d(p.X + v.X * s, p.Y + v.Y * s, p.Z + v.Z * s);
        }

        /// <summary>
        /// Returns the input list itself when no flags are given; otherwise returns a new list in
        /// which every flagged tier with at least 2 rows is replaced by a copy whose top-row eye
        /// has been moved and whose metadata carries wc_row and wc_platform, while every other tier
        /// is the original object.
        /// </summary>
        private static List<StandSection> ApplyWcRows(
            List<StandSection> sections, List<bool>? wcTiers, bool wcMerge,
            double wcEyeV, double wcEyeH,
            List<string> info, List<Warning> warnings)
        {
            if (wcTiers == null || wcTiers.Count == 0)
                return sections;

            var outSections = new List<StandSection>();
            for (int i = 0; i < sections.Count; i++)
            {
                // Flags broadcast by clamping the index to the last entry: flags [true, false]
                // over 4 tiers give true, false, false, false.
                bool on = wcTiers[Math.Min(i, wcTiers.Count - 1)];
                var sec = sections[i];
                // Tiers with null rows or fewer than 2 rows pass through untouched; the warning is
                // only raised if that tier was actually flagged.
                if (!on || sec.rows == null || sec.rows.Count < 2)
                {
                    if (on)
                        warnings.Add(new Warning {
                            level = "WARNING", code = "H030",
                            message = $"{TierRef(sec, i)}: wheelchair row skipped — tier needs at least 2 rows." });
                    outSections.Add(sec);
                    continue;
                }

                // The rows list and the metadata dictionary are rebuilt here, before the top row
                // and metadata are edited below; null metadata becomes an empty dictionary so the
                // writes at the end cannot fail.
                var c = SectionBehavior.CloneSection(sec);
                c.rows = sec.rows.Select(SectionBehavior.CloneRow).ToList();
                c.metadata = c.metadata != null
                    ? new Dictionary<string, string>(c.metadata)
                    : new Dictionary<string, string>();

                var cRows = c.rows;
                int n = cRows.Count;
                var yAxis = Unit(c.section_plane.YAxis);
                // A platform needs at least 3 rows because WcPlatformTop raises row n-2 and the
                // wheelchair check in RunHandrail001 compares against row wc_row-2; with exactly 2
                // rows only the top row is marked.
                bool wantMerge = wcMerge && n >= 3;
                if (wcMerge && n < 3)
                    warnings.Add(new Warning {
                        level = "WARNING", code = "H031",
                        message = $"{TierRef(sec, i)}: wheelchair platform skipped — {n} rows, need at least 3. Top row marked only." });
                var xAxis = Unit(c.section_plane.XAxis);

                // Step 1: WC eye height above the standard standing top row.
                var rt = cRows[cRows.Count - 1];
                // baseH is the current eye height above the top row's nosing along the unit Y
                // axis; adding (wcEyeV - baseH) makes that height exactly wcEyeV, e.g. baseH 1200
                // and wcEyeV 1150 move the eye by -50 along Y.
                double baseH = (rt.eye_point - rt.nosing_point) * yAxis;
                rt.eye_point = PtAdd(rt.eye_point, yAxis, wcEyeV - baseH);

                // Step 2: optional fixed horizontal eye offset; a negative value keeps the current one.
                double wcH = -((rt.eye_point - rt.nosing_point) * xAxis);
                bool followStanding = wcEyeH < 0;
                if (!followStanding)
                {
                    rt.eye_point = PtAdd(rt.eye_point, xAxis, -(wcEyeH - wcH));
                    wcH = wcEyeH;
                }

                info.Add($"  {TierRef(sec, i)}: WC row marked at top row {cRows.Count - 1}. platform={(wantMerge ? "on(top-2 overlay)" : "off")} " +
                         $"eye_v={wcEyeV:F0}{Units.Label} eye_h={wcH:F0}{Units.Label}{(followStanding ? "(seated)" : "")}");
                // wc_row holds the top row index and is read back in RunHandrail001 for the
                // wheelchair sight check; wc_platform is read by both that check and
                // WcPlatformTop.
                c.metadata["wc_row"] = (cRows.Count - 1).ToString();
                c.metadata["wc_platform"] = wantMerge ? "true" : "false";
                outSections.Add(c);
            }
            return outSections;
        }

        /// <summary>Polyline top for one wheelchair tier: top-2 raised by the Δs of the two topmost
        /// steps (an extra step). Returns null when no platform is flagged or the point count
        /// doesn't match two points per row.</summary>
        private static Curve? WcPlatformTop(
            StandSection sec, List<Point3d> pts, int tierIdx, List<string> info)
        {
            if (sec.metadata == null)
                return null;
            if (!sec.metadata.TryGetValue("wc_platform", out var on) || on != "true")
                return null;
            int n = sec.rows?.Count ?? 0;
            if (n < 3)
                return null;
            // Any point count other than two per row cannot be mapped to rows, so the platform
            // line is reported in info and skipped rather than built from misaligned points.
            if (pts.Count != n * 2)
            {
                info.Add($"  {TierRef(sec, tierIdx)}: WC platform line skipped - stepped top has {pts.Count} pts, " +
                         $"expected {n * 2} (tread_front_point fallback path).");
                return null;
            }
            var yAxis = Unit(sec.section_plane.YAxis);
            // Index (row * 2) is the first point of each row's pair; dl is the rise from row n-2
            // to the top row along unit Y.
            var pRear = pts[(n - 1) * 2];
            var pMid = pts[(n - 2) * 2];
            double dl = (pRear - pMid) * yAxis;
            // A zero or negative rise would lower or flatten the platform, so no curve is
            // produced.
            if (dl <= Units.Tol)
                return null;
            var buf = new List<Point3d>(pts.Count);
            // Only the two points of row n-2 (i / 2 == n-2) are lifted by dl, bringing that row's
            // first point level with the top row's first point; e.g. with n = 4 and 8 points,
            // points 4 and 5 are raised and the rest are copied.
            for (int i = 0; i < pts.Count; i++)
            {
                int r = i / 2;
                buf.Add(r == n - 2 ? PtAdd(pts[i], yAxis, dl) : new Point3d(pts[i]));
            }
            return new PolylineCurve(buf);
        }

        /// <summary>
        /// Produces "tier_&lt;index&gt;", or "&lt;tier_id&gt; (section &lt;index&gt;)" when
        /// metadata has a non-blank tier_id that differs from the positional name; e.g. tier_id
        /// "North" at index 2 gives "North (section 2)", while tier_id "tier_2" at index 2 gives
        /// "tier_2".
        /// </summary>
        private static string TierRef(StandSection? sec, int listIdx)
        {
            string positional = "tier_" + listIdx.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string? id = null;
            if (sec?.metadata != null && sec.metadata.TryGetValue("tier_id", out var t) && !string.IsNullOrWhiteSpace(t))
                id = t;
            if (id != null && id != positional)
                return id + " (section " + listIdx.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            return positional;
        }

        /// <summary>
        /// Returns a unit-length copy of an axis; every dot-product "distance along an axis" in
        /// this class depends on the axis having length 1.
        /// </summary>
        private static Vector3d Unit(Vector3d v) { var u = new Vector3d(v.X, v.Y, v.Z); u.Unitize(); return u; }

        /// <summary>
        /// A null list counts as empty. A list of exactly tierCount values is returned as the same
        /// list, and a single value is repeated; any other count, including 0, throws, e.g. 2
        /// values for 3 tiers. RunHandrail001 turns the exception into an H002 error.
        /// </summary>
        private static List<T> ResolveBroadcast<T>(List<T> values, int tierCount, string name)
        {
            var vs = values ?? new List<T>();
            if (vs.Count == tierCount) return vs;
            if (vs.Count == 1) return Enumerable.Repeat(vs[0], tierCount).ToList();
            throw new BroadcastException($"{name} has {vs.Count} value(s) but there are {tierCount} tiers - give one value per tier, or a single value for all.");
        }

        /// <summary>Field-ward unit axis of one tier: the sign of the front-to-focal offset along
        /// XAxis times XAxis. Falls back to pure -XAxis when no focal point is wired.</summary>
        private static (Vector3d axis, double sign) FocalAxis(
            Point3d? focalPt, Point3d front, Plane sectionPlane, out bool tie)
        {
            tie = false;
            var xax = Unit(sectionPlane.XAxis);
            if (focalPt == null)
                return (new Vector3d(-xax.X, -xax.Y, -xax.Z), -1.0);
            var fv = (Point3d)focalPt;
            var dir = new Vector3d(fv.X - front.X, fv.Y - front.Y, fv.Z - front.Z);
            // proj is the focal point's offset from the front point along unit X; an exact 0 is
            // flagged as a tie.
            double proj = dir.X * xax.X + dir.Y * xax.Y + dir.Z * xax.Z;
            tie = proj == 0.0;
            // A tie falls through to -1, because proj > 0 is false. For example, a focal point 5
            // units along -X gives proj = -5, sign -1 and axis -X.
            double sgn = proj > 0.0 ? 1.0 : -1.0;
            return (new Vector3d(xax.X * sgn, xax.Y * sgn, xax.Z * sgn), sgn);
        }

        /// <summary>
        /// Translates nosing, eye and, when present, tread_front_point of a clone of every row by
        /// the same vector; the input rows are not written to.
        /// </summary>
        private static List<Row> ShiftRows(List<Row> rows, Vector3d shift)
        {
            var outRows = new List<Row>();
            foreach (var row in rows)
            {
                var r = SectionBehavior.CloneRow(row);
                r.nosing_point = PtAdd(row.nosing_point, shift, 1.0);
                r.eye_point = PtAdd(row.eye_point, shift, 1.0);
                if (row.tread_front_point.HasValue)
                    r.tread_front_point = PtAdd(row.tread_front_point.Value, shift, 1.0);
                outRows.Add(r);
            }
            return outRows;
        }

        /// <summary>
        /// Without a focal point, this prefers tread_front_point and falls back to the nosing. With
        /// one, it picks whichever of the two lies closer to the focal point measured along the
        /// section's X axis only.
        /// </summary>
        private static Point3d FrontPoint(Row row0, Point3d? focalPt, Plane sectionPlane)
        {
            if (focalPt == null)
                return row0.tread_front_point ?? row0.nosing_point;

            var cands = new List<Point3d> { row0.nosing_point };
            if (row0.tread_front_point.HasValue)
                cands.Add(row0.tread_front_point.Value);

            var xax = Unit(sectionPlane.XAxis);
            var fv = (Point3d)focalPt;
            double fx = fv.X * xax.X + fv.Y * xax.Y + fv.Z * xax.Z;

            double HDist(Point3d p)
            {
                double px = p.X * xax.X + p.Y * xax.Y + p.Z * xax.Z;
                return Math.Abs(px - fx);
            }

            var best = cands[0];
            double bestD = HDist(cands[0]);
            for (int i = 1; i < cands.Count; i++)
            {
                var c = cands[i];
                double d = HDist(c);
                // Strict < keeps the nosing on a tie; e.g. nosing at x 10, tread front at x 12,
                // focal at x 0 gives distances 10 and 12, so the nosing wins.
                if (d < bestD)
                {
                    bestD = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Builds a closed rectangle whose back edge stands on baseP, running from hSolidMinus
        /// below to hSolidPlus above along unit Y, and which extends tBarrier along focalAxis; e.g.
        /// plus 1000, minus 100 and thickness 150 give a rectangle 1100 tall and 150 wide.
        /// </summary>
        private static Polyline BuildHandrailSection(
            Point3d baseP, Vector3d focalAxis, Plane sectionPlane,
            double tBarrier, double hSolidPlus, double hSolidMinus)
        {
            var up = Unit(sectionPlane.YAxis);

            var pLowerDeck = PtAdd(baseP, up, -hSolidMinus);
            var pUpperDeck = PtAdd(baseP, up, hSolidPlus);

            var pUpperBarrier = PtAdd(pUpperDeck, focalAxis, tBarrier);
            var pLowerBarrier = PtAdd(pLowerDeck, focalAxis, tBarrier);

            var rectPts = new List<Point3d>
            {
                pLowerDeck,
                pUpperDeck,
                pUpperBarrier,
                pLowerBarrier,
                pLowerDeck  // Closed
            };

            return new Polyline(rectPts);
        }

        /// <summary>
        /// Picks the vertex farthest along focalAxis, breaking ties within 1e-6 by the highest
        /// vertex along Y; for the rectangle from BuildHandrailSection this is the upper field-side
        /// corner. An empty polyline would leave candidates empty and fail at candidates[0].
        /// </summary>
        private static Point3d TopFieldCorner(Polyline poly, Vector3d focalAxis, Plane sectionPlane)
        {
            var up = Unit(sectionPlane.YAxis);
            var pts = new List<Point3d>(poly);
            
            // Remove closing point if present
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);

            double maxFd = pts.Max(p => p.X * focalAxis.X + p.Y * focalAxis.Y + p.Z * focalAxis.Z);
            var candidates = pts.Where(p => Math.Abs(p.X * focalAxis.X + p.Y * focalAxis.Y + p.Z * focalAxis.Z - maxFd) <= 1e-6).ToList();
            
            var best = candidates[0];
            double bestU = candidates[0].X * up.X + candidates[0].Y * up.Y + candidates[0].Z * up.Z;
            for (int i = 1; i < candidates.Count; i++)
            {
                var c = candidates[i];
                double u = c.X * up.X + c.Y * up.Y + c.Z * up.Z;
                if (u > bestU)
                {
                    bestU = u;
                    best = c;
                }
            }
            return best;
        }
        
        /// <summary>
        /// Carries either an error text (hasVals false) or the numbers behind a barrier c-value.
        /// All coordinates are in section-plane space: D1 is the horizontal eye-to-focal distance,
        /// R1 is the eye's rise above the focal point, HBarrier is the barrier top's height above
        /// the front point, topU/topV is the barrier top, and sightlineV is the sightline's height
        /// at topU.
        /// </summary>
        private class Detail
        {
            public string? error;
            public bool hasVals;
            public Point3d? focalPt;
            public double D1;
            public double R1;
            public double HBarrier;
            public double topU;
            public double topV;
            public double sightlineV;
        }

        /// <summary>
        /// Returns the vertical clearance, in plane coordinates, of the line from the focal point
        /// to the row-0 eye above the barrier top corner, evaluated at the corner's u; the value is
        /// null with an explanatory Detail when there is no focal point, a remap fails, or the eye
        /// sits at the focal point's u.
        /// </summary>
        private static (double? cValue, Detail detail) CValueBarrier(
            Row row0, Point3d front, Point3d topCorner, Plane sectionPlane, Point3d? focalPt)
        {
            if (focalPt == null)
                return (null, new Detail { error = "focal point not resolvable at section plane" });

            bool ok = sectionPlane.RemapToPlaneSpace(row0.eye_point, out Point3d eu);
            ok &= sectionPlane.RemapToPlaneSpace(focalPt.Value, out Point3d fu);
            ok &= sectionPlane.RemapToPlaneSpace(topCorner, out Point3d tu);
            ok &= sectionPlane.RemapToPlaneSpace(front, out Point3d fr);

            if (!ok)
                return (null, new Detail { error = "plane remap failed" });

            double dEyeX = eu.X - fu.X;
            double rEyeY = eu.Y - fu.Y;
            double d1 = Math.Abs(dEyeX);
            // The barrier height is measured from the front point passed in, which is the shifted
            // front point in RunHandrail001, and not taken from the input solid height; the caller
            // stores it as front_barrier_height.
            double hBarrier = tu.Y - fr.Y;

            if (d1 <= 1e-9)
                return (null, new Detail { error = "horizontal distance D1 ~ 0" });

            // Interpolates along the focal-to-eye line: with focal (0,0), eye (10000,2000) and top
            // corner (500,90), sightV = 2000*500/10000 = 100 and the result is 100 - 90 = 10.
            double sightV = fu.Y + rEyeY * (tu.X - fu.X) / dEyeX;
            double vAt = sightV - tu.Y;  // negative if sightline passes below barrier top

            var det = new Detail
            {
                hasVals = true, focalPt = focalPt,
                D1 = d1, R1 = rEyeY, HBarrier = hBarrier,
                topU = tu.X, topV = tu.Y,
                sightlineV = sightV
            };

            return (Math.Round(vAt, 6), det);
        }

        /// <summary>
        /// Returns display guides: a vertical line from the top corner down hBarrier (back to
        /// front-point level), the sightline from eye to focal point and, when the remap succeeds
        /// and the line is not vertical in plane space, the point where the sightline crosses the
        /// top corner's u. That point has the same height as sightlineV in CValueBarrier.
        /// </summary>
        private static List<GeometryBase> GuideGeometry(
            Row row0, Point3d topCorner, Point3d focalPt,
            Plane sectionPlane, double hBarrier)
        {
            var outPts = new List<GeometryBase>();

            var yAxis = Unit(sectionPlane.YAxis);
            var barrierCut = PtAdd(topCorner, yAxis, -hBarrier);

            outPts.Add(new LineCurve(topCorner, barrierCut));  // Solid height cut
            outPts.Add(new LineCurve(row0.eye_point, focalPt));  // Sightline

            bool ok = sectionPlane.RemapToPlaneSpace(row0.eye_point, out Point3d eu);
            ok &= sectionPlane.RemapToPlaneSpace(focalPt, out Point3d fu);
            ok &= sectionPlane.RemapToPlaneSpace(topCorner, out Point3d tu);
            
            if (ok && Math.Abs(fu.X - eu.X) > 1e-9)
            {
                double t = (tu.X - eu.X) / (fu.X - eu.X);
                double vAt = eu.Y + t * (fu.Y - eu.Y);
                outPts.Add(new Point(sectionPlane.PointAt(tu.X, vAt)));  // Intersection point
            }
            return outPts;
        }

        /// <summary>
        /// The returned tuple holds, in order: updated stand sections, stepped top curves, closed
        /// profiles, handrail section curves, guide geometry, wheelchair platform lines, info lines
        /// and warnings. The two early exits return empty geometry with diag in the info slot.
        /// </summary>
        public static (
            List<StandSection>,
            List<Curve>,
            List<Curve>,
            List<Curve>,
            List<GeometryBase>,
            List<Curve>,
            List<string>,
            List<Warning>
        ) RunHandrail001(
            List<StandSection> standSections,
            List<double> solidHeight,
            List<double> solidThickness,
            List<double> solidDepthMinus,
            double? minCValue,
            List<bool>? wcTiers,
            bool wcMerge,
            double wcEyeV,
            double wcEyeH)
        {
            var info = new List<string>();
            var warnings = new List<Warning>();

            var outStandSections = new List<StandSection>();
            var outTierIndices = new List<int>();
            var sectionCurves = new List<Curve>();
            var guideGeo = new List<GeometryBase>();
            // diag is returned only by the two early exits below; the normal path returns the info
            // list instead.
            var diag = new List<string>
            {
                "STD-HANDRAIL-001 v0.2.0-draft",
                "Status: ERROR"
            };

            var standLst = standSections ?? new List<StandSection>();
            // tierCount is taken before ApplyWcRows, which returns the same number of sections, so
            // indices into the broadcast lists still line up.
            int tierCount = standLst.Count;

            if (tierCount == 0)
            {
                warnings.Add(new Warning {
                    level = "ERROR",
                    code = "H001",
                    message = "No Stand Sections provided. At least one tier is required."
                });
                return (new List<StandSection>(), new List<Curve>(), new List<Curve>(), new List<Curve>(), new List<GeometryBase>(), new List<Curve>(), diag, warnings);
            }

            standLst = ApplyWcRows(standLst, wcTiers, wcMerge, wcEyeV, wcEyeH, info, warnings);

            List<double> heights, thicknesses, skirts;
            try
            {
                heights = ResolveBroadcast(solidHeight, tierCount, "Solid Heights");
                // Thicknesses and skirts fall back to a single default when null or empty, but
                // heights have none, so missing heights always end in an H002 error.
                thicknesses = ResolveBroadcast(solidThickness?.Any() == true ? solidThickness : new List<double> { SolidThicknessDefault }, tierCount, "Solid Thicknesses");
                skirts = ResolveBroadcast(solidDepthMinus?.Any() == true ? solidDepthMinus : new List<double> { 0.0 }, tierCount, "Solid Skirts");
            }
            catch (BroadcastException e)
            {
                warnings.Add(new Warning { level = "ERROR", code = "H002", message = e.Message });
                return (new List<StandSection>(), new List<Curve>(), new List<Curve>(), new List<Curve>(), new List<GeometryBase>(), new List<Curve>(), diag, warnings);
            }

            // Every tier is shifted by the first tier's thickness, while each tier's rail uses its
            // own thickness; with thicknesses [150, 200] both tiers shift 150 and tier 1 gets a
            // rail 200 wide.
            double t = thicknesses[0];  // tread_shift applies to the tread profile uniformly

            for (int i = 0; i < standLst.Count; i++)
            {
                var sec = standLst[i];
                string tier = TierRef(sec, i);
                // The global minimum overrides the section's own value, which overrides the
                // library default.
                double minC = minCValue ?? sec.min_c_value ?? CmapConstants.MinCValueDefault;
                
                // Skipped tiers never enter outStandSections, which is why outTierIndices records
                // the original index of each built one.
                if (sec.rows == null || sec.rows.Count == 0)
                {
                    warnings.Add(new Warning {
                        level = "WARNING",
                        code = "H010",
                        message = $"{tier} has no rows — skipped."
                    });
                    continue;
                }

                var row0 = sec.rows[0];
                double thickness = thicknesses[i];
                double solidHeightV = heights[i];
                double skirt = skirts[i];

                // With no focal curve the front point falls back to tread front or nosing, the
                // axis becomes -X, and the c-value later comes back null with an H020 warning.
                var focalPt = sec.focal_curve != null
                    ? SectionBehavior.GetFocalPointAtPlane(sec.focal_curve, sec.section_plane, MinusYDefault)
                    : (Point3d?)null;
                var front = FrontPoint(row0, focalPt, sec.section_plane);
                var (axis, focalSign) = FocalAxis(focalPt, front, sec.section_plane, out bool tie);
                if (tie)
                    info.Add($"  {tier}: focal point sits straight above or below the front point - barrier side taken as the field side (tie)");

                double s = t;
                // Rows move opposite to the field axis by t; the barrier built from the shifted
                // front point then reaches t toward the field, so when a tier's thickness equals t
                // its field face lands where the original front point was.
                var shift = new Vector3d(-axis.X * s, -axis.Y * s, -axis.Z * s);
                var shiftedRows = ShiftRows(sec.rows, shift);
                var rowS = shiftedRows[0];
                var frontS = PtAdd(front, shift, 1.0);

                var handrailCurve = BuildHandrailSection(frontS, axis, sec.section_plane,
                    thickness, solidHeightV, skirt);
                sectionCurves.Add(handrailCurve.ToPolylineCurve());

                var topField = TopFieldCorner(handrailCurve, axis, sec.section_plane);
                // The c-value uses the shifted row-0 eye and shifted front point but the unshifted
                // focal point.
                var (cWithBarrier, detail) = CValueBarrier(rowS, frontS, topField, sec.section_plane, focalPt);
                
                // Without a computed c-value, the stored barrier height falls back to the input
                // solid height.
                double barrierThickness = detail.hasVals ? detail.HBarrier : solidHeightV;

                string stepLine = $"  focal_sign={focalSign:+0;-0} " +
                                 $"focal_axis=({axis.X:F3},{axis.Y:F3},{axis.Z:F3})  " +
                                 $"front ({front.X:F1},{front.Y:F1},{front.Z:F1}) -> shifted ({frontS.X:F1},{frontS.Y:F1},{frontS.Z:F1})";
                string topLine = $"  rail field-edge top=({topField.X:F1},{topField.Y:F1},{topField.Z:F1})";

                var upVec = Unit(sec.section_plane.YAxis);
                // The skirt moves only the lower edge, so the distance between the computed top
                // corner and this directly rebuilt one reports that the top, and therefore the
                // c-value, does not depend on it.
                var botBiased = PtAdd(frontS, upVec, -skirt);
                var topBiased = PtAdd(PtAdd(frontS, upVec, solidHeightV), axis, thickness);
                double dTB = topField.DistanceTo(topBiased);
                string biasLine = $"  solid_depth_minus={skirt:F1}  section -Y bottom=({botBiased.X:F1},{botBiased.Y:F1},{botBiased.Z:F1})  " +
                                 $"top invariant vs -Y: Δ={dTB:F4}{Units.Label} (c-value unchanged)";

                // Only row 0 carries barrier data; every other output row is its shifted copy.
                var row0S = SectionBehavior.CloneRow(rowS);
                row0S.front_barrier_height = barrierThickness;
                row0S.front_barrier_thickness = thickness;
                row0S.front_barrier_depth_minus = skirt;
                row0S.c_value_with_barrier = cWithBarrier;

                var rowsOut = new List<Row>(shiftedRows);
                rowsOut[0] = row0S;
                var outSec = SectionBehavior.CloneSection(sec);
                outSec.rows = rowsOut;
                outSec.metadata[MetaTreadShift] = t.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                var outPlane = outSec.section_plane;
                // The section plane origin follows the shifted row-0 nosing, and because the
                // origin changed, the transform to a valid erected plane is rebuilt from the new
                // plane.
                outPlane.Origin = rowsOut[0].nosing_point;
                outSec.section_plane = outPlane;
                if (outSec.erected_plane.IsValid)
                    outSec.transform_to_erected = Transform.PlaneToPlane(outPlane, outSec.erected_plane);

                outStandSections.Add(outSec);
                outTierIndices.Add(i);

                // Only ERROR-level validation results are passed on; lower levels from Validate
                // are dropped.
                var secErrors = SectionBehavior.Validate(outSec).Where(w => w.level == "ERROR").ToList();
                if (secErrors.Any())
                    warnings.AddRange(secErrors);

                info.Add($"  {tier}: shift treads by -focal_dir*{t:F1}(st0,uniform); fill H_barrier={barrierThickness:F1} " +
                        $"rail_thick=fbt={thickness:F1}(st{i}) cvb={(cWithBarrier.HasValue ? cWithBarrier.Value.ToString("F1") : "None")}; " +
                        $"validate={(secErrors.Count == 0 ? "OK" : "FAIL(" + string.Join(",", secErrors.Select(w => w.code)) + ")")}");

                // With no c-value the tier still counts as built, but its guides and the
                // wheelchair check are skipped; getting past this block means focalPt was
                // resolved, which SightC relies on.
                if (cWithBarrier == null)
                {
                    warnings.Add(new Warning {
                        level = "WARNING",
                        code = "H020",
                        message = $"{tier}: barrier c-value not computable ({detail.error ?? "unknown"})."
                    });
                    info.Add($"--- {tier} ---  c-value: N/A ({detail.error ?? "unknown"})");
                    info.Add(stepLine);
                    info.Add(topLine);
                    info.Add(biasLine);
                    continue;
                }

                // Reported as a HINT, so a blocked sightline leaves the status OK.
                if (cWithBarrier.Value < minC)
                {
                    warnings.Add(new Warning {
                        level = "HINT",
                        code = "H021",
                        message = $"{tier}: barrier c-value {Units.FmtPair(cWithBarrier.Value, minC).Item1} < min {Units.FmtPair(cWithBarrier.Value, minC).Item2} — sightline blocked by handrail.",
                        context = new Dictionary<string, object> {
                            { "tier", i }, { "c_value", cWithBarrier.Value }, { "min_c_value", minC }
                        }
                    });
                }

                info.Add($"--- {tier} ---");
                info.Add(stepLine);
                info.Add(topLine);
                info.Add(biasLine);
                info.Add($"  D1={detail.D1:F1} R1={detail.R1:F1} H_barrier={detail.HBarrier:F1} " +
                        $"top=(u{detail.topU:F1},v{detail.topV:F1}) sightline_v={detail.sightlineV:F1} ({Units.Label})");
                info.Add($"  c-value at barrier top = {cWithBarrier.Value:F1} {Units.Label} (direct top-geometry; min {minC:F1}, {(cWithBarrier.Value >= minC ? "OK" : "POOR")})");

                guideGeo.AddRange(GuideGeometry(rowS, topField, detail.focalPt!.Value, sec.section_plane, detail.HBarrier));

                // wc_row comes from ApplyWcRows and is checked against the shifted row count
                // before it is used as an index.
                if (sec.metadata != null &&
                    sec.metadata.TryGetValue("wc_row", out var wcS) &&
                    int.TryParse(wcS, out int wcI) &&
                    wcI >= 0 && wcI < shiftedRows.Count)
                {
                    bool platform = sec.metadata.TryGetValue("wc_platform", out var wp) && wp == "true";
                    // The comparison row sits one below the wheelchair row, or two below when a
                    // platform raises row wc_row-1; e.g. wcI = 5 with a platform gives adj = 3.
                    int adj = wcI - (platform ? 2 : 1);
                    if (adj < 0)
                    {
                        info.Add($"  {tier} WC: no adjacent normal row (need row {adj}) — sight check skipped.");
                    }
                    else
                    {
                        var eyeBack = shiftedRows[wcI].eye_point;
                        var eyeFront = shiftedRows[adj].eye_point;
                        double? cWc = SightC(eyeBack, eyeFront);
                        // cAdj is the adjacent row's own c-value over the row in front of it; it
                        // is null when the adjacent row is row 0, which leaves okAdj null.
                        double? cAdj = adj >= 1
                            ? SightC(eyeFront, shiftedRows[adj - 1].eye_point)
                            : (double?)null;

                        if (cWc == null)
                        {
                            warnings.Add(new Warning {
                                level = "WARNING",
                                code = "H040",
                                message = $"{tier}: wheelchair c-value not computable (remap/degenerate sightline)."
                            });
                        }
                        else
                        {
                            bool okMin = cWc.Value >= minC;
                            bool? okAdj = cAdj == null ? (bool?)null : cWc.Value >= cAdj.Value;

                            if (!okMin)
                            {
                                warnings.Add(new Warning {
                                    level = "HINT",
                                    code = "H041",
                                    message = $"{tier}: wheelchair c-value {Units.FmtPair(cWc.Value, minC).Item1} < min {Units.FmtPair(cWc.Value, minC).Item2}.",
                                    context = new Dictionary<string, object> {
                                        { "tier", i }, { "c_wc", cWc.Value }, { "min_c_value", minC }
                                    }
                                });
                            }
                            if (okAdj == false)
                            {
                                warnings.Add(new Warning {
                                    level = "HINT",
                                    code = "H042",
                                    message = $"{tier}: wheelchair c-value {Units.FmtPair(cWc.Value, cAdj!.Value).Item1} < adjacent row c-value {Units.FmtPair(cWc.Value, cAdj.Value).Item2} " +
                                             $"(FIFA Fig 2.3.12: at least equal to adjacent seated areas)" +
                                              (platform ? "." : " — consider the Wheelchair Merge platform (super riser)."),
                                    context = new Dictionary<string, object> {
                                        { "tier", i }, { "c_wc", cWc.Value }, { "c_adjacent", cAdj.Value }
                                    }
                                });
                            }
                            info.Add($"  {tier} WC: eye_row={wcI} platform={(platform ? "on" : "off")} adj_row={adj} " +
                                    $"C_wc={cWc.Value:F1} C_adj={(cAdj == null ? "N/A(front row)" : cAdj.Value.ToString("F1"))} " +
                                    $"(min {(okMin ? "OK" : "POOR")}, adjacent {(okAdj == null ? "N/A" : (okAdj.Value ? "OK" : "POOR"))})");
                        }
                    }
                }

                // Computes the c-value of eyeBack over eyeFront toward the focal point, with the
                // same interpolation as CValueBarrier; e.g. focal (0,0), back eye (9000,3000) and
                // front eye (8000,2600) give 3000*8000/9000 - 2600 ≈ 66.7, rounded to 6 decimals.
                double? SightC(Point3d eyeBack, Point3d eyeFront)
                {
                    bool p1 = sec.section_plane.RemapToPlaneSpace(eyeBack, out Point3d eu);
                    bool p2 = sec.section_plane.RemapToPlaneSpace(eyeFront, out Point3d fu);
                    bool p3 = sec.section_plane.RemapToPlaneSpace(focalPt!.Value, out Point3d fpu);
                    if (!(p1 && p2 && p3)) return null;
                    double ddX = eu.X - fpu.X;
                    if (Math.Abs(ddX) <= 1e-9) return null;
                    return Math.Round(fpu.Y + (eu.Y - fpu.Y) * (fu.X - fpu.X) / ddX - fu.Y, 6);
                }
            }
            // Second pass: the sections now hold shifted rows, so their stepped tops, platform
            // lines and closed profiles are rebuilt; outTierIndices keeps tier names and indices
            // matching the input.
            var outCurves = new List<Curve>();
            var outClosed = new List<Curve>();
            var wcCurves = new List<Curve>();
            int builtCount = 0;
            for (int ci = 0; ci < outStandSections.Count; ci++)
            {
                var c = outStandSections[ci];
                int si = outTierIndices[ci];
                string tr = TierRef(c, si);
                var pts = SectionBehavior.SteppedTopWorld(c.section_plane, c.rows, warnings, tr);
                if (pts.Count >= 2)
                    outCurves.Add(new PolylineCurve(pts));
                var wcCrv = WcPlatformTop(c, pts, si, info);
                if (wcCrv != null) wcCurves.Add(wcCrv);
                // closed_profile is overwritten on the section even when the rebuild returns null.
                c.closed_profile = SectionBehavior.BuildClosedProfile(c.section_plane, pts, c.slab_thickness, tr, warnings);
                if (c.closed_profile != null)
                {
                    outClosed.Add(c.closed_profile);
                    builtCount++;
                }
            }
            // Only the first built section's slab thickness is reported.
            if (outStandSections.Count > 0)
                info.Add($"closed_profile: {builtCount}/{outStandSections.Count} tiers rebuilt " +
                         $"(slab_thickness={outStandSections[0].slab_thickness:F0}{Units.Label} inherited from Section)");
            if (outCurves.Count > 0)
            {
                var p0 = outCurves[0].PointAtStart;
                info.Add($"section_profile: {outCurves.Count} tiers, after tread pull-back (tier0 first pt=({p0.X:F1},{p0.Y:F1},{p0.Z:F1}))");
            }
            else
                info.Add("section_profile: 0 tiers");

            // Display-flatten of the output curves and guides. Stand Sections stay 3D.
            // Fires only when every input tier carries the same packed flatten transform.
            {
                string? sheetX = null;
                bool sameX = standLst.Count > 0;
                // The comparison runs over every input section, skipped tiers included; when none
                // carries the key, sheetX stays null and flattening is skipped silently, while a
                // partial or differing set triggers the skip message.
                for (int k = 0; k < standLst.Count; k++)
                {
                    string? v = null;
                    standLst[k].metadata?.TryGetValue("display_flatten_xform", out v);
                    if (k == 0) sheetX = v;
                    else if (!string.Equals(v, sheetX, StringComparison.Ordinal))
                    {
                        sameX = false;
                        break;
                    }
                }
                if (sameX && sheetX != null && SheetGeo.TryUnpackXform(sheetX, out var flatX))
                {
                    // Each curve is duplicated before it is transformed, so the closed profiles
                    // still referenced by the output sections keep their 3D positions.
                    List<Curve> FlatCurves(List<Curve> src) {
                        var list = new List<Curve>(src.Count);
                        foreach (var c in src)
                        {
                            var dup = c.DuplicateCurve();
                            dup.Transform(flatX);
                            list.Add(dup);
                        }
                        return list;
                    }
                    outCurves = FlatCurves(outCurves);
                    outClosed = FlatCurves(outClosed);
                    wcCurves = FlatCurves(wcCurves);
                    sectionCurves = FlatCurves(sectionCurves);
                    var dg = new List<GeometryBase>(guideGeo.Count);
                    foreach (var g in guideGeo)
                    {
                        var dup = g.Duplicate();
                        dup.Transform(flatX);
                        dg.Add(dup);
                    }
                    guideGeo = dg;
                    info.Add("display=folded_on_axis (from upstream section metadata; Stand Sections stay 3D)");
                }
                else if (!sameX)
                    info.Add("display flatten skipped - input sections carry mixed drawing transforms");
            }

            // HINT warnings are counted in neither total; the status is OK exactly when no ERROR
            // was recorded.
            int nErr = warnings.Count(w => w.level == "ERROR");
            int nWarn = warnings.Count(w => w.level == "WARNING");

            // Both lines are inserted at index 0, so the title ends up first and the tier count
            // second.
            info.Insert(0, $"Tiers: {tierCount}  Sections built: {sectionCurves.Count}");
            info.Insert(0, "STD-HANDRAIL-001 Handrail Builder v0.2.0-draft");
            info.Add($"Warnings: {nWarn}  Errors: {nErr}");
            info.Add(nErr == 0 ? "Status: OK" : "Status: ERROR");
            info.Add($"wc_profile: {wcCurves.Count} tier(s) — platform-level section line " +
                     $"(section geometry itself is unchanged; the deck is built by {"Seat"}/{"Stand 3D Plus"})");

            return (outStandSections, outCurves, outClosed, sectionCurves, guideGeo, wcCurves, info, warnings);
        }

        /// <summary>
        /// Thrown only by ResolveBroadcast and caught in RunHandrail001, where its message becomes
        /// an H002 error.
        /// </summary>
        private class BroadcastException : Exception
        {
            public BroadcastException(string m) : base(m) { }
        }
    }
}
