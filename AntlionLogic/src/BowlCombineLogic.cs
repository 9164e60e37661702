/*
 * Merges the build results and rail results of several stand parts into one build result and, when
 * any part has rails, one rail result. Combine first looks for the same inputs, by reference, in a
 * small static memo shared by all callers, and calls CombineCore only on a miss. CombineCore pairs
 * each build result with its rail result and merges the parts' seat results through SrdMergeLogic.
 * It then appends each part's breps, seats, steps and rails in pair order, shifting tier indices
 * by the section counts of the parts before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Pure logic of BowlCombine: merges the build and rail results of several
/// stands (the bowl's parts) into one build result, with the seat results
/// merged by SrdMergeLogic.
/// </summary>
public static class BowlCombineLogic
{
    /// <summary>
    /// Guards Memo. Lookup and insertion are two separate locked sections, and CombineCore runs
    /// outside the lock.
    /// </summary>
    private static readonly object MemoLock = new();
    // marks the end of the build half of a combine memo key, so the key stays
    // unambiguous for any (possibly asymmetric) build / rail list lengths
    private static readonly object MemoSep = new();
    // 4-entry memo of recent combines, keyed by the references of the input
    // results; the most recently used entry is kept last.
    private static readonly List<(object[] Key, BuildResult Build,
        RailResult Rail, List<string> Warnings, string Line)> Memo = new();
    private const int MemoCap = 4;

    public static (BuildResult Build, RailResult Rail, List<string> Warnings, string Line)
        Combine(IList<BuildResult> brds, IList<RailResult> rlds)
    {
        // Example: builds B1, B2 and rail R1 give the key [B1, B2, MemoSep, R1].
        var key = brds.Cast<object>().Append(MemoSep).Concat(rlds.Cast<object>()).ToArray();
        lock (MemoLock)
            for (int i = 0; i < Memo.Count; i++)
                if (SameRefs(Memo[i].Key, key))
                {
                    // On a hit the entry moves to the end. The warnings are copied, so a caller
                    // cannot change the cached list.
                    var e = Memo[i];
                    Memo.RemoveAt(i);
                    Memo.Add(e);   // most recent last
                    return (e.Build, e.Rail, new List<string>(e.Warnings), e.Line);
                }
        var r = CombineCore(brds, rlds);
        // Only results with a Build are cached, so failed or empty combines are recomputed on
        // every call.
        if (r.Build != null)
            lock (MemoLock)
            {
                Memo.Add((key, r.Build, r.Rail, new List<string>(r.Warnings), r.Line));
                while (Memo.Count > MemoCap) Memo.RemoveAt(0);
            }
        return r;
    }

    /// <summary>
    /// Only references are compared, so an input object changed in place still hits the old cached
    /// result.
    /// </summary>
    private static bool SameRefs(object[] a, object[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    private static (BuildResult Build, RailResult Rail, List<string> Warnings, string Line)
        CombineCore(IList<BuildResult> brds, IList<RailResult> rlds)
    {
        var warnings = new List<string>();

        // pair up the build and rail results BY OBJECT (a rail result carries
        // its build result, the wire does not have to match index by index), in
        // build result order, build-only then rail-only.
        var pairs = new List<(BuildResult B, RailResult L)>();
        // Null and repeated build results are skipped.
        foreach (var b in brds)
            if (b != null && !pairs.Any(p => p.B == b)) pairs.Add((b, null));
        int orphan = 0;
        foreach (var r in rlds)
        {
            // A rail result with no build result is dropped without a warning. A second rail for
            // an already paired build is ignored, and the first one wins.
            if (r?.build_result == null) continue;
            int i = pairs.FindIndex(p => p.B == r.build_result);
            if (i >= 0) { if (pairs[i].L == null) pairs[i] = (pairs[i].B, r); }
            else { pairs.Add((r.build_result, r)); if (brds.Count > 0) orphan++; }
        }
        if (orphan > 0)
            warnings.Add($"{orphan} railing result(s) came from a bowl that is not in Build Result - "
                + "they were added as extra parts of the bowl.");
        // A single pair is returned unchanged, with no merge and no copying.
        if (pairs.Count == 0) return (null, null, warnings, "combine=none");
        if (pairs.Count == 1) return (pairs[0].B, pairs[0].L, warnings, "combine=1(pass)");

        var srds = pairs.Select(p => p.B.seat_result).ToList();
        if (srds.Any(s => s == null))
        {
            warnings.Add("A bowl part carries no seat layout - it cannot be combined. Wire the Build Result of Stand 3D Plus.");
            return (null, null, warnings, "combine=fail(no srd)");
        }

        // Only the merged seat result and its warnings are used. Warnings about different axis
        // systems are dropped.
        var (srd, _, mvWarn, _, _, _, _, _) = SrdMergeLogic.RunSrdMerge(srds, null, false);
        foreach (var m in mvWarn)
            if (!m.Contains("different axis system")) warnings.Add(m);
        if (srd == null) return (null, null, warnings, "combine=fail(merge)");

        var merged = new BuildResult { seat_result = srd };
        // Stays null when no part has rails, and the rail loop below is then skipped.
        RailResult rail = pairs.Any(p => p.L != null) ? new RailResult { build_result = merged } : null;

        var railTierAll = new List<int>();
        // tierOffset adds up the section counts of earlier parts. Example: with parts of 3 and 2
        // sections, tier 1 of the second part becomes 4, and the final tierOffset is 5.
        int tierOffset = 0, bare = 0;

        foreach (var (b, rail_i) in pairs)
        {
            var s = b.seat_result;
            int secs = s.sections?.Count ?? 0;

            merged.stand_breps.AddRange(b.stand_breps);
            for (int i = 0; i < b.stand_breps.Count; i++)
            {
                // A missing tier entry becomes -1 and is not offset. A missing solid flag becomes
                // false.
                merged.stand_tier.Add(i < b.stand_tier.Count ? b.stand_tier[i] + tierOffset : -1);
                merged.stand_solid.Add(i < b.stand_solid.Count && b.stand_solid[i]);
            }
            merged.seat_planes3d.AddRange(b.seat_planes3d);
            for (int i = 0; i < b.seat_planes3d.Count; i++)
            {
                merged.seat_tier.Add(i < b.seat_tier.Count ? b.seat_tier[i] + tierOffset : -1);
                merged.seat_row.Add(i < b.seat_row.Count ? b.seat_row[i] : -1);
                merged.seat_w.Add(i < b.seat_w.Count ? b.seat_w[i] : double.NaN);
                merged.seat_d.Add(i < b.seat_d.Count ? b.seat_d[i] : double.NaN);
            }
            merged.aisle_steps3d.AddRange(b.aisle_steps3d);
            // Adds exactly one tread_z list per section, copied, or an empty list when the part
            // has none for that section.
            for (int i = 0; i < secs; i++)
                merged.tread_z.Add(i < b.tread_z.Count && b.tread_z[i] != null ? new List<double>(b.tread_z[i]) : new List<double>());

            foreach (var kv in b.metadata)
            {
                // has_openings is ORed across parts. Any other key keeps the first part's value,
                // and only a differing slab_offset raises a warning.
                if (kv.Key == "has_openings")
                    merged.metadata[kv.Key] = (merged.metadata.TryGetValue(kv.Key, out var o1) && o1 is bool ob1 && ob1)
                        || (kv.Value is bool ob2 && ob2);
                else if (!merged.metadata.ContainsKey(kv.Key)) merged.metadata[kv.Key] = kv.Value;
                else if (kv.Key == "slab_offset" && !Equals(merged.metadata[kv.Key], kv.Value))
                    warnings.Add($"Bowl parts use different slab offsets ({merged.metadata[kv.Key]} vs {kv.Value}) - the first one is kept.");
            }

            // rails of this part: its own, or none (wire its Rail Result too)
            if (rail != null)
            {
                // Counts parts without rails while at least one other part has them.
                if (rail_i == null) bare++;
                else
                {
                    rail.railing_breps.AddRange(rail_i.railing_breps);
                    for (int i = 0; i < rail_i.railing_breps.Count; i++)
                    {
                        rail.railing_tier.Add(i < rail_i.railing_tier.Count
                            ? rail_i.railing_tier[i] + tierOffset : -1);
                        rail.railing_type.Add(i < rail_i.railing_type.Count ? rail_i.railing_type[i] : "");
                    }
                    rail.rail_curves.AddRange(rail_i.rail_curves);
                    var cti = rail_i.metadata.TryGetValue("rail_curve_tier", out var o) ? o as List<int> : null;
                    for (int i = 0; i < rail_i.rail_curves.Count; i++)
                        railTierAll.Add(cti != null && i < cti.Count ? cti[i] + tierOffset : -1);
                    // These counters are summed across parts. Non-int values are ignored.
                    foreach (var k in new[] { "count_front", "count_cut_side", "count_opening_wall", "count_rear" })
                        if (rail_i.metadata.TryGetValue(k, out var v) && v is int iv)
                            rail.metadata[k] = (rail.metadata.TryGetValue(k, out var ev) && ev is int eiv ? eiv : 0) + iv;
                }
            }
            tierOffset += secs;
        }

        // Replaces any producer_component copied from the parts.
        merged.metadata["producer_component"] = "BOWL-COMBINE";
        if (rail != null)
        {
            rail.metadata["rail_curve_tier"] = railTierAll;
            rail.metadata["producer_component"] = "BOWL-COMBINE";
        }
        if (bare > 0)
            warnings.Add($"{bare} of {pairs.Count} bowl part(s) came without railings - their seats are checked with no railing in front. "
                + $"Wire the Rail Result of {"Rail 3D"} for every part to include them.");

        // Example summary: "combine=2 tiers=5 rails=none" when no part had rails.
        return (merged, rail, warnings, $"combine={pairs.Count} tiers={tierOffset} rails={rail?.railing_breps.Count.ToString() ?? "none"}");
    }
}
