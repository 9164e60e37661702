/*
 * Helpers that format bounding boxes for debug text and test boxes and points against other breps,
 * plus the BuildRun object that drives one body-assembly run. Execute checks the seat result,
 * writes metadata, then runs its stages in a fixed order: cut-overlap scan, vom quad collection,
 * ring loading, overlap preflight, body build, optional overlap verification, decks, seat Z and
 * aisle steps. The stages pass nothing to each other as parameters; they share the BuildRun fields
 * (lists, per-tier dictionaries, counters). Every return path, early exits included, hands back
 * the same output lists in one tuple, so callers always receive non-null collections.
 */
using System.Diagnostics;
using Rhino.Geometry;
using Antlion.Contract;
using static Antlion.Contract.Units;

namespace Antlion.Logic;

/// <summary>
/// STD-BUILD-001 — solid tier bodies / tread slabs / seat placement / aisle steps.
/// </summary>
public partial class Build001Logic
{
    /// <summary>
    /// Coordinates are rounded to whole units with F0, and ".." separates min from max so this text
    /// can be told apart from BrepBoxStr output.
    /// </summary>
    internal static string BoxStr(BoundingBox q) =>
        $"[{q.Min.X:F0},{q.Min.Y:F0},{q.Min.Z:F0}..{q.Max.X:F0},{q.Max.Y:F0},{q.Max.Z:F0}]";
    /// <summary>
    /// Uses the tight (accurate) bounding box and a "~" separator, unlike BoxStr.
    /// </summary>
    internal static string BrepBoxStr(Brep b)
    {
        var q = b.GetBoundingBox(true);
        return $"[{q.Min.X:F0},{q.Min.Y:F0},{q.Min.Z:F0}~{q.Max.X:F0},{q.Max.Y:F0},{q.Max.Z:F0}]";
    }
    /// <summary>
    /// Uses loose boxes. X and Y count as overlapping even when they only touch, but Z must overlap
    /// by more than L(1.0) at each end. So if b starts exactly at a's top, a.Max.Z is below b.Min.Z
    /// + L(1.0) and the pair does not count, which keeps stacked bodies that only share a level
    /// from matching.
    /// </summary>
    internal static bool BoxOverlapsAny(Brep a, List<Brep> bs)
    {
        var ba = a.GetBoundingBox(false);
        foreach (var b in bs)
        {
            var bb = b.GetBoundingBox(false);
            if (ba.Min.X <= bb.Max.X && ba.Max.X >= bb.Min.X && ba.Min.Y <= bb.Max.Y && ba.Max.Y >= bb.Min.Y
                && ba.Min.Z <= (bb.Max.Z - L(1.0)) && ba.Max.Z >= (bb.Min.Z + L(1.0))) return true;
        }
        return false;
    }
    /// Deck stranded inside an earlier tier's riser.
    internal static bool DeckInsidePrism(Brep d, List<Brep> prisms)
    {
        // The test point comes from DeckInsidePoint, and the deck's box centre is used when that
        // returns null.
        var pc = DeckInsidePoint(d) ?? (Point3d?)d.GetBoundingBox(false).Center;
        foreach (var p in prisms)
            try { if (p.IsSolid && p.IsPointInside(pc.Value, SeatLogic.Tol, false)) return true; } catch { }
        return false;
    }

    // --- SBD instrumentation: per-stage CPU time, parallel-aware merge stats, thread fan-out.
    // Surfaced in ComposeInfo and dbg.
    private sealed class BuildStats
    {
        /// <summary>
        /// Per-stage tick totals, summed across parallel workers, so their sum can exceed the wall
        /// time; Execute converts them with Ms before printing.
        /// </summary>
        public long _tkDiff, _tkInter, _tkVol, _tkClean, _tkMerge, _tkDup, _tkCut, _tkChk;
        public int _cacheHit, _cacheMiss, _mergeCalls, _mergeFaceBefore, _mergeFaceDrop, _parItems;
        public long _tkParWall;
        /// <summary>
        /// Used as a concurrent set of the thread ids that took part; the byte value carries
        /// nothing.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> _parThreads = new();
        public int _extrudeFlips, _extrudeNone;
    }

    /// <summary>
    /// One tread ring: its original points, the pieces it was split into, and the pieces left after
    /// cuts.
    /// </summary>
    private class RingW
    {
        public bool closed0;
        /// <summary>
        /// True only when cutting left exactly one piece and that piece is closed; zero or several
        /// pieces give false.
        /// </summary>
        public bool cutSingleClosed
            => cutPieces.Count == 1 && SeatLogic.IsClosedPts(cutPieces[0]);
        public List<List<Point3d>> pieces = new(), cutPieces = new();
        public List<Point3d> pts0 = new();
    }

    /// <summary>
    /// Pending work and stats for one deck, gathered before its bodies are merged.
    /// </summary>
    private class DeckPend
    {
        public int dti, pieceCnt, nRiserFail; public bool bodiesSolid;
        public List<Brep> adds, merged;
        public List<Brep> cutters = new();
        public List<List<Brep>> groups = new();
        /// <summary>
        /// Starts at -1 so that "not yet differenced" can be told apart from a difference that
        /// produced zero pieces.
        /// </summary>
        public int nDiffPieces = -1, nOpenMerged;
        public int nLostMulti, nLostDeck, nGrpFail;
        public long msBuild, msPre, msDiff, msUnion, msClean, msCleanCb;
        public List<string> wLoc = new(), dLoc = new();
        public List<(double, double)> probes = new();
        public bool probeOk = true;
        public double zLo, zHi;
    }

    /// <summary>
    /// V4.5 body-assembly run: all state (working lists, the rings/z/vom dictionaries and the
    /// build counters) lives as fields instead of parents behind ref bindings.
    /// </summary>
    private sealed partial class BuildRun
    {
        /// <summary>
        /// The constructor's input is kept here; sr is assigned from it only after Execute's null
        /// check passes.
        /// </summary>
        private readonly SeatResult srIn;
        private SeatResult sr;
        /// <summary>
        /// Replaced in Execute by SectionBehavior.SlabOf, so the constructor value is only the
        /// starting value passed to that call.
        /// </summary>
        private double slab;
        private readonly List<bool> tierEnabled;
        private readonly StandResult? standBody;
        private readonly int wcDeckMode;

        private bool hasCuts;
        private Stopwatch swAll;
        private long msRings, msBody, msSeats, msSteps;
        private Stopwatch sw;
        private int vomClipRings;
        private long msOverlap;
        private int nFaces, nRegionFail, nCapSkip, nVomSplit, nQuadCutFail;
        private string bodyMode;
        private long msProbe, msZbody;
        private bool probeOn;
        private int nDeckUnionOk, nDeckLostMulti, nDeckUnionFail, nDeckPrismFail, nDeckPieces, nDeckClipDrop, nDeckClipFail, nDeckCutMixed;
        private long msDeckBuild, msDeckPre, msDeckDiff, msDeckUnion, msDeckClean, msDeckCleanCb, msDeck;
        private Dictionary<string, object> meta;
        private int nSeat, nSeatZ, nSeatRowFallback, nJsrdPass, nJsrdOutOfRange;
        private int nStepZ, nStepFail, nStepRowCut, nStepRowClamp, nStepClip, nStepClipGone;
        private bool stepGeomFallback;
        private int nStepSkip, nStepClipNoDir, nVomRectSkip;
        private int nProbeNoBody, nProbeSolids, nProbeNoBodyVom, nProbeSeatNoBody, nProbeSeatNoBodyVom;
        private long msProbeNb;
        private int nStepIn, nSolid, nDeckNoRow;

        private List<string> warnings = new();
        private List<string> dbg = new() { "STAGE=build001-v4.5" };
        private BuildResult br = new();
        private List<Brep> outBreps = new();
        private List<Plane> outSeatPlanes = new();
        private List<int> outSeatTier = new();
        private List<Brep> outSteps = new();
        private List<int> outStepTier = new();
        private List<Brep> wcDecks = new();
        private List<int> wcDeckTier = new();
        private object sync = new();

        /// <summary>
        /// The three vom dictionaries are keyed by tier index and filled in lockstep, so the n-th
        /// quad, range and cut z0 of a tier all belong to the same vom rect.
        /// </summary>
        private Dictionary<int, List<List<(double X, double Y)>>> vomQuadsOf = new();
        private Dictionary<int, List<(int, int)?>> vomRangeOf = new();
        private Dictionary<int, List<double?>> vomCutZ0Of = new();
        private Dictionary<int, List<RingW>> ringsOf = new();
        private Dictionary<int, List<double>> zOf = new();
        private Dictionary<int, bool> parentOpenOf = new();
        private Dictionary<int, bool> parentOpenMultiOf = new();
        private Dictionary<int, (List<List<Point3d>>, List<List<Point3d>>)> removedRingsOf = new();
        private Dictionary<int, int> frontCutOf = new();
        private List<string> rowsCutNotes = new();
        private List<string> focalNotes = new();
        private Dictionary<int, double> zTopFullOf = new();
        private Dictionary<int, double> zFrontFullOf = new();
        private List<(int, int, string)> ovCands = new();
        /// <summary>
        /// Five counters, printed elsewhere.
        /// </summary>
        private int[] graceStat = new int[5];
        private List<string> graceNotes = new();
        private List<(int, List<(double X, double Y)>, double, double)> vomProbes = new();
        private List<string> bodyNotes = new();
        private string vomProbePre = "";
        private Dictionary<int, List<Brep>> railPlatesOf = new();
        /// <summary>
        /// Starts at the opposite extremes so that the first value recorded replaces both bounds.
        /// </summary>
        private int jsrdMin = int.MaxValue;
        private int jsrdMax = int.MinValue;
        /// <summary>
        /// -1 means the probe did not run, as opposed to a probe that counted zero.
        /// </summary>
        private int nProbeSteps = -1;
        private string probeNote = "";
        private int nProbeSeats = -1;
        private string probeSeatNote = "";

        /// <summary>
        /// A null or empty list enables every tier. An index out of range is clamped: with 3 flags,
        /// ti=5 reads flag 2 and ti=-1 reads flag 0.
        /// </summary>
        private bool TierOn(int ti)
            => tierEnabled == null || tierEnabled.Count == 0
                ? true : tierEnabled[Math.Max(0, Math.Min(ti, tierEnabled.Count - 1))];

        public BuildRun(SeatResult sr, double slab, List<bool> tierEnabled, StandResult? standBody, int wcDeckMode)
        {
            srIn = sr; this.slab = slab; this.tierEnabled = tierEnabled; this.standBody = standBody; this.wcDeckMode = wcDeckMode;
        }
        /// <summary>
        /// The tuple's last element groups the deck tiers, warnings, the info text and the debug
        /// lines. Early exits return it with a short status string in place of the composed info.
        /// </summary>
        public (BuildResult, List<Brep>, List<Plane>, List<int>, List<Brep>, List<int>, List<Brep>, (List<int>, List<string>, string, List<string>))
            Execute()
        {
            // Without a seat result nothing runs, and the empty output lists are returned with a
            // warning.
            if (srIn == null)
            {
                warnings.Add("[MISMATCH] Seat Result is not wired - no output. Wire it from Seat, Cut or Opening Cut.");
                return (br, outBreps, outSeatPlanes, outSeatTier, outSteps, outStepTier, wcDecks, (wcDeckTier, warnings, "no input", dbg));
            }
            sr = srIn;
            br.seat_result = sr;
            br.metadata["spec_version"] = "v0.3.0";
            br.metadata["producer_component"] = "STD-BUILD-001";
            // tier sections get a slab offset (reloaded: the true level band after rebuild); 0 = exact sections (legacy)
            slab = SectionBehavior.SlabOf(sr.sections, slab);
            br.metadata["slab_offset"] = slab;
            // Openings are judged only by whether the metadata holds a "cut_records" key; the
            // value itself is not inspected.
            hasCuts = sr.metadata != null && sr.metadata.ContainsKey("cut_records");
            br.metadata["has_openings"] = hasCuts;
            // Both tread tiers and tier sections are required; a missing or empty list of either
            // stops the run after the metadata is written.
            if (sr.stand2d?.tiers == null || sr.stand2d.tiers.Count == 0 || sr.sections == null || sr.sections.Count == 0)
            {
                warnings.Add("[MISMATCH] Seat Result carries no tread rings or tier sections - nothing to build. Recompute Stand 2D upstream.");
                return (br, outBreps, outSeatPlanes, outSeatTier, outSteps, outStepTier, wcDecks, (wcDeckTier, warnings, "SRD incomplete", dbg));
            }
            swAll = Stopwatch.StartNew();
            // Stats are recreated for each run so the timings never carry over between Execute
            // calls.
            S = new BuildStats();
            ScanCutOverlap();
            CollectVomQuads();
            LoadTierRings();
            OverlapPreflight();
            BuildBodies();
            // Overlap verification runs only when the preflight collected candidates. mergeMap
            // stays null when the key is missing or its value is not a List<int>.
            if (ovCands.Count > 0)
            {
                List<int> mergeMap = sr.metadata != null && sr.metadata.TryGetValue("merge_tier_map", out var mmObj)
                    && mmObj is List<int> mm ? mm : null;
                var swOv = Stopwatch.StartNew();
                var ovDbg = new List<string>();
                warnings.AddRange(StandOverlapLogic.Verify(ovCands, outBreps, br.stand_tier, mergeMap, ovDbg));
                msOverlap += swOv.ElapsedMilliseconds;
                dbg.AddRange(ovDbg);
                // bodyNotes is written under sync, the same lock object that guards shared state
                // elsewhere in the run.
                lock (sync) bodyNotes.AddRange(ovDbg);
            }
            BuildWcDecks();
            PlaceSeatZ();
            BuildAisleSteps();
            swAll.Stop();
            dbg.Add($"TIME rings={msRings} body={msBody} deck={msDeck} seats={msSeats} steps={msSteps} total={swAll.ElapsedMilliseconds}ms");
            dbg.Add($"SBD-TIME diff={Ms(S._tkDiff):F0} inter={Ms(S._tkInter):F0} vol={Ms(S._tkVol):F0} " +
                    $"clean={Ms(S._tkClean):F0} mergeFaces={Ms(S._tkMerge):F0} (병렬 합산 — wall 아님)");
            if (nRegionFail > 0) dbg.Add($"REGION fail={nRegionFail}");
            if (nVomSplit > 0) dbg.Add($"VOM-SPLIT treads={nVomSplit}");
            // A final footprint: total face count and highest top Z over the non-null output
            // breps. With no breps the top Z stays at double.MinValue.
            int fcN = 0; double zTopMax = double.MinValue;
            foreach (var b in outBreps) if (b != null)
            {
                fcN += b.Faces.Count;
                var bq = b.GetBoundingBox(ExactDiagBox);
                if (bq.Max.Z > zTopMax) zTopMax = bq.Max.Z;
            }
            dbg.Add($"OUT-FP breps={outBreps.Count} faces={fcN} topZ={zTopMax:F0}");
            // Counts the tiers flagged as solid; ComposeInfo reads this field.
            nSolid = br.stand_solid.Count(s => s);
            string info = ComposeInfo();
            return (br, outBreps, outSeatPlanes, outSeatTier, outSteps, outStepTier, wcDecks, (wcDeckTier, warnings, info, dbg));
        }

        /// <summary>
        /// Cut-instruction authoring overlap. The SHALLOWER cut has no effect when its
        /// footprint is mostly covered (over 50 %) by the DEEPER cut of the same tier (the whole notch is already
        /// rebuilt to the body) — not a bug, an authoring overlap. The first such pair is warned,
        /// the rest are counted.
        /// </summary>
        private void ScanCutOverlap()
        {
            // At least two footprints are needed to form a pair.
            if (sr.cut_footprints == null || sr.cut_footprints.Count <= 1) return;
            int nShadow = 0, nPairs = 0;
            string firstMsg = null;
            // Each footprint's polyline points are computed once up front and reused for every
            // pair it takes part in.
            var polyPts = new List<Point3d>[sr.cut_footprints.Count];
            for (int i = 0; i < sr.cut_footprints.Count; i++) polyPts[i] = SeatLogic.PolylinePts(sr.cut_footprints[i]);
            for (int a = 0; a < sr.cut_footprints.Count; a++)
            {
                // Inverted footprints are skipped. The parallel lists may be shorter than the
                // footprint list: a missing tier entry skips the footprint, and a missing row_to
                // becomes -1.
                if (a < sr.cut_fp_invert.Count && sr.cut_fp_invert[a]) continue;
                var ptsA = polyPts[a]; if (ptsA == null || ptsA.Count < 4) continue;
                if (a >= sr.cut_fp_tier.Count) continue;
                int ti = sr.cut_fp_tier[a], roA = a < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[a] : -1;
                for (int b = a + 1; b < sr.cut_footprints.Count; b++)
                {
                    if (b < sr.cut_fp_invert.Count && sr.cut_fp_invert[b]) continue;
                    if (b >= sr.cut_fp_tier.Count || sr.cut_fp_tier[b] != ti) continue;
                    int roB = b < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[b] : -1;
                    // only different-depth instructions are 'same notch, shallow one inert';
                    // two cuts of the same depth pair stay SKIP — that IS the mismatch, not a duplicate
                    if ((roA < 0) == (roB < 0) && roA == roB) continue;
                    var ptsB = polyPts[b]; if (ptsB == null || ptsB.Count < 4) continue;
                    nPairs++;
                    // larger of the two cover percentages: a small footprint lying inside a larger one counts as overlap
                    double covPct = Math.Max(Cut001Logic.CoverPctXy(ptsA, ptsB), Cut001Logic.CoverPctXy(ptsB, ptsA));
                    // A pair counts only when cover is strictly above 50%, so exactly 50% is
                    // ignored.
                    if (covPct <= 50) continue;
                    nShadow++;
                    if (nShadow == 1)
                    {
                        string kA = sr.cut_fp_kind.ElementAtOrDefault(a) ?? "?", kB = sr.cut_fp_kind.ElementAtOrDefault(b) ?? "?";
                        // A negative row_to is the deepest; otherwise the larger row_to is deeper.
                        // With roA=3 and roB=5, b is deeper; with roA=-1, a is deeper whatever roB
                        // is.
                        bool aDeep = roA < 0 || (roB >= 0 && roA > roB); // seamed<seamless<whole = 앞이 더 깊음
                        string kDeep = aDeep ? $"[{a}]{kA}(row_to={roA})" : $"[{b}]{kB}(row_to={roB})";
                        string kShallow = aDeep ? $"[{b}]{kB}(row_to={roB})" : $"[{a}]{kA}(row_to={roA})";
                        firstMsg = $"tier {ti + 1} cut instructions overlap {covPct:F0}% — the deeper cut {kDeep} hides " +
                                   $"the shallower cut {kShallow}. Adjusting the shallow one (opening rows etc.) appears to do nothing — " +
                                   "put instructions for the same area in a single component.";
                    }
                }
            }
            // Only the first overlapping pair is described, and the rest are added as a count.
            // Four overlapping pairs give one message ending in "(and 3 more overlapping pairs)".
            if (firstMsg != null) warnings.Add(firstMsg + (nShadow > 1 ? $" (and {nShadow - 1} more overlapping pairs)" : ""));
            dbg.Add($"OVERLAP-SCAN fps={sr.cut_footprints.Count} pairs={nPairs} warned={nShadow}");
        }

        /// <summary>
        /// vom rects are plan quads (Stand2D _vom_quad); collected per tier together with
        /// their row range and cut z0
        /// </summary>
        private void CollectVomQuads()
        {
            // Rects that are null, have no tier entry, or have fewer than four polyline points are
            // counted in nVomRectSkip and left out of all three dictionaries.
            for (int vi = 0; vi < sr.vom_rects.Count; vi++)
            {
                var vc = sr.vom_rects[vi];
                int vtier = vi < sr.vom_tier.Count ? sr.vom_tier[vi] : -1;
                if (vc == null || vtier < 0) { nVomRectSkip++; continue; }
                var vp = SeatLogic.PolylinePts(vc);
                if (vp == null || vp.Count < 4) { nVomRectSkip++; continue; }
                // Only the first four points are kept, as XY pairs, so a closed polyline's
                // repeated end point is dropped.
                var q = new List<(double, double)> {
                    (vp[0].X, vp[0].Y), (vp[1].X, vp[1].Y), (vp[2].X, vp[2].Y), (vp[3].X, vp[3].Y) };
                if (!vomQuadsOf.TryGetValue(vtier, out var ql))
                { ql = new List<List<(double, double)>>(); vomQuadsOf[vtier] = ql; }
                ql.Add(q);
                if (!vomRangeOf.TryGetValue(vtier, out var rl))
                { rl = new List<(int, int)?>(); vomRangeOf[vtier] = rl; }
                // The row range and the cut z0 are appended in the same iteration as the quad,
                // which keeps the three per-tier lists index-aligned.
                rl.Add(SeatLogic.VomRange(sr, vi));
                if (!vomCutZ0Of.TryGetValue(vtier, out var cl))
                { cl = new List<double?>(); vomCutZ0Of[vtier] = cl; }
                cl.Add(SeatLogic.VomCutZ0(sr, vi));
            }
        }
    }
}
