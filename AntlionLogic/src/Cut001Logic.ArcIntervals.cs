/*
 * Clips tread footprint rings against a cut curve by arc-length position, and keeps sets of
 * intervals along a ring in order. ClipRing turns the crossings RingHits finds into arcs, tests
 * each arc's midpoint with SideOf, joins neighbouring arcs that are not removable into kept runs,
 * and rebuilds those runs as point lists through BuildArcPiece. UnionArcs and ComplementArcs use
 * the same position scale, where an interval on a closed ring may run past total, or end below its
 * start, to show that it wraps. ResolveAxes gathers axis anchors and directions from the result's
 * canonical axis, or else from one tier's aisle axes. RunCut001Core runs a CutRun and, when the
 * curve changed nothing, reruns it without the curve.
 */
using Rhino.Geometry;
using Antlion.Contract;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Antlion.Logic
{
    public partial class Cut001Logic
    {
        // ---------- Ring × cut curve ----------

        /// <summary>
        /// Clips one tread footprint ring against the cut curve. Every kept run of the ring
        /// goes to <c>keptAll</c>; the longest one is the kept piece.
        /// </summary>
        private static RingClip ClipRing(List<Point3d> ring, Antlion.Logic.Cut001Logic.CutChain c, bool keepSide, List<string> dbg, string tag)
        {
            // Any field of r that a branch does not set keeps RingClip's own default, so the early
            // returns below report only hit counts, miss tallies and segment markers, with no kept
            // piece assigned.
            var r = new RingClip();
            bool closed = Antlion.Logic.SeatLogic.IsClosedPts(ring);
            // cum holds the running arc position of each ring vertex and total the full length;
            // every position used below (hits, arcs, pieces) is on this scale.
            var cx = BuildCum(ring); var cum = cx.cum; double total = cx.total;
            var hits = RingHits(ring, c, cum);
            r.nHits = hits.Count;

            List<(double p0, double p1)> iv;
            bool[] remPiece;
            bool anyRemPiece;
            List<(double p0, double p1)> keptIv;
            int nSeg;
            (double p0, double p1)? chosenKeep;

            if (hits.Count == 0)
            {
                // No crossing at all: all on one side, unless out of domain.
                int step = Math.Max(1, (ring.Count - 1) / 16);
                // About 16 vertices are sampled: with 101 points, step is 100/16 = 6, so vertices
                // 0, 6, …, 96 are tested, and each counts as outside the curve's domain, on the
                // removed side, or kept.
                for (int i = 0; i < ring.Count; i += step) { var sd = SideOf(c, ring[i].X, ring[i].Y); if (!sd.ok) r.missOutside++; else if (sd.left != keepSide) r.missRemoved++; else r.missKeep++; }
                return r;
            }
            // segFrom and segTo span the lowest and highest curve segment index among the hits;
            // the returns below that set them to -1 mark the ring as left whole.
            r.segFrom = hits.Min(h => h.seg); r.segTo = hits.Max(h => h.seg);

            // A closed ring crossed only once (a tangent touch) is kept as it is:
            // a real split needs two or more crossings.
            if (closed && hits.Count < 2)
            {
                dbg.Add($"CLIP {tag}: closed ring 1-hit(tangent?) — keep original");
                r.segFrom = -1; return r;
            }

            // ---------- Partition the ring into ARCS, and say which are kept ----------
            // The arcs run between successive crossings (a closed ring wraps). An arc is
            // removable when its midpoint is in the cut's domain, on the removed side, and
            // farther than CornerTouchTol from the curve.
            iv = new List<(double, double)>();
            // Open ring: arcs from the start to the first hit, between hits, and from the last hit
            // to total, dropping any no longer than Tol. Hits are walked in list order, so the
            // arcs tile the ring only when that order ascends by arc; e.g. total 10 with hits at 3
            // and 7 gives (0,3),(3,7),(7,10).
            if (!closed)
            {
                double s = 0;
                foreach (var h in hits) { if (h.arc - s > Antlion.Logic.SeatLogic.Tol) iv.Add((s, h.arc)); s = h.arc; }
                if (total - s > Antlion.Logic.SeatLogic.Tol) iv.Add((s, total));
            }
            else
            {
                // Closed ring: one arc per hit, from it to the next, the last wrapping by adding
                // total; total 10 with hits at 2, 5, 8 gives (2,5),(5,8),(8,12). No arc is skipped
                // for being short here.
                for (int i = 0; i < hits.Count; i++)
                {
                    double a0 = hits[i].arc; double a1 = hits[(i + 1) % hits.Count].arc;
                    iv.Add((a0, i + 1 < hits.Count ? a1 : a1 + total));
                }
            }
            remPiece = new bool[iv.Count]; anyRemPiece = false;
            for (int i = 0; i < iv.Count; i++)
            {
                var mid = RingAt(ring, cum, (iv[i].p0 + iv[i].p1) * 0.5);
                var sd = SideOf(c, mid.X, mid.Y);
                remPiece[i] = sd.ok && sd.left != keepSide && sd.dist > CornerTouchTol;
                if (remPiece[i]) { anyRemPiece = true; r.nRmv++; }
            }
            r.nPieces = iv.Count;
            // With no removable arc the ring is left whole: the markers are cleared and missKeep
            // is set to 1 rather than counted.
            if (!anyRemPiece) { r.segFrom = -1; r.segTo = -1; r.missKeep = 1; return r; }

            // The kept runs are the stretches of consecutive arcs that are not removable.
            keptIv = new List<(double,double)>();
            nSeg = iv.Count;
            if (closed)
            {
                // First removable run, then walk the ring once, alternating.
                int ri = 0; while (ri < nSeg && !remPiece[ri]) ri++;
                // ri is the first removable arc, which exists since anyRemPiece is true. The walk
                // starts just after it and its last step lands on ri, so no kept run wraps past
                // the walk's end. Example: remPiece [F,T,F] over (2,5),(5,8),(8,12) gives ri=1,
                // the walk visits 2, 0, 1 and joins arcs 2 and 0 into (8, 8+4+3) = (8,15).
                int gi = 0;
                while (gi < nSeg)
                {
                    int sg = (ri + 1 + gi) % nSeg;
                    if (remPiece[sg]) { gi++; continue; }
                    // The run's length is summed from its arcs and added to the first arc's start,
                    // so a run crossing the seam ends past total instead of wrapping to a smaller
                    // number.
                    double ka = iv[sg].p0; double kb = iv[sg].p1 - iv[sg].p0; int gj = gi + 1;
                    while (gj < nSeg) { int sj = (ri + 1 + gj) % nSeg; if (remPiece[sj]) break; kb += iv[sj].p1 - iv[sj].p0; gj++; }
                    keptIv.Add((ka, ka + kb));
                    gi = gj;
                }
            }
            else
            {
                int gi = 0;
                // Each run of non-removable arcs keeps its first arc's start and its last arc's
                // end; with [keep, remove, keep, keep] the runs are arc 0 and arcs 2–3.
                while (gi < nSeg) { if (remPiece[gi]) { gi++; continue; } double ka = iv[gi].p0, kb = iv[gi].p1; int gj = gi + 1; while (gj < nSeg && !remPiece[gj]) { kb = iv[gj].p1; gj++; } keptIv.Add((ka, kb)); gi = gj; }
            }

            // Every kept run is reported; the longest one is the kept piece.
            chosenKeep = null;
            foreach (var (ka, kb) in keptIv)
            {
                r.keptAll.Add(BuildArcPiece(ring, cum, total, closed, ka, kb));
                // The strict comparison keeps the earliest run when two have the same length.
                if (!chosenKeep.HasValue || kb - ka > chosenKeep.Value.p1 - chosenKeep.Value.p0) chosenKeep = (ka, kb);
            }
            // keptIv is empty only when every arc is removable; kept is then an empty list.
            if (!chosenKeep.HasValue) { r.kept = new List<Point3d>(); return r; }
            // nPiecesDropped counts the kept runs other than the chosen one.
            r.nPiecesDropped = r.keptAll.Count - 1;
            r.kept = BuildArcPiece(ring, cum, total, closed, chosenKeep.Value.p0, chosenKeep.Value.p1);
            return r;
        }

        /// <summary>Union of the intervals into disjoint ones (closed rings wrap); <paramref name="full"/> is set
        /// when they cover the whole ring.</summary>
        private static List<(double p0,double p1)> UnionArcs(List<(double,double)> ivals, double total, bool closed, out bool full)
        {
            // Pieces no longer than Tol are dropped. On an open ring the rest are clamped to
            // [0,total]. On a closed ring a piece nearly as long as the ring makes the union full
            // at once, and any other keeps its length with its start reduced into [0,total), so
            // its end may pass total.
            double Tol = Antlion.Logic.SeatLogic.Tol; full = false; var norm = new List<(double p0,double p1)>();
            foreach (var (p0,p1) in ivals) { var l = p1 - p0; if (l <= Tol) continue;
                if (!closed) { var a = Math.Max(0.0, p0); var b = Math.Min(total,p1); if (b-a > Tol) norm.Add((a,b)); }
                else { if (l >= total - Tol) { full = true; return new List<(double,double)> { (0,total) }; } var s0 = (p0 % total + total) % total; norm.Add((s0, s0 + l)); } }
            if (norm.Count==0) return norm;
            { double rot=0; if (closed) { bool ok=false; foreach (var (r0,r1) in norm) { var e=(r1 % total + Antlion.Logic.SeatLogic.Tol*2)%total; if (!norm.Any(c=>(c.p0<=e && c.p1>e) || (c.p0<=e+total && c.p1>e+total))) { rot=e; ok=true; break; } }
                if (!ok) { full = true; return new List<(double,double)> { (0,total) }; } norm = norm.Select(c => (Mod(c.p0-rot,total), Mod(c.p1-rot,total))).ToList(); }
            norm.Sort((a,b)=>a.p0.CompareTo(b.p0));
            var merged=new List<(double p0,double p1)>();
            // Sorted by start, an interval that begins within Tol of the last merged end extends
            // it: (1,3),(2.5,4),(6,7) merge to (1,4),(6,7).
            foreach (var (p0,p1) in norm) if (merged.Count>0 && p0<=merged[merged.Count-1].p1+Tol) merged[merged.Count-1]=(merged[merged.Count-1].p0, Math.Max(merged[merged.Count-1].p1,p1)); else merged.Add((p0,p1));
            // Shifting back reduces both ends by total, so a merged arc that crosses the seam
            // comes out with its end below its start; ComplementArcs reads such an arc by adding
            // total to its length.
            if (closed && rot!=0) merged = merged.Select(c=>(Mod(c.p0+rot,total), Mod(c.p1+rot,total))).ToList();
            return merged; }
        }



        /// <summary>Complement of the merged union on [0,total] (closed chains wrap). An empty union gives the
        /// whole ring.</summary>
        private static List<(double,double)> ComplementArcs(List<(double p0,double p1)> merged, double total, bool closed)
        {
            if (merged.Count==0) return new List<(double,double)> { (0,total) };
            double Tol = Antlion.Logic.SeatLogic.Tol;
            // Sweeping the arcs by start, q holds the furthest end seen, and each gap wider than
            // Tol is output; total 10 with (1,4),(6,7) gives (0,1),(4,6),(7,10).
            if (!closed) { var outp = new List<(double,double)>(); double q=0; foreach (var (a,e) in merged.OrderBy(iv=>iv.p0)) { if (a-q>Tol) outp.Add((q,a)); q=Math.Max(q,e); } if (total-q>Tol) outp.Add((q,total)); return outp; }
            // closed: the gaps between successive arcs, the last one wrapping round to the first.
            var b = merged.Select(iv=>(p0: ((iv.p0 % total)+total)%total, len: iv.p1 >= iv.p0 ? iv.p1 - iv.p0 : iv.p1 - iv.p0 + total)).OrderBy(x=>x.p0).ToList();
            var outp2 = new List<(double,double)>();
            // Each gap runs from an arc's end to the next arc's start, the last to the first start
            // plus total, so a gap may lie past total: total 10 with arcs (8,2) and (4,5) gives
            // (5,8) and (12,14), the latter being positions 2 to 4.
            for (int i=0;i<b.Count;i++) { double ga=b[i].p0 + b[i].len; double gb=(i+1<b.Count)?b[i+1].p0:b[0].p0+total; if (gb-ga>Tol) outp2.Add((ga,gb)); }
            return outp2;
        }

        /// <summary>The piece as its own ring: the ring point at <paramref name="b0"/>, the ring points strictly inside, then the ring point at <paramref name="b1"/>.</summary>
        internal static List<Point3d> BuildArcPiece(List<Point3d> ring, double[] cum, double total, bool closed, double b0, double b1)
        {
            int n = ring.Count - 1;
            var wp = new List<(double p, Point3d pt)>();
            int last = closed ? n - 1 : n;
            for (int i = closed ? 0 : 1; i <= last; i++)
            {
                double pos = cum[i];
                // Only vertices more than Tol inside the piece are kept, so a vertex lying on an
                // end is not repeated beside the interpolated end point.
                if (pos > b0 + Antlion.Logic.SeatLogic.Tol && pos < b1 - Antlion.Logic.SeatLogic.Tol) wp.Add((pos, ring[i]));
                // For a closed piece that passes total, each vertex is also tried one lap later:
                // with total 10 and piece (8,15), a vertex at 1 is placed at 11.
                if (closed && b1 > total) { double q = pos + total; if (q > b0 + Antlion.Logic.SeatLogic.Tol && q < b1 - Antlion.Logic.SeatLogic.Tol) wp.Add((q, ring[i])); }
            }
            // Sorting by position puts the vertices tried one lap later after those below total,
            // keeping the ring's order across the seam.
            wp.Sort((a,b)=>a.p.CompareTo(b.p));
            var o = new List<Point3d> { RingAt(ring, cum, b0) };
            foreach (var (_,pt) in wp) o.Add(pt);
            o.Add(RingAt(ring, cum, b1));
            return o;
        }

        internal static string MixedAxisWarning(Antlion.Contract.SeatResult sr)
        {
            object o;
            // Returns null unless the metadata holds a non-empty List<int> under
            // "merge_axis_mixed"; those numbers are listed, with "was"/"that stand" for one and
            // "were"/"those stands" for several.
            if (sr.metadata == null || !sr.metadata.TryGetValue("merge_axis_mixed", out o) || !(o is List<int> names) || names.Count == 0) return null;
            return $"the axis spans are read on the first input's axis numbers of the merged result from {"Assemble Bowl"} - " +
                   $"input {string.Join(", ", names)} " +
                   $"{(names.Count == 1 ? "was" : "were")} laid out on a different axis system, so spans over " +
                   $"{(names.Count == 1 ? "that stand" : "those stands")} may land on the wrong axes. Cut each branch before " +
                   $"{"Assemble Bowl"}, or use one axis system for every branch.";
        }

        internal static (bool canonical, List<(double,double)> anchors, List<(double,double)?> dirs, List<Point3d> markers,
                         List<string> info, string src) ResolveAxes(
            Antlion.Contract.SeatResult sr, Dictionary<int, (List<Point3d> fp,double[] cum,double tot,bool cls)> frontOf, List<string> dbg)
        {
            var sc = new List<(double,double)>(); var sdir = new List<(double,double)?>(); var axisPts = new List<Point3d>(); var axisDbg = new List<string>();
            // The canonical axis is used only when it has at least two points; otherwise the aisle
            // axes of one tier stand in.
            bool canonical = sr.axis != null && sr.axis.points.Count >= 2;
            string availLabel;
            if (canonical)
            {
                var ax = sr.axis;
                for (int i = 0; i < ax.points.Count; i++)
                {
                    sc.Add((ax.points[i].X, ax.points[i].Y));
                    (double,double)? d = null;
                    if (i < ax.planes.Count)
                    {
                        // The direction is the horizontal part of the plane's X axis scaled to
                        // unit length, e.g. (3,4) gives (0.6,0.8); a missing plane or a
                        // near-vertical X axis leaves it null.
                        double dx = ax.planes[i].XAxis.X, dy = ax.planes[i].XAxis.Y; var l = Math.Sqrt(dx*dx+dy*dy);
                        if (l > 1e-9) d = (dx/l, dy/l);
                    }
                    sdir.Add(d);
                    // A missing type shows as "?" and a missing corner flag counts as not a
                    // corner.
                    string at = i < ax.axis_type.Count ? ax.axis_type[i] : "?";
                    bool cr = i < ax.is_corner.Count && ax.is_corner[i];
                    axisDbg.Add($"{i}: {at}{(cr?" corner":"")}");
                }
                for (int i = 0; i < sc.Count; i++) axisPts.Add(sr.axis.points[i]);
                availLabel = $"AXIS(canonical n={axisPts.Count})";
                dbg.Add($"AXES canonical method={ax.method} n={axisPts.Count} closed={ax.is_closed} dirs={sdir.Count(d=>d!=null)}");
            }
            else
            {
                // Only the tier of the first aisle axis is used (tier 0 when there are none);
                // aisle axes on other tiers are ignored.
                int axisTierUsed = sr.aisle_axes.Count > 0 ? sr.aisle_axes[0].tier_index : 0;
                var all = sr.aisle_axes.Where(a => a.tier_index == axisTierUsed).ToList();
                // Axes are ordered by arc position along that tier's front footprint when frontOf
                // has it, otherwise by segment index.
                if (frontOf.TryGetValue(axisTierUsed, out var fA)) all = all.OrderBy(a => ArcPos(fA.fp, fA.cum, a.ax, a.ay).Arc).ToList(); else all = all.OrderBy(a => a.seg_index).ToList();
                for (int i = 0; i < all.Count; i++)
                {
                    // Z is read off the footprint at the axis's arc position, or is 0 without one;
                    // fallback axes get no direction.
                    var a = all[i]; double z = frontOf.TryGetValue(axisTierUsed, out var fz) ? RingAt(fz.fp, fz.cum, ArcPos(fz.fp, fz.cum, a.ax, a.ay).Arc).Z : 0;
                    axisPts.Add(new Point3d(a.ax, a.ay, z)); sc.Add((a.ax, a.ay)); sdir.Add(null);
                    axisDbg.Add($"{i}: tier={a.tier_index} seg={a.seg_index} {(a.continuous?"vom":"split")} (fallback)");
                }
                availLabel = $"fallback(aisle axes tier {axisTierUsed}, n={axisPts.Count})";
                dbg.Add($"AXES fallback tier={axisTierUsed} n={axisPts.Count} — SEAT axis(AD) 미배선");
            }
            return (canonical, sc, sdir, axisPts, axisDbg, availLabel);
        }

        // ---------- Core ----------
        /// <summary>
        /// Runs the cut once; when the cut curve turned out to clip nothing, runs it again
        /// without the curve and says why.
        /// </summary>
        private static (Antlion.Contract.SeatResult sr, List<Curve> dbgCrv, List<Point3d> dbgPts, List<string> dbg, List<string> dbgW, List<Curve> mirCrv, List<string> dbgR,
                        string mode, List<string> warns, List<Curve> axisCrv, List<Curve> ptCrv, List<Curve> drawCrv, string aired)
            RunCut001Core(Antlion.Contract.SeatResult sr, Curve cutCurve, List<int> axisFromL, List<int> axisToL, bool keepSide, bool endAisle, bool keepSpan,
                           List<bool> tierEnabled, string cutCombine, List<double> fromOffL, List<double> toOffL, string? endMode, int ownFpFrom = -1)
        {
            var runOnce = new CutRun(sr, cutCurve, axisFromL, axisToL, keepSide, endAisle, keepSpan, tierEnabled, cutCombine, fromOffL, toOffL, endMode, ownFpFrom);
            var r = runOnce.Run();
            // When the curve was inert, the first run's output is discarded; only its MissCrossed
            // and AxisSpanUsed pick the message.
            if (runOnce.CurveInert)
            {
                // A curve that clipped nothing changes no geometry: rerun without it and say why.
                string why = runOnce.MissCrossed > 0
                    ? "Cut Curve crosses the stand, but nothing falls on its removed side - what you meant to remove lies beyond the curve's ends. One open curve that crosses the stand twice (both ends in the field) cannot keep only the part inside it - use two curves that each cross the stand once, and the same Cut joins them through the field."
                    : runOnce.AxisSpanUsed ? "Cut Curve only crosses the stand where the axis span has already removed it, so it had nothing left to cut."
                                           : "Cut Curve does not cross any tread ring - it may be off the bowl or too short.";
                // The rerun passes every argument unchanged except the curve, which is null.
                var r2 = new CutRun(sr, null, axisFromL, axisToL, keepSide, endAisle, keepSpan, tierEnabled, cutCombine, fromOffL, toOffL, endMode, ownFpFrom).Run();
                // The reason is put first in dbgR, and warns gets a tally line whose hit and
                // dropped counts are written as a fixed 0.
                r2.dbgR.Insert(0, $"{why} The curve was ignored; nothing was removed by it.");
                r2.warns.Add($"CURVE inert after ring clip (hit 0 · dropped 0 · crossed {runOnce.MissCrossed} · axis {(runOnce.AxisSpanUsed?1:0)}) → rerun without the curve");
                return r2;
            }
            return r;
        }
    }
}
