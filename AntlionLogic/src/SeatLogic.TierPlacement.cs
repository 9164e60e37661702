/*
 * Places the seats of one tier tread by tread and returns how many treads it counted, which
 * includes treads skipped as wheelchair rows. It first gathers obstacle boxes from the five
 * block-quad kinds, adding a hashed cell grid over them when there are many, and splits each final
 * region into sub-regions at ring corners. Each straight sub-region is seeded once on a single
 * tread; the other treads inherit from that seed's projection, while curved sub-regions are placed
 * directly on every tread. The seats of each tread are then filtered by obstacle clearance,
 * open-end clamping and end-aisle cells, and appended to parallel lists. Runs are judged
 * afterwards, warnings are written, aisle geometry is emitted and the optional cleanup passes act
 * on the seats added since pendingStart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Antlion.Contract;
using Antlion.Logic;


namespace Antlion.Logic
{
    public partial class SeatLogic
    {
    internal static int PlaceTierCore(SeatTierCtx c)
    {
        var L = new SeatGridScope();
        int ti = c.ti;
        // Unpacks the context into locals and into the shared scope L. Helpers such as AddBoxes,
        // RefRowFor, MetaAt and the hit-test objects read front, ringsAll, nRef, seatW, seatD and
        // the obstacle data through L, so these fields must be set before those helpers run.
        L.front = c.front; var ring1 = c.ring1; var ringDec = c.ringDec; L.ringsAll = c.ringsAll; L.nRef = c.nRef; int nSeg = c.nSeg; int nTreadsAll = c.nTreadsAll; bool isClosed = c.isClosed; bool decVom = c.decVom; var tmap = c.tmap; double vomW = c.vomW; L.seatW = c.seatW; L.seatD = c.seatD; double aisleW = c.aisleW; double maxRiserStep = c.maxRiserStep; var vomPts = c.vomPts; var vomDirs = c.vomDirs; var isVomJ = c.isVomJ; int? startTread = c.startTread; int? endTread = c.endTread; var finalRegions = c.finalRegions; var rows = c.rows; int maxBoth = c.maxBoth; int sMin = c.sMin; int aisleS = c.aisleS; var pendingRects = c.pendingRects; var seatTier = c.seatTier; var seatPoor = c.seatPoor; var warnings = c.warnings; var seatDebug = c.seatDebug; bool dbg = c.dbg; var aisleStepRects = c.aisleStepRects;
        // Counts treads that reach the end of the main loop or are skipped as wheelchair rows.
        // Treads whose ring is null or has the wrong vertex count are not counted.
        int nTreadsSeen = 0;

        // Trace output is written only when TrOn is set. _trCtx is cleared here so the header
        // carries no leftover row prefix.
        if (TrOn) { _trCtx=""; if (TrOn) Tr($"=== {DateTime.Now:HH:mm:ss.fff} TIER {ti} nTreads={nTreadsAll} nSeg={nSeg} nRef={L.nRef} closed={isClosed} seatW={L.seatW:F0} aisleW={aisleW:F0} aisleSide={aisleS} regions={finalRegions.Count} endTread={(endTread.HasValue?endTread.Value.ToString():"None")} startTread={(startTread.HasValue?startTread.Value.ToString():"None")} wcRow={(c.wcRow.HasValue?c.wcRow.Value.ToString():"None")} detailRows={TrRows.Item1}..{TrRows.Item2}@t{TrTier} ==="); }

        L.wcBB = null;
        // Null block lists count as empty. If every list is null or empty, wcBB stays null and the
        // clearance filter below is skipped for the whole tier.
        bool anyKinds = (c.wcBlockQuads?.Count ?? 0) > 0 || (c.barBlockQuads?.Count ?? 0) > 0 || (c.entryBlockQuads?.Count ?? 0) > 0 || (c.aisleBlockQuads?.Count ?? 0) > 0 || (c.vomBlockQuads?.Count ?? 0) > 0;
        if (anyKinds)
        {
            L.wcBB = new List<(double minX, double minY, double maxX, double maxY, List<(double, double)> poly, int k)>();
            // The second argument is the kind index: 0 for wheelchair, 1 for bar, 2 for entry, 3
            // for aisle and 4 for vom. The wheelchair count is later derived as the remainder,
            // after the other four kinds are subtracted.
            L.AddBoxes(c.wcBlockQuads, 0); L.AddBoxes(c.barBlockQuads, 1); L.AddBoxes(c.entryBlockQuads, 2); L.AddBoxes(c.aisleBlockQuads, 3); L.AddBoxes(c.vomBlockQuads, 4);
        }
        // Spatial index over obstacle AABBs (cell just larger than a seat). Query
        // is the candidate seat expanded by ext (= hw+d) then matched against the
        // block polygon, so a corner-touching block can't miss its seat; blocks
        // spanning the whole bowl fall back to the full bbox scan. Gated on count
        // so small scenes keep the plain scan.
        L.wcGrid = null;
        {
            // ext0 is half a seat width plus a seat depth. For example, seatW 500 and seatD 800
            // give ext0 1050, and the cell size is then 2100 unless Units.L(1.0) is larger.
            double ext0 = L.seatW * 0.5 + L.seatD;
            L.wcCell = Math.Max(2.0 * (L.seatW * 0.5 + L.seatD), Units.L(1.0));
            // The grid is built only when there are more than 64 boxes. Otherwise wcGrid stays
            // null.
            if (L.wcBB != null && L.wcBB.Count > 64)
            {
                L.wcGrid = new Dictionary<long, List<int>>();
                long cells = 0;
                for (int b = 0; b < L.wcBB.Count && L.wcGrid != null; b++)
                {
                    var bb2 = L.wcBB[b];
                    // Each box is grown by ext0 on every side and mapped to a range of cells.
                    // Math.Floor keeps negative coordinates correct: minX -100 with ext0 1050 and
                    // cell 2100 gives floor(-1150 / 2100) = -1, not 0.
                    int cx0 = (int)Math.Floor((bb2.minX - ext0) / L.wcCell), cx1 = (int)Math.Floor((bb2.maxX + ext0) / L.wcCell);
                    int cy0 = (int)Math.Floor((bb2.minY - ext0) / L.wcCell), cy1 = (int)Math.Floor((bb2.maxY + ext0) / L.wcCell);
                    cells += (long)(cx1 - cx0 + 1) * (cy1 - cy0 + 1);
                    // The running total of cell entries is checked before a box is inserted. Once
                    // it passes 4,000,000, the grid is discarded and the loop condition stops at
                    // once.
                    if (cells > 4000000) { L.wcGrid = null; break; }
                    for (int cx = cx0; cx <= cx1; cx++)
                        for (int cy = cy0; cy <= cy1; cy++)
                        {
                            // Packs cx into the upper 32 bits and cy into the lower 32 bits.
                            // Casting through uint keeps negative indices distinct, and since cy
                            // fits in the low half, the XOR acts as an OR.
                            long key = ((long)(uint)cx << 32) ^ (uint)cy;
                            if (!L.wcGrid.TryGetValue(key, out var lst)) { lst = new List<int>(); L.wcGrid[key] = lst; }
                            lst.Add(b);
                        }
                }
            }
        }
        // nPre[0] counts regions estimated over the Max Seats Per Run limit and nPre[1] counts
        // those under the minimum, as reported in the pre-check warning. An array is used so that
        // JudgeRegion can increment the counts.
        var nPre = new int[2];
        var subList = new List<(int segFrom, int segTo, bool clipS, bool clipE, bool curved, (double x, double y, double tx, double ty)? aS, (double x, double y, double tx, double ty)? aE, (int regionIdx, int regionJStart, int regionJEnd, bool ea, bool eb, AisleAxis axS, AisleAxis axE) rc)>();
        for (int ri = 0; ri < finalRegions.Count; ri++)
        {
            var (jStart, jEnd, asg, aeg, isSC, isEC, rowStart, (rowEnd, axS0, axE0)) = finalRegions[ri];
            // The end-aisle flag is set on a side only when end aisles are enabled and that side's
            // isSC or isEC flag is false.
            bool egS = c.endAisle && !isSC, egE = c.endAisle && !isEC;
            int nReflevel = nTreadsAll - 1;
            // bt-count pre-check: over seats-limit / under min-run — top tread as estimate.
            if (rowEnd >= nReflevel)
            {
                // The estimate runs only for regions whose rows reach the top tread (rowEnd >=
                // nTreadsAll - 1), and it uses ringDec rather than ring1.
                var (rng1, rn1) = RegionSegs(ringDec, jStart, jEnd, nSeg, vomW, VomPtsOnRing(vomPts, vomDirs, ringDec), aisleW, aisleS, decVom, isSC, isEC, asg, aeg, egS, egE, false, false, null);
                JudgeRegion(SeatsBetween(StraightPieces(rng1, ring1, tmap, nSeg), 0, rn1, L.seatW), maxBoth, sMin, nPre);
            }

            // cols collects the index in js where each straight run starts. For example, js =
            // [3,4,5,6] with a corner between 4 and 5 gives cols [0,2], which yields the
            // sub-regions (3,4) and (5,6).
            bool wholeRegion = WrapsWhole(ring1, jStart, jEnd, isSC, isEC, asg, aeg, VomPtsOnRing(vomPts, vomDirs, ring1));
            var js = CyclicJs(jStart, jEnd, nSeg, wholeRegion);
            var cols = new List<int> { 0 };
            for (int j = 0; j < js.Count - 1; j++)
                if (CornerBetween(ring1, tmap, js[j], js[j + 1])) cols.Add(j + 1);
            for (int k = 0; k < cols.Count; k++)
            {
                int sFrom = cols[k], sTo = k + 1 < cols.Count ? cols[k + 1] - 1 : js.Count - 1;
                // Clipping, aisle limits and aisle axes pass only to the first and last pieces.
                // Inner pieces between corners get null limits and no end-aisle flags.
                bool csC = sFrom == 0 && isSC, csE = sTo == js.Count - 1 && isEC;
                int jL = js[sFrom], jR = js[sTo];
                // The whole-region flag reaches RegionCurved only when this single piece covers
                // the entire wrapped region.
                bool curvedK = RegionCurved(ring1, jL, jR, nSeg, tmap, wholeRegion && sFrom == 0 && sTo == js.Count - 1);
                bool eaK = sFrom == 0 && egS, ebK = sTo == js.Count - 1 && egE;
                subList.Add((jL, jR, csC, csE, curvedK, csC ? asg : null, csE ? aeg : null, (ri, rowStart, rowEnd, eaK, ebK, csC ? axS0 : null, csE ? axE0 : null)));
                if (dbg) seatDebug.Add($"BSUB tier={ti} region=({jStart},{jEnd}) sub=({jL},{jR}) clip=({(csC?1:0)},{(csE?1:0)}) curved={curvedK} aisle=({(csC && asg.HasValue?1:0)},{(csE && aeg.HasValue?1:0)}) ea=({(eaK?1:0)},{(ebK?1:0)}) j={rowStart}..{rowEnd}");
                if (TrOn) Tr($"SUB t={ti} reg={ri}({jStart},{jEnd}) sub=({jL},{jR}) clip=({(csC?1:0)},{(csE?1:0)}) curved={(curvedK?1:0)} aisle=({(csC && asg.HasValue?1:0)},{(csE && aeg.HasValue?1:0)}) j={rowStart}..{rowEnd}");
            }
        }
        // These three maps share the key (region, segFrom, segTo). markCounter holds the seed's
        // projection for inheriting, cacheCounter holds the seed's seat points, and regRun1 holds
        // the tread the seed was placed on.
        var markCounter = new Dictionary<(int reg, int from, int to), List<(double nx, double ny, int n, double pCx, double pCy)>>();
        // Single-element arrays act as counters that the placement helpers can increment. Their
        // totals feed the INFO warnings at the end.
        var nBlocked = new int[1];
        var nMissFetch = new int[1];
        var nDropTight = new int[1];
        var cacheCounter = new Dictionary<(int reg, int from, int to), List<(double, double, double, double, double, double, double)>>();
        var regRun1 = new Dictionary<(int reg, int from, int to), int>();
        foreach (var (segFrom, segTo, clipS, clipE, curved, aS, aE, rc) in subList)
        {
            // Curved sub-regions get no seed, because they are placed directly on each tread in
            // the main loop.
            if (curved) continue;
            var _key = (rc.regionIdx, segFrom, segTo);
            var (ea, eb) = (rc.ea, rc.eb);
            var axSa = rc.axS; var axEa = rc.axE;
            int useJ = -1;
            // Searches downward from min(regionJEnd, nTreadsAll - 1) for the first tread whose
            // ring has exactly nRef vertices. If none is found, no seed is stored, and every tread
            // of that sub-region later inherits from an empty projection list.
            for (int j = Math.Min(rc.regionJEnd, nTreadsAll - 1); j >= rc.regionJStart; j--)
                if (L.ringsAll[j] != null && L.ringsAll[j].Count == L.nRef) { useJ = j; break; }
            if (useJ < 0) continue;
            // AxWpAt yields an optional pair for the given tread. Item1 replaces the aisle limit
            // passed to placement, and Item2 is the fill flag.
            var wpA = aS != null ? AxWpAt(axSa, useJ) : null;
            var wpB = aE != null ? AxWpAt(axEa, useJ) : null;
            // Detailed seat tracing is enabled only for the traced tier and for treads inside
            // TrRows.
            _trDetail = TrOn && ti == TrTier && useJ >= TrRows.Item1 && useJ <= TrRows.Item2;
            _trCtx = TrOn ? $"t{ti} j{useJ:D2} r{rc.regionIdx} s({segFrom},{segTo}) SEED " : "";
            // The seed call passes isVomJ(useJ) as its vom flag. The main loop passes inRange
            // instead.
            var (seed, proj, _) = PlaceRegionDirect(L.ringsAll[useJ], isClosed,
                segFrom, segTo, nSeg, vomW, VomPtsOnRing(vomPts, vomDirs, L.ringsAll[useJ]), L.seatW, L.seatD, aisleW, aisleS,
                VomTreadAt(c, segFrom, useJ, isVomJ(useJ)), clipS, clipE,
                wpA.HasValue ? wpA.Value.Item1 : aS, wpB.HasValue ? wpB.Value.Item1 : aE, nBlocked, nDropTight, ea, eb,
                aS != null && (axSa?.IsPoly ?? false), aE != null && (axEa?.IsPoly ?? false),
                wpA.HasValue && wpA.Value.Item2, wpB.HasValue && wpB.Value.Item2, L.RefRowFor(useJ), true, VomTreadAt(c, segTo, useJ, isVomJ(useJ)));
            markCounter[_key] = proj;
            cacheCounter[_key] = seed;
            regRun1[_key] = useJ;
        }

        int nVomTreads = nTreadsAll;
        // endTread + 2 is clamped to the range [0, nTreadsAll]. For example, endTread 5 with 20
        // treads gives 7. The value appears only in debug lines.
        int nVomBranch = endTread.HasValue ? Math.Max(0, Math.Min(endTread.Value + 2, nVomTreads)) : nVomTreads;
        seatDebug.Add($"BRANCH tier={ti} vom_treads={nVomBranch} non_vom_treads={nVomTreads - nVomBranch} end_tread={(endTread.HasValue ? endTread.Value.ToString() : "None")}");
        // Marks where this tier's seats begin in pendingRects. Every per-tier index below is
        // offset from this position.
        int pendingStart = pendingRects.Count;
        // tierSeatMeta runs parallel to this tier's seats: entry idx describes
        // pendingRects[pendingStart + idx] as (row, region).
        L.tierSeatMeta = new List<(int row, int region)>();
        int nBadDepth = 0, nShortRows = 0, nDefHit = 0, nMeshRows = 0, nDepthHint = 0, nDegenerate = 0;
        (double nx, double ny)? openEndA = null, openEndB = null;
        // Open-end directions are found only for an open bowl with at least two front points. They
        // use the end vertices of the highest ring that has a full vertex count.
        if (!isClosed && L.front.Count >= 2)
        {
            List<Point3d>? ringE = null;
            for (int j = nTreadsAll - 1; j >= 0; j--)
                if (L.ringsAll[j] != null && L.ringsAll[j].Count == L.nRef) { ringE = L.ringsAll[j]; break; }
            openEndA = OpenEndDir(L.front[0], ringE != null ? ringE[0] : null, InnerVertex(L.front, true));
            openEndB = OpenEndDir(L.front[L.front.Count - 1], ringE != null ? ringE[ringE.Count - 1] : null, InnerVertex(L.front, false));
        }
        Dictionary<int, List<(Curve rect, int innerPt, int outerPt)>>? endCells = null;
        int[] nGuarded = new int[1];
        // End-aisle cells are built only for open bowls with end aisles enabled and a positive
        // aisle width. They are also stored on the context, and nGuarded counts the treads that
        // were too short to get them.
        if (c.endAisle && aisleW > 0 && !isClosed)
        {
            endCells = BuildEndAisleCells(L.front, L.ringsAll, L.nRef, nSeg, nTreadsAll, isClosed, aisleW, rows, maxRiserStep, nGuarded);
            c.endAisleCells = endCells;
        }
        int nEndRemoved = 0;
        int openEndRemoved = 0;
        for (int j = 0; j < nTreadsAll; j++)
        {
            var ring = L.ringsAll[j];
            // A null ring and a ring with a vertex count other than nRef both skip the tread
            // entirely. Neither case increments nTreadsSeen.
            if (ring == null) { nBadDepth++; continue; }
            if (ring.Count != L.nRef) { nShortRows++; continue; }
            double? seatDepth = j < rows.Count ? rows[j].tread_depth : null;
            // Stand 2D can report more treads than the section has rows (a riser
            // that is not vertical makes extra rings): those treads take the
            // default depth, and the watchers see the extra row.
            double depth;
            // When rows is empty, this branch is not taken; seatDepth is then null and the tread
            // is counted under nDefHit instead of nMeshRows.
            if (rows.Count > 0 && j >= rows.Count) { nMeshRows++; depth = DepthDefault; }
            else if (seatDepth == null || seatDepth <= 0) { nDefHit++; depth = DepthDefault; }
            else depth = seatDepth.Value;
            // depth is used only for this hint, not for placement.
            if (L.seatD > depth) nDepthHint++;
            // The vom window spans startTread - 1 to endTread + 1 inclusive. For example,
            // startTread 3 and endTread 8 give treads 2..9. When neither bound is set, every tread
            // is in range.
            bool firstRow = !startTread.HasValue || j >= startTread.Value - 1;
            bool lastRow = !endTread.HasValue || j <= endTread.Value + 1;
            bool inRange = (startTread.HasValue || endTread.HasValue) ? firstRow && lastRow : true;
            // Every tread from wcRow onward is skipped but still counted, starting one row earlier
            // when wcPlatform is set.
            if (c.wcRow.HasValue && j >= (c.wcPlatform ? c.wcRow.Value - 1 : c.wcRow.Value)) { seatDebug.Add($"WCSKIP tier={ti} j={j}"); nTreadsSeen++; continue; }
            // the end-aisle cells crossing this tread
            List<List<(double x, double y)>>? obsQ = null;
            if (endCells != null && endCells.TryGetValue(j, out var oc) && oc.Count > 0)
            {
                obsQ = new List<List<(double x, double y)>>();
                foreach (var (rect, _, _) in oc)
                {
                    var pl = PolylinePts(rect);
                    // Only the first four points of each cell polyline are kept. Cells whose
                    // polyline has fewer than four points are ignored.
                    if (pl != null && pl.Count >= 4) obsQ.Add(pl.Take(4).Select(p => (p.X, p.Y)).ToList());
                }
            }
            foreach (var (segFrom, segTo, clipS, clipE, curved, aS, aE, rc) in subList)
            {
                // A sub-region takes part only on treads inside its own row span.
                if (j < rc.regionJStart || j > rc.regionJEnd) continue;
                var _key = (rc.regionIdx, segFrom, segTo);
                var (ea, eb) = (rc.ea, rc.eb); var axSa = rc.axS; var axEa = rc.axE;
                var wpA = aS != null ? AxWpAt(axSa, j) : null;
                var wpB = aE != null ? AxWpAt(axEa, j) : null;
                var limA = wpA.HasValue ? wpA.Value.Item1 : aS;
                var limB = wpB.HasValue ? wpB.Value.Item1 : aE;
                bool fillA = wpA.HasValue && wpA.Value.Item2;
                bool fillB = wpB.HasValue && wpB.Value.Item2;
                bool polyA = aS != null && (axSa?.IsPoly ?? false);
                bool polyB = aE != null && (axEa?.IsPoly ?? false);
                var vomS = VomTreadAt(c, segFrom, j, inRange);
                var vomE = VomTreadAt(c, segTo, j, inRange);
                _trDetail = TrOn && ti == TrTier && j >= TrRows.Item1 && j <= TrRows.Item2;
                _trCtx = TrOn ? $"t{ti} j{j:D2} r{rc.regionIdx} s({segFrom},{segTo}) " : "";
                List<(double, double, double, double, double, double, double)> pts;
                string path;
                // There are three paths. Curved sub-regions are placed directly, the seed tread
                // reuses its cached points, and every other tread inherits from the seed
                // projection.
                if (curved)
                {
                    path = "direct";
                    pts = PlaceRegionDirect(ring, isClosed, segFrom, segTo, nSeg, vomW, VomPtsOnRing(vomPts, vomDirs, ring), L.seatW, L.seatD, aisleW, aisleS, vomS, clipS, clipE, limA, limB, nBlocked, nDropTight, ea, eb, polyA, polyB, fillA, fillB, L.RefRowFor(j), true, vomE).Item1;
                }
                else if (regRun1.TryGetValue(_key, out var seedJ) && seedJ == j && cacheCounter.TryGetValue(_key, out var seedPts))
                {
                    // The cached seed list is used as is, so the filters below modify the stored
                    // list itself.
                    pts = seedPts;
                    path = "seed";
                }
                else
                {
                    path = "inherit";
                    // Without a stored projection, InheritRegion gets an empty list. This happens
                    // when the seed search found no full ring.
                    var prevPts = markCounter.TryGetValue(_key, out var prev) ? prev : new List<(double nx, double ny, int n, double pCx, double pCy)>();
                    pts = InheritRegion(ring, isClosed, prevPts, segFrom, segTo, nSeg, vomW, VomPtsOnRing(vomPts, vomDirs, ring), L.seatW, L.seatD, aisleW, aisleS, vomS, clipS, clipE, limA, limB, nBlocked, nMissFetch, ea, eb, fillA, fillB, L.RefRowFor(j), true, vomE);
                }
                bool watch = dbg && c.watchRegs != null && c.watchRegs.Contains(rc.regionIdx);
                int nRaw = pts.Count, nBar = 0, nEntry = 0, nAisleC = 0, nVomB = 0, nWC = 0, nClamp = 0, nEndCell = 0;
                // The clearance filter runs only when obstacle boxes exist and there are seats to
                // test.
                if (L.wcBB != null && L.wcBB.Count > 0 && pts.Count > 0)
                {
                    var blocks = new ClearanceCounter();
                    // The hit tester reads wcBB, wcGrid and the seat size through scope. Its kind
                    // counters start at zero for every sub-region row.
                    blocks.scope = L;
                    int orig = pts.Count;
                    blocks.nBar = 0; blocks.nEntry = 0; blocks.nAisleC = 0; blocks.nVomB = 0;
                    blocks.ext = blocks.scope.seatW * 0.5 + blocks.scope.seatD;
                    // blocks.HitsClearance both tests and counts by kind, so the kind counters are valid
                    // only after RemoveAll has run.
                    pts.RemoveAll(blocks.HitsClearance);
                    int removed = orig - pts.Count;
                    if (removed > 0)
                    {
                        // The shared totals are added to only when this row lost seats. Each
                        // counter array is optional.
                        if (c.entryBlockCnt != null) c.entryBlockCnt[0] += blocks.nEntry;
                        if (c.barBlockCnt != null) c.barBlockCnt[0] += blocks.nBar;
                        if (c.aisleBlockCnt != null) c.aisleBlockCnt[0] += blocks.nAisleC;
                        if (c.vomBlockCnt != null) c.vomBlockCnt[0] += blocks.nVomB;
                        // Wheelchair removals are derived as total removed minus the four counted
                        // kinds. For example, 7 removed with 2 bar and 1 entry and none of the
                        // others gives 4.
                        if (c.wcBlockCnt != null) c.wcBlockCnt[0] += removed - blocks.nBar - blocks.nEntry - blocks.nAisleC - blocks.nVomB;
                    }
                    nBar = blocks.nBar; nEntry = blocks.nEntry; nAisleC = blocks.nAisleC; nVomB = blocks.nVomB;
                    nWC = removed - blocks.nBar - blocks.nEntry - blocks.nAisleC - blocks.nVomB;
                }
                if (openEndA != null || openEndB != null)
                {
                    if (pts.Count > 0)
                    {
                        // The clamp takes half the seat width and the seat depth, and it returns
                        // how many seats it dropped.
                        int dropped = ClampOpenEnds(pts, ring, openEndA, openEndB, L.seatW * 0.5, L.seatD);
                        openEndRemoved += dropped;
                        nClamp = dropped;
                    }
                }
                if (obsQ != null && pts.Count > 0)
                {
                    var cellScope = new QuadHitTest();
                    cellScope.scope = L;
                    int before = pts.Count;
                    cellScope.quads = obsQ;
                    // Seats hitting any end-aisle quad of this tread are removed. The per-tier
                    // total and the per-row count are both taken from the length difference.
                    pts.RemoveAll(cellScope.HitsQuad);
                    nEndRemoved += before - pts.Count;
                    nEndCell = before - pts.Count;
                }
                if (watch) seatDebug.Add($"AWATCH tier={ti} j={j} reg={rc.regionIdx} sub=({segFrom},{segTo}) path={path} raw={nRaw} bar={nBar} entry={nEntry} aislecell={nAisleC} vomrect={nVomB} wc={nWC} clamp={nClamp} endcell={nEndCell} final={pts.Count}");
                if (TrOn) Tr($"ROW path={path} n={pts.Count}");
                if (TrOn && _trDetail)
                    foreach (var p in pts) TrD($"SEAT xy=({p.Item1:F0},{p.Item2:F0})");
                // A row that ends with zero seats, after placement and all filters, is counted as
                // degenerate.
                if (pts.Count == 0) { nDegenerate++; if (dbg) seatDebug.Add($"WARN tier={ti} j={j} seg=({segFrom},{segTo}) n=0 vom_tread={inRange} reason=degenerate"); }
                // These five lists must stay the same length. Each one grows by pts.Count here,
                // and the later code indexes them through pendingStart.
                pendingRects.AddRange(pts);
                seatTier.AddRange(Enumerable.Repeat(ti, pts.Count));
                c.seatRow.AddRange(Enumerable.Repeat(j, pts.Count));
                seatPoor.AddRange(Enumerable.Repeat(false, pts.Count));
                L.tierSeatMeta.AddRange(Enumerable.Repeat((j, rc.regionIdx), pts.Count));
            }
            nTreadsSeen++;
        }
        // Warnings use a 1-based tier number, while debug lines use ti as is.
        if (nBadDepth > 0) warnings.Add($"tier {ti + 1}: {nBadDepth} tread ring(s) failed to parse — no seats on those treads.");
        if (nShortRows > 0) warnings.Add($"tier {ti + 1}: {nShortRows} tread ring(s) have a vertex count other than the reference {L.nRef} — no seats on those treads.");
        if (nDefHit > 0) warnings.Add($"tier {ti + 1}: the section gives no tread depth (missing or 0) on {nDefHit} tread(s) — fell back to {Units.Fmt(DepthDefault)}.");
        if (nMeshRows > 0) warnings.Add($"tier {ti + 1}: {"Stand 2D"} gave {nTreadsAll} treads but the section has {rows.Count} rows - from the extra ring on, each tread takes" +
                " the next row's depth and riser, and the top " + nMeshRows + " tread(s) have no row (depth " + Units.Fmt(DepthDefault) + ", no aisle steps up to them)." +
                " A riser that is not vertical makes the extra ring - see the " + "Stand 2D" + " warning.");
        if (nDepthHint > 0) warnings.Add($"[HINT] tier {ti + 1}: Seat Depth ({Units.Fmt(L.seatD)}) exceeds the tread depth on {nDepthHint} tread(s) — aisle encroachment risk.");
        int over = 0, under = 0, maxRun = 0, gGroups = 0, nUnderLogged = 0;
        // Groups the tier's seat indices by their (row, region) key, so sub-regions of the same
        // region on the same tread count as one run.
        foreach (var grp in Enumerable.Range(0, L.tierSeatMeta.Count).GroupBy(L.MetaAt))
        {
            int cnt = grp.Count();
            gGroups++;
            if (cnt > maxRun) maxRun = cnt;
            if (dbg && c.watchRegs != null && c.watchRegs.Contains(grp.Key.Item2))
                seatDebug.Add($"AWGRP tier={ti} j={grp.Key.Item1} reg={grp.Key.Item2} cnt={cnt} over={(cnt > maxBoth ? 1 : 0)}");
            // An over-long run is reported at the mean position of its seats. For example, seats
            // at x 0, 500 and 1000 report x 500.
            if (cnt > maxBoth && c.overRuns != null)
            {
                double sumX = 0, sumY = 0;
                foreach (int idx in grp)
                {
                    var seat = pendingRects[pendingStart + idx];
                    sumX += seat.Item1;
                    sumY += seat.Item2;
                }
                c.overRuns.Add((grp.Key.Item1, grp.Key.Item2, cnt, sumX / cnt, sumY / cnt));
            }
            // The over-limit test comes first, so a run cannot count as both over and under. Every
            // seat of a violating run is flagged in seatPoor.
            if (cnt > maxBoth || cnt < sMin)
            {
                if (cnt > maxBoth) over++; else under++;
                foreach (int idx in grp) seatPoor[pendingStart + idx] = true;
                // At most 15 under-length runs are logged per tier.
                if (cnt < sMin && nUnderLogged < 15)
                {
                    nUnderLogged++;
                    seatDebug.Add($"GRPV tier={ti} j={grp.Key.Item1} reg={grp.Key.Item2} cnt={cnt}");
                }
            }
        }
        if (over + under > 0) warnings.Add($"[INFO] tier {ti + 1}: seat run violations — over {over} / under {under} (longest {maxRun} seats, limits Max Seats Per Run={maxBoth} / Min Seats Per Run={sMin}) — shown in Poor Seat Rects.");
        if (nBlocked[0] > 0) warnings.Add($"[INFO] tier {ti + 1}: seat overlaps (SAT) {nBlocked[0]} between neighboring seats while placing{(c.dropOverlapSeats ? " — removed after placement (see the overlap count)." : ".")}");
        if (nMissFetch[0] > 0) warnings.Add($"[INFO] tier {ti + 1}: inherited projection failed / out of range {nMissFetch[0]} — patched by gap fill.");
        if (nDropTight[0] > 0) warnings.Add($"[INFO] tier {ti + 1}: direct placement dropped {nDropTight[0]} seat(s) overhanging a corner or segment end.");
        if (nDegenerate > 0) warnings.Add($"[INFO] tier {ti + 1}: {nDegenerate} sub-region slot(s) fit 0 seats (too narrow after clipping).");
        if (openEndRemoved > 0) warnings.Add($"[INFO] tier {ti + 1}: {openEndRemoved} seat(s) dropped at the open ends - their rectangle crossed the end line.");
        if (nEndRemoved > 0) warnings.Add($"[INFO] tier {ti + 1}: {nEndRemoved} seat(s) removed at the open ends - they overlapped an end aisle step.");
        if (nGuarded[0] > 0) warnings.Add($"[INFO] tier {ti + 1}: {nGuarded[0]} tread(s) shorter than two Aisle Widths - no end aisle steps on them (the end aisles would overlap).");
        if (nPre[0] + nPre[1] > 0) warnings.Add($"[INFO] tier {ti + 1}: region pre-check — {nPre[0]} over Max Seats Per Run / {nPre[1]} under Min Seats Per Run (top-tread estimate).");
        seatDebug.Add($"RUNS tier={ti} groups={gGroups} over={over} under={under} maxlen={maxRun} sat={nBlocked[0]} miss={nMissFetch[0]} drop={nDropTight[0]} degen={nDegenerate} pre={nPre[0]}/{nPre[1]}");
        // The time spent emitting aisle geometry is added to c.tkAisle in Stopwatch ticks.
        var tAst = Stopwatch.GetTimestamp();
        // Marks the first aisle rect of this tier, so the cleanup passes below can compare this
        // tier's seats with this tier's aisle steps.
        int aisleStart = aisleStepRects.Count;
        EmitAisleGeometry(c);
        c.tkAisle += Stopwatch.GetTimestamp() - tAst;
        // Final reclip: drop pending rects that still poke into any aisle cell
        if (c.clearSeatsOnAisle)
            ClearSeatsOnAisleCells(c, pendingStart, aisleStart, L.seatW, L.seatD);
        // dedupe: nearly overlapping seats -> one survives
        if (c.dropOverlapSeats)
            DropOverlappingSeats(c, pendingStart, L.seatW, L.seatD);
        // Each cleanup pass is optional and runs only on the seats from pendingStart onward. They
        // run after the aisle geometry exists, in a fixed order.
        if (c.clearAisleJogs)
            ClearAisleJogSeats(c, pendingStart, aisleStart, L.seatW);
        if (TrOn) { _trCtx=""; _trDetail=false; Tr($"=== TIER {ti} END seats={pendingRects.Count-pendingStart} sat={nBlocked[0]} miss={nMissFetch[0]} drop={nDropTight[0]} degen={nDegenerate} ==="); TrFlush(); }
        seatDebug.Add($"TIER={ti} vom_tread=0..{nVomBranch-1} non_vom={nVomBranch}..{nTreadsAll-1} end_tread={(endTread.HasValue?endTread.Value.ToString():"None")} aisle_w={F(aisleW,"0")} aisle_side={aisleS} seats={pendingRects.Count-pendingStart}");
        // Returns the count of treads seen, which leaves out treads skipped for a bad ring.
        return nTreadsSeen;
    }

    }
}
