using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Antlion.Contract;
using Rhino;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// Build 001 — the 3D BUILDER: takes a SeatResult and builds the volumetric seating decks, with HOLES cut by the
    /// SeatResult's stair / ramp / wheelchair cut features (SP-83 / SP-57).
    /// </summary>
    public partial class Build001Logic
    {
        static readonly bool VolDiag = false;
        private static Build001Logic.BuildStats S = new Build001Logic.BuildStats();

        private static readonly object BoolCacheLock = new object();
        private static readonly Dictionary<string, (List<Brep>, List<string>)> InterCache = new Dictionary<string, (List<Brep>, List<string>)>();
        private static readonly Dictionary<string, (List<Brep>, List<string>)> DiffCache = new Dictionary<string, (List<Brep>, List<string>)>();
        private static readonly Dictionary<string, (List<Brep>, List<string>)> StripCache = new Dictionary<string, (List<Brep>, List<string>)>();
        private static readonly Dictionary<string, (bool, int, int, List<Brep>, List<Brep>, List<string>, List<string>)> DeckCache
            = new Dictionary<string, (bool, int, int, List<Brep>, List<Brep>, List<string>, List<string>)>();
        private static readonly Dictionary<string, List<Brep>> RailPlateCache = new Dictionary<string, List<Brep>>();
        private static readonly Dictionary<object, Dictionary<string, long>> BoolCacheUse
            = new Dictionary<object, Dictionary<string, long>>(ReferenceEqualityComparer.Instance);


        #region deck-cut + shared helpers
        // ---------- deck-cut: subtract every cut footprint on this tier from this tier's whole-width deck (SP-83 / SP-57) ----
        //  For each cut_footprint with cut_fp_tier == dti, extrude it polygonal floor→just-below its obstruction tier top
        //  (or well above the deck) = an overlapping volume; BooleanDifference it off the tier's deck piece(s);
        //  inverted footprints keep only the part of the deck inside them; log+keep a failed cut (SP-27).
        private static List<Brep> ApplyWcDeckCuts(SeatResult sr, int dti, List<Brep> decks, Dictionary<int, List<double>> zOf, Dictionary<int, List<RingW>> ringsOf,
                                List<string> warnings, List<string> dbg, int frontCut, double slab = 0.0, bool skipPiercing = false)
        {
            // With no decks or no cut footprints the input list is returned as is, so callers may
            // get back the same list object they passed in.
            if (decks.Count == 0 || sr.cut_footprints == null || sr.cut_footprints.Count == 0) return decks;
            var zBase = zOf.TryGetValue(dti, out var zb) ? zb : null;              // this tier's per-column Z (1:1 with its rings)
            var rings = ringsOf.TryGetValue(dti, out var rr) ? rr : null;
            // Rings outnumber columns by one because each column lies between two rings; a missing
            // Z list or ring list gives zero columns, and later steps then fall back to the Z list
            // length or to a cut far above the deck.
            int nCols = (rings != null && zBase != null) ? Math.Min(zBase.Count, rings.Count - 1) : 0;   // C = rings.Count-1
            BoundingBox db = BoundingBox.Empty;
            foreach (var d in decks) db.Union(d.GetBoundingBox(false));
            // this tier's OWN obstruction
            int thisObst = -1;
            if (sr.sections != null && dti < sr.sections.Count) {
                // The tier's own obstruction row comes from the section's "wc_row" metadata,
                // shifted by frontCut into deck column indices; a negative or unparsable value
                // leaves it at -1.
                if (sr.sections[dti]?.metadata != null && sr.sections[dti].metadata.TryGetValue("wc_row", out string r) && int.TryParse(r, out int rn))
                    thisObst = rn >= 0 ? rn - frontCut : -1;
            }
            // NaN marks "no cap available": it stays NaN unless there is a positive slab and the
            // obstruction column has a Z value, and the solid-first cap below is applied only when
            // it is not NaN.
            double thisObstZ = (thisObst >= 0 && zBase != null && thisObst < zBase.Count && slab > 0)
                                ? zBase[thisObst] - slab : double.NaN;
            var cutters = new List<Brep>();          // normal obstruction holes → subtracted per piece
            var spanCut = new List<Brep>();          // inverted GLOBAL footprints → intersected together
            var curveCut = new List<Brep>();         // other inverted footprints → intersected one by one
            for (int i = 0; i < sr.cut_footprints.Count; i++) {
                if (i >= sr.cut_fp_tier.Count || sr.cut_fp_tier[i] != dti) continue;
                var fp = SeatLogic.PolylinePts(sr.cut_footprints[i]);
                if (fp == null || fp.Count < 4) continue;
                int tgtRow = i < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[i] : -1;   // obstruction centre-row
                // Target rows are shifted by frontCut; a footprint whose target ends up before the
                // first kept column is skipped rather than clamped to column zero.
                if (tgtRow >= 0) { tgtRow -= frontCut; if (tgtRow < 0) continue; }   // centre-rows beyond the deck (dropped by frontCut)
                string fpKind = i < sr.cut_fp_kind.Count ? sr.cut_fp_kind[i] : "OPENING";
                bool invert = i < sr.cut_fp_invert.Count && sr.cut_fp_invert[i];
                // In piercing-skip mode only footprints aimed at a row at least two columns in
                // front of this tier's obstruction are kept, or any targeted row when the tier has
                // no obstruction; untargeted footprints are always skipped.
                if (skipPiercing && !(tgtRow >= 0 && (thisObst < 0 || tgtRow < Math.Max(0, thisObst - 1)))) continue;
                // GLOBAL spans the whole run — grow it to the landing's inboard face.
                if (fpKind == "GLOBAL" && rings != null && nCols > 0) {
                    fp = ExpandGlobalFp(fp, rings, nCols,
                                        i < sr.cut_fp_split.Count ? sr.cut_fp_split[i] : -1, out _, out _);
                }
                double tgtZ;
                if (tgtRow >= 0 && zBase != null && zBase.Count > 0) {        // obstruction tier → just BELOW (1 mm air)
                    int tgtN = nCols > 0 ? nCols : zBase.Count;
                    // The target column is clamped into range, so an out-of-range row cuts to the
                    // last column's height instead of failing.
                    int c = Math.Min(Math.Max(tgtRow, 0), tgtN - 1);
                    // SP-58 OVERLAP: there must be material under the top face. With a slab the cut reaches the next
                    // column's deck less the slab (at least 1 mm past this column's deck).
                    tgtZ = (c + 1 <= tgtN - 1 && slab > 0) ? Math.Max(zBase[c] + Units.L(1), zBase[c + 1] - slab)
                                                            : zBase[c] + Units.L(50);                          // obstruction tier: 50 mm past its deck
                    if (tgtRow >= 0 && thisObst >= 0 && tgtRow < thisObst - 1 && !double.IsNaN(thisObstZ))
                        tgtZ = Math.Min(tgtZ, thisObstZ - Units.L(1));                 // solid-first cap: every cutter at
                                                                                    // most 1mm below its own tier's
                                                                                    // obstruction top
                    else if (tgtRow >= 0 && thisObst >= 0 && tgtRow >= thisObst - 1 && zBase != null && thisObst < zBase.Count)
                        tgtZ = Math.Max(tgtZ, zBase[thisObst] + Units.L(50)); // at+past this tier's own
                                                                                    // obstruction (the cutter
                                                                                    // reaches 50mm over)
                } else {                                                                // far above the deck
                    // With no target row the top is set 500 mm above the highest deck, so the
                    // prism goes through every piece.
                    tgtZ = db.Max.Z + Units.L(500);
                }
                // A cutter whose top is not above the deck bottom could not remove anything, so it
                // is never built.
                if (tgtZ <= db.Min.Z + Tol) continue;                                   // cutter top not above the deck bottom -> skip
                // The prism starts 100 mm below the lowest deck so the cut fully passes through
                // the bottom face and never leaves a coplanar skin.
                var pr = ExtrudeSolid(fp, db.Min.Z - Units.L(100), tgtZ - (db.Min.Z - Units.L(100)));
                if (pr == null) { dbg.Add($"WCDECK-CUT[{dti}] fp[{i}] prism failed"); continue; }
                // Inverted GLOBAL prisms are intersected together, other inverted prisms are
                // intersected one at a time, and normal prisms are subtracted.
                if (invert) { if (fpKind == "GLOBAL") spanCut.Add(pr); else curveCut.Add(pr); } else cutters.Add(pr);
            }
            if (cutters.Count == 0 && spanCut.Count == 0 && curveCut.Count == 0) return decks;
            var final = new List<Brep>();
            int drop = 0, keepNoOv = 0, inside = 0, fail = 0, cutInside = 0;
            foreach (var d in decks) {
                var dPieces = new List<Brep> { d };
                bool spanFail = false;
                if (spanCut.Count > 0) {
                    // A piece that touches no GLOBAL span cannot survive the keep-inside step, so
                    // it is dropped without running a boolean.
                    if (!BoxOverlapsAny(d, spanCut)) { drop++; continue; }
                    Brep[] cs = null;
                    try { cs = Brep.CreateBooleanIntersection(dPieces, spanCut, JoinTol); } catch { }
                    // A null result or an exception counts as a failed cut; the whole original
                    // piece is then emitted uncut, as the summary comment says.
                    if (cs == null) spanFail = true;
                    else if (cs.Length == 0) {
                        // An empty intersection is ambiguous: the piece may lie wholly inside the
                        // span, in which case it is kept, or wholly outside it, in which case it
                        // is dropped.
                        if (!DeckInsidePrism(d, spanCut)) { drop++; continue; }
                        inside++;
                    } else dPieces = cs.ToList();
                }
                if (!spanFail) {
                    foreach (var cutter in curveCut) {
                        Brep[] cs = null;
                        try { cs = Brep.CreateBooleanIntersection(dPieces, new[] { cutter }, JoinTol); } catch { }
                        if (cs == null) { spanFail = true; break; }
                        if (cs.Length == 0) {
                            var one = new List<Brep> { cutter };
                            var inter = dPieces.Where(c => DeckInsidePrism(c, one)).ToList();
                            // The same ambiguity is handled per curve cutter: only the pieces the
                            // cutter contains survive, and if none do the deck piece vanishes.
                            if (inter.Count > 0) { inside++; dPieces = inter; continue; }
                            dPieces.Clear();      // no piece inside the cutter — dropped
                            break;
                        }
                        dPieces = cs.ToList();
                    }
                }
                if (!spanFail && dPieces.Count > 0 && cutters.Count > 0) {
                    // Cutters are filtered against the original piece d, not the narrowed pieces,
                    // so a cutter that overlaps only material already removed still takes part in
                    // the difference.
                    var hit = cutters.Where(ct => BoxOverlapsAny(d, new List<Brep> { ct })).ToList();
                    if (hit.Count > 0) {
                        Brep[] boolOut = null;
                        try { boolOut = Brep.CreateBooleanDifference(dPieces, hit, JoinTol); } catch { }
                        if (boolOut == null) { spanFail = true; }
                        else {
                            if (boolOut.Length == 0) {
                                // An empty difference can mean no overlap or a failed cut: on an empty intersection
                                // keep the pieces the cutters don't contain.
                                Brep[] bi = null;
                                try { bi = Brep.CreateBooleanIntersection(dPieces, hit, JoinTol); } catch { }
                                if (bi != null && bi.Length == 0) {
                                    var inter = dPieces.Where(c => !DeckInsidePrism(c, hit)).ToList();
                                    cutInside += dPieces.Count - inter.Count;
                                    // These pieces go straight into the result and skip the
                                    // fail/drop checks at the end of the loop.
                                    if (inter.Count > 0) { keepNoOv++; final.AddRange(inter); continue; }
                                    drop++; continue;
                                }
                                // A non-empty or failed intersection after an empty difference
                                // means the cutters covered the material, so the piece is dropped
                                // rather than reported as failed.
                                drop++; continue;
                            }
                            dPieces = boolOut.ToList();
                        }
                    }
                }
                if (spanFail) { fail++; final.Add(d); }
                else if (dPieces.Count == 0) { drop++; }
                else final.AddRange(dPieces);
            }
            if (fail > 0) warnings.Add($"tier {dti + 1} wheelchair deck cut boolean failed for {fail} piece(s) — emitted uncut.");
            dbg.Add($"WCDECK-CUT[{dti}] in={decks.Count} out={final.Count} drop={drop} keep_no_ov={keepNoOv} keep_inside={inside} cut_inside={cutInside} fail={fail} "
                    + $"cutters={cutters.Count} span={spanCut.Count} curve={curveCut.Count}");
            return final;
        }

        static double DiagXY(List<Point3d> pts) {
            double mx = double.MaxValue, my = double.MaxValue, Mx = double.MinValue, My = double.MinValue;
            foreach (var q in pts) {
                if (q.X < mx) mx = q.X;
                if (q.X > Mx) Mx = q.X;
                if (q.Y < my) my = q.Y;
                if (q.Y > My) My = q.Y;
            }
            // For an empty list the bounds stay inverted, so the diagonal is 0 rather than a huge
            // value.
            if (Mx < mx || My < my) return 0.0;
            return Math.Sqrt((Mx - mx) * (Mx - mx) + (My - my) * (My - my));
        }

        static Brep StepBox(List<Point3d> pp, double zBase, double h) {
            var cs = pp.Select(p => new Point3d(p.X, p.Y, zBase)).ToList();
            // Closes the outline if the last point differs from the first.
            if (cs[0].DistanceTo(cs[cs.Count - 1]) > Tol) cs.Add(cs[0]);
            var pl = new PolylineCurve(cs);
            // A height at or below Tol gives a flat planar face instead of a solid, which relies
            // on the outline being closed.
            if (h <= Tol) { var fs = Brep.CreatePlanarBreps(new Curve[] { pl }, Tol); return (fs != null && fs.Length > 0) ? fs[0] : null; }
            var ex = Extrusion.Create(pl, h, true);
            if (ex == null) return null;
            var bp = ex.ToBrep();
            var bb = bp.GetBoundingBox(false);
            // The extrusion direction can come out flipped depending on the curve's orientation,
            // so the top is checked and the build retried downward; a box whose top misses by more
            // than 1 mm is rejected.
            if (Math.Abs(bb.Max.Z - (zBase + h)) > Units.L(1)) {
                ex = Extrusion.Create(pl, -h, true); if (ex == null) return null;
                bp = ex.ToBrep(); bb = bp.GetBoundingBox(false);
                if (Math.Abs(bb.Max.Z - (zBase + h)) > Units.L(1)) return null;        // neither direction reaches the top — skip the box
            }
            return bp;
        }

        // polyline pieces extruded z0→z1 (positive = up); one vertical side surface per piece. Returns the breps built;
        // extFail += number of pieces that produced no surface.
        static List<Brep> ExtrudePieces(List<List<Point3d>> pieces, double z0, double z1, ref int extFail) {
            var surfs = new List<Brep>();
            double dz = z1 - z0;
            if (Math.Abs(dz) < Tol) return surfs;
            foreach (var piece in pieces) {
                if (piece.Count < 2) continue;
                var pl = PolyCurveAt(piece, z0);
                // Pieces shorter than Degen are skipped silently and are not counted in extFail.
                if (pl.GetLength() <= Degen) continue;
                var ps = Surface.CreateExtrusion(pl, new Vector3d(0, 0, dz));
                if (ps != null) surfs.Add(ps.ToBrep()); else extFail++;
            }
            return surfs;
        }

        // polyline through pts (ordered) at build Z
        static PolylineCurve PolyCurveAt(List<Point3d> pts, double z)
            => new PolylineCurve(pts.Select(p => new Point3d(p.X, p.Y, z)));
        #endregion

        #region deck-cut + shared helpers (continued)

        // ---- arc-coordinate helpers (interpolate, don't approximate) ----
        static Point3d ArcPoint(List<Point3d> pts, double[] cum, double s) {   // point on the polyline at arc length s ∈ [0,total]
            // The loop stops at the shorter of the points list and the cumulative-length array, so
            // a cum array one entry short cannot index out of range.
            int n = Math.Min(pts.Count, cum.Length) - 1;
            if (s <= cum[0]) return new Point3d(pts[0].X, pts[0].Y, 0);
            if (s >= cum[n]) return new Point3d(pts[n].X, pts[n].Y, 0);
            // When the search misses, BinarySearch returns the complement of the insertion point,
            // so ~i-1 is the segment start at or before s.
            int i = Array.BinarySearch(cum, s); if (i < 0) i = ~i - 1;
            i = Math.Max(0, Math.Min(i, n - 1));
            // A zero-length segment returns its start point instead of dividing by zero.
            double sl = cum[i + 1] - cum[i], t = sl > 1e-9 ? (s - cum[i]) / sl : 0;
            return new Point3d(pts[i].X + (pts[i + 1].X - pts[i].X) * t,
                               pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t, 0);
        }

        static List<Point3d> SubArc(List<Point3d> pts, double[] cum, double a, double b) {       // sub-polyline between arc s=a..b (endpoints interpolated)
            var q = new List<Point3d>(); q.Add(ArcPoint(pts, cum, a));
            int n = Math.Min(pts.Count, cum.Length);
            // Vertices within 1e-6 of either end are left out so they do not duplicate the
            // interpolated endpoints.
            for (int k = 0; k < n; k++) if (cum[k] > a + 1e-6 && cum[k] < b - 1e-6) q.Add(new Point3d(pts[k].X, pts[k].Y, 0));
            q.Add(ArcPoint(pts, cum, b));
            return q;
        }

        static (double s, Point3d p) Foot(List<Point3d> pts, double[] cum, double px, double py) {   // nearest point on polyline (xy) → arc s + footpoint
            double best = double.MaxValue, bestS = 0; Point3d bestP = pts[0];
            for (int i = 0; i + 1 < pts.Count; i++) {
                double x1 = pts[i].X, y1 = pts[i].Y, x2 = pts[i + 1].X, y2 = pts[i + 1].Y;
                double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
                double t = len2 > 1e-12 ? ((px - x1) * dx + (py - y1) * dy) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double fx = x1 + dx * t, fy = y1 + dy * t;
                double d2 = (px - fx) * (px - fx) + (py - fy) * (py - fy);
                // The arc value is the segment start's cum plus the distance along the segment; on
                // a tie the earlier segment wins because the test is strict.
                if (d2 < best) { best = d2; bestS = cum[i] + Math.Sqrt(len2) * t; bestP = new Point3d(fx, fy, 0); }
            }
            return (bestS, bestP);
        }

        static Point3d PointAtArc(List<Point3d> pts, double[] cum, double arc) {               // point on polyline at given arc length (clamped)
            if (arc <= 0) return pts[0];
            for (int i = 0; i + 1 < pts.Count; i++) {
                // Unlike ArcPoint this is a linear scan, and it returns the first segment whose
                // end reaches arc.
                if (cum[i + 1] >= arc) {
                    double sl = cum[i + 1] - cum[i], t = sl > 1e-12 ? (arc - cum[i]) / sl : 0;
                    return new Point3d(pts[i].X + (pts[i + 1].X - pts[i].X) * t, pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t, 0);
                }
            }
            return pts[pts.Count - 1];
        }

        // sub-polyline from arc-s `a` to `b` going FORWARD (+s) or BACKWARD (-s); the end points are given. For closed
        // polylines the modular distance handles the loop seam.
        static List<Point3d> SubArc(List<Point3d> pts, double[] cum, double total, bool closed,
                                    double a, Point3d aPt, double b, Point3d bPt, bool forward) {
            var q = new List<Point3d>(); q.Add(aPt);
            // A closed polyline repeats its first point at the end, so that last point is left out
            // to avoid adding the seam twice.
            int n = closed ? pts.Count - 1 : pts.Count;
            double L;
            // Example on a closed loop with total 10: forward from a=8 to b=2 gives L = Mod(-6,
            // 10) = 4, crossing the seam.
            if (forward) L = closed ? Mod(b - a, total) : (b - a);
            else         L = closed ? Mod(a - b, total) : (a - b);
            if (L < 0) L = 0;
            var mids = new List<(double k, Point3d p)>();
            for (int i = 0; i < n; i++) {
                double k = forward ? cum[i] - a : a - cum[i];
                if (closed) k = Mod(k, total);
                // Vertices within Tol of either end are dropped so they do not duplicate aPt and
                // bPt.
                if (k > Tol && k < L - Tol) mids.Add((k, pts[i]));
            }
            mids.Sort((u, v) => u.k.CompareTo(v.k));
            foreach (var m in mids) q.Add(m.p);
            q.Add(bPt);
            return q;
        }

        // index of the ring whose polyline passes closest to (px, py)
        static int NearestRing(List<RingW> rings, double px, double py) {
            int best = 0; double bestD = double.MaxValue;
            for (int i = 0; i < rings.Count; i++) {
                double d = DistToRing(rings[i].pts0, px, py);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        // indices of the closest and second-closest rings to (px, py)
        static (int, int) NearestTwoRings(List<RingW> rings, double px, double py) {
            int i0 = 0, i1 = 0;
            double d0 = double.MaxValue, d1 = double.MaxValue;
            for (int i = 0; i < rings.Count; i++) {
                double d = DistToRing(rings[i].pts0, px, py);
                // When the best distance improves, the old best moves to second place. With a
                // single ring both indices are 0.
                if (d < d0) { d1 = d0; i1 = i0; d0 = d; i0 = i; }
                else if (d < d1) { d1 = d; i1 = i; }
            }
            return (i0, i1);
        }

        // xy distance from (px, py) to the polyline
        static double DistToRing(List<Point3d> pts, double px, double py) {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++) {
                double x1 = pts[i].X, y1 = pts[i].Y, x2 = pts[i + 1].X, y2 = pts[i + 1].Y;
                double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
                double t = len2 > 1e-12 ? ((px - x1) * dx + (py - y1) * dy) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double ex = px - (x1 + dx * t), ey = py - (y1 + dy * t);
                double d2 = ex * ex + ey * ey;
                if (d2 < best) best = d2;
            }
            return Math.Sqrt(best);
        }

        // (px, py) inside or on a convex quad (either winding)
        static bool PointInQuad(List<(double x, double y)> q, double px, double py) {
            bool neg = false, pos = false;
            for (int k = 0; k < 4; k++) {
                var a = q[k];
                var b = q[(k + 1) % 4];
                double cr = (b.x - a.x) * (py - a.y) - (b.y - a.y) * (px - a.x);
                if (cr > 0) pos = true;
                else if (cr < 0) neg = true;
                // Vertices with both signs of cross product mean the point is outside; points on
                // an edge give zero, which sets neither flag, so edges count as inside.
                if (pos && neg) return false;
            }
            return true;
        }

        static double Dist2(Point3d a, Point3d b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

        /// <summary>
        /// The result lies in [0,t) even for a negative a, unlike C#'s % operator; t must be
        /// nonzero.
        /// </summary>
        static double Mod(double a, double t) => ((a % t) + t) % t;
        #endregion
    }
}
