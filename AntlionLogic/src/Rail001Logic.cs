/*
 * Planar helpers for turning rail pieces into offset bands and curve-following paths. RunRail001
 * passes every input to a RailRun and returns its Execute result unchanged. OutwardSign votes
 * which side of a core path faces away from a neighbouring ring, and its ±1 result fits the sg
 * multiplier of SegNormals. Those normals feed MiterPt, through MiterOffset or BandOffset, to
 * build offset points. PiecePts turns curves into point lists, AttachTails joins tails onto them,
 * and DensifyByCurve inserts curve samples found through ArcBetween, GraceCurveCorner and
 * SampleArc. Several helpers also update fields of S alongside their return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Geometry.Intersect;
using Rhino.Collections;

using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class Rail001Logic
    {
        /// <summary>
        /// Upper clamp on the sample count in PiecePts; the lower clamp there is 8.
        /// </summary>
        private const int PieceSampleMax = 512;
        private const double CvArcMax = 3.0;
        private const double JumpGrow = 4.0;

        private static double Tol { get { return Antlion.Contract.Units.Tol; } }
        /// <summary>
        /// Squared in AttachTails to decide whether a tail's last point touches a piece end.
        /// </summary>
        private static double JoinTol { get { return Antlion.Contract.Units.Tol; } }
        private static double JoinTol2 { get { return Antlion.Contract.Units.Loose(10.0); } }

        /// <summary>
        /// Minimum distance used by DedupIdx, the fold check in BandOffset and RayCurveHit; callers
        /// compare it squared against Dist2 results.
        /// </summary>
        private static double Degen { get { return Antlion.Contract.Units.L(1.0); } }

        /// <summary>
        /// Returns dflt for a null or empty list; otherwise clamps ti into [0, Count-1], so an
        /// index past the end reuses the last entry. Example: {2.0, 3.5} with ti 5 gives 3.5, and
        /// ti -1 gives 2.0.
        /// </summary>
        private static double Bv(List<double> l, int ti, double dflt)
        {
            if (l == null || l.Count == 0) return dflt;
            return l[Math.Max(0, Math.Min(ti, l.Count - 1))];
        }

        /// <summary>
        /// Same clamped lookup as Bv for bool lists, with dflt only when the list is null or empty.
        /// </summary>
        private static bool Bb(List<bool> l, int ti, bool dflt)
        {
            if (l == null || l.Count == 0) return dflt;
            return l[Math.Max(0, Math.Min(ti, l.Count - 1))];
        }

        /// <summary>
        /// Same clamped lookup, but a null, empty or whitespace entry also falls back to dflt, e.g.
        /// {"a", " "} with ti 1 gives dflt.
        /// </summary>
        private static string Bs(List<string> l, int ti, string dflt)
        {
            if (l == null || l.Count == 0) return dflt;
            string v = l[Math.Max(0, Math.Min(ti, l.Count - 1))];
            return string.IsNullOrWhiteSpace(v) ? dflt : v;
        }

        // ---- 실행 추적. ANTLION_RAIL_TRACE=경로면 호출마다 한 줄 덧붙임 ----
        private static void Trace(string s)
        {
            // The variable is read on every call, so tracing can be switched on or off without a
            // restart; unset or empty means nothing is written.
            string path = Environment.GetEnvironmentVariable("ANTLION_RAIL_TRACE");
            if (string.IsNullOrEmpty(path)) return;
            // Any write failure is swallowed so tracing can never interrupt the calculation; each
            // line starts with local clock time to the millisecond.
            try { System.IO.File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\n"); }
            catch { }
        }

        /// <summary>두 벡터 사이의 각(도). 길이가 0이면 NaN.</summary>
        private static double AngDeg(double ax, double ay, double bx, double by)
        {
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            if (la < 1e-9 || lb < 1e-9) return double.NaN;
            // The cosine is clamped to [-1, 1] so rounding just past the range cannot make Acos
            // return NaN; the result is unsigned in [0, 180]. Example: (1,0) and (0,1) give 90.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, (ax * bx + ay * by) / (la * lb)))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// All work happens in RailRun.Execute; this entry point only forwards the arguments in the
        /// same order.
        /// </summary>
        public static (RailResult result,
                       List<Brep> grassTopBreps, List<int> grassTopOutTiers, List<string> grassTopCenterHeights,
                       List<Curve> rails,      List<int> railOutTiers, List<string> railHeights,
                       (string graceRailHeight, List<string> tierRailHeights) railDiag)
            RunRail001(BuildResult brd,
                       List<double> fDm, List<double> sH, List<double> sDm,
                       List<bool> rOn, List<double> rH, List<double> rDm,
                       List<double> oH,
                       List<double> sRun, List<string> sTop)
        {
            return new RailRun(brd, fDm, sH, sDm, rOn, rH, rDm, oH, sRun, sTop).Execute();
        }

        /// <summary>이웃 점과의 거리가 임계보다 작은 점을 버린다(떨린 경로 dedup).</summary>
        private static List<int> DedupIdx(List<Point3d> p, bool closed)
        {
            var kept = new List<int>(p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                // Each point is compared with the last kept point, not the previous input point,
                // so a run of close points collapses to its first. Example with Degen d: points at
                // 0, 0.4d, 0.8d and 1.2d keep 0 and 1.2d.
                if (kept.Count == 0
                    || Dist2(p[kept[kept.Count - 1]], p[i]) > Degen * Degen)
                    kept.Add(i);
            }
            // For a closed path the last kept point is dropped when it sits on the first, so the
            // seam is not doubled; this needs more than two kept points. Indices into p are
            // returned, not points.
            if (closed && kept.Count > 2
                && Dist2(p[kept[kept.Count - 1]], p[kept[0]]) <= Degen * Degen)
                kept.RemoveAt(kept.Count - 1);
            return kept;
        }

        /// <summary>각 선분의 단위 왼쪽법선에 sg를 곱한 값.</summary>
        private static List<(double nx, double ny)> SegNormals(List<Point3d> core, bool closed, double sg)
        {
            int n = core.Count;
            // A closed path has n segments, including the wrap from the last point to the first;
            // an open one has n-1.
            int m = closed ? n : n - 1;
            var nrm = new List<(double, double)>(Math.Max(1, m));
            for (int i = 0; i < m; i++)
            {
                int j = (i + 1) % n;
                double dx = core[j].X - core[i].X, dy = core[j].Y - core[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length segment repeats the previous normal, or (0,0) when it is the
                // first, so the list stays one entry per segment.
                if (len < 1e-9) { nrm.Add(nrm.Count > 0 ? nrm[nrm.Count - 1] : (0.0, 0.0)); continue; }
                // The left normal of (dx, dy) is (-dy, dx); a segment along +X gives (0, sg).
                nrm.Add((-dy / len * sg, dx / len * sg)); // 왼쪽법선
            }
            // At least one entry is kept so callers that index nrm by modulo or clamp never meet
            // an empty list, as with an open path of one point.
            if (nrm.Count == 0) nrm.Add((0.0, 0.0));
            return nrm;
        }

        private static void VoteSeen(int vote, int voters, string tag)
        {
            // Only a tie or a one-vote margin among at least three voters is recorded; clearer
            // votes return early. The location text is written only while it is still "-", so it
            // keeps the first such case.
            if (vote == 0) S.nVoteTie++;
            else if (Math.Abs(vote) == 1 && voters >= 3) S.nVoteNear++;
            else return;
            if (S.voteWhere == "-") S.voteWhere = $"{tag}({vote.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{voters})";
        }

        /// <summary>
        /// Caps the miter distance in MiterPt at four times the offset.
        /// </summary>
        private static double MiterLimit { get { return 4.0; } }

        private static double RowDevLimit { get { return 45.0; } }  // 행선 각도 90+-45도
        private static double ArcJoinStep { get { return 15.0; } }
        private static double MergeTol { get { return Antlion.Contract.Units.Tol; } } // 연결점 병합 거리

        /// <summary>두 법선 a, b 사이 꼭짓점 p의 miter 오프셋 점(길이는 t*MiterLimit로 제한).</summary>
        private static Point3d MiterPt(Point3d p, (double, double) a, (double, double) b, double t)
        {
            // a+b has length 2cos(θ/2) for a turn of θ, so 2t/ml equals t/cos(θ/2) and both offset
            // edges stay t from the core. Example: normals (1,0) and (0,1) give ml √2 and a
            // distance of about 1.414t. The cap of 4t takes over when ml < 0.5, turns sharper than
            // about 151 degrees.
            double mx = a.Item1 + b.Item1, my = a.Item2 + b.Item2;
            double ml = Math.Sqrt(mx * mx + my * my);
            // Opposite normals cancel; the point is then offset along a alone. Every result is
            // placed at z 0.
            return ml < 1e-9
                ? new Point3d(p.X + a.Item1 * t, p.Y + a.Item2 * t, 0)
                : new Point3d(p.X + mx / ml * Math.Min(2 * t / ml, t * MiterLimit),
                              p.Y + my / ml * Math.Min(2 * t / ml, t * MiterLimit), 0);
        }

        private static List<Point3d> MiterOffset(List<Point3d> core, List<(double, double)> nrm,
                                                 bool closed, double t)
        {
            int n = core.Count, nn = nrm.Count;
            var o = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                // a is the normal of the incoming segment and b the outgoing one; on an open path
                // the clamps give the first point nrm[0] twice, which offsets it exactly t along
                // that normal.
                ValueTuple<double, double> a = closed ? nrm[(i - 1 + nn) % nn] : nrm[Math.Max(0, Math.Min(i - 1, nn - 1))],
                      b = closed ? nrm[i % nn] : nrm[Math.Max(0, Math.Min(i, nn - 1))];
                o.Add(MiterPt(core[i], a, b, t));
            }
            return o;
        }

        /// <summary>
        /// core를 안쪽으로, 두께 t만큼 miter 오프셋한 점을 바깥쪽으로 하는 band. src는 각 점의 core 번호.
        /// </summary>
        private static (List<Point3d> inn, List<Point3d> outr, List<int> src)
            BandOffset(List<Point3d> core, List<(double, double)> nrm, bool closed,
                       double t, ref int nConcave)
        {
            int n = core.Count, nn = nrm.Count;
            var inn = new List<Point3d>(n + 8);
            var outr = new List<Point3d>(n + 8);
            var src = new List<int>(n + 8);
            // OffsetState carries the core and thickness into OffsetAt by reference, so state can
            // persist between the end-point calls.
            var st = new OffsetState { core = core, t = t };
            for (int i = 0; i < n; i++)
            {
                // Only open ends lack a neighbouring segment; those points are placed by
                // OffsetAt from the one normal they have, and every inner point gets a
                // mitre.
                bool have_a = closed || i > 0, have_b = closed || i < n - 1;
                ValueTuple<double, double> nA = nrm[closed ? (i - 1 + nn) % nn : Math.Max(0, Math.Min(i - 1, nn - 1))],
                      nB = nrm[closed ? i % nn : Math.Max(0, Math.Min(i, nn - 1))];
                if (!have_a) { AppendStep(i, OffsetAt(i, nB, ref st)); }
                else if (!have_b) { AppendStep(i, OffsetAt(i, nA, ref st)); }
                else AppendStep(i, MiterPt(core[i], nA, nB, t));
            }
            // 바깥 선분이 안쪽 선분과 반대로 접히면 앞 점에 맞춘다.
            int m = inn.Count;
            // Same edge count as SegNormals: closed bands include the wrap edge.
            int ne = closed ? m : m - 1;
            for (int i = 0; i < ne; i++)
            {
                int j = (i + 1) % m;
                double cx = inn[j].X - inn[i].X, cy = inn[j].Y - inn[i].Y;
                double ex = outr[j].X - outr[i].X, ey = outr[j].Y - outr[i].Y;
                // A negative dot means the outer edge runs against its inner edge; snapping
                // outr[j] onto outr[i] collapses that outer edge. The pass runs forward, so a
                // snapped point is tested again on the next edge. Outer edges no longer than Degen
                // are left alone.
                if (cx * ex + cy * ey < 0 && ex * ex + ey * ey > Degen * Degen)
                {
                    outr[j] = outr[i];
                    S.nFoldFix++;
                    // The location text stops growing once it reaches 200 characters.
                    if (S.foldWhere.Length < 200) S.foldWhere += $" {S.bandTag}/s{i}";
                }
            }
            // 너비 편차 측정
            for (int i2 = 0; i2 < inn.Count; i2++)
            {
                // Records the largest gap between the actual band width and t; inner points are
                // the core points themselves.
                double w = Math.Abs(Math.Sqrt(Dist2(inn[i2], outr[i2])) - t);
                if (w > S.bandWidMax) { S.bandWidMax = w; S.bandWidWhere = $"i{i2}of{inn.Count}"; }
            }
            return (inn, outr, src);

            // Appending all three lists together keeps inn, outr and src aligned index by index.
            void AppendStep(int i, Point3d o) { inn.Add(core[i]); outr.Add(o); src.Add(i); }
        }

        private static double PieceSampleStep { get { return Antlion.Contract.Units.L(500.0); } }

        private static List<Point3d> PiecePts(Curve c, out string how)
        {
            how = "-";
            if (c == null) return null;
            LineCurve ln = c as LineCurve;
            // A straight line yields just its two endpoints.
            if (ln != null) { how = "line"; return new List<Point3d> { ln.PointAtStart, ln.PointAtEnd }; }
            var vt = SeatLogic.PolylinePts(c);            // 직선/폴리라인: 꼭짓점을 그대로(건너뜀 금지)
            // Polyline-like input keeps its own vertices, so corners are never skipped by
            // sampling.
            if (vt != null && vt.Count >= 2) { how = "polyline"; return vt; }
            double len;
            try { len = c.GetLength(); } catch { len = 0.0; }
            // Other curves are sampled by length: ceil(len / PieceSampleStep) steps, 32 when the
            // length is zero or unreadable, then clamped to [8, 512]. Example: a length of 12
            // steps gives 12 steps and 13 points; half a step gives 8.
            int steps = len > 0 ? (int)Math.Ceiling(len / PieceSampleStep) : 32;
            steps = Math.Max(8, Math.Min(PieceSampleMax, steps));
            var ret = new List<Point3d>(steps + 1);
            // Points are evenly spaced in normalized parameter, so their spacing along the curve
            // follows its parameterization; any failure returns null.
            try { for (int i = 0; i <= steps; i++) ret.Add(c.PointAt(c.Domain.ParameterAt((double)i / steps))); }
            catch { return null; }
            if (ret.Count < 2) return null;
            how = "approx" + steps;
            return ret;
        }

        private static double RowAngle(List<Point3d> pts, List<Point3d> kept, int v)
        {
            // Angle at pts[v] between the step to pts[v+1] and the vector to kept[v]; both lists
            // must reach index v, and pts must reach v+1.
            return AngDeg(pts[v + 1].X - pts[v].X, pts[v + 1].Y - pts[v].Y,
                          kept[v].X - pts[v].X, kept[v].Y - pts[v].Y);
        }

        /// <summary>끝에서부터 행선 각도가 90도에서 벗어난 행을 잘라, 남길 마지막 번호를 돌려준다.</summary>
        private static int SideTrimEnd(List<Point3d> pts, List<Point3d> kept)
        {
            // Starting from the last index, each trailing row whose angle is more than RowDevLimit
            // from 90 is dropped; a NaN angle or an acceptable row stops the walk. Row 0 is never
            // tested, so the result is at least 1 when pts has two or more points. Example: five
            // points, row 3 at 30 degrees and row 2 at 100 degrees return 3.
            int e = pts.Count - 1;
            while (e - 1 >= 1)
            {
                double d = RowAngle(pts, kept, e - 1);
                if (double.IsNaN(d) || Math.Abs(90.0 - d) <= RowDevLimit) break;
                e--;
            }
            return e;
        }

        /// <summary>곡선들까지 점 q의 최단(평면) 거리. 없으면 double.MaxValue.</summary>
        private static double CvDist(Point3d q, List<Curve> cvs)
        {
            double best = double.MaxValue;
            var p = new Point3d(q.X, q.Y, 0);
            foreach (var cv in cvs)
            {
                // Curves whose closest-point search fails or throws are skipped; with none left
                // the result stays double.MaxValue.
                try { double tt; if (cv.ClosestPoint(p, out tt)) best = Math.Min(best, cv.PointAt(tt).DistanceTo(p)); }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// a→b 방향으로 b 너머에 그은 방향선과 곡선들의 교점 중 b에 가장 가까운 점. 없으면 null.
        /// </summary>
        private static Point3d? RayCurveHit(Point3d a, Point3d b, List<Curve> cvs)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than Degen have no reliable direction, so no ray is cast.
            if (len < Degen) return null;
            dx /= len; dy /= len;
            // The ray starts at b and reaches at least three chord lengths, or L(500) when that is
            // longer.
            double far = Math.Max(len * 3.0, Antlion.Contract.Units.L(500.0));
            var ray = new LineCurve(new Point3d(b.X, b.Y, 0), new Point3d(b.X + dx * far, b.Y + dy * far, 0));
            Point3d? best = null;
            double bestD = double.MaxValue;
            foreach (var cv in cvs)
            {
                CurveIntersections ci;
                try { ci = Intersection.CurveCurve(ray, cv, Antlion.Contract.Units.L(1.0), Antlion.Contract.Units.L(1.0)); }
                catch { continue; }
                if (ci == null) continue;
                foreach (var ev in ci)
                {
                    var p = new Point3d(ev.PointA.X, ev.PointA.Y, 0);
                    double dd = p.DistanceTo(new Point3d(b.X, b.Y, 0));
                    // Hits within L(1) of b are ignored so the curve b already lies on does not
                    // count as the next hit.
                    if (dd > Antlion.Contract.Units.L(1.0) && dd < bestD) { bestD = dd; best = p; }
                }
            }
            return best;
        }

        /// <summary>
        /// b는 곡선 위, a는 곡선 밖인 선분 a-b에서 격리선과 곡선이 만나는 코너를 찾는다. 없으면 null.
        /// </summary>
        private static Point3d? SideCornerSplit(Point3d a, Point3d b,
                                                List<Curve> cvs, List<GraceStrip> strips, int ti)
        {
            // Curves are tried in list order and the first corner found is returned, not the
            // nearest.
            if (cvs == null || cvs.Count == 0) return null;
            var a3 = new Point3d(a.X, a.Y, 0); var b3 = new Point3d(b.X, b.Y, 0);
            double chord = a3.DistanceTo(b3);
            if (chord < Antlion.Contract.Units.L(1.0)) return null;
            foreach (var cv in cvs)
            {
                double tA, tB;
                try
                {
                    if (!cv.ClosestPoint(a3, out tA) || !cv.ClosestPoint(b3, out tB)) continue;
                    // The curve must pass within CvOnTol of b while a lies off it; otherwise the
                    // curve is skipped.
                    if (cv.PointAt(tB).DistanceTo(b3) > CvOnTol) continue;                  // b는 CV 위
                    if (cv.PointAt(tA).DistanceTo(a3) <= CvOnTol) continue;                 // a도 위
                }
                catch { continue; }
                var c = GraceCurveCorner(cv, strips, ti, a3, b3, chord);                    // 격리선∩CV
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// 끝점이 열린 조각의 양끝에 닿는 꼬리 경로를 조각 앞/뒤에 붙인다. 쓴 꼬리는 used에 표시.
        /// </summary>
        private static List<Point3d> AttachTails(List<Point3d> piece, List<List<Point3d>> tails, bool[] used)
        {
            // Closed, too short or tail-less pieces come back as the same list.
            if (tails.Count == 0 || piece.Count < 2 || SeatLogic.IsClosedPts(piece)) return piece;
            var front = new List<Point3d>(); var back = new List<Point3d>();
            for (int i = 0; i < tails.Count; i++)
            {
                if (used[i]) continue;
                var t = tails[i];
                // Tails with fewer than two points are marked used and discarded.
                if (t.Count < 2) { used[i] = true; continue; }
                var tn = t[t.Count - 1];
                // A tail is matched by its last point. At the piece start it is prepended in order
                // without that point; at the piece end it is appended reversed. Start is tested
                // first. Example: piece [P,Q], tail [A,B,P'] gives [A,B,P,Q]; tail [C,D,Q'] gives
                // [P,Q,D,C].
                if (Dist2(tn, piece[0]) <= JoinTol * JoinTol)
                { for (int k = 0; k < t.Count - 1; k++) front.Add(t[k]); used[i] = true; }
                else if (Dist2(tn, piece[piece.Count - 1]) <= JoinTol * JoinTol)
                { for (int k = t.Count - 2; k >= 0; k--) back.Add(t[k]); used[i] = true; }
            }
            if (front.Count == 0 && back.Count == 0) return piece;
            var ret = new List<Point3d>(front.Count + piece.Count + back.Count);
            ret.AddRange(front); ret.AddRange(piece); ret.AddRange(back);
            return ret;
        }

        /// <summary>
        /// Distance within which a point counts as lying on a curve, for ArcBetween,
        /// SideCornerSplit and DensifyByCurve.
        /// </summary>
        private static double CvOnTol { get { return Antlion.Contract.Units.L(5.0); } }
        private static double OnRingTol { get { return CvOnTol; } }
        private static double CvSagTol { get { return Antlion.Contract.Units.L(20.0); } }         // 선분이 곡선에서 이 이상 벌어지면 곡선 점을 끼움
        /// <summary>
        /// Also sets the sample count in SampleArc and, times four, the long-segment threshold in
        /// DensifyByCurve.
        /// </summary>
        private static double CvStep { get { return Antlion.Contract.Units.L(300.0); } }          // 곡선 표본 간격

        /// <summary>점 q에서 선분 a-b까지의 평면 거리(z 무시).</summary>
        private static double DistToSeg(Point3d q, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double d2 = dx * dx + dy * dy;
            // The projection parameter is clamped to [0, 1], so beyond an end the distance is to
            // that endpoint; a degenerate segment measures to a. Example: a (0,0), b (10,0), q
            // (15,3) gives √34, about 5.83.
            double tt = d2 < 1e-12 ? 0 : ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / d2;
            tt = Math.Max(0, Math.Min(1, tt));
            double px = a.X + dx * tt, py = a.Y + dy * tt;
            return Math.Sqrt((q.X - px) * (q.X - px) + (q.Y - py) * (q.Y - py));
        }

        /// <summary>
        /// 곡선 cv의 [tA,tB] 구간을 잘라 a에서 b 쪽으로 돌려준다. 파라미터 방향을 모르므로 양방향을 시도한다.
        /// 자른 길이가 현(chord)의 0.5배~3배가 아니거나 양끝이 a, b에 닿지 않으면 null.
        /// </summary>
        private static Curve ArcBetween(Curve cv, double tA, double tB,
                                        Point3d a, Point3d b, double chord)
        {
            // Both parameter orders are tried because either can give the piece of the curve
            // joining a and b; the first that passes both checks wins.
            var dirs = new[] { new[] { tA, tB }, new[] { tB, tA } };
            foreach (var dir in dirs)
            {
                Curve sub;
                try { sub = cv.Trim(dir[0], dir[1]); }
                catch { sub = null; }
                if (sub == null) continue;
                double len;
                try { len = sub.GetLength(); } catch { continue; }
                // The piece must be between half and three times the chord, plus L(1) slack.
                // Example: a chord of 100 accepts lengths from 50 to 301.
                if (len > chord * 3.0 + Antlion.Contract.Units.L(1.0) || len < chord * 0.5) continue;
                // Orienting by the nearer end makes the returned piece run from a to b whatever
                // the curve's direction.
                if (sub.PointAtStart.DistanceTo(a) > sub.PointAtEnd.DistanceTo(a)) sub.Reverse();
                if (sub.PointAtStart.DistanceTo(a) <= CvOnTol && sub.PointAtEnd.DistanceTo(b) <= CvOnTol)
                    return sub;
            }
            return null;
        }

        /// <summary>
        /// 경로의 선분이 곡선을 따라가면 그 사이에 곡선 위 점을 끼워 넣는다. 끼운 점 수와 최대 처짐을 센다.
        /// </summary>
        private static List<Point3d> DensifyByCurve(List<Point3d> path, List<Curve> cvs,
            List<GraceStrip> strips, int ti, ref int nIns, ref double sagMax, string tag = "?")
        {
            // With no curves or fewer than two points the input list itself is returned.
            if (cvs == null || cvs.Count == 0 || path.Count < 2) return path;
            var ret = new List<Point3d>(path.Count) { path[0] };
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var pA = path[i];
                var pB = path[i + 1];
                double seg = Math.Sqrt(Dist2(pA, pB));
                List<Point3d> mid = null;
                double closeMin = double.MaxValue;
                // Segments of L(1) or less are copied without any curve search.
                if (seg > Antlion.Contract.Units.L(1.0))
                {
                var a = new Point3d(pA.X, pA.Y, 0); var b = new Point3d(pB.X, pB.Y, 0);
                foreach (var cv in cvs)
                {
                    double tA, tB, da, db;
                    try
                    {
                        if (!cv.ClosestPoint(a, out tA) || !cv.ClosestPoint(b, out tB)) continue;
                        da = cv.PointAt(tA).DistanceTo(a); db = cv.PointAt(tB).DistanceTo(b);
                    }
                    catch { continue; }
                    double both = Math.Max(da, db); if (both < S.cvOnMin2) S.cvOnMin2 = both;
                    if (both < closeMin) closeMin = both;
                    // Both ends on the curve: the arc between them is used; if none fits, the next
                    // curve is tried.
                    if (both <= CvOnTol)
                    {
                        var sub = ArcBetween(cv, tA, tB, a, b, seg);
                        if (sub == null) continue;         // 곡선 구간이 아님
                        mid = SampleArc(sub, null);
                        break;
                    }
                    // 한쪽 끝만 곡선 위인 선분: 떨어진 끝에서 격리선과 곡선의 교점을 찾아
                    // 그 교점부터 곡선 위 끝까지의 곡선을 끼운다.
                    bool openA = db <= CvOnTol && da > CvOnTol;
                    // openA means a is the free end and b lies on the curve; openB is the reverse.
                    bool openB = da <= CvOnTol && db > CvOnTol;
                    if (openA || openB)
                    {
                        var free = openA ? a : b; var onPt = openA ? b : a;
                        double onT = openA ? tB : tA;
                        var gap = GraceCurveCorner(cv, strips, ti, free, onPt, seg);
                        // A corner within L(1) of the on-curve end would add nothing, so it is
                        // ignored.
                        if (gap != null && gap.Value.DistanceTo(onPt) >= Antlion.Contract.Units.L(1.0))
                        {
                            double tFree;
                            try { if (!cv.ClosestPoint(gap.Value, out tFree)) continue; }
                            catch { continue; }
                            var sub = ArcBetween(cv, tFree, onT, gap.Value, onPt,
                                                 gap.Value.DistanceTo(onPt));
                            if (sub != null)
                            {
                                mid = SampleArc(sub, gap.Value);
                                // The arc runs from the corner to the on-curve end a; reversing it
                                // orders the samples from a toward the corner, matching the path
                                // direction to b.
                                if (openB) mid.Reverse();
                                break;
                            }
                        }
                    }
                }
                }
                // Segments longer than four sample steps are tallied when no arc is inserted or
                // the arc is too flat.
                bool long_seg = seg > CvStep * 4;
                if (mid != null && mid.Count > 0)
                {
                    double sag = 0;
                    foreach (var p in mid) sag = Math.Max(sag, DistToSeg(p, pA, pB));
                    // Samples are kept only when the arc bows at least CvSagTol from the straight
                    // segment, so nearly straight arcs add no points.
                    if (sag >= CvSagTol)
                    {
                        ret.AddRange(mid);
                        nIns += mid.Count;
                        if (sag > sagMax) sagMax = sag;
                    }
                    else if (long_seg && seg > S.cvFlatMax) { S.cvFlatN++; S.cvFlatMax = seg; }
                }
                else if (long_seg)
                {
                    S.cvMissN++;
                    if (seg > S.cvMissMax) { S.cvMissMax = seg; S.cvMissDw = closeMin; S.cvMissWhere = tag; }
                    if (closeMin < S.cvNearDw) { S.cvNearDw = closeMin; S.cvNearLen = seg; S.cvNearWhere = tag; }
                }
                // Each segment's end point is always appended, after any inserted samples.
                ret.Add(pB);
            }
            return ret;
        }

        private static List<Point3d> SampleArc(Curve sub, Point3d? head)
        {
            double len;
            try { len = sub.GetLength(); } catch { len = 0; }
            // At least one step, so a zero or unreadable length still yields a valid division.
            int n = Math.Max(1, (int)Math.Ceiling(len / CvStep));
            var pts = new List<Point3d>(n + 1);
            if (head.HasValue) pts.Add(new Point3d(head.Value.X, head.Value.Y, 0));
            try
            {
                Polyline poly;
                // A polyline arc contributes only its inner vertices, because the caller already
                // holds both ends; the head, if given, stays in front.
                if (sub.TryGetPolyline(out poly) && poly != null && poly.Count >= 2)
                {
                    // 양끝을 뺀 꼭짓점
                    for (int i = 1; i < poly.Count - 1; i++)
                        pts.Add(new Point3d(poly[i].X, poly[i].Y, 0));
                    return pts;
                }
            }
            catch { }
            // Example: a length of 2.5 steps gives n 3 and samples at 1/3 and 2/3 of the domain;
            // with n 1 only the head, if any, is returned.
            for (int i = 1; i < n; i++)       // 0은 머리(또는 arc 시작), n은 arc 끝
            {
                Point3d q;
                try { q = sub.PointAt(sub.Domain.ParameterAt((double)i / n)); }
                catch { continue; }
                pts.Add(new Point3d(q.X, q.Y, 0));
            }
            return pts;
        }

        private static double GraceOnTol { get { return Antlion.Contract.Units.L(5.0); } }

        /// <summary>
        /// free가 놓인 같은 tier의 격리선 방향으로 free를 지나는 선과 곡선 cv의 교점 중,
        /// free와 onPt까지 거리의 합이 가장 작은 점. 없으면 null.
        /// </summary>
        private static Point3d? GraceCurveCorner(Curve cv, List<GraceStrip> strips, int ti,
                                                 Point3d free, Point3d onPt, double chord)
        {
            if (strips == null || strips.Count == 0) return null;
            Point3d? best = null;
            double bestD = double.MaxValue;
            double far = chord * 4 + Antlion.Contract.Units.L(1000.0);
            foreach (var g in strips)
            {
                // Only strips of the same tier are considered.
                if (g.tier_index != ti) continue;
                double nx = -g.dy, ny = g.dx, len = Math.Sqrt(nx * nx + ny * ny);      // 법선
                if (len < 1e-9) continue;
                nx /= len; ny /= len;
                // The strip normal is flipped to agree with (sx, sy), so the signed distance below
                // is measured toward the outer side.
                if (nx * g.sx + ny * g.sy < 0) { nx = -nx; ny = -ny; }                 // 바깥쪽 법선
                double dist = (free.X - g.ax) * nx + (free.Y - g.ay) * ny;             // 격리선 축까지(부호)
                // free must sit on the strip's offset line, within GraceOnTol of g.offset from the
                // axis point.
                if (Math.Abs(dist - g.offset) > GraceOnTol) continue;                  // free가 격리선 위가 아님
                // The line runs through free along the strip direction, far units each way.
                var perp = new LineCurve(
                    new Point3d(free.X - (-ny) * far, free.Y - nx * far, 0),
                    new Point3d(free.X + (-ny) * far, free.Y + nx * far, 0));
                CurveIntersections ci;
                try { ci = Intersection.CurveCurve(perp, cv, Antlion.Contract.Units.L(1.0), Antlion.Contract.Units.L(1.0)); }
                catch { continue; }
                if (ci == null) continue;
                foreach (var ev in ci)
                {
                    var p = new Point3d(ev.PointA.X, ev.PointA.Y, 0);
                    double d = p.DistanceTo(free);
                    if (d < Antlion.Contract.Units.L(1.0) || d > chord * 4) continue;       // 너무 가깝거나 멂
                    // Among hits between L(1) and four chords from free, the smallest sum of
                    // distances to free and onPt wins across every matching strip. Example: 50
                    // plus 30 scores 80.
                    double score = d + p.DistanceTo(onPt);
                    if (score < bestD) { bestD = score; best = p; }
                }
            }
            return best;
        }

        /// <summary>여러 경로 위에서 q에 가장 가까운 점(평면).</summary>
        private static Point3d NearestOnRing(List<List<Point3d>> ring, Point3d q)
        {
            // With no segments in any path, q itself is returned with its own z; otherwise the
            // result lies at z 0.
            Point3d best = q; double bd = double.MaxValue;
            foreach (var p in ring)
            {
                for (int i = 0; i + 1 < p.Count; i++)
                {
                    double x = p[i].X, y = p[i].Y;
                    double dx = p[i + 1].X - x, dy = p[i + 1].Y - y;
                    double d2 = dx * dx + dy * dy;
                    double t = d2 < 1e-12 ? 0 : ((q.X - x) * dx + (q.Y - y) * dy) / d2;
                    t = Math.Max(0, Math.Min(1, t));
                    double px = x + dx * t, py = y + dy * t;
                    double d = (q.X - px) * (q.X - px) + (q.Y - py) * (q.Y - py);
                    if (d < bd) { bd = d; best = new Point3d(px, py, 0); }
                }
            }
            return best;
        }

        /// <summary>
        /// 선분 중점마다 왼쪽 법선이 이웃 링에서 멀어지는 쪽인지 투표한다. 반대가 많으면 -1, 아니면 1.
        /// </summary>
        private static double OutwardSign(List<Point3d> core, bool closed,
                                            List<List<Point3d>> adjRing)
        {
            var nrm = SegNormals(core, closed, 1.0);           // 왼쪽 단위 법선
            int n = core.Count, nn = nrm.Count;
            int vote = 0, voters = 0;
            for (int i = 0; i < nn; i++)
            {
                int j = (i + 1) % n;
                var mid = new Point3d((core[i].X + core[j].X) * 0.5,
                                      (core[i].Y + core[j].Y) * 0.5, 0);
                var q = NearestOnRing(adjRing, mid);                         // 이웃 링 위 최근접점
                // A positive dot means the left normal points from the neighbour ring toward the
                // midpoint, that is, away from it.
                double dot = nrm[i].Item1 * (mid.X - q.X) + nrm[i].Item2 * (mid.Y - q.Y);
                // Midpoints on the ring, or where the normal is perpendicular to the offset, cast
                // no vote; an empty ring returns the midpoint itself, so nothing votes.
                if (Math.Abs(dot) > 1e-6)
                {
                    vote += dot > 0 ? 1 : -1;
                    voters++;
                }
            }
            VoteSeen(vote, voters, S.bandTag);
            // A tie or no voters gives +1. Example: three positive and two negative votes give
            // vote 1 with five voters, so +1, and VoteSeen records it as a near case.
            return vote < 0 ? -1.0 : 1.0;
        }
    }
}
