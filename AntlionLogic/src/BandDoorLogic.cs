using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;

namespace Antlion.Logic;

/// <summary>
/// Pure logic of the vomitory "band opening mode".
///
/// Each vomitory band listed in SeatResult.metadata["band_ends"] can be open at
/// both ends (<see cref="Both"/> = 0, the default), only at its left end
/// (<see cref="Left"/> = 1) or only at its right end (<see cref="Right"/> = 2).
/// For a one-sided band, the vom rects of its tier that lie at the shut end get
/// their edge kind 3 turned into edge kind 2. Bands whose two ends cannot be
/// told apart keep both ends as they are.
/// </summary>
public static class BandDoorLogic
{
    public const int Both = 0;
    public const int Left = 1;
    public const int Right = 2;

    /// <summary>
    /// Applies the band opening mode to the sections' vom_edge_kind arrays.
    /// The mode of a band is read from modes at the band's number (clamped to
    /// the list, so bands beyond it take the last value). Returns a copy of sr
    /// with the rewritten kinds and a refreshed band_ends listing; sr itself
    /// when no band is opened or the result carries no band data.
    /// </summary>
    public static SeatResult Apply(SeatResult sr, List<int> modes,
        List<string> warnings, List<string> dbg)
    {
        var raw = modes ?? new List<int>();
        var band_ends = sr.metadata != null
            && sr.metadata.TryGetValue("band_ends", out var bo)
            && bo is List<BandEndInfo> bs && bs.Count > 0 ? bs : null;

        bool AnyOpen() => raw.Any(v => v != Both);
        // An empty list or a list of only zeros means every band stays open at both ends, so the
        // input comes back unchanged and no band-data hint is raised.
        if (raw.Count == 0 || !AnyOpen()) return sr;

        // Clamps the band number into the list, so with modes {1, 2} bands 0 and 1 read 1 and 2,
        // band 5 also reads 2, and a negative band reads the first value.
        int Raw(int bn) => raw[Math.Max(0, Math.Min(bn, raw.Count - 1))];

        if (band_ends == null)
        {
            warnings.Add("[HINT] Band Opening Mode is set, but this Seat Result carries no vomitory "
                + "band bent along the rings (Custom Voms in Custom Seat) - nothing to close.");
            return sr;
        }

        // work on copies of the kind arrays and the metadata
        var res = sr.ShallowCopy();
        // The kind lists are edited in place further down, so they must come from a fresh copy and
        // not from the lists the input result still holds.
        res.vom_edge_kind = SeatLogic.VomEdgeKindsAll(sr);
        // A fresh dictionary keeps the input's band_ends entry intact when it is replaced below.
        res.metadata = new Dictionary<string, object>(sr.metadata);
        var be2 = new List<BandEndInfo>(band_ends.Count);
        var unsidedBands = new HashSet<int>();
        var badValueBands = new HashSet<int>();
        int leftCount = 0, rightCount = 0, bothCount = 0, rectsClosed = 0, rectGaps = 0;
        double epsU = Units.L(1.0);   // 1 mm in the ring units
        foreach (var b in band_ends)
        {
            // Every band gets a fresh entry starting as open at both ends with no shut end, so a
            // one-sided setting from an earlier pass does not carry over.
            var copy = new BandEndInfo
            {
                tier_index = b.tier_index, band = b.band, ends = b.ends,
                endQuads = b.endQuads, sided = b.sided, given = true,
                mode = Both, shut = -1,
            };
            be2.Add(copy);
            int mRaw = Raw(b.band);
            // a connectable value that is not 0/1/2 keeps the opening open
            if (mRaw != Left && mRaw != Right && mRaw != Both) badValueBands.Add(b.band);
            int mode = (mRaw == Left || mRaw == Right) ? mRaw : Both;
            if (mode == Both) { bothCount++; continue; }

            // Sides are resolved only with exactly two end points (x, y per end); anything else is
            // marked -1 and left untouched.
            if (!b.sided || b.ends.Length != 4)
            {
                // the two band ends cannot be told apart - keep both ends drawn
                copy.mode = -1;
                unsidedBands.Add(b.band);
                continue;
            }
            // Opening at the left shuts end 0 (lo); opening at the right shuts end 1 (hi).
            int shutEnd = mode == Left ? 0 : 1;
            copy.mode = mode;
            copy.shut = shutEnd;
            if (mode == Left) leftCount++; else rightCount++;

            int rectsHere = 0;
            for (int i = 0; i < res.vom_rects.Count; i++)
            {
                // A rect with no tier entry gets -1, so it matches no band unless a band's
                // tier_index is also -1.
                if ((i < res.vom_tier.Count ? res.vom_tier[i] : -1) != b.tier_index) continue;
                var k = res.vom_edge_kind[i];
                // Only rects that still have a four-edge kind list containing an Opening edge are
                // candidates, which makes a second pass over the same result close nothing more.
                if (k.Count != 4 || !k.Contains(VomEdge.Opening)) continue;
                if (!BandEndInfo.Centroid(res.vom_rects[i], out double cx, out double cy)) continue;
                bool inEnd = b.InEnd(shutEnd, cx, cy, epsU);
                // no end quads: compare with the end's point
                if (!inEnd && b.endQuads.Length == 0
                    && Math.Abs(b.ends[2 * shutEnd] - cx) <= epsU
                    && Math.Abs(b.ends[2 * shutEnd + 1] - cy) <= epsU)
                    inEnd = true;
                if (!inEnd) continue;
                // Every Opening edge of a matched rect becomes a Wall edge, not just the edge facing
                // the shut end.
                for (int e = 0; e < 4; e++)
                    if (k[e] == VomEdge.Opening) k[e] = VomEdge.Wall;
                rectsHere++;
                rectsClosed++;
                dbg.Add($"BANDDOOR tier={b.tier_index} band=#{b.band} "
                    + $"side={(mode == Left ? "LEFT" : "RIGHT")} "
                    + $"shut_end={(shutEnd == 0 ? "lo" : "hi")} rect={i}");
            }
            // A shut end with no matching rect is counted and logged rather than treated as an
            // error.
            if (rectsHere == 0)
            {
                rectGaps++;
                dbg.Add($"BANDDOOR tier={b.tier_index} band=#{b.band} "
                    + $"shut_end={(shutEnd == 0 ? "lo" : "hi")} no rect left there (cut away)");
            }
        }
        res.metadata["band_ends"] = be2;
        // The range and the extra-values check both use the highest band number, so gaps in the
        // numbering are not counted.
        int distinctMax = band_ends.Max(b => b.band);
        warnings.Add($"[INFO] Band Opening Mode: {band_ends.Count} vomitory band(s) "
            + $"#{band_ends.Min(b => b.band)}-#{distinctMax} — {leftCount} open at the left end, "
            + $"{rightCount} at the right end, {bothCount} at both ends"
            + (rectGaps > 0 ? $" ({rectGaps} closed end(s) were already cut away)" : "") + ".");
        if (badValueBands.Count > 0)
            warnings.Add("[HINT] Band Opening Mode: band(s) "
                + string.Join(", ", badValueBands.OrderBy(x => x).Select(x => "#" + x))
                + " got a value other than 0 (BOTH), 1 (LEFT) or 2 (RIGHT) "
                + "- opened at both ends.");
        if (unsidedBands.Count > 0)
            warnings.Add("[HINT] Band Opening Mode: vomitory band(s) "
                + string.Join(", ", unsidedBands.OrderBy(x => x).Select(x => "#" + x))
                + " are set to open at one end, but their two ends could not be told apart "
                + "along the rings - both ends keep their doors.");
        // A single value applies to every band, so it never triggers the extra-values hint.
        if (raw.Count > 1 && raw.Count > distinctMax + 1)
            warnings.Add($"[HINT] Band Opening Mode has {raw.Count} values but this Seat Result "
                + $"has {distinctMax + 1} band number(s) - the extra values are not used.");
        dbg.Add($"BANDDOOR summary bands={band_ends.Count} left={leftCount} right={rightCount} "
            + $"both={bothCount} unsided={unsidedBands.Count} rects_closed={rectsClosed}");
        return res;
    }
}

/// <summary>
/// The two ends of one vomitory band, as shipped in
/// SeatResult.metadata["band_ends"]: the end points and, per end, the quad
/// that outlines it.
/// </summary>
public sealed class BandEndInfo
{
    public int tier_index;
    /// <summary>The band number this entry belongs to.</summary>
    public int band;
    public double[] ends = Array.Empty<double>();
    public bool given;
    /// <summary>0 = open at both ends, 1 = left, 2 = right (see BandDoorLogic); -1 = ends not told apart.</summary>
    public int mode;
    /// <summary>-1 = no end shut, else 0/1 (lo/hi end).</summary>
    public int shut = -1;
    /// <summary>True when the two ends of the band can be told apart.</summary>
    public bool sided;
    /// <summary>
    /// One quad per end, in the same frame as the sections' vom_rects.
    /// </summary>
    public (double, double)[][] endQuads = Array.Empty<(double, double)[]>();

    /// <summary>Average of a polyline's vertices, else the bounding-box centre, into x/y; false = no valid curve.</summary>
    public static bool Centroid(Rhino.Geometry.Curve c, out double x, out double y)
    {
        x = y = 0;
        if (c == null) return false;
        if (c.TryGetPolyline(out var pl) && pl.Count > 0)
        {
            int n = pl.Count;
            // A closed polyline repeats its first point at the end; dropping it keeps a square of
            // 5 points averaging to its true centre instead of leaning toward the first corner.
            if (n > 1 && pl[0].DistanceTo(pl[n - 1]) <= SeatLogic.Tol) n--;  // drop closing dup
            for (int i = 0; i < n; i++) { x += pl[i].X; y += pl[i].Y; }
            x /= n; y /= n;
            return true;
        }
        // other curves: bounding-box centre
        var bb = c.GetBoundingBox(true);
        // An invalid box means no usable geometry, so the rect is skipped instead of being placed
        // at 0, 0.
        if (!bb.IsValid) return false;
        x = (bb.Min.X + bb.Max.X) * 0.5;
        y = (bb.Min.Y + bb.Max.Y) * 0.5;
        return true;
    }

    /// <summary>True when the point lies inside the end's quad or within tol of its boundary.</summary>
    public bool InEnd(int end, double x, double y, double tol)
    {
        // Fewer than three points cannot enclose an area, so such an end never matches.
        if (end < 0 || end >= endQuads.Length || endQuads[end] == null
            || endQuads[end].Length < 3) return false;
        // strict interior by ray casting; the explicit boundary test keeps
        // points ON the quad edge closed too
        var q = endQuads[end];
        bool inside = false;
        for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
        {
            if ((q[i].Item2 > y) != (q[j].Item2 > y)
                && x < (q[j].Item1 - q[i].Item1) * (y - q[i].Item2) / (q[j].Item2 - q[i].Item2) + q[i].Item1)
                inside = !inside;
            // The boundary check runs on every edge, so a point within tol of any edge returns
            // true at once, whatever the parity count says.
            double ex = q[j].Item1 - q[i].Item1, ey = q[j].Item2 - q[i].Item2;
            double len2 = ex * ex + ey * ey;
            // A zero-length edge clamps to t = 0 and measures the distance to its vertex, avoiding
            // a division by zero.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1,
                ((x - q[i].Item1) * ex + (y - q[i].Item2) * ey) / len2)) : 0;
            double dx = q[i].Item1 + t * ex - x, dy = q[i].Item2 + t * ey - y;
            if (dx * dx + dy * dy <= tol * tol) return true;
        }
        return inside;
    }
}
