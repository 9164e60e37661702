using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// View Seat - the eyepoint SDD. Pick one seat from the SMD, place an eyepoint on that seat,
    /// compute the reader sight line to its section's effective focal point, and swivel the gaze
    /// left/right (horizontal yaw about the true-up) and up/down (vertical pitch about the horizontal
    /// perpendicular to the line). Builds nothing and is strictly SMD-driven.
    /// </summary>
    public static class ViewSeatLogic
    {
        /// <summary>Resolve the picked seat, build the eyepoint and sight line; returns the eye, the focal
        /// point, the end of the swivelled gaze and the sight line, with warnings and a status text.</summary>
        public static (Point3d eye, Point3d focal, Point3d gaze_end, Line sight, System.Collections.Generic.List<Antlion.Contract.Warning> warnings, string status) RunViewSeat(
            Antlion.Contract.SeatMapData smd, int tier, int row, int seat, double yawDeg, double pitchDeg, string address)
        {
            var w = new System.Collections.Generic.List<Antlion.Contract.Warning>();
            Point3d eye = Point3d.Unset, focal = Point3d.Unset, gazeEnd = Point3d.Unset;
            Line sight = Line.Unset;
            var br = smd?.brd;
            // Each early exit returns the Unset placeholders, so callers must check the status or
            // warnings before using the geometry.
            if (smd == null)
            {
                w.Add(CmapCommon.Warn("ERROR", "M621", "Nothing to view - no SMD arrived. Wire the SMD output of Seat Map, or read its warnings if it is already wired."));
                return (eye, focal, gazeEnd, sight, w, "no SMD");
            }
            if (br == null || br.seat_planes3d == null || br.seat_planes3d.Count == 0)
            {
                w.Add(CmapCommon.Warn("ERROR", "M623", "Nothing to view - the SMD carries no 3D seats. Read the Seat Map warnings first."));
                return (eye, focal, gazeEnd, sight, w, "SMD has no seats");
            }
            // The 2D layout the seats were numbered against.
            var sr = br.seat_result;
            // Seat numbering depends on the 2D sections; with none there is nothing to resolve a
            // tier or zone against.
            if (sr == null || sr.sections.Count == 0)
            {
                w.Add(CmapCommon.Warn("ERROR", "M622", "The SMD carries no seat layout - rebuild the Seat -> Stand 3D Plus chain."));
                return (eye, focal, gazeEnd, sight, w, "no SRD in BRD");
            }
            int n = sr.sections.Count;
            // Resolve which seat to view: an address if given - the authoritative pick - else grid
            // coordinates within the built layout.
            int si; int tierOfSi; bool tierClamped = false, seatClamped = false; string pickedText;
            var notes = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(address))
            {
                si = SeatMapLogic.ResolveAddress(smd, address, out var aerr);
                if (si < 0) { w.Add(CmapCommon.Warn("ERROR", "M629", "Address not found: " + aerr)); return (eye, focal, gazeEnd, sight, w, "address '" + address + "': not found"); }
                // The resolved index comes from the SMD but indexes the BRD lists, so both lengths
                // are checked before use.
                if (si >= br.seat_planes3d.Count)
                { w.Add(CmapCommon.Warn("ERROR", "M630", "The SMD does not match this BRD (seat index out of range) - rewire Seat Map to the same BRD.")); return (eye, focal, gazeEnd, sight, w, "address '" + address + "': SMD/BRD mismatch"); }
                if (si >= br.seat_tier.Count)
                { w.Add(CmapCommon.Warn("ERROR", "M630", "The SMD does not match this BRD (seat tier list is shorter than the seats) - rewire Seat Map to the same BRD.")); return (eye, focal, gazeEnd, sight, w, "address '" + address + "': SMD/BRD tier mismatch"); }
                tierOfSi = br.seat_tier[si];
                pickedText = "addr " + smd.seat_address[si];
            }
            else
            {
                // Grid pick (zone row = the row-th zone of the chosen tier, in reading order).
                int[] layerMap = CmapCommon.LayerMap(sr);
                int layers = n;
                // Tier count is the highest layer index plus one; without a layer map every
                // section counts as its own tier. For a map {0,0,1} this gives 2 tiers.
                if (layerMap != null) { layers = 0; foreach (int l in layerMap) layers = System.Math.Max(layers, l + 1); }
                // Tier input is 1-based; tier 0 or below becomes the first tier and anything above
                // becomes the last, with tierClamped set.
                int ti = Clamp(tier - 1, 0, layers - 1, out tierClamped);
                var zonesOnTier = new System.Collections.Generic.List<int>();
                for (int zi = 0; zi < smd.zones.Count; zi++)
                    if (CmapCommon.LayerOfTier(layerMap, smd.zones[zi].tier_index) == ti) zonesOnTier.Add(zi);
                // Zones are ordered by zone_number so the row input picks the row-th zone in that
                // order, not in SMD list order.
                zonesOnTier.Sort((a, b) => smd.zones[a].zone_number.CompareTo(smd.zones[b].zone_number));
                if (zonesOnTier.Count == 0)
                { w.Add(CmapCommon.Warn("ERROR", "M631", $"Tier {ti + 1} has no zones in the SMD - check the Seat Map output.")); return (eye, focal, gazeEnd, sight, w, $"tier {ti + 1}: no zones"); }
                if (tierClamped) notes.Add($"Tier {tier} is outside 1-{layers}");
                int ri = Clamp(row, 1, zonesOnTier.Count, out bool rowClamped);
                if (rowClamped) notes.Add($"Zone {row} is outside 1-{zonesOnTier.Count} on tier {ti + 1}");
                int zoneFlat = zonesOnTier[ri - 1];
                var zone = smd.zones[zoneFlat];
                // A zone with zero or negative seat_count still allows seat 1, so Clamp never gets
                // an upper bound below its lower bound.
                int sj = Clamp(seat, 1, System.Math.Max(1, zone.seat_count), out seatClamped);
                if (seatClamped) notes.Add($"Seat Number {seat} is outside 1-{System.Math.Max(1, zone.seat_count)} in {zone.zone_label}");
                si = -1;
                // The first seat matching zone and number wins; if none matches, si stays -1 and
                // is reported as a mismatch below.
                for (int k = 0; k < smd.seat_zone.Count; k++)
                    if (smd.seat_zone[k] == zoneFlat && smd.seat_number[k] == sj) { si = k; break; }
                if (si < 0 || si >= br.seat_planes3d.Count)
                { w.Add(CmapCommon.Warn("ERROR", "M630", "The SMD does not match this BRD (seat index out of range) - rewire Seat Map to the same BRD.")); return (eye, focal, gazeEnd, sight, w, $"{zone.zone_label} S {sj}: SMD/BRD mismatch"); }
                // A negative or missing seat_tier entry falls back to the zone's tier_index,
                // unlike the address path, which requires the tier list to cover the seat.
                tierOfSi = (si < br.seat_tier.Count && br.seat_tier[si] >= 0) ? br.seat_tier[si] : zone.tier_index;
                pickedText = $"{zone.zone_label} S {sj}/{zone.seat_count}" + (rowClamped ? " (zone clamped)" : "");
            }
            // All clamp notes share one warning so a multi-axis clamp yields a single message.
            if (notes.Count > 0)
                w.Add(CmapCommon.Warn("WARNING", "M632", string.Join("; ", notes) + " - the nearest seat in range was used instead."));
            var sp = br.seat_planes3d[si];
            // Up direction of the layout.
            Vector3d up = CmapCommon.ResolveUp(sr, sr.sections, w, "M627");
            var ctx = CmapCommon.BuildTierCtx(tierOfSi, sr.sections, br.tread_z, null, w, "M62");
            if (ctx == null)
                return (eye, focal, gazeEnd, sight, w, $"tier {tierOfSi + 1}: no usable section");
            // Eyepoint of the seat: width-mid along the seat, offset by the tier's horizontal and vertical eye offsets.
            double seatWidth = SeatLogic.SeatW(br, si, Cut001Logic.MetaD(sr.metadata, "seat_width", SeatLogic.SeatWidthDefault));
            // Eye sits half a seat width along the seat X axis, then moves by the tier's
            // horizontal offset along seat Y and vertical offset along up. For a 500 wide seat, he
            // 100 and ve 1200 this gives origin + 250 X + 100 Y + 1200 up.
            eye = sp.Origin + sp.XAxis * (seatWidth * 0.5) + sp.YAxis * ctx.he + up * ctx.ve;
            // Sight line toward the effective focal point of THIS seat.
            Vector3d viewDir = sp.YAxis; // seat back-to-front, the line runs to the stage/screen
            Point3d? focalP = CmapCommon.EffectiveFocal(ctx.focalVerts, eye, viewDir, up, ctx.focalZ);
            if (focalP == null)
            {
                // Effective focal could not be derived - fall back to the closest point on the
                // stored line and say so, rather than refuse to show anything.
                if (ctx.focal.curve != null && ctx.focal.curve.ClosestPoint(eye, out double tt))
                { focalP = ctx.focal.curve.PointAt(tt); w.Add(CmapCommon.Warn("HINT", "M625", "The effective focal point could not be built for this seat - using the closest point on the focal line instead.")); }
                else
                {
                    w.Add(CmapCommon.Warn("ERROR", "M626", "No focal point could be found - check the focal curve on the chain."));
                    return (eye, focal, gazeEnd, sight, w, pickedText + ": no focal");
                }
            }
            focal = focalP.Value;
            // Direction from the eye to the focal point, then re-swivel about two axes.
            Vector3d dir = focal - eye;
            // HORIZONTAL gaze = yaw about the TRUE up-axis: spins the gaze within the floor plane,
            // never up/down.
            if (System.Math.Abs(yawDeg) > 1e-9) dir.Rotate(yawDeg * (System.Math.PI / 180.0), up);
            // VERTICAL gaze = pitch about the axis perpendicular to BOTH up and that horizontal
            // heading: cross(dir, up) is horizontal, perpendicular to the heading -> the rotation
            // lifts/lowers the gaze, never spinning it.
            Vector3d perp = Vector3d.CrossProduct(dir, up);
            // Pitch axis is cross(dir, up) taken after the yaw, so the lift follows the swivelled
            // heading. If the gaze points straight along up the cross product is zero, Unitize
            // fails and the pitch is skipped, leaving dir unchanged.
            if (System.Math.Abs(pitchDeg) > 1e-9 && perp.Unitize()) dir.Rotate(pitchDeg * (System.Math.PI / 180.0), perp);
            // The gaze end keeps the length of eye-to-focal, since rotations preserve length; with
            // zero yaw and pitch it lands on the focal point itself.
            gazeEnd = eye + dir;
            sight = new Line(eye, gazeEnd);
            // One status string, built from the final gaze.
            string prev = (tierClamped ? " (tier clamped)" : "") + (seatClamped ? " (seat clamped)" : "");
            string st = pickedText + prev
                      + $" | eye ({eye.X:F0},{eye.Y:F0},{eye.Z:F0})"
                      + $" | focal ({focal.X:F0},{focal.Y:F0},{focal.Z:F0})"
                      + $" | yaw {yawDeg:F1} pitch {pitchDeg:F1} | seat_idx={si} sight_len={sight.Length:F1}";
            return (eye, focal, gazeEnd, sight, w, st);
        }

        // helpers //
        // Clamp an over-range pick into the range and report it.
        private static int Clamp(int v, int lo, int hi, out bool clamped)
        { clamped = v < lo || v > hi; return v < lo ? lo : (v > hi ? hi : v); }
    }
}
