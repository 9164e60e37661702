/*
 * Turns each 2D tier's seat curves into ring polylines, clips them to that tier's quad footprints
 * if it has any, and works out one height per section row. It then trims removed rings and stores
 * the results in per-tier maps (ringsOf, zOf, br.tread_z and related maps) that the rest of the
 * run shares. OverlapPreflight reads ringsOf and zOf, so it must run after LoadTierRings. Problems
 * and diagnostics go to warnings, dbg, focalNotes and rowsCutNotes rather than stopping the run,
 * and msRings and msOverlap hold the timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            void LoadTierRings()
            {
                sw = Stopwatch.StartNew();
                for (int k = 0; k < sr.sections.Count; k++)
                    br.tread_z.Add(new List<double>());
                foreach (var t in sr.stand2d?.tiers ?? new List<Stand2DTier>())
                {
                    if (t == null) continue;
                    if (t.seat_curves.Count < 2) { warnings.Add($"tier {t.tier_index} has fewer than 2 tread rings — nothing to build, skipped."); continue; }
                    int ti = t.tier_index;
                    // This range check guards the sr.sections[ti] lookup below; the warnings count
                    // tiers from one.
                    if (ti < 0 || ti >= sr.sections.Count) { warnings.Add($"tier {ti + 1} has no matching section — skipped."); continue; }
                    StandSection sec = sr.sections[ti];
                    if (sec?.rows == null || sec.rows.Count == 0) { warnings.Add($"tier {ti + 1} section has no rows — skipped."); continue; }

                    var polys = new List<RingW>();
                    bool convOk = true;
                    for (int k = 0; k < t.seat_curves.Count; k++)
                    {
                        // A removed row still adds a null placeholder, so polys[k] stays aligned
                        // with seat_curves[k]; Trim and the back-ring loop below rely on that
                        // alignment.
                        if (t.RowRemoved(k)) { polys.Add(null); continue; }
                        var pts = SeatLogic.PolylinePts(t.seat_curves[k]);
                        if (pts == null) { convOk = false; break; }
                        var rw = new Build001Logic.RingW { pts0 = pts, closed0 = SeatLogic.IsClosedPts(pts) };
                        // seat_curve_pieces: the pieces of the ring, if any.
                        var pcs = (t.seat_curve_pieces != null && k < t.seat_curve_pieces.Count)
                            ? t.seat_curve_pieces[k] : null;
                        if (pcs != null)
                            foreach (var pc in pcs)
                            {
                                var pp = SeatLogic.PolylinePts(pc);
                                if (pp != null && pp.Count >= 2) rw.cutPieces.Add(pp);
                            }
                        // With no usable pieces, the whole ring becomes its only cut piece.
                        if (rw.cutPieces.Count == 0) rw.cutPieces.Add(pts);
                        // pieces starts as the same list as cutPieces; clipping replaces only
                        // pieces, so cutPieces keeps the unclipped shape for the overlap check and
                        // parentOpenMultiOf.
                        rw.pieces = rw.cutPieces;
                        polys.Add(rw);
                    }
                    if (!convOk) { warnings.Add($"tier {ti + 1} ring polyline conversion failed — skipped."); continue; }

                    // Each ring is clipped to the tier's quad footprint before the sweep.
                    if (vomQuadsOf.TryGetValue(ti, out var q0) && q0.Count > 0)
                    {
                        foreach (var w in polys)
                        {
                            if (w == null) continue;
                            var clipped = Cut002Logic.SplitByFootprint(w.cutPieces, (x, y) => InQuads(q0, x, y), false);
                            // A ring counts as clipped when the returned list differs in length or
                            // holds a different list object at any position.
                            bool diff = clipped.Count != w.cutPieces.Count;
                            if (!diff) for (int ci = 0; ci < clipped.Count; ci++) if (!ReferenceEquals(clipped[ci], w.cutPieces[ci])) { diff = true; break; }
                            if (diff) vomClipRings++;
                            w.pieces = clipped;
                        }
                    }
                    var zl = new List<double>();
                    Point3d? focalResolved;
                    // With no focal curve, focalResolved is null; GetFocalPointAtPlane can also
                    // give no value, and both cases take the fallback below.
                    if (sec.focal_curve == null) focalResolved = null;
                    else focalResolved = SectionBehavior.GetFocalPointAtPlane(sec.focal_curve, sec.section_plane, 0);
                    if (focalResolved.HasValue)
                    {
                        // Each row's height is its nosing point minus the focal point, projected
                        // on the section plane's Y axis; a nosing 3 units above the focal point
                        // along Y gives 3.
                        var yAxis = sec.section_plane.YAxis;
                        foreach (var rw in sec.rows)
                            zl.Add(Vector3d.Multiply(rw.nosing_point - focalResolved.Value, yAxis));
                    }
                    else
                    {
                        // Fallback: heights measured from row 0 along the Y axis.
                        warnings.Add($"tier {ti + 1} focal point unresolved — heights measured from row0 (fallback).");
                        var yAxis = sec.section_plane.YAxis;
                        // Row 0 takes its riser_height (0 if unset), and every other row adds its
                        // Y-projected offset from row 0's nosing: z0 = 0.4 and a nosing 0.9 higher
                        // gives 1.3.
                        double z0 = sec.rows[0].riser_height ?? 0;
                        var n0 = sec.rows[0].nosing_point;
                        foreach (var rw in sec.rows)
                            zl.Add(z0 + Vector3d.Multiply(rw.nosing_point - n0, yAxis));
                    }
                    focalNotes.Add($"t{ti}:focal=" + (focalResolved.HasValue ? $"({focalResolved.Value.X:F0},{focalResolved.Value.Y:F0},{focalResolved.Value.Z:F0})" : "null") + $" origin=({sec.section_plane.Origin.X:F0},{sec.section_plane.Origin.Y:F0},{sec.section_plane.Origin.Z:F0}) n0=({sec.rows[0].nosing_point.X:F0},{sec.rows[0].nosing_point.Y:F0},{sec.rows[0].nosing_point.Z:F0}) Y=({sec.section_plane.YAxis.X:F2},{sec.section_plane.YAxis.Y:F2},{sec.section_plane.YAxis.Z:F2}) z0=" + (zl.Count > 0 ? zl[0].ToString("F0") : "-"));
                    // A tier is expected to have one more ring than it has rows; a mismatch is
                    // only recorded here.
                    if (t.seat_curves.Count != sec.rows.Count + 1) warnings.Add($"tier {ti + 1} ring count {t.seat_curves.Count} != rows+1 ({sec.rows.Count + 1}) — clamped.");
                    // First and last heights of the untrimmed tier, stored before any cut removes
                    // rows.
                    if (zl.Count > 0) { zTopFullOf[ti] = zl[zl.Count - 1]; zFrontFullOf[ti] = zl[0]; }

                    // The summary lists the indices of null (removed) rings so the cut note can be
                    // compared with them.
                    string pre = zl.Count > 0
                        ? $"pre z={zl.Count}[{zl[0]:F0}..{zl[zl.Count - 1]:F0}] rings={polys.Count} null@{string.Join(",", polys.Select((w, ix) => (w, ix)).Where(e => e.w == null).Select(e => e.ix))}"
                        : "pre z=0";
                    // Trim reports how many rings were cut at the front and back and which middle
                    // rows were cut. The callback rebuilds a whole, unclipped ring from the
                    // original seat curve for a given row index, and returns null if conversion
                    // fails.
                    var trimmed = RemovedRings.Trim(polys, zl, true, out int frontCut, out int backCut, out List<int> midCut, rowIdx =>
                    {
                        var full = SeatLogic.PolylinePts(t.seat_curves[rowIdx]);
                        if (full == null) return null;
                        var whole = new RingW { pts0 = full, closed0 = SeatLogic.IsClosedPts(full) };
                        whole.cutPieces.Add(full);
                        whole.pieces = whole.cutPieces;
                        return whole;
                    });
                    frontCutOf[ti] = frontCut;
                    if (frontCut + backCut + midCut.Count > 0)
                        rowsCutNotes.Add($"t{ti}:{pre} → front={frontCut} back={backCut} mid={midCut.Count} z0=" + (zl.Count > 0 ? zl[0].ToString("F0") : "-"));
                    if (midCut.Count > 0)
                        warnings.Add($"tier {ti + 1} row(s) {string.Join(",", midCut)} were fully cut away but rows behind them remain - "
                            + "a stand cannot have a gap, so those rows were rebuilt whole. Extend cut_curve past the back of the stand.");
                    // Fewer than two rings cannot bound even one tread.
                    if (trimmed.Count < 2) { warnings.Add($"tier {ti + 1} has no rows left after the cut — skipped."); continue; }

                    // Keeps the original polylines of the cut front and back rings. The back range
                    // is the last backCut indices of polys: 10 rings with backCut 2 gives k = 8
                    // and 9.
                    if (frontCut > 0 || backCut > 0)
                    {
                        var frontRings = new List<List<Point3d>>();
                        var backRings = new List<List<Point3d>>();
                        for (int k = 0; k < frontCut && k < t.seat_curves.Count; k++)
                        {
                            var rp = SeatLogic.PolylinePts(t.seat_curves[k]);
                            if (rp != null && rp.Count >= 2) frontRings.Add(rp);
                        }
                        for (int k = Math.Max(0, polys.Count - backCut); k < polys.Count && k < t.seat_curves.Count; k++)
                        {
                            var rp = SeatLogic.PolylinePts(t.seat_curves[k]);
                            if (rp != null && rp.Count >= 2) backRings.Add(rp);
                        }
                        removedRingsOf[ti] = (frontRings, backRings);
                    }
                    // True when every non-null ring is open, and true for an empty list; the multi
                    // flag also requires more than one cut piece per ring.
                    parentOpenOf[ti] = trimmed.All(w => w == null || !w.closed0);
                    parentOpenMultiOf[ti] = trimmed.All(w => w == null || (!w.closed0 && w.cutPieces.Count > 1));
                    ringsOf[ti] = trimmed;
                    zOf[ti] = zl;
                    br.tread_z[ti] = zl;
                }
                msRings = sw.ElapsedMilliseconds;
                // The Z table also lists the differences between neighbouring heights: z=[0 0.4
                // 0.8] gives Δ=[0.4 0.4].
                foreach (var dz in zOf.OrderBy(k => k.Key))
                    dbg.Add($"Z-TABLE t{dz.Key} z=[{string.Join(" ", dz.Value.Select(v => v.ToString("F1")))}]" +
                        $" Δ=[{string.Join(" ", dz.Value.Zip(dz.Value.Skip(1), (a, b) => (b - a).ToString("F1")))}]");
                if (vomClipRings > 0)
                    dbg.Add($"VOM-CLIP rings={vomClipRings} (tiers with rects: {string.Join(",", vomQuadsOf.Keys.OrderBy(k => k))})");
                int vomZero = 0, vomNull = 0, vomNoTier = 0;
                var vomRawByTier = new System.Collections.Generic.Dictionary<int, int>();
                // A rect with no tier entry, or a negative one, is counted apart; rawByTier still
                // counts null rects, and polylines under four points count as bad.
                for (int vi = 0; vi < sr.vom_rects.Count; vi++)
                {
                    // vom_tier can be shorter than vom_rects; a missing entry reads as -1.
                    int vt = vi < sr.vom_tier.Count ? sr.vom_tier[vi] : -1;
                    if (vt < 0) { vomNoTier++; continue; }
                    vomRawByTier[vt] = vomRawByTier.TryGetValue(vt, out var rc) ? rc + 1 : 1;
                    if (sr.vom_rects[vi] == null) { vomNull++; continue; }
                    var p = SeatLogic.PolylinePts(sr.vom_rects[vi]);
                    if (p == null || p.Count < 4) vomZero++;
                }
                dbg.Add($"VOM-SRC rects={sr.vom_rects.Count} tierList={sr.vom_tier.Count} rawByTier=[{string.Join(",", vomRawByTier.OrderBy(k => k.Key).Select(kv => $"{kv.Key}:{kv.Value}"))}] nullRect={vomNull} badPolyline={vomZero} tier<0={vomNoTier} → quadTiers=[{string.Join(",", vomQuadsOf.OrderBy(k => k.Key).Select(kv => $"{kv.Key}:{kv.Value.Count}"))}]");

                // Even-odd ray casting: each polygon edge that crosses the horizontal line at y to
                // the right of x toggles inside, and b trails a as the previous vertex, wrapping
                // to the last. The (ya > y) != (yb > y) test skips horizontal edges, which also
                // keeps yb - ya from being zero. A point in any quad returns true.
                static bool InQuads(List<List<(double, double)>> quads, double x, double y)
                {
                    foreach (var quad in quads)
                    {
                        bool inside = false;
                        for (int a = 0, b = quad.Count - 1; a < quad.Count; b = a++)
                        {
                            var (xa, ya) = quad[a];
                            var (xb, yb) = quad[b];
                            if ((ya > y) != (yb > y) && x < (xb - xa) * (y - ya) / (yb - ya) + xa) inside = !inside;
                        }
                        if (inside) return true;
                    }
                    return false;
                }
            }
            private void OverlapPreflight()
            {
                var fSw = Stopwatch.StartNew();
                // Any exception skips the overlap check instead of failing the build; the skip is
                // logged to dbg and to bodyNotes, which is updated under the sync lock.
                try
                {
                    // The merge map is used only when the metadata entry is a List<int>; otherwise
                    // null is passed.
                    List<int> mergeMap = (sr.metadata != null && sr.metadata.TryGetValue("merge_tier_map", out var mtm))
                        ? (mtm as List<int>) : null;
                    // Passes each tier's unclipped cutPieces, ordered by tier index.
                    var ringsList = ringsOf.OrderBy(k => k.Key).Select(kv => (kv.Key, kv.Value.Select(w => w.cutPieces).ToList())).ToList();
                    StandOverlapLogic.Check(ringsList, zOf, slab, sr.axis,
                        mergeMap, dbg, ovCands);
                }
                catch (Exception ovEx) { dbg.Add("OVERLAP check skipped: " + ovEx.GetType().Name + ": " + ovEx.Message); lock (sync) bodyNotes.Add("overlap-check skipped (" + ovEx.GetType().Name + ")"); }
                // Set whether or not the check threw.
                msOverlap = fSw.ElapsedMilliseconds;
            }
        }
    }
}
