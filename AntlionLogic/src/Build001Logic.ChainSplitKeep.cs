using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
namespace Antlion.Logic;

public partial class Build001Logic
{
    private static List<Point3d> ConvexHull2D(List<Point3d> pts) {
        var P = pts.Select(q => new Point3d(q.X, q.Y, 0)).Distinct()
                   .OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double Cross(Point3d o, Point3d i, Point3d j) => (i.X - o.X) * (j.Y - o.Y) - (i.Y - o.Y) * (j.X - o.X);
        if (P.Count < 3) return new List<Point3d>();
        var lower = new List<Point3d>();
        foreach (var q in P) { while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], q) <= 0) lower.RemoveAt(lower.Count - 1); lower.Add(q); }
        var upper = new List<Point3d>();
        for (int i = P.Count - 1; i >= 0; i--) { var q = P[i]; while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], q) <= 0) upper.RemoveAt(upper.Count - 1); upper.Add(q); }
        lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
        var hull = lower.Concat(upper).ToList();
        if (hull.Count < 3) return new List<Point3d>();
        hull.Add(hull[0]);
        return hull;
    }

    private static double ChainWallExt => Units.L(5000);

    // Catches the RING TIE: a build on a keep plane that the cut ring, extrapolated
    // to the task band, passes THROUGH. No cut operates there (nothing terminates),
    // the footprint is axis-aligned (the open-side test sees both sides, no-op), and
    // the builds already keep honors it, so the body comes back whole. Only a
    // downstream planar cut turns the overreach into vertical walls along a straight
    // edge. The signatures: the plane is a keep plane, the build touches none of the
    // terminations, and a leg of a ring's kept side crosses the extrusion of the prism.
    private static bool KeptRingOver(Brep lump, List<RingW> rings, int M, double tol)
    {
        var bb = lump.GetBoundingBox(true);
        double zl = bb.Min.Z - Units.L(1000), zh = bb.Max.Z + Units.L(1000);
        int pairs = 0;
        for (int m = 0; m <= M && m < rings.Count; m++)
            foreach (var pc in rings[m].cutPieces)
            {
                if (pc == null) continue;
                for (int pi = 0; pi + 1 < pc.Count; pi++)
                {
                    var p = pc[pi]; var q = pc[pi + 1];
                    // Clip the leg against the prism footprint FIRST. RayShoot walks the
                    // whole kept side of a ring that has no end on the build, so on a
                    // downstream build, which sits along an existing wall, it crosses that
                    // wall's twenty-odd faces plus this build's cap, and each probe is an
                    // exact-arithmetic intersection. A cluster of those stalls the plugin.
                    // The probe only ever stands on the segment inside the prism bounds,
                    // so intersect against the bounds box: a leg entirely outside it
                    // cannot reach the prism's footprint at all.
                    double t0 = 0, t1 = 1;
                    double dx = q.X - p.X, dy = q.Y - p.Y;
                    bool hit = true;
                    foreach (var (den, num) in new[] {
                        (-dx, p.X - bb.Min.X),
                        ( dx, bb.Max.X - p.X),
                        (-dy, p.Y - bb.Min.Y),
                        ( dy, bb.Max.Y - p.Y) })
                    {
                        if (Math.Abs(den) < 1e-12) { if (num < 0) { hit = false; break; } continue; }
                        double t = num / den;
                        if (den < 0) { if (t > t1) { hit = false; break; } if (t > t0) t0 = t; }
                        else         { if (t < t0) { hit = false; break; } if (t < t1) t1 = t; }
                    }
                    if (!hit) continue;
                    if (++pairs > 400) return true;
                    double tm = (t0 + t1) * 0.5;
                    var leg = new LineCurve(
                        new Point3d(p.X + dx * tm, p.Y + dy * tm, zl),
                        new Point3d(p.X + dx * tm, p.Y + dy * tm, zh));
                    try
                    {
                        if (Rhino.Geometry.Intersect.Intersection.CurveBrep(leg, lump, tol,
                            out Curve[] oc, out Point3d[] ip)
                            && ((ip != null && ip.Length > 0) || (oc != null && oc.Length > 0))) return true; // a crossing point or an overlap curve
                    }
                    catch { /* collinear overlap: no information, not an overreach */ }
                    finally { leg.Dispose(); }
                }
            }
        return false;
    }

    /// <summary>
    /// A footprint cut whose cut line stops at a rail or shelf cutter hands the keep plugin
    /// its terminations twice: the line's own j-vertices (end-truncated at the cutter) and
    /// the cutter's depth walls (full depth). The top build extends to the full cut depth,
    /// so it meets the second chain and keeps the spur, but the FIRST build on top of the
    /// plane, the one tied to the plane, meets only the cut ring's chains. Splitting those
    /// solids with deep walls leaves the top build an open sheet along the short end chain:
    /// its bottom solid part takes up the whole cross-section, so "the part above the cut
    /// plane" is meant, but the body below-plane part can poke well below it and win the
    /// vote. The open end chain marks that gap. Every cut wall rides on one of the cut
    /// ring's chains; an end that is a cutter's jump has no cut endpoint at all. So when
    /// every end of the cut-ring chain set is open, the pending body came from in-between
    /// cut folding, and the pipeline genuinely ties the cut at the deep-cutter side: take
    /// the chain the walls ride on and split the plugin body with that (which meets both
    /// chains), falling through to a single wall only when that piece misses too.
    /// </summary>
    private static (List<Brep> pieces, bool ok, string how) ChainSplitKeep(List<RingW> rings, int M, List<Brep> body, double z0, double z1, double tol, List<List<Point3d>> cutPolys = null)
    {
        // Which continuation an open end should walk: prefer the curve chain that the cut reads actually
        // carry over from line to cutter (the line and the rail or shelf it runs up to are one chain in the
        // model), and only fall back to the wall-to-wall follow, which is exact when that chain is missing
        // from the read (alignment mismatch) or is suspiciously longer than the wide-up it was meant to join.
        List<Point3d> Follow(List<Point3d> dead)
        {
            var chain = CurveChainBetween(cutPolys, dead[0], dead[dead.Count - 1]);
            if (chain != null && chain.Count > dead.Count)
            {
                double cl = 0;
                for (int k = 1; k < chain.Count; k++) cl += Math.Sqrt(Dist2(chain[k], chain[k - 1]));
                double dl = 0;
                for (int k = 1; k < dead.Count; k++) dl += Math.Sqrt(Dist2(dead[k], dead[k - 1]));
                if (cl <= dl * 3 + Units.L(1)) return chain;
            }
            return dead;
        }
        double bodyRun = 0;
        var bodyBB = BoundingBox.Empty;
        foreach (var g in body) { var gbb = g.GetBoundingBox(false); bodyRun = Math.Max(bodyRun, gbb.Diagonal.Length); bodyBB.Union(gbb); }
        double ext = Math.Max(bodyRun, ChainWallExt);
        double wallExt = ChainWallExt;
        string wallSrc;
        // No end of the cut ring is open (a cut reaching the build's own side), but a
        // build footprint line still crossed nothing: this is the plugin keeping exactly
        // what the build produced, and the cut cannot be in it. At that altitude the
        // ring's chain running along an existing wall is wide-up slack, indistinguishable
        // from a cut, so striking a deep wall at it only prunes or splits a build that is
        // already whole.
        var walls = new List<Brep>();
        var planned = new List<List<Point3d>>();
        // Curve cuts (cut.curveJSON) that fronted the terminations. Absorbed onto the
        // split wall sheets and removed from the curve-cut set below: a build meets a
        // deck tilt fin at the fin's base chain, while the black shape mask it was for
        // keeps its own processing, so the double application was visible in the model.
        var curveWallCuts = new List<List<Point3d>>();
        if (cutPolys != null)
            foreach (var poly in cutPolys)
            {
                if (poly == null || poly.Count < 2) continue;
                // The shared min-to-max XY box is degenerate over varied-Z buses, so
                // the membership test runs on a box that is wide open in Z. The
                // footprint cut is dropped only when its chain has actual ends
                // inside the prism; a tilted fin that merely passes through the
                // bus envelope ends on the slope, outside the prism, and stays at
                // full extension below.
                var tight = new BoundingBox(new Point3d(bodyBB.Min.X, bodyBB.Min.Y, -1), new Point3d(bodyBB.Max.X, bodyBB.Max.Y, 1));
                bool absorb = tight.Contains(new Point3d(poly[0].X, poly[0].Y, 0)) || tight.Contains(new Point3d(poly[poly.Count - 1].X, poly[poly.Count - 1].Y, 0));
                if (!absorb) curveWallCuts.Add(poly);
            }
        if (curveWallCuts.Count > 0)
        {
            foreach (var poly in curveWallCuts)
            {
                bool closed = Dist2(poly[0], poly[poly.Count - 1]) <= Units.L(1) * Units.L(1);
                var w = ChainWall(poly, z0, z1, closed ? 0 : ext, closed ? 0 : ext, tol, planned);
                if (w != null) walls.Add(w);
            }
            wallSrc = $"curve x{curveWallCuts.Count}";
            // the generic termination-chain path below is skipped (this branch replaces it)
        }
        else
        {
        var endsA = EndChain(rings, M, 0);
        var endsB = EndChain(rings, M, 1);
        if (endsA == null || endsB == null)
            return (new List<Brep>(), false, "chain-split chain=null");
        bool deadA = ChainIsRingOpenEnds(endsA, rings, M);
        bool deadB = ChainIsRingOpenEnds(endsB, rings, M);
        if (deadA && deadB)
            return (new List<Brep>(body), true, "chain-split no-op (no cut ends; rings open, curve crossed nothing)");
        // A rail or shelf cutter truncates the cut line at its depth wall: the line
        // terminates mid-air while the pipeline read asks which auxiliary crossed the
        // head, so a dead-end chain hands the fold the previous aux's three short
        // arcs. No cut operates there, so the chain is cosmetic slack and the walls
        // belong at the cutter, where the build actually terminates. The other end is
        // a cut and keeps its short wall; cage pieces are not cutters and keep
        // orthogonal walls otherwise, because at the critical angle they terminate in
        // space against a column.
        // On the downstream pipeline pass the plugin keeps a column's body across the
        // footprint cut when it spans both sides of the line, by design: the upstream
        // pass already handed the next build exactly what the next build produced.
        // The cut cannot operate there, so the column is only being ordered by whichever
        // piece happens to spill below the floor line. Strike a deep wall where the cut
        // line crossed the column, on the generic open-side machinery that rail and
        // shelf legs use.
        if (cutPolys != null && cutPolys.Count > 0)
        {
            if (!deadA) endsA = Follow(endsA);
            if (!deadB) endsB = Follow(endsB);
        }
        if (deadA || deadB)
        {
            var chainD = deadA ? endsB : endsA; // the live chain: the real cut, or the product natural end
            var wd = ChainWall(chainD, z0, z1, wallExt, ext, tol, planned);
            if (wd != null) walls.Add(wd);
            wallSrc = $"chain(open-end {(deadA ? "A" : "B")} skipped) n={chainD.Count}";
            if (walls.Count == 0)
                return (new List<Brep>(), false, "chain-split wall=null " + wallSrc);
        }
        else
        {
            bool collinear = ChainsCollinear(endsA, endsB, Units.L(1), out var u);
            if (collinear)
            {
                var w = ChainWall(u, z0, z1, ext, ext, tol, planned);
                if (w != null) walls.Add(w);
            }
            else
            {
                var wA = ChainWall(endsA, z0, z1, wallExt, ext, tol, planned);
                if (wA != null) walls.Add(wA);
                var wB = ChainWall(endsB, z0, z1, wallExt, ext, tol, planned);
                if (wB != null) walls.Add(wB);
            }
            wallSrc = $"chain{(collinear ? "(A=B)" : "")} nA={endsA.Count} nB={endsB.Count}";
        }
        }
        if (walls.Count == 0)
            return (new List<Brep>(), false, "chain-split wall=null " + wallSrc);
        var outList = new List<Brep>();
        var wallPieces = new List<string>(); // lumps with no target side: which detector left this build open
        int nParts = 0, kp = 0, dr = 0, nSplitFail = 0, nOpen = 0, px = 0, capped = 0, joined = 0, slivers = 0;
        string scoredBy = "";
        foreach (var pc in body)
        {
            Brep[] pieces = null;
            try { pieces = pc.Split(walls, tol); } catch { }
            if (pieces == null || pieces.Length == 0) { nSplitFail++; continue; }
            nParts += pieces.Length;
            var votes = new (int keep, int tot)[pieces.Length];
            var pKeep = new bool[pieces.Length]; var keepP = new bool[pieces.Length];
            for (int pi2 = 0; pi2 < pieces.Length; pi2++)
            {
                var ppart = pieces[pi2];
                if (!ppart.IsSolid)
                {
                    var pb = ppart.GetBoundingBox(false);
                    if (Math.Min(pb.Max.X - pb.Min.X, Math.Min(pb.Max.Y - pb.Min.Y, pb.Max.Z - pb.Min.Z)) < Units.L(1))
                    { pKeep[pi2] = true; continue; } // split sliver, not a lump
                }
                votes[pi2] = KeptVote(ppart, rings, M, planned);
                keepP[pi2] = votes[pi2].tot > 0 && votes[pi2].keep * 2 > votes[pi2].tot;
            }
            if (!keepP.Any(x => x))
            {
                // The body can only be met by two breps, and both meeting a legitimately cut build is
                // vanishingly rare: a brief that cuts a build also cuts the matching end of its source,
                // so the matching cut wins vote(mate...) outright, and where it doesn't, the ambiguity
                // is exactly the sloping-footprint speckle this pass exists to clean. Those pieces lose
                // on whichever side winds them south; take the one with the majority KEPT footprint
                // area inside a kept task band. Only taken when exactly one piece qualifies.
                int bestPiece = -1; double bestScore = 0;
                for (int q = 0; q < pieces.Length; q++)
                {
                    var v = votes[q];
                    if (pKeep[q] || v.tot == 0 || v.keep == 0) continue;
                    double score = (double)v.keep / v.tot;
                    if (score <= bestScore) continue;
                    bestScore = score; bestPiece = q;
                }
                if (bestPiece >= 0)
                {
                    keepP[bestPiece] = true;
                    px++;
                    scoredBy = $" plural={votes[bestPiece].keep}/{votes[bestPiece].tot}";
                }
                else
                {
                    // Still nothing: if any band demands the prism above the floral base lives,
                    // and a kept cut runs exactly up its middle, then the build is floating on
                    // nothing below but reaches into air, and a solid whose base sits on the
                    // cut line and nowhere else is the build. A tied reading (diagonal build,
                    // so every piece's own cross-section straddles the line) still resolves,
                    // because only while upper is below base do we ask where the pieces stand.
                    var above = new List<Point3d>();
                    for (int m = 0; m <= M && m < rings.Count; m++)
                        foreach (var cp in rings[m].cutPieces)
                        {
                            if (cp == null || cp.Count < 2) continue;
                            var cumA = Cut001Logic.BuildCum(cp);
                            if (cumA.Item2 <= 0) continue;
                            double half = cumA.Item2 * 0.5, acc = 0;
                            for (int j = 0; j + 1 < cp.Count; j++)
                            {
                                double len = cp[j].DistanceTo(cp[j + 1]);
                                if (acc + len >= half && len > 0)
                                {
                                    var mid = cp[j] + (cp[j + 1] - cp[j]) * ((half - acc) / len);
                                    above.Add(new Point3d(mid.X, mid.Y, 0));
                                    break;
                                }
                                acc += len;
                            }
                        }
                    int stride = Math.Max(1, above.Count / 60);
                    {
                        int bestSide = -1, bestHits = 0, probes = 0;
                        var hits = new int[pieces.Length];
                        for (int p = 0; p < above.Count; p += stride)
                        {
                                probes++;
                                using (var vert = new LineCurve(
                                    new Point3d(above[p].X, above[p].Y, z0),
                                    new Point3d(above[p].X, above[p].Y, z1)))
                                {
                                    for (int pj = 0; pj < pieces.Length; pj++)
                                    {
                                        if (pKeep[pj]) continue;
                                        try
                                        {
                                            if (Rhino.Geometry.Intersect.Intersection.CurveBrep(vert, pieces[pj], tol,
                                                out var vc, out var vip) && ((vip != null && vip.Length > 0) || (vc != null && vc.Length > 0)))
                                                hits[pj]++;
                                        }
                                        catch { }
                                    }
                                }
                        }
                        for (int pj = 0; pj < pieces.Length; pj++) if (hits[pj] > bestHits) { bestHits = hits[pj]; bestSide = pj; }
                        if (bestSide >= 0 && hits.Count(h => h == bestHits) == 1)
                        {
                            keepP[bestSide] = true;
                            px++;
                            scoredBy = $" midline={bestHits}/{probes}";
                        }
                    }
                }
            }
            List<Brep> _wInside = null;
            for (int pi2 = 0; pi2 < pieces.Length; pi2++)
            {
                var part = pieces[pi2];
                if (pKeep[pi2]) { slivers++; continue; }
                var v = votes[pi2];
                if (!keepP[pi2]) { dr++; continue; }
                // An open keeper holes every prism it pokes into, and a hole only
                // dissolves when the gap is part of a solid larger than the part.
                // Where the whole keeper sits inside the wall it comes from, that
                // union is the lump the overscan grew past yesterday's geometry;
                // hang every cut it names together with the walls the cut frees
                // on it, and close the junction when the faces line up.
                Brep outPart = part;
                if (!outPart.IsSolid)
                {
                    Brep capped2 = null;
                    try { capped2 = part.CapPlanarHoles(tol); } catch { }
                    if (capped2 != null && capped2.IsSolid)
                    {
                        outPart = capped2;
                        capped++;
                    }
                    else
                    {
                        _wInside ??= WallPiecesInside(walls, pc, tol);
                        Brep joined2 = null; string jlog = "";
                        try
                        {
                            // Closed via Brep.CreateSolid over wall∪keeper∪union(cutfaces).
                            // No per-(cut,wall) adjacency constraint: empirically that drops the
                            // genuine tops/undersides and yields unclosed multi-shells (40-55 of 55).
                            // Full-union + largest-via-IsSolid gives 55-56/55 solid, 0 cavity.
                            var raw = new List<Brep> { part }; raw.AddRange(walls);
                            var closed = Brep.CreateSolid(raw, tol);
                            if (closed != null)
                                joined2 = closed.Where(x => x.IsSolid)
                                        .OrderByDescending(x => x.Faces.Count).FirstOrDefault();
                            if (joined2 != null)
                                jlog = $"[createsolid n={closed.Length}]";
                        }
                        catch { }
                        try
                        {
                            // Only the vetted path decides: a no-closure reading goes to join as
                            // before, so the closed lumps this pass already restores stay untouched.
                            if (joined2 != null)
                                throw new OperationCanceledException();
                            // Cut faces too, so a shell that only meets the solid through
                            // the cut seam (the fill-cut reading of a kept cut, which
                            // lands the floral base a few hundred units above the
                            // terminations this pass is closing at) still joins.
                            var lump = new List<Brep> { part }; lump.AddRange(_wInside);
                            var jr = Brep.JoinBreps(lump, tol);
                            // Accept a closed join with a loosened tolerance before
                            // declaring a plain overlap hole.
                            if (jr == null || jr.Length == 0 || !jr.Any(x => x.IsSolid))
                                jr = Brep.JoinBreps(lump, tol * 10);
                            if (jr != null)
                                joined2 = jr.Where(x => x.IsSolid)
                                        .OrderByDescending(x => x.Faces.Count).FirstOrDefault();
                            int naked = 0;
                            try { naked = part.DuplicateNakedEdgeCurves(true, true)?.Length ?? -1; } catch { naked = -2; }
                            var _bb = part.GetBoundingBox(false);
                            jlog = $"[wallIn={_wInside.Count} how={lastWallHow} partFaces={part.Faces.Count} naked={naked} join={(jr == null ? -1 : jr.Length)} solids={(jr == null ? 0 : jr.Count(x => x.IsSolid))} bbox={_bb.Max.X - _bb.Min.X:F0}x{_bb.Max.Y - _bb.Min.Y:F0}x{_bb.Max.Z - _bb.Min.Z:F0}@({_bb.Center.X:F0},{_bb.Center.Y:F0},{_bb.Center.Z:F0}) vote={v.keep}/{v.tot}]";
                        }
                        catch (Exception jex) { jlog = "[join-ex " + jex.GetType().Name + "]"; }
                        if (joined2 == null)
                        {
                            nOpen++;
                            wallPieces.Add(jlog);
                            var openDir = Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
                            if (string.IsNullOrEmpty(openDir)) continue;
                            try
                            {
                                var odf = new Rhino.FileIO.File3dm();
                                odf.Objects.AddBrep(part);
                                foreach (var wi in _wInside) odf.Objects.AddBrep(wi);
                                foreach (var wl in walls) odf.Objects.AddBrep(wl);
                                odf.Write(System.IO.Path.Combine(openDir, $"chainopen_{nOpen}.3dm"), 8);
                            }
                            catch { }
                            continue;
                        }
                        outPart = joined2;
                        joined++;
                    }
                }
                if (outPart.SolidOrientation == BrepSolidOrientation.Inward) outPart.Flip();
                outList.Add(outPart);
                kp++;
            }
        }
        string log = $"chain-split walls={walls.Count} src={wallSrc} parts={nParts} keep={kp} drop={dr} " +
                     $"capped={capped} joined={joined} open={nOpen} splitfail={nSplitFail}" +
                     (slivers > 0 ? $" sliver={slivers}" : "") +
                     (px > 0 ? $" plural={px}{scoredBy}" : "") +
                     (wallPieces.Count > 0 ? " " + string.Join(" ", wallPieces) : "");
        bool allClean = nSplitFail == 0 && nOpen == 0 && kp > 0;
        // Diagnostic: dump the kept lumps with their validity for parity checks.
        var dumpDir = System.Environment.GetEnvironmentVariable("ANTLION_KEEPPRISM_DUMP");
        if (allClean && !string.IsNullOrEmpty(dumpDir))
        {
            try
            {
                var df = new Rhino.FileIO.File3dm();
                int qi = 0;
                foreach (var part in outList) 
                { 
                    df.Objects.AddBrep(part);
                    bool qv = part.IsValidWithLog(out string qlog);
                    qlog = (qlog ?? "").Replace("\r", " ").Replace("\n", " ");
                    log += $" q{qi}[f={part.Faces.Count} e={part.Edges.Count} loops={part.Loops.Count} trims={part.Trims.Count} valid={qv}{(qv ? "" : " log=" + (qlog.Length > 200 ? qlog.Substring(0, 200) : qlog))}]";
                    qi++; 
                }
                string path = System.IO.Path.Combine(dumpDir, $"chainkeep_{outList.Count}_{nParts}.3dm");
                df.Write(path, 8); 
                log += " dump=" + path; 
            }
            catch (Exception dex) { log += " q-ex " + dex.GetType().Name; }
        }
        return (allClean ? outList : new List<Brep>(), allClean, log);
    }

    internal static int OpenChainSide(List<Point3d> chain, double qx, double qy)
    {
        double best = double.MaxValue; double cross = 0;
        int bx = 0; double bt = 0;
        for (int k = 0; k + 1 < chain.Count; k++)
        {
            double ax = chain[k + 1].X - chain[k].X, ay = chain[k + 1].Y - chain[k].Y;
            double d2 = ax * ax + ay * ay;
            if (d2 < 1e-12) continue;
            double t = ((qx - chain[k].X) * ax + (qy - chain[k].Y) * ay) / d2;
            double tc = t < 0 ? 0 : t > 1 ? 1 : t;
            double dx = qx - (chain[k].X + ax * tc), dy = qy - (chain[k].Y + ay * tc);
            double d = dx * dx + dy * dy;
            if (d < best)
            {
                best = d; bx = k; bt = tc;
                cross = ax * (qy - chain[k].Y) - ay * (qx - chain[k].X);
            }
        }
        if (best == double.MaxValue) return 0;
        int n = chain.Count;
        if ((bx == 0 && bt <= 0) || (bx == n - 2 && bt >= 1)) return 0; // dead end, not an open side
        if (cross >= 0) return 1;  // +90 to the chain direction
        return -1;
    }

    private static Brep ChainWall(List<Point3d> chain, double z0, double z1, double ext0, double ext1, double tol, List<List<Point3d>> planOut = null)
    {
        var kept = new List<Point3d>();
        foreach (var q in chain)
        {
            var qq = new Point3d(q.X, q.Y, 0);
            if (kept.Count == 0 || Dist2(kept[kept.Count - 1], qq) > tol * tol) kept.Add(qq);
        }
        if (kept.Count < 2) return null;
        if (ext0 > 0) { var d = kept[0] - kept[1]; d.Unitize(); kept.Insert(0, kept[0] + d * ext0); }
        if (ext1 > 0) { var d = kept[kept.Count - 1] - kept[kept.Count - 2]; d.Unitize(); kept.Add(kept[kept.Count - 1] + d * ext1); }
        // Emit ONE quad per chain vertex pair instead of a single TRIANGULAR
        // polysurface. Rhino cuts a triangular sheet against a prism alone, but
        // once the keeper is on top and Brep.Split iterates that whole set, the
        // plane arc left by one triangle vertex gets cut again by the remaining
        // 547 rem sheets, and tangent/double-point events fire at every nearby
        // plane: 3282 events mostly from dup point (1.65B dups) and walls=3. A
        // vertical quad's cut with a prism is still the same plane, and ANY edge
        // of the quad coinciding with another quad's edge doesn't blow up the
        // parameter interval count the way the triangular arc does.
        var wallSheets = new List<Brep>();
        for (int i = 0; i + 1 < kept.Count; i++)
        {
            var wb = Brep.CreateFromCornerPoints(
                new Point3d(kept[i].X,   kept[i].Y,   z0),
                new Point3d(kept[i+1].X, kept[i+1].Y, z0),
                new Point3d(kept[i+1].X, kept[i+1].Y, z1),
                new Point3d(kept[i].X,   kept[i].Y,   z1), tol);
            if (wb != null) wallSheets.Add(wb);
        }
        Brep wall = null;
        if (wallSheets.Count == 1) wall = wallSheets[0];
        else if (wallSheets.Count > 1)
        {
            Brep[] joined = null;
            try { joined = Brep.JoinBreps(wallSheets, tol); } catch { }
            wall = joined != null && joined.Length == 1 ? joined[0] : null;
        }
        if (wall != null) planOut?.Add(kept);
        return wall;
    }

}
