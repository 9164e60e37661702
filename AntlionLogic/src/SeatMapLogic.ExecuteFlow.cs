/*
 * Turns a bowl's 3D seat data into a seat map. Execute first rejects a failed combine, a missing
 * BRD or a BRD without seats. It then reads seat sizes from the seat layout metadata, or uses
 * defaults when there is no layout, and gives every seat an unassigned zone, number and address.
 * After that it runs the grouping, tier, merging, numbering, boundary, wheelchair and output steps
 * in a fixed order. These steps share state through the run's fields, and the results are packed
 * into one tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        sealed partial class SeatMapRun
        {
            public (SeatMapData, List<Curve>, List<Hatch>, List<Curve>, List<Curve>, List<GeometryBase>, List<string>, (List<string>, List<string>, List<string>, List<Warning>, string)) Execute()
            {
                // A null BRD together with a combine error means combining failed. The "no srd"
                // code picks the message about a missing layout, and any other code reports a
                // merge failure.
                if (brd == null && combineFail != null)
                {
                    var why = combineFail == "no srd"
                        ? "a part carries no seat layout"
                        : "their seat layouts could not be merged";
                    return Empty(w, "M653",
                        $"The items on Build Result could not be combined into one bowl - {why}. Nothing to map; the orange message on this component names what to fix.",
                        "combine failed");
                }
                if (brd == null)
                    return Empty(w, "M641", "BRD is required - wire the BRD output of Stand 3D Plus.", "BRD not connected");
                // Past this check, nSeat is at least 1.
                if (brd.seat_planes3d.Count == 0)
                    return Empty(w, "M652", "BRD carries no 3D seats - nothing to map. Check the Cut span and Stand 3D Plus Tier Enabled upstream.", "BRD has no seats");

                sr = brd.seat_result;
                // A missing layout is only a warning, and the run goes on with default seat sizes.
                if (sr == null)
                    w.Add(CmapCommon.Warn("WARNING", "M642", "The BRD carries no seat layout from Seat - wheelchair units and the drawing layer are skipped, and seat ordering falls back to polar angles."));
                // A blank or whitespace prefix becomes "T", and any other prefix is trimmed.
                pfx = string.IsNullOrWhiteSpace(prefix) ? "T" : prefix.Trim();
                seatW = sr != null ? Cut001Logic.MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault) : SeatLogic.SeatWidthDefault;
                seatD = sr != null ? Cut001Logic.MetaD(sr.metadata, "seat_depth", SeatLogic.SeatDepthDefault) : SeatLogic.SeatDepthDefault;
                aisleW = sr != null ? Cut001Logic.MetaD(sr.metadata, "aisle_width", SeatLogic.AisleWidthDefault) : SeatLogic.AisleWidthDefault;
                // For example, a seat width of 0.5 and an aisle width of 1.2 give 0.5 + 0.6 = 1.1.
                gapThreshold = seatW + 0.5 * aisleW;
                nSeat = brd.seat_planes3d.Count;

                smd = new SeatMapData { brd = brd, srd = sr };
                // The three lists stay index-aligned with seat_planes3d, so a seat that no later
                // step reaches keeps zone -1, number -1 and an empty address.
                for (int i = 0; i < nSeat; i++)
                {
                    smd.seat_zone.Add(-1);
                    smd.seat_number.Add(-1);
                    smd.seat_address.Add("");
                }

                GroupByTierRow();
                ProcessTiers();
                MergeAcrossSections();
                NumberByLayer();
                smd.zones = zones;
                // At most four mismatched rows are named, and "..." marks that more exist.
                if (rowZMismatch.Count > 0)
                    w.Add(CmapCommon.Warn("HINT", "M654",
                        $"{rowZMismatch.Count} row(s) of a zone that spans stand sections sit at different heights in each section - " +
                        "seats there are numbered as one row by row number: " +
                        string.Join(", ", rowZMismatch.Take(4).Select(m => $"{m.Item1.zone_label} row {m.Item2} ({Antlion.Contract.Units.Fmt(m.Item3)})")) +
                        (rowZMismatch.Count > 4 ? ", ..." : "") + "."));

                BuildBoundaries();
                AssignWcUnits();
                BuildOutputs();

                // The six sheet outputs come first in order, and the tables, report, warnings and
                // info are nested in the last item.
                return (smd, sheetsOut.Item1, sheetsOut.Item2, sheetsOut.Item3, sheetsOut.Item4, sheetsOut.Item5, sheetsOut.Item6,
                        (zoneTable, seatTable, report, w, info));
            }

            // group seats by tier then row; a seat with no row can't be addressed
            void GroupByTierRow()
            {
                for (int i = 0; i < nSeat; i++)
                {
                    // Tier or row lists shorter than the seat count leave the missing entries at
                    // -1, and those seats are counted as unknown.
                    int t = i < brd.seat_tier.Count ? brd.seat_tier[i] : -1;
                    int r = i < brd.seat_row.Count ? brd.seat_row[i] : -1;
                    if (t < 0 || r < 0) { nRowUnknown++; continue; }
                    // Builds tier, then row, then seat indices lazily, so each row list holds seat
                    // indices in ascending order.
                    if (!byTierRow.TryGetValue(t, out var dr)) { dr = new Dictionary<int, List<int>>(); byTierRow[t] = dr; }
                    if (!dr.TryGetValue(r, out var li)) { li = new List<int>(); dr[r] = li; }
                    li.Add(i);
                }
                // Gives one summary warning for all seats without a row, with the count formatted
                // with group separators.
                if (nRowUnknown > 0)
                    w.Add(CmapCommon.Warn("WARNING", "M643", $"{nRowUnknown:N0} seat(s) came without a row number - they get no address and no zone."));
            }
        }
    }
}
