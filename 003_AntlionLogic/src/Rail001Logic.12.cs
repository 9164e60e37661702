using System;
using System.Collections.Generic;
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
    }
}
