/*
 * Planar geometry helpers for the seat layout, plus the RunSeat002 entry, which replaces null
 * curve trees with empty lists and a non-positive riser step with SeatLogic.MaxRiserStepDefault
 * before passing everything to RunSeat002Core. Outline curves go through OutlinePts and
 * CleanCorners to get a minimal corner list. ExpandVomCurve then keeps a four-corner outline
 * whole, or cuts a longer one into quadrilaterals with SplitBentStrip or SplitUOutline; each piece
 * carries four flags marking edges shared with a neighbouring piece. Quads are compared with
 * point-in-quad, edge-distance and segment-crossing tests, and GroupTouching uses these to cluster
 * them. The ring lookups ignore any ring whose point count differs from nRef, and all tolerances
 * are lengths obtained from Units.L.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class Seat002Logic
    {
        private const int CurveSamples = 32;
        private const double StepBendMergeDeg = 30.0;
        /// <summary>
        /// Turn angle in degrees below which CleanCorners treats a corner as a straight
        /// continuation and drops it; the splitters pass it when they re-clean an outline.
        /// </summary>
        private const double CollinearDeg = 0.3;
        private const double StripPairMaxDeg = 45.0;
        private const double RingParallelCos = 0.8660254;

        // 同一リボン帯の重なり許容距離（=0.5mm）。
        private static double CoverTol => Units.L(0.5);

        private static string F(double v, string fmt) => SeatLogic.F(v, fmt);
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer's own frequency; for example,
        /// 25,000 ticks at a frequency of 10,000,000 per second gives 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// A low bound still at double.MaxValue means no value was ever folded into the range, so
        /// "n/a" is shown instead of an empty interval.
        /// </summary>
        private static string Rng(double lo, double hi)
            => lo == double.MaxValue ? "n/a" : Units.FmtRange(lo, hi);

        /// <summary>
        /// Finds the band that holds (cx, cy) by letting SeatLogic.CenterBandOf probe bands 1 to
        /// nT+1. Band 1 maps to geoFront and band x ≥ 2 maps to geoAll[x-2]. The probe yields null
        /// for band 0, out-of-range bands, missing rings and rings whose point count is not nRef.
        /// Otherwise it passes fields 1, 2 and 4 of RingGeo.Closest; field 4 is the one
        /// NearestRingOf treats as a distance.
        /// </summary>
        private static int CenterBand(double cx, double cy, RingGeo geoFront,
            RingGeo[] geoAll, int nRef, out double nearD)
        {
            int nT = geoAll.Length;
            return SeatLogic.CenterBandOf(cx, cy, nT + 1, x =>
            {
                var g = x == 1 ? geoFront : (x >= 2 && x - 2 < nT ? geoAll[x - 2] : null);
                if (g == null || g.pts.Count != nRef) return null;
                var c = g.Closest(cx, cy);
                if (!c.HasValue) return null;
                return (c.Value.Item1, c.Value.Item2, c.Value.Item4);
            }, CoverTol, out nearD);
        }

        /// <summary>
        /// Same band probe as CenterBand, but SeatLogic.CenterBandNear also receives a previous
        /// nearest result (nearA, nearD, nearQx, nearQy). The ring mapping and the nRef filter must
        /// stay identical to CenterBand's so that both read the same bands.
        /// </summary>
        private static int CenterBandNear(int nearA, double nearD, double nearQx, double nearQy,
            RingGeo geoFront, RingGeo[] geoAll, int nRef, double cx, double cy)
        {
            int nT = geoAll.Length;
            return SeatLogic.CenterBandNear(nearA, nearD, nearQx, nearQy, nT + 1, x =>
            {
                var g = x == 1 ? geoFront : (x >= 2 && x - 2 < nT ? geoAll[x - 2] : null);
                if (g == null || g.pts.Count != nRef) return null;
                var c = g.Closest(cx, cy);
                if (!c.HasValue) return null;
                return (c.Value.Item1, c.Value.Item2, c.Value.Item4);
            }, CoverTol);
        }

        /// <summary>
        /// Public entry that normalizes optional inputs and forwards them to RunSeat002Core. The
        /// core takes maxRiserStep before aisleSplit, the reverse of this signature, so keep the
        /// argument order in step when editing either method.
        /// </summary>
        public static (
            List<Plane> prismPlanes, List<Curve> prismRects, List<int> prismSteps, List<string> prismIDs,
            string commonRingsText, List<string> vomGroupTexts, List<Curve> lowerCrossRects,
            List<Curve> vomUnitRects, List<Curve> aisleRects, List<int> aisleShapes, List<Curve> seatRects,
            List<int> seatShapes, List<Curve> wcRects, List<int> wcShapes,
            List<Curve> vomitoryRects, List<int> vomitoryShapes, Antlion.Contract.SeatResult result, string vomitoryCore
        ) RunSeat002(
            List<StandSection> standSections, Axis axis,
            Stand2DResult stand2d,
            List<List<Curve>> vomTreeIn,
            List<List<Curve>> aisleTreeIn, List<List<Curve>> seatTreeIn, List<List<Curve>> wcTreeIn,
            double seatWidth, double seatDepth, int seatMaxBoth, int seatMin, double aisleWidth,
            List<int> aisleSide, bool aisleSplit, double maxRiserStepIn,
            double wcRatioTarget = 0.0, double wcWidth = 0.0, double wcDepth = 0.0,
            Antlion.Contract.VomitoryResult vomitory = null)
        {
            var vomTree = vomTreeIn ?? new List<List<Curve>>();
            var aisleTree = aisleTreeIn ?? new List<List<Curve>>();
            var seatTree = seatTreeIn ?? new List<List<Curve>>();
            var wcTree = wcTreeIn ?? new List<List<Curve>>();
            // A zero or negative riser step means the value is unset, so the default is used.
            double maxRiserStep = maxRiserStepIn > 0 ? maxRiserStepIn : SeatLogic.MaxRiserStepDefault;

            return RunSeat002Core(standSections, axis, stand2d,
                vomTree, aisleTree, seatTree, wcTree,
                seatWidth, seatDepth, seatMaxBoth, seatMin, aisleWidth,
                aisleSide, maxRiserStep, aisleSplit,
                wcRatioTarget, wcWidth, wcDepth, vomitory);
        }

        /// <summary>
        /// Returns null unless the cleaned outline has exactly four corners. The centre is the
        /// plain average of the corners: (0,0),(4,0),(4,2),(0,2) gives (2,1). For a quad that is
        /// not a parallelogram, this average differs from the area centroid.
        /// </summary>
        private static (List<(double x, double y)> quad, double cx, double cy)? RectQuad(Curve rect, double collinearDeg = 0.3)
        {
            var cs = CleanCorners(SeatLogic.PolylinePts(rect), collinearDeg);
            if (cs == null || cs.Count != 4) return null;
            var quad = cs.Select(p => (x: p.X, y: p.Y)).ToList();
            return (quad, quad.Sum(q => q.x) / 4.0, quad.Sum(q => q.y) / 4.0);
        }

        /// <summary>
        /// Shoelace formula; taking the absolute value makes the result independent of winding. For
        /// the rectangle (0,0),(4,0),(4,2),(0,2) the terms are 0, 8, 8, 0, so the area is 16/2 = 8.
        /// </summary>
        private static double QuadArea(List<(double x, double y)> q)
        {
            double s = 0;
            int n = q.Count;
            for (int i = 0; i < n; i++)
            {
                var a = q[i]; var b = q[(i + 1) % n];
                s += a.x * b.y - b.x * a.y;
            }
            return Math.Abs(s) * 0.5;
        }

        /// <summary>
        /// Corners closer than this on both axes are merged. Edges shorter than this are never
        /// judged for collinearity or used as tip sides.
        /// </summary>
        private static double DupTol => Units.L(1.0);

        /// <summary>
        /// Reduces a polyline to its real corners, working on a copy of the input. Returns null for
        /// null input, for fewer than three input points, or for fewer than three surviving
        /// corners.
        /// </summary>
        private static List<Point3d> CleanCorners(List<Point3d> src, double collinearDeg = 0.3)
        {
            if (src == null || src.Count < 3) return null;
            var cs = new List<Point3d>(src);
            // Drops the closing point of a closed polyline so that each corner appears once. This
            // match uses a tight 1e-6, unlike the DupTol pass below.
            if (cs.Count >= 2 && Math.Abs(cs[0].X - cs[cs.Count - 1].X) < 1e-6
                && Math.Abs(cs[0].Y - cs[cs.Count - 1].Y) < 1e-6)
                cs.RemoveAt(cs.Count - 1);
            // Walks backwards so that RemoveAt never shifts points not yet visited. Because k+1
            // wraps to the first point, a last point sitting on the first is also removed. Both
            // coordinates must be within DupTol.
            for (int k = cs.Count - 1; k >= 0 && cs.Count >= 2; k--)
            {
                var a = cs[k]; var b = cs[(k + 1) % cs.Count];
                if (Math.Abs(a.X - b.X) < DupTol && Math.Abs(a.Y - b.Y) < DupTol) cs.RemoveAt(k);
            }
            // A corner whose incoming and outgoing directions have a cosine above
            // cos(collinearDeg) turns by less than collinearDeg and is removed. In
            // (0,0),(2,0),(4,0),(4,4),(0,4), the point (2,0) has cosine 1 and goes. Each removal
            // restarts the scan because the neighbours have changed, and the loop stops at three
            // corners. A 180° reversal has cosine -1 and is kept.
            double cosTol = Math.Cos(collinearDeg * Math.PI / 180.0);
            bool changed = true;
            while (changed && cs.Count > 3)
            {
                changed = false;
                for (int k = 0; k < cs.Count; k++)
                {
                    var prev = cs[(k + cs.Count - 1) % cs.Count];
                    var cur = cs[k]; var next = cs[(k + 1) % cs.Count];
                    double ax = cur.X - prev.X, ay = cur.Y - prev.Y;
                    double bx = next.X - cur.X, by = next.Y - cur.Y;
                    double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                    // Corners next to an edge shorter than DupTol are left in place rather than
                    // judged.
                    if (la < DupTol || lb < DupTol) continue;
                    if ((ax * bx + ay * by) / (la * lb) > cosTol) { cs.RemoveAt(k); changed = true; break; }
                }
            }
            return cs.Count >= 3 ? cs : null;
        }

        /// <summary>
        /// Tries SeatLogic.PolylinePts first, then falls back to RhinoCommon's TryGetPolyline. An
        /// exception in the fallback, or a curve that neither call accepts, yields null.
        /// </summary>
        private static List<Point3d> OutlinePts(Curve c)
        {
            if (c == null) return null;
            var pts = SeatLogic.PolylinePts(c);
            if (pts != null) return pts;
            try
            {
                if (c.TryGetPolyline(out var pl) && pl.Count >= 2)
                    return Enumerable.Range(0, pl.Count).Select(k => pl[k]).ToList();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a closed four-corner polyline by repeating the first point, giving edges a→b,
        /// b→c, c→d, d→a. In the pieces built below, exp flag i belongs to edge i in this order.
        /// </summary>
        private static PolylineCurve RectCurve(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            return new PolylineCurve(new[] { a, b, c, d, a });
        }

        /// <summary>
        /// Cosine of 165°, about -0.966: the edges leading into and out of a tip must be at least
        /// 165° apart, so they run nearly opposite.
        /// </summary>
        private static double TipAntiCos => Math.Cos(165.0 * Math.PI / 180.0);

        /// <summary>
        /// Cuts an outline that has at least eight corners, and an even number of them, into
        /// quadrilaterals; returns null when no cut fits. Tips are short end edges whose two
        /// corners are both convex.
        /// </summary>
        private static List<(PolylineCurve c, bool[] exp)> SplitUOutline(
            List<Point3d> corners, Func<Point3d, Point3d, bool> along)
        {
            // Projects t onto the infinite line through sv and sx and keeps t's Z; a degenerate
            // line returns sv.
            Point3d Proj(Point3d t, Point3d sv, Point3d sx)
            {
                double dx = sx.X - sv.X, dy = sx.Y - sv.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-9) return sv;
                double d = ((t.X - sv.X) * dx + (t.Y - sv.Y) * dy) / len2;
                return new Point3d(sv.X + dx * d, sv.Y + dy * d, t.Z);
            }

            int m = corners.Count;
            if (m < 8 || (m % 2) != 0) return null;
            var v = new List<Point3d>(corners);
            double area2 = 0;
            for (int k = 0; k < m; k++)
            {
                var a = v[k]; var b = v[(k + 1) % m];
                area2 += a.X * b.Y - b.X * a.Y;
            }
            if (Math.Abs(area2) < 1e-9) return null;
            // Reversing a clockwise list makes the signed area positive, so a positive cross
            // product in L means a convex corner for every outline.
            if (area2 < 0) v.Reverse();
            var L = new bool[m];
            // These index helpers wrap any integer, including negatives, into 0..m-1; for example,
            // At(-1) is the last corner.
            Point3d At(int k) => v[(k % m + m) % m];
            bool IsL(int k) => L[(k % m + m) % m];
            (double x, double y) Edge(int k)
            {
                var e0 = At(k); var e1 = At(k + 1);
                return (e1.X - e0.X, e1.Y - e0.Y);
            }
            for (int k = 0; k < m; k++)
            {
                var p0 = At(k - 1);
                var p1 = At(k);
                var p2 = At(k + 1);
                L[k] = (p1.X - p0.X) * (p2.Y - p1.Y) - (p1.Y - p0.Y) * (p2.X - p1.X) > 0;
            }

            // A tip is edge k→k+1 when corners k and k+1 are both convex and the neighbouring
            // edges k-1 and k+1 have a cosine of at most TipAntiCos. When corners k-1 and k+2 are
            // also convex, that run of four convex corners is not counted as a tip.
            var prisms = new List<int>();
            for (int k = 0; k < m; k++)
            {
                if (!IsL(k) || !IsL(k + 1)) continue;
                var ea = Edge(k - 1);
                var eb = Edge(k + 1);
                double l1 = Math.Sqrt(ea.x * ea.x + ea.y * ea.y), l2v = Math.Sqrt(eb.x * eb.x + eb.y * eb.y);
                if (l1 < DupTol || l2v < DupTol) continue;
                if ((ea.x * eb.x + ea.y * eb.y) / (l1 * l2v) > TipAntiCos) continue;
                if (IsL(k - 1) && IsL(k + 2)) continue;
                prisms.Add(k);
            }

            var nonPrism = prisms.Where(k =>
            {
                var eA = v[((k - 1) % m + m) % m];
                var s  = v[k];
                var s1 = v[((k + 1) % m + m) % m];
                var eB = v[((k + 2) % m + m) % m];
                double aa = s.X - eA.X, ab = s.Y - eA.Y;
                double ba = eB.X - s1.X, bb2 = eB.Y - s1.Y;
                double la = Math.Sqrt(aa * aa + ab * ab), lb = Math.Sqrt(ba * ba + bb2 * bb2);
                if (la < 1e-9 || lb < 1e-9) return false;
                return (aa * ba + ab * bb2) / (la * lb) <= 0.5;
            }).ToList();

            // Each selected tip is cut off as At(k-1), At(k), At(k+1), At(k+2). Only its fourth
            // edge, At(k+2)→At(k-1), is flagged, because that cut is the edge it shares with the
            // remainder once the two tip corners are dropped.
            if (nonPrism.Count > 0)
            {
                var results = new List<(PolylineCurve c, bool[] exp)>();
                var prismSet = new HashSet<int>();
                foreach (int k in nonPrism)
                {
                    results.Add((RectCurve(At(k - 1), At(k), At(k + 1), At(k + 2)),
                        new[] { false, false, false, true }));
                    prismSet.Add(((k % m + m) % m));
                    prismSet.Add((((k + 1) % m + m) % m));
                }
                var restPts = new List<Point3d>();
                for (int k = 0; k < m; k++) if (!prismSet.Contains(k)) restPts.Add(v[k]);
                // The remainder is re-cleaned, then either kept whole at four corners or split
                // again, first as a bent strip and then recursively as a U outline. Any failure
                // makes the whole split return null.
                var restClean = CleanCorners(restPts, CollinearDeg);
                if (restClean == null) return null;
                List<(PolylineCurve c, bool[] exp)> bentParts;
                if (restClean.Count != 4)
                    bentParts = SplitBentStrip(restClean, along) ?? SplitUOutline(restClean, along);
                else
                    bentParts = new List<(PolylineCurve c, bool[] exp)>
                    {
                        (RectCurve(restClean[0], restClean[1], restClean[2], restClean[3]), new bool[4])
                    };
                if (bentParts == null) return null;
                results.AddRange(bentParts);
                return results;
            }

            if (prisms.Count < 2) return null;
            if (prisms.Count > 2)
            {
                prisms = prisms.OrderBy(k => (double)k).ToList();
                int a = prisms[0]; int bIdx = -1;
                foreach (int q in prisms.Skip(1))
                {
                    int g = ((q - a) % m + m) % m;
                    if (g != 1 && g != m - 1) { bIdx = q; break; }
                }
                if (bIdx < 0) return null;
                prisms = new List<int> { Math.Min(a, bIdx), Math.Max(a, bIdx) };
            }
            int tip0 = prisms[0], tip1 = prisms[1];
            if (IsL(tip0 + 2)) { int t = tip1; tip1 = tip0; tip0 = t; }
            if (IsL(tip0 + 2) || IsL(tip1 - 1)) return null;

            var aNext = At(tip0 + 2);
            var aPrev = At(tip0 - 1);
            var aTip0 = At(tip0);
            var aTip1 = At(tip0 + 1);
            var bPrev = At(tip1 - 1);
            var bNext = At(tip1 + 2);
            var bTip0 = At(tip1);
            var bTip1 = At(tip1 + 1);
            int innerCount = ((tip1 - 1 - (tip0 + 2) - 1) % m + m) % m;
            int outerCount = ((tip0 - 1 - (tip1 + 2) - 1) % m + m) % m;
            if (innerCount != outerCount) return null;
            int nSeg = innerCount;
            var rA = Proj(aNext, aPrev, aTip0);
            var rB = Proj(bPrev, bNext, bTip1);

            var rects = new List<(PolylineCurve c, bool[] exp)>();
            rects.Add((RectCurve(rA, aTip0, aTip1, aNext), new[] { false, false, false, true }));
            rects.Add((RectCurve(bPrev, bTip0, bTip1, rB), new[] { false, false, false, true }));
            var inner = new List<Point3d> { rA };
            for (int j = 0; j < nSeg; j++) inner.Add(At(tip0 + 3 + j));
            inner.Add(rB);
            var outer = new List<Point3d> { bNext };
            for (int j = 0; j < nSeg; j++) outer.Add(At(tip1 + 3 + j));
            outer.Add(aPrev);
            for (int j = 0; j <= nSeg; j++)
                rects.Add((RectCurve(outer[j], outer[j + 1], inner[nSeg - j], inner[nSeg + 1 - j]),
                    new[] { false, j != nSeg, false, j != 0 }));
            return rects;
        }

        /// <summary>
        /// Splits a strip with two end caps into a chain of quadrilaterals. It requires a non-null
        /// along predicate, an even corner count of at least six and nonzero area. Corners are made
        /// counterclockwise as in SplitUOutline, so Convex means a left turn.
        /// </summary>
        private static List<(PolylineCurve c, bool[] exp)> SplitBentStrip(
            List<Point3d> corners, Func<Point3d, Point3d, bool> along)
        {
            int m = corners.Count;
            if (along == null || m < 6 || (m % 2) != 0) return null;
            var v = new List<Point3d>(corners);
            double area2 = 0;
            for (int k = 0; k < m; k++)
            {
                var a = v[k]; var b = v[(k + 1) % m];
                area2 += a.X * b.Y - b.X * a.Y;
            }
            if (Math.Abs(area2) < 1e-9) return null;
            if (area2 < 0) v.Reverse();
            Point3d At(int k) => v[(k % m + m) % m];
            (double x, double y, double len) Edge(int k)
            {
                var e0 = At(k); var e1 = At(k + 1);
                double ex = e1.X - e0.X, ey = e1.Y - e0.Y;
                return (ex, ey, Math.Sqrt(ex * ex + ey * ey));
            }
            bool Convex(int k)
            {
                var c0 = At(k - 1); var c1 = At(k); var c2 = At(k + 1);
                return (c1.X - c0.X) * (c2.Y - c1.Y) - (c1.Y - c0.Y) * (c2.X - c1.X) > 0;
            }
            var f = new bool[m];
            // f[k] records whether the caller's predicate accepts edge k (At(k)→At(k+1)). The two
            // caps must be the only edges it rejects.
            for (int k = 0; k < m; k++) f[k] = along(At(k), At(k + 1));
            // With caps at k and k+half, each long side has nMid+1 = half-1 edges. For example, m
            // = 6 gives half 3, caps k and k+3, and sides k+1, k+2 and k+4, k+5.
            int half = m / 2;
            int nMid = half - 2;
            // Cosine of 135°, about -0.707: paired side edges must be more than 135° apart, so the
            // two sides run roughly opposite.
            double strictAngle = -Math.Cos(45.0 * Math.PI / 180.0);
            for (int k = 0; k < half; k++)
            {
                int k2 = k + half;
                if (f[k] || f[k2]) continue;
                if (!Convex(k) || !Convex(k + 1) || !Convex(k2) || !Convex(k2 + 1)) continue;
                bool ok = true;
                for (int q = 0; q < m && ok; q++)
                    if (q != k && q != k2) ok = f[q];
                if (!ok) continue;
                // Side edge k+1+p is paired with edge k2+1+(nMid-p), which walks the far side in
                // reverse, so each comparison is between facing segments of the two sides.
                for (int p = 0; p <= nMid && ok; p++)
                {
                    var ea = Edge(k + 1 + p);
                    var eb = Edge(k2 + 1 + (nMid - p));
                    if (ea.len < DupTol || eb.len < DupTol) { ok = false; break; }
                    ok = (ea.x * eb.x + ea.y * eb.y) / (ea.len * eb.len) < strictAngle;
                }
                if (!ok) continue;
                var results = new List<(PolylineCurve c, bool[] exp)>();
                // Piece p joins At(k+1+p), At(k+2+p) to the facing corners At(k-p-1), At(k-p). For
                // m = 6 this gives two pieces cut along At(k+2)–At(k-1). Edge 1 is flagged on
                // every piece but the last, and edge 3 on every piece but the first, because on
                // those end pieces the edges are the caps.
                for (int p = 0; p <= nMid; p++)
                    results.Add((RectCurve(At(k + 1 + p), At(k + 2 + p), At(k - p - 1), At(k - p)),
                        new[] { false, p != nMid, false, p != 0 }));
                return results;
            }
            return null;
        }

        /// <summary>
        /// Expands one outline into pieces and reports the method in shape. Shape 0 is a
        /// four-corner outline kept whole with no shared edges; 2 means SplitBentStrip succeeded; 1
        /// means the SplitUOutline fallback was used. The bent-strip test runs first, so an outline
        /// both could split is reported as 2. Null means cleaning failed or neither splitter fit,
        /// as with three corners; shape is then left at 1.
        /// </summary>
        private static List<(Curve c, bool[] exp)> ExpandVomCurve(Curve rc, out int shape,
            Func<Point3d, Point3d, bool> along)
        {
            shape = 0;
            var fp = CleanCorners(OutlinePts(rc), CollinearDeg);
            if (fp == null) return null;
            if (fp.Count == 4)
            {
                var single = new List<(Curve c, bool[] exp)>();
                single.Add((RectCurve(fp[0], fp[1], fp[2], fp[3]), new[] { false, false, false, false }));
                return single;
            }
            var rects = SplitBentStrip(fp, along);
            shape = 2;
            if (rects == null)
            {
                rects = SplitUOutline(fp, along);
                shape = 1;
            }
            if (rects == null) return null;
            return rects.Select(x => ((Curve)x.c, x.exp)).ToList();
        }

        /// <summary>
        /// Tests the point against the frame at q[0] spanned by q[0]→q[1] and q[0]→q[3]; q[2] is
        /// never read. Each parameter comes from its own orthogonal projection, which equals the
        /// quad's own coordinate when those sides are perpendicular, as in a rectangle. CoverTol
        /// becomes a fraction of each side: for a 10 by 4 rectangle with CoverTol 0.5, x = 10.3
        /// gives tr = 1.03 against a limit of 1.05, so the point counts as inside.
        /// </summary>
        private static bool PointInQuad(List<(double x, double y)> q, double px, double py)
        {
            double rx = q[1].x - q[0].x, ry = q[1].y - q[0].y;
            double ux = q[3].x - q[0].x, uy = q[3].y - q[0].y;
            double rr = rx * rx + ry * ry, ru = ux * ux + uy * uy;
            if (rr < 1e-9 || ru < 1e-9) return false;
            double dx = px - q[0].x, dy = py - q[0].y;
            double tr = (dx * rx + dy * ry) / rr;
            double tu = (dx * ux + dy * uy) / ru;
            double er = CoverTol / Math.Sqrt(rr), eu = CoverTol / Math.Sqrt(ru);
            return tr >= -er && tr <= 1 + er && tu >= -eu && tu <= 1 + eu;
        }

        /// <summary>
        /// Half-plane test for any convex polygon in either winding. The sign of the area orients
        /// each edge's cross product so that inside is positive. The point fails only if it lies
        /// more than CoverTol outside some edge line. A zero-area polygon returns false, and
        /// zero-length edges are ignored.
        /// </summary>
        private static bool PointInConvexQuad(List<(double x, double y)> q, double px, double py)
        {
            int n = q.Count;
            double s = 0;
            for (int i = 0; i < n; i++)
            {
                var a = q[i]; var b = q[(i + 1) % n];
                s += a.x * b.y - b.x * a.y;
            }
            if (Math.Abs(s) < 1e-9) return false;
            double sgn = s > 0 ? 1 : -1;
            for (int i = 0; i < n; i++)
            {
                var a = q[i]; var b = q[(i + 1) % n];
                double dx = b.x - a.x, dy = b.y - a.y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                double cross = sgn * (dx * (py - a.y) - dy * (px - a.x));
                if (cross / len < -CoverTol) return false;
            }
            return true;
        }

        /// <summary>
        /// Gap up to which two quads still count as touching in QuadsTouch; it is wider than
        /// CoverTol.
        /// </summary>
        private static double AdjTol => Units.L(10.0);
        /// <summary>
        /// Clusters quads by union-find over all pairs, so touching is transitive: if A touches B
        /// and B touches C, then A and C share a group. Group numbers are dense and follow each
        /// group's first index; for three quads where only 0 and 2 touch, the result is [0,1,0].
        /// Find uses path halving.
        /// </summary>
        private static int[] GroupTouching(List<List<(double x, double y)>> quads)
        {
            int n = quads.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    if (!QuadsTouch(quads[i], quads[j])) continue;
                    int ri = Find(i), rj = Find(j);
                    if (ri != rj) parent[rj] = ri;
                }
            var map = new Dictionary<int, int>();
            var grp = new int[n];
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!map.TryGetValue(r, out int g)) { g = map.Count; map[r] = g; }
                grp[i] = g;
            }
            return grp;
        }

        /// <summary>
        /// Reads exactly four corners from each list. Returns true if a corner lies inside the
        /// other quad within PointInQuad's margin, if a corner is within AdjTol of the other's
        /// edges, or if two edges cross. The crossing check covers overlaps, such as a cross shape,
        /// where no corner is inside the other quad.
        /// </summary>
        private static bool QuadsTouch(List<(double x, double y)> a, List<(double x, double y)> b)
        {
            for (int k = 0; k < 4; k++)
            {
                if (PointInQuad(b, a[k].x, a[k].y) || PointInQuad(a, b[k].x, b[k].y)) return true;
                if (PtQuadEdgeDist(a[k], b) <= AdjTol || PtQuadEdgeDist(b[k], a) <= AdjTol) return true;
            }
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (SegsCross(a[i], a[(i + 1) % 4], b[j], b[(j + 1) % 4])) return true;
            return false;
        }

        /// <summary>c の最近点射影 t は [0,1] にクランプ</summary>
        private static double PtQuadEdgeDist((double x, double y) p, List<(double x, double y)> q)
        {
            // A degenerate edge uses t = 0, which gives the distance to its start point.
            double best = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var o = q[i]; var d = q[(i + 1) % 4];
                double vx = d.x - o.x, vy = d.y - o.y;
                double ll = vx * vx + vy * vy;
                double tx = ll > 1e-9 ? Math.Max(0, Math.Min(1, ((p.x - o.x) * vx + (p.y - o.y) * vy) / ll)) : 0;
                double cx = p.x - (o.x + vx * tx), cy = p.y - (o.y + vy * tx);
                best = Math.Min(best, Math.Sqrt(cx * cx + cy * cy));
            }
            return best;
        }

        /// <summary>
        /// Parametric segment intersection that includes endpoints (t and u in [0,1]). Parallel or
        /// collinear segments return false even when they overlap; in QuadsTouch an overlapping
        /// collinear edge puts an endpoint at distance zero, so the corner-distance test catches
        /// it.
        /// </summary>
        private static bool SegsCross((double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2)
        {
            double r1x = p2.x - p1.x, r1y = p2.y - p1.y, r2x = q2.x - q1.x, r2y = q2.y - q1.y;
            double den = r1x * r2y - r1y * r2x;
            if (Math.Abs(den) < 1e-12) return false;
            double qx = q1.x - p1.x, qy = q1.y - p1.y;
            double t = (qx * r2y - qy * r2x) / den, u = (qx * r1y - qy * r1x) / den;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }

        /// <summary>
        /// Linear scan that returns the index k in geo, the Item3 index from RingGeo.Closest and
        /// the distance Item4. Null rings and rings without nRef points are skipped, and the strict
        /// &lt; keeps the first ring on ties. If no ring qualifies, the result is (-1, -1,
        /// double.MaxValue).
        /// </summary>
        private static (int ringIdx, int ringAI, double dist) NearestRingOf(
            RingGeo[] geo, int nRef, double px, double py)
        {
            int ringIdx = -1, ringAI = -1; double dist = double.MaxValue;
            for (int k = 0; k < geo.Length; k++)
            {
                var g = geo[k];
                if (g == null || g.pts.Count != nRef) continue;
                var c = g.Closest(px, py);
                if (!c.HasValue || c.Value.Item4 >= dist) continue;
                dist = c.Value.Item4; ringIdx = k; ringAI = c.Value.Item3;
            }
            return (ringIdx, ringAI, dist);
        }

    }
}
