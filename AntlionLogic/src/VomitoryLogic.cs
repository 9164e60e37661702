/*
 * Lays out vomitory openings through a stepped seating bowl. For each tier it picks segment
 * centres on the seat rings or axis planes, finds how many treads the opening must cut to reach
 * headroom, may add a stair or ramp descent, and draws plan rectangles plus section outlines.
 * RunVomitory001 is the entry point: it broadcasts the per-tier inputs, takes tier 1 centres from
 * Centerlines and derives later tiers through RaycastCenters or their own Centerlines, then thins
 * them with StridePick. Each enabled tier goes to ProcessTier, which chains VomitoryLength,
 * Descent and the rectangle builders; SnapRectsToRings then reshapes the rects, and FitDiag can
 * report how well they fit. The set_* keys written last are what CustomDescentMeta later reads
 * back for user-drawn rects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
public class VomitoryLogic
{
    /// <summary>
    /// It also replaces any per-tier stride below 1, so with start index 0 the picks fall on centre
    /// indices 0, 2, 4 and so on.
    /// </summary>
    private const int StrideDefault = 2;                   // Vom Strides default (every 2nd axis)
    /// <summary>
    /// These three values are stamped into the VomitoryResult: SpecVersion and Producer into its
    /// metadata and Method into its method field, on both the empty and the normal return path.
    /// </summary>
    private const string SpecVersion = "0.3.0";
    private const string Producer = "STD-VOMITORY-001";
    private const string Method = "PERIMETER_UNIFORM";

    // ---- Vomitory descent — per-tier live-settable state keys ------
    // Written into every tier's metadata so a re-solve keeps the per-tier
    // settings; the vom_type/_requested/_why and descent result facts are
    // regenerated each solve.
    internal const string SetVomType = "set_vom_type";
    /// <summary>
    /// CustomDescentMeta reads these keys back through its D helper; a key that is missing, null or
    /// not convertible to a number yields that helper's default.
    /// </summary>
    internal const string SetDrop = "set_vom_drop";
    internal const string SetLandD = "set_land_d";
    internal const string SetMidLanding = "set_mid_landing";
    internal const string SetRampSlope = "set_ramp_slope";
    internal const string SetMidLandD = "set_mid_land_d";
    internal const string SetMinClearance = "set_min_clearance";
    internal const string SetStairClearance = "set_stair_clearance";  // headroom above the descent

    // default width (3000mm); override with the `width` param
    private static double WidthDefault => Units.Norm(3000d, 120d);

    // default headroom clearance (2400mm)
    private static double ClearanceDefault => Units.Norm(2400d, 90d);

    // default slab thickness for the vomitory deck (150mm)
    private static double SlabDefault => Units.Norm(150d, 6d);

    // minimum valid length (1mm); degenerate lengths are not generated
    private static double MinLen => Units.L(1d);

    // Rect fit diagnostics switch (ANTLION_VOM_FITDIAG=1)
    private static bool FitDiagOn => System.Environment.GetEnvironmentVariable("ANTLION_VOM_FITDIAG") == "1";

    // InvariantCulture double->string for chatter/reason text: default string
    // conversion would follow the machine culture and break the English UX.
    private static string F(double v, string fmt)
    {
        return v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }

    // Meta numerics round to build precision: mm to 1 decimal (lengths / widths)
    // and 3 decimals for riser metadata.
    private static double Q1(double v)
    {
        // Rounds on the millimetre scale from Units.ToMm and converts back with Units.L, so the
        // stored value stays in model units; 1234.56 mm becomes 1234.6 mm.
        return Units.L(System.Math.Round(Units.ToMm(v), 1));
    }

    /// <summary>
    /// Same round trip as Q1 but to three decimals, used for the descent riser height.
    /// </summary>
    private static double Q3(double v)
    {
        return Units.L(System.Math.Round(Units.ToMm(v), 3));
    }

    /// <summary>
    /// A null list becomes a new empty list; a non-null list is returned as the same instance.
    /// </summary>
    private static List<StandSection> AsList(List<StandSection> v)
    {
        return v ?? new List<StandSection>();
    }

    /// <summary>
    /// Fits a per-tier input list to n entries without changing the caller's list: null or empty
    /// gives n defaults, a longer list is cut to its first n, and a shorter one is padded with its
    /// last value. For values [3, 5] and n = 4 the result is [3, 5, 5, 5].
    /// </summary>
    private static List<T> Broadcast<T>(List<T> values, int n, T dflt)
    {
        if (values == null) return Enumerable.Repeat(dflt, n).ToList();
        var a = new List<T>(values);
        if (a.Count == 0) return Enumerable.Repeat(dflt, n).ToList();
        if (a.Count >= n) return a.GetRange(0, n);
        var b = new List<T>(a);
        b.AddRange(Enumerable.Repeat(a[a.Count - 1], n - a.Count));
        return b;
    }

    // Index/Plane pairs for valid segments only (after SINGULAR/is_corner exclusion)
    private static(List<int>, List<Plane>) ValidPlaneIndices(Axis axis)
    {
        // The planes list is returned as the axis's own list, not a copy. An index is dropped when
        // axis_type marks it SINGULAR or is_corner is true; indices past the end of those two
        // lists count as valid. For five planes with axis_type[1] = SINGULAR and is_corner[3] =
        // true, the indices are [0, 2, 4].
        var planes = axis?.planes ?? new List<Plane>();
        var a = planes;
        if (a.Count == 0) return (new List<int>(), a);
        int n = a.Count;
        var axisType = axis?.axis_type ?? new List<string>();
        var isCorner = axis?.is_corner ?? new List<bool>();
        var idx = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (i < axisType.Count && axisType[i] == "SINGULAR") continue;
            if (i < isCorner.Count && isCorner[i]) continue;
            idx.Add(i);
        }
        return (idx, a);
    }

    // Point list of a polyline curve. null = unusable.
    private static List<Point3d> PolylinePts(Curve curve)
    {
        // Only a PolylineCurve is accepted; any other curve type, an exception while converting,
        // or fewer than two points gives null, which callers treat as an unusable ring.
        if (curve == null) return null;
        Polyline pl = null;
        try
        {
            var plc = curve as PolylineCurve;
            if (plc != null) pl = plc.ToPolyline();
        }
        catch { pl = null; }
        if (pl == null) return null;
        var pts = new List<Point3d>();
        for (int i = 0; i < pl.Count; i++) pts.Add(pl[i]);
        if (pts.Count < 2) return null;
        return pts;
    }

    // Front seat ring of a tier (its first seat curve).
    // Returns: ring point list (null when unusable), ring centroid x/y, reason
    private static(List<Point3d> ring, double midX, double midY, string reason) FrontRing(Stand2DResult stand2d, int? tierI, List<string> warnings)
    {
        // A null tierI or Stand 2D, or an index past the end of the tier list, yields a null ring
        // plus a reason that callers put into warnings. The centroid is the plain average of the
        // vertices, so a closed ring whose end repeats its start counts that point twice.
        if (stand2d == null || tierI == null) return (null, 0d, 0d, "Stand 2D is not wired");
        var tiers = stand2d.tiers ?? new List<Stand2DTier>();
        if (tiers.Count == 0 || tierI.Value >= tiers.Count) return (null, 0d, 0d, $"Stand 2D holds {tiers.Count} tier(s)");
        var tr = tiers[tierI.Value];
        int trIdx = tr.tier_index;
        // The ring at list position tierI is still used; the warning only flags that the tier
        // reports a different tier_index.
        if (trIdx != tierI.Value && warnings != null)
            warnings.Add($"tier {tierI.Value + 1}: the tread-ring tier reports index {trIdx} instead — check the directional ring alignment.");
        var rings = tr.seat_curves ?? new List<Curve>();
        if (rings.Count == 0) return (null, 0d, 0d, "the tier has no seat rings");
        var pts = PolylinePts(rings[0]);
        if (pts == null) return (null, 0d, 0d, "the front seat ring is not a polyline");
        int n = pts.Count;
        double midX = pts.Sum(p => p.X) / n;
        double midY = pts.Sum(p => p.Y) / n;
        return (pts, midX, midY, "");
    }

    // Second seat ring of a tier — orients the outward normal
    private static List<Point3d> SecondRing(Stand2DResult stand2d, int? tierI)
    {
        // Gives null without a reason in every unusable case; FlipToOutward then orients by the
        // front ring centroid instead.
        if (stand2d?.tiers == null || tierI == null || tierI.Value < 0 || tierI.Value >= stand2d.tiers.Count) return null;
        var tr = stand2d.tiers[tierI.Value];
        var rings = tr?.seat_curves;
        if (rings == null || rings.Count < 2) return null;
        return PolylinePts(rings[1]);
    }

    // Make the normal point outward of the tier: by the stepped points' side when
    // the neighbor ring exists, else by the ring centroid
    private static bool FlipToOutward(double nx, double ny, double mx, double my,
        int i, List<Point3d> front, List<Point3d> ring1, double cx, double cy)
    {
        // Returns true when the caller must negate the normal. The second ring is used only when
        // it has the same point count as the front ring and segment i exists in it: the midpoint
        // of its segment i is projected onto the normal, and a negative projection means the
        // normal points away from the second ring.
        double nl = System.Math.Sqrt(nx * nx + ny * ny);
        if (ring1 != null && ring1.Count == front.Count && i >= 0 && i + 1 < ring1.Count && nl > 1e-9)
        {
            double sx = (ring1[i].X + ring1[i + 1].X) * 0.5;
            double sy = (ring1[i].Y + ring1[i + 1].Y) * 0.5;
            double dot = (nx * (sx - mx) + ny * (sy - my)) / nl;
            // A projection within MinLen of zero is too weak to decide, so control drops to the
            // centroid test below.
            if (System.Math.Abs(dot) > MinLen) return dot < 0;
        }
        // Flips when the normal points toward the front ring centroid. With centroid (0,0),
        // segment midpoint (10,0) and normal (-1,0) the product is -10, so the normal is flipped
        // to (1,0), away from the centre.
        return nx * (mx - cx) + ny * (my - cy) < 0;
    }

    // The nearest forward crossing of a ray with an open polyline.
    // Returns the hit point (z of the hit segment's start point) or null.
    private static Point3d? RayRingHit(double ox, double oy, double dx, double dy, List<Point3d> pts)
    {
        // Solves o + t·d = p_k + u·e with 2D cross products: t is the distance along the ray in
        // multiples of d, and u is the position on the segment. Ray (0,0) direction (1,0) against
        // segment (5,-1)-(5,1) gives den 2, t 5 and u 0.5, so the hit is at (5,0). Parallel
        // segments are skipped, and the smallest forward t wins.
        int n = pts.Count;
        double best = 0; Point3d? hit = null;
        for (int k = 0; k < n - 1; k++)
        {
            double x1 = pts[k].X, y1 = pts[k].Y, x2 = pts[k + 1].X, y2 = pts[k + 1].Y;
            double ex = x2 - x1, ey = y2 - y1;
            double den = dx * ey - dy * ex;
            if (System.Math.Abs(den) < 1e-12) continue;
            double fx = x1 - ox, fy = y1 - oy;
            double t = (fx * ey - fy * ex) / den;
            double u = (fx * dy - fy * dx) / den;
            // The small tolerances accept hits exactly on a vertex, and a ray origin lying on the
            // ring, where t is about 0.
            if (t < -1e-6 || u < -1e-6 || u > 1.000001) continue;
            if (hit != null && t >= best) continue;
            best = t; hit = new Point3d(ox + t * dx, oy + t * dy, pts[k].Z);
        }
        return hit;
    }

    // Nearest ring segment hit by a forward ray (-1 when none)
    private static int RayRingSeg(double ox, double oy, double dx, double dy, List<Point3d> pts)
    {
        // Same intersection test as RayRingHit, but returns the index of the nearest hit segment;
        // FitDiag compares it with the pick's segment index.
        int n = pts.Count, seg = -1; double best = 0;
        for (int k = 0; k < n - 1; k++)
        {
            double x1 = pts[k].X, y1 = pts[k].Y, x2 = pts[k + 1].X, y2 = pts[k + 1].Y;
            double ex = x2 - x1, ey = y2 - y1;
            double den = dx * ey - dy * ex;
            if (System.Math.Abs(den) < 1e-12) continue;
            double fx = x1 - ox, fy = y1 - oy;
            double t = (fx * ey - fy * ex) / den;
            double u = (fx * dy - fy * dx) / den;
            if (t < -1e-6 || u < -1e-6 || u > 1.000001) continue;
            if (seg >= 0 && t >= best) continue;
            best = t; seg = k;
        }
        return seg;
    }

    // Shortest XY distance from a point to an open polyline
    private static double DistToPolylineXY(Point3d p, List<Point3d> pts)
    {
        // Returns double.MaxValue when the list has fewer than two points, since no segment is
        // tested.
        double best = double.MaxValue;
        for (int k = 0; k < pts.Count - 1; k++)
        {
            double x1 = pts[k].X, y1 = pts[k].Y;
            double ex = pts[k + 1].X - x1, ey = pts[k + 1].Y - y1;
            double ll = ex * ex + ey * ey;
            // The projection parameter is clamped to [0, 1] so the distance is measured to the
            // segment and not its infinite line; a zero-length segment is measured to its start
            // point.
            double s = ll < 1e-12 ? 0 : System.Math.Max(0, System.Math.Min(1, ((p.X - x1) * ex + (p.Y - y1) * ey) / ll));
            double fx = x1 + ex * s - p.X, fy = y1 + ey * s - p.Y;
            best = System.Math.Min(best, System.Math.Sqrt(fx * fx + fy * fy));
        }
        return best;
    }

    // Snaps each rect's near/far edges onto the seat rings whose axis-ray
    // crossings lie closest to the rect's two ends: the corners land ON the
    // rings. Returns the number of rects snapped.
    private static int SnapRectsToRings(Stand2DResult stand2d, int ti, List<(Point3d p, Vector3d n, int si)> picks, VomitoryTier lt, double width)
    {
        // The tier is looked up by its reported tier_index first and by list position second. At
        // least two rings are needed, so the near and far edges can land on different rings.
        var tiers = stand2d?.tiers ?? new List<Stand2DTier>();
        var tr = tiers.FirstOrDefault(t => t != null && t.tier_index == ti) ?? (ti < tiers.Count ? tiers[ti] : null);
        var rings = tr?.seat_curves ?? new List<Curve>();
        if (rings.Count < 2 || lt.vomitory_rects == null) return 0;
        var rp = rings.Select(PolylinePts).ToList();
        double hw = width * 0.5;
        int n = 0;
        // Rect i and pick i both come from the same pick list in ProcessTier, so pairing them by
        // index matches each rect with the axis it was built on.
        for (int i = 0; i < System.Math.Min(picks.Count, lt.vomitory_rects.Count); i++)
        {
            var (p0, n0, si) = picks[i];
            var pts = PolylinePts(lt.vomitory_rects[i]);
            if (pts == null || pts.Count < 4) continue;
            double s0 = double.MaxValue, s1 = double.MinValue;
            foreach (var q in pts.Take(4))
            {
                // s is the signed distance of a corner along the pick normal, which is unit length
                // from Centerlines. A rect built with startOffset 800 and length 2400 gives s0 =
                // 800 and s1 = 3200.
                double s = (q.X - p0.X) * n0.X + (q.Y - p0.Y) * n0.Y;
                s0 = System.Math.Min(s0, s); s1 = System.Math.Max(s1, s);
            }
            int a = -1, b = -1; double da = double.MaxValue, db = double.MaxValue;
            for (int k = 0; k < rp.Count; k++)
            {
                if (rp[k] == null) continue;
                var hit = RayRingHit(p0.X, p0.Y, n0.X, n0.Y, rp[k]);
                if (hit == null) continue;
                double s = (hit.Value.X - p0.X) * n0.X + (hit.Value.Y - p0.Y) * n0.Y;
                // Ring a is the ring whose centre-ray hit lies closest to the rect's near end, and
                // ring b the one closest to its far end.
                if (System.Math.Abs(s - s0) < da) { da = System.Math.Abs(s - s0); a = k; }
                if (System.Math.Abs(s - s1) < db) { db = System.Math.Abs(s - s1); b = k; }
            }
            if (a < 0 || b < 0 || a == b) continue;
            // The perpendicular (-n.y, n.x) is the same one VomitoryRect uses, so the +hw rays
            // trace that rect's c0/c1 side. The corners are rebuilt as A, C, D, B, which keeps
            // VomitoryRect's corner order: near +side, far +side, far −side, near −side.
            double px = -n0.Y, py = n0.X;
            var wA = RayRingHit(p0.X + px * hw, p0.Y + py * hw, n0.X, n0.Y, rp[a]);
            var wB0 = RayRingHit(p0.X - px * hw, p0.Y - py * hw, n0.X, n0.Y, rp[a]);
            var wC = RayRingHit(p0.X + px * hw, p0.Y + py * hw, n0.X, n0.Y, rp[b]);
            var wD = RayRingHit(p0.X - px * hw, p0.Y - py * hw, n0.X, n0.Y, rp[b]);
            if (wA == null || wB0 == null || wC == null || wD == null) continue;
            // Every snapped corner takes the original rect's Z, so snapping moves the rect only in
            // plan.
            double vz = pts[0].Z;
            Point3d WP(Point3d? h) => new Point3d(h.Value.X, h.Value.Y, vz);
            var cA = WP(wA); var cC = WP(wC);
            var cD = WP(wD); var cB = WP(wB0);
            // A rect already sitting on its rings within 1e-6 is left alone and not counted as
            // snapped.
            if (cA.DistanceTo(pts[0]) < 1e-6 && cC.DistanceTo(pts[1]) < 1e-6 && cD.DistanceTo(pts[2]) < 1e-6 && cB.DistanceTo(pts[3]) < 1e-6) continue;
            lt.vomitory_rects[i] = new Polyline(new[] { cA, cC, cD, cB, cA }).ToPolylineCurve();
            n++;
        }
        return n;
    }

    // Diagnostics (ANTLION_VOM_FITDIAG=1): per vomitory, rings whose crossings
    // leave the pick's segment (VOMFIT), rect edges that sit off their rings
    // (VOMEDGE) and seat-cut vs wall skew along the ring (VOMSKEW).
    private static List<string> FitDiag(Stand2DResult stand2d, int ti, List<(Point3d p, Vector3d n, int si)> picks, VomitoryTier lt, double width)
    {
        // Reads only; it leaves the rects unchanged and returns lines for the chatter output. The
        // rings checked for VOMFIT run from the 0-based start tread to one past end_tread, clamped
        // to the ring count: start_tread 3, end_tread 7 and 10 rings give rings 2 to 8.
        var lines = new List<string>();
        var tiers2 = stand2d?.tiers ?? new List<Stand2DTier>();
        var tr = tiers2.FirstOrDefault(t => t != null && t.tier_index == ti) ?? (ti < tiers2.Count ? tiers2[ti] : null);
        var rings = tr?.seat_curves ?? new List<Curve>();
        if (rings.Count < 2) return lines;
        // start_tread is stored 1-based by ProcessTier, hence the minus one; when metadata lacks
        // these keys, all rings are checked.
        int st; object s0; if (lt.metadata != null && lt.metadata.TryGetValue("start_tread", out s0)) st = Convert.ToInt32(s0) - 1; else st = 0;
        int en; object e0; if (lt.metadata != null && lt.metadata.TryGetValue("end_tread", out e0)) en = Convert.ToInt32(e0); else en = rings.Count - 1;
        int a = System.Math.Max(0, st);
        int b = System.Math.Min(rings.Count - 1, en + 1);
        double hw = width * 0.5;
        var ringPts = rings.Select(PolylinePts).ToList();
        for (int i = 0; i < picks.Count; i++)
        {
            var (p0, n0, seg) = picks[i];
            double px = -n0.Y, py = n0.X;
            int overshoot = 0, maxDev = 0;
            var segsL = new List<string>();
            for (int r = a; r <= b; r++)
            {
                var pts = ringPts[r];
                if (pts == null) continue;
                int cl = RayRingSeg(p0.X, p0.Y, n0.X, n0.Y, pts);
                int eL = RayRingSeg(p0.X + px * hw, p0.Y + py * hw, n0.X, n0.Y, pts);
                int eR = RayRingSeg(p0.X - px * hw, p0.Y - py * hw, n0.X, n0.Y, pts);
                // A ring counts as overshooting when the left-edge, centre or right-edge ray meets
                // a segment other than the pick's; with the plane-derived segment index -1, any
                // hit counts. maxDev keeps the largest index gap seen.
                if ((eL >= 0 && eL != seg) || (eR >= 0 && eR != seg) || (cl >= 0 && cl != seg)) overshoot++;
                foreach (int v in new int[] { eL, cl, eR })
                    if (v >= 0) maxDev = System.Math.Max(maxDev, System.Math.Abs(v - seg));
                segsL.Add($"r{r}:{eL}/{cl}/{eR}");
            }
            if (overshoot > 0)
                lines.Add($"VOMFIT tier{ti} vom{i} seg{seg}: {overshoot}/{b - a + 1} ring(s) leave the segment (max {maxDev} seg) [{string.Join(" ", segsL)}]");
            // near/far edges must sit on the rings nearest the rect's ends
            var lp = PolylinePts(lt.vomitory_rects?.ElementAtOrDefault(i));
            if (lp == null || lp.Count < 4) continue;
            // Near and far extents are measured the same way as in SnapRectsToRings. Corners 0 and
            // 3 form the near edge and 1 and 2 the far edge, and either edge further than 20 mm
            // from its nearest ring is reported.
            double f0 = double.MaxValue, f1 = double.MinValue;
            foreach (var q in lp.Take(4))
            {
                double s = (q.X - p0.X) * n0.X + (q.Y - p0.Y) * n0.Y;
                f0 = System.Math.Min(f0, s); f1 = System.Math.Max(f1, s);
            }
            double bestA = double.MaxValue, bestB = double.MaxValue; int ra = -1, rb = -1;
            for (int r = 0; r < ringPts.Count; r++)
            {
                var hit = ringPts[r] == null ? null : RayRingHit(p0.X, p0.Y, n0.X, n0.Y, ringPts[r]);
                if (hit == null) continue;
                double s = (hit.Value.X - p0.X) * n0.X + (hit.Value.Y - p0.Y) * n0.Y;
                if (System.Math.Abs(s - f0) < bestA) { bestA = System.Math.Abs(s - f0); ra = r; }
                if (System.Math.Abs(s - f1) < bestB) { bestB = System.Math.Abs(s - f1); rb = r; }
            }
            if (ra < 0 || rb < 0) continue;
            double da = System.Math.Max(DistToPolylineXY(lp[0], ringPts[ra]), DistToPolylineXY(lp[3], ringPts[ra]));
            double db = System.Math.Max(DistToPolylineXY(lp[1], ringPts[rb]), DistToPolylineXY(lp[2], ringPts[rb]));
            if (da > Units.L(20d) || db > Units.L(20d))
                lines.Add($"VOMEDGE tier{ti} vom{i} seg{seg}: near edge off ring r{ra} by {da:F0} / far edge off ring r{rb} by {db:F0} (t0={f0:F0} t1={f1:F0})");
            // seat-cut squareness: the rect's width edge against the front ring tangent
            var ring0 = ringPts[0];
            if (ring0 == null || seg < 0 || seg + 1 >= ring0.Count) continue;
            // The front ring's segment at the pick's index serves as the reference tangent for the
            // squareness check.
            double ux0 = ring0[seg + 1].X - ring0[seg].X, uy0 = ring0[seg + 1].Y - ring0[seg].Y;
            double uln = System.Math.Sqrt(ux0 * ux0 + uy0 * uy0);
            if (uln <= 1e-9) continue;
            ux0 /= uln; uy0 /= uln;
            double rmx = lp.Take(4).Average(c => c.X), rmy = lp.Take(4).Average(c => c.Y);
            double eNx = lp[1].X - lp[0].X, eNy = lp[1].Y - lp[0].Y, eNl = System.Math.Sqrt(eNx * eNx + eNy * eNy);
            double eFx = lp[3].X - lp[0].X, eFy = lp[3].Y - lp[0].Y, eFl = System.Math.Sqrt(eFx * eFx + eFy * eFy);
            // Whichever rect edge from corner 0 runs more nearly along that tangent is taken as
            // the width edge. wpP and wpM are the ends of an edge of that length centred on the
            // rect's middle.
            bool nearIsEnd = System.Math.Abs(eNx / eNl * ux0 + eNy / eNl * uy0) >= System.Math.Abs(eFx / eFl * ux0 + eFy / eFl * uy0);
            double wdx = nearIsEnd ? eNx / eNl : eFx / eFl, wdy = nearIsEnd ? eNy / eNl : eFy / eFl;
            double wedge = nearIsEnd ? eNl : eFl, ehLen = wedge * 0.5;
            var wpP = (rmx + wdx * ehLen, rmy + wdy * ehLen);
            var wpM = (rmx - wdx * ehLen, rmy - wdy * ehLen);
            // Takes the ring's tangent at the pick's segment, or at its last segment when the ring
            // is shorter. turnDeg is that tangent's angle from the front ring tangent, and the two
            // gaps are the along-tangent offsets from the given corners to wpP and wpM; a
            // zero-length segment gives n/a.
            string CCU(int r, Point3d cP, Point3d cM, out double turnDeg)
            {
                var pts = ringPts[r];
                int m = System.Math.Min(seg, pts.Count - 2);
                double tx = pts[m + 1].X - pts[m].X, ty = pts[m + 1].Y - pts[m].Y;
                double l = System.Math.Sqrt(tx * tx + ty * ty);
                turnDeg = 0;
                if (l < 1e-9) return "n/a";
                tx /= l; ty /= l;
                turnDeg = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, tx * ux0 + ty * uy0))) * 180 / System.Math.PI;
                double gapP = (wpP.Item1 - cP.X) * tx + (wpP.Item2 - cP.Y) * ty;
                double gapM = (wpM.Item1 - cM.X) * tx + (wpM.Item2 - cM.Y) * ty;
                return $"+{gapP:F0}/−{gapM:F0}";
            }
            string cuA = CCU(ra, lp[0], lp[3], out double tA);
            string cuB = CCU(rb, lp[1], lp[2], out double tB);
            double axisAng = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, System.Math.Abs(p0.X * ux0 + p0.Y * uy0)))) * 180 / System.Math.PI;
            if (System.Math.Max(tA, tB) > 1 || System.Math.Abs(90 - axisAng) > 1)
                lines.Add($"VOMSKEW tier{ti} vom{i} seg{seg}: seat-cut vs wall gap along ring — near r{ra} {cuA} / far r{rb} {cuB} {Units.Label}; " +
                    $"seg tangent turns r0→r{ra} {tA:F1}° r0→r{rb} {tB:F1}°; axis d vs r0 tangent {axisAng:F1}° (90 = square); width edge {wedge:F0}");
        }
        return lines;
    }

    // Moves tier 1's picks onto this tier's front ring: by segment index when the
    // rings share tier 1's segmentation, else by a ray along the pick's normal.
    private static List<(Point3d, Vector3d, int)> RaycastCenters(List<(Point3d p, Vector3d n, int si)> basePicks, Stand2DResult stand2d, int tierI, List<string> warnings)
    {
        // With no usable front ring, the tier keeps copies of the tier 1 picks and a warning says
        // so. RunVomitory001 passes every tier 1 centre here, before striding, so stride and start
        // index are applied to the result afterwards.
        var (ring, cx, cy, reason) = FrontRing(stand2d, tierI, warnings);
        if (ring == null)
        {
            if (warnings != null && stand2d != null)
                warnings.Add($"tier {tierI + 1}: front seat ring unavailable ({reason}) - vomitory axes keep the tier 1 position " +
                    $"instead of following this tier's rings.");
            return new List<(Point3d, Vector3d, int)>(basePicks);
        }
        var result = new List<(Point3d, Vector3d, int)>();
        // Warnings are not passed, so a tier 1 index-mismatch warning is not repeated for every
        // tier; -1 for an unusable tier 1 ring makes the point counts never match.
        int f0Cnt = FrontRing(stand2d, 0, null).ring?.Count ?? -1;
        // Matching by segment index requires every pick to carry a ring segment index (no -1 from
        // the plane path), each such segment to exist on this ring, and this ring to have as many
        // points as tier 1's.
        bool rawAligned = basePicks.Count > 0 && basePicks.All(p => p.Item3 >= 0)
            && basePicks.Max(p => p.Item3) + 1 < ring.Count && ring.Count == f0Cnt;
        if (rawAligned)
        {
            var ring1 = SecondRing(stand2d, tierI);
            foreach (var (p, n0, si) in basePicks)
            {
                int idx = si;
                // In the matched case the centre is the midpoint of the same-numbered segment on
                // this tier's ring, with a fresh outward normal from its tangent.
                var p0 = ring[idx]; var p1 = ring[idx + 1];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y, dl = System.Math.Sqrt(dx * dx + dy * dy);
                var mid = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, p0.Z);
                // A zero-length segment keeps tier 1's normal instead.
                Vector3d nn = n0;
                if (dl > 1e-9)
                {
                    double ox = -dy, oy = dx;
                    if (FlipToOutward(ox, oy, mid.X, mid.Y, idx, ring, ring1, cx, cy)) { ox = -ox; oy = -oy; }
                    nn = new Vector3d(ox / dl, oy / dl, 0);
                }
                result.Add((mid, nn, idx));
            }
            return result;
        }
        if (warnings != null)
        {
            warnings.Add($"[INFO] tier {tierI + 1}: ring has {ring.Count} points, tier 1 ring has " +
                $"{(f0Cnt >= 0 ? f0Cnt.ToString(System.Globalization.CultureInfo.InvariantCulture) : "none")} (not the same) - " +
                $"aligned by ray from tier 1 instead of by bay number (rays can drift a bay on fan-shaped bowls).");
        }
        int fallback = 0;
        foreach (var (p, n0, si) in basePicks)
        {
            // In the ray case, each tier 1 centre is shot along its tier 1 normal to the nearest
            // forward ring crossing. The normal and segment index stay those of tier 1, and a miss
            // keeps the tier 1 point unchanged.
            var hit = RayRingHit(p.X, p.Y, n0.X, n0.Y, ring); // nearest forward ring segment
            if (hit != null) result.Add((hit.Value, n0, si));
            else { result.Add((p, n0, si)); fallback++; }
        }
        if (fallback > 0 && warnings != null)
            warnings.Add($"tier {tierI + 1} alignment: {fallback} pick rays outside ring — tier 1 position fallback.");
        return result;
    }

    // Segment centers with outward normals: from the tier's front seat ring when
    // Stand 2D provides one, else from consecutive valid axis planes (seg -1).
    private static List<(Point3d p, Vector3d n, int si)> Centerlines(Axis axis, int? tierI, Stand2DResult stand2d, List<string> warnings)
    {
        // Fewer than two valid planes gives no centres at all, even when a ring is available.
        var (valid, planes) = ValidPlaneIndices(axis);
        if (valid.Count < 2) return new List<(Point3d, Vector3d, int)>();
        bool isClosed = axis != null && axis.is_closed;
        var segs = new List<(int, int)>();
        for (int i = 0; i < valid.Count - 1; i++) segs.Add((valid[i], valid[i + 1]));
        // The closing segment is added only from three valid planes up; with two it would merely
        // repeat the single segment in reverse.
        if (isClosed && valid.Count >= 3) segs.Add((valid[valid.Count - 1], valid[0]));
        var (ring, cx, cy, reason) = FrontRing(stand2d, tierI, warnings);
        var result = new List<(Point3d, Vector3d, int)>();
        if (ring != null)
        {
            var ring1 = SecondRing(stand2d, tierI);
            int n = ring.Count;
            // One centre per non-degenerate ring segment, tagged with its segment index; skipped
            // zero-length segments mean list position and segment index can differ.
            for (int i = 0; i < n - 1; i++)
            {
                var p0 = ring[i]; var p1 = ring[i + 1];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                double dl = System.Math.Sqrt(dx * dx + dy * dy);
                if (dl < 1e-9) continue;
                double px = (p0.X + p1.X) * 0.5, py = (p0.Y + p1.Y) * 0.5;
                var mid = new Point3d(px, py, p0.Z);
                // outward normal: rotate the ring tangent, oriented by the second ring
                double ox = -dy, oy = dx;
                // The rotated tangent (-dy, dx) has length dl, so dividing by dl below yields a
                // unit normal.
                if (FlipToOutward(ox, oy, px, py, i, ring, ring1, cx, cy)) { ox = -ox; oy = -oy; }
                result.Add((mid, new Vector3d(ox / dl, oy / dl, 0), i));
            }
            return result;
        }
        // Plane path: the centre is the midpoint of the two plane origins, and the normal is the
        // XY sum of their X axes, unitized. The -1 segment index makes RaycastCenters use rays and
        // gives an empty axis type in the tier output.
        foreach (var sg in segs)
        {
            var pl = planes; // index lookup
            int a = sg.Item1, b = sg.Item2;
            var pta = pl[a]; var ptb = pl[b];
            var p0 = pta.Origin; var p1 = ptb.Origin;
            var mid = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5);
            var x0 = pta.XAxis; var x1 = ptb.XAxis;
            var sum = new Vector3d(x0.X + x1.X, x0.Y + x1.Y, 0);
            // When the two X axes cancel, the first plane's X axis is used; if that is vertical
            // too, the segment produces no centre.
            if (sum.Length < 1e-9) sum = new Vector3d(x0.X, x0.Y, 0);
            if (sum.Length < 1e-9) continue;
            sum.Unitize();
            result.Add((mid, sum, -1));
        }
        return result;
    }

    /// <summary>
    /// A stride below 1 becomes 1 and a negative offset becomes 0. For 7 centres, stride 2 and
    /// offset 1, the picks are indices 1, 3 and 5; an offset at or past the count gives an empty
    /// list.
    /// </summary>
    private static List<(Point3d p, Vector3d n, int si)> StridePick(List<(Point3d p, Vector3d n, int si)> centers, int stride, int offset = 0)
    {
        int s = stride >= 1 ? stride : 1;
        int off = offset >= 0 ? offset : 0;
        var result = new List<(Point3d, Vector3d, int)>();
        int idx = off;
        while (idx < centers.Count) { result.Add(centers[idx]); idx += s; }
        return result;
    }

    // Basic vomitory length: from the start tread, the first tread whose nosing
    // rises (along the section's up axis, or by summed risers) at least
    // minClearance above the start nosing plus the slab. Returns the offset to
    // the start tread, the run length, the end tread, whether the clearance was
    // met and the 0-based start tread; null when nothing can be generated.
    private static (double startOffset, double length, int endTread, bool met, int st)? VomitoryLength(List<Row> rows, int startTread, double minClearance, Plane? sectionPlane, double slabT)
    {
        // startTread is 1-based, and 0 or less means the first tread; a start past the last row
        // gives null.
        int n = rows.Count;
        // The start tread's index st is kept 0-based from here on, and it is returned as the last
        // tuple member.
        int st = (startTread > 0 ? startTread : 1) - 1;
        if (st < 0) st = 0;
        if (st >= n) return null;
        Point3d origin = rows[st].nosing_point;
        double startOffset = 0d;
        // The offset sums tread depths of rows 0 through st inclusive, skipping missing and zero
        // depths, so the rect begins past the start tread.
        for (int i = 0; i <= st; i++)
        {
            var depth = rows[i].tread_depth;
            if (depth.HasValue && depth.Value != 0d) startOffset += depth.Value;
        }
        int end = n - 1;
        bool met = false;
        // With a section plane, rise is the nosing's height gain along the plane's Y axis measured
        // from the start nosing. Rising 400 per row with clearance 2400 and slab 150 needs 2550,
        // first reached 7 rows on (2800), so end = st + 7.
        Vector3d? up = sectionPlane.HasValue ? sectionPlane.Value.YAxis : (Vector3d?)null;
        if (up.HasValue)
        {
            for (int i = st; i < n; i++)
            {
                var nose = rows[i].nosing_point;
                double rise = (nose.X - origin.X) * up.Value.X + (nose.Y - origin.Y) * up.Value.Y + (nose.Z - origin.Z) * up.Value.Z;
                if (rise - slabT >= minClearance) { end = i; met = true; break; }
            }
        }
        else
        {
            // Without a plane, riser heights are summed from the start row itself. A missing riser
            // ends the search at that row with the clearance unmet, and if it is never met, end
            // stays the last row.
            double rise = 0d;
            for (int i = st; i < n; i++)
            {
                var riser = rows[i].riser_height;
                if (!riser.HasValue) { end = i; break; }
                rise += System.Math.Abs(riser.Value);
                if (rise - slabT >= minClearance) { end = i; met = true; break; }
            }
        }
        double length = 0d;
        // The length covers treads st+1 through end. When end equals st it is zero, and null is
        // returned so no rect is drawn.
        for (int i = st + 1; i <= end; i++)
        {
            var depth = rows[i].tread_depth;
            if (depth.HasValue && depth.Value != 0d) length += depth.Value;
        }
        if (length < MinLen) return null;
        return (startOffset, length, end, met, st);
    }

    // Plan rectangle along the direction from startOffset to startOffset + length
    private static Curve VomitoryRect(Point3d origin, Vector3d direction, double startOffset, double length, double width)
    {
        // The perpendicular points to the left of the direction. Corners run near left, far left,
        // far right, near right and close back on the first, all at the origin's Z. The distances
        // equal startOffset and length only when the direction is unit length.
        var perp = new Vector3d(-direction.Y, direction.X, 0);
        double half = (width > 0 ? width : WidthDefault) * 0.5;
        Point3d Corner(double t, double sign) => new Point3d(
            origin.X + direction.X * t + perp.X * half * sign,
            origin.Y + direction.Y * t + perp.Y * half * sign,
            origin.Z);
        double t0 = startOffset, t1 = startOffset + length;
        var c0 = Corner(t0, 1); var c1 = Corner(t1, 1);
        var c2 = Corner(t1, -1); var c3 = Corner(t0, -1);
        return new Polyline(new[] { c0, c1, c2, c3, c0 }).ToPolylineCurve();
    }

    // Stepped section profile: tread front point then nosing, row by row
    private static Curve SectionProfile(StandSection section)
    {
        // Gives two points per row, tread front then nosing, so the polyline steps row by row.
        var rows = section?.rows ?? new List<Row>();
        if (rows.Count == 0) return null;
        Plane? plane = section == null ? (Plane?)null : section.section_plane;
        Vector3d xAxis = plane.HasValue ? plane.Value.XAxis : new Vector3d(1, 0, 0);
        var pts = new List<Point3d>();
        foreach (var row in rows)
        {
            var nose = row.nosing_point;
            Point3d front;
            if (row.tread_front_point.HasValue) front = row.tread_front_point.Value;
            else
            {
                // A row without a tread front point is given one by stepping back its depth along
                // the section X axis, or world X without a plane; a missing depth puts the front
                // on the nosing.
                double depth = row.tread_depth.GetValueOrDefault();
                front = new Point3d(nose.X - depth * xAxis.X, nose.Y - depth * xAxis.Y, nose.Z - depth * xAxis.Z);
            }
            pts.Add(front);
            pts.Add(nose);
        }
        if (pts.Count < 2) return null;
        return new Polyline(pts).ToPolylineCurve();
    }

    // Bounding rectangle (in the section plane) of the nosings st..end
    private static Curve VomitorySectionRect(StandSection section, int st, int end, double width)
    {
        // Needs at least two rows (end > st) to form a rectangle. Nosings are projected into
        // section-plane coordinates, boxed by their min and max, and mapped back through W;
        // without a plane, world X and Z act as the axes.
        var rows = section?.rows ?? new List<Row>();
        int n = rows.Count;
        if (n == 0 || st < 0 || end < st || end >= n) return null;
        Plane? plane = section == null ? (Plane?)null : section.section_plane;
        Point3d orig = plane.HasValue ? plane.Value.Origin : new Point3d(0, 0, 0);
        Vector3d xax = plane.HasValue ? plane.Value.XAxis : new Vector3d(1, 0, 0);
        Vector3d yax = plane.HasValue ? plane.Value.YAxis : new Vector3d(0, 0, 1);
        Point3d W(double x, double y) => new Point3d(
            orig.X + xax.X * x + yax.X * y,
            orig.Y + xax.Y * x + yax.Y * y,
            orig.Z + xax.Z * x + yax.Z * y);
        var xs = new List<double>();
        var ys = new List<double>();
        for (int i = st; i <= end; i++)
        {
            var nose = rows[i].nosing_point;
            double dx = nose.X - orig.X, dy = nose.Y - orig.Y, dz = nose.Z - orig.Z;
            xs.Add(dx * xax.X + dy * xax.Y + dz * xax.Z);
            ys.Add(dx * yax.X + dy * yax.Y + dz * yax.Z);
        }
        if (xs.Count < 2) return null;
        double x0 = xs.Min(), x1 = xs.Max();
        double y0 = ys.Min(), y1 = ys.Max();
        return new Polyline(new[] { W(x0, y0), W(x1, y0), W(x1, y1), W(x0, y1), W(x0, y0) }).ToPolylineCurve();
    }

    // Descent calculation for one tier. null when the requested type has no
    // drop (Type 1); gateFailed / zUnresolved mark a BASIC fallback.
    internal static DescentCalc Descent(int ti, List<Row> rows, int st, List<StandSection> allSections, int vomTypeReq, double vomDrop, double landD, double rampSlope, bool midLanding, double midLandD, double minClearance, double stairClearance, double slabT)
    {
        // The caller keeps building a basic vomitory whenever the result is null, gateFailed or
        // zUnresolved.
        if (!VomitoryDescent.HasDrop(vomTypeReq)) return null;
        var calc = new DescentCalc { kind = VomitoryDescent.KindName(vomTypeReq) };
        // A user-drop type is gated on the supplied drop; the other types derive the drop from all
        // sections at the start tread. The gate tuple holds pass/fail, the drop delta and a
        // reason.
        var gate = VomitoryDescent.IsUserDrop(vomTypeReq)
            ? VomitoryDescent.GateDrop(vomDrop, ti)
            : VomitoryDescent.GateAuto(allSections, ti, st);
        calc.gateWhy = gate.Item3;
        if (!gate.Item1)
        {
            calc.gateFailed = true;
            return calc;
        }
        var treadZ = VomitoryDescent.TreadZ(allSections, ti, out Point3d _);
        if (treadZ == null || treadZ.Count == 0 || rows.Count == 0)
        {
            calc.zUnresolved = true;
            return calc;
        }
        int ri = System.Math.Max(0, System.Math.Min(st, rows.Count - 1));
        calc.typeApplied = vomTypeReq;
        calc.delta = gate.Item2;
        // Both the row index and the tread-height index are clamped to valid ranges, so a start
        // beyond either list uses its last entry. The cut starts delta below the start tread's
        // height.
        calc.cutZ0 = treadZ[System.Math.Max(0, System.Math.Min(st, treadZ.Count - 1))] - calc.delta;
        bool removeFirst = calc.typeApplied == 2;
        double? firstDepth = rows[ri].tread_depth;
        // Type 2 removes the first tread: d1 is its depth when above 1 mm, otherwise 0, and d1
        // stays 0 for the other types.
        calc.d1 = removeFirst && firstDepth.HasValue && firstDepth.Value > Units.L(1d) ? firstDepth.Value : 0d;
        if (removeFirst)
        {
            calc.landTop = System.Math.Max(landD > Units.L(1d) ? landD : 0d, calc.d1);
            calc.landOver = System.Math.Max(0d, calc.landTop - calc.d1);
        }
        else
        {
            // For type 2 the top landing is at least the removed tread, and landOver is only the
            // extra beyond it: landD 0 with d1 900 gives landTop 900 and landOver 0, while landD
            // 1500 gives landOver 600. Other types default to a code minimum and flag a smaller
            // landD.
            calc.landMin = VomitoryDescent.IsRamp(calc.typeApplied) ? VomitoryDescent.MidLandDepthRamp : VomitoryDescent.MidLandDepthStair;
            calc.landTop = landD > Units.L(1d) ? landD : calc.landMin;
            calc.landOver = calc.landTop;
            calc.landBelowMin = calc.landTop < calc.landMin - 1e-6;
        }
        calc.plan = VomitoryDescent.MakePlan(VomitoryDescent.IsRamp(calc.typeApplied), calc.delta, rampSlope, midLanding, midLandD);
        // The going passed on is the first tread depth, or 1000 mm when it is missing or 1 mm or
        // less.
        double going = firstDepth.HasValue && firstDepth.Value > Units.L(1d) ? firstDepth.Value : Units.L(1000d);
        var (endNeed, unmet, lines) = VomitoryDescent.EndNeed(treadZ, rows, st, calc.plan, calc.landOver, minClearance, stairClearance, going, slabT);
        calc.endNeed = endNeed;
        calc.unmet = unmet;
        calc.lines = lines;
        return calc;
    }

    /// <summary>
    /// Overwrites any existing keys. Lengths are rounded with Q1 and the riser with Q3; ramp_slope
    /// is 0 for a stair plan.
    /// </summary>
    internal static void WriteDescentMeta(Dictionary<string, object> meta, int typeApplied, double delta, double stairClearance, double cutZ0, VomitoryDescent.Plan plan, double landTop, double d1)
    {
        meta["stair_delta"] = Q1(delta);
        meta["stair_clearance"] = Q1(stairClearance);
        meta["vom_cut_z0"] = Q1(cutZ0);
        meta["descent_kind"] = plan.ramp ? "RAMP" : "STAIR";
        meta["descent_run"] = Q1(plan.run);
        meta["descent_steps"] = plan.steps;
        meta["descent_riser"] = Q3(plan.riser);
        meta["descent_going"] = Q1(plan.going);
        meta["ramp_slope"] = plan.ramp ? plan.slope : 0d;
        meta["land_depth"] = Q1(landTop);
        meta["first_tread_depth"] = Q1(d1);
        meta["remove_first_tread"] = typeApplied == 2 ? 1 : 0;
        // Mid-landings sit between flights, so their count is flights minus one, floored at 0.
        meta["mid_land_count"] = System.Math.Max(0, plan.flights - 1);
        meta["mid_land_depth"] = Q1(plan.midDepth);
        meta["flight_steps"] = string.Join(",", plan.flightSteps);
    }

    // Descent metadata for a user-drawn rect from the tier's set_* settings.
    // The rect keeps its drawn rows; shortBy reports the rows missing for headroom.
    internal static Dictionary<string, object> CustomDescentMeta(List<StandSection> sections, int ti, int st, int end, bool isOpening, Dictionary<string, object> tierSet, out DescentCalc calc, out int shortBy)
    {
        // Falls back to the given default when the key is missing, null or cannot be converted to
        // a double.
        double D(string k, double dflt)
        {
            if (tierSet.TryGetValue(k, out object v) && v != null)
            {
                try { return Convert.ToDouble(v); }
                catch { }
            }
            return dflt;
        }
        calc = null;
        shortBy = 0;
        var meta = new Dictionary<string, object>();
        // With no settings or no set_vom_type key, an empty dictionary is returned, so the rect
        // carries no vom_type at all.
        if (tierSet == null || !tierSet.TryGetValue(SetVomType, out object rawType) || rawType == null) return meta;
        int req = (int)System.Math.Round(D(SetVomType, 1d));
        // The type is rounded to an integer, and anything outside 1–4 becomes type 1.
        if (req < 1 || req > 4) req = 1;
        meta["vom_type_requested"] = req;
        // Type 1 is recorded, with a reason, for a rect without an opening edge, a type with no
        // drop, a tier index outside the sections, or a negative start row.
        if (!isOpening || !VomitoryDescent.HasDrop(req) || ti < 0 || ti >= sections.Count || st < 0)
        {
            meta["vom_type"] = 1;
            meta["vom_type_why"] = !isOpening
                ? "custom rect without an opening edge (corridor bar or closed end) - BASIC"
                : "requested " + VomitoryDescent.KindName(req);
            return meta;
        }
        var section = sections[ti];
        var rows = section?.rows ?? new List<Row>();
        // Defaults mirror RunVomitory001: ramp slope 12, mid-landing on when the stored value
        // exceeds 0.5, and the default clearance; the slab falls back to 150 mm.
        double slabT = section != null && section.slab_thickness > 0 ? section.slab_thickness : SlabDefault;
        double stairClearance = D(SetStairClearance, VomitoryDescent.StairClearanceDefault);
        var d = Descent(ti, rows, st, sections, req, D(SetDrop, 0d), D(SetLandD, 0d), D(SetRampSlope, 12d),
            D(SetMidLanding, 1d) > 0.5, D(SetMidLandD, 0d), D(SetMinClearance, ClearanceDefault), stairClearance, slabT);
        calc = d;
        if (d == null || d.gateFailed || d.zUnresolved)
        {
            meta["vom_type"] = 1;
            meta["vom_type_why"] = VomitoryDescent.KindName(req) + " requested -> " + (d == null ? "no descent"
                : d.gateFailed ? "gate failed, BASIC fallback: " + d.gateWhy
                : "tread z unresolved, BASIC fallback");
            return meta;
        }
        meta["vom_type"] = d.typeApplied;
        // The drawn rect is not lengthened; shortBy only reports the shortfall, so a drawn end of
        // 6 against a needed end of 9 gives 3.
        if (end < d.endNeed) shortBy = d.endNeed - end;
        meta["vom_type_why"] = $"{d.kind} ok ({d.gateWhy}) · custom rect rows {st}..{end} kept as drawn"
            + (shortBy > 0 ? $" (headroom needs ..{d.endNeed})" : "")
            + $" · top landing {F(d.landTop, "0")}{Units.Label} · {d.plan.Describe()}";
        WriteDescentMeta(meta, d.typeApplied, d.delta, stairClearance, d.cutZ0, d.plan, d.landTop, d.d1);
        return meta;
    }

    // One tier: basic vomitory length, optional descent, rects per pick,
    // section profile and section rect.
    private static (VomitoryTier tier, string log, List<string> warnings, Curve sectionCurve, Curve sectionRect) ProcessTier(
        int ti, StandSection section, List<(Point3d p, Vector3d n, int si)> picks, double width, int startTread, double minClearance,
        List<string> axisType, List<StandSection> allSections, int vomTypeReq, double stairClearance, double vomDrop,
        double landD, double rampSlope, bool midLanding, double midLandD)
    {
        // A tier without rows returns an empty tier and no profile or section rect, and its
        // metadata still records the pick count.
        var warnings = new List<string>();
        var rows = section?.rows ?? new List<Row>();
        double slabT = section != null && section.slab_thickness > 0 ? section.slab_thickness : SlabDefault;
        if (rows.Count == 0)
        {
            warnings.Add($"tier {ti + 1}: Stand Sections has no rows for this tier — no vomitory generated.");
            var emptyTier = new VomitoryTier
            {
                tier_index = ti,
                vomitory_rects = new List<Curve>(),
                metadata = new Dictionary<string, object> { { "center_count", picks.Count }, { "vomitory_count", 0 } }
            };
            return (emptyTier, $"tier{ti}: no section -> 0 vomitories", warnings, null, null);
        }
        var profile = SectionProfile(section);
        // When no length can be made, the profile is still returned so the section output shows
        // the tier.
        var lenRes = VomitoryLength(rows, startTread, minClearance, section.section_plane, slabT);
        if (lenRes == null)
        {
            warnings.Add($"tier {ti + 1}: Vom Start Treads ({startTread}) >= tread count({rows.Count}) or zero length — not generated.");
            var skipTier = new VomitoryTier
            {
                tier_index = ti,
                vomitory_rects = new List<Curve>(),
                metadata = new Dictionary<string, object> { { "center_count", picks.Count }, { "vomitory_count", 0 } }
            };
            return (skipTier, $"tier{ti}: not generated (start_tread)", warnings, profile, null);
        }
        var (startOffset, length, endTread, met, st) = lenRes.Value;
        bool unmetBasic = !met;
        bool unmetDescent = false;
        int typeApplied = 1;
        // This reason stays only when Descent returns null, meaning the requested type has no
        // drop; every other path overwrites it.
        string why = "requested " + VomitoryDescent.KindName(vomTypeReq);
        double delta = 0d, cutZ0 = 0d, landTop = 0d, d1 = 0d;
        VomitoryDescent.Plan plan = null;
        var descentLines = new List<string>();
        var calc = Descent(ti, rows, st, allSections, vomTypeReq, vomDrop, landD, rampSlope, midLanding, midLandD, minClearance, stairClearance, slabT);
        if (calc != null)
        {
            string kind = calc.kind;
            if (calc.gateFailed)
            {
                why = kind + " requested -> gate failed, BASIC fallback: " + calc.gateWhy;
                warnings.Add($"tier {ti + 1}: Vom Type Mode {vomTypeReq} ({kind}) requested but the descent conditions are not met — built as Type 1 ({calc.gateWhy}).");
            }
            else if (calc.zUnresolved)
            {
                why = kind + " requested -> tread z unresolved, BASIC fallback";
                warnings.Add($"tier {ti + 1}: Vom Type Mode {vomTypeReq} ({kind}) requested but the tread heights could not be resolved — built as Type 1.");
            }
            else
            {
                typeApplied = calc.typeApplied;
                delta = calc.delta;
                cutZ0 = calc.cutZ0;
                d1 = calc.d1;
                landTop = calc.landTop;
                plan = calc.plan;
                bool removeFirst = typeApplied == 2;
                if (calc.landBelowMin)
                {
                    var pair = Units.FmtPair(landTop, calc.landMin);
                    warnings.Add($"[HINT] tier {ti + 1}: {kind} top landing depth {pair.Item1} < {pair.Item2} — below the code minimum landing depth (increase Landing Depths).");
                }
                descentLines = calc.lines;
                unmetDescent = calc.unmet;
                if (calc.unmet)
                {
                    warnings.Add($"tier {ti + 1}: {kind} — headroom over the descent ({Units.Fmt(stairClearance)}) unmet all the way to the tier end."
                        + " Raise Vom Start Treads, reduce the drop, or "
                        + (plan.ramp ? "ease Ramp Slope (smaller N in 1:N)" : "reduce the drop (the going cannot go below the code minimum " + Units.Fmt(VomitoryDescent.MinGoing) + ")")
                        + " — until then, treads are removed to the tier end.");
                }
                int basicEnd = endTread;
                // The end tread becomes the descent's needed row, clamped to at least one tread
                // past the start and to the last row. With st 2, endNeed 12 and 10 rows it is 9.
                endTread = System.Math.Max(st + 1, System.Math.Min(calc.endNeed, rows.Count - 1));
                double run = 0d;
                // The run is re-summed over the new range exactly as in VomitoryLength.
                for (int r = st + 1; r <= endTread; r++)
                {
                    var depth = rows[r].tread_depth;
                    if (depth.HasValue && depth.Value != 0d) run += depth.Value;
                }
                // For type 2 the rect starts d1 earlier and grows by d1 to cover the removed first
                // tread: startOffset 2400, d1 800 and run 4000 give a rect from 1600 to 6400.
                // Other types have d1 = 0.
                startOffset -= d1;
                length = run + d1;
                why = $"{kind} ok ({calc.gateWhy}) · end {basicEnd}->{endTread} · first tread {(removeFirst ? "removed d1=" + F(d1, "0") + Units.Label : "kept (no rect extension)")} · top landing {F(landTop, "0")}{Units.Label} · {plan.Describe()}";
                if (endTread != basicEnd)
                {
                    warnings.Add($"[INFO] tier {ti + 1}: {kind} — descent-based headroom moved end_tread {basicEnd}->{endTread} ({(endTread < basicEnd ? $"{basicEnd - endTread} fewer tread(s) removed (seats restored)" : $"{endTread - basicEnd} more tread(s) removed (headroom over the descent)")}).");
                }
            }
        }
        // Reported for every type 1 outcome, including gate and height fallbacks.
        if (unmetBasic && typeApplied == 1)
            warnings.Add($"tier {ti + 1}: clearance({Units.Fmt(minClearance)}) not met — length runs to the tier end, {Units.Fmt(length)}.");
        // The unmet flag follows the branch actually built: basic clearance for type 1, descent
        // headroom otherwise.
        bool unmet = typeApplied == 1 ? unmetBasic : unmetDescent;
        // One rect per pick, all with the tier's offset, length and width; SnapRectsToRings may
        // reshape them afterwards.
        var rects = picks.Select(p => VomitoryRect(p.p, p.n, startOffset, length, width)).ToList();
        var segIdx = picks.Select(p => p.si).ToList();
        // Segment indices from the plane path (-1) or past the axis_type list map to an empty type
        // string.
        var segTypes = segIdx.Select(si => 0 <= si && si < axisType.Count ? axisType[si] : "").ToList();
        var meta = new Dictionary<string, object>
        {
            { "center_count", picks.Count },
            { "vomitory_count", rects.Count },
            { "length", Q1(length) },
            { "end_tread", endTread },
            { "start_tread", st + 1 },
            { "width", Q1(width) }
        };
        meta["vom_type"] = typeApplied;
        meta["vom_type_requested"] = vomTypeReq;
        meta["vom_type_why"] = why;
        if (typeApplied != 1 && plan != null)
            WriteDescentMeta(meta, typeApplied, delta, stairClearance, cutZ0, plan, landTop, d1);
        var tier = new VomitoryTier
        {
            tier_index = ti,
            vomitory_rects = rects,
            metadata = meta,
            seg_indices = segIdx,
            seg_axis_types = segTypes
        };
        var sectionRect = VomitorySectionRect(section, st, endTread, width);
        foreach (var line in descentLines)
            warnings.Add($"[INFO] tier {ti + 1} {line}");
        // The log lists cut treads st to endTread−1 as 0-based indices and counts at least one
        // tread.
        string log = $"tier{ti}: vomitories={rects.Count} type={VomitoryDescent.KindName(typeApplied)} length={F(length, "0")}{Units.Label} cut treads(0-idx)={st}~{System.Math.Max(st, endTread - 1)}({System.Math.Max(1, endTread - st)} treads)"
            + $"+tunnel (under ceiling tread {endTread}){(unmet ? " !clearance unmet" : "")}";
        return (tier, log, warnings, profile, sectionRect);
    }

    public static(
        VomitoryResult result,
        List<Curve> rectCurves,
        List<int> rectTierIdx,
        List<int> rectSegIdx,
        List<string> chatter,
        List<string> warnings,
        List<Curve> sectionCurves,
        List<Curve> sectionRects
    ) RunVomitory001(
        List<StandSection> standSectionsIn,
        Axis axis,
        Stand2DResult stand2d,
        List<bool> vomEnabled,
        List<int> vomStride,
        int vomStartIndex,
        List<double> vomWidth,
        List<int> vomStartTread,
        double minClearance,
        bool alignTiers,
        List<int> vomType,          // per-tier mode, default 1
        double stairClearanceIn,    // <= 0 → code default
        List<double> vomDrop,
        List<double> landDIn,       // <= 0 → mode default
        double rampSlopeIn,         // <= 0.1 → 12 (1:12)
        List<bool> midLandingIn,
        double midLandDIn           // <= 1 mm → code default
    )
    {
        // With no sections, an empty result carrying only spec metadata is returned, along with
        // empty output lists.
        var chatter = new List<string>();
        var warnings = new List<string>();
        var sections = AsList(standSectionsIn);
        int tierCount = sections.Count;
        if (tierCount == 0)
        {
            warnings.Add("Stand Sections input missing/empty — no layout generated.");
            var emptyResult = new VomitoryResult
            {
                tiers = new List<VomitoryTier>(),
                tier_count = 0,
                method = Method,
                metadata = new Dictionary<string, object> { { "spec_version", SpecVersion }, { "producer_component", Producer } }
            };
            return (emptyResult, new List<Curve>(), new List<int>(), new List<int>(), chatter, warnings, new List<Curve>(), new List<Curve>());
        }

        // Tier 1 centres are computed once; they serve as tier 1's own centres and as the base
        // RaycastCenters moves onto later tiers.
        var centers = Centerlines(axis, 0, stand2d, warnings);
        if (centers.Count == 0)
            warnings.Add("0 axis centerlines (planes<2 or insufficient after SINGULAR/corner exclusion) — no vomitory generated.");

        var strideRaw = Broadcast(vomStride, tierCount, StrideDefault);
        // Bad strides are counted from the raw list before being replaced, so the warning reports
        // how many tiers were changed.
        var strides = strideRaw.Select(s => s >= 1 ? s : StrideDefault).ToList();
        int badStride = strideRaw.Count(s => s < 1);
        if (badStride > 0)
            warnings.Add($"Vom Strides < 1 on {badStride} tier(s) - ignored, spacing falls back to every {StrideDefault} axes.");
        // One start index applies to every tier.
        int startIndex = vomStartIndex >= 0 ? vomStartIndex : 0;
        if (vomStartIndex < 0)
            warnings.Add($"Vom Start Index {vomStartIndex} < 0 - ignored, the first vomitory lands on segment 0.");
        // Computed only for the chatter line; each tier repeats the stride pick in the loop.
        int tier0Picks = centers.Count > 0 && tierCount > 0 ? StridePick(centers, strides[0], startIndex).Count : 0;
        chatter.Add($"centerlines(all segs)={centers.Count} stride(per tier)=[{string.Join(", ", strides)}] start_index={startIndex} -> tier0 picks={tier0Picks}");

        var axisType = axis?.axis_type ?? new List<string>();
        var enabled = Broadcast(vomEnabled, tierCount, true);
        var startTreads = Broadcast(vomStartTread, tierCount, 0);
        var typeRaw = Broadcast(vomType, tierCount, 1);
        // Type values outside 1–4 become 1, and the count of replaced values feeds the warning.
        var types = typeRaw.Select(t => t >= 1 && t <= 4 ? t : 1).ToList();
        int badType = typeRaw.Count(t => t < 1 || t > 4);
        if (badType > 0)
            warnings.Add($"Vom Type Mode outside 1-4 on {badType} tier(s) - ignored, built as Type 1 (basic).");
        double stairClearance = stairClearanceIn > 0 ? stairClearanceIn : VomitoryDescent.StairClearanceDefault;
        var drops = Broadcast(vomDrop, tierCount, 0d);
        var landDs = Broadcast(landDIn, tierCount, 0d);
        var midLandings = Broadcast(midLandingIn, tierCount, true);
        // A slope of 0.1 or less becomes 12 (1:12). The hint fires only when some tier requests
        // type 4, and its 11.999999 threshold lets an input of 12 through despite float noise.
        double rampSlope = rampSlopeIn > 0.1 ? rampSlopeIn : 12d;
        // A mid-landing depth of 1 mm or less becomes 0, which the chatter shows as the code
        // default.
        double midLandD = midLandDIn > Units.L(1d) ? midLandDIn : 0d;
        if (types.Any(t => t == 4) && rampSlope < 11.999999)
            warnings.Add("[HINT] Ramp Slope 1:" + F(rampSlope, "0.##") + " — steeper than 1:" + F(12d, "0") + " (below the KR accessibility code ramp standard, Enforcement Rule Annex 1).");
        chatter.Add($"types(per tier)=[{string.Join(", ", types.Select(t => VomitoryDescent.KindName(t)))}]"
            + $" stair_clearance={F(stairClearance, "0")}{Units.Label} (code constants: max_riser={F(VomitoryDescent.MaxRiser, "0")} min_going={F(VomitoryDescent.MinGoing, "0")} Type2 max drop={F(VomitoryDescent.MaxStairRise, "0")}{Units.Label})");
        chatter.Add($"descent inputs: vom_drop=[{string.Join(", ", drops.Select(v => F(v, "0")))}]{Units.Label} land_d=[{string.Join(", ", landDs.Select(v => F(v, "0")))}]{Units.Label} (0 = first tread depth)"
            + $" ramp_slope=1:{F(rampSlope, "0.##")} mid_landing=[{string.Join(", ", midLandings)}] mid_land_d={(midLandD > 0 ? F(midLandD, "0") + Units.Label : "code default")} (mid-landing trigger: stair {F(VomitoryDescent.FlightMaxRiseStair, "0")} / ramp {F(VomitoryDescent.FlightMaxRiseRamp, "0")}{Units.Label} rise)");

        var widthRaw = Broadcast(vomWidth, tierCount, WidthDefault);
        var widths = widthRaw.Select(w => w > 0 ? w : WidthDefault).ToList();
        int badWidth = widthRaw.Count(w => w <= 0);
        if (badWidth > 0)
            warnings.Add($"Vom Widths <= 0 on {badWidth} tier(s) - ignored, width falls back to {Units.Fmt(WidthDefault)}.");
        // A clearance of 0 or less uses the 2400 mm default.
        double clearance = minClearance > 0 ? minClearance : ClearanceDefault;

        var tiers = new List<VomitoryTier>();
        var rectCurves = new List<Curve>();
        var rectTierIdx = new List<int>();
        var rectSegIdx = new List<int>();
        var sectionCurves = new List<Curve>();
        var sectionRects = new List<Curve>();
        int builtTiers = 0;
        // Without Stand 2D, every tier's centres come from the same axis planes, so later tiers
        // repeat tier 1's positions.
        if (stand2d == null && sections.Count > 1)
        {
            warnings.Add($"Stand 2D is not wired, so the vomitories of tiers 2-{sections.Count} are placed at the tier 1 axis positions. "
                + "Wire Stand 2D to put each tier's vomitories on its own rings.");
        }
        for (int ti = 0; ti < sections.Count; ti++)
        {
            var section = sections[ti];
            // A null section gets a placeholder tier that builtTiers does not count; it still
            // receives the set_* keys below.
            if (section == null)
            {
                tiers.Add(new VomitoryTier
                {
                    tier_index = ti,
                    vomitory_rects = new List<Curve>(),
                    metadata = new Dictionary<string, object> { { "center_count", 0 }, { "vomitory_count", 0 } }
                });
                continue;
            }
            builtTiers++;
            List<(Point3d p, Vector3d n, int si)> picks;
            if (centers.Count == 0)
            {
                picks = new List<(Point3d, Vector3d, int)>();
            }
            else
            {
                // Later tiers follow tier 1 by ray or by segment index when alignTiers is set, and
                // otherwise use their own front ring. Without Stand 2D both routes give tier 1's
                // positions.
                List<(Point3d p, Vector3d n, int si)> tierCenters = ti == 0 ? centers
                    : alignTiers ? RaycastCenters(centers, stand2d, ti, warnings)
                    : Centerlines(axis, ti, stand2d, warnings);
                picks = StridePick(tierCenters, strides[ti], startIndex);
                if (picks.Count == 0 && tierCenters.Count > 0)
                    warnings.Add($"tier {ti + 1}: Vom Start Index ({startIndex}) is beyond the {tierCenters.Count} ring segment(s) - no vomitory axis on this tier.");
            }
            // A disabled tier cuts nothing but forwards its pick points as aisle_pts and still
            // outputs its profile. It skips ProcessTier, snapping and the section rect.
            if (!enabled[ti])
            {
                var segIdx = picks.Select(p => p.si).ToList();
                var segTypes = segIdx.Select(si => 0 <= si && si < axisType.Count ? axisType[si] : "").ToList();
                var aislePts = picks.Select(p => p.p).ToList();
                tiers.Add(new VomitoryTier
                {
                    tier_index = ti,
                    vomitory_rects = new List<Curve>(),
                    seg_indices = segIdx,
                    seg_axis_types = segTypes,
                    metadata = new Dictionary<string, object>
                    {
                        { "center_count", picks.Count },
                        { "vomitory_count", 0 },
                        { "aisle_only", true },
                        { "aisle_pts", aislePts }
                    }
                });
                var profile = SectionProfile(section);
                if (profile != null) sectionCurves.Add(profile);
                chatter.Add($"tier{ti}: vomitory OFF -> forwarding {picks.Count} aisle axes (aisle_only)");
                continue;
            }
            var (tier, log, tierWarnings, sectionCurve, sectionRect) = ProcessTier(ti, section, picks, widths[ti], startTreads[ti], clearance, axisType, sections,
                types[ti], stairClearance, drops[ti], landDs[ti], rampSlope, midLandings[ti], midLandD);
            // Snapping changes tier.vomitory_rects in place before they are copied into
            // rectCurves, so the flat output carries the snapped shapes.
            int snapped = SnapRectsToRings(stand2d, ti, picks, tier, widths[ti]);
            if (snapped > 0)
                chatter.Add($"tier{ti}: {snapped} vomitory rect(s) snapped to the tread rings (near/far edges on ring lines)");
            if (FitDiagOn)
                chatter.AddRange(FitDiag(stand2d, ti, picks, tier, widths[ti]));
            tiers.Add(tier);
            rectCurves.AddRange(tier.vomitory_rects);
            rectTierIdx.AddRange(Enumerable.Repeat(ti, tier.vomitory_rects.Count));
            rectSegIdx.AddRange(tier.seg_indices);
            if (sectionCurve != null) sectionCurves.Add(sectionCurve);
            if (sectionRect != null) sectionRects.Add(sectionRect);
            chatter.Add(log);
            warnings.AddRange(tierWarnings);
        }

        // Every tier entry, including placeholders and disabled tiers, gets the sanitized per-tier
        // values. Ramp slope, mid-landing depth and both clearances are shared by all tiers.
        foreach (var vt in tiers)
        {
            int idx = vt.tier_index;
            if (idx < 0 || idx >= tierCount) continue;
            if (vt.metadata == null) vt.metadata = new Dictionary<string, object>();
            vt.metadata[SetVomType] = types[idx];
            vt.metadata[SetDrop] = drops[idx];
            vt.metadata[SetLandD] = landDs[idx];
            vt.metadata[SetMidLanding] = midLandings[idx] ? 1 : 0;
            vt.metadata[SetRampSlope] = rampSlope;
            vt.metadata[SetMidLandD] = midLandD;
            vt.metadata[SetMinClearance] = clearance;
            vt.metadata[SetStairClearance] = stairClearance;
        }

        // tier_count counts non-null sections, disabled ones included, while tiers holds one entry
        // per section.
        var result = new VomitoryResult { tiers = tiers, tier_count = builtTiers, method = Method };
        result.metadata = new Dictionary<string, object>
        {
            { "spec_version", SpecVersion },
            { "producer_component", Producer },
            { "align_tiers", alignTiers }
        };
        chatter.Add("widths(per tier)=[" + string.Join(", ", widths.Select(w => F(w, "0"))) + "]" + Units.Label);
        chatter.Add($"done: tiers={builtTiers} vomitory rects={rectCurves.Count} section lines={sectionCurves.Count} section rects={sectionRects.Count} (clearance={F(clearance, "0")})");
        return (result, rectCurves, rectTierIdx, rectSegIdx, chatter, warnings, sectionCurves, sectionRects);
    }

    /// <summary>
    /// Filled by Descent. When gateFailed or zUnresolved is set, only kind and gateWhy have been
    /// assigned, and typeApplied keeps its default of 1.
    /// </summary>
    internal sealed class DescentCalc
    {
        public bool gateFailed;
        public bool zUnresolved;
        public double delta;
        public double cutZ0;
        public double d1;
        public double landTop;
        public double landOver;
        public double landMin;
        public bool landBelowMin;
        public VomitoryDescent.Plan plan;
        public int endNeed;
        public bool unmet;
        public string kind = "";
        public string gateWhy = "";
        public int typeApplied = 1;
        public List<string> lines = new List<string>();
    }
}
}
