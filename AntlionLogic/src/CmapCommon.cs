/*
 * Shared helpers for a seat clearance map. The sightline helpers measure how far an obstacle sits
 * below the line from an eye to a focal point. The focal point is found either where the vertical
 * sight plane meets the focal curve or at the depth of the focal polygon's nearest vertex. Large
 * planar focal polygons get a cached convex-hull index so that nearest-vertex queries skip a full
 * scan. The tier helpers build a TierCtx per stand section, resolve which minimum clearance
 * applies to each tier, classify and colour seats, and gather plan curves per tier. A few geometry
 * utilities round this out: rectangle clipping, curve signatures and a result tally.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;
using Antlion.Contract;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Antlion.Logic
{
    internal static class CmapCommon
    {
        internal const double Eps = 1e-9;      // engine epsilon
        internal static double GeomTol => Units.Tol;
        internal static double CEps => 1e-6;           // verdict classification tolerance
        internal const  double SheetLineSpacing = 1.6;

        /// <summary>
        /// Sight geometry for one eye. dir is the unit horizontal view direction, lat is the
        /// sideways axis up × dir, D is the focal point's distance ahead of the eye along dir, and
        /// R is the eye's height above the focal point along up. ok is false when no usable
        /// sightline exists.
        /// </summary>
        internal struct Sight
        {
            public bool ok;
            public Vector3d dir, lat;
            public double D, R;
        }

        internal enum Verdict { Ok, Degenerate, Behind, Beyond }

        internal enum FocalMode { Perpendicular = 1, ThroughCorner = 2 }

        /// <summary>
        /// The view is flattened by removing its component along up, so up must be unit length, as
        /// ResolveUp returns. A view parallel to up cannot be unitized, and a focal point at or
        /// behind the eye (D ≤ GeomTol) also gives ok = false; in both cases the other fields stay
        /// at their defaults.
        /// </summary>
        internal static Sight MakeSight(Point3d eye, Point3d focal, Vector3d view, Vector3d up)
        {
            var s = new Sight();
            var dir = view - up * (view * up);
            if (!dir.Unitize()) { s.ok = false; return s; }
            double D = (focal - eye) * dir;
            if (D <= GeomTol) { s.ok = false; return s; }
            s.ok = true; s.dir = dir; s.lat = Vector3d.CrossProduct(up, dir); s.D = D;
            // R is measured from the focal point to the eye, so it is positive when the eye is
            // above the focal point.
            s.R = (eye - focal) * up;
            return s;
        }

        /// <summary>
        /// The sightline falls linearly from height R at the eye (u = 0) to 0 at the focal point (u
        /// = D). c is that height above the focal point minus the obstacle's height hb. Example: R
        /// = 1.0, D = 10, an obstacle at u = 2 with hb = 0.7 gives 1.0·0.8 − 0.7 = 0.1. The
        /// sightline height comes only from u, so the obstacle's sideways offset does not affect c.
        /// </summary>
        internal static Verdict Clearance(in Sight s, Point3d eye, Point3d focal, Point3d obstacle,
            Vector3d up, out double c, out double u)
        {
            // Both outputs start as NaN. On Degenerate both stay NaN; on Behind or Beyond u is set
            // but c stays NaN.
            c = u = double.NaN;
            if (!s.ok) return Verdict.Degenerate;
            var w = obstacle - eye;
            u = w * s.dir;
            // Obstacles within GeomTol of the eye plane, or within GeomTol of the focal depth or
            // past it, are not judged.
            if (u <= GeomTol) return Verdict.Behind;
            if (u >= s.D - GeomTol) return Verdict.Beyond;
            double hb = (obstacle - focal) * up;
            c = s.R * (1.0 - u / s.D) - hb;
            return Verdict.Ok;
        }

        /// <summary>
        /// Unsigned sideways distance of target from the sight plane, measured along the Sight's
        /// lat axis.
        /// </summary>
        internal static double Lateral(in Sight s, Point3d eye, Point3d target)
            => Math.Abs((target - eye) * s.lat);

        /// <summary>
        /// Keeps the point's X and Y, drops its Z, and then moves it by z along up. The result lies
        /// at height z above the XY origin only when up is world Z.
        /// </summary>
        internal static Point3d ProjectTo(Point3d p, double z, Vector3d up)
            => new Point3d(p.X, p.Y, 0) + up * z;

        /// <summary>
        /// Convex hull of a planar vertex set, plus a start hull index for each of SupBuckets view
        /// angles. Min can then find the vertex with the smallest projection onto a view direction
        /// by a short walk instead of a full scan.
        /// </summary>
        sealed class SupportIdx
        {
            public Point3d[] p = Array.Empty<Point3d>();
            public int[] hull = Array.Empty<int>();
            public int[] startOf = Array.Empty<int>();

            /// <summary>
            /// Starts at the precomputed hull vertex for the view's bucket and steps to whichever
            /// neighbour lowers (p − o)·view, stopping at a local minimum. It then checks SupWindow
            /// more vertices on each side so that flat runs of hull points do not stop the walk
            /// early.
            /// </summary>
            public double Min(Point3d o, Vector3d view)
            {
                int n = hull.Length;
                // F wraps any index, including negative ones, into 0..n−1, so k0 − 1 and k0 + t
                // can run past either end of the hull array.
                double F(int k) => (p[hull[((k % n) + n) % n]] - o) * view;
                double ang = Math.Atan2(view.Y, view.X);
                if (ang < 0) ang += 2 * Math.PI;
                // The view's XY angle picks a half-degree bucket. Example: view (0,1) gives angle
                // π/2 and bucket 180. The modulo folds an angle that rounds up to the full turn
                // back into bucket 0.
                int pos = (int)((ang / (2 * Math.PI)) * SupBuckets) % SupBuckets;
                int k0 = startOf[pos];
                double best = F(k0);
                // guard caps the walk at n steps, the length of the hull.
                for (int guard = 0; guard < n; guard++)
                {
                    double vm = F(k0 - 1), vp = F(k0 + 1);
                    if (vm < best && vm <= vp) { k0 -= 1; best = vm; }
                    else if (vp < best)        { k0 += 1; best = vp; }
                    else break;
                }
                double result = best;
                for (int t = 1; t <= SupWindow; t++)
                {
                    result = Math.Min(result, F(k0 - t));
                    result = Math.Min(result, F(k0 + t));
                }
                return result;
            }
        }

        /// <summary>
        /// The hull index is built once per list instance and dropped when that list is garbage
        /// collected. A list must therefore keep the same vertices after its first query here.
        /// </summary>
        static readonly ConditionalWeakTable<List<Point3d>, SupportIdx> _supIdx = new();
        /// <summary>
        /// 720 buckets give half-degree angular steps. Lists with fewer than 64 vertices are always
        /// scanned directly.
        /// </summary>
        const int SupBuckets = 720, SupWindow = 4, SupMinVerts = 64;

        /// <summary>
        /// Smallest projection of (p − o) onto view over all vertices, that is, how far along view
        /// the nearest vertex lies from o. An empty list returns NaN.
        /// </summary>
        internal static double SupportDistance(List<Point3d> verts, Point3d o, Vector3d view)
        {
            // The cached index is used only for large lists that form a planar hull of at least 3
            // points, and only when view has a horizontal component to set the bucket. Otherwise
            // the plain scan below runs.
            var idx = verts.Count >= SupMinVerts ? _supIdx.GetValue(verts, BuildSupportIdx) : null;
            if (idx != null && idx.hull.Length >= 3
                && (Math.Abs(view.X) + Math.Abs(view.Y)) > Eps)
                return idx.Min(o, view);

            double best = double.MaxValue;
            foreach (var p in verts) { double v = (p - o) * view; if (v < best) best = v; }
            return best == double.MaxValue ? double.NaN : best;
        }

        /// <summary>
        /// Builds the index, or returns null when the vertices are not all at one Z within Eps or
        /// when fewer than 3 distinct XY points remain.
        /// </summary>
        static SupportIdx? BuildSupportIdx(List<Point3d> verts)
        {
            double z0 = verts[0].Z;
            foreach (var p in verts) if (Math.Abs(p.Z - z0) > Eps) return null;

            var pts = verts.ToArray();
            double KeyX(int i) => pts[i].X;
            double KeyY(int i) => pts[i].Y;
            double Turn(int a, int b, int c) => (pts[b].X - pts[a].X) * (pts[c].Y - pts[a].Y)
                                             - (pts[b].Y - pts[a].Y) * (pts[c].X - pts[a].X);

            // Sorting by X then Y puts exact duplicate points next to each other, so the next loop
            // drops them by comparing each point with the last one kept.
            int[] ord = Enumerable.Range(0, pts.Length).OrderBy(KeyX).ThenBy(KeyY).ToArray();
            var ch = new List<int>();
            foreach (int i in ord)
                if (ch.Count == 0 || pts[ch[^1]].X != pts[i].X || pts[ch[^1]].Y != pts[i].Y) ch.Add(i);
            if (ch.Count < 3) return null;

            var lower = new List<int>(); var upper = new List<int>();
            foreach (int i in ch)
            {
                // Andrew's monotone chain: a vertex is popped only on a strict clockwise turn
                // (Turn < 0), so collinear points stay on the hull.
                while (lower.Count >= 2 && Turn(lower[lower.Count - 2], lower[lower.Count - 1], i) < 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(i);
            }
            for (int i = ch.Count - 1; i >= 0; i--)
            {
                int x = ch[i];
                while (upper.Count >= 2 && Turn(upper[upper.Count - 2], upper[upper.Count - 1], x) < 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(x);
            }
            // The last point of each chain equals the first point of the other chain, so each
            // chain's last point is removed before joining them into one counterclockwise ring.
            lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
            int[] hull = lower.Concat(upper).ToArray();
            if (hull.Length < 3) return null;

            // For each bucket the best hull start is found by brute force at the bucket's centre
            // angle, (j + 0.5) half-degree steps. This costs SupBuckets × hull size once per list.
            var idx = new SupportIdx { p = pts, hull = hull, startOf = new int[SupBuckets] };
            for (int j = 0; j < SupBuckets; j++)
            {
                double ang = (j + 0.5) / SupBuckets * 2 * Math.PI;
                double cx = Math.Cos(ang), cy = Math.Sin(ang);
                int best = 0; double bv = double.MaxValue;
                for (int k = 0; k < hull.Length; k++)
                {
                    double v = pts[hull[k]].X * cx + pts[hull[k]].Y * cy;
                    if (v < bv) { bv = v; best = k; }
                }
                idx.startOf[j] = best;
            }
            return idx;
        }

        /// <summary>
        /// Focal point for ThroughCorner mode. The eye is dropped to the focal height and then
        /// moved forward along view by the distance to the nearest focal vertex. The result is that
        /// vertex's projection onto the ray, not the vertex itself. Example: eye over the origin,
        /// view (1,0,0) and nearest vertex at x = 35 give (35, 0, focalZ).
        /// </summary>
        internal static Point3d? EffectiveFocal(List<Point3d> verts, Point3d eye, Vector3d view,
            Vector3d up, double focalZ)
        {
            var f0 = ProjectTo(eye, focalZ, up);
            double dmax = SupportDistance(verts, f0, view);
            // The negated test also rejects NaN from an empty vertex list, as well as a nearest
            // vertex at or behind the eye.
            if (!(dmax > GeomTol)) return null;
            return f0 + view * dmax;
        }

        /// <summary>
        /// Returns the point of the focal curve closest to f, placed at f's height, but only when
        /// that point is more than tol from f in plan. Point3d.Unset covers the cases where f
        /// already lies on the curve, there is no curve, f is invalid, or the closest-point search
        /// fails.
        /// </summary>
        internal static Point3d PitchPointOffFocal(TierCtx c, Point3d f, double tol)
        {
            var crv = c.focal?.curve;
            if (crv == null || !f.IsValid) return Point3d.Unset;
            if (!crv.ClosestPoint(f, out double u)) return Point3d.Unset;
            var cp = crv.PointAt(u);
            double dx = cp.X - f.X, dy = cp.Y - f.Y;
            if (!(dx * dx + dy * dy > tol * tol)) return Point3d.Unset;
            return new Point3d(cp.X, cp.Y, f.Z);
        }

        /// <summary>
        /// The tier number shown is one-based and the seat index is used as given. Example: tier 0,
        /// seat 5 gives "T1 S5".
        /// </summary>
        internal static string SeatItemId(int tier, int seatIndex) => "T" + (tier + 1) + " S" + seatIndex;

        /// <summary>
        /// Turns the two wheelchair kind codes into display labels. Any other kind passes through
        /// unchanged, and null becomes an empty string.
        /// </summary>
        internal static string ItemKindLabel(string? kind) => kind switch
        {
            "WC"      => "WHEELCHAIR",
            "WC_COMP" => "COMPANION",
            _ => kind ?? "",
        };

        /// <summary>
        /// Matching ignores case and surrounding spaces. Null or blank input quietly means
        /// THROUGH_CORNER.
        /// </summary>
        internal static FocalMode ParseFocalMode(string s, List<Warning> w, string code)
        {
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "": case "THROUGH_CORNER": return FocalMode.ThroughCorner;
                case "PERPENDICULAR":           return FocalMode.Perpendicular;
                // An unknown name also falls back to THROUGH_CORNER, but it adds a warning under
                // the caller's code and echoes the raw text.
                default:
                    w.Add(Warn("WARNING", code, "Focal Aim Mode \"" + s + "\" is not available - using THROUGH_CORNER. " +
                        "Valid: THROUGH_CORNER, PERPENDICULAR."));
                    return FocalMode.ThroughCorner;
            }
        }

        /// <summary>
        /// Focal point for Perpendicular mode. The plane spanned by the flattened view and up is
        /// the vertical plane of sight through the eye. The method returns the intersection with
        /// the focal curve that lies nearest ahead of the eye, or null if none lies ahead.
        /// </summary>
        internal static Point3d? PlaneHit(Curve fc, Point3d eye, Vector3d view, Vector3d up)
        {
            var viewFlat = view - up * (view * up);
            if (!viewFlat.Unitize()) return null;
            var pl = new Plane(eye, viewFlat, up);
            if (!pl.IsValid) return null;
            var hits = Intersection.CurvePlane(fc, pl, GeomTol);
            if (hits is null || hits.Count == 0) return null;
            Point3d? best = null; double bestT = double.MaxValue;
            foreach (IntersectionEvent h in hits)
            {
                // t is the hit's depth along the flattened view. Hits within GeomTol of the eye
                // plane or behind it are ignored, and the smallest remaining t wins.
                double t = (h.PointA - eye) * viewFlat;
                if (t <= GeomTol || t >= bestT) continue;
                bestT = t; best = h.PointA;
            }
            return best;
        }

        /// <summary>
        /// Dispatches on mode. zf is used only by ThroughCorner, and fc only by Perpendicular. Any
        /// exception becomes err as "TypeName: message" with a null result. A mode value outside
        /// the enum also returns null, but without an error.
        /// </summary>
        internal static Point3d? FindFocal(FocalMode mode, Curve fc, List<Point3d> verts,
            Point3d eye, Vector3d view, Vector3d up, double zf, out string? err)
        {
            err = null;
            try
            {
                switch (mode)
                {
                    case FocalMode.Perpendicular:  return PlaneHit(fc, eye, view, up);
                    case FocalMode.ThroughCorner:  return EffectiveFocal(verts, eye, view, up, zf);
                }
            }
            catch (Exception ex)
            { err = ex.GetType().Name + ": " + ex.Message; }
            return null;
        }

        /// <summary>
        /// Focal curves shorter than this length are flagged as stubs in BuildTierCtx.
        /// </summary>
        internal static double FocalStubLen => Units.L(10.0);

        /// <summary>
        /// ISO A sheet sizes in millimetres, landscape, so W is greater than H.
        /// </summary>
        internal static readonly Dictionary<string, (double W, double H)> SheetSizes = new()
        {
            ["A4"] = (297, 210), ["A3"] = (420, 297), ["A2"] = (594, 420), ["A1"] = (841, 594),
        };

        /// <summary>
        /// Metadata key whose value, when it is a Dictionary&lt;int, double&gt;, maps tier index to
        /// that tier's minimum C.
        /// </summary>
        internal const string MetaMinCByTier = "min_c_by_tier";

        /// <summary>
        /// Precedence is the explicit value, then the tier's section value, then the library
        /// default.
        /// </summary>
        internal static double MinCFor(TierCtx? c, double? minCGiven)
            => minCGiven ?? c?.designMinC ?? CmapConstants.MinCValueDefault;

        /// <summary>
        /// Picks one minimum C to stand for all tiers. Tiers are grouped by exact value, and each
        /// group is weighted by the seats in its tiers (when any seat tiers match) or else by its
        /// tier count. The heaviest group wins, and ties go to the group with the lowest tier.
        /// Example: {0:60, 1:90, 2:90} with 500 seats in tier 0 and 100 in each of the others gives
        /// 60; without seat data it gives 90.
        /// </summary>
        internal static double MinCRep(double? minCGiven, IReadOnlyDictionary<int, double> byTier, IList<int>? seatTier)
        {
            if (minCGiven.HasValue) return minCGiven.Value;
            if (byTier.Count == 0) return CmapConstants.MinCValueDefault;
            // Seats whose tier has no entry in byTier are not counted, so they cannot sway the
            // choice.
            var seats = new Dictionary<int, int>();
            if (seatTier != null)
                foreach (int t in seatTier)
                    if (byTier.ContainsKey(t))
                        seats[t] = seats.TryGetValue(t, out int n) ? n + 1 : 1;
            bool bySeats = seats.Count > 0;
            return byTier.GroupBy(kv => kv.Value)
                .Select(g => (Min: g.Key,
                    Weight: bySeats ? g.Sum(kv => seats.TryGetValue(kv.Key, out int n) ? n : 0) : g.Count(),
                    Lowest: g.Min(kv => kv.Key)))
                .OrderByDescending(x => x.Weight).ThenBy(x => x.Lowest).First().Min;
        }

        /// <summary>
        /// Adapter so tier contexts can be passed straight to the tuple overload.
        /// </summary>
        internal static Warning? MinCSourceHint(IEnumerable<TierCtx> tiers, double? minCGiven, string code)
            => MinCSourceHint(tiers.Select(c => (c.tier, c.designMinC)), minCGiven, code);

        /// <summary>
        /// Builds a hint about conflicting minimum C sources, with groups listed in ascending value
        /// order. With an explicit value, the hint names only tiers whose own section value differs
        /// from it by more than CEps. Without one, it appears only when the tiers' values, defaults
        /// included, form more than one distinct value.
        /// </summary>
        internal static Warning? MinCSourceHint(IEnumerable<(int tier, double? designMinC)> tiers,
            double? minCGiven, string code)
        {
            var byVal = new SortedDictionary<double, List<int>>();
            foreach (var (tier, designMinC) in tiers)
            {
                // With an explicit value, a tier that has no section value becomes NaN and is
                // skipped. Without one, such a tier counts at the default, so it can conflict with
                // tiers that do carry a value.
                double v = minCGiven.HasValue ? (designMinC ?? double.NaN)
                                              : (designMinC ?? CmapConstants.MinCValueDefault);
                if (double.IsNaN(v)) continue;
                // Grouping uses exact double keys, while agreement with the explicit value uses
                // the CEps tolerance.
                if (minCGiven.HasValue && Math.Abs(v - minCGiven.Value) <= CEps) continue;
                if (!byVal.TryGetValue(v, out var lst)) byVal[v] = lst = new List<int>();
                lst.Add(tier);
            }
            if (minCGiven.HasValue)
            {
                if (byVal.Count == 0) return null;
                return Warn("HINT", code, $"Min C {Units.Fmt(minCGiven.Value)} is set here, so it is used for " +
                    "every tier - the sections were designed for " +
                    $"{string.Join(", ", byVal.Select(DescribeMinCGroup))}. Clear Min C to judge each tier by its own section value.");
            }
            if (byVal.Count <= 1) return null;
            return Warn("HINT", code, "Tiers are judged against different minimum C-values taken from their sections: "
                + $"{string.Join(", ", byVal.Select(DescribeMinCGroup))}. Fix min_c_value in the section input (workbook or Auto Section), or set Min C here to judge all tiers alike.");
        }

        /// <summary>
        /// Renders one value group as the formatted value followed by its one-based tier runs, for
        /// example "(tiers 1-3)".
        /// </summary>
        internal static string DescribeMinCGroup(KeyValuePair<double, List<int>> kv)
            => $"{Units.Fmt(kv.Key)} (tier{(kv.Value.Count > 1 ? "s" : "")} {TierList(kv.Value)})";

        /// <summary>
        /// Removes duplicates, sorts, converts to one-based numbers and collapses consecutive runs.
        /// Example: [4, 0, 1, 2, 0] gives "1-3, 5". ToList makes a new list, so the caller's list
        /// is left unchanged.
        /// </summary>
        internal static string TierList(List<int> ts)
        {
            ts = ts.Distinct().OrderBy(x => x).Select(x => x + 1).ToList();
            var runs = new List<string>();
            for (int i = 0; i < ts.Count; i++)
            {
                int j = i;
                while (j + 1 < ts.Count && ts[j + 1] == ts[j] + 1) j++;
                // i jumps to the end of the run, and the loop's own i++ then moves past it.
                runs.Add(j > i ? $"{ts[i]}-{ts[j]}" : $"{ts[i]}"); i = j;
            }
            return string.Join(", ", runs);
        }

        /// <summary>
        /// Uses the per-tier value from plan metadata when that entry is a Dictionary&lt;int,
        /// double&gt; holding this tier. Otherwise it falls back to the plan-wide min_c.
        /// </summary>
        internal static double MinCOf(Antlion.Contract.CmapPlanData cmd, int tier)
        {
            if (cmd.metadata != null && cmd.metadata.TryGetValue(MetaMinCByTier, out var o))
                if (o is Dictionary<int, double> bt && bt.TryGetValue(tier, out double v)) return v;
            return cmd.min_c;
        }

        /// <summary>
        /// Same lookup for section data, but with no plan-wide fallback: a missing tier gives NaN.
        /// </summary>
        internal static double MinCOf(Antlion.Contract.CmapSectionData csd, int tier)
        {
            if (csd.metadata != null && csd.metadata.TryGetValue(MetaMinCByTier, out var o))
                if (o is Dictionary<int, double> bt && bt.TryGetValue(tier, out double v)) return v;
            return double.NaN;
        }

        /// <summary>
        /// The vertical axis is the seat axis base plane's Z when it can be unitized, otherwise
        /// world Z. secs must hold at least one section, since the first section's plane is read.
        /// The returned vector is always unit length.
        /// </summary>
        internal static Vector3d ResolveUp(SeatResult sr, List<StandSection> secs, List<Warning> w, string code)
        {
            var up = Vector3d.ZAxis; string used = "world Z";
            if (sr.axis != null)
            {
                var z = sr.axis.base_plane.ZAxis;
                // Unitize makes z unit length, so the Length test only confirms that it succeeded.
                if (z.Unitize() && z.Length > 0.5) { up = z; used = "axis base plane"; }
            }
            var yAx = secs[0].section_plane.YAxis;
            // Alignment is tested with the absolute dot product, so an up that points the opposite
            // way still counts as aligned. A section Y axis that cannot be unitized adds no note.
            if (yAx.Unitize() && Math.Abs(yAx * up) < 0.999999)
                w.Add(Warn("INFO", code,
                    $"Vertical axis taken from the {used} ({up.X:F3},{up.Y:F3},{up.Z:F3}); the section drawing plane "
                    + $"uses a different up ({yAx.X:F3},{yAx.Y:F3},{yAx.Z:F3}). Section drawings are 2D, so this is normal - "
                    + "eye offsets are read from the section, heights are measured in 3D."));

            return up;
        }

        /// <summary>
        /// For each row, the offset from nosing to eye is resolved in the section plane: he is the
        /// negated X component and ve the Y component. The first row supplies he and ve. dev is the
        /// largest difference of any later row from the first in either component. Example: (0.60,
        /// 1.20) then (0.55, 1.25) gives dev 0.05. A section with no rows gives all zeros.
        /// </summary>
        internal static (double he, double ve, double dev) EyeOffsets(StandSection sec)
        {
            var xAx = sec.section_plane.XAxis; xAx.Unitize();
            var yAx = sec.section_plane.YAxis; yAx.Unitize();
            double he = 0, ve = 0, dev = 0;
            for (int i = 0; i < sec.rows.Count; i++)
            {
                var d = sec.rows[i].eye_point - sec.rows[i].nosing_point;
                double h = -(d * xAx), v = d * yAx;
                // Only the first row sets the reported offsets; later rows only widen dev.
                if (i == 0) { he = h; ve = v; }
                else dev = Math.Max(dev, Math.Max(Math.Abs(h - he), Math.Abs(v - ve)));
            }
            return (he, ve, dev);
        }

        /// <summary>
        /// Builds the per-tier context. An index outside the list returns null without a warning. A
        /// section with no rows or no usable focal curve is skipped with a warning. A missing
        /// tread_z list still yields a context, with a warning added.
        /// </summary>
        internal static TierCtx? BuildTierCtx(int t, List<StandSection> secs, List<List<double>>? treadZ,
            Curve? focalOverride, List<Warning> w, string codePrefix)
        {
            if (t < 0 || t >= secs.Count) return null;
            var sec = secs[t];
            if (sec == null || sec.rows == null || sec.rows.Count == 0)
            { w.Add(Warn("WARNING", codePrefix + "10", $"Tier {t + 1}: section has no rows - skipped.")); return null; }

            // A valid override curve replaces the section's focal curve. The override is wrapped
            // in a new FocalCurve whose metadata marks it as coming from this input.
            bool ovr = focalOverride is not null && focalOverride.IsValid;
            if (!ovr && (sec.focal_curve == null || sec.focal_curve.curve == null))
            { w.Add(Warn("ERROR", codePrefix + "11", $"Tier {t + 1}: focal curve is missing - this tier is skipped.")); return null; }

            FocalCurve flat = ovr
                ? new FocalCurve { curve = focalOverride!, metadata = new Dictionary<string, string>
                      { ["source_hint"] = "CMAP_INPUT", ["sport_hint"] = null!,
                        ["unit_origin"] = Units.Label } }
                : sec.focal_curve!;

            double focalLen; double focalZ;
            try
            {
                // Measuring can throw on degenerate curves. That is caught so that only this tier
                // is skipped, with error code suffix 19.
                focalLen = flat.curve.GetLength();
                var bb = flat.curve.GetBoundingBox(false);
                // The focal height is the middle of the curve's bounding box in Z, which the focal
                // point lookups then use as their target height.
                focalZ = (bb.Min.Z + bb.Max.Z) * 0.5;
            }
            catch (Exception ex)
            {
                w.Add(Warn("ERROR", codePrefix + "19", $"Tier {t + 1}: the focal curve could not be measured " +
                    $"({ex.GetType().Name}) - this tier is skipped. Check that curve for degenerate geometry."));
                return null;
            }

            var ctx = new TierCtx
            {
                tier = t, focal = flat, focalOverridden = ovr,
                focalIsStub = focalLen < FocalStubLen,
                focalZ = focalZ,
                designMinC = sec.min_c_value,
            };
            (ctx.he, ctx.ve, ctx.eyeDev) = EyeOffsets(sec);
            ctx.focalSection = SectionBehavior.GetFocalPointAtPlane(flat, sec.section_plane, 0.0);
            var r0 = sec.rows[0];
            // Barrier dimensions come from the first row only. They are recorded only when the
            // height exceeds GeomTol; a thickness at or below GeomTol is stored as 0.
            if (r0.front_barrier_height is { } fbh && fbh > GeomTol)
            {
                ctx.barrierH = fbh; ctx.barrierW = (r0.front_barrier_thickness ?? 0) is double ft && ft > GeomTol ? ft : 0;
                ctx.hasBarrierDims = true;
            }
            // A curve that cannot be turned into at least two points leaves the vertex list empty,
            // and SupportDistance then returns NaN for this tier.
            ctx.focalVerts = CurvePts(flat.curve) ?? new List<Point3d>();
            if (treadZ != null && t < treadZ.Count && treadZ[t] != null) ctx.zs = treadZ[t];
            if (ctx.zs.Count == 0)
                w.Add(Warn("WARNING", codePrefix + "12", $"Tier {t + 1}: tread_z is empty - heights are unavailable for this tier."));

            return ctx;
        }

        /// <summary>
        /// A negative c is BLOCKED with no tolerance. A c below minC by more than CEps is POOR.
        /// Example with minC 60: 59.9 is POOR, while 59.9999995 is OK. A NaN c fails both
        /// comparisons and yields "OK".
        /// </summary>
        internal static string ClassifyStatus(double c, double minC)
            => c < 0 ? "BLOCKED" : c < minC - CEps ? "POOR" : "OK";

        /// <summary>
        /// A colour defined by the legend scheme for the status wins. Otherwise the four
        /// non-measured statuses have fixed colours. Null means the colour must come from c.
        /// </summary>
        static Color? SpecialColorFor(string status, LegendScheme? scheme)
        {
            var c = scheme?.SpecialColorOf(status);
            if (c.HasValue) return c;
            return status switch
            {
                "OPEN"  => CmapConstants.Open,
                "FRONT" => CmapConstants.Front,
                "EMPTY" => CmapConstants.Empty,
                "NA"    => CmapConstants.Na,
                _       => null,
            };
        }

        /// <summary>
        /// Without a scheme the fixed palette below is used. With a scheme, a negative c gets the
        /// seat or rail blocked colour only in detail mode; otherwise c goes through the scheme's
        /// own scale.
        /// </summary>
        internal static Color ColorFor(string status, string obstacle, double c, double minC, double optC,
                                        bool gradient, LegendScheme? scheme)
        {
            var sp = SpecialColorFor(status, scheme);
            if (sp.HasValue) return sp.Value;
            if (scheme == null) return ColorFor(status, obstacle, c, minC, optC, gradient);
            if (c < 0 && scheme.detail)
                return obstacle == "RAIL" ? CmapConstants.RailBlocked : CmapConstants.SeatBlocked;
            return scheme.ColorOf(c);
        }

        /// <summary>
        /// Special statuses first, then blocked colours chosen by obstacle type. After that the
        /// colour comes from either a red-to-green ramp or fixed bands.
        /// </summary>
        internal static Color ColorFor(string status, string obstacle, double c, double minC, double optC, bool gradient)
        {
            var sp = SpecialColorFor(status, null);
            if (sp.HasValue) return sp.Value;
            if (c < 0) return obstacle == "RAIL" ? CmapConstants.RailBlocked : CmapConstants.SeatBlocked;
            if (gradient)
            {
                // In gradient mode, c above optC is blue. Otherwise the colour blends red to green
                // by c/optC clamped to 0..1. Example: optC 120 and c 60 give the midpoint. An optC
                // at or below Eps gives pure green.
                if (optC > Eps && c > optC) return CmapConstants.SeatBlue;
                double u = optC > Eps ? Math.Min(1.0, Math.Max(0.0, c / optC)) : 1.0;
                return Lerp(CmapConstants.SeatRed, CmapConstants.SeatGreen, u);
            }
            // Bands run red below the lower of FifaOnlyLowerMm and minC, orange up to minC, green
            // up to optC and blue above it. When minC is at or below FifaOnlyLowerMm, the orange
            // band is empty.
            double lowerMin = Math.Min(CmapConstants.FifaOnlyLowerMm, minC);
            return c < lowerMin - CEps ? CmapConstants.SeatRed
                : c < minC - CEps      ? CmapConstants.SeatOrange
                : c <= optC + CEps     ? CmapConstants.SeatGreen
                                       : CmapConstants.SeatBlue;
        }

        /// <summary>
        /// Channel-wise blend rounded to integers. The three-argument FromArgb makes the result
        /// fully opaque.
        /// </summary>
        static Color Lerp(Color a, Color b, double u)
            => Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * u),
                              (int)Math.Round(a.G + (b.G - a.G) * u),
                              (int)Math.Round(a.B + (b.B - a.B) * u));

        internal static double SheetTitleHeight => Units.L(1000.0);

        /// <summary>
        /// Closed five-point rectangle outline running counterclockwise from the lower-left corner
        /// lo, at lo's Z.
        /// </summary>
        internal static Curve SheetRect(Point3d lo, double w, double h) => new PolylineCurve(new[]
        {
            lo, new Point3d(lo.X + w, lo.Y, lo.Z), new Point3d(lo.X + w, lo.Y + h, lo.Z),
            new Point3d(lo.X, lo.Y + h, lo.Z), lo
        });

        /// <summary>
        /// The list must already be sorted ascending. Empty returns NaN, and an even count averages
        /// the two middle values. Example: [1, 3, 5, 9] gives 4.
        /// </summary>
        internal static double Median(List<double> sorted)
        {
            int n = sorted.Count; if (n == 0) return double.NaN;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) * 0.5;
        }

        /// <summary>
        /// Creates a hatch on the plane through (0, 0, z) normal to up, with rotation 0 and scale
        /// 1. It then gives the hatch a gradient whose two stops share one colour, so the fill is
        /// solid. Any failure returns null.
        /// </summary>
        internal static Hatch? MakeHatch(Curve outer, IEnumerable<Curve> holes, double z, Vector3d up,
                                          Color col, int patternIndex)
        {
            try
            {
                var hatches = Hatch.Create(new Plane(new Point3d(0, 0, z), up), outer,
                    holes ?? Array.Empty<Curve>(), patternIndex, 0.0, 1.0);
                if (hatches == null) return null;
                var bb = outer.GetBoundingBox(false);
                // The gradient spans the outer curve's bounding box so that it covers the whole
                // hatch.
                var grad = new ColorGradient { GradientType = GradientType.Linear, StartPoint = bb.Min, EndPoint = bb.Max };
                grad.SetColorStops(new ColorStop[] { new ColorStop(col, 0.0), new ColorStop(col, 1.0) });
                hatches.SetGradientFill(grad); return hatches;
            }
            catch { return null; }
        }

        /// <summary>
        /// One-line summary of clearance values. NaN rows are ignored. Counts, minimum and sum are
        /// reported for visible rows and for all rows, and the maximum for all rows only. Each
        /// section adds "label visibleMin/allMin", with n/a where it has no value.
        /// </summary>
        internal static string CsdDigestLine(IEnumerable<CmapSection> sections)
        {
            long nAll = 0, nVis = 0; double mn = double.MaxValue, mx = double.MinValue, sum = 0;
            double sMn = double.MaxValue, sSum = 0; var axMin = new List<string>();
            foreach (var s in sections)
            {
                double sa = double.NaN, sv = double.NaN;
                // Only non-NaN values reach the counters, so nAll counts measured rows rather than
                // all rows.
                foreach (var r in s.rows) if (!double.IsNaN(r.c))
                {
                    nAll++; sum += r.c;
                    if (r.c < mn) mn = r.c; if (r.c > mx) mx = r.c;
                    if (double.IsNaN(sa) || r.c < sa) sa = r.c;
                    if (r.vis == CmapVis.Visible) { nVis++; sSum += r.c;
                        if (r.c < sMn) sMn = r.c;
                        if (double.IsNaN(sv) || r.c < sv) sv = r.c; }
                }
                axMin.Add($"{s.label} {(double.IsNaN(sv) ? "n/a" : sv.ToString("0.0"))}/{(double.IsNaN(sa) ? "n/a" : sa.ToString("0.0"))}");
            }
            // With no measured row at all, a fixed message replaces the digest.
            if (nAll == 0) return "C digest: no value.";
            return $"C digest: n={nVis}/{nAll}(vis/all) min={(nVis > 0 ? sMn : double.NaN):0.0}/{mn:0.0} "
                + $"max={mx:0.0} sum={sSum:0.0}/{sum:0.0} | min by axis (vis/all): {string.Join(" ", axMin)}";
        }

        internal static Warning Warn(string level, string code, string message)
            => new Warning { level = level, code = code, message = message };

        /// <summary>
        /// Groups tiers for sheets by the first non-blank tier label found in each tier's rows,
        /// ignoring case. Unlabelled tiers stay alone. If no label is shared by two or more tiers,
        /// every tier gets its own "TIER n" group in input order.
        /// </summary>
        internal static List<(string Label, List<int> Tiers)> SheetGroups(SeatResult? sr, IList<int> tiers)
        {
            var labelOf = new Dictionary<int, string>();
            if (sr?.sections is { } secs)
                foreach (int t in tiers)
                    if (t >= 0 && t < secs.Count)
                    {
                        var s = secs[t]?.rows?.Select(r => r?.tier_label)
                                    .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                        if (s != null) labelOf[t] = s.Trim();
                    }

            // The "L:" and "T:" prefixes keep a label such as "3" from colliding with a bare tier
            // index.
            string key(int t) => labelOf.TryGetValue(t, out var s) ? "L:" + s.ToUpperInvariant() : "T:" + t;
            bool anyGrouped = tiers.GroupBy(key).Any(g => g.Key.StartsWith("L:") && g.Count() > 1);
            if (!anyGrouped) return tiers.Select(t => ($"TIER {t + 1}", new List<int> { t })).ToList();
            // When grouping applies, groups are ordered by their smallest tier and named by their
            // upper-cased label, and that includes labelled tiers that stand alone. Example: tiers
            // 0 and 1 labelled "upper" with tier 2 unlabelled give ("UPPER", [0, 1]) and ("TIER
            // 3", [2]).
            return tiers.GroupBy(key).OrderBy(g => g.Min())
                        .Select(g => (g.Key.StartsWith("L:") ? g.Key[2..] : $"TIER {g.First() + 1}",
                                      g.OrderBy(x => x).ToList()))
                        .ToList();
        }

        /// <summary>
        /// Maps each section's tier to its sheet group index. Null means one group per tier, or no
        /// sections at all.
        /// </summary>
        internal static int[]? LayerMap(SeatResult? sr)
        {
            int n = sr?.sections?.Count ?? 0;
            if (n == 0) return null;
            var groups = SheetGroups(sr, Enumerable.Range(0, n).ToList());
            if (groups.Count == n) return null;
            var map = new int[n];
            for (int g = 0; g < groups.Count; g++)
                foreach (int t in groups[g].Tiers) map[t] = g;
            return map;
        }

        /// <summary>
        /// With no map, or with a tier outside it, the tier index is used as its own layer.
        /// </summary>
        internal static int LayerOfTier(int[]? map, int t)
            => (map != null && t >= 0 && t < map.Length) ? map[t] : t;

        /// <summary>
        /// Copies the seat result's plan curves into per-tier lists and transforms each copy into
        /// plan space. Only tiers that already exist as keys in drawOf are filled. Each curve list
        /// is matched by index to a parallel tier list, and curves beyond the end of that list
        /// count as missing.
        /// </summary>
        internal static void CollectPlanCurves(SeatResult? sr, Dictionary<int, List<Curve>> drawOf,
                                                Transform toPlan, ref int nDrawCurves, ref int nTierMissing)
        {
            if (sr is null) return;
            // Counts build up in locals, because a local function cannot capture ref parameters;
            // they are written back at the end.
            int nDraw = nDrawCurves, nMissing = nTierMissing;

            void Take(IEnumerable<Curve?> curves, IReadOnlyList<int> tiers)
            {
                int i = 0;
                foreach (var raw in curves)
                {
                    // A curve without a tier entry gets tier −1 and is counted as missing.
                    int t = i < tiers.Count ? tiers[i] : -1;
                    if (i >= tiers.Count) nMissing++;
                    i++;
                    if (raw is null || !drawOf.ContainsKey(t)) continue;
                    var c = raw.DuplicateCurve(); c.Transform(toPlan);
                    drawOf[t].Add(c); nDraw++;
                }
            }

            Take(sr.vom_rects, sr.vom_tier);
            Take(sr.aisle_steps, sr.aisle_step_tier);
            int irl = 0;
            foreach (var raw in sr.railing_lines)
            {
                int t = irl < sr.railing_tier.Count ? sr.railing_tier[irl] : -1;
                string k = irl < sr.railing_kind.Count ? (sr.railing_kind[irl] ?? "") : "";
                if (irl >= sr.railing_tier.Count) nMissing++;
                irl++;
                if (raw is null || !drawOf.ContainsKey(t)) continue;
                // Railing pieces of kind CURVE_EDGE are left out of the plan, but they still
                // advance the index that pairs railings with tiers.
                if (k == "CURVE_EDGE") continue;
                var c = raw.DuplicateCurve(); c.Transform(toPlan);
                drawOf[t].Add(c); nDraw++;
            }
            Take(sr.wc_platform_rects, sr.wc_platform_tier);
            Take(sr.wc_unit_rects, sr.wc_unit_tier);

            if (sr.stand2d is { } st)
                foreach (var t in st.tiers)
                {
                    if (t == null || !drawOf.ContainsKey(t.tier_index)) continue;
                    // prevSink holds the curves of the last kept row. A removed row is skipped
                    // without resetting it, so connectors join the rows on either side of it.
                    List<Curve>? prevSink = null; int prevRow = -1;
                    for (int i = 0; i < t.seat_curves.Count; i++)
                    {
                        if (t.RowRemoved(i)) continue;
                        List<Curve> pieces;
                        // Per-row pieces replace the whole seat curve when they exist; a row with
                        // neither is skipped.
                        if (t.seat_curve_pieces != null && i < t.seat_curve_pieces.Count
                            && t.seat_curve_pieces[i].Count > 0) pieces = t.seat_curve_pieces[i];
                        else if (t.seat_curves[i] != null) pieces = new List<Curve> { t.seat_curves[i]! };
                        else continue;

                        var thisSink = new List<Curve>();
                        foreach (var raw in pieces)
                        {
                            if (raw is null) continue;
                            var c = raw.DuplicateCurve(); c.Transform(toPlan);
                            drawOf[t.tier_index].Add(c); nDraw++; thisSink.Add(c);
                        }
                        // Connects loose ends between this row and the previous kept row. The
                        // connector count is added to the drawn-curve total.
                        if (prevSink != null)
                            nDraw += JoinOpenEnds(prevSink, thisSink, drawOf[t.tier_index],
                                RowSpacing(t, prevRow, i));
                        prevSink = thisSink; prevRow = i;
                    }
                }
            nDrawCurves = nDraw; nTierMissing = nMissing;
        }

        /// <summary>
        /// Distance from the middle of row A's seat curve to the nearest point of row B, measured
        /// on the untransformed curves. Returns −1 for bad indices, null curves, failures or
        /// distances at or below GeomTol.
        /// </summary>
        static double RowSpacing(Stand2DTier? st, int rA, int rB)
        {
            if (st is null || rA < 0 || rB < 0) return -1.0;
            if (rA >= st.seat_curves.Count || rB >= st.seat_curves.Count) return -1.0;
            var a = st.seat_curves[rA]; var b = st.seat_curves[rB];
            if (a is null || b is null) return -1.0;
            try
            {
                var p = a.PointAt(a.Domain.Mid);
                if (!b.ClosestPoint(p, out double u)) return -1.0;
                double d = p.DistanceTo(b.PointAt(u));
                return d > GeomTol ? d : -1.0;
            }
            catch { return -1.0; }
        }

        /// <summary>
        /// Draws straight connectors between open ends of consecutive rows. All end pairs within
        /// the join limit are sorted by distance and matched greedily, shortest first, with each
        /// end used at most once. Returns how many connectors were added.
        /// </summary>
        static int JoinOpenEnds(List<Curve> prev, List<Curve> next, List<Curve> sink, double rowSpacing)
        {
            var A = OpenEnds(prev); var B = OpenEnds(next);
            if (A.Count == 0 || B.Count == 0) return 0;
            // With a known spacing s the limit is max(3s, Units.L(1500)); otherwise it is
            // Units.L(1500) alone.
            double maxJoin = rowSpacing > GeomTol ? Math.Max(rowSpacing * 3.0, Units.L(1500.0)) : Units.L(1500.0);
            var pairs = new List<(double d, int i, int j)>();
            for (int i = 0; i < A.Count; i++)
                for (int j = 0; j < B.Count; j++)
                {
                    double d = A[i].DistanceTo(B[j]);
                    if (d <= maxJoin) pairs.Add((d, i, j));
                }
            pairs.Sort((x, y) => x.d.CompareTo(y.d));

            var usedA = new bool[A.Count]; var usedB = new bool[B.Count];
            int n = 0;
            foreach (var (_, i, j) in pairs)
            {
                if (usedA[i] || usedB[j]) continue;
                usedA[i] = true; usedB[j] = true;
                sink.Add(new LineCurve(A[i], B[j])); n++;
            }
            return n;
        }

        /// <summary>
        /// Start and end point of every open piece. Null and closed pieces add nothing.
        /// </summary>
        static List<Point3d> OpenEnds(List<Curve> pieces)
        {
            var pts = new List<Point3d>();
            foreach (var raw in pieces)
            {
                if (raw is null || raw.IsClosed) continue;
                pts.Add(raw.PointAtStart); pts.Add(raw.PointAtEnd);
            }
            return pts;
        }

        /// <summary>
        /// No flags means every tier is on, and a negative tier is always off. Tiers beyond the
        /// list reuse the last flag. Example: [true, false] switches tier 5 off.
        /// </summary>
        internal static bool TierOn(List<bool>? flags, int tier)
        {
            if (flags == null || flags.Count == 0) return true;
            if (tier < 0) return false;
            return tier < flags.Count ? flags[tier] : flags[flags.Count - 1];
        }

        /// <summary>
        /// Vertices of a curve. A polyline curve is read directly, a curve that is exactly a
        /// polyline uses those points, and any other curve is approximated within GeomTol. Any
        /// failure, or fewer than two points, returns null.
        /// </summary>
        internal static List<Point3d>? CurvePts(Curve? c)
        {
            if (c is null) return null;
            Polyline? pl = null;
            try
            {
                if (c is PolylineCurve plc) pl = plc.ToPolyline();
                else if (c.TryGetPolyline(out var p)) pl = p;
                else pl = c.ToPolyline(0, 0, 0, 0, 0, GeomTol, 0, 0, true)?.ToPolyline();
            }
            catch { pl = null; }
            if (pl is null || pl.Count < 2) return null;
            var res = new List<Point3d>(pl.Count);
            for (int k = 0; k < pl.Count; k++) res.Add(pl[k]);
            return res;
        }

        /// <summary>
        /// Rounds to 6 decimal places and keeps NaN as NaN.
        /// </summary>
        internal static double Round6(double v) => double.IsNaN(v) ? v : Math.Round(v, 6);

        /// <summary>
        /// Sutherland–Hodgman clip of a closed polyline against an axis-aligned rectangle in XY;
        /// the output lies at Z = 0. Sides 0 to 3 are xmin, xmax, ymin and ymax. The last input
        /// point is taken to repeat the first. The result is re-closed, or null when fewer than 3
        /// distinct points remain.
        /// </summary>
        internal static Polyline? ClipToRect(Polyline pl, double xmin, double xmax, double ymin, double ymax)
        {
            bool Inside(Point3d q, int side) => side switch
            {
                0 => q.X >= xmin,
                1 => q.X <= xmax,
                2 => q.Y >= ymin,
                _ => q.Y <= ymax,
            };
            Point3d Cross(Point3d s, Point3d e, int side)
            {
                // Cross is called only for an edge whose ends lie on opposite sides of the clip
                // line, so the divisor is never zero.
                if (side < 2)
                {
                    double xc = side == 0 ? xmin : xmax;
                    double u = (xc - s.X) / (e.X - s.X);
                    return new Point3d(xc, s.Y + u * (e.Y - s.Y), 0);
                }
                else
                {
                    double yc = side == 2 ? ymin : ymax;
                    double u = (yc - s.Y) / (e.Y - s.Y);
                    return new Point3d(s.X + u * (e.X - s.X), yc, 0);
                }
            }

            var ring = new List<Point3d>(pl.Count);
            // The closing duplicate is dropped so that the ring's wrap-around edge is visited
            // once.
            for (int k = 0; k < pl.Count - 1; k++) ring.Add(new Point3d(pl[k].X, pl[k].Y, 0));

            // Clipping stops early once the ring has collapsed below 3 points; the check after the
            // loop then returns null.
            for (int side = 0; side < 4 && ring.Count >= 3; side++)
            {
                var outp = new List<Point3d>(ring.Count + 8);
                int n = ring.Count;
                int xin = 0;
                for (int k = 0; k < n; k++)
                {
                    var s = ring[(k + n - 1) % n];
                    var e = ring[k];
                    bool si = Inside(s, side), ei = Inside(e, side);
                    if (ei)
                    {
                        if (!si) { outp.Add(Cross(s, e, side)); xin++; }
                        outp.Add(e);
                    }
                    else if (si)
                    {
                        outp.Add(Cross(s, e, side)); xin++;
                    }
                }
                // More than two crossings on one side means the outline goes in and out across
                // that line more than once. A single ring would then join the separate pieces
                // along the side, so null is returned instead.
                if (xin > 2) return null;
                ring = outp;
            }

            // Consecutive points closer than 1e-9 are merged, and a last point equal to the first
            // is removed before the ring is closed again.
            var dedup = new List<Point3d>(ring.Count + 1);
            foreach (var v in ring)
            {
                if (dedup.Count == 0 || dedup[^1].DistanceToSquared(v) > 1e-18) dedup.Add(v);
            }
            if (dedup.Count >= 2 && dedup[0].DistanceToSquared(dedup[^1]) <= 1e-18)
                dedup.RemoveAt(dedup.Count - 1);
            if (dedup.Count < 3) return null;
            dedup.Add(dedup[0]);
            return new Polyline(dedup);
        }

        /// <summary>
        /// Cuts a large closed polyline down to the bounding box of small, widened by 10 × tol.
        /// vBefore and vAfter report the vertex counts. Null means no cut: big is missing, not a
        /// closed polyline, has fewer than minVerts vertices, or the clip fails. small must not be
        /// null.
        /// </summary>
        internal static Curve? PreClipTo(Curve? big, Curve? small, double tol, int minVerts,
                                          out int vBefore, out int vAfter)
        {
            vBefore = vAfter = 0;
            if (big is null) return null;
            if (!big.TryGetPolyline(out var pl)) return null;
            if (!pl.IsClosed || pl.Count < minVerts) return null;
            vBefore = pl.Count;
            var sb = small!.GetBoundingBox(true);
            // The margin keeps edges lying right on small's box from being cut away.
            double m = tol * 10.0;
            var cut = ClipToRect(pl, sb.Min.X - m, sb.Max.X + m, sb.Min.Y - m, sb.Max.Y + m);
            if (cut is null) return null;
            vAfter = cut.Count;
            double z0 = pl[0].Z;
            // ClipToRect drops Z to 0, so the first vertex's height is put back on every point.
            // This matches the input only for a flat, horizontal outline.
            if (Math.Abs(z0) > Eps)
                for (int i = 0; i < cut.Count; i++)
                {
                    var p = cut[i]; p.Z = z0; cut[i] = p;
                }
            return new PolylineCurve(cut);
        }

        /// <summary>
        /// Signature of a curve array that does not depend on piece order: the array length plus
        /// the sorted per-piece entries "vertexCount/hash". Polylines hash their X and Y rounded to
        /// 1e-4, ignoring Z. Other curves use a negative span count and their rounded length. Only
        /// the low 32 bits of the hash are shown.
        /// </summary>
        internal static string PiecesSig(Curve?[]? cs)
        {
            if (cs is null) return "null";
            var parts = new List<string>();
            foreach (var raw in cs)
            {
                if (raw is null) { parts.Add("null"); continue; }
                long h = 1469598103934665603L;
                int nv = 0;
                if (raw.TryGetPolyline(out var pl))
                {
                    for (int k = 0; k < pl.Count; k++)
                    {
                        nv++;
                        h = unchecked((h ^ (long)Math.Round(pl[k].X * 1e4)) * (long)1099511628211);
                        h = unchecked((h ^ (long)Math.Round(pl[k].Y * 1e4)) * (long)1099511628211);
                    }
                }
                else
                {
                    // A negative count marks a non-polyline entry, so it cannot match a polyline
                    // with the same number.
                    nv = -raw.SpanCount;
                    h = (long)Math.Round(raw.GetLength() * 1e4);
                }
                parts.Add($"{nv}/{(h & 0xffffffffL):x8}");
            }
            // Ordinal sorting makes the signature independent of the order of the pieces.
            parts.Sort(StringComparer.Ordinal);
            return cs.Length + ":" + string.Join(",", parts);
        }

        internal class TierCtx
        {
            public int tier;
            public FocalCurve? focal;
            /// <summary>
            /// focalOverridden marks a curve taken from the override input. focalIsStub marks a
            /// focal curve shorter than FocalStubLen.
            /// </summary>
            public bool focalOverridden, focalIsStub;
            public double focalZ;                    // physical height of the flat focal curve
            /// <summary>
            /// Focal point found on the section plane, filled in by BuildTierCtx.
            /// </summary>
            public Point3d? focalSection;
            /// <summary>
            /// Eye offsets from the nosing in the section plane for the first row, and the largest
            /// deviation of any later row, as returned by EyeOffsets.
            /// </summary>
            public double he, ve, eyeDev;
            /// <summary>
            /// First-row front barrier height and thickness; both stay 0 unless hasBarrierDims is
            /// set.
            /// </summary>
            public double barrierH, barrierW;
            public bool hasBarrierDims;
            public double? designMinC;               // the section's own safety threshold (workbook `min_c_value`)
            /// <summary>
            /// Focal curve vertices used by SupportDistance; empty when the curve could not be
            /// read.
            /// </summary>
            public List<Point3d> focalVerts = new();
            /// <summary>
            /// Tread heights for this tier; an empty list means heights are unavailable.
            /// </summary>
            public List<double> zs = new();
        }

        /// <summary>
        /// Running count of OK, POOR and BLOCKED seats together with their C values. Any other
        /// status is ignored and its value is not kept. Example: 8 OK, 1 POOR and 1 BLOCKED give
        /// pass 80.0%.
        /// </summary>
        internal class Tally
        {
            public int ok, poor, blocked;
            public readonly List<double> values = new();

            public int Evaluable => ok + poor + blocked;
            public double PassRate => Evaluable > 0 ? ok * 100.0 / Evaluable : 0;

            public void Add(string status, double c)
            {
                if (status == "OK") ok++;
                else if (status == "POOR") poor++;
                else if (status == "BLOCKED") blocked++;
                else return;
                values.Add(c);
            }

            /// <summary>
            /// Sorts the collected values in place and reports the count, the status split, the
            /// pass rate, and the minimum, median and maximum C. With nothing evaluable it returns
            /// just the label and 0.
            /// </summary>
            public string Describe(string label)
            {
                if (Evaluable == 0) return label + " 0";
                values.Sort();
                double min = values[0], max = values[values.Count - 1];
                double med = Median(values);
                return $"{label} {Evaluable:N0}  OK {ok:N0} / POOR {poor:N0} / BLOCKED {blocked:N0}  " +
                       $"pass {PassRate:F1}%  C min {min:F1} med {med:F1} max {max:F1}";
            }
        }
    }
}
