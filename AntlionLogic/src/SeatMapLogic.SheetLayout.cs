/*
 * Lays out a tiered seat map onto paper sheets. BuildSheets collects, per tier, the plan curves
 * and the seat footprints flattened to world XY. It measures their combined bounds with the zone
 * boundaries and picks one rounded scale from them. It then places one sheet per layout group in a
 * grid, moving that group's curves onto the sheet and adding zone hatches, labels and a title
 * block. Empty builds the error-shaped result tuple, and SeatMapRun holds one run's inputs
 * together with the mutable zone, row, timing and counter state that PerfReport summarises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Geometry;
using Rhino.DocObjects;
using Antlion.Contract;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        /// <summary>
        /// Eight light tints picked by zone number with wrap-around: zone 1 takes the first, zone 8
        /// the last, and zone 9 the first again.
        /// </summary>
        public static readonly System.Drawing.Color[] ZonePalette = new System.Drawing.Color[]
        {
            System.Drawing.Color.FromArgb(247, 201, 201), System.Drawing.Color.FromArgb(201, 222, 247),
            System.Drawing.Color.FromArgb(208, 240, 208), System.Drawing.Color.FromArgb(250, 237, 190),
            System.Drawing.Color.FromArgb(228, 208, 244), System.Drawing.Color.FromArgb(198, 236, 232),
            System.Drawing.Color.FromArgb(250, 220, 196), System.Drawing.Color.FromArgb(240, 205, 225)
        };

        // Cache of tier -> boundary curves per build result. Keyed via ConditionalWeakTable so a
        // discarded build result frees its cache.
        private static readonly ConditionalWeakTable<BuildResult, ZoneCache> _zoneCache = new ConditionalWeakTable<BuildResult, ZoneCache>();
        private static readonly bool XCullEnabled = true;
        /// <summary>
        /// Read once when the class is first initialised, so changing the variable later in the
        /// same process has no effect; unset means "1".
        /// </summary>
        private static readonly string PreClipMode = Environment.GetEnvironmentVariable("ANTLION_SEATMAP_PRECLIP") ?? "1";

        private sealed class ZoneCache
        {
            /// <summary>
            /// Tier index to the boundary curves cached for that tier.
            /// </summary>
            public Dictionary<int, List<Curve>> byTier = new Dictionary<int, List<Curve>>();
        }

        /// <summary>
        /// Mutable record for one tier and row, with a u range and seat lists; zone starts at -1
        /// and keeps it until something sets a zone.
        /// </summary>
        private class Run
        {
            public int tier, row; public double uMin, uMax;
            public bool wraps, fullCircle;
            public List<int> seats = new(); public List<double> us = new();
            public int zone = -1;
        }

        /// <summary>
        /// Returns empty lists on three early exits: no tiers, no geometry, or margins leaving no
        /// printable area (which also warns M646). On success n is the scale denominator shared by
        /// every sheet and sz is the sheet size actually used.
        /// </summary>
        private static (List<Curve> sheets, List<Hatch> hatches, List<Curve> regionBdrs, List<Curve> seatCurves, List<GeometryBase> texts, List<string> titles)
            BuildSheets(SeatMapData smd, BuildResult brd, SeatResult sr, List<SeatMapZone> zones, Point3d origin,
                string sheetSize, int sheetColumns, int scaleStep, double margin, double gap, DimensionStyle dimStyle, int hatchPatternIndex,
                double seatW, double seatD, List<Warning> w, out double n, out string sz)
        {
            var sheets = new List<Curve>(); var hatches = new List<Hatch>(); var regionBdrs = new List<Curve>();
            var seatCurves = new List<Curve>(); var texts = new List<GeometryBase>(); var titles = new List<string>();
            // defaults for the early returns below
            n = Math.Max(1, scaleStep); sz = "A3";

            // A SortedSet merges zone tiers with seat-result tiers, deduplicated and in ascending
            // order, and it drives both byTier's keys and the grouping.
            var tierIdx = new SortedSet<int>(zones.Select(z => z.tier_index));
            if (sr != null) foreach (var ti in sr.seat_tier) tierIdx.Add(ti);
            var tiers = tierIdx.ToList();
            if (tiers.Count == 0) return (sheets, hatches, regionBdrs, seatCurves, texts, titles);

            var toWorldXY = Transform.PlanarProjection(Plane.WorldXY);
            var byTier = new Dictionary<int, List<Curve>>(); foreach (var t in tiers) byTier[t] = new List<Curve>();
            int nSeatIn = 0, nPlan = 0;
            if (sr != null) CmapCommon.CollectPlanCurves(sr, byTier, toWorldXY, ref nSeatIn, ref nPlan);
            // Seat footprints, flattened to world XY, each under the tier it sits on
            // (seat_tier is parallel to seat_planes3d).
            for (int ai = 0; ai < brd.seat_planes3d.Count; ai++)
            {
                // A seat past the end of seat_tier gets tier -1, which is dropped unless -1 is
                // itself one of the collected tiers.
                int srt = ai < brd.seat_tier.Count ? brd.seat_tier[ai] : -1;
                if (!byTier.ContainsKey(srt)) continue;
                var c = Analysis004Logic.SeatQuad(brd.seat_planes3d[ai], SeatLogic.SeatW(brd, ai, seatW), SeatLogic.SeatD(brd, ai, seatD));
                c.Transform(toWorldXY);
                byTier[srt].Add(c);
            }
            // Content bounds in world XY.
            var all = BoundingBox.Empty;
            // Null boundaries are skipped; bounds cover every zone boundary and every per-tier
            // curve, not only those of one sheet.
            foreach (var zn in zones) foreach (var b in zn.boundary) if (b != null) all.Union(b.GetBoundingBox(true));
            foreach (var kv in byTier) foreach (var cv in kv.Value) all.Union(cv.GetBoundingBox(true));
            // With no boundaries and no curves the box stays invalid and nothing is laid out.
            if (!all.IsValid) return (sheets, hatches, regionBdrs, seatCurves, texts, titles);

            // The `?? ""` keeps a null size out of the dictionary lookup; an unknown or null size
            // falls back to A3.
            sz = CmapCommon.SheetSizes.ContainsKey(sheetSize ?? "") ? sheetSize : "A3";
            (double sw, double sh) = CmapCommon.SheetSizes[sz];
            double wW = Units.L(sw), wH = Units.L(sh);
            int cols = Math.Max(1, sheetColumns), sStep = Math.Max(1, scaleStep);
            double mg = Units.L(Math.Max(0, margin)), gp = Units.L(Math.Max(0, gap));
            // Printable area is the sheet minus the margin on both sides of each axis.
            double uW = wW - 2 * mg, uH = wH - 2 * mg;
            if (uW <= 0 || uH <= 0) { w.Add(CmapCommon.Warn("WARNING", "M646", $"Margin {Math.Max(0, margin):F0} mm leaves no room on {sz} - no sheets were laid out. Lower it in Sheet Setup.")); n = sStep; return (sheets, hatches, regionBdrs, seatCurves, texts, titles); }
            // ONE scale for the whole plan: human-convenient step rounded up so every sheet fits.
            double rawN = Math.Max((all.Max.X - all.Min.X) / uW, (all.Max.Y - all.Min.Y) / uH);
            // Rounds the fit ratio up to a multiple of sStep, with sStep as the floor. Example:
            // rawN 137.2 with step 50 gives ceil(2.744)·50 = 150, and empty content gives 50.
            n = Math.Max(sStep, Math.Ceiling(Math.Max(0, rawN) / sStep) * sStep);
            var center = all.Center;
            double th = CmapCommon.SheetTitleHeight;
            var zAxis = Vector3d.ZAxis; int nHatchFail = 0, nLblFail = 0;

            // One sheet per layout group. Consecutive groups flow left to right, wrapping after `cols`.
            var groups = CmapCommon.SheetGroups(sr, tiers);
            for (int g = 0; g < groups.Count; g++)
            {
                var gTiers = groups[g].Item2;
                int col = g % cols, rowInd = g / cols;
                // Sheets and gaps are drawn at model scale (times n), and rows step downward in Y.
                // Example: with cols 2, group 5 lands in column 1, row 2.
                var basePt = new Point3d(origin.X + col * (wW + gp) * n, origin.Y - rowInd * (wH + gp) * n, origin.Z);
                sheets.Add(CmapCommon.SheetRect(basePt, wW * n, wH * n));
                titles.Add(groups[g].Item1);
                var shTarget = new Point3d(basePt.X + wW * n * 0.5, basePt.Y + wH * n * 0.5, basePt.Z);
                // Moves the whole plan's centre, not the group's, to the sheet centre, so every
                // sheet frames the plan identically and shows only its own tiers' geometry.
                var move = Transform.Translation(shTarget - center);
                // Seat curves of this sheet's tiers only
                foreach (int ti in gTiers)
                {
                    if (!byTier.TryGetValue(ti, out var curves)) continue;
                    // Duplicated before moving so byTier's curves keep their world position for
                    // later groups.
                    foreach (var cv in curves) { var c = cv.DuplicateCurve(); c.Transform(move); seatCurves.Add(c); }
                }
                int g2 = 0, gw2 = 0, nInGroup = 0;
                foreach (var zn in zones.Where(z => gTiers.Contains(z.tier_index)))
                {
                    nInGroup++;
                    // Running totals for this sheet's stat line.
                    g2 += zn.seat_count; gw2 += zn.wc_units;
                    // tint by zone number
                    var light = ZonePalette[(zn.zone_number - 1) % ZonePalette.Length];
                    var bnds = zn.boundary.Where(b => b != null).ToList();
                    var mvBnds = bnds.Select(b => { var c = b.DuplicateCurve(); c.Transform(move); return c; }).ToList();
                    // Nesting is computed on the unmoved curves; the indices still match mvBnds
                    // because both lists keep bnds' order. nesting[bi] is read as the hole indices
                    // inside boundary bi, and isHole marks the hole curves.
                    var nesting = HoleNesting(bnds, out var isHole);
                    for (int bi = 0; bi < mvBnds.Count; bi++)
                    {
                        var c = mvBnds[bi];
                        // Only closed outer boundaries are hatched, with their holes as inner
                        // loops. A null hatch is counted for one summary warning, and every
                        // boundary, hole or open curve still goes to regionBdrs.
                        if (c.IsClosed && !isHole[bi]) { var hatch = CmapCommon.MakeHatch(c, nesting[bi].Count > 0 ? nesting[bi].Select(k => mvBnds[k]) : null, basePt.Z, zAxis, light, hatchPatternIndex); if (hatch == null) nHatchFail++; else hatches.Add(hatch); }
                        regionBdrs.Add(c);
                    }
                    var lp = zn.label_point; lp.Transform(move);
                    // The zone label sits 0.7 text heights above the label point and the count 0.7
                    // below it, at 70% height, both centred.
                    var lbl = AnnotationCommon.MakeText(zn.zone_label, new Point3d(lp.X, lp.Y + th * 0.7, basePt.Z), th, dimStyle, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
                    var cnt = AnnotationCommon.MakeText($"{zn.seat_count:N0} seats" + (zn.wc_units > 0 ? $" + {zn.wc_units} wheelchair" : ""), new Point3d(lp.X, lp.Y - th * 0.7, basePt.Z), th * 0.70, dimStyle, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
                    if (lbl != null) texts.Add(lbl); else nLblFail++;
                    if (cnt != null) texts.Add(cnt); else nLblFail++;
                }
                // Tier indices are shown 1-based, so tiers 0 and 2 print as "TIER 1, 3".
                string title = gTiers.Count > 1
                    ? groups[g].Item1 + " (TIER " + string.Join(", ", gTiers.Select(x => x + 1)) + ") - SEAT MAP"
                    : groups[g].Item1 + " - SEAT MAP";
                string stat = $"zones {nInGroup} | seats {g2:N0} | wheelchair {gw2} | 1:{n:0}";
                // The title starts at the top-left inside the margin, one text height below the
                // top margin line, and the stat line sits 1.6 text heights lower.
                var tPt = new Point3d(basePt.X + mg * n, basePt.Y + (wH - mg) * n - th, basePt.Z);
                var d2 = new Point3d(tPt.X, tPt.Y - th * 1.6, basePt.Z);
                var tTitle = AnnotationCommon.MakeText(title, tPt, th, dimStyle, null, null);
                var tStat = AnnotationCommon.MakeText(stat, d2, th, dimStyle, null, null);
                if (tTitle != null) texts.Add(tTitle); else nLblFail++;
                if (tStat != null) texts.Add(tStat); else nLblFail++;
            }
            // Failures are reported once per call as counts rather than one warning per item.
            if (nHatchFail > 0) w.Add(CmapCommon.Warn("WARNING", "M647", $"{nHatchFail} zone hatch(es) failed to build on the sheets."));
            if (nLblFail > 0) w.Add(CmapCommon.Warn("WARNING", "M648", $"{nLblFail} label text(es) failed to build."));
            return (sheets, hatches, regionBdrs, seatCurves, texts, titles);
        }

        /// <summary>
        /// Adds an ERROR warning and returns null data with fresh empty lists, carrying w and a
        /// summary prefixed "SEATMAP-001: " in the nested tuple.
        /// </summary>
        private static (SeatMapData, List<Curve>, List<Hatch>, List<Curve>, List<Curve>, List<GeometryBase>, List<string>, (List<string>, List<string>, List<string>, List<Warning>, string))
            Empty(List<Warning> w, string code, string message, string summary)
        {
            w.Add(CmapCommon.Warn("ERROR", code, message));
            return (null, new List<Curve>(), new List<Hatch>(), new List<Curve>(), new List<Curve>(), new List<GeometryBase>(), new List<string>(),
                (new List<string>(), new List<string>(), new List<string>(), w, "SEATMAP-001: " + summary));
        }

        private sealed partial class SeatMapRun
        {
            private readonly BuildResult brd;
            private readonly string prefix;
            private readonly Point3d origin;
            private readonly string sheetSize;
            private readonly int sheetColumns;
            private readonly int scaleStep;
            private readonly double margin;
            private readonly double gap;
            private readonly DimensionStyle dimStyle;
            private readonly int hatchPatternIndex;
            private readonly bool emitSeatTable;
            private readonly string combineFail;

            // Per-step timing (ms) of the heavy ops, for profiling.
            private long _tkU, _tkRegions, _tkAssign, _tkAddr, _tkBound, _tkWc, _tkSheets, _tkTables;
            // Op counters.
            private int _nBool, _nBoolSkip, _nContains, _nContainsSkip, _nNearestSeat, _nClosestU;
            /// <summary>
            /// Timings of the region-building sub-steps, listed under regions_ms in PerfReport.
            /// </summary>
            private long _tkStrips, _tkFront, _tkVom, _tkCut;
            private int _vFront, _vRear, _nCutFp, _nCutInv, _nAisleAreas;
            private double _worstFpMs;
            private int _vSimpBefore, _vSimpAfter;
            private int _nXCull;
            private long _boolTkMax, _boolTkSum;
            private int _boolN;
            // Pre-intersection clip of boundaries/footprints (ANTLION_SEATMAP_PRECLIP).
            private int _nPreClip, _nPreClipFb, _nPreClipBad;
            private long _vPreBefore, _vPreAfter, _tkPreFull, _tkPreClip;
            private int _zoneHit, _zoneMiss;
            private int _nNearRuns, _nNearSeats, _nFarRuns, _nFarSeats;
            private double _farMaxD;
            private (List<Curve> sheets, List<Hatch> hatches, List<Curve> regionBdrs, List<Curve> seatCurves, List<GeometryBase> texts, List<string> titles) sheetsOut;
            private SeatResult sr;
            public SeatMapRun(BuildResult brd, string prefix, Point3d origin,
                string sheetSize, int sheetColumns, int scaleStep, double margin, double gap,
                DimensionStyle dimStyle, int hatchPatternIndex, bool emitSeatTable, string combineFail)
            {
                this.brd = brd; this.prefix = prefix; this.origin = origin;
                this.sheetSize = sheetSize; this.sheetColumns = sheetColumns; this.scaleStep = scaleStep;
                this.margin = margin; this.gap = gap; this.dimStyle = dimStyle;
                this.hatchPatternIndex = hatchPatternIndex; this.emitSeatTable = emitSeatTable; this.combineFail = combineFail;
            }

            // ANTLION_SEATMAP_DUMPROW: row to dump, -1 when unset or not a number.
            private int DumpRow
            {
                // Re-read from the environment on every access, not cached.
                get
                {
                    int v;
                    return int.TryParse(Environment.GetEnvironmentVariable("ANTLION_SEATMAP_DUMPROW"), out v) ? v : -1;
                }
            }
            /// <summary>
            /// Only the exact string "1" enables the dump.
            /// </summary>
            private bool SeatDumpOn => Environment.GetEnvironmentVariable("ANTLION_SEATMAP_DUMP") == "1";
            private static double RegionFarTol => Units.L(100);

            /// <summary>
            /// One-line profile appended to the run info. zone_cache reads "hit" when every lookup
            /// hit, "partial" when some did, and "miss(new_brd)" when none did; the average bool
            /// time is 0 when no boolean ops were timed.
            /// </summary>
            private string PerfReport() => $" | perf_ms: u={Ms(_tkU):F0} regions={Ms(_tkRegions):F0} assign={Ms(_tkAssign):F0} addr={Ms(_tkAddr):F0} bound={Ms(_tkBound):F0} wc={Ms(_tkWc):F0} sheets={Ms(_tkSheets):F0} tables={Ms(_tkTables):F0} | ops: bool={_nBool}/skip={_nBoolSkip}({Pct(_nBool,_nBoolSkip)}) contains={_nContains}/skip={_nContainsSkip}({Pct(_nContains,_nContainsSkip)}) nearseat={_nNearestSeat} closestu={_nClosestU} | regions_ms: strips={Ms(_tkStrips):F0} front={Ms(_tkFront):F0} vom={Ms(_tkVom):F0} cut={Ms(_tkCut):F0} ring_verts: front={_vFront} rear={_vRear} cut_fp={_nCutFp}(inv={_nCutInv}) aisle_areas={_nAisleAreas} simp={_vSimpBefore}->{_vSimpAfter} xcull={_nXCull} worst=[{_cutWorst}]" +
                    $" bool_ms: max={Ms(_boolTkMax):F0} avg={(_boolN > 0 ? Ms(_boolTkSum) / _boolN : 0):F0} n={_boolN} | preclip={(PreClipOn ? PreClipMode : "off")} used={_nPreClip} fb={_nPreClipFb} bad={_nPreClipBad} verts={_vPreBefore}->{_vPreAfter} clip_ms={Ms(_tkPreClip):F0} full_ms={Ms(_tkPreFull):F0} | zone_cache={(_zoneMiss == 0 && _zoneHit > 0 ? "hit" : _zoneHit > 0 ? "partial" : "miss(new_brd)")} {_zoneHit}/{_zoneHit + _zoneMiss}";

            private int nSeat;

            // tier -> row -> seat indices.
            private Dictionary<int, Dictionary<int, List<int>>> byTierRow = new();

            private List<SeatMapZone> zones = new();
            private List<List<Run>> zoneRuns = new();
            private List<Curve> zoneRegions = new();
            // region -> its hole curves, keyed by reference.
            private readonly Dictionary<Curve, List<Curve>> regionHoles = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            private List<double> zoneStartU = new();

            private readonly Dictionary<int, List<Polyline>> tierRings = new();
            private readonly HashSet<int> tierAngleRows = new();
            private readonly Dictionary<int, (double ac, bool splits, double R)> tierFrame = new();
            private readonly List<(SeatMapZone z, int row, double off)> rowZMismatch = new();
            private List<string> seatTable = new(), report = new();
            private string bndNote;

            private List<string> zoneTable;
            private string info = "";
            private List<Warning> w = new();
            private string _orphanNote = "", _rowNote = "", _seatDump = "", _orphanPlan = "", _cutWorst = "";
            private readonly List<string> _tierInfo = new(), _idxNote = new(), _gapNote = new(), _layerNote = new();
            private int _nHoles, nRowUnknown, nAngleFallbackRows, nRegionFallbackTiers, nUnionFail, nBandDropped;
            private int[] layerOf;
            private int nLayerMerged, nLayerMergeFail;
            private readonly SortedSet<int> _farTiers = new();
            private int nWcUnits, nWcOtherTier, nWcNoData;

            private string pfx;
            private double seatW, seatD, aisleW, gapThreshold;

            private SeatMapData smd;
        }
    }
}
