using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            // --- Per-tier solid build state: each tier is built independently (parallel) ---
            private sealed partial class SbdTier
            {
                private void CheckOutputs() {
                    // Fail-fast completion check (sequential, post-build): surface cutter failures
                    // so every opening that was requested is confirmed to have been cut.
                    if (nFpBoxFail > 0)  wLoc.Add($"tier {ti + 1} {nFpBoxFail} cut footprint(s) could not be turned into a cutter — those openings are not cut into the body.");
                    if (nVomBoxFail > 0) wLoc.Add($"tier {ti + 1} {nVomBoxFail} vomitory box(es) failed — those vomitories do not pass through the body.");
                    if (nFpRowCut   > 0) lock (sync) bodyNotes.Add($"t{ti} fp-rowcut={nFpRowCut}");
                    // Gate output solids in THIS tier's parallel thread: repair any invalid
                    // breps and warn on open solids (per-tier naked-edge count).
                    var tCk = Stopwatch.StartNew();
                    var outgated = new List<(int t, Brep b)>();
                    int nNaked = 0, maxNaked = 0, nBad = 0, nRep = 0;
                    foreach (var bp in cur) {
                        Brep bF = bp;
                        if (!bF.IsValid) {
                            var fx = bF.DuplicateBrep(); bool re = false;
                            // Repair runs on a duplicate, so a failed repair never alters the
                            // original brep; any exception from Repair is treated as a failed
                            // repair.
                            try { re = fx.Repair(JoinTol) && fx.IsValid; } catch { re = false; }
                            // A repaired brep replaces the original only when Repair reports
                            // success and the result also passes IsValid.
                            if (re) { bF = fx; nRep++; dLoc.Add($"SBD[{ti}] out invalid → Repair ok"); }
                            else { nBad++; dLoc.Add($"SBD[{ti}] out INVALID (Repair failed) f{bF.Faces.Count}"); }
                        }
                        // Naked edges belong to only one face; every brep's count is logged, and
                        // the largest is kept for the open-solid warning.
                        int nd = bF.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
                        dLoc.Add($"SBD[{ti}] out {(bF.IsSolid ? "T" : "F")}/f{bF.Faces.Count}/n{nd}");
                        // Invalid breps whose repair failed are still counted here and still
                        // passed on in outgated, so they reach results alongside the warning.
                        if (!bF.IsSolid) nNaked++;
                        if (nd > maxNaked) maxNaked = nd;
                        outgated.Add((ti, bF));
                    }
                    if (nNaked > 0) wLoc.Add($"tier {ti + 1} {nNaked} of {cur.Count} solids are not closed (max {maxNaked} naked edges) - see debug.");
                    if (nBad > 0) wLoc.Add($"tier {ti + 1} {nBad} of {cur.Count} solids are INVALID (IsValid=false, repair failed) - downstream cuts, railings and volumes will be wrong. Check the Cut curve and Keep Side; see debug.");
                    else if (nRep > 0) dLoc.Add($"SBD[{ti}] {nRep} solid(s) repaired");
                    // Each tier writes only its own slot pi, so the parallel tiers share no list
                    // and need no lock here.
                    results[pi] = outgated;
                    // The check time is added atomically because several tiers add to the same
                    // total at once.
                    Interlocked.Add(ref S._tkChk, tCk.ElapsedTicks);
                    dLoc.Add($"SBD[{ti}] TIER-TIME diff={Ms(tD):F0} inter={Ms(tI):F0} mergeFaces={Ms(tM):F0} clean={Ms(tC):F0}ms");
                    // Warnings and debug lines are collected locally first, then copied to the
                    // shared lists in one locked step per tier.
                    lock (sync) { warnings.AddRange(wLoc); dbg.AddRange(dLoc); }
                } // closes CheckOutputs
                // XY offset from p to the nearest point of the ring outline, or from the
                // fallback centre (bcxR, bcyR) to p when there is no ring outline.
                private static (double dx, double dy) RingOffset(Point3d p, List<Point3d> ringO, double bcxR, double bcyR) {
                    // With a ring outline the offset points from p to the outline; without one it
                    // points from the centre to p, the opposite sense.
                    if (ringO != null) { var cpp = ClosestOnPolyline2D(p, ringO); return (cpp.X - p.X, cpp.Y - p.Y); }
                    return (p.X - bcxR, p.Y - bcyR);
                }
                // Subtract the cutter from every body piece: pieces the boolean splits are
                // replaced by the result, pieces wholly inside the cutter are dropped, and
                // anything ambiguous is kept and flagged.
                private static (List<Brep> pieces, int dropped, int splits, bool unverified) SubtractCutter(List<Brep> body, Brep ct) {
                    var ok = new List<Brep>(); int dropped = 0, splits = 0; bool unverified = false;
                    foreach (var s in body) {
                        Brep[] d = null; bool excThrown = false;
                        try { d = Brep.CreateBooleanDifference(new[] { s }, new[] { ct }, JoinTol); }
                        catch { excThrown = true; d = null; }
                        // Any non-empty result counts as a split, even if the cutter removed
                        // nothing or the piece came back as several parts.
                        if (d != null && d.Length > 0) { ok.AddRange(d); splits++; }
                        else {
                            // An empty or failed difference is ambiguous: the cutter may have
                            // missed the piece or swallowed it, so vertices decide.
                            int insideV = 0, totalV = 0;
                            if (!excThrown) foreach (var v in s.Vertices) { totalV++; if (ct.IsPointInside(v.Location, Tol, false)) insideV++; }
                            // A piece is dropped only when every vertex lies inside the cutter and
                            // the volume check agrees; a piece with no vertices is never dropped.
                            if (!excThrown && totalV > 0 && insideV == totalV && IsMostlyInsideCutter(s, ct)) dropped++; // piece fully inside the cutter -> truly removed
                            else if (!excThrown && insideV == 0 && !Touches(s, ct)) ok.Add(s); // cutter leaves the piece intact -> still material
                            else { ok.Add(s); unverified = true; } // ambiguous (boolean exception or partial overlap) -> keep + flag for review, never silently discard
                        }
                    }
                    return (ok, dropped, splits, unverified);
                }
                // true when at least 99% of the piece's volume overlaps the cutter; also true
                // when the overlap or the piece volume cannot be measured.
                private static bool IsMostlyInsideCutter(Brep piece, Brep cutter) {
                    try {
                        var overlap = Brep.CreateBooleanIntersection(new[] { piece }, new[] { cutter }, JoinTol);
                        // An empty intersection here is read as "inside", matching the rule that a
                        // failed measurement favours removal.
                        if (overlap == null || overlap.Length == 0) return true;
                        double pv = 0; double ov = 0;
                        var pvm = VolumeMassProperties.Compute(piece);
                        if (pvm == null) return true; // can't measure
                        pv = Math.Abs(pvm.Volume);
                        foreach (var o in overlap) { var om = VolumeMassProperties.Compute(o); if (om != null) ov += Math.Abs(om.Volume); }
                        // Example: a piece of 10 m³ needs at least 9.9 m³ of overlap; a zero or
                        // negative piece volume also returns true.
                        return pv <= 0 || ov >= pv * 0.99;
                    } catch { return true; }
                }
                // true when the two breps intersect or touch (or the test fails);
                // false when their boxes are disjoint or no intersection is found
                private static bool Touches(Brep a, Brep b) {
                    try {
                        // The disjoint-box test is a cheap early exit before the costlier BrepBrep
                        // intersection.
                        if (!BoundingBox.Intersection(a.GetBoundingBox(false), b.GetBoundingBox(false)).IsValid) return false;
                        // Touching needs at least one intersection curve or point; a call that
                        // succeeds but finds neither returns false.
                        return Intersection.BrepBrep(a, b, JoinTol, out var cv, out var pt) && ((cv != null && cv.Length > 0) || (pt != null && pt.Length > 0));
                    } catch { return true; }
                }
                /// <summary>
                /// Kind codes starting with "GLOBAL" map to "Cut footprint"; unknown codes fall
                /// back to "cutter".
                /// </summary>
                private static string CutterKindLabel(string k) { return k == "VOM" ? "vomitory opening" : k.StartsWith("GLOBAL") ? "Cut footprint" : k == "OPENING" ? "Opening Cut footprint" : "cutter"; }
                private string CutterLabel(Brep c) { return cutterKindOf.TryGetValue(c, out string k) ? CutterKindLabel(k) : "cutter"; }
                private bool KeptRingOverCutter(Brep c) { return KeptRingOver(c, rings, M, JoinTol); }
                /// <summary>
                /// Compares against ti, the zero-based tier index, not the one-based number shown
                /// in warnings.
                /// </summary>
                private bool IsThisTier(string x) { int v; return int.TryParse(x, out v) && v == ti; }
            }
        }
    }
}
