/*
 * Builds the stand's body solids and then its wheelchair deck geometry for one build run.
 * BuildBodies uses the wired stand solids (SBD mode) when there are any; otherwise it rebuilds
 * each enabled tier from its rings by making tread pieces per band in parallel, extruding riser
 * and band faces, optionally lofting side caps, and joining everything. Each output body is
 * appended to outBreps together with its tier and solid flag in br, and these three lists must
 * stay the same length. BuildWcDecks reads those lists in ComputeDeckPend, so bodies must be built
 * first. Shared counters and warnings are touched from parallel workers only through Interlocked
 * or a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic {
  public partial class Build001Logic {
    private sealed partial class BuildRun {

    void BuildBodies() {
      sw.Restart();
      var regionFailTags = new List<string>();
      // SBD is chosen only when stand_breps is non-empty; a null stand body or an empty list falls
      // back to RING.
      bodyMode = (standBody?.stand_breps != null && standBody.stand_breps.Count > 0) ? "SBD" : "RING";
      if (standBody != null && bodyMode == "RING")
        warnings.Add("stand_body is wired but carries no solids — the body is rebuilt from the rings instead. Ring bodies are not closed solids and can fragment, so downstream cuts, railings and volumes will be wrong. Turn on Generate Brep in Stand 3D.");
      // pulled cut ends carry EXTEND treads — those bodies only exist on the SBD path
      if (bodyMode == "RING" && sr.metadata != null && sr.metadata.TryGetValue("grace_strips", out var gsObj)
          && gsObj is List<GraceStrip> gs0 && gs0.Count > 0)
        warnings.Add($"the layout carries {gs0.Count} pulled cut end(s) (EXTEND) but no stand body is wired - "
          + "they cannot be built in ring mode. Wire the Stand 3D solids through Assemble Bowl.");
      // probes: switched on by environment variable
      probeOn = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("ANTLION_VOM_PROBE"));
      // In SBD mode the whole ring loop is skipped, and the probe runs afterwards with its time
      // added to msProbe.
      if (bodyMode == "SBD") {
        BuildSbdBodies();
        if (probeOn) { var ps = System.Diagnostics.Stopwatch.StartNew(); vomProbePre = ProbeVomHoles(); msProbe += ps.ElapsedMilliseconds; }
      } else {
      // per tier: tread pieces band-by-band + extruded rises + blends
      foreach (var kv in ringsOf.OrderBy(k => k.Key)) {
        int ti = kv.Key;
        if (!TierOn(ti)) { dbg.Add($"TIER[{ti}] disabled — body skipped"); continue; }
        var rings = kv.Value; var zs = zOf[ti];
        // A band needs ring j, ring j+1 and a height, so the band count is bounded by both lists:
        // 5 rings and 4 heights give 4 bands, while 5 rings and 3 heights give 3.
        int nd = Math.Min(zs.Count, rings.Count - 1);
        if (nd < 1) { warnings.Add($"tier {ti+1} has no usable treads — skipped."); continue; }
        vomQuadsOf.TryGetValue(ti, out var quads);
        // regions are local to a tread band, treads are independent: the bands
        // are independent too - build them on all cores
        var treadFaces = new List<Brep>[nd];
        // Each iteration writes only its own treadFaces slot and its local lists. Shared counters
        // use Interlocked and the shared lists are merged under sync, so the order of bands in the
        // result still follows j.
        System.Threading.Tasks.Parallel.For(0, nd, j => {
          var lw = new List<string>(); var rf = new List<string>();
          var pieces = TreadRegions(rings[j], rings[j + 1], zs[j], lw, rf, $"T{ti}R{j}");
          if (quads != null && quads.Count > 0) {
            int n0 = pieces.Count; int qf;
            // Comparing the piece count with n0 counts bands where the vomitory split changed
            // anything, not the number of new pieces.
            pieces = SplitByVom(pieces, quads, zs[j], out qf);  // parent-defined
            if (qf > 0) System.Threading.Interlocked.Add(ref nQuadCutFail, qf);
            if (pieces.Count != n0) System.Threading.Interlocked.Increment(ref nVomSplit);
          }
          if (pieces.Count == 0) System.Threading.Interlocked.Increment(ref nRegionFail);
          var keep = new List<Brep>();
          foreach (var bp in pieces) {
            // Every tread piece is kept together with a copy lowered by slab, which forms the
            // tread's underside.
            keep.Add(bp); var d = bp.DuplicateBrep(); d.Translate(0, 0, -slab); keep.Add(d);
          }
          treadFaces[j] = keep;
          if (lw.Count > 0 || rf.Count > 0) lock (sync) { warnings.AddRange(lw); regionFailTags.AddRange(rf); }
        });
        var faces = new List<Brep>();
        foreach (var ff in treadFaces) if (ff != null) faces.AddRange(ff);
        int blendsFail = 0;
        // Starting at j=1 gives one rise per pair of adjacent treads, each built twice (top and
        // slab-lowered): with nd=4 that is 3 rises and 6 extrusion calls.
        for (int j = 1; j < nd; j++) {
          // blends/risers/bands span the treads
          faces.AddRange(ExtrudePieces(rings[j].pieces, zs[j - 1], zs[j], ref blendsFail));
          faces.AddRange(ExtrudePieces(rings[j].pieces, zs[j - 1] - slab, zs[j] - slab, ref blendsFail));
        }
        // The shelf on the first ring and the band on the last ring close the slab thickness at
        // the two ends of the tier.
        faces.AddRange(ExtrudePieces(rings[0].pieces, zs[0] - slab, zs[0], ref blendsFail));          // bottom shelf
        faces.AddRange(ExtrudePieces(rings[nd].pieces, zs[nd - 1] - slab, zs[nd - 1], ref blendsFail)); // top band
        if (blendsFail > 0) warnings.Add($"tier {ti+1} {blendsFail} riser/band face(s) failed to extrude - the body has holes there.");
        // extruded side caps per open cut end (cap-selective)
        bool parentOpen = parentOpenOf.TryGetValue(ti, out bool _po) && _po;
        // Caps are tried for both sides (sh 0 and 1). nCapSkip is a plain increment, which is fine
        // here because this loop runs outside the parallel section.
        if (parentOpen) {
          for (int sh = 0; sh < 2; sh++) {
            var cap = SideCap(rings, zs, nd, slab, sh);
            if (cap != null) faces.Add(cap); else { nCapSkip++; dbg.Add($"CAP[{ti}] side{sh} loft failed"); } }
        } else if (!rings.All(rw => rw.cutSingleClosed))
          dbg.Add($"CAP[{ti}] skipped (pieces/openings — 공백 정책)");
        nFaces += faces.Count;
        var joined = Brep.JoinBreps(faces, JoinTol);
        // The second tolerance is tried only when the first join returns nothing.
        if (joined == null || joined.Length == 0) { joined = Brep.JoinBreps(faces, JoinTol2); }
        // When both joins fail, every raw face is emitted with solid=false, so outBreps,
        // stand_tier and stand_solid stay index-aligned.
        if (joined == null || joined.Length == 0) { warnings.Add($"tier {ti+1} JoinBreps failed — raw faces emitted."); foreach (var bf in faces) { outBreps.Add(bf); br.stand_tier.Add(ti); br.stand_solid.Add(false); } continue; }
        var info = new List<string>(); int open = 0, bp0 = 0, badV = 0;
        foreach (var j2 in joined) {
          int np = j2.Edges.Count(ed => ed.Valence == EdgeAdjacency.Naked);
          info.Add($"{(j2.IsSolid ? "T" : "F")}/f{j2.Faces.Count}/n{np}");
          if (!j2.IsSolid) open++;
          if (!j2.IsValid) badV++;          // validity is independent of the join tolerance
          // bp0 keeps the largest naked-edge count among this tier's joined pieces, which is
          // reported in the warning.
          if (np > bp0) bp0 = np;
          outBreps.Add(j2); br.stand_tier.Add(ti); br.stand_solid.Add(j2.IsSolid); }
        if (open > 0) warnings.Add($"tier {ti+1} {open} of {joined.Length} solids are not closed (max {bp0} naked edges) - see debug.");
        if (badV > 0) warnings.Add($"tier {ti+1} {badV} of {joined.Length} solids are INVALID (IsValid=false) - downstream cuts, railings and volumes will be wrong. "
          + "Wire solid bodies from Stand 3D (Generate Brep on); see debug.");
        dbg.Add($"TIER[{ti}] faces={faces.Count} joined={joined.Length} [solid/faces/naked: {string.Join(" ", info)}]"); } }
      br.stand_breps = outBreps;
      msBody = sw.ElapsedMilliseconds;
      if (nCapSkip > 0) warnings.Add($"{nCapSkip} cut side cap(s) failed to loft - the body is left open on those cut ends.");
      if (nQuadCutFail > 0) warnings.Add($"{nQuadCutFail} vomitory cut(s) could not be applied on treads - those treads keep a floor across the vomitory.");
      if (regionFailTags.Count > 0) {
        // Only the first 30 tags are listed; 35 tags would end with "…(+5)".
        dbg.Add("REGION-FAIL " + string.Join(",", regionFailTags.Take(30)) + (regionFailTags.Count > 30 ? $" …(+{regionFailTags.Count-30})" : ""));
        var byTier = new Dictionary<string, Dictionary<string, int>>();
        foreach (string t in regionFailTags) {
          // A tag such as "T3R7:kind" is grouped under "T3" (the text before the first 'R') with
          // kind "kind". Without an 'R', the prefix runs up to the last colon, and tags whose
          // colon is missing or at position 0 are ignored.
          int ci = t.LastIndexOf(':'); if (ci <= 0) continue;
          int rr = t.IndexOf('R'); string pre = t.Substring(0, rr > 0 ? rr : ci); string kind = t.Substring(ci + 1);
          if (!byTier.TryGetValue(pre, out var cm)) byTier[pre] = cm = new Dictionary<string, int>();
          cm[kind] = cm.TryGetValue(kind, out int cc) ? cc + 1 : 1;
        }
        // The tier prefix is shown 1-based ("T3" prints as tier 4). If parsing fails, the raw
        // prefix is printed.
        foreach (var kv in byTier.OrderBy(k2 => k2.Key))
          warnings.Add($"tier {(int.TryParse(kv.Key.TrimStart('T'), out int tn) ? (tn + 1).ToString() : kv.Key)} {kv.Value.Values.Sum()} tread piece(s) failed to build - those treads have gaps (" + string.Join(" ", kv.Value.OrderBy(x=>x.Key).Select(x=>$"{x.Key}={x.Value}")) + ").");
      }
    }

    // Wheelchair decks: footprints are grouped per tier, prepared tier by
    // tier, computed in parallel and then applied to the body.
    void BuildWcDecks() {
      // Counters are reset so repeated runs do not accumulate skipped-row counts.
      nDeckNoRow = 0;
      sw.Restart();
      // With no platform rectangles nothing is built, but msDeck is still recorded.
      if (sr.wc_platform_rects != null && sr.wc_platform_rects.Count > 0) {
        var perTier = CollectDeckFootprints();
        var pend = new List<DeckPend>();
        // Preparation runs sequentially in tier order and fills the shared pend list; only the
        // geometry work afterwards is parallel, and results are applied back on one thread.
        foreach (var kv in perTier.OrderBy(k => k.Key)) new WcDeckTier(this, kv.Key, kv.Value, pend).Prepare();
        if (pend.Count > 0) {
          System.Threading.Tasks.Parallel.ForEach(pend, pd => ComputeDeckPend(pd));
          ApplyDeckResults(pend);
        }
        if (nDeckPrismFail > 0) warnings.Add($"Wheelchair deck prism failed for {nDeckPrismFail} band piece(s) — skipped.");
        if (nDeckNoRow > 0) warnings.Add($"{nDeckNoRow} wheelchair deck piece(s) skipped - their tier section carries no wheelchair row, so the deck height is unknown. Set Wheelchair Tiers in Section Plus.");
      }
      msDeck = sw.ElapsedMilliseconds;
    }

    // footprints grouped by tier, in discovery order
    Dictionary<int, List<List<Point3d>>> CollectDeckFootprints() {
      var perTier = new Dictionary<int, List<List<Point3d>>>();
      for (int i = 0; i < sr.wc_platform_rects.Count; i++) {
        // A missing or too-short tier list yields -1, so those footprints are dropped silently
        // rather than counted as failures.
        int dti = sr.wc_platform_tier != null && i < sr.wc_platform_tier.Count ? sr.wc_platform_tier[i] : -1;
        if (dti < 0 || !TierOn(dti)) continue;
        var crv = sr.wc_platform_rects[i];
        // Fewer than 4 polyline points cannot form a closed quadrilateral outline, so this counts
        // as a prism failure.
        if (crv == null || !crv.TryGetPolyline(out var pl) || pl.Count < 4) { nDeckPrismFail++; continue; }
        if (!perTier.TryGetValue(dti, out var lst)) perTier[dti] = lst = new List<List<Point3d>>();
        lst.Add(new List<Point3d>(pl)); nDeckPieces++;
      }
      return perTier;
    }

    // Computes one tier's deck on a worker thread. The cache key covers the
    // deck groups, cutters, the tier's bodies and the cut geometry; a hit
    // skips the geometry work and returns duplicates of the cached result.
    void ComputeDeckPend(DeckPend pd) {
      // bodiesSolid is true only when the tier has at least one body and every one of them is
      // flagged solid.
      var bodies = new List<Brep>(); bool bsol = true;
      for (int k = 0; k < outBreps.Count; k++)
        if (br.stand_tier[k] == pd.dti) { bodies.Add(outBreps[k]); bsol &= br.stand_solid[k]; }
      pd.bodiesSolid = (bodies.Count > 0) && bsol;
      // The key is a text signature whose sections are separated by '|', so the same content
      // placed in a different section yields a different key.
      var sb = new StringBuilder("K|");
      foreach (var g in pd.groups) foreach (var p in g) SigBrep(sb, p);
      sb.Append('|'); foreach (var p in pd.cutters) SigBrep(sb, p);
      sb.Append('|'); foreach (var b in bodies) SigBrep(sb, b);
      sb.Append('|').Append(Q(pd.zLo)).Append(',').Append(Q(pd.zHi)).Append(',').Append(Q(slab)).Append('|');
      if (sr.cut_footprints != null)
        for (int q = 0; q < sr.cut_footprints.Count; q++)
          if (q < sr.cut_fp_tier.Count && sr.cut_fp_tier[q] == pd.dti) {
            // Each cut footprint on this tier is reduced to a weighted sum X+3Y+7Z plus its
            // row_to, kind and invert values. Missing entries in the parallel lists are written as
            // -9, "?" and '0'. The weights make a point (1,2,0) sum to 7 but (2,1,0) sum to 5.
            var fp = SeatLogic.PolylinePts(sr.cut_footprints[q]); double csum = 0;
            if (fp != null) foreach (var v in fp) csum += v.X + v.Y * 3 + v.Z * 7;
            sb.Append(q).Append(':').Append(Q(csum)).Append(',').Append(q < sr.cut_fp_row_to.Count ? sr.cut_fp_row_to[q] : -9).Append(',').Append(q < sr.cut_fp_kind.Count ? sr.cut_fp_kind[q] : "?")
              .Append(',').Append(q < sr.cut_fp_invert.Count && sr.cut_fp_invert[q] ? '1' : '0').Append(';'); }
      sb.Append('|');
      // Vomitory quads, tier heights and a checksum of the first ring's points complete the key,
      // so a change to any of them forces a recompute.
      if (vomQuadsOf.TryGetValue(pd.dti, out var qds)) foreach (var q4 in qds) foreach (var v in q4) sb.Append(Q(v.Item1)).Append(',').Append(Q(v.Item2)).Append(';');
      sb.Append('|');
      if (zOf.TryGetValue(pd.dti, out var zz)) foreach (var v in zz) sb.Append(Q(v)).Append(',');
      if (ringsOf.TryGetValue(pd.dti, out var aring0) && aring0.Count > 0 && aring0[0]?.pts0 != null) {
        double csum = 0; foreach (var v in aring0[0].pts0) csum += v.X + v.Y * 3; sb.Append('|').Append(Q(csum)); }
      string key = sb.ToString();
      (bool, int, int, List<Brep>, List<Brep>, List<string>, List<string>) c;
      // Lookup and recency touch happen under BoolCacheLock because several workers share
      // DeckCache.
      bool hit; lock (BoolCacheLock) { hit = DeckCache.TryGetValue(key, out c); if (hit) BoolTouch(DeckCache, key); }
      if (hit) {
        pd.bodiesSolid = c.Item1; pd.nDiffPieces = c.Item2; pd.nGrpFail = c.Item3;
        var swd = System.Diagnostics.Stopwatch.StartNew();
        // Cached breps are duplicated so each result owns its geometry; merged may be null and
        // stays null.
        pd.adds = c.Item4.Select(b => b.DuplicateBrep()).ToList();
        pd.merged = c.Item5?.Select(b => b.DuplicateBrep()).ToList();
        System.Threading.Interlocked.Add(ref S._tkDup, swd.ElapsedTicks);
        pd.wLoc.AddRange(c.Item6); pd.dLoc.AddRange(c.Item7);
        pd.dLoc.Add($"WCDECK[{pd.dti}] [CACHE] 불린 전면 생략");
        return; }
      ComputeDeck(pd, bodies);
      // failed Booleans are never cached
      if (pd.bodiesSolid && pd.merged == null && pd.adds != null && pd.adds.Count > 0) {
        pd.dLoc.Add($"WCDECK[{pd.dti}] 불린 실패 상태 — 캐시 저장 생략(다음 솔브 재계산)");
        return;
      }
      // Room is made only for a new key. Stored values are fresh duplicates and list copies, so
      // later edits to pd's results do not alter the cache.
      lock (BoolCacheLock) {
        if (!DeckCache.ContainsKey(key)) BoolMakeRoom(DeckCache);
        DeckCache[key] = (pd.bodiesSolid, pd.nDiffPieces, pd.nGrpFail,
                          (pd.adds ?? new List<Brep>()).Select(b => b.DuplicateBrep()).ToList(),
                          pd.merged?.Select(b => b.DuplicateBrep()).ToList(),
                          new List<string>(pd.wLoc), new List<string>(pd.dLoc));
        BoolTouch(DeckCache, key); }
    }

    }
  }
}
