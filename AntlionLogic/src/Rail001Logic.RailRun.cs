/*
 * Provides the plane-geometry helpers used to build rails, plus the RailRun class that holds one
 * run's inputs, outputs and diagnostic counters. The helpers test points against quads and
 * polygons, map curve vertices to curve parameters, sample outlines into polylines, and measure
 * distance to a core polyline. The per-segment helpers read and write state structs passed by ref,
 * so changes they make stay visible to the caller. Within RailRun, parallel output lists are
 * filled in step, and the tier-mapping and VOM tests depend on fields that must be set before
 * those helpers are called.
 */
using System;
using System.Collections.Generic;

namespace Antlion.Logic
{
    public partial class Rail001Logic
    {
        /// <summary>
        /// Read once when the type is initialised. Only the exact value "1" turns diagnostics on,
        /// so changing the variable later has no effect in a running process.
        /// </summary>
        static readonly bool DiagOn = Environment.GetEnvironmentVariable("ANTLION_RAIL_DIAG") == "1";
        /// <summary>
        /// Static, so a single instance is shared by every call in the process rather than created
        /// per run.
        /// </summary>
        static RailStats S = new RailStats();

        /// <summary>
        /// Takes the signed distance from the point to each of the four edge lines and reports
        /// outside as soon as one distance is clearly positive and another clearly negative. Points
        /// within eps of an edge count on neither side, so boundary points are inside, and either
        /// winding works. Example: square (0,0),(10,0),(10,10),(0,10) with point (5,5) gives 5 on
        /// every edge, so the result is true. The answer means "inside" only for convex quads.
        /// </summary>
        static bool PointInQuad(List<(double x,double y)> q, double px, double py)
        {
            double eps = Antlion.Contract.Units.L(1.0);
            bool hasPos=false, hasNeg=false;
            for (int k=0;k<4;k++){ var a=q[k]; var b=q[(k+1)%4];
                double dx=b.x-a.x, dy=b.y-a.y; double len=Math.Sqrt(dx*dx+dy*dy);
                // Zero-length edges are skipped, so a quad with repeated corners still works. If
                // every edge is degenerate, the result is true.
                if (len<1e-9) continue;
                double cross=(dx*(py-a.y)-dy*(px-a.x))/len;
                if (cross>eps) hasPos=true; else if (cross<-eps) hasNeg=true;
                if (hasPos && hasNeg) return false; }
            return true;
        }
        /// <summary>
        /// Even-odd ray cast to the right in plan, ignoring Z. t trails p, so the closing edge from
        /// the last point to the first is always tested.
        /// </summary>
        static bool InPoly(List<Rhino.Geometry.Point3d> poly, double px, double py)
        {
            bool c = false;
            int N2 = poly.Count;
            for (int p = 0, t=N2-1; p < N2; t = p++)
            {
                double ypt = poly[p].Y;
                double ytr = poly[t].Y;
                // ちょうど水平な線分で偶奇が二重に反転する事故を避ける。
                if (ypt > py != ytr > py)
                {
                    double xpt = poly[p].X;
                    double xtr = poly[t].X;
                    // The guard above ensures ypt != ytr, so this division cannot be by zero.
                    // Example: edge (0,0)-(0,10) with point (-1,5) gives an intersection at x=0,
                    // and -1 < 0 flips c.
                    if (px < (xtr - xpt) * (py - ypt) / (ytr - ypt) + xpt) c = !c;
                }
            }
            return c;
        }
        // 曲線の全頂点 cpts (cv.Points と同じ順) の曲線パラメータ。下記に当たらねば null。
        //   ① PolylineCurve かつ Point(i)==cpts[i] が全 i: Parameter(i)。
        //   ② NURBS 次数1: Points[i].Location==cpts[i] が全 i: Knots[i]。
        //   全頂点が同じ z でなければ null。同じ (x,y) の頂点は NaN (呼出側はその頂点だけ ClosestPoint する)。
        static double[] VertexParams(Rhino.Geometry.Curve cv, List<Rhino.Geometry.Point3d> cpts)
        {
            int cn = cpts.Count;
            // Curves with fewer than 8 vertices always get null, so only larger curves use this
            // direct lookup.
            if (cn < 8) return null;
            try
            {
                double[] off = new double[cn];
                var pl = cv as Rhino.Geometry.PolylineCurve;
                if (pl != null && pl.PointCount == cn)
                {
                    // Points are compared exactly, with no tolerance, so any drift between the
                    // curve and cpts gives null.
                    for (int i = 0; i < cn; i++) { if (pl.Point(i) != cpts[i]) return null; off[i] = pl.Parameter(i); }
                }
                else
                {
                    var nc = cv as Rhino.Geometry.NurbsCurve;
                    if (nc != null && nc.Degree == 1 && nc.Points.Count == cn && nc.Knots.Count == cn)
                        for (int i = 0; i < cn; i++) { if (nc.Points[i].Location != cpts[i]) return null; off[i] = nc.Knots[i]; }
                    else return null;
                }
                double z0 = cpts[0].Z;
                for (int i = 1; i < cn; i++) if (cpts[i].Z != z0) return null;
                // A repeated (x,y) marks both the current and the first-seen index as NaN. A third
                // copy marks itself and the first index again.
                var seen1 = new Dictionary<(double,double), int>();
                for (int i = 0; i < cn; i++)
                {
                    var key = (cpts[i].X, cpts[i].Y);
                    if (seen1.TryGetValue(key, out int j1)) { off[i] = double.NaN; off[j1] = double.NaN; }
                    else seen1[key] = i;
                }
                // 整合ガード: 3 点で ClosestPoint のパラメータと一致しなければ null。
                int a7 = cn/4, b7 = cn/2, c7 = 3*cn/4;
                // Example: cn=8 checks indices 2, 4 and 6. NaN entries are skipped because they
                // have no parameter to compare.
                foreach (int t in new[]{a7,b7,c7})
                {
                    if (double.IsNaN(off[t])) continue;
                    // The probe is at z=0 while the vertices share z0. For a degree-1 curve lying
                    // entirely at z0, the closest point is the same as in-plane, so the parameter
                    // must match exactly.
                    if (!cv.ClosestPoint(new Rhino.Geometry.Point3d(cpts[t].X, cpts[t].Y, 0), out double tt0) || tt0 != off[t]) return null;
                }
                // Any exception in the lookups, including from ClosestPoint, is swallowed and
                // becomes null.
                return off;
            }
            catch { return null; }
        }
        // 座席の輪郭線から判定用の折れ線を作る。LineCurve は始終点、SeatLogic.PolylinePts で拾えればそれ、
        // それ以外は PointAt で 32 分割して折る。
        static List<Rhino.Geometry.Point3d> CurvePts(Rhino.Geometry.Curve c)
        {
            if (c == null) return null;
            if (c is Rhino.Geometry.LineCurve lc) return new List<Rhino.Geometry.Point3d>{ lc.PointAtStart, lc.PointAtEnd };
            var p = Antlion.Logic.SeatLogic.PolylinePts(c);
            if (p != null) return p;
            var list = new List<Rhino.Geometry.Point3d>();
            // Takes 33 samples, including both ends of the domain. On a closed curve the first and
            // last points coincide.
            for (int i = 0; i <= 32; i++) list.Add(c.PointAt(c.Domain.ParameterAt(i/32.0)));
            return list.Count >= 2 ? list : null;
        }
        /// <summary>
        /// Appends one entry to each of inn, outr and src, which keeps the three lists
        /// index-aligned.
        /// </summary>
        static void AddOffsetPair(int i, Rhino.Geometry.Point3d o, ref OffsetState a) { a.inn.Add(a.core[i]); a.outr.Add(o); a.src.Add(i); }
        /// <summary>
        /// Shifts core[i] by nv scaled by a.t and flattens Z to 0. Example: core (10,0), nv (0,1),
        /// t=2 gives (10,2,0).
        /// </summary>
        static Rhino.Geometry.Point3d OffsetAt(int i, (double x,double y) nv, ref OffsetState a) { return new Rhino.Geometry.Point3d(a.core[i].X + nv.x * a.t, a.core[i].Y + nv.y * a.t, 0); }
        /// <summary>
        /// Returns the plan distance to the nearest point on any core segment, and reports the
        /// nearest-vertex distance through dVtx. The Dist2 minimum is square-rooted at the end,
        /// just as best is.
        /// </summary>
        static double DistToCore(Rhino.Geometry.Point3d q, out double dVtx, ref CoreState a)
        {
            double best = double.MaxValue; dVtx = double.MaxValue;
            // A closed core also tests the segment from the last vertex back to the first through
            // the modulo below. An open core with one vertex tests no segment and returns
            // sqrt(MaxValue).
            int L = a.closed ? a.n : a.n - 1;
            for (int i = 0; i < a.n; i++) dVtx = Math.Min(dVtx, Dist2(a.core[i], q));
            for (int i = 0; i < L; i++)
            {
                var A = a.core[i]; var B = a.core[(i + 1) % a.n];
                double dx = B.X - A.X, dy = B.Y - A.Y, ll = dx * dx + dy * dy;
                // A zero-length segment projects onto A, which avoids dividing by ll.
                double tp = ll < 1e-12 ? 0 : ((q.X - A.X) * dx + (q.Y - A.Y) * dy) / ll;
                // Clamping turns the line projection into a segment distance. Example: A(0,0),
                // B(10,0), q(15,3) gives tp 1.5, clamped to 1, so the distance is sqrt(25+9) ≈
                // 5.83.
                tp = Math.Max(0, Math.Min(1, tp));
                double px = A.X + dx * tp, py = A.Y + dy * tp;
                best = Math.Min(best, (q.X - px) * (q.X - px) + (q.Y - py) * (q.Y - py));
            }
            dVtx = Math.Sqrt(dVtx);
            return Math.Sqrt(best);
        }
        // 区間 s の上端・下端の高さが eps 以内で変わらないか
        static bool SegFlatZ(int s, ref PathState a) { return Math.Abs(a.rp.zt[s + 1] - a.rp.zt[s]) <= a.eps && Math.Abs(a.rp.zb[s + 1] - a.rp.zb[s]) <= a.eps; }
        // 区間sの方向値
        static (double dx, double dy, double len) SegDir(int s, ref PathState a)
        {
            double ax = a.rp.path[s + 1].X - a.rp.path[s].X, ay = a.rp.path[s + 1].Y - a.rp.path[s].Y; double seg = Math.Sqrt(ax * ax + ay * ay);
            // Below Degen the direction is returned as (0,0,0), so callers must check len before
            // using dx or dy.
            return seg < Degen ? (0,0,0) : (ax / seg, ay / seg, seg);
        }
        // 行 at の外側方向の値: 区間方向に直交させて外向きに向ける
        static (double vx, double vy) SegOutward(int s, (double dx, double dy, double len) d, int at, ref PathState a)
        {
            // The offset vector at row at decides which side counts as outward.
            double ox = a.rp.off[at].X - a.rp.path[at].X, oy = a.rp.off[at].Y - a.rp.path[at].Y;
            // The cross product of the direction with the offset gives the side. Zero, meaning the
            // offset lies along the segment, picks the left normal.
            double side = (-d.dy * ox + d.dx * oy) >= 0 ? 1 : -1;
            // Left normal (-dy,dx), flipped when needed. Example: d=(1,0) with offset (0,-2) gives
            // cross -2, side -1, result (0,-1).
            return (-d.dy * side, d.dx * side);
        }
        // 点・外側点・下端/上端の高さを新しい列に積む
        static void AddNode(Rhino.Geometry.Point3d p, Rhino.Geometry.Point3d o, double b, double t, ref PathState a)
        {
            // Appends to all four lists together so np, no, nzb and nzt stay the same length.
            a.np.Add(p); a.no.Add(o); a.nzb.Add(b); a.nzt.Add(t);
        }

        sealed partial class RailRun
        {
            private readonly Antlion.Contract.BuildResult brd;
            private readonly List<double> fDm, sH, sDm, rH, rDm, oH, sRun;
            private readonly List<bool> rOn;
            private readonly List<string> sTop;
            /// <summary>
            /// Stores references to the caller's lists without copying them, so later changes by
            /// either side are shared.
            /// </summary>
            public RailRun(Antlion.Contract.BuildResult brd, List<double> fDm, List<double> sH, List<double> sDm, List<bool> rOn, List<double> rH, List<double> rDm, List<double> oH, List<double> sRun, List<string> sTop){this.brd=brd;this.fDm=fDm;this.sH=sH;this.sDm=sDm;this.rOn=rOn;this.rH=rH;this.rDm=rDm;this.oH=oH;this.sRun=sRun;this.sTop=sTop;}
            List<string> warnings = new List<string>();
            List<string> dbg = new List<string>{"STAGE=rail001-v6-sidefaces"};
            Antlion.Contract.RailResult rr = new Antlion.Contract.RailResult();
            List<Rhino.Geometry.Brep> outBreps = new List<Rhino.Geometry.Brep>(); List<int> outTier = new List<int>(); List<string> outType = new List<string>();
            List<Rhino.Geometry.Curve> outCurves = new List<Rhino.Geometry.Curve>(); List<int> outCurveTier = new List<int>();
            /// <summary>
            /// The min and max start inverted so the first recorded value sets both.
            /// </summary>
            double openGapMin = double.MaxValue, openGapMax = double.MinValue;
            string curvedWhere="", openWhere="";
            int nFront=0,nSide=0,nWall=0,nRear=0,nThroughSide=0,nOpenEnd=0,nOpenJoined=0,nCurveOpen=0,nZSymPath=0,nZAsym=0,
             skPath=0,skNoFp=0,skDegen=0,skProbe=0,skZeroH=0,skThrough=0,openOff=0,skRowCut=0,nMiter=0,nChainResume=0,nRakeEnd=0;
             double zAsymMax=0, zStepBot=0,zStepTop=0,offMaxRatio=0,rowDevMax=0; string offMaxWhere="-", rowDevWhere="-"; int nRowSeg=0,nRowOff=0,nRowTail=0,nRowFrontOff=0,nRowSplit=0; double splitExtMax=0,splitTurnMax=0;
             int nAxisCorner=0,nQuadAll=0,nQuadTwist=0,nFaceAll=0,nFaceCurved=0,nConcave=0; double twistMax=0; string twistWhere="-";
            double noseMinAll=double.MaxValue, noseMaxAll=double.MinValue;
             int nGraceChk=0,nGraceNear=0,nFrontFail=0,nSideFail=0,nWallFail=0,nRearFail=0,nFrontNoPath=0,nSideNoPath=0,nWallNoPath=0,nRearNoPath=0,nRearNoPathDbg=0,nRearFollow=0,nRearCross=0;
            double graceDevMax=double.MinValue, graceDevMin=double.MaxValue;
             int rearBandMax=0; double rearLiftMax=0, rearSlopeMax=0, rearPlanDev=0, rearSegMax=0, rearRakePct=0; string rearEnds="";
             int nPieceApprox=0,nPieceDrop=0,nRingZMismatch=0; double runMaxAll=0;
              int nRampAll=0, sideOff=0, rearOff=0, nRampElig=0, nCvEdge=0, nCvIns=0, nCvKnot=0, nCvKnotUsed=0, nCvBandSide=0, nCvBandRear=0, nCvBandOff=0, nCvFast=0, nCvSlow=0;
              double cvSagMax=0; string cvBandWhere="";
            long msRearDiag, msPlanar, msBuild; Antlion.Contract.SeatResult sr=null;
             int pti=0;
             bool panelLocal=false;
             System.Collections.Generic.List<int> srcMap=null;
            int ti = 0;
             bool ringFail=false; int nFrontCut=0, nBackCut=0, nRings=0; bool hasVom=false;
            List<List<(double x,double y)>> quads;
            Antlion.Contract.StandSection secT;
            Antlion.Contract.Row row0;
            double? hrH, hrT, hrDm;
            double thAll, dmFront, railFallback, hSide, dmSide, hRear, dmRear, baseRun;
            int topIx;
            bool rampSide;
            Antlion.Contract.Stand2DTier t;
            List<int> frontNoBarrier = new List<int>();
            List<string> zNotes = new List<string>();
             List<string> rearDiag = new List<string>();
            List<string> rearModeB = new List<string>();
             List<Antlion.Contract.GraceStrip> graceStrips = new List<Antlion.Contract.GraceStrip>();
            SortedSet<int> openNoBarrier = new SortedSet<int>();
            List<int> midRestored = new List<int>();
             List<int> thickZero = new List<int>();
            HashSet<string> topSeen = new HashSet<string>();
            SortedSet<string> topUnknown = new SortedSet<string>();
            /// <summary>
            /// Seven stage tick counters, read in milliseconds through StMs.
            /// </summary>
            long[] tkStage = new long[7];
            Dictionary<int,List<List<(double x,double y)>>> vomQuadsOf = new Dictionary<int,List<List<(double x,double y)>>>();
            Dictionary<int,List<(List<Rhino.Geometry.Point3d> fp,int row)>> fpOf = new Dictionary<int,List<(List<Rhino.Geometry.Point3d>,int)>>();
            Dictionary<int,int> firstOfSrc = new Dictionary<int,int>();
            Dictionary<int,List<(Rhino.Geometry.Point3d,Rhino.Geometry.Point3d)>> seamEnds = new Dictionary<int,List<(Rhino.Geometry.Point3d,Rhino.Geometry.Point3d)>>();
            Dictionary<int,(double,double)> tierZ = new Dictionary<int,(double,double)>();
            List<double> zs = new List<double>();
            List<List<List<Rhino.Geometry.Point3d>>> rings0 = new List<List<List<Rhino.Geometry.Point3d>>>();
            List<List<List<Rhino.Geometry.Point3d>>> rings = new List<List<List<Rhino.Geometry.Point3d>>>();
            List<Rhino.Geometry.Curve> cvEdges = new List<Rhino.Geometry.Curve>();
            string topMode = "";
            List<RailPath> tierPaths = new List<RailPath>();
            List<(List<Rhino.Geometry.Point3d> chain,List<Rhino.Geometry.Point3d> finished,int nRing,Rhino.Geometry.Point3d rearCtrl)> sideChains = new List<(List<Rhino.Geometry.Point3d>,List<Rhino.Geometry.Point3d>,int,Rhino.Geometry.Point3d)>();
            List<(List<Rhino.Geometry.Point3d> inLine,List<Rhino.Geometry.Point3d> kept,int fpRow)> openChains = new List<(List<Rhino.Geometry.Point3d>,List<Rhino.Geometry.Point3d>,int)>();
            /// <summary>
            /// Keys are compared by list identity, so two lists holding equal points are still
            /// separate keys.
            /// </summary>
            Dictionary<List<Rhino.Geometry.Point3d>,int> throughFp = new Dictionary<List<Rhino.Geometry.Point3d>,int>(ReferenceEqualityComparer.Instance);
            List<List<Rhino.Geometry.Point3d>> rearTails = new List<List<Rhino.Geometry.Point3d>>();
            List<(Rhino.Geometry.Point3d,int)> rearTailRows = new List<(Rhino.Geometry.Point3d,int)>();
            List<(List<Rhino.Geometry.Point3d>,List<Rhino.Geometry.Point3d>)> chains0All = new List<(List<Rhino.Geometry.Point3d>,List<Rhino.Geometry.Point3d>)>();
            readonly Dictionary<int,double> minSeatDOf = new Dictionary<int,double>();

            // 段 k の計測時間 (ms)
            long StMs(int k) { return tkStage[k] * 1000L / System.Diagnostics.Stopwatch.Frequency; }
            // 面と Tier 番号と種別を揃えて積む。
            void Emit(Rhino.Geometry.Brep b, int ti, string type) { outBreps.Add(b); outTier.Add(ti); outType.Add(type); }
            // 板面ローカル番号: 同じ由来の最初の Tier からの差。対応が無ければそのまま。
            int PanelTier(int t0)
            {
                // Falls back to t0 when panel-local numbering is off, t0 is outside srcMap, or its
                // source has no first tier. Example: srcMap[5]=2 and firstOfSrc[2]=3 give tier 2.
                if (!panelLocal || srcMap == null || t0 < 0 || t0 >= srcMap.Count || !firstOfSrc.TryGetValue(srcMap[t0], out int first)) return t0;
                return t0 - first;
            }
            // いずれかの VOM quad に入れば true
            bool InsideVom(double px, double py)
            {
                // quads is only read when hasVom is set, so it is never iterated before being
                // assigned.
                if (!hasVom) return false;
                foreach (var q in quads) if (PointInQuad(q, px, py)) return true;
                return false;
            }
        }
    }
}
