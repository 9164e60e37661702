/*
 * Computes the descent between seating tiers for the vom types and checks the headroom over it.
 * Tread heights come from TreadZ, measured from a tier's focal point along the section plane's Y
 * axis. GateAuto derives the drop from the gap between the lower tier's last tread and this tier's
 * start tread, while GateDrop accepts a drop given by the user. MakePlan turns a drop into a Plan
 * of ramp or stair flights split by flat mid-landings, and Plan.DropAt gives how far the descent
 * has fallen at any run distance. EndNeed walks the treads after the start, compares each tread's
 * underside with the descent floor below it, and picks the end tread along with diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>Unified descent geometry for the Vom "Type" modes: Type 1 continuous slopes,
    /// Type 2 stepped (following the tiers' headroom), Type 3 a stair with a specified drop,
    /// Type 4 a ramp with a specified drop.</summary>
    internal static class VomitoryDescent
    {
        /// <summary>
        /// MaxRiser and MinGoing set every stair plan's riser ceiling and tread going. The
        /// FlightMaxRise values cap how much drop one flight takes before MakePlan adds a
        /// mid-landing, and the MidLandDepth values are its fallback landing depths.
        /// </summary>
        public static double MaxRiser => Units.Norm(180, 7);
        public static double MinGoing => Units.Norm(280, 11);
        public static double MaxStairRise => Units.L(2400);
        public static double StairClearanceDefault => Units.Norm(2100, 80);
        public static double FlightMaxRiseStair => Units.Norm(3000, 144);
        public static double FlightMaxRiseRamp => Units.Norm(750, 30);
        public static double MidLandDepthStair => Units.Norm(1200, 48);
        public static double MidLandDepthRamp => Units.Norm(1500, 60);
        /// <summary>
        /// Slope is run per unit of drop: MakePlan sets a ramp flight's length to its drop times
        /// this value, so 12 gives 1:12.
        /// </summary>
        public const double RampSlopeDefault = 12.0;
        public const double RampSlopeSteepWarn = 12.0;

        public const int Type1 = 1, Type2 = 2, Type3 = 3, Type4 = 4;

        /// <summary>
        /// Type 1 has no drop; IsUserDrop marks Types 3 and 4 as taking their drop from the user
        /// rather than from the tiers.
        /// </summary>
        public static bool HasDrop(int t) { return t == Type2 || t == Type3 || t == Type4; }
        public static bool IsUserDrop(int t) { return t == Type3 || t == Type4; }
        public static bool IsRamp(int t) { return t == Type4; }
        /// <summary>
        /// Any value other than 2, 3 or 4, including Type1, reports as BASIC.
        /// </summary>
        public static string KindName(int t)
        {
            switch (t)
            {
                case Type2: return "STEPPED_AUTO";
                case Type3: return "STAIR";
                case Type4: return "RAMP";
                default: return "BASIC";
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator fixed in the info strings whatever the
        /// machine's locale.
        /// </summary>
        private static string F(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }

        // ---------- tier tread heights ----------

        public static List<double> TreadZ(List<StandSection> sections, int ti, out Point3d focal)
        {
            // focal stays at the origin whenever null is returned, so callers must test the list,
            // not the point.
            focal = Point3d.Origin;
            if (sections == null || ti < 0 || ti >= sections.Count) return null;
            var sec = sections[ti];
            if (sec?.rows == null || sec.rows.Count == 0) return null;
            // Without a focal curve or a resolvable focal point there is no reference height, so
            // null is returned.
            var f = sec.focal_curve == null ? (Point3d?)null : SectionBehavior.GetFocalPointAtPlane(sec.focal_curve, sec.section_plane, 0);
            if (!f.HasValue) return null;
            focal = f.Value;
            var yAxis = sec.section_plane.YAxis;
            var zs = new List<double>();
            // Each height is the nosing's offset from the focal point projected onto the section
            // plane's Y axis, with one entry per row in row order.
            foreach (var r in sec.rows) zs.Add(Vector3d.Multiply(r.nosing_point - f.Value, yAxis));
            return zs;
        }

        // ---------- Type 2 gate ----------

        public static (bool ok, double d, string info) GateAuto(List<StandSection> sections, int ti, int st)
        {
            // Tier 0 has no lower tier to measure a gap against.
            if (ti <= 0) return (false, 0, "no lower (continuous) tier — use a specified-drop type (Vom Type Mode 3/4)");
            var zLow = TreadZ(sections, ti - 1, out var focal);
            // This second call overwrites focal, so the horizontal checks below measure both
            // nosings from this tier's focal point.
            var zMid = TreadZ(sections, ti, out focal);
            if (zLow == null || zLow.Count == 0 || zMid == null || zMid.Count == 0)
                return (false, 0, $"tier {ti}/{ti + 1} tread heights unresolved");
            var low = sections[ti - 1]; var mid = sections[ti];
            if (low?.rows == null || low.rows.Count == 0 || mid?.rows == null || mid.rows.Count == 0) return (false, 0, "no rows");
            int lastT = low.rows.Count - 1;
            // st is clamped into this tier's rows, so an out-of-range start falls back to its
            // first or last tread.
            int stC = Math.Max(0, Math.Min(st, mid.rows.Count - 1));
            // d is the rise from the lower tier's last tread to this tier's start tread; for
            // example, heights 2400 and 4000 give d=1600.
            double d = zMid[Math.Max(0, Math.Min(st, zMid.Count - 1))] - zLow[zLow.Count - 1];
            // A gap at or below Units.L(1) means the tiers are level or overlapping, so no descent
            // can be built.
            if (d <= Units.L(1)) return (false, d, "level gap d=" + Units.Fmt(d) + " is zero or below (the lower tier's last tread is at or above this one)");
            if (d > MaxStairRise) { var (m, lm) = Units.FmtPair(d, MaxStairRise); return (false, d, $"level gap d={m} > limit {lm}"); }
            // HD is the plan (XY) distance to the focal point, ignoring Z.
            double HD(Point3d p) { return Math.Sqrt((p.X - focal.X) * (p.X - focal.X) + (p.Y - focal.Y) * (p.Y - focal.Y)); }
            double hLow = HD(low.rows[lastT].nosing_point);
            double hMid = HD(mid.rows[stC].nosing_point);
            // The start tread must lie farther out in plan than the lower tier's last tread;
            // otherwise the gate fails even when d is in range.
            if (hMid <= hLow) { var (ml, lml) = Units.FmtPair(hLow, hMid); return (false, d, $"this tier's first tread is not farther from the focal point (lower {ml} >= this tier {lml})"); }
            return (true, d, $"d={d:F0}{Units.Label}, focal horizontal {hLow:F0}->{hMid:F0}{Units.Label}");
        }

        public static (bool ok, double d, string info) GateDrop(double drop, int ti)
        {
            // Only a drop above Units.L(1) passes, and it is returned as d unchanged.
            if (drop <= Units.L(1)) return (false, 0, $"Vom Drops (tier {ti + 1}) not set / 0 — give the drop in {Units.Label}");
            return (true, drop, $"specified d={drop:F0}{Units.Label}");
        }

        // ---------- plan ----------

        public readonly struct Seg
        {
            public readonly double len;       // run length of this part
            /// <summary>
            /// Drop already taken at the segment's start and end, measured from the descent top;
            /// they are equal for a flat landing (slope false).
            /// </summary>
            public readonly double drop0, drop1;
            public readonly bool slope, stair; // stair = a flight of treads
            public readonly int steps;        // tread count of a stair flight
            public Seg(double len, double drop0, double drop1, bool slope, bool stair, int steps = 0)
            { this.len = len; this.drop0 = drop0; this.drop1 = drop1; this.slope = slope; this.stair = stair; this.steps = steps; }
        }

        /// <summary>
        /// A ramp or stair layout whose segs run in order from the descent top; run is their total
        /// length.
        /// </summary>
        public sealed class Plan
        {
            public bool ramp;
            public double delta, run, riser, going, slope, midDepth;
            public int steps, flights;
            public List<Seg> segs = new List<Seg>();
            public List<int> flightSteps = new List<int>();
            /// <summary>
            /// s is the distance along the run from the top. While walking segs, a holds each
            /// segment's start, and the 1e-6 lets a point on a boundary belong to the earlier
            /// segment. Past the last segment the full delta applies.
            /// </summary>
            public double DropAt(double s)
            {
                if (s <= 0) return 0;
                double a = 0;
                foreach (var g in segs)
                {
                    if (s <= a + g.len + 1e-6)
                    {
                        double u = s - a;
                        if (!g.slope) return g.drop0;
                        // A stair drops a whole riser as soon as a tread is entered: with going
                        // 280 and riser 150, u=1 gives drop0+150 and u=281 gives drop0+300, capped
                        // at the flight's drop1.
                        if (g.stair) return Math.Min(g.drop1, g.drop0 + Math.Ceiling(Math.Max(0, u) / going) * riser);
                        // A ramp falls 1 per slope units of run, so slope 12 and u=600 give a drop
                        // of 50, capped at drop1; the 1e-9 guards against a zero slope.
                        return g.drop0 + Math.Min(g.drop1 - g.drop0, u / Math.Max(1e-9, slope));
                    }
                    a += g.len;
                }
                return delta;
            }
            public string Describe()
            {
                var sb = new StringBuilder();
                sb.Append(ramp ? "ramp 1:" + F(slope, "0.##") : $"stair {steps} steps x riser {F(riser, "0")} going {F(going, "0")}");
                sb.Append($" · d={F(delta, "0")}{Units.Label} · run={F(run, "0")}{Units.Label}");
                // The mid-landing count is flights-1, and the per-flight step split is appended
                // only for stairs with more than one flight.
                if (flights > 1) sb.Append($" · {flights} flights ({flights - 1} mid-landing(s) x depth {F(midDepth, "0")}{Units.Label})");
                if (!ramp && flightSteps.Count > 1) sb.Append($" [steps {string.Join("/", flightSteps)}]");
                return sb.ToString();
            }
        }

        /// <summary>Build the plan for a given drop <paramref name="delta"/>.</summary>
        public static Plan MakePlan(bool ramp, double delta, double rampSlope, bool midLanding, double midLandD)
        {
            // A negative drop is treated as 0.
            var p = new Plan { ramp = ramp, delta = Math.Max(0, delta) };
            double cap = ramp ? FlightMaxRiseRamp : FlightMaxRiseStair;
            // A landing depth of Units.L(1) or less falls back to the type's default.
            p.midDepth = midLandD > Units.L(1) ? midLandD : (ramp ? MidLandDepthRamp : MidLandDepthStair);
            if (ramp)
            {
                p.slope = rampSlope > 0.1 ? rampSlope : RampSlopeDefault;
                // Without mid-landings a ramp is one flight whatever its drop; with them, a drop
                // of 1600 and a cap of 750 give 3 flights of 533.3 each.
                p.flights = midLanding ? Math.Max(1, (int)Math.Ceiling(p.delta / cap)) : 1;
                double perF = p.delta / p.flights;
                double dStart = 0;
                for (int i = 0; i < p.flights; i++)
                {
                    // The last flight ends exactly at delta, so rounding in perF cannot leave a
                    // residue.
                    double dEnd = i == p.flights - 1 ? p.delta : dStart + perF;
                    p.segs.Add(new Seg((dEnd - dStart) * p.slope, dStart, dEnd, true, false));
                    dStart = dEnd;
                    // Landings go between flights only, and each holds the drop reached so far.
                    if (i < p.flights - 1) p.segs.Add(new Seg(p.midDepth, dStart, dStart, false, false));
                }
            }
            else
            {
                // Uses the fewest steps whose riser stays within MaxRiser. The 1e-9 stops an exact
                // multiple from adding a step, and a zero drop still yields one step of riser 0.
                p.steps = Math.Max(1, (int)Math.Ceiling(p.delta / MaxRiser - 1e-9));
                p.riser = p.delta / p.steps;
                p.going = MinGoing;
                // Steps per flight is how many risers fit under the cap; the Units.L(1) floor
                // avoids dividing by a zero riser.
                int perF = midLanding ? Math.Max(1, (int)Math.Floor(cap / Math.Max(Units.L(1), p.riser))) : p.steps;
                p.flights = Math.Max(1, (int)Math.Ceiling((double)p.steps / perF));
                // Steps are spread as evenly as possible, with the first flights taking the
                // remainder: 17 steps at 8 per flight give 3 flights of 6/6/5.
                int baseS = p.steps / p.flights, rem = p.steps % p.flights;
                double dStart = 0;
                for (int i = 0; i < p.flights; i++)
                {
                    int s = baseS + (i < rem ? 1 : 0);
                    p.flightSteps.Add(s);
                    double dEnd = i == p.flights - 1 ? p.delta : dStart + s * p.riser;
                    p.segs.Add(new Seg(s * p.going, dStart, dEnd, true, true, s));
                    dStart = dEnd;
                    if (i < p.flights - 1) p.segs.Add(new Seg(p.midDepth, dStart, dStart, false, false));
                }
            }
            // run sums flights and landings, and EndNeed uses it as the descent length.
            p.run = 0;
            foreach (var g in p.segs) p.run += g.len;
            return p;
        }

        // ---------- descent-end (end_tread) ----------

        public static (int end, bool unmet, List<string> info) EndNeed(
            List<double> zs, List<Row> rows, int st, Plan plan, double landOver, double minClearance, double stairClearance, double dFallback, double slabT)
        {
            // Distances run from the front edge of the tread after st. The descent starts after
            // the top-landing overrun L0 and ends at L0 + run.
            var info = new List<string>();
            int rowCount = zs.Count;
            // zBot is the start tread's height (st clamped), and zLow is that height less the full
            // drop.
            double zBot = zs[Math.Max(0, Math.Min(st, rowCount - 1))];
            double zLow = zBot - plan.delta;
            double L0 = Math.Max(0, landOver);
            double runLen = plan.run;
            double tEndDescent = L0 + runLen;
            double Eps = Units.L(1);
            // The descent reaches the lower tier's tread before the end (continuous), so the
            // floor the last treads must clear is the terminal TREAD ITSELF (the slab role).
            double FloorZ(double n)
            {
                if (n <= L0) return zBot;
                if (n <= tEndDescent + Eps) return zBot - plan.DropAt(Math.Min(n, tEndDescent) - L0);
                return zLow;                       // the terminal tread (the slab)
            }
            // The stair clearance applies only over the descent span; the overrun before it and
            // the flat beyond it use minClearance.
            double ReqAt(double ad) { return (ad > L0 && ad <= tEndDescent + Eps) ? stairClearance : minClearance; }
            // A missing, null or near-zero tread depth falls back to dFallback.
            double Depth(int ai) { return (rows != null && ai < rows.Count && rows[ai].tread_depth is { } d && d > Units.L(1)) ? d : dFallback; }
            // A tread fails only when short by more than eps, so rounding noise is tolerated.
            double eps = Units.L(0.5);
            info.Add($"DESCENT-END: {plan.Describe()} | top-landing overrun L0={F(L0, "0")}{Units.Label} | zBot={F(zBot, "0")} zLow={F(zLow, "0")} | required: descent {F(stairClearance, "0")} / flat {F(minClearance, "0")}{Units.Label}");
            int failing = -1;
            double distAt = 0;
            var failFloor = new double[rowCount];
            var failReq = new double[rowCount];
            var depthStart = new double[rowCount]; var depthEnd = new double[rowCount];
            // distAt accumulates tread depths, so each tread covers distAt to dEnd along the
            // descent.
            for (int ai = st + 1; ai < rowCount; ai++)
            {
                double dEnd = distAt + Depth(ai);
                // sample the worst case across this tread's depth — its front edge (just after
                // distAt) and the boundaries where the drop/requirement changes.
                var sDepth = new List<double> { distAt + Eps };
                if (L0 > distAt && L0 < dEnd) sDepth.Add(L0 + Eps);
                if (tEndDescent > distAt && tEndDescent < dEnd) sDepth.Add(tEndDescent + 2 * Eps);
                // The ceiling is the tread's underside: its top less the slab thickness.
                double zTread = zs[ai] - slabT;
                double worstSlack = double.MaxValue; double worstFloor = 0, worstReq = 0;
                foreach (var t in sDepth)
                {
                    double fl = FloorZ(t), rq = ReqAt(t);
                    double slack = (zTread - fl) - rq;           // positive = clears the floor
                    if (slack < worstSlack) { worstSlack = slack; worstFloor = fl; worstReq = rq; }
                }
                failFloor[ai] = worstFloor;
                failReq[ai] = worstReq;
                depthStart[ai] = distAt; depthEnd[ai] = dEnd;
                if (worstSlack < -eps) failing = ai;             // the deepest failing tread wins
                distAt = dEnd;
            }
            // End at the failing tread's EDGE (the landing above), never on it: ending on a
            // failing tread leaves its front edge in the headroom envelope.
            // With no failure, end is the tread after the start.
            bool unmet = failing >= 0 && failing >= rowCount - 1;
            // With st=2 and treads 4 and 5 failing, end is 6. If the last tread fails, end clamps
            // to it and unmet is set; if st is already the last row, no tread is checked and end
            // is that row.
            int end = failing >= 0 ? Math.Min(failing + 1, rowCount - 1) : Math.Min(st + 1, rowCount - 1);
            // Logs each tread from st+1 to two past end, at most 14 past the start. The tag shows
            // whether the worst case used the descent or the flat requirement.
            for (int wi = st + 1; wi < rowCount && wi <= end + 2 && wi - st <= 14; wi++)
                info.Add($"DESCENT-END tread{wi}: t={F(depthStart[wi], "0")}~{F(depthEnd[wi], "0")} ceiling={F(zs[wi] - slabT, "0")}(tread top {F(zs[wi], "0")} - slab {F(slabT, "0")})" + $" floor={F(failFloor[wi], "0")} headroom={F(zs[wi] - slabT - failFloor[wi], "0")} required={F(failReq[wi], "0")} {((zs[wi] - slabT - failFloor[wi] - failReq[wi]) >= -eps ? "OK" : "FAIL")}{(Math.Abs(failReq[wi] - stairClearance) < 0.001 ? "(descent)" : "(flat)")}");
            info.Add($"DESCENT-END: required end_tread={end}{(unmet ? " *headroom unmet to the tier end" : "")}");
            return (end, unmet, info);
        }
    }
}
