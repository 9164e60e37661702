/*
 * Lays out a stepped stand section tier by tier and works out each row's riser so a requested
 * minimum C-value is met, within a minimum and maximum riser snapped to a step grid. RunSection001
 * checks the inputs, gets a frame from SheetGeo, and walks the tiers front to back, carrying the
 * last top corner of each built tier forward as the next tier's start. Each tier's 3D tread lines
 * go to Section002Logic, which returns the stands, sight rays, buried sight lines and isoptic
 * points. The returned curves, points and tread lines are then folded flat onto the sheet, while
 * the stands stay in 3D. Problems are reported as coded warnings rather than exceptions, and
 * timings are collected into a perf string.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public static class Section001Logic
    {
        /// <summary>
        /// Tolerance used by CeilStep and FloorStep so exact grid multiples are not pushed a step
        /// by float noise, and as the smallest eye distance from the focal point that the riser
        /// formula accepts.
        /// </summary>
        private const double Eps = 1e-9;

        /// <summary>
        /// Grid used when riserStepIn is zero or negative.
        /// </summary>
        public static double RiserStepDefault => Units.Norm(10.0, 0.5);

        /// <summary>
        /// Target C-value for any tier when minCValue is null or empty.
        /// </summary>
        public static double MinCDefault => Units.Norm(90.0, 3.5);

        /// <summary>
        /// Where the focal point comes from: the wired port wins, then Field Info,
        /// otherwise there is none. The build uses
        /// <c>focalPointIn ?? fieldInfo?.focal_point</c>.
        /// </summary>
        public static string FocalSource(FieldInfo fieldInfo, Point3d? focalPointIn)
        {
            if (focalPointIn != null) { return "port"; }
            return fieldInfo?.focal_point != null ? "field_info" : "none";
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the timer's tick rate, so results do not
        /// depend on the platform's tick length.
        /// </summary>
        private static double Ms(long ticks)
            => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Build the sectioned stand.
        ///
        /// <p>Tiers are filled front to back. Tier 0 starts at the wired start
        /// line; every later tier
        /// is shifted by the inputs' step back / step up. Within a tier every
        /// row's riser is worked out in one closed-form pass
        /// so the C-value reaches at least the value asked for, with the riser
        /// clamped to its min..max range. The rows are handed to Section002Logic as 3D lines
        /// and the stand goes out on its own plane, folded flat for the sheet.</p>
        /// </summary>
        public static (
            List<StandSection> stands, List<AutoTierResult> results,
            List<Curve> isopticLines, List<Curve> sightLines,
            List<Point3d> points, List<string> log, List<Warning> warnings,
            string perfMsg) RunSection001(
            FieldInfo fieldInfo, Point3d? focalPointIn, Curve? outlinePolyline,
            List<double> frontTread, List<double> otherTread,
            List<int> rowsPerTier, List<double> tierGapH, List<double> tierGapV,
            List<double> minCValue, double riserMin, double riserMax,
            double eyeH, double eyeV, double? firstTreadHeight, double? startDistance,
            double slabT, bool flipX = false, double riserStepIn = 0.0)
        {
            // perfInvTicks sums the riser pass of every built tier, and perfSecTicks sums the
            // Section002Logic calls. Both feed the breakdown in perfMsg.
            var perfTotalSw = Stopwatch.StartNew();
            long perfInvTicks = 0;
            long perfSecTicks = 0;

            var log = new List<string>();
            // The early-exit tuple shares these log and warning lists, so an error return still
            // carries every message added up to that point.
            var warnings = new List<Warning>();
            (
                List<StandSection>, List<AutoTierResult>, List<Curve>, List<Curve>,
                List<Point3d>, List<string>, List<Warning>, string) none = (
                new List<StandSection>(), new List<AutoTierResult>(),
                new List<Curve>(), new List<Curve>(), new List<Point3d>(),
                log, warnings, "perf_ms: n/a");

            // Zero only when all three lists are null or empty. Shorter lists are stretched by
            // Pick repeating their last value.
            int n = TierCountOf(frontTread, otherTread, rowsPerTier);
            if (n == 0)
            {
                warnings.Add(W("ERROR", "S101",
                    "Nothing to build. Wire Front Treads, Other Treads and Rows Per Tier - one value per tier."));
                return none;
            }

            // Same precedence as FocalSource: the wired point first, then the Field Info point.
            Point3d? focal = focalPointIn ?? fieldInfo?.focal_point;
            if (focal == null)
            {
                warnings.Add(W("ERROR", "S102",
                    "No focal point. Wire Focal Point, or a Field Info that has one."));
                return none;
            }
            if (outlinePolyline == null && startDistance == null)
            {
                warnings.Add(W("ERROR", "S103",
                    "Nothing to start from. Wire Base Line, or set Start Distance to how far the first step " +
                    "sits in front of the focal point if you are just trying out a section before the plan exists."));
                return none;
            }

            // A null frame ends the build with the empty result.
            var frame = SheetGeo.Frame(fieldInfo, focal, outlinePolyline, warnings, startDistance);
            if (frame == null) { return none; }

            Point3d focalWorld = frame.focal;
            // Tier offsets and eye offsets are projected onto xa, while heights always use world
            // Z, whatever the frame's orientation.
            Vector3d xa = frame.x_axis;     // section horizontal (Other Treads are measured along it)
            Vector3d za = Vector3d.ZAxis;   // section vertical   (risers, eye height)

            // flatXf is applied only after all tiers are built. Section002Logic has to see the 3D
            // geometry first. The packed form is stored on each stand's metadata.
            var flatXf = SheetGeo.FlattenToXy(frame, flipX);
            string packXform = SheetGeo.PackXform(flatXf);

            double riserStep = riserStepIn > 0.0 ? riserStepIn : RiserStepDefault;
            // The hint is raised whenever the fallback grid is used, including when the parameter
            // is left at its default of 0.
            if (riserStepIn <= 0.0)
            {
                warnings.Add(W("HINT", "S118",
                    $"Riser Step must be above 0 (got {Units.Fmt(riserStepIn)}) - risers were rounded up to " +
                    $"the default {Units.Fmt(riserStep)} grid."));
            }
            // Negative minimums count as 0 and are rounded up to the grid. For example, riserMin
            // 25 on a 10 grid gives 30, and riserMin 0 gives 0, which the next check raises to 10.
            double minRiser = Math.Max(CeilStep(Math.Max(riserMin, 0.0), riserStep), 0.0);
            if (minRiser < riserStep)
            {
                warnings.Add(W("INFO", "S116",
                    $"Minimum Riser ({Units.Fmt(riserMin)}) is below one Riser Step ({Units.Fmt(riserStep)}). " +
                    "A row never rises by less than one step, so that is the floor."));
                minRiser = riserStep;
            }
            // riser_max == 0 means "no upper limit" (a sloped field may need
            // a short first step that no fixed maximum can supply).
            double maxRiser = riserMax > 0.0 ? FloorStep(riserMax, riserStep) : double.PositiveInfinity;
            // For example, min 30 and max 25 on a 10 grid: max floors to 20, which is below 30, so
            // both become 30. After this, maxRiser >= minRiser always holds.
            if (maxRiser < minRiser)
            {
                warnings.Add(W("WARNING", "S104",
                    $"Maximum Riser ({Units.Fmt(riserMax)}) is below Minimum Riser ({Units.Fmt(riserMin)}), " +
                    "so Minimum Riser was used for both."));
                maxRiser = minRiser;
            }

            CheckGapCount(tierGapH, "Tier Step Back", n, warnings);
            CheckGapCount(tierGapV, "Tier Step Up", n, warnings);

            var firstTopLine = frame.anchor;
            if (firstTreadHeight != null)
            {
                // The frame's own height of the start line above the field. The anchor is shifted
                // by the difference, so an anchor 500 above ref_z with firstTreadHeight 800 moves
                // up 300.
                double defaultHeight = frame.anchor.Z - frame.ref_z;
                firstTopLine = frame.anchor + za * (firstTreadHeight.Value - defaultHeight);
                warnings.Add(W("INFO", "S115",
                    $"The first step was set to {Units.Fmt(firstTreadHeight.Value)} above the field, " +
                    $"moving it {Units.Fmt(firstTreadHeight.Value - defaultHeight)} from the base line."));
            }

            var stands = new List<StandSection>();
            var results = new List<AutoTierResult>();
            // Filled as flat point pairs. Kept as points so each one can be transformed in place
            // later.
            var isoLines = new List<Point3d>();             // 3D line pairs A0,A1,B0,B1,...
            var tierSightLines = new List<Curve>();         // final eye rays - live view overlay
            var buriedLines = new List<Curve>();            // sight cut at the next tread
            // prevTopCorner is the last tread corner of the most recent tier that was built, and
            // prevTierIdx is that tier's index. Together they detect a skipped tier.
            Point3d? prevTopCorner = null;
            int prevTierIdx = -1;

            for (int t = 0; t < n; t++)
            {
                var tierSw = Stopwatch.StartNew();
                // Per-tier values come through Pick and PickI, so a short list repeats its last
                // entry, and an empty list falls back to the default given here.
                double frontT = Pick(frontTread, t, 0.0);
                double otherT = Pick(otherTread, t, 0.0);
                int rows = PickI(rowsPerTier, t, 0);
                double wantC = Pick(minCValue, t, MinCDefault);
                string tierLabel = "tier_" + t;

                // A skipped tier leaves prevTopCorner unchanged, so the next tier is measured from
                // the last tier that was built and gets an S117 warning.
                if (rows < 2)
                {
                    warnings.Add(W("ERROR", "S105",
                        $"Tier {t + 1} asks for {rows} row(s). A section needs at least 2 - the riser is what " +
                        "this component works out."));
                    continue;
                }
                if (frontT <= 0.0 || otherT <= 0.0)
                {
                    warnings.Add(W("ERROR", "S106",
                        $"Tier {t + 1} has a tread depth of zero or less (front {Units.Fmt(frontT)}, rest {Units.Fmt(otherT)}). " +
                        "Both must be positive."));
                    continue;
                }

                // Tier start: the wired start line for the first tier; otherwise
                // the previous tier's top corner shifted by the step back / up.
                Point3d treadStart;
                if (t == 0) { treadStart = firstTopLine; }
                else if (prevTopCorner != null)
                {
                    // Gap entry t-1 is the gap between tier t and tier t+1 (1-based), matching the
                    // counting described in the S114 hint.
                    treadStart = prevTopCorner.Value
                        + xa * Pick(tierGapH, t - 1, 0.0)
                        + za * Pick(tierGapV, t - 1, 0.0);
                    if (prevTierIdx != t - 1)
                    {
                        warnings.Add(W("WARNING", "S117",
                            $"Tier {t + 1} was measured from tier {prevTierIdx + 1} because tier {t} could not be built - " +
                            "it sits one tier lower than asked. Fix tier " + t + " first."));
                    }
                }
                else
                {
                    treadStart = firstTopLine;
                    warnings.Add(W("WARNING", "S113",
                        $"Tier {t + 1} had no tier below it to measure from - it was placed on the start line instead."));
                }

                var res = new AutoTierResult
                {
                    tier_index = t, tier_label = tierLabel, row_count = rows, min_c_target = wantC
                };
                Point3d rowStart = treadStart;
                Point3d topCorner = rowStart;
                double tierMinC = double.PositiveInfinity;

                // Each row adds one tread line. Only the first rows-1 rows get a riser, so risers
                // and c_values end up one shorter than tread_lines.
                for (int i = 0; i < rows; i++)
                {
                    double tread = (i == 0) ? frontT : otherT;    // front row may be deeper
                    topCorner = rowStart + xa * tread;            // step top corner
                    res.tread_lines.Add(new LineCurve(rowStart, topCorner));
                    if (i == rows - 1) { break; }                 // last row: tread only

                    // Eye position of this row relative to the focal point;
                    // the next row looks over this row's tread edge.
                    Vector3d eyeRel = topCorner - xa * eyeH + za * eyeV - focalWorld;
                    double tF = eyeRel * xa;       // focal -> eye, along section
                    double hF = eyeRel * za;       // vertical, focal -> eye
                    double t2 = otherT;            // horizontal: eye to the sighted tread edge

                    double auto;
                    // The formula divides by tF. An eye at or behind the focal point has no
                    // meaningful riser, so the minimum is used. The clamp counters do not count
                    // this case.
                    if (tF <= Eps)
                    {
                        warnings.Add(W("WARNING", "S108",
                            $"Tier {t + 1} row {i}: the eye sits {Units.Fmt(tF)} from the focal " +
                            "point along the section, so the riser could not be worked out. Minimum Riser was " +
                            "used. Check the focal point and the start line direction."));
                        auto = minRiser;
                    }
                    else
                    {
                        // Solves hasC = wantC for the riser and rounds up to the grid. For
                        // example, with wantC 90, hF 1000, tF 10000, t2 800 and a step of 10: 1090
                        // * 10800 / 10000 - 1000 = 177.2, which rounds up to 180.
                        auto = CeilStep(((wantC + hF) * (tF + t2) / tF) - hF, riserStep);
                    }
                    // Because maxRiser >= minRiser, at most one clamp applies to a row, so
                    // clamped_min and clamped_max never count the same riser.
                    if (auto < minRiser) { auto = minRiser; res.clamped_min++; }
                    if (auto > maxRiser) { auto = maxRiser; res.clamped_max++; }

                    // C actually held by the final riser - below the target
                    // only where the riser was capped at the maximum.
                    double hasC = tF * (auto + hF) / (tF + t2) - hF;
                    res.risers.Add(auto);
                    res.c_values.Add(Math.Round(hasC, 6));
                    if (hasC < tierMinC) { tierMinC = hasC; }
                    // The 1e-6 margin keeps rounding noise from counting a row that meets the
                    // target as short.
                    if (hasC < wantC - 1e-6) { res.below_min_c++; }

                    // The next row starts straight above this row's top corner, with no horizontal
                    // offset between a riser and the tread it carries.
                    rowStart = topCorner + za * auto;             // next row starts a riser up
                }

                prevTopCorner = topCorner;
                prevTierIdx = t;
                // Read right after the row loop, so this covers only the riser pass, not the
                // Section002Logic call.
                perfInvTicks += tierSw.ElapsedTicks;

                // S109 replaces S110: capped rows are only called harmless when no row fell short.
                // S111 is reported independently of both.
                if (res.below_min_c > 0)
                {
                    warnings.Add(W("WARNING", "S109",
                        $"Tier {t + 1}: {res.below_min_c} row(s) could not reach the minimum C-value of " +
                        $"{Units.Fmt(wantC)} because the riser hit Maximum Riser ({Units.Fmt(riserMax)}) - " +
                        $"the worst is {Units.Fmt(tierMinC)}. Raise Maximum Riser, deepen the " +
                        "treads, or accept the shortfall."));
                }
                else if (res.clamped_max > 0)
                {
                    warnings.Add(W("INFO", "S110",
                        $"Tier {t + 1}: {res.clamped_max} riser(s) were capped at Maximum Riser and the minimum C-value " +
                        "still holds."));
                }
                if (res.clamped_min > 0)
                {
                    warnings.Add(W("INFO", "S111",
                        $"Tier {t + 1}: {res.clamped_min} riser(s) were raised to Minimum Riser - those rows get more " +
                        "C-value than asked for."));
                }

                // Hand the tier to Section002Logic as open 3D lines.
                var perfSec2 = Stopwatch.StartNew();
                var sec002 = new Section002Logic();
                // The tread lines are still 3D at this point. firstTreadHeight is null because the
                // rows are already placed at their final heights.
                var chain = sec002.RunSection002(
                    res.tread_lines, fieldInfo, focalWorld, outlinePolyline,
                    eyeH: eyeH, eyeV: eyeV, firstTreadHeight: null,
                    slabTIn: slabT, positionsFinal: true);
                perfSecTicks += perfSec2.ElapsedTicks;
                // Tuple items used: 1 is the stands, 3 the isoptic point pairs, 4 the sight rays,
                // 5 the buried sight lines, and 7 the warnings.
                warnings.AddRange(chain.Item7);
                isoLines.AddRange(chain.Item3);         // A,B point pairs for section 003
                tierSightLines.AddRange(chain.Item4);   // final eye rays
                buriedLines.AddRange(chain.Item5);      // sight cut at the next tread - the fail view

                foreach (var stand in chain.Item1)
                {
                    stand.metadata["tier_id"] = tierLabel;
                    stand.metadata["producer_component"] = "STD-SECTION-001";
                    stand.metadata["display_flatten_xform"] = packXform;
                    // Overwrites the stand's value with this tier's target.
                    stand.min_c_value = wantC;   // what the riser was worked out against
                    foreach (var row in stand.rows) { row.tier_label = tierLabel; }
                }
                stands.AddRange(chain.Item1);
                results.Add(res);
                log.Add($"tier {t}: rows={rows} T={F(frontT)}/{F(otherT)} min_c={F(wantC)} " +
                        $"N={FRange(res.risers)} C={FRange(res.c_values)} " +
                        $"clamp(min/max)={res.clamped_min}/{res.clamped_max} short={res.below_min_c}");
            }

            // Every tier was skipped, so the per-tier warnings are returned with the empty result.
            if (stands.Count == 0)
            {
                warnings.Add(W("ERROR", "S112", "No section could be built. Check the tier values above."));
                return none;
            }

            // Bring the stand and its sight lines to the sheet (Stand Sections
            // stay 3D for section 003, so they are rotated, not replaced).
            var perfFlatSw = Stopwatch.StartNew();
            for (int i = 0; i < tierSightLines.Count; i++)
            {
                // Each curve is duplicated before it is transformed, and the copy replaces the
                // list entry instead of the curve from Section002Logic being moved in place.
                var tight = tierSightLines[i].DuplicateCurve();
                tight.Transform(flatXf);
                tierSightLines[i] = tight;
            }
            for (int i = 0; i < buriedLines.Count; i++)
            {
                var tight = buriedLines[i].DuplicateCurve();
                tight.Transform(flatXf);
                buriedLines[i] = tight;
            }
            for (int i = 0; i < isoLines.Count; i++)
            {
                // Point3d is a struct, so the transformed copy has to be written back into the
                // list.
                var p = isoLines[i];
                p.Transform(flatXf);
                isoLines[i] = p;
            }
            foreach (var res in results)
            {
                // The tread lines are flattened only here, after Section002Logic has used them in
                // 3D.
                for (int k = 0; k < res.tread_lines.Count; k++)
                {
                    var ln = res.tread_lines[k].DuplicateCurve();
                    ln.Transform(flatXf);
                    res.tread_lines[k] = ln;
                }
            }
            long perfInvFlatTicks = perfFlatSw.ElapsedTicks;

            log.Add($"tiers={results.Count}/{n} riser_step={F(riserStep)} " +
                    $"riser_range={F(minRiser)}..{(double.IsInfinity(maxRiser) ? "inf" : F(maxRiser))} " +
                    $"eye_h={F(eyeH)} eye_v={F(eyeV)} anchor=({F(frame.anchor.X)},{F(frame.anchor.Y)},{F(frame.anchor.Z)}) " +
                    $"display=folded_on_axis{(flipX ? " flip_side=on" : "")} (Stand Sections stay 3D)");

            double pTot = Ms(perfTotalSw.ElapsedTicks);
            double pInv = Ms(perfInvTicks);
            double pSec = Ms(perfSecTicks);
            double pInvFlat = Ms(perfInvFlatTicks);
            // "other" is the total time minus the measured parts, floored at 0.
            string perfMsg = $"perf_ms: inv={pInv:F0} sec={pSec:F0} flat={pInvFlat:F0} other={Math.Max(0, pTot - pInv - pSec - pInvFlat):F0} total={pTot:F0} " +
                             $"[tiers={results.Count} rows={stands.Sum(s => s.rows?.Count ?? 0)}]";

            return (stands, results, tierSightLines, buriedLines, isoLines, log, warnings, perfMsg);
        }

        /// <summary>
        /// Treats a null list as empty.
        /// </summary>
        private static int N<T>(List<T>? l) => l == null ? 0 : l.Count;

        /// <summary>The build's tier count: the longest tier list wins.</summary>
        public static int TierCountOf(List<double>? frontTread, List<double>? otherTread,
            List<int>? rowsPerTier)
            => Math.Max(Math.Max(N(frontTread), N(otherTread)), N(rowsPerTier));

        private static double Pick(List<double>? l, int i, double dflt)
            => (l == null || l.Count == 0) ? dflt : l[Math.Min(Math.Max(i, 0), l.Count - 1)];

        private static int PickI(List<int>? l, int i, int dflt)
            => (l == null || l.Count == 0) ? dflt : l[Math.Min(Math.Max(i, 0), l.Count - 1)];

        private static void CheckGapCount(List<double>? l, string portName, int tierCount, List<Warning> warnings)
        {
            int given = N(l);
            int gaps = Math.Max(tierCount - 1, 0);
            // No values, a single value applied to every gap, or exactly one value per gap all
            // pass silently. For example, 4 tiers with 2 values leaves 1 gap filled by repetition,
            // and this hint is added.
            if (given == 0 || given == 1 || given == gaps) { return; }
            string how = given > gaps
                ? $"The first {gaps} were used and the rest were ignored."
                : $"The last value was repeated to fill the remaining {gaps - given} gap(s).";
            warnings.Add(W("HINT", "S114",
                $"{portName} has {given} values, but {tierCount} tiers have only {gaps} gaps between them - " +
                "a gap sits between two tiers, so there is always one fewer. " + how +
                " Counting starts at the gap between tier 1 and tier 2. To lift the whole stand off the " +
                "field instead, use First Tread Height."));
        }

        /// <summary>
        /// For example, CeilStep(20, 10): (20 - 1e-9) / 10 rounds up to 2, giving 20 rather than
        /// 30.
        /// </summary>
        private static double CeilStep(double v, double step) => Math.Ceiling((v - Eps) / step) * step;

        /// <summary>
        /// For example, FloorStep(29.9999999999, 10) gives 30, because Eps lifts the value over the
        /// boundary before rounding down.
        /// </summary>
        private static double FloorStep(double v, double step) => Math.Floor((v + Eps) / step) * step;

        /// <summary>
        /// Up to three decimals in invariant culture, so log lines read the same on any locale. For
        /// example, 1.23456 becomes "1.235".
        /// </summary>
        private static string F(double d) => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        private static string FRange(List<double> l)
            => l.Count == 0 ? "-" : F(l.Min()) + ".." + F(l.Max());

        /// <summary>
        /// Builds a warning with a severity level such as ERROR, WARNING, INFO or HINT, plus a code
        /// and a message.
        /// </summary>
        private static Warning W(string level, string code, string message)
            => new Warning { level = level, code = code, message = message };
    }
}
