/*
 * Builds the run's one-line diagnostic summary, probes whether vertical test lines hit the
 * produced bodies of each tier, and turns stand-body breps into per-tier output bodies.
 * BuildSbdBodies pairs each input brep with a tier in one of three ways. It runs one SbdTier
 * worker per pair in parallel, each writing into its own slot. It then appends the results in pair
 * order to outBreps, br.stand_tier and br.stand_solid, which must stay index-aligned because
 * ProbeVomHoles matches bodies to tiers by position. ComposeInfo only reads the run's counters,
 * except that it may call the probe and records probe and zbody timings. WcDeckTier holds one deck
 * tier's working state and shares its collections with the BuildRun it was made from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Collections;

namespace Antlion.Logic
{
    /// <summary>Build-001 logic — (step: 3D と BREP analysis)。</summary>
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            /// <summary>
            /// Concatenates counters, timings and notes gathered during the run into one string. As
            /// side effects it adds the probe time to msProbe and overwrites msZbody.
            /// </summary>
            private string ComposeInfo()
            {
                // A missing metadata dictionary, a missing key or a non-string value all print as
                // "?".
                string prod = sr.metadata != null && sr.metadata.TryGetValue("producer_component", out var pv)
                    ? (pv as string ?? "?") : "?";
                // The 0.# format drops a trailing zero, so an offset of 12.5 prints "end12.5" and
                // 12 prints "end12". An absent key prints "off".
                string graceIn = sr.metadata != null && sr.metadata.TryGetValue("open_end_offset", out var iv)
                    ? $"end{iv:0.#}" : "off";
                // The count is kept only when the stored value really is a List<GraceStrip>. Any
                // other type counts as zero strips.
                int nGrace = (sr.metadata != null && sr.metadata.TryGetValue("grace_strips", out var gv)
                    && gv is List<GraceStrip> gs) ? gs.Count : 0;
                // This stopwatch covers only the optional probe call below. Its time is added to
                // msProbe, not assigned, so earlier probe time is kept.
                var _tSum = System.Diagnostics.Stopwatch.StartNew();
                // With no probes the note is empty. With probes but probing disabled, the note
                // names the environment switch instead of running the costly intersection tests.
                var vomProbeNote = vomProbes.Count == 0 ? ""
                    : (probeOn ? " vom_hole_probe[pre" + vomProbePre + "][post" + ProbeVomHoles() + "]"
                                : " vom_hole_probe[off — set ANTLION_VOM_PROBE=1]");
                msProbe += _tSum.ElapsedMilliseconds;
                // For each tier in ascending key order, reports the shortest and longest XY
                // lengths among the first two edges of every ring, for example "t2:400~900".
                var vomEdges = string.Join(" ", vomQuadsOf.OrderBy(kv => kv.Key).Select(kv =>
                {
                    // emin starts at MaxValue, so a tier with no measurable edge keeps emin > emax
                    // and prints "-".
                    double emin = double.MaxValue, emax = 0;
                    foreach (var r in kv.Value)
                    {
                        // At most two edges per ring are measured, and a ring with only two points
                        // yields one edge.
                        for (int i = 0; i < 2 && i + 1 < r.Count; i++)
                        {
                            double dx = r[i + 1].X - r[i].X, dy = r[i + 1].Y - r[i].Y;
                            double e = Math.Sqrt(dx * dx + dy * dy);
                            emin = Math.Min(emin, e); emax = Math.Max(emax, e);
                        }
                    }
                    return $"t{kv.Key}:{(emin <= emax ? $"{emin:F0}~{emax:F0}" : "-")}";
                }));
                var _tZb = System.Diagnostics.Stopwatch.StartNew();
                // Read once so the boxes built for the zbody line and the "exact"/"loose" label
                // agree.
                bool zboxExact = ExactDiagBox;
                // A single dictionary is passed to every ZboxLine call, so all tiers share it.
                var bbAcc = new System.Collections.Generic.Dictionary<int, BoundingBox>();
                var zboxLine = string.Join(" ", zOf.OrderBy(k => k.Key).Select(
                    k => ZboxLine(k.Key, zboxExact, bbAcc)));
                msZbody = _tZb.ElapsedMilliseconds;
                // Sentinels and zero guards keep the line readable. jsrdMin/jsrdMax still at
                // int.MaxValue/MinValue print -1, and the cache and merge percentages and the
                // ratios print "n/a" when their denominator is zero. nonsolid is the number of
                // stand_solid entries minus nSolid.
                var info = $"mode={bodyMode} | "
                     + $"srd={prod} grace_in={graceIn}/{nGrace} | "
                     + $"tiers={ringsOf.Count} | breps={outBreps.Count}(solid {nSolid}/{br.stand_solid.Count}) | "
                     + $"faces={nFaces} | zbody[{zboxLine}] zbox={(zboxExact ? "exact" : "loose")}"
                     + (rowsCutNotes.Count > 0 ? (" rows_cut[" + string.Join(" ", rowsCutNotes) + "]") : "")
                     + " focal[" + string.Join(" ", focalNotes) + "]"
                     + $" | vom(clip_rings={vomClipRings}, split_treads={nVomSplit}"
                     + (nVomRectSkip > 0 ? $", rect_skip={nVomRectSkip}" : "")
                     + $") vom_quad_edges[{vomEdges}]" + vomProbeNote
                     + $" body[{string.Join(" ; ", bodyNotes.OrderBy(s => s))}]"
                     + $" | seats_z={nSeatZ}/{nSeat}"
                     + $" seatrow[pass={nJsrdPass} nearest={nJsrdOutOfRange} nosrd={nSeatRowFallback}"
                     + $" jsrd={(jsrdMin == int.MaxValue ? -1 : jsrdMin)}..{(jsrdMax == int.MinValue ? -1 : jsrdMax)}"
                     + $" M=" + string.Join(",", ringsOf.Keys.OrderBy(k => k).Select(k =>
                       $"t{k}:{(jsrdByTier.TryGetValue(k, out var v) ? v : 0)}"))
                     + $" shift=" + string.Join(",", frontCutOf.OrderBy(k => k.Key).Select(k => $"t{k.Key}:{k.Value}"))
                     + $"]"
                     + $" | steps_3d={nStepZ}/{nStepIn}(fail {nStepFail} rowcut {nStepRowCut} clamp {nStepRowClamp} clip {nStepClip} clipgone {nStepClipGone}"
                     + (nStepSkip > 0 ? $" skip {nStepSkip}" : "")
                     + (nStepClipNoDir > 0 ? $" clip_nodir {nStepClipNoDir}" : "")
                     + (stepGeomFallback ? " meta=geom-fallback" : "")
                     + (nProbeSteps >= 0 ? $" probe_no_body={nProbeNoBody}/{nProbeSteps}(vom {nProbeNoBodyVom}) solids={nProbeSolids}{probeNote}" : "") + ")"
                     + (nProbeSeats >= 0 ? $" | probe_seat_no_body={nProbeSeatNoBody}/{nProbeSeats}(vom {nProbeSeatNoBodyVom}){probeSeatNote}" : "")
                     + $" | region_fail={nRegionFail} | extrude_flips={Build001Logic.S._extrudeFlips}/none={Build001Logic.S._extrudeNone}"
                     + $" | fail: cap={nCapSkip} vomcut={nQuadCutFail} nonsolid={br.stand_solid.Count - nSolid}"
                     + " | openings=" + (hasCuts ? "kept open" : "none")
                     + " | railing=deferred (BRD consumer)"
                     + (graceStat[0] > 0 ? $" | grace_strips={graceStat[0]}(faces {graceStat[1]} no_face {graceStat[2]} solids {graceStat[3]}"
                        + (graceStat[4] > 0 ? $" cached {graceStat[4]}" : "")
                        + ") [" + string.Join(" ; ", graceNotes) + "]" : "")
                     + $" | wc_deck={(wcDeckMode == 0 ? "INTEGRAL" : "PLATFORM")}(units_in={(sr?.wc_unit_rects.Count ?? 0) / 2}"
                     + $" pieces={nDeckPieces} union_ok={nDeckUnionOk} fallback={nDeckUnionFail} prism_fail={nDeckPrismFail}"
                     + (nDeckLostMulti > 0 ? $" relinked={nDeckLostMulti}" : "")
                     + (nDeckClipDrop > 0 ? $" clip_drop={nDeckClipDrop}" : "")
                     + (nDeckClipFail > 0 ? $" clip_fail={nDeckClipFail}" : "")
                     + (nDeckCutMixed > 0 ? $" cut_mixed={nDeckCutMixed}" : "")
                     + $" t_ms build={msDeckBuild} pre={msDeckPre} diff={msDeckDiff} uni={msDeckUnion} clean={msDeckClean}(cb={msDeckCleanCb}))"
                     + $" | t_ms body={msBody} deck={msDeck} seats={msSeats} steps={msSteps}"
                     + $" diff={Build001Logic.Ms(S._tkDiff):F0} mergefaces={Build001Logic.Ms(S._tkMerge):F0}"
                     + $" | t2_ms rings={msRings} overlap={msOverlap} probe={msProbe} nbprobe={msProbeNb} zbody={msZbody} dup={Build001Logic.Ms(S._tkDup):F0} cut={Build001Logic.Ms(S._tkCut):F0} chk={Build001Logic.Ms(S._tkChk):F0} core={swAll.ElapsedMilliseconds}"
                     + $" | watch_ms cache={Build001Logic.S._cacheHit}/{Build001Logic.S._cacheHit + Build001Logic.S._cacheMiss}"
                     + "(" + ((Build001Logic.S._cacheHit + Build001Logic.S._cacheMiss) == 0 ? "n/a" : $"{(100.0 * Build001Logic.S._cacheHit / (Build001Logic.S._cacheHit + Build001Logic.S._cacheMiss)):F0}%") + ")"
                     + $" merge={Build001Logic.S._mergeCalls}call {Build001Logic.S._mergeFaceBefore}→{Build001Logic.S._mergeFaceBefore - Build001Logic.S._mergeFaceDrop}"
                     + "(drop " + (Build001Logic.S._mergeFaceBefore == 0 ? "n/a" : $"{(100.0 * Build001Logic.S._mergeFaceDrop / Build001Logic.S._mergeFaceBefore):F1}%") + ")"
                     + " pre/bool=" + (Build001Logic.S._tkDiff + Build001Logic.S._tkInter <= 0 ? "n/a" : $"{((double)(Build001Logic.S._tkClean + Build001Logic.S._tkMerge)) / (Build001Logic.S._tkDiff + Build001Logic.S._tkInter):F2}")
                     + " call/item=" + (Build001Logic.S._parItems == 0 ? "n/a" : $"{((double)Build001Logic.S._mergeCalls) / Build001Logic.S._parItems:F1}")
                     + $" par={Build001Logic.S._parItems}i/{Build001Logic.S._parThreads.Count}th wall={Build001Logic.Ms(Build001Logic.S._tkParWall):F0}ms"
                     + " each=" + (Build001Logic.S._parItems == 0 ? "n/a" : $"{Build001Logic.Ms(Build001Logic.S._tkParWall) / Build001Logic.S._parItems:F0}ms");
                // The string is only returned. Callers decide where it is shown.
                return info;
            }

            /// <summary>VOM プローブ軸を 段ごとに 報告する。</summary>
            private string ProbeVomHoles()
            {
                // Each probe is a tier, a polygon and a z span. Tested points are tallied per tier
                // into ten counters and formatted as one bracketed string. It returns empty when
                // there are no probes.
                if (vomProbes.Count == 0) return "";
                var byTier = new Dictionary<int, int[]>();
                foreach (var (aw, poly, loZ, hiZ) in vomProbes)
                {
                    // The centre is the plain average of the polygon vertices, not an area
                    // centroid.
                    double px = poly.Average(p => p.X), py = poly.Average(p => p.Y);
                    // The centre point is always tested, under label 0.
                    var axes = new List<((double X, double Y) Pt, int Lab)> { ((px, py), 0) };
                    // For at most the first four edges, two points lie on the line from the edge
                    // midpoint toward the centre, Units.L(200) away from the midpoint. The inner
                    // one gets labels 1..4 and the outer one labels 5..8.
                    for (int e = 0; e < 4 && e < poly.Count; e++)
                    {
                        var a = poly[e]; var b = poly[(e + 1) % poly.Count];
                        double mx = (a.X + b.X) * 0.5, my = (a.Y + b.Y) * 0.5;
                        double dx = px - mx, dy = py - my, len = Math.Sqrt(dx * dx + dy * dy);
                        double off = Antlion.Contract.Units.L(200);
                        // An edge whose midpoint lies closer to the centre than that offset plus
                        // Units.L(1) adds neither point, so the inner point never reaches or
                        // passes the centre.
                        if (len < off + Antlion.Contract.Units.L(1)) continue;
                        axes.Add(((mx + (dx / len) * off, my + (dy / len) * off), e + 1));
                        axes.Add(((mx - (dx / len) * off, my - (dy / len) * off), e + 5));
                    }
                    // The z span is shrunk by Units.L(20) at each end. A span that collapses skips
                    // the whole probe, and no counters are created for it.
                    double zLo = loZ + Antlion.Contract.Units.L(20), zHi = hiZ - Antlion.Contract.Units.L(20);
                    if (zHi <= zLo) continue;
                    foreach (var (pt, lab) in axes)
                    {
                        // A point counts as in the body if its vertical line overlaps or touches
                        // any body of the same tier, checking stand bodies first and then decks.
                        bool inBody = false;
                        var line = new LineCurve(new Point3d(pt.X, pt.Y, zLo), new Point3d(pt.X, pt.Y, zHi));
                        for (int k = 0; k < outBreps.Count && !inBody; k++)
                        {
                            // outBreps and br.stand_tier are parallel lists. Indexes past
                            // stand_tier, other tiers and null bodies are skipped.
                            if (k >= br.stand_tier.Count || br.stand_tier[k] != aw || outBreps[k] == null) continue;
                            // An intersection call that throws leaves inBody unchanged, so it
                            // counts as a miss.
                            try
                            {
                                Curve[] ov; Point3d[] pts;
                                if (Rhino.Geometry.Intersect.Intersection.CurveBrep(line, outBreps[k], JoinTol, out ov, out pts))
                                    if ((ov != null && ov.Length > 0) || (pts != null && pts.Length > 0)) inBody = true;
                            }
                            catch { }
                        }
                        // Wheelchair decks use the parallel lists wcDecks and wcDeckTier in the
                        // same way.
                        for (int k = 0; k < wcDecks.Count && !inBody; k++)
                        {
                            if (k >= wcDeckTier.Count || wcDeckTier[k] != aw || wcDecks[k] == null) continue;
                            try
                            {
                                Curve[] ov; Point3d[] pts;
                                if (Rhino.Geometry.Intersect.Intersection.CurveBrep(line, wcDecks[k], JoinTol, out ov, out pts))
                                    if ((ov != null && ov.Length > 0) || (pts != null && pts.Length > 0)) inBody = true;
                            }
                            catch { }
                        }
                        // Slot layout: 0 for centre hits, 1..4 for inner hits, 5..8 for outer
                        // misses, and 9 for the number of points tested.
                        if (!byTier.TryGetValue(aw, out var c3)) { c3 = new int[10]; byTier[aw] = c3; }
                        // Inner labels count hits but outer labels count misses. For example, a
                        // tier whose probe is fully consistent shows c=1 in[1,1,1,1]
                        // outmiss[1,1,1,1]/9.
                        if (lab <= 4) { if (inBody) c3[lab]++; }     // 内: in
                        else if (!inBody) c3[lab]++;                  // 外: miss
                        c3[9]++;
                    }
                }
                // Tiers are listed in ascending order, e.g. "[t3:c=1 in[1,1,1,1]
                // outmiss[1,0,1,1]/9]".
                return "[" + string.Join(" ", byTier.OrderBy(kv => kv.Key)
                    .Select(kv => $"t{kv.Key}:c={kv.Value[0]} in[{kv.Value[1]},{kv.Value[2]},{kv.Value[3]},{kv.Value[4]}]"
                                  + $" outmiss[{kv.Value[5]},{kv.Value[6]},{kv.Value[7]},{kv.Value[8]}]/{kv.Value[9]}")) + "]";
            }
            /// <summary>
            /// Pairs stand-body breps with tiers, builds each pair's bodies in parallel, and
            /// appends them to the shared output lists in a fixed order.
            /// </summary>
            private void BuildSbdBodies()
            {
                Antlion.Contract.StandResult sbd = standBody;
                // When the key is missing or is not a List<double>, null is passed on to every
                // worker.
                List<double> tierFrontZ =
                    sbd.metadata != null && sbd.metadata.TryGetValue("tier_front_z", out var tzv)
                        ? tzv as List<double> : null;
                // Maps each brep to its position in the unfiltered stand_breps list, including
                // gaps for nulls, before nulls are removed below. For duplicates the first
                // position wins.
                var brepSrcIdx = new System.Collections.Generic.Dictionary<Rhino.Geometry.Brep, int>();
                for (int _bi = 0; _bi < sbd.stand_breps.Count; _bi++)
                    if (sbd.stand_breps[_bi] != null && !brepSrcIdx.ContainsKey(sbd.stand_breps[_bi]))
                        brepSrcIdx[sbd.stand_breps[_bi]] = _bi;
                var breps = sbd.stand_breps.Where(b => b != null).ToList();
                var tiersAsc = ringsOf.Keys.OrderBy(k => k).ToList();
                int nSections = sr.sections?.Count ?? 0;
                List<(int ti, Rhino.Geometry.Brep brep)> pairs;
                // Index mode pairs the i-th lowest tier key with the i-th non-null brep, then
                // drops disabled tiers. The filter comes after pairing so it cannot shift the
                // alignment.
                if (breps.Count == tiersAsc.Count)
                {
                    pairs = tiersAsc.Select((ti, i) => (ti, breps[i])).Where(p => TierOn(p.ti)).ToList();
                    dbg.Add($"SBD-PAIR mode=index tiers={tiersAsc.Count} breps={breps.Count} built={pairs.Count}");
                }
                else if (breps.Count == nSections && tiersAsc.All(ti => ti >= 0 && ti < breps.Count))
                {
                    // Section-index mode uses the tier key itself as the index. With tiers {0,2}
                    // and three breps and sections, t0 gets breps[0] and t2 gets breps[2].
                    pairs = tiersAsc.Where(TierOn).Select(ti => (ti, breps[ti])).ToList();
                    dbg.Add($"SBD-PAIR mode=section-index tiers={tiersAsc.Count} sections={nSections} breps={breps.Count} built={pairs.Count}");
                }
                else
                {
                    // Fallback mode ranks enabled tiers by the z at position kmx-1, where kmx =
                    // min(z count, ring count - 1). A tier with kmx 0 ranks lowest.
                    var tiersByZ = ringsOf.Keys.Where(TierOn).OrderBy(ti =>
                    {
                        List<double> zs = zOf[ti];
                        int kmx = Math.Min(zs.Count, ringsOf[ti].Count - 1);
                        return kmx > 0 ? zs[kmx - 1] : double.MinValue;
                    }).ToList();
                    // Breps are ranked by the top of their bounding box. The lowest brep goes to
                    // the lowest tier, and extras on either side stay unpaired.
                    var brepsSorted = breps.OrderBy(b => b.GetBoundingBox(false).Max.Z).ToList();
                    int n = Math.Min(tiersByZ.Count, brepsSorted.Count);
                    pairs = Enumerable.Range(0, n).Select(i => (tiersByZ[i], brepsSorted[i])).ToList();
                    warnings.Add($"stand_body has {breps.Count} solid(s) but there are {tiersAsc.Count} tier(s) — fell back to "
                        + $"top-z rank pairing ({n} paired). With a merged seat_result this can mis-pair tiers; "
                        + $"check the Stand 3D warnings for a tier that failed to build.");
                    dbg.Add($"SBD-PAIR mode=rank(fallback) tiers={tiersByZ.Count} breps={brepsSorted.Count} paired={n}");
                }
                // One note per paired input records its z range, face count and solidity before
                // processing.
                int nPairs = pairs.Count;
                foreach (var pair in pairs)
                {
                    int ti = pair.ti;
                    Rhino.Geometry.Brep brep = pair.brep;
                    var bb0 = brep.GetBoundingBox(ExactDiagBox);
                    bodyNotes.Add($"t{ti} sbd_in z={bb0.Min.Z:F0}..{bb0.Max.Z:F0} f={brep.Faces.Count} solid={brep.IsSolid}");
                }
                int nFacesAdd = 0;
                // Each worker gets its own slot, so the parallel loop needs no shared list. A slot
                // left null is skipped during the merge.
                var sbdRes = new List<(int ti, Rhino.Geometry.Brep brep)>[nPairs];
                // This counter is static on Build001Logic, so it holds the value from the latest
                // run.
                Build001Logic.S._parItems = nPairs;
                var _swPar = System.Diagnostics.Stopwatch.StartNew();
                // Workers run in any order and on any thread. Only the pair index decides where
                // each result lands.
                System.Threading.Tasks.Parallel.For(0, nPairs, pi => new SbdTier(this, pi, pairs, brepSrcIdx, tierFrontZ, sbdRes).Run());
                _swPar.Stop();
                Build001Logic.S._tkParWall = _swPar.ElapsedTicks;
                // The merge runs sequentially in pair order, so the ti, body and solidity entries
                // appended to the three lists stay index-aligned.
                foreach (var lst in sbdRes)
                {
                    if (lst == null) continue;
                    foreach (var _bf in lst)
                    {
                        int ti = _bf.ti;
                        Rhino.Geometry.Brep bf = _bf.brep;
                        outBreps.Add(bf);
                        br.stand_tier.Add(ti);
                        br.stand_solid.Add(bf.IsSolid);
                        nFacesAdd += bf.Faces.Count;
                    }
                }
                // The face total is accumulated locally and added once.
                nFaces += nFacesAdd;
            }

            // ------------------------------------------------------------ WC3 DECK
            private sealed partial class WcDeckTier
            {
                /// <summary>
                /// Back-reference to the owning run.
                /// </summary>
                private readonly BuildRun R;
                private readonly int dti;
                private readonly List<List<Point3d>> pieces;
                private readonly List<DeckPend> deckPend;
                private readonly SeatResult sr;
                private readonly Dictionary<int, List<double>> zOf;
                private readonly Dictionary<int, List<RingW>> ringsOf;
                private readonly Dictionary<int, int> frontCutOf;
                private readonly double slab;
                private readonly int wcDeckMode;
                private readonly List<string> dbg;
                private readonly List<string> warnings;
                private readonly List<Rhino.Geometry.Brep> wcDecks;
                private readonly List<int> wcDeckTier;
                /// <summary>
                /// The working fields up to cutEdgePolys are not set by the constructor and start
                /// at their defaults.
                /// </summary>
                private int wcRowD;
                private double z2;
                private double zTopD;
                private double z3;
                private List<double> zsD;
                private List<RingW> rwl;
                private List<Rhino.Geometry.Curve> clipDiff;
                private List<Rhino.Geometry.Curve> clipKeepSpan;
                private List<Rhino.Geometry.Curve> clipKeepCurve;
                private List<List<Rhino.Geometry.Point3d>> cutEdgePolys;
                /// <summary>
                /// Copies references from the run, so the lists and dictionaries are the run's own
                /// objects. slab and wcDeckMode are value snapshots taken at construction.
                /// </summary>
                public WcDeckTier(BuildRun r, int dti, List<List<Point3d>> pieces, List<DeckPend> deckPend)
                {
                    // Parameters are stored first. The fields below are taken from the run
                    // instead.
                    this.R = r; this.dti = dti; this.pieces = pieces; this.deckPend = deckPend;
                    sr = r.sr; zOf = r.zOf; ringsOf = r.ringsOf; frontCutOf = r.frontCutOf;
                    slab = r.slab; wcDeckMode = r.wcDeckMode; dbg = r.dbg; warnings = r.warnings;
                    wcDecks = r.wcDecks; wcDeckTier = r.wcDeckTier;
                }
            }
        }
    }
}
