/*
 * Finishes one tier of a seating run. It records the tier's aisle axes and reads the wheelchair
 * row from the current section's metadata. It then loads a placement context from the run's shared
 * lists and this tier's block quads, and hands it to SeatLogic.PlaceTierCore, whose count is added
 * to nTreadTotal. After that it turns over-long seat runs into warnings, adds up timing ticks and,
 * through EchoVoms, copies the tier's vomitory and bar rectangles into output lists. All state
 * lives in Seat2Run fields keyed by the current tier ti, so the per-tier lists must already hold
 * this tier's data.
 */
using Antlion.Contract;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Antlion.Logic;

public partial class Seat002Logic
{
    private sealed partial class Seat2Run
    {
        private void PlaceTier()
        {
            // Closes the region-timing interval opened at tkR0, so region time leaves out the
            // placement work below.
            tkRegionSum += Stopwatch.GetTimestamp() - tkR0;
            // User-drawn aisles join the tier's own axes, and both are then copied into allAxes
            // tagged with tier ti.
            tierAisleAxes.AddRange(userAxes);
            foreach (var ax in tierAisleAxes) allAxes.Add(new SeatAisleAxis { tier_index = ti, ax = ax.ax, ay = ax.ay, seg_index = ax.segI, j_from = ax.jFrom, j_to = ax.jTo, continuous = ax.cont });
            // --- wheelchair metadata: row + platform tint flag ---
            var secNow = ti >= 0 && ti < sections.Count ? sections[ti] : null;
            int? wcRow = null; bool wcPlatform = false;
            // wc_row must parse to a non-negative integer, otherwise wcRow stays null and
            // wcPlatform stays false whatever wc_platform says. For example, "3" with wc_platform
            // "true" gives row 3 on a platform, while "-1" gives none.
            if (secNow?.metadata is { } wcMeta && wcMeta.TryGetValue("wc_row", out var wrStr) &&
                int.TryParse(wrStr, out var wrVal) && wrVal >= 0)
            {
                wcRow = wrVal;
                // Only the exact, case-sensitive string "true" turns the platform flag on.
                wcPlatform = wcMeta.TryGetValue("wc_platform", out var wpStr) && wpStr == "true";
            }
            seatDebug.Add($"WCMETA tier={ti} wc_row={(wcRow.HasValue ? wcRow.ToString() : "none")} platform={wcPlatform} custom_wc={nWcAccepted}");
            var ctx = TierCtx(secNow);
            // Items 8 to 10 of each region tuple are packed into one nested tuple to fit the shape
            // of ctx.finalRegions.
            ctx.finalRegions = finalRegions.Select(r => (r.Item1, r.Item2, r.Item3, r.Item4, r.Item5, r.Item6, r.Item7, (r.Item8, r.Item9, r.Item10))).ToList();
            ctx.pendingRects = pendingRects;
            ctx.seatTier = seatTier;
            ctx.seatRow = seatRow;
            ctx.seatPoor = seatPoor;
            ctx.wcRow = wcRow;
            ctx.wcPlatform = wcPlatform;
            ctx.wcPlatformRects = wcPlatformRects;
            ctx.wcPlatformTier = wcPlatformTier;
            ctx.wcUnitRects = wcUnitRects;
            ctx.wcUnitTier = wcUnitTier;
            ctx.wcUnitCount = wcUnitCount;
            ctx.wcW = wcW;
            ctx.wcD = wcD;
            ctx.failCnt = failCnt;
            // Custom wheelchair quads block seats only when hasCustomWc is set; otherwise
            // wcAutoUnits below lets PlaceTierCore place units itself.
            ctx.wcBlockQuads = hasCustomWc ? wcBlockQuadsT : null;
            ctx.wcBlockCnt = wcBlockCnt;
            // Empty quad lists are passed as null rather than as empty lists.
            ctx.barBlockQuads = barQuadsT.Count > 0 ? barQuadsT : null;
            ctx.barBlockCnt = barBlockCnt;
            // Entry quads are rebuilt for every tier before they are handed to the context.
            entryQuadsT = EntryQuads();
            ctx.entryBlockQuads = entryQuadsT.Count > 0 ? entryQuadsT : null;
            ctx.entryBlockCnt = entryBlockCnt;
            ctx.aisleBlockQuads = aisleQuadsT.Count > 0 ? aisleQuadsT : null;
            ctx.aisleBlockCnt = aisleBlockCnt;
            ctx.vomBlockQuads = vomQuadsT.Count > 0 ? vomQuadsT : null;
            ctx.vomBlockCnt = vomBlockCnt;
            ctx.clearSeatsOnAisle = true;
            ctx.aisleClearCnt = aisleClearCnt;
            ctx.dropOverlapSeats = true;
            ctx.overlapDropCnt = overlapDropCnt;
            ctx.clearAisleJogs = true;
            ctx.jogClearCnt = jogClearCnt;
            {
                // A jog cell counts as gone when the point from items 2 and 3 of its RectQuad lies
                // inside any bar, entry-core or vomitory quad. A cell that RectQuad cannot resolve
                // is never gone.
                var bq = barQuadsT; var eq = entryCoreT; var vq = vomQuadsT;
                ctx.jogCellGone = (Curve cell) =>
                {
                    var rq = Seat002Logic.RectQuad(cell, CollinearDeg);
                    return rq != null && (bq.Any(q => Seat002Logic.PointInConvexQuad(q, rq.Value.Item2, rq.Value.Item3))
                        || eq.Any(q => Seat002Logic.PointInConvexQuad(q, rq.Value.Item2, rq.Value.Item3))
                        || vq.Any(q => Seat002Logic.PointInConvexQuad(q, rq.Value.Item2, rq.Value.Item3)));
                };
            }
            // Stores a new outer list per tier, so later changes to vomQuadsT's membership don't
            // reach vomQuadsAll.
            if (vomQuadsT.Count > 0) vomQuadsAll[ti] = new List<List<(double, double)>>(vomQuadsT);
            ctx.wcAutoUnits = !hasCustomWc;
            ctx.watchRegs = splitFailRegs.Count > 0 ? splitFailRegs : null;
            ctx.overRuns = new List<(int, int, int, double, double)>();
            var t0 = Stopwatch.GetTimestamp();
            nTreadTotal += SeatLogic.PlaceTierCore(ctx);
            // With custom steps, over-runs become one hint counting the distinct Item2 values.
            // Without them, ReportSplitOverRuns reports using the split-failure lists.
            if (stepsGivenT)
            {
                if (ctx.overRuns.Count > 0) warnings.Add($"[HINT] tier {ti+1}: seat runs between your custom steps stay above Max Seats Per Run({maxBoth}) in {ctx.overRuns.Select(r => r.Item2).Distinct().Count()} place(s)" +
                    $" — {SeatLogic.OverRunsText(ctx.overRuns)}. They are marked in Poor Seat Rects; add a custom step there or raise Max Seats Per Run if you want them split.");
            }
            else SeatLogic.ReportSplitOverRuns(warnings, ti, maxBoth, ctx.overRuns,
                splitFailRegs, splitShortRegs,
                "Draw the aisles there as Custom Steps or raise Max Seats Per Run.");
            // Placement time leaves out ctx.tkAisle, which goes to tkAisleSum on its own.
            tkPlaceSum += Stopwatch.GetTimestamp() - t0 - ctx.tkAisle;
            tkAisleSum += ctx.tkAisle;
            nTierRun++; nVomTotal += segIndices.Count; nAisleTotal += userAxes.Count;
            EchoVoms();
        }

        private void EchoVoms()
        {
            // Group, start-row, end-row and kind lists shorter than vomRects are padded with -1 or
            // an empty list, so every output list stays index-aligned with vomApplied.
            for (int _r = 0; _r < vomRects.Count; _r++) { vomApplied.Add(vomRects[_r].DuplicateCurve()); vomAppliedTier.Add(ti); vomGroupOut.Add(_r < vomRectGroup.Count ? vomRectGroup[_r] : -1); vomStRowOut.Add(_r < stRowsT.Count ? stRowsT[_r] : -1); vomEndRowOut.Add(_r < endRowsT.Count ? endRowsT[_r] : -1); vomKindOut.Add(_r < vomKindT.Count ? new List<int>(vomKindT[_r]) : new List<int>()); }
            for (int _r = 0; _r < barRectsT.Count; _r++)
            {
                // Bars go into the same output lists after vomitories; barGroupT is read without a
                // bounds check, so it must be at least as long as barRectsT.
                vomApplied.Add(barRectsT[_r].DuplicateCurve()); vomAppliedTier.Add(ti); vomGroupOut.Add(barGroupT[_r]);
                vomStRowOut.Add(_r < barStRowT.Count ? barStRowT[_r] : -1); vomEndRowOut.Add(_r < barEndRowT.Count ? barEndRowT[_r] : -1);
                vomKindOut.Add(_r < barKindT.Count ? new List<int>(barKindT[_r]) : new List<int>());
            }
            // Snapshots are stored only when non-empty, so a tier without bars or entry cores adds
            // no key to these maps.
            if (barQuadsT.Count > 0) barQuadsAll[ti] = new List<List<(double, double)>>(barQuadsT);
            if (entryCoreT.Count > 0) entryCoreAll[ti] = new List<List<(double, double)>>(entryCoreT);
        }
    }
}
