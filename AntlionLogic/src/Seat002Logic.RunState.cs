/*
 * Holds all the state of one seat-placement run over the stand tiers. The constructor only stores
 * the raw inputs. Run calls Prepare to reset the counters, apply defaults and pre-expand the
 * vomitory curves of every branch. It then sends each non-null tier through a fixed sequence of
 * phases that talk to each other through the per-tier fields, and Finish builds the result tuple.
 * Run-level lists grow across tiers, while the per-tier fields are overwritten for each tier, so
 * the phases within RunTier must keep their order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic;

public partial class Seat002Logic
{
    private sealed partial class Seat2Run
    {
        /// <summary>
        /// These are the constructor inputs and are never modified; Prepare derives the values
        /// actually used (seatW, seatD, maxBoth, sMin, aisleW, wcW, wcD, aisleSideList) from them,
        /// substituting defaults where an input is unset.
        /// </summary>
        readonly List<Antlion.Contract.StandSection> sections;
        readonly Antlion.Contract.Axis axis;
        readonly Antlion.Contract.Stand2DResult stand2d;
        /// <summary>
        /// Each tree holds one branch per tier, and the branch index is read as the tier index;
        /// Prepare warns about non-empty branches past the last tier.
        /// </summary>
        readonly List<List<Curve>> vomTree, aisleTree, seatTree, wcTree;
        readonly double seatWidth, seatDepth, aisleWidth, maxRiserStep, wcRatioTarget, wcWidth, wcDepth;
        readonly int seatMaxBoth, seatMin;
        readonly List<int> aisleSide;
        readonly bool aisleSplit;
        readonly VomitoryResult vdIn;

        // -- per-phase stopwatch ticks
        long tkStart, tkExtSum, tkJudgeSum, tkRegionSum, tkPlaceSum;
        /// <summary>
        /// These sums hold Stopwatch timestamp differences and are reset to zero in Prepare, so
        /// each run reports only its own time.
        /// </summary>
        long tkAisleSum, tkVomSum, tkStepSum, tkCellSum, tkChainSum, tkWcSum;
        // -- per-tier mark ticks
        long tkT0, tkE2, tkE3, tkE4, tkE5, tkR0;
        List<string> warnings, seatDebug;
        bool dbgOn, stepsGivenT;
        List<int> seatTier, seatRow, judgedRow;
        List<bool> seatPoor;
        List<(double originX, double originY, double length, double zCenter, double lx, double ly, double riser)> pendingRects;
        List<Curve> aisleStepRects;
        List<int> aisleStepTier, aisleStepRow, aisleStepSub, aisleStepN;
        List<Curve> vomApplied;
        List<int> vomAppliedTier;
        List<Curve> wcPlatformRects, wcUnitRects;
        List<int> wcPlatformTier, wcUnitTier;
        /// <summary>
        /// These counters are one-slot arrays, except failCnt (three slots) and jogClearCnt (two),
        /// and are allocated fresh in Prepare.
        /// </summary>
        int[] wcUnitCount;
        int[] failCnt;
        int[] wcBlockCnt;
        int[] wpMissCnt;
        double wcW, wcD, seatW, seatD, aisleW;
        int maxBoth, sMin;
        List<int> aisleSideList;
        List<bool> judgedPoorFlags;
        List<Plane> judgedPlanes;
        List<Curve> judgedRects, judgedGood, judgedPoor;
        List<int> judgedTier;
        List<double> judgedW, judgedD;
        List<SeatAisleAxis> allAxes;
        // JUDGE counters
        int nJudgeTiers, nJudgeOver, nJudgeUnder, nSeatJudged, judgedPoorTotal;
        /// <summary>
        /// This is the tier list taken straight from stand2d; Run visits it in order, and its null
        /// entries only increment nTierNull.
        /// </summary>
        List<Stand2DTier> s2t;
        List<string> axisTypes;
        int nTreadTotal, nVomTotal, nAisleTotal, nRectAisleTotal;
        int nTierRun, nNoInput, nBandSkip, nTierNull, nBandNoRecT;

        // -- per-tier state
        int ti, aisleS;
        bool judgeMode;
        List<Curve> tVoms, tAisleRaw, tSeats, tWcs, tAisles, tZeros;
        List<Point3d> front, ring1, ringDec;
        List<List<Point3d>> ringsAll;
        int nRef, nSeg, nTreadsAll, jDec, nRingBad;
        bool isClosed;
        double fcx, fcy;
        RingGeo geoFront, geo1;
        RingGeo[] geoAll;
        List<int> segIndices, vomIdx;
        List<Curve> vomRects;
        int? startTread, endTread;
        Dictionary<int, (double, double, double, double)> vomPts;
        double vomW;
        bool hasNonVom, decVom;
        Dictionary<int, string> tmap;
        List<SeatLogic.AisleAxis> tierAisleAxes, userAxes;
        int nDiag;
        List<int> diagSegs;
        double[] cum1;
        int nAcVomT, nRectParse, nRectMiss, nRectPick, nRectVomClash;
        double rectMissLo, rectMissHi;
        int nVomYield;
        List<(List<(double x, double y)> pts, double ax, double ay, int jFrom, int jTo, double arcA, double seatLen, (double e, int j) top)> cells;
        int nWcAccepted;
        List<List<(double, double)>> wcBlockQuadsT;
        bool hasCustomWc;
        List<(int, int, (double, double, double, double)?, (double, double, double, double)?, bool, bool, int, int, SeatLogic.AisleAxis, SeatLogic.AisleAxis)> finalRegions;
        List<int> vomGroupOut, vomStRowOut, vomEndRowOut;
        List<List<int>> vomKindOut;
        int[] barBlockCnt, entryBlockCnt, aisleBlockCnt, vomBlockCnt;
        Dictionary<int, List<List<(double, double)>>> vomQuadsAll;
        int nVomCell;
        int[] aisleClearCnt, overlapDropCnt, jogClearCnt;
        int nEntryNoEdge;
        Dictionary<int, List<List<(double, double)>>> barQuadsAll, entryCoreAll;
        int nEntryCell, nGroupTotal, nBarTotal, nUTotal;
        /// <summary>
        /// Prefix sums of band-kind vomitory curves per branch, where bandBase[bi] counts the bands
        /// in all branches before bi. For example, branches holding 2, 0 and 3 bands give [0, 2, 2,
        /// 5].
        /// </summary>
        int[] bandBase;
        int nStripTotal;
        /// <summary>
        /// Per branch, one expanded entry (parts, kind) for each input curve in branch order, null
        /// curves included, so indices match vomTree.
        /// </summary>
        List<(List<(Curve, bool[])>, int)>[] vomExp;
        List<BandEndInfo> bandEnds;
        HashSet<int> completeTiers, seatTiers;
        List<int> vomRectGroup;
        List<Curve> barRectsT;
        List<int> barGroupT;
        List<List<(double, double)>> barQuadsT;
        List<int[]> vomKindT, barKindT;
        List<List<(double, double)>> entryQuadsT, entryCoreT;
        List<((double, double), (double, double), double, double, double, double, double, int)> entryBandsT;
        List<(List<(double, double)>, int, int)> bandSideT;
        List<List<(double, double)>> aisleQuadsT, vomQuadsT;
        List<int> stRowsT, endRowsT, barStRowT, barEndRowT;
        List<(int, int, int)> stackRowsT;
        Dictionary<int, List<(int, int)>> vomRowsBySeg;
        const int BandBoth = 0;

        /// <summary>
        /// True only when the current tier has user vomitories, user seats and at least one tZeros
        /// curve; if any of the three lists is empty it is false.
        /// </summary>
        bool UserComplete => tVoms.Count > 0 && tZeros.Count > 0 && tSeats.Count > 0;

        /// <summary>
        /// These three collections are created with the object and Prepare does not clear them, so
        /// their contents carry over between tiers and repeated Run calls.
        /// </summary>
        HashSet<int> splitFailRegs = new HashSet<int>();
        HashSet<int> splitShortRegs = new HashSet<int>();
        Dictionary<int, (double, double)> vomDirs = new Dictionary<int, (double, double)>();

        /// <summary>
        /// Stores its arguments only, with no checks or defaults; all derived state is built later
        /// in Prepare.
        /// </summary>
        public Seat2Run(List<Antlion.Contract.StandSection> sections, Antlion.Contract.Axis axis, Antlion.Contract.Stand2DResult stand2d, List<List<Curve>> vomTree, List<List<Curve>> aisleTree, List<List<Curve>> seatTree, List<List<Curve>> wcTree,
            double seatWidth, double seatDepth, int seatMaxBoth, int seatMin, double aisleWidth, List<int> aisleSide, double maxRiserStep, bool aisleSplit, double wcRatioTarget, double wcWidth, double wcDepth, VomitoryResult vomitory)
        {
            this.vdIn = vomitory;
            this.sections = sections; this.axis = axis; this.stand2d = stand2d;
            this.vomTree = vomTree; this.aisleTree = aisleTree; this.seatTree = seatTree; this.wcTree = wcTree;
            this.seatWidth = seatWidth; this.seatDepth = seatDepth; this.seatMaxBoth = seatMaxBoth; this.seatMin = seatMin;
            this.aisleWidth = aisleWidth; this.aisleSide = aisleSide; this.maxRiserStep = maxRiserStep;
            this.aisleSplit = aisleSplit; this.wcRatioTarget = wcRatioTarget; this.wcWidth = wcWidth; this.wcDepth = wcDepth;
        }
        /// <summary>
        /// If Prepare reports missing tiers, Empty is returned without visiting any tier; otherwise
        /// every tier is processed and Finish assembles the 18-part result.
        /// </summary>
        public (List<Plane>, List<Curve>, List<int>, List<string>, string, List<string>, List<Curve>, List<Curve>, List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>, SeatResult, string) Run()
        {
            if (!Prepare()) return Empty();
            foreach (var s2 in s2t)
            {
                if (s2 == null) { nTierNull++; continue; }
                RunTier(s2);
            }
            return Finish();
        }

        /// <summary>
        /// Returns fresh empty lists for the geometry slots, but passes the Prepare-allocated
        /// seatTier, warnings, seatDebug, vomApplied and vomAppliedTier, so the missing-input
        /// warning still reaches the caller.
        /// </summary>
        private (List<Plane>, List<Curve>, List<int>, List<string>, string, List<string>, List<Curve>, List<Curve>, List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>, SeatResult, string) Empty()
            => (new List<Plane>(), new List<Curve>(), seatTier, warnings, "SEAT2: input missing -> 0 seats", seatDebug, new List<Curve>(), new List<Curve>(), vomApplied, vomAppliedTier, new List<Curve>(), new List<int>(), new List<Curve>(), new List<int>(), new List<Curve>(), new List<int>(), new SeatResult(), "perf_ms: n/a");

        /// <summary>
        /// TierHead can reject a tier before any extraction. In judge mode the tier stops after
        /// JudgeTier and EchoVoms, with no regions or placement. When BuildRegions fails, the
        /// vomitories are still echoed, but AutoSplit and PlaceTier are skipped.
        /// </summary>
        private void RunTier(Stand2DTier s2)
        {
            if (!TierHead(s2)) return;
            ExtractVoms();
            BuildVomAxes();
            ExtractSteps();
            ExtractCells();
            AssignChains();
            ReportSteps();
            ExtractWcs();
            if (judgeMode)
            {
                JudgeTier();
                EchoVoms();
                return;
            }
            AddBandSideAisles();
            SupplementMode1();
            if (!BuildRegions())
            {
                EchoVoms();
                return;
            }
            AutoSplit();
            PlaceTier();
        }

        private bool Prepare()
        {
            // This is the start mark for the total elapsed time; the phase sums below are
            // accumulated separately.
            tkStart = Stopwatch.GetTimestamp();
            tkExtSum = 0; tkJudgeSum = 0; tkRegionSum = 0; tkPlaceSum = 0;
            tkAisleSum = 0; tkVomSum = 0; tkStepSum = 0; tkCellSum = 0; tkChainSum = 0; tkWcSum = 0;
            warnings = new List<string>();
            seatDebug = new List<string> { "STAGE=seat2-custom-v1" };
            dbgOn = SeatLogic.DbgDumpOn();
            seatTier = new List<int>(); seatRow = new List<int>(); judgedRow = new List<int>();
            seatPoor = new List<bool>();
            pendingRects = new List<(double originX, double originY, double length, double zCenter, double lx, double ly, double riser)>();
            aisleStepRects = new List<Curve>();
            aisleStepTier = new List<int>(); aisleStepRow = new List<int>(); aisleStepSub = new List<int>(); aisleStepN = new List<int>();
            vomApplied = new List<Curve>(); vomAppliedTier = new List<int>();
            vomGroupOut = new List<int>(); vomStRowOut = new List<int>(); vomEndRowOut = new List<int>();
            vomKindOut = new List<List<int>>();
            barBlockCnt = new int[1];
            barQuadsAll = new Dictionary<int, List<List<(double, double)>>>();
            vomBlockCnt = new int[1];
            vomQuadsAll = new Dictionary<int, List<List<(double, double)>>>();
            nVomCell = 0;
            aisleClearCnt = new int[1]; overlapDropCnt = new int[1]; jogClearCnt = new int[2];
            entryBlockCnt = new int[1];
            nEntryNoEdge = 0; nEntryCell = 0;
            entryCoreAll = new Dictionary<int, List<List<(double, double)>>>();
            completeTiers = new HashSet<int>(); seatTiers = new HashSet<int>();
            aisleBlockCnt = new int[1];
            nGroupTotal = 0; nBarTotal = 0; nUTotal = 0; nStripTotal = 0;
            bandEnds = new List<BandEndInfo>();
            // The array has one slot per branch plus one, so bandBase[vomTree.Count] ends up
            // holding the total band count.
            bandBase = new int[vomTree.Count + 1];
            vomExp = new List<(List<(Curve, bool[])>, int)>[vomTree.Count];

            // Maps a tier_index to its ring geometry. Only the first tier seen with a given index
            // is used, and tiers for which RingSetOf returns no value are left out.
            var ringSets = new Dictionary<int, (RingGeo[] rings, int n)>();
            foreach (var tier in stand2d?.tiers ?? new List<Stand2DTier>())
            {
                if (tier == null || ringSets.ContainsKey(tier.tier_index)) continue;
                var set = RingSetOf(tier);
                if (set.HasValue) ringSets[tier.tier_index] = set.Value;
            }
            for (int bi = 0; bi < vomTree.Count; bi++)
            {
                int nBands = 0;
                var branch = vomTree[bi] ?? new List<Curve>();
                vomExp[bi] = new List<(List<(Curve, bool[])>, int)>(branch.Count);
                // This stays null when branch bi has no ring set under the same tier index, so
                // that branch is expanded without the along-ring test.
                Func<Point3d, Point3d, bool> along = null;
                if (ringSets.TryGetValue(bi, out var rs))
                    along = (p, q) => RunsAlongRings(rs.rings, rs.n, p, q);
                foreach (var crv in branch)
                {
                    var parts = ExpandVomCurve(crv, out int kind, along);
                    vomExp[bi].Add((parts, kind));
                    // Only non-null curves whose expansion returned parts with kind 2 count toward
                    // the band total.
                    if (crv != null && parts != null && kind == 2) nBands++;
                }
                bandBase[bi + 1] = bandBase[bi] + nBands;
            }

            wcPlatformRects = new List<Curve>(); wcPlatformTier = new List<int>();
            wcUnitRects = new List<Curve>(); wcUnitTier = new List<int>();
            wcUnitCount = new int[1];
            failCnt = new int[3];
            wcBlockCnt = new int[1];
            // A non-positive width or depth falls back to the fixed Units.Norm defaults.
            wcW = wcWidth > 0 ? wcWidth : Units.Norm(900, 36);
            wcD = wcDepth > 0 ? wcDepth : Units.Norm(1400, 48);
            seatW = seatWidth > 0 ? seatWidth : SeatLogic.SeatWidthDefault;
            seatD = seatDepth > 0 ? seatDepth : SeatLogic.SeatDepthDefault;
            maxBoth = seatMaxBoth > 0 ? seatMaxBoth : SeatLogic.MaxBothDefault;
            // Unlike the other limits, a seat minimum of 0 is kept as given, and only a negative
            // value takes the default.
            sMin = seatMin >= 0 ? seatMin : SeatLogic.MinDefault;
            // Here a non-positive aisle width becomes 0 rather than a default.
            aisleW = aisleWidth > 0 ? aisleWidth : 0;
            // A null or empty side list becomes a single AisleBoth entry, so later code can index
            // element 0.
            aisleSideList = aisleSide == null || aisleSide.Count <= 0 ? new List<int> { SeatLogic.AisleBoth } : aisleSide;
            judgedPlanes = new List<Plane>();
            judgedRects = new List<Curve>(); judgedGood = new List<Curve>(); judgedPoor = new List<Curve>();
            judgedTier = new List<int>();
            judgedPoorFlags = new List<bool>();
            judgedW = new List<double>(); judgedD = new List<double>();
            allAxes = new List<SeatAisleAxis>();
            nJudgeTiers = 0; nJudgeOver = 0; nJudgeUnder = 0; nSeatJudged = 0; judgedPoorTotal = 0;

            s2t = stand2d?.tiers;
            // Every output list is allocated before this check, so returning false here still
            // gives Empty non-null lists to return.
            if (s2t == null || s2t.Count == 0)
            {
                warnings.Add("the tread-ring tiers are missing — no seats generated. Recompute Stand 2D upstream.");
                seatDebug.Add("WARN stage=ext reason=no_stand2d");
                return false;
            }
            // A missing axis only adds a note, and the run continues without radial tags.
            if (axis == null)
                seatDebug.Add("NOTE axis(AD) not connected - no RADIAL tags (curvature judged by turn angle only)");

            // Takes the highest tier_index among non-null tiers, or -1 if there are none. For
            // example, with tiers 0 to 3 and a seat tree of six branches where 4 and 5 are
            // non-empty, beyond becomes 2.
            int lastTier = -1;
            foreach (var tier in s2t)
                if (tier != null && tier.tier_index > lastTier) lastTier = tier.tier_index;
            int beyond = 0;
            // Branches are counted across all four trees, so the hint reports the total number of
            // ignored branches and not how many tiers are affected.
            foreach (var tree in new[] { vomTree, aisleTree, seatTree, wcTree })
                for (int bi = lastTier + 1; bi < tree.Count; bi++)
                    if (tree[bi] != null && tree[bi].Count > 0) beyond++;
            if (beyond > 0)
                warnings.Add($"[HINT] {beyond} custom input branch(es) sit beyond the last tier ({lastTier}) and are ignored — the branch index must equal the tier index.");

            // With no axis this is an empty list rather than null.
            axisTypes = axis?.axis_type ?? new List<string>();
            nTreadTotal = 0; nVomTotal = 0; nAisleTotal = 0; nRectAisleTotal = 0;
            nTierRun = 0; nNoInput = 0; nTierNull = 0;
            wpMissCnt = new int[1];
            nBandSkip = 0;
            return true;
        }
    }
}
