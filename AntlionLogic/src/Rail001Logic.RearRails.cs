/*
 * Builds the rear rail for one tier of a RailRun from the topmost ring and the side tails, and
 * records diagnostics about it. When RearWillRun() holds, the last ring is split into pieces (by
 * the footprint when hasVom is set), each piece has tails joined by AttachTails, and MakeRingRail
 * turns the result into a RailPath that is added to tierPaths. A RowFollow object carries the
 * rings, levels and heights into every MakeRingRail call of the tier, collects counters and
 * maxima, and these are then folded into the run-wide rear statistics. When the rail does not run,
 * any prepared tails are counted and logged as dropped.
 */
using Antlion;
using Antlion.Contract;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Antlion.Logic {
    public partial class Rail001Logic {
        private sealed partial class RailRun {
            private void MakeRearRails() {
                if (RearWillRun()) {
                    // q is the level of the second-to-last ring, clamped to the last level when zs
                    // is shorter; with nRings 5 and three levels, q = zs[2].
                    double q = zs[Math.Min(zs.Count - 1, nRings - 2)];
                    List<List<Point3d>> rps =
                        hasVom ? Cut002Logic.SplitByFootprint(rings[nRings - 1], InsideVom, false) : rings[nRings - 1];
                    // The flags are passed to AttachTails for every piece, so they persist across
                    // pieces; any still false after the loop is logged as a tail that found no
                    // piece.
                    bool[] spent = new bool[rearTails.Count];
                    // Mode B adds one level above the last, spaced like the two before it.
                    bool modeB = nBackCut > 0 && zs.Count >= 2;
                    List<double> zs2 = zs;
                    if (modeB) {
                        // Copied so the extra level leaves zs untouched; with zs = [0, 40, 90] the
                        // added level is 90 + 50 = 140.
                        zs2 = new List<double>(zs);
                        zs2.Add(zs[zs.Count - 1] + (zs[zs.Count - 1] - zs[zs.Count - 2]));
                    }
                    RowFollow f = new RowFollow {
                        rings = rings, zs = zs2, up = hRear, down = dmRear,
                        th = thAll, hints = rearTailRows, modeB = modeB
                    };
                    Stopwatch sw = Stopwatch.StartNew();
                    List<string> hit = new List<string>();
                    // Diagnostic only: counts, per ring, how often the cut edges cross any ring
                    // polyline of two or more points, with tolerance Units.L(1); rings with no
                    // crossing are left out of the summary.
                    for (int h = 0; h < nRings; h++) {
                        int nh = 0;
                        foreach (Curve c in cvEdges)
                            foreach (List<Point3d> cand in rings[h])
                                if (cand.Count >= 2) {
                                    var ex = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                                        c, new PolylineCurve(cand), Units.L(1), Units.L(1));
                                    if (ex != null) nh += ex.Count;
                                }
                        if (nh > 0) hit.Add($"r{h}:{nh}");
                    }
                    // Each piece and each tail is summarized by point count and rounded first and
                    // last XY, passed through DebugText.Cap.
                    string pcs = DebugText.Cap(rps.Select(pc =>
                        $"[{pc.Count}p ({pc[0].X:F0},{pc[0].Y:F0})→({pc[pc.Count - 1].X:F0},{pc[pc.Count - 1].Y:F0})]"), " ", 6, 4);
                    string tls = DebugText.Cap(rearTails.Select(tl =>
                        $"[{tl.Count}p ({tl[0].X:F0},{tl[0].Y:F0})→({tl[tl.Count - 1].X:F0},{tl[tl.Count - 1].Y:F0})]"), " ", 6, 4);
                    rearDiag.Add($"t{ti}: cv∩ring[{DebugText.Cap(hit, ",", 6, 4)}] last_ring={nRings - 1} pieces={rps.Count} {pcs} tails={rearTails.Count} {tls}");
                    // Only the diagnostic work since the stopwatch started is charged to
                    // msRearDiag.
                    msRearDiag += sw.ElapsedMilliseconds;
                    S.nTailSeen += rearTails.Count;
                    foreach (List<Point3d> r in rps) {
                        // In mode B a piece whose both ends sit on a cut edge is reduced to
                        // its end points, so the rail just follows the rows up.
                        List<Point3d> bot = r;
                        // The r.Count > 2 test keeps two-point pieces out of the splice count,
                        // since reducing them would change nothing.
                        if (modeB && r.Count > 2 && cvEdges.Count > 0 &&
                            OnCv(r[0]) <= CvOnTol && OnCv(r[r.Count - 1]) <= CvOnTol) {
                            bot = new List<Point3d> { r[0], r[r.Count - 1] };
                            f.nSplice++;
                        }
                        // The joined path, not the raw piece, is what MakeRingRail receives and
                        // what the samples and length below describe.
                        List<Point3d> rear = AttachTails(bot, rearTails, spent);
                        // Eight samples of the piece plus its tails,
                        // spread over the path from first to last vertex.
                        int np = rear.Count;
                        List<string> samp = new List<string>();
                        for (int q2 = 0; q2 < 8; q2++) {
                            // Indices spread evenly over 0..np-1 and round to the nearest vertex;
                            // for np = 4 they are 0,0,1,1,2,2,3,3, so short paths repeat vertices.
                            int i = (int)Math.Round((np - 1) * q2 / 7.0);
                            samp.Add($"({rear[i].X:F0},{rear[i].Y:F0})");
                        }
                        rearDiag.Add($"t{ti} path={np}p {string.Join("→", samp)}");
                        Trace($"t{ti} REAR MakeRingRail n={rear.Count}");
                        // Built against the ring below the last one within the band q - dmRear to
                        // q + hRear; the ref counters accumulate across pieces, and f gathers the
                        // row-following figures.
                        RailPath sp = MakeRingRail(rear,
                            rings[nRings - 2], thAll, q - dmRear, q + hRear, "REAR", ti, cvEdges, graceStrips, ref nCvIns, ref cvSagMax, ref nConcave, f);
                        Trace($"t{ti} REAR MakeRingRail done {sp?.path.Count.ToString() ?? "null"}");
                        if (sp != null) tierPaths.Add(sp);
                        else {
                            nRearNoPath++;
                            // The post-increment counts every miss, so only the first 12 misses
                            // counted by nRearNoPathDbg get a length report, while nRearNoPath
                            // counts all.
                            if (nRearNoPathDbg++ < 12) {
                                double len = 0;
                                for (int u = 0; u + 1 < rear.Count; u++)
                                    len += rear[u].DistanceTo(rear[u + 1]);
                                dbg.Add($"REAR t{ti}: no path — n={rear.Count} closed={SeatLogic.IsClosedPts(rear)} len={len:F1}");
                            }
                        }
                    }
                    for (int u = 0; u < spent.Length; u++)
                        if (!spent[u]) dbg.Add($"REAR t{ti}: trimmed side segment found no rear piece to join");
                    // Counters add up over tiers while the measured extremes keep the largest
                    // seen.
                    nRearFollow += f.nPiece;
                    nRearCross += f.nCross;
                    rearBandMax = Math.Max(rearBandMax, f.bandMax);
                    if (f.modeB)
                        rearModeB.Add($"t{ti}:knots={f.nKnot} splice={f.nSplice} envclamp={f.nEnvClamp} stub={f.nStubLift} zext={zs2[zs2.Count - 1]:F0} behind={f.behindN}/{f.behindMax:F0} len={f.pathLen:F0} mid={f.midSample}");
                    // Extremes are merged only when at least one piece followed rows, so tiers
                    // without following contribute nothing here.
                    if (f.nPiece > 0) {
                        rearLiftMax = Math.Max(rearLiftMax, f.liftMax);
                        rearSlopeMax = Math.Max(rearSlopeMax, f.slopeMax);
                        rearRakePct = Math.Max(rearRakePct, f.rakePct);
                        rearPlanDev = Math.Max(rearPlanDev, f.planDev);
                        rearSegMax = Math.Max(rearSegMax, f.segMax);
                        rearEnds += $"t{ti}{f.ends} ";
                        dbg.Add($"REAR t{ti}: follows rows on {f.nPiece} piece(s), {f.nCross} step(s) up to {f.bandMax} row(s), " +
                            $"lift {f.liftMax:F0} slope {f.slopeMax:F1}% (stand rake {f.rakePct:F1}%) " +
                            $"plan dev {f.planDev:F3}");
                    }
                }
                else if (Bb(rOn, pti, true) && nRings >= 2 && zs.Count >= 1) {
                    // Reached when the rear rail is switched on for this tier with at least two
                    // rings and one level but RearWillRun() is false; it is counted and logged as
                    // height 0.
                    rearOff++;
                    dbg.Add($"REAR t{ti}: height 0 — rear rail off");
                }
                // Distance to the nearest cut edge at (p.X,p.Y).
                double OnCv(Point3d p) {
                    // Starting at double.MaxValue means that with no cut edges, or only failing
                    // curves, a point never counts as on an edge.
                    double best = double.MaxValue;
                    // The point is dropped to z = 0 before the search, while the curves keep their
                    // own heights.
                    Point3d q = new Point3d(p.X, p.Y, 0);
                    foreach (Curve c in cvEdges) {
                        // A curve that throws is skipped and the others still decide.
                        try {
                            if (c.ClosestPoint(q, out double t))
                                best = Math.Min(best, c.PointAt(t).DistanceTo(q));
                        }
                        catch { }
                    }
                    return best;
                }
                // Side-segment polylines with no rear piece are dropped in silence — count and
                // length them so a tier that has its grace rail but no rear rail is visible.
                if (!RearWillRun() && rearTails.Count > 0) {
                    // Tail length sums the straight segments of every tail, using the square root
                    // of Dist2.
                    double len = 0;
                    foreach (List<Point3d> tl in rearTails)
                        for (int u = 0; u + 1 < tl.Count; u++)
                            len += Math.Sqrt(Dist2(tl[u], tl[u + 1]));
                    S.nTailDropped += rearTails.Count;
                    // "-" marks an empty list and is cleared before the first entry is appended.
                    if (S.tailDropWhere == "-") S.tailDropWhere = "";
                    // The length check comes before appending, so one more entry can push the text
                    // past 220 characters, after which nothing more is added.
                    if (S.tailDropWhere.Length < 220)
                        S.tailDropWhere += $" t{ti}:{rearTails.Count}tail len={len:F0} ({rearTails[0][0].X:F0},{rearTails[0][0].Y:F0})→({rearTails[0][rearTails[0].Count - 1].X:F0},{rearTails[0][rearTails[0].Count - 1].Y:F0})" +
                            $" why[on={Bb(rOn, pti, true)} rings={nRings} zs={zs.Count} h={hRear:F0} dm={dmRear:F0}]";
                    dbg.Add($"REAR t{ti}: {rearTails.Count} side tail(s) len={len:F0} DROPPED — no rear rail on this tier");
                }
            }
        }
    }
}
