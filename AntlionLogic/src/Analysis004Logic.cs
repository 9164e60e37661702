/*
 * Measures a clearance value (c-value) for every seat and wheelchair or companion place of a built
 * stand. Each value comes from the sightline between the place's eye and a focus on its tier's
 * focal curve, and the run turns the results into colored plan hatches, outlines, plan-map items,
 * tallies, a text report and effective focal curves. The public entry hands its inputs to a
 * CvSeatRun, whose Run method calls a fixed chain of stages that share their working state in
 * fields: prepare tier contexts, pick seats and wheelchair units, index railings, collect tread
 * top faces, judge, draw, check and report. TreadFloor answers whether a built tread top lies
 * under a plan point, RailIndex finds the lowest-clearance railing segment near a sightline, and
 * FrontGrid finds the nearest seat ahead within a row. A failed prepare or pick step returns empty
 * outputs carrying one error warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// ANALYSIS-004 (cvalue-seat) measurement core.
    ///
    /// F3 WC support, F4 build-only top-face floor, F5 own eye formula,
    /// F6 board/pitch points, F7 rail-in-focus-window + F7b, F8 eye=buildup,
    /// F9 focal dedup, F10 section-shaped effective focal curve.
    /// Output: outer quads for HUD timing, tally dict, flat arrays,
    /// CmapPlanData and the effective focal curves.
    /// </summary>
    public class Analysis004Logic
    {
        /// <summary>
        /// Lateral slack added to half the seat width in Prepare to form latTol. latTol is the
        /// single window used both to accept a seat in front and to accept a railing segment.
        /// </summary>
        private static double LatTol => Units.L(1.0);
        /// <summary>
        /// Effective focal points that follow one another in angular order and lie closer than this
        /// are merged in EffCurves. This keeps near-duplicate points from producing zig-zags in the
        /// drawn curve.
        /// </summary>
        private static double EffCurveDedup => Units.L(50.0);

        /// <summary>
        /// Read once, when the class is initialised, so changing the environment variable has no
        /// effect until the process restarts. When it equals "1", Judge rescans every seat of the
        /// chosen front row without the grid and logs any disagreement with FrontGrid as FRONTMISS
        /// lines.
        /// </summary>
        private static readonly bool VerifyFront =
            System.Environment.GetEnvironmentVariable("ANTLION_CVS_VERIFY") == "1";

        // At vertex: < 1.0mm proximity to any source vertex.
        private static readonly ConditionalWeakTable<List<Point3d>, Dictionary<(long, long), List<int>>> _vtxGrid = new();
        /// <summary>
        /// VertexHit is both the hit distance and the cell size of the cached vertex grid. Because
        /// of that, a vertex within range of a point always lies in the point's cell or one of its
        /// eight neighbours. The grid is cached per list instance through the weak table, so it is
        /// built on first use and is not rebuilt if that same list is later changed.
        /// </summary>
        private static double VertexHit => Units.L(1.0);

        // Same loop-real row match tolerance as BDI (1 mm).
        private static double ZRowTol => Units.L(1.0);

        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds. For example, with a frequency of
        /// 10,000,000 ticks per second, 25,000 ticks become 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        // matches Wrapper parameter order exactly.
        public static (
            List<Hatch> hatch,
            List<Curve> outline,
            CmapPlanData cmd,
            List<double> cList,
            List<string> statusList,
            List<Point3d> seatEyes,
            List<Point3d> seatFocal,
            (List<Curve> effCurves,
             List<int> effTiers,
             List<Curve> sightlines,
             List<string> report,
             List<Warning> warnings,
             string summary,
             List<string> debug,
             string perfMs) viz)
            RunAnalysis004(
                BuildResult brd, RailResult rld, double? minC, double optC, string focalMode,
                List<bool> tierEnabled, bool showSightlines, Curve focalOverride,
                int hatchPatternIndex, LegendScheme scheme = null, bool railCheck = true)
            => new CvSeatRun(brd, rld, minC, optC, focalMode, tierEnabled, showSightlines,
                focalOverride, hatchPatternIndex, scheme, railCheck).Run();

        /// <summary>Closed seat outline from the seat plane, width and depth.</summary>
        internal static Curve SeatQuad(Plane p, double w, double d)
        {
            // Corners run origin, then width along the plane X axis, then depth along Y, then
            // back; repeating a closes the polyline. On WorldXY at the origin with w=500 and d=800
            // this gives (0,0), (500,0), (500,800), (0,800), (0,0).
            var a = p.Origin;
            var b = a + p.XAxis * w;
            var c = b + p.YAxis * d;
            var e = a + p.YAxis * d;
            return new PolylineCurve(new[] { a, b, c, e, a });
        }

        /// <summary>A tier whose section carries a non-negative wc_row places
        /// its wheelchair units automatically.</summary>
        private static bool AutoWcTier(List<StandSection> secs, int t)
        {
            // True only when the tier index is in range, the section and its metadata exist, and
            // "wc_row" parses as an integer of zero or more. So "3" gives true, while "-1",
            // unparseable text or a missing key give false, and the tier's places are then treated
            // as drawn places.
            if (t >= 0 && t < secs.Count
                && secs[t]?.metadata != null && secs[t].metadata.TryGetValue("wc_row", out string wr)
                && wr != null && int.TryParse(wr, out int wcRow))
                return wcRow >= 0;
            return false;
        }

        /// <summary>
        /// How far a drawn place's front-edge midpoint is pulled back, against the view direction,
        /// before probing for a tread. Pulling it back makes the probe land inside the place's own
        /// footprint instead of on its edge.
        /// </summary>
        internal static double WcFloorProbeInset => Units.L(50.0);

        /// <summary>Row of the built tread under a drawn place's front edge
        /// (the edge facing the focal curve), else under its centre; -1 if none.</summary>
        private static int CustomWcRow(CmapCommon.TierCtx c, Curve rect, TreadFloor floor)
        {
            // The view direction runs in plan from the rect centre to its closest point on the
            // tier's focal curve. It falls back to +Y when there is no focal curve, the
            // closest-point search fails, or the two points coincide in plan.
            var rc = Cut001Logic.RectCenter(rect);
            double rcx = rc.Item1, rcy = rc.Item2;
            Vector3d view = Vector3d.YAxis;
            Curve focal = c.focal?.curve;
            if (focal != null && focal.ClosestPoint(new Point3d(rcx, rcy, c.focalZ), out double ft))
            {
                var fp = focal.PointAt(ft);
                view = new Vector3d(fp.X - rcx, fp.Y - rcy, 0);
                if (!view.Unitize()) view = Vector3d.YAxis;
            }
            // The probe's own Z does not matter: OnFace lifts the plan position onto each face's
            // plane. Only top faces whose Z lies within the tier's tread range, widened by ZTol on
            // both sides, are considered.
            var probe = WcFrontMid(rect, rcx, rcy, view) - view * WcFloorProbeInset;
            double zLo = c.zs.Min() - TreadFloor.ZTol;
            double zHi = c.zs.Max() + TreadFloor.ZTol;
            // If nothing lies under the front-edge probe, the rect centre is tried next. TopZAt
            // returns the highest matching face, so on stepped treads the upper tread under the
            // probe wins.
            if (!floor.TopZAt(probe, zLo, zHi, out double z)
                && !floor.TopZAt(new Point3d(rcx, rcy, 0), zLo, zHi, out z))
                return -1;
            // The face height must match a tread Z within ZRowTol through NearestZRow, then also
            // pass the ZTol check. A top face at a height that is not a tread level, such as a
            // landing between rows, gives -1.
            int r = NearestZRow(c.zs, z);
            if (r < 0 || !(Math.Abs(c.zs[r] - z) <= TreadFloor.ZTol)) return -1;
            return r;
        }

        /// <summary>Row and floor Z of a wheelchair/companion place. Auto tiers:
        /// second-to-last row at the last tread's level (needs three treads);
        /// drawn places: the tread under the place itself.</summary>
        private static bool WcFloorOf(bool autoT, CmapCommon.TierCtx c, Curve rect, Func<TreadFloor> floorOf,
            out int row, out double z)
        {
            // row and z stay -1 and NaN whenever the method returns false, so callers must check
            // the result before using them.
            row = -1; z = double.NaN;
            if (autoT)
            {
                // Auto rule example: with zs=[0,400,800,1200], top is 3, so the place gets row 2
                // but floor Z 1200. It sits on the second-to-last row at the last tread's level,
                // and at least three treads are required.
                if (c.zs.Count < 3) return false;
                int top = c.zs.Count - 1;
                row = top - 1;
                z = c.zs[top];
                return true;
            }
            // floorOf is called only on this drawn-place path. This lets callers build the
            // TreadFloor lazily, and only when a drawn place actually needs it.
            if (c.zs.Count < 1) return false;
            int r = CustomWcRow(c, rect, floorOf());
            if (r < 0) return false;
            row = r;
            z = c.zs[r];
            return true;
        }

        /// <summary>Floor Z per wheelchair/companion rect of the SRD (NaN where
        /// none could be found), the same rule the seat map uses.</summary>
        internal static List<double> WcUnitFloorZ(BuildResult brd, SeatResult sr)
        {
            // Returns one entry per wheelchair/companion rect, NaN by default. It uses the same
            // WcFloorOf rule as PickSeats, but builds tier contexts without a focal override. Its
            // warnings go to a local list that is not returned.
            int nUnits = sr?.wc_unit_rects?.Count ?? 0;
            var result = Enumerable.Repeat(double.NaN, nUnits).ToList();
            if (brd == null || sr == null || nUnits == 0 || sr.sections == null || sr.sections.Count == 0)
                return result;
            var w = new List<Warning>();
            var up = CmapCommon.ResolveUp(sr, sr.sections, w, "M106");
            var ctx = new Dictionary<int, CmapCommon.TierCtx>();
            TreadFloor floorT = null;
            for (int k = 0; k < nUnits; k++)
            {
                var rect = sr.wc_unit_rects[k];
                // A tier list shorter than the rect list leaves the remaining rects with tier -1,
                // so they keep NaN.
                int t = k < sr.wc_unit_tier.Count ? sr.wc_unit_tier[k] : -1;
                if (rect == null || t < 0) continue;
                // A null context is cached as well, so BuildTierCtx runs at most once per tier;
                // units of an invalid tier keep NaN.
                if (!ctx.TryGetValue(t, out var c))
                {
                    c = CmapCommon.BuildTierCtx(t, sr.sections, brd.tread_z, null, w, "M1");
                    ctx[t] = c;
                }
                // The ??= inside the factory builds the TreadFloor at most once for all units, and
                // only when a drawn place is reached.
                if (c != null && WcFloorOf(AutoWcTier(sr.sections, t), c, rect,
                        () => floorT ??= TreadFloor.Build(brd, up), out _, out double z))
                    result[k] = z;
            }
            return result;
        }

        /// <summary>Midpoint (Z=0) of the rect edge lying furthest along view.</summary>
        internal static Point3d WcFrontMid(Curve rect, double rcx, double rcy, Vector3d view)
        {
            // Null input or fewer than three points returns the centre. For a closed list the
            // repeated end point is dropped, and the modulo wraps the last vertex back to the
            // first so the closing edge is still tested once.
            var pts = SeatLogic.PolylinePts(rect);
            if (pts == null || pts.Count < 3) return new Point3d(rcx, rcy, 0);
            int m = SeatLogic.IsClosedPts(pts) ? pts.Count - 1 : pts.Count;
            var best = new Point3d(rcx, rcy, 0);
            double bestD = double.NegativeInfinity;
            for (int i = 0; i < m; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % m];
                var mid = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, 0);
                // Scores each edge midpoint by its offset from the centre projected on view; the
                // strict > keeps the first edge on ties. Example: square (0,0)-(2,2), centre
                // (1,1), view +Y gives midpoints scoring -1, 0, 1, 0, so (1,2) wins.
                double d = (mid.X - rcx) * view.X + (mid.Y - rcy) * view.Y;
                if (d > bestD) { bestD = d; best = mid; }
            }
            return best;
        }

        /// <summary>
        /// Tests for a plan distance strictly below VertexHit; Z is ignored. Judge uses it only to
        /// count the diagnostic focal_at_pitch_corner.
        /// </summary>
        private static bool AtVertex(List<Point3d> verts, Point3d f)
        {
            double tol2 = VertexHit * VertexHit;
            // Lists of 64 or more vertices go through the cached grid; shorter ones are scanned
            // directly. The VertexHit > 0 guard keeps the cell division finite.
            if (verts.Count >= 64 && VertexHit > 0)
            {
                var grid = _vtxGrid.GetValue(verts, BuildVtxGrid);
                long cx = (long)Math.Floor(f.X / VertexHit);
                long cy = (long)Math.Floor(f.Y / VertexHit);
                // Scanning the 3x3 block is enough because the cell size equals the tolerance.
                for (long gx = cx - 1; gx <= cx + 1; gx++)
                    for (long gy = cy - 1; gy <= cy + 1; gy++)
                    {
                        if (!grid.TryGetValue((gx, gy), out var lst)) continue;
                        foreach (int j in lst)
                        {
                            double dx = verts[j].X - f.X, dy = verts[j].Y - f.Y;
                            if (dx * dx + dy * dy < tol2) return true;
                        }
                    }
                return false;
            }
            foreach (var v in verts)
            {
                double dx = v.X - f.X, dy = v.Y - f.Y;
                if (dx * dx + dy * dy < tol2) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each floored cell (x/VertexHit, y/VertexHit) to the indices of the vertices it
        /// holds. For example, with VertexHit 1 the vertex (2.4, -0.3) goes into cell (2, -1).
        /// </summary>
        private static Dictionary<(long, long), List<int>> BuildVtxGrid(List<Point3d> verts)
        {
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < verts.Count; i++)
            {
                var key = ((long)Math.Floor(verts[i].X / VertexHit), (long)Math.Floor(verts[i].Y / VertexHit));
                if (!grid.TryGetValue(key, out var lst)) grid[key] = lst = new List<int>();
                lst.Add(i);
            }
            return grid;
        }

        /// <summary>
        /// Example with ZRowTol 1 and zs=[0,400,800]: z=400.5 gives row 1, while z=402 matches
        /// nothing and gives -1. An empty list always gives -1.
        /// </summary>
        private static int NearestZRow(List<double> zs, double z)
        {
            int best = -1;
            // Only a row strictly closer than ZRowTol is returned, otherwise -1. On equal
            // distances the lower row index is kept.
            double bd = ZRowTol;
            for (int i = 0; i < zs.Count; i++)
            {
                double d = Math.Abs(zs[i] - z);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Packs tier and row into a single key, which PickSeats decodes again with / and %. For
        /// example, Key(2,5)=2000005. Keys stay distinct while rows stay below 1,000,000.
        /// </summary>
        private static long Key(int tier, int row) => tier * 1000000L + row;

        /// <summary>Horizontal nosing-to-nosing spacing between rows j-1 and j of
        /// the tier's section; NaN when the section does not carry it.</summary>
        private static double RowSpacing(List<StandSection> secs, int t, int j)
        {
            // Returns NaN for a tier out of range, missing rows, j below 1, or j past the last
            // row. Otherwise it returns the distance between nosing points j-1 and j measured
            // along the section plane's X axis, without sign.
            if (t < 0 || t >= secs.Count || secs[t]?.rows == null || j < 1 || j >= secs[t].rows.Count)
                return double.NaN;
            var ax = secs[t].section_plane.XAxis;
            // A zero-length section X axis cannot be unitized, so no spacing can be measured.
            if (!ax.Unitize()) return double.NaN;
            return Math.Abs((secs[t].rows[j].nosing_point - secs[t].rows[j - 1].nosing_point) * ax);
        }

        /// <summary>
        /// Builds the FrontGrid for a (tier,row) key on first request and caches it. The key must
        /// already be in bucket, so callers check bucket first. A grid indexes eye positions at
        /// build time, and normal-seat eyes are fixed in PickSeats before any grid is built.
        /// </summary>
        private static FrontGrid GridOf(Dictionary<long, FrontGrid> grids, Dictionary<long, List<int>> bucket,
            long key, Point3d[] eye, double cell)
        {
            if (!grids.TryGetValue(key, out var g)) grids[key] = g = new FrontGrid(bucket[key], eye, cell);
            return g;
        }

        /// <summary>
        /// The measured run, its working state kept in fields.
        /// </summary>
        private sealed class CvSeatRun
        {
            /// <summary>
            /// The fields that follow hold the run's inputs, copied by the constructor.
            /// </summary>
            private readonly BuildResult brd;
            /// <summary>
            /// Not readonly: Prepare sets it to null when the rail check is off, so no rail curves
            /// are read.
            /// </summary>
            private RailResult rld;
            /// <summary>
            /// Null means no input threshold was given, so each tier uses its section's design
            /// minimum or the default through MinC.
            /// </summary>
            private readonly double? minCIn;
            private readonly double optC;
            private readonly string focalMode;
            private readonly List<bool> tierEnabled;
            private readonly bool showSightlines;
            private readonly bool railCheck;
            private readonly Curve focalOverride;
            private readonly int hatchPatternIndex;
            private readonly LegendScheme scheme;
        
            // ---- run state ----
            private long tk0, tkCtx, tkPick, tkWc, tkRails, tkFloor, tkJudge, tkDraw,
                         tkEffC, tkFocal, tkEff, tkFront, tkRail, tkFloorQ, tkS, tkQuad, tkCmd, tkCheck;
            /// <summary>
            /// Accumulates only the time spent inside MakeHatch, summed over all units.
            /// </summary>
            private Stopwatch swHatch;
            private List<Warning> w; private List<string> dbg;
            private SeatResult sr; private List<StandSection> secs; private Vector3d up;
            private readonly bool gradient; private CmapCommon.FocalMode fm; private Dictionary<int, CmapCommon.TierCtx> ctx;
            /// <summary>
            /// latTol is half the seat width plus LatTol, set once in Prepare.
            /// </summary>
            private double seatW, seatD, latTol;
            /// <summary>
            /// Per-unit seat width and depth. Wheelchair and companion units take the default size.
            /// </summary>
            private double[] sw, sd;
            /// <summary>
            /// Units are indexed [0,n) for normal seats and [n,nTot) for wheelchair/companion
            /// units. All per-unit arrays follow this order.
            /// </summary>
            private int n, nTot, nWc, nTierUnknown, nWcSkipped, nRowSrd, nRowFallback, nRowUnknown;
            private List<(int t, Curve rect, string kind, int idx, int row, double floorZ)> wcList;
            private int nWcCustom, nWcNoFloor, nWcEyeRing, nWcEyeFallback, nFrontSkip;
            /// <summary>
            /// Shared by PickSeats and BuildFloor, so the tread floor is built once, by whichever
            /// stage needs it first.
            /// </summary>
            private bool floorBuilt;
            private Plane[] pl; private Point3d[] eye;
            /// <summary>
            /// brdIdx maps a unit back to its BRD seat index; wheelchair and companion units carry
            /// -1.
            /// </summary>
            private int[] tier, row, wcIdx, brdIdx;
            private double[] ang;
            private string[] wcKind;
            private Curve[] wcFoot;
            /// <summary>
            /// bx, by is the mean of the normal seat origins, used as the stand centre for angles.
            /// frontH0 is the starting half-width of the front-seat search cone.
            /// </summary>
            private double bx, by, frontH0;
            /// <summary>
            /// Holds normal seats only: wheelchair units are never added, so they never count as a
            /// seat in front.
            /// </summary>
            private Dictionary<long, List<int>> bucket;
            private Dictionary<long, FrontGrid> grids;
            /// <summary>
            /// The lowest row per tier that holds a normal seat. Units at or below it are judged as
            /// the front row.
            /// </summary>
            private Dictionary<int, int> firstSeatedRow;
            private RailIndex rails;
            private TreadFloor floor;
            private string floorProbe;
            /// <summary>
            /// Stays NaN unless a seat, row or rail value governs.
            /// </summary>
            private double[] cVal;
            /// <summary>
            /// status is "NA", "FRONT", "OPEN" or a ClassifyStatus result. obst is "NA", "NONE",
            /// "SEAT", "ROW" or "RAIL".
            /// </summary>
            private string[] status, obst;
            /// <summary>
            /// effFocal stays Point3d.Unset where no effective focal was found, and EffCurves skips
            /// those units.
            /// </summary>
            private Point3d[] focalPt, effFocal;
            private bool[] hasSight;
            private byte[] refusedV;     // 0 none 1 behind 2 beyond
            private bool[] focalErrK;    // focal computation failed for this seat
            private int nBehind, nBeyond, nDegenerate, nFocalAtVertex;
            private int nRailIgnored, nRailOnly, nFocalErr, nRailLateral, nRailFront, nFrontNoRail;
            private string focalErr1;
            private int nOpenGap, nOpenNoRow, nRowProxy, nRowNoFloor, nRowAtSpacing, nOpenNoFloor;
            private List<double> rowProxyLat;
            private int nFrontVerified, nFrontMismatch, nProxyFar;
            private int nUDev50, nUDevKnown;
            private double uDevMax;
            private List<Hatch> outSeats;
            private List<Curve> outOutline;
            private int nHatchFail;
            private double maxHatchDev, minHatchRatio, maxHatchRatio, hatchRatLo, hatchRatHi;
            private List<double> outC;
            private List<string> outStatus;
            private List<Point3d> outEyes, outFocal;
            private List<Curve> sightlines;
            private Dictionary<int, CmapCommon.Tally> seatTally, railTally, rowTally, wcTally;
            private Dictionary<int, int[]> flat;
            private CmapPlanData cmd;
            private List<Curve> effCurves;
            private List<int> effTiers;
            private List<string> report;
            /// <summary>
            /// Filled only by Fail and returned by Run when Prepare or PickSeats stops early.
            /// </summary>
            private (List<Hatch>, List<Curve>, CmapPlanData, List<double>, List<string>, List<Point3d>, List<Point3d>,
                (List<Curve>, List<int>, List<Curve>, List<string>, List<Warning>, string, List<string>, string)) _early;

            /// <summary>Surviving rings of a tier, shaped like seat_curves
            /// (removed rows replaced by empty polylines). Read by the wc
            /// anchor (row+1) and the eye lift.</summary>
            private List<Curve> SurvRingsOf(int t)
            {
                // Caches each tier's result, including null, so RemovedRings runs at most once per
                // tier. A tier without a stand2d entry, with fewer than two seat curves, or
                // without a context gets null rings and a front cut of 0.
                if (survRings.TryGetValue(t, out var r)) return r;
                List<Curve> rg = null;
                int fr = 0;
                var st = sr.stand2d?.tiers?.FirstOrDefault(x => x != null && x.tier_index == t);
                if (st != null && st.seat_curves.Count >= 2 && ctx.TryGetValue(t, out var cc))
                    rg = RemovedRings.SurvivingRings(st, cc.zs, out fr, out _, out _);
                survRings[t] = rg;
                survFront[t] = fr;
                return rg;
            }
            /// <summary>
            /// Calls SurvRingsOf first so survFront is filled. Judge adds this offset to a seat row
            /// to index the section rows in RowSpacing.
            /// </summary>
            private int FrontCutOf(int t) { SurvRingsOf(t); return survFront.TryGetValue(t, out var fr) ? fr : 0; }
            private readonly Dictionary<int, List<Curve>> survRings = new();
            private readonly Dictionary<int, int> survFront = new();

            /// <summary>
            /// The constructor only stores the inputs; all work happens in Run.
            /// </summary>
            public CvSeatRun(BuildResult brd, RailResult rld, double? minC, double optC, string focalMode,
                List<bool> tierEnabled, bool showSightlines, Curve focalOverride, int hatchPatternIndex, LegendScheme scheme, bool railCheck)
            {
                this.brd = brd; this.rld = rld; this.minCIn = minC; this.optC = optC;
                this.focalMode = focalMode; this.tierEnabled = tierEnabled;
                this.showSightlines = showSightlines; this.focalOverride = focalOverride;
                this.hatchPatternIndex = hatchPatternIndex; this.scheme = scheme; this.railCheck = railCheck;
            }

            public (List<Hatch>, List<Curve>, CmapPlanData, List<double>, List<string>, List<Point3d>, List<Point3d>,
                (List<Curve>, List<int>, List<Curve>, List<string>, List<Warning>, string, List<string>, string)) Run()
            {
                // The order matters: PickSeats needs ctx, AddWcUnits needs bucket and the
                // normal-seat eyes, BuildFloor allocates the result arrays that Judge fills, Draw
                // fills the tallies that CheckDraw, Report and Finish read. Every false return
                // from Prepare or PickSeats goes through Fail, so _early is set when it is
                // returned.
                if (!Prepare() || !PickSeats()) return _early;

                AddWcUnits();
                BuildRails();
                BuildFloor();
                Judge();
                Draw();
                CheckDraw();
                EffCurves();
                Report();
                return Finish();
            }

            /// <summary>Raise the blocking warning for a prepare/pick failure.</summary>
            private bool Fail(string code, string message, string summary)
            {
                // Stores the empty outputs carrying an error warning and returns false, so callers
                // can write "return Fail(...)".
                _early = Analysis004Logic.Empty(w, code, message, summary);
                return false;
            }

            // ---------------- threshold + honest reporting ----------------

            private double MinC(int t) => CmapCommon.MinCFor(ctx.TryGetValue(t, out var c) ? c : null, minCIn);
            /// <summary>
            /// A tier missing from ctx passes a null context to MinCFor.
            /// </summary>
            private double MinCRep() => CmapCommon.MinCRep(minCIn,
                ctx.Keys.ToDictionary(t => t, t => MinC(t)), brd.seat_tier);
            /// <summary>
            /// Groups tiers by threshold in ascending order. A single group prints only the value;
            /// otherwise each value is followed by its tier list, with "tiers" used when the group
            /// holds more than one.
            /// </summary>
            private string MinCText()
            {
                var groups = ctx.Keys.GroupBy(MinC).OrderBy(g => g.Key).ToList();
                if (groups.Count == 1) return Units.Fmt(groups[0].Key);
                return string.Join(" / ", groups.Select(g =>
                    $"{Units.Fmt(g.Key)} (tier{(g.Count() > 1 ? "s" : "")} {CmapCommon.TierList(g.ToList())})"));
            }

            private string MinCSource()
            {
                // "port" when a threshold was given as input; "section" when every tier has a
                // design minimum; "section+default" when some do; "default" when none do.
                if (minCIn != null) return "port";
                if (ctx.Values.All(c => c.designMinC != null)) return "section";
                return ctx.Values.Any(c => c.designMinC != null) ? "section+default" : "default";
            }

            private bool Prepare()
            {
                // Warnings and the debug list are created here, before any check, because Fail
                // writes into w.
                w = new List<Warning>();
                // first line is always the stage tag
                dbg = new List<string> { "STAGE=cvalue-seat-v1" };

                // tk0 is the start of every perf interval reported in Finish.
                tk0 = Stopwatch.GetTimestamp();
                // Dropping the RLD here means RailIndex.Build receives null, so the rail-curve
                // branch is skipped along with the other rail sources.
                if (!railCheck) rld = null;
                // Each missing input stops the run with its own code before anything else is read
                // from it.
                if (brd == null) return Fail("M101", "BRD is required - wire the Stand 3D Plus BRD output.", "BRD not connected");

                sr = brd.seat_result;
                if (sr == null || sr.sections == null || sr.sections.Count == 0)
                    return Fail("M102", "BRD carries no seat data (SRD/sections missing). Rebuild Stand 3D Plus from a Seat or Cut chain.", "SRD missing");
                // A chain with seat data but no 3D seat planes also stops the run.
                if (brd.seat_planes3d.Count == 0) return Fail("M103", "BRD has no 3D seats - nothing to map.", "no seats");

                // ParseFocalMode may add warning M104 for a mode it does not accept.
                fm = CmapCommon.ParseFocalMode(focalMode, w, "M104");
        
                // The hint is added but the run goes on; colors then come from ColorFor without a
                // scheme.
                if (scheme == null)
                    w.Add(CmapCommon.Warn("HINT", "M147",
                        $"No Color Scheme is wired - seats are colored by the code's four steps and " +
                        $"no legend prints on the sheet. Wire {"C-value Legend"} into Color Scheme."));

                secs = sr.sections;
                // up is resolved once and used for eye lift, tread faces and rails.
                up = CmapCommon.ResolveUp(sr, secs, w, "M106");
                ctx = new Dictionary<int, CmapCommon.TierCtx>();
                // Disabled tiers are skipped. Tiers whose context cannot be built are left out of
                // ctx, so their seats are dropped in PickSeats.
                for (int t = 0; t < secs.Count; t++)
                {
                    if (!CmapCommon.TierOn(tierEnabled, t)) continue;
                    var c = CmapCommon.BuildTierCtx(t, secs, brd.tread_z, focalOverride, w, "M1");
                    if (c != null) ctx[t] = c;
                }
                if (ctx.Count == 0) return Fail("M107", "No tier is available (all disabled or all invalid).", "no tier");
                tkCtx = Stopwatch.GetTimestamp();

                // Optimal C is compared with the largest per-tier minimum, allowing CEps. For
                // example, optC 90 against a tier minimum of 100 adds M105, but the run goes on.
                double maxMinC = ctx.Keys.Max(t => MinC(t));
                if (optC < maxMinC - CmapCommon.CEps)
                {
                    var (f1, f2) = Units.FmtPair(optC, maxMinC);
                    w.Add(CmapCommon.Warn("WARNING", "M105",
                        $"Optimal C-Value ({f1}) is below Minimum C-Value ({f2}) - the green band is empty."));
                }
                // MinCSourceHint returns null when it has nothing to say about where the
                // thresholds came from.
                var srcHint = CmapCommon.MinCSourceHint(ctx.Values, minCIn, "M158");
                if (srcHint != null) w.Add(srcHint);
                if (ctx.Values.Any(c => c.focalIsStub))
                {
                    w.Add(CmapCommon.Warn("WARNING", "M150",
                        $"The chain only carries a single focal point, so every seat gets the same focus. " +
                        $"Wire a real focal line into {"Focal Curve"} - {"Field's Focal Curve output "}(the field outline " +
                        $"lifted to focal height) is the usual one."));
                }
                // Seat width and depth come from the SRD metadata, falling back to the SeatLogic
                // defaults; they set latTol and the default size of wheelchair units.
                seatW = Cut001Logic.MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault, null);
                seatD = Cut001Logic.MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault, null);
                // latTol is the lateral window used for both front seats and rails: half the seat
                // width plus LatTol.
                latTol = seatW * 0.5 + LatTol;
                // At this point ctx holds at least one tier.
                return true;
            }

            private bool PickSeats()
            {
                // A seat beyond the end of seat_tier gets tier -1 and is counted as unknown. Seats
                // of a disabled or invalid tier are dropped without a warning.
                int count = brd.seat_planes3d.Count;
                var picked = new List<int>(count);
                nTierUnknown = 0;
                for (int i = 0; i < count; i++)
                {
                    int t = i < brd.seat_tier.Count ? brd.seat_tier[i] : -1;
                    if (t < 0) { nTierUnknown++; continue; }
                    if (ctx.ContainsKey(t)) picked.Add(i);
                }
                // n counts only the picked normal seats; wheelchair units are added after them.
                n = picked.Count;
                if (nTierUnknown > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M133",
                        $"{nTierUnknown:N0} seat(s) carry no tier number and are missing from the map. " +
                        $"Rebuild the chain from Seat so every seat is tagged with its tier."));
                // With no seat in scope the run stops before any wheelchair unit is read.
                if (n == 0) return Fail("M108", "Every seat belongs to a disabled or invalid tier.", "no seat in scope");

                // F3: wheelchair + companion units as first-class units.
                wcList = new List<(int t, Curve rect, string kind, int idx, int row, double floorZ)>();
                nWcSkipped = 0; nWcCustom = 0; nWcNoFloor = 0;
                // The rect loop bound tolerates a null rect list, but wc_unit_tier is read without
                // a null check once rects exist.
                for (int k = 0; k < (sr.wc_unit_rects?.Count ?? 0); k++)
                {
                    int t = k < sr.wc_unit_tier.Count ? sr.wc_unit_tier[k] : -1;
                    if (t < 0) { nWcSkipped++; continue; }
                    // A unit on a disabled tier is left out silently and is not counted as
                    // skipped.
                    if (!ctx.ContainsKey(t)) continue;         // tier disabled: not a miss
                    bool autoT = Analysis004Logic.AutoWcTier(secs, t);
                    if (sr.wc_unit_rects[k] == null) { nWcSkipped++; continue; }   // drawn place, no rect
                    // The factory builds the shared floor on first use and marks floorBuilt, so
                    // BuildFloor reuses it.
                    if (!Analysis004Logic.WcFloorOf(autoT, ctx[t], sr.wc_unit_rects[k],
                            () => { if (!floorBuilt) { floor = Analysis004Logic.TreadFloor.Build(brd, up); floorBuilt = true; } return floor; },
                            out int wcRow, out double wcFloor))
                    {
                        nWcSkipped++;
                        // Only drawn places on a tier with treads count as "no floor"; auto tiers
                        // with fewer than three treads count only as skipped.
                        if (!autoT && ctx[t].zs.Count >= 1) nWcNoFloor++;   // drawn place with no floor under it
                        continue;                              // zs < 3, or nothing at its floor
                    }
                    // In the next line, rects alternate wheelchair and companion in pairs: an even
                    // k gives "WC", an odd k gives "WC_COMP", and idx is k/2. So k=5 is companion
                    // 2.
                    if (!autoT) nWcCustom++;
                    // Auto puts every place on the second-to-last row at the last
                    // tread's level; drawn puts each place on the tread under it.
                    wcList.Add((t, sr.wc_unit_rects[k], k % 2 == 0 ? "WC" : "WC_COMP", k / 2, wcRow, wcFloor));
                }
                // nWc counts only the units that passed every check, in wcList order.
                nWc = wcList.Count;
                if (nWcSkipped > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M132",
                        $"{nWcSkipped:N0} wheelchair/companion place(s) could not be checked and are missing from the map - " +
                        $"the place must carry its tier number, an automatic accessible row needs at least three tread rows above the platform, and a drawn place needs a built tread under its front edge" +
                        (nWcNoFloor > 0 ? $" ({nWcNoFloor:N0} drawn place(s) have none)" : "") + "."));

                // All per-unit arrays are sized for normal seats plus wheelchair units.
                nTot = n + nWc;
                pl = new Plane[nTot]; eye = new Point3d[nTot];
                tier = new int[nTot]; row = new int[nTot];
                ang = new double[nTot];
                wcKind = new string[nTot]; wcFoot = new Curve[nTot]; wcIdx = new int[nTot];
                brdIdx = new int[nTot];
                // Normal units keep their BRD seat index for item ids; wheelchair units get -1.
                for (int cur = 0; cur < nTot; cur++) brdIdx[cur] = cur < n ? picked[cur] : -1;

                // ---------------- per-seat geometry ----------------
                nRowSrd = 0; nRowFallback = 0; nRowUnknown = 0;
                // bx and by are reset before the sum, then averaged below. n is above zero here,
                // so the division is safe.
                bx = 0; by = 0;

                // wheelchair/companion units take the default seat size
                sw = new double[nTot]; sd = new double[nTot];

                // Wheelchair units take the default seat size, because they have no BRD seat.
                for (int cur = n; cur < nTot; cur++) { sw[cur] = seatW; sd[cur] = seatD; }

                for (int s = 0; s < n; s++)
                {
                    int i = picked[s];
                    var p = brd.seat_planes3d[i];
                    pl[s] = p;
                    // SeatW and SeatD may give each BRD seat its own size, with seatW and seatD as
                    // fallbacks.
                    sw[s] = SeatLogic.SeatW(brd, i, seatW);
                    sd[s] = SeatLogic.SeatD(brd, i, seatD);
                    bx += p.Origin.X; by += p.Origin.Y;
                }
                bx /= n; by /= n;

                // This second pass needs bx and by final, because the angle below uses the stand
                // centre.
                for (int s = 0; s < n; s++)
                {
                    int i = picked[s];
                    int t = brd.seat_tier[i];
                    var c = ctx[t];
                    var p = pl[s];
                    tier[s] = t;
                    // The eye sits at mid-width, he forward along the seat Y axis and ve along up.
                    // Example: origin (0,0,1000), X=(1,0,0), Y=(0,1,0), sw 500, he 150, ve 1200,
                    // up Z give an eye at (250,150,2200).
                    eye[s] = p.Origin + p.XAxis * (sw[s] / 2.0) + p.YAxis * c.he + up * c.ve;
        
                    // The chain row wins whenever it is present; a missing entry is -1.
                    int r = i < brd.seat_row.Count ? brd.seat_row[i] : -1;
                    if (r >= 0) nRowSrd++;
                    else
                    {
                        // A missing chain row is recovered only if the seat origin Z lies within
                        // ZRowTol of a tread. Otherwise the row stays -1 and the seat ends N/A.
                        r = Analysis004Logic.NearestZRow(c.zs, p.Origin.Z);
                        if (r >= 0) nRowFallback++; else nRowUnknown++;
                    }
                    row[s] = r;

                    // The seat centre's angle around the stand centre orders the points of the
                    // effective focal curves.
                    var center = p.Origin + p.XAxis * (sw[s] / 2.0) + p.YAxis * (sd[s] / 2.0);
                    ang[s] = Math.Atan2(center.Y - by, center.X - bx);
                }

                if (nRowFallback > 0)
                    w.Add(CmapCommon.Warn("INFO", "M130",
                        $"{nRowFallback:N0} seats had no row number in the chain - recovered by matching the seat " +
                        $"height to the tread table. Rebuild the {"Seat"} -> {"Stand 3D Plus"} chain to carry rows exactly."));
                if (nRowUnknown > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M131",
                        $"{nRowUnknown:N0} seats have no usable row number - reported as N/A."));

                // index seats by (tier,row) for O(1) row neighbour lookup
                bucket = new Dictionary<long, List<int>>();
                // Seats with an unknown row are not indexed, so they are never found as a seat in
                // front.
                for (int s = 0; s < n; s++)
                {
                    if (row[s] < 0) continue;
                    long k = Analysis004Logic.Key(tier[s], row[s]);
                    if (!bucket.TryGetValue(k, out var lst)) bucket[k] = lst = new List<int>();
                    lst.Add(s);
                }
                // Keeps the lowest row per tier among the bucket keys, decoded from the packed
                // key.
                firstSeatedRow = new Dictionary<int, int>();
                foreach (var k in bucket.Keys)
                {
                    // Decodes the packed key; this matches Key only for non-negative rows.
                    int t = (int)(k / 1000000), r = (int)(k % 1000000);
                    if (!firstSeatedRow.TryGetValue(t, out var f) || r < f) firstSeatedRow[t] = r;
                }

                // per-row grids for the front-seat search: the nearest seat in
                // the nearest seated row along the sightline
                grids = new Dictionary<long, FrontGrid>();
                // The starting cone half-width is the larger of Units.L(2000.0) and four seat
                // widths. For example, seatW 400 in millimetres gives 2000, and seatW 600 gives
                // 2400.
                frontH0 = Math.Max(Units.L(2000.0), seatW * 4);
                tkPick = Stopwatch.GetTimestamp();
        
        return true;
            }

            // ---------------- F3: wheelchair + companion units (own rows) ----------------

            private void AddWcUnits()
            {
                // Wheelchair unit cur is stored at index n+cur in every per-unit array.
                for (int cur = 0; cur < nWc; cur++)
                {
                    int s = n + cur;
                    var unit = wcList[cur];
                    int t = unit.t;
                    Curve rect = unit.rect;
                    string kind = unit.kind;
                    int idx = unit.idx;
                    int r = unit.row;
                    double floorZ = unit.floorZ;    // drawn places: their own tread, else the top tread
                    var c = ctx[t];

                    tier[s] = t;
                    row[s] = r;
                    wcKind[s] = kind;
                    wcFoot[s] = rect;
                    wcIdx[s] = idx;

                    // The angle uses the unit's rect centre, matching the seat-centre angles set
                    // in PickSeats.
                    var rc = Cut001Logic.RectCenter(rect);
                    double rcx = rc.Item1, rcy = rc.Item2;
                    ang[s] = Math.Atan2(rcy - by, rcx - bx);

                    // facing = that of the nearest normal seat; fallback = toward stand center
                    Vector3d facing; int wcN = -1;
                    // rmax ends one past the highest seated row of the tier, so the search below
                    // covers every seated row.
                    int rmax = 0;
                    foreach (var k in bucket.Keys)
                    {
                        if (k / 1000000 != t) continue;
                        rmax = Math.Max(rmax, (int)(k % 1000000) + 1);
                    }
                    {
                        // nearest seated row first: in front, else behind
                        var order = new List<int>();
                        // The search tries rows in front first, nearest first, then the unit's own
                        // row and those behind. For example, r=3 and rmax=6 give the order
                        // 2,1,0,3,4,5.
                        for (int rr = r - 1; rr >= 0; rr--) order.Add(rr);
                        for (int rr = r; rr < rmax; rr++) order.Add(rr);
                        foreach (int rr in order)
                        {
                            if (!bucket.TryGetValue(Analysis004Logic.Key(t, rr), out var m) || m.Count == 0) continue;
                            // The first non-empty row wins, and within it the seat whose eye lies
                            // nearest the rect centre in plan.
                            wcN = Analysis004Logic.GridOf(grids, bucket, Analysis004Logic.Key(t, rr), eye, frontH0).NearestXY(rcx, rcy, eye);
                            if (wcN >= 0) break;
                        }
                    }
            
                    // The unit faces like its nearest seat; with no seat found it faces the stand
                    // centre. Z is removed, and if that leaves a zero vector the facing becomes
                    // +Y.
                    facing = wcN >= 0 ? pl[wcN].YAxis : new Vector3d(bx - rcx, by - rcy, 0);
                    facing.Z = 0;
                    if (!facing.Unitize()) facing = Vector3d.YAxis;
                    // fmid is the footprint edge furthest along the facing, i.e. the unit's front
                    // edge.
                    var fmid = Analysis004Logic.WcFrontMid(rect, rcx, rcy, facing);

                    // The plane sits on the unit's floor Z at its front edge, with Y along the
                    // facing and X across it (facing x up). Draw uses only its origin Z for
                    // wheelchair units.
                    pl[s] = new Plane(new Point3d(fmid.X, fmid.Y, floorZ), Vector3d.CrossProduct(facing, up), facing);

                    // eye: wheelchair = he past the next surviving ring (front edge
                    // when there is none); companion = he past its back edge
                    Point3d eyeT;
                    // A wheelchair eye is measured from the next surviving ring (row r+1), using
                    // the ring point closest to the rect centre in plan. When there is no such
                    // ring or no closest point, it is measured from the front edge instead.
                    if (kind == "WC")
                    {
                        var rings = SurvRingsOf(t);
                        Curve ring = rings != null && r + 1 < rings.Count ? rings[r + 1] : null;
                        if (ring != null && ring.ClosestPoint(
                                new Point3d(rcx, rcy, ring.PointAtStart.Z), out var rp))
                        {
                            var q = ring.PointAt(rp);
                            eyeT = new Point3d(q.X, q.Y, 0) + facing * c.he;
                            nWcEyeRing++;
                        }
                        else { eyeT = new Point3d(fmid.X, fmid.Y, 0) + facing * c.he; nWcEyeFallback++; }
                    }
                    else
                    {
                        // A companion uses its back edge, i.e. the edge furthest against the
                        // facing, then moves he forward like a seated eye.
                        var behind = Analysis004Logic.WcFrontMid(rect, rcx, rcy, -facing);
                        eyeT = new Point3d(behind.X, behind.Y, 0) + facing * c.he;
                    }
                    // The plan position keeps its X and Y, but the height is rebuilt from the
                    // floor. For example, floorZ 1200 and ve 1200 with up along Z give an eye at Z
                    // 2400.
                    eye[s] = new Point3d(eyeT.X, eyeT.Y, floorZ) + up * c.ve;
                    // ang[s] already set from the unit center
                }
                tkWc = Stopwatch.GetTimestamp();
            }

            // ---------------- F7: rail geometry (RLD_railing_lines + SRD sections) ----------------

            private void BuildRails()
            {
                // With the rail check off, rld is already null and railCheckOff skips the SRD and
                // wall sources, so the index stays empty and every rail search returns false.
                rails = Analysis004Logic.RailIndex.Build(rld, sr, brd, ctx, up, w, !railCheck);
                tkRails = Stopwatch.GetTimestamp();
            }

            // ---------------- F4: support floor = TOP faces of seated stand breps ----------------

            private void BuildFloor()
            {
                // The per-unit result arrays are allocated here, not in Judge, which is why Judge
                // must run after this stage.
                cVal = new double[nTot]; status = new string[nTot]; obst = new string[nTot];
                focalPt = new Point3d[nTot]; effFocal = new Point3d[nTot]; hasSight = new bool[nTot];
                refusedV = new byte[nTot]; focalErrK = new bool[nTot];
                // A new Point3d array holds zero points, which count as valid. Unset marks "no
                // effective focal" for EffCurves.
                for (int i = 0; i < nTot; i++) effFocal[i] = Point3d.Unset;
                nBehind = 0; nBeyond = 0; nDegenerate = 0; nFocalAtVertex = 0;
                nRailIgnored = 0; nRailOnly = 0; nRailLateral = 0; nRailFront = 0; nFrontNoRail = 0;
                nFocalErr = 0; focalErr1 = "";
                nOpenGap = 0; nOpenNoRow = 0; nRowProxy = 0; nRowNoFloor = 0; nRowAtSpacing = 0; nOpenNoFloor = 0;
                rowProxyLat = new List<double>();
                // Reuses the floor built during PickSeats, if a drawn place needed it there.
                if (!floorBuilt) { floor = Analysis004Logic.TreadFloor.Build(brd, up); floorBuilt = true; }
        
        floorProbe = "n/a(no vom)";
                if (sr.vom_rects != null && sr.vom_rects.Count > 0)
                {
                    int fail = 0, tested = 0;
                    // The self-check tests the bounding-box centres of at most 20 vomitory rects.
                    // An opening should have no tread top inside it, so every hit counts as a
                    // failure.
                    for (int i = 0; i < sr.vom_rects.Count && tested < 20; i++)
                    {
                        var rt = sr.vom_rects[i];
                        if (rt == null) continue;
                        var bb = rt.GetBoundingBox(false);
                        int tt = i < sr.vom_tier.Count ? sr.vom_tier[i] : -1;
                        // Tier-matched Z band: an unfiltered Has() lets the upper
                        // deck tread (higher Z) fail the self-check even when
                        // this tier's own deck is open there.
                        bool ok;
                        // Uses the opening's own tier band: the lowest to the highest tread Z of
                        // that tier, widened by ZTol. Without tread data, faces at any height
                        // count.
                        if (tt >= 0 && tt < brd.tread_z.Count && brd.tread_z[tt] is { Count: > 0 } tz)
                            ok = floor.HasBetween(bb.Center,
                                tz.Min() - Analysis004Logic.TreadFloor.ZTol,
                                tz.Max() + Analysis004Logic.TreadFloor.ZTol);
                        else
                            ok = floor.Has(bb.Center, double.NaN);
                        if (ok) fail++;
                        tested++;
                    }
                    // For example, 12 clean rects give "ok(0/12)", and 2 hits among 20 give
                    // "FAIL(2/20)".
                    floorProbe = fail == 0 ? $"ok(0/{tested})" : $"FAIL({fail}/{tested})";
                    if (fail > 0)
                        w.Add(CmapCommon.Warn("ERROR", "M160",
                            $"Self-check failed: the tread test says there is a floor inside {fail} of {tested} " +
                            $"vomitory openings, so seats over an opening are measured against a floor that is not there. " +
                            $"Do not trust these c-values."));
                }
                tkFloor = Stopwatch.GetTimestamp();
            }

            // ---------------- F4 + F5 + F6 + F7 judge ----------------

            private void Judge()
            {
                // For example, all=10 and na=7 give "7 reported as N/A, not as open; 3 carry the
                // value of the railing in front instead". Refused seats that still found a railing
                // take its value.
                string RefusedTail(int all, int na) => na != all
                    ? $"{na:N0} reported as N/A, not as open; {all - na:N0} carry the value of the railing in front instead."
                    : "reported as N/A, not as open.";
        
                // The stage timers add up across seats and are reset for every run.
                tkFocal = 0; tkEff = 0; tkFront = 0; tkRail = 0; tkFloorQ = 0;
                nFrontVerified = 0; nFrontMismatch = 0; nProxyFar = 0; uDevMax = 0;
                nUDev50 = 0; nUDevKnown = 0;
                for (int k = 0; k < nTot; k++)
                {
                    cVal[k] = double.NaN;
                    // A unit with no row cannot find a row in front, so it is N/A before any focal
                    // work.
                    if (row[k] < 0) { status[k] = "NA"; obst[k] = "NA"; continue; }
                    var c = ctx[tier[k]];
                    Point3d E = eye[k];
                    // n here is the unit's facing direction and hides the seat-count field for the
                    // rest of the loop.
                    Vector3d n = pl[k].YAxis;

                    tkS = Stopwatch.GetTimestamp();
                    // effective focal: drawn as the effective focal curve, and the
                    // focus itself in THROUGH_CORNER mode
                    var eff = CmapCommon.EffectiveFocal(c.focalVerts, E, n, up, c.focalZ);
                    // The effective focal is stored for every unit with a row, even where no
                    // sightline is formed later.
                    effFocal[k] = eff ?? Point3d.Unset;
                    tkEff += Stopwatch.GetTimestamp() - tkS;

                    tkS = Stopwatch.GetTimestamp();
                    // other modes resolve the focus on the focal curve
                    string fErr = null;
                    // In through-corner mode the effective focal is the focus itself. Other modes
                    // call FindFocal on the focal curve, which alone can report an error text.
                    Point3d? focalHit = fm == CmapCommon.FocalMode.ThroughCorner ? eff
                        : CmapCommon.FindFocal(fm, c.focal.curve, c.focalVerts, E, n, up, c.focalZ, out fErr);
                    // The first error text is kept for warning M163; focalErrK marks the seat for
                    // the N/A breakdown in Report.
                    if (fErr != null) { nFocalErr++; focalErrK[k] = true; if (focalErr1.Length == 0) focalErr1 = fErr; }
                    tkFocal += Stopwatch.GetTimestamp() - tkS;

                    CmapCommon.Sight sp = default;
                    if (focalHit != null)
                    {
                        focalPt[k] = focalHit.Value;
                        // hasSight is true only when MakeSight accepts the eye, focus and facing.
                        sp = CmapCommon.MakeSight(E, focalHit.Value, n, up);
                        hasSight[k] = sp.ok;
                        // Counts foci that land within VertexHit of a focal curve vertex; the
                        // count is diagnostic only.
                        if (Analysis004Logic.AtVertex(c.focalVerts, focalHit.Value)) nFocalAtVertex++;
                    }
                    // No focus or no valid sightline gives N/A, counted as degenerate.
                    if (!hasSight[k]) { status[k] = "NA"; obst[k] = "NA"; nDegenerate++; continue; }

                    Point3d F = focalPt[k];
                    // The front row is any row at or below the tier's first seated row. A tier
                    // with no seated row in the bucket, for example one with only wheelchair
                    // units, treats every unit this way.
                    if (row[k] <= (firstSeatedRow.TryGetValue(tier[k], out var fs) ? fs : int.MaxValue))
                    {
                        // the first seated row has no seat ahead of it at all - only
                        // a railing can block this view
                        status[k] = "FRONT"; obst[k] = "NA";
                        tkS = Stopwatch.GetTimestamp();
                        // The railing search also gets a pitch point derived from the focus;
                        // RailIndex uses it to reject rails that block only an off-pitch focus.
                        Point3d pitch0 = CmapCommon.PitchPointOffFocal(c, F, latTol);
                        // A front-row unit takes a rail value when one is found, or stays FRONT
                        // with obstacle NA when none is.
                        if (rails.TryNearest(sp, E, F, up, latTol, tier[k], pitch0, out double cr, out _, out bool lat0))
                        { cVal[k] = cr; obst[k] = "RAIL"; status[k] = CmapCommon.ClassifyStatus(cr, MinC(tier[k])); nRailFront++; }
                        else nFrontNoRail++;
                        // The lateral count grows even when no rail was accepted.
                        if (lat0) nRailLateral++;
                        tkRail += Stopwatch.GetTimestamp() - tkS;
                        continue;
                    }

                    tkS = Stopwatch.GetTimestamp();
                    // 1) seat in front
                    double cSeat = double.NaN;           // F9: within the sight window
                    // hasSeatInWindow is set only by an Ok clearance against the seat found in
                    // front.
                    bool hasSeatInWindow = false;
                    bool seatRefused = false;            // behind or beyond: seat exists, no value
                    // This start value comes from the row directly in front; it is raised to true
                    // when any seated row ahead is found.
                    bool hasFrontRow = bucket.TryGetValue(Analysis004Logic.Key(tier[k], row[k] - 1), out var prevList) && prevList.Count > 0;

                    int frontSeat = -1, frontRow = -1;
                    double frontLat = double.MaxValue, frontAlong = double.NaN, frontH = 0;
                    bool frontReal = false;
                    int firstSeat = -1, firstRow = -1;
                    double firstLat = double.MaxValue, firstAlong = double.NaN, firstH = 0;
                    bool firstReal = false;
                    double spBack = 0;
                    bool realRun = true;
                    // Rows in front, nearest first; empty rows are stepped over.
                    // Each row adds its own section spacing to the along distance
                    // (two seat depths where the section carries none).
                    for (int fr = row[k] - 1; fr >= 0; fr--)
                    {
                        // Row fr+1 of the seat map is section row fr+1+frontCut, so this is the
                        // step from row fr+1 to fr. With spacings of 800 from row 3, fr=2 gives
                        // spBack 800 and fr=1 gives 1600.
                        double dRow = Analysis004Logic.RowSpacing(secs, tier[k], fr + 1 + FrontCutOf(tier[k]));
                        // A missing or tiny spacing counts as two seat depths. It also marks every
                        // further row as not a real run, which turns off the spacing-based pitch
                        // point.
                        if (double.IsNaN(dRow) || dRow <= CmapCommon.GeomTol) { dRow = seatD * 2; realRun = false; }
                        spBack += dRow;
                        var rowKey = Analysis004Logic.Key(tier[k], fr);
                        // An empty row still adds its spacing, so the next seated row is searched
                        // at the full along distance.
                        if (!bucket.TryGetValue(rowKey, out var rowList) || rowList.Count == 0) continue; // empty row: step over
                        // Nearest searches the row's cone, starting from frontH0 and widening it,
                        // within along distance spBack plus the cone width.
                        int nb = Analysis004Logic.GridOf(grids, bucket, rowKey, eye, frontH0).Nearest(E, sp, spBack, frontH0, eye, out double nbLat, out double nbH);
                        if (nb < 0) continue;
                        // The first row with any hit is remembered as the fallback.
                        if (firstSeat < 0) { firstSeat = nb; firstLat = nbLat; firstRow = fr; firstAlong = spBack; firstH = nbH; firstReal = realRun; }
                        // The search stops at the first row whose hit lies within the starting
                        // cone. A hit found only after the cone widened lets the search try the
                        // next row ahead.
                        if (!(nbLat > frontH0)) { frontSeat = nb; frontLat = nbLat; frontRow = fr; frontAlong = spBack; frontH = nbH; frontReal = realRun; break; }
                    }
                    // No seat within the first cone: take the first seat found at all.
                    if (frontSeat < 0 && firstSeat >= 0)
                    { frontSeat = firstSeat; frontLat = firstLat; frontRow = firstRow; frontAlong = firstAlong; frontH = firstH; frontReal = firstReal; }

                    // hasFrontRow becomes true whenever any seated row ahead gave a hit.
                    if (frontRow >= 0)
                    {
                        hasFrontRow = true;
                        // Counts seats measured over an empty row to a seated row further ahead.
                        if (frontRow < row[k] - 1) nFrontSkip++;
                        var frontList = bucket[Analysis004Logic.Key(tier[k], frontRow)];
                        // The cross-check uses the same acceptance rules as FrontGrid.Nearest, but
                        // over the whole row, with the final cone width frontH.
                        if (Analysis004Logic.VerifyFront)
                        {
                            // F11 cross-check - all seats of the row, no grid
                            int best = -1; double bd = double.MaxValue;
                            foreach (var m in frontList)
                            {
                                var dv = eye[m] - E;
                                double along = dv * sp.dir;
                                if (along <= CmapCommon.GeomTol || along > frontAlong + frontH) continue;
                                double lat = Math.Abs(dv * sp.lat);
                                if (lat > frontH || lat >= bd) continue;
                                bd = lat; best = m;
                            }
                            nFrontVerified++;
                            // A different seat counts as a mismatch only when its lateral offset
                            // also differs by more than GeomTol, so equal-distance ties are not
                            // reported; only the first 40 are logged.
                            if (best != frontSeat && Math.Abs(bd - frontLat) > CmapCommon.GeomTol)
                            {
                                nFrontMismatch++;
                                if (nFrontMismatch <= 40) dbg.Add($"FRONTMISS k={k} tier={tier[k]} row={row[k]} " +
                                    $"front_row={frontRow} grid_lat={frontLat:F0} all_lat={bd:F0} h={frontH:F0} " +
                                    $"d_row={frontAlong:F0} eye=({E.X:F0},{E.Y:F0},{E.Z:F0}) front_n={frontList.Count}");
                            }
                        }

                        // The front seat counts only when its eye lies within latTol of the
                        // sightline, i.e. half a seat width plus LatTol. For a 500 wide seat
                        // that is 251 if Units.L passes millimetres through.
                        if (frontSeat >= 0 && frontLat <= latTol)
                        {
                            // The seat in front is tested through its eye point. An Ok verdict
                            // gives the seat value; Behind sets refusedV to 1; any other verdict
                            // counts as beyond and sets 2.
                            var verdict = CmapCommon.Clearance(sp, E, F, eye[frontSeat], up, out double cSeatCand, out _);
                            if (verdict == CmapCommon.Verdict.Ok)
                            { cSeat = cSeatCand; hasSeatInWindow = true; }
                            else
                            {
                                seatRefused = true;
                                if (verdict == CmapCommon.Verdict.Behind) { nBehind++; refusedV[k] = 1; }
                                else { nBeyond++; refusedV[k] = 2; }
                            }
                        }
                    }

                    // The front-seat search time is added up here, before the rail search starts
                    // its own timer.
                    tkFront += Stopwatch.GetTimestamp() - tkS;
                    tkS = Stopwatch.GetTimestamp();
                    // 2) rail in the sight window
                    Point3d pitchE = CmapCommon.PitchPointOffFocal(c, F, latTol);
                    // The lateral flag counts rails that lay in the window but were dropped
                    // because they missed the pitch sightline.
                    bool hasRail = rails.TryNearest(sp, E, F, up, latTol, tier[k], pitchE, out double cRail, out Point3d railG, out bool lateral);
                    if (lateral) nRailLateral++;
                    tkRail += Stopwatch.GetTimestamp() - tkS;

                    // A railing cleared by more than Optimal C is not the
                    // obstruction to report; it yields to the seat in front.
                    bool railCleared = hasRail && cRail > optC;
                    // For example, with optC 120 a rail value of 150 is set aside here. It returns
                    // only if nothing else governs, through the rail-only branch below.
                    if (railCleared) { hasRail = false; nRailIgnored++; }

                    // 3) row proxy: the seat found in front is outside the sight
                    // window - measure against its row at the sightline, where a
                    // built tread stands there.
                    double cRow = double.NaN; bool hasRow = false; bool rowNoFloor = false;
                    // The row proxy runs only when a seat was found ahead but lay outside latTol
                    // and was not refused. Then the row itself stands in for a missing seat.
                    if (!hasSeatInWindow && !seatRefused && frontSeat >= 0)
                    {
                        var fwd = eye[frontSeat] - E;
                        // With a real spacing run, the pitch point lies frontAlong along the
                        // sightline at the front seat's eye height. For example, E at (0,0) with
                        // dir (0,1) and frontAlong 800 gives (0,800). Otherwise the front eye is
                        // slid sideways onto the sightline.
                        bool realStep = frontReal && frontAlong > CmapCommon.GeomTol;
                        Point3d pitchRow = realStep
                            ? new Point3d(E.X + sp.dir.X * frontAlong, E.Y + sp.dir.Y * frontAlong, eye[frontSeat].Z)
                            : eye[frontSeat] - sp.lat * (fwd * sp.lat);
                        // The floor test is limited to the front row's tread height; an
                        // out-of-range row means any height.
                        double pitchFloorZ = frontRow >= 0 && frontRow < ctx[tier[k]].zs.Count
                            ? ctx[tier[k]].zs[frontRow]
                            : double.NaN;
                        tkS = Stopwatch.GetTimestamp();
                        // A tread is accepted under the pitch point, or he back along this seat's
                        // facing. No tread means an opening, so no row value is assumed.
                        bool nextFloor = floor.Has(pitchRow, pitchFloorZ)
                            || floor.Has(pitchRow - n * c.he, pitchFloorZ);
                        tkFloorQ += Stopwatch.GetTimestamp() - tkS;
                        // Without a floor the seat ends OPEN unless a seat or rail value governs;
                        // rowNoFloor marks it for M144.
                        if (!nextFloor)
                        {
                            nRowNoFloor++;
                            rowNoFloor = true;
                            // Diagnostic: distance to the nearest top-face edge.
                            if (nRowNoFloor <= 200)
                            {
                                // A NaN floor Z widens the band to all heights, matching Has.
                                double lo = double.IsNaN(pitchFloorZ) ? double.NegativeInfinity : pitchFloorZ - Analysis004Logic.TreadFloor.ZTol;
                                double hi = double.IsNaN(pitchFloorZ) ? double.PositiveInfinity : pitchFloorZ + Analysis004Logic.TreadFloor.ZTol;
                                var (gapA, inElevA) = floor.EdgeGap(pitchRow, lo, hi);
                                var (gapB, inElevB) = floor.EdgeGap(pitchRow - n * c.he, lo, hi);
                                // At most 200 NOFLOOR lines are logged, with the plan gap to the
                                // nearest top-face edge at both probe points.
                                dbg.Add($"NOFLOOR k={k} tier={tier[k]} row={row[k]} at=({pitchRow.X:F0},{pitchRow.Y:F0}) " +
                                    $"z={pitchFloorZ:F0} edge={gapA:F1}/{gapB:F1} legacy={(inElevA || inElevB ? 1 : 0)}");
                            }
                        }
                        else
                        {
                            // A proxy counts only with an Ok verdict; any other verdict leaves the
                            // seat without a row value.
                            var vProx = CmapCommon.Clearance(sp, E, F, pitchRow, up, out double cRowCand, out _);
                            if (vProx == CmapCommon.Verdict.Ok)
                            {
                                cRow = cRowCand;
                                hasRow = true;
                                nRowProxy++;
                                rowProxyLat.Add(frontLat);
                                if (realStep) nRowAtSpacing++;

                                // borrowed seat vs row spacing along the sightline
                                double uPitch = (fwd) * sp.dir;
                                // dU is the along distance used to place the pitch point.
                                // Comparing it with the real forward offset of the borrowed seat
                                // measures how far that seat sits from the row spacing.
                                double dU = frontAlong;
                                if (!double.IsNaN(dU))
                                {
                                    nUDevKnown++;
                                    // Deviations above ZTol are counted and the largest one is
                                    // kept, for the PROXY debug line.
                                    double devU = Math.Abs(uPitch - dU);
                                    if (devU > uDevMax) uDevMax = devU;
                                    if (devU > Analysis004Logic.TreadFloor.ZTol) nUDev50++;
                                }

                                // A proxy whose borrowed seat lay more than four seat widths to
                                // the side is logged, for at most 200 seats.
                                if (frontLat > seatW * 4) { nProxyFar++;
                                    if (nProxyFar <= 200) dbg.Add($"PROXYFAR k={k} tier={tier[k]} row={row[k]} " +
                                        $"lat={frontLat:F0} u={uPitch:F0} d_row={dU:F0} c={cRowCand:F1} " +
                                        $"eye=({E.X:F0},{E.Y:F0},{E.Z:F0}) front=({eye[frontSeat].X:F0},{eye[frontSeat].Y:F0},{eye[frontSeat].Z:F0})"); }
                            }
                        }
                    }

                    // ---- F8: combine = min of the governing ones ----
                    double cBest = double.PositiveInfinity; string oBest = null;
                    // The lowest value governs. Because each test uses a strict <, ties keep SEAT
                    // over ROW over RAIL.
                    if (hasSeatInWindow && cSeat < cBest) { cBest = cSeat; oBest = "SEAT"; }
                    if (hasRow && cRow < cBest) { cBest = cRow; oBest = "ROW"; }
                    if (hasRail && cRail < cBest) { cBest = cRail; oBest = "RAIL"; }

                    // With nothing governing: a refused seat is N/A, a rail set aside above still
                    // gives its value, and otherwise the view is OPEN. OPEN is counted by whether
                    // any seated row lay ahead.
                    if (oBest == null)
                    {
                        if (seatRefused) { status[k] = "NA"; obst[k] = "NA"; }
                        else if (railCleared) { cVal[k] = cRail; obst[k] = "RAIL"; status[k] = CmapCommon.ClassifyStatus(cVal[k], MinC(tier[k])); nRailOnly++; }
                        else
                        {
                            status[k] = "OPEN"; obst[k] = "NONE";
                            if (hasFrontRow) nOpenGap++; else nOpenNoRow++;
                            if (rowNoFloor) nOpenNoFloor++;
                        }
                    }
                    else { cVal[k] = cBest; obst[k] = oBest; status[k] = CmapCommon.ClassifyStatus(cVal[k], MinC(tier[k])); }
                }
                // The judge stage ends here; the warnings below only summarise counters from the
                // loop.
                tkJudge = Stopwatch.GetTimestamp();
                // The verification totals are logged only when the cross-check ran.
                if (Analysis004Logic.VerifyFront)
                    dbg.Add($"FRONTVERIFY checked={nFrontVerified} mismatch={nFrontMismatch} h0={frontH0:F0} grids={grids.Count}");
                // The PROXY line is always logged, even when no proxy was built.
                dbg.Add($"PROXY built={nRowProxy} at_spacing={nRowAtSpacing} far={nProxyFar}(lat>{seatW*4:F0}) " +
                        $"nofloor={nRowNoFloor} u_dev_max={uDevMax:F0} u_dev_gt50={nUDev50}/{nUDevKnown}" +
                        $"(borrowed seat vs row spacing - the old placement's error)");

                // Counts only refused seats that really ended as N/A, split by reason, so
                // RefusedTail can tell them from those that took a rail value.
                int refC = 0, refB = 0;
                for (int k = 0; k < nTot; k++)
                {
                    if (refusedV[k] == 0 || status[k] != "NA" || obst[k] != "NA") continue;
                    if (refusedV[k] == 1) refC++; else refB++;
                }
                // Behind and beyond add warnings of different severity; both use the refused split
                // counted just above.
                if (nBehind > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M120",
                        $"{nBehind:N0} seats found a seat in front but it sits behind the sightline " +
                        $"(row attribution suspect) - {RefusedTail(nBehind, refC)}"));
                if (nBeyond > 0)
                    w.Add(CmapCommon.Warn("INFO", "M121",
                        $"{nBeyond:N0} seats found a seat in front but it sits beyond the focus - " +
                        $"{RefusedTail(nBeyond, refB)}"));
                if (nRailIgnored > 0)
                    w.Add(CmapCommon.Warn("INFO", "M142",
                        $"{nRailIgnored:N0} seats had a railing in the sightline, but it is cleared by more than " +
                        $"Optimal C-Value ({optC:F0}{Units.Label}), so it is not the obstruction. Those seats are measured against " +
                        $"the seat in front instead, or reported as OPEN where there is none."));
                if (nRowProxy > 0)
                    w.Add(CmapCommon.Warn("INFO", "M143",
                        $"{nRowProxy:N0} seats have no seat directly in front (an aisle, an opening or the end of a block). " +
                        $"They are measured against the row in front as if it were occupied, so they carry a value rather than a blank. Their pass rate is reported on its own line (obstacle=ROW)."));
                // The advice depends on whether rails are in play: Rail Check off,
                // rails from Rail 3D, or rails rebuilt / not supplied.
                if (nOpenNoFloor > 0)
                    w.Add(CmapCommon.Warn("HINT", "M144",
                        $"{nOpenNoFloor:N0} seats look onto an opening - there is no tread in front of them, so no value is assumed there" +
                        $"{(!railCheck ? " and they are reported as OPEN, not as a value. Rail Check is off; turn it on to measure them against the railing at that edge." :
                        (rails.Source == "RLD rail_curves" ? " and no railing from Rail 3D stands at that edge, so they are reported as OPEN, not as a value." :
                            $". If a railing stands at that edge, wire {"Rail 3D"} into RLD and it will be measured against that railing instead; until then those seats are reported as OPEN, not as a value."))}"));
                // Seats that took a rail value set aside above, because it cleared Optimal C, are
                // reported so their RAIL obstacle is not read as blocking.
                if (nRailOnly > 0)
                    w.Add(CmapCommon.Warn("INFO", "M146",
                        $"{nRailOnly:N0} seats have nothing in front but a railing whose clearance is above optimal - " +
                        $"reported with that railing value (obstacle RAIL) instead of a blank."));
                // Seats with no usable sightline at all - distinct from seats
                // that found a seat but chose not to trust it.
                if (nDegenerate > 0)
                    w.Add(CmapCommon.Warn("INFO", "M122",
                        $"{nDegenerate:N0} seats have no usable sightline (focus unavailable, or the eye sits directly above it) - N/A."));
                if (nFocalErr > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M163",
                        $"{nFocalErr:N0} seats could not resolve a focus because the focus computation failed " +
                        $"(first error: {focalErr1}). Those seats are reported as N/A. Check the focal curve geometry."));
            }

            /// <summary>
            /// Draw fills the outputs in unit order, normal seats first then wheelchair units, so
            /// every output list lines up with the others.
            /// </summary>
            private void Draw()
            {
                // ---- F1/F2: output + per-tier tallies ----
                outSeats = new List<Hatch>(n);
                outOutline = new List<Curve>(n);   // outer quads, for HUD timing
                swHatch = new Stopwatch();
                // The ratio extremes start at MaxValue and 0, so CheckDraw can tell that no hatch
                // was measured.
                nHatchFail = 0; maxHatchDev = 0.0; minHatchRatio = double.MaxValue; maxHatchRatio = 0.0;
                outC = new List<double>(n); outStatus = new List<string>(n);
                outEyes = new List<Point3d>(n); outFocal = new List<Point3d>(n);
                sightlines = new List<Curve>();
                seatTally = new Dictionary<int, CmapCommon.Tally>();
                railTally = new Dictionary<int, CmapCommon.Tally>();
                rowTally = new Dictionary<int, CmapCommon.Tally>();
                wcTally = new Dictionary<int, CmapCommon.Tally>();
                flat = new Dictionary<int, int[]>();
                // Every tier in ctx gets all four tallies and a three-slot flat counter: OPEN,
                // FRONT, N/A.
                foreach (int t in ctx.Keys) { seatTally[t] = new CmapCommon.Tally(); railTally[t] = new CmapCommon.Tally(); rowTally[t] = new CmapCommon.Tally(); wcTally[t] = new CmapCommon.Tally(); flat[t] = new int[3]; }

                // min_c is one representative threshold; the per-tier values go into metadata on
                // the next line.
                cmd = new CmapPlanData { producer = "ANALYSIS-004", map_kind = "SEAT", srd = sr, min_c = MinCRep(), optimal_c = optC, gradient = gradient, tier_count = ctx.Count };
                cmd.metadata["min_c_by_tier"] = ctx.Keys.ToDictionary(t => t, t => MinC(t));
                // Plan display transform: planar projection onto WorldXY.
                var xf = Transform.PlanarProjection(Plane.WorldXY);
                // The legend scheme travels to the plan data only when one is wired.
                if (scheme != null) cmd.metadata["legend"] = scheme;
        
                tkQuad = 0; tkCmd = 0; tkCheck = 0;
                // Colors and items are made for every unit, including N/A ones.
                for (int k = 0; k < nTot; k++)
                {
                    int t = tier[k];
                    // The fill depends on the status, the obstacle, the value and the tier
                    // threshold.
                    var fill = CmapCommon.ColorFor(status[k], obst[k], cVal[k], MinC(t), optC, gradient, scheme);

                    // Clean closed copies; derive the plan quad from the SAME doubles by
                    // planar projection so the plan matches the preview exactly.
                    tkS = Stopwatch.GetTimestamp();
                    Curve quadZ;
                    // A normal seat is redrawn from its plane and size. A wheelchair unit copies
                    // its footprint rect and shifts it so its lowest point sits at the unit's
                    // floor Z.
                    if (wcKind[k] == null) quadZ = Analysis004Logic.SeatQuad(pl[k], sw[k], sd[k]);
                    else
                    {
                        quadZ = wcFoot[k].DuplicateCurve();
                        var bb = quadZ.GetBoundingBox(false);
                        // For example, a footprint drawn at Z 0 with a floor at 1200 moves up by
                        // 1200.
                        quadZ.Transform(Transform.Translation(0, 0, pl[k].Origin.Z - bb.Min.Z));
                    }
                    outOutline.Add(quadZ);      // Z = measuring footprint (chain standard)
                    tkQuad += Stopwatch.GetTimestamp() - tkS;
                    tkS = Stopwatch.GetTimestamp();
                    // Only a copy is projected to plan, so the outline output keeps its measuring
                    // height.
                    var q = quadZ.DuplicateCurve(); q.Transform(xf);

                    // Seat ids come from the tier and BRD index. Wheelchair ids read like "T2
                    // <kind label> 0" and use the 1-based tier.
                    cmd.items.Add(new CmapPlanItem
                    {
                        kind = wcKind[k] ?? "SEAT", tier = t, row = row[k],
                        id = wcKind[k] == null ? CmapCommon.SeatItemId(t, brdIdx[k]) : $"T{t + 1} {CmapCommon.ItemKindLabel(wcKind[k])} {wcIdx[k]}",
                        c = CmapCommon.Round6(cVal[k]),      // HUD shows 0.001 - no float dust
                        status = status[k], obstacle = obst[k],
                        outer = q
                    });

                    tkCmd += Stopwatch.GetTimestamp() - tkS;
                    swHatch.Start();
                    // The hatch is built on the same quad at the plane's Z, facing up.
                    var h = CmapCommon.MakeHatch(quadZ, null, pl[k].Origin.Z, up, fill, hatchPatternIndex);
                    swHatch.Stop();
                    // A failed hatch is still added as null, to keep the list aligned with the
                    // other outputs.
                    if (h == null) nHatchFail++;
                    outSeats.Add(h);
                    // Cheap bbox check: the fill must sit on its own outline.
                    tkS = Stopwatch.GetTimestamp();
                    // Compares bounding boxes: the centre offset and the ratio of diagonals
                    // between fill and outline.
                    if (h != null)
                    {
                        var hb = h.GetBoundingBox(true); var qb = quadZ.GetBoundingBox(true);
                        double dev = hb.Center.DistanceTo(qb.Center);
                        if (dev > maxHatchDev) maxHatchDev = dev;
                        double ds = qb.Diagonal.Length;
                        // The ratio is skipped for outlines with a diagonal at or below GeomTol,
                        // to avoid dividing by near-zero.
                        if (ds > CmapCommon.GeomTol) { var r = hb.Diagonal.Length / ds; if (r < minHatchRatio) minHatchRatio = r; if (r > maxHatchRatio) maxHatchRatio = r; }
                    }
                    tkCheck += Stopwatch.GetTimestamp() - tkS;

                    // The value is rounded to six decimals, like the plan item.
                    outC.Add(CmapCommon.Round6(cVal[k])); outStatus.Add(status[k]);
                    outEyes.Add(eye[k]);
                    // F2: exactly one bucket per seat
                    if (wcKind[k] != null) wcTally[t].Add(status[k], cVal[k]);
                    else if (obst[k] == "RAIL") railTally[t].Add(status[k], cVal[k]);
                    else if (obst[k] == "ROW") rowTally[t].Add(status[k], cVal[k]);
                    else if (obst[k] == "SEAT") seatTally[t].Add(status[k], cVal[k]);
                    else if (status[k] == "OPEN") flat[t][0]++;
                    else if (status[k] == "FRONT") flat[t][1]++;
                    else flat[t][2]++;   // NA

                    // A unit without a sightline gets Point3d.Unset as its focus.
                    outFocal.Add(hasSight[k] ? focalPt[k] : Point3d.Unset);
                    // Sightlines are output only on request, with a null entry where a unit has no
                    // sightline, so indices still match.
                    if (showSightlines)
                        sightlines.Add(hasSight[k] ? new LineCurve(eye[k], focalPt[k]) : null);
                }
                tkDraw = Stopwatch.GetTimestamp();
            }

            private void CheckDraw()
            {
                // F1 closed check: the fill must sit on its own seat outline -
                // independent bbox measurement, fail loud.
                hatchRatLo = minHatchRatio == double.MaxValue ? 1 : minHatchRatio;
                // With no ratio measured, both bounds read 1 and cannot trip the check.
                hatchRatHi = maxHatchRatio == 0 ? 1 : maxHatchRatio;
                // The map fails loudly when any fill centre is more than Units.L(1.0) off its
                // outline, or any size ratio falls outside 0.99 to 1.01.
                if (maxHatchDev > Units.L(1.0) || hatchRatLo < 0.99 || hatchRatHi > 1.01)
                    w.Add(CmapCommon.Warn("ERROR", "M161",
                        $"The color fills do not sit on their own seat outlines (off by up to {Units.Fmt(maxHatchDev)}, " +
                        $"size {hatchRatLo:F3}-{hatchRatHi:F3}x). The map is drawn in the wrong place - do not read it."));
                // Missing fills get their own warning; their values are still present in the
                // output lists.
                if (nHatchFail > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M162",
                        $"{nHatchFail:N0} seat(s) could not be filled with color - the map has holes there. " +
                        $"Their values are still in seat_c."));
            }

            private void EffCurves()
            {
                // ---------------- F1: effective focal curve per tier ----------------
                effCurves = new List<Curve>(); effTiers = new List<int>();
                // Tiers are drawn in ascending order, so effTiers lists tiers in that order.
                foreach (int t in ctx.Keys.OrderBy(x => x))
                {
                    // units ordered by their angle around the stand center
                    var order = new List<int>();
                    // Wheelchair units count too, as long as they have a valid effective focal.
                    for (int i = 0; i < nTot; i++)
                        if (tier[i] == t && effFocal[i].IsValid) order.Add(i);
                    // Fewer than three points cannot form a useful curve, both before and after
                    // the merge.
                    if (order.Count < 3) continue;
                    // Sorting by the angle around the stand centre orders the points around the
                    // stand.
                    order.Sort((a, b) => ang[a].CompareTo(ang[b]));

                    var pts = new List<Point3d>();
                    foreach (int i in order)
                    {
                        // Each point is compared only with the last point kept, so a chain of
                        // close points collapses onto its first point.
                        var p = effFocal[i];
                        // focal dupes within 50mm merge
                        if (pts.Count > 0 && pts[^1].DistanceTo(p) < EffCurveDedup) continue;
                        // Points are kept in angular order, so the polyline follows the stand.
                        pts.Add(p);
                    }
                    if (pts.Count < 3) continue;
                    // The curve is closed only when the tier's focal curve is closed and the ends
                    // are further apart than GeomTol.
                    if (pts[0].DistanceTo(pts[^1]) > CmapCommon.GeomTol && ctx[t].focal.curve.IsClosed) pts.Add(pts[0]);

                    effCurves.Add(new PolylineCurve(pts));
                    effTiers.Add(t);
                }
                tkEffC = Stopwatch.GetTimestamp();
            }

            private void Report()
            {
                // ---- F2: report ----
                report = new List<string> { $"Pass mark: C {MinCText()} or more passes, {Units.Fmt(optC)} or more is optimal." };
                // One block of lines per tier, in ascending tier order, with the tier shown
                // 1-based.
                foreach (int t in ctx.Keys.OrderBy(x => x))
                {
                    // The seat count covers normal seats only; wheelchair units are reported on
                    // their own line.
                    int nS = 0;
                    for (int i = 0; i < n; i++) if (tier[i] == t) nS++;
                    report.Add($"Tier {t + 1} | seats {nS:N0} | {seatTally[t].Describe("obstacle=SEAT")}");
                    // Row, rail and wheelchair lines appear only for tiers where that tally has
                    // evaluable units.
                    if (rowTally[t].Evaluable > 0)
                        report.Add($"Tier {t + 1} | {rowTally[t].Describe("row-assumed (obstacle=ROW)")}" +
                                   $" | nothing is seated in front - measured against the row itself, as if it were occupied");
                    if (railTally[t].Evaluable > 0)
                        report.Add($"Tier {t + 1} | {railTally[t].Describe("rail-governed (obstacle=RAIL)")}" +
                                   $" | threshold has no human basis for rails - judge separately");
                    if (wcTally[t].Evaluable > 0)
                        report.Add($"Tier {t + 1} | {wcTally[t].Describe("wheelchair+companion")}" +
                                   $"{(Analysis004Logic.AutoWcTier(secs, t) ? " | eye at wcRow-1 raised to platform level (same convention as C-value Tread)" : " | eye on the built tread under each drawn place's front edge")}");
                    // The flat counts hold only normal seats, because wheelchair units always go
                    // to their own tally.
                    report.Add($"Tier {t + 1} | open (no obstruction) {flat[t][0]:N0} | front {flat[t][1]:N0} | n/a {flat[t][2]:N0}");
                }
                // The N/A total sums the flat counters, so it matches the normal-seat breakdown
                // below.
                int nNA = 0;
                foreach (int t in ctx.Keys) nNA += flat[t][2];
                if (nNA > 0)
                {
                    // These local counters hide the fields with the same names. They are recounted
                    // from the per-unit arrays so they add up to the N/A total.
                    int nNoSight = 0, nErr = 0, nBehind = 0, nBeyond = 0, nUnknown = 0, nOther = 0;
                    for (int k = 0; k < n; k++)
                    {
                        if (status[k] != "NA" || obst[k] != "NA") continue;
                        if (row[k] < 0) { nUnknown++; continue; }
                        // A missing sightline also covers failed focus computations, which are
                        // shown as a subset of it.
                        if (!hasSight[k]) { nNoSight++; if (focalErrK[k]) nErr++; continue; }
                        if (refusedV[k] == 1) nBehind++;
                        else if (refusedV[k] == 2) nBeyond++;
                        else nOther++;
                    }
                    report.Add($"N/A {nNA:N0} = no focus ahead {nNoSight:N0}" + (nErr > 0 ? $" (of which focus errors {nErr:N0})" : "") + $" | front seat behind the sightline {nBehind:N0} | front seat beyond the focus {nBeyond:N0}" + (nUnknown > 0 ? $" | row unknown {nUnknown:N0}" : "") + (nOther > 0 ? $" | other {nOther:N0}" : "") + ".");
                    // Seats with no focus ahead: explain why for the active mode.
                    if (nNoSight > 0)
                    {
                        // Tiers whose focal curve gave no points are named, as one reason
                        // through-corner mode found no focus.
                        var perpTiers = new List<int>();
                        foreach (var kv in ctx) if (kv.Value.focalVerts.Count == 0) perpTiers.Add(kv.Key);
                        // The explanation depends on the focal mode: any mode other than
                        // perpendicular gets the through-corner text.
                        string why = fm != CmapCommon.FocalMode.Perpendicular
                            ? "THROUGH_CORNER could not build a focal point ahead of these seats (" +
                              (perpTiers.Count > 0 ? $"the focal curve of tier{(perpTiers.Count > 1 ? "s" : "")} {CmapCommon.TierList(perpTiers)} could not be read as points; otherwise " : "") +
                              "support line collapsed, or the eye sits directly above the focal line)"
                            : $"PERPENDICULAR aims only straight ahead, and for these seats that line never meets the focal line - typically the last seats of a run before a bend, looking just past a corner of the field";
                        report.Add($"No focus ahead: {why}. These seats carry no seat C-value in this mode - read them from " +
                                   $"{"C-value Tread"} (band value per section) or {"Seat View"}, or try the other Focal Aim Mode.");
                    }
                }
                report.Add("Pass rate counts only seats with a value (OK+POOR+BLOCKED). OPEN/FRONT/N-A are excluded from the denominator; OPEN is reported separately.");
                report.Add("Only the single nearest obstacle is modeled - seeing between two heads is out of scope (c-value model limit).");
            }

            private (List<Hatch>, List<Curve>, CmapPlanData, List<double>, List<string>, List<Point3d>, List<Point3d>, (List<Curve>, List<int>, List<Curve>, List<string>, List<Warning>, string, List<string>, string)) Finish()
            {
                // ---------------- diagnostics ----------------
                string secDiag = string.Join(" ", ctx.OrderBy(kv => kv.Key).Select(kv => $"t{kv.Key}(he={kv.Value.he:F1},ve={kv.Value.ve:F1},dev={kv.Value.eyeDev:F3})"));
                // Reports each tier's focal section point, or "none" when the context has none.
                string fpDiag = string.Join(" ", ctx.OrderBy(kv => kv.Key).Select(kv =>
                    kv.Value.focalSection is { } fs ? $"t{kv.Key}({fs.X:F0},{fs.Y:F0},{fs.Z:F0})" : $"t{kv.Key}(none)"));
                // The pass percentage below uses the seat tally only; it prints 0.0 when nothing
                // was evaluable.
                int denSeat = seatTally.Values.Sum(x => x.Evaluable), okSeat = seatTally.Values.Sum(x => x.ok);
                int denRail = railTally.Values.Sum(x => x.Evaluable);
                int denWc = wcTally.Values.Sum(x => x.Evaluable), okWc = wcTally.Values.Sum(x => x.ok);

                string summary =
                    $"ANALYSIS-004: seats={n:N0} wc_units={nWc:N0}" +
                    $"(eval {denWc:N0} ok {okWc:N0} skipped {nWcSkipped:N0} custom_floor={nWcCustom:N0} nofloor={nWcNoFloor:N0}" +
                    $" eye_ring={nWcEyeRing:N0} eye_fallback={nWcEyeFallback:N0})" +
                    $" tiers={ctx.Count} | front_skip={nFrontSkip:N0}(front row empty in front of the seat - measured over the nearest seated row further ahead)" +
                    $" | hatches={outSeats.Count - nHatchFail:N0}/{outSeats.Count:N0} outlines={outOutline.Count:N0} hatch_fail={nHatchFail:N0} hatch_ms={swHatch.Elapsed.TotalMilliseconds:F0} hatch_dev={maxHatchDev:F1}{Units.Label} hatch_ratio={hatchRatLo:F3}~{hatchRatHi:F3}" +
                    $" | focal={fm} color={(gradient ? "GRADIENT" : "BAND")}" +
                    $" | seat-governed {okSeat:N0}/{denSeat:N0} pass {(denSeat > 0 ? okSeat * 100.0 / denSeat : 0.0):F1}%" +
                    $" | rail-governed {denRail:N0} | up=({up.X:F6},{up.Y:F6},{up.Z:F6})" +
                    $" | eye {secDiag} | focal_section {fpDiag} | focal_at_pitch_corner={nFocalAtVertex:N0}" +
                    $" | focal_src={(ctx.Values.Any(c => c.focalOverridden) ? "input focal_curve" : "chain (section)")}{(ctx.Values.Any(c => c.focalIsStub) ? " [POINT ONLY - not a line]" : "")}" +
                    $" | rail_src={rails.Source} segs={rails.SegmentCount} vom_walls={rails.VomWalls} {rails.DimInfo} rail_ignored={nRailIgnored:N0}(c>opt {optC:F0}) rail_only={nRailOnly:N0} rail_lateral={nRailLateral:N0}(focal off the pitch)" +
                    $" rail_front={nRailFront:N0} front_norail={nFrontNoRail:N0} pitch_clear={rails.PitchClearSkips:N0}(blocks the off-pitch focal only)" +
                    $" | open_no_row={nOpenNoRow:N0} open_gap={nOpenGap:N0} row_proxy={nRowProxy:N0}(built) row_governs={rowTally.Values.Sum(x => x.Evaluable):N0} row_at_spacing={nRowAtSpacing:N0} row_nofloor={nRowNoFloor:N0} top_faces={floor.Count:N0} floor_probe={floorProbe}" +
                    (rowProxyLat.Count > 0 ? $" lat(med={CmapCommon.Median(rowProxyLat.OrderBy(x => x).ToList()):F0}{Units.Label} max={rowProxyLat.Max():F0}{Units.Label})" : "") +
                    $" | rows SRD={nRowSrd:N0} z-fallback={nRowFallback:N0} unknown={nRowUnknown:N0} tier-unknown={nTierUnknown:N0}" +
                    $" | thresholds min={MinCText()} opt={optC:F0} min_src={MinCSource()}";

                // The exit time closes the last perf interval.
                long tkExit = Stopwatch.GetTimestamp();
                // Stage times are differences between consecutive stage timestamps. The judge
                // sub-times are per-seat sums, so they need not add up to the judge total.
                string perf = $"perf_ms: ctx={Ms(tkCtx - tk0):F0} pick={Ms(tkPick - tkCtx):F0} wc={Ms(tkWc - tkPick):F0}" +
                              $" rails={Ms(tkRails - tkWc):F0} floor={Ms(tkFloor - tkRails):F0} judge={Ms(tkJudge - tkFloor):F0}" +
                              $"(focal={Ms(tkFocal):F0} eff={Ms(tkEff):F0} front={Ms(tkFront):F0} rail={Ms(tkRail):F0} floorq={Ms(tkFloorQ):F0})" +
                              $" draw={Ms(tkDraw - tkJudge):F0}(quad={Ms(tkQuad):F0} cmd={Ms(tkCmd):F0} hatch={swHatch.Elapsed.TotalMilliseconds:F0} check={Ms(tkCheck):F0})" +
                              $" effc={Ms(tkEffC - tkDraw):F0} out={Ms(tkExit - tkEffC):F0} total={Ms(tkExit - tk0):F0}";

                return (outSeats, outOutline, cmd, outC, outStatus, outEyes, outFocal,
                        (effCurves, effTiers, sightlines, report, w, summary, dbg, perf));
            }
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------
        private class TreadFloor
        {
            /// <summary>
            /// Each entry is an upward planar face with its bounding box, its plane origin Z and
            /// its plane, built once by Build.
            /// </summary>
            private readonly List<(BrepFace face, BoundingBox bb, double z, Plane pln)> _tops = new();
            /// <summary>
            /// Minimum dot product between a face's outward normal and up for the face to count as
            /// a tread top.
            /// </summary>
            private const double UpDotMin = 0.985;
            /// <summary>
            /// Tolerance used when fitting a plane to a face; faces that do not fit within it are
            /// not treads.
            /// </summary>
            private static double FlatTol => Units.L(1.0);

            /// <summary>
            /// Half-height of the band used to match a top face to a tread Z, shared with Judge,
            /// CustomWcRow and the vomitory self-check.
            /// </summary>
            internal static double ZTol => Units.L(50.0);
            /// <summary>
            /// Plan margin around a face's bounding box. Points outside it skip the closest-point
            /// work.
            /// </summary>
            private static double Pad => Units.L(100.0);
            /// <summary>
            /// Largest plan gap allowed between the lifted point and its closest face point.
            /// </summary>
            private static double OnFaceTol => Units.L(1.0);

            /// <summary>
            /// Number of accepted top faces, printed as top_faces in the summary.
            /// </summary>
            public int Count => _tops.Count;

            /// <summary>
            /// Every face of each non-null stand brep is tested; only planar faces facing up are
            /// kept.
            /// </summary>
            public static TreadFloor Build(BuildResult brd, Vector3d up)
            {
                var f = new TreadFloor();
                foreach (var r in brd.stand_breps)
                {
                    if (r == null) continue;

                    foreach (var face in r.Faces)
                        if (IsTop(face, up, out double z, out var pln))
                            f._tops.Add((face, face.GetBoundingBox(false), z, pln));
                }
                return f;
            }

            /// <summary>
            /// A reversed face flips the plane normal, so the test uses the face's outward side. z
            /// is the plane origin's Z, one point on the plane. Any exception counts as not a top.
            /// </summary>
            private static bool IsTop(BrepFace face, Vector3d up, out double z, out Plane pln)
            {
                z = 0; pln = Plane.Unset;
                try
                {
                    if (!face.TryGetPlane(out pln, FlatTol)) return false;
                    var n = pln.Normal;
                    if (face.OrientationIsReversed) n.Reverse();
                    // A normal that cannot be unitized, or whose dot product with up is below
                    // UpDotMin, rejects the face.
                    if (!n.Unitize() || n * up < UpDotMin) return false;
                    z = pln.Origin.Z;
                    return true;
                }
                catch {  /* degenerate face / plane-fit fail */ return false; }
            }

            /// <summary>Does p, lifted onto the face's plane, lie on the face.</summary>
            private static bool OnFace((BrepFace face, BoundingBox bb, double z, Plane pln) t, Point3d p)
            {
                // This is a plan bbox prefilter padded by Pad, so the costly closest-point call
                // runs only for nearby faces.
                if (p.X < t.bb.Min.X - Pad || p.X > t.bb.Max.X + Pad ||
                    p.Y < t.bb.Min.Y - Pad || p.Y > t.bb.Max.Y + Pad) return false;
                try
                {
                    // p is lifted vertically onto the plane by the plane equation. For example,
                    // for the plane through (0,0,100) with normal (0.1,0,0.995), p.X=1000 gives z
                    // ≈ 99.5 - 100 = -0.5. A near-vertical plane uses the stored z instead.
                    var n = t.pln.Normal;
                    double z = Math.Abs(n.Z) > 1e-9
                        ? t.pln.Origin.Z - (n.X * (p.X - t.pln.Origin.X) + n.Y * (p.Y - t.pln.Origin.Y)) / n.Z
                        : t.z;                              // near-vertical plane: no single z
                    var q = new Point3d(p.X, p.Y, z);
                    // No closest point, or a parameter outside the trimmed face, means the point
                    // is not on this face.
                    if (!t.face.ClosestPoint(q, out double u, out double v)) return false;
                    if (t.face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) return false;
                    // on the plane AND its closest face point is that same
                    // point in plan - a projection landing on a hole rim is not a top
                    var rim = t.face.PointAt(u, v);
                    // The closest face point must also coincide with q in plan within OnFaceTol. A
                    // lifted point that lands in a hole snaps to the rim and fails this test.
                    double dx = rim.X - q.X, dy = rim.Y - q.Y;
                    return dx * dx + dy * dy <= OnFaceTol * OnFaceTol;
                }
                catch { return false; }
            }

            /// <summary>
            /// A NaN z means any height; otherwise faces with Z within z plus or minus ZTol.
            /// </summary>
            public bool Has(Point3d p, double z)
                => double.IsNaN(z) ? HasBetween(p, double.NegativeInfinity, double.PositiveInfinity)
                                   : HasBetween(p, z - ZTol, z + ZTol);

            /// <summary>
            /// Returns on the first face in the band, with band ends inclusive, that the point lies
            /// on.
            /// </summary>
            public bool HasBetween(Point3d p, double zLo, double zHi)
            {
                foreach (var t in _tops)
                {
                    if (t.z < zLo || t.z > zHi) continue;
                    if (OnFace(t, p)) return true;
                }
                return false;
            }

            /// <summary>Diagnostic: plan distance from p to the nearest
            /// top-face boundary loop (holes included), plus whether p lies
            /// on a face in the elevation band.</summary>
            public (double edgeDist, bool inElevation) EdgeGap(Point3d p, double zLo, double zHi)
            {
                // best stays NaN when no face is in the band and near p.
                double best = double.NaN;
                bool inside = false;
                foreach (var t in _tops)
                {
                    if (t.z < zLo || t.z > zHi) continue;
                    if (p.X < t.bb.Min.X - Pad || p.X > t.bb.Max.X + Pad) continue;
                    if (p.Y < t.bb.Min.Y - Pad || p.Y > t.bb.Max.Y + Pad) continue;
                    try
                    {
                        // This diagnostic uses the stored face Z rather than lifting onto the
                        // plane as OnFace does.
                        var q = new Point3d(p.X, p.Y, t.z);
                        if (t.face.ClosestPoint(q, out double u, out double v))
                            if (t.face.IsPointOnFace(u, v) != PointFaceRelation.Exterior)
                                inside = true;
                        // Loops include holes, so a point beside an opening reports its distance
                        // to that opening's rim.
                        foreach (var loop in t.face.Loops)
                        {
                            var c = loop.To3dCurve();
                            if (c == null || !c.ClosestPoint(q, out double tt)) continue;
                            var pt = c.PointAt(tt);
                            // Only the plan distance counts; the loop curve's Z is ignored.
                            double d = Math.Sqrt((pt.X - p.X) * (pt.X - p.X) + (pt.Y - p.Y) * (pt.Y - p.Y));
                            if (double.IsNaN(best) || d < best) best = d;
                        }
                    }
                    catch { /* degenerate face */ }
                }
                return (best, inside);
            }

            /// <summary>Highest top face under p within the elevation band.</summary>
            public bool TopZAt(Point3d p, double zLo, double zHi, out double z)
            {
                // A face is tested with OnFace only when it is higher than the best found so far.
                // This saves closest-point calls without changing the result.
                z = double.NaN; bool found = false;
                foreach (var t in _tops)
                {
                    if (t.z < zLo || t.z > zHi) continue;
                    if (!found || t.z > z) { if (OnFace(t, p)) { z = t.z; found = true; } }
                }
                return found;
            }
        }

        /// <summary>Railing top edges. RLD rail curves preferred; otherwise
        /// rebuilt from the SRD railing lines + section H_b,W_b; plus the top
        /// edges of vomitory walls.</summary>
        internal class RailIndex
        {
            /// <summary>
            /// A flat, row-major grid, cell = iy*_nx + ix, of segment index lists. It stays null
            /// when there are no segments, which makes every search return false.
            /// </summary>
            private List<int>[] _cells;
            /// <summary>
            /// Grid origin: the lower-left corner of the segments' bounds, pushed out by one cell.
            /// </summary>
            private double _ox, _oy;
            private int _nx, _ny;
            /// <summary>
            /// The segment arrays are parallel: segment i runs from _a[i] to _b[i], with its own
            /// thickness, tier, curve and floor.
            /// </summary>
            private Point3d[] _a = Array.Empty<Point3d>(), _b = Array.Empty<Point3d>();
            /// <summary>
            /// A positive thickness moves the test point along the sight direction by that amount,
            /// toward the viewer's far side. Vomitory wall edges have zero thickness.
            /// </summary>
            private double[] _thick = Array.Empty<double>();
            private int[] _segTier = Array.Empty<int>();
            /// <summary>
            /// Curve id of each segment; the segments of one curve are stored one after another.
            /// </summary>
            private int[] _segCurve = Array.Empty<int>();
            // CSR: segments of curve c live at [start, start+len)
            private int[] _curveStart = Array.Empty<int>();
            /// <summary>
            /// _curveStart and _curveLen give each curve's segment range.
            /// </summary>
            private int[] _curveLen = Array.Empty<int>();
            private double[] _segFloor = Array.Empty<double>();     // tier's lowest tread Z at the segment
            /// <summary>
            /// Marks segments already tested in the current search. Raising _stampId at the start
            /// of each search avoids clearing the array between searches.
            /// </summary>
            private int[] _stamp = Array.Empty<int>();
            private int _stampId;

            /// <summary>
            /// Grid cell size, also the step length used when walking the sightline in TryNearest.
            /// </summary>
            private static double Cell => Units.L(3000.0);
            /// <summary>
            /// Margin by which another tier's floor must rise above the sightline before its rail
            /// is skipped as overhead.
            /// </summary>
            private static double OverheadTol => Units.L(1.0);

            public string Source { get; private set; } = "none";
            public string DimInfo { get; private set; } = "";
            public int SegmentCount => _a.Length;
            /// <summary>
            /// Number of vomitory walls that gave at least one field-facing top edge.
            /// </summary>
            public int VomWalls { get; private set; }
            /// <summary>
            /// Adds up across every search of the run and is never reset; it is printed as
            /// pitch_clear in the summary.
            /// </summary>
            public int PitchClearSkips { get; private set; }

            /// <summary>Top edges of a vomitory wall that face the field: the
            /// highest horizontal planar face is taken as the wall top, and its
            /// outer-loop edges whose outward normal points toward the tier's
            /// focal curve are kept.</summary>
            private static List<(Point3d A, Point3d B)> WallTopFieldEdges(
                Brep br, CmapCommon.TierCtx c, Vector3d up)
            {
                // An empty list is returned for a null brep, no horizontal planar face, or an
                // unreadable outer loop.
                var edges = new List<(Point3d A, Point3d B)>();
                if (br == null) return edges;
                // Highest face: a later face wins only by a strictly larger
                // origin·up product.
                BrepFace top = null;
                double topKey = double.NegativeInfinity;
                foreach (var face in br.Faces)
                {
                    // non-planar or non-horizontal faces cannot be the top
                    if (!face.TryGetPlane(out var plane, Units.Tol)) continue;
                    // A face counts as horizontal when its plane normal lies along up or against
                    // it, with |dot| of at least 0.999.
                    if (Math.Abs(plane.ZAxis * up) < 0.999) continue;
                    // The face height is taken as the plane origin projected on up.
                    double k = new Vector3d(plane.Origin) * up;
                    if (k > topKey) { topKey = k; top = face; }
                }
                if (top == null) return edges;
                var curve = top.OuterLoop?.To3dCurve();
                var pts = curve != null ? CmapCommon.CurvePts(curve) : null;
                if (pts == null || pts.Count < 3) return edges;
                // A closed point list drops its repeated end point, so each edge is tested once.
                int n = SeatLogic.IsClosedPts(pts) ? pts.Count - 1 : pts.Count;
                double cx = 0, cy = 0;
                for (int i = 0; i < n; ++i) { cx += pts[i].X; cy += pts[i].Y; }
                // The vertex centroid serves as the inside reference for the edge normals.
                cx /= n; cy /= n;                // away from the centroid = outward
                var reference = c.focal.curve;    // the tier's own focal line
                for (int i = 0; i < n; ++i)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % n];
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-9) continue;
                    double ox = dy / len;        // normal candidate 1
                    double oy = -dx / len;
                    double mx = (a.X + b.X) * 0.5, my = (a.Y + b.Y) * 0.5;
                    // The normal (dy,-dx) is flipped to point away from the centroid. For example,
                    // edge (0,0) to (10,0) with centroid (5,5) gives (0,-1), which already points
                    // outward.
                    if (ox * (mx - cx) + oy * (my - cy) < 0) { ox = -ox; oy = -oy; }
                    // The edge midpoint is matched to the tier's focal curve at focal height.
                    if (!reference.ClosestPoint(
                            new Point3d(mx, my, c.focalZ), out var t)) continue;
                    var fp = reference.PointAt(t);
                    double fx = fp.X - mx, fy = fp.Y - my;
                    double lf = Math.Sqrt(fx * fx + fy * fy);
                    if (lf < 1e-9) continue;
                    // Keeps the edge only when the cosine between its outward normal and the
                    // direction to the focal point is above 0.5. For example, normal (0,-1) toward
                    // a focus straight below gives 1 and is kept, while a focus to the side gives
                    // 0 and is dropped.
                    if ((ox * fx + oy * fy) / lf <= 0.5) continue;   // pitch-side edges only
                    edges.Add((a, b));
                }
                return edges;
            }

            /// <summary>railCheckOff (Rail Check = Off) skips the SRD rebuild
            /// and the vomitory walls.</summary>
            public static RailIndex Build(RailResult rld, SeatResult sr, BuildResult brd,
                Dictionary<int, CmapCommon.TierCtx> ctx, Vector3d up, List<Warning> w, bool railCheckOff)
            {
                // Lowest tread Z of a tier, or NaN for an unknown tier or one without treads.
                // Overhead uses it for the cross-tier check.
                double FloorOf(int tt)
                    => tt >= 0 && tt < brd.tread_z.Count && brd.tread_z[tt] is { Count: > 0 }
                        ? brd.tread_z[tt].Min() : double.NaN;
                var idx = new RailIndex();
                var A = new List<Point3d>(); var B = new List<Point3d>(); var T = new List<double>(); var TS = new List<int>();
                var CV = new List<int>();
                int nCurves = 0;
                var segFloor = new List<double>();

                // RLD rail curves take priority. The SRD rebuild runs only when they are absent,
                // and the vomitory walls are added on top of either source.
                if (rld != null && rld.rail_curves != null && rld.rail_curves.Count > 0)
                {
                    idx.Source = "RLD rail_curves";
                    // The per-curve tier list must be stored as a List<int>; otherwise every curve
                    // gets tier -1.
                    var tiers = rld.metadata != null && rld.metadata.TryGetValue("rail_curve_tier", out var tv) ? tv as List<int> : null;
                    int noRead = 0;
                    for (int i = 0; i < rld.rail_curves.Count; i++)
                    {
                        var pts = CmapCommon.CurvePts(rld.rail_curves[i]);
                        if (pts == null || pts.Count < 2) { noRead++; continue; }
                        int t = tiers != null && i < tiers.Count ? tiers[i] : -1;
                        // The mean Z of the curve points selects a barrier thickness by height
                        // when the tier is unknown or has no barrier dimensions.
                        double rz = pts.Average(p => p.Z);
                        double thick;
                        CmapCommon.TierCtx cRail;
                        thick = t >= 0 && ctx.TryGetValue(t, out cRail) && cRail.hasBarrierDims
                            ? cRail.barrierW : ThicknessForZ(ctx, rz);
                        // Every readable curve gets its own id, even one with a single segment.
                        int cur = nCurves++;
                        double fz = FloorOf(t);
                        for (int j = 0; j + 1 < pts.Count; j++)   // polylines break mid-segment at bends
                        {
                            A.Add(pts[j]); B.Add(pts[j + 1]); T.Add(thick); TS.Add(t); CV.Add(cur);
                            segFloor.Add(fz);
                        }
                    }
                    w.Add(CmapCommon.Warn("INFO", "M140",
                        $"Rail obstruction read from {"Rail 3D"} top curves ({rld.rail_curves.Count} curves). {"Rail 3D"} is still a draft component - c_rail shows where the view is not open, it is not a code check."));
                    if (noRead > 0)
                        w.Add(CmapCommon.Warn("WARNING", "M145",
                            $"{noRead:N0} of {rld.rail_curves.Count:N0} rail curves could not be read - those rails are not " +
                            $"checked, so the seats behind them are reported as if the view were open."));
                }
                else if (!railCheckOff && sr.railing_lines != null && sr.railing_lines.Count > 0)
                {
                    // This branch rebuilds barrier tops from the 2D railing lines, using the
                    // section barrier height and width.
                    idx.Source = "SRD railing_lines + sections H_b,W_b";
                    // Barrier Z = Z of the seat ring nearest the footprint point + H_b.
                    var ringsByTier = BuildRings(sr);
                    // skipBlink counts every railing line that could not be rebuilt; skipTierless
                    // is the part of those with no tier.
                    int rebuilt = 0, skipBlink = 0, skipTierless = 0;
                    for (int i = 0; i < sr.railing_lines.Count; i++)
                    {
                        int t = i < sr.railing_tier.Count ? sr.railing_tier[i] : -1;
                        // A line with no tier is counted in both skip counters.
                        if (t < 0) { skipBlink++; skipTierless++; continue; }
                        if (!ctx.TryGetValue(t, out var c)) continue;
                        // Without barrier dimensions or treads, there is no height or thickness to
                        // rebuild.
                        if (!c.hasBarrierDims || c.zs.Count == 0) { skipBlink++; continue; }
                        var pts = CmapCommon.CurvePts(sr.railing_lines[i]);
                        if (pts == null || pts.Count < 2) { skipBlink++; continue; }
                        // Missing rings leave rings null, so Lift uses the first tread.
                        ringsByTier.TryGetValue(t, out var rings);
                        int cur = nCurves++;
                        double fz = FloorOf(t);
                        for (int j = 0; j + 1 < pts.Count; j++)   // polylines break mid-segment at bends
                        {
                            A.Add(Lift(pts[j], rings, c, up)); B.Add(Lift(pts[j + 1], rings, c, up));
                            T.Add(c.barrierW); TS.Add(t); CV.Add(cur); segFloor.Add(fz);
                        }
                        rebuilt++;
                    }
                    w.Add(CmapCommon.Warn("HINT", "M141",
                        $"{"Rail 3D"} not connected - rail obstruction rebuilt from the cut/opening edges in the seat data " +
                        $"({rebuilt} rails). Wire RLD for the exact 3D top edge."));
                    if (skipBlink > 0)
                        w.Add(CmapCommon.Warn("WARNING", "M149",
                            $"{skipBlink:N0} railing line(s) could not be rebuilt - those rails are not checked. " +
                            (skipTierless > 0 ? $"{skipTierless:N0} of them carry no tier number - rebuild the chain from {"Seat"}. " : "") +
                            $"Set the front barrier height in Section Plus, or wire RLD."));
                }
                // Vomitory far/rail walls: their top edges facing the field, at
                // zero thickness.
                if (!railCheckOff && sr.metadata != null && sr.metadata.TryGetValue("vom3d", out var vomRaw)
                    && vomRaw is Vom3DResult yv)
                {
                    // Only FAR_WALL and RAIL_WALL parts count, and only on tiers in ctx.
                    int walls = 0, noTop = 0;
                    for (int i = 0; i < yv.vom_breps.Count; i++)
                    {
                        string part = i < yv.vom_part.Count ? yv.vom_part[i] : "";
                        if (part != "FAR_WALL" && part != "RAIL_WALL") continue;
                        int t = i < yv.vom_tier.Count ? yv.vom_tier[i] : -1;
                        if (!ctx.TryGetValue(t, out var c)) continue;
                        var edges = WallTopFieldEdges(yv.vom_breps[i], c, up);
                        if (edges.Count == 0) { noTop++; continue; }
                        int cur = nCurves++;
                        double fz = FloorOf(t);
                        foreach (var (a3, b3) in edges)
                        {
                            // Wall edges keep their 3D points and get zero thickness.
                            A.Add(a3); B.Add(b3); T.Add(0.0); TS.Add(t); CV.Add(cur); segFloor.Add(fz);
                        }
                        walls++;
                    }
                    idx.VomWalls = walls;
                    if (noTop > 0)
                        w.Add(CmapCommon.Warn("WARNING", "M148",
                            $"{noTop:N0} vomitory wall(s) have no readable top face - those walls are not " +
                            $"checked, so the seats behind them are reported as if the view went over nothing there."));
                }

                // With no segments the index stays empty with Source "none", and the grid is never
                // built.
                if (A.Count == 0) { idx.Source = "none"; return idx; }
                idx._a = A.ToArray(); idx._b = B.ToArray(); idx._thick = T.ToArray();
                idx._segTier = TS.ToArray(); idx._segCurve = CV.ToArray(); idx._segFloor = segFloor.ToArray();
                idx._curveStart = new int[nCurves]; idx._curveLen = new int[nCurves];
                // Segments of a curve were added one after another. Walking backwards leaves each
                // curve's start at its lowest index. For example, segCurve [0,0,1,1,1] gives
                // starts [0,2] and lengths [2,3].
                for (int si = idx._segCurve.Length - 1; si >= 0; si--)   // CSR, descending keeps starts ascending
                { idx._curveStart[idx._segCurve[si]] = si; idx._curveLen[idx._segCurve[si]]++; }
                // The stamp array gets one slot per segment for TryNearest.
                idx._stamp = new int[idx._a.Length];
                // Lists each tier's barrier height and width, or "none", for the summary.
                idx.DimInfo = "H_b/W_b " + string.Join(" ", ctx.OrderBy(kv => kv.Key).Select(kv =>
                    kv.Value.hasBarrierDims ? $"t{kv.Key}({kv.Value.barrierH:F0}/{kv.Value.barrierW:F0})" : $"t{kv.Key}(none)"));
                // The grid is built last, once the segment arrays are final.
                idx.BuildGrid();
                return idx;
            }

            /// <summary>Barrier thickness of the highest tier whose first row
            /// sits at or below z.</summary>
            private static double ThicknessForZ(Dictionary<int, CmapCommon.TierCtx> ctx, double z)
            {
                // Returns 0 when no tier qualifies.
                double thick = 0; double bestD = double.NegativeInfinity;
                foreach (var c in ctx.Values)
                {
                    if (!c.hasBarrierDims || c.zs.Count == 0) continue;
                    if (c.zs[0] > z + Analysis004Logic.ZRowTol) continue;
                    // The highest tier whose first row lies at or below z plus ZRowTol wins. For
                    // example, first rows at 0 (width 100) and 5000 (width 200) give 200 at z 5900
                    // and 100 at z 3000.
                    if (c.zs[0] > bestD) { bestD = c.zs[0]; thick = c.barrierW; }
                }
                return thick;
            }

            /// <summary>Seat ring centre paths per tier (SRD seat_curves order
            /// = section order). Empty list for a tier means "no rings".</summary>
            private static Dictionary<int, List<List<Point3d>>> BuildRings(SeatResult sr)
            {
                // An SRD without stand2d gives an empty map, so every lift falls back to the first
                // tread.
                var dict = new Dictionary<int, List<List<Point3d>>>();
                if (sr.stand2d == null) return dict;
                foreach (var st in sr.stand2d.tiers)
                {
                    if (st == null) continue;
                    var rings = new List<List<Point3d>>();
                    // Leading removed rows are skipped; unreadable rings go in empty.
                    int lead = 0;
                    while (lead < st.seat_curves.Count && st.RowRemoved(lead)) lead++;
                    // Ring i of a tier corresponds to seat curve lead+i; an unreadable curve
                    // becomes an empty ring, keeping later indices in place.
                    for (int i = lead; i < st.seat_curves.Count; i++)
                    {
                        var pts = CmapCommon.CurvePts(st.seat_curves[i]);
                        rings.Add(pts ?? new List<Point3d>());
                    }
                    // A repeated tier index replaces the earlier entry.
                    dict[st.tier_index] = rings;
                }
                return dict;
            }

            /// <summary>2D barrier point lifted to Z (seat-ring Z + H_b) of the
            /// ring whose centre path lies closest to the footprint point.</summary>
            private static Point3d Lift(Point3d p, List<List<Point3d>> rings, CmapCommon.TierCtx c, Vector3d up)
            {
                // The ring is chosen by its closest vertex in plan, by squared distance.
                int nearest = 0;
                if (rings != null && rings.Count > 0)
                {
                    double best = double.MaxValue;
                    for (int r = 0; r < rings.Count; r++)
                        foreach (var q in rings[r])
                        {
                            double dx = q.X - p.X, dy = q.Y - p.Y, d = dx * dx + dy * dy;
                            if (d < best) { best = d; nearest = r; }
                        }
                }
                // The ring index is clamped into the tread list. For example, ring 7 on a tier
                // with five treads uses tread 4.
                double zRing = c.zs[Math.Min(Math.Max(nearest, 0), c.zs.Count - 1)];
                // The footprint's own Z is dropped: the point is placed at ring Z plus H_b along
                // up. For example, ring Z 1200 and H_b 1100 give 2300 when up is Z.
                return new Point3d(p.X, p.Y, 0) + up * (zRing + c.barrierH);
            }

            private void BuildGrid()
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                for (int i = 0; i < _a.Length; ++i)
                {
                    minX = Math.Min(minX, Math.Min(_a[i].X, _b[i].X)); maxX = Math.Max(maxX, Math.Max(_a[i].X, _b[i].X));
                    minY = Math.Min(minY, Math.Min(_a[i].Y, _b[i].Y)); maxY = Math.Max(maxY, Math.Max(_a[i].Y, _b[i].Y));
                }
                // The grid spans the segments' bounds with one spare cell on each side.
                _ox = minX - Cell; _oy = minY - Cell;
                // For example, minX 0, maxX 7000 and Cell 3000 give _ox = -3000 and _nx =
                // floor(13000/3000) + 1 = 5.
                _nx = (int)Math.Floor((maxX + Cell - _ox) / Cell) + 1;
                _ny = (int)Math.Floor((maxY + Cell - _oy) / Cell) + 1;
                _cells = new List<int>[_nx * _ny];
                for (int i = 0; i < _a.Length; ++i)
                {
                    // Each segment is registered in the cells of its plan bounding box plus a
                    // one-cell ring, skipping cells outside the grid.
                    int cx0 = Cx(Math.Min(_a[i].X, _b[i].X)), cx1 = Cx(Math.Max(_a[i].X, _b[i].X));
                    int cy0 = Cy(Math.Min(_a[i].Y, _b[i].Y)), cy1 = Cy(Math.Max(_a[i].Y, _b[i].Y));
                    for (int ix = cx0 - 1; ix <= cx1 + 1; ++ix)
                        for (int iy = cy0 - 1; iy <= cy1 + 1; ++iy)   // 1-cell cushion keeps the search exact
                        {
                            if (ix < 0 || iy < 0 || ix >= _nx || iy >= _ny) continue;
                            int c = iy * _nx + ix;
                            (_cells[c] ?? (_cells[c] = new List<int>())).Add(i);
                        }
                }
            }
            /// <summary>
            /// Cx and Cy map plan coordinates to column and row; values outside the grid are
            /// rejected by callers.
            /// </summary>
            private int Cx(double x) => (int)Math.Floor((x - _ox) / Cell);
            private int Cy(double y) => (int)Math.Floor((y - _oy) / Cell);

            /// <summary>
            /// This overload has no pitch point, so the lateral and pitch checks never apply.
            /// </summary>
            public bool TryNearest(in CmapCommon.Sight s, Point3d eye, Point3d focal, Vector3d up, double latTol,
                                   int cellTier, out double cOut, out Point3d gOut)
                => TryNearest(s, eye, focal, up, latTol, cellTier, Point3d.Unset, out cOut, out gOut, out _);

            public bool TryNearest(in CmapCommon.Sight s, Point3d eye, Point3d focal, Vector3d up, double latTol,
                                   int cellTier, Point3d pitchPt, out double cOut, out Point3d gOut,
                                   out bool lateralSkip)
            {
                cOut = double.NaN; gOut = default; lateralSkip = false;
                // An index with no segments never finds a rail.
                if (_cells == null || _a.Length == 0) return false;
                var pitchSight = default(CmapCommon.Sight);
                bool pitchOk = false;
                if (pitchPt.IsValid)
                {
                    // The pitch sightline uses the direction toward the pitch point as its facing.
                    // It is used only if MakeSight accepts it.
                    pitchSight = CmapCommon.MakeSight(eye, pitchPt, pitchPt - eye, up);
                    pitchOk = pitchSight.ok;
                }
                // A new stamp id makes every segment testable again for this search.
                _stampId++;
                bool found = false;
                double step = Cell;
                // Samples the sightline in plan every Cell, from the eye to its end. For example,
                // D 7000 gives steps 4 and samples at 0, 3000, 6000, 7000 and 7000 again.
                int steps = (int)Math.Ceiling(s.D / step) + 1;
                for (int k = 0; k <= steps; ++k)
                {
                    double along = Math.Min(s.D, k * step);
                    double px = eye.X + s.dir.X * along, py = eye.Y + s.dir.Y * along;
                    int ix = Cx(px), iy = Cy(py);
                    if (ix < 0 || iy < 0 || ix >= _nx || iy >= _ny) continue;
                    var cell = _cells[iy * _nx + ix]; if (cell == null) continue;
                    foreach (int r in cell)
                    {
                        if (_stamp[r] == _stampId) continue;
                        _stamp[r] = _stampId;
                        if (!Evaluate(r, s, eye, focal, up, latTol, out double c, out var g)) continue;
                        // Only a segment with lower clearance than the current best can replace
                        // it.
                        if (found && c >= cOut) continue;
                        // Rails of another tier that belong to a deck the view passes under are
                        // skipped.
                        if (Overhead(r, s, eye, focal, up, g, cellTier)) continue;   // F3 cross-tier
                        // Off-pitch focal: the rail must also lie in the window
                        // of the sightline to the pitch point.
                        if (pitchOk && !CurveInWindow(_segCurve[r], pitchSight, eye, latTol)) { lateralSkip = true; continue; }
                        // A blocking rail must also block the pitch point itself.
                        if (pitchOk && c < 0 && !CurveBlocksPitch(_segCurve[r], pitchSight, eye, pitchPt, up, latTol, cellTier))
                        { lateralSkip = true; PitchClearSkips++; continue; }   // blocks the off-pitch focal only
                        // The lowest surviving clearance wins; gOut is the point where it was
                        // measured.
                        cOut = c; gOut = g; found = true;
                    }
                }
                return found;
            }

            /// <summary>F3: a segment of another tier is skipped when that tier's
            /// floor lies above the sightline at the segment; with no floor known,
            /// segments of a higher tier are skipped.</summary>
            private bool Overhead(int i, in CmapCommon.Sight s, Point3d eye, Point3d focal, Vector3d up, Point3d g, int cellTier)
            {
                // Same-tier or untagged segments are never overhead.
                int t = _segTier[i];
                if (cellTier < 0 || t < 0 || t == cellTier) return false;
                double fz = _segFloor[i];
                // Without a floor height, any higher tier counts as overhead.
                if (double.IsNaN(fz)) return t > cellTier;                   // no floor map: fan rule
                double a = (g - eye) * s.dir;                                // along-distance to the segment
                double frac = 1.0 - a / s.D;
                // For example, with D 10000 and along distance 4000, frac is 0.6. With a focal Z
                // of 0 and s.R 5000, the sightline stands at 3000, so a floor at 3500 is overhead.
                double fTop = new Vector3d(focal) * up + s.R * frac;         // sightline height at the segment
                // The segment is skipped only when its tier's lowest tread is more than
                // OverheadTol above the sightline there. Such a rail belongs to a deck the view
                // passes under.
                return fz > fTop + OverheadTol;
            }

            /// <summary>Any segment of the curve inside the sight window.</summary>
            private bool CurveInWindow(int cid, in CmapCommon.Sight sp, Point3d eye, double latTol)
            {
                // True when any segment of the curve falls in the window.
                int st = _curveStart[cid], ed = st + _curveLen[cid];
                for (int i = st; i < ed; ++i)
                    if (Window(i, sp, eye, latTol, out _)) return true;
                return false;
            }

            /// <summary>Same curve, pitch sight: any segment in the window that
            /// blocks means the rail stands between pitch point and seat.</summary>
            private bool CurveBlocksPitch(int cid, in CmapCommon.Sight sp, Point3d eye, Point3d pitchPt,
                                          Vector3d up, double latTol, int cellTier)
            {
                int st = _curveStart[cid], ed = st + _curveLen[cid];
                // A segment blocks the pitch sightline when it lies in the window, has a negative
                // clearance, and is not overhead.
                for (int i = st; i < ed; ++i)
                    if (Evaluate(i, sp, eye, pitchPt, up, latTol, out double c, out var g)
                        && !(c >= 0) && !Overhead(i, sp, eye, pitchPt, up, g, cellTier))
                        return true;
                return false;
            }

            private bool Window(int i, in CmapCommon.Sight s, Point3d eye, double latTol, out double tau)
            {
                // The segment is first clipped to the open along range (GeomTol, D - GeomTol).
                tau = 0.0;
                Vector3d ea = _a[i] - eye, eb = _b[i] - eye;
                double dA = ea * s.dir, dB = eb * s.dir, uA = ea * s.lat, uB = eb * s.lat;
                double t0 = 0.0, t1 = 1.0, du = dB - dA;
                double lo = CmapCommon.GeomTol, hi = s.D - CmapCommon.GeomTol;
                // A segment at constant along distance is kept whole if that distance lies inside
                // the range.
                if (Math.Abs(du) < 1e-9) { if (dA <= lo || dA >= hi) return false; }
                else
                {
                    // Parameters where the segment enters and leaves the range are ordered and
                    // intersected with [0,1]; an empty result means out of window.
                    double ta = (lo - dA) / du, tb = (hi - dA) / du;
                    if (ta > tb) (ta, tb) = (tb, ta);
                    t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                    if (t0 > t1) return false;
                }
                double du2 = uB - uA;
                // Picks the parameter where the lateral offset crosses zero, clamped to the
                // clipped part. For example, lateral offsets of -300 and 300 give tau 0.5 and
                // offset 0, which is inside the window.
                tau = Math.Abs(du2) < 1e-9 ? t0 : Math.Min(t1, Math.Max(t0, -uA / du2));
                return Math.Abs(uA + du2 * tau) <= latTol;
            }

            private bool Evaluate(int i, in CmapCommon.Sight s, Point3d eye, Point3d focal, Vector3d up, double latTol,
                                  out double c, out Point3d g)
            {
                c = double.NaN; g = default;
                // Only segments in the window get a clearance.
                if (!Window(i, s, eye, latTol, out double tau)) return false;
                // The tested point is the segment point nearest the sightline laterally.
                var P = _a[i] + (_b[i] - _a[i]) * tau;
                if (_thick[i] > 0) P += s.dir * _thick[i];              // far face = crowd edge -> blocks earlier
                // Only an Ok verdict gives a candidate; other verdicts are ignored.
                if (CmapCommon.Clearance(s, eye, focal, P, up, out c, out _) != CmapCommon.Verdict.Ok) return false;
                g = P;
                return true;
            }
        }

        // ------------------------------------------------------------------
        // row_search_grid_v1: per-row 2D grid that visits only the cells the
        // sightline cone can touch. The accepted (dAlong, lat) are computed
        // by the same expressions as a full scan of the row - result identical
        // to the scan.
        // ------------------------------------------------------------------
        private sealed class FrontGrid
        {
            /// <summary>
            /// Cell size, set from frontH0, for bucketing eye positions.
            /// </summary>
            private readonly double _cell;
            /// <summary>
            /// All row members, scanned directly when the cell walk would cost more.
            /// </summary>
            private readonly List<int> _all;
            /// <summary>
            /// Plan diagonal of the row's eye bounds; the cone stops widening once it covers this
            /// plus the along distance.
            /// </summary>
            private readonly double _extent;
            private readonly Dictionary<long, List<int>> _cells = new();

            public FrontGrid(List<int> idx, Point3d[] eye, double cell)
            {
                // The index list is kept by reference, not copied.
                _cell = cell; _all = idx;
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (int q in idx)
                {
                    var e = eye[q];
                    // Each member is bucketed by the floored cell of its eye X and Y.
                    long k = KeyOf(Ix(e.X), Ix(e.Y));
                    if (!_cells.TryGetValue(k, out var l)) _cells[k] = l = new List<int>();
                    l.Add(q);
                    if (e.X < minX) minX = e.X; if (e.X > maxX) maxX = e.X;
                    if (e.Y < minY) minY = e.Y; if (e.Y > maxY) maxY = e.Y;
                }
                // An empty row has extent 0, so the cone search ends after one pass.
                _extent = idx.Count > 0 ? Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)) : 0;
            }

            private int Ix(double v) => (int)Math.Floor(v / _cell);
            /// <summary>
            /// ix fills the high 32 bits and iy the low 32 bits, cast to uint so a negative iy
            /// cannot overwrite ix. For example, (1,-1) becomes 0x1FFFFFFFF.
            /// </summary>
            private static long KeyOf(int ix, int iy) => ((long)ix << 32) ^ (uint)iy;

            /// Nearest member within the cone |u| <= h of the sightline
            /// (dAlong in (0, dRow+h], u = lateral offset of member eye - E).
            /// Returns -1 if none; bestLat/hUsed are for the caller's chooser
            /// and the cross-check. The cone doubles until something is found.
            public int Nearest(Point3d E, in CmapCommon.Sight s, double dRow, double h0, Point3d[] eye, out double bestLat, out double hUsed)
            {
                var dir = s.dir; var lat = s.lat;
                double bl = double.MaxValue; int best = -1;
                // The cone starts at h0 and doubles, so the accepted lateral offset can exceed h0
                // when nothing was close.
                double h = h0;

                void Take(int q)
                {
                    var dv = eye[q] - E;
                    double along = dv * dir;
                    if (along <= CmapCommon.GeomTol || along > dRow + h) return;
                    double u = Math.Abs(dv * lat);
                    // The strict < keeps the first member visited among equal lateral offsets.
                    if (u > h || u >= bl) return;
                    bl = u; best = q;
                }

                while (true)
                {
                    // AABB of (slab along [0, dRow+h] x band |u| <= h)
                    double hl = (dRow + h) / 2; double cx = E.X + dir.X * hl; double cy = E.Y + dir.Y * hl;
                    // The extents ex and ey bound the cone slab, which is rotated to the
                    // sightline, by an axis-aligned box.
                    double ex = Math.Abs(dir.X) * hl + Math.Abs(lat.X) * h;
                    double ey = Math.Abs(dir.Y) * hl + Math.Abs(lat.Y) * h;
                    // Cell range of that box.
                    int ix0 = Ix(cx - ex), ix1 = Ix(cx + ex), iy0 = Ix(cy - ey), iy1 = Ix(cy + ey);
                    // Cost guard: the cell scan only wins over the flat list scan
                    // while it touches fewer cells than the row has members.
                    if ((long)(ix1 - ix0 + 1) * (iy1 - iy0 + 1) > _all.Count)
                    {
                        // Falls back to scanning every member when the box covers more cells than
                        // the row has members.
                        foreach (int q in _all) Take(q);
                        // Stops when a member is found or the cone already spans the whole row.
                        if (best >= 0 || h >= _extent + dRow) break;
                        h *= 2;
                        continue;
                    }
                    for (int gx = ix0; gx <= ix1; gx++)
                        for (int gy = iy0; gy <= iy1; gy++)
                            if (_cells.TryGetValue(KeyOf(gx, gy), out var lst))
                                foreach (int q in lst) Take(q);

                    // widen until something is found or the cone spans the row
                    if (best >= 0 || h >= _extent + dRow) break;
                    // Doubling means a start of 2000 tries 4000, then 8000. Members already tested
                    // are retested harmlessly, because bl keeps the best.
                    h *= 2;
                }
                // hUsed is the cone width at the last pass, which the cross-check reuses.
                bestLat = bl; hUsed = h;
                return best;
            }

            /// <summary>Plan (x,y) nearest member of the row, by an expanding
            /// ring walk over the grid cells.</summary>
            public int NearestXY(double px, double py, Point3d[] eye)
            {
                // Returns -1 only when the row has no members.
                int best = -1; double bestD = double.MaxValue;

                void Take(int k)
                {
                    double ex = eye[k].X - px, ey = eye[k].Y - py;
                    double d = Math.Sqrt(ex * ex + ey * ey);
                    if (d < bestD) { bestD = d; best = k; }
                }

                // The walk starts in the cell of the query point.
                int ix0 = Ix(px), iy0 = Ix(py), rng = 0;
                while (true)
                {
                    // Once the square of (2rng+1) cells exceeds the member count, all members are
                    // scanned instead. For example, with 5 members this happens at rng=1, where 9
                    // cells exceed 5.
                    if ((long)(2L * rng + 1) * (2 * rng + 1) > _all.Count)   // small-row guard
                    {
                        foreach (int q in _all) Take(q);
                        return best;
                    }
                    for (int gx = ix0 - rng; gx <= ix0 + rng; gx++)
                        for (int gy = iy0 - rng; gy <= iy0 + rng; gy++)
                        {
                            // For rng above 0, only the border cells of the square are visited.
                            if (rng > 0 && Math.Abs(gx - ix0) < rng && Math.Abs(gy - iy0) < rng) continue; // ring
                            if (_cells.TryGetValue(KeyOf(gx, gy), out var lst))
                                foreach (int t in lst) Take(t);
                        }
                    // A point in an unvisited cell is at least rng*_cell away.
                    if (best >= 0 && bestD <= rng * _cell) return best;
                    // The ring grows until a found member is provably nearest.
                    rng++;
                }
            }
        }

        // ==================================================================
        // Private helpers
        // ==================================================================

        // Failure path: a blocking warning plus empty outputs.
        private static (List<Hatch>, List<Curve>, CmapPlanData, List<double>, List<string>, List<Point3d>, List<Point3d>, (List<Curve>, List<int>, List<Curve>, List<string>, List<Warning>, string, List<string>, string)) Empty(List<Warning> w, string code, string message, string summary)
        {
            // The failure always carries error severity, with the caller's code and message.
            w.Add(CmapCommon.Warn("ERROR", code, message));
            // Every output is empty but non-null; only the warnings and summary carry content, and
            // perf reads "n/a".
            return (new List<Hatch>(), new List<Curve>(), new CmapPlanData(), new List<double>(), new List<string>(), new List<Point3d>(), new List<Point3d>(), (new List<Curve>(), new List<int>(), new List<Curve>(), new List<string>(), w, "ANALYSIS-004: " + summary, new List<string>(), "perf_ms: n/a"));
        }

    }
}
