using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class Rail001Logic
    {
        // One rail band: inner path, outer offset, per-vertex bottom and top z (all the same length).
        private sealed class RailPath
        {
            public string type;
            public int tier;
            public List<Point3d> path, off;
            public bool closed;
            public double th;
            public List<(double, double)> nrm;
            public double[] zb, zt;
        }

        // Per-run counters and "where" notes printed in the summary; "-" means not set yet.
        private sealed class RailStats
        {
            public int nSideWcBase, nSideNose, nSideFloor, nBendTiny, nBendConvex, nBendSkip, nBendConcave, nBJoin, nBJoinSkip, nInner, nButtOut,
                nMergeTry, nMerged, nMergedFaces, nFanPlanar, nFanLoft, nSeamOff, nTailKept, nCvPull, nRunsAlongErr, nTailSeen, nTailDropped,
                nKnotErr, nVoteTie, nVoteNear, nFoldFix, cvFlatN, cvMissN, nConcaveRear, nRingCross, nHitEdge, nHitAll;
            public double sideWcLiftMax, sideFloorMax, bandWidMax, cvFlatMax, cvMissMax, cvNearLen, concaveTurnMax,
                cvOnMin2 = double.MaxValue, cvMissDw = double.MaxValue, cvNearDw = double.MaxValue;
            public string flatWhere = "-", rampWhere = "-", bendWhere = "-", bJoinWhere = "-", mergeWhere = "-", fanWhere = "-", seamWhere = "-",
                tailKeptWhere = "-", cvPullWhere = "-", tailDropWhere = "-", voteWhere = "-", noseWhere = "", foldWhere = "", rearFaces = "",
                bandWidWhere = "-", cvMissWhere = "-", cvNearWhere = "-", concaveWhere = "-", lastRailNote = "", bandTag = "";
            public List<string> rearCoreBand = new List<string>(), rearFinal = new List<string>(), rearRingHit = new List<string>();
        }

        // Working lists of BendWedges and its helpers.
        private struct PathState
        {
            public RailPath rp;
            public double eps;
            public List<Point3d> np, no;
            public List<double> nzb, nzt;
        }

        private struct OffsetState
        {
            public List<Point3d> core, inn, outr;
            public List<int> src;
            public double t;
        }

        private struct CoreState
        {
            public List<Point3d> core;
            public int n;
            public bool closed;
        }

        // An open ring end and its neighbour point, for BuildChains.
        private sealed class EndPt
        {
            public Point3d p, nb;
            public bool used;
        }

        // Ring level of each chain vertex, for SideNoseLine.
        private sealed class ji
        {
            public List<double> zs;
            public int[] rOf;
            public double bdg(int i) => zs[Math.Min(rOf[i], zs.Count - 1)];
            public int bdh(int i) => rOf[i];
            public int bdi(int i) => rOf[i];
        }

        // The rear rail's row follower: its inputs and what it reports back.
        private sealed class RowFollow
        {
            public List<List<List<Point3d>>> rings;
            public List<double> zs;
            public double up, down, th;
            public List<(Point3d, int)> hints;
            public bool modeB;
            public int nSplice, nPiece, nCross, bandMax, nKnot, nEnvClamp, nStubLift, behindN, midSample;
            public double behindMax, pathLen, liftMax, slopeMax, rakePct, planDev, segMax;
            public string ends = "";
        }

        // Arc length to each vertex over the non-flat segments, as a share of the length run0 up
        // to the vertex rV nearest `end`; rz0 and rz1 are the first level and the level of ring nRing-1.
        static (double[] s, int rV, double rz0, double rz1, double run0) RakeAnchors(List<Point3d> path, int nRing,
            Point3d end, List<double> zs, bool[] flat)
        {
            int n = path.Count, rV = 0;
            var c = new double[n];
            double bd = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) c[i] = c[i - 1] + (flat != null && i - 1 < flat.Length && flat[i - 1] ? 0 : Math.Sqrt(Dist2(path[i - 1], path[i])));
                double d = Dist2(path[i], end);
                if (d < bd) { bd = d; rV = i; }
            }
            double run0 = c[rV];
            return (c.Select(x => run0 > 1e-9 ? x / run0 : 0).ToArray(), rV, zs[0], zs[Math.Max(0, Math.Min(nRing - 1, zs.Count - 1))], run0);
        }

        // Nose line z along a side chain: rises from the first level to the target's level at the
        // rake vertex, then stays there.
        static double[] RakeZ(List<Point3d> path, int nRing, Point3d tgt, List<double> zs, bool[] flat)
        {
            var (s, rV, z0, z1, _) = RakeAnchors(path, nRing, tgt, zs, flat);
            return s.Select((v, i) => z0 + (z1 - z0) * (s[rV] > 1e-9 ? Math.Min(1, v / s[rV]) : i >= rV ? 1 : 0)).ToArray();
        }

        // Rake target of a side chain: its vertex on ring nRing-1, or rakeEnd when it reaches the last ring.
        static Point3d NoseEnd(List<Point3d> chain, int nRing, Point3d rakeEnd, List<double> zs)
            => nRing > zs.Count || chain.Count == 0 ? rakeEnd : chain[Math.Max(0, Math.Min(nRing, chain.Count) - 1)];

        // Ring nearest to q in plan (its z in z), capped to the nz bands unless rearInclusive.
        static int RowBandAt(List<List<List<Point3d>>> rings, int nz, Point3d q, out double z, bool rearInclusive)
        {
            int best = 0; double bd = double.MaxValue; z = q.Z;
            for (int r = 0; r < rings.Count; r++)
                foreach (var g in rings[r])
                    for (int k = 0; k + 1 < g.Count; k++)
                    {
                        double d = DistToSeg(q, g[k], g[k + 1]);
                        if (d < bd) { bd = d; best = r; z = g[k].Z; }
                    }
            return rearInclusive ? best : Math.Min(best, Math.Max(0, nz - 1));
        }

        // FRONT or REAR band along one ring piece, offset away from the neighbour ring, flat from zBot to zTop;
        // with a row follower f the bottom and top follow the row under each vertex instead.
        static RailPath MakeRingRail(List<Point3d> raw, List<List<Point3d>> adj, double th, double zBot, double zTop,
            string type, int ti, List<Curve> cvs, List<GraceStrip> strips, ref int nIns, ref double sagMax,
            ref int nConcave, RowFollow f = null)
        {
            if (raw == null || raw.Count < 2 || th < Tol || zTop - zBot < Tol) return null;
            bool closed = SeatLogic.IsClosedPts(raw);
            var core0 = raw.Select(p => new Point3d(p.X, p.Y, 0)).ToList();
            if (closed) core0.RemoveAt(core0.Count - 1);
            var core = DensifyByCurve(DedupIdx(core0, closed).Select(i => core0[i]).ToList(), cvs, strips, ti, ref nIns, ref sagMax, $"{type}/t{ti}");
            if (core.Count < (closed ? 3 : 2)) return null;
            var lv = f == null ? null : FollowRows(f, core, raw, zBot + f.down);
            S.bandTag = $"{type}/t{ti}";
            var nrm = SegNormals(core, closed, OutwardSign(core, closed, adj));
            var (inner, outer, keep) = BandOffset(core, nrm, closed, th, ref nConcave);
            return new RailPath { type = type, tier = ti, path = inner, off = outer, closed = closed, th = th, nrm = nrm,
                zb = keep.Select(k => lv == null ? zBot : lv[k] - f.down).ToArray(), zt = keep.Select(k => lv == null ? zTop : lv[k] + f.up).ToArray() };
        }

        // Level of the row under each core vertex: a side tail's point takes its own row, any other
        // point the ring nearest in plan (the last ring included). Where the row changes the rail
        // keeps the lower level up to a knot one thickness short of the higher vertex and steps up
        // there (a segment too short for that is a stub and rises along its length). Inserts the
        // knots into core and adds to the follower's results; zBase is the flat band's level.
        static List<double> FollowRows(RowFollow f, List<Point3d> core, List<Point3d> raw, double zBase)
        {
            var row = new List<int>();
            foreach (var p in core)
            {
                int r = -1;
                foreach (var h in f.hints) if (Dist2(h.Item1, p) <= Degen * Degen) { r = h.Item2; break; }
                if (r < 0) r = RowBandAt(f.rings, f.zs.Count, p, out _, true);
                if (r > f.zs.Count - 1) { r = f.zs.Count - 1; if (f.modeB) f.nEnvClamp++; }
                row.Add(r);
                // A vertex off the last ring with that ring nearest stands behind the last row.
                double back = r == f.rings.Count - 1 ? Math.Sqrt(Dist2(p, NearestOnRing(f.rings[r], p))) : 0;
                if (back > OnRingTol) { f.behindN++; f.behindMax = Math.Max(f.behindMax, back); }
                f.planDev = Math.Max(f.planDev, Enumerable.Range(0, raw.Count - 1).Min(k => DistToSeg(p, raw[k], raw[k + 1])));
            }
            var lv = row.Select(r => f.zs[r]).ToList();
            int nStep = 0;
            for (int i = core.Count - 2; i >= 0; i--)
            {
                double len = Math.Sqrt(Dist2(core[i], core[i + 1]));
                if (row[i] == row[i + 1] || len < Degen) continue;
                nStep++;
                // The stand's rake there: the rise over the plan distance to the other row's ring.
                double run = Math.Sqrt(Dist2(core[i], NearestOnRing(f.rings[Math.Min(row[i + 1], f.rings.Count - 1)], core[i])));
                if (run > Degen) f.rakePct = Math.Max(f.rakePct, Math.Abs(lv[i + 1] - lv[i]) / run * 100);
                if (len <= 2 * f.th) { f.nStubLift++; continue; }
                bool up = lv[i + 1] > lv[i];
                double t = up ? 1 - f.th / len : f.th / len;
                core.Insert(i + 1, new Point3d(core[i].X + (core[i + 1].X - core[i].X) * t, core[i].Y + (core[i + 1].Y - core[i].Y) * t, 0));
                lv.Insert(i + 1, Math.Min(lv[i], lv[i + 1]));
                f.nKnot++;
            }
            for (int i = 0; i + 1 < core.Count; i++)
            {
                double len = Math.Sqrt(Dist2(core[i], core[i + 1]));
                f.pathLen += len;
                f.segMax = Math.Max(f.segMax, len);
                if (len > Degen) f.slopeMax = Math.Max(f.slopeMax, Math.Abs(lv[i + 1] - lv[i]) / len * 100);
            }
            if (nStep == 0) return lv;
            f.nPiece++;
            f.nCross += nStep;
            f.liftMax = Math.Max(f.liftMax, lv.Max() - zBase);
            f.bandMax = Math.Max(f.bandMax, row.Max() - row.Min());
            f.midSample = row[row.Count / 2];
            f.ends += $"[r{row[0]}→r{row[row.Count - 1]} z{lv[0]:F0}→{lv[lv.Count - 1]:F0} max {lv.Max():F0}]";
            return lv;
        }

        private sealed partial class RailRun
        {
            // Joins this tier's rail ends, then builds each rail solid and its top curve.
            void MiterAndEmit()
            {
                var extra = new List<Brep>();
                nMiter += MiterJoints(tierPaths, dbg, ref zStepBot, ref zStepTop, extra);
                foreach (var b in extra) Emit(b, ti, "REAR");
                foreach (var rp in tierPaths)
                {
                    outCurves.Add(TopCurve(rp)); outCurveTier.Add(ti);
                    var b = BuildRail(rp, dbg, $"{rp.type}/t{ti}");
                    bool ok = b != null;
                    switch (rp.type)
                    {
                        case "FRONT": if (ok) nFront++; else nFrontFail++; break;
                        case "REAR": if (ok) nRear++; else nRearFail++; break;
                        case "CUT_SIDE": if (ok) nSide++; else nSideFail++; break;
                        default: if (ok) nWall++; else nWallFail++; break;
                    }
                    if (ok) Emit(b, ti, rp.type);
                }
            }
        }
    }
}
