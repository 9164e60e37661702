using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;
using static Antlion.Contract.Units;

namespace Antlion.Logic {

/// <summary>Build-001: strip solids, keep regions and their diagnostics.</summary>
public partial class Build001Logic {

    // Move of a point at arc position s along the strip: the station moves interpolated (clamped at
    // the ends), scaled; with no stations the strip's own direction times its offset.
    static (double, double) StripMove(GraceStrip gs, double ovl, int nSt, double scale, double s) {
        if (nSt == 0) return (gs.sx * gs.offset * scale, gs.sy * gs.offset * scale);
        int k = 0; while (k + 1 < nSt && gs.stations[k + 1] < s) k++;
        if (k + 1 >= nSt || s <= gs.stations[0]) { int e = s <= gs.stations[0] ? 0 : nSt - 1; return (gs.tx[e] * scale, gs.ty[e] * scale); }
        double span = gs.stations[k + 1] - gs.stations[k], t = span > 1e-9 ? (s - gs.stations[k]) / span : 0;
        return ((gs.tx[k] + (gs.tx[k + 1] - gs.tx[k]) * t) * scale, (gs.ty[k] + (gs.ty[k + 1] - gs.ty[k]) * t) * scale);
    }
    // Solid between the face loop pl0 and its moved copy plB: one quad per loop edge plus both caps, joined.
    static Brep[] StripSolid(Polyline plB, Polyline pl0, int nSt, double scale, ref List<Brep> parts, ref int nQuadNull, ref Brep[] capA, ref Brep[] capB) {
        parts = new List<Brep>(); nQuadNull = 0;
        for (int i = 0; i + 1 < pl0.Count; i++) {
            var q = Brep.CreateFromCornerPoints(pl0[i], pl0[i + 1], plB[i + 1], plB[i], JoinTol);
            if (q == null) nQuadNull++; else parts.Add(q);
        }
        capA = Brep.CreatePlanarBreps(new PolylineCurve(pl0), JoinTol);
        capB = Brep.CreatePlanarBreps(new PolylineCurve(plB), JoinTol);
        var all = new List<Brep>(parts);
        if (capA != null) all.AddRange(capA);
        if (capB != null) all.AddRange(capB);
        return Brep.JoinBreps(all, JoinTol);
    }
    static bool StripOk(Brep[] res) => res != null && res.Length == 1 && res[0].IsSolid;
    static string StripFail(Brep[] res, Polyline pl0, Polyline plB, int nSt, List<Brep> parts, int nQuadNull, Brep[] capA, Brep[] capB)
        => $"strip-open n={pl0.Count} st={nSt} quads={parts.Count} null={nQuadNull} capA={capA?.Length ?? 0} capB={capB?.Length ?? 0}"
         + $" res={res?.Length ?? 0} naked={res?.Sum(b => b.DuplicateNakedEdgeCurves(true, true).Length) ?? 0}";

    // Ring point i pushed along its local normal: globK gives the outward side from the winding; without it
    // the front ring goes towards the centre (hcx, hcy) and the back ring away from it.
    static Point3d OffsetLocalNormal(List<Point3d> ring, int i, bool front, double hcx, double hcy, double push, double? globK) {
        var a = ring[Math.Max(0, i - 1)]; var b = ring[Math.Min(ring.Count - 1, i + 1)];
        double tx = b.X - a.X, ty = b.Y - a.Y, tl = Math.Sqrt(tx * tx + ty * ty);
        var p = new Point3d(ring[i].X, ring[i].Y, 0);
        if (tl < 1e-9) return p;
        double rx = -ty / tl, ry = tx / tl;
        double k = globK ?? ((rx * (hcx - p.X) + ry * (hcy - p.Y) >= 0) == front ? 1.0 : -1.0);
        return new Point3d(p.X + rx * k * push, p.Y + ry * k * push, 0);
    }
    // Number of crossings between non-adjacent edges of the polyline, in plan.
    static int PolySelfX(List<Point3d> poly) {
        int n = 0, m = poly.Count - 1;
        bool closed = m > 2 && Dist2(poly[0], poly[m]) < 1e-12;
        for (int i = 0; i < m; i++)
            for (int j = i + 2; j < m; j++) {
                if (closed && i == 0 && j == m - 1) continue;
                if (SegX(poly[i], poly[i + 1], poly[j], poly[j + 1])) n++;
            }
        return n;
    }
    static bool SegX(Point3d a, Point3d b, Point3d c, Point3d d) {
        double Cr(Point3d o, Point3d p, Point3d q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Cr(c, d, a), d2 = Cr(c, d, b), d3 = Cr(a, b, c), d4 = Cr(a, b, d);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }
    static Point3d ClosestOnPolyline2D(Point3d p, List<Point3d> poly) {
        var best = new Point3d(poly[0].X, poly[0].Y, p.Z); double bd = double.MaxValue;
        for (int i = 0; i + 1 < poly.Count; i++) {
            double dx = poly[i + 1].X - poly[i].X, dy = poly[i + 1].Y - poly[i].Y, l2 = dx * dx + dy * dy;
            double t = l2 > 1e-12 ? Math.Max(0, Math.Min(1, ((p.X - poly[i].X) * dx + (p.Y - poly[i].Y) * dy) / l2)) : 0;
            var q = new Point3d(poly[i].X + dx * t, poly[i].Y + dy * t, p.Z);
            double d = Dist2(p, q); if (d < bd) { bd = d; best = q; }
        }
        return best;
    }

    // Both cut chains run along one line (each point within tol of the other chain): u is the longer one.
    static bool ChainsCollinear(List<Point3d> a, List<Point3d> b, double tol, out List<Point3d> u) {
        u = ChainLen(a) >= ChainLen(b) ? a : b;
        return a.Count >= 2 && b.Count >= 2 && a.All(p => DistToRing(b, p.X, p.Y) <= tol) && b.All(p => DistToRing(a, p.X, p.Y) <= tol);
    }
    static double ChainLen(List<Point3d> c) { double s = 0; for (int i = 1; i < c.Count; i++) s += Math.Sqrt(Dist2(c[i - 1], c[i])); return s; }
    // Vertices of a split piece off the planned walls vote: kept when the ring point nearest to them
    // lies on a kept (cut) piece of the ring.
    static (int keep, int tot) KeptVote(Brep piece, List<RingW> rings, int M, List<List<Point3d>> planned) {
        int keep = 0, tot = 0; double tol = L(1);
        foreach (var v in piece.Vertices) {
            var p = v.Location;
            if (planned.Any(w => DistToRing(w, p.X, p.Y) <= tol)) continue;
            double dAll = double.MaxValue, dKept = double.MaxValue;
            for (int m = 0; m <= M && m < rings.Count; m++) {
                dAll = Math.Min(dAll, DistToRing(rings[m].pts0, p.X, p.Y));
                foreach (var cp in rings[m].cutPieces) dKept = Math.Min(dKept, DistToRing(cp, p.X, p.Y));
            }
            tot++; if (dKept <= dAll + tol) keep++;
        }
        return (keep, tot);
    }
    // The wall sheets that reach into the body's box.
    static List<Brep> WallPiecesInside(List<Brep> walls, Brep body, double tol) {
        var bb = body.GetBoundingBox(false); bb.Inflate(tol);
        lastWallHow = "bbox";
        return walls.Where(w => BoundingBox.Intersection(bb, w.GetBoundingBox(false)).IsValid).ToList();
    }
    // Fraction of the ring length (rings 0..M) the cut keeps in plan.
    static double KeptFrac(List<RingW> rings, int M) {
        double all = 0, kept = 0;
        for (int m = 0; m <= M && m < rings.Count; m++) {
            all += ChainLen(rings[m].pts0);
            kept += rings[m].cutPieces.Sum(ChainLen);
        }
        return all > 0 ? Math.Min(1, kept / all) : 0;
    }
    // Tread faces at z between two rings: a closed pair gives an annulus, an open pair the band between them.
    static List<Brep> TreadRegions(RingW a, RingW b, double z, List<string> lw, List<string> rf, string tag) {
        var res = new List<Brep>();
        for (int k = 0; k < Math.Min(a.pieces.Count, b.pieces.Count); k++) {
            var pa = a.pieces[k]; var pb = b.pieces[k];
            if (pa.Count < 2 || pb.Count < 2) continue;
            Brep[] f;
            if (SeatLogic.IsClosedPts(pa) && SeatLogic.IsClosedPts(pb))
                f = Brep.CreatePlanarBreps(new Curve[] { PolyCurveAt(pa, z), PolyCurveAt(pb, z) }, Tol);
            else {
                var back = new List<Point3d>(pb);
                if (Dist2(pa[pa.Count - 1], back[0]) > Dist2(pa[pa.Count - 1], back[back.Count - 1])) back.Reverse();
                var loop = new List<Point3d>(pa); loop.AddRange(back); loop.Add(pa[0]);
                f = Brep.CreatePlanarBreps(PolyCurveAt(loop, z), Tol);
            }
            if (f == null || f.Length == 0) rf.Add($"{tag}P{k}"); else res.AddRange(f);
        }
        if (res.Count == 0) lw.Add($"{tag}: no tread region could be built.");
        return res;
    }
    // Keeps the body where it lies in one of the prisms: wholly inside kept, wholly outside dropped,
    // across the side intersected. Returns kept, intersected, contained, disjoint, failed, partly-inside-ok.
    static (List<Brep>, int, int, int, int, int) IntersectKeep(List<Brep> body, List<Brep> prisms, double tol) {
        var kept = new List<Brep>(); int inter = 0, cont = 0, disj = 0, fail = 0, mixed = 0;
        foreach (var b in body) {
            var bb = b.GetBoundingBox(false); bool any = false;
            foreach (var pr in prisms) {
                if (!BoundingBox.Intersection(bb, pr.GetBoundingBox(false)).IsValid) continue;
                int vin = b.Vertices.Count(v => pr.IsPointInside(v.Location, tol, false));
                if (vin == b.Vertices.Count) { kept.Add(b); cont++; any = true; break; }
                Brep[] r = null;
                try { r = Brep.CreateBooleanIntersection(b, pr, tol); } catch { }
                if (r == null || r.Length == 0) { if (vin > 0) fail++; continue; }
                kept.AddRange(r); inter++; any = true; if (vin > 0) mixed++;
            }
            if (!any) disj++;
        }
        return (kept, inter, cont, disj, fail, mixed);
    }
    // Split the body by the prism and keep the parts whose box centre lies inside it.
    static (List<Brep>, string) SplitKeep(List<Brep> body, Brep prism, double tol) {
        var kept = new List<Brep>(); int parts = 0;
        foreach (var b in body) {
            Brep[] s = null;
            try { s = b.Split(prism, tol); } catch { }
            if (s == null || s.Length == 0) continue;
            parts += s.Length;
            kept.AddRange(s.Where(p => prism.IsPointInside(p.GetBoundingBox(false).Center, tol, false)));
        }
        return (kept, $"split parts={parts} kept={kept.Count}");
    }
    static string BoxText(BoundingBox b) => b.IsValid ? $"x{b.Min.X:F0}..{b.Max.X:F0} y{b.Min.Y:F0}..{b.Max.Y:F0} z{b.Min.Z:F0}..{b.Max.Z:F0}" : "-";
    static BoundingBox BoxOf(IEnumerable<Brep> bs) { var bb = BoundingBox.Empty; foreach (var b in bs) bb.Union(b.GetBoundingBox(false)); return bb; }
    static string KeepPrismDiag(List<RingW> rings, int M, List<Brep> body, Brep prism, double z0, double z1, int ti, List<Brep> avoid) {
        var poly = KeepPoly(rings, M, avoid);
        int vin = 0, vn = 0;
        foreach (var b in body) foreach (var v in b.Vertices) { vn++; if (prism.IsPointInside(v.Location, JoinTol, false)) vin++; }
        return $"t{ti} M={M} z={z0:F0}..{z1:F0} poly={poly?.Count ?? 0} selfx={(poly == null ? -1 : PolySelfX(poly))} kept={KeptFrac(rings, M):P0}"
             + $" prism[{BoxText(prism.GetBoundingBox(false))} solid={prism.IsSolid}] body[{BoxText(BoxOf(body))}] vin={vin}/{vn}";
    }
    static string BoolDiag(List<Brep> body, List<Brep> cutters, double z0, double z1, int ti, string tag) {
        var bb = BoxOf(body); var cb = BoxOf(cutters);
        return $"{tag} t{ti} z={z0:F0}..{z1:F0} body={body.Count}(solid {body.Count(b => b.IsSolid)}) [{BoxText(bb)}]"
             + $" cutters={cutters.Count}(solid {cutters.Count(b => b.IsSolid)}) [{BoxText(cb)}] overlap={BoundingBox.Intersection(bb, cb).IsValid}";
    }
    // The cutters applied one at a time, each step logged with its kind and what the body became.
    static string CutterSeqDiag(List<Brep> body, List<Brep> cutters, Dictionary<Brep, string> kindOf) {
        var cur = body; var steps = new List<string>();
        foreach (var c in cutters) {
            Brep[] r = null;
            try { r = Brep.CreateBooleanDifference(cur, new[] { c }, JoinTol); } catch { }
            if (r != null && r.Length > 0) cur = r.ToList();
            steps.Add($"{(kindOf.TryGetValue(c, out var k) ? k : "?")}:{(r == null ? "fail" : $"{r.Length}/{r.Count(b => b.IsSolid)}s")}");
        }
        return string.Join(" ", steps);
    }

    private sealed partial class BuildRun {
        private readonly Dictionary<int, int> jsrdByTier = new();
        // Height range of the tier's bodies; the tier boxes gather in bbAcc.
        string ZboxLine(int ti, bool exact, Dictionary<int, BoundingBox> bbAcc) {
            var bb = BoundingBox.Empty;
            for (int k = 0; k < outBreps.Count && k < br.stand_tier.Count; k++)
                if (br.stand_tier[k] == ti && outBreps[k] != null) bb.Union(outBreps[k].GetBoundingBox(exact));
            bbAcc[ti] = bb;
            return bb.IsValid ? $"t{ti}:{bb.Min.Z:F0}..{bb.Max.Z:F0}" : $"t{ti}:-";
        }

        private sealed partial class SbdTier {
            // Body kept inside the inverted footprints (span and curve prisms).
            private void IntersectSpans() {
                var prisms = interSpanPrisms.Concat(interCurvePrisms).ToList();
                if (prisms.Count == 0) return;
                var s = Stopwatch.StartNew();
                var ik = IntersectKeep(cur, prisms, JoinTol);
                if (ik.Item5 == 0 && ik.Item1.Count > 0) { cur = ik.Item1; interPath = $"ok(inter {ik.Item2} contained {ik.Item3} disjoint {ik.Item4})"; }
                else interPath = $"fail(fail {ik.Item5} disjoint {ik.Item4})";
                tI += s.ElapsedTicks;
                dLoc.Add($"SBD[{ti}] inter {interPath} prisms={prisms.Count} pieces={cur.Count}");
            }
            // One cutter per vomitory quad of the tier, from its cut z0 up to just under the tread behind
            // its last row.
            private void AddVomBoxes() {
                if (!vomQuadsOf.TryGetValue(ti, out var qs)) return;
                vomRangeOf.TryGetValue(ti, out var rgs); vomCutZ0Of.TryGetValue(ti, out var z0s);
                for (int k = 0; k < qs.Count; k++) {
                    var rg = rgs != null && k < rgs.Count ? rgs[k] : null;
                    int e = rg.HasValue ? Surv(frontCutOf, ti, rg.Value.e) : M - 1;
                    if (e < 0) continue;
                    e = Math.Min(e, M - 1);
                    double z0 = (z0s != null && k < z0s.Count ? z0s[k] : null) ?? bb.Min.Z - L(100);
                    double zHi = e + 1 <= M - 1 ? Math.Max(zs[e] + L(1), zs[e + 1] - slab) : zs[e] + L(50);
                    var pts = qs[k].Select(q => new Point3d(q.Item1, q.Item2, 0)).ToList(); pts.Add(pts[0]);
                    var box = zHi > z0 ? ExtrudeSolid(pts, z0, zHi - z0) : null;
                    if (box == null) { nVomBoxFail++; continue; }
                    cutters.Add(box); cutterKindOf[box] = "VOM"; nVomBox++;
                    lock (sync) vomProbes.Add((ti, qs[k].Select(q => (q.Item1, q.Item2)).ToList(), z0, zHi));
                }
            }
            // Under the wheelchair deck (section wc_platform on row own) the riser slab between its
            // row and the one before is cut along the deck's front ring, one cutter per segment.
            private void CutRailStrip() {
                if (sr.sections == null || ti >= sr.sections.Count || sr.sections[ti]?.metadata == null
                    || !sr.sections[ti].metadata.TryGetValue("wc_platform", out var wp) || wp != "true"
                    || !sr.sections[ti].metadata.TryGetValue("wc_row", out var wr) || !int.TryParse(wr, out var wri)) return;
                int own = Surv(frontCutOf, ti, wri);
                if (own < 1 || own > M - 1) return;
                double z0 = zs[own - 1], z1 = zs[own] - slab;
                if (z1 - z0 < Tol) return;
                foreach (var pc in rings[own].pieces)
                    for (int i = 0; i + 1 < pc.Count; i++) {
                        var d = new Vector3d(pc[i + 1].X - pc[i].X, pc[i + 1].Y - pc[i].Y, 0);
                        if (!d.Unitize()) continue;
                        var n = new Vector3d(-d.Y, d.X, 0) * (slab * 0.5);
                        var a = new Point3d(pc[i].X, pc[i].Y, 0); var b = new Point3d(pc[i + 1].X, pc[i + 1].Y, 0);
                        var c = ExtrudeSolid(new List<Point3d> { a - n, b - n, b + n, a + n, a - n }, z0, z1 - z0);
                        if (c == null) continue;
                        railCutters.Add(c);
                        railChk.Add(((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, z0, z1));
                    }
            }
            // Removed front/back rows leave the body: split by walls along the removed rings and drop the
            // parts nearer to a removed ring than to a kept one.
            private (List<Brep> kept, bool ok, string note) RowsKeep(List<Brep> body, (List<List<Point3d>>, List<List<Point3d>>) rem) {
                var removed = rem.Item1.Concat(rem.Item2).ToList();
                var walls = removed.Select(r => ChainWall(r, bb.Min.Z - L(100), bb.Max.Z + L(100), L(1000), L(1000), JoinTol)).Where(w => w != null).ToList();
                if (walls.Count == 0) return (body, false, " walls=0");
                var kept = new List<Brep>(); int drop = 0;
                foreach (var b in body) {
                    Brep[] s = null;
                    try { s = b.Split(walls, JoinTol); } catch { }
                    foreach (var p in s != null && s.Length > 0 ? s : new[] { b }) {
                        var c = p.GetBoundingBox(false).Center;
                        double dRem = removed.Min(r => DistToRing(r, c.X, c.Y));
                        double dKeep = rings.Min(r => r.pieces.Count == 0 ? double.MaxValue : r.pieces.Min(q => DistToRing(q, c.X, c.Y)));
                        if (dRem < dKeep) drop++; else kept.Add(p);
                    }
                }
                return (kept, kept.Count > 0, $" walls={walls.Count} dropped={drop} kept={kept.Count}");
            }
        }
    }
}

public partial class Cut001Logic {
    // The cut curves the layout carries for the tier, for logs.
    internal static string CurveDiag(SeatResult sr, int ti) {
        var m = sr.metadata;
        int nc = m != null && m.TryGetValue("cut_curve_pts", out var o) && o is List<List<Point3d>> l ? l.Count : 0;
        int nfp = sr.cut_fp_tier.Count(t => t == ti);
        return $"t{ti} cut_curves={nc} footprints={nfp} kinds=[{string.Join(",", sr.cut_fp_tier.Select((t, i) => (t, i)).Where(x => x.t == ti && x.i < sr.cut_fp_kind.Count).Select(x => sr.cut_fp_kind[x.i]).Distinct())}]";
    }
}

public partial class StandCleanLogic {
    // The group's pieces joined into one brep, or null when they don't join into one.
    internal static Brep TryJointGroup(List<Brep> group) {
        Brep[] j = null;
        try { j = Brep.JoinBreps(group, Tol); } catch { }
        return j != null && j.Length == 1 ? j[0] : null;
    }
}

public partial class SeatLogic {
    // A closed body holding the point.
    internal static bool SealContainsPoint(Brep b, Point3d p) => b != null && b.IsSolid && b.IsPointInside(p, Tol, false);
}

} // namespace Antlion.Logic
