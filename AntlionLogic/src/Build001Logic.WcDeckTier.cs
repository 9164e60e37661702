/*
 * Builds the solids for one wheelchair deck tier and prepares one stand body tier for cutting.
 * WcDeckTier.Prepare reads the deck row from the section metadata, picks a z band for it, and
 * sorts the tier's cut footprints into subtract, keep-span, keep-curve and cut-edge lists. It then
 * branches on wcDeckMode: PrepareIntegral queues cutter prisms plus a standable band with rails as
 * a DeckPend, and BuildPlatform cuts step boxes at once and appends them to wcDecks. SbdTier takes
 * references to the run's shared dictionaries when constructed, and Run lifts one body brep to its
 * tier's height before calling its processing steps in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.Geometry;
using Antlion.Contract;
using static Antlion.Contract.Units;
using RC = Rhino.Collections;

namespace Antlion.Logic
{
    public partial class Build001Logic
    {
        private sealed partial class BuildRun
        {
            private sealed partial class WcDeckTier
            {
                /// <summary>
                /// Sets the deck row, the z band (z2, zTopD, z3) and the clip lists, then hands off
                /// to one of the two build paths; if the band is too thin it counts the pieces as
                /// row-less and returns before any clip list is rebuilt.
                /// </summary>
                public void Prepare()
                {
                    // -1 marks "no deck row" and is the result when the section, its metadata or a
                    // parseable "wc_row" entry is missing.
                    wcRowD = -1;
                    // A parsed row is passed through Surv with frontCutOf before use, and a
                    // negative row stays -1.
                    if (sr.sections != null && dti < sr.sections.Count
                        && sr.sections[dti]?.metadata != null
                        && sr.sections[dti].metadata.TryGetValue("wc_row", out var wcrs)
                        && int.TryParse(wcrs, out var _wcrd))
                        wcRowD = _wcrd >= 0 ? Surv(frontCutOf, dti, _wcrd) : -1;
                    // zsD is null when the tier has no z list, which sends the code into the
                    // fallback band below.
                    zsD = zOf.TryGetValue(dti, out var zz) ? zz : null;
                    // A row from 1 up to Count-1 takes its band from the z list. For example,
                    // wcRowD=3 with zsD=[0,400,800,1200] gives z2=800, zTopD=1200 and z3=400; at
                    // row 1, z3 equals z2.
                    if (wcRowD >= 1 && zsD != null && wcRowD < zsD.Count)
                    { z2 = zsD[wcRowD - 1]; zTopD = zsD[wcRowD]; z3 = wcRowD >= 2 ? zsD[wcRowD - 2] : z2; }
                    else
                    {
                        // The fallback spans the z range of all piece points. With no pieces, lo
                        // stays at MaxValue and hi at MinValue, so the thickness test below
                        // returns.
                        double lo = double.MaxValue, hi = double.MinValue;
                        foreach (var pl in pieces)
                            foreach (var p in pl) { if (p.Z < lo) lo = p.Z; if (p.Z > hi) hi = p.Z; }
                        z2 = lo; zTopD = hi; z3 = lo;
                    }
                    // Nothing is built for these pieces, and all of them are added to the run's
                    // nDeckNoRow count.
                    if (zTopD - z2 <= Tol) { R.nDeckNoRow += pieces.Count; return; }
                    // rwl stays null when the tier has no rings, which turns off GLOBAL expansion
                    // and the for0/aft0 chain references.
                    ringsOf.TryGetValue(dti, out rwl);

                    clipDiff = new List<Curve>();
                    clipKeepSpan = new List<Curve>();
                    clipKeepCurve = new List<Curve>();
                    cutEdgePolys = new List<List<Point3d>>();
                    if (sr.cut_footprints != null)
                        for (int ci = 0; ci < sr.cut_footprints.Count; ci++)
                        {
                            // The cut_fp_* lists are parallel to cut_footprints but may be
                            // shorter; a missing tier entry skips the footprint, and the other
                            // lists fall back to defaults.
                            if (ci >= sr.cut_fp_tier.Count || sr.cut_fp_tier[ci] != dti) continue;
                            var fpd = SeatLogic.PolylinePts(sr.cut_footprints[ci]);
                            // Footprints with fewer than four points are ignored.
                            if (fpd == null || fpd.Count < 4) continue;
                            // A negative row means the footprint is not tied to any row.
                            int crRaw = ci < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[ci] : -1;
                            int cr = crRaw;
                            // A row-tied footprint whose row maps below zero through Surv is
                            // dropped.
                            if (cr >= 0) { cr = Surv(frontCutOf, dti, cr); if (cr < 0) continue; }
                            // Missing kind defaults to OPENING, and a missing invert flag defaults
                            // to false.
                            string ckind = ci < sr.cut_fp_kind.Count ? sr.cut_fp_kind[ci] : "OPENING";
                            bool cINV = ci < sr.cut_fp_invert.Count && sr.cut_fp_invert[ci];
                            // Row-tied footprints are kept only when a deck row exists and their
                            // row is at least wcRowD-1. For example, wcRowD=3 keeps rows 2 and up;
                            // row-less footprints always pass.
                            if (cr >= 0 && (wcRowD < 0 || cr < Math.Max(0, wcRowD - 1))) continue;
                            // A GLOBAL footprint is expanded to follow the extended span, for the
                            // deck clip and for the cut-edge polygon alike.
                            if (ckind == "GLOBAL" && rwl != null && wcRowD >= 0)
                            {
                                // The row count passed is the smaller of the z count and
                                // rwl.Count-1, or 0 when zsD is null; a missing split defaults to
                                // -1, and both out values are discarded.
                                fpd = ExpandGlobalFp(fpd, rwl, System.Math.Min(zsD?.Count ?? 0, rwl.Count - 1),
                                    ci < sr.cut_fp_split.Count ? sr.cut_fp_split[ci] : -1,
                                    out _, out _);
                            }
                            // A footprint that cannot form a flat closed curve is skipped, both
                            // for clipping and for cut edges.
                            var fc = WcFlatClosedCurve(fpd);
                            if (fc == null) continue;
                            // Any kind starting with GLOBAL marks cut edges, while only the exact
                            // kind GLOBAL is expanded and kept as a span.
                            if (ckind.StartsWith("GLOBAL", StringComparison.Ordinal)) cutEdgePolys.Add(fpd);
                            // Inverted footprints become keep regions: GLOBAL goes to the span
                            // list and every other kind to the curve list. Non-inverted footprints
                            // are subtracted.
                            if (cINV)
                            {
                                if (ckind == "GLOBAL") clipKeepSpan.Add(fc); else clipKeepCurve.Add(fc);
                            }
                            else clipDiff.Add(fc);
                        }
                    // Mode 0 is the integral deck; any other value builds platform boxes.
                    if (wcDeckMode == 0) PrepareIntegral();
                    else BuildPlatform();
                }

                /// <summary>
                /// Makes one cutter prism and one rail group (band plus wall and riser strips) for
                /// each clipped polygon, adds the counts to the run totals, and queues everything
                /// in a DeckPend for later processing.
                /// </summary>
                private void PrepareIntegral()
                {
                    // for0 is the ring before the deck row and aft0 is the deck row's own ring;
                    // either is null when out of range, and both are passed to WcPolyChains.
                    var for0 = rwl != null && wcRowD >= 1 && wcRowD - 1 < rwl.Count ? rwl[wcRowD - 1].pts0 : null;
                    var aft0 = rwl != null && wcRowD >= 0 && wcRowD < rwl.Count ? rwl[wcRowD].pts0 : null;
                    // The cutter reaches from slab plus L(200) below z3 up to ztop, so it goes
                    // lower than the row under the deck.
                    double cz = z3 - slab - L(200);
                    // The band fills ztop to ztop+slab, so its top lies exactly at zTopD.
                    double ztop = zTopD - slab;
                    var spW = Stopwatch.StartNew();
                    var cuts = new List<Brep>();
                    var railsPerPiece = new List<List<Brep>>();
                    var probes = new List<(double x, double y)>();
                    bool probeOk = true;
                    int nRiserFail = 0, nDrop = 0, nClipFail = 0, nCutSkip = 0, nMixed = 0, nRiser = 0, nWall = 0;
                    var mixedSamples = new List<string>();
                    foreach (var pc in pieces)
                    {
                        var polys = WcClipPolygon(pc, clipKeepSpan, clipKeepCurve, clipDiff,
                            ref nClipFail);
                        if (polys.Count == 0) { nDrop++; continue; }
                        foreach (var P in polys)
                        {
                            // The cutter and the band share the polygon outline; if either
                            // extrusion fails, the polygon is dropped and counted in
                            // nDeckPrismFail.
                            var cut = ExtrudeSolid(P, cz, ztop - cz);
                            var band = ExtrudeSolid(P, ztop, slab);                 // standable box
                            if (cut == null || band == null) { R.nDeckPrismFail++; continue; }
                            // cuts and railsPerPiece both get one entry per surviving polygon, so
                            // their indices line up.
                            cuts.Add(cut);
                            var rails = new List<Brep> { band };
                            int plyN = P.Count;
                            // A closing point that repeats the first within L(1) is left out, so
                            // the shoelace sum and the centroid do not count it twice.
                            if (plyN >= 2 && P[0].DistanceTo(P[plyN - 1]) < L(1)) plyN--;
                            // area2 is twice the signed shoelace area, and cxs/cys add up the
                            // vertices for a plain vertex average.
                            double area2 = 0, cxs = 0, cys = 0;
                            for (int pi = 0; pi < plyN; pi++)
                            {
                                var a = P[pi]; var b = P[(pi + 1) % plyN];
                                area2 += a.X * b.Y - b.X * a.Y; cxs += a.X; cys += a.Y;
                            }
                            // For a positive signed area ccw is 1. For example, the square
                            // (0,0),(1,0),(1,1),(0,1) gives area2=2, so ccw=1. WcEdgeStrip
                            // receives this sign.
                            double ccw = area2 >= 0 ? 1.0 : -1.0;
                            cxs /= plyN; cys /= plyN;
                            // A vertex average can fall outside a concave polygon; in that case no
                            // probe is added and probeOk becomes false for the whole tier.
                            if (Cut001Logic.PointInPolyXy(P, cxs, cys)) probes.Add((cxs, cys));
                            else probeOk = false;
                            // Chains marked 'S' get no rail. 'R' chains are risers based at
                            // z3-slab and are never split; all other chains are walls based at
                            // z2-slab.
                            foreach (var chain in WcPolyChains(P, for0, aft0))
                            {
                                var cpl = chain.pts;
                                if (chain.inner != 'S')
                                {
                                    // A wall is split along cut_footprints that lie coincident with
                                    // it: those stretches are fenceless edges, the rest stays fenced.
                                    var subs = new List<(List<Point3d> pts, Point3d? a, Point3d? b)>();
                                    if (chain.inner != 'R' && cutEdgePolys.Count > 0)
                                    {
                                        // A segment is free when its chord midpoint lies within
                                        // 10 units of a cut-edge footprint.
                                        List<Point3d> cur = null;
                                        Point3d? curA = null;
                                        int freeN = 0, fencedN = 0;
                                        Point3d? lastFence = null;
                                        // Walk the segments and build fenced runs. Example:
                                        // segment 0 fenced, 1 near, 2 fenced gives ([p0,p1],
                                        // chain.a, p2) and ([p2,p3], p1, chain.b). Each run keeps
                                        // its outer neighbours so its strip ends come out right.
                                        for (int k2 = 0; k2 + 1 < cpl.Count; k2++)
                                        {
                                            var m = new Point3d((cpl[k2].X + cpl[k2 + 1].X) * 0.5,
                                                (cpl[k2].Y + cpl[k2 + 1].Y) * 0.5, 0.0);
                                            bool near = false;
                                            foreach (var fpPoly in cutEdgePolys)
                                                if (WcDistXy(m, fpPoly) <= L(10)) { near = true; break; }
                                            if (near)
                                            {
                                                nCutSkip++; freeN++;
                                                // A free segment closes the current run, and the
                                                // run's end neighbour is the far point of that free
                                                // segment.
                                                if (cur != null) { lastFence = lastFence ?? cpl[k2]; subs.Add((cur, curA, cpl[k2 + 1])); cur = null; }
                                            }
                                            else
                                            {
                                                fencedN++;
                                                if (cur == null)
                                                {
                                                    // lastFence keeps the first point where fenced and
                                                    // free segments meet; it is used only in the debug
                                                    // sample.
                                                    if (k2 > 0) lastFence = lastFence ?? cpl[k2];
                                                    cur = new List<Point3d> { cpl[k2] };
                                                    curA = k2 > 0 ? cpl[k2 - 1] : chain.a;
                                                }
                                                cur.Add(cpl[k2 + 1]);
                                            }
                                        }
                                        // A run still open at the end uses the chain's own end
                                        // neighbour.
                                        if (cur != null) subs.Add((cur, curA, chain.b));
                                        if (freeN > 0 && fencedN > 0)
                                        {
                                            nMixed++;
                                            // At most three mixed-wall locations are recorded for
                                            // the debug line.
                                            if (mixedSamples.Count < 3 && lastFence != null)
                                                mixedSamples.Add($"({lastFence.Value.X:F0},{lastFence.Value.Y:F0})");
                                        }
                                    }
                                    else subs.Add((cpl, chain.a, chain.b));
                                    foreach (var sb in subs)
                                    {
                                        // The strip is slab wide and has zero offset, and the
                                        // polygon orientation chooses its side.
                                        var cstrp = WcEdgeStrip(sb.pts, slab, 0.0, ccw, sb.a, sb.b);
                                        double tbase = chain.inner == 'R' ? z3 - slab : z2 - slab;
                                        // The rail rises from its base to L(1) above ztop, so it
                                        // extends into the bottom of the band.
                                        var rb = cstrp != null ? ExtrudeSolid(cstrp, tbase, ztop + L(1) - tbase) : null;
                                        if (rb == null) { nRiserFail++; continue; }
                                        rails.Add(rb);
                                        if (chain.inner == 'R') nRiser++; else nWall++;
                                    }
                                }
                            }
                            // Each group starts with the band, followed by any risers and walls.
                            railsPerPiece.Add(rails);
                        }
                    }
                    dbg.Add($"WCDECK-CLIP[{dti}] pieces={pieces.Count} drop={nDrop} clip_fail={nClipFail} " +
                        $"risers={nRiser} walls={nWall} panel_fail={nRiserFail} cutedge_skip={nCutSkip}" +
                        (nMixed > 0 ? $" cutedge_mixed={nMixed}@{string.Join(" ", mixedSamples)}" : ""));
                    R.nDeckClipDrop += nDrop; R.nDeckClipFail += nClipFail; R.nDeckCutMixed += nMixed;
                    // When every polygon was clipped away or failed, no DeckPend is queued.
                    if (railsPerPiece.Count == 0)
                    { dbg.Add($"WCDECK[{dti}] all pieces cut away — skipped"); return; }
                    // pieceCnt is the number of input pieces, not the number of clipped polygons;
                    // zLo and zHi are the cutter's vertical extent.
                    deckPend.Add(new DeckPend
                    { dti = dti, pieceCnt = pieces.Count, cutters = cuts, groups = railsPerPiece,
                      probes = probes, probeOk = probeOk, zLo = cz, zHi = ztop, nRiserFail = nRiserFail,
                      msBuild = spW.ElapsedMilliseconds });
                }

                /// <summary>
                /// Clips each piece the same way as the integral path and turns every polygon into
                /// a step box. The boxes are cut at once with ApplyWcDeckCuts, and the surviving
                /// solids are added to wcDecks.
                /// </summary>
                private void BuildPlatform()
                {
                    var prismsRaw = new List<Brep>();
                    int nDrop = 0, nClipFail = 0;
                    foreach (var pc in pieces)
                    {
                        var polys = WcClipPolygon(pc, clipKeepSpan, clipKeepCurve, clipDiff,
                            ref nClipFail);
                        if (polys.Count == 0) { nDrop++; continue; }
                        foreach (var P in polys)
                        {
                            // Each box fills the whole band, from z2 up to zTopD.
                            var b = StepBox(P, z2, zTopD - z2);
                            if (b == null) { R.nDeckPrismFail++; continue; }
                            prismsRaw.Add(b);
                        }
                    }
                    dbg.Add($"WCDECK-CLIP[{dti}] mode=PLATFORM pieces={pieces.Count} drop={nDrop} " +
                        $"clip_fail={nClipFail} prisms={prismsRaw.Count}");
                    R.nDeckClipDrop += nDrop; R.nDeckClipFail += nClipFail;
                    // When the tier has no frontCutOf entry, 0 is passed.
                    int dfi = frontCutOf.TryGetValue(dti, out var _dfi) ? _dfi : 0;
                    // skipPiercing is set to true for this call.
                    var cutPe = ApplyWcDeckCuts(sr, dti, prismsRaw, zOf, ringsOf, warnings,
                        dbg, dfi, slab, skipPiercing: true);
                    if (cutPe.Count == 0) { dbg.Add($"WCDECK[{dti}] all pieces cut away — skipped"); return; }
                    // wcDecks and wcDeckTier are appended together, so the same index in each
                    // refers to one deck and its tier.
                    foreach (var c in cutPe) { wcDecks.Add(c); wcDeckTier.Add(dti); }
                    dbg.Add($"WCDECK[{dti}] mode=PLATFORM pieces={cutPe.Count}");
                }
            }
            private sealed partial class SbdTier
            {
                private readonly BuildRun R;
                /// <summary>
                /// Index into pairs of the body brep this instance handles.
                /// </summary>
                private readonly int pi;
                private readonly List<(int ti, Brep b)> pairs;
                private readonly Dictionary<Brep, int> brepSrcIdx;
                private readonly List<double> tierFrontZ;
                private readonly List<(int ti, Brep b)>[] results;
                private readonly SeatResult sr;
                private readonly Dictionary<int, List<RingW>> ringsOf;
                private readonly Dictionary<int, List<double>> zOf;
                private readonly Dictionary<int, double> zTopFullOf, zFrontFullOf;
                private readonly Dictionary<int, int> frontCutOf;
                private readonly Dictionary<int, bool> parentOpenOf, parentOpenMultiOf;
                private readonly Dictionary<int, (List<List<Point3d>> oct, List<List<Point3d>> inn)> removedRingsOf;
                private readonly Dictionary<int, List<List<(double, double)>>> vomQuadsOf;
                private readonly Dictionary<int, List<(int s, int e)?>> vomRangeOf;
                private readonly Dictionary<int, List<double?>> vomCutZ0Of;
                private readonly double slab;
                private readonly List<string> warnings, dbg, graceNotes, bodyNotes;
                private readonly object sync;
                private readonly int[] graceStat;
                private readonly int wcDeckMode;
                private readonly List<(int ti, List<(double x, double y)> probes, double z0, double zHi)> vomProbes;

                private List<Brep> cur;
                private List<Brep> railPlates;
                /// <summary>
                /// The dictionaries and lists are references to the run's own collections, not
                /// copies, so tiers running in parallel must lock on sync when writing shared ones,
                /// as Run does for bodyNotes.
                /// </summary>
                public SbdTier(BuildRun r, int pi, List<(int ti, Brep b)> pairs, Dictionary<Brep, int> brepSrcIdx,
                    List<double> tierFrontZ, List<(int ti, Brep b)>[] results)
                {
                    R = r; this.pi = pi; this.pairs = pairs; this.brepSrcIdx = brepSrcIdx;
                    this.tierFrontZ = tierFrontZ; this.results = results;
                    sr = r.sr; ringsOf = r.ringsOf; zOf = r.zOf; zTopFullOf = r.zTopFullOf;
                    zFrontFullOf = r.zFrontFullOf; frontCutOf = r.frontCutOf; parentOpenOf = r.parentOpenOf;
                    parentOpenMultiOf = r.parentOpenMultiOf; removedRingsOf = r.removedRingsOf;
                    vomQuadsOf = r.vomQuadsOf; vomRangeOf = r.vomRangeOf; vomCutZ0Of = r.vomCutZ0Of;
                    slab = r.slab; warnings = r.warnings; dbg = r.dbg; sync = r.sync;
                    graceStat = r.graceStat; graceNotes = r.graceNotes; wcDeckMode = r.wcDeckMode;
                    vomProbes = r.vomProbes; bodyNotes = r.bodyNotes;
                }

                /// <summary>
                /// Per-tier counters filled by the later steps.
                /// </summary>
                private int nVomBox, nOpenBox, nGlobalFp, nFpBoxFail, nVomBoxFail, nFpRowCut;
                private Stopwatch swCut;
                private int ti; private long tD, tI, tM, tC;
                private List<RingW> rings;
                private List<double> zs;
                private int M;
                private Brep baseB;
                private List<Brep> cutters = new List<Brep>();
                /// <summary>
                /// Records a kind string for each cutter brep.
                /// </summary>
                private readonly Dictionary<Brep, string> cutterKindOf = new Dictionary<Brep, string>();
                private List<Brep> interSpanPrisms = new List<Brep>();
                private List<Brep> interCurvePrisms = new List<Brep>();
                private List<Brep> stripCurveCutters = new List<Brep>();
                private List<(int rr, int w, double a0, double a1)> openChk = new List<(int, int, double, double)>();
                private List<Brep> railCutters = new List<Brep>();
                private List<(double x0, double y0, double x1, double y1)> railChk = new List<(double, double, double, double)>();
                private BoundingBox bb0;
                private BoundingBox bb;
                private double zTopFull; private int srcI2; private double? anchorZ; private double zFrontFull;
                private double dz; private string interPath = "skip", diffPath = "nocut";
                private readonly List<GraceStrip> graceStrips = new List<GraceStrip>();
                private readonly List<string> wLoc = new List<string>();
                private readonly List<string> dLoc = new List<string>();

                public void Run()
                {
                    S._parThreads.TryAdd(Environment.CurrentManagedThreadId, 0);
                    ti = pairs[pi].ti;
                    // M is the smaller of the z count and the ring count minus one, so each usable
                    // row has a ring on both sides.
                    rings = ringsOf[ti]; zs = zOf[ti]; M = Math.Min(zs.Count, rings.Count - 1);
                    baseB = pairs[pi].b.DuplicateBrep();
                    // When no full-top height is stored, the z of the last usable row is used.
                    zTopFull = zTopFullOf.TryGetValue(ti, out var _ztf) ? _ztf : zs[M - 1];
                    // The source index is looked up with the original brep, not the duplicate,
                    // because the dictionary is keyed by the original.
                    srcI2 = brepSrcIdx.TryGetValue(pairs[pi].b, out var _i2) ? _i2 : -1;
                    // A missing, out-of-range or NaN front height leaves anchorZ null, which
                    // selects the top-aligned fallback.
                    anchorZ = (tierFrontZ != null && srcI2 >= 0 && srcI2 < tierFrontZ.Count && !double.IsNaN(tierFrontZ[srcI2]))
                        ? (double?)tierFrontZ[srcI2] : null;
                    zFrontFull = zFrontFullOf.TryGetValue(ti, out var _zff) ? _zff : zs[0];
                    // With an anchor, the body is moved so its front-row height lands on
                    // zFrontFull; for example, anchor 1000 and zFrontFull 1250 give dz=250.
                    // Without one, the tight bounding-box top is moved to zTopFull.
                    bb0 = anchorZ != null ? BoundingBox.Unset : baseB.GetBoundingBox(true);
                    dz = anchorZ != null ? zFrontFull - anchorZ.Value : (zTopFull - bb0.Max.Z);
                    // Moves within Tol are skipped.
                    if (Math.Abs(dz) > Tol) baseB.Translate(0.0, 0.0, dz);
                    // bb is taken after the move, so later steps see the placed body.
                    bb = baseB.GetBoundingBox(false);
                    dLoc.Add($"SBD[{ti}] Δz={dz:F1}({(anchorZ != null ? $"anchor={anchorZ.Value:F1}→{zFrontFull:F0}" : $"top-fallback top_full={zTopFull:F0}")}) bboxZ=[{bb.Min.Z:F0},{bb.Max.Z:F0}]");
                    // bodyNotes is shared across tiers, so it is written under the run's lock.
                    lock (sync) bodyNotes.Add($"t{ti} Δz={dz:F0}{(anchorZ == null ? " top-fallback" : "")}");
                    if (anchorZ == null) wLoc.Add($"tier {ti + 1}: the stand body carries no front-row height reference, " +
                        "so it was lined up by its top instead - it can sit slightly off the tread heights. " +
                        "Recompute Stand 3D (and Assemble Bowl if it is in between).");

                    // These steps work on the per-tier fields set above, such as cutters, bb and
                    // the prism lists, and are called in this fixed order.
                    ClassifyCutters();
                    KeepByChain();
                    IntersectSpans();
                    AddVomBoxes();
                    CutRailStrip();
                    DiffAndClean();
                    AddGraceStrips();
                    CheckOutputs();
                }
            }
        }
    }
}
