/*
 * For each end of a kept cut interval, finds the matching boundary candidate, works out which side
 * of that candidate's axis the removed part lies on, and files the end point plus a short ring
 * stub beyond the cut into a CutEndInfo keyed by (tier, axis, side). Entries in endCollector are
 * created once per key and accumulated across calls, while extOffOf keeps the largest positive
 * signW per key. Ends whose axis index exceeds baseAnchors, whose axis direction is null or whose
 * side is undecided are skipped and counted in nExtEndSkip when signW is positive.
 */
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

public partial class Cut001Logic
{
    private sealed partial class CutRun
    {
        /// <summary>记录切割端点信息:把镂空两端的端点与短片记入 CutEndInfo,并更新 ext_off(定位偏移)。</summary>
        /// <param name="ti">切割层级索引(cut_rules.tiers 的下标)。</param>
        /// <param name="rIdx">本次切割所属的弧段 / 环索引。</param>
        /// <param name="pc">环的点集。</param>
        /// <param name="cum">累计长度数组。</param>
        /// <param name="total">总弧长。</param>
        /// <param name="closed">是否闭合弧段。</param>
        /// <param name="ivA">侧 A 弧长区间端点。</param>
        /// <param name="ivB">侧 B 弧长区间端点。</param>
        /// <param name="kp">保留的镂空部分点集。</param>
        /// <param name="bndCand">悬台候选列表:(弧长, 轴下标, 锚点, 符号权值)。</param>
        private void RecordCutEnds(int ti, int rIdx,
            List<Point3d> pc, double[] cum, double total, bool closed,
            double ivA, double ivB, List<Point3d> kp,
            List<(double arc, int axIdx, (double ax, double ay) dir, double signW)> bndCand)
        {
            // The first candidate within this arc distance wins; an end with no match is dropped
            // without being counted.
            double tol = Units.L(0.01);
            foreach (bool sideA in new[] { true, false })
            {
                double arc = sideA ? ivA : ivB;
                int axIdx = -1;
                (double ax, double ay) dir = default;
                double signW = 0;
                foreach (var b in bndCand)
                    if (ArcDist(arc, b.arc, total, closed) < tol)
                    { axIdx = b.axIdx; dir = b.dir; signW = b.signW; break; }
                if (axIdx < 0) continue;
                if (axIdx >= baseAnchors.Count)
                {
                    if (signW > SeatLogic.Tol) nExtEndSkip++;
                    continue;
                }
                (double ax, double ay)? axDir = axDirs[axIdx];
                if (axDir == null)
                {
                    if (signW > SeatLogic.Tol) nExtEndSkip++;
                    continue;
                }
                var (ax, ay) = dir;
                var (adx, ady) = axDir.Value;
                Point3d pL = sideA ? kp[0] : kp[kp.Count - 1];
                // The probe point lies inside the kept interval, at most a quarter of its length
                // from the end; e.g. ivA=10, ivB=30 gives a probe of at most 5, so zArc is at most
                // 15 for side A.
                double probe = Math.Min(GraceProbeLen, (ivB - ivA) * 0.25);
                double zArc = sideA ? ivA + probe : ivB - probe;
                Point3d pZ = RingAt(pc, cum, zArc);
                // Reflecting pZ through pL gives a point on the cut-away side of the end.
                Point3d refLine = new(2 * pL.X - pZ.X, 2 * pL.Y - pZ.Y, pL.Z);
                // The cross-product sign says which side of the line through (ax, ay) along (adx,
                // ady) the reflected point lies on.
                int polSign = Math.Sign(adx * (refLine.Y - ay) - ady * (refLine.X - ax));
                if (polSign == 0)
                {
                    if (signW > SeatLogic.Tol) nExtEndSkip++;
                    continue;
                }
                // The first end seen for a key fixes the stored point, direction and reference
                // point.
                if (!endCollector.TryGetValue((ti, axIdx, polSign), out var info))
                {
                    info = new CutEndInfo { tier_index = ti, axis_index = axIdx, kind = "GLOBAL",
                        ax = ax, ay = ay, dx = adx, dy = ady, rx = refLine.X, ry = refLine.Y };
                    endCollector[(ti, axIdx, polSign)] = info;
                }
                if (signW > SeatLogic.Tol)
                    extOffOf[(ti, axIdx, polSign)] = Math.Max(
                        extOffOf.TryGetValue((ti, axIdx, polSign), out double cur) ? cur : 0, signW);
                // Stubs are capped at 40% of the ring length.
                double stubLen = Math.Min(GraceStubLen, total * 0.4);
                List<Point3d> cutEnd;
                if (sideA)
                {
                    double s1 = ivA - stubLen, e1 = ivA;
                    // Side A's stub runs backwards from ivA; closed rings shift both bounds by
                    // total to stay non-negative, and open rings clamp at 0.
                    if (closed && s1 < 0) { s1 += total; e1 += total; }
                    else if (!closed) s1 = Math.Max(0.0, s1);
                    cutEnd = e1 - s1 > SeatLogic.Tol ? BuildArcPiece(pc, cum, total, closed, s1, e1) : new List<Point3d> { pL };
                    // Reversed so the stub starts at the cut end.
                    cutEnd.Reverse();
                }
                else
                {
                    // On closed rings an end at or past total wraps back to the start.
                    double s1 = ivB >= total & closed ? ivB - total : ivB;
                    double e1 = closed ? s1 + stubLen : Math.Min(total, s1 + stubLen);
                    cutEnd = e1 - s1 > SeatLogic.Tol ? BuildArcPiece(pc, cum, total, closed, s1, e1) : new List<Point3d> { pL };
                }
                // Guarantees every stub begins at the cut end point.
                if (cutEnd.Count == 0 || cutEnd[0].DistanceTo(pL) > Units.L(0.5)) cutEnd.Insert(0, pL);
                info.ring_index.Add(rIdx);
                info.end_points.Add(pL);
                info.stubs.Add(cutEnd);
            }
        }
    }
}
