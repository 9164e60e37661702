using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// Cuts the walking surfaces of a SeatResult along one or more cut curves and
    /// holds the ring/arc helpers the cut uses.
    public partial class Cut001Logic
    {
        private const double AdjFactor = 1.60;
        private const double EndEps = 1e-6;
        private const int LeafSegs = 8;
        private const int ChainCacheMax = 4;

        private static double ZKey => Units.L(0.1);
        internal static double GraceStubLen => Units.L(5000.0);
        internal static double GraceProbeLen => Units.L(100.0);

        // ---------------------------------------------------------------
        // Grasshopper-free core entry. Takes SeatResult + the cut curve directly
        // (no GH DataAccess) and fills in defaults for the optional inputs.
        // ---------------------------------------------------------------
        public static (SeatResult SeatResult, List<Curve> LiftedCurves, List<Point3d> TableStartPt, List<string> LiftedInfo, List<string> LiftApplied, List<Curve> LiftBoundaries, List<string> BoundaryWarnings, string Info, List<string> Debug, List<Curve> TrimRegions, List<Curve> TrimmedRegions, List<Curve> TrimSourceCurves, string CombinedCutLine) RunCut001(
            SeatResult sr,
            Curve cutCurve,
            List<int> axisFromIn,
            List<int> axisToIn,
            bool keepSide,
            bool endAisle,
            bool keepSpan,
            List<bool> tierEnabled,
            string cutCombineIn,
            List<double> fromOffIn = null,
            List<double> toOffIn = null,
            string endModeIn = null,
            int ownFpFrom = -1
        )
        {
            var axFrom = axisFromIn ?? new List<int>();
            var axTo = axisToIn ?? new List<int>();
            // An empty combine mode defaults to AND. Unlike endMode, it is not trimmed or
            // upper-cased here.
            var cutCombine = string.IsNullOrEmpty(cutCombineIn) ? "AND" : cutCombineIn;
            var endMode = string.IsNullOrEmpty(endModeIn) ? "EXTEND" : endModeIn.Trim().ToUpperInvariant();
            return RunCut001Core(sr, cutCurve, axFrom, axTo, keepSide, endAisle, keepSpan,
                tierEnabled, cutCombine, fromOffIn ?? new List<double>(), toOffIn ?? new List<double>(), endMode, ownFpFrom);
        }

        /// Apply the cut to EVERY input curve, in turn: curve 0 against the input
        /// SeatResult, then each later curve against the SeatResult the one before produced.
        /// The CombinedCutLine text is the per-curve reports joined.
        public static (SeatResult SeatResult, List<Curve> LiftedCurves, List<Point3d> TableStartPt, List<string> LiftedInfo, List<string> LiftApplied, List<Curve> LiftBoundaries, List<string> BoundaryWarnings, string Info, List<string> Debug, List<Curve> TrimRegions, List<Curve> TrimmedRegions, List<Curve> TrimSourceCurves, string CombinedCutLine) RunCut001Multi(
            SeatResult sr,
            List<Curve> cutCurves,
            List<int> axisFromIn,
            List<int> axisToIn,
            List<bool> keepSides,
            bool endAisle,
            bool keepSpan,
            List<bool> tierEnabled,
            string cutCombineIn,
            List<double> fromOffIn = null,
            List<double> toOffIn = null,
            string endModeIn = null)
        {
            var curveList = cutCurves != null ? cutCurves.Where(c => c != null).ToList() : new List<Curve>();
            var cutCombineNorm = (cutCombineIn ?? "AND").Trim().ToUpperInvariant();

            // Keep side per curve comes from keepSides; a missing entry is R (RIGHT).
            var keepsJ = Enumerable.Range(0, curveList.Count).Select(i => keepSides != null && i < keepSides.Count && keepSides[i]).ToList();
            var labelsJ = Enumerable.Range(0, curveList.Count).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
            bool KeepAt(int i) => i < keepsJ.Count && keepsJ[i];
            string LabelAt(int i) => i < labelsJ.Count ? labelsJ[i] : i.ToString(CultureInfo.InvariantCulture);
            // The join changes curveList, keepsJ and labelsJ in place, so the curve count checked
            // below is the count after joining.
            var info00 = (sr != null && cutCombineNorm != "AXIS_ONLY") ? JoinOnceCrossing(sr, curveList, keepsJ, tierEnabled, labelsJ) : new List<string>();

            var fps0 = sr?.cut_footprints?.Count ?? 0;
            // Single curve: skip the combine pass.
            if (curveList.Count <= 1 || sr == null || cutCombineNorm == "AXIS_ONLY")
            {
                var single = RunCut001(
                    sr,
                    curveList.Count > 0 ? curveList[0] : null,
                    axisFromIn, axisToIn,
                    KeepAt(0),
                    endAisle, keepSpan, tierEnabled,
                    cutCombineIn, fromOffIn, toOffIn, endModeIn, -1);
                if (info00.Count > 0)
                {
                    single.Item7.InsertRange(0, info00);
                    single.Rest.Item2.Insert(0, $"JOIN once-crossing curves → {info00.Count} pair(s) joined through the field");
                }
                return single;
            }

            var blendedCurves = new List<Curve>();
            var liftBoundaries = new List<Curve>();
            var blendedTableStart = new List<Point3d>();
            var blendedLiftedInfo = new List<string>();
            var liftApplied = new List<string>();
            var boundaryWarnings = new List<string>();
            var infoParts = new List<string>();
            var multiCutInfo = new List<string>();
            var multiCutDebug = new List<string>();
            var trimRegions = new List<Curve>();
            var trimmedRegions = new List<Curve>();
            var trimSourceCurves = new List<Curve>();
            var seenWarnings = new HashSet<string>();
            if (info00.Count > 0)
            {
                boundaryWarnings.AddRange(info00);
                infoParts.Add($"JOIN once-crossing curves → {info00.Count} pair(s) joined through the field");
            }

            // Each curve is cut against the SeatResult the previous curve produced.
            SeatResult curSr = sr;
            for (int j = 0; j < curveList.Count; j++)
            {
                bool head = j == 0;
                var resItem = RunCut001(
                    curSr,
                    curveList[j],
                    head ? axisFromIn : null,
                    head ? axisToIn : null,
                    KeepAt(j),
                    endAisle, keepSpan, tierEnabled,
                    cutCombineIn,
                    head ? fromOffIn : null, head ? toOffIn : null,
                    endModeIn,
                    fps0);
                curSr = resItem.Item1;
                blendedCurves.AddRange(resItem.Item2);
                liftBoundaries.AddRange(resItem.Item6);
                // Table start points and lifted info belong to the first curve only.

                if (head)
                {
                    blendedTableStart.AddRange(resItem.Item3);
                    blendedLiftedInfo.AddRange(resItem.Item4);
                }

                liftApplied.AddRange(resItem.Item5.Select(w => TagCurve(w, LabelAt(j))));
                foreach (var d in resItem.Item7)
                {
                    // Messages naming a cut curve are kept per curve; the rest
                    // stay deduped on text alone.
                    bool tagged = d.IndexOf("cut curve", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Messages naming a cut curve are keyed by curve index, so the same text from
                    // two curves is kept for both. Other messages appear once.
                    if (seenWarnings.Add(tagged ? $"{j}:{d}" : d)) boundaryWarnings.Add(TagCurve(d, LabelAt(j)));
                }
                infoParts.Add($"CURVE[{j}] keep_side={(KeepAt(j) ? "L" : "R")}");
                infoParts.AddRange(resItem.Rest.Item2);
                multiCutInfo.Add($"[{j}] {resItem.Rest.Item1}");
                multiCutDebug.Add($"[{j}] {resItem.Rest.Item6}");
                // The trim outputs are replaced each time round, so only the last curve's regions
                // are returned.
                trimRegions = resItem.Rest.Item3;
                trimmedRegions = resItem.Rest.Item4;
                trimSourceCurves = resItem.Rest.Item5;
            }

            string multiCutLine = $"curves={curveList.Count} (applied in turn) | " + string.Join(" || ", multiCutInfo);
            string multiCutDebugLine = string.Join(" ", multiCutDebug);
            return (curSr, blendedCurves, blendedTableStart, blendedLiftedInfo, liftApplied,
                liftBoundaries, boundaryWarnings,
                multiCutLine, infoParts, trimRegions, trimmedRegions, trimSourceCurves, multiCutDebugLine);
        }

        // Input-time JOIN: when two curves each cross the stand field once (exactly one
        // end inside it), the pair is treated as ONE line. They are joined HERE, once: the
        // first is oriented outer end → inner end, the second inner end → outer end, and a
        // gap between them is bridged by a straight closing line. The joined curve replaces
        // its head in the list; the head label records the join ("5+9").
        private static List<string> JoinOnceCrossing(SeatResult sr, List<Curve> curves,
            List<bool> keeps, List<bool> tierEnabled, List<string> labels)
        {
            var info = new List<string>();
            if (curves.Count < 2 || sr.stand2d?.tiers == null) return info;
            var inner = new List<List<Point3d>>();
            // A tier index past the end of tierEnabled reads the last flag, and a negative one
            // reads the first. A null or empty list enables every tier.
            bool On(int ti) => tierEnabled == null || tierEnabled.Count == 0 ||
                tierEnabled[Math.Max(0, Math.Min(ti, tierEnabled.Count - 1))];
            // The field: inside every enabled tier's seat polygon.
            bool InField(Point3d u) {
                return inner.All(ip => PointInPolyXy(ip, u.X, u.Y)); }
            foreach (var t in sr.stand2d.tiers)
            {
                if (t == null || t.seat_curves.Count == 0) continue;
                if (!On(t.tier_index)) continue;
                var tc = t.seat_curves[0];
                if (tc == null) continue;
                // One open tier curve stops the whole join, and the list so far is returned empty.
                if (!tc.IsClosed) return info;   // tier surfaces are closed regions by contract
                var sp = SeatLogic.PolylinePts(tc);
                if (sp == null || sp.Count < 3) return info;
                inner.Add(sp);
            }
            if (inner.Count == 0) return info;
            // A curve qualifies when exactly one end is inside the field.
            var nodes = new List<int>();
            for (int j = 0; j < curves.Count; j++)
            {
                var w = curves[j];
                if (w == null || w.IsClosed) continue;
                // Exactly one end must be inside. A curve with both ends in, or both out, is not
                // paired.
                if (InField(w.PointAtStart) != InField(w.PointAtEnd)) nodes.Add(j);
            }
            if (nodes.Count < 2) return info;
            var consumed = new List<int>();
            // Qualifying curves are paired in list order (1st with 2nd, 3rd with 4th); an odd one
            // left over stays unjoined.
            for (int ni = 0; ni + 1 < nodes.Count; ni += 2)
            {
                int h = nodes[ni], t2 = nodes[ni + 1];
                var a = curves[h].DuplicateCurve();
                var b = curves[t2].DuplicateCurve();
                // The head is turned so it ends inside, and the tail so it starts inside. The
                // joined line then runs outer end → inner → inner → outer end.
                if (InField(a.PointAtStart)) a.Reverse();
                if (!InField(b.PointAtStart)) b.Reverse();
                var pc = new PolyCurve();
                pc.Append(a);
                // A gap over one length unit gets a bridging line. A smaller gap is closed by
                // moving the tail's start onto the head's end, so the PolyCurve stays continuous.
                if (a.PointAtEnd.DistanceTo(b.PointAtStart) > Units.L(1.0))
                    pc.Append(new LineCurve(a.PointAtEnd, b.PointAtStart));
                else b.SetStartPoint(a.PointAtEnd);
                pc.Append(b);
                curves[h] = pc;
                consumed.Add(t2);
                string lh = h < labels.Count ? labels[h] : h.ToString(CultureInfo.InvariantCulture);
                string lt = t2 < labels.Count ? labels[t2] : t2.ToString(CultureInfo.InvariantCulture);
                info.Add($"[HINT] cut curves {lh} and {lt} each cross the stand once, so they were joined through the field and cut as one line -"
                    + $" from the outer end of curve {lh} to the outer end of curve {lt}, with the Keep Side of curve {lh}.");
                if (h < labels.Count) labels[h] = lh + "+" + lt;
            }
            // Removal goes from the highest index down, so earlier removals don't shift the
            // indices still to be removed. The curve, keep and label lists shift together.
            foreach (var t in consumed.OrderByDescending(x => x))
            {
                curves.RemoveAt(t);
                if (t < keeps.Count) keeps.RemoveAt(t);
                if (t < labels.Count) labels.RemoveAt(t);
            }
            return info;
        }
        // Prefix a per-curve debug entry with the curve's title, inside its leading status tag
        // so the dispatcher still routes it to the right lane; untagged evidence is tagged too.
        internal static string TagCurve(string w, string k) {
            // The first matching head tag wins, so a tag that is a prefix of another must come
            // later in HeadTags.
            foreach (var tag in HeadTags)
                if (w.StartsWith(tag)) return $"{tag} curve[{k}]: {w.Substring(tag.Length).TrimStart()}";
            return "curve[" + k + "]: " + w;
        }

        // Tread depth of a tier's row: the row's own tread_depth when positive, else the
        // nosing-to-nosing distance to the adjacent row; 0 when neither is known.
        internal static double RowDepth(SeatResult sr, int tier, int rIdx)
        {
            try
            {
                if (sr.sections == null || tier < 0 || tier >= sr.sections.Count) return 0;
                var rows = sr.sections[tier]?.rows;
                if (rows == null || rows.Count == 0) return 0;
                // An out-of-range row index is clamped to the first or last row, not rejected.
                int r = Math.Min(Math.Max(rIdx, 0), rows.Count - 1);
                var snapped = rows[r];
                if (snapped == null) return 0;
                // The snapped row's own tread depth is authoritative; the pair
                // distance is only a fallback.
                if (snapped.tread_depth is double td && td > 0) return td;
                if (rows.Count >= 2)
                {
                    // nose-to-nose step to the adjacent row; last row reads its predecessor
                    int p = (r < rows.Count - 1) ? r : r - 1;
                    if (rows[p] == null || rows[p + 1] == null) return 0;
                    double d = rows[p].nosing_point.DistanceTo(rows[p + 1].nosing_point);
                    if (d > 0) return d;
                }
            }
            catch { }
            return 0;
        }
        internal static (double[] cum, double total) BuildCum(List<Point3d> ring)
        {
            var cum = new double[ring.Count];
            for (int i = 0; i < ring.Count - 1; i++)
            {
                double dx = ring[i + 1].X - ring[i].X, dy = ring[i + 1].Y - ring[i].Y;
                cum[i + 1] = cum[i] + Math.Sqrt(dx * dx + dy * dy);
            }
            // cum[i] is the XY arc length at vertex i, and Z is ignored. Example: points (0,0),
            // (3,4), (3,10) give cum = [0, 5, 11], total 11. An empty ring throws here.
            return (cum, cum[ring.Count - 1]);
        }
        internal static Point3d RingAt(List<Point3d> ring, double[] cum, double a)
        {
            double total = cum[ring.Count - 1];
            // On a closed ring the arc wraps by one ring length, for example a = total + 3 reads
            // as 3. This covers values within one lap of [0, total); values further out are
            // clamped by the loop fallback below. An open ring clamps to [0, total].
            double aw = SeatLogic.IsClosedPts(ring) ? ((a >= total) ? a - total : (a < 0 ? a + total : a))
                                                    : Math.Max(0, Math.Min(total, a));
            for (int i = 0; i < ring.Count - 1; i++)
            {
                // The 1e-9 slack lets an arc sitting on a vertex, or rounding just past it, match
                // the segment ending there.
                if (aw <= cum[i + 1] + 1e-9)
                {
                    double sp = cum[i + 1] - cum[i];
                    // A zero-length segment returns its start point and so avoids dividing by
                    // zero.
                    double f = sp > 1e-9 ? (aw - cum[i]) / sp : 0.0;
                    return new Point3d(ring[i].X + (ring[i + 1].X - ring[i].X) * f,
                                       ring[i].Y + (ring[i + 1].Y - ring[i].Y) * f,
                                       ring[i].Z + (ring[i + 1].Z - ring[i].Z) * f);
                }
            }
            // Reached only when the arc lies beyond the last cum entry; the ring's last point is
            // then returned.
            return ring[ring.Count - 1];
        }
        // Which SEGMENT owns each surface sample: (arc along ring = projection onto
        // its nearest-by-xy-distance segment at that sample, nearest segment index).
        internal static (double Arc, int Seg, double Dist) ArcPos(List<Point3d> ring, double[] cum, double px, double py)
        {
            double best = double.MaxValue; double bArc = 0; int bSeg = 0;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                double ax = ring[i].X, ay = ring[i].Y;
                double dx = ring[i + 1].X - ax, dy = ring[i + 1].Y - ay;
                double seg2 = dx * dx + dy * dy;
                // Degenerate segments are skipped, so they never own a sample and can't cause a
                // divide by zero.
                if (seg2 < 1e-9) continue;
                double t = Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / seg2));
                double qx = ax + dx * t, qy = ay + dy * t;
                double d2 = (px - qx) * (px - qx) + (py - qy) * (py - qy);
                if (d2 < best) { best = d2; bSeg = i; bArc = cum[i] + (cum[i + 1] - cum[i]) * t; }
            }
            return (bArc, bSeg, Math.Sqrt(best));
        }

        /// Tree-pruned twin of ArcPos — same projection; on equal distance the lower
        /// segment index wins.
        internal static (double Arc, int Seg, double Dist) ArcPosTree(List<Point3d> ring, double[] cum, ChainNode root, double px, double py)
        {
            double bestD2 = double.MaxValue;
            double bestArc = 0;
            int bestSeg = int.MaxValue;
            void Visit(ChainNode n)
            {
                // The pruning test is strict, so a box at exactly the best distance is still
                // visited. That keeps the lower-index tie rule in line with the linear ArcPos
                // scan.
                if (BoxDist2(n, px, py) > bestD2) return;
                if (n.left == null)
                {
                    for (int i = n.i0; i <= n.i1; i++)
                    {
                        double ax = ring[i].X, ay = ring[i].Y;
                        double dx = ring[i + 1].X - ax, dy = ring[i + 1].Y - ay;
                        double seg2 = dx * dx + dy * dy;
                        if (seg2 < 1e-9) continue;
                        double t = Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / seg2));
                        double qx = ax + dx * t, qy = ay + dy * t;
                        double d2 = (px - qx) * (px - qx) + (py - qy) * (py - qy);
                        // On equal distance the lower segment index wins, matching ArcPos, where a
                        // later equal distance never replaces an earlier one. The tree can visit
                        // segments out of index order, so the test has to be written out here.
                        if (d2 < bestD2 || (d2 == bestD2 && i < bestSeg))
                        {
                            bestD2 = d2; bestSeg = i; bestArc = cum[i] + (cum[i + 1] - cum[i]) * t;
                        }
                    }
                    return;
                }
                double dl = BoxDist2(n.left, px, py), dr = BoxDist2(n.right, px, py);
                if (dl <= dr) { Visit(n.left); Visit(n.right); }
                else { Visit(n.right); Visit(n.left); }
            }
            Visit(root);
            // When every visited segment is degenerate, no segment is recorded; the result is arc
            // 0, segment 0 and a huge distance, so callers can tell there was no match.
            if (bestSeg == int.MaxValue) return (0, 0, Math.Sqrt(double.MaxValue));
            return (bestArc, bestSeg, Math.Sqrt(bestD2));
        }

        /// Tree-pruned twin of RingDistLinear — same point-to-segment minimum.
        internal static double RingDistTree(List<Point3d> pts, ChainNode root, double px, double py)
        {
            // Without a tree the answer falls back to the linear scan, which gives the same
            // minimum.
            if (root == null) return RingDistLinear(pts, px, py);
            double best = double.MaxValue;
            // depth-first, nearer child box first; a box farther than the best so far is skipped
            void Visit(ChainNode n)
            {
                if (BoxDist2(n, px, py) > best) return;
                if (n.left == null)
                {
                    for (int i = n.i0; i <= n.i1; i++)
                    {
                        double ax = pts[i].X, ay = pts[i].Y;
                        double dx = pts[i + 1].X - ax, dy = pts[i + 1].Y - ay;
                        double seg2 = dx * dx + dy * dy;
                        // A zero-length segment projects to its start point, so it still counts as
                        // a point. ArcPos and ArcPosTree skip such segments instead.
                        double t = seg2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / seg2 : 0;
                        if (t < 0) t = 0; else if (t > 1) t = 1;
                        double rx = px - (ax + dx * t);
                        double ry = py - (ay + dy * t);
                        double d2 = rx * rx + ry * ry;
                        if (d2 < best) best = d2;
                    }
                    return;
                }
                double dl = BoxDist2(n.left, px, py), dr = BoxDist2(n.right, px, py);
                if (dl <= dr) { Visit(n.left); Visit(n.right); }
                else { Visit(n.right); Visit(n.left); }
            }
            Visit(root);
            return Math.Sqrt(best);
        }

        // Horizontal distance from a point to a ring polyline = sqrt of the exact
        // point-to-segment squared distance minimum over every ring segment (a point
        // lying exactly ON the ring is distance 0).
        internal static double RingDistLinear(List<Point3d> pts, double px, double py)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double ax = pts[i].X, ay = pts[i].Y;
                double dx = pts[i + 1].X - ax, dy = pts[i + 1].Y - ay;
                double seg2 = dx * dx + dy * dy;
                double t = seg2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / seg2 : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double rx = px - (ax + dx * t);
                double ry = py - (ay + dy * t);
                double d2 = rx * rx + ry * ry;
                if (d2 < best) best = d2;
            }
            return Math.Sqrt(best);
        }

        /// Line P0+t*(d*2*ext) [t in 0..1 across the extended delta] against every ring
        /// segment. Returns (arc along ring, ring seg index, signed distance of the hit
        /// along (dx,dy) from (px,py)) at the crossing NEAREST to (px,py); null if none.
        internal static (double Arc, int Seg, double S)? LineRingHit(List<Point3d> ring, double[] cum,
            double px, double py, double dx, double dy, double ext)
        {
            // segment from P0 = p - d*ext, length 2*ext along d
            double P0x = px - dx * ext, P0y = py - dy * ext;
            // The probe runs from p − d·ext to p + d·ext, so t = 0.5 is the query point itself.
            // When d is a unit vector, S is a true distance.
            double Dx = dx * 2 * ext, Dy = dy * 2 * ext;
            (double Arc, int Seg, double S)? best = null;
            double bestD = double.MaxValue;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                double ax = ring[i].X, ay = ring[i].Y, bx = ring[i + 1].X, by = ring[i + 1].Y;
                double W2x = bx - ax, W2y = by - ay;
                double denom = Dx * W2y - Dy * W2x;
                if (Math.Abs(denom) < 1e-9) continue;       // parallel
                double ux = ax - P0x, uy = ay - P0y;         // O0 - P0
                double t = (ux * W2y - uy * W2x) / denom;    // along delta (0..1)
                double u = (ux * Dy - uy * Dx) / denom;      // along ring seg (0..1)
                // The 1e-9 slack keeps hits that land exactly on a segment end or a ring vertex. u
                // is then clamped so the hit point stays on the segment.
                if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) continue;
                double uc = Math.Max(0, Math.Min(1, u));
                double px2 = ax + W2x * uc, py2 = ay + W2y * uc;
                double d = (px2 - px) * (px2 - px) + (py2 - py) * (py2 - py);
                // Only the crossing nearest (px, py) is kept, and S is its signed offset along
                // (dx, dy). A negative S means the hit lies behind the point.
                if (d >= bestD) continue;                    // keep nearest wall only
                bestD = d;
                best = (cum[i] + (cum[i + 1] - cum[i]) * uc, i,
                    (px2 - px) * dx + (py2 - py) * dy);
            }
            return best;
        }

        // Arc a lies in the kept span [b0, b0+span] (wrapping on a closed ring).
        internal static bool InKeptSpan(double a, double b0, double span, double total, bool closed, double eps)
        {
            if (!closed) return a >= b0 - eps && a <= b0 + span + eps;
            // The double modulo keeps rel in [0, total) even when a − b0 is negative. Example:
            // total 100, b0 90, a 5 gives rel 15. The upper band accepts arcs just before b0.
            double rel = ((a - b0) % total + total) % total;
            return rel <= span + eps || rel >= total - eps;
        }

        // Arc distance between two ring positions (the shorter way round on a closed ring).
        internal static double ArcDist(double a, double b, double total, bool closed)
        {
            double d = Math.Abs(a - b);
            if (!closed) return d;
            // On a closed ring the wrap-around way is also tried. Example: total 100, a 95, b 5
            // gives 10, not 90.
            double w = ((a - b) % total + total) % total;
            return Math.Min(w, total - w);
        }

        // True when the arcs mostly run forward along the ring.
        internal static bool SameDir(List<double> arcsByIndex, double total, bool closed)
        {
            int fwd = 0, back = 0;
            for (int i = 0; i + 1 < arcsByIndex.Count; i++)
            {
                double d = arcsByIndex[i + 1] - arcsByIndex[i];
                // On a closed ring every step is made non-negative, and a step under half a lap
                // counts as forward. Steps below SeatLogic.Tol are ignored, and a tie counts as
                // forward.
                if (closed) d = (d % total + total) % total;
                if (Math.Abs(d) < SeatLogic.Tol) continue;
                if (closed ? d < total * 0.5 : d > 0) fwd++;
                else back++;
            }
            return fwd >= back;
        }

        // --- chain search tree ---
        // Binary tree of axis-aligned bounding boxes over the segment index range.
        // A subtree whose box is already farther from the query than the current
        // best segment can be skipped wholesale. The node's box spans ring vertices
        // i0..i1+1 — the same vertices its segments i0..i1 touch — so box-distance is
        // a lower bound on segment-distance at every level. LeafSegs bounds the brute
        // force inside a leaf.
        internal static ChainNode BuildChainTree(List<Point3d> pts, int i0, int i1)
        {
            var node = new ChainNode
            {
                i0 = i0, i1 = i1,
                minX = double.MaxValue, minY = double.MaxValue,
                maxX = double.MinValue, maxY = double.MinValue
            };
            // The loop runs to i1 + 1 so the box covers the end vertex of the last segment;
            // without it the box distance could exceed the true segment distance, and a subtree
            // holding the nearest segment could be pruned.
            for (int k = i0; k <= i1 + 1; k++)
            {
                node.minX = Math.Min(node.minX, pts[k].X);
                node.maxX = Math.Max(node.maxX, pts[k].X);
                node.minY = Math.Min(node.minY, pts[k].Y);
                node.maxY = Math.Max(node.maxY, pts[k].Y);
            }
            // Only nodes holding more than LeafSegs segments are split, so a leaf holds at most
            // LeafSegs segments. A range of 20 splits into 10 + 10, then each of those into 5 + 5.
            if (i1 - i0 + 1 > LeafSegs)
            {
                int mid = (i0 + i1) / 2;
                node.left = BuildChainTree(pts, i0, mid);
                node.right = BuildChainTree(pts, mid + 1, i1);
            }
            return node;
        }

        private static double BoxDist2(ChainNode n, double px, double py)
        {
            double dx = px < n.minX ? n.minX - px : (px > n.maxX ? px - n.maxX : 0);
            double dy = py < n.minY ? n.minY - py : (py > n.maxY ? py - n.maxY : 0);
            return dx * dx + dy * dy;
        }

        /// Overlap scan over a chain tree: the segment indices of every leaf whose
        /// box overlaps the query box.
        private static void CollectOverlap(ChainNode n, double x0, double y0, double x1, double y1,
                                           List<int> outIdx)
        {
            // Segment indices are added for whole leaves, so the result can include segments whose
            // own box misses the query. Callers still need to test each segment exactly.
            if (n.maxX < x0 || n.minX > x1 || n.maxY < y0 || n.minY > y1) return;
            if (n.left == null)
            {
                for (int k = n.i0; k <= n.i1; k++) outIdx.Add(k);
                return;
            }
            CollectOverlap(n.left, x0, y0, x1, y1, outIdx);
            CollectOverlap(n.right, x0, y0, x1, y1, outIdx);
        }

        // Builds a chain from pts with consecutive duplicate points dropped: cum holds the
        // arc at each segment start. Null when fewer than 2 distinct points or zero length.
        private static CutChain ChainFromPts(List<Point3d> pts)
        {
            var uniq = new List<Point3d>();
            foreach (var p in pts)
                if (uniq.Count == 0 || uniq[uniq.Count - 1].DistanceTo(p) > 1e-9)
                    uniq.Add(p);
            if (uniq.Count < 2) return null;
            // Here cum has one entry per segment, holding that segment's start arc, unlike
            // BuildCum, which has one per vertex. The total is kept separately.
            var cum = new double[uniq.Count - 1];
            double total = 0;
            for (int i = 0; i < uniq.Count - 1; i++)
            {
                cum[i] = total;
                double dx = uniq[i + 1].X - uniq[i].X, dy = uniq[i + 1].Y - uniq[i].Y;
                total += Math.Sqrt(dx * dx + dy * dy);
            }
            if (total < 1e-9) return null;
            return new CutChain
            {
                pts = uniq, cum = cum, total = total,
                root = BuildChainTree(uniq, 0, uniq.Count - 2),
                closed = SeatLogic.IsClosedPts(uniq)
            };
        }

        // Cheap fingerprint of a curve's geometry.
        //
        // Fingerprint properties:
        // - CHEAP O(spans): span count, degree, closedness, domain start and the
        //   bounding box, then the start point of every span and the end point —
        //   NOT DuplicateCurve() or ToNurbsCurve() deep conversions.
        // - DETERMINISTIC: evaluation-point geometry + topology; no pointer identity.
        private static double[] ChainFingerprint(Curve c)
        {
            int n = Math.Max(0, c.SpanCount);
            // Ten header values, then three coordinates per span start, then three for the end
            // point. Example: 4 spans give 10 + 12 + 3 = 25 doubles.
            var fp = new double[10 + n * 3 + 3];      // header + span-start pts + end pt
            var bb = c.GetBoundingBox(false);
            fp[0] = n;
            fp[1] = c.Degree;
            fp[2] = c.IsClosed ? 1.0 : 0.0;
            fp[3] = c.Domain.T0;
            fp[4] = bb.Min.X; fp[5] = bb.Min.Y; fp[6] = bb.Min.Z;
            fp[7] = bb.Max.X; fp[8] = bb.Max.Y; fp[9] = bb.Max.Z;
            int o = 10;
            for (int i = 0; i < n; i++)
            {
                var p = c.PointAt(c.SpanDomain(i).T0);
                fp[o++] = p.X; fp[o++] = p.Y; fp[o++] = p.Z;
            }
            var e = c.PointAtEnd;
            fp[o++] = e.X; fp[o++] = e.Y; fp[o] = e.Z;
            // The final Z goes to the last slot without a post-increment; the array size is 10 +
            // 3n + 3, so o ends exactly on the last index.
            return fp;
        }
    }
}
