using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic;

public partial class Seat002Logic
{
    private sealed partial class Seat2Run
    {
        /// <summary>
        /// Reads one tier's custom branches (branch index = tier index) and its tread rings. A tier
        /// with no custom input, or whose front ring and ring 1 cannot be read alike, is skipped.
        /// </summary>
        private bool TierHead(Stand2DTier s2)
        {
            tkT0 = Stopwatch.GetTimestamp();
            ti = s2.tier_index;
            List<Curve> Branch(List<List<Curve>> tree) => ti >= 0 && ti < tree.Count && tree[ti] != null ? tree[ti].Where(c => c != null).ToList() : new List<Curve>();
            tVoms = Branch(vomTree); tAisleRaw = Branch(aisleTree); tSeats = Branch(seatTree); tWcs = Branch(wcTree);
            if (tVoms.Count + tAisleRaw.Count + tSeats.Count + tWcs.Count == 0) { nNoInput++; return false; }
            // Closed step curves are cells drawn tread by tread; open ones are aisle lines.
            tZeros = tAisleRaw.Where(c => c.IsClosed).ToList();
            tAisles = tAisleRaw.Where(c => !c.IsClosed).ToList();
            judgeMode = tSeats.Count > 0;
            if (judgeMode) seatTiers.Add(ti);
            if (UserComplete) completeTiers.Add(ti);
            aisleS = AisleSideOf(ti);
            var rc = s2.seat_curves ?? new List<Curve>();
            front = rc.Count >= 2 ? SeatLogic.PolylinePts(rc[0]) : null;
            ring1 = rc.Count >= 2 ? SeatLogic.PolylinePts(rc[1]) : null;
            if (front == null || ring1 == null || ring1.Count != front.Count)
            {
                warnings.Add($"tier {ti + 1}: the front ring or tread ring 1 could not be read, or their vertex counts differ — skip.");
                return false;
            }
            nRef = front.Count; nSeg = nRef - 1;
            isClosed = SeatLogic.IsClosedPts(front);
            (fcx, fcy) = SeatLogic.Centroid(front);
            nTreadsAll = rc.Count - 1;
            ringsAll = rc.Skip(1).Select(SeatLogic.PolylinePts).ToList();
            jDec = nTreadsAll - 1; ringDec = ringsAll[jDec];
            if (ringDec == null || ringDec.Count != nRef) { ringDec = ring1; jDec = 0; }
            geoFront = new RingGeo(front); geo1 = new RingGeo(ring1);
            geoAll = RingSetOf(s2).Value.geo;
            nRingBad = geoAll.Count(g => g == null || g.pts.Count != nRef);
            return true;
        }

        /// <summary>
        /// Custom vomitories of the tier. Each outline gives its rects (a U outline arm, bar and
        /// arm, a band one rect per bend); each rect gets its ring-1 segment, the treads it covers
        /// and the rings it reaches, and LabelVomEdges labels the edges run by run (touching
        /// rects). Plain rects and a U outline's arms (the rects with a deep edge) are vomitories;
        /// its bar and a band's rects are corridor rects, the band's end rects keeping their deep
        /// edges as its doors.
        /// </summary>
        private void ExtractVoms()
        {
            vomRects = new List<Curve>(); segIndices = new List<int>(); stRowsT = new List<int>(); endRowsT = new List<int>();
            vomQuadsT = new List<List<(double, double)>>(); vomKindT = new List<int[]>(); stackRowsT = new List<(int, int, int)>();
            barRectsT = new List<Curve>(); barGroupT = new List<int>(); barQuadsT = new List<List<(double, double)>>(); barKindT = new List<int[]>();
            barStRowT = new List<int>(); barEndRowT = new List<int>(); aisleQuadsT = new List<List<(double x, double y)>>();
            entryCoreT = new List<List<(double, double)>>(); entryBandsT = new List<((double, double), (double, double), double, double, double, double, double, int)>();
            bandSideT = new List<(List<(double, double)>, int, int)>(); vomRectGroup = new List<int>();
            var parsed = new List<(Curve rect, List<(double X, double Y)> q, int seg, double dist, List<int> ent, bool[] body)>();
            var rows = new List<(int st, int end, int shape)>();
            var bandOf = new List<int>();
            int nBandT = 0;
            foreach (var (parts, kind) in ti < vomExp.Length ? vomExp[ti] : new List<(List<(Curve, bool[])>, int)>())
            {
                if (parts == null) continue;
                if (kind == 1) nUTotal++;
                if (kind == 2) nStripTotal++;
                // Bands are numbered across the tiers in branch order (bandBase).
                int band = kind == 2 ? bandBase[ti] + nBandT++ : -1;
                foreach (var (c, body) in parts)
                {
                    var q = RectQuad(c, CollinearDeg);
                    var fq = q == null ? null : geo1.Closest(q.Value.cx, q.Value.cy);
                    if (fq == null) continue;
                    // Anchors (front = 0, ring a = a) whose nearest point lies inside the rect;
                    // anchors a..b bound treads a..b-1.
                    var crossed = Enumerable.Range(0, nTreadsAll + 1).Where(a =>
                    {
                        var g = AnchorGeo(a);
                        var h = g == null || g.pts.Count != nRef ? null : g.Closest(q.Value.cx, q.Value.cy);
                        return h != null && PointInConvexQuad(q.Value.quad, h.Value.x, h.Value.y);
                    }).ToList();
                    int st = crossed.Count > 0 ? Math.Min(crossed.Min(), nTreadsAll - 1) : Math.Max(0, CenterBand(q.Value.cx, q.Value.cy, geoFront, geoAll, nRef, out _) - 1);
                    int end = crossed.Count > 1 ? Math.Max(st, Math.Min(crossed.Max() - 1, nTreadsAll - 1)) : st;
                    // The rings the rect reaches (anchor a is ring a-1 of geoAll); a rect inside one
                    // tread reaches the ring of its start tread.
                    var ent = crossed.Where(a => a > 0).Select(a => a - 1).ToList();
                    parsed.Add((c, q.Value.quad, fq.Value.k, fq.Value.d, ent.Count > 0 ? ent : new List<int> { st }, body));
                    rows.Add((st, end, kind)); bandOf.Add(band);
                }
            }
            var gid = GroupTouching(parsed.Select(p => p.q).ToList());
            var bandSides = new List<(int root, int mode)>();
            var (kinds, rings, capOf, deepOf, _, _) = LabelVomEdges(parsed, gid, bandOf, bandSides);
            for (int k = 0; k < parsed.Count; k++)
            {
                var (c, q, seg, _, _, _) = parsed[k];
                if (rows[k].shape == 0 || rows[k].shape == 1 && Array.IndexOf(kinds[k], VomEdge.Opening) >= 0)
                {
                    vomRects.Add(c); segIndices.Add(seg); vomQuadsT.Add(q); vomKindT.Add(kinds[k]); vomRectGroup.Add(gid[k]);
                    stRowsT.Add(rows[k].st); endRowsT.Add(rows[k].end);
                }
                else
                {
                    barRectsT.Add(c); barGroupT.Add(gid[k]); barQuadsT.Add(q); barKindT.Add(kinds[k]);
                    barStRowT.Add(rows[k].st); barEndRowT.Add(rows[k].end); stackRowsT.Add((seg, rows[k].st, rows[k].end));
                }
                // The entry-level tread in front of the run's cap ring; a plain rect without an
                // edge there is counted by AddEntryBand.
                if (rows[k].shape == 0 || Array.IndexOf(rings[k], capOf[gid[k]]) >= 0) AddEntryBand(q, rings[k], capOf[gid[k]]);
            }
            nGroupTotal += gid.GroupBy(g => g).Count(g => g.Count() > 1);
            nBarTotal += barRectsT.Count;
            // Each band's two ends along its deep ring, with the rect at each end.
            foreach (var (root, mode) in bandSides)
            {
                var mem = Enumerable.Range(0, parsed.Count).Where(k => bandOf[k] == root).ToList();
                var (lo, hi) = BandEnds(mem.Select(k => (k, parsed[k].q.Average(p => p.X), parsed[k].q.Average(p => p.Y))).ToList(), deepOf[gid[mem[0]]]);
                var endK = lo >= 0 && lo != hi ? new[] { lo, hi } : new int[0];
                bandEnds.Add(new BandEndInfo { tier_index = ti, band = root, mode = mode, sided = endK.Length == 2,
                    ends = endK.SelectMany(k => new[] { parsed[k].q.Average(p => p.X), parsed[k].q.Average(p => p.Y) }).ToArray(),
                    endQuads = endK.Select(k => parsed[k].q.ToArray()).ToArray() });
            }
            vomIdx = segIndices.Distinct().ToList();
            startTread = stRowsT.Count > 0 ? stRowsT.Min() : (int?)null;
            endTread = endRowsT.Count > 0 ? endRowsT.Max() : (int?)null;
            vomW = SeatLogic.VomWidth(vomRects);
            vomPts = SeatLogic.BuildVomPts(segIndices, vomRects, front, fcx, fcy, seatDebug, ti, warnings, wpMissCnt);
            vomDirs = SeatLogic.BuildVomDirs(segIndices, vomRects, front);
            decVom = IsVomJ(jDec);
            hasNonVom = Enumerable.Range(0, nTreadsAll).Any(j => !IsVomJ(j));
            vomRowsBySeg = BuildVomRowsBySeg();
            tkE2 = Stopwatch.GetTimestamp();
            tkVomSum += tkE2 - tkT0;
        }

        // Ring (index into geoAll) that edge e of q runs along, with the distance from the edge's
        // middle to it; -1 when the edge runs along no ring.
        (int j, double th) EdgeRingOf(List<(double X, double Y)> q, int e)
        {
            var a = q[e]; var b = q[(e + 1) % q.Count];
            if (!RunsAlongRings(geoAll, nRef, new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0))) return (-1, 0);
            var (ri, _, d) = NearestRingOf(geoAll, nRef, (a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            return (ri, d);
        }
    }
}
