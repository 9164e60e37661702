/*
 * Joins and shapes rail ends and bends in plan, then turns each rail into a solid. MiterJoints
 * pairs open rail ends that lie within JointTol of each other and picks an owner by type rank and
 * by whether the top is flat at the end. It then adds a separate corner block, butts one rail
 * against the other, pulls both offsets to a shared miter point, or has AppendJoint or
 * TryAngledButt extend the owner. BendWedges does similar work at the interior bends of a single
 * open rail. Each RailPath carries parallel per-vertex path, off, zb and zt collections that these
 * helpers replace or edit in place, and BuildRail lofts whatever they hold into a Brep, with
 * planar and fan rebuilds as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Rail001Logic
{
    // Per segment of `path`: true when both ends sit on the same ring (plan distance within CvOnTol).
    private static List<bool> OnRingMask(List<Point3d> path, List<List<List<Point3d>>> rings)
    {
        // Each path point gets the index of the first ring that has any polyline segment within
        // CvOnTol of it, or -1 when none does; a point near two rings takes the lower index.
        int[] ringOf = path.Select(q =>
        {
            for (int r = 0; r < rings.Count; r++)
                foreach (List<Point3d> poly in rings[r])
                    for (int k = 0; k + 1 < poly.Count; k++)
                        if (DistToSeg(q, poly[k], poly[k + 1]) <= CvOnTol) return r;
            return -1;
        }).ToArray();
        var mask = new List<bool>(Math.Max(0, path.Count - 1));
        // A segment is marked only when both ends matched the same ring, so a path of n points
        // gives n-1 entries and an empty or one-point path gives an empty list.
        for (int k = 0; k + 1 < path.Count; k++)
            mask.Add(ringOf[k] >= 0 && ringOf[k] == ringOf[k + 1]);
        return mask;
    }

    /// <summary>
    /// MiterJoints compares squared end distances against the square of this value.
    /// </summary>
    private static double JointTol => Units.L(1.0);

    // Ownership order at a joint: FRONT before REAR before everything else.
    private static int Rank(string type) => type switch { "FRONT" => 0, "REAR" => 1, _ => 2 };

    /// <summary>
    /// Adds vertex v with offset o before the first vertex or after the last, copying the heights
    /// of vertex idx so all four per-vertex collections keep equal length; copies are built and
    /// reassigned.
    /// </summary>
    private static void ExtendEnd(RailPath rp, int idx, bool atStart, Point3d v, Point3d o)
    {
        double zb = rp.zb[idx], zt = rp.zt[idx];
        var path = new List<Point3d>(rp.path);
        var off = new List<Point3d>(rp.off);
        var zbs = new List<double>(rp.zb);
        var zts = new List<double>(rp.zt);
        if (atStart)
        {
            path.Insert(0, v); off.Insert(0, o); zbs.Insert(0, zb); zts.Insert(0, zt);
        }
        else
        {
            path.Add(v); off.Add(o); zbs.Add(zb); zts.Add(zt);
        }
        rp.path = path;
        rp.off = off;
        rp.zb = zbs.ToArray();
        rp.zt = zts.ToArray();
    }

    // Extends rail A past its end until it meets rail B's offset edge; B's end offset point is moved onto A's path line.
    private static bool TryAngledButt(RailPath ra, int ia, bool aStart, RailPath rb, int ib, bool bStart, double t)
    {
        Point3d end = ra.path[ia];
        // The neighbours one step inward are clamped to the valid range, so a two-point rail uses
        // its other point.
        int na = aStart ? Math.Min(ra.path.Count - 1, ia + 1) : Math.Max(0, ia - 1);
        int nb = bStart ? Math.Min(rb.path.Count - 1, ib + 1) : Math.Max(0, ib - 1);
        // a points out of A's end along its path; b runs along B's offset edge away from B's end,
        // both in plan only.
        double ax = end.X - ra.path[na].X, ay = end.Y - ra.path[na].Y;
        double aLen = Math.Sqrt(ax * ax + ay * ay);
        double bx = rb.off[nb].X - rb.off[ib].X, by = rb.off[nb].Y - rb.off[ib].Y;
        double bLen = Math.Sqrt(bx * bx + by * by);
        if (aLen < Degen || bLen < Degen) return false;
        ax /= aLen; ay /= aLen;
        bx /= bLen; by /= bLen;
        double cross = ax * by - ay * bx;
        // For unit directions the cross product is the sine of the angle between them; below 0.05
        // (about 2.9 degrees) the lines are too near parallel to intersect reliably.
        if (Math.Abs(cross) < 0.05) return false;
        Point3d bOff = rb.off[ib];
        Point3d aOff = ra.off[ia];
        // Solving end + s*a = bOff + u*b gives s = ((bOff - end) x b) / (a x b). Example: a=(1,0),
        // end (0,0), b=(0,1), bOff (5,3) and aOff (0,2) give sPath 5 and sOff 5, so pathHit is
        // (5,0) and offHit is (5,2).
        double sPath = ((bOff.X - end.X) * by - (bOff.Y - end.Y) * bx) / cross;
        double sOff = ((bOff.X - aOff.X) * by - (bOff.Y - aOff.Y) * bx) / cross;
        double reach = t * MiterLimit;
        // Both extensions must go forward, with Degen of slack, and no further than thickness
        // times MiterLimit; otherwise A is left unchanged and the caller tries another joint.
        if (sPath < -Degen || sPath > reach || sOff < -Degen || sOff > reach) return false;
        var pathHit = new Point3d(end.X + ax * sPath, end.Y + ay * sPath, 0.0);
        var offHit = new Point3d(aOff.X + ax * sOff, aOff.Y + ay * sOff, 0.0);
        double zb = ra.zb[ia], zt = ra.zt[ia];
        var path = new List<Point3d>(ra.path);
        var off = new List<Point3d>(ra.off);
        var zbs = new List<double>(ra.zb);
        var zts = new List<double>(ra.zt);
        // The new vertex goes in front when A's end is vertex 0 and after the last vertex
        // otherwise, reusing the end's heights.
        if (ia == 0)
        {
            path.Insert(0, pathHit); off.Insert(0, offHit); zbs.Insert(0, zb); zts.Insert(0, zt);
        }
        else
        {
            path.Add(pathHit); off.Add(offHit); zbs.Add(zb); zts.Add(zt);
        }
        ra.path = path;
        ra.off = off;
        ra.zb = zbs.ToArray();
        ra.zt = zts.ToArray();
        // B's end offset moves onto A's path line, cutting B's end along it; B's list is edited in
        // place while A's collections are replaced.
        rb.off[ib] = pathHit;
        return true;
    }

    /// <summary>
    /// Bends that turn less than this many degrees stay plain vertices.
    /// </summary>
    private static double BendMinTurnDeg => 1.0;

    // Inserts wedge vertices at the interior bends of an open rail so the offset side follows a miter.
    private static int BendWedges(RailPath rp, string tag)
    {
        // PathState bundles the rail with the output lists and goes by ref to AddNode, SegDir and
        // the other helpers, so they all extend the same output.
        PathState st = default;
        st.rp = rp;
        int n = st.rp.path.Count;
        // Closed rails, rails with no interior vertex and rails whose per-vertex collections
        // differ in length report 0 and are left unchanged.
        if (st.rp.closed || n < 3 || st.rp.off.Count != n || st.rp.zb.Length != n || st.rp.zt.Length != n) return 0;
        st.eps = Units.L(0.5);
        st.np = new List<Point3d>(n + 8);
        st.no = new List<Point3d>(n + 8);
        st.nzb = new List<double>(n + 8);
        st.nzt = new List<double>(n + 8);
        int wedges = 0;
        double th = st.rp.th;
        // cutAtStart[k] is how far the concave cut at vertex k already reached into segment k, so
        // the next vertex's cut back along that segment cannot overlap it.
        double[] cutAtStart = new double[n - 1];
        AddNode(st.rp.path[0], st.rp.off[0], st.rp.zb[0], st.rp.zt[0], ref st);
        for (int k = 1; k < n - 1; k++)
        {
            (double, double, double) d0 = SegDir(k - 1, ref st);
            (double, double, double) d1 = SegDir(k, ref st);
            Point3d v = st.rp.path[k];
            double zb = st.rp.zb[k], zt = st.rp.zt[k];
            // A vertex stays plain when an adjacent segment has zero length or when SegFlatZ holds
            // for both adjacent segments.
            bool plain = d0.Item3 == 0.0 || d1.Item3 == 0.0 || (SegFlatZ(k - 1, ref st) && SegFlatZ(k, ref st));
            double turn = 0.0;
            if (!plain)
            {
                // Turn angle in degrees from the dot product of the two directions, clamped so
                // rounding cannot push Acos out of range; perpendicular directions give 90.
                turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, d0.Item1 * d1.Item1 + d0.Item2 * d1.Item2))) * 180.0 / Math.PI;
                if (turn < BendMinTurnDeg)
                {
                    S.nBendTiny++;
                    plain = true;
                }
            }
            if (plain)
            {
                AddNode(v, st.rp.off[k], zb, zt, ref st);
                continue;
            }
            (double, double) n0 = SegOutward(k - 1, d0, k - 1, ref st);
            (double, double) n1 = SegOutward(k, d1, k + 1, ref st);
            // q0 and q1 lie one thickness out from v along the outward normals of the incoming and
            // outgoing segments.
            var q0 = new Point3d(v.X + n0.Item1 * th, v.Y + n0.Item2 * th, 0.0);
            var q1 = new Point3d(v.X + n1.Item1 * th, v.Y + n1.Item2 * th, 0.0);
            Point3d miter = MiterPt(v, n0, n1, th);
            // If q1 lies ahead of q0 along the incoming direction, the offsets spread apart at the
            // bend; otherwise they cross and must be trimmed.
            if ((q1.X - q0.X) * d0.Item1 + (q1.Y - q0.Y) * d0.Item2 > 0.0)
            {
                // convex side: fan the offset around the vertex through the miter point
                AddNode(v, q0, zb, zt, ref st);
                // The miter point is added only when it differs from both q0 and q1, so no
                // zero-length offset edge appears.
                if (Dist2(q0, miter) > Degen * Degen && Dist2(miter, q1) > Degen * Degen)
                    AddNode(v, miter, zb, zt, ref st);
                AddNode(v, q1, zb, zt, ref st);
                // Every node of the fan shares path point v, so the path gains zero-length steps
                // while the offset sweeps around the corner.
                wedges++;
                S.nBendConvex++;
            }
            else
            {
                // concave side: pull the path back along both segments to the miter point
                double back = (v.X - miter.X) * d0.Item1 + (v.Y - miter.Y) * d0.Item2;
                // back is how far the miter lies behind v along the incoming segment, and fwd is
                // how far it lies ahead along the outgoing one.
                double fwd = (miter.X - v.X) * d1.Item1 + (miter.Y - v.Y) * d1.Item2;
                // The cut is skipped and v copied unchanged when either projection is negative,
                // when back plus the earlier cut would use up the incoming segment, or when fwd
                // would use up the outgoing one.
                if (back < -Degen || fwd < -Degen || back + cutAtStart[k - 1] >= d0.Item3 - Degen || fwd >= d1.Item3 - Degen)
                {
                    S.nBendSkip++;
                    AddNode(v, st.rp.off[k], zb, zt, ref st);
                    continue;
                }
                var vBack = new Point3d(v.X - d0.Item1 * back, v.Y - d0.Item2 * back, 0.0);
                var vFwd = new Point3d(v.X + d1.Item1 * fwd, v.Y + d1.Item2 * fwd, 0.0);
                cutAtStart[k] = fwd;
                // All three nodes take the miter as their offset; an outer node is dropped when
                // its cut is no longer than Degen.
                if (back > Degen) AddNode(vBack, miter, zb, zt, ref st);
                AddNode(v, miter, zb, zt, ref st);
                if (fwd > Degen) AddNode(vFwd, miter, zb, zt, ref st);
                wedges++;
                S.nBendConcave++;
            }
            if (S.bendWhere == "-") S.bendWhere = $"{tag}/v{k}:{turn:F1}deg";
        }
        AddNode(st.rp.path[n - 1], st.rp.off[n - 1], st.rp.zb[n - 1], st.rp.zt[n - 1], ref st);
        // When no wedge was made, the rail keeps its original lists.
        if (wedges == 0) return 0;
        st.rp.path = st.np;
        st.rp.off = st.no;
        st.rp.zb = st.nzb.ToArray();
        st.rp.zt = st.nzt.ToArray();
        return wedges;
    }

    // Adds a joint piece at a rail end: offset vertices q (if distinct) and p2 fanned around the end's path point.
    private static bool AppendJoint(RailPath rp, int idx, Point3d q, Point3d p2)
    {
        // Every added vertex repeats the end's path point, so the piece fans offset points around
        // one path point.
        Point3d pivot = rp.path[idx];
        Point3d endOff = rp.off[idx];
        // Nothing is added when p2 already coincides with the end's offset point.
        if (Dist2(endOff, p2) <= Degen * Degen) return false;
        var fan = new List<Point3d>();
        // q is skipped when it coincides with the end offset, so one or two vertices are added.
        if (Dist2(endOff, q) > Degen * Degen) fan.Add(q);
        fan.Add(p2);
        double zb = rp.zb[idx], zt = rp.zt[idx];
        var path = new List<Point3d>(rp.path);
        var off = new List<Point3d>(rp.off);
        var zbs = new List<double>(rp.zb);
        var zts = new List<double>(rp.zt);
        // Inserting each vertex at index 0 leaves p2 first, and appending leaves p2 last, so in
        // both cases the order outward from the old end is q, then p2.
        if (idx == 0)
        {
            foreach (Point3d o in fan)
            {
                path.Insert(0, pivot); off.Insert(0, o); zbs.Insert(0, zb); zts.Insert(0, zt);
            }
        }
        else
        {
            foreach (Point3d o in fan)
            {
                path.Add(pivot); off.Add(o); zbs.Add(zb); zts.Add(zt);
            }
        }
        rp.path = path;
        rp.off = off;
        rp.zb = zbs.ToArray();
        rp.zt = zts.ToArray();
        return true;
    }

    // Joins pairs of open rail ends that meet within JointTol.
    private static int MiterJoints(List<RailPath> paths, List<string> dbg, ref double zStepBot, ref double zStepTop, List<Brep> extra)
    {
        // An end is flat when its top height differs from its neighbour's by at most Units.L(0.5).
        bool FlatEnd(RailPath x, int idx, bool start)
        {
            int nb = start ? Math.Min(x.zt.Length - 1, idx + 1) : Math.Max(0, idx - 1);
            return Math.Abs(x.zt[idx] - x.zt[nb]) <= Units.L(0.5);
        }

        // Each open rail with at least two vertices contributes its start and its end.
        var ends = new List<(RailPath rp, bool start, Point3d pt)>();
        foreach (RailPath rp in paths)
        {
            if (rp.closed || rp.path.Count < 2) continue;
            ends.Add((rp, true, rp.path[0]));
            ends.Add((rp, false, rp.path[rp.path.Count - 1]));
        }
        var used = new bool[ends.Count];
        int joined = 0;
        // Greedy grouping: an unused end collects every later unused end within JointTol, and the
        // whole group is marked used.
        for (int e0 = 0; e0 < ends.Count; e0++)
        {
            if (used[e0]) continue;
            var group = new List<int> { e0 };
            for (int e1 = e0 + 1; e1 < ends.Count; e1++)
                if (!used[e1] && Dist2(ends[e0].pt, ends[e1].pt) <= JointTol * JointTol) group.Add(e1);
            foreach (int g in group) used[g] = true;
            // Only pairs are joined; a lone end, or three or more ends at one spot, keeps its
            // square cap and is not revisited.
            if (group.Count != 2) continue;

            RailPath a = ends[group[0]].rp;
            bool aStart = ends[group[0]].start;
            RailPath b = ends[group[1]].rp;
            bool bStart = ends[group[1]].start;
            int ia = aStart ? 0 : a.path.Count - 1;
            int ib = bStart ? 0 : b.path.Count - 1;
            // Rail a becomes the owner: the lower Rank wins, and if ranks are equal a flat end
            // wins over a sloped one.
            if (Rank(b.type) < Rank(a.type))
            {
                (a, b) = (b, a);
                (aStart, bStart) = (bStart, aStart);
                (ia, ib) = (ib, ia);
            }
            if (Rank(b.type) == Rank(a.type) && !FlatEnd(a, ia, aStart) && FlatEnd(b, ib, bStart))
            {
                (a, b) = (b, a);
                (aStart, bStart) = (bStart, aStart);
                (ia, ib) = (ib, ia);
            }
            (double, double) na = aStart ? a.nrm[0] : a.nrm[a.nrm.Count - 1];
            (double, double) nb = bStart ? b.nrm[0] : b.nrm[b.nrm.Count - 1];
            Point3d p = a.path[ia];
            // For unit normals |na+nb| = 2cos(angle/2), so a sum below 0.5 means the normals are
            // more than about 151 degrees apart.
            double sx = na.Item1 + nb.Item1, sy = na.Item2 + nb.Item2;
            if (Math.Sqrt(sx * sx + sy * sy) < 0.5)
            {
                dbg.Add($"JOIN t{a.tier}: {a.type}/{b.type} normals near-opposite — square cap kept");
                continue;
            }
            double th = Math.Max(a.th, b.th);
            Point3d miter = MiterPt(p, na, nb, th);
            // The owner's end heights are compared with b's to track the largest height step at
            // any joint.
            double zb = a.zb[ia], zt = a.zt[ia];

            // REAR has the lower Rank, so a is the REAR rail here, though the test accepts either
            // order.
            if ((a.type == "REAR" && b.type == "CUT_SIDE") || (a.type == "CUT_SIDE" && b.type == "REAR"))
            {
                // B-rule: a separate corner block fills the REAR/CUT_SIDE corner
                RailPath rear = a.type == "REAR" ? a : b;
                RailPath side = ReferenceEquals(rear, a) ? b : a;
                int ir = ReferenceEquals(rear, a) ? ia : ib;
                int isd = ReferenceEquals(rear, a) ? ib : ia;
                bool rStart = ReferenceEquals(rear, a) ? aStart : bStart;
                int rNext = rStart ? Math.Min(rear.path.Count - 1, ir + 1) : Math.Max(0, ir - 1);
                Point3d pa = p, pb = rear.off[ir], pc = miter, p2 = side.off[isd];
                double inX = pa.X - rear.path[rNext].X;
                double inY = pa.Y - rear.path[rNext].Y;
                double dL = Math.Sqrt(inX * inX + inY * inY);
                // adv is how far the miter lies past the rear's end offset along the rear's
                // outgoing direction. Example: a rear running from (-100,0) to (0,0) with end
                // offset (0,50) and miter (50,50) gives adv 50, so a block is built.
                double adv = dL > Degen ? ((pc.X - pb.X) * inX + (pc.Y - pb.Y) * inY) / dL : 0.0;
                // The block extrudes the quad formed by the joint point, the rear offset end, the
                // miter and the side offset end over the rear's height, and leaves both rails
                // unchanged.
                Brep block = adv > Degen
                    ? ExtrudeSolid(new List<Point3d> { pa, pb, pc, p2 }, rear.zb[ir], rear.zt[ir] - rear.zb[ir])
                    : null;
                if (block != null)
                {
                    extra.Add(block);
                    joined++;
                    S.nBJoin++;
                    if (S.bJoinWhere == "-")
                        S.bJoinWhere = $"t{a.tier}:A({pa.X:F0},{pa.Y:F0})B({pb.X:F0},{pb.Y:F0})C({pc.X:F0},{pc.Y:F0})";
                    S.bJoinWhere += $" z[rear {rear.zb[ir]:F0}..{rear.zt[ir]:F0} side {side.zb[isd]:F0}..{side.zt[isd]:F0}]";
                    zStepBot = Math.Max(zStepBot, Math.Abs(zb - b.zb[ib]));
                    zStepTop = Math.Max(zStepTop, Math.Abs(zt - b.zt[ib]));
                    dbg.Add($"JOIN t{a.tier}: B-rule REAR<->CUT_SIDE at ({p.X:F0},{p.Y:F0}) BC={adv:F0}");
                    continue;
                }
                // With no block built, the pair falls through to the ordinary corner handling
                // below.
                S.nBJoinSkip++;
                if (S.bJoinWhere == "-") S.bJoinWhere = "";
                S.bJoinWhere += $" skip t{a.tier}:adv={adv:F0} dL={dL:F0} A({pa.X:F0},{pa.Y:F0}) B({pb.X:F0},{pb.Y:F0}) C({pc.X:F0},{pc.Y:F0}) P2({p2.X:F0},{p2.Y:F0}) rearIn=({inX:F0},{inY:F0}) rStart={rStart}";
            }

            int aNext = aStart ? Math.Min(a.path.Count - 1, ia + 1) : Math.Max(0, ia - 1);
            double outX = p.X - a.path[aNext].X;
            double outY = p.Y - a.path[aNext].Y;
            Point3d aOff = a.off[ia];
            Point3d bOff = b.off[ib];
            // If b's end offset is not ahead of a's along a's outgoing direction, the offset sides
            // overlap (an inner corner); otherwise a gap is left (an outer corner).
            if (!((bOff.X - aOff.X) * outX + (bOff.Y - aOff.Y) * outY > 0.0))
            {
                // inner corner: the flat-topped rail covers, the other starts at its offset face
                bool aFlat = FlatEnd(a, ia, aStart);
                bool bFlat = FlatEnd(b, ib, bStart);
                // a covers unless b's end is flat and a's is not.
                RailPath cover = aFlat || !bFlat ? a : b;
                RailPath other = ReferenceEquals(cover, a) ? b : a;
                int ic = ReferenceEquals(cover, a) ? ia : ib;
                int io = ReferenceEquals(cover, a) ? ib : ia;
                bool oStart = ReferenceEquals(cover, a) ? bStart : aStart;
                (double, double) cn = ReferenceEquals(cover, a) ? na : nb;
                int oNext = oStart ? Math.Min(other.path.Count - 1, io + 1) : Math.Max(0, io - 1);
                double dx = other.path[oNext].X - p.X;
                double dy = other.path[oNext].Y - p.Y;
                double dLen = Math.Sqrt(dx * dx + dy * dy);
                bool butt = false;
                if (dLen > Degen)
                {
                    dx /= dLen;
                    dy /= dLen;
                    double cos = dx * cn.Item1 + dy * cn.Item2;
                    if (cos > 0.15)
                    {
                        // This is the distance along the other rail's path to the cover's offset
                        // face. Example: th 20 and cos 0.5 give along 40; since cos must exceed
                        // 0.15, along stays under about 6.7 thicknesses.
                        double along = th / cos;
                        // The butt is made only if that point lies inside the other rail's end
                        // segment.
                        if (along < dLen - Degen)
                        {
                            var start = new Point3d(p.X + dx * along, p.Y + dy * along, 0.0);
                            // These edits are made in place. The cover's end offset and the other
                            // rail's end path point both move to start, and the other rail's end
                            // takes the miter as its offset and a linearly interpolated bottom
                            // height, while its top height is kept.
                            cover.off[ic] = start;
                            double frac = Math.Max(0.0, Math.Min(1.0, along / dLen));
                            double zbNew = other.zb[io] + (other.zb[oNext] - other.zb[io]) * frac;
                            other.path[io] = start;
                            other.off[io] = miter;
                            other.zb[io] = zbNew;
                            butt = true;
                        }
                    }
                }
                // If both ends are flat or both slope, both offsets move to the miter point;
                // otherwise only the flat end's offset does.
                if (!butt)
                {
                    if (aFlat || !bFlat) a.off[ia] = miter;
                    if (bFlat || !aFlat) b.off[ib] = miter;
                }
                joined++;
                S.nInner++;
                zStepBot = Math.Max(zStepBot, Math.Abs(zb - b.zb[ib]));
                zStepTop = Math.Max(zStepTop, Math.Abs(zt - b.zt[ib]));
                dbg.Add($"JOIN t{a.tier}: inner corner {a.type}/{b.type} at ({p.X:F0},{p.Y:F0}) — {(butt ? "butt (top covers, side starts at top face)" : "pulled to miter point (fallback)")}");
            }
            else
            {
                // At an outer corner with an OPENING_WALL, a is first tried extended to b's offset
                // line.
                if ((a.type == "OPENING_WALL" || b.type == "OPENING_WALL") && TryAngledButt(a, ia, aStart, b, ib, bStart, th))
                {
                    joined++;
                    S.nButtOut++;
                    zStepBot = Math.Max(zStepBot, Math.Abs(zb - b.zb[ib]));
                    zStepTop = Math.Max(zStepTop, Math.Abs(zt - b.zt[ib]));
                    dbg.Add($"JOIN t{a.tier}: angled butt — {a.type} cut along {b.type} at ({p.X:F0},{p.Y:F0}) " +
                            $"ang={AngDeg(na.Item1, na.Item2, nb.Item1, nb.Item2):F1}deg");
                    continue;
                }
                // Otherwise a owns a piece fanning from its end offset through the miter to b's
                // end offset, and b is left unchanged.
                if (!AppendJoint(a, ia, miter, b.off[ib]))
                {
                    dbg.Add($"JOIN t{a.tier}: {a.type}<->{b.type} joint piece skipped (degenerate)");
                }
                else
                {
                    joined++;
                    zStepBot = Math.Max(zStepBot, Math.Abs(zb - b.zb[ib]));
                    zStepTop = Math.Max(zStepTop, Math.Abs(zt - b.zt[ib]));
                    dbg.Add($"JOIN t{a.tier}: piece owned by {a.type} (vs {b.type}) at ({p.X:F0},{p.Y:F0}) " +
                            $"ang={AngDeg(na.Item1, na.Item2, nb.Item1, nb.Item2):F1}deg reach={Math.Sqrt(Dist2(p, miter)):F0}(t={th:F0}) " +
                            $"zt=[{zt:F0}|{b.zt[ib]:F0}] zb=[{zb:F0}|{b.zb[ib]:F0}]");
                }
            }
        }
        return joined;
    }

    // Builds the rail solid and merges coplanar faces when that keeps it valid and equally solid.
    private static Brep BuildRail(RailPath rp, List<string> dbg, string tag)
    {
        Brep raw = BuildRailCore(rp, dbg, tag);
        if (raw == null) return null;
        S.nMergeTry++;
        int before = raw.Faces.Count;
        // The merge runs on a copy, so the raw solid can still be returned.
        Brep merged = raw.DuplicateBrep();
        bool ok;
        try
        {
            ok = merged.MergeCoplanarFaces(MergeTol);
        }
        catch
        {
            ok = false;
        }
        if (!ok) return raw;
        // The merged result is kept only if it is valid, matches the raw result's solidity and has
        // fewer faces.
        if (!merged.IsValid || merged.IsSolid != raw.IsSolid)
        {
            dbg.Add($"RAIL {tag}: coplanar merge rejected (valid={merged.IsValid} solid={merged.IsSolid} was {raw.IsSolid})");
            return raw;
        }
        int after = merged.Faces.Count;
        if (after >= before) return raw;
        S.nMerged++;
        S.nMergedFaces += before - after;
        if (S.mergeWhere == "-") S.mergeWhere = "";
        // The summary text stops growing once it reaches 160 characters.
        if (S.mergeWhere.Length < 160) S.mergeWhere += $" {tag}:{before}->{after}";
        return merged;
    }

    private static Brep BuildRailCore(RailPath rp, List<string> dbg, string tag)
    {
        int n = rp.path.Count;
        List<Brep> faces;

        // The polyline uses n points at per-vertex heights and repeats the first point on closed
        // rails.
        Curve Rail(List<Point3d> pp, double[] z)
        {
            var pts = new List<Point3d>(n + 1);
            for (int k = 0; k < n; k++) pts.Add(new Point3d(pp[k].X, pp[k].Y, z[k]));
            if (rp.closed) pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        // Lofts a straight strip into faces; a loft that fails or throws adds nothing.
        void Loft(Curve c0, Curve c1)
        {
            Brep[] loft;
            try
            {
                loft = Brep.CreateFromLoft(new[] { c0, c1 }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
            }
            catch
            {
                loft = null;
            }
            if (loft != null) faces.AddRange(loft);
        }

        if (n < 2) return null;
        // For a fan span, the fan-split builder runs first and then the planar one; the loft runs
        // only if neither gives a solid.
        if (HasFanSpan(rp))
        {
            Brep fan = BuildRailFanSplit(rp, dbg, tag);
            if (fan == null || !fan.IsSolid) fan = BuildRailPlanar(rp, dbg, tag);
            if (fan != null && fan.IsSolid)
            {
                S.nFanPlanar++;
                if (S.fanWhere == "-") S.fanWhere = "";
                if (S.fanWhere.Length < 200) S.fanWhere += " " + tag;
                return fan;
            }
            S.nFanLoft++;
            dbg.Add("RAIL " + tag + ": fan span present but rebuild not solid → loft");
        }

        Curve pathBot = Rail(rp.path, rp.zb);
        Curve pathTop = Rail(rp.path, rp.zt);
        Curve offBot = Rail(rp.off, rp.zb);
        Curve offTop = Rail(rp.off, rp.zt);
        faces = new List<Brep>();
        // The four lofts give the path wall, the offset wall, the top and the bottom.
        Loft(pathBot, pathTop);
        Loft(offBot, offTop);
        Loft(pathTop, offTop);
        Loft(pathBot, offBot);
        // Open rails also need end caps joining path and offset at the first and last vertex.
        if (!rp.closed)
        {
            int last = n - 1;
            Brep capStart = Brep.CreateFromCornerPoints(
                new Point3d(rp.path[0].X, rp.path[0].Y, rp.zb[0]),
                new Point3d(rp.path[0].X, rp.path[0].Y, rp.zt[0]),
                new Point3d(rp.off[0].X, rp.off[0].Y, rp.zt[0]),
                new Point3d(rp.off[0].X, rp.off[0].Y, rp.zb[0]), Tol);
            Brep capEnd = Brep.CreateFromCornerPoints(
                new Point3d(rp.path[last].X, rp.path[last].Y, rp.zb[last]),
                new Point3d(rp.path[last].X, rp.path[last].Y, rp.zt[last]),
                new Point3d(rp.off[last].X, rp.off[last].Y, rp.zt[last]),
                new Point3d(rp.off[last].X, rp.off[last].Y, rp.zb[last]), Tol);
            if (capStart != null) faces.Add(capStart);
            if (capEnd != null) faces.Add(capEnd);
        }
        if (faces.Count == 0)
        {
            dbg.Add("RAIL " + tag + ": loft fail");
            return null;
        }
        // Joining is retried with the second tolerance when the first returns nothing.
        Brep[] joined = Brep.JoinBreps(faces, JoinTol);
        if (joined == null || joined.Length == 0) joined = Brep.JoinBreps(faces, JoinTol2);
        if (joined == null || joined.Length == 0)
        {
            dbg.Add("RAIL " + tag + ": join fail");
            return null;
        }
        // Among the joined pieces, a solid one comes first, then the one with the most faces.
        Brep best = joined.OrderByDescending(x => x.IsSolid).ThenByDescending(x => x.Faces.Count).First();
        best = SplitKinks(best, dbg, tag);
        // If the result is not solid, the planar rebuild is tried. When that fails too, its naked
        // edge count is logged (-1 with no result, -2 if counting throws) and the non-solid loft
        // is returned.
        if (!best.IsSolid)
        {
            Brep planar = BuildRailPlanar(rp, dbg, tag);
            if (planar != null && planar.IsSolid)
            {
                dbg.Add($"RAIL {tag}: loft not solid → planar rebuild solid (faces={planar.Faces.Count})");
                S.lastRailNote = $"planar=solid f={planar.Faces.Count}";
                return planar;
            }
            int naked;
            try
            {
                naked = planar?.DuplicateNakedEdgeCurves(true, true)?.Length ?? -1;
            }
            catch
            {
                naked = -2;
            }
            S.lastRailNote = planar == null
                ? $"planar=null closed={rp.closed}"
                : $"planar=open f={planar.Faces.Count} naked={naked} valid={planar.IsValid} closed={rp.closed}";
            dbg.Add($"RAIL {tag}: not solid (faces={best.Faces.Count}) {S.lastRailNote}");
        }
        return best;
    }
}
