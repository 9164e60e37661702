/*
 * Builds plan-view (XY) tread ring polylines for each tier of a stand by sweeping every row's
 * tread front and nosing point of a section profile along all axis placement planes. RunStand2d002
 * reads the axis planes and computes one miter scale per plane. For each section it then calls
 * ReconstructBands, which builds one transform per plane, places the row points, and joins each
 * row's placed points into a ring. Rings at a repeated depth or under the minimum length are
 * dropped, and fold spikes are removed by CollapseFolds. One Perf instance is shared by all these
 * calls and gathers timings and drop counts for the closing PerfLine, and DepthAudit then
 * re-checks the planes and the finished rings into the same info and warnings lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public class Stand2d002Logic
    {
        /// <summary>
        /// Written into the result metadata under "spec_version".
        /// </summary>
        const string SpecVersion = "0.1.0";
        // Written into the result metadata as the producing component.
        const string Producer = "STD-STAND2D-002";
        /// <summary>
        /// Minimum length a placed ring must reach after fold removal; shorter rings are dropped
        /// with reason "MIN_LEN".
        /// </summary>
        static double MinLen => Units.L(1.0);
        /// <summary>
        /// Two rings whose section depths differ by at most this are treated as one, and the first
        /// kept wins. The same tolerance decides when a row's front does not meet the previous
        /// row's nosing in RunStand2d002.
        /// </summary>
        static double DedupTol => Units.Tol;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000 ticks per
        /// second, 25,000,000 ticks give 2500 ms.
        /// </summary>
        static double Ms(long ticks) => (ticks * 1000.0) / Stopwatch.Frequency;

        // Per-phase timing for the 2D stand build (transform setup, point placement,
        // ring build), reported by PerfLine.
        sealed class Perf
        {
            /// <summary>
            /// Tick sums, not milliseconds; they grow across every tier because one instance is
            /// passed to each ReconstructBands call.
            /// </summary>
            public long xf;
            public long place;
            public long ring;
            /// <summary>
            /// Counts of rings dropped for a repeated depth, rings dropped for being too short, and
            /// fold merges made by CollapseFolds, summed over all tiers.
            /// </summary>
            public int nDedup;
            public int nShort;
            public int nFold;
        }

        // All axis planes in order, with the axis closed flag.
        static (List<Plane>, bool) AllPlanes(Axis axis)
        {
            // A null or empty axis gives an empty open list, and the caller then stops with its
            // fewer-than-2-planes warning.
            if (axis == null || axis.planes == null || axis.planes.Count == 0)
                return (new List<Plane>(), false);
            // Returns a new list, so changes to the returned list leave axis.planes untouched.
            return (new List<Plane>(axis.planes), axis.is_closed);
        }

        // Inside reference taken from the first section that carries a focal curve;
        // null when no section has one.
        static StandGeom.InsideRefAt FocalInsideRef(List<StandSection> sections)
        {
            Curve focal = null;
            // Only the first section with a focal curve is used; focal curves on later sections
            // are ignored.
            foreach (var section in sections)
            {
                if (section?.focal_curve?.curve != null)
                {
                    focal = section.focal_curve.curve;
                    break;
                }
            }
            if (focal == null) return null;
            var focalRef = focal;
            // Point query: closest point on the focal curve to the probe.
            return probe =>
            {
                // Any failure or exception in the closest-point query makes the probe return null
                // instead of throwing.
                try
                {
                    if (focalRef.ClosestPoint(probe, out double pt))
                        return (Point3d?)focalRef.PointAt(pt);
                }
                catch { }
                return null;
            };
        }

        // Per-plane miter scale, measured against the focal curve when one is present
        // and against the axis-mean centroid otherwise (see StandGeom).
        static List<double> MiterScales(List<Plane> planes, bool isClosed, StandGeom.InsideRefAt insideAt)
        {
            var origins = planes.Select(p => p.Origin).ToList();
            int n = origins.Count;
            if (n == 0) return new List<double>();
            // Plain mean of the plane origins in XY, handed to StandGeom as the fallback inside
            // reference.
            double cx = origins.Sum(p => p.X) / n;
            double cy = origins.Sum(p => p.Y) / n;
            var scales = new List<double>();
            // One scale per plane, at the same index as the plane, so ReconstructBands and
            // DepthAudit can index both lists together.
            for (int i = 0; i < n; i++)
                scales.Add(StandGeom.TreadScaleForPlane(
                    origins, i, isClosed, cx, cy, planes[i].XAxis, insideAt));
            return scales;
        }

        static Point3d ProjXY(Point3d pt) => new Point3d(pt.X, pt.Y, 0.0);

        static Point3d PlacedXY(Point3d worldPt, Transform xf)
        {
            // Transforms a local copy of the point, then drops Z so every placed point lies in the
            // XY plane.
            var w = new Point3d(worldPt.X, worldPt.Y, worldPt.Z);
            w.Transform(xf);
            return ProjXY(w);
        }

        /// <summary>
        /// Returns the retreat direction sign and the barrier thickness used for the tread shift.
        /// The thickness is applied only when the section's first row has a front barrier thickness
        /// and a reference value is given; otherwise it is 0. The sign defaults to -1 and becomes
        /// +1 only when the section's focal point lies at or ahead of the first tread front along
        /// the section x-axis. With totalOffset = originX - sign*thickness, a thickness of 0.1
        /// shifts treads by -0.1 when the focal point is ahead and by +0.1 when it is behind, so
        /// they always move away from the focal point.
        /// </summary>
        static (double, double) RetreatParams(StandSection section, Plane sp, Point3d firstFront, double? refBarrier)
        {
            var rows = section.rows ?? new List<Row>();
            double thickness = (rows.Count > 0 && rows[0].front_barrier_thickness != null && refBarrier != null)
                ? refBarrier.Value : 0.0;
            double sign = -1.0;
            Point3d? focalPoint = null;
            var focal = section.focal_curve;
            if (focal != null)
            {
                try
                {
                    // An exception here counts as having no focal point, which leaves the sign at
                    // -1.
                    focalPoint = SectionBehavior.GetFocalPointAtPlane(focal, sp, 0.0);
                }
                catch { focalPoint = null; }
            }
            if (focalPoint != null)
            {
                var xAxis = sp.XAxis;
                var fp = focalPoint.Value;
                double sdx = fp.X - firstFront.X, sdy = fp.Y - firstFront.Y, sdz = fp.Z - firstFront.Z;
                double dp = sdx * xAxis.X + sdy * xAxis.Y + sdz * xAxis.Z;
                sign = (dp >= 0.0) ? 1.0 : -1.0;
            }
            return (sign, thickness);
        }

        /// <summary>
        /// Splits the vector from the reference front to this section's first front into
        /// section-plane x and y components. With refFront (0,0,0), firstFront (3,0,2), x axis
        /// (1,0,0) and y axis (0,0,1), the result is (3,2). Only the x part moves the rings. For
        /// the first section refFront is its own first front, so its offset is 0.
        /// </summary>
        static (double, double) TierOffset(Point3d firstFront, Plane sp, Point3d? refFront)
        {
            if (refFront == null) return (0.0, 0.0);
            var r = refFront.Value;
            double dx = firstFront.X - r.X, dy = firstFront.Y - r.Y, dz = firstFront.Z - r.Z;
            var xAxis = sp.XAxis;
            var yAxis = sp.YAxis;
            double ox = dx * xAxis.X + dy * xAxis.Y + dz * xAxis.Z;
            double oy = dx * yAxis.X + dy * yAxis.Y + dz * yAxis.Z;
            return (ox, oy);
        }

        static (List<Curve> rings, string reason, List<(string key, string reason)> drops, int nNoPoint) ReconstructBands(
            StandSection section, List<Plane> planes, List<double> scales, bool isClosed,
            Point3d? refFront, double? refBarrier, Perf perf)
        {
            var rows = section.rows ?? new List<Row>();
            var plane = section.section_plane;
            // Counted before the early exits so the caller can report rows without points even
            // when no ring is built.
            int nNoPoint = rows.Count(r => r.tread_front_point == null);
            // A ring needs one point per plane and at least two points, so fewer than two planes
            // cannot give a polyline.
            if (rows.Count < 1 || planes.Count < 2)
                return (new List<Curve>(), "no rows or fewer than 2 axis planes - cannot rebuild", new List<(string, string)>(), nNoPoint);
            var f0Opt = rows[0].tread_front_point;
            if (f0Opt == null)
                return (new List<Curve>(), "the first row has no tread front point - nothing to place from", new List<(string, string)>(), nNoPoint);
            var f0 = f0Opt.Value;
            // Local frame at the first tread front with the section's axes. Mapping it onto each
            // axis plane puts f0 on that plane's origin, and every other row keeps its offset from
            // f0.
            var localFore = new Plane(f0, plane.XAxis, plane.YAxis);
            int nRow = rows.Count;

            var (barSign, barThickness) = RetreatParams(section, plane, f0, refBarrier);
            var (originX, originY) = TierOffset(f0, plane, refFront);
            double totalOffset = originX - barSign * barThickness;

            var swXform = Stopwatch.GetTimestamp();
            var xPlane = new List<Transform>();
            // For each plane, first scale along the local x axis by s around f0, then map the
            // frame onto the plane, then shift along the plane x axis by totalOffset*s. With
            // s=1.2, a point 2 units along x from f0 lands 2.4 from the plane origin, and an
            // offset of 0.1 adds another 0.12.
            for (int j = 0; j < planes.Count; j++)
            {
                var sp = planes[j];
                // A plane without a scale falls back to 1.0, which means no miter stretch.
                double s = j < scales.Count ? scales[j] : 1.0;
                var t1 = Transform.PlaneToPlane(localFore, sp);
                var ts = Transform.Scale(localFore, s, 1.0, 1.0);
                var tTread = t1 * ts;
                var shiftVec = sp.XAxis * (totalOffset * s);
                xPlane.Add(Transform.Translation(shiftVec) * tTread);
            }
            perf.xf += Stopwatch.GetTimestamp() - swXform;

            var swPlace = Stopwatch.GetTimestamp();
            var fronts = new List<List<Point3d>>();
            var noses = new List<List<Point3d>>();
            // One list per row, including rows without a front point, so the list index always
            // equals the row index.
            for (int i = 0; i < nRow; i++)
            {
                fronts.Add(new List<Point3d>());
                noses.Add(new List<Point3d>());
            }
            // Planes form the outer loop, so each row's points come out in plane order and
            // consecutive points lie on neighbouring planes. A row without a front point is
            // skipped whole, so its fronts and noses lists stay empty together.
            foreach (var xp in xPlane)
            {
                for (int i = 0; i < nRow; i++)
                {
                    var fOpt = rows[i].tread_front_point;
                    if (fOpt == null) continue;
                    var placedF = PlacedXY(fOpt.Value, xp);
                    var placedN = PlacedXY(rows[i].nosing_point, xp);
                    fronts[i].Add(placedF);
                    noses[i].Add(placedN);
                }
            }
            perf.place += Stopwatch.GetTimestamp() - swPlace;

            // Depth key — distance of the section point from f0 along the section
            // plane's x-axis.
            var swRing = Stopwatch.GetTimestamp();
            var xAxis = plane.XAxis;
            // Depth is measured on the unplaced section points, so rows are compared by section
            // depth rather than by where they land on a given plane. A nosing 0.8 along x from f0
            // has depth 0.8, and a next-row front at the same spot also gets 0.8.
            double DepthOf(Point3d p) =>
                (p.X - f0.X) * xAxis.X + (p.Y - f0.Y) * xAxis.Y + (p.Z - f0.Z) * xAxis.Z;

            // Entries run f0, n0, f1, n1, and so on; this order decides which ring survives a
            // depth collision.
            var polyEntries = new List<(string key, List<Point3d> pts, double depth)>();
            for (int i = 0; i < nRow; i++)
            {
                var fOpt = rows[i].tread_front_point;
                if (fOpt != null && fronts[i].Count >= 2)
                    polyEntries.Add(($"f{i}", fronts[i], DepthOf(fOpt.Value)));
                if (noses[i].Count >= 2)
                    polyEntries.Add(($"n{i}", noses[i], DepthOf(rows[i].nosing_point)));
            }

            var rings = new List<Curve>();
            var drops = new List<(string key, string reason)>();
            var keptDepths = new List<double>();
            foreach (var (key, pts, depth) in polyEntries)
            {
                // Compared only with kept depths, so a dropped ring never blocks a later one. When
                // row 1's front sits at row 0's nosing depth, n0 is kept and f1 is dropped as
                // "dedup".
                bool collides = keptDepths.Any(kd => Math.Abs(kd - depth) <= DedupTol);
                if (collides)
                {
                    drops.Add((key, "dedup"));
                    perf.nDedup++;
                    continue;
                }
                // Works on a copy so the placed point lists are left unchanged.
                var work = new List<Point3d>(pts);
                // Folds are removed before the closing point is added, so the duplicate of the
                // first point never takes part in the fold test.
                perf.nFold += CollapseFolds(work, isClosed);
                if (isClosed) work.Add(work[0]);
                var poly = new Polyline(work);
                // The length test runs after fold removal, so a ring that shrinks below MinLen
                // once its spikes are merged is dropped.
                if (poly.Length < MinLen)
                {
                    drops.Add((key, "MIN_LEN"));
                    perf.nShort++;
                    continue;
                }
                rings.Add(poly.ToPolylineCurve());
                // Only kept rings record a depth, which keeps the dedup comparison limited to
                // rings that were actually emitted.
                keptDepths.Add(depth);
            }
            perf.ring += Stopwatch.GetTimestamp() - swRing;
            return (rings,
                "concentric rings rebuilt (world-depth dedup, all planes, miter s, barrier retreat)",
                drops, nNoPoint);
        }

        // Spike removal on a ring. Where an edge is shorter than both neighbouring edges
        // and points back against both of them (a fold), its two endpoints are merged:
        // onto the intersection of the neighbouring edge lines when those are not
        // parallel, otherwise onto the edge midpoint. Repeats until a pass changes
        // nothing, capped at one pass per vertex.
        static int CollapseFolds(List<Point3d> p, bool closed)
        {
            // Works in place and returns the number of merges. The point count never changes: a
            // merge writes one point into two slots, and the zero-length edge it leaves is skipped
            // later because its length is 0.
            int n = p.Count;
            int changed = 0;
            // A closed ring needs at least 3 points and an open one at least 4, enough for an
            // in-edge, a spike edge and an out-edge.
            if (n < (closed ? 3 : 4)) return 0;
            for (int pass = 0; pass < n; pass++)                    // fixed cap: hard bound
            {
                bool progressed = false;
                bool open = !closed;
                // For an open ring, i runs from 1 to n-3, so a = p[i-1] and e = p[i+2] stay in
                // range without wrapping, and the end points are never moved.
                int end = closed ? n : n - 2;                       // open: never first/last
                for (int i = open ? 1 : 0; i < end; i++)
                {
                    var a = p[(i - 1 + n) % n];
                    var v = p[i];
                    var c = p[(i + 1) % n];
                    var e = p[(i + 2) % n];
                    var u = v - a;                                  // in-edge
                    var w = c - v;                                  // first spike edge
                    var t = e - c;                                  // out-edge
                    double len = w.Length;
                    // The spike edge must be non-zero and strictly shorter than both neighbouring
                    // edges.
                    if (len <= 0 || len >= u.Length || len >= t.Length) continue; // spike edge not shortest
                    // Both dot products must be negative, meaning the spike edge runs back against
                    // the in-edge and against the out-edge.
                    if (w * u >= 0 || w * t >= 0) continue;         // both edges point back → a fold
                    var mid = new Point3d((v.X + c.X) / 2, (v.Y + c.Y) / 2, (v.Z + c.Z) / 2);
                    // XY cross product of the in-edge and out-edge. The threshold below is
                    // relative to their lengths, so it does not depend on scale.
                    double den = u.X * t.Y - u.Y * t.X;
                    if (Math.Abs(den) > 1e-12 * u.Length * t.Length) // neighbours not parallel
                    {
                        // Solves a + u*s lying on the line through c along t. With a=(0,0),
                        // v=(2,0), c=(1.5,0.1) and t=(1,1), den=2 and s=0.7, which gives the merge
                        // point (1.4,0). Z is taken from v.
                        double s = ((c.X - a.X) * t.Y - (c.Y - a.Y) * t.X) / den;
                        mid = new Point3d(a.X + u.X * s, a.Y + u.Y * s, v.Z); // backward extension
                    }
                    p[i] = mid; p[(i + 1) % n] = mid; changed++; progressed = true;
                }
                // Stops at the first pass without a merge; otherwise it stops after n passes.
                if (!progressed) break;
            }
            return changed;
        }

        // Deepest tread depth across all sections → depth ratio tolerance.
        static double? DepthRatioTol(List<StandSection> sections)
        {
            double maxDepth = 0.0;
            foreach (var section in sections ?? new List<StandSection>())
            {
                foreach (var row in section?.rows ?? new List<Row>())
                {
                    if (row?.tread_depth != null && row.tread_depth.Value > 0.0
                        && row.tread_depth.Value > maxDepth)
                        maxDepth = row.tread_depth.Value;
                }
            }
            if (maxDepth <= 0.0) return null;
            return Math.Max(Units.L(100.0 / 10000.0) / maxDepth, 1e-09);
        }

        /// <summary>
        /// Checks that the miter keeps the rows at a constant world depth: per-plane
        /// facing against the miter direction, per-side row spacing ratio against the
        /// section tread depth, and ring gaps on the offending segments.
        /// </summary>
        static void DepthAudit(List<Plane> planes, List<double> scales, bool isClosed,
                               List<Stand2DTier> tiers, List<StandSection> sections,
                               List<string> info, List<string> warnings,
                               StandGeom.InsideRefAt insideAt)
        {
            int n = planes.Count;
            // Needs one scale per plane; with fewer scales or fewer than two planes, nothing is
            // checked or reported.
            if (n < 2 || scales.Count < n) return;
            double? tol = DepthRatioTol(sections);
            if (tol == null)
                info.Add("DEPTH check skipped - no section carries a tread depth, so " +
                         "there is no tread to compare the row spacing with (the " +
                         "facing check still runs).");
            var origins = planes.Select(p => p.Origin).ToList();
            double cx = origins.Sum(p => p.X) / n, cy = origins.Sum(p => p.Y) / n;
            var segsHit = new HashSet<int>();
            var badPlanes = new List<int>();
            var scaleBadPlanes = new List<string>();
            for (int i = 0; i < n; i++)
            {
                // Neighbours wrap around only on a closed axis; on an open axis the end planes
                // have one neighbour.
                int? prev = i > 0 ? i - 1 : (isClosed ? n - 1 : (int?)null);
                int? next = i + 1 < n ? i + 1 : (isClosed ? 0 : (int?)null);
                // Only the XY direction of the plane x axis matters; a vertical x axis gives no
                // direction, and that plane is skipped.
                var x = planes[i].XAxis; x.Z = 0;
                if (x.Length < 1e-9) continue;
                x.Unitize();
                double s = scales[i];
                var nIn = prev != null ? StandGeom.ChordEdgeNormal(origins[prev.Value], origins[i], cx, cy, insideAt) : (Vector3d?)null;
                var nOut = next != null ? StandGeom.ChordEdgeNormal(origins[i], origins[next.Value], cx, cy, insideAt) : (Vector3d?)null;
                Vector3d? inside = null;
                // The inside direction at an interior plane bisects the normals of its two chords;
                // at an open end it is the single chord normal.
                if (nIn != null && nOut != null)
                {
                    var avg = new Vector3d(nIn.Value.X + nOut.Value.X, nIn.Value.Y + nOut.Value.Y, 0);
                    if (avg.Length > 1e-9) { avg.Unitize(); inside = avg; }
                }
                else
                    inside = nIn ?? nOut;
                if (inside != null)
                {
                    // Absolute cosine between the plane direction and that bisector. Any deviation
                    // above 1e-6 is logged with its angle and scale.
                    double facing = Math.Abs(x.X * inside.Value.X + x.Y * inside.Value.Y);
                    if (1.0 - facing > 1e-6)
                        scaleBadPlanes.Add($"p{i}:{Math.Acos(Math.Min(1.0, facing)) * 180 / Math.PI:F2}°/s{s:F4}");
                }
                string Half(int? nb, bool left, out bool bad, out int segIdx, out double ratioOut)
                {
                    bad = false; segIdx = -1; ratioOut = double.NaN;
                    if (nb == null) return "-";                 // open end: no miter on that side
                    // Ratio of the scaled row spacing to the tread depth on the segment
                    // joined at this plane, from that segment's edge normal.
                    Vector3d? edge = left ? StandGeom.ChordEdgeNormal(origins[nb.Value], origins[i], cx, cy, insideAt)
                                          : StandGeom.ChordEdgeNormal(origins[i], origins[nb.Value], cx, cy, insideAt);
                    if (edge == null) return "-";
                    // The miter scale should cancel the cosine between the plane direction and the
                    // segment normal. With a 30° angle, proj = 0.866 and s = 1.1547 give a ratio
                    // of 1.0, meaning the rows keep their world depth.
                    double proj = x.X * edge.Value.X + x.Y * edge.Value.Y;
                    double ratio = s * proj;
                    double devDeg = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Math.Abs(proj)))) * 180.0 / Math.PI;
                    bad = tol != null && Math.Abs(ratio - 1.0) > tol.Value;
                    ratioOut = ratio;
                    // A segment is numbered by its lower plane index; the wrap segment on a closed
                    // axis, from n-1 to 0, is number n-1.
                    segIdx = left ? nb.Value : i;
                    return $"{ratio * 100.0:F3}% ({devDeg:F2}° off seg{segIdx} normal)";
                }
                string leftHalf = Half(prev, true, out var badL, out var segL, out var ratioL);
                string rightHalf = Half(next, false, out var badR, out var segR, out var ratioR);
                // A negative ratio on either side means the plane points against the segment
                // normal. That plane is reported in the facing summary instead of getting its own
                // depth warning.
                if (!double.IsNaN(ratioL) && ratioL < 0
                    || !double.IsNaN(ratioR) && ratioR < 0)
                    badPlanes.Add(i);
                else if (badL || badR)
                {
                    if (badL) segsHit.Add(segL);
                    if (badR) segsHit.Add(segR);
                    string tag = (prev == null || next == null) ? " (open end plane - no miter)" : "";
                    warnings.Add($"Axis plane {i}{tag}: row spacing beside it comes out at {leftHalf} / {rightHalf} of the " +
                        $"section tread depth (miter scale {s:F4}). Rows on that segment " +
                        $"shrink and turn - fix the axis plane direction, not the seats.");
                }
            }
            if (badPlanes.Count > 0)
            {
                string what = badPlanes.Count == n
                    ? "every axis plane"
                    : $"{badPlanes.Count} of {n} axis planes ({string.Join(",", badPlanes.Take(12))}{(badPlanes.Count > 12 ? ",…" : "")})";
                warnings.Add($"{what} face the field, so the stand is laid out over the pitch instead of rising " +
                    $"away from it. Flip those axis curves so they point away from the field " +
                    $"(the tread-depth check is skipped for them until then).");
            }
            if (scaleBadPlanes.Count > 0)
                info.Add($"DEPTHSCALE {scaleBadPlanes.Count}/{n} plane(s) off the miter direction " +
                    $"(deg/scale): {string.Join(" ", scaleBadPlanes.Take(12))}{(scaleBadPlanes.Count > 12 ? " …" : "")}");
            if (segsHit.Count == 0) return;
            // Sorted so gap reports come out in segment order. Tier index ti matches sections[ti],
            // because null sections still produce a placeholder tier.
            foreach (int segIdx in segsHit.OrderBy(v => v))
                for (int ti = 0; ti < tiers.Count; ti++)
                {
                    var ringsT = tiers[ti]?.seat_curves ?? new List<Curve>();
                    if (ringsT.Count < 3) continue;
                    double minAbs = double.MaxValue, maxAbs = double.MinValue;
                    int m = 0, worstRing = -1, bestRing = -1;
                    double a0 = double.NaN, a1 = double.NaN;
                    // Compares each pair of consecutive rings, starting from ring 1, so ring 0 is
                    // never part of a pair. Ring vertices are indexed by plane, so segment segIdx
                    // runs between vertices segIdx and segIdx+1 on every ring. On closed rings the
                    // repeated first point makes the wrap segment indexable.
                    for (int rIdx = 1; rIdx < ringsT.Count - 1; rIdx++)
                    {
                        var ra = ringsT[rIdx] as PolylineCurve; var rb = ringsT[rIdx + 1] as PolylineCurve;
                        if (ra == null || rb == null) continue;
                        var A = ra.ToPolyline(); var B = rb.ToPolyline();
                        if (segIdx + 1 >= A.Count || segIdx + 1 >= B.Count) continue;
                        var aMid = new Point3d((A[segIdx].X + A[segIdx + 1].X) * 0.5, (A[segIdx].Y + A[segIdx + 1].Y) * 0.5, 0);
                        double dx = B[segIdx + 1].X - B[segIdx].X, dy = B[segIdx + 1].Y - B[segIdx].Y;
                        double dlen = Math.Sqrt(dx * dx + dy * dy);
                        if (dlen < 1e-9) continue;
                        // XY distance from the midpoint of the segment on ring A to the infinite
                        // line of the same segment on ring B.
                        double gapAbs = Math.Abs((aMid.X - B[segIdx].X) * dy - (aMid.Y - B[segIdx].Y) * dx) / dlen;
                        if (gapAbs < minAbs) { minAbs = gapAbs; worstRing = rIdx; }
                        if (gapAbs > maxAbs) { maxAbs = gapAbs; bestRing = rIdx; }
                        m++;
                        // a0 keeps the segment angle of the first usable ring, and a1 ends with
                        // the angle on the last one, so a1-a0 is how far the segment turns across
                        // the tier.
                        double curA0 = Math.Atan2(A[segIdx + 1].Y - A[segIdx].Y, A[segIdx + 1].X - A[segIdx].X) * 180.0 / Math.PI;
                        if (double.IsNaN(a0)) a0 = curA0;
                        a1 = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    }
                    if (m == 0) continue;
                    var secRows = (ti < sections.Count && sections[ti]?.rows != null) ? sections[ti].rows : new List<Row>();
                    // Depths skip the first row and keep only positive values; "?" is shown when
                    // none remain.
                    var depthsT = secRows.Skip(1).Select(rw => rw.tread_depth).Where(v => v != null && v.Value > 0).Select(v => v.Value).ToList();
                    string depthsStr = depthsT.Count > 0 ? $"{depthsT.Min():F0}..{depthsT.Max():F0}" : "?";
                    info.Add($"DEPTH seg{segIdx} tier{ti}: ring gap at mid-segment " +
                        $"min {minAbs:F1} (j{worstRing}) max {maxAbs:F1} (j{bestRing}) over {m} treads; " +
                        $"section tread depth {depthsStr} {Units.Label}; " +
                        $"segment turns {a1 - a0:F2}° from ring 1 to ring {ringsT.Count - 1}");
                }
        }

        static string PerfLine(Perf perf, long tk0, int nPlanes, int nTiers)
        {
            double ms = Ms(Stopwatch.GetTimestamp() - tk0);
            double xf = Ms(perf.xf), pl = Ms(perf.place), ring = Ms(perf.ring);
            // Time not covered by the three timed phases, never below 0.
            double other = Math.Max(0.0, ms - xf - pl - ring);
            // The fold count is appended only when at least one merge happened.
            string idemp = perf.nFold > 0 ? $" fold={perf.nFold}" : "";
              return $"perf_ms: xf={xf:F0} place={pl:F0} ring={ring:F0} other={other:F0} total={ms:F0} [planes={nPlanes} tiers={nTiers} dedup={perf.nDedup} short={perf.nShort}{idemp}]";
        }

        public static (Stand2DResult result, List<Curve> equalizedCurves, List<string> info, List<string> warnings, string perfLine) RunStand2d002(
            List<StandSection> standSections, Axis axis)
        {
            long tk0 = Stopwatch.GetTimestamp();
            var perf = new Perf();
            var tiers = new List<Stand2DTier>();
            var visible = new List<Curve>();
            var info = new List<string>();
            var warnings = new List<string>();
            var metadata = new Dictionary<string, object>
            {
                {"spec_version", SpecVersion},
                {"producer_component", Producer},
            };
            // A null list is treated as empty, which returns an empty result with one warning.
            var sections = standSections ?? new List<StandSection>();
            if (sections.Count == 0)
            {
                warnings.Add("Stand Sections input missing (empty list) — no output.");
                return (new Stand2DResult { tiers = new List<Stand2DTier>(), tier_count = 0, metadata = metadata },
                        visible, info, warnings, PerfLine(perf, tk0, 0, 0));
            }
            var (planes, isClosed) = AllPlanes(axis);
            if (planes.Count < 2)
            {
                warnings.Add("Axis has fewer than 2 placement planes — cannot lay out the tread rings.");
                return (new Stand2DResult { tiers = new List<Stand2DTier>(), tier_count = 0, metadata = metadata },
                        visible, info, warnings, PerfLine(perf, tk0, planes.Count, 0));
            }
            // The miter is measured against the focal curve when a section carries one,
            // otherwise against the axis-mean centroid.
            StandGeom.InsideRefAt insideAt = FocalInsideRef(sections);
            var scales = MiterScales(planes, isClosed, insideAt);
            // One scale per plane is computed once and shared by every tier and by the later
            // audit.
            info.Add($"axis placement planes={planes.Count} (all, corners included) closed={isClosed} inside_ref={(insideAt != null ? "focal" : "axis-mean")}");

            Point3d? refFront = null;
            double? refBarrier = null;
            // Reference front and barrier come from the first row of the first section. When that
            // section is null or has no rows, both stay null, so every tier gets a zero offset and
            // no barrier retreat.
            if (sections[0] != null && sections[0].rows != null && sections[0].rows.Count > 0)
            {
                refFront = sections[0].rows[0].tread_front_point;
                refBarrier = sections[0].rows[0].front_barrier_thickness;
            }
            int valid = 0;
            for (int tierIdx = 0; tierIdx < sections.Count; tierIdx++)
            {
                var section = sections[tierIdx];
                // A null section still adds an empty tier, keeping tier_index equal to its input
                // position, but it is not counted in valid.
                if (section == null)
                {
                    tiers.Add(new Stand2DTier { tier_index = tierIdx, seat_curves = new List<Curve>(),
                        metadata = new Dictionary<string, object> { {"rings", 0}, {"planes", planes.Count}, {"dropped", 0} } });
                    info.Add($"tier{tierIdx}: null input — empty tier preserved.");
                    continue;
                }
                double? sectionBarrier = refBarrier;
                // A "tread_shift" entry that parses as an invariant-culture number replaces the
                // reference thickness for this section only. It still has an effect only when the
                // section's first row has a front barrier thickness.
                if (section.metadata != null
                    && section.metadata.TryGetValue("tread_shift", out var tsStr)
                    && double.TryParse(tsStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var tsVal))
                    sectionBarrier = tsVal;
                var (rings, reason, drops, nNoPoint) = ReconstructBands(
                    section, planes, scales, isClosed, refFront, sectionBarrier, perf);
                int nDedup = drops.Count(d => d.reason == "dedup");
                // Every drop is either "dedup" or "MIN_LEN", so the rest are too-short drops.
                int nShort = drops.Count - nDedup;
                var tierMeta = new Dictionary<string, object>
                {
                    {"rings", rings.Count}, {"planes", planes.Count}, {"dropped", drops.Count},
                };
                tiers.Add(new Stand2DTier { tier_index = tierIdx, seat_curves = rings, metadata = tierMeta });
                visible.AddRange(rings);
                // Counts every non-null section, even one that produced no rings.
                valid++;
                info.Add($"tier{tierIdx}: {reason} → rings={rings.Count} dropped={drops.Count} (same depth {nDedup}, too short {nShort})");
                int nTreads = section.rows != null ? section.rows.Count : 0;
                // Warnings number tiers from 1, while info lines number them from 0.
                if (rings.Count == 0)
                    warnings.Add($"tier {tierIdx + 1}: no tread rings - {reason} (rows={nTreads}, {nNoPoint} without a tread front point, too short {nShort}).");
                else if (nNoPoint > 0)
                    warnings.Add($"tier {tierIdx + 1}: {nNoPoint} of {nTreads} rows have no tread front point - their tread rings are not drawn." +
                        " Wire Stand Sections from a Section component or Section Plus.");
                // A row that does not start where the previous one ends is reported
                // instead of going silent.
                if (nTreads >= 2)
                {
                    var nd = section.section_plane.XAxis;
                    var gaps = new List<string>();
                    // Projects the step from one row's nosing to the next row's front onto the
                    // section x axis. Because the same tolerance drives depth dedup, a row whose
                    // front is 0.03 from the previous nosing, with a tolerance below 0.03, keeps
                    // both rings and gives one extra ring.
                    for (int r = 0; r + 1 < nTreads; r++)
                    {
                        var fNx = section.rows[r + 1].tread_front_point;
                        if (fNx == null) continue;
                        var dd = fNx.Value - section.rows[r].nosing_point;
                        double dn = Math.Abs(dd.X * nd.X + dd.Y * nd.Y + dd.Z * nd.Z);
                        if (dn > DedupTol) gaps.Add($"row {r + 2} does not start where row {r + 1} ends ({Units.Fmt(dn)} apart)");
                    }
                    if (gaps.Count > 0)
                        warnings.Add($"tier {tierIdx + 1}: {string.Join("; ", gaps.Take(4))}" +
                            $"{(gaps.Count > 4 ? $" (+{gaps.Count - 4} more)" : "")}" +
                            " - a riser that is not vertical gets a tread ring of its own" +
                            $" ({rings.Count} rings for {nTreads} rows), so the rows above it" +
                            " take the wrong tread. Redraw those tread lines so each riser goes"
                            + " straight up (Ortho on).");
                }
            }
            // Check the constant-world-depth invariant and report it as warnings.
            DepthAudit(planes, scales, isClosed, tiers, sections, info, warnings,
                       insideAt);
            var resultObj = new Stand2DResult
            {
                tiers = tiers,
                tier_count = valid,
                metadata = metadata,
            };
            info.Add($"TOTAL tiers={sections.Count} valid={valid} seat={visible.Count} warns={warnings.Count}");
            // The perf line's tier count is valid, not the number of input sections.
            return (resultObj, visible, info, warnings, PerfLine(perf, tk0, planes.Count, valid));
        }
    }
}
