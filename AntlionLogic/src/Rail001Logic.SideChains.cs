using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
namespace Antlion.Logic{public partial class Rail001Logic{
    sealed partial class RailRun {
        void PrepareMergeSources() {
            object srcO;
            srcMap = sr.metadata != null && sr.metadata.TryGetValue("merge_tier_map", out srcO) ? srcO as System.Collections.Generic.List<int> : null;
            firstOfSrc = new(); seamEnds = new(); tierZ = new();
            panelLocal = false;
            // Only a merge with at least two distinct sources can have seams; otherwise srcMap is
            // cleared so every seam test returns false at once.
            if (srcMap == null || srcMap.Distinct().Count() < 2) { srcMap = null; return; }
            // Records the first merged tier index of each source; later tiers of the same source
            // do not overwrite it.
            for (int k = 0; k < srcMap.Count; k++) if (!firstOfSrc.ContainsKey(srcMap[k])) firstOfSrc[srcMap[k]] = k;
            int n = srcMap.Count;
            int m = System.Linq.Enumerable.Max(new[] { fDm?.Count ?? 0, sH?.Count ?? 0, sDm?.Count ?? 0, rOn?.Count ?? 0, rH?.Count ?? 0, rDm?.Count ?? 0, oH?.Count ?? 0, sRun?.Count ?? 0, sTop?.Count ?? 0 });
            // When the per-tier parameter lists are shorter than the merge map, the parameters are
            // treated as per panel rather than per merged tier.
            panelLocal = m < n;
            foreach (Stand2DTier tier in sr.stand2d.tiers) {
                if (tier == null) continue;
                int ti0 = tier.tier_index;
                var bzs = brd.tread_z != null && ti0 >= 0 && ti0 < brd.tread_z.Count ? brd.tread_z[ti0] : null;
                // Min and max tread height per tier feed the height check that keeps stacked tiers
                // of different stands from being taken as a seam.
                if (bzs != null && bzs.Count > 0) tierZ[ti0] = (bzs.Min(), bzs.Max());
                var ends = new System.Collections.Generic.List<(Point3d, Point3d)>();
                for (int r = 0; r < tier.seat_curves.Count; r++) {
                    if (tier.RowRemoved(r)) continue;
                    var pieces = tier.seat_curve_pieces != null && r < tier.seat_curve_pieces.Count ? tier.seat_curve_pieces[r] : null;
                    var pl = pieces != null && pieces.Count > 0 ? pieces : new System.Collections.Generic.List<Curve> { tier.seat_curves[r] };
                    foreach (var c in pl) {
                        var pts = c == null ? null : PiecePts(c, out _);
                        if (pts == null || pts.Count < 2 || SeatLogic.IsClosedPts(pts)) continue;
                        // Each open row piece contributes both ends, each paired with its
                        // neighbouring point, so the seam test can tell which way the row leaves
                        // that end; closed rows have no ends and are skipped.
                        ends.Add((new Point3d(pts[0].X, pts[0].Y, 0), new Point3d(pts[1].X, pts[1].Y, 0)));
                        ends.Add((new Point3d(pts[pts.Count - 1].X, pts[pts.Count - 1].Y, 0), new Point3d(pts[pts.Count - 2].X, pts[pts.Count - 2].Y, 0)));
                    }
                }
                seamEnds[ti0] = ends;
            }
        }
        /// <summary>True when at least two row ends of a tier from another merge source sit on
        ///  this chain, coming from the other side; <paramref name="other"/> is that tier.</summary>
        bool IsSeamChain(System.Collections.Generic.List<Point3d> pts, System.Collections.Generic.List<Point3d> kept, out int other) {
            other = -1;
            if (srcMap == null || pts.Count < 2 || ti < 0 || ti >= srcMap.Count) return false;
            double onTol = Units.L(1);
            double zGap = Units.L(100);
            PolylineCurve pc;
            try { pc = new PolylineCurve(pts.Select(p => new Point3d(p.X, p.Y, 0))); }
            catch { return false; }
            int mid = pts.Count / 2;
            // Direction at the middle uses the neighbours on both sides, clamped at the ends, so a
            // two-point chain still gets its single segment as direction.
            Vector3d dir = pts[System.Math.Min(mid + 1, pts.Count - 1)] - pts[System.Math.Max(mid - 1, 0)];
            // Side of the chain on which the kept seats lie, taken at the middle point; when the
            // kept point sits on the chain the side is undecided and no seam is reported.
            int side = System.Math.Sign(dir.X * (kept[mid].Y - pts[mid].Y) - dir.Y * (kept[mid].X - pts[mid].X));
            if (side == 0) return false;
            foreach (var kv in seamEnds) {
                int oT = kv.Key;
                if (oT < 0 || oT >= srcMap.Count || srcMap[oT] == srcMap[ti]) continue;
                // tiers at clearly different heights never share a seam
                if (tierZ.TryGetValue(ti, out var zA) && tierZ.TryGetValue(oT, out var zB)
                    && !(zA.Item1 <= zB.Item2 + zGap && zB.Item1 <= zA.Item2 + zGap)) continue;
                int hits = 0;
                foreach (var (end, next) in kv.Value) {
                    // A row end counts only if it lies within 1 unit of this chain in plan; ends
                    // elsewhere on the tier are ignored.
                    if (!pc.ClosestPoint(end, out double s) || end.DistanceTo(pc.PointAt(s)) > onTol) continue;
                    Vector3d tan = pc.TangentAt(s);
                    // Cross product of the chain tangent with the row's inward direction: its sign
                    // tells which side of the chain the row extends to.
                    int es = System.Math.Sign(tan.X * (next.Y - end.Y) - tan.Y * (next.X - end.X));
                    // A row heading to the opposite side from this chain's own kept seats belongs
                    // to the neighbouring stand; a zero sign (row along the chain) is not counted.
                    if (es != 0 && es != side) hits++;
                }
                if (hits >= 2) { other = oT; return true; }
            }
            return false;
        }
        void SplitSideChains() {
            sideChains = new(); openChains = new();
            // Chains along a through opening get the stepped rail instead of the
            // plain open rail.
            throughFp = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            rearTails = new();
            rearTailRows = new();
            bool hasThrOpen = fpOf.TryGetValue(ti, out var tfps) && tfps.Count > 0;

            System.Collections.Generic.List<(System.Collections.Generic.List<Point3d> pts, System.Collections.Generic.List<Point3d> kept)> raw = BuildChains(rings, dbg, ti);
            // Snapshot before the pull-back.
            chains0All = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(raw, c => (new System.Collections.Generic.List<Point3d>(c.pts), new System.Collections.Generic.List<Point3d>(c.kept))));
            // Must run before the opening and seam tests so they see the pulled-back ends.
            PullChainEndsToCurve(raw);
            foreach (var ch in raw) {
                var pts = ch.pts; var kept = ch.kept;
                // og >= 0 and curved footprints become opening chains with no side rail; other
                // through-opening sides fall through and still go through the seam and trim steps.
                if (hasThrOpen && TryOpeningBoundary(pts, kept, tfps, out int og, out int ofp)) {
                    if (og >= 0) {
                        openChains.Add((pts, kept, ofp));
                        dbg.Add($"SIDE t{ti}: chain {pts.Count}p = opening edge → OPENING (fp{ofp})");
                        continue;
                    } else if (IsCurveFp(ofp, tfps)) {
                        openChains.Add((pts, kept, ofp));
                        dbg.Add($"SIDE t{ti}: chain {pts.Count}p = through curve opening edge → OPENING (fp{ofp})");
                        continue;
                    } else {
                        nThroughSide++;
                        throughFp[pts] = ofp;
                        dbg.Add($"SIDE t{ti}: chain {pts.Count}p = through opening side → stepped rail (Q13)");
                    }
                }
                // A chain running along the seam with a tier of another merged
                // source (its row ends meet this chain from the other side) is not a side
                // line: no side rail at the seam.
                if (IsSeamChain(pts, kept, out int oTier)) {
                    S.nSeamOff++;
                    if (S.seamWhere == "-") S.seamWhere = "";
                    if (S.seamWhere.Length < 200) S.seamWhere += $" t{ti}~t{oTier}@({pts[0].X:F0},{pts[0].Y:F0})";
                    dbg.Add($"SIDE t{ti}: chain {pts.Count}p meets tier {oTier} of another merged stand — no side rail at the seam");
                    continue;
                }
                for (int k = 0; k + 1 < pts.Count; k++) {
                    double ang = RowAngle(pts, kept, k);
                    if (double.IsNaN(ang)) continue;
                    nRowSeg++;
                    double dev = System.Math.Abs(90 - ang);
                    if (dev > rowDevMax) { rowDevMax = dev; rowDevWhere = $"t{ti}/c{sideChains.Count}/s{k}"; }
                    if (dev > RowDevLimit) nRowOff++;
                }
                // Segments past the trim point go to the rear rail; when this tier
                // has no rear rail they stay on the side rail, so no row is left without one.
                int trim = SideTrimEnd(pts, kept);
                // trim below the last index means segments would go to the rear rail; without a
                // rear rail the whole chain stays on the side rail.
                if (trim < pts.Count - 1 && !RearWillRun()) {
                    S.nTailKept++;
                    if (S.tailKeptWhere == "-") S.tailKeptWhere = "";
                    if (S.tailKeptWhere.Length < 200) S.tailKeptWhere += $" t{ti}:{pts.Count - 1 - trim}seg@({pts[trim].X:F0},{pts[trim].Y:F0})→({pts[pts.Count - 1].X:F0},{pts[pts.Count - 1].Y:F0})";
                    dbg.Add($"SIDE t{ti}: {pts.Count - 1 - trim} seg(s) would go to the rear rail, " +
                        $"but this tier has no rear rail — kept as side rail");
                    trim = pts.Count - 1;
                }

                // A crossing-curve boundary arrives as a tiny end segment —
                // move the split onto the curve along the previous segment.
                Point3d? hit = null;
                // Needs trim >= 2 so the ray from pts[trim-2] through pts[trim-1] exists, and a
                // segment after trim so there is a tail to hand over.
                if (trim >= 2 && trim < pts.Count - 1 && cvEdges.Count > 0
                    && CvDist(pts[trim], cvEdges) <= CvOnTol && CvDist(pts[trim - 1], cvEdges) > CvOnTol) {
                    hit = RayCurveHit(pts[trim - 2], pts[trim - 1], cvEdges);
                    // The split moves back one point, so the tiny end segment joins the rear tail
                    // and the ray hit becomes the corner.
                    if (hit != null) { trim--; nAxisCorner++; }
                }
                if (trim >= pts.Count - 1) {
                    sideChains.Add((pts, kept, pts.Count, pts[pts.Count - 1]));
                }
                else {
                    // The side chain ends at the curve corner: extend the kept end
                    // out to where the row meets the curve and start the rear tail there.
                    // Degenerate or skewed cases keep the plain cut.
                    var spts = pts.GetRange(0, trim + 1);
                    var skept = kept.GetRange(0, trim + 1);
                    var rear = pts.GetRange(trim, pts.Count - trim);
                    int Lk = spts.Count;
                    var bCorner = spts[Lk - 1];
                    // A ray hit found above takes precedence over the corner search.
                    Point3d? ins = hit ?? SideCornerSplit(pts[trim], pts[trim + 1], cvEdges, graceStrips, ti);
                    if (ins != null) {
                        var sp = ins.Value;
                        double dA = System.Math.Sqrt(Dist2(bCorner, sp));
                        double dB = System.Math.Sqrt(Dist2(sp, pts[trim + 1]));
                        double aC = AngDeg(sp.X - bCorner.X, sp.Y - bCorner.Y, skept[Lk - 1].X - bCorner.X, skept[Lk - 1].Y - bCorner.Y);
                        // The extension is kept only when both new segments are longer than Degen
                        // and the extension stays within RowDevLimit of square to the kept seat;
                        // otherwise the plain cut at bCorner stays.
                        if (dA > Degen && dB > Degen && !double.IsNaN(aC) && System.Math.Abs(90 - aC) <= RowDevLimit) {
                            // The extra side point reuses the last kept seat, so pts and kept stay
                            // the same length.
                            spts.Add(sp); skept.Add(skept[Lk - 1]);
                            // The rear tail starts at the same corner point where the side chain
                            // now ends, so the two rails meet.
                            rear[0] = sp;
                            nRowSplit++;
                            splitExtMax = System.Math.Max(splitExtMax, dA);
                            double rt = AngDeg(sp.X - bCorner.X, sp.Y - bCorner.Y, pts[trim + 1].X - sp.X, pts[trim + 1].Y - sp.Y);
                            if (!double.IsNaN(rt)) splitTurnMax = System.Math.Max(splitTurnMax, rt);
                            dbg.Add($"SIDE t{ti}: boundary moved to the curve corner, {dA:F0} further out");
                        }
                    }
                    rearTails.Add(rear);
                    // Each tail point is tagged with its index in the full chain, starting at
                    // trim.
                    for (int q = 0; q < rear.Count; q++) rearTailRows.Add((rear[q], trim + q));
                    nRowTail++;
                    double rlen = 0;
                    for (int q = 0; q + 1 < rear.Count; q++) rlen += System.Math.Sqrt(Dist2(rear[q], rear[q + 1]));
                    double rang = RowAngle(pts, kept, trim);
                    dbg.Add($"SIDE t{ti}: chain trimmed {pts.Count}p → {spts.Count}p, " +
                        $"{pts.Count - 1 - trim} seg(s) handed to the rear rail " +
                        $"[tail {rear.Count}p len={rlen:F0} ({rear[0].X:F0},{rear[0].Y:F0})→" +
                        $"({rear[rear.Count - 1].X:F0},{rear[rear.Count - 1].Y:F0}) " +
                        $"rowang={(double.IsNaN(rang) ? -1 : rang):F0}deg dev={(double.IsNaN(rang) ? -1 : System.Math.Abs(90 - rang)):F0}]");
                    // Lk and bCorner are the count and end point before any corner extension.
                    sideChains.Add((spts, skept, Lk, bCorner));
                }
                // start segment angle only (the whole chain bends with the depth direction)
                if (pts.Count >= 3) {
                    double ang0 = RowAngle(pts, kept, 0);
                    if (!double.IsNaN(ang0) && System.Math.Abs(90 - ang0) > RowDevLimit) nRowFrontOff++;
                }
            }
        }
        void PullChainEndsToCurve(System.Collections.Generic.List<(System.Collections.Generic.List<Point3d> pts, System.Collections.Generic.List<Point3d> kept)> chains) {
            if (cvEdges.Count == 0) return;
            foreach (var ch in chains)
                for (int i = 0; i < ch.pts.Count && i < nRings; i++) {
                    var p = CvOverlapPullback(ch.pts[i], i);
                    if (p == null) continue;
                    // carry the needed kept-seat translation (the seat stops with its endpoint)
                    double ddx = p.Value.X - ch.pts[i].X, ddy = p.Value.Y - ch.pts[i].Y;
                    double dd = System.Math.Sqrt(ddx * ddx + ddy * ddy);
                    // A move of at most Degen is treated as none: nothing is counted and the
                    // points are left as they are.
                    if (dd <= Degen) continue; // already at the boundary spot
                    S.nCvPull++;
                    if (S.cvPullWhere == "-") S.cvPullWhere = "";
                    if (S.cvPullWhere.Length < 200) S.cvPullWhere += $" t{ti}/r{i}:{dd:F0}@({ch.pts[i].X:F0},{ch.pts[i].Y:F0})→({p.Value.X:F0},{p.Value.Y:F0})";
                    dbg.Add($"SIDE t{ti}: the cut runs along ring {i} for {dd:F0} — chain end pulled back to where the cut leaves the ring");
                    // The kept seat moves by the same offset as the chain point, so the row
                    // direction between them is unchanged.
                    ch.kept[i] = new Point3d(ch.kept[i].X + ddx, ch.kept[i].Y + ddy, 0);
                    ch.pts[i] = new Point3d(p.Value.X, p.Value.Y, 0);
                }
        }
        /// <summary>Where the cut runs ALONG a boundary ring for a stretch: a chain end snaps
        ///  there while the cut then rides the ring, so the side rail reads as a second
        ///  boundary line through the middle of the deck. Returns the nearest point where
        ///  the cut leaves the ring, or null.</summary>
        Point3d? CvOverlapPullback(Point3d v, int r) {
            double tl = CvOnTol * CvOnTol;
            Point3d? best = null;
            double bestD = double.MaxValue;
            foreach (var g in rings[r]) {
                if (g.Count < 2) continue;
                // Only rings with an end within CvOnTol of v can carry the overlap that starts at
                // this chain end.
                if (Dist2(g[0], v) > tl && Dist2(g[g.Count - 1], v) > tl) continue;
                PolylineCurve pline;
                try { pline = new PolylineCurve(g.Select(p => new Point3d(p.X, p.Y, 0))); }
                catch { continue; }
                foreach (var ce in cvEdges) {
                    Rhino.Geometry.Intersect.CurveIntersections isect;
                    try { isect = Rhino.Geometry.Intersect.Intersection.CurveCurve(ce, pline, Units.L(1), CvOnTol); }
                    catch { continue; }
                    if (isect == null) continue;
                    for (int j = 0; j < isect.Count; j++) {
                        if (!isect[j].IsOverlap) continue;
                        var A = isect[j].PointA; var B = isect[j].PointA2;
                        Point3d outside;
                        // The overlap end that meets v is the start; the other end is where the
                        // cut leaves the ring.
                        if (Dist2(A, v) <= tl) outside = B;
                        else if (Dist2(B, v) <= tl) outside = A;
                        else continue; // overlap is elsewhere (a ring path segment on the curve)
                        // An overlap reaching the far end of the ring covers the whole ring, so
                        // there is no point where the cut leaves it.
                        if (Dist2(g[0], outside) <= tl || Dist2(g[g.Count - 1], outside) <= tl) continue;
                        double d = System.Math.Sqrt(Dist2(outside, v));
                        // The nearest qualifying exit wins; exits within Degen of v are no move at
                        // all.
                        if (d <= Degen || d >= bestD) continue;
                        // An overlap whose own midpoint still lies ON the neighbour
                        //  ring is shared with that ring, not a cut boundary; the pullback
                        //  would bounce the end between the two rings. Only an overlap that
                        //  leaves both rings behind is a real cut boundary.
                        var m = new Point3d((v.X + outside.X) * 0.5, (v.Y + outside.Y) * 0.5, 0);
                        if (RingRunsAlong(m, r - 1) || RingRunsAlong(m, r + 1)) continue;
                        bestD = d; best = new Point3d(outside.X, outside.Y, 0);
                    }
                }
            }
            return best;
        }
        bool RingRunsAlong(Point3d m, int q) {
            if (q < 0 || q >= nRings) return false;
            double tl = CvOnTol * CvOnTol;
            var p = new Point3d(m.X, m.Y, 0);
            foreach (var g in rings[q]) {
                if (g.Count < 2) continue;
                try {
                    // The ring is flattened to z = 0 so the closest-point test works in plan only.
                    Curve rc = new PolylineCurve(g.Select(q2 => new Point3d(q2.X, q2.Y, 0)));
                    if (!rc.ClosestPoint(p, out double t)) continue;
                    var cp = rc.PointAt(t);
                    // touching only the ring's own END vertex is a shared surface corner,
                    // not the ring running along
                    if (!SeatLogic.IsClosedPts(g) && (Dist2(cp, g[0]) <= tl || Dist2(cp, g[g.Count - 1]) <= tl)) continue;
                    return true;
                }
                catch { S.nRunsAlongErr++; }
            }
            return false;
        }
        void MakeFrontRails() {
            if (!hrH.HasValue) { frontNoBarrier.Add(ti); dbg.Add($"FRONT t{ti}: no barrier height in section — skipped"); return; }
            double zFrontHi = hrH.Value;
            // A tier with its own opening footprints splits its outer ring here, so
            // the parts do not read as a doubled line.
            var frSrc = hasVom ? Cut002Logic.SplitByFootprint(rings[0], InsideVom, false) : rings[0];
            foreach (var ringF in frSrc) {
                Trace($"t{ti} FRONT MakeRingRail n={ringF.Count}");
                // Rail spans from dmFront below the first tier height up to the barrier height
                // above it.
                var fp = MakeRingRail(ringF, rings[1], thAll, zs[0] - dmFront, zs[0] + zFrontHi, "FRONT", ti, cvEdges, graceStrips, ref nCvIns, ref cvSagMax, ref nConcave);
                if (fp != null) tierPaths.Add(fp); else nFrontNoPath++;
            }
        }
        /// <summary>
        /// A rear rail needs at least two rings, a tier height, and a rear rail height of at least
        /// Tol, besides the rOn flag for this panel.
        /// </summary>
        bool RearWillRun() => Bb(rOn, pti, true) && nRings >= 2 && zs.Count >= 1 && hRear >= Tol;
    }
}}
