/*
 * Works out the clipped stretch of a ring's segments, from index iA to iB, along which one row of
 * seats is laid, and places seat rectangles on it. RegionSegs turns the cyclic index range into
 * sub-segments whose arc positions run without gaps from zero, after cutting both ends at aisle
 * waypoints, vomitory points or segment midpoints. PlaceRegionDirect spreads seats at fixed pitch
 * along that arc and pushes the leftover length toward the lower-priority end. InheritRegion
 * instead projects another row's anchors onto this ring, then fills the head, the gaps between
 * them and the tail. Counters passed as one-element arrays are incremented in place, so callers
 * can total them across calls.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class SeatLogic
    {
        internal static (List<(double, double, double, double, int, double, double)>, double) RegionSegs(
            List<Point3d> ringPts, int iA, int iB, int nSeg, double vomW,
            Dictionary<int, (double, double, double, double)> vomPts, double aisleWidth, int aisleSide,
            bool isVomTread, bool clipStart = true, bool clipEnd = true,
            (double, double, double, double)? aisleWpStart = null,
            (double, double, double, double)? aisleWpEnd = null,
            bool endAisleStart = false, bool endAisleEnd = false,
            bool literalStart = false, bool literalEnd = false,
            bool? vomTreadEnd = null)
        {
            // When vomTreadEnd is null the end cut uses the same tread rule as the start, so
            // callers can set the two ends differently.
            bool endTread = (vomTreadEnd ?? isVomTread);
            double vomHalf = vomW * 0.5;
            // Extra clearance past a vomitory: the start side gets the aisle width for AisleBoth
            // or AisleLeft, and the end side gets it (yMainT) for AisleBoth or AisleRight.
            double yMainC = aisleSide == AisleBoth || aisleSide == AisleLeft ? aisleWidth : 0;
            double yMainT = (aisleSide == AisleBoth || aisleSide == AisleRight) ? aisleWidth : 0;
            // When WrapsWhole is true, CyclicJs walks the whole ring and iA appears both first and
            // last in js.
            List<int> js = CyclicJs(iA, iB, nSeg, WrapsWhole(ringPts, iA, iB, clipStart, clipEnd, aisleWpStart, aisleWpEnd, vomPts));

            // Each entry holds start x, start y, direction x, direction y, length, segment index
            // and the cumulative length before it. Segments with no geometry are skipped and add
            // nothing to vperim.
            var geoms = new List<(double, double, double, double, double, int, double)>();
            double vperim = 0;
            foreach (int j in js)
            {
                var g = SegGeom(ringPts, j);
                if (g is null) continue;
                geoms.Add((g.Value.Item1, g.Value.Item2, g.Value.Item3, g.Value.Item4, g.Value.Item5, j, vperim));
                vperim += g.Value.Item5;
            }
            if (geoms.Count == 0) return (new List<(double, double, double, double, int, double, double)>(), 0.0);

            double startC = 0.0, endC = vperim;
            if (clipStart)
            {
                // Only the first entry with index iA sets the start cut, so in a wrapped list the
                // repeated iA at the end is left for the end cut.
                foreach (var (segAx, segAy, segDx, segDy, segLen, jj, vs0) in geoms)
                {
                    if (jj == iA)
                    {
                        double startLoc;
                        if (aisleWpStart is not null)
                        {
                            var (lo, hi) = VomArcBounds(aisleWpStart.Value, segAx, segAy, segDx, segDy);
                            // Literal mode cuts at the far bound of the waypoint's span; otherwise
                            // it cuts half an aisle past the span's centre.
                            startLoc = literalStart ? hi : (lo + hi) / 2 + aisleWidth / 2;
                        }
                        else if (vomPts.TryGetValue(iA, out var w))
                        {
                            var (lo, hi) = VomArcBounds(w, segAx, segAy, segDx, segDy);
                            startLoc = isVomTread ? hi + yMainC : (lo + hi) / 2 + aisleWidth / 2;
                        }
                        else
                        {
                            // With no waypoint or vomitory point the cut is measured from the
                            // segment midpoint. For example, segLen 4000, vomW 1200 and aisleWidth
                            // 1000 on AisleBoth as a tread give 2000 + 600 + 1000 = 3600.
                            startLoc = isVomTread ? segLen / 2 + vomHalf + yMainC : segLen / 2 + aisleWidth / 2;
                        }
                        startC = vs0 + startLoc;
                        break;
                    }
                }
            }
            if (clipEnd)
            {
                // Scanning backwards picks the last entry with index iB, which in a wrapped list
                // is the repeated copy.
                for (int k = geoms.Count - 1; k >= 0; --k)
                {
                    if (geoms[k].Item6 == iB)
                    {
                        var (segAx, segAy, segDx, segDy, segLen, _, vs0) = geoms[k];
                        double endLoc;
                        if (aisleWpEnd is not null)
                        {
                            var (lo, hi) = VomArcBounds(aisleWpEnd.Value, segAx, segAy, segDx, segDy);
                            // Mirrors the start rule: the near bound, or half an aisle before the
                            // span's centre.
                            endLoc = literalEnd ? lo : (lo + hi) / 2 - aisleWidth / 2;
                        }
                        else if (vomPts.TryGetValue(iB, out var w))
                        {
                            var (lo, hi) = VomArcBounds(w, segAx, segAy, segDx, segDy);
                            endLoc = endTread ? lo - yMainT : (lo + hi) / 2 - aisleWidth / 2;
                        }
                        else
                        {
                            endLoc = endTread ? segLen / 2 - vomHalf - yMainT : segLen / 2 - aisleWidth / 2;
                        }
                        endC = vs0 + endLoc;
                        break;
                    }
                }
            }
            // End aisles reserve at least one aisle width at the outer ends of the whole run,
            // whatever the clip cuts gave.
            if (endAisleStart) startC = Math.Max(startC, aisleWidth);
            if (endAisleEnd) endC = Math.Min(endC, vperim - aisleWidth);
            // Clamps the cuts to the run. If startC ends up past endC, every piece below has a
            // negative length and the result is empty with total 0.
            if (startC < 0) startC = 0;
            if (endC > vperim) endC = vperim;

            var segs = new List<(double, double, double, double, int, double, double)>();
            double arcPos = 0;
            foreach (var (segAx, segAy, segDx, segDy, segLen, jj, vs0) in geoms)
            {
                // Intersects this segment's span [vs0, vs0+segLen] with the kept window [startC,
                // endC].
                double lo = Math.Max(vs0, startC);
                double hiE = Math.Min(vs0 + segLen, endC);
                double subLen = hiE - lo;
                if (subLen < Degen) continue;
                double off = lo - vs0;
                double sax = segAx + segDx * off;
                double say = segAy + segDy * off;
                // Output layout is arc start, piece length, direction, segment index and piece
                // start point. arcPos grows only by kept pieces, so the returned arc runs from 0
                // to the total with no gaps.
                segs.Add((arcPos, subLen, segDx, segDy, jj, sax, say));
                arcPos += subLen;
            }
            return (segs, arcPos);
        }

        /// <summary>
        /// Maps an arc position to a point on the clipped pieces. It returns the segment index, the
        /// direction, a normal pointing away from the centroid, and the offset within the piece
        /// with the piece's length. It returns null when p lies outside every piece.
        /// </summary>
        private static (double, double, int, double, double, double, double, (double, double))? AnchorAt(
            List<(double, double, double, double, int, double, double)> segs,
            double p, double ccx, double ccy)
        {
            foreach (var (arc0, subLen, dx, dy, ji, sx, sy) in segs)
            {
                // Both ends are inclusive, so a position exactly on a boundary between two pieces
                // goes to the earlier one.
                if (arc0 <= p && p <= arc0 + subLen)
                {
                    double off = p - arc0;
                    double ax = sx + dx * off, ay = sy + dy * off;
                    double nx = -dy, ny = dx;
                    // The normal (-dy, dx) is flipped when it points toward the centroid, so the
                    // returned normal always faces away from it.
                    if (nx * (ax - ccx) + ny * (ay - ccy) < 0) { nx = -nx; ny = -ny; }
                    return (ax, ay, ji, dx, dy, nx, ny, (off, subLen));
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the sign of a seat's facing normal. With a matching reference segment, the normal
        /// points toward that segment's midpoint when ahead is true, and away from it when ahead is
        /// false.
        /// </summary>
        private static (double, double) FieldSide(double nx, double ny, double px, double py,
            List<Point3d>? refRing, int segI, bool ahead, double ccx, double ccy)
        {
            if (refRing is not null && segI >= 0 && segI + 1 < refRing.Count)
            {
                double rmx = (refRing[segI].X + refRing[segI + 1].X) * 0.5;
                double rmy = (refRing[segI].Y + refRing[segI + 1].Y) * 0.5;
                double c = nx * (rmx - px) + ny * (rmy - py);
                // When the midpoint lies within Tol of the line through p, the sign is undecided
                // and the centroid rule below is used.
                if (Math.Abs(c) > Tol)
                    return ((c > 0) != ahead) ? (-nx, -ny) : (nx, ny);
            }
            // The fallback points toward the centroid, the opposite of the orientation AnchorAt
            // gives.
            return (nx * (ccx - px) + ny * (ccy - py)) < 0 ? (-nx, -ny) : (nx, ny);
        }

        /// <summary>
        /// Passes a reference ring through only when its vertex count equals nRef; otherwise
        /// returns null, which makes FieldSide fall back to the centroid.
        /// </summary>
        private static List<Point3d>? SameVerts(List<Point3d>? r, int nRef) =>
            (r is not null && r.Count == nRef) ? r : null;

        /// <summary>
        /// Lists segment indices from iA, stepping by one modulo nSeg up to and including iB, with
        /// at most nSeg+1 entries. For example, iA=5, iB=1 and nSeg=6 give 5, 0, 1.
        /// </summary>
        private static List<int> CyclicJs(int iA, int iB, int nSeg, bool wrap = false)
        {
            var js = new List<int>();
            int j = iA;
            for (int k = 0; k < nSeg + 1; ++k)
            {
                js.Add(j);
                // With wrap set and iA equal to iB, the stop at the first step is skipped, so the
                // list covers the full ring and ends on iA again.
                if (j == iB && !(wrap && k == 0)) break;
                j = (j + 1) % nSeg;
            }
            return js;
        }

        /// <summary>
        /// Tells whether a region whose start and end lie on the same segment must go around the
        /// whole ring. This is true when both ends are clipped and the start's mid-arc position
        /// lies more than Tol beyond the end's, as computed by VomMidArc.
        /// </summary>
        internal static bool WrapsWhole(List<Point3d> ringPts, int iA, int iB,
            bool clipStart, bool clipEnd,
            (double, double, double, double)? wpStart, (double, double, double, double)? wpEnd,
            Dictionary<int, (double, double, double, double)> vomPts)
        {
            if (iA != iB || !(clipStart && clipEnd)) return false;
            var g = SegGeom(ringPts, iA);
            if (g is null) return false;
            var vs0 = new VomitoryState { vomPts = vomPts, iA = iA, g = g };
            double? vs = VomMidArc(wpStart, ref vs0);
            double? ve = VomMidArc(wpEnd, ref vs0);
            // If either mid-arc position is missing, the answer is false.
            return vs.HasValue && ve.HasValue && vs.Value > ve.Value + Tol;
        }

        private static (double, double)? SegUnit(List<Point3d> pts, int k)
        {
            var g = SegGeom(pts, k);
            return g is null ? null : (g.Value.Item3, g.Value.Item4);
        }

        /// <summary>
        /// Returns the angle in degrees between two unit directions, or 0 if either is missing.
        /// </summary>
        private static double TurnDeg((double, double)? u0, (double, double)? u1)
        {
            if (u0 is null || u1 is null) return 0;
            double d = u0.Value.Item1 * u1.Value.Item1 + u0.Value.Item2 * u1.Value.Item2;
            // Clamping the dot product to [-1, 1] keeps rounding from sending Acos out of its
            // domain. For example, (1,0) and (0,1) give 90.
            d = d < -1 ? -1 : (d > 1 ? 1 : d);
            return Math.Acos(d) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Pairs seg_indices with seg_axis_types by position, up to the shorter list. A repeated
        /// index keeps the last type, and a null tier gives an empty map.
        /// </summary>
        private static Dictionary<int, string> TypeMap(VomitoryTier? vtier)
        {
            var segs = vtier?.seg_indices ?? new List<int>();
            var types = vtier?.seg_axis_types ?? new List<string>();
            var m = new Dictionary<int, string>();
            for (int i = 0, n = Math.Min(segs.Count, types.Count); i < n; ++i) m[segs[i]] = types[i];
            return m;
        }

        /// <summary>
        /// A region counts as curved if any of its segments is typed RADIAL, or if any two
        /// consecutive segments turn by at least ArcStraddleDeg.
        /// </summary>
        private static bool RegionCurved(List<Point3d> ring, int iA, int iB, int nSeg,
            Dictionary<int, string> tmap, bool wrap = false)
        {
            var js = CyclicJs(iA, iB, nSeg, wrap);
            foreach (int j in js)
                if (tmap.TryGetValue(j, out var t) && t == "RADIAL") return true;
            for (int k = 0; k < js.Count - 1; ++k)
                if (TurnDeg(SegUnit(ring, js[k]), SegUnit(ring, js[k + 1])) >= ArcStraddleDeg) return true;
            return false;
        }

        private static void JudgeRegion(int n, int seatMaxBoth, int seatMin, int[] cnt)
        {
            if (n > seatMaxBoth) ++cnt[0];   // packing cap breach
            if (n < seatMin) ++cnt[1];       // strict failure breach
        }

        // Direct per-seat fit; returns (rects, anchors, nSeats); nSeats<1 → skip.
        private static (List<(double, double, double, double, double, double, double)>,
                        List<(double, double, int, double, double)>, int)
            PlaceRegionDirect(List<Point3d> ring, bool isClosed, int iA, int iB, int nSeg,
            double vomW, Dictionary<int, (double, double, double, double)> vomPts,
            double seatW, double seatDepth, double aisleWidth, int aisleSide, bool isVomTread,
            bool clipStart = true, bool clipEnd = true,
            (double, double, double, double)? aisleWpStart = null,
            (double, double, double, double)? aisleWpEnd = null,
            int[]? satCnt = null, int[]? dropCnt = null,
            bool endAisleStart = false, bool endAisleEnd = false,
            bool polyStart = false, bool polyEnd = false,
            bool literalStart = false, bool literalEnd = false,
            List<Point3d>? sideRef = null, bool sideAhead = true,
            bool? vomTreadEnd = null)
        {
            // The centroid is the reference for orienting normals. Every seat takes the z of the
            // first ring vertex.
            var (ccx, ccy) = Centroid(ring);
            double z = ring[0].Z;
            double halfW = seatW * 0.5;
            var rects = new List<(double, double, double, double, double, double, double)>();
            var anchors = new List<(double, double, int, double, double)>();
            List<(double, double)>? prevRect = null;

            var (segsUp, total) = RegionSegs(ring, iA, iB, nSeg, vomW, vomPts,
                aisleWidth, aisleSide, isVomTread, clipStart, clipEnd,
                aisleWpStart, aisleWpEnd, endAisleStart, endAisleEnd, literalStart, literalEnd, vomTreadEnd);
            // When nSeats is below 1, the empty lists are returned together with that count so the
            // caller can skip the region.
            int nSeats = SeatsIn(total, seatW);
            if (nSeats < 1) return (rects, anchors, nSeats);

            // End priority is 2 for an end aisle or a non-poly waypoint, 1 for a plain clipped
            // end, and 0 for an unclipped end or a poly waypoint.
            int prMain = endAisleStart ? 2 : (!clipStart ? 0 : (aisleWpStart is not null ? (polyStart ? 0 : 2) : 1));
            int prEnd = endAisleEnd ? 2 : (!clipEnd ? 0 : (aisleWpEnd is not null ? (polyEnd ? 0 : 2) : 1));
            double slack = total - nSeats * seatW;
            // Seats pack against the higher-priority end. Equal nonzero priorities centre the row,
            // and both zero packs at the start. For example, total 5300, seatW 500 and ten seats
            // leave a slack of 300, so equal priorities of 1 give startOff 150.
            double startOff = prMain > prEnd ? 0 : (prEnd > prMain ? slack : (prMain == 0 ? 0 : slack * 0.5));
            // Seat j is centred a whole number of pitches after the start offset.
            double PosAt(int j) => startOff + (j + 0.5) * seatW;
            if (TrOn) Tr($"DIR total={total:F0} n={nSeats} frac={total / seatW - nSeats:F6} slack={slack:F0} off={startOff:F0} prio=({prMain},{prEnd}) segs={segsUp.Count}");
            if (TrOn && _trDetail) foreach (var sg in segsUp) TrD($"DIRSEG j={sg.Item5} arc={sg.Item1:F0} eff={sg.Item2:F0} s=({sg.Item6:F0},{sg.Item7:F0})");

            int dropped = 0;
            for (int j = 0; j < nSeats; ++j)
            {
                var ah = AnchorAt(segsUp, PosAt(j), ccx, ccy);
                if (ah is null) { ++dropped; if (TrOn) Tr($"DIRDROP m={j} pos={PosAt(j):F0} anchor=null"); continue; }
                var (ax, ay, ji, sdx, sdy, nx, ny, (subOff, subLen)) = ah.Value;
                // The seat's half-width hangs past the start or the end of its sub-segment.
                // FilterPass decides whether the seat stays or is dropped.
                if (subOff - halfW < -Tol || subOff + halfW > subLen + Tol)
                {  // family seat hang → declutter, not trim
                    bool sideS = subOff - halfW < -Tol;
                    if (!FilterPass(ring, nSeg, isClosed, ji, sideS, iA, iB, clipStart, clipEnd, 1.0))
                    {
                        ++dropped;
                        if (TrOn) Tr($"DIRDROP m={j} pos={PosAt(j):F0} seg={ji} loc={subOff:F0} segL={subLen:F0} side={(sideS ? "S" : "E")} xy=({ax:F0},{ay:F0})");
                        continue;
                    }
                }
                // The facing normal starts from the left normal of the segment direction and is
                // oriented by FieldSide.
                var (fnx, fny) = FieldSide(-sdy, sdx, ax, ay, sideRef, ji, sideAhead, ccx, ccy);
                var nrect = SeatRect(ax, ay, (sdx, sdy), (fnx, fny), halfW, seatDepth);
                // Overlap is checked only against the previous accepted seat, and each hit adds
                // one to satCnt[0].
                if (satCnt is not null && SeatOverlapsPrev(prevRect, ax, ay, sdx, sdy, fnx, fny, halfW, seatDepth)) ++satCnt[0];
                rects.Add((ax, ay, z, sdx, sdy, fnx, fny));
                prevRect = nrect;
                // Anchors keep AnchorAt's centroid-facing-away normal, not the facing normal.
                // InheritRegion uses these anchors as baseAnchors and projects along this normal.
                anchors.Add((ax, ay, ji, nx, ny));
            }
            if (dropped > 0 && dropCnt is not null) dropCnt[0] += dropped;
            // nSeats is the planned count, so it can exceed rects.Count when seats were dropped.
            return (rects, anchors, nSeats);
        }

        /// <summary>
        /// Intersects the line through (cx, cy) with direction (onx, ony) with the line of segment
        /// segI. It returns the hit point, the segment's unit direction, the signed distance from
        /// the segment start and the segment length. The distance is not limited to [0, L]. It
        /// returns null for a degenerate or parallel segment.
        /// </summary>
        private static (double ox, double oy, double ux, double uy, double coCur, double len)? ProjectOntoSeg(
            double cx, double cy, double onx, double ony, List<Point3d> ringPts, int segI)
        {
            var a = ringPts[segI]; var b = ringPts[segI + 1];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L < Degen) return null;
            double ux = dx / L, uy = dy / L;
            double den = ux * ony - uy * onx;
            if (Math.Abs(den) < 1e-12) return null;
            double rx = cx - a.X, ry = cy - a.Y;
            // Solving a + u·t = c + on·s with 2D cross products gives t = cross(r, on) / cross(u,
            // on).
            double t = (rx * ony - ry * onx) / den;
            return (a.X + ux * t, a.Y + uy * t, ux, uy, t, L);
        }

        // Inherit base anchor tangency by exact arc position.
        private static List<(double, double, double, double, double, double, double)>
            InheritRegion(List<Point3d> ring, bool isClosed,
            List<(double, double, int, double, double)> baseAnchors,
            int iA, int iB, int nSeg,
            double vomW, Dictionary<int, (double, double, double, double)> vomPts,
            double seatW, double seatDepth, double aisleWidth, int aisleSide, bool isVomTread,
            bool clipStart = true, bool clipEnd = true,
            (double, double, double, double)? aisleWpStart = null,
            (double, double, double, double)? aisleWpEnd = null,
            int[]? satCnt = null, int[]? missCnt = null,
            bool endAisleStart = false, bool endAisleEnd = false,
            bool literalStart = false, bool literalEnd = false,
            List<Point3d>? sideRef = null, bool sideAhead = true,
            bool? vomTreadEnd = null)
        {
            var (ccx, ccy) = Centroid(ring);
            double z = ring[0].Z;
            double halfW = seatW * 0.5;
            var rects = new List<(double, double, double, double, double, double, double)>();
            List<(double, double)>? prevRect = null;
            int miss = 0;

            var (segsUp, totalUp) = RegionSegs(ring, iA, iB, nSeg, vomW, vomPts,
                aisleWidth, aisleSide, isVomTread, clipStart, clipEnd,
                aisleWpStart, aisleWpEnd, endAisleStart, endAisleEnd, literalStart, literalEnd, vomTreadEnd);
            // For each segment only its first kept piece is recorded, so in a wrapped region the
            // later piece of a repeated index is ignored here.
            var segArc0ByJ = new Dictionary<int, (double, double, double, double, double)>(); // arc0, ax, ay, sdx, sdy
            var segClip = new Dictionary<int, (double, double)>(); // clip interval per seg
            foreach (var sg in segsUp)
            {
                int jj = sg.Item5;
                if (!segArc0ByJ.ContainsKey(jj))
                {
                    segArc0ByJ[jj] = (sg.Item1, sg.Item6, sg.Item7, sg.Item3, sg.Item4);
                    var v = ring[jj];
                    // Converts the piece start into a distance from the segment's first vertex, so
                    // clip bounds can be compared with the distance ProjectOntoSeg returns.
                    double capos = (sg.Item6 - v.X) * sg.Item3 + (sg.Item7 - v.Y) * sg.Item4;
                    segClip[jj] = (capos, capos + sg.Item2);
                }
            }

            var pFirst = new List<double>();
            if (TrOn) Tr($"INH totalUp={totalUp:F0} base={baseAnchors.Count} segs={segsUp.Count}");
            if (TrOn && _trDetail) foreach (var sg in segsUp) TrD($"INHSEG j={sg.Item5} arc={sg.Item1:F0} eff={sg.Item2:F0} s=({sg.Item6:F0},{sg.Item7:F0})");
            foreach (var (bx, by, srcSeg, bnx, bny) in baseAnchors)
            {
                // Projects along the base anchor's normal onto the segment with the same index in
                // this ring.
                var proj = ProjectOntoSeg(bx, by, bnx, bny, ring, srcSeg);
                if (proj is null) { ++miss; if (TrOn) Tr($"INHMISS seg={srcSeg} why=project src=({bx:F0},{by:F0})"); continue; }
                var (ax, ay, sdx, sdy, pAlong, _) = proj.Value;
                if (!segClip.TryGetValue(srcSeg, out var clip))
                {
                    // Segment has no clipped geometry in target — inherited anchor
                    // lands on a segment outside the clip window. Cannot place.
                    ++miss;
                    if (TrOn) Tr($"INHMISS seg={srcSeg} why=noclip src=({bx:F0},{by:F0}) p=({ax:F0},{ay:F0})");
                    continue;
                }
                var (lo, hi) = clip;
                // Overhang is tested against the clipped span of the segment, not its full length.
                if (pAlong - halfW < lo - Tol || pAlong + halfW > hi + Tol)
                {
                    bool sideS = pAlong - halfW < lo - Tol;
                    if (!FilterPass(ring, nSeg, isClosed, srcSeg, sideS, iA, iB, clipStart, clipEnd, 1.0))
                    {
                        ++miss;
                        if (TrOn) Tr($"INHMISS seg={srcSeg} why=clip side={(sideS ? "S" : "E")} d={pAlong:F0} ct=[{lo:F0}..{hi:F0}] p=({ax:F0},{ay:F0})");
                        continue;
                    }
                }
                var (fnx, fny) = FieldSide(-sdy, sdx, ax, ay, sideRef, srcSeg, sideAhead, ccx, ccy);
                var nrect = SeatRect(ax, ay, (sdx, sdy), (fnx, fny), halfW, seatDepth);
                if (satCnt is not null && SeatOverlapsPrev(prevRect, ax, ay, sdx, sdy, fnx, fny, halfW, seatDepth)) ++satCnt[0];
                rects.Add((ax, ay, z, sdx, sdy, fnx, fny));
                prevRect = nrect;
                if (segArc0ByJ.TryGetValue(srcSeg, out var g0))
                    pFirst.Add(g0.Item1 + (ax - g0.Item2) * g0.Item4 + (ay - g0.Item3) * g0.Item5);
            }

            // Bundles the state that FillSeat reads, including rects, which collects the filled
            // seats.
            var fs = new SeatSegmentState { segsUp = segsUp, ccx = ccx, ccy = ccy, halfW = halfW, ring = ring, nSeg = nSeg, isClosed = isClosed, iA = iA, iB = iB,
                clipStart = clipStart, clipEnd = clipEnd, sideRef = sideRef, sideAhead = sideAhead, seatDepth = seatDepth, satCnt = satCnt, rects = rects, z = z };
            if (pFirst.Count == 0)
            {
                List<(double, double)>? pr = null;
                // With no inherited seats, the row is filled from the start at seat pitch until
                // the arc ends.
                for (double c = halfW; c <= totalUp - Tol; c += seatW)
                    pr = FillSeat(c, "tail", pr, ref fs);
            }
            else
            {
                pFirst.Sort();
                List<(double, double)>? prH = null;
                // The head is filled backwards from one pitch before the first inherited seat,
                // down to half a seat from the arc start.
                for (double first = pFirst[0] - seatW; first >= halfW - Tol; first -= seatW)
                    prH = FillSeat(first, "head", prH, ref fs);
                for (int k = 1; k < pFirst.Count; ++k)
                {
                    double aL = pFirst[k - 1], aR = pFirst[k];
                    // Counts the seats that fit strictly between two neighbours. For example, a
                    // gap of 2100 with seatW 500 gives floor(4.2) - 1 = 3, so two seats are placed
                    // from the left at aL+500 and aL+1000 and one from the right at aR-500.
                    int fitLoc = (int)((aR - aL) / seatW) - 1;
                    if (TrOn && aR - aL > seatW * 1.5) Tr($"GAP aL={aL:F0} aR={aR:F0} d={aR - aL:F0} fit={fitLoc}");
                    if (fitLoc >= 1)
                    {
                        int fromLeft = (fitLoc + 1) / 2;
                        int fromRight = fitLoc - fromLeft;
                        List<(double, double)>? prM = null;
                        for (int m = 1; m <= fromLeft; ++m)
                            prM = FillSeat(aL + m * seatW, "tail", prM, ref fs);
                        // The previous rectangle is reset so the right-side run is not checked for
                        // overlap against the left-side run.
                        prM = null;
                        for (int m = 1; m <= fromRight; ++m)
                            prM = FillSeat(aR - m * seatW, "tail", prM, ref fs);
                    }
                }
                List<(double, double)>? prT = null;
                // The tail is filled forward from one pitch after the last inherited seat.
                for (double last = pFirst[pFirst.Count - 1] + seatW; last <= totalUp - Tol; last += seatW)
                    prT = FillSeat(last, "tail", prT, ref fs);
            }
            if (miss > 0 && missCnt is not null) missCnt[0] += miss;
            return rects;
        }

        /// <summary>
        /// vArc holds cumulative vertex arc positions. The first segment whose end reaches p within
        /// Degen is returned, and positions past the end fall to the last segment. For example,
        /// vArc [0, 1000, 2500] with p=1000 gives segment 0.
        /// </summary>
        private static int SegIndexAtArc(double[] vArc, int nSeg, double p)
        {
            for (int j = 0; j < nSeg; ++j) if (p <= vArc[j + 1] + Degen) return j;
            return nSeg - 1;
        }

        private static (double, double) PointAtArc(List<Point3d> ring, double[] vArc,
            int nSeg, bool isClosed, double total, double p)
        {
            // Closed rings wrap p into [0, total), including negative values: -100 with total 5000
            // becomes 4900. Open rings clamp p to the ends.
            if (isClosed && total > Degen) p = ((p % total) + total) % total;
            else p = Math.Max(0, Math.Min(total, p));
            int j = SegIndexAtArc(vArc, nSeg, p);
            var g = SegGeom(ring, j);
            // A segment with no geometry yields the first ring vertex.
            if (g is null) return (ring[0].X, ring[0].Y);
            double off = p - vArc[j];
            return (g.Value.Item1 + g.Value.Item3 * off, g.Value.Item2 + g.Value.Item4 * off);
        }

        /// <summary>
        /// Tells whether the tier's type map marks segment j as RADIAL.
        /// </summary>
        private static bool BIsRad(SeatLogic.BTier bt, int j) =>
            bt.tmap.TryGetValue(j, out string? t) && t == "RADIAL";
    }
}
