using Antlion.Contract;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Antlion.Logic
{
    /// <summary>
    /// Stand-on-stand overlap detector. For each tier, every piece ring is rasterised into angular bins
    /// (0.5° around the axis base point), keeping the innermost and outermost radius per bin.
    /// Two stands overlap radially at a bin when their radial intervals intersect by more than `eps`
    /// within a shared z-range; an overlap is reported only when it covers ≥3 bins (≈1.5°).
    /// </summary>
    public static class StandOverlapLogic
    {
        private static double Eps => Units.L(1.0);
        private const int Bins = 720; // full 360° at 0.5°
        private const int MinBins = 3;

        /// <summary>
        /// Verdict cache for <see cref="Verify"/>, bounded to <see cref="VerifyCacheCap"/> entries and
        /// evicted oldest first, so an unchanged scene does not repeat the solid intersection checks.
        /// </summary>
        private static readonly Dictionary<string, (string message, string dbg)> VerifyCache =
            new Dictionary<string, (string, string)>();
        private static readonly Queue<string> VerifyOrder = new Queue<string>();
        private const int VerifyCacheCap = 128;

        /// <summary>
        /// `tiers` items: (tierIndex, pieces) where each piece is a list of point chains for that tier.
        /// `zOf` gives the strip top heights per tier; each strip spans `slab` below its top.
        /// Returns one overlap message per overlapping tier pair and, when given, adds it to `cands`.
        /// </summary>
        public static List<string> Check(List<(int, List<List<List<Point3d>>>)> tiers,
                                         Dictionary<int, List<double>> zOf, double slab, Axis axis,
                                         List<int> tierMap, List<string> dbg,
                                         List<(int a, int b, string msg)> cands = null)
        {
            var warns = new List<string>();
            if (tiers == null || tiers.Count < 2) return warns;

            // Base point = the axis base plane origin (XY). Fallback: centroid of all chain points.
            double cx, cy;
            if (axis != null && axis.base_plane.IsValid) { cx = axis.base_plane.Origin.X; cy = axis.base_plane.Origin.Y; }
            else
            {
                // The fallback centroid is weighted by point count, so densely sampled chains pull
                // the base point toward themselves.
                double sx = 0, sy = 0; long n = 0;
                foreach (var (_, pieces) in tiers) foreach (var pc in pieces) foreach (var ch in pc)
                    foreach (Point3d p in ch) { sx += p.X; sy += p.Y; n++; }
                // With no points at all there is no base point to bin around, so nothing is
                // reported.
                if (n == 0) return warns;
                cx = sx / n; cy = sy / n;
            }
            double binAng = 2 * Math.PI / Bins;

            // build per-tier coverage
            var tcov = new List<TierCov>();
            foreach (var (ti, pieces) in tiers)
            {
                // Tiers with no heights or fewer than two rings cannot form a strip and take no
                // part in the comparison.
                if (!zOf.TryGetValue(ti, out var zs) || zs == null || zs.Count == 0 || pieces.Count < 2) continue;
                // A tier contributes M strip pairs from its rings: strip j uses rings j and j+1,
                // so M is capped at pieces.Count - 1. With 5 rings and 3 heights, M = 3.
                int M = Math.Min(zs.Count, pieces.Count - 1);
                if (M < 1) continue;
                var c = new TierCov { tier = ti, zs = zs, M = M, rMin = new double[pieces.Count][], rMax = new double[pieces.Count][] };
                for (int j = 0; j < pieces.Count; j++) // one ring per piece
                {
                    var lo = new double[Bins]; var hi = new double[Bins];
                    for (int b = 0; b < Bins; b++) { lo[b] = double.MaxValue; hi[b] = double.MinValue; }
                    StampRing(pieces[j], cx, cy, binAng, lo, hi);
                    c.rMin[j] = lo; c.rMax[j] = hi;
                }
                tcov.Add(c);
            }
            // At least two tiers with coverage are needed to form a pair.
            if (tcov.Count < 2) return warns;

            // compare each pair of tiers, adjacency-agnostic: any two rings, any height
            for (int a = 0; a < tcov.Count; a++)
            for (int b = a + 1; b < tcov.Count; b++)
            {
                var A = tcov[a]; var B = tcov[b];
                var hit = new Hit();
                for (int ja = 0; ja < A.M; ja++)
                {
                    double zA = A.zs[ja]; double alo = zA - slab; // A's strip z-range [alo, zA]
                    for (int jb = 0; jb < B.M; jb++)
                    {
                        double zB = B.zs[jb]; double blo = zB - slab;
                        // z-overlap of the two strips
                        double zOvHi = Math.Min(zA, zB), zOvLo = Math.Max(alo, blo);
                        // Strips that only touch or barely meet in height, within eps, are
                        // skipped; strip j covers [zs[j] - slab, zs[j]].
                        if (zOvHi - zOvLo <= Eps) continue;
                        SweepBins(A, ja, B, jb, zOvLo, zOvHi, hit);
                    }
                }
                // The bins set is shared across all strip pairs of this tier pair, so the 3-bin
                // minimum counts distinct angles, not repeats over strips.
                if (hit.bins.Count < MinBins) continue; // need at least MinBins bins
                string msg = Describe(A.tier, B.tier, hit, binAng, cx, cy, axis, tierMap);
                warns.Add(msg);
                cands?.Add((A.tier, B.tier, msg));
                dbg.Add($"OVERLAP t{A.tier}×t{B.tier} bins={hit.bins.Count} strips={hit.stripPairs.Count} " +
                        $"maxRadial={hit.maxRadial:F0} maxZ={hit.maxZ:F0}");
            }
            if (warns.Count == 0) dbg.Add($"OVERLAP none (tiers={tcov.Count}, bins={Bins}, eps={Eps}{Units.Label})");
            return warns;
        }

        /// <summary>
        /// Checks the overlap candidates from <see cref="Check"/> against the built bodies. A boolean
        /// intersection with real shared volume gives a confirmed warning; if the boolean yields nothing,
        /// surface points of one body lying inside the other are reported instead; plain contact gives no
        /// warning. When one tier has no bodies, the original hint is kept and marked as not confirmed.
        /// </summary>
        public static List<string> Verify(List<(int a, int b, string msg)> cands, List<Brep> bodies,
                                          List<int> bodyTier, List<int> tierMap, List<string> dbg)
        {
            var outMsgs = new List<string>();
            double tolBool = Units.L(0.01); // boolean tolerance
            // Divisor that turns model volume into cubic metres: (1000 mm)³ converted into the
            // current length unit.
            double m3 = Math.Pow(Units.L(1000), 3);
            double minVol = Math.Pow(Units.L(10), 3); // ignore boolean slivers below 10 mm³
            foreach (var (ta, tb, msg) in cands)
            {
                var A = new List<Brep>(); var B = new List<Brep>();
                for (int b = 0; b < bodies.Count && b < bodyTier.Count; b++)
                {
                    if (bodies[b] == null) continue;
                    if (bodyTier[b] == ta) A.Add(bodies[b]);
                    else if (bodyTier[b] == tb) B.Add(bodies[b]);
                }
                string ck = VerifyKey(ta, tb, msg, tierMap, A, B);
                // A cached verdict is replayed with its message, and a null message means contact
                // only, so no warning is added.
                lock (VerifyCache) if (VerifyCache.TryGetValue(ck, out var hit))
                {
                    if (hit.message != null) outMsgs.Add(hit.message);
                    dbg.Add(hit.dbg + " [CACHE]");
                    continue;
                }
                // If either tier has no bodies, the pair loop is skipped and the hint is passed on
                // unconfirmed; that verdict is also cached under a key holding no signatures for
                // the empty side.
                double volTot = 0; bool anyMissing = (A.Count == 0 || B.Count == 0);
                BoundingBox vbb = BoundingBox.Empty;
                int pairs = 0; string skipWhy = anyMissing ? "no-bodies" : "";
                int insideN = 0; BoundingBox insideBB = BoundingBox.Empty; // contact points collected across this candidate
                foreach (var ba in A)
                {
                    if (anyMissing) break;
                    foreach (var bb in B)
                    {
                        // Pairs whose bounding boxes do not meet cannot share volume, so the
                        // costly boolean is skipped and the pair is not counted.
                        var bbIx = BoundingBox.Intersection(ba.GetBoundingBox(false), bb.GetBoundingBox(false));
                        if (!bbIx.IsValid) continue;
                        Brep[] ix = null;
                        try { ix = Brep.CreateBooleanIntersection(ba, bb, tolBool); }
                        catch (Exception ex) { ix = null; skipWhy = $"ex {ex.GetType().Name}"; } // boolean failure: recorded, and the verdict is not cached
                        pairs++;
                        if (ix == null)
                        {
                            // No boolean result: fall back to sampling surface points of each body inside the other.
                            List<Point3d> pts = InsideSamples(ba, bb, tolBool);
                            pts.AddRange(InsideSamples(bb, ba, tolBool));
                            if (pts.Count == 0)
                            {
                                if (skipWhy.Length == 0) skipWhy = "boolean-null→points-none";
                                continue;
                            }
                            insideN += pts.Count;
                            foreach (var p in pts) insideBB.Union(p);
                            continue;
                        }
                        foreach (var br in ix)
                        {
                            var vmp = VolumeMassProperties.Compute(br);
                            double v = vmp != null ? Math.Abs(vmp.Volume) : 0;
                            // Pieces below minVol are dropped so tolerance slivers from touching
                            // faces do not count as shared volume. At mm units, 10³ = 1000 mm³.
                            if (v < minVol) continue;
                            volTot += v; vbb.Union(br.GetBoundingBox(true));
                        }
                    }
                }
                if (anyMissing)
                {
                    // one tier has no bodies — keep the hint, marked as unconfirmed.
                    outMsgs.Add(msg + " Not confirmed on the built bodies (the solid intersection check failed).");
                    dbg.Add($"OVERLAP-VERIFY t{ta}×t{tb} FAIL {skipWhy} (bodies {A.Count}×{B.Count}, pairs={pairs}) → hint kept");
                }
                else
                {
                    string emsg; string s;
                    // Sampled inside points are reported only when the booleans gave no real
                    // volume; any real volume takes precedence.
                    if (volTot <= 0 && insideN > 0)
                    {
                        emsg = $"tier {ta + 1}{SourceTag(ta, tierMap)} and tier {tb + 1}{SourceTag(tb, tierMap)} bodies intersect - {insideN} corner point(s) of one lie inside the other, " +
                                    $"within x {insideBB.Min.X:F0}..{insideBB.Max.X:F0}, y {insideBB.Min.Y:F0}..{insideBB.Max.Y:F0}, z {insideBB.Min.Z:F0}..{insideBB.Max.Z:F0}{Units.Label}. " +
                                    "Geometry is still built as-is; fix the upstream spans or cuts if this was not intended.";
                        s = $"OVERLAP-VERIFY t{ta}×t{tb} REAL(points) inside={insideN} pairs={pairs}";
                    }
                    else if (volTot <= 0)
                    {
                        emsg = null; // surface contact only — no warning
                        s = $"OVERLAP-VERIFY t{ta}×t{tb} contact only (bodies {A.Count}×{B.Count}, pairs={pairs}, shared volume 0{(skipWhy.Length > 0 ? ", " + skipWhy : "")}) → no warning";
                    }
                    else
                    {
                        emsg = $"tier {ta + 1}{SourceTag(ta, tierMap)} and tier {tb + 1}{SourceTag(tb, tierMap)} bodies intersect - {volTot / m3:F3} m³ shared, " +
                                    $"within x {vbb.Min.X:F0}..{vbb.Max.X:F0}, y {vbb.Min.Y:F0}..{vbb.Max.Y:F0}, z {vbb.Min.Z:F0}..{vbb.Max.Z:F0}{Units.Label}. " +
                                    "Geometry is still built as-is; fix the upstream spans or cuts if this was not intended.";
                        s = $"OVERLAP-VERIFY t{ta}×t{tb} REAL vol={volTot / m3:F3}m3 pairs={pairs}";
                    }
                    if (emsg != null) outMsgs.Add(emsg);
                    dbg.Add(s);
                    // A failed boolean is not a verdict and is not memoized.
                    if (skipWhy.Length > 0 && skipWhy.StartsWith("ex ")) continue;
                    // Eviction is FIFO by insertion. Writing the same key again enqueues it twice,
                    // so one dequeue can drop an entry that was just refreshed.
                    lock (VerifyCache) { VerifyCache[ck] = (emsg, s); VerifyOrder.Enqueue(ck); while (VerifyOrder.Count > VerifyCacheCap) VerifyCache.Remove(VerifyOrder.Dequeue()); }
                }
            }
            return outMsgs;
        }

        /// <summary>
        /// Cache key for the verify verdict: tier pair, message, the two source tags, the unit label
        /// and each body's signature.
        /// </summary>
        private static string VerifyKey(int ta, int tb, string msg, List<int> tierMap, List<Brep> A, List<Brep> B)
        {
            var sb = new StringBuilder();
            sb.Append(ta).Append('|').Append(tb).Append('|').Append(msg).Append('|')
              .Append(SourceTag(ta, tierMap)).Append('|').Append(SourceTag(tb, tierMap)).Append('|').Append(Units.Label).Append('|');
            // The body signatures make the key change when the geometry changes, so an edited
            // scene misses the cache even when the candidate message is the same.
            foreach (var b in A) sb.Append(Build001Logic.BrepSig(b));
            sb.Append('#');
            foreach (var b in B) sb.Append(Build001Logic.BrepSig(b));
            return sb.ToString();
        }

        /// <summary>Surface points of probe that lie strictly inside host, sampled at vertices and edge midpoints.</summary>
        private static List<Point3d> InsideSamples(Brep host, Brep probe, double tol)
        {
            var hit = new List<Point3d>();
            var hb = host.GetBoundingBox(false);
            // The bounding-box test cheaply rejects points before the inside test. Strict
            // inclusion (the true flag) means points on the surface are not counted, so faces that
            // only touch give no points. Failures at single points are ignored.
            foreach (var v in probe.Vertices) { var p = v.Location; if (!hb.Contains(p)) continue; try { if (host.IsPointInside(p, tol, true)) hit.Add(p); } catch { } }
            foreach (var e in probe.Edges) { var p = e.PointAt(e.Domain.Mid); if (!hb.Contains(p)) continue; try { if (host.IsPointInside(p, tol, true)) hit.Add(p); } catch { } }
            return hit;
        }

        /// <summary>Stamps every chain into the bins, sampling each segment along its shortest arc.</summary>
        private static void StampRing(List<List<Point3d>> pieces, double cx, double cy, double binAng,
                                      double[] lo, double[] hi)
        {
            foreach (var ch in pieces)
            {
                if (ch == null || ch.Count == 0) continue;
                if (ch.Count == 1) { Stamp(ch[0], cx, cy, binAng, lo, hi); continue; }
                for (int k = 0; k + 1 < ch.Count; k++)
                {
                    Point3d p0 = ch[k], p1 = ch[k + 1];
                    double a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
                    double a1 = Math.Atan2(p1.Y - cy, p1.X - cx);
                    double d = a1 - a0; // shortest signed arc
                    while (d > Math.PI) d -= 2 * Math.PI;
                    while (d < -Math.PI) d += 2 * Math.PI;
                    // One sample per bin crossed plus one, so every bin the arc passes through
                    // gets stamped. A segment spanning 90° at 0.5° bins gives 181 steps.
                    int steps = (int)Math.Ceiling(Math.Abs(d) / binAng) + 1;
                    // Caps the samples per segment; the shortest arc is at most π, which needs
                    // about 361 steps, so the cap is only reached when the step count is not
                    // finite or runs large.
                    if (steps > 2880) steps = 2880;
                    for (int s = 0; s <= steps; s++)
                    {
                        double t = (double)s / steps;
                        // Interpolates in the plane with z set to 0, so only the footprint around
                        // the base point is stamped; height comes from the strip z-ranges.
                        var p = new Point3d(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t, 0);
                        Stamp(p, cx, cy, binAng, lo, hi);
                    }
                }
            }
        }
        private static void Stamp(Point3d p, double cx, double cy, double binAng, double[] lo, double[] hi)
        {
            double dx = p.X - cx, dy = p.Y - cy;
            double rr = Math.Sqrt(dx * dx + dy * dy);
            double ang = Math.Atan2(dy, dx); if (ang < 0) ang += 2 * Math.PI;
            // Clamps the bin index so an angle at exactly 2π, or rounding at the seam, still falls
            // into bin 719.
            int b = (int)(ang / binAng); if (b < 0) b = 0; if (b >= Bins) b = Bins - 1;
            if (rr < lo[b]) lo[b] = rr;
            if (rr > hi[b]) hi[b] = rr;
        }

        private static void SweepBins(TierCov A, int ja, TierCov B, int jb,
                                      double zOvLo, double zOvHi, Hit hit)
        {
            // Reads rings j and j+1, which is why callers keep ja < A.M and jb < B.M; M never
            // exceeds pieces.Count - 1, so ja + 1 stays in range.
            double[] aLo = A.rMin[ja], aHi = A.rMax[ja], aLo2 = A.rMin[ja + 1], aHi2 = A.rMax[ja + 1];
            double[] bLo = B.rMin[jb], bHi = B.rMax[jb], bLo2 = B.rMin[jb + 1], bHi2 = B.rMax[jb + 1];
            bool any = false;
            for (int b = 0; b < Bins; b++)
            {
                // each stand = union of its two adjacent piece rings
                if (aHi[b] < aLo[b] || aHi2[b] < aLo2[b]) continue;
                if (bHi[b] < bLo[b] || bHi2[b] < bLo2[b]) continue;
                double alo = Math.Min(aLo[b], aLo2[b]), ahi = Math.Max(aHi[b], aHi2[b]);
                double blo = Math.Min(bLo[b], bLo2[b]), bhi = Math.Max(bHi[b], bHi2[b]);
                double ovl = Math.Min(ahi, bhi) - Math.Max(alo, blo);
                if (ovl <= Eps) continue;
                any = true;
                hit.bins.Add(b);
                if (ovl > hit.maxRadial) hit.maxRadial = ovl;
                double zOv = zOvHi - zOvLo;
                if (zOv > hit.maxZ) hit.maxZ = zOv;
                if (zOvLo < hit.zLo) hit.zLo = zOvLo;
                if (zOvHi > hit.zHi) hit.zHi = zOvHi;
            }
            if (any) hit.stripPairs.Add((ja, jb));
        }

        private static string Describe(int tiA, int tiB, Hit hit, double binAng, double cx, double cy, Axis axis,
                                       List<int> tierMap)
        {
            var tagA = SourceTag(tiA, tierMap); var tagB = SourceTag(tiB, tierMap);
            string where = AxisSpan(hit.bins, binAng, cx, cy, axis);
            return $"[HINT] Overlapping stands: tier {tiA + 1}{tagA} and tier {tiB + 1}{tagB} occupy the same space " +
                   $"{where}, z {hit.zLo:F0}..{hit.zHi:F0}{Units.Label} — max radial overlap {Units.Fmt(hit.maxRadial)}, " +
                   $"vertical {Units.Fmt(hit.maxZ)}, over {hit.stripPairs.Count} tread-strip pairs across " +
                   $"{hit.bins.Count * (180 / Math.PI) * binAng:F1} degrees. Geometry is still built as-is; " +
                   $"fix the upstream axis spans of those stands if this was not intended.";
        }

        private static string SourceTag(int ti, List<int> tierMap)
        {
            // Tier indices outside the map get no tag, so messages still form when tierMap is
            // missing or shorter than the tier list.
            if (tierMap == null || ti < 0 || ti >= tierMap.Count) return "";
            return $" (merge input {tierMap[ti]})";
        }

        private static string AxisSpan(HashSet<int> bins, double binAng, double cx, double cy, Axis axis)
        {
            if (axis == null || axis.points == null || axis.points.Count == 0)
            {
                // With no axis points the span is given in degrees; hi uses Max + 1 so the far
                // edge of the last bin is included. The range runs from the smallest to the
                // largest bin, so a run crossing 0° shows as nearly the whole circle.
                double lo = bins.Min() * binAng * 180 / Math.PI;
                double hi = (bins.Max() + 1) * binAng * 180 / Math.PI;
                return $"between {lo:F0} and {hi:F0} degrees around the bowl";
            }
            var ax = new HashSet<int>();
            foreach (int b in bins)
            {
                // The bin centre is matched to the nearest axis point by wrapped angular distance;
                // the result gives the first and last matched axis indices, not whether the run
                // between them is continuous.
                double ang = (b + 0.5) * binAng;
                int best = -1; double bd = double.MaxValue;
                for (int i = 0; i < axis.points.Count; i++)
                {
                    double a = Math.Atan2(axis.points[i].Y - cy, axis.points[i].X - cx);
                    if (a < 0) a += 2 * Math.PI;
                    double d = Math.Abs(a - ang);
                    if (d > Math.PI) d = 2 * Math.PI - d;
                    if (d < bd) { bd = d; best = i; }
                }
                if (best >= 0) ax.Add(best);
            }
            if (ax.Count == 0) return "around the bowl";
            var lst = ax.OrderBy(v => v).ToList();
            return lst.Count == 1 ? $"at axis {lst[0]}" : $"across axes {lst[0]}..{lst[lst.Count - 1]}";
        }

        private class TierCov
        {
            public int tier; public int M;
            public List<double> zs = new List<double>();
            public double[][] rMin = Array.Empty<double[]>();
            public double[][] rMax = Array.Empty<double[]>();
        }
        private class Hit
        {
            public HashSet<int> bins = new HashSet<int>();
            public List<(int, int)> stripPairs = new List<(int, int)>();
            public double maxRadial, maxZ;
            public double zLo = double.MaxValue, zHi = double.MinValue;
        }
    }
}
