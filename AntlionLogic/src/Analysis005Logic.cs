/*
 * Computes a C-value (sightline clearance) for each tread of a seating bowl. It paints the values
 * as coloured plan cells and draws elevation check sections. RunAnalysis005 builds one TreadRun,
 * whose Execute runs MeasureBands, SplitTopFaces, FindMissBands, EmitCells and BuildCsdAndReport
 * in that order; each step reads the cells, tiers, pieces and painted state that earlier steps
 * filled. MeasureBands cuts each tier's seat rings into bands and measures one sightline per row
 * on each band's section line. SplitTopFaces cuts the bodies' upward faces into per-band pieces
 * with curve booleans, reusing a per-BuildResult cache and a process-wide per-face cache.
 * EmitCells turns the pieces into hatches, and BuildSectionData draws the sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Antlion.Logic
{
    // STD-ANALYSIS-005: C-value per tread on the plan.
    //
    // The bowl is cut into bands between neighbouring ring axes. Each band is
    // measured on one section line, and the upward tread faces of the stand bodies
    // are split into per-band cells that carry the band's value. A plan cell is
    // emitted only where the bowl really has a tread.
    //
    // Status per tread:
    //   SEAT/RAIL = value against the nearest seated row in front, or against a
    //               railing when that is the tighter obstacle
    //   EMPTY     = no seat on that tread
    //   NA        = no usable sightline
    //   FRONT     = the first seated row of a tier, judged by railings alone
    public class Analysis005Logic
    {
        // How steep a measured top face must be to count as a tread: its normal must
        // lean toward +up at least this much (cos 10 deg).
        const double UpDotMin = 0.985;
        /// <summary>
        /// Slack on the segment parameter in SectionHit, so a section line passing exactly through
        /// a ring vertex still counts as hitting one of the two segments that meet there, despite
        /// rounding.
        /// </summary>
        const double SectionHitSlack = 1e-06;

        // Treads are found by the height of their faces, matched against the tread_z table.
        static double FlatTol => Units.L(1.0);
        /// <summary>
        /// Used strictly in ResolveRow, where a face height must differ from a tread_z entry by
        /// less than this. SplitTopFaces also widens the tread height range by it before calling a
        /// face a ledge.
        /// </summary>
        static double ZMatchTol => Units.L(1.0);
        // Smaller eye shifts toward the real seat back are ignored.
        static double EyeShiftTol => Units.L(1.0);
        // Focal points closer than this along the effective focal line are merged.
        static double EffCurveDedup => Units.L(50);

        // Boolean tolerance.
        static double BoolTol => Units.Tol;
        // How far the band cutter is taken past the band's first and last rows.
        static double CutMargin => Units.L(5000);
        // Slivers below this area are dropped before anything downstream sees them.
        static double CellAreaMin => Units.A(100);

        // The split result is cached per BuildResult instance, so a second run on the
        // same chain (e.g. a changed minimum C-value) does not split the faces again.
        sealed class SplitCache
        {
            /// <summary>
            /// Built in SplitTopFaces from the tier-enabled flags, the axis step and the measured
            /// tier indices. A later run on the same BuildResult reuses the pieces only when its
            /// key string is equal.
            /// </summary>
            public string key = "";
            /// <summary>
            /// Plan pieces per cell key from Key(t, row, band). Each entry holds the outer
            /// boundary, its holes and the tread height the piece lies at.
            /// </summary>
            public Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>> pieces =
                new Dictionary<long, List<(Curve, List<Curve>, double)>>();
            /// <summary>
            /// Counters copied back into the TreadRun on a cache hit, so the info line reports the
            /// same face and boolean figures as the run that did the split.
            /// </summary>
            public int nAllFaces, nFacesSkipped, nHoles, nBoolFail, nBoolRun, topsCount;
            public int nLedgeFaces, nOffTierBodies, nBoolExc, nTopExc;
            public double topArea, paintedArea;
            /// <summary>
            /// Split time of the run that filled this entry. It is reported as time saved when the
            /// entry is reused.
            /// </summary>
            public double prevSplitMs;
        }

        /// <summary>
        /// Entries live only as long as their BuildResult key is reachable. The table holds no
        /// strong reference to the key, so a dropped BuildResult takes its cached split with it.
        /// </summary>
        static readonly ConditionalWeakTable<BuildResult, SplitCache> _splitCache =
            new ConditionalWeakTable<BuildResult, SplitCache>();
        /// <summary>
        /// One face's split results, stored in _faceSplit under the face fingerprint. A later run
        /// with an identical face and identical band cutters reuses it instead of running the
        /// booleans again.
        /// </summary>
        sealed class FaceSplit
        {   // what ONE face's split produced, stored as values
            public Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>> pieces =
                new Dictionary<long, List<(Curve, List<Curve>, double)>>();
            /// <summary>
            /// Per-face counts (holes, failed pieces, booleans run, exceptions) that are summed
            /// into the run totals when the entry is merged, whether it was computed now or taken
            /// from the cache.
            /// </summary>
            public int holes, fails, boolRun, nExc;
            public double faceArea, cellArea;
            /// <summary>
            /// Largest outer-boundary vertex count seen while splitting this face. On a cache hit
            /// it is the only statistic folded into splitStats, because the timing fields are not
            /// stored.
            /// </summary>
            public int outerCount;
            // generation of the last use; entries unused for a while are dropped
            public long lastGen;
        }

        // The face-level cache, keyed by a fingerprint of the face and its band cutters.
        static readonly Dictionary<(ulong a, ulong b), FaceSplit> _faceSplit =
            new Dictionary<(ulong a, ulong b), FaceSplit>();
        /// <summary>
        /// Guards _faceSplit and _faceSplitGen. Lookups, inserts and eviction in SplitTopFaces all
        /// happen under it, outside the parallel loops.
        /// </summary>
        static readonly object _faceSplitLock = new object();
        // use generation, bumped on every split run while the lock is held
        static long _faceSplitGen;
        /// <summary>
        /// Eviction age in generations. At generation 40, entries whose lastGen is below 24 are
        /// removed, so a face unused for more than this many split runs is dropped.
        /// </summary>
        const int FaceSplitKeepGens = 16;
        // Pre-clipping of the boundary before the exact boolean. Default off;
        // "verify" runs both and counts differences.
        static readonly string PreClipMode =
            Environment.GetEnvironmentVariable("ANTLION_CMAP_PRECLIP") ?? "0";
        /// <summary>
        /// Any value other than empty or "0" turns pre-clipping on, for example "1" or "verify".
        /// Only "verify" changes further behaviour in SplitBool.
        /// </summary>
        static bool PreClipOn { get { return PreClipMode.Length > 0 && PreClipMode != "0"; } }
        /// <summary>
        /// Vertex threshold passed to CmapCommon.PreClipTo in normal mode. In verify mode 4 is
        /// passed instead, so pre-clipping is tried on almost every boundary.
        /// </summary>
        const int PreClipMinVerts = 256;
        /// <summary>
        /// Diagnostics switch. Only the exact value "1" enables the extra part counting in
        /// BuildSectionData.
        /// </summary>
        static readonly bool DiagOn = Environment.GetEnvironmentVariable("ANTLION_CMAP_DIAG") == "1";
        // where along a tread the band section line is tested for a hit
        static readonly double[] CutSamples = new double[] { 0.5, 0.25, 0.75 };

        // Two-lane 64-bit fingerprint of the split inputs.
        struct SplitFp
        {
            /// <summary>
            /// First lane. It combines xor with the running state and a multiply after mixing.
            /// </summary>
            public ulong h1;
            /// <summary>
            /// Second lane. It uses addition and a shifted self-xor, so a collision must happen in
            /// both lanes at once for two different inputs to share a fingerprint.
            /// </summary>
            public ulong h2;

            /// <summary>
            /// Seeds both lanes with fixed non-zero starts. A fingerprint must begin from New,
            /// because a default SplitFp starts both lanes at zero.
            /// </summary>
            public static SplitFp New()
            {
                return new SplitFp { h1 = 14695981039346656037ul, h2 = 11400714819323198485ul };
            }

            /// <summary>
            /// Avalanche step: alternating xor-shifts and odd multiplies spread every input bit
            /// over the whole 64-bit word before it is combined into a lane.
            /// </summary>
            static ulong Mix(ulong z)
            {
                z = (z ^ (z >> 30)) * 13787848793156543929ul;
                z = (z ^ (z >> 27)) * 10723151780598845931ul;
                return z ^ (z >> 31);
            }

            /// <summary>
            /// Feeds one 64-bit word into both lanes. Every other feeder (I, D, P, V, Crv) reduces
            /// its value to calls of U, so the order of calls is part of the fingerprint.
            /// </summary>
            public void U(ulong x)
            {
                h1 = Mix(h1 ^ x) * 1099511628211ul;
                h2 = Mix(h2 + x + 11400714819323198485ul) ^ (h2 >> 17);
            }

            public void I(long x) { U((ulong)x); }
            /// <summary>
            /// Doubles are hashed by their exact bit pattern, so the smallest change of a
            /// coordinate or tolerance, and even 0.0 versus -0.0, gives a different fingerprint.
            /// </summary>
            public void D(double x) { U((ulong)BitConverter.DoubleToInt64Bits(x)); }
            public void P(Point3d p) { D(p.X); D(p.Y); D(p.Z); }
            public void V(Vector3d v) { D(v.X); D(v.Y); D(v.Z); }

            /// <summary>
            /// Hashes the domain first, then a type tag, then the type's own data. Two curves of
            /// different types with equal numbers therefore still differ.
            /// </summary>
            public void Crv(Curve c)
            {
                // A null curve feeds -1, so a null outer loop differs from any real curve.
                if (c == null) { I(-1); return; }
                D(c.Domain.T0);
                D(c.Domain.T1);
                if (c is PolyCurve pc)
                {
                    I(1);
                    I(pc.SegmentCount);
                    // Segments are hashed recursively with their own tags, so nested polycurves
                    // are covered to any depth.
                    for (int i = 0; i < pc.SegmentCount; i++) Crv(pc.SegmentCurve(i));
                }
                else if (c is PolylineCurve pl)
                {
                    I(2);
                    I(pl.PointCount);
                    for (int i = 0; i < pl.PointCount; i++) P(pl.Point(i));
                }
                else if (c is LineCurve lc)
                {
                    I(3);
                    P(lc.Line.From);
                    P(lc.Line.To);
                }
                else if (c is ArcCurve ac)
                {
                    I(5);
                    P(ac.Arc.Plane.Origin);
                    V(ac.Arc.Plane.XAxis);
                    V(ac.Arc.Plane.YAxis);
                    D(ac.Arc.Radius);
                    D(ac.Arc.AngleDomain.T0);
                    D(ac.Arc.AngleDomain.T1);
                    // The complete-circle flag separates a full circle from an arc whose angle
                    // domain happens to span the same values.
                    I(ac.IsCompleteCircle ? 1 : 0);
                }
                else if (c is NurbsCurve nc)
                {
                    I(4);
                    Nurbs(nc);
                }
                else
                {
                    // Any other curve type is converted to NURBS and hashed under its own tag, so
                    // it cannot match a native NurbsCurve with the same data.
                    I(9);
                    Nurbs(c.ToNurbsCurve());
                }
            }

            void Nurbs(NurbsCurve nc)
            {
                // -2 marks a NURBS conversion that returned null. Otherwise the degree,
                // rationality, every control point with its weight and every knot are hashed.
                if (nc == null) { I(-2); return; }
                I(nc.Degree);
                I(nc.IsRational ? 1 : 0);
                I(nc.Points.Count);
                for (int i = 0; i < nc.Points.Count; i++)
                {
                    var cp = nc.Points[i];
                    P(cp.Location);
                    D(cp.Weight);
                }
                I(nc.Knots.Count);
                for (int i = 0; i < nc.Knots.Count; i++) D(nc.Knots[i]);
            }
        }

        /// <summary>
        /// Collects timings and pre-clip counts for the boolean calls of one face. Inside SplitBool
        /// its fields are changed through Interlocked, and the per-face objects are combined
        /// afterwards with Absorb.
        /// </summary>
        sealed class SplitStats
        {   // per-face accumulator; the shared fields are only touched through Interlocked
            public long tkMax, tkSum;
            public int n, outerMax;
            public int preUsed, preFb, preBad;
            public long vBefore, vAfter;
            public long tkClip, tkFull;
            public int nExc, nEmpty;   // booleans that threw / came back empty
            /// <summary>
            /// Adds counts and keeps maxima with plain arithmetic. It is called only from the
            /// sequential merge loop in SplitTopFaces, after the parallel split has finished.
            /// </summary>
            public void Absorb(SplitStats o)
            {
                if (o.tkMax > tkMax) tkMax = o.tkMax;
                tkSum += o.tkSum; n += o.n;
                if (o.outerMax > outerMax) outerMax = o.outerMax;
                preUsed += o.preUsed; preFb += o.preFb; preBad += o.preBad;
                vBefore += o.vBefore; vAfter += o.vAfter;
                tkClip += o.tkClip; tkFull += o.tkFull;
                nExc += o.nExc; nEmpty += o.nEmpty;
            }
            /// <summary>
            /// Turns Stopwatch ticks into milliseconds by dividing by Stopwatch.Frequency. The
            /// average is reported as 0 when no boolean ran.
            /// </summary>
            public string Line()
            {
                return $"bool_ms: max={tkMax * 1000.0 / Stopwatch.Frequency:F0}"
                    + $" avg={(n > 0 ? tkSum * 1000.0 / Stopwatch.Frequency / n : 0.0):F1}"
                    + $" n={n} empty={nEmpty} outer_max={outerMax}"
                    + $" | preclip={(PreClipOn ? PreClipMode : "off")}"
                    + $" used={preUsed} fb={preFb} bad={preBad}"
                    + $" verts={vBefore}->{vAfter}"
                    + $" clip_ms={tkClip * 1000.0 / Stopwatch.Frequency:F0}"
                    + $" full_ms={tkFull * 1000.0 / Stopwatch.Frequency:F0}";
            }
        }

        /// <summary>
        /// Geometry of one band as measured in MeasureBands. It is read by BuildSectionData to
        /// frame sections and by PartSpan to place parts along the section line.
        /// </summary>
        class BandGeom
        {
            /// <summary>
            /// Unit plan direction of the band's section line, oriented away from the field when
            /// the focal curve allows it.
            /// </summary>
            public Vector3d xa;
            /// <summary>
            /// Ring vertex indices i and j that bound the band. They appear in section labels such
            /// as "A3-6".
            /// </summary>
            public int axisFrom;
            public int axisTo;
            /// <summary>
            /// First and last ring points on the band's two axes, flattened to z 0. SameAxis
            /// compares them to decide whether bands of different tiers lie on the same axis pair.
            /// </summary>
            public Point3d axFrom0;
            public Point3d axFrom1;
            public Point3d axTo0;
            public Point3d axTo1;
            /// <summary>
            /// One plan point per ring where the section line crosses that ring. Tread r runs from
            /// sec[r] to sec[r+1], so there is one more point than rows.
            /// </summary>
            public Point3d[] sec = Array.Empty<Point3d>();
            /// <summary>
            /// Eye point per row. fpt and fok beside it hold the focal point per row and whether
            /// one was found.
            /// </summary>
            public Point3d[] eye = Array.Empty<Point3d>();
            public Point3d[] fpt = Array.Empty<Point3d>();
            public bool[] fok = Array.Empty<bool>();
            /// <summary>
            /// Closed plan cutter from CellCutter, with its first point repeated at the end. It is
            /// empty when no cutter could be built, and users check for at least four points.
            /// </summary>
            public Point3d[] cutPoly = Array.Empty<Point3d>();
            /// <summary>
            /// Where the front row's sightline meets the field edge, or Unset when neither PlaneHit
            /// nor the ray test found it.
            /// </summary>
            public Point3d fieldPt = Point3d.Unset;
        }

        /// <summary>
        /// Measured result for one tread in one band. c is NaN whenever no value was measured, and
        /// status starts as "NA" until MeasureBands sets it.
        /// </summary>
        class Cell
        {
            public double c;
            public string obstacle = "";
            public string status = "NA";
            public string id = "";
            public Point3d eye = Point3d.Unset;
            public Point3d focal = Point3d.Unset;
            public Point3d railPt = Point3d.Unset;
        }

        /// <summary>
        /// Per-tier band data built in MeasureBands. It is only added to the tiers dictionary when
        /// at least one band was measured.
        /// </summary>
        class TierBands
        {
            /// <summary>
            /// Plan centroid of the tier's front ring, at z 0. It is used as the cutter pull-back
            /// target and as the origin of band start angles.
            /// </summary>
            public Point3d centre;
            public int rowCount;
            public double focalZ;
            /// <summary>
            /// Largest lateral offset of any ring midpoint from its band's section line, in model
            /// length units. It feeds warning M222 and the report.
            /// </summary>
            public double residLat;
            public double widthGrow;
            /// <summary>
            /// Largest lateral offset of an eye or focal point from the section line. It is
            /// reported as sight_planar.
            /// </summary>
            public double sightDev;
            public double axisSkew;
            /// <summary>
            /// Start angle of each band's first vertex around the centroid. bandOf is a parallel
            /// list giving the band index for each angle.
            /// </summary>
            public readonly List<double> zs = new List<double>();
            public readonly Dictionary<int, BandGeom> bandGeom = new Dictionary<int, BandGeom>();
            public readonly List<double> startAngle = new List<double>();
            public readonly List<int> bandOf = new List<int>();
            public readonly Dictionary<int, Curve> sections = new Dictionary<int, Curve>();
            public readonly Dictionary<int, Point3d> bandFocal = new Dictionary<int, Point3d>();
            public bool focalClosed = true;
            /// <summary>
            /// Band indices ordered by start angle. EmitCells walks them in this order to build the
            /// effective focal line.
            /// </summary>
            public int[] sortedBand = Array.Empty<int>();
            /// <summary>
            /// Each band's cutter polygon and its plan bounding box. TierFp hashes both, so any
            /// change in them changes every face fingerprint of the tier.
            /// </summary>
            public readonly Dictionary<int, Point3d[]> bandCut = new Dictionary<int, Point3d[]>();
            public readonly Dictionary<int, BoundingBox> bandBox = new Dictionary<int, BoundingBox>();
        }

        /// <summary>
        /// Holds no state. All run state lives in TreadRun, apart from the two static split caches.
        /// </summary>
        public Analysis005Logic() { }

        /// <summary>
        /// Creates a fresh TreadRun for each call and returns its 17-part result. Input checks and
        /// every processing step happen inside Execute.
        /// </summary>
        public static (List<Hatch>, List<Color>, List<Curve>, CmapSectionData, CmapPlanData, List<double>, List<string>,
            List<Curve>, List<int>, List<Point3d>, List<Point3d>, List<Curve>, List<int>, List<Curve>,
            List<string>, List<Warning>, string)
            RunAnalysis005(BuildResult brd, RailResult rld, bool railCheck, double? minC, double optC,
                List<bool> tierEnabled, int axisStep, Curve focalOverride, int hatchPatternIndex,
                LegendScheme scheme = null, string focalMode = null)
        {
            return new TreadRun(brd, rld, railCheck, minC, optC, tierEnabled, axisStep, focalOverride,
                hatchPatternIndex, scheme, focalMode).Execute();
        }

        /// <summary>
        /// Failure result: every list empty, with one ERROR warning appended to w and the summary
        /// prefixed with "ANALYSIS-005: ".
        /// </summary>
        static (List<Hatch>, List<Color>, List<Curve>, CmapSectionData, CmapPlanData, List<double>, List<string>,
            List<Curve>, List<int>, List<Point3d>, List<Point3d>, List<Curve>, List<int>, List<Curve>,
            List<string>, List<Warning>, string)
            Empty(List<Warning> w, string code, string message, string summary)
        {
            w.Add(CmapCommon.Warn("ERROR", code, message));
            return (new List<Hatch>(), new List<Color>(), new List<Curve>(), new CmapSectionData(), new CmapPlanData(),
                new List<double>(), new List<string>(),
                new List<Curve>(), new List<int>(), new List<Point3d>(), new List<Point3d>(), new List<Curve>(),
                new List<int>(), new List<Curve>(),
                new List<string>(), w, "ANALYSIS-005: " + summary);
        }

        // The same tread finishes at less height on a shallower tier, so tier
        // index is part of the key.
        static long Key(int t, int row, int band) { return (t * 100000L + row) * 100000L + band; }
        /// <summary>
        /// Key packs tier, row and band in base 100000, so each part must stay below 100000. For
        /// t=2, row=3, band=7 the key is 20000300007; dividing by 100000 twice gives tier 2.
        /// </summary>
        static int TierOf(long key) { return (int)(key / 100000L / 100000L); }
        /// <summary>
        /// The remainder by 100000 is the band, 7 in the example above. The row is recovered
        /// elsewhere as key / 100000 % 100000, which is 3.
        /// </summary>
        static int BandOf(long key) { return (int)(key % 100000L); }

        /// <summary>
        /// Fingerprints the whole tier's band set: the centre, then each band's cutter points and
        /// box. A missing box feeds -3 and a null cutter -4, so those states also change the
        /// result.
        /// </summary>
        static (ulong, ulong) TierFp(TierBands tb)
        {
            var fp = SplitFp.New();
            fp.P(tb.centre);
            foreach (var kv in tb.bandCut)
            {
                fp.I(kv.Key);
                if (kv.Value == null) fp.I(-4);
                else
                {
                    fp.I(kv.Value.Length);
                    foreach (var p in kv.Value) fp.P(p);
                }
                if (tb.bandBox.TryGetValue(kv.Key, out var box))
                {
                    fp.P(box.Min);
                    fp.P(box.Max);
                }
                else fp.I(-3);
            }
            return (fp.h1, fp.h2);
        }

        /// <summary>
        /// Face fingerprint for _faceSplit. It starts with a fixed tag, includes the tier
        /// fingerprint, tier, row, height, up vector and both tolerances, so changing BoolTol or
        /// CellAreaMin invalidates cached splits.
        /// </summary>
        static (ulong, ulong) FaceFp((ulong, ulong) tierFp, TierBands tb, int t, int row, double z, Vector3d up,
            Dictionary<long, Cell> cells, Curve outer, List<Curve> inners)
        {
            var fp = SplitFp.New();
            fp.I(151);
            fp.U(tierFp.Item1);
            fp.U(tierFp.Item2);
            fp.I(t);
            fp.I(row);
            fp.D(z);
            fp.V(up);
            fp.D(BoolTol);
            fp.D(CellAreaMin);
            // One flag per band showing whether a cell exists for this tread there.
            // SplitFaceIntoCells skips bands without a cell, so that presence decides which pieces
            // a split produces.
            foreach (int band in tb.bandCut.Keys) fp.I(cells.ContainsKey(Key(t, row, band)) ? 1 : 0);
            fp.Crv(outer);
            fp.I(inners.Count);
            foreach (var c in inners) fp.Crv(c);
            return (fp.h1, fp.h2);
        }

        /// <summary>
        /// Collects the face's closed trim loops as 3D curves. Open or failed loops are skipped; if
        /// several outer loops occur the last one wins, and a face without one returns a null
        /// outer.
        /// </summary>
        static (Curve Outer, List<Curve> Inners) FaceLoops(BrepFace face)
        {
            Curve outer = null;
            var inners = new List<Curve>();
            foreach (BrepLoop loop in face.Loops)
            {
                var c = loop?.To3dCurve();
                if (c == null || !c.IsClosed) continue;
                if (loop.LoopType == BrepLoopType.Outer) outer = c;
                else if (loop.LoopType == BrepLoopType.Inner) inners.Add(c);
            }
            return (outer, inners);
        }

        // The cut is a real boolean between the tread boundary and the cutter.
        static Curve[] SplitBool(Curve big, Curve small, IEnumerable<Curve> subtractors, double tol, bool intersect,
                                 SplitStats st)
        {
            // Exact boolean. With intersect it returns big ∩ small; otherwise big minus
            // subtractors, and small is not used. An exception is counted in st.nExc and gives
            // null.
            Curve[] Full()
            {
                try { return intersect ? Curve.CreateBooleanIntersection(big, small, tol) : Curve.CreateBooleanDifference(big, subtractors, tol); }
                catch { Interlocked.Increment(ref st.nExc); return null; }
            }

            // The timing covers pre-clip, fallback and verify together, so tkSum and tkMax
            // describe the whole cost of one call.
            var t0 = Stopwatch.GetTimestamp();
            Curve[] res;
            int vb = 0, va = 0;
            // Pre-clipping is attempted only for intersections. A null from PreClipTo means no
            // clipped boundary was produced, and the full boolean runs directly.
            Curve pc = (PreClipOn && intersect) ? CmapCommon.PreClipTo(big, small, tol, (PreClipMode == "verify" ? 4 : PreClipMinVerts), out vb, out va) : null;
            if (pc == null)
                res = Full();
            else
            {
                // Vertex counts before and after clipping are summed across all faces for the
                // split report line.
                Interlocked.Add(ref st.vBefore, vb);
                Interlocked.Add(ref st.vAfter, va);
                long ta = Stopwatch.GetTimestamp();
                try { res = intersect
                      ? Curve.CreateBooleanIntersection(pc, small, tol)
                      : Curve.CreateBooleanDifference(pc, subtractors, tol); }
                catch { Interlocked.Increment(ref st.nExc); res = null; }
                Interlocked.Add(ref st.tkClip, Stopwatch.GetTimestamp() - ta);
                // An empty or failed boolean on the clipped boundary falls back to the full
                // boolean on the original, so pre-clipping never removes a piece the full boolean
                // would give.
                if (res == null || res.Length == 0) { Interlocked.Increment(ref st.preFb); res = Full(); }
                else Interlocked.Increment(ref st.preUsed);
                // Verify mode always runs the full boolean as well and keeps its result. It only
                // counts in preBad the calls where the two piece signatures differ.
                if (PreClipMode == "verify")
                {
                    long tf = Stopwatch.GetTimestamp();
                    var full = Full();
                    Interlocked.Add(ref st.tkFull, Stopwatch.GetTimestamp() - tf);
                    if (CmapCommon.PiecesSig(full) != CmapCommon.PiecesSig(res)) Interlocked.Increment(ref st.preBad);
                    res = full;
                }
            }
            long tk = Stopwatch.GetTimestamp() - t0;
            Interlocked.Add(ref st.tkSum, tk);
            Interlocked.Increment(ref st.n);
            // Lock-free maximum: it re-reads tkMax and retries the compare-exchange until either
            // this call's time is stored or the stored value is already at least as large.
            long m; do { m = Volatile.Read(ref st.tkMax); } while (m < tk && Interlocked.CompareExchange(ref st.tkMax, tk, m) != m);
            return res;
        }

        /// <summary>
        /// A face counts as a tread top only when it is planar within FlatTol and its outward
        /// normal, flipped for reversed faces, passes UpDotMin. z is the height of the fitted
        /// plane's origin. An exception counts in nExc and rejects the face.
        /// </summary>
        static bool IsTopFace(BrepFace face, Vector3d up, out double z, ref int nExc)
        {
            // z stays 0 for every rejected face. Callers use it only when true is returned.
            z = 0;
            try
            {
                // Only faces planar within FlatTol pass, so curved or warped top surfaces are
                // never treated as treads.
                if (!face.TryGetPlane(out Plane pl, FlatTol)) return false;
                var n = pl.Normal;
                // Brep faces may run against their surface normal. Flipping here makes the test
                // use the outward side, so the underside of a slab is not taken as a top.
                if (face.OrientationIsReversed) n.Reverse();
                // A zero normal fails Unitize and is rejected. A face tilted 9 degrees gives a dot
                // of about 0.988 and passes; one tilted 10 degrees gives about 0.9848, just below
                // UpDotMin, and is rejected.
                if (!n.Unitize() || n * up < UpDotMin) return false;
                // The fitted plane's origin height is used as the face height. ResolveRow then
                // matches it against tread_z.
                z = pl.Origin.Z;
                return true;
            }
            catch
            {
                nExc++;
                return false;
            }
        }

        /// <summary>
        /// Picks the tread row whose tread_z height is nearest to z, over all tiers or only
        /// onlyTier. best starts at ZMatchTol and the test is strict, so a gap of exactly the
        /// tolerance does not match. On equal gaps, the first tier and row seen win. Rows past
        /// rowCount or past the tread_z list are not tried.
        /// </summary>
        static bool ResolveRow(List<List<double>> treadZ, Dictionary<int, TierBands> tiers, double z,
            out int tier, out int row, int onlyTier = -1)
        {
            tier = -1;
            row = -1;
            // Without tread_z there is nothing to match, so tier and row stay -1.
            if (treadZ == null) return false;
            double best = ZMatchTol;
            foreach (var kv in tiers)
            {
                int t = kv.Key;
                if (onlyTier >= 0 && t != onlyTier) continue;
                // Tiers with no tread_z list, or an index past it, are skipped rather than
                // failing.
                if (t >= treadZ.Count || treadZ[t] == null) continue;
                // Only rows that have both bands and a height can match. For example, 12 measured
                // rows and 10 heights allow rows 0 to 9.
                int n = Math.Min(kv.Value.rowCount, treadZ[t].Count);
                for (int r = 0; r < n; r++)
                {
                    double d = Math.Abs(treadZ[t][r] - z);
                    // Strict less-than, so later tiers replace an earlier match only when strictly
                    // nearer. A face exactly ZMatchTol away from every height stays unmatched.
                    if (d < best)
                    {
                        best = d;
                        tier = t;
                        row = r;
                    }
                }
            }
            return tier >= 0;
        }

        // Band cutter: front ring pulled toward the centre (at most margin), back ring
        // pushed out by margin, closed.
        static Point3d[] CellCutter(List<List<Point3d>> rings, int nv, bool ringClosed, int i, int span,
            Point3d centre, double margin, out bool innerFlush)
        {
            // innerFlush reports that at least one front point could not be pulled toward the
            // centre, meaning the centre did not lie behind that ring point.
            innerFlush = false;
            int last = rings.Count - 1;
            // A cutter needs a front and a back ring and at least one gap. Otherwise null means no
            // cutter for this band.
            if (last < 1 || span < 1) return null;
            var front = new List<Point3d>(span + 1);
            var back = new List<Point3d>(span + 1);
            for (int k = 0; k <= span; k++)
            {
                // Closed rings wrap past the last vertex. Open rings clamp to it, so a span that
                // runs off the end repeats the last vertex.
                int idx = ringClosed ? (i + k) % nv : Math.Min(i + k, nv - 1);
                var p0 = rings[0][idx];
                var p1 = rings[last][idx];
                var dir = new Vector3d(p1.X - p0.X, p1.Y - p0.Y, 0);
                // When the front and back ring points coincide in plan, the radial direction from
                // the centre is used instead. If that is also zero, no cutter is built.
                if (!dir.Unitize())
                {
                    dir = new Vector3d(p0.X - centre.X, p0.Y - centre.Y, 0);
                    if (!dir.Unitize()) return null;
                }
                // Signed distance from p0 to the centre's foot along dir. It is negative when the
                // centre lies on the field side of the front ring.
                double toCentre = (centre.X - p0.X) * dir.X + (centre.Y - p0.Y) * dir.Y;
                // With margin 5000 and the centre 3000 behind p0, inner is 3000, so the front edge
                // stops at the centre's foot instead of passing it; a centre farther than 5000
                // gives 5000.
                double inner = Math.Min(margin, Math.Max(0, -toCentre));
                if (inner <= CmapCommon.GeomTol) innerFlush = true;
                front.Add(new Point3d(p0.X - dir.X * inner, p0.Y - dir.Y * inner, 0));
                // The back ring is always pushed outward by the full margin, so tread faces
                // reaching past the last ring are still inside the cutter.
                back.Add(new Point3d(p1.X + dir.X * margin, p1.Y + dir.Y * margin, 0));
            }
            var poly = new List<Point3d>(front.Count + back.Count + 1);
            poly.AddRange(front);
            // The back points are appended in reverse so the outline runs along the front and
            // returns along the back, giving a simple closed loop rather than a crossing one.
            for (int k = back.Count - 1; k >= 0; k--) poly.Add(back[k]);
            poly.Add(poly[0]);
            return poly.ToArray();
        }

        /// <summary>
        /// Lifts the plan cutter to the face height, so the boolean with the face boundary works on
        /// two curves in the same horizontal plane.
        /// </summary>
        static Curve CutterAt(Point3d[] xy, double z)
        {
            var pts = new Point3d[xy.Length];
            for (int i = 0; i < xy.Length; i++) pts[i] = new Point3d(xy[i].X, xy[i].Y, z);
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// Inclusive plan-only overlap test. Z is ignored, so boxes at different heights still
        /// overlap when their footprints touch.
        /// </summary>
        static bool OverlapXY(BoundingBox a, BoundingBox b)
        {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
        }

        /// <summary>
        /// True when the box corners lie on both sides of the plane or within BoolTol of it.
        /// </summary>
        static bool PlaneCrossesBox(Plane pln, BoundingBox bb)
        {
            // Signed distances of the eight box corners to the plane. The plane crosses the box
            // when the smallest and largest straddle zero, within BoolTol.
            double lo = double.MaxValue;
            double hi = double.MinValue;
            foreach (var p in bb.GetCorners())
            {
                double d = pln.DistanceTo(p);
                lo = Math.Min(lo, d);
                hi = Math.Max(hi, d);
            }
            return lo <= BoolTol && hi >= -BoolTol;
        }

        /// <summary>
        /// Perpendicular plan distance of the last ring's vertex k from the radial line through the
        /// centre and the first ring's vertex k. A radial (1,0) and an outer offset (100,20) give
        /// 20.
        /// </summary>
        static double RadialSkew(List<List<Point3d>> rings, int k, Point3d centre)
        {
            int last = rings.Count - 1;
            if (last < 1) return 0;
            var p0 = rings[0][k];
            var p1 = rings[last][k];
            var radial = new Vector3d(p0.X - centre.X, p0.Y - centre.Y, 0);
            if (!radial.Unitize()) return 0;
            var outer = new Vector3d(p1.X - centre.X, p1.Y - centre.Y, 0);
            return Math.Abs(outer.X * radial.Y - outer.Y * radial.X);
        }

        // ---- cmap section data (tread boundary x band section line) ----

        static CmapSectionData BuildSectionData(Dictionary<int, TierBands> tiers, Dictionary<long, Cell> cells,
            HashSet<long> painted, SeatResult sr, Vom3DResult vmd, RailResult rld, Vector3d up, List<Warning> w,
            Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>> pieces, Dictionary<long, bool> cutHit,
            out int nHiddenRows, out int nParts, out double frameDev,
            out int nTierAbsent, out int nTierAllHidden, out int nPartsSuppressed,
            out int nWcFlattened, out int nProfileGap, out int nProfileDrop, out int nFieldMiss,
            out int nRailCut, out int nVomCut, out int nPartNoTier, out string perf)
        {
            // Builds the elevation check sections: one section per axis group, framed on its
            // lowest tier, with per-row values, tread profiles split by whether the band line hits
            // the painted tread, sightlines, and cut railings and vomitories. It returns counts
            // for the info line.
            var csd = new CmapSectionData { tier_count = tiers.Count, srd = sr };
            nHiddenRows = 0;
            nParts = 0;
            frameDev = 0;
            nTierAbsent = 0;
            nTierAllHidden = 0;
            nPartsSuppressed = 0;
            nWcFlattened = 0;
            nProfileGap = 0;
            nProfileDrop = 0;
            nFieldMiss = 0;
            nRailCut = 0;
            nVomCut = 0;
            nPartNoTier = 0;
            int profileDrop = 0;
            var swPartSpan = new Stopwatch();
            int nPartSpanCalls = 0;
            var swCutHit = new Stopwatch();
            var swProfile = new Stopwatch();
            var swPlane = new Stopwatch();
            int nPlaneCalls = 0;
            int nPlaneExc = 0;
            // Slab thickness from the seat sections. BuildClosedProfile uses it to close visible
            // profile runs into a solid outline.
            double slabT = SectionBehavior.SlabOf(sr.sections, 0.0);
            var order = tiers.Keys.OrderBy(x => x).ToList();
            // Lateral tolerance for deciding that two bands of different tiers lie on the same
            // axis line.
            double axisTol = Units.L(10);

            // Perpendicular plan distance of p from the line a0-a1, compared with axisTol. A
            // degenerate axis falls back to the point distance from a0.
            bool OnAxis(Point3d a0, Point3d a1, Point3d p)
            {
                var d = a1 - a0;
                double len = d.Length;
                if (len < CmapCommon.GeomTol) return a0.DistanceTo(p) <= axisTol;
                return Math.Abs(((p.X - a0.X) * d.Y - (p.Y - a0.Y) * d.X) / len) <= axisTol;
            }

            // Two bands share an axis pair when their directions point the same way and both end
            // points of each of c's axes lie on a's matching axis line.
            bool SameAxis(BandGeom a, BandGeom c)
            {
                return a.xa * c.xa > 0
                    && OnAxis(a.axFrom0, a.axFrom1, c.axFrom0) && OnAxis(a.axFrom0, a.axFrom1, c.axFrom1)
                    && OnAxis(a.axTo0, a.axTo1, c.axTo0) && OnAxis(a.axTo0, a.axTo1, c.axTo1);
            }

            // bands of different tiers that share the same axis pair form one section
            var groups = new List<List<(int Tier, int Band)>>();
            // Each band joins the first group that has no member of its tier yet and whose first
            // member shares its axis pair. Otherwise it starts a new group, so a group holds at
            // most one band per tier.
            foreach (int t in order)
            {
                foreach (int band in tiers[t].bandGeom.Keys.OrderBy(x => x))
                {
                    var g = tiers[t].bandGeom[band];
                    var grp = groups.FirstOrDefault(cl => !cl.Any(m => m.Tier == t)
                        && SameAxis(tiers[cl[0].Tier].bandGeom[cl[0].Band], g));
                    if (grp != null) grp.Add((t, band));
                    else groups.Add(new List<(int Tier, int Band)> { (t, band) });
                }
            }

            // tiers linked by a shared section belong to one stand
            var root = order.ToDictionary(t => t, t => t);
            // Union-find root lookup with path halving: each step points a node at its grandparent
            // before moving up.
            int Root(int t)
            {
                while (root[t] != t)
                {
                    root[t] = root[root[t]];
                    t = root[t];
                }
                return t;
            }
            foreach (var grp in groups)
            {
                foreach (var m in grp)
                {
                    int ra = Root(grp[0].Tier);
                    int rb = Root(m.Tier);
                    // The larger root is attached to the smaller, so each stand is identified by
                    // its lowest tier index and the order of standRoots follows tier order.
                    if (ra != rb) root[Math.Max(ra, rb)] = Math.Min(ra, rb);
                }
            }
            var standRoots = order.Select(Root).Distinct().OrderBy(x => x).ToList();
            bool multiStand = standRoots.Count > 1;
            // Sections are ordered by stand, then by the band index of each group's first member.
            // A section's stand index is its position in standRoots.
            var axes = groups
                .Select(cl => (Stand: standRoots.IndexOf(Root(cl[0].Tier)), Band: cl[0].Band, Members: cl))
                .OrderBy(k => k.Stand).ThenBy(k => k.Band).ToList();
            csd.axis_count = axes.Count;

            // Plan footprints of vomitories, wheelchair platforms and units, and aisle steps. Here
            // they only decide which tiers get flattened wheelchair rows and, in diagnostics mode,
            // the suppressed count.
            var parts = CollectParts(sr, vmd);
            var solids = new List<(string Kind, int Tier, Brep Body, string Note, BoundingBox Box)>();
            // A solid whose index lies past its tier list gets tier -1. Such solids are never
            // drawn, because tier -1 is never in drawnTiers.
            void AddSolids(List<Brep> bs, List<int> ts, List<string> notes, string kind)
            {
                for (int i = 0; i < bs.Count; i++)
                {
                    if (bs[i] == null) continue;
                    solids.Add((kind, i < ts.Count ? ts[i] : -1, bs[i], i < notes.Count ? notes[i] : "", bs[i].GetBoundingBox(false)));
                }
            }
            if (rld != null) AddSolids(rld.railing_breps, rld.railing_tier, rld.railing_type, "RAIL");
            if (vmd != null) AddSolids(vmd.vom_breps, vmd.vom_tier, vmd.vom_part, "VOMITORY");
            // Parts and solids without a tier are counted for the info line only.
            nPartNoTier = parts.Count(p => p.Tier < 0) + solids.Count(sd => sd.Tier < 0);

            var allHidden = new List<(string Label, int Tier, double Dist)>();
            foreach (var axis in axes)
            {
                int standIdx = axis.Stand;
                var members = axis.Members;
                var memberTiers = members.Select(m => m.Tier).ToList();
                var bandOf = members.ToDictionary(m => m.Tier, m => m.Band);
                int BandFor(int t) { return bandOf.TryGetValue(t, out int b) ? b : -1; }

                // the section is framed on the lowest tier's band
                int refTier = -1;
                double refZ = double.MaxValue;
                foreach (int t in memberTiers)
                {
                    if (!tiers[t].bandGeom.ContainsKey(BandFor(t)) || tiers[t].zs.Count == 0) continue;
                    // The reference tier is the member with the lowest first tread. A tie within
                    // GeomTol keeps the tier met first, which is the lower index.
                    if (refTier < 0 || tiers[t].zs[0] < refZ - CmapCommon.GeomTol)
                    {
                        refTier = t;
                        refZ = tiers[t].zs[0];
                    }
                }
                // Axis groups where no member has band geometry and heights produce no section.
                if (refTier < 0) continue;
                var rg = tiers[refTier].bandGeom[BandFor(refTier)];
                if (rg.sec.Length == 0 || tiers[refTier].zs.Count == 0) continue;

                // The section origin is the reference tier's first section point at its first
                // tread height.
                var origin = rg.sec[0] + up * tiers[refTier].zs[0];
                // Frame axes are xa and up, so after xf section X runs away from the field and
                // section Y is height above the origin.
                var frame = new Plane(origin, rg.xa, up);
                // Maps the frame onto world XY. Every point or curve written into the section is
                // passed through xf, so section data is stored in these local coordinates.
                var xf = Transform.PlaneToPlane(frame, Plane.WorldXY);
                var cs = new CmapSection
                {
                    axis_from = rg.axisFrom,
                    axis_to = rg.axisTo,
                    label = multiStand ? $"S{standIdx + 1} A{rg.axisFrom}-{rg.axisTo}" : $"A{rg.axisFrom}-{rg.axisTo}",
                    frame = frame,
                    front_pt3d = origin,
                    front_pt = Point3d.Origin
                };
                // A section without a field point is still drawn; only the pitch-edge mark is
                // missing, which warning M261 reports.
                if (rg.fieldPt.IsValid) cs.field_pt = Xf(rg.fieldPt, xf);
                else nFieldMiss++;
                // Uses row 0's focal point as the section's focal mark and measures its distance
                // from the origin along section X.
                if (rg.fok.Length != 0 && rg.fok[0] && rg.fpt.Length != 0 && rg.fpt[0].IsValid)
                {
                    cs.focal_pt = Xf(rg.fpt[0], xf);
                    cs.focal_distance = Math.Abs(cs.focal_pt.X);
                    double x0 = cs.focal_pt.X;
                    if (cs.field_pt.IsValid) x0 = Math.Min(x0, cs.field_pt.X);
                    // The field line runs at focal height from the nearer of the focal point and
                    // field point to section X zero, which is the front of the lowest tread.
                    cs.field_line = new LineCurve(new Point3d(x0, cs.focal_pt.Y, 0), new Point3d(0, cs.focal_pt.Y, 0));
                }

                // tiers whose top carries a wheelchair platform on this section
                var wcTiers = new HashSet<int>();
                // Tiers with a wheelchair platform footprint reaching this band. For those tiers
                // the top two rows are flattened below.
                swPartSpan.Start();
                foreach (var part in parts)
                {
                    if (part.Kind != "WC_PLATFORM") continue;
                    nPartSpanCalls++;
                    if (PartSpan(part, BandFor(part.Tier), tiers, out _, out _, out _, out _, out _))
                        wcTiers.Add(part.Tier);
                }
                swPartSpan.Stop();

                var drawnTiers = new HashSet<int>();
                foreach (int t in memberTiers)
                {
                    int band = BandFor(t);
                    if (!tiers[t].bandGeom.TryGetValue(band, out var bg) || bg == null) continue;
                    var tb = tiers[t];
                    // Largest angle in degrees between the reference band's direction and each
                    // member band's direction, showing how far grouped bands stray from one frame.
                    frameDev = Math.Max(frameDev, Vector3d.VectorAngle(rg.xa, bg.xa) * 180.0 / Math.PI);
                    // Rows drawable on this band need a height and both section points, so n is
                    // capped by the tread heights and by one less than the section point count.
                    int n = Math.Min(tb.zs.Count, Math.Max(0, bg.sec.Length - 1));
                    if (n < 1) continue;
                    int nPainted = 0;
                    for (int r = 0; r < n; r++)
                        if (painted.Contains(Key(t, r, band))) nPainted++;
                    // A tier with no painted tread on this band leaves the section entirely and is
                    // counted as absent.
                    if (nPainted == 0)
                    {
                        nTierAbsent++;
                        continue;
                    }

                    var hit = new bool[n];
                    bool anyHit = false;
                    swCutHit.Start();
                    for (int r = 0; r < n; r++)
                    {
                        // Reuses the hit result FindMissBands already stored; otherwise it tests
                        // the painted pieces against the tread's stretch of the section line.
                        hit[r] = cutHit.TryGetValue(Key(t, r, band), out bool known)
                            ? known
                            : CutHitsTread(pieces.TryGetValue(Key(t, r, band), out var lst) ? lst : null, bg.sec[r], bg.sec[r + 1]);
                        anyHit |= hit[r];
                    }
                    swCutHit.Stop();

                    // When the section line misses every painted tread of the tier, the tier is
                    // left out of this section. The nearest plan gap between the line and any
                    // piece is recorded for warning M262.
                    if (!anyHit)
                    {
                        nTierAllHidden++;
                        // gap stays NaN when no distance could be measured, and the warning then
                        // omits the "away" figure.
                        double gap = double.NaN;
                        try
                        {
                            var line = new LineCurve(new Point3d(bg.sec[0].X, bg.sec[0].Y, 0), new Point3d(bg.sec[n].X, bg.sec[n].Y, 0));
                            for (int r = 0; r < n; r++)
                            {
                                if (!pieces.TryGetValue(Key(t, r, band), out var lst) || lst == null) continue;
                                foreach (var pc in lst)
                                {
                                    // Pieces are flattened to world XY before measuring, because
                                    // the test line lies at z 0.
                                    var flat = Curve.ProjectToPlane(pc.Outer, Plane.WorldXY);
                                    if (flat != null && line.ClosestPoints(flat, out Point3d pa, out Point3d pb))
                                    {
                                        double d = pa.DistanceTo(pb);
                                        if (double.IsNaN(gap) || d < gap) gap = d;
                                    }
                                }
                            }
                        }
                        catch { }
                        allHidden.Add((multiStand ? $"S{standIdx + 1} A{bg.axisFrom}-{bg.axisTo}" : $"A{bg.axisFrom}-{bg.axisTo}", t, gap));
                        continue;
                    }

                    // a wheelchair platform on the top two rows flattens them to platform level
                    int wcTop = tb.zs.Count - 1;
                    // Flattening needs at least two rows, since the platform covers the top row
                    // and the one below it.
                    bool flatten = wcTiers.Contains(t) && !(wcTop < 1);
                    // topZ is the height of the top tread; with no heights it falls back to 0.
                    double topZ = wcTop >= 0 ? tb.zs[wcTop] : 0;
                    var z = new double[n];
                    for (int r = 0; r < n; r++)
                    {
                        z[r] = tb.zs[r];
                        // With heights 0, 400, 800 and 1200, rows 2 and 3 both end up at 1200.
                        // Only rows below the top height are raised; a NaN height is also
                        // replaced.
                        if (flatten && r >= wcTop - 1 && r <= wcTop && !(topZ <= tb.zs[r]))
                        {
                            z[r] = topZ;
                            nWcFlattened++;
                        }
                    }

                    var run = new List<Point3d>(n * 2 + 2);
                    bool runOn = false;
                    // Emits the current run as one profile. Hit runs become closed profiles via
                    // BuildClosedProfile, falling back to the open polyline when that returns
                    // null; hidden runs stay open polylines.
                    void FlushRun(int tier)
                    {
                        // A run of a single point has no shape and is only counted as a profile
                        // drop.
                        if (run.Count >= 2)
                        {
                            Curve prof = null;
                            if (runOn)
                            {
                                var local = new List<Point3d>(run.Count);
                                foreach (var p in run)
                                {
                                    var q = p;
                                    q.Transform(xf);
                                    local.Add(q);
                                }
                                prof = SectionBehavior.BuildClosedProfile(Plane.WorldXY, local, slabT, $"T{tier + 1} {cs.label}", w);
                            }
                            if (prof == null)
                            {
                                var pl = new PolylineCurve(run.ToArray());
                                pl.Transform(xf);
                                prof = pl;
                            }
                            if (runOn) cs.profile_tier.Add(prof);
                            else cs.profile_hidden.Add(prof);
                        }
                        else if (run.Count > 0) profileDrop++;
                        run.Clear();
                    }

                    swProfile.Start();
                    // With hits T,F,T and heights 0,400,800, row 0 gives a visible run
                    // sec0@0,sec1@0. Row 1 flushes it and starts a hidden run
                    // sec1@0,sec1@400,sec2@400,sec2@800. Row 2 flushes that and starts
                    // sec2@800,sec3@800.
                    for (int r = 0; r < n; r++)
                    {
                        bool on = hit[r];
                        if (run.Count > 0 && on != runOn) FlushRun(t);
                        if (run.Count == 0)
                        {
                            runOn = on;
                            // A hidden run that follows a hit row starts at the previous tread's
                            // height, so the riser between them belongs to the hidden run and the
                            // visible run ends flat.
                            if (!on && r > 0 && hit[r - 1] && Math.Abs(z[r] - z[r - 1]) > BoolTol)
                                run.Add(bg.sec[r] + up * z[r - 1]);
                            run.Add(bg.sec[r] + up * z[r]);
                        }
                        // Every row contributes its tread from sec[r] to sec[r+1] at its own
                        // height.
                        run.Add(bg.sec[r + 1] + up * z[r]);
                        if (r + 1 < n && Math.Abs(z[r + 1] - z[r]) > BoolTol)
                        {
                            // The riser up to the next row is added unless this run is visible and
                            // the next row is hidden; in that case the riser goes to the hidden
                            // run.
                            if (!on || hit[r + 1]) run.Add(bg.sec[r + 1] + up * z[r + 1]);
                        }
                        // Each row not hit by the band line counts as a gap in the profile.
                        if (!on) nProfileGap++;
                    }
                    FlushRun(t);
                    swProfile.Stop();
                    drawnTiers.Add(t);

                    // One section row per measured cell. Rows without a cell are not listed, even
                    // when the profile shows them.
                    for (int r = 0; r < n; r++)
                    {
                        if (!cells.TryGetValue(Key(t, r, band), out var cell) || cell == null) continue;
                        double rz = z[r];
                        var nose = bg.sec[r + 1] + up * rz;
                        double depth = bg.sec[r].DistanceTo(bg.sec[r + 1]);
                        double riser = r > 0 ? tb.zs[r] - tb.zs[r - 1] : 0;
                        // On a flattened wheelchair tier, row wcTop-1 spans two treads up to
                        // sec[wcTop+1] and rises from zs[wcTop-2] to the platform. Row wcTop has
                        // no depth or riser. The check wcTop <= n-1 keeps sec[r+2] inside the
                        // array.
                        if (flatten && wcTop <= n - 1)
                        {
                            if (r == wcTop - 1)
                            {
                                nose = bg.sec[r + 2] + up * rz;
                                depth = bg.sec[r].DistanceTo(bg.sec[r + 2]);
                                riser = wcTop >= 2 ? tb.zs[wcTop] - tb.zs[wcTop - 2] : 0;
                            }
                            else if (r == wcTop)
                            {
                                depth = 0;
                                riser = 0;
                            }
                        }
                        // EMPTY rows get no eye point, and riser is 0 for row 0 because there is
                        // no row in front to rise from.
                        var row = new CmapSectionRow
                        {
                            tier = t,
                            row = r,
                            c = cell.c,
                            status = cell.status,
                            obstacle = cell.obstacle,
                            tread_depth = depth,
                            riser = riser,
                            nosing = Xf(nose, xf),
                            eye = r < bg.eye.Length && cell.status != "EMPTY" ? Xf(bg.eye[r], xf) : Point3d.Unset
                        };
                        // The railing point keeps its section X and Y; Z, its offset out of the
                        // section plane, is dropped to 0.
                        if (cell.railPt.IsValid)
                        {
                            var rp = Xf(cell.railPt, xf);
                            row.rail_pt = new Point3d(rp.X, rp.Y, 0);
                        }
                        // The rear half of a wheelchair platform draws no sightline of its own,
                        // because its value is copied from the row below.
                        bool wcLip = flatten && wcTop <= n - 1 && r == wcTop;
                        // A sightline is drawn only when the row has an eye, its focal point was
                        // found and the row is not EMPTY.
                        if (r < bg.eye.Length && r < bg.fpt.Length && bg.fok[r] && !wcLip && row.status != "EMPTY")
                        {
                            Curve sl = new LineCurve(bg.eye[r], bg.fpt[r]);
                            sl.Transform(xf);
                            row.sightline = sl;
                        }
                        // Rows whose tread the band line misses stay listed, marked hidden, and
                        // are counted for the info line.
                        if (!hit[r])
                        {
                            row.vis = CmapVis.Hidden;
                            nHiddenRows++;
                        }
                        cs.rows.Add(row);
                    }
                }

                // Sections with no profile of any kind are dropped, which also makes csd.closed
                // false.
                if (cs.profile_tier.Count == 0 && cs.profile_hidden.Count == 0) continue;

                // Several visible runs are joined; when joining fails, the first run stands in as
                // the main profile.
                if (cs.profile_tier.Count == 0) cs.profile = null;
                else if (cs.profile_tier.Count == 1) cs.profile = cs.profile_tier[0];
                else
                {
                    var joined = Curve.JoinCurves(cs.profile_tier, BoolTol);
                    cs.profile = joined != null && joined.Length != 0 ? joined[0] : cs.profile_tier[0];
                }

                // The count of parts that could appear on the section is computed only with
                // diagnostics on, because PartSpan is costly per part.
                if (DiagOn)
                {
                    swPartSpan.Start();
                    nPartsSuppressed += parts.Count(p =>
                    {
                        if (!drawnTiers.Contains(p.Tier)) return false;
                        nPartSpanCalls++;
                        return PartSpan(p, BandFor(p.Tier), tiers, out _, out _, out _, out _, out _);
                    });
                    swPartSpan.Stop();
                }

                // Railing and vomitory solids are cut by the section plane only for tiers drawn on
                // this section.
                foreach (var solid in solids)
                {
                    if (!drawnTiers.Contains(solid.Tier)) continue;
                    // The solid's own tier band cutter is used when it has one; otherwise the
                    // reference tier's cutter limits which cut curves are kept.
                    Point3d[] poly = tiers.TryGetValue(solid.Tier, out var stb) && stb != null
                        && stb.bandGeom.TryGetValue(BandFor(solid.Tier), out var sg) && sg != null && sg.cutPoly.Length >= 4
                        ? sg.cutPoly
                        : rg.cutPoly.Length >= 4 ? rg.cutPoly : null;
                    if (poly == null) continue;
                    var polyBox = BoundingBox.Empty;
                    foreach (var p in poly) polyBox.Union(p);
                    // Cheap plan-overlap and plane-crossing box tests run before the costly
                    // Brep-plane intersection.
                    if (!OverlapXY(solid.Box, polyBox) || !PlaneCrossesBox(frame, solid.Box)) continue;

                    swPlane.Start();
                    nPlaneCalls++;
                    Curve[] cut;
                    try
                    {
                        // A failed or throwing intersection skips the solid. Exceptions are
                        // counted in plane_exc.
                        if (!Intersection.BrepPlane(solid.Body, frame, BoolTol, out cut, out Point3d[] _)) cut = null;
                    }
                    catch
                    {
                        cut = null;
                        nPlaneExc++;
                    }
                    swPlane.Stop();
                    if (cut == null || cut.Length == 0) continue;

                    var sp = new CmapSectionPart { kind = solid.Kind, tier = solid.Tier, note = solid.Note, vis = CmapVis.Visible };
                    foreach (var c in cut)
                    {
                        // Only cut curves with at least one sample point inside the band cutter
                        // are kept. Pieces of long railings beyond this band are left out.
                        if (c == null || !InsideBandXY(c, poly)) continue;
                        var dup = c.DuplicateCurve();
                        dup.Transform(xf);
                        sp.curves.Add(dup);
                    }
                    if (sp.curves.Count == 0) continue;
                    cs.parts.Add(sp);
                    nParts++;
                    if (solid.Kind == "RAIL") nRailCut++;
                    else nVomCut++;
                }

                // The section box covers profiles, sightlines, the field line and cut parts. The
                // largest box over all sections is kept in bbox_max.
                var bbox = BoundingBox.Empty;
                foreach (var c in cs.profile_tier) bbox.Union(c.GetBoundingBox(false));
                foreach (var c in cs.profile_hidden) bbox.Union(c.GetBoundingBox(false));
                foreach (var row in cs.rows)
                    if (row.sightline != null) bbox.Union(row.sightline.GetBoundingBox(false));
                if (cs.field_line != null) bbox.Union(cs.field_line.GetBoundingBox(false));
                foreach (var sp in cs.parts)
                    foreach (var c in sp.curves) bbox.Union(c.GetBoundingBox(false));
                cs.bbox = bbox;
                if (bbox.IsValid)
                {
                    if (csd.bbox_max.IsValid) csd.bbox_max.Union(bbox);
                    else csd.bbox_max = bbox;
                }
                csd.sections.Add(cs);
            }

            // Closed only when every axis group produced a section.
            csd.closed = csd.sections.Count > 0 && csd.axis_count == csd.sections.Count;
            csd.metadata["producer_component"] = "STD-ANALYSIS-005";
            csd.metadata["origin"] = "lowest tier, first tread front edge";
            csd.metadata["axes"] = "+X = away from field (stand rises), +Y = up";
            csd.metadata["vom3d_wired"] = vmd != null;
            csd.metadata["rail_wired"] = rld != null;
            // The warning lists at most three hidden bands by label and tier, then ", ..." when
            // there are more.
            if (allHidden.Count > 0)
            {
                string list = string.Join(", ", allHidden.Take(3).Select(m =>
                    $"{m.Label} tier {m.Tier + 1}" + (double.IsNaN(m.Dist) ? "" : " (" + Units.Fmt(m.Dist) + " away)")));
                w.Add(CmapCommon.Warn("HINT", "M262",
                    $"{allHidden.Count:N0} band(s) have treads left but the section line - the middle of the band - misses them, so that tier is "
                    + $"left out of the check section: {list}{(allHidden.Count > 3 ? ", ..." : "")}. Those treads are shown as no value on this map, "
                    + "because the middle line does not measure them - C-value Seat gives the value for each seat there."));
            }
            if (vmd == null)
                w.Add(CmapCommon.Warn("HINT", "M260", "No Vom 3D result in the bowl, so the check sections cannot cut the real vomitory solids and vomitories stay off the sheets. Put Vom 3D before Assemble Bowl so its result travels with the seats."));
            nProfileDrop = profileDrop;
            // Timing summary for the csd part of the info line. plane_exc appears only when an
            // intersection threw.
            perf = $"partspan={swPartSpan.ElapsedMilliseconds}ms/{nPartSpanCalls}(parts={parts.Count}) cuthit={swCutHit.ElapsedMilliseconds}ms"
                + $" profile={swProfile.ElapsedMilliseconds}ms plane={swPlane.ElapsedMilliseconds}ms/{nPlaneCalls}(solids={solids.Count})"
                + (nPlaneExc > 0 ? $" plane_exc={nPlaneExc}" : "");
            return csd;
        }

        /// <summary>
        /// Point3d is a struct, so the transformed copy is returned and the caller's point stays
        /// unchanged.
        /// </summary>
        static Point3d Xf(Point3d p, Transform xf)
        {
            p.Transform(xf);
            return p;
        }

        /// <summary>
        /// Gathers plan footprints of four part kinds with their tiers. Null footprints are
        /// skipped, and a missing tier entry becomes -1.
        /// </summary>
        static List<(string Kind, int Tier, Curve Footprint, string Note)> CollectParts(SeatResult sr, Vom3DResult vmd)
        {
            var res = new List<(string Kind, int Tier, Curve Footprint, string Note)>();
            void AddAll(List<Curve> cs, List<int> ts, string kind, string note)
            {
                for (int i = 0; i < cs.Count; i++)
                    if (cs[i] != null) res.Add((kind, i < ts.Count ? ts[i] : -1, cs[i], note));
            }
            AddAll(sr.vom_rects, sr.vom_tier, "VOMITORY", "plan footprint");
            AddAll(sr.wc_platform_rects, sr.wc_platform_tier, "WC_PLATFORM", "");
            AddAll(sr.wc_unit_rects, sr.wc_unit_tier, "WC_UNIT", "");
            AddAll(sr.aisle_steps, sr.aisle_step_tier, "AISLE", "");
            return res;
        }

        /// <summary>
        /// Finds where a part's footprint lies along the band's section line and which tread
        /// heights it spans there. It is false when the tier or band is unknown, the footprint
        /// misses the band, or no tread overlaps.
        /// </summary>
        static bool PartSpan((string Kind, int Tier, Curve Footprint, string Note) p, int band, Dictionary<int, TierBands> tiers,
            out double x0, out double x1, out double zLo, out double zHi, out bool onLine)
        {
            x0 = double.MaxValue;
            x1 = double.MinValue;
            zLo = double.MaxValue;
            zHi = double.MinValue;
            onLine = false;
            if (!tiers.TryGetValue(p.Tier, out var tb) || tb == null || tb.zs.Count == 0) return false;
            if (!tb.bandGeom.TryGetValue(band, out var bg) || bg == null) return false;
            if (bg.cutPoly.Length < 4 || bg.sec.Length < 2) return false;
            var partBox = p.Footprint.GetBoundingBox(false);
            var bandBox = BoundingBox.Empty;
            foreach (var q in bg.cutPoly) bandBox.Union(q);
            if (!OverlapXY(partBox, bandBox)) return false;
            // A footprint crossed by the section line uses the crossing span. Otherwise it must
            // reach into the band cutter and is spanned by sample points projected onto the line.
            onLine = LineFootprintSpan(p.Footprint, bg.sec[0], bg.xa, ref x0, ref x1);
            if (!onLine)
            {
                if (!InsideBandXY(p.Footprint, bg.cutPoly)) return false;
                if (!FootprintSpanAlong(p.Footprint, bg.sec[0], bg.xa, ref x0, ref x1)) return false;
            }
            // As in BuildSectionData, a row needs both of its section points.
            int n = Math.Min(tb.zs.Count, bg.sec.Length - 1);
            for (int i = 0; i < n; i++)
            {
                // Tread positions along xa relative to sec[0]. A tread from 800 to 1600 overlaps a
                // footprint spanning 1500 to 2400; one from 0 to 800 does not.
                double a = (bg.sec[i] - bg.sec[0]) * bg.xa;
                double b = (bg.sec[i + 1] - bg.sec[0]) * bg.xa;
                if (b < a)
                {
                    double tmp = b;
                    b = a;
                    a = tmp;
                }
                if (b < x0 || a > x1) continue;
                zLo = Math.Min(zLo, tb.zs[i]);
                zHi = Math.Max(zHi, tb.zs[i]);
            }
            // zLo and zHi keep their start values when no tread overlaps, so false is returned.
            return zLo <= zHi;
        }

        static bool LineFootprintSpan(Curve fp, Point3d p0, Vector3d u, ref double x0, ref double x1)
        {
            try
            {
                // The line runs 1e7 length units each way from p0, standing in for an unbounded
                // section line.
                var line = new Line(p0 - u * 1e7, p0 + u * 1e7);
                var xs = Intersection.CurveLine(fp, line, BoolTol, BoolTol);
                if (xs == null || xs.Count == 0) return false;
                bool any = false;
                foreach (IntersectionEvent ev in xs)
                {
                    double f = (ev.PointA - p0) * u;
                    x0 = Math.Min(x0, f);
                    x1 = Math.Max(x1, f);
                    any = true;
                }
                // A single touching point gives a zero-length span and counts as no crossing.
                return any && x1 - x0 > CmapCommon.GeomTol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Projects evenly spaced sample points of the footprint onto the line. The span must
        /// exceed GeomTol.
        /// </summary>
        static bool FootprintSpanAlong(Curve fp, Point3d p0, Vector3d u, ref double x0, ref double x1)
        {
            Point3d[] pts;
            try
            {
                var ts = fp.DivideByCount(24, true);
                pts = ts == null ? null : ts.Select(t => fp.PointAt(t)).ToArray();
            }
            catch
            {
                return false;
            }
            if (pts == null || pts.Length == 0) return false;
            foreach (var p in pts)
            {
                double f = (p - p0) * u;
                x0 = Math.Min(x0, f);
                x1 = Math.Max(x1, f);
            }
            return x1 - x0 > CmapCommon.GeomTol;
        }

        /// <summary>
        /// True when any of the sampled footprint points lies inside the polygon in plan, so a
        /// partial overlap is enough.
        /// </summary>
        static bool InsideBandXY(Curve fp, Point3d[] poly)
        {
            Point3d[] pts;
            try
            {
                var ts = fp.DivideByCount(12, true);
                pts = ts == null ? null : ts.Select(t => fp.PointAt(t)).ToArray();
            }
            catch
            {
                return false;
            }
            if (pts == null) return false;
            foreach (var p in pts)
                if (PointInPolyXY(p, poly)) return true;
            return false;
        }

        /// <summary>
        /// Solves o + t·d = a + s·e for each edge. From (0,0) along (1,0), the edge (5,-1)-(5,1)
        /// gives t=5 and s=0.5. The nearest t beyond GeomTol is returned, or NaN when no edge is
        /// hit.
        /// </summary>
        static double RayHitPolyXY(List<Point3d> verts, Point3d o, Vector3d d)
        {
            double best = double.NaN;
            int n = verts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = verts[i];
                var b = verts[(i + 1) % n];
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                double den = d.X * ey - d.Y * ex;
                if (Math.Abs(den) < 1e-12) continue;
                double ax = a.X - o.X;
                double ay = a.Y - o.Y;
                double t = (ax * ey - ay * ex) / den;
                double s = (ax * d.Y - ay * d.X) / den;
                if (t <= CmapCommon.GeomTol || s < -1e-09 || s > 1.000000001) continue;
                if (double.IsNaN(best) || t < best) best = t;
            }
            return best;
        }

        /// <summary>
        /// Tests three points of the tread's stretch of the band line, in CutSamples order, against
        /// the plan pieces. A point inside an outer and outside all its holes counts as a hit.
        /// </summary>
        static bool CutHitsTread(List<(Curve Outer, List<Curve> Inners, double Z)> lst, Point3d a, Point3d b)
        {
            if (lst == null || lst.Count == 0) return false;
            foreach (double f in CutSamples)
            {
                // The sample points are taken at z 0 and tested in the world XY plane, so the
                // pieces' heights do not affect the result.
                var p = new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, 0);
                foreach (var pc in lst)
                {
                    try
                    {
                        if (pc.Outer.Contains(p, Plane.WorldXY, BoolTol) != PointContainment.Inside) continue;
                        bool inHole = false;
                        foreach (var h in pc.Inners)
                        {
                            if (h.Contains(p, Plane.WorldXY, BoolTol) == PointContainment.Inside)
                            {
                                inHole = true;
                                break;
                            }
                        }
                        if (!inHole) return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        // Signed plan distance of a seat back from its ring, positive along xa.
        static double BackOffset(Curve ringBack, Point3d back, Vector3d xa)
        {
            // Returns NaN when there is no ring or no closest point, and the caller then leaves
            // the seat out of the eye shift.
            if (ringBack == null) return double.NaN;
            // The seat back is moved to the ring's start height so the closest point search works
            // in plan.
            var q = new Point3d(back.X, back.Y, ringBack.PointAtStart.Z);
            if (!ringBack.ClosestPoint(q, out double t)) return double.NaN;
            var c = ringBack.PointAt(t);
            double dx = back.X - c.X;
            double dy = back.Y - c.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Positive when the back lies on the +xa side, away from the field, relative to its
            // ring.
            return dx * xa.X + dy * xa.Y >= 0 ? d : -d;
        }

        /// <summary>
        /// Even-odd crossing test with a ray toward +X. A repeated closing point forms a
        /// zero-length edge that never changes the result.
        /// </summary>
        static bool PointInPolyXY(Point3d q, Point3d[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                    && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Intersects the infinite line through p0 along u with the ring segments between vertices
        /// i and i+span, and returns the first crossing in segment order.
        /// </summary>
        static bool SectionHit(List<Point3d> ring, int nv, bool ringClosed, int i, int span, Point3d p0, Vector3d u, out Point3d hit)
        {
            hit = Point3d.Unset;
            for (int k = 0; k < span; k++)
            {
                int ia = ringClosed ? (i + k) % nv : Math.Min(i + k, nv - 1);
                int ib = ringClosed ? (i + k + 1) % nv : Math.Min(i + k + 1, nv - 1);
                if (ia == ib) continue;
                var a = ring[ia];
                var b = ring[ib];
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                // A zero denominator means the segment runs parallel to the line, so it cannot
                // give a single crossing.
                double den = ex * u.Y - ey * u.X;
                if (Math.Abs(den) < 1e-12) continue;
                double dx = p0.X - a.X;
                double dy = p0.Y - a.Y;
                // s is the crossing position along the segment, from 0 at a to 1 at b; the slack
                // check accepts values just outside that range.
                double s = (dx * u.Y - dy * u.X) / den;
                if (s < -SectionHitSlack || s > 1 + SectionHitSlack) continue;
                hit = new Point3d(a.X + ex * s, a.Y + ey * s, 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Absolute area of a closed curve. It gives 0 when mass properties fail or throw, so a bad
        /// hole lowers the subtracted area by nothing.
        /// </summary>
        static double AreaOf(Curve c)
        {
            try
            {
                var amp = AreaMassProperties.Compute(c);
                return amp == null ? 0 : Math.Abs(amp.Area);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Cuts one tread face into per-band pieces for its tier and row. A band is tried only when
        /// its cutter box overlaps the face in plan and a cell exists for the key. Each try
        /// intersects the face boundary with the cutter at face height, then subtracts the face's
        /// holes. Pieces under CellAreaMin are dropped. Open or failed results count as fails,
        /// and an empty intersection counts in nEmpty. Returns the face's net area and the net area
        /// kept.
        /// </summary>
        static (int Holes, int Fails, double FaceArea, double CellArea, int BoolRun) SplitFaceIntoCells(
            Curve outer, List<Curve> inners, TierBands tb, int t, int row, double z, Vector3d up,
            Dictionary<long, Cell> cells, Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>> pieces,
            SplitStats st)
        {
            int holes = 0;
            int fails = 0;
            int boolRun = 0;
            double faceArea = 0;
            double cellArea = 0;
            // A face without an outer loop produces nothing and adds nothing to the area totals.
            if (outer == null) return (0, 0, 0, 0, 0);
            faceArea = AreaOf(outer);
            foreach (var h in inners) faceArea -= AreaOf(h);
            // Plane at the face height used by Nest to sort pieces into outers and holes.
            var pln = new Plane(new Point3d(tb.centre.X, tb.centre.Y, z), up);
            var box = outer.GetBoundingBox(false);
            // Records the largest outer polyline vertex count with the same compare-exchange
            // pattern as tkMax.
            if (outer.TryGetPolyline(out Polyline pl))
            {
                int m;
                do { m = Volatile.Read(ref st.outerMax); }
                while (m < pl.Count && Interlocked.CompareExchange(ref st.outerMax, pl.Count, m) != m);
            }
            foreach (var kv in tb.bandCut)
            {
                int band = kv.Key;
                // A band is tried only when its cutter box overlaps the face in plan and
                // MeasureBands made a cell for this tier, row and band.
                if (!tb.bandBox.TryGetValue(band, out var bandBox) || !OverlapXY(box, bandBox)) continue;
                long key = Key(t, row, band);
                if (!cells.ContainsKey(key)) continue;
                boolRun++;
                var cutter = CutterAt(kv.Value, z);
                // The face boundary itself is intersected with the cutter. Holes are handled
                // separately below, so each piece's holes are those of the face.
                var res = SplitBool(outer, cutter, null, BoolTol, true, st);
                if (res == null || res.Length == 0)
                {
                    // An empty intersection means the band's cutter does not really reach this
                    // face; it is counted as empty, not as a failure.
                    st.nEmpty++;
                    continue;
                }
                foreach (var piece in res)
                {
                    if (piece == null || !piece.IsClosed)
                    {
                        fails++;
                        continue;
                    }
                    Curve[] parts;
                    // Without holes the intersection piece is the cell outline as is.
                    if (inners.Count == 0) parts = new[] { piece };
                    else
                    {
                        // Subtracts all face holes from the piece. The second argument is not used
                        // by a difference, and an empty result counts as a failure.
                        var diff = SplitBool(piece, piece, inners, BoolTol, false, st);
                        if (diff == null || diff.Length == 0)
                        {
                            fails++;
                            continue;
                        }
                        parts = diff;
                    }
                    // The difference can return several loops; Nest groups them into outers with
                    // their own holes.
                    foreach (var (cellOuter, cellHoles) in Nest(parts, pln))
                    {
                        AreaMassProperties amp = null;
                        try { amp = AreaMassProperties.Compute(cellOuter); }
                        catch { Interlocked.Increment(ref st.nExc); }
                        // Slivers below CellAreaMin are dropped before area is counted or a piece
                        // is stored.
                        if (amp == null || Math.Abs(amp.Area) < CellAreaMin) continue;
                        holes += cellHoles.Count;
                        cellArea += Math.Abs(amp.Area);
                        foreach (var h in cellHoles) cellArea -= AreaOf(h);
                        // Several pieces of one cell, from one face or several, collect under the
                        // same key.
                        if (!pieces.TryGetValue(key, out var lst))
                            pieces[key] = lst = new List<(Curve Outer, List<Curve> Inners, double Z)>();
                        lst.Add((cellOuter, cellHoles, z));
                    }
                }
            }
            return (holes, fails, faceArea, cellArea, boolRun);
        }

        // Sorts closed curves into outers and the holes each outer contains.
        static List<(Curve Outer, List<Curve> Holes)> Nest(Curve[] cs, Plane pln)
        {
            // Assigns each closed curve either outer or hole status by plan containment in another
            // curve of the same set.
            var res = new List<(Curve Outer, List<Curve> Holes)>();
            // A single curve is taken as an outer with no holes without any check.
            if (cs.Length == 1)
            {
                res.Add((cs[0], new List<Curve>()));
                return res;
            }
            var outers = new List<Curve>();
            var inner = new List<Curve>();
            foreach (var c in cs)
            {
                if (c == null || !c.IsClosed) continue;
                bool isHole = false;
                // A curve inside any other curve of the set counts as a hole. A curve nested two
                // levels deep is therefore also a hole.
                foreach (var o in cs)
                {
                    if (!ReferenceEquals(c, o) && o != null && o.IsClosed
                        && Curve.PlanarClosedCurveRelationship(c, o, pln, BoolTol) == RegionContainment.AInsideB)
                    {
                        isHole = true;
                        break;
                    }
                }
                (isHole ? inner : outers).Add(c);
            }
            // Each outer gets every hole that lies inside it.
            foreach (var o in outers)
                res.Add((o, inner.Where(h => Curve.PlanarClosedCurveRelationship(h, o, pln, BoolTol) == RegionContainment.AInsideB).ToList()));
            return res;
        }

        /// <summary>
        /// State of one analysis run. Execute fills the fields step by step, and the output lists
        /// are returned together at the end.
        /// </summary>
        sealed class TreadRun
        {
            readonly BuildResult brd;
            RailResult rld;                 // set to null when the rail check is off
            readonly bool railCheck;
            readonly double? minCIn;
            readonly double optC;
            readonly List<bool> tierEnabled;
            readonly int axisStep;
            readonly Curve focalOverride;
            readonly int hatchPatternIndex;
            readonly LegendScheme scheme;
            readonly string focalMode;

            CmapPlanData cmd;               // plan cells only
            CmapSectionData csd;
            SeatResult sr;
            /// <summary>
            /// The split cache entry for this BuildResult after SplitTopFaces. It is read again in
            /// the info line for the saved time.
            /// </summary>
            SplitCache sc;
            Vom3DResult vmd;
            readonly bool gradient;
            /// <summary>
            /// Axis step clamped to at least 1, giving the number of ring gaps one band covers.
            /// </summary>
            int step;
            List<StandSection> secs;
            Vector3d up;
            Stopwatch swMeasure;
            bool focalOverrideUsed;
            bool focalStub;
            /// <summary>
            /// Counts of how cells were resolved or failed in MeasureBands. They are reported in
            /// warnings and the info line.
            /// </summary>
            int nBehind, nBeyond, nRefusedRail, nDegenerate, nFocalErr;
            int nCutSelfX, nCutInnerFlush, nSecFallback;
            int nViewFocal, nViewFlip, nViewRingOrder;
            int nWcEmpty, nWcRaised;
            /// <summary>
            /// Railing lookup built in MeasureBands. Its TryNearest supplies railing C-values for
            /// front rows and for rows where a railing is tighter than the seat ahead.
            /// </summary>
            Analysis004Logic.RailIndex rails;
            int nRailFront, nRailDom, nRailIgn, nRailLateral, nFrontNoRail;
            int nWcMirror, nSeatEmpty, nEmptyPainted, nEyeShift, nObsSkip, nOccSeatOut, nOccWcOut;
            int nFacesSkipped, nHoles, nBoolFail, nBoolExc, nTopExc, nLedgeFaces, nOffTierBodies;
            Stopwatch swScan, swSplit;
            int nAllFaces;
            double topArea;
            double paintedArea;
            int nBoolRun;
            int nTopFaces;
            bool splitCacheHit;
            string splitCacheWhy;
            int nFaceCacheHit, nFaceCacheTotal;
            /// <summary>
            /// Cell keys that received at least one plan piece. Only these cells are coloured,
            /// counted and listed on sections.
            /// </summary>
            HashSet<long> painted;
            int nMissNa;                    // cells demoted to NA because the band line misses them
            Stopwatch swHatch;
            int nHatchFail;                 // a cell boundary the hatcher rejected
            int nPieceNoCell;               // painted but not emitted
            List<string> report;

            // The colour of a tread goes through the tier's own minimum C-value.
            readonly Dictionary<int, double> minCByTier = new Dictionary<int, double>();
            /// <summary>
            /// Where the minimum C-values came from: "port", "section", "section+default" or
            /// "default".
            /// </summary>
            string minCSrc = "default";
            string info = "";

            List<Warning> w = new List<Warning>();
            /// <summary>
            /// Every measured cell from MeasureBands, including those over cut-away treads;
            /// SplitTopFaces only splits faces for keys present here.
            /// </summary>
            Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
            /// <summary>
            /// Only tiers that produced at least one band; skipped tiers never appear.
            /// </summary>
            Dictionary<int, TierBands> tiers = new Dictionary<int, TierBands>();
            List<string> eyeInfo = new List<string>();        // per-tier diagnostics
            List<string> ringTrimNotes = new List<string>();
            List<string> focalInfo = new List<string>();
            // Default ThroughCorner when no focal mode is declared.
            CmapCommon.FocalMode fm = CmapCommon.FocalMode.ThroughCorner;
            string focalErr1 = "";                 // first focal_err detail, for the digest
            /// <summary>
            /// Merged plan pieces per cell key, either from the split cache or from this run's face
            /// splits.
            /// </summary>
            Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>> pieces =
                new Dictionary<long, List<(Curve, List<Curve>, double)>>();
            SplitStats splitStats = new SplitStats();
            List<string> zdiagList = new List<string>();
            HashSet<long> missBands = new HashSet<long>();   // bands whose section line misses every tread
            /// <summary>
            /// Hit results per cell key from FindMissBands, reused by BuildSectionData so the hit
            /// test runs once per tread.
            /// </summary>
            Dictionary<long, bool> cutHitCache = new Dictionary<long, bool>();
            List<double> outC = new List<double>();
            List<string> outStatus = new List<string>();
            List<Curve> outSections = new List<Curve>();
            List<int> outSectionTier = new List<int>();
            List<Point3d> outEyes = new List<Point3d>();
            List<Point3d> outFocal = new List<Point3d>();
            List<Curve> outSight = new List<Curve>();
            /// <summary>
            /// Per-tier tally of valued cells. FRONT and NA cells are counted separately in
            /// frontCount and naCount.
            /// </summary>
            Dictionary<int, CmapCommon.Tally> tally = new Dictionary<int, CmapCommon.Tally>();
            Dictionary<int, int> frontCount = new Dictionary<int, int>();
            Dictionary<int, int> naCount = new Dictionary<int, int>();
            Dictionary<int, int> bandCount = new Dictionary<int, int>();
            /// <summary>
            /// Band keys (t * 100000 + band) whose section curve has already been output, so each
            /// band's section appears once.
            /// </summary>
            HashSet<long> sectionEmitted = new HashSet<long>();
            /// <summary>
            /// outCells, outColors, outOutlines, outC, outStatus, outEyes, outFocal and outSight
            /// gain one entry per hatch, so index k refers to the same piece in all of them.
            /// </summary>
            List<Hatch> outCells = new List<Hatch>();
            List<Color> outColors = new List<Color>();
            List<Curve> outOutlines = new List<Curve>();
            List<Curve> effCurves = new List<Curve>();     // per tier: the effective focal line
            List<int> effTiers = new List<int>();

            public TreadRun(BuildResult brd, RailResult rld, bool railCheck, double? minC, double optC,
                List<bool> tierEnabled, int axisStep, Curve focalOverride, int hatchPatternIndex,
                LegendScheme scheme, string focalMode = null)
            {
                this.brd = brd;
                this.rld = rld;
                this.railCheck = railCheck;
                minCIn = minC;
                this.optC = optC;
                this.tierEnabled = tierEnabled;
                this.axisStep = axisStep;
                this.focalOverride = focalOverride;
                this.hatchPatternIndex = hatchPatternIndex;
                this.scheme = scheme;
                this.focalMode = focalMode;
            }

            /// <summary>
            /// A tier without its own entry uses the value derived from the minC input alone.
            /// </summary>
            double MinC(int t) { double v; return minCByTier.TryGetValue(t, out v) ? v : CmapCommon.MinCFor(null, minCIn); }
            /// <summary>
            /// One representative minimum C-value for the plan data and the single-value pass mark.
            /// </summary>
            double MinCRep() { return CmapCommon.MinCRep(minCIn, minCByTier, brd.seat_tier); }
            string MinCText()
            {
                // Groups tiers by minimum C-value. One distinct value prints alone; several print
                // as "value (tiers ...)" parts joined by " / ".
                var vals = minCByTier.GroupBy(kv => kv.Value).OrderBy(g => g.Key).ToList();
                return vals.Count <= 1 ? Units.Fmt(MinCRep())
                    : string.Join(" / ", vals.Select(g => Units.Fmt(g.Key)
                        + " (tier" + (g.Count() > 1 ? "s" : "") + " " + CmapCommon.TierList(g.Select(kv => kv.Key).ToList()) + ")"));
            }

            public (List<Hatch>, List<Color>, List<Curve>, CmapSectionData, CmapPlanData, List<double>, List<string>,
                List<Curve>, List<int>, List<Point3d>, List<Point3d>, List<Curve>, List<int>, List<Curve>,
                List<string>, List<Warning>, string) Execute()
            {
                // The vomitory result is taken from the seat result's metadata. It stays null when
                // the metadata or the "vom3d" entry is missing, or holds another type.
                vmd = brd?.seat_result?.metadata != null && brd.seat_result.metadata.TryGetValue("vom3d", out object v3d)
                    ? v3d as Vom3DResult : null;
                // Dropping the railing result makes RailIndex.Build and BuildSectionData run
                // without railings.
                if (!railCheck) rld = null;
                if (brd == null)
                    return Empty(w, "M201", "BRD is required - wire the BRD output of Stand 3D Plus.", "BRD not connected");
                sr = brd.seat_result;
                if (sr == null || sr.sections == null || sr.sections.Count == 0)
                    return Empty(w, "M202", "BRD carries no seat layout or sections - the chain must pass through Seat before Stand 3D Plus.", "seat data missing");
                if (sr.stand2d == null || sr.stand2d.tiers.Count == 0)
                    return Empty(w, "M203", "Stand 2D ring data is missing from the chain - band sections cannot be built.", "ring data missing");
                // An empty focal mode keeps ThroughCorner. Any other text is parsed, and parse
                // problems are reported under M206.
                fm = string.IsNullOrWhiteSpace(focalMode) ? CmapCommon.FocalMode.ThroughCorner : CmapCommon.ParseFocalMode(focalMode, w, "M206");
                step = Math.Max(1, axisStep);
                if (scheme == null)
                    w.Add(CmapCommon.Warn("HINT", "M208", "No Color Scheme is wired - bands are colored by the code's four steps and no legend prints on the sheet. Wire C-value Legend into Color Scheme."));
                secs = sr.sections;
                // The up vector used for every height, eye and face test in this run.
                up = CmapCommon.ResolveUp(sr, secs, w, "M205");

                // Order matters: MeasureBands creates the cells that the face split checks, the
                // split creates the pieces that FindMissBands tests, and EmitCells and the report
                // depend on both.
                MeasureBands();
                swMeasure.Stop();
                if (tiers.Count == 0)
                    return Empty(w, "M213", "No tier produced a band (rings, heights or focus unavailable).", "no band");
                SplitTopFaces();
                FindMissBands();
                EmitCells();
                BuildCsdAndReport();
                // Tier count of the plan data counts only tiers that produced bands.
                cmd.tier_count = tiers.Count;

                return (outCells, outColors, outOutlines, csd, cmd, outC, outStatus,
                    outSections, outSectionTier, outEyes, outFocal, effCurves, effTiers, outSight,
                    report, w, info);
            }

            void MeasureBands()
            {
                // The measurement stopwatch is stopped by Execute after this method returns.
                swMeasure = Stopwatch.StartNew();
                var focalLogged = new HashSet<int>();
                var s2dByTier = new Dictionary<int, Stand2DTier>();
                foreach (var st in sr.stand2d.tiers)
                    if (st != null) s2dByTier[st.tier_index] = st;
                // Tiers that carry a wheelchair platform, taken from the platform tier list.
                var wcTierRows = new HashSet<int>(sr.wc_platform_tier ?? new List<int>());

                // A tier gets a context only when it is enabled and BuildTierCtx returns tread
                // heights. Tiers without one are skipped in the band loop.
                var ctx = new Dictionary<int, CmapCommon.TierCtx>();
                for (int t = 0; t < secs.Count; t++)
                {
                    if (!CmapCommon.TierOn(tierEnabled, t)) continue;
                    var tierCtx = CmapCommon.BuildTierCtx(t, secs, brd.tread_z, focalOverride, w, "M2");
                    if (tierCtx != null && tierCtx.zs.Count > 0) ctx[t] = tierCtx;
                }
                foreach (var kv in ctx) minCByTier[kv.Key] = CmapCommon.MinCFor(kv.Value, minCIn);
                // "section" needs a design value on every tier context, and "section+default" on
                // at least one; the port value overrides both.
                minCSrc = minCIn.HasValue ? "port"
                    : ctx.Values.All(x => x.designMinC.HasValue) ? "section"
                    : ctx.Values.Any(x => x.designMinC.HasValue) ? "section+default"
                    : "default";
                // When the optimal value lies below the largest tier minimum, the optimal colour
                // band can hold no value, so M204 warns about it.
                if (minCByTier.Count > 0 && optC < minCByTier.Values.Max() - CmapCommon.CEps)
                {
                    var (optTxt, minTxt) = Units.FmtPair(optC, minCByTier.Values.Max());
                    w.Add(CmapCommon.Warn("WARNING", "M204", $"Optimal C-Value ({optTxt}) is below Minimum C-Value ({minTxt}) - the green band is empty."));
                }
                var hint = CmapCommon.MinCSourceHint(ctx.Values, minCIn, "M209");
                if (hint != null) w.Add(hint);

                // The last argument tells the index that the railing check is off.
                rails = Analysis004Logic.RailIndex.Build(rld, sr, brd, ctx, up, w, !railCheck);
                double seatW = Cut001Logic.MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault, null);
                double seatD = Cut001Logic.MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault, null);
                // Railings are looked for up to half a seat width plus one length unit from the
                // sightline.
                double railReach = seatW * 0.5 + Units.L(1);

                for (int t = 0; t < secs.Count; t++)
                {
                    if (!CmapCommon.TierOn(tierEnabled, t) || !ctx.TryGetValue(t, out var tc) || tc == null || tc.zs.Count == 0) continue;
                    // A tread needs a front and a back ring, so tiers with fewer than two seat
                    // curves are skipped.
                    if (!s2dByTier.TryGetValue(t, out var s2d) || s2d.seat_curves.Count < 2)
                    {
                        w.Add(CmapCommon.Warn("WARNING", "M223", $"Tier {t + 1}: fewer than two seat rings - skipped."));
                        continue;
                    }
                    // Rings removed at the front, the back or in the middle are noted for the info
                    // line. Bands are then built on the remaining rings only.
                    var rings = RemovedRings.SurvivingRings(s2d, tc.zs, out int cutFront, out int cutBack, out List<int> cutMid);
                    if (cutFront + cutBack + cutMid.Count > 0)
                        ringTrimNotes.Add($"t{t}:front={cutFront} back={cutBack} mid={cutMid.Count} rings={rings.Count}/{s2d.seat_curves.Count}");

                    var pts = new List<List<Point3d>>();
                    bool sameCount = true;
                    int nv = -1;
                    foreach (var ring in rings)
                    {
                        var rp = CmapCommon.CurvePts(ring);
                        if (rp == null)
                        {
                            sameCount = false;
                            break;
                        }
                        // A closed ring repeats its first point, which is not counted as a vertex.
                        int cnt = SeatLogic.IsClosedPts(rp) ? rp.Count - 1 : rp.Count;
                        if (nv < 0) nv = cnt;
                        else if (cnt != nv)
                        {
                            sameCount = false;
                            break;
                        }
                        pts.Add(rp);
                    }
                    // Bands assume vertex k of every ring lies on the same axis, so rings with
                    // different vertex counts or fewer than two vertices skip the tier.
                    if (!sameCount || nv < 2)
                    {
                        w.Add(CmapCommon.Warn("WARNING", "M224", $"Tier {t + 1}: seat rings do not share one vertex count - the band assumption (concentric rings "
                            + "from one axis set) does not hold here, tier skipped."));
                        continue;
                    }
                    bool closed = SeatLogic.IsClosedPts(pts[0]);
                    // Tread r lies between ring r and ring r+1. Five rings and six heights give
                    // four rows; five rings and three heights give three.
                    int rowCount = Math.Min(tc.zs.Count, pts.Count - 1);
                    // wcTop is the last tread height index. On platform tiers, rows wcTop-1 and
                    // wcTop are treated as the wheelchair platform.
                    int wcTop = tc.zs.Count - 1;
                    if (rowCount < 1)
                    {
                        w.Add(CmapCommon.Warn("WARNING", "M225", $"Tier {t + 1}: no tread has both rings and a height - skipped."));
                        continue;
                    }
                    var (cx, cy) = SeatLogic.Centroid(pts[0]);
                    var centre = new Point3d(cx, cy, 0);
                    var tb = new TierBands { centre = centre, rowCount = rowCount, focalZ = tc.focalZ, focalClosed = tc.focal.curve.IsClosed };
                    tb.zs.AddRange(tc.zs);
                    eyeInfo.Add($"t{t}(he={tc.he:F1},ve={tc.ve:F1},dev={tc.eyeDev:F3})");
                    if (tc.focalOverridden) focalOverrideUsed = true;
                    if (tc.focalIsStub) focalStub = true;

                    // seats of this tier: centre of the seat (occupancy) and its back edge
                    var seats = new List<(Point3d Centre, Point3d Back, int Row)>();
                    // Seats of this tier with a row inside the measured range. Seats with a
                    // missing or out-of-range row are counted and left out of occupancy.
                    for (int i = 0; i < brd.seat_planes3d.Count; i++)
                    {
                        if (i >= brd.seat_tier.Count || brd.seat_tier[i] != t) continue;
                        int row = i < brd.seat_row.Count ? brd.seat_row[i] : -1;
                        if (row < 0 || row >= rowCount)
                        {
                            nOccSeatOut++;
                            continue;
                        }
                        var pl = brd.seat_planes3d[i];
                        double sw = SeatLogic.SeatW(brd, i, seatW);
                        double sd = SeatLogic.SeatD(brd, i, seatD);
                        // back lies half a seat width along the seat plane's X axis, and the seat
                        // centre half a depth further along its Y axis; both are flattened to z 0.
                        var back = pl.Origin + pl.XAxis * (sw * 0.5);
                        var mid = back + pl.YAxis * (sd * 0.5);
                        seats.Add((new Point3d(mid.X, mid.Y, 0), new Point3d(back.X, back.Y, 0), row));
                    }

                    // wheelchair units occupy a row too
                    var wcUnits = new List<(Point3d Pt, int Row)>();
                    // Wheelchair units add occupancy only on tiers without a platform, since
                    // platform rows are never marked empty.
                    if (!wcTierRows.Contains(t) && sr.wc_unit_rects != null)
                    {
                        for (int i = 0; i < sr.wc_unit_rects.Count; i++)
                        {
                            if (i >= sr.wc_unit_tier.Count || sr.wc_unit_tier[i] != t || sr.wc_unit_rects[i] == null) continue;
                            var rect = sr.wc_unit_rects[i];
                            var (ux, uy) = Cut001Logic.RectCenter(rect);
                            var toFocal = Vector3d.YAxis;
                            if (tc.focal.curve.ClosestPoint(new Point3d(ux, uy, tc.focalZ), out double fpar))
                            {
                                var fpt = tc.focal.curve.PointAt(fpar);
                                toFocal = new Vector3d(fpt.X - ux, fpt.Y - uy, 0);
                                if (!toFocal.Unitize()) toFocal = Vector3d.YAxis;
                            }
                            // A probe point inside the unit's front edge, facing the focal curve,
                            // decides which ring band and so which row the unit occupies.
                            var probe = Analysis004Logic.WcFrontMid(rect, ux, uy, toFocal) - toFocal * Analysis004Logic.WcFloorProbeInset;
                            int row = SeatLogic.CenterBandOf(probe.X, probe.Y, rings, Units.L(0.5), out _);
                            if (row >= 0 && row < rowCount) wcUnits.Add((new Point3d(ux, uy, 0), row));
                            else nOccWcOut++;
                        }
                    }

                    // A closed ring has as many gaps as vertices; an open one has one fewer.
                    int nGaps = closed ? nv : nv - 1;
                    int band = 0;
                    for (int i = 0; i < nGaps; i += step, band++)
                    {
                        // Bands take step gaps each, with a shorter last one. With 10 closed
                        // vertices and step 3, bands start at 0, 3, 6 and 9, and the last spans
                        // one gap back to vertex 0.
                        int span = Math.Min(step, nGaps - i);
                        int j = closed ? (i + span) % nv : Math.Min(i + span, nv - 1);
                        // A band whose end vertex equals its start is skipped, so band indices can
                        // have gaps.
                        if (j == i) continue;

                        var mids = new Point3d[pts.Count];
                        for (int k = 0; k < pts.Count; k++)
                            mids[k] = new Point3d((pts[k][i].X + pts[k][j].X) * 0.5, (pts[k][i].Y + pts[k][j].Y) * 0.5, 0);
                        // A zero-length direction skips the band.
                        var xa = new Vector3d(mids[pts.Count - 1].X - mids[0].X, mids[pts.Count - 1].Y - mids[0].Y, 0);
                        if (!xa.Unitize()) continue;

                        // xa points away from the field
                        double along = 0;
                        // Compares the nearest focal point's position along xa. If it lies on the
                        // +xa side, xa is reversed so it points away from the field.
                        if (tc.focal.curve.ClosestPoint(new Point3d(mids[0].X, mids[0].Y, tc.focalZ), out double fp0))
                        {
                            var fpt = tc.focal.curve.PointAt(fp0);
                            along = (fpt.X - mids[0].X) * xa.X + (fpt.Y - mids[0].Y) * xa.Y;
                        }
                        if (Math.Abs(along) > CmapCommon.GeomTol)
                        {
                            nViewFocal++;
                            if (along > 0)
                            {
                                xa = -xa;
                                nViewFlip++;
                            }
                        }
                        else nViewRingOrder++;
                        // Lateral unit direction in plan, across the section line, used to measure
                        // how far points stray from the line.
                        var lat = Vector3d.CrossProduct(up, xa);
                        var toField = -xa;

                        var sec = new Point3d[pts.Count];
                        for (int k = 0; k < pts.Count; k++)
                        {
                            // Where the section line misses a ring's band segments, the ring's
                            // midpoint projected onto the line stands in, and the fallback is
                            // counted.
                            if (!SectionHit(pts[k], nv, closed, i, span, mids[0], xa, out sec[k]))
                            {
                                sec[k] = mids[0] + xa * ((mids[k] - mids[0]) * xa);
                                nSecFallback++;
                            }
                        }
                        // Largest lateral offset of any ring midpoint from the section line of
                        // this band.
                        double resid = 0;
                        for (int k = 0; k < pts.Count; k++)
                            resid = Math.Max(resid, Math.Abs((mids[k] - mids[0]) * lat));
                        tb.residLat = Math.Max(tb.residLat, resid);
                        var lastRing = pts[pts.Count - 1];
                        // Largest change of band width between the front ring and the last ring,
                        // over all bands of the tier.
                        tb.widthGrow = Math.Max(tb.widthGrow, Math.Abs(lastRing[i].DistanceTo(lastRing[j]) - pts[0][i].DistanceTo(pts[0][j])));
                        // Angle of the band's first front-ring vertex around the centroid, later
                        // used to order bands around the bowl.
                        tb.startAngle.Add(Math.Atan2(pts[0][i].Y - cy, pts[0][i].X - cx));
                        tb.bandOf.Add(band);

                        // The band's plan cutter from the full ring points, with CutMargin beyond
                        // the front and back rings.
                        var cut = CellCutter(pts, nv, closed, i, span, centre, CutMargin, out bool innerFlush);
                        if (cut != null && innerFlush) nCutInnerFlush++;
                        if (cut != null)
                        {
                            // Self-crossing cutters are kept but counted for the info line.
                            var selfX = Intersection.CurveSelf(new PolylineCurve(cut), BoolTol);
                            if (selfX != null && selfX.Count > 0) nCutSelfX++;
                            tb.bandCut[band] = cut;
                            var cutBox = BoundingBox.Empty;
                            foreach (var p in cut) cutBox.Union(p);
                            tb.bandBox[band] = cutBox;
                        }
                        tb.axisSkew = Math.Max(tb.axisSkew, RadialSkew(pts, i, centre));

                        // occupancy per row inside this band, and the eye shift toward the real seat backs
                        bool occKnown = cut != null;
                        // Occupancy is known only when a cutter exists; without one no row is ever
                        // marked empty.
                        var occ = new int[rowCount];
                        var eyeShift = new double[rowCount];
                        if (occKnown)
                        {
                            var box = tb.bandBox[band];
                            // Inclusive box test, written with negated comparisons so NaN
                            // coordinates pass to the exact polygon test.
                            bool InBox(Point3d p)
                            {
                                return !(p.X < box.Min.X) && !(p.X > box.Max.X) && !(p.Y < box.Min.Y) && !(p.Y > box.Max.Y);
                            }
                            var backOffs = new List<double>[rowCount];
                            foreach (var s in seats)
                            {
                                // Seats count toward a band only when their centre lies inside the
                                // band cutter in plan.
                                if (!InBox(s.Centre) || !PointInPolyXY(s.Centre, cut)) continue;
                                occ[s.Row]++;
                                // Offsets are measured against ring Row+1, the ring at the back of
                                // the seat's tread.
                                double off = BackOffset(rings[s.Row + 1], s.Back, xa);
                                if (!double.IsNaN(off)) (backOffs[s.Row] ??= new List<double>()).Add(off);
                            }
                            foreach (var u in wcUnits)
                                if (InBox(u.Pt) && PointInPolyXY(u.Pt, cut)) occ[u.Row]++;
                            for (int r = 0; r < rowCount; r++)
                            {
                                var offs = backOffs[r];
                                if (offs == null || offs.Count == 0) continue;
                                offs.Sort();
                                // Upper median of the seat-back offsets. With lengths in mm,
                                // offsets -3, 2, 4, 40 give 4, which is applied because it is not
                                // below EyeShiftTol.
                                double med = offs[offs.Count / 2];
                                if (Math.Abs(med) >= EyeShiftTol)
                                {
                                    eyeShift[r] = med;
                                    nEyeShift++;
                                }
                            }
                        }

                        // Eye, focal point and focal success per row, in world coordinates.
                        var eye = new Point3d[rowCount];
                        var focal = new Point3d[rowCount];
                        var fok = new bool[rowCount];
                        for (int r = 0; r < rowCount; r++)
                        {
                            double ez = tc.zs[r];
                            // On a platform tier, the row below the top looks from platform
                            // height, because the platform covers both rows.
                            bool raised = wcTierRows.Contains(t) && wcTop >= 1 && r == wcTop - 1;
                            if (raised)
                            {
                                ez = tc.zs[wcTop];
                                nWcRaised++;
                            }
                            // Raised rows ignore the seat-back shift.
                            double shift = raised ? 0 : eyeShift[r];
                            // The eye starts at the tread's back-ring section point, moves by the
                            // seat-back shift, rises to the tread height plus ve, and moves he
                            // toward the field.
                            eye[r] = sec[r + 1] + xa * shift + up * ez - xa * tc.he + up * tc.ve;
                            Point3d? f;
                            // ThroughCorner uses EffectiveFocal on the focal vertices; other modes
                            // go through FindFocal. Only the first error message is kept for the
                            // report.
                            if (fm == CmapCommon.FocalMode.ThroughCorner)
                                f = CmapCommon.EffectiveFocal(tc.focalVerts, eye[r], toField, up, tc.focalZ);
                            else
                            {
                                f = CmapCommon.FindFocal(fm, tc.focal.curve, tc.focalVerts, eye[r], toField, up, tc.focalZ, out string err);
                                if (err != null)
                                {
                                    nFocalErr++;
                                    if (focalErr1.Length == 0) focalErr1 = err;
                                }
                            }
                            fok[r] = f.HasValue;
                            focal[r] = f ?? Point3d.Unset;
                            // Tracks how far eyes and found focal points lie off the section line,
                            // as the sight_planar figure.
                            tb.sightDev = Math.Max(tb.sightDev, Math.Abs((eye[r] - mids[0]) * lat));
                            if (fok[r]) tb.sightDev = Math.Max(tb.sightDev, Math.Abs((focal[r] - mids[0]) * lat));
                        }
                        // Row 0's focal point of the tier's first band with one is logged once per
                        // tier.
                        if (fok[0] && focalLogged.Add(t))
                            focalInfo.Add($"t{t}({focal[0].X:F0},{focal[0].Y:F0},{focal[0].Z:F0})");
                        // Row 0's focal point per band feeds the effective focal line built in
                        // EmitCells.
                        if (fok[0]) tb.bandFocal[band] = focal[0];

                        // Section polyline of the band: the front point at the first height, then
                        // each tread's back point at its own height.
                        var prof = new List<Point3d>(rowCount + 1) { sec[0] + up * tc.zs[0] };
                        for (int r = 0; r < rowCount; r++) prof.Add(sec[r + 1] + up * tc.zs[r]);
                        tb.sections[band] = new PolylineCurve(prof);

                        // a row without a seat (and not part of a wheelchair platform) is empty
                        bool IsEmptyRow(int r)
                        {
                            // A row is empty only when occupancy is known and zero, and the row is
                            // not one of the two platform rows on a platform tier.
                            return occKnown && occ[r] == 0
                                && (!wcTierRows.Contains(t) || wcTop < 1 || (r != wcTop - 1 && r != wcTop));
                        }

                        for (int r = 0; r < rowCount; r++)
                        {
                            // Cell id of the form T<tier> R<row> A<i>-<j>, matching the band's
                            // axis label. The value starts as NaN.
                            var cell = new Cell { id = $"T{t + 1} R{r} A{i}-{j}", c = double.NaN, eye = eye[r], focal = focal[r] };
                            long key = Key(t, r, band);
                            // Rows are handled in ascending order, so row wcTop-1's cell already
                            // exists when the top platform row copies its value. If it is missing,
                            // the top row is EMPTY.
                            if (wcTierRows.Contains(t) && wcTop >= 1 && r == wcTop)
                            {
                                // rear half of a wheelchair platform carries the front half's value
                                if (cells.TryGetValue(Key(t, wcTop - 1, band), out var below) && below != null)
                                {
                                    cell.c = below.c;
                                    cell.status = below.status;
                                    cell.obstacle = below.obstacle;
                                    cell.eye = below.eye;
                                    cell.focal = below.focal;
                                    cell.railPt = below.railPt;
                                    nWcMirror++;
                                }
                                else
                                {
                                    cell.status = "EMPTY";
                                    nWcEmpty++;
                                }
                                cells[key] = cell;
                                continue;
                            }
                            // Empty rows carry no eye or focal point, so they draw no sightline.
                            if (IsEmptyRow(r))
                            {
                                cell.status = "EMPTY";
                                cell.eye = Point3d.Unset;
                                cell.focal = Point3d.Unset;
                                nSeatEmpty++;
                                cells[key] = cell;
                                continue;
                            }

                            // The row ahead is the nearest non-empty row in front. Skipping more
                            // than one row is counted as an obstacle skip.
                            int ahead = r - 1;
                            while (ahead >= 0 && IsEmptyRow(ahead)) ahead--;
                            if (ahead >= 0 && ahead < r - 1) nObsSkip++;

                            // Without a focal point there is no sightline, so the cell has no
                            // value.
                            if (!fok[r])
                            {
                                cell.status = "NA";
                                nDegenerate++;
                            }
                            else if (ahead < 0)
                            {
                                // The first seated row has no seat in front. Only a railing can
                                // give it a value; when one is found, its status becomes the
                                // railing value's class instead of FRONT.
                                cell.status = "FRONT";
                                var sight = CmapCommon.MakeSight(eye[r], focal[r], toField, up);
                                // Pitch point offset from the focal point, passed to the railing
                                // lookup.
                                var pitch = CmapCommon.PitchPointOffFocal(tc, focal[r], railReach);
                                bool lateral = false;
                                if (sight.ok && rails.TryNearest(in sight, eye[r], focal[r], up, railReach, t, pitch, out double rc, out Point3d rp, out lateral))
                                {
                                    cell.c = rc;
                                    cell.status = CmapCommon.ClassifyStatus(rc, MinC(t));
                                    cell.obstacle = "RAIL";
                                    cell.railPt = rp;
                                    nRailFront++;
                                }
                                else nFrontNoRail++;
                                if (lateral) nRailLateral++;
                            }
                            else
                            {
                                var sight = CmapCommon.MakeSight(eye[r], focal[r], toField, up);
                                double cv = double.NaN;
                                // Clearance against the eye of the row ahead decides whether the
                                // sightline is valid. Sightlines that could not be built count as
                                // Degenerate.
                                var verdict = sight.ok
                                    ? CmapCommon.Clearance(in sight, eye[r], focal[r], eye[ahead], up, out cv, out _)
                                    : CmapCommon.Verdict.Degenerate;
                                if (verdict == CmapCommon.Verdict.Ok)
                                {
                                    cell.c = cv;
                                    cell.status = CmapCommon.ClassifyStatus(cv, MinC(t));
                                    cell.obstacle = "SEAT";
                                    var pitch = CmapCommon.PitchPointOffFocal(tc, focal[r], railReach);
                                    bool lateral = false;
                                    if (sight.ok && rails.TryNearest(in sight, eye[r], focal[r], up, railReach, t, pitch, out double rc, out Point3d rp, out lateral))
                                    {
                                        // Railings with a value above optC are ignored. Others
                                        // replace the seat value only when they are tighter.
                                        if (rc > optC) nRailIgn++;
                                        else if (rc < cv)
                                        {
                                            cell.c = rc;
                                            cell.status = CmapCommon.ClassifyStatus(rc, MinC(t));
                                            cell.obstacle = "RAIL";
                                            cell.railPt = rp;
                                            nRailDom++;
                                        }
                                    }
                                    if (lateral) nRailLateral++;
                                }
                                else
                                {
                                    bool railTook = false;
                                    // When the row ahead falls behind or beyond the sightline
                                    // span, a railing at or below optC can still supply the value.
                                    if (sight.ok && (verdict == CmapCommon.Verdict.Behind || verdict == CmapCommon.Verdict.Beyond))
                                    {
                                        var pitch = CmapCommon.PitchPointOffFocal(tc, focal[r], railReach);
                                        bool lateral = false;
                                        if (rails.TryNearest(in sight, eye[r], focal[r], up, railReach, t, pitch, out double rc, out Point3d rp, out lateral))
                                        {
                                            if (rc > optC) nRailIgn++;
                                            else
                                            {
                                                cell.c = rc;
                                                cell.status = CmapCommon.ClassifyStatus(rc, MinC(t));
                                                cell.obstacle = "RAIL";
                                                cell.railPt = rp;
                                                nRailDom++;
                                                nRefusedRail++;
                                                railTook = true;
                                            }
                                        }
                                        if (lateral) nRailLateral++;
                                    }
                                    // Otherwise the cell has no value. Each failed verdict is
                                    // counted under its own kind.
                                    if (!railTook) cell.status = "NA";
                                    if (verdict == CmapCommon.Verdict.Behind) nBehind++;
                                    else if (verdict == CmapCommon.Verdict.Beyond) nBeyond++;
                                    else nDegenerate++;
                                }
                            }
                            cells[key] = cell;
                        }

                        // where the front row's sightline meets the field edge
                        var eyeAtFocal = CmapCommon.ProjectTo(eye[0], tc.focalZ, up);
                        // Field point: the front row's sightline crossing the focal curve's plane,
                        // or else the nearest hit of a ray from the eye, lowered to focal height,
                        // against the focal polygon.
                        Point3d? planeHit = CmapCommon.PlaneHit(tc.focal.curve, eye[0], toField, up);
                        double dist = planeHit.HasValue ? double.NaN : RayHitPolyXY(tc.focalVerts, eyeAtFocal, toField);
                        var fieldPt = planeHit ?? (double.IsNaN(dist) ? Point3d.Unset : eyeAtFocal + toField * dist);

                        // Band geometry is stored even when no cutter exists; cutPoly is then
                        // empty and parts and solids are not cut for it.
                        tb.bandGeom[band] = new BandGeom
                        {
                            xa = xa,
                            sec = sec,
                            eye = eye,
                            fpt = focal,
                            fok = fok,
                            cutPoly = cut ?? Array.Empty<Point3d>(),
                            fieldPt = fieldPt,
                            axisFrom = i,
                            axisTo = j,
                            axFrom0 = new Point3d(pts[0][i].X, pts[0][i].Y, 0),
                            axFrom1 = new Point3d(lastRing[i].X, lastRing[i].Y, 0),
                            axTo0 = new Point3d(pts[0][j].X, pts[0][j].Y, 0),
                            axTo1 = new Point3d(lastRing[j].X, lastRing[j].Y, 0)
                        };
                    }

                    // Bands are ordered by start angle, and the tier is kept only when it produced
                    // at least one band.
                    if (tb.startAngle.Count > 0)
                    {
                        var byAngle = Enumerable.Range(0, tb.startAngle.Count).OrderBy(k => tb.startAngle[k]).ToArray();
                        tb.sortedBand = byAngle.Select(k => tb.bandOf[k]).ToArray();
                        tiers[t] = tb;
                    }
                }
            }

            void SplitTopFaces()
            {
                swScan = new Stopwatch();
                swSplit = new Stopwatch();
                // Cache key: enabled flags, axis step and measured tier indices. A run on the same
                // BuildResult with another minimum C-value has the same key.
                string key = string.Join(",", (tierEnabled ?? new List<bool>()).Select(x => x ? "1" : "0"))
                    + "|" + step.ToString() + "|" + string.Join(",", tiers.Keys.OrderBy(x => x));
                bool had = _splitCache.TryGetValue(brd, out sc) && sc != null;
                // Hit only when an entry exists for this BuildResult and its key matches.
                // Otherwise the reason is recorded for the info line.
                splitCacheHit = had && sc.key == key;
                splitCacheWhy = splitCacheHit ? "" : had ? "key was=" + sc.key + " now=" + key : "new_brd";
                // A hit reuses the cached pieces dictionary and counters directly, without
                // scanning faces.
                if (splitCacheHit)
                {
                    pieces = sc.pieces;
                    nAllFaces = sc.nAllFaces;
                    nFacesSkipped = sc.nFacesSkipped;
                    nHoles = sc.nHoles;
                    nLedgeFaces = sc.nLedgeFaces;
                    nOffTierBodies = sc.nOffTierBodies;
                    nBoolFail = sc.nBoolFail;
                    nBoolRun = sc.nBoolRun;
                    nBoolExc = sc.nBoolExc;
                    nTopExc = sc.nTopExc;
                    topArea = sc.topArea;
                    paintedArea = sc.paintedArea;
                    // On a hit the top-face count is rebuilt as matched faces plus unmatched ones,
                    // the same as on a miss.
                    nTopFaces = sc.topsCount + sc.nFacesSkipped;
                }
                else
                {
                    // Matched tread faces with their tier, row and height.
                    var tops = new List<(BrepFace Face, int Tier, int Row, double Z)>();
                    double zMin = double.MaxValue;
                    double zMax = double.MinValue;
                    foreach (var kv in tiers)
                    {
                        if (brd.tread_z == null || kv.Key >= brd.tread_z.Count || brd.tread_z[kv.Key] == null) continue;
                        int n = Math.Min(kv.Value.rowCount, brd.tread_z[kv.Key].Count);
                        for (int r = 0; r < n; r++)
                        {
                            double z = brd.tread_z[kv.Key][r];
                            if (z < zMin) zMin = z;
                            if (z > zMax) zMax = z;
                        }
                    }
                    // With no heights at all, zMin stays above zMax and no face can be called a
                    // ledge.
                    bool zRange = zMin <= zMax;

                    swScan.Start();
                    // Body tiers are used only when the tier list runs parallel to the bodies;
                    // otherwise every face is matched over all tiers.
                    bool byTier = brd.stand_tier != null && brd.stand_tier.Count == brd.stand_breps.Count;
                    for (int b = 0; b < brd.stand_breps.Count; b++)
                    {
                        var body = brd.stand_breps[b];
                        if (body == null) continue;
                        int bodyTier = byTier ? brd.stand_tier[b] : -1;
                        // Bodies of tiers that produced no bands are skipped whole.
                        if (bodyTier >= 0 && !tiers.ContainsKey(bodyTier))
                        {
                            nOffTierBodies++;
                            continue;
                        }
                        foreach (BrepFace face in body.Faces)
                        {
                            nAllFaces++;
                            if (!IsTopFace(face, up, out double fz, ref nTopExc)) continue;
                            // Faces from a body with a known tier may match only that tier's rows.
                            if (ResolveRow(brd.tread_z, tiers, fz, out int tier, out int row, bodyTier))
                            {
                                tops.Add((face, tier, row, fz));
                                continue;
                            }
                            // faces outside the tread height range are ledges, not treads
                            if (zRange && (fz < zMin - ZMatchTol || fz > zMax + ZMatchTol))
                            {
                                nLedgeFaces++;
                                continue;
                            }
                            // Faces inside the tread height range that match no row are counted.
                            // Up to six of them are sampled with the gap to the nearest tread_z
                            // height.
                            nFacesSkipped++;
                            if (zdiagList.Count < 6 && brd.tread_z != null)
                            {
                                double nearest = double.NaN;
                                double best = double.MaxValue;
                                foreach (var zs in brd.tread_z)
                                {
                                    if (zs == null) continue;
                                    foreach (double tz in zs)
                                    {
                                        double d = Math.Abs(tz - fz);
                                        if (d < best)
                                        {
                                            best = d;
                                            nearest = tz;
                                        }
                                    }
                                }
                                zdiagList.Add($"{fz:F2}(Δ{fz - nearest:+0.00;-0.00})");
                            }
                        }
                    }
                    swScan.Stop();

                    // Faces are processed by index, so results from parallel work are placed back
                    // in the same order.
                    int h = tops.Count;
                    var faceLoops = new (Curve Outer, List<Curve> Inners)[h];
                    var faceKey = new (ulong, ulong)[h];
                    var tierFps = new Dictionary<int, (ulong, ulong)>();
                    // Tier fingerprints are computed once and shared by every face of the tier.
                    foreach (var kv in tiers) tierFps[kv.Key] = TierFp(kv.Value);

                    swSplit.Start();
                    // Loops and fingerprints are computed in parallel. Each index writes only its
                    // own slot, and cells is only read here.
                    Parallel.For(0, h, i =>
                    {
                        faceLoops[i] = FaceLoops(tops[i].Face);
                        faceKey[i] = FaceFp(tierFps[tops[i].Tier], tiers[tops[i].Tier], tops[i].Tier, tops[i].Row, tops[i].Z,
                            up, cells, faceLoops[i].Outer, faceLoops[i].Inners);
                    });

                    var faceRes = new FaceSplit[h];
                    var faceHit = new bool[h];
                    long gen;
                    lock (_faceSplitLock)
                    {
                        // Each run bumps the generation, and every cache hit is stamped with it so
                        // eviction below keeps faces still in use.
                        gen = ++_faceSplitGen;
                        for (int i = 0; i < h; i++)
                        {
                            if (_faceSplit.TryGetValue(faceKey[i], out var cached))
                            {
                                cached.lastGen = gen;
                                faceRes[i] = cached;
                                faceHit[i] = true;
                                nFaceCacheHit++;
                            }
                        }
                    }

                    var faceSt = new SplitStats[h];
                    var faceThrew = new bool[h];
                    // Only cache misses are split. Each face gets its own pieces dictionary and
                    // statistics, so parallel tasks share nothing they write.
                    Parallel.For(0, h, i =>
                    {
                        if (faceHit[i]) return;
                        var facePieces = new Dictionary<long, List<(Curve Outer, List<Curve> Inners, double Z)>>();
                        var st = new SplitStats();
                        var fs = new FaceSplit { pieces = facePieces, lastGen = gen };
                        try
                        {
                            var res = SplitFaceIntoCells(faceLoops[i].Outer, faceLoops[i].Inners, tiers[tops[i].Tier],
                                tops[i].Tier, tops[i].Row, tops[i].Z, up, cells, facePieces, st);
                            fs.holes = res.Holes;
                            fs.fails = res.Fails;
                            fs.faceArea = res.FaceArea;
                            fs.cellArea = res.CellArea;
                            fs.boolRun = res.BoolRun;
                        }
                        catch
                        {
                            // A face whose split threw counts one failure and is not cached.
                            fs.fails++;
                            faceThrew[i] = true;
                        }
                        fs.nExc = st.nExc;
                        fs.outerCount = st.outerMax;
                        faceSt[i] = st;
                        faceRes[i] = fs;
                    });
                    swSplit.Stop();
                    nFaceCacheTotal = h;

                    lock (_faceSplitLock)
                    {
                        // Only faces split without any exception are stored, so a transient
                        // failure is retried on the next run.
                        for (int i = 0; i < h; i++)
                            if (!faceHit[i] && !faceThrew[i] && faceRes[i].nExc == 0)
                                _faceSplit[faceKey[i]] = faceRes[i];
                        // Entries unused for more than FaceSplitKeepGens runs are removed after
                        // the loop, since entries cannot be removed while the dictionary is
                        // enumerated.
                        List<(ulong, ulong)> stale = null;
                        foreach (var kv in _faceSplit)
                            if (kv.Value.lastGen < gen - FaceSplitKeepGens)
                                (stale ??= new List<(ulong, ulong)>()).Add(kv.Key);
                        if (stale != null)
                            foreach (var k in stale) _faceSplit.Remove(k);
                    }

                    // Face results are merged in face order, so pieces for one key keep the order
                    // of their faces.
                    for (int i = 0; i < h; i++)
                    {
                        var fs = faceRes[i];
                        // Cache hits have no statistics object; only their outer vertex count
                        // reaches the split statistics.
                        if (faceSt[i] != null) splitStats.Absorb(faceSt[i]);
                        else if (fs.outerCount > splitStats.outerMax) splitStats.outerMax = fs.outerCount;
                        nHoles += fs.holes;
                        nBoolFail += fs.fails;
                        nBoolRun += fs.boolRun;
                        topArea += fs.faceArea;
                        paintedArea += fs.cellArea;
                        foreach (var kv in fs.pieces)
                        {
                            if (!pieces.TryGetValue(kv.Key, out var lst))
                                pieces[kv.Key] = lst = new List<(Curve Outer, List<Curve> Inners, double Z)>();
                            lst.AddRange(kv.Value);
                        }
                    }
                    // Ledge faces are left out of the top-face count.
                    nTopFaces = tops.Count + nFacesSkipped;
                    nBoolExc = splitStats.nExc;
                    // The old entry is removed first, because adding an existing key to a
                    // ConditionalWeakTable throws.
                    _splitCache.Remove(brd); _splitCache.Add(brd, new SplitCache
                    {
                        key = key,
                        pieces = pieces,
                        nAllFaces = nAllFaces,
                        nFacesSkipped = nFacesSkipped,
                        nHoles = nHoles,
                        nLedgeFaces = nLedgeFaces,
                        nOffTierBodies = nOffTierBodies,
                        nBoolFail = nBoolFail,
                        nBoolRun = nBoolRun,
                        nBoolExc = nBoolExc,
                        nTopExc = nTopExc,
                        topArea = topArea,
                        paintedArea = paintedArea,
                        prevSplitMs = swSplit.Elapsed.TotalMilliseconds,
                        topsCount = tops.Count
                    });
                }

                // painted is set before the warning checks, so the later steps always have a set,
                // possibly empty.
                painted = new HashSet<long>(pieces.Keys);
                if (nTopFaces == 0)
                {
                    w.Add(CmapCommon.Warn("WARNING", "M214", "No upward tread faces were found in the bowl bodies, so nothing could be colored. Check that Stand 3D Plus actually produced Stand Breps."));
                    return;
                }
                if (painted.Count == 0)
                {
                    w.Add(CmapCommon.Warn("WARNING", "M215", $"Found {nTopFaces} upward faces but none matched a tread height - the map is empty. "
                        + "Heights in the bodies and in tread_z disagree."));
                    return;
                }
                // Faces of tiers without bands cannot match, so M218 is raised only when every
                // section tier produced bands.
                if (nFacesSkipped > 0 && tiers.Count == secs.Count)
                {
                    w.Add(CmapCommon.Warn("WARNING", "M218", $"{nFacesSkipped:N0} of {nTopFaces:N0} upward faces sit at a height that matches no tread row, "
                        + "so those treads are neither colored nor counted."));
                }
            }

            // A band whose section line hits none of its painted treads carries no value.
            void FindMissBands()
            {
                foreach (var kv in tiers)
                {
                    int t = kv.Key;
                    var tb = kv.Value;
                    foreach (var bkv in tb.bandGeom)
                    {
                        int band = bkv.Key;
                        var bg = bkv.Value;
                        if (bg == null) continue;
                        // Same row limit as BuildSectionData, so the cached hit results cover
                        // exactly the rows it draws.
                        int n = Math.Min(tb.zs.Count, Math.Max(0, bg.sec.Length - 1));
                        if (n < 1) continue;
                        int nPainted = 0;
                        for (int r = 0; r < n; r++)
                            if (painted.Contains(Key(t, r, band))) nPainted++;
                        if (nPainted == 0) continue;
                        bool anyHit = false;
                        for (int r = 0; r < n; r++)
                        {
                            bool hit = CutHitsTread(pieces.TryGetValue(Key(t, r, band), out var lst) ? lst : null, bg.sec[r], bg.sec[r + 1]);
                            cutHitCache[Key(t, r, band)] = hit;
                            anyHit |= hit;
                        }
                        // A band is a miss only when it has painted treads and none is hit. Tier
                        // 1, band 12 gives the key 100012.
                        if (!anyHit) missBands.Add(t * 100000L + band);
                    }
                }
            }

            void EmitCells()
            {
                swHatch = new Stopwatch();
                // Plan data records the representative minimum and the per-tier minimums, and the
                // legend scheme when one is wired.
                cmd = new CmapPlanData { producer = "ANALYSIS-005", map_kind = "TREAD", srd = sr, min_c = MinCRep(), optimal_c = optC, gradient = gradient };
                cmd.metadata["min_c_by_tier"] = new Dictionary<int, double>(minCByTier);
                if (scheme != null) cmd.metadata["legend"] = scheme;
                var toPlan = Transform.PlanarProjection(Plane.WorldXY);

                // Sorted keys give output ordered by tier, row and band, so runs on the same input
                // list cells in the same order.
                foreach (long key in painted.OrderBy(k => k))
                {
                    // Pieces without a measured cell are counted and left undrawn.
                    if (!cells.TryGetValue(key, out var cell) || cell == null)
                    {
                        nPieceNoCell++;
                        continue;
                    }
                    int t = TierOf(key);
                    int band = BandOf(key);
                    if (!tally.ContainsKey(t))
                    {
                        tally[t] = new CmapCommon.Tally();
                        frontCount[t] = 0;
                        naCount[t] = 0;
                        bandCount[t] = 0;
                    }
                    // On a miss band, every non-EMPTY cell loses its value, obstacle, eye and
                    // focal point and is shown as NA.
                    bool miss = missBands.Contains(t * 100000L + band) && cell.status != "EMPTY";
                    string status = miss ? "NA" : cell.status;
                    double c = miss ? double.NaN : cell.c;
                    string obstacle = miss ? "" : cell.obstacle;
                    var eye = miss ? Point3d.Unset : cell.eye;
                    var focal = miss ? Point3d.Unset : cell.focal;
                    // Colour depends on status, obstacle (SEAT when none), value, the tier's
                    // minimum, the optimal value and the scheme.
                    var color = CmapCommon.ColorFor(status, string.IsNullOrEmpty(obstacle) ? "SEAT" : obstacle, c, MinC(t), optC, gradient, scheme);

                    var lst = pieces[key];
                    int drawn = 0;
                    for (int r = 0; r < lst.Count; r++)
                    {
                        swHatch.Start();
                        // One hatch per piece. A rejected boundary is counted and leaves no entry
                        // in any output list.
                        var hatch = CmapCommon.MakeHatch(lst[r].Outer, lst[r].Inners, lst[r].Z, up, color, hatchPatternIndex);
                        swHatch.Stop();
                        if (hatch == null)
                        {
                            nHatchFail++;
                            continue;
                        }
                        outCells.Add(hatch);
                        outColors.Add(color);
                        outOutlines.Add(lst[r].Outer.DuplicateCurve());
                        outC.Add(CmapCommon.Round6(c));
                        outStatus.Add(status);
                        outEyes.Add(eye);
                        outFocal.Add(focal);
                        // A sightline is output only when both eye and focal point exist;
                        // otherwise null keeps the list aligned.
                        outSight.Add(eye.IsValid && focal.IsValid ? new LineCurve(eye, focal) : null);

                        // Plan items store copies flattened to world XY, so the hatched 3D pieces
                        // stay at their tread heights.
                        var outer = lst[r].Outer.DuplicateCurve();
                        outer.Transform(toPlan);
                        var holes = new List<Curve>();
                        foreach (var hc in lst[r].Inners)
                        {
                            var hole = hc.DuplicateCurve();
                            hole.Transform(toPlan);
                            holes.Add(hole);
                        }
                        // Row comes from the key's middle part. A cell split into several pieces
                        // gets ids with " #1", " #2" and so on.
                        cmd.items.Add(new CmapPlanItem
                        {
                            kind = "CELL",
                            tier = t,
                            row = (int)(key / 100000L % 100000L),
                            id = lst.Count > 1 ? $"{cell.id} #{r + 1}" : cell.id,
                            c = CmapCommon.Round6(c),
                            status = status,
                            obstacle = obstacle,
                            outer = outer,
                            holes = holes
                        });
                        drawn++;
                    }
                    // Cells whose pieces all failed to hatch are not counted in the tally or band
                    // count.
                    if (drawn == 0) continue;

                    if (status == "EMPTY") nEmptyPainted++;
                    if (miss) nMissNa++;
                    // FRONT and NA are counted apart. Every other status, EMPTY included, goes to
                    // the tally with its value.
                    if (status == "FRONT") frontCount[t]++;
                    else if (status == "NA") naCount[t]++;
                    else tally[t].Add(status, c);

                    long bandKey = t * 100000L + band;
                    if (sectionEmitted.Add(bandKey))
                    {
                        bandCount[t]++;
                        // A band's section polyline is output once, on the first painted cell of
                        // that band.
                        if (tiers[t].sections.TryGetValue(band, out var section))
                        {
                            outSections.Add(section);
                            outSectionTier.Add(t);
                        }
                    }
                }

                // Builds one effective focal line per tier through the bands' row-0 focal points
                // in angle order.
                foreach (var kv in tiers.OrderBy(x => x.Key))
                {
                    var tb = kv.Value;
                    var line = new List<Point3d>();
                    foreach (int band in tb.sortedBand)
                    {
                        if (!tb.bandFocal.TryGetValue(band, out var fp)) continue;
                        // Focal points closer than EffCurveDedup to the last kept one are
                        // skipped. Fewer than three points give no line, and the line is closed
                        // only when the focal curve is.
                        if (line.Count > 0 && line[line.Count - 1].DistanceTo(fp) < EffCurveDedup) continue;
                        line.Add(fp);
                    }
                    // Fewer than three points give no line for the tier.
                    if (line.Count < 3) continue;
                    // The line is closed back to its start only when the tier's focal curve is
                    // closed and the ends differ.
                    if (line[0].DistanceTo(line[line.Count - 1]) > CmapCommon.GeomTol && tb.focalClosed) line.Add(line[0]);
                    effCurves.Add(new PolylineCurve(line));
                    effTiers.Add(kv.Key);
                }
            }

            void BuildCsdAndReport()
            {
                // Times BuildSectionData alone for csd_ms in the info line.
                var sw = Stopwatch.StartNew();
                csd = BuildSectionData(tiers, cells, painted, sr, vmd, rld, up, w,
                    pieces, cutHitCache,
                    out int nHiddenRows, out int nParts, out double frameDev,
                    out int nTierAbsent, out int nTierAllHidden, out int nPartsSuppressed,
                    out int nWcFlattened, out int nProfileGap, out int nProfileDrop, out int nFieldMiss,
                    out int nRailCut, out int nVomCut, out int nPartNoTier, out string perf);
                csd.metadata["min_c_by_tier"] = new Dictionary<int, double>(minCByTier);
                sw.Stop();

                if (nHatchFail > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M217", $"{nHatchFail:N0} tread piece(s) could not be filled with color - they are missing from the map "
                        + "and from the pass rate."));
                if (nFieldMiss > 0)
                    w.Add(CmapCommon.Warn("HINT", "M261", $"{nFieldMiss:N0} section(s) have no pitch-edge crossing mark, so only the focal mark is drawn there. "
                        + "Wire a real focal line into focal_curve to get both marks."));
                int nCells = cells.Count;
                // Cells measured but without a piece stand where the bowl has no tread. They are
                // reported but not coloured.
                int nDropped = nCells - painted.Count;
                if (nDropped > 0)
                    w.Add(CmapCommon.Warn("INFO", "M216", $"{nDropped:N0} of {nCells:N0} measured cells sit where the bowl has no tread - vomitories, "
                        + "entrance openings and shape cuts. They are not colored and not counted."));
                // The split between N/A and railing values uses nRefusedRail, the rows where a
                // railing replaced an out-of-span seat result.
                if (nBehind > 0 || nBeyond > 0)
                    w.Add(CmapCommon.Warn("INFO", "M220", $"{nBehind + nBeyond:N0} bands resolved the row in front outside the sightline span - "
                        + (nRefusedRail == 0 ? "reported as N/A."
                            : $"{nBehind + nBeyond - nRefusedRail:N0} reported as N/A, {nRefusedRail:N0} carry the value of the railing in front instead.")));
                if (nDegenerate > 0)
                    w.Add(CmapCommon.Warn("INFO", "M221", $"{nDegenerate:N0} bands have no usable sightline (focus unavailable, or the eye sits directly above it)."));
                if (step > 1)
                    w.Add(CmapCommon.Warn("INFO", "M230", $"axis_step={step}: one representative section is measured per {step} axis gaps and painted across "
                        + "all of them. The map is complete but coarser - drop to 1 before judging a result."));
                w.Add(CmapCommon.Warn("INFO", "M240", "Band values are a one-section approximation. In curved zones they will differ from C-value Seat, which measures the real eye-to-eye distance - use Seat to decide."));
                if (focalStub)
                    w.Add(CmapCommon.Warn("WARNING", "M250", "The chain carries a single focal point, not a focal line, so every band aims at the same point. Wire a real focal line into Focal Curve - the Focal Curve output of Field (the field outline lifted to focal height) is the usual one - to aim each band at its own nearest point."));
                foreach (var kv in tiers.OrderBy(x => x.Key))
                {
                    // Tiers whose section lines stray far from tread centres, or whose bands widen
                    // a lot, get an INFO note with both figures.
                    if (kv.Value.residLat > Units.L(100) || kv.Value.widthGrow > Units.L(1000))
                        w.Add(CmapCommon.Warn("INFO", "M222", $"Tier {kv.Key + 1}: the real tread centers sit up to {kv.Value.residLat:F0}{Units.Label} off the band section "
                            + $"line, and a band widens by up to {kv.Value.widthGrow:F0}{Units.Label} from its front row to its back row. "
                            + "Every sightline in a band is measured on that one line, so this is how much real shape it stands in for."));
                }

                // Report lines: the pass mark, two lines per tallied tier, then three fixed notes
                // on the method.
                report = new List<string>
                {
                    $"Pass mark: C {MinCText()} or more passes, {Units.Fmt(optC)} or more is optimal."
                    + $" {nDropped:N0} of {nCells:N0} measured cells sit where the bowl has no tread, so they carry no value."
                };
                foreach (int t in tally.Keys.OrderBy(x => x))
                {
                    report.Add($"Tier {t + 1} | bands {bandCount[t]:N0} | {tally[t].Describe("obstacle=SEAT")}");
                    report.Add($"Tier {t + 1} | front row {frontCount[t]:N0} | no value {naCount[t]:N0} | each band is measured on one section line that the real tread centers sit up to {Units.Fmt(tiers[t].residLat)} away from, and the band widens by up to {Units.Fmt(tiers[t].widthGrow)} "
                        + "from its front row to its back row");
                }
                report.Add("Only treads the bowl actually has are colored and counted - cut away treads carry no value.");
                report.Add("Pass rate counts only bands with a value (OK+POOR+BLOCKED). FRONT/N-A are excluded.");
                report.Add("Approximation: one section per band. C-value Seat is the reference when the two disagree.");

                // The pass rate uses only cells the tally can evaluate, summed over tiers.
                int nEval = tally.Values.Sum(x => x.Evaluable);
                int nOk = tally.Values.Sum(x => x.ok);
                var byTier = tiers.OrderBy(x => x.Key).ToList();

                // Single diagnostic line with counts, timings, cache state, thresholds and section
                // figures. Each bracketed note explains the count before it.
                info = $"ANALYSIS-005: painted={painted.Count:N0}/{nCells:N0} cells (dropped {nDropped:N0} = no tread)"
                    + $" | bands={sectionEmitted.Count:N0} tiers={tally.Count} top_faces={nTopFaces}/{nAllFaces} ledge_z={nLedgeFaces} offtier_bodies={nOffTierBodies} unmatched_z={nFacesSkipped}"
                    + (zdiagList.Count > 0 ? " unmatched_sample=[" + string.Join(" ", zdiagList) + "]" : "")
                    + $" hatches={outCells.Count:N0} outlines={outOutlines.Count:N0} holes={nHoles} split_fail={nBoolFail} bool_exc={nBoolExc} bool_run={nBoolRun:N0}"
                    + (nHatchFail > 0 ? $" hatch_fail={nHatchFail}" : "")
                    + (nTopExc > 0 ? $" top_face_exc={nTopExc}" : "")
                    + $" | measure_ms={swMeasure.Elapsed.TotalMilliseconds:F0} scan_ms={swScan.Elapsed.TotalMilliseconds:F0} split_ms={swSplit.Elapsed.TotalMilliseconds:F0}"
                    + $" hatch_ms={swHatch.Elapsed.TotalMilliseconds:F0} csd_ms={sw.Elapsed.TotalMilliseconds:F0} csd[{perf}]"
                    + " split[" + (splitCacheHit ? "cache hit" : splitStats.Line()) + "]"
                    + (nPieceNoCell > 0 ? $" piece_no_cell={nPieceNoCell}" : "")
                    + " split_cache=" + (splitCacheHit ? $"hit(saved≈{sc.prevSplitMs:F0}ms)" : $"miss({splitCacheWhy}; face hit {nFaceCacheHit}/{nFaceCacheTotal})")
                    + $" | axis_step={step} color={(gradient ? "GRADIENT" : "BAND")}"
                    + $" | pass {nOk:N0}/{nEval:N0} ({(nEval > 0 ? nOk * 100.0 / nEval : 0.0):F1}%)"
                    + " | min_c " + string.Join(" ", tally.Keys.OrderBy(x => x).Select(x =>
                        $"t{x}={(tally[x].Evaluable > 0 ? tally[x].values.Min().ToString("F1") : "n/a")}"))
                    + $" | up=({up.X:F6},{up.Y:F6},{up.Z:F6})"
                    + " | focal_src=" + (focalOverrideUsed ? "input focal_curve" : "chain (section)")
                    + (focalStub ? " [POINT ONLY - not a line]" : "")
                    + $" | focal_mode={fm}{(nFocalErr > 0 ? $" focal_err={nFocalErr}({focalErr1})" : "")}"
                    + " | eye " + string.Join(" ", eyeInfo)
                    + " | focal " + string.Join(" ", focalInfo)
                    + " | residual " + string.Join(" ", byTier.Select(x => $"t{x.Key}(off_sec={x.Value.residLat:F1},width_grow={x.Value.widthGrow:F0})"))
                    + " | sight_planar " + string.Join(" ", byTier.Select(x => $"t{x.Key}={x.Value.sightDev:F3}{Units.Label}"))
                    + " | axis_skew " + string.Join(" ", byTier.Select(x => $"t{x.Key}={x.Value.axisSkew:F0}{Units.Label}"))
                    + " (cut=AXIS_LINE)"
                    + $" | area painted={paintedArea / Units.A(1e6):F1}m2 top={topArea / Units.A(1e6):F1}m2"
                    + $" ({(topArea > 0 ? paintedArea * 100.0 / topArea : 0.0):F2}%) cut_selfx={nCutSelfX} cut_in_flush={nCutInnerFlush}"
                    + $" sec_fallback={nSecFallback} (section=AXIS_MEAN)"
                    + $" view[focal={nViewFocal} flip={nViewFlip} ring_order={nViewRingOrder}]"
                    + $" | csd sections={csd.sections.Count:N0} rows={csd.sections.Sum(x => x.rows.Count):N0}"
                    + $" hidden_rows={nHiddenRows:N0} tier_absent={nTierAbsent:N0}"
                    + (ringTrimNotes.Count > 0 ? " ring_trim[" + string.Join(" ", ringTrimNotes) + "]" : "")
                    + $" tier_hidden_skip={nTierAllHidden:N0}(cut misses every tread - tier left out of that section)"
                    + $" miss_bands={missBands.Count:N0} miss_na={nMissNa:N0}(cells left without value - the band line misses them)"
                    + $" parts={nParts:N0}"
                    + $" parts_cut[rail={nRailCut:N0} vom={nVomCut:N0}]"
                    + (nPartNoTier > 0 ? $" part_no_tier={nPartNoTier:N0}(no tier number - left off the sections)" : "")
                    + " parts_suppressed=" + (DiagOn ? nPartsSuppressed.ToString("N0") : "off(ANTLION_CMAP_DIAG)")
                    + "(footprint rects stay off - real solids are cut instead)"
                    + $" wc_flat_treads={nWcFlattened:N0}(top 2 rows) profile_gaps={nProfileGap:N0}(cut off tread)"
                    + $" profile_drop={nProfileDrop:N0} field_pt_miss={nFieldMiss:N0}"
                    + $" | wc[mirrored={nWcMirror:N0}(rear half = wcRow-1 value) empty={nWcEmpty:N0}] wc_eye_raised={nWcRaised:N0}(wcRow-1 to platform level)"
                    + $" | seats[empty_painted={nEmptyPainted:N0}(tread with no seat, drawn gray) empty_all={nSeatEmpty:N0}(incl. no tread) eye_shift={nEyeShift:N0}(eye on the real seat back) obstacle_skip={nObsSkip:N0}(nearest seated row 2+ ahead)]"
                    + (nOccSeatOut + nOccWcOut > 0 ? $" occ_out_seat={nOccSeatOut:N0} occ_out_wc={nOccWcOut:N0}(row outside the rings - not in occupancy)" : "")
                    + $" frame_dev={frameDev:F4}deg"
                    + $" vom3d={(vmd != null ? "in SRD" : "none")} rail[src={rails.Source} vom_walls={rails.VomWalls} front={nRailFront} front_norail={nFrontNoRail} dom={nRailDom} ign={nRailIgn} lateral={nRailLateral} pitch_clear={rails.PitchClearSkips} check={(railCheck ? "on" : "off")}]"
                    + $" | thresholds min={MinCText()} opt={optC:F0} min_src={minCSrc}"
                    + " | " + CmapCommon.CsdDigestLine(csd.sections);
            }
        }
    }
}
