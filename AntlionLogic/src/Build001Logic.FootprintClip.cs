using Antlion.Contract;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using static Antlion.Logic.SeatLogic;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        // Cut a region list by the matching VOM quad polygon (XY footprint): the cutter is the quad
        // extruded through the floor. Split() returns the parts on BOTH sides of the cutter: a
        // part whose XY centroid lies inside the quad is dropped (that's the cut-away area), anything
        // else stays. If Split fails, the region is kept whole unless its centroid lies inside the quad;
        // failures where the region still touches the quad's center are counted in cutterFail.
        private static List<Brep> SplitByVom(List<Brep> regions, List<List<(double, double)>> quads, double z, out int cutterFail)
        {
            cutterFail = 0;
            var cur = regions;
            foreach (var q in quads)
            {
                double minX = q.Min(p => p.Item1), maxX = q.Max(p => p.Item1);
                double minY = q.Min(p => p.Item2), maxY = q.Max(p => p.Item2);
                Brep cutter = null;
                var next = new List<Brep>();
                foreach (var b in cur)
                {
                    var bb = b.GetBoundingBox(false);
                    // The bounding-box test skips regions clear of the quad in XY, so the cutter
                    // is built lazily and only once per quad.
                    if (bb.Max.X < minX || bb.Min.X > maxX || bb.Max.Y < minY || bb.Min.Y > maxY) { next.Add(b); continue; }
                    if (cutter == null) cutter = QuadCutter(q, z);
                    if (cutter == null) { cutterFail++; next.Add(b); continue; }
                    Brep[] parts;
                    try { parts = b.Split(cutter, Tol); } catch { parts = null; }
                    if (parts == null || parts.Length == 0)
                    {
                        var amp = AreaMassProperties.Compute(b);
                        // Split returns nothing when the cutter misses the region, so the centroid
                        // decides whether the whole region counts as cut away.
                        if (amp != null && PointInQuad(q, amp.Centroid.X, amp.Centroid.Y)) continue; // fully inside the VOM
                        next.Add(b);
                        // Kept whole: if the quad's center lies on the region, the split should have
                        // cut it, so this counts as a cutter failure.
                        try
                        {
                            var c = new Point3d(q.Average(p => p.Item1), q.Average(p => p.Item2), z);
                            // If the region reaches within 1 mm of the quad's average point yet
                            // was not split, the cutter is taken to have failed.
                            if (b.ClosestPoint(c).DistanceTo(c) <= Units.L(1)) cutterFail++;
                        }
                        catch { }
                        continue;
                    }
                    foreach (var piece in parts)
                    {
                        var amp = AreaMassProperties.Compute(piece);
                        if (amp != null && PointInQuad(q, amp.Centroid.X, amp.Centroid.Y)) continue; // inside the VOM → cut away
                        next.Add(piece);
                    }
                }
                // Each quad cuts the pieces left by the previous quads, so the order of quads
                // changes which pieces get tested.
                cur = next;
            }
            return cur;
        }

        // Tall prism through the floor over the quad footprint (XY).
        private static Brep QuadCutter(List<(double, double)> q, double z)
        {
            var pts = new List<Point3d>();
            // The prism runs from 100 mm below z to 100 mm above it, so it passes right through a
            // floor near z. The fifth point repeats the first to close the outline.
            pts.Add(new Point3d(q[0].Item1, q[0].Item2, z - Units.L(100)));
            pts.Add(new Point3d(q[1].Item1, q[1].Item2, z - Units.L(100)));
            pts.Add(new Point3d(q[2].Item1, q[2].Item2, z - Units.L(100)));
            pts.Add(new Point3d(q[3].Item1, q[3].Item2, z - Units.L(100)));
            pts.Add(new Point3d(q[0].Item1, q[0].Item2, z - Units.L(100)));
            var crv = new PolylineCurve(pts);
            var ext = Surface.CreateExtrusion(crv, new Vector3d(0, 0, Units.L(200)));
            return ext?.ToBrep();
        }

        // Side cap closing one end of the stepped rows: per ring one end point of its cut pieces
        // (side 0 starts from cutPieces[0][0], side 1 from cutPieces[last][last]; after the first ring
        // whichever end lies nearer the previous one), stepped through the tier heights and lofted
        // straight down by slab. Returns null if a ring has no cut pieces or the loft fails.
        private static Brep SideCap(List<RingW> rings, List<double> zs, int M, double slab, int side)
        {
            var toes = new List<Point3d>();
            Point3d? prevT = null;
            for (int i = 0; i <= M; i++)
            {
                var cp = rings[i].cutPieces;
                if (cp.Count == 0 || cp[0].Count == 0) return null;
                var a = side == 0 ? cp[0][0] : cp[cp.Count - 1][cp[cp.Count - 1].Count - 1];
                var b = side == 0 ? cp[cp.Count - 1][cp[cp.Count - 1].Count - 1] : cp[0][0];
                // After the first ring, the end nearer the previous toe is taken, so the cap
                // follows one side even when a ring's pieces run the other way.
                var bp = prevT == null ? a : (Dist2(a, prevT.Value) <= Dist2(b, prevT.Value) ? a : b);
                toes.Add(bp);
                prevT = bp;
            }
            // Profile: the first toe at zs[0]; each middle toe i drops as a riser from zs[i-1] to
            // zs[i]; the last toe at zs[M-1]. With M = 2 that gives t0@z0, t1@z0, t1@z1, t2@z1. zs
            // needs at least M entries and rings needs M+1, and M must be at least 1.
            var top = new List<Point3d> { new Point3d(toes[0].X, toes[0].Y, zs[0]) };
            for (int i = 1; i < M; i++) { top.Add(new Point3d(toes[i].X, toes[i].Y, zs[i - 1])); top.Add(new Point3d(toes[i].X, toes[i].Y, zs[i])); }
            top.Add(new Point3d(toes[M].X, toes[M].Y, zs[M - 1]));
            // The bottom edge copies the top edge slab lower, so the straight loft makes a wall of
            // constant thickness.
            var bot = top.Select(p => new Point3d(p.X, p.Y, p.Z - slab)).ToList();
            var cTop = new PolylineCurve(top);
            var cBot = new PolylineCurve(bot);
            var brp = Brep.CreateFromLoft(new Curve[] { cTop, cBot }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            if (brp == null || brp.Length == 0) return null;
            return brp[0];
        }

        // XY distance from a point to a polyline.
        private static double WcDistXy(Point3d p, List<Point3d> ring)
        {
            double bd = double.MaxValue;
            for (int i = 0; i + 1 < ring.Count; i++)
            {
                double ax = ring[i].X, ay = ring[i].Y, bx = ring[i + 1].X, by = ring[i + 1].Y;
                double dx = bx - ax, dy = by - ay, d2 = dx * dx + dy * dy;
                // For a degenerate segment t is 0, which measures the distance to its start point.
                // On a ring of fewer than two points there is no segment, and the result is the
                // square root of double.MaxValue instead of a distance.
                double t = d2 > 1e-12 ? Math.Max(0, Math.Min(1, ((p.X - ax) * dx + (p.Y - ay) * dy) / d2)) : 0;
                double ex = ax + dx * t - p.X, ey = ay + dy * t - p.Y, dd = ex * ex + ey * ey;
                if (dd < bd) bd = dd;
            }
            return Math.Sqrt(bd);
        }

        /// <summary>
        /// Flattens the points to z = 0 and closes them if the ends lie further apart than Tol. It
        /// needs at least 4 points and returns null if the polyline is still not closed.
        /// </summary>
        private static Curve WcFlatClosedCurve(List<Point3d> pts)
        {
            if (pts.Count < 4) return null;
            var l = pts.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
            if (l[0].DistanceTo(l[l.Count - 1]) > Tol) l.Add(l[0]);
            var pl = new PolylineCurve(l);
            return pl.IsClosed ? pl : null;
        }

        // Clip a polygon by span curves (keep the overlaps) then by each keep curve (keep the
        // overlaps) then difference the blockers out. Failed booleans are counted in nFail.
        private static List<List<Point3d>> WcClipPolygon(List<Point3d> fp, List<Curve> keepSpan,
            List<Curve> keepCurve, List<Curve> diff, ref int nFail)
        {
            var a = WcFlatClosedCurve(fp);
            // An outline that cannot be made into a curve is returned unclipped and counted as a
            // failure.
            if (a == null) { nFail++; return new List<List<Point3d>> { fp }; }
            var cur = new List<Curve> { a };
            if (keepSpan.Count > 0)
            {
                var next = new List<Curve>(); var ok = true;
                foreach (var c in cur) foreach (var k in keepSpan)
                    {
                        Curve[] ab = null; bool thr = false;
                        try { ab = Curve.CreateBooleanIntersection(c, k, Tol); }
                        catch { ok = false; thr = true; }
                        if (ab != null && ab.Length > 0) next.AddRange(ab);
                        else if (!thr && EmptyButInside(c, k)) { nFail++; next.Add(c); }
                    }
                // In the span pass a throw only marks the pass as failed once; the pieces produced
                // by other span curves still replace cur.
                if (!ok) nFail++;
                cur = next; if (cur.Count == 0) return new List<List<Point3d>>();
            }
            foreach (var k in keepCurve)
            {
                var next = new List<Curve>(); var ok = true;
                foreach (var c in cur)
                {
                    Curve[] ab = null; bool thr = false;
                    try { ab = Curve.CreateBooleanIntersection(c, k, Tol); }
                    catch { ok = false; thr = true; }
                    if (ab != null && ab.Length > 0) next.AddRange(ab);
                    else if (!thr && EmptyButInside(c, k)) { nFail++; next.Add(c); }
                }
                // A thrown intersection skips this keep curve altogether and cur stays unchanged,
                // so one broken keep curve cannot wipe out the polygon.
                if (!ok) { nFail++; continue; }
                cur = next; if (cur.Count == 0) return new List<List<Point3d>>();
            }
            if (diff.Count > 0)
            {
                var next = new List<Curve>();
                foreach (var c in cur)
                {
                    Curve[] ab;
                    try { ab = Curve.CreateBooleanDifference(c, diff, Tol); }
                    catch { ab = null; }
                    // A null difference result keeps the piece uncut, whereas an empty array means
                    // the blockers covered it and it is removed.
                    if (ab == null) { nFail++; next.Add(c); } else next.AddRange(ab);
                }
                cur = next;
            }
            return Out(cur);

            List<List<Point3d>> Out(List<Curve> cs)
            {
                var l = new List<List<Point3d>>();
                // TryGetPolyline fails on arcs or splines that the booleans produce, and those
                // pieces are dropped silently; pl.Count >= 4 keeps only closed polygons with at
                // least three distinct corners.
                foreach (var c in cs) if (c != null && c.TryGetPolyline(out var pl) && pl.Count >= 4) l.Add(new List<Point3d>(pl));
                return l;
            }

            // Empty intersection although the piece lies inside the keep curve → keep the piece.
            bool EmptyButInside(Curve pc, Curve keep)
            {
                var ip = WcCurveInsidePoint(pc);
                return ip.HasValue && keep.Contains(ip.Value, Plane.WorldXY, Tol) == PointContainment.Inside;
            }
        }

        // A point inside a closed polyline (XY), probed beside the edge midpoints, longest edges first;
        // edges shorter than 1 mm end the search. Null if no probe lies inside.
        private static Point3d? WcCurveInsidePoint(Curve c)
        {
            if (c == null || !c.TryGetPolyline(out var pl) || pl.Count < 4) return null;
            int n = pl.Count - 1;
            // Probing beside the longest edges first favours spots well away from thin corners;
            // once one edge falls below 1 mm, all the rest are shorter too.
            foreach (int i in Enumerable.Range(0, n).OrderByDescending(k => pl[k].DistanceTo(pl[k + 1])))
            {
                var p = new Point3d(pl[i].X, pl[i].Y, 0); var q = new Point3d(pl[i + 1].X, pl[i + 1].Y, 0);
                double len = p.DistanceTo(q);
                if (len < Units.L(1)) break;
                var d = q - p; d.Unitize(); var nrm = new Vector3d(-d.Y, d.X, 0);
                // The probe offset is 5 mm, or a quarter of the edge if that is less; for example,
                // an 8 mm edge is probed 2 mm to each side of its midpoint.
                double off = Math.Min(Units.L(5), len * 0.25);
                var m = new Point3d((p.X + q.X) * 0.5, (p.Y + q.Y) * 0.5, 0);
                foreach (double s in new[] { 1, -1 })
                {
                    var t = m + nrm * (off * s);
                    try { if (c.Contains(t, Plane.WorldXY, Tol) == PointContainment.Inside) return t; }
                    catch { }
                }
            }
            return null;
        }

        // Split a closed polygon into runs of edges by class: 'R' near the front ring, 'S' near the
        // rear ring (edge midpoint within 5 mm), 'W' elsewhere. Each run carries the points before and
        // after it (null when the whole polygon is one class).
        private static List<(List<Point3d> pts, char inner, Point3d? a, Point3d? b)> WcPolyChains(
            List<Point3d> pg, List<Point3d> frontRing, List<Point3d> rearRing)
        {
            var res = new List<(List<Point3d>, char, Point3d?, Point3d?)>();
            int n = pg.Count;
            // A repeated closing point is dropped, so edge i runs from pg[i] to pg[(i+1)%n].
            if (n >= 2 && pg[0].DistanceTo(pg[n - 1]) < Units.L(1)) n--;
            if (n < 3) return res;
            var cls = new char[n];
            for (int i = 0; i < n; i++)
            {
                var mid = new Point3d((pg[i].X + pg[(i + 1) % n].X) * 0.5, (pg[i].Y + pg[(i + 1) % n].Y) * 0.5, 0);
                // When an edge is within 5 mm of both rings, 'R' takes priority.
                cls[i] = frontRing != null && WcDistXy(mid, frontRing) <= Units.L(5) ? 'R'
                       : rearRing != null && WcDistXy(mid, rearRing) <= Units.L(5) ? 'S' : 'W';
            }
            int s0 = 0;
            // The walk starts at the first change of class, so a run that wraps past index 0 comes
            // out as one chain instead of two.
            for (int i = 1; i < n; i++) if (cls[i] != cls[0]) { s0 = i; break; }
            bool ring = cls.All(c => c == cls[0]);
            if (ring) s0 = 0;
            int st = s0, k = 0;
            while (k < n)
            {
                char c = cls[st];
                int a = st;
                var chain = new List<Point3d> { pg[st] };
                int e = st;
                while (k < n && cls[e] == c)
                {
                    chain.Add(pg[(e + 1) % n]);
                    e = (e + 1) % n; k++;
                    // The counter k caps the walk at n edges, and the res.Count check ends the
                    // loop as a further guard.
                    if (e == s0 && k >= n) break;
                }
                // prev is the point before the chain's first edge and next is the point two steps
                // past its last point, so the neighbour edges are reached.
                res.Add((chain, c, ring ? (Point3d?)null : pg[(a - 1 + n) % n], ring ? (Point3d?)null : pg[(e + 1) % n]));
                st = e;
                if (res.Count > n) break;
            }
            return res;
        }

        // Closed strip polygon along a polyline: the front side offset by lap to one side, the outer
        // side by thick to the other (wind picks the side). Optional prev/next: neighbouring points
        // the outer end corners are mitered toward.
        private static List<Point3d> WcEdgeStrip(List<Point3d> fc, double thick, double lap, double wind, Point3d? prev = null, Point3d? next = null)
        {
            int n = fc.Count;
            if (n < 2) return null;
            var u = new Vector3d[n];
            for (int j = 0; j < n; j++)
            {
                // Inner points use a central difference, which averages the two adjacent edges;
                // the end points use their own single edge.
                var d = j == 0 ? fc[1] - fc[0] : j == n - 1 ? fc[n - 1] - fc[n - 2] : fc[j + 1] - fc[j - 1];
                d.Z = 0;
                // Two coincident points, or an end segment that is vertical only, give a zero
                // direction and no strip at all.
                if (!d.Unitize()) return null;
                u[j] = new Vector3d(-d.Y * wind, d.X * wind, 0);
            }
            var front = new List<Point3d>();
            for (int j = 0; j < n; j++) front.Add(new Point3d(fc[j].X - u[j].X * lap, fc[j].Y - u[j].Y * lap, fc[j].Z));
            var outlet = new Point3d[n];
            for (int j = 0; j < n; j++) outlet[j] = new Point3d(fc[j].X + u[j].X * thick, fc[j].Y + u[j].Y * thick, fc[j].Z);
            if (prev.HasValue) { var m = MiterEnd(fc[0], fc[1] - fc[0], u[0], prev.Value, thick); if (m.HasValue) outlet[0] = m.Value; }
            if (next.HasValue) { var m = MiterEnd(fc[n - 1], fc[n - 2] - fc[n - 1], u[n - 1], next.Value, thick); if (m.HasValue) outlet[n - 1] = m.Value; }
            // The outer side is added in reverse so the ring winds front then outer, and the
            // closing point repeats front[0].
            for (int j = n - 1; j >= 0; j--) front.Add(outlet[j]);
            front.Add(front[0]);
            return front;
        }

        // Outer end corner mitered toward a neighbouring point nb: moves from v toward nb until the
        // offset thick is reached (at most up to nb). Null when nb is too close, points backwards or
        // the directions fail — caller keeps the flat end.
        private static Point3d? MiterEnd(Point3d v, Vector3d along, Vector3d nrm, Point3d nb, double thick)
        {
            var p = nb - v; p.Z = 0; along.Z = 0;
            double d = p.Length;
            if (d < Units.L(0.001) || !along.Unitize()) return null;
            p /= d;
            double sn = p * nrm, sa = p * along;
            // The miter is refused when nb lies on the inner side (sn) or behind the strip (sa);
            // sa is measured along the edge pointing into the strip.
            if (sn <= 1e-9 || sa <= 1e-6) return null;
            // Travel of thick/sn along the direction to nb reaches the outer offset line. For
            // example, thick 10 and sn 0.5 give 20, capped at the distance to nb.
            double t = Math.Min(thick / sn, d);
            return new Point3d(v.X + p.X * t, v.Y + p.Y * t, v.Z);
        }

        // A point 1 mm below the largest up-facing planar face of the brep, sampled on an interior grid
        // of that face. Null if there is no such face or no sample lies on it.
        private static Point3d? DeckInsidePoint(Brep ad)
        {
            try
            {
                BrepFace df = null; double best = 0;
                foreach (var f in ad.Faces)
                {
                    if (!f.TryGetPlane(out var pl, SeatLogic.Tol)) continue;
                    var zn = f.OrientationIsReversed ? -pl.Normal : pl.Normal;
                    // A planar face counts only if its outward normal is within about 8° of
                    // straight up.
                    if (zn.Z < 0.99) continue;
                    var amp = AreaMassProperties.Compute(f);
                    if (amp != null && amp.Area > best) { best = amp.Area; df = f; }
                }
                if (df == null) return null;
                var du = df.Domain(0); var dv = df.Domain(1);
                // The 7×7 inner grid avoids the domain edges, and the first sample that lies on
                // the trimmed face is used.
                for (int iu = 1; iu < 8; iu++) for (int iv = 1; iv < 8; iv++)
                    {
                        double u = du.ParameterAt(iu / 8.0), v = dv.ParameterAt(iv / 8.0);
                        if (df.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                        var p2 = df.PointAt(u, v);
                        return new Point3d(p2.X, p2.Y, p2.Z - Units.L(1));
                    }
            }
            catch { }
            return null;
        }
    }
}
