/*
 * Two steps of one tier's body build that run in order on shared tier state. ClassifyCutters
 * resets the working body list `cur` to the base brep, then extrudes each of this tier's cut
 * footprints into a solid and files it as a cutter (`cutters`, `cutterKindOf`,
 * `stripCurveCutters`) or as an inverted kept-area prism. It also records opening centroids in
 * `openChk` and counts outcomes. KeepByChain then reads those counts, `interSpanPrisms` and `cur`,
 * so it has to run afterwards. It trims `cur` to the kept part of a parent cut, first by chain
 * split, then by a keep-prism intersection, then by a split, removing dropped rows after whichever
 * succeeds.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Antlion.Contract;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using static Antlion.Contract.DebugText;
using static Antlion.Contract.Geom;
using static Antlion.Contract.Units;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            private sealed partial class SbdTier
            {
                private void ClassifyCutters()
                {
                    // Later steps replace this list instead of altering baseB; swCut is started
                    // here but not read in these methods.
                    cur = new List<Brep> { baseB };
                    swCut = Stopwatch.StartNew(); int own = -1;
                    // `own` stays -1 unless this tier's section metadata has an integer `wc_row`
                    // and `wc_platform` equal to "true"; that row is then passed through Surv with
                    // frontCutOf.
                    if (sr.sections != null && ti < sr.sections.Count
                        && sr.sections[ti]?.metadata != null
                        && sr.sections[ti].metadata.TryGetValue("wc_row", out var wr) && int.TryParse(wr, out var wri)
                        && sr.sections[ti].metadata.TryGetValue("wc_platform", out var wpf) && wpf == "true")
                        own = Surv(frontCutOf, ti, wri);
                    // Footprint data sits in parallel lists indexed by fp; when a side list is
                    // shorter, the defaults are row -1, kind "OPENING", no invert and split -1.
                    for (int fp = 0; fp < sr.cut_footprints.Count; fp++)
                    {
                        if (fp >= sr.cut_fp_tier.Count || sr.cut_fp_tier[fp] != ti) continue;
                        var pts = SeatLogic.PolylinePts(sr.cut_footprints[fp]);
                        // Footprints with fewer than four points are logged and skipped, but they
                        // are not counted in any tally.
                        if (pts == null || pts.Count < 4) { dLoc.Add($"SBD[{ti}] footprint[{fp}] pts fail"); continue; }
                        int rowTo = fp < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[fp] : -1;
                        // A target row is remapped through Surv; a negative result means the row
                        // did not survive, so the footprint is dropped and counted in nFpRowCut.
                        if (rowTo >= 0) { rowTo = Surv(frontCutOf, ti, rowTo); if (rowTo < 0) { nFpRowCut++; continue; } }
                        string kind = fp < sr.cut_fp_kind.Count ? sr.cut_fp_kind[fp] : "OPENING";
                        bool inv = fp < sr.cut_fp_invert.Count && sr.cut_fp_invert[fp];
                        if (kind == "GLOBAL")
                        {
                            var gp0 = pts[0];
                            // A closed polyline repeats its first point, so when the ends lie
                            // within L(1) the last point is left out of the vertex count; for five
                            // points closing on the first, nM is 4 and gPv is pts[3].
                            int nM = pts.Count >= 2 && pts[0].DistanceTo(pts[pts.Count - 1]) < L(1)
                                ? pts.Count - 1 : pts.Count;
                            var gPv = pts[nM - 1];
                            int gSplit = fp < sr.cut_fp_split.Count ? sr.cut_fp_split[fp] : -1;
                            // The log below reports the first vertex and the last distinct vertex
                            // before and after the expansion, along with the split value and the
                            // returned kA mode.
                            pts = ExpandGlobalFp(pts, rings, M, gSplit, out var gK0, out var gSplitC);
                            dLoc.Add($"SBD[{ti}] fp[{fp}] c0=({gp0.X:F0},{gp0.Y:F0})→({pts[0].X:F0},{pts[0].Y:F0})"
                                + $" pv=({gPv.X:F0},{gPv.Y:F0})→({pts[nM - 1].X:F0},{pts[nM - 1].Y:F0})"
                                + $" split={gSplit} kA={gK0}({(gSplitC ? "split" : "turn")})");
                        }
                        // Clamps the target row into 0..M-1; the clamped value is only used when
                        // rowTo is not negative.
                        int gri = Math.Min(Math.Max(rowTo, 0), M - 1);
                        double zTop;
                        if (rowTo >= 0)
                        {
                            // For a row below the last one, the top is the next row's level minus
                            // slab, but never lower than L(1) above this row. The last row gets
                            // L(50) above its level.
                            zTop = (gri + 1 <= M - 1)
                                ? Math.Max(zs[gri] + L(1), zs[gri + 1] - slab)
                                : zs[gri] + L(50);
                        }
                        else zTop = bb.Max.Z + L(500);
                        // With a platform row own in 1..M-1, footprints aimed more than one row
                        // below it are capped just under the platform level less slab. Footprints
                        // aimed at own-1 or higher are raised to at least L(50) above it.
                        if (rowTo >= 0 && own >= 1 && rowTo < own - 1 && own <= M - 1) zTop = Math.Min(zTop, zs[own] - slab - L(1));
                        else if (rowTo >= 0 && own >= 1 && rowTo >= own - 1 && own <= M - 1) zTop = Math.Max(zTop, zs[own] + L(50));
                        // The solid starts L(100) below the body's bounding box, and its height is
                        // measured from that base, so its top lands exactly on zTop.
                        var ext = ExtrudeSolid(pts, bb.Min.Z - L(100), zTop - (bb.Min.Z - L(100)));
                        // The plan extent is used only for the log line.
                        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                        foreach (var ppt in pts) { if (ppt.X < minX) minX = ppt.X; if (ppt.X > maxX) maxX = ppt.X; if (ppt.Y < minY) minY = ppt.Y; if (ppt.Y > maxY) maxY = ppt.Y; }
                        dLoc.Add($"SBD[{ti}] fp[{fp}] kind={kind} rowTo={rowTo} inv={inv} zTop={zTop:F0} " +
                                 $"pts={pts.Count} bb={maxX - minX:F0}x{maxY - minY:F0}");
                        // The centroid averages every point except the last, which assumes a
                        // repeated closing point (a five-point square averages its four corners).
                        // It is recorded before the extrusion check, so failed boxes are recorded
                        // too.
                        if (kind == "OPENING" && !inv && rowTo >= 0)
                        {
                            double cx = 0, cy = 0; int cn = 0;
                            for (int i = 0; i < pts.Count - 1; i++) { cx += pts[i].X; cy += pts[i].Y; cn++; }
                            if (cn > 0) openChk.Add((fp, rowTo, cx / cn, cy / cn));
                        }
                        if (ext == null) { nFpBoxFail++; dLoc.Add($"SBD[{ti}] footprint[{fp}] box failed"); continue; }
                        // Inverted footprints mark areas to keep. GLOBAL ones go to
                        // interSpanPrisms, which KeepByChain passes on to the keep prism; the
                        // other kinds go to interCurvePrisms.
                        if (inv)
                        {
                            if (kind == "GLOBAL") interSpanPrisms.Add(ext); else interCurvePrisms.Add(ext);
                        }
                        else
                        {
                            cutters.Add(ext);
                            cutterKindOf[ext] = kind;
                            if (kind == "GLOBAL_CURVE") stripCurveCutters.Add(ext);
                        }
                        // Every kind that starts with GLOBAL, including GLOBAL_CURVE, counts as
                        // global, and inverted footprints count as well. KeepByChain reads
                        // nGlobalFp.
                        if (kind.StartsWith("GLOBAL")) nGlobalFp++; else nOpenBox++;
                    }
                    // The warning fires only when no footprint produced or lost a box, yet the
                    // upstream cut records still list an OPENING for this tier. Tier numbers in
                    // warnings are 1-based.
                    if (nOpenBox == 0 && nFpRowCut == 0 && nFpBoxFail == 0
                        && sr.metadata != null
                        && sr.metadata.TryGetValue("cut_records", out var crObj2)
                        && crObj2 is List<CutRecord> crs
                        && crs.Any(rc => rc.tier_index == ti && rc.kind == "OPENING"))
                        wLoc.Add($"tier {ti + 1} has openings recorded but no cut footprints — recompute "
                            + "Opening Cut upstream (its output predates a data change).");
                }
                private void KeepByChain()
                {
                    // This is true unless the metadata explicitly holds the bool false; a missing
                    // key or a non-bool value counts as complete.
                    bool fpComplete = !(sr.metadata != null
                        && sr.metadata.TryGetValue("cut001_fp_complete", out var fpcObj)
                        && fpcObj is bool fpcB) || fpcB;
                    // A missing dictionary entry means no parent cut for this tier.
                    bool cuts = parentOpenOf.TryGetValue(ti, out var cutsV) && cutsV;
                    bool cutsM = parentOpenMultiOf.TryGetValue(ti, out var multV) && multV;
                    // The pair holds removed front rings and removed back rings; when there is no
                    // entry, both lists are empty.
                    var rowsRem = removedRingsOf.TryGetValue(ti, out var rr) ? rr
                        : (new List<List<Point3d>>(), new List<List<Point3d>>());
                    bool rowsCut = rowsRem.Item1.Count > 0 || rowsRem.Item2.Count > 0;
                    if (rowsCut) dLoc.Add($"SBD[{ti}] rows removed front={rowsRem.Item1.Count} back={rowsRem.Item2.Count} → ring-wall split");
                    // The keep logic runs only for a parent opening, a multi-piece opening or
                    // removed rows. It is skipped when global footprints were built and the
                    // footprint set is complete.
                    if ((cuts || cutsM || rowsCut) && !(nGlobalFp > 0 && fpComplete))
                    {
                        List<List<Point3d>> chainList = null;
                        if (sr.metadata != null && sr.metadata.TryGetValue("cut_curve_pts", out var ccpObj)
                            && ccpObj is List<List<Point3d>> ccp && ccp.Count > 0) chainList = ccp;
                        // Each chain's tier entry is a comma-separated list of indices: "0, 2"
                        // keeps the chain for tiers 0 and 2. An empty or missing entry keeps it
                        // for every tier. If nothing is left, chainList becomes null rather than
                        // empty.
                        if (chainList != null && sr.metadata.TryGetValue("cut_curve_tiers", out var cctObj) && cctObj is List<string> cctL)
                        {
                            var chainList2 = new List<List<Point3d>>();
                            for (int ci = 0; ci < chainList.Count; ci++)
                            {
                                string tStr = ci < cctL.Count ? cctL[ci] : "";
                                if (tStr.Length > 0 && !tStr.Split(',').Any(p => int.TryParse(p.Trim(), out var pv) && pv == ti)) continue;
                                chainList2.Add(chainList[ci]);
                            }
                            chainList = chainList2.Count > 0 ? chainList2 : null;
                        }
                        // The keep prism is built only for a single-piece parent opening and spans
                        // L(100) beyond the body at both ends.
                        Brep keepPrism = cuts
                            ? KeepPrism(rings, M, bb.Min.Z - L(100), bb.Max.Z + L(100), interSpanPrisms, chainList) : null;
                        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTLION_DBG_DUMP"))) dLoc.Add($"SBD[{ti}] pre-keep {Cut001Logic.CurveDiag(sr, ti)}");
                        bool disposed = false;
                        double rMaxD = 0;
                        // rMaxD is the longest cut piece across all rings, measured by BuildCum's
                        // total; pieces with fewer than two points are ignored.
                        foreach (var rq in rings) foreach (var pc in rq.cutPieces) if (pc != null && pc.Count >= 2) rMaxD = Math.Max(rMaxD, Cut001Logic.BuildCum(pc).total);
                        double tierRowW = Cut001Logic.RowDepth(sr, ti, 0);
                        // If even the longest kept piece is shorter than the depth of row 0, the
                        // tier is emptied and nothing else runs. A zero value on either side skips
                        // this test.
                        if (tierRowW > 0 && rMaxD > 0 && rMaxD < tierRowW)
                        {
                            wLoc.Add($"[HINT] tier {ti + 1} kept piece is shorter than one row ({FmtPair(rMaxD, tierRowW).Item1} < {FmtPair(rMaxD, tierRowW).Item2})"
                                + " — tier removed, nothing to seat.");
                            dLoc.Add($"SBD[{ti}] chain keep-prism: kept {rMaxD:F0} < row {tierRowW:F0} — tier removed(한 행 미만)");
                            cur = new List<Brep>(); keepPrism = null; disposed = true;
                        }
                        bool handled = false;
                        if (!disposed)
                        {
                            // For a rows-only cut, the chain step is bypassed: cur passes through
                            // as a success with the note "no-curve", so RowsKeep can still act.
                            var ck = (cuts || cutsM) ? ChainSplitKeep(rings, M, cur, bb.Min.Z - L(100),
                                bb.Max.Z + L(100), JoinTol, chainList) : (cur, true, "no-curve");
                            if (ck.Item2 && rowsCut)
                            {
                                // Rows are removed only after the chain split succeeds; if
                                // RowsKeep fails, the chain result stands.
                                var ck2 = RowsKeep(ck.Item1, rowsRem);
                                if (ck2.ok) ck = (ck2.kept, true, ck.Item3 + " | rows" + ck2.note);
                            }
                            if (ck.Item2)
                            {
                                // Clearing keepPrism stops the prism fallback below. bodyNotes is
                                // shared, so it is appended under sync.
                                cur = ck.Item1; keepPrism = null; handled = true;
                                dLoc.Add($"SBD[{ti}] {ck.Item3}");
                                lock (sync) bodyNotes.Add($"t{ti} keep-chain {ck.Item3}");
                            }
                            else
                            {
                                // cur stays unchanged here, and keepPrism, built only for a
                                // single-piece opening, handles it below.
                                dLoc.Add($"SBD[{ti}] {ck.Item3} → prism fallback");
                                lock (sync) bodyNotes.Add($"t{ti} keep-chain FAIL {ck.Item3}");
                                string dpC = Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
                                // When ANTLION_KEEPPRISM_DUMP names a directory, the bodies and
                                // end chains 0 and 1 are written there; any exception is ignored
                                // so the dump cannot stop the build.
                                if (!string.IsNullOrEmpty(dpC))
                                {
                                    try
                                    {
                                        var fC = new File3dm();
                                        foreach (var ch in cur) fC.Objects.AddBrep(ch);
                                        var ec0 = EndChain(rings, M, 0); var ec1 = EndChain(rings, M, 1);
                                        if (ec0 != null) fC.Objects.AddPolyline(new Polyline(ec0));
                                        if (ec1 != null) fC.Objects.AddPolyline(new Polyline(ec1));
                                        fC.Write(Path.Combine(dpC, $"chainsplit_t{ti}.3dm"), 8);
                                    }
                                    catch { }
                                }
                            }
                        }
                        // keepPrism is non-null only when the cut is a single-piece opening, the
                        // tier was not emptied and the chain split failed.
                        if (keepPrism != null)
                        {
                            var ik = IntersectKeep(cur, new List<Brep> { keepPrism }, JoinTol);
                            // Pieces are accepted only when Item5 is zero; going by the log
                            // labels, Item2, Item3, Item4 and Item6 count intersecting, contained,
                            // disjoint and mixed-ok results.
                            Brep[] kept = ik.Item5 == 0 && ik.Item1.Count > 0 ? ik.Item1.ToArray() : null;
                            // No pieces plus at least one disjoint result means the body lies
                            // wholly outside the prism, so it is removed. A user warning follows
                            // only when the plan cut keeps part of the rows.
                            if (ik.Item5 == 0 && ik.Item1.Count == 0 && ik.Item4 > 0)
                            {
                                var vd = KeepPrismDiag(rings, M, cur, keepPrism,
                                    bb.Min.Z - L(100), bb.Max.Z + L(100), ti, interSpanPrisms);
                                dLoc.Add($"SBD[{ti}] keep-disjoint diag {vd}");
                                lock (sync) bodyNotes.Add($"t{ti} keep-disjoint orient={keepPrism.SolidOrientation} {Trunc(vd, 400)}");
                                cur = new List<Brep>();
                                dLoc.Add($"SBD[{ti}] chain keep-prism: body wholly outside — removed");
                                double kf = KeptFrac(rings, M);
                                if (kf > 0) { wLoc.Add($"tier {ti + 1}: the Cut cut keeps {kf:P0} of the rows in plan, but the 3D stand body fell wholly outside the kept area — " + "the tier's body was removed. Check the cut curve near this tier."); return; }
                            }
                            else if (kept != null && kept.Length > 0)
                            {
                                cur = kept.ToList();
                                dLoc.Add($"SBD[{ti}] chain keep-prism(폴백) ok pieces={cur.Count} (inter={ik.Item2} contained={ik.Item3} disjoint={ik.Item4} mixedok={ik.Item6})");
                                // Rows are trimmed after the prism keep in the same way as after
                                // the chain split.
                                if (rowsCut)
                                {
                                    var ck2 = RowsKeep(cur, rowsRem);
                                    if (ck2.ok) { cur = ck2.kept; lock (sync) bodyNotes.Add($"t{ti} keep-prism rows{ck2.note}"); }
                                }
                                int nInv = cur.Count(b => !b.IsValid);
                                // For invalid results, the note carries the first invalid brep's
                                // validity log, flattened and cut to 400 characters, and the plan
                                // keep polygon without its closing point. It may also name a dump
                                // file that includes the prism.
                                if (nInv > 0)
                                {
                                    string lg = ""; foreach (var fb in cur) if (!fb.IsValid) { fb.IsValidWithLog(out lg); break; }
                                    lg = lg.Replace("\r", " ").Replace("\n", " "); if (lg.Length > 400) lg = lg.Substring(0, 400);
                                    var kpl = KeepPoly(rings, M, interSpanPrisms, chainList);
                                    string kpS = kpl == null ? "null" : string.Join(";",
                                        kpl.Take(kpl.Count - 1).Select(p => $"{p.X:F0},{p.Y:F0}"));
                                    string dpk = ""; var kdir = Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
                                    if (!string.IsNullOrEmpty(kdir))
                                    {
                                        try
                                        {
                                            var fKp = new File3dm();
                                            foreach (var kb in cur) fKp.Objects.AddBrep(kb);
                                            fKp.Objects.AddBrep(keepPrism);
                                            var kpath = Path.Combine(kdir, $"keepresult_t{ti}.3dm");
                                            dpk = fKp.Write(kpath, 8) ? " dump=" + kpath : " dump=WRITE-FAIL";
                                        }
                                        catch (Exception dex) { dpk = " dump-ex " + dex.GetType().Name; }
                                    }
                                    lock (sync) bodyNotes.Add($"t{ti} keep-invalid {nInv}/{cur.Count} kept={KeptFrac(rings, M):P1}"
                                        + $" faces={cur.Sum(b => b.Faces.Count)} log[{lg}] poly[{kpS}]{dpk}");
                                }
                            }
                            else
                            {
                                // This branch is reached when Item5 is non-zero, or when no pieces
                                // came back and none were disjoint; a split against the prism is
                                // tried next.
                                var kfb = SplitKeep(cur, keepPrism, JoinTol);
                                if (kfb.Item1.Count > 0)
                                {
                                    cur = kfb.Item1;
                                    dLoc.Add($"SBD[{ti}] chain keep-prism: intersection empty → {kfb.Item2} pieces={cur.Count}");
                                    lock (sync) bodyNotes.Add($"t{ti} keep-split {kfb.Item2}");
                                    if (rowsCut)
                                    {
                                        var ck2 = RowsKeep(cur, rowsRem);
                                        if (ck2.ok) { cur = ck2.kept; lock (sync) bodyNotes.Add($"t{ti} keep-split rows{ck2.note}"); }
                                    }
                                }
                                else
                                {
                                    // When the split keeps nothing, cur is left uncut and the
                                    // diagnosis is logged for both the user and the body notes.
                                    wLoc.Add($"tier {ti + 1}: the Cut shape cut could not be applied to the 3D body (it keeps {KeptFrac(rings, M):P0} of the rows in plan) — the cut was skipped for this tier. See debug.");
                                    lock (sync) bodyNotes.Add($"t{ti} keep-fail {Cut001Logic.CurveDiag(sr, ti)}; {kfb.Item2}");
                                    var vd = KeepPrismDiag(rings, M, cur, keepPrism,
                                        bb.Min.Z - L(100), bb.Max.Z + L(100), ti, interSpanPrisms);
                                    dLoc.Add($"SBD[{ti}] keep-diag {vd}");
                                    lock (sync) bodyNotes.Add($"t{ti} keep-diag {Trunc(vd, 400)}");
                                }
                            }
                        }
                        else if (!disposed && !handled)
                        {
                            // This branch is reached when nothing handled the tier and no keep
                            // prism exists. The message depends on the cause: rows only, a
                            // multi-piece opening, or a keep area that could not be built.
                            wLoc.Add(rowsCut && !cuts && !cutsM
                                ? $"tier {ti + 1} rows removed by the Cut cut ({rowsRem.Item1.Count} front, {rowsRem.Item2.Count} back) could not be removed from the 3D body — those rows remain. See debug."
                                : cutsM && !cuts
                                ? $"tier {ti + 1} curve cut could not be applied in 3D (rows keep several pieces) — the Cut shape cut was skipped. See debug."
                                : $"tier {ti + 1}: the kept area of the Cut shape cut could not be built in 3D — the cut was skipped for this tier.");
                        }
                    }
                }
            }
        }
    }
}
