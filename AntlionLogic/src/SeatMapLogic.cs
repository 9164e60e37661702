/*
 * Helpers for building seat maps. The two RunSeatMap overloads hand all their arguments to a
 * SeatMapRun and return the tuple from its Execute. Text helpers turn a zone-and-seat address into
 * a seat index and collect the tiers each zone spans. Geometry helpers walk polylines whose
 * parameter is a vertex index: they split and merge parameter runs on open or closed paths, find
 * where a zone starts, extract chains, test points against polygons and nest holes. Small
 * diagnostic helpers produce curve signatures, millisecond timings, skip percentages and a
 * geometry digest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Antlion.Logic {
    public partial class SeatMapLogic {
        private const int SimplifyMinVerts = 64;
        private const double SimplifyTol = 0.0;
        private const bool CullEnabled = true;
        private const int PreClipMinVerts = 512;

        // Curve signature for diagnostics: shape when polylined, plus spans/degree.
        private static string CurveId(Rhino.Geometry.Curve c) {
            if (c == null) {
                return "null";
            }
            // A polyline-convertible curve reports its point count, so a closed square gives
            // "poly5". Any other curve reports its runtime type name with "Curve" removed, so
            // NurbsCurve becomes "Nurbs".
            string shape = c.TryGetPolyline(out Polyline pl) ? "poly" + pl.Count : c.GetType().Name.Replace("Curve", "");
            return shape + "/spans=" + c.SpanCount + "/deg=" + c.Degree;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer frequency; at 10,000,000 Hz,
        /// 25,000 ticks give 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Skipped cases as a whole-number percentage of fired plus skipped: fire 3, skip 1 gives
        /// "25%". When both are zero it returns "n/a" instead of dividing by zero.
        /// </summary>
        private static string Pct(int fire, int skip) {
            int d = fire + skip;
            return d == 0 ? "n/a" : (100.0 * skip / d).ToString("F0") + "%";
        }

        public static (SeatMapData, List<Curve>, List<Hatch>, List<Curve>, List<Curve>, List<GeometryBase>, List<string>, (List<string>, List<string>, List<string>, List<Warning>, string))
            RunSeatMap(BuildResult brd, string prefix, Point3d origin, string sheetSize, int sheetColumns,
                int scaleStep, double margin, double gap, DimensionStyle dimStyle, int hatchPatternIndex, bool emitSeatTable) {
            // Same as the full overload, with combineFail passed as null.
            return RunSeatMap(brd, prefix, origin, sheetSize, sheetColumns, scaleStep, margin, gap, dimStyle,
                hatchPatternIndex, emitSeatTable, null);
        }

        public static (SeatMapData, List<Curve>, List<Hatch>, List<Curve>, List<Curve>, List<GeometryBase>, List<string>, (List<string>, List<string>, List<string>, List<Warning>, string))
            RunSeatMap(BuildResult brd, string prefix, Point3d origin, string sheetSize, int sheetColumns,
                int scaleStep, double margin, double gap, DimensionStyle dimStyle, int hatchPatternIndex, bool emitSeatTable, string? combineFail) {
            // All work happens in SeatMapRun.Execute, so both overloads return the same tuple
            // shape.
            return new SeatMapRun(brd, prefix, origin, sheetSize, sheetColumns, scaleStep, margin, gap, dimStyle,
                hatchPatternIndex, emitSeatTable, combineFail).Execute();
        }

        // A zone maps to more than one section when its seats straddle a tier boundary; zones without
        // seat tiers fall back to their own tier.
        public static List<List<int>> ZoneSections(SeatMapData smd) {
            // One sorted set per zone, in zone order, so each returned list is ascending and free
            // of duplicates.
            List<SortedSet<int>> tierSets = smd.zones.Select(_ => new SortedSet<int>()).ToList();
            BuildResult? b = smd.brd;
            for (int s = 0; s < smd.seat_zone.Count; s++) {
                int zi = smd.seat_zone[s];
                // A seat is skipped when its zone index is out of range, the build result is
                // missing, it has no tier entry, or its tier is negative.
                if (zi >= 0 && zi < tierSets.Count && b != null && s < b.seat_tier.Count && b.seat_tier[s] >= 0) {
                    tierSets[zi].Add(b.seat_tier[s]);
                }
            }
            for (int z = 0; z < tierSets.Count; z++) {
                // A zone that got no tier from its seats takes its own tier_index, so every list
                // has at least one entry. For example, seats on tiers 2, 3 and 2 give [2, 3].
                if (tierSets[z].Count == 0) {
                    tierSets[z].Add(smd.zones[z].tier_index);
                }
            }
            return tierSets.Select(x => x.ToList()).ToList();
        }

        // Address = zone label + 'S' (seat) or 'W' (wheelchair) + number, whitespace and case ignored.
        // Returns the seat index, -2 for a wheelchair unit, -1 otherwise; err describes the failure.
        public static int ResolveAddress(SeatMapData smd, string address, out string err) {
            err = "";
            if (smd == null || string.IsNullOrWhiteSpace(address)) {
                err = "no SMD or empty address";
                return -1;
            }
            // Whitespace is removed and case is folded on both the address and each label, so " a1
            // s 12" becomes "A1S12" and matches label "A1".
            string cell = new string(address.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            for (int zi = 0; zi < smd.zones.Count; zi++) {
                string label = new string(smd.zones[zi].zone_label.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
                // Labels are tried in zone order as prefixes. An empty label is skipped because it
                // would prefix every address.
                if (label.Length == 0 || !cell.StartsWith(label)) {
                    continue;
                }
                string tail = cell.Substring(label.Length);
                // The tail needs a kind letter plus at least one more character for the number.
                if (tail.Length < 2) {
                    continue;
                }
                char kind = tail[0];
                // When the number does not parse, the search goes on to later zones.
                if (!int.TryParse(tail.Substring(1), out int n)) {
                    continue;
                }
                // A wheelchair address returns -2 without checking its number against the zone.
                if (kind == 'W') {
                    err = "'" + address + "' is a wheelchair unit - it has no seat plane to view from.";
                    return -2;
                }
                if (kind == 'S') {
                    // A linear scan that returns the first seat whose zone and number both match.
                    for (int s = 0; s < smd.seat_zone.Count; s++) {
                        if (smd.seat_zone[s] == zi && smd.seat_number[s] == n) {
                            return s;
                        }
                    }
                    // A matching label with kind 'S' but no such seat ends the search with -1;
                    // later zones are not tried.
                    err = "zone " + smd.zones[zi].zone_label + " has no seat " + n + " (seats 1.." + smd.zones[zi].seat_count + ").";
                    return -1;
                }
            }
            // This is also reached when a label matches but the kind letter is neither 'S' nor
            // 'W'.
            err = "no zone label matches '" + address + "'.";
            return -1;
        }

        // Maps the j-th non-null row of seat_curve_pieces to its index in seat_curves.
        private static int MapRow(Stand2DTier? st, int j) {
            List<List<Curve>>? pieces = st?.seat_curve_pieces;
            // Without a tier or a piece list, the index is returned unchanged.
            if (st == null || pieces == null || j < 0) {
                return j;
            }
            int seen = 0;
            // Only rows present in both pieces and seat_curves are counted.
            int lim = Math.Min(pieces.Count, st.seat_curves.Count);
            for (int r = 0; r < lim; r++) {
                if (pieces[r] == null) {
                    continue;
                }
                // With pieces [null, a, null, b], j = 1 returns row 3.
                if (seen == j) {
                    return r;
                }
                seen++;
            }
            // If there are fewer than j + 1 non-null rows, j is returned as is.
            return j;
        }

        private static Polyline? RingOfRow(Stand2DTier? st, int j) {
            // Translates a non-null piece row into its seat_curves index before reading the ring.
            return RingPolyline(st, MapRow(st, j));
        }

        private static Polyline? RingPolyline(Stand2DTier? st, int j) {
            // Returns null for a missing tier, an out-of-range index, a curve that is not a
            // polyline, or fewer than two points.
            if (st == null || st.seat_curves == null || j < 0 || j >= st.seat_curves.Count) {
                return null;
            }
            Curve ob = st.seat_curves[j];
            if (ob == null || !ob.TryGetPolyline(out Polyline pl) || pl.Count < 2) {
                return null;
            }
            return pl;
        }

        private static double RelU(double u, double startU, double P) {
            // Offset of u from startU, folded into [0, P) when P is positive. For u = 1, startU =
            // 9, P = 10, du is -8; the C# remainder keeps the sign, so P is added to give 2. When
            // P is zero or negative, the raw difference is returned.
            double du = u - startU;
            if (P > 0) {
                du %= P;
                if (du < 0) {
                    du += P;
                }
            }
            return du;
        }

        private static bool CircularOverlap(Run a, Run b, double P, bool closed, double eps) {
            foreach ((double pa, double pb) in Pieces(a, P, closed, eps)) {
                foreach ((double qa, double qb) in Pieces(b, P, closed, eps)) {
                    // Pieces are compared as open intervals, and each is already widened by eps.
                    // Runs whose gap is less than 2 * eps therefore count as overlapping.
                    if (pa < qb && qa < pb) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static IEnumerable<(double lo, double hi)> Pieces(Run r, double P, bool closed, double eps) {
            // A full circle is the single piece (0, P) with no padding.
            if (r.fullCircle) {
                yield return (0, P);
                yield break;
            }
            // On a closed path, a wrapping run becomes its tail up to P plus its head from 0. For
            // P = 10, uMin = 8, uMax = 1, eps = 0.1 this gives (7.9, 10) and (0, 1.1). On an open
            // path the same run is kept as one padded interval.
            if (r.wraps && closed) {
                yield return (r.uMin - eps, P);
                yield return (0, r.uMax + eps);
            } else {
                yield return (r.uMin - eps, r.uMax + eps);
            }
        }

        private static double ZoneStartU(List<Run> runs, double P, bool closed, double eps) {
            if (runs.Any(r => r.fullCircle)) {
                return 0;
            }
            List<(double lo, double hi)> pieces = new();
            foreach (Run r in runs) {
                pieces.AddRange(Pieces(r, P, closed, eps));
            }
            // Pieces from all runs are sorted by their low end and merged. Pieces that touch or
            // overlap are joined into one block.
            pieces.Sort((x, y) => x.lo.CompareTo(y.lo));
            List<(double lo, double hi)> merged = new();
            foreach ((double lo, double hi) in pieces) {
                if (merged.Count > 0 && lo <= merged[^1].hi) {
                    merged[^1] = (merged[^1].lo, Math.Max(merged[^1].hi, hi));
                } else {
                    merged.Add((lo, hi));
                }
            }
            if (merged.Count == 0) {
                return 0;
            }
            // On a closed path, a block that starts at 0 and another that ends at P form one span
            // across the seam, so the zone begins at the last block. For P = 10 with blocks (0, 2)
            // and (7, 10), the start is 7.
            if (closed && merged.Count >= 2 && merged[0].lo <= eps && merged[^1].hi >= P - eps) {
                return merged[^1].lo;
            }
            // One block covering the whole period has no gap, so the start is 0. In every other
            // case the start is the lowest block start.
            if (closed && merged.Count == 1 && merged[0].lo <= eps && merged[0].hi >= P - eps) {
                return 0;
            }
            return merged[0].lo;
        }

        private static bool OnAxisFrame(Polyline pl, Axis ax) {
            // The polyline must hold one vertex per axis plane. A closed axis also needs the
            // repeated closing vertex.
            int n = ax?.planes?.Count ?? 0;
            if (ax == null || n < 2 || pl == null) {
                return false;
            }
            // Closedness must match the axis: a closed axis needs n + 1 points, an open one needs
            // n.
            if (ax.is_closed
                ? (!pl.IsClosed || pl.Count != n + 1)
                : (pl.IsClosed || pl.Count != n)) {
                return false;
            }
            double tolM = Units.L(1.0);
            for (int k = 0; k < n; k++) {
                // Each vertex k must lie within Units.L(1.0) of plane k, measured by the plane's
                // signed distance.
                if (Math.Abs(ax.planes[k].DistanceTo(pl[k])) > tolM) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds where values on a circle of period P begin, taken as the value after the widest
        /// gap; the gap from the last value back to the first counts too. vals is sorted in place.
        /// For P = 360 and values 10, 20, 350, the wrap gap is 20 and the gap 20→350 is 330, so the
        /// start is 350. Ties keep the earlier gap. Empty input gives +infinity.
        /// </summary>
        private static double CircularStart(List<double> vals, double P) {
            if (vals.Count == 0) {
                return double.PositiveInfinity;
            }
            vals.Sort();
            double best = vals[0] + P - vals[^1];
            double start = vals[0];
            for (int i = 1; i < vals.Count; i++) {
                if (vals[i] - vals[i - 1] > best) {
                    best = vals[i] - vals[i - 1];
                    start = vals[i];
                }
            }
            return start;
        }

        /// <summary>
        /// Normalizes an angle into (-π, π], so 3π/2 becomes -π/2 and -π becomes π. It works one
        /// full turn at a time, so large inputs take many passes.
        /// </summary>
        private static double WrapPi(double d) {
            while (d > Math.PI) {
                d -= 2 * Math.PI;
            }
            while (d <= -Math.PI) {
                d += 2 * Math.PI;
            }
            return d;
        }

        // A band is usable when it is closed, valid and, for polylines, has at least three distinct points.
        private static bool IsUsableBand(Curve? c) {
            if (c == null || !c.IsClosed || !c.IsValid) {
                return false;
            }
            if (c is PolylineCurve pk) {
                double tol = Units.L(0.001);
                List<Point3d> distinct = new();
                // Collects points that are farther than Units.L(0.001) from every point already
                // kept, stopping at three. A ring whose vertices collapse onto one or two
                // positions is rejected.
                for (int k = 0; k < pk.PointCount; k++) {
                    Point3d p = pk.Point(k);
                    bool dup = false;
                    foreach (Point3d q in distinct) {
                        if (q.DistanceTo(p) <= tol) {
                            dup = true;
                            break;
                        }
                    }
                    if (!dup) {
                        distinct.Add(p);
                        if (distinct.Count >= 3) {
                            break;
                        }
                    }
                }
                return distinct.Count >= 3;
            }
            return true;
        }

        /// <summary>
        /// Returns points from parameter uA to uB, where the integer part of a parameter is a
        /// segment index: the interpolated start, each vertex strictly between, then the
        /// interpolated end. On an open polyline, uA = 1.5 and uB = 3.2 give P(1.5), pl[2], pl[3],
        /// P(3.2).
        /// </summary>
        private static List<Point3d> ChainBetween(Polyline pl, double uA, double uB, bool wrap) {
            double n = pl.Count - 1;
            List<Point3d> chain = new();
            chain.Add(PointAtU(pl, uA));
            if (!wrap && uB >= uA) {
                for (int k = (int)Math.Ceiling(uA); k <= (int)Math.Floor(uB); k++) {
                    if (k > uA && k < uB) {
                        chain.Add(pl[k]);
                    }
                }
            } else {
                // When wrap is set or uB < uA, the walk runs up to vertex n - 1 and, on a closed
                // polyline, restarts at vertex 0. Index n is left out because it repeats vertex 0,
                // which the next loop adds.
                for (int k = (int)Math.Ceiling(uA); k < n; k++) {
                    if (k > uA) {
                        chain.Add(pl[k]);
                    }
                }
                if (pl.IsClosed) {
                    for (int k = 0; k <= (int)Math.Floor(uB); k++) {
                        if (k < uB) {
                            chain.Add(pl[k]);
                        }
                    }
                }
            }
            chain.Add(PointAtU(pl, uB));
            return chain;
        }

        private static Point3d PointAtU(Polyline pl, double u) {
            // Uses linear interpolation on segment floor(u), with the segment index clamped to the
            // first and last segments. Parameters past either end therefore extrapolate: u = -0.5
            // lies half a segment before pl[0]. u = Count - 1 lands exactly on the last point. The
            // polyline needs at least two points.
            int k = (int)Math.Floor(u);
            if (k < 0) {
                k = 0;
            }
            if (k >= pl.Count - 1) {
                k = pl.Count - 2;
            }
            double t = u - k;
            Point3d a = pl[k];
            Point3d b = pl[k + 1];
            return a + (b - a) * t;
        }

        private static Curve? SeatQuadFallbackBand(Run r, BuildResult brd, double seatW, double seatD) {
            // Builds a footprint for a run from its seats. Each quad is sized per seat through
            // SeatLogic.SeatW and SeatD with the given seatW and seatD, flattened onto world XY,
            // then unioned. Returns null when there are no seats or the result fails IsUsableBand.
            List<Curve> quads = new();
            Transform proj = Transform.PlanarProjection(Plane.WorldXY);
            foreach (int s in r.seats) {
                Curve q = Analysis004Logic.SeatQuad(brd.seat_planes3d[s], SeatLogic.SeatW(brd, s, seatW), SeatLogic.SeatD(brd, s, seatD));
                q.Transform(proj);
                quads.Add(q);
            }
            if (quads.Count == 0) {
                return null;
            }
            if (quads.Count == 1) {
                if (!IsUsableBand(quads[0])) {
                    return null;
                }
                return quads[0];
            }
            Curve[] ring = Curve.CreateBooleanUnion(quads, Units.L(1.0));
            // If the union fails or returns nothing, the first quad alone is used. When the union
            // returns several curves, only the first is kept.
            Curve merged = ring != null && ring.Length > 0 ? ring[0] : quads[0];
            if (!IsUsableBand(merged)) {
                return null;
            }
            return merged;
        }

        // For each closed ring, list the closed rings lying inside it, and flag those as holes.
        private static List<int>[] HoleNesting(List<Curve> bs, out bool[] isHole) {
            List<int>[] contains = bs.Select(_ => new List<int>()).ToArray();
            isHole = new bool[bs.Count];
            // Fewer than two rings cannot nest, so nothing is flagged.
            if (bs.Count < 2) {
                return contains;
            }
            for (int i = 0; i < bs.Count; i++) {
                if (!bs[i].IsClosed) {
                    continue;
                }
                for (int j = 0; j < bs.Count; j++) {
                    if (j == i || !bs[j].IsClosed) {
                        continue;
                    }
                    // Ring i is listed under the first ring j in list order that contains it,
                    // which need not be the innermost one, and the search then stops. Any
                    // contained ring is flagged as a hole, including one nested two levels deep.
                    if (Curve.PlanarClosedCurveRelationship(bs[i], bs[j], Plane.WorldXY, Units.L(1.0)) == RegionContainment.AInsideB) {
                        isHole[i] = true;
                        contains[j].Add(i);
                        break;
                    }
                }
            }
            return contains;
        }

        private static Point3d? BoundaryCenter(List<Curve> boundary) {
            // Returns the centroid of the first closed curve whose area properties compute,
            // flattened to Z = 0. Returns null when no curve qualifies.
            foreach (Curve? c in boundary) {
                if (c == null || !c.IsClosed) {
                    continue;
                }
                AreaMassProperties a = AreaMassProperties.Compute(c);
                if (a != null) {
                    return new Point3d(a.Centroid.X, a.Centroid.Y, 0.0);
                }
            }
            return null;
        }

        private static Point3d ZoneFallbackCenter(List<Run> runs, BuildResult brd) {
            // Mean XY of all seat-plane origins in the runs, at Z = 0. Runs without seats give the
            // world origin.
            Point3d sum = Point3d.Origin;
            int n = 0;
            foreach (Run r in runs) {
                foreach (int s in r.seats) {
                    Point3d o = brd.seat_planes3d[s].Origin;
                    sum += new Point3d(o.X, o.Y, 0.0);
                    n++;
                }
            }
            return n > 0 ? sum / n : Point3d.Origin;
        }

        private static bool Overlap2D(BoundingBox a, BoundingBox b) {
            // Closed-interval overlap in XY only, so boxes that merely touch along an edge count
            // as overlapping.
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
        }

        // Bounding-box test: true when any segment of `region`, padded by `pad`, may touch a segment of the
        // grid's polyline. Regions that are missing or not polylines are treated as touching.
        private static bool MayTouch(SegGrid g, Curve region, double pad) {
            if (region == null || !region.TryGetPolyline(out Polyline pr) || pr.Count < 2) {
                return true;
            }
            for (int s = 0; s < pr.Count - 1; s++) {
                Point3d a = pr[s];
                Point3d b = pr[s + 1];
                double sxmin = Math.Min(a.X, b.X) - pad;
                double sxmax = Math.Max(a.X, b.X) + pad;
                double symin = Math.Min(a.Y, b.Y) - pad;
                double symax = Math.Max(a.Y, b.Y) + pad;
                // Range gives the cell index span that covers the padded segment box. Each cell
                // entry h names the grid segment from g.Pl[h] to g.Pl[h + 1].
                g.Range(sxmin, sxmax, symin, symax, out int ix0, out int ix1, out int iy0, out int iy1);
                for (int ky = iy0; ky <= iy1; ky++) {
                    for (int kx = ix0; kx <= ix1; kx++) {
                        List<int>? cell = g.Cells[ky * g.Nx + kx];
                        if (cell == null) {
                            continue;
                        }
                        foreach (int h in cell) {
                            Point3d u = g.Pl[h];
                            Point3d v = g.Pl[h + 1];
                            // This is only a box-versus-box reject: the first box overlap returns
                            // true even when the two segments do not actually meet.
                            if (Math.Min(u.X, v.X) > sxmax || Math.Max(u.X, v.X) < sxmin ||
                                Math.Min(u.Y, v.Y) > symax || Math.Max(u.Y, v.Y) < symin) {
                                continue;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Curve.Contains(pt, Plane.WorldXY, tol) == Inside; closed polylines with at least four points use a
        // crossing-number test plus a distance-to-boundary check instead.
        private static bool InsideXY(Curve c, Point3d pt, double tol) {
            // The fast path needs a closed polyline with at least four points, which means a
            // triangle or larger.
            if (c.TryGetPolyline(out Polyline pl) && pl.Count >= 4 && pl.IsClosed) {
                if (!PointInPolyXY(pl, pt)) {
                    return false;
                }
                // The boundary distance is measured at the Z of the first vertex. A point at or
                // within tol of the boundary is reported as not inside.
                Point3d sp = new(pt.X, pt.Y, pl[0].Z);
                return pl.ClosestPoint(sp).DistanceTo(sp) > tol;
            }
            return c.Contains(pt, Plane.WorldXY, tol) == PointContainment.Inside;
        }

        // Crossing-number test of pt against a closed polyline's XY footprint.
        private static bool PointInPolyXY(Polyline pl, Point3d pt) {
            bool inside = false;
            int n = pl.Count - 1; // closed: pl[n] == pl[0]
            // j trails i and starts at the last distinct vertex n - 1, so the first pass tests the
            // edge that closes the ring.
            int i = 0, j = n - 1;
            while (i < n) {
                double yi = pl[i].Y, yj = pl[j].Y;
                // The half-open straddle test counts a vertex lying exactly at pt.Y only once. It
                // also guarantees yj != yi, so the division is never by zero. Each edge crossing
                // to the right of pt flips the result.
                if ((yi > pt.Y) != (yj > pt.Y)) {
                    double xCross = pl[i].X + (pt.Y - yi) / (yj - yi) * (pl[j].X - pl[i].X);
                    if (pt.X < xCross) {
                        inside = !inside;
                    }
                }
                j = i++;
            }
            return inside;
        }

        // Point count and a 32-bit hash over the outlines' polyline vertices (X/Y at 1e-4 resolution);
        // curves that are not polylines add a fixed term.
        private static string GeoDigest(List<Curve> outlines) {
            unchecked {
                ulong h = 1469598103934665603UL;
                int n = 0;
                foreach (Curve co in outlines) {
                    if (co == null) {
                        continue;
                    }
                    if (!co.TryGetPolyline(out Polyline pl)) {
                        // Curves that are not polylines change the hash but not the point count.
                        // Null entries change neither.
                        h = h * 31 + 7919UL;
                        continue;
                    }
                    for (int k = 0; k < pl.Count; k++) {
                        n++;
                        // Each coordinate is scaled by 10000 and rounded, so X = 1.23456
                        // contributes 12346. The value is XORed in and then multiplied, with
                        // wrapping allowed by unchecked. Both vertex order and coordinates affect
                        // the result, and only the low 32 bits are reported.
                        h = (h ^ (ulong)(long)Math.Round(pl[k].X * 10000.0)) * 1099511628211UL;
                        h = (h ^ (ulong)(long)Math.Round(pl[k].Y * 10000.0)) * 1099511628211UL;
                    }
                }
                return "geo_pts=" + n.ToString(CultureInfo.InvariantCulture) + " geo_hash=" + (h & 0xFFFFFFFF).ToString(CultureInfo.InvariantCulture);
            }
        }

        private static bool PreClipOn {
            get {
                // Pre-clipping is disabled when PreClipMode is empty or exactly "0"; any other
                // value enables it.
                return PreClipMode != "0" && PreClipMode.Length > 0;
            }
        }
    }
}
