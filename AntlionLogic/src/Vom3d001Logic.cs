/*
 * Turns a seat result's vomitory rectangles into solids and outline curves, and returns a
 * rewritten copy of the seat result. RunVom3d001 applies band-door changes and fills default sizes
 * and the slab thickness. A fresh VomRun then visits each rectangle: Classify names its near, far
 * and side edges, and LabelPrep builds a prototype key. TryReplay then copies a congruent earlier
 * rectangle's parts, or FarWall, Side and the descent builders make new ones. New parts wait in a
 * capture buffer that FlushProto moves to the output and stores as a prototype, and Finish adds
 * warnings, a summary and timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// Stateless entry class: the static helpers work on plain geometry, and all per-run state
    /// lives in the nested VomRun, so separate calls never share counters or caches.
    /// </summary>
    public class Vom3d001Logic
    {
        /// <summary>
        /// Distance tolerance for congruence checks between prototype quads, for closing section
        /// polylines and for building prism faces from corner points.
        /// </summary>
        private static double Tol => Units.Tol;
        /// <summary>
        /// Same value as Tol, but used for boolean operations, joins and coplanar-face merging, so
        /// the two can be tuned apart.
        /// </summary>
        private static double JoinTol => Units.Tol;
        /// <summary>
        /// Looser join tolerance tried only when a prism's faces fail to join at JoinTol.
        /// </summary>
        private static double JoinTol2 => Units.Loose(10.0);          // 완화 폴백
        /// <summary>
        /// Threshold below which the clear width or centre corridor of a drop tier triggers a hint;
        /// it only adds warnings and does not change geometry.
        /// </summary>
        private static double ClearWidthMin => Units.Norm(1200, 48);
        /// <summary>
        /// Adds a stopwatch's elapsed ticks to an accumulator without resetting the stopwatch, so
        /// each call site starts a fresh stopwatch for the span it measures.
        /// </summary>
        private static void Tk(ref long acc, Stopwatch sw) { acc += sw.ElapsedTicks; }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, 5,000,000 ticks at a frequency of
        /// 10,000,000 per second gives 500 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Public entry point. It returns the result object, the solids with their parallel tier
        /// and type lists, the curves with their tier list, the rewritten seat result, and a
        /// message tuple of alerts, summary, debug lines and timing text.
        /// </summary>
        public static (Vom3DResult, List<Brep> breps, List<int> tier, List<int> vomType, List<Curve> curves, List<int> curveTier, SeatResult srd,
            (List<string> alerts, string summary, List<string> dbg, string perfMs)) RunVom3d001(
            SeatResult sr, double nIn, double riseIn, List<double> opWIn, List<double> opHIn,
            List<string> stairSideIn, double stairWidthIn, List<int> bandOpeningIn = null)
        {
            // Band-door messages are collected apart from the core run, so they can be placed
            // ahead of its messages once the core has finished.
            var bandWarnings = new List<string>();
            var bandDbg = new List<string>();
            // From here on, every later step sees only the seat result returned by
            // BandDoorLogic.Apply, not the one passed in.
            if (sr != null)
                sr = BandDoorLogic.Apply(sr, bandOpeningIn, bandWarnings, bandDbg);

            // Zero or negative inputs fall back to the unit-system defaults.
            double n = nIn > 0 ? nIn : Units.Norm(300, 12);
            // Rise is added to tread heights to get wall and rail tops throughout the run.
            double rise = riseIn > 0 ? riseIn : Units.Norm(600, 24);
            // The stair width sets the width of each type 2 side stair band and enters the
            // corridor-width check.
            double stairWidth = stairWidthIn > 0 ? stairWidthIn : Units.Norm(1200, 48);
            // The slab thickness is read once from the sections and used for every soffit offset;
            // a null seat result passes null sections.
            double slabT = SectionBehavior.SlabOf(sr?.sections);
            // All real work happens in the core; this method only adds the band-door messages
            // around it.
            var core = RunVom3d001Core(sr, n, rise, opWIn, opHIn, stairSideIn, stairWidth, slabT);
            // The band-door messages come first, ahead of the geometry messages.
            if (bandWarnings.Count > 0) core.Item8.Item1.InsertRange(0, bandWarnings);
            // Item8 is the message tuple, and its lists are references, so inserting into them
            // changes the lists inside the returned tuple without rebuilding it.
            if (bandDbg.Count > 0) core.Item8.Item3.InsertRange(0, bandDbg);
            return core;
        }

        // ---- 헬퍼 / 데이터 ----
        static T At<T>(List<T> v, int i, T dflt)
        {
            // Generic, so the same lookup serves the double widths and heights as well as the
            // string stair-side list.
            if (v == null || v.Count == 0) return dflt;
            // Null or empty gives the default; an index past the end reuses the last value, so a
            // single-item list applies to every tier.
            return i < v.Count ? v[i] : v[v.Count - 1];
        }

        /// <summary>
        /// Example: with opWIn = [0, 3000], tier 0 gets the default because 0 counts as unset, and
        /// tier 5 gets 3000, the last entry.
        /// </summary>
        static double AtD(List<double> v, int i, double dflt)
        {
            double x = At(v, i, dflt);
            // Zero or negative entries count as "not set" and fall back to the default.
            return x > 0 ? x : dflt;
        }

        /// <summary>
        /// Guards against a missing seat result and otherwise builds a new VomRun, so counters,
        /// caches and prototypes start empty on every call.
        /// </summary>
        static (Vom3DResult, List<Brep>, List<int>, List<int>, List<Curve>, List<int>, SeatResult,
            (List<string>, string, List<string>, string)) RunVom3d001Core(
            SeatResult sr, double n, double rise, List<double> opWIn, List<double> opHIn,
            List<string> stairSideIn, double stairWidth, double slabT)
        {
            // A null seat result returns empty lists, a null seat result and a mismatch alert, and
            // skips all geometry work.
            if (sr == null)
                return (new Vom3DResult(), new List<Brep>(), new List<int>(), new List<int>(), new List<Curve>(), new List<int>(), null,
                    (new List<string> { "[MISMATCH] Seat Result is not wired - no output. Wire it from Seat, Cut or Opening Cut." }, "no input", new List<string> { "STAGE=vom3d-v3-type2" }, "perf_ms: n/a"));

            // VomRun keeps every input and all per-rectangle state in fields; Run drives the whole
            // sequence.
            return new VomRun(sr, n, rise, opWIn, opHIn, stairSideIn, stairWidth, slabT).Run();
        }

        // =====================================================================
        //  직사각형 분류
        // =====================================================================
        class RectCls
        {
            /// <summary>
            /// The points are taken from the quad in winding order. nearA→nearB and farA→farB are
            /// opposite edges of that loop and run in opposite directions, so farA sits next to
            /// nearB and farB next to nearA.
            /// </summary>
            public Point3d nearA, nearB, farA, farB;   // 근변(입구), 원변(상단 계단참 끝 단)
            /// <summary>
            /// The midpoints define the rectangle's forward axis (nearMid→farMid), which the
            /// descent, walls and frame all use.
            /// </summary>
            public Point3d nearMid, farMid;
            /// <summary>
            /// Side A is the edge after the near edge in quad order, and side B the edge before it.
            /// Each pair is reordered so index 0 is the end nearer the near-edge midpoint.
            /// </summary>
            public Point3d sideA0, sideA1, sideB0, sideB1;   // 각 측변의 양 끝 캡 (near → far)
            /// <summary>
            /// These are indices into both the quad and the per-edge kind list, so edgeKinds[nearE]
            /// and edgeKinds[farE] give the kinds of the classified edges.
            /// </summary>
            public int nearE, farE;                         // 참조(포커스)에 가장 가까운/먼 변 인덱스
        }

        // 4꼭짓점을 참조(포커스 또는 중심)에 가까운 변 = 근변(입구), 그 반대변 = 원변
        static RectCls Classify(Point3d[] c, Point3d field, List<int> kinds = null)
        {
            // All distances are measured in plan: the reference and the edge midpoints are
            // flattened to Z = 0.
            Point3d F = Flat(field);
            (Point3d, Point3d) Edge(int e) => (c[e], c[(e + 1) % 4]);
            // D(e) is the plan distance from edge e's midpoint to the reference.
            double D(int e) { var (a, b) = Edge(e); return Flat(Mid(a, b)).DistanceTo(F); }
            // The four distances are compared pairwise below: edges 0/2 form one opposite pair and
            // edges 1/3 the other.
            double d0 = D(0), d1 = D(1), d2 = D(2), d3 = D(3);

            int nearE, farE;
            double diff13 = Math.Abs(d1 - d3), diff02 = Math.Abs(d0 - d2);
            // Decides which pair of opposite edges runs across the vomitory. If edges 1 and 3 sit
            // at about the same distance from the reference while edges 0 and 2 differ a lot, then
            // 0 and 2 are the near/far pair. For example, d0=2, d2=10, d1=d3=6 gives diff13=0 <
            // diff02/2=4, so edge 0 is near and edge 2 is far.
            if (diff13 + Units.L(1) < diff02 * 0.5) { nearE = (d0 <= d2) ? 0 : 2; farE = (nearE + 2) % 4; }
            else { nearE = (d3 <= d1) ? 3 : 1; farE = (nearE + 2) % 4; }

            // 변 종류 2(없으면 3)인 변이 있으면 그쪽이 원변.
            if (kinds != null && kinds.Count == 4)
            {
                // A wall-kind edge is preferred over an opening-kind edge when both are present;
                // IndexOf picks the first matching edge in quad order.
                int ff = kinds.IndexOf(VomEdge.Wall);
                if (ff < 0) ff = kinds.IndexOf(VomEdge.Opening);
                // Drawn edge kinds take priority over distance: an edge of kind 2 (or 3 if there
                // is no 2) is always the far edge, and its opposite edge is near.
                if (ff >= 0) { farE = ff; nearE = (farE + 2) % 4; }
            }

            // The near and far edges are taken straight from the quad, so their point order
            // follows the input winding.
            var (nearA, nearB) = Edge(nearE);
            var (farA, farB) = Edge(farE);
            var r = new RectCls { nearE = nearE, farE = farE, nearA = nearA, nearB = nearB, farA = farA, farB = farB };
            r.nearMid = Mid(r.nearA, r.nearB);
            r.farMid = Mid(r.farA, r.farB);

            // The side edges are the two left over once the near and far edges are known: one step
            // after the near edge and three steps after it, in quad order.
            var (sA, sB) = Edge((nearE + 1) % 4);
            var (sC, sD) = Edge((nearE + 3) % 4);
            (r.sideA0, r.sideA1) = OrderNearFar(sA, sB, r.nearMid);
            (r.sideB0, r.sideB1) = OrderNearFar(sC, sD, r.nearMid);
            // The returned object holds copies of the points; the input quad is not changed.
            return r;
        }

        /// <summary>
        /// The local frame sits at the near-edge midpoint with Y toward the far midpoint. TryReplay
        /// maps one rectangle's frame onto another, so both must be built the same way.
        /// </summary>
        static Plane RectFrame(RectCls cls)
        {
            Vector3d xa = cls.nearB - cls.nearA;          // X축 = 근변 방향
            // The X axis is flipped for mirrored rectangles, so every frame built here has the
            // same handedness.
            if (FrameFlipped(cls)) xa = -xa;
            return new Plane(cls.nearMid, xa, cls.farMid - cls.nearMid);
        }

        static bool FrameFlipped(RectCls cls)
        {
            // Worked case: nearA (0,0), nearB (10,0) and farMid (5,8) give xr = (10,0) and yr =
            // (5,8). The cross term is 10·8 − 0·5 = 80, which is positive, so the frame is not
            // flipped.
            Vector3d xr = cls.nearB - cls.nearA;
            Vector3d yr = cls.farMid - cls.nearMid;
            // The plan-view cross product of the near-edge direction and the near-to-far
            // direction. When it is negative, the rectangle's vertex order is mirrored. RectFrame
            // then flips X so the frame is always right-handed, and the prototype key adds L/R so
            // mirrored rectangles never share a prototype.
            return (xr.X * yr.Y - xr.Y * yr.X) < 0;
        }

        // 프로토타입 재사용: 변 길이 순서가 같으면 평행이동·회전으로 복제한다
        static bool Congruent(Point3d[] a, Point3d[] b)
        {
            // Compares every pairwise distance by index. The point order matters, and callers
            // always pass [nearA, nearB, farA, farB], so classification fixes the order. Four
            // points give six distances, each checked within Tol.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                for (int j = i + 1; j < a.Length; j++)
                    if (Math.Abs(a[i].DistanceTo(a[j]) - b[i].DistanceTo(b[j])) > Tol) return false;
            return true;
        }

        // 두 직선(p + t·d) 교점 — 없으면 false
        static bool LineX((double px, double pz, double dx, double dz) a, (double px, double pz, double dx, double dz) b,
            out double t, out double z)
        {
            // Outputs are zeroed first, so they hold defined values even when the lines are
            // parallel.
            t = 0; z = 0;
            // den is the 2D cross product of the two directions; it is zero exactly when the lines
            // are parallel.
            double den = a.dx * b.dz - a.dz * b.dx;
            if (Math.Abs(den) < 1e-12) return false;
            // Solves a.p + k·a.d = b.p + m·b.d with 2D cross products and returns the meeting
            // point as (t, z). Parallel lines (den near zero) have no meeting point.
            double k = ((b.px - a.px) * b.dz - (b.pz - a.pz) * b.dx) / den;
            // Worked case: a = (0, −200, 1, 0) and b = (1000, −100, 1, −1) give den = −1 and k =
            // 1100, so the lines meet at t = 1100, z = −200.
            t = a.px + a.dx * k; z = a.pz + a.dz * k;
            return true;
        }

        // 전폭 하강부(stair_full / ramp_full)의 바닥 단면 프로파일.
        // 답면 수평 + 챌면 수직으로 접히는 지그재그 + 중간착지 수평 평탄부.
        // 꺾임점은 인접 소핏선의 교점 — 교점 검증 실패면 false(윗면 오프셋 폴백).
        static bool BuildDescentProfile(VomitoryDescent.Plan plan, double landTop, double zBot, double slabT,
            out List<(double t, double z)> top, out List<(double t, double z)> bot, out int segCount)
        {
            // zFloor is the concourse level the descent reaches, one full drop below the top
            // landing.
            double zFloor = zBot - plan.delta;
            // The walking surface starts with the flat top landing from t = 0 to landTop at height
            // zBot. Later points follow each segment in increasing t.
            top = new List<(double, double)> { (0, zBot), (landTop, zBot) };    // 윗면 꼭짓점(압출측)
            // The underside is built as a list of infinite lines, one per walking surface part,
            // starting with a horizontal kick line slabT below the landing.
            var areg = new List<(double px, double pz, double dx, double dz)>   // 소핏 선분(킥 + 각 구간)
            { (0, zBot - slabT, 1.0, 0.0) };
            // s is the t where the current segment starts; tEnd is the farthest t the walking
            // surface has reached, which can stop short when a step lands on the floor.
            double s = landTop, tEnd = landTop;
            foreach (var sg in plan.segs)
            {
                // hP is the walking-surface height at the start of this segment.
                double hP = zBot - sg.drop0;
                if (sg.slope && sg.stair)
                {
                    // Without a stored step count, the count is len/going rounded, at least 1. For
                    // example, len 2800 and going 280 give 10 steps.
                    int n = sg.steps > 0 ? sg.steps : Math.Max(1, (int)Math.Round(sg.len / Math.Max(Units.L(1), plan.going)));
                    for (int i = 1; i <= n; i++)
                    {
                        // Stops when a step would land on the floor itself. The floor slab already
                        // forms that last tread, and adding it would leave a zero-height sliver.
                        double zi = hP - i * plan.riser; if (Math.Abs(zi - zFloor) < Units.L(1)) break;
                        // Each step adds a riser drop at its start and then a flat tread. With s =
                        // 1000, hP = 0, going 300 and riser 150, step 1 adds (1000, −150) and
                        // (1300, −150).
                        top.Add((s + (i - 1) * plan.going, zi)); top.Add((s + i * plan.going, zi));
                        tEnd = s + i * plan.going;
                    }
                    double ln = Math.Sqrt(plan.going * plan.going + plan.riser * plan.riser);
                    // Soffit line for the stair flight: the pitch line through the first nosing,
                    // moved slabT along its downward unit normal (−riser, −going)/ln.
                    areg.Add((s + slabT * (-plan.riser / ln), hP - plan.riser + slabT * (-plan.going / ln), plan.going, -plan.riser));
                }
                else if (sg.slope)
                {
                    // zh is the ramp's end height and dz its (negative) change in height over len.
                    double zh = zBot - sg.drop1, dz = zh - hP;
                    top.Add((s + sg.len, zh)); tEnd = s + sg.len;
                    double mg = Math.Sqrt(sg.len * sg.len + dz * dz);
                    // Same as for stairs: the slope line is offset slabT along its downward unit
                    // normal.
                    areg.Add((s + slabT * (dz / mg), hP + slabT * (-sg.len / mg), sg.len, dz));
                }
                else
                {
                    // A flat mid-landing keeps the height at the start of its segment for its
                    // whole length.
                    top.Add((s + sg.len, hP)); tEnd = s + sg.len;
                    // A flat mid-landing has a horizontal soffit slabT below its walking surface.
                    areg.Add((0, hP - slabT, 1, 0));
                }
                // Segment lengths add up, so each segment starts where the previous one ended.
                s += sg.len;
            }
            areg.Add((0, zFloor, 1, 0));                                        // 바닥판(= 소핏곡선 끝)
            // segCount counts the kick line, one line per segment and the floor line; it is
            // reported in debug only.
            segCount = areg.Count;

            // 소핏 = 인접 소핏선의 교점(t 증가 순)
            bot = new List<(double, double)> { (0, Math.Max(zBot - slabT, zFloor)) };   // 킥 여유 아래(압출 안전)
            bool ok = true;
            // Each pair of neighbouring underside lines gives one corner, so n lines give n − 1
            // corners between the start and end points.
            for (int i = 1; i < areg.Count && ok; i++)
            {
                // Two neighbouring parallel lines, such as two flat runs at the same pitch, have
                // no corner, and that fails the whole profile.
                if (!LineX(areg[i - 1], areg[i], out double ti, out double zi)) { ok = false; break; }
                // Each corner must advance in t and stay before the end of the walked surface.
                // Otherwise the underside would fold back or overshoot, and the closed profile
                // would cross itself.
                if (ti <= bot[bot.Count - 1].t + 1e-6 || ti >= tEnd - 1e-6) { ok = false; break; }
                bot.Add((ti, zi));
            }
            // The underside ends on the floor at the same t where the walking surface ends,
            // closing the section there.
            bot.Add((tEnd, zFloor));

            // 교점 검증 실패 시 윗면-오프셋 폴백
            if (!ok) { bot.Clear(); foreach (var t2 in top) bot.Add((t2.t, Math.Max(t2.z - slabT, zFloor))); }
            // Callers read the flag only to warn; the fallback profile is usable in either case.
            return ok;
        }

        // 폴리라인 (t, z) 선형 보간
        static double ZAt(List<(double t, double z)> poly, double t)
        {
            // An empty polyline gives 0, and t before the start or after the end clamps to the
            // first or last z.
            if (poly.Count == 0) return 0;
            if (t <= poly[0].t) return poly[0].z;
            for (int i = 1; i < poly.Count; i++)
                if (t <= poly[i].t + 1e-9)
                {
                    double dt = poly[i].t - poly[i - 1].t;
                    // Points with the same t, such as a riser's top and bottom, do not divide by
                    // zero. At an exact riser t the upper point's height is used, because the
                    // first matching index wins. Example: between (0, 0) and (1000, −500), t = 400
                    // gives −200.
                    return dt <= 1e-9 ? poly[i].z : poly[i - 1].z + (poly[i].z - poly[i - 1].z) * (t - poly[i - 1].t) / dt;
                }
            return poly[poly.Count - 1].z;
        }

        // 2D 단면 프로파일을 폭 방향으로 width만큼 압출한 솔리드.
        // 프로파일은 (t=fwd 길이, z) 폴리라인 — 첫/끝 점이 다르면 닫는다.
        // 실패 사유는 dbg로(조용한 null 금지 — 압출이 왜 깨졌는지 보이게).
        static Brep ExtrudeSection(List<(double t, double z)> prof2d, Point3d origin, Vector3d fwd,
            Vector3d wDir, double width, List<string> dbg, string tag)
        {
            // Each (t, z) becomes a world point: t moves along fwd in plan from origin, and z is
            // used as an absolute height, so origin.Z plays no part.
            var pts = new List<Point3d>(prof2d.Count + 1);
            foreach (var (t, z) in prof2d)
                pts.Add(new Point3d(origin.X + fwd.X * t, origin.Y + fwd.Y * t, z));
            // A section needs at least three distinct points to bound an area; fewer are logged
            // and give null.
            if (pts.Count < 3) { dbg.Add($"SECT {tag}: 단면 점 부족({pts.Count})"); return null; }
            // Closes the polyline only when it is still open; a closed PolylineCurve is needed for
            // a capped extrusion.
            if (pts[0].DistanceTo(pts[pts.Count - 1]) > Tol) pts.Add(pts[0]);
            try
            {
                // Any exception from the curve, plane or extrusion calls is caught below and
                // becomes a logged null.
                Curve crv = new PolylineCurve(pts);
                // 압출 방향은 단면과 직각인 폭축, 뒤집힘은 단면 법선으로 보정
                double flip = 1.0;
                // Picks the extrusion sign so the solid grows along wDir whichever way the profile
                // curve winds; otherwise it could land on the wrong side of the origin.
                if (crv.TryGetPlane(out Plane pl)) flip = pl.Normal.X * wDir.X + pl.Normal.Y * wDir.Y + pl.Normal.Z * wDir.Z >= 0 ? 1.0 : -1.0;
                // The signed width makes the solid run width along wDir; cap closes both ends.
                var ext = Extrusion.Create(crv, width * flip, cap: true); // cap: 2D 닫힌곡선 → 닫힌 솔리드
                var slid = ext?.ToBrep();
                if (slid == null) { dbg.Add($"SECT {tag}: 압출 결과 null(단면 {pts.Count}점)"); return null; }
                // An open result is still returned, but the debug line records it; Finish counts
                // all open outputs in its warning.
                if (!slid.IsSolid) dbg.Add($"SECT {tag}: 비솔리드(faces={slid.Faces.Count}, 단면 {pts.Count}점)");
                return slid;
            }
            catch (Exception ex) { dbg.Add($"SECT {tag}: 압출 예외 {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        // 전폭 하강부 1조 솔리드 = 2D 프로파일(윗면+소핏) 압출. 소핏 교점검증 실패 시 윗면 오프셋 폴백.
        static Brep DescentSectionSolid(Point3d origin, Vector3d fwd, Vector3d wDir, double width,
            VomitoryDescent.Plan plan, double landTop, double zBot, double slabT, List<string> warnings, List<string> dbg, string tag, string who)
        {
            // A failed underside is not fatal: the profile builder has already filled bot with the
            // offset fallback, so only a user warning and a debug line are added.
            if (!BuildDescentProfile(plan, landTop, zBot, slabT, out var top, out var bot, out int segCount))
            {
                warnings.Add($"{who}: the underside of the {(plan.ramp ? "ramp" : "stair")} could not be built as one profile" +
                             $" - the landing is too shallow for the slab thickness ({Units.Fmt(slabT)}). " +
                             $"Increase Landing Depths on Vomitory or reduce the section's Slab Thickness; " +
                             $"the underside was generated as an offset of the top face instead.");
                dbg.Add($"SOFFIT {tag}: 교점 검증 실패 — 윗면 오프셋 폴백");
            }
            // The closed section runs forward along the walking surface and then back along the
            // underside in reverse t order.
            var prof = new List<(double t, double z)>(top);
            for (int i = bot.Count - 1; i >= 0; i--)
            {
                // tip is the current last point of the profile being assembled.
                var tip = prof[prof.Count - 1];
                // Skips a bot point equal to the current end of the profile, such as (tEnd,
                // zFloor) shared by the last top point, so no zero-length edge reaches the
                // extrusion.
                if (!(Math.Abs(tip.t - bot[i].t) < 1e-6 && Math.Abs(tip.z - bot[i].z) < 1e-6)) prof.Add(bot[i]);
            }
            // The section is extruded across the clear width between the side walls.
            var sb = ExtrudeSection(prof, origin, fwd, wDir, width, dbg, tag);
            // The debug line is written only when the solid was made; ExtrudeSection has already
            // logged any failure.
            if (sb != null)
                dbg.Add($"SECT {tag}: 윗면 {top.Count}점 · 소핏 {bot.Count}점(구간 {segCount}) · 두께 {slabT:F0}{Units.Label} · t=0~{landTop + plan.run:F0} z={(zBot - plan.delta):F0}~{zBot:F0}(바닥=콘코스)");
            return sb;
        }

        // 측벽(단면형) = 측면 프로파일(상단 레이크 → 개구끝, 밑면 = 하강부 소핏)을 두께 thickness로 압출.
        static Brep SideWallSectionSolid(Point3d nearP, Vector3d fwd, Vector3d sidePerp, double thickness,
            VomitoryDescent.Plan plan, double landTop, double zBot, double slabT,
            double zNearTop, double zFarTop, double tFarWall, double tEnd, double zUnderStand, List<string> dbg, string tag)
        {
            // The underside of the side wall follows the same soffit as the full-width descent,
            // including the offset fallback, so wall and slab meet without a gap.
            BuildDescentProfile(plan, landTop, zBot, slabT, out _, out var soffit, out _);
            // The wall profile starts at the rail top over the near edge and runs forward along
            // the top.
            var prof = new List<(double t, double z)> { (0, zNearTop) };
            // tq is where the raked top ends: at the opening end, or earlier if the wall is
            // shorter.
            double tq = Math.Min(tFarWall, tEnd);
            // The rail top varies linearly from zNearTop at t=0 to zFarTop at tFarWall, evaluated
            // where the wall stops (tq).
            prof.Add((tq, zNearTop + (zFarTop - zNearTop) * (tFarWall > 1e-6 ? tq / tFarWall : 1))); // 레일 상단(선형)
            // Beyond the opening, the wall continues with a flat top at the underside of the
            // stand.
            if (tEnd > tq + 1e-6) { prof.Add((tq, zUnderStand)); prof.Add((tEnd, zUnderStand)); }   // 개구 밖 연장 = 평탄
            // The front end of the wall drops to the underside at tEnd.
            prof.Add((tEnd, ZAt(soffit, tEnd)));                            // 벽끝 소핏
            // The underside points are added in reverse t, so the outline returns toward t = 0 and
            // stays a simple loop.
            for (int i = soffit.Count - 1; i >= 0; i--)
            {
                var t3 = soffit[i].t;
                // The soffit end points are skipped here because both ends are added explicitly
                // with ZAt at t=tEnd and t=0.
                if (t3 >= tEnd - 1e-6 || t3 <= 1e-6) continue;
                prof.Add(soffit[i]);
            }
            // The profile closes at the underside height under the near edge.
            prof.Add((0, ZAt(soffit, 0)));
            // The wall is extruded across its thickness along sidePerp, toward the vomitory
            // centre.
            return ExtrudeSection(prof, nearP, fwd, sidePerp, thickness, dbg, tag);
        }

        // 단순 프로파일 압출 — 윗면 + 바닥 평면.
        static Brep DescentSolid(Point3d origin, Vector3d fwd, Vector3d wDir, double width,
            VomitoryDescent.Plan plan, double zTop0, double zFloor, List<string> dbg, string tag)
        {
            // Unlike DescentSectionSolid, this profile is a filled block from the walking surface
            // down to a flat floor at zFloor, with no soffit.
            var prof = new List<(double t, double z)> { (0, zTop0) };
            double s = 0, tEnd = 0;
            foreach (var sg in plan.segs)
            {
                if (sg.slope && sg.stair)
                {
                    // Same step count as the section profile: the stored count if present, else
                    // len/going rounded and at least 1.
                    int n = sg.steps > 0 ? sg.steps : Math.Max(1, (int)Math.Round(sg.len / Math.Max(Units.L(1), plan.going)));
                    for (int i = 1; i <= n; i++)
                    {
                        // Heights come from zTop0 minus the segment's starting drop and the risers
                        // taken so far, so each step is one riser lower than the one before.
                        double zi = zTop0 - (sg.drop0 + i * plan.riser);
                        // The same floor test as the section profile stops a step that would
                        // coincide with the floor.
                        if (Math.Abs(zi - zFloor) < Units.L(1)) break;
                        prof.Add((s + (i - 1) * plan.going, zi)); prof.Add((s + i * plan.going, zi));
                        tEnd = s + i * plan.going;
                    }
                }
                else if (sg.slope) { prof.Add((s + sg.len, zTop0 - sg.drop1)); tEnd = s + sg.len; }
                else { prof.Add((s + sg.len, zTop0 - sg.drop0)); tEnd = s + sg.len; }
                s += sg.len;
            }
            // The block closes straight down at the end of the walking surface and back along the
            // floor to t = 0.
            prof.Add((tEnd, zFloor)); prof.Add((0, zFloor));
            // Type 2 side stairs use this block; a non-solid result makes the caller rebuild the
            // stair from boxes.
            return ExtrudeSection(prof, origin, fwd, wDir, width, dbg, tag);
        }

        // 두 점을 near/far 순으로 정렬 (앞쪽 = near에 가까운 쪽)
        static (Point3d, Point3d) OrderNearFar(Point3d p, Point3d q, Point3d nearMid)
        {
            // Ties keep p first, so two points at equal distance keep their given order.
            bool pIsNear = Flat(p).DistanceTo(Flat(nearMid)) <= Flat(q).DistanceTo(Flat(nearMid));
            return pIsNear ? (p, q) : (q, p);
        }

        /// <summary>
        /// Rotates a vector 90° counterclockwise in plan and drops Z; for example (1, 0, 5) becomes
        /// (0, 1, 0).
        /// </summary>
        static Vector3d Perp90(Vector3d v) => new Vector3d(-v.Y, v.X, 0);

        // 'a→b' 의 90도 회전으로 만들어 target 쪽을 향하게
        static Vector3d PerpToward(Point3d a, Point3d b, Point3d target)
        {
            // Zero-length edges give a zero vector here, since Unit3 returns zero below its
            // threshold.
            Vector3d p = Unit3(Perp90(b - a));
            Point3d m = Mid(a, b);
            // The sign test uses only X and Y, so the result points toward the target as seen in
            // plan.
            if ((p.X * (target.X - m.X) + p.Y * (target.Y - m.Y)) < 0) p = -p;
            return p;
        }

        /// <summary>
        /// The vertex average, not the area centroid; for the rectangles here the two match. The
        /// result is placed at Z = 0.
        /// </summary>
        static Point3d Centroid(Point3d[] p)
        {
            double sx = 0, sy = 0;
            foreach (var q in p) { sx += q.X; sy += q.Y; }
            return new Point3d(sx / p.Length, sy / p.Length, 0);
        }

        /// <summary>
        /// Mid keeps Z, unlike Flat and Centroid, so edge midpoints carry the height of their
        /// corners.
        /// </summary>
        static Point3d Mid(Point3d a, Point3d b) => new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        static Point3d Flat(Point3d p) => new Point3d(p.X, p.Y, 0);

        static Vector3d Unit3(Vector3d v)
        {
            // Normalizes by plan length only and drops Z. For example (3, 4, 9) becomes (0.6, 0.8,
            // 0).
            double L = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            // Plan lengths under 1e-9 give a zero vector instead of dividing by nearly zero.
            return L < 1e-9 ? new Vector3d(0, 0, 0) : new Vector3d(v.X / L, v.Y / L, 0);
        }

        // =====================================================================
        //  실행 상태
        // =====================================================================
        sealed class VomRun
        {
            /// <summary>
            /// Inputs are fixed for the run. Everything else below is either whole-run state such
            /// as output, caches and counters, or current-rectangle state that Rect resets.
            /// </summary>
            readonly SeatResult sr;
            readonly double n, rise, stairWidth, slabT;
            readonly List<double> opWIn, opHIn;
            readonly List<string> stairSideIn;

            /// <summary>
            /// Part counts by kind, shown in the summary; replayed parts are added through Bump.
            /// </summary>
            int nFar, nSide, nStep, nLand, nRail, nRamp;
            /// <summary>
            /// Far-wall opening outcomes: cutter or boolean failures leave a solid wall, while
            /// nOpenAte, nOpenDrawn and nOpenClamp record openings that consumed the wall or were
            /// clamped.
            /// </summary>
            int failCutter, failOpenBool, nOpenAte, nOpenDrawn, nOpenClamp;
            /// <summary>
            /// Far-edge classification counts: barrier walls, edges with no wall, trimmed walls and
            /// non-arm raker sides.
            /// </summary>
            int nBarWall, nNoWall, nWallTrim, nBarSide;
            /// <summary>
            /// Member failures that Finish adds up into one warning.
            /// </summary>
            int failSideWall, failRailWall, mergeNullDrop;
            /// <summary>
            /// Raw time spent inside PrismVarTop, the opening boolean, unions and face merging;
            /// each is added through Tk.
            /// </summary>
            long _tkUnion, _tkMerge, _tkWallBool, _tkPrism;
            /// <summary>
            /// Started in Prepare and stopped in Finish, so phase snapshots are read from it as
            /// cumulative ticks.
            /// </summary>
            Stopwatch swAll;
            /// <summary>
            /// tkPrep and tkLoop are cumulative snapshots; the others add up time per phase across
            /// rectangles.
            /// </summary>
            long tkPrep, tkLoop, tkFar, tkSide, tkDesc, tkReplay, tkSolidChk;
            int nReplayRect, nBuiltRect;

            /// <summary>
            /// Non-null while a rectangle is being built. Emit writes into it instead of the
            /// output, and FlushProto commits it.
            /// </summary>
            List<(Brep, int, int, string)> cap;
            /// <summary>
            /// Curve capture buffer matching cap, committed by FlushProto with the capture's tier.
            /// </summary>
            List<Curve> capC;
            (int, int, string) capKey;
            /// <summary>
            /// Corners of the captured rectangle in [nearA, nearB, farA, farB] order, the same
            /// order TryReplay's congruence test uses.
            /// </summary>
            Point3d[] capQuad;
            /// <summary>
            /// Frame of the captured rectangle; Unset means no capture is in progress.
            /// </summary>
            Plane capPlane = Plane.Unset;

            /// <summary>
            /// Rectangles skipped in Rect, split by reason, summed in Finish into the "dropped"
            /// warning.
            /// </summary>
            int dropNoTier, dropShortRect, dropNoRange;
            /// <summary>
            /// Per-rectangle descent metadata. When null, MetaR and MetaRS read the tier's metadata
            /// instead.
            /// </summary>
            Dictionary<string, object> rMeta;
            /// <summary>
            /// Current-rectangle state read by most helpers. LabelPrep, FarWall, Side, FarSpans,
            /// RailJoin and MiterShift all use i and ti, so they are valid only during Rect for
            /// that index.
            /// </summary>
            int i, ti, st, end, type;
            /// <summary>
            /// hasDrop and fullWidth follow from the final type; isArm comes from the seat logic
            /// per rectangle.
            /// </summary>
            bool hasDrop, fullWidth, isArm;

            /// <summary>
            /// JoinOwn means this rectangle's raker side is extended to the far end of a collinear
            /// raker beyond it. JoinSkip means the side is left to a neighbouring arm.
            /// </summary>
            const int JoinNone = 0, JoinOwn = 1, JoinSkip = 2;
            int sideJoinA, sideJoinB;
            /// <summary>
            /// Near end used for each side's rail, either the rectangle corner or a joined raker
            /// end.
            /// </summary>
            Point3d sideNearA, sideNearB;
            /// <summary>
            /// Counters for joins and mitres, reported in the summary.
            /// </summary>
            int nRailJoin, nMiter;

            /// <summary>
            /// Heights and lengths of the current rectangle, computed in Rect and read by FarWall
            /// and Side.
            /// </summary>
            double zBot, zFarTop, zSoffit, zSideFront, delta, landTop, d1, zLow, lenHave, openLen, zRailTop;
            /// <summary>
            /// Descent plan for the current rectangle, or null when it has no drop.
            /// </summary>
            VomitoryDescent.Plan plan;
            Point3d ctr;
            /// <summary>
            /// fwd points from the near midpoint to the far midpoint; farPerp is set by FarWall and
            /// later used by Side, so FarWall must run first.
            /// </summary>
            Vector3d fwd, farPerp, leftV;

            /// <summary>
            /// Output lists: outBreps, outTier, outType and vr.vom_part grow together and stay
            /// index-aligned, and so do outCurves and outCurveTier.
            /// </summary>
            readonly List<string> warnings = new List<string>();
            readonly List<string> dbg = new List<string> { "STAGE=vom3d-v3-type2" };
            readonly Vom3DResult vr = new Vom3DResult();
            readonly List<Brep> outBreps = new List<Brep>();
            readonly List<int> outTier = new List<int>();
            readonly List<int> outType = new List<int>();
            readonly List<Curve> outCurves = new List<Curve>();
            readonly List<int> outCurveTier = new List<int>();
            /// <summary>
            /// This and the other per-tier sets below let each warning or debug line appear once
            /// per tier, whatever the number of rectangles in that tier.
            /// </summary>
            readonly HashSet<int> opWClampWarned = new HashSet<int>();
            /// <summary>
            /// Prototype cache keyed by (tier, type, geometry key); each entry holds the captured
            /// parts, curves, frame and corner quad.
            /// </summary>
            readonly Dictionary<(int, int, string), (List<(Brep, int, int, string)> parts, List<Curve> curves, Plane frame, Point3d[] quad)> protoOf
                = new Dictionary<(int, int, string), (List<(Brep, int, int, string)>, List<Curve>, Plane, Point3d[])>();
            /// <summary>
            /// Cache of tread heights per tier, filled by TreadZ.
            /// </summary>
            readonly Dictionary<int, List<double>> zOf = new Dictionary<int, List<double>>();
            /// <summary>
            /// Focal point per tier, filled by TreadZ; used by Classify and MiterShift as the
            /// reference.
            /// </summary>
            readonly Dictionary<int, Point3d> focalOf = new Dictionary<int, Point3d>();
            readonly HashSet<int> typeLogged = new HashSet<int>();
            /// <summary>
            /// Tiers that had at least one drop rectangle; Finish rewrites these tiers' vomitory
            /// entries.
            /// </summary>
            readonly HashSet<int> dropTiers = new HashSet<int>();
            /// <summary>
            /// Concourse cut height per tier for tier-metadata rectangles, written into the tier's
            /// vom_cut_z0 in Finish.
            /// </summary>
            readonly Dictionary<int, double> zLowOf = new Dictionary<int, double>();
            readonly HashSet<int> farLogged = new HashSet<int>();
            readonly HashSet<int> farWarned = new HashSet<int>();
            readonly HashSet<int> coreLogged = new HashSet<int>();
            readonly HashSet<int> sideLogged = new HashSet<int>();
            readonly HashSet<int> planWarned = new HashSet<int>();
            readonly HashSet<int> headLogged = new HashSet<int>();
            readonly HashSet<int> typeWarned = new HashSet<int>();
            readonly HashSet<int> sideWarned = new HashSet<int>();
            readonly HashSet<int> noneInfoed = new HashSet<int>();
            /// <summary>
            /// Worst descent overrun per tier, stored as (needed depth, available depth).
            /// </summary>
            readonly Dictionary<int, (double, double)> descOverOf = new Dictionary<int, (double, double)>();
            /// <summary>
            /// Tiers whose descent was found inside an end wall; this changes the overrun message
            /// from a hint to a warning.
            /// </summary>
            readonly HashSet<int> descHitTiers = new HashSet<int>();
            /// <summary>
            /// Far-wall pieces of the current rectangle, kept for DescHitCheck.
            /// </summary>
            List<Brep> curFarParts = new List<Brep>();
            readonly HashSet<int> widthWarned = new HashSet<int>();
            /// <summary>
            /// Railing height per tier: the front barrier height, or rise as the fallback.
            /// </summary>
            readonly Dictionary<int, double> hRailOf = new Dictionary<int, double>();
            /// <summary>
            /// Descent plans cached per tier; only tier-metadata plans are stored.
            /// </summary>
            readonly Dictionary<int, VomitoryDescent.Plan> planOf = new Dictionary<int, VomitoryDescent.Plan>();
            /// <summary>
            /// Rectangles with their own metadata and a drop; Finish writes their cut data into the
            /// descent list.
            /// </summary>
            readonly HashSet<int> dropRects = new HashSet<int>();
            readonly Dictionary<int, double> zLowOfRect = new Dictionary<int, double>();

            /// <summary>
            /// Per-rectangle edge state from here on is reset at the start of each Rect call.
            /// </summary>
            List<int> edgeKinds = new List<int>();
            /// <summary>
            /// Kind of the classified far edge, or −1 when the rectangle has no four-edge kind
            /// list.
            /// </summary>
            int farKind = -1;
            /// <summary>
            /// Wall spans along the far edge as (start, end) distances from farA.
            /// </summary>
            List<(double, double)> farSpans = new List<(double, double)>();
            int sideKindA = -1, sideKindB = -1;
            /// <summary>
            /// Rail top heights at each side's near end; NaN when no raker rail applies.
            /// </summary>
            double sideTopA = double.NaN, sideTopB = double.NaN;
            /// <summary>
            /// False when the side's far end does not reach the far wall, so the far top comes from
            /// seating heights instead.
            /// </summary>
            bool sideWallA = true, sideWallB = true;
            double sideFarTopA = double.NaN, sideFarTopB = double.NaN;
            /// <summary>
            /// Mitre shifts at the far corners; NaN means no mitre.
            /// </summary>
            double miterA = double.NaN, miterB = double.NaN;
            /// <summary>
            /// Normalized stair side for the current rectangle; FULL and BAR are set internally for
            /// full-width and non-arm rectangles.
            /// </summary>
            string side = "BOTH";
            /// <summary>
            /// Seat curve point lists per tier, loaded once for RailTopAt.
            /// </summary>
            readonly Dictionary<int, List<List<Point3d>>> ringsOf = new Dictionary<int, List<List<Point3d>>>();

            /// <summary>
            /// Stores the inputs only; all work starts in Run.
            /// </summary>
            public VomRun(SeatResult sr, double n, double rise, List<double> opWIn, List<double> opHIn,
                List<string> stairSideIn, double stairWidth, double slabT)
            {
                this.sr = sr;
                this.n = n;
                this.rise = rise;
                this.opWIn = opWIn;
                this.opHIn = opHIn;
                this.stairSideIn = stairSideIn;
                this.stairWidth = stairWidth;
                this.slabT = slabT;
            }

            /// <summary>
            /// Fixed order: Prepare may end the run early, then each rectangle index is processed,
            /// then Finish commits the last capture and builds the outputs.
            /// </summary>
            public (Vom3DResult, List<Brep>, List<int>, List<int>, List<Curve>, List<int>, SeatResult,
                (List<string>, string, List<string>, string)) Run()
            {
                var early = Prepare();
                if (early.HasValue) return early.Value;
                // Cumulative tick snapshot; Finish subtracts it from tkLoop to get the loop time.
                tkPrep = swAll.ElapsedTicks;
                for (int k = 0; k < sr.vom_rects.Count; k++)
                    Rect(k);
                tkLoop = swAll.ElapsedTicks;
                return Finish();
            }

            (Vom3DResult, List<Brep>, List<int>, List<int>, List<Curve>, List<int>, SeatResult,
                (List<string>, string, List<string>, string))? Prepare()
            {
                // Only values stored as int count; any other type or a missing key reads as 0.
                int MetaInt(string k) => sr.metadata != null && sr.metadata.TryGetValue(k, out var h) && h is int v ? v : 0;

                // Raw timers are reset so the perf line covers only this run.
                _tkUnion = _tkMerge = _tkWallBool = _tkPrism = 0;
                swAll = Stopwatch.StartNew();
                // These metadata entries are set before the empty-input check, so even an empty
                // result carries them.
                vr.metadata["spec_version"] = "v0.1.0";
                vr.metadata["producer_component"] = "STD-VOM3D-001";
                // Returning null means "carry on": there are rectangles to build. The code below
                // only explains the empty case.
                if (sr.vom_rects != null && sr.vom_rects.Count > 0) return null;

                // The counts of rectangles removed by the Cut and Opening Cut steps explain why
                // none are left.
                int cutRemoved = MetaInt("cut_vom_removed");
                int ocutRemoved = MetaInt("ocut_vom_removed");
                // A producer value that is not a string reads as empty, which the debug line shows
                // as "?".
                string producer = sr.metadata != null && sr.metadata.TryGetValue("seat_producer", out var pv) ? pv as string ?? "" : "";
                dbg.Add($"VOM3D-EMPTY seat_producer={(producer.Length > 0 ? producer : "?")} cut_vom_removed={cutRemoved} ocut_vom_removed={ocutRemoved}");
                // Cut removals take priority over producer hints. Example: cutRemoved 2 and
                // ocutRemoved 0 give "Cut removed all 2".
                if (cutRemoved + ocutRemoved > 0)
                {
                    string how = cutRemoved > 0 && ocutRemoved > 0 ? $"Cut removed {cutRemoved} and Opening Cut removed {ocutRemoved}"
                        : cutRemoved > 0 ? $"Cut removed all {cutRemoved}" : $"Opening Cut removed all {ocutRemoved}";
                    warnings.Add("[HINT] Seat Result carries no vomitory rectangles - nothing to build: " + how + " (none falls in the part that was kept).");
                }
                else if (producer == "STD-SEAT-002")
                    warnings.Add("Seat Result carries no vomitory rectangles - nothing to build. Draw vomitory outlines into Custom Seat Custom Voms where the openings go.");
                else if (producer == "STD-SEAT-001")
                    warnings.Add("Seat Result carries no vomitory rectangles - nothing to build. Wire Vomitory into Seat, and check that its Vom Enabled turns at least one tier on.");
                else
                    warnings.Add("Seat Result carries no vomitory rectangles - nothing to build. Wire Vomitory into Seat (with Vom Enabled on for a tier), or draw vomitory outlines into Custom Seat Custom Voms.");
                // The empty result returns the input seat result itself, not a copy.
                return (vr, outBreps, outTier, outType, outCurves, outCurveTier, sr, (warnings, "no vomitories", dbg, "perf_ms: n/a"));
            }

            // 직사각형 1개 처리
            void Rect(int idx)
            {
                // Sets the field that every helper reads as the current rectangle index.
                i = idx;
                // Commits the previous rectangle's captured output before the per-rectangle state
                // below is reset.
                FlushProto();
                // A missing tier entry reads as −1, which skips the rectangle below.
                ti = i < sr.vom_tier.Count ? sr.vom_tier[i] : -1;
                // Edge kinds, arm flag and own descent metadata are read before the skip checks,
                // so later helpers see this rectangle's values.
                edgeKinds = SeatLogic.VomEdgeKinds(sr, i);
                isArm = SeatLogic.VomIsArm(sr, i);
                rMeta = SeatLogic.VomDescentOwn(sr, i);
                farKind = -1;
                farSpans = new List<(double, double)>();
                sideKindA = -1; sideKindB = -1;
                sideTopA = double.NaN; sideTopB = double.NaN;
                sideWallA = true; sideWallB = true;
                sideFarTopA = double.NaN; sideFarTopB = double.NaN;
                sideJoinA = JoinNone; sideJoinB = JoinNone;
                miterA = double.NaN; miterB = double.NaN;
                // A new list is created, not cleared, so parts already captured for an earlier
                // rectangle are not affected.
                curFarParts = new List<Brep>();
                if (ti < 0)
                {
                    dropNoTier++;
                    dbg.Add($"VOM[{i}]: vom_tier<0 — skipped");
                    return;
                }
                var rp = SeatLogic.PolylinePts(sr.vom_rects[i]);
                // Plan length between two vertices; it is only called after the point-count check
                // below.
                double E(int a, int b) => Math.Sqrt((rp[a].X - rp[b].X) * (rp[a].X - rp[b].X) + (rp[a].Y - rp[b].Y) * (rp[a].Y - rp[b].Y));
                if (rp == null || rp.Count < 4)
                {
                    dropShortRect++;
                    dbg.Add($"VOM[{i}] t{ti}: rect < 4 pts — skipped");
                    return;
                }
                // Edge and diagonal lengths are logged, which lets congruent rectangles be spotted
                // in the debug output.
                dbg.Add($"RECTSIG[{i}] t{ti} e=[{E(0, 1):F1},{E(1, 2):F1},{E(2, 3):F1},{E(3, 0):F1}]" + $" dg=[{E(0, 2):F1},{E(1, 3):F1}]");

                // TreadZ also records the tier focal point, which the classification below depends
                // on.
                var zs = TreadZ(ti);
                var range = SeatLogic.VomRange(sr, i);
                if (zs == null || !range.HasValue)
                {
                    dropNoRange++;
                    warnings.Add($"vomitory {i} (tier {ti + 1}) carries no tread heights or tread range - skipped." + " Recompute Vomitory or Custom Seat with the current build.");
                    return;
                }
                // st and end are tread indices into zs for the vomitory's start and end rows.
                st = range.Value.Item1;
                end = range.Value.Item2;
                int nz = zs.Count;
                // A start past the last tread has no floor height, so the rectangle is dropped.
                if (st >= nz)
                {
                    dropNoRange++;
                    dbg.Add($"VOM[{i}] t{ti}: tread range st={st} is past the tier's {nz} tread(s) — skipped");
                    return;
                }
                // zBot is the start tread height and the level of the top landing; the clamps keep
                // the index inside zs.
                zBot = zs[Math.Max(0, Math.Min(st, nz - 1))];
                int ec = Math.Max(0, Math.Min(end, nz - 1));
                // The ceiling is the tread above the range end. Past the last tread it
                // extrapolates one tread spacing. For example, zs=[0,400,800] with end=2 gives
                // zCeil=800+400=1200.
                double zCeil = ec + 1 <= nz - 1 ? zs[ec + 1] : zs[ec] + (nz >= 2 ? zs[nz - 1] - zs[nz - 2] : 0);
                // The far wall reaches one rise above the ceiling tread, and the soffit sits one
                // slab below it.
                zFarTop = zCeil + rise;
                zSoffit = zCeil - slabT;
                // The side wall's near top is one rise above the tread after the start. Example:
                // zs = [0, 400, 800], st = 0 and rise 600 give 1000.
                zSideFront = zs[Math.Max(0, Math.Min(st + 1, nz - 1))] + rise;

                // Metadata values are doubles, so the type is rounded; with no value it reads as
                // type 1.
                type = (int)Math.Round(MetaR("vom_type", 1));
                if (type < VomitoryDescent.Type1 || type > VomitoryDescent.Type4)
                {
                    if (typeWarned.Add(ti))
                        warnings.Add($"tier {ti + 1} vomitory type {type} is not supported - built as type 1 (BASIC). Check Vom Type Mode on Vomitory.");
                    type = VomitoryDescent.Type1;
                }
                // Only arm rectangles can have a drop; all other rectangles are always built as
                // type 1.
                if (!isArm) type = VomitoryDescent.Type1;
                // hasDrop and fullWidth are recomputed again if the drop check below falls back to
                // type 1.
                hasDrop = VomitoryDescent.HasDrop(type);
                fullWidth = type == VomitoryDescent.Type3 || type == VomitoryDescent.Type4;
                // A missing or null entry reads as BOTH, and " left " becomes "LEFT".
                side = (At(stairSideIn, ti, "BOTH") ?? "BOTH").Trim().ToUpperInvariant();
                if (side != "LEFT" && side != "RIGHT" && side != "BOTH" && side != "NONE")
                {
                    if (sideWarned.Add(ti))
                        warnings.Add($"tier {ti + 1} Stair Side Mode '{side}' is not recognized - treated as BOTH.");
                    side = "BOTH";
                }
                // FULL and BAR are set after validation, so they never reach the unrecognized-side
                // warning.
                if (fullWidth) side = "FULL";
                if (!isArm) side = "BAR";

                delta = 0; landTop = 0; d1 = 0; plan = null;
                if (hasDrop)
                {
                    // The drop is the height from the top landing down to the concourse.
                    delta = MetaR("stair_delta", 0);
                    // A drop of one unit or less is treated as no drop, and every drop-related
                    // choice falls back to type 1.
                    if (delta <= Units.L(1))
                    {
                        warnings.Add($"tier {ti + 1} Vomitory marked type {type} but carries no drop" + " - built as type 1 (BASIC). Recompute Vomitory with the current build.");
                        type = VomitoryDescent.Type1;
                        hasDrop = false;
                        fullWidth = false;
                        delta = 0;
                        side = "BOTH";
                    }
                    else
                    {
                        // Drop tiers are recorded even for per-rectangle metadata; Finish uses
                        // dropTiers to decide whether to rewrite the vomitory tiers.
                        dropTiers.Add(ti);
                        if (rMeta != null) dropRects.Add(i);
                        d1 = MetaR("first_tread_depth", 0);
                        // Removing the first tread defaults to on for type 2 and off otherwise,
                        // unless metadata says so.
                        bool removeFirst = MetaR("remove_first_tread", type == VomitoryDescent.Type2 ? 1 : 0) > 0.5;
                        if (removeFirst && d1 <= Units.L(1))
                        {
                            var sec = sr.sections != null && ti < sr.sections.Count ? sr.sections[ti] : null;
                            double? td = sec?.rows == null || st >= sec.rows.Count ? null : sec.rows[st].tread_depth;
                            // The fallback order is the stored depth, then the section row's tread
                            // depth at the start row, then a fixed default.
                            d1 = td.HasValue && td.Value > Units.L(1) ? td.Value : Units.Norm(800, 32);
                            dbg.Add($"TYPE t{ti}: first_tread_depth 메타 없음 → sections 폴백 d1={d1:F0}{Units.Label} (구 빌드 SRD?)");
                        }
                        // The landing must cover the removed first tread. Example: land_depth 600
                        // and d1 800 give landTop 800.
                        landTop = Math.Max(MetaR("land_depth", 0), removeFirst ? d1 : 0);
                        // Plans read from tier metadata are cached per tier. Plans from
                        // per-rectangle metadata are rebuilt every time and never cached, because
                        // each rectangle may differ.
                        if (rMeta != null || !planOf.TryGetValue(ti, out plan))
                        {
                            // Any descent_kind other than RAMP, compared without case, builds a
                            // stair.
                            bool ramp = string.Equals(MetaRS("descent_kind", "STAIR"), "RAMP", StringComparison.OrdinalIgnoreCase);
                            // The plan gets the drop, ramp slope, whether there are mid-landings,
                            // and their depth; its run, riser, going and segments drive all
                            // descent geometry.
                            plan = VomitoryDescent.MakePlan(ramp, delta, MetaR("ramp_slope", 12), MetaR("mid_land_count", 0) > 0.5, MetaR("mid_land_depth", 0));
                            if (rMeta == null) planOf[ti] = plan;
                            // A stored run that differs from the recomputed one by more than one
                            // unit gives a once-per-tier warning; no geometry changes.
                            double runMeta = MetaR("descent_run", -1);
                            if (runMeta > 0 && Math.Abs(runMeta - plan.run) > Units.L(1) && planWarned.Add(ti))
                                warnings.Add($"tier {ti + 1} descent run differs - Vomitory {Units.FmtPair(runMeta, plan.run).Item1} vs Vom 3D {Units.FmtPair(runMeta, plan.run).Item2}." +
                                             " The two components may be on different builds - recompute with the same build.");
                            // Ramps skip the step-count check because they have no steps.
                            int stepsMeta = plan.ramp ? -1 : (int)Math.Round(MetaR("descent_steps", -1));
                            if (stepsMeta >= 0 && stepsMeta != plan.steps && planWarned.Add(ti))
                                warnings.Add($"tier {ti + 1} descent steps differ - Vomitory {stepsMeta} vs Vom 3D {plan.steps} steps." +
                                             " The two components may be on different builds - recompute with the same build.");
                        }
                        if (typeLogged.Add(ti))
                            dbg.Add($"TYPE t{ti}: 2D 결정 vom_type={type}({VomitoryDescent.KindName(type)}) · Δ={delta:F0}{Units.Label} · {plan.Describe()} · 상부계단참={landTop:F0}(첫트레드 {d1:F0}){Units.Label} · 폭배치={(fullWidth ? "전폭 1조" : "측면 " + side)} | {(rMeta != null ? "rect 메타(Custom Seat+VD)" : "티어 메타")} why={MetaRS("vom_type_why", "(2D 메타 없음)")}");
                    }
                }
                else if (typeLogged.Add(ti))
                    dbg.Add($"TYPE t{ti}(st={st}): 2D 결정 vom_type={type}(BASIC)" + $" | why={MetaRS("vom_type_why", "(2D 메타 없음 — 구 빌드 SRD?)")}");

                // For a rectangle with no drop, delta is 0 and zLow equals zBot.
                zLow = zBot - delta;
                // Opening height is per tier from the wired list, else a default.
                double opH = AtD(opHIn, ti, Units.Norm(2400, 96));
                if (type == VomitoryDescent.Type2 && side == "NONE" && noneInfoed.Add(ti))
                    warnings.Add($"[INFO] tier {ti + 1} type 2 with Stair Side Mode NONE - no stairs, railing rule only.");

                // Only the first four points are used, so a closed polyline's repeated start point
                // is ignored.
                var quad = rp.Take(4).ToArray();
                // Uses the focal point from TreadZ only after TreadZ(ti) has run above; otherwise
                // the centroid of the quad.
                var focal = focalOf.TryGetValue(ti, out var fp) ? fp : Centroid(quad);
                var cls = Classify(quad, focal, edgeKinds);
                // farKind is −1 for rectangles drawn without edge kinds; later checks use that to
                // take the arm-based rules.
                farKind = edgeKinds.Count == 4 ? edgeKinds[cls.farE] : -1;
                double farLen = cls.farA.DistanceTo(cls.farB);
                // The opening width comes from the wired list when present. Without it, a drawn
                // rectangle with edge kinds takes the far edge length, and others take the
                // default.
                bool opWWired = opWIn != null && opWIn.Count > 0;
                bool opWDrawn = !opWWired && edgeKinds.Count == 4;
                // Example: nothing wired, four edge kinds and farLen 3000 give opW 3000 with
                // opWDrawn true.
                double opW = opWWired || edgeKinds.Count != 4 ? AtD(opWIn, ti, Units.Norm(2700, 108)) : farLen;
                // Clamping applies only when the far edge is a drawn opening (kind 3); the wired
                // width never exceeds the drawn edge.
                if (opWWired && edgeKinds.Count == 4 && farKind == VomEdge.Opening && opW > farLen)
                {
                    opW = farLen;
                    opWDrawn = true;
                    nOpenClamp++;
                    if (opWClampWarned.Add(ti))
                        warnings.Add($"[HINT] tier {ti + 1} Opening Widths is wider than the opening edge you drew ({Units.Fmt(farLen)}) - clamped to it. " +
                                     "Opening Widths is one value per tier, so draw each opening at the width you want.");
                }

                // LabelPrep also fills the far spans, side kinds, joins, rail tops and mitres used
                // by FarWall and Side below.
                string key = LabelPrep(cls, focal, farLen, opW, opWDrawn, out bool farTrimmed, out bool cutOpening, out bool noWall);
                // Drop and landing depth enter the key so rectangles with different descents never
                // replay each other's solids.
                if (hasDrop) key += $"|d{delta:F1}|l{landTop:F1}|{MetaRS("descent_kind", "STAIR").ToUpperInvariant()}|s{MetaR("ramp_slope", 12):F4}|ml{(MetaR("mid_land_count", 0) > 0.5 ? 1 : 0)},{MetaR("mid_land_depth", 0):F1}";
                // Replay time is measured apart, so the perf line shows what prototypes cost.
                long t0 = Stopwatch.GetTimestamp();
                // Replay reuses a congruent rectangle's solids with the same key; in that case
                // nothing below is built.
                bool replayed = TryReplay(ti, type, key, cls, out int nb);
                tkReplay += Stopwatch.GetTimestamp() - t0;
                if (replayed)
                {
                    nReplayRect++;
                    // A replayed drop rectangle with its own metadata still records its cut height
                    // for Finish.
                    if (hasDrop && rMeta != null) zLowOfRect[i] = zLow;
                    dbg.Add($"VOM[{i}] t{ti}: 프로토타입 오리엔트 복제 breps={nb}");
                    return;
                }

                nBuiltRect++;
                // From here every Emit and EmitC call goes into the capture buffers until the next
                // FlushProto.
                cap = new List<(Brep, int, int, string)>();
                capC = new List<Curve>();
                // The capture key matches the lookup key TryReplay uses for later rectangles.
                capKey = (ti, type, key);
                // Frame and quad are stored with the captured parts so later congruent rectangles
                // can be mapped onto this one.
                capPlane = RectFrame(cls);
                // Corner order must match the array that TryReplay passes to Congruent.
                capQuad = new[] { cls.nearA, cls.nearB, cls.farA, cls.farB };
                // The centre decides which side a wall is on and which way its thickness grows.
                ctr = Centroid(quad);
                fwd = Unit3(cls.farMid - cls.nearMid);
                // lenHave is the rectangle's depth from near to far midpoint.
                lenHave = cls.nearMid.DistanceTo(cls.farMid);
                // openLen is set equal to lenHave, so FarWall's set-back max(0, lenHave − openLen)
                // is 0 and the wall stands on the far edge.
                openLen = lenHave;
                double zFloorFar = FarWall(cls, focal, farLen, opW, opH, opWDrawn, cutOpening, noWall, farTrimmed);
                // Rail tops for type 2 rail walls sit one rise above the top landing.
                zRailTop = zBot + rise;
                // leftV points to the left of forward in plan, for the left/right test in Side.
                leftV = Unit3(Perp90(fwd));
                // Stair sides are counted only for type 2: 0 for NONE, 2 for BOTH, otherwise 1.
                int stairSides = type != VomitoryDescent.Type2 || side == "NONE" ? 0 : side == "BOTH" ? 2 : 1;
                // Width is measured along the near edge; the descent and corridor checks use it.
                double width = cls.nearA.DistanceTo(cls.nearB);
                // With no plan the run counts as 0.
                double run = plan?.run ?? 0;

                if (hasDrop)
                {
                    // The cut height goes to the per-rectangle or per-tier store, matching where
                    // Finish writes it back.
                    if (rMeta != null) zLowOfRect[i] = double.IsNaN(zFloorFar) ? zLow : zFloorFar;
                    else zLowOf[ti] = double.IsNaN(zFloorFar) ? zLow : zFloorFar;

                    // The rail height is resolved once per tier from the section rows.
                    if (!hRailOf.ContainsKey(ti))
                    {
                        var sec = sr.sections != null && ti < sr.sections.Count ? sr.sections[ti] : null;
                        double? hb = null;
                        if (sec?.rows != null && sec.rows.Count > 0)
                        {
                            int ri = Math.Max(0, Math.Min(st, sec.rows.Count - 1));
                            // The row at the start index is tried first, then row 0's value.
                            hb = sec.rows[ri].front_barrier_height ?? sec.rows[0].front_barrier_height;
                        }
                        if (hb.HasValue && hb.Value > Units.L(1))
                        {
                            hRailOf[ti] = hb.Value;
                            dbg.Add($"RAIL-H t{ti}: front_barrier_height={hb.Value:F0}{Units.Label} (SRD Row) — 계단참·계단 난간 상단 기준");
                        }
                        else
                        {
                            // Without a usable barrier height, rise is used; only type 2 warns,
                            // because only type 2 builds rails from it.
                            hRailOf[ti] = rise;
                            if (type == VomitoryDescent.Type2)
                                warnings.Add($"[HINT] tier {ti + 1} carries no front barrier height - Wall Rise" +
                                             $" ({Units.Fmt(rise)}) was used as the stair railing height. Wire Section Plus into the chain to use the real value.");
                            dbg.Add($"RAIL-H t{ti}: front_barrier_height 없음 → wall_rise {rise:F0}{Units.Label} 폴백{(type == VomitoryDescent.Type2 ? "" : " (Type 3/4 — 미사용)")}");
                        }
                    }
                    dbg.Add($"VOM[{i}] t{ti}: zLow={zLow:F0} zBot={zBot:F0} | {plan.Describe()} | 상부계단참={landTop:F0}(첫트레드 {d1:F0}) side={side} 폭={width:F0} 깊이={lenHave:F0}{Units.Label}");
                    // Overrun example: landTop 800, run 5200 and lenHave 5500 give over = 500.
                    if (landTop + run > lenHave)
                    {
                        double over = landTop + run - lenHave;
                        // Keeps only the worst overrun per tier, stored as (need, have). The
                        // overrun is need−have.
                        if (!descOverOf.TryGetValue(ti, out var prev) || over > prev.Item1 - prev.Item2)
                            descOverOf[ti] = (landTop + run, lenHave);
                    }
                    if (fullWidth)
                    {
                        // Example: width 3000 and n 300 give clear 2400, inside both side walls.
                        double clear = width - 2 * n;
                        if (coreLogged.Add(ti))
                            dbg.Add($"PARAM t{ti}: 폭(near변)={width:F0} 측벽n={n:F0} → {(plan.ramp ? "램프" : "계단")} 유효폭={clear:F0}{Units.Label} (전폭 1조, stair_w 미적용)");
                        if (clear < ClearWidthMin && widthWarned.Add(ti))
                            warnings.Add($"[HINT] tier {ti + 1} clear width inside side walls {Units.FmtPair(clear, ClearWidthMin).Item1} < {Units.FmtPair(clear, ClearWidthMin).Item2} - increase Vom Widths on Vomitory (tier {ti + 1}) or reduce Wall Thickness.");
                    }
                    else
                    {
                        // Corridor width left between stairs. For example, width 6000, n 300,
                        // stair 1200: with BOTH it is 6000−2·(600+1200)=2400; with one side it is
                        // 6000−1800−300=3900.
                        double corridor = width - stairSides * (2 * n + stairWidth) - (2 - stairSides) * n;
                        if (coreLogged.Add(ti))
                            dbg.Add($"PARAM t{ti}: 폭(near변)={width:F0} 측벽n={n:F0} 계단폭={stairWidth:F0} 계단면수={stairSides} → 중앙통로={corridor:F0}{Units.Label} (측벽 실두께=2n={2 * n:F0})");
                        // The corridor hint applies only when stairs were placed.
                        if (stairSides > 0 && corridor < ClearWidthMin && widthWarned.Add(ti))
                            warnings.Add($"[HINT] tier {ti + 1} center corridor after stair placement {Units.FmtPair(corridor, ClearWidthMin).Item1} < {Units.FmtPair(corridor, ClearWidthMin).Item2} - increase Vom Widths on Vomitory (tier {ti + 1}).");
                    }
                    if (headLogged.Add(ti))
                        dbg.Add($"HEAD t{ti}: end={end} (2D 확정 · 하강부 기준 유효고 판정은 VOMITORY-001 소관)");
                }

                if (fullWidth && plan != null)
                {
                    // Width direction runs from nearA to nearB; the descent is extruded along it.
                    Vector3d wDir = Unit3(cls.nearB - cls.nearA);
                    // A full-width descent sits between the two side walls, inset n on each side,
                    // and is at least one unit wide.
                    double w = Math.Max(Units.L(1), width - 2 * n);
                    // The descent starts one wall thickness in from nearA, so it sits inside the
                    // side walls.
                    Point3d dOrigin = cls.nearA + wDir * n;
                    long td0 = Stopwatch.GetTimestamp();
                    // The section solid includes the soffit; with a failed underside it uses the
                    // offset fallback and warns.
                    var desc = DescentSectionSolid(dOrigin, fwd, wDir, w, plan, landTop, zBot, slabT, warnings, dbg, $"t{ti}/DESC{i}", $"tier {ti + 1} vomitory {i}");
                    tkDesc += Stopwatch.GetTimestamp() - td0;
                    if (desc != null)
                    {
                        // A full-width descent is emitted as one part named RAMP or STEP.
                        Emit(desc, ti, type, plan.ramp ? "RAMP" : "STEP");
                        if (plan.ramp) nRamp++; else nStep++;
                        // The end-wall clash test runs only on a built descent.
                        DescHitCheck(desc);
                    }
                    else
                        warnings.Add($"tier {ti + 1} vomitory {i}: the {(plan.ramp ? "ramp" : "stair")} solid could not be built - it is missing from the output.");
                    // dEnd is the far end of the descent's width at the near edge.
                    Point3d dEnd = dOrigin + wDir * w;
                    // Outline of the top landing area at landing height.
                    EmitP(PolyC(
                        new Point3d(dOrigin.X, dOrigin.Y, zBot),
                        new Point3d(dOrigin.X + fwd.X * landTop, dOrigin.Y + fwd.Y * landTop, zBot),
                        new Point3d(dEnd.X + fwd.X * landTop, dEnd.Y + fwd.Y * landTop, zBot),
                        new Point3d(dEnd.X, dEnd.Y, zBot),
                        new Point3d(dOrigin.X, dOrigin.Y, zBot)));
                }

                long ts = Stopwatch.GetTimestamp();
                // With edge kinds, only raker sides get walls here; other side kinds get none.
                if (edgeKinds.Count == 4)
                {
                    int own = 0;
                    // sideNearA and sideNearB may be joined raker ends rather than the rectangle
                    // corners.
                    foreach (var (nearP, farP, tag, kind, join) in new[]
                             { (sideNearA, cls.sideA1, "A", sideKindA, sideJoinA), (sideNearB, cls.sideB1, "B", sideKindB, sideJoinB) })
                    {
                        // Only raker (kind 4) sides that are not handed to a neighbouring
                        // rectangle get a side wall here.
                        if (kind == VomEdge.Raker && join != JoinSkip)
                        {
                            // toFarWall is false when the raker side's far end misses the far wall
                            // spans, so the wall stops at the raw far point.
                            Side(nearP, farP, tag, tag == "A" ? sideWallA : sideWallB);
                            own++;
                        }
                    }
                    // A debug line notes rectangles that build no side wall at all.
                    if (own == 0)
                        dbg.Add($"VOM[{i}] t{ti}: no own RAKER side (kinds {sideKindA},{sideKindB} join {sideJoinA},{sideJoinB}) — no side railing here");
                }
                else
                {
                    // Without edge kinds, both sides get walls from corner to corner, each
                    // reaching the far wall.
                    foreach (var (p0, p1, tag) in new[] { (cls.sideA0, cls.sideA1, "A"), (cls.sideB0, cls.sideB1, "B") })
                        Side(p0, p1, tag, true);
                }
                // Side time includes landings, stairs and rails built inside Side.
                tkSide += Stopwatch.GetTimestamp() - ts;
            }

            // 변 종류·연결·마이터를 정하고 프로토타입 키를 만든다
            string LabelPrep(RectCls cls, Point3d fc, double farLen, double opW, bool opWDrawn,
                out bool farTrimmed, out bool cutOpening, out bool noWall)
            {
                // JoinOwn tags record how far the near end moved, so rectangles with different
                // joins get different keys.
                string JoinTag(int j, Point3d nearP, Point3d rectNear) => j switch
                {
                    JoinSkip => "skip",
                    JoinOwn => $"+{Flat(nearP).DistanceTo(Flat(rectNear)):F0}",
                    _ => ""
                };
                // Spans are written with whole-unit precision; this text goes into both the debug
                // line and the key.
                string Spans(string sep) => string.Join(sep, farSpans.Select(s => $"{s.Item1:F0}-{s.Item2:F0}"));

                // Far spans must be known before SideRail, which calls FarWallAt and reads them.
                farSpans = FarSpans(cls, farLen);
                // With a far-edge kind of 2, the wall counts as trimmed unless one span covers the
                // whole edge.
                farTrimmed = edgeKinds.Count == 4 && farKind == VomEdge.Wall &&
                             (farSpans.Count != 1 || farSpans[0].Item1 > Units.L(1) || farSpans[0].Item2 < farLen - Units.L(1));
                // By default each side's rail starts at the rectangle corner; RailJoin may move
                // it.
                sideNearA = cls.sideA0;
                sideNearB = cls.sideB0;
                if (edgeKinds.Count == 4)
                {
                    // Side kinds come from the two edges next to the near edge, matching
                    // Classify's side order.
                    sideKindA = edgeKinds[(cls.nearE + 1) % 4];
                    sideKindB = edgeKinds[(cls.nearE + 3) % 4];
                    // Joins are resolved only for raker sides.
                    if (sideKindA == VomEdge.Raker) (sideJoinA, sideNearA) = RailJoin(cls.sideA0, cls.sideA1);
                    if (sideKindB == VomEdge.Raker) (sideJoinB, sideNearB) = RailJoin(cls.sideB0, cls.sideB1);
                    // A skipped side gets no rail heights, so its tops stay NaN.
                    if (sideKindA == VomEdge.Raker && sideJoinA != JoinSkip)
                        (sideTopA, sideWallA, sideFarTopA) = SideRail(cls, farLen, sideNearA, cls.sideA1);
                    if (sideKindB == VomEdge.Raker && sideJoinB != JoinSkip)
                        (sideTopB, sideWallB, sideFarTopB) = SideRail(cls, farLen, sideNearB, cls.sideB1);
                    // Mitres are worked out only for far edges that carry a wall or an opening.
                    if (farKind == VomEdge.Wall || farKind == VomEdge.Opening)
                    {
                        // perp points from the far edge toward the reference, the direction the
                        // wall thickness grows.
                        Vector3d perp = PerpToward(cls.farA, cls.farB, fc);
                        miterA = MiterShift(cls, farLen, perp, fc, true);
                        miterB = MiterShift(cls, farLen, perp, fc, false);
                    }
                }
                // Without edge kinds, arms get an opening; with them, only a drawn opening edge
                // (kind 3) does.
                cutOpening = farKind < 0 ? isArm : farKind == VomEdge.Opening;
                // Open, inner and cut far edges get neither a wall nor a railing line.
                noWall = farKind == VomEdge.Open || farKind == VomEdge.Inner || farKind == VomEdge.Cut;
                if (noWall) nNoWall++;
                else if (!cutOpening)
                {
                    // Barrier walls are far walls with no opening and a wall-type edge, counted
                    // for the summary.
                    nBarWall++;
                    if (farTrimmed) nWallTrim++;
                }
                if (edgeKinds.Count == 4)
                {
                    // Counts only; nothing here changes geometry.
                    nRailJoin += (sideJoinA == JoinOwn ? 1 : 0) + (sideJoinB == JoinOwn ? 1 : 0);
                    nMiter += (!double.IsNaN(miterA) ? 1 : 0) + (!double.IsNaN(miterB) ? 1 : 0);
                    if (!isArm)
                        nBarSide += (sideKindA == VomEdge.Raker && sideJoinA != JoinSkip ? 1 : 0) + (sideKindB == VomEdge.Raker && sideJoinB != JoinSkip ? 1 : 0);
                }
                // This line records every value that shapes the rectangle, which makes differing
                // prototype keys easy to trace.
                dbg.Add($"VOM[{i}] t{ti}: st={st} end={end} zBot={zBot:F0} zFar={zFarTop:F0} zSideF={zSideFront:F0} | far_kind={farKind} arm={(isArm ? 1 : 0)} opW={opW:F0}{(opWDrawn ? "(drawn)" : "")} far_len={farLen:F0}" +
                        (edgeKinds.Count != 4 ? "" :
                            $" | side_kind={sideKindA}{JoinTag(sideJoinA, sideNearA, cls.sideA0)},{sideKindB}{JoinTag(sideJoinB, sideNearB, cls.sideB0)} rail_top={sideTopA:F0}→{(sideWallA ? "wall" : $"{sideFarTopA:F0}")},{sideTopB:F0}→{(sideWallB ? "wall" : $"{sideFarTopB:F0}")} wall=[{Spans(" ")}] miter={miterA:F1},{miterB:F1}"));

                // Everything that shapes the geometry goes into the key. Two rectangles with equal
                // keys and congruent quads produce identical solids.
                string key = side + (FrameFlipped(cls) ? "|L" : "|R") + $"|t{st},{end}";
                // With edge kinds, the key also carries the four kinds in near, side A, far, side
                // B order, the spans, rail tops, joins and mitres.
                if (edgeKinds.Count == 4)
                    key += $"|k{edgeKinds[cls.nearE]}{sideKindA}{edgeKinds[cls.farE]}{sideKindB}|w{Spans(";")}|z{sideTopA:F0},{(sideWallA ? "w" : $"{sideFarTopA:F0}")},{sideTopB:F0},{(sideWallB ? "w" : $"{sideFarTopB:F0}")}|j{JoinTag(sideJoinA, sideNearA, cls.sideA0)},{JoinTag(sideJoinB, sideNearB, cls.sideB0)}|m{miterA:F1},{miterB:F1}";
                // Example key for a plain rectangle: "BOTH|R|t0,5".
                return key;
            }

            // 원변 끝벽(개구 포함) — 반환값 = 벽 바닥 높이
            double FarWall(RectCls cls, Point3d fc, double farLen, double opW, double opH, bool opWDrawn,
                bool cutOpening, bool noWall, bool farTrimmed)
            {
                // farPerp is stored in a field, because Side later uses it to reach the far wall.
                farPerp = PerpToward(cls.farA, cls.farB, fc);
                // zFloor is overwritten below before it is returned.
                double zFloor = double.NaN;
                long t0 = Stopwatch.GetTimestamp();
                // The wall is set back from the far edge by lenHave−openLen, never by a negative
                // amount.
                double back = Math.Max(0, lenHave - openLen);
                // fA and fB are the far edge corners on the outer face of the wall.
                Point3d fA = cls.farA - fwd * back;
                Point3d fB = cls.farB - fwd * back;
                // gA and gB lie one wall thickness toward the reference, on the inner face.
                Point3d gA = fA + farPerp * n;
                Point3d gB = fB + farPerp * n;
                if (edgeKinds.Count == 4 && farKind == VomEdge.Opening)
                {
                    // u runs along the far edge from A to B; the mitre shifts are measured along
                    // it.
                    Vector3d u = Unit3(fB - fA);
                    // Mitered corners move the inner face of the wall so it meets the neighbouring
                    // far wall.
                    if (!double.IsNaN(miterA)) gA += u * miterA;
                    if (!double.IsNaN(miterB)) gB += u * miterB;
                }
                // The wall footprint in loop order: outer A, outer B, inner B, inner A.
                var quad = new[] { fA, fB, gB, gA };
                var tops = new[] { zFarTop, zFarTop, zFarTop, zFarTop };
                // With a drop, the wall goes down to the concourse level instead of the landing.
                double zb = hasDrop ? zLow : zBot;
                // This check only logs: it reports when the walking surface at the opening is
                // above the wall base.
                if (hasDrop && fullWidth && plan != null && !farLogged.Contains(ti))
                {
                    BuildDescentProfile(plan, landTop, zBot, slabT, out var top, out _, out _);
                    double tq = openLen;
                    // zq is the walking-surface height at the opening position.
                    double zq = ZAt(top, tq);
                    if (zq > zb + Units.L(1))
                        dbg.Add($"FAR t{ti}: Type {type} — 하단 = 콘코스 {zb:F0}(드랍 추종). " +
                                $"개구 면 보행면은 {zq:F0}(t={tq:F0}) 로 {zq - zb:F0}{Units.Label} 높다 " +
                                "— 전개가 개구 깊이를 넘어 하강이 개구 밖에서 끝난다.");
                }
                // The returned floor is the wall base height, which Rect stores as the cut height.
                zFloor = zb;
                if (noWall)
                {
                    dbg.Add($"VOM far{i}: far edge is {(farKind == VomEdge.Open ? "OPEN (entry level)" : farKind == VomEdge.Cut ? "CUT (cut face)" : "INNER (split seam)")} — no wall, no railing line");
                }
                else
                {
                    // A wall-kind far edge with edge kinds is always built from spans, even when
                    // one span covers the whole edge.
                    bool trimmed = !cutOpening && edgeKinds.Count == 4 && farKind == VomEdge.Wall;
                    Vector3d uW = Unit3(fB - fA);
                    // Span footprint from distance s0 to s1 along the edge. The inner corners take
                    // the mitre shift only at span ends that touch the edge ends.
                    Point3d[] SpanQuad(double s0, double s1)
                    {
                        Point3d c0 = fA + uW * s0;
                        Point3d c1 = fA + uW * s1;
                        Point3d e0 = c0 + farPerp * n;
                        Point3d e1 = c1 + farPerp * n;
                        if (s0 <= Units.L(1) && !double.IsNaN(miterA)) e0 += uW * miterA;
                        // Example: farLen 6000 with a span ending at 6000 applies miterB to the
                        // inner end corner.
                        if (s1 >= farLen - Units.L(1) && !double.IsNaN(miterB)) e1 += uW * miterB;
                        return new[] { c0, c1, e1, e0 };
                    }
                    // Outlines are drawn at the wall top height.
                    Point3d AtTop(Point3d p) => new Point3d(p.X, p.Y, zFarTop);

                    // A trimmed wall is built from span pieces below, so the whole-edge prism is
                    // skipped.
                    Brep solid = trimmed ? null : PrismVarTop(quad, zb, tops, dbg, $"t{ti}/far{i}");
                    // A trimmed wall goes ahead even with no whole-edge prism, since its spans are
                    // built apart.
                    if (trimmed || solid != null)
                    {
                        // h is the wall height from its base to its top.
                        double h = zFarTop - zb;
                        // The height warning applies only to walls that get an opening.
                        if ((farKind < 0 ? isArm : farKind == VomEdge.Opening) && opH > h - Units.L(1) && farWarned.Add(ti))
                            warnings.Add($"tier {ti + 1} opening height ({Units.FmtPair(opH, h).Item1}) >= end-wall height ({Units.FmtPair(opH, h).Item2})" +
                                         " - the wall splits into two side pieces at the top. Lower Opening Heights," +
                                         " or raise Wall Rise / the opening's end tread.");
                        if (farLogged.Add(ti))
                            dbg.Add($"FAR t{ti}: 위치 t={openLen:F0}(오픈에어 끝, rect far−{lenHave - openLen:F0})" +
                                    $" 바닥={zb:F0}(type{type} — 하강형이면 콘코스 zLow/보행면)" +
                                    $" 상단={zFarTop:F0}(천장 단 end+1 상면+rise) 높이={h:F0} | 개구(티어별) 폭={opW:F0} 높이={opH:F0}{Units.Label}");
                        var parts = new List<Brep>();
                        if (trimmed)
                        {
                            foreach (var (s0, s1) in farSpans)
                            {
                                // Failed span prisms are counted as rail-wall failures.
                                var pb = PrismVarTop(SpanQuad(s0, s1), zb, tops, dbg, $"t{ti}/far{i}w");
                                if (pb != null) parts.Add(pb);
                                else failRailWall++;
                            }
                            dbg.Add($"VOM far{i}: WALL {(farTrimmed ? "between the arms only" : "full edge")} — {farSpans.Count} piece(s) [{string.Join(" ", farSpans.Select(s => $"{s.Item1:F0}-{s.Item2:F0}"))}] of {farLen:F0}, miter={miterA:F1},{miterB:F1}, h={h:F0}{Units.Label}");
                        }
                        else if (!cutOpening)
                        {
                            // A raker far edge is built as a plain barrier wall like a wall edge.
                            dbg.Add($"VOM far{i}: {(farKind == VomEdge.Raker ? "RAKER (geometry pending)" : "WALL")} — solid barrier wall (no opening), h={h:F0}{Units.Label}");
                            parts.Add(solid);
                        }
                        else
                        {
                            Point3d? door = null;
                            // A shifted door applies only when exactly one side is a raker and the
                            // other is an inner seam.
                            if (edgeKinds.Count == 4 && (sideKindA == VomEdge.Raker) != (sideKindB == VomEdge.Raker))
                            {
                                if (sideKindA == VomEdge.Inner || sideKindB == VomEdge.Inner)
                                {
                                    Point3d rail = sideKindA == VomEdge.Raker ? cls.sideA1 : cls.sideB1;
                                    // atA is true when the raker side's far end is nearer farA, so
                                    // the door is measured from that corner.
                                    bool atA = rail.DistanceTo(cls.farA) < rail.DistanceTo(cls.farB);
                                    // Door centre for a band end: n+opW/2 from the raker corner,
                                    // clamped to the edge. For example, n=300, opW=2700,
                                    // farLen=6000 gives min(1650, max(1350, 4650))=1650.
                                    double off = Math.Min(n + opW * 0.5, Math.Max(opW * 0.5, farLen - opW * 0.5));
                                    // The door centre is measured from the raker end's corner
                                    // along the wall.
                                    door = atA ? fA + uW * off : fB - uW * off;
                                    dbg.Add($"VOM far{i}: band end — door at the {(atA ? "A" : "B")} end, {off:F0} from the corner (wall {n:F0} + w/2)");
                                }
                            }
                            // With no door point, the cutter is centred on the far edge.
                            var cutter = OpeningCutter(fA, fB, farPerp, n, zb, opW, opH, zFarTop, door);
                            if (cutter != null)
                            {
                                var sw = Stopwatch.StartNew();
                                // The wall solid is cut by the opening box; a result can contain
                                // more than one piece when the opening splits the wall.
                                var res = Brep.CreateBooleanDifference(solid, cutter, JoinTol);
                                Tk(ref _tkWallBool, sw);
                                // An empty boolean result means the cutter took the whole wall, so
                                // no wall is emitted. A null result means the boolean failed, and
                                // the wall is kept solid.
                                if (res != null && res.Length != 0) parts.AddRange(res);
                                else if (res != null)
                                {
                                    // An opening that took the whole wall is counted as drawn or
                                    // wired, which picks the message Finish shows.
                                    if (opWDrawn) nOpenDrawn++;
                                    else nOpenAte++;
                                    dbg.Add($"VOM far{i}: opening ≥ wall — no end wall left (w={opW:F0}{(opWDrawn ? "(drawn)" : "")} h={opH:F0} vs wall {h:F0})");
                                }
                                else
                                {
                                    failOpenBool++;
                                    dbg.Add($"VOM far{i}: opening boolean failed — solid wall");
                                    parts.Add(solid);
                                }
                            }
                            else
                            {
                                failCutter++;
                                dbg.Add($"VOM far{i}: opening cutter null — solid wall");
                                parts.Add(solid);
                            }
                        }
                        // A wall split into pieces by the opening is logged with the heights that
                        // caused it.
                        if (cutOpening && parts.Count > 1)
                            dbg.Add($"FAR t{ti}/{i}: 개구로 벽 분할 {parts.Count}조각" + $" (벽높이={h:F0} 개구높이={opH:F0}{Units.Label}) — 전부 방출");
                        // Every piece is emitted as FAR_WALL and counted.
                        foreach (var pb in parts)
                        {
                            Emit(pb, ti, type, "FAR_WALL");
                            nFar++;
                        }
                        // These pieces are kept so DescHitCheck can test the descent against this
                        // rectangle's end wall.
                        curFarParts.AddRange(parts);
                    }
                    // Trimmed walls get one outline per span; others get one outline of the whole
                    // footprint.
                    if (trimmed)
                    {
                        foreach (var (s0, s1) in farSpans)
                        {
                            var q = SpanQuad(s0, s1);
                            // Each span outline is closed by repeating its first corner.
                            EmitP(PolyC(new[] { q[0], q[1], q[2], q[3], q[0] }.Select(AtTop).ToArray()));
                        }
                    }
                    else
                        EmitP(PolyC(new[] { fA, fB, gB, gA, fA }.Select(AtTop).ToArray()));
                }
                tkFar += Stopwatch.GetTimestamp() - t0;
                // The value is the wall base height, or zb for edges with no wall.
                return zFloor;
            }

            // 측벽 + (Type 2) 계단참·계단·난간
            void Side(Point3d nearP, Point3d farP0, string tag, bool toFarWall = true)
            {
                // The wall runs to the back face of the far wall (n past the far edge) so the two
                // walls overlap at the corner.
                Point3d farP = toFarWall ? farP0 + farPerp * n : farP0;
                // sidePerp points toward the centre, so the wall thickness grows into the
                // vomitory.
                Vector3d sidePerp = PerpToward(nearP, farP, ctr);
                Point3d mid = Mid(nearP, farP);
                // The wall is on the left when its midpoint lies on the leftV side of the centre.
                bool left = (mid.X - ctr.X) * leftV.X + (mid.Y - ctr.Y) * leftV.Y > 0;
                string part = left ? "SIDE_WALL_L" : "SIDE_WALL_R";
                // Only type 2 builds stairs, and only on the sides named by the stair side mode.
                bool hasStair = type == VomitoryDescent.Type2 && (side == "BOTH" || (left && side == "LEFT") || (!left && side == "RIGHT"));
                // For type 2 the side walls are measured from the end of the top landing.
                double tBase = type == VomitoryDescent.Type2 ? landTop : 0;
                // Beside a stair, the wall starts min(d1, landTop) in, matching the landing
                // cut-out below.
                double tStart = type == VomitoryDescent.Type2 && hasStair ? Math.Min(d1, landTop) : tBase;
                // p0 is the wall's near end on the rail line.
                Point3d p0 = nearP + fwd * tStart;
                // The near top defaults to the side front height; raker sides use the seat-based
                // rail top instead.
                double zTopNear = zSideFront;
                double railTop = tag == "A" ? sideTopA : sideTopB;
                bool raked = edgeKinds.Count == 4 && !double.IsNaN(railTop);
                if (raked) zTopNear = railTop;
                // The wall base is the concourse for drop types and the landing otherwise.
                double zb = hasDrop ? zLow : zBot;
                Point3d p3 = p0 + sidePerp * n;

                // Quad corners are given as t forward from tBase and u across from nearP. Negative
                // t reaches back toward the near edge, which the landing boxes use.
                Point3d[] Quad(double t0, double t1, double u0, double u1) => new[]
                {
                    nearP + fwd * (tBase + t0) + sidePerp * u0,
                    nearP + fwd * (tBase + t1) + sidePerp * u0,
                    nearP + fwd * (tBase + t1) + sidePerp * u1,
                    nearP + fwd * (tBase + t0) + sidePerp * u1
                };
                // Box is a flat-topped prism over a Quad footprint.
                Brep Box(double t0, double t1, double u0, double u1, double z0, double zTop, string tg) =>
                    PrismVarTop(Quad(t0, t1, u0, u1), z0, new[] { zTop, zTop, zTop, zTop }, dbg, tg);
                // Sloped puts zTop0 on the t0 end and zTop1 on the t1 end, for ramps and sloped
                // rails.
                Brep Sloped(double t0, double t1, double u0, double u1, double z0, double zTop0, double zTop1, string tg) =>
                    PrismVarTop(Quad(t0, t1, u0, u1), z0, new[] { zTop0, zTop1, zTop1, zTop0 }, dbg, tg);

                if (fullWidth && plan != null)
                {
                    // Example: openLen 5500 and n 300 give tOpen 5200, at least one unit.
                    double tOpen = Math.Max(Units.L(1), openLen - n);
                    // Example: landTop 800 and run 5200 give tEnd 6000, so the wall runs 800 past
                    // the opening.
                    double tEnd = Math.Max(tOpen, landTop + plan.run);
                    // Beyond the opening the wall top sits at the stand soffit height.
                    double zUnder = zSoffit;
                    var wall = SideWallSectionSolid(nearP, fwd, sidePerp, n, plan, landTop, zBot, slabT, zTopNear, zFarTop, tOpen, tEnd, zUnder, dbg, $"t{ti}/{part}{i}");
                    if (wall != null)
                    {
                        Emit(wall, ti, type, part);
                        nSide++;
                    }
                    else
                        warnings.Add($"tier {ti + 1} vomitory {i}: the {(left ? "left" : "right")} side wall could not be built - it is missing from the output.");
                    if (sideLogged.Add(ti))
                        dbg.Add($"SIDE t{ti}: 단면형 측벽 — 개구끝 t={tOpen:F0} 벽끝 t={tEnd:F0}({(tEnd > tOpen + Units.L(1) ? $"개구 밖 {tEnd - tOpen:F0}{Units.Label} 연장" : "연장 없음")})" +
                                $" · 레이크 {zTopNear:F0}→{zFarTop:F0} · 개구밖 상단(스탠드 밑면)={zUnder:F0} · 밑면=소핏(두께 {slabT:F0})");
                    // Outline of the wall top: the rake up to the opening, the drop to the
                    // under-stand level, then flat to the wall end.
                    EmitP(PolyC(
                        new Point3d(nearP.X, nearP.Y, zTopNear),
                        new Point3d(nearP.X + fwd.X * tOpen, nearP.Y + fwd.Y * tOpen, zFarTop),
                        new Point3d(nearP.X + fwd.X * tOpen, nearP.Y + fwd.Y * tOpen, zUnder),
                        new Point3d(nearP.X + fwd.X * tEnd, nearP.Y + fwd.Y * tEnd, zUnder)));
                }
                else
                {
                    // tFar is the far point's distance along fwd from the near point.
                    double tFar = (farP - nearP) * fwd;
                    // The wall end is at least one unit past its start, so the prism never
                    // collapses.
                    double tq = Math.Max(tStart + Units.L(1), Math.Min(openLen - n, tFar));
                    Point3d p1 = nearP + fwd * tq;
                    Point3d p2 = p1 + sidePerp * n;
                    double zTopFar = zFarTop;
                    // Raker walls run right to the far point instead of stopping at the opening.
                    if (raked)
                    {
                        p1 = farP;
                        p2 = p1 + sidePerp * n;
                        double farTop = tag == "A" ? sideFarTopA : sideFarTopB;
                        // The far top is taken from seating only when the raker does not end at a
                        // far wall.
                        if (!toFarWall && !double.IsNaN(farTop)) zTopFar = farTop;
                    }
                    // The prism's tops slope from the near height at p0/p3 to the far height at
                    // p1/p2.
                    var wall = PrismVarTop(new[] { p0, p1, p2, p3 }, zb, new[] { zTopNear, zTopFar, zTopFar, zTopNear }, dbg, $"t{ti}/{part}{i}");
                    if (wall != null)
                    {
                        Emit(wall, ti, type, part);
                        nSide++;
                    }
                    else failSideWall++;
                    // The closed outline follows the wall top over the same four corners.
                    EmitP(PolyC(
                        new Point3d(p0.X, p0.Y, zTopNear),
                        new Point3d(p1.X, p1.Y, zTopFar),
                        new Point3d(p2.X, p2.Y, zTopFar),
                        new Point3d(p3.X, p3.Y, zTopNear),
                        new Point3d(p0.X, p0.Y, zTopNear)));
                }

                // Landings, stairs and rails exist only for type 2 with a plan.
                if (type != VomitoryDescent.Type2 || plan == null) return;
                // The tier's rail height, or rise when none was resolved.
                double hRail = hRailOf.TryGetValue(ti, out var hr) ? hr : rise;
                // A side with no stair gets a rail wall from the landing end forward by d1, at
                // least one unit, across the wall thickness.
                if (!hasStair)
                {
                    var rw = Box(0, Math.Max(Units.L(1), d1), 0, n, zLow, zRailTop, $"t{ti}/RAIL{i}{tag}");
                    if (rw != null)
                    {
                        Emit(rw, ti, type, "RAIL_WALL");
                        nRail++;
                        return;
                    }
                    failRailWall++;
                    return;
                }

                // The stair band sits just inside the side wall, from u = n to n + stairWidth.
                double u0s = n, u1s = n + stairWidth;
                // tCut is the part of the landing outside the first-tread cut. When it is over one
                // unit, the landing is L-shaped: two boxes, with the inner box leaving room for
                // the wall.
                double tCut = landTop - Math.Min(d1, landTop);
                var land = new List<Brep>();
                if (tCut > Units.L(1))
                {
                    // Example: landTop 1200 and d1 800 give tCut 400. LANDA covers t 0–800 across
                    // the full width, and LANDB covers t 800–1200 from u = n outward.
                    land.Add(Box(-landTop, -tCut, 0, u1s, zLow, zBot, $"t{ti}/LANDA{i}{tag}"));
                    land.Add(Box(-tCut, 0, n, u1s, zLow, zBot, $"t{ti}/LANDB{i}{tag}"));
                }
                else
                    land.Add(Box(-landTop, 0, 0, u1s, zLow, zBot, $"t{ti}/LAND{i}{tag}"));
                // Failed boxes are counted before MergeGroup drops them.
                mergeNullDrop += land.Count(x => x == null);
                // Landing pieces are merged into as few solids as the union allows.
                foreach (var lb in MergeGroup(land, dbg, $"LAND t{ti}/{i}{tag}"))
                {
                    Emit(lb, ti, type, "LANDING");
                    nLand++;
                }

                // The inner rail runs along the stair's inner edge beside the landing, up to the
                // rail height above the landing.
                var railIn = Box(-landTop, 0, u1s, u1s + n, zLow, zBot + hRail, $"t{ti}/RAILI{i}{tag}");
                // The front rail crosses the near edge, one wall thickness deep, over the landing
                // and inner rail width.
                var railFront = Box(-landTop - n, -landTop, 0, u1s + n, zLow, zBot + hRail, $"t{ti}/RAILF{i}{tag}");

                // The stair block starts at the landing end, inside the side wall.
                var stair = DescentSolid(nearP + fwd * tBase + sidePerp * u0s, fwd, sidePerp, stairWidth, plan, zBot, zLow, dbg, $"t{ti}/STEP{i}{tag}");
                // A non-closed profile extrusion counts as failed; the stair is then rebuilt from
                // per-step boxes.
                if (stair != null && stair.IsSolid)
                {
                    Emit(stair, ti, type, "STEP");
                    nStep++;
                    DescHitCheck(stair);
                }
                else
                {
                    // The fallback builds one box per step, slab or ramp piece from the concourse
                    // up, then merges them.
                    dbg.Add($"STEP t{ti}/{i}{tag}: 프로파일 압출 실패 — 세그먼트별 Box+union 폴백");
                    var pieces = new List<Brep>();
                    double s = 0;
                    foreach (var sg in plan.segs)
                    {
                        if (sg.slope && sg.stair)
                        {
                            // Same step count rule as the profile builders.
                            int cnt = sg.steps > 0 ? sg.steps : Math.Max(1, (int)Math.Round(sg.len / Math.Max(Units.L(1), plan.going)));
                            for (int k = 1; k <= cnt; k++)
                            {
                                // zk is the top of step k; a step at concourse level is skipped,
                                // as in the profile.
                                double zk = zBot - (sg.drop0 + k * plan.riser);
                                if (Math.Abs(zk - zLow) < Units.L(1)) break;
                                pieces.Add(Box(s + (k - 1) * plan.going, s + k * plan.going, u0s, u1s, zLow, zk, $"t{ti}/STEP{i}{tag}{k}"));
                            }
                        }
                        else if (sg.slope)
                            pieces.Add(Sloped(s, s + sg.len, u0s, u1s, zLow, zBot - sg.drop0, zBot - sg.drop1, $"t{ti}/RAMP{i}{tag}"));
                        else
                            pieces.Add(Box(s, s + sg.len, u0s, u1s, zLow, zBot - sg.drop0, $"t{ti}/MIDLAND{i}{tag}"));
                        // Segment lengths add up along t, as in the profile builders.
                        s += sg.len;
                    }
                    mergeNullDrop += pieces.Count(x => x == null);
                    foreach (var pb in MergeGroup(pieces, dbg, $"STEP t{ti}/{i}{tag}"))
                    {
                        Emit(pb, ti, type, plan.ramp ? "RAMP" : "STEP");
                        if (plan.ramp) nRamp++; else nStep++;
                        DescHitCheck(pb);
                    }
                }

                // When the descent ends exactly at the concourse, the last riser is the floor
                // itself. The sloped rail then stops one going early, one riser above the floor.
                bool lastRiser = !plan.ramp && plan.riser > Units.L(1) && Math.Abs(zBot - plan.delta - zLow) < Units.L(1);
                // Example: going 300 and run 3000 give tRail 2700 when the last riser is the
                // floor.
                double tRail = lastRiser ? Math.Max(plan.going, plan.run - plan.going) : plan.run;
                // The rail then ends one riser above the concourse, plus the rail height.
                double zRailEnd = lastRiser ? zLow + plan.riser : zLow;
                // The sloped rail runs over the stair band's inner edge, from the landing height
                // plus rail height down to the end height plus rail height.
                var railSlope = Sloped(0, tRail, u1s, u1s + n, zLow, zBot + hRail, zRailEnd + hRail, $"t{ti}/RAILS{i}{tag}");
                if (railIn == null) mergeNullDrop++;
                if (railFront == null) mergeNullDrop++;
                if (railSlope == null) mergeNullDrop++;
                // Null rails were counted above and are left out by MergeGroup.
                foreach (var rb in MergeGroup(new List<Brep> { railIn, railFront, railSlope }, dbg, $"RAIL t{ti}/{i}{tag}"))
                {
                    Emit(rb, ti, type, "RAIL_WALL");
                    nRail++;
                }
            }

            (Vom3DResult, List<Brep>, List<int>, List<int>, List<Curve>, List<int>, SeatResult,
                (List<string>, string, List<string>, string)) Finish()
            {
                // The last built rectangle's capture is still pending and must be committed before
                // the outputs are read.
                FlushProto();
                vr.vom_breps = outBreps;
                vr.vom_tier = outTier;
                vr.vom_type = outType;
                vr.vom_curves = outCurves;
                long tc = Stopwatch.GetTimestamp();
                // The solid count covers replayed and built parts alike.
                int nSolid = outBreps.Count(b => b.IsSolid);
                tkSolidChk += Stopwatch.GetTimestamp() - tc;

                // Failed openings leave a solid wall that blocks the passage, so they get a plain
                // warning.
                int failOpen = failCutter + failOpenBool;
                if (failOpen > 0)
                    warnings.Add($"{failOpen} vomitory opening(s) were not cut - the far wall is emitted solid and blocks the vomitory " +
                                 $"(cutter_null={failCutter} boolean_failed={failOpenBool}).");
                if (nOpenAte > 0)
                    warnings.Add($"[HINT] {nOpenAte} vomitory(ies) have no end wall - the opening is wider or taller than the wall there, " +
                                 "so nothing is left of it. Lower Opening Widths / Opening Heights if you want a wall around the portal.");
                if (nOpenDrawn > 0)
                    warnings.Add($"[INFO] {nOpenDrawn} custom vomitory opening(s) are as wide as the edge you drew, so no end wall is left beside them. " +
                                 "Wire Opening Widths if you want a narrower portal with wall on both sides.");
                // Member failures add up side walls, rail or span walls, and null parts dropped
                // during merges.
                int failMember = failSideWall + failRailWall + mergeNullDrop;
                if (failMember > 0)
                    warnings.Add($"{failMember} vomitory member(s) failed to build and are missing from the output " +
                                 $"(side_wall={failSideWall} rail_wall={failRailWall} merged_parts={mergeNullDrop}).");
                // Dropped rectangles are reported with the count of all input rectangles.
                int dropped = dropNoTier + dropShortRect + dropNoRange;
                if (dropped > 0)
                    warnings.Add($"{dropped} of {sr.vom_rects.Count} vomitory rectangle(s) were dropped - those vomitories are missing entirely " +
                                 $"(no_tier={dropNoTier} bad_rect={dropShortRect} no_range={dropNoRange}).");
                // Open solids get a warning only when at least one solid exists.
                if (outBreps.Count > 0 && nSolid < outBreps.Count)
                    warnings.Add($"{outBreps.Count - nSolid} of {outBreps.Count} vomitory solids are not closed - downstream cuts and volumes will be wrong.");

                // The summary counts include replayed parts, because TryReplay bumps the same
                // counters.
                string summary = $"vom3d rects={sr.vom_rects.Count} → breps={outBreps.Count}(far={nFar} side={nSide} step={nStep} ramp={nRamp} landing={nLand} rail={nRail})" +
                                 $" | drop_tiers={dropTiers.Count} | solid={nSolid}/{outBreps.Count} | fail: opening={failOpen} member={failMember} rect={dropped} | wall_ate={nOpenAte} drawn={nOpenDrawn} clamp={nOpenClamp} wall={nBarWall} nowall={nNoWall} trim={nWallTrim} bar_side={nBarSide} rail_join={nRailJoin} miter={nMiter} | msgs={warnings.Count}";

                // Overruns are reported per tier in tier order, as a warning when the descent
                // clashed with an end wall and as a hint otherwise.
                foreach (var over in descOverOf.OrderBy(kv => kv.Key))
                {
                    int t = over.Key;
                    var (need, have) = over.Value;
                    string how = "gain depth with Vom Start Treads or Min Clearance on Vomitory, or reduce Landing Depths, Vom Drops";
                    if (descHitTiers.Contains(t))
                        warnings.Add($"tier {t + 1} top landing + descent run {Units.FmtPair(need, have).Item1} > vomitory depth {Units.FmtPair(need, have).Item2} - the stairs run into the end wall beside the opening ({how}, or widen Opening Widths on Vom 3D).");
                    else
                        warnings.Add($"[HINT] tier {t + 1} top landing + descent run {Units.FmtPair(need, have).Item1} > vomitory depth {Units.FmtPair(need, have).Item2} - the last {Units.Fmt(need - have)} of the descent passes out through the opening into the space beyond; no wall is in the way ({how} if it should stay inside).");
                }

                // The vomitory tiers are rewritten only when some tier had a drop and the input
                // carries vomitory data; otherwise the input object is reused.
                VomitoryResult vomOut = null;
                var stZeroTiers = new HashSet<int>();
                if (dropTiers.Count > 0 && sr.vomitory != null)
                {
                    vomOut = new VomitoryResult
                    {
                        tier_count = sr.vomitory.tier_count,
                        method = sr.vomitory.method,
                        metadata = new Dictionary<string, object>(sr.vomitory.metadata)
                    };
                    // Null tiers are left out of the rewritten list.
                    foreach (var vt in sr.vomitory.tiers)
                    {
                        if (vt == null) continue;
                        if (!dropTiers.Contains(vt.tier_index))
                        {
                            // Tiers without a drop are shared, not copied.
                            vomOut.tiers.Add(vt);
                            continue;
                        }
                        // Drop tiers get a new tier object with copied metadata, so edits below
                        // leave the input tier unchanged.
                        var nt = new VomitoryTier
                        {
                            tier_index = vt.tier_index,
                            vomitory_rects = vt.vomitory_rects,
                            seg_indices = vt.seg_indices,
                            seg_axis_types = vt.seg_axis_types,
                            metadata = new Dictionary<string, object>(vt.metadata)
                        };
                        // Only tiers whose first tread is removed get their cut reset to tread 0.
                        // Type 2 removes it by default.
                        if (MetaD(vt.tier_index, "remove_first_tread", (int)Math.Round(MetaD(vt.tier_index, "vom_type", 1)) == 2 ? 1 : 0) > 0.5)
                        {
                            int was = 0;
                            // Example: start_tread 3 gives was = 2, which is reported and then
                            // reset.
                            if (nt.metadata.TryGetValue("start_tread", out var stv))
                            {
                                // start_tread is stored one-based; was is the zero-based value
                                // before reset, and unreadable values count as 0.
                                try { was = Convert.ToInt32(stv) - 1; }
                                catch { was = 0; }
                            }
                            // The one-based start tread is set to 1, which is tread 0.
                            nt.metadata["start_tread"] = 1;
                            if (was > 0)
                                warnings.Add($"[INFO] tier {vt.tier_index + 1} type 2 - Seat Result is re-emitted with the vomitory cut starting at tread 0" +
                                             $" (was {was}) so Stand 3D Plus cuts down to the concourse.");
                            stZeroTiers.Add(vt.tier_index);
                            dbg.Add($"SRD' t{vt.tier_index}: start_tread {was + 1}→1 (절단 st {was}→0)");
                        }
                        else
                            dbg.Add($"SRD' t{vt.tier_index}: start_tread 유지 (Type 3/4 — 연결 트레드를 살린다)");
                        // The tier's cut height is the wall base recorded while building its first
                        // rectangle.
                        if (zLowOf.TryGetValue(vt.tier_index, out double zc))
                        {
                            nt.metadata["vom_cut_z0"] = zc;
                            dbg.Add($"SRD' t{vt.tier_index}: vom_cut_z0={zc:F0} (개구 바닥 = 콘코스 레벨)");
                        }
                        vomOut.tiers.Add(nt);
                    }
                }

                List<Dictionary<string, object>> descents = null;
                var stZeroRects = new HashSet<int>();
                // This closure reads stZeroRects, which the loop below fills before the function
                // is called when srOut is assembled.
                List<int> Type2StRows()
                {
                    // && binds tighter than ||: rows are returned unchanged when nothing was reset
                    // or there are no rows.
                    if (stZeroTiers.Count == 0 && stZeroRects.Count == 0 || sr.vom_st_row.Count == 0) return sr.vom_st_row;
                    var rows = new List<int>(sr.vom_st_row.Count);
                    for (int k = 0; k < sr.vom_st_row.Count; k++)
                    {
                        // Each row is reset when its rectangle, or its tier for tier metadata, had
                        // the first tread removed; other rows are kept.
                        int tk = k < sr.vom_tier.Count ? sr.vom_tier[k] : -1;
                        bool own = SeatLogic.VomDescentOwn(sr, k) != null;
                        rows.Add((own ? stZeroRects.Contains(k) : stZeroTiers.Contains(tk)) ? 0 : sr.vom_st_row[k]);
                    }
                    return rows;
                }
                if (dropRects.Count > 0)
                {
                    // The descent dictionaries in this list get vom_cut_z0 written into them, and
                    // the list is placed on the output seat result.
                    descents = SeatLogic.VomDescentsAll(sr);
                    var byTier = new Dictionary<int, (int count, int maxSt)>();
                    foreach (int r in dropRects.OrderBy(x => x))
                    {
                        if (r < 0 || r >= descents.Count) continue;
                        var m = descents[r];
                        // Reads a number from the rectangle's descent dictionary; missing, null or
                        // unconvertible values give the default.
                        double MD(string key, double dflt)
                        {
                            if (m.TryGetValue(key, out var v) && v != null)
                            {
                                try { return Convert.ToDouble(v); }
                                catch { }
                            }
                            return dflt;
                        }
                        // The rectangle's tier, or −1 when the tier list is short.
                        int rt = r < sr.vom_tier.Count ? sr.vom_tier[r] : -1;
                        if (zLowOfRect.TryGetValue(r, out double zc)) m["vom_cut_z0"] = zc;
                        if (MD("remove_first_tread", (int)Math.Round(MD("vom_type", 1)) == 2 ? 1 : 0) > 0.5)
                        {
                            stZeroRects.Add(r);
                            // The previous start row is kept only to decide whether the info
                            // message below is needed.
                            int was = r < sr.vom_st_row.Count ? sr.vom_st_row[r] : 0;
                            // A tier not yet in the table starts from (0, 0).
                            byTier.TryGetValue(rt, out var acc);
                            byTier[rt] = (acc.count + 1, Math.Max(acc.maxSt, was));
                            dbg.Add($"SRD' r{r} t{rt}: rect 메타 — st {was}→0 · vom_cut_z0={(zLowOfRect.TryGetValue(r, out double zr) ? zr.ToString("F0") : "-")}");
                        }
                    }
                    // The info message appears only when at least one rectangle in the tier had a
                    // start row above 0.
                    foreach (var kv in byTier.OrderBy(x => x.Key))
                    {
                        if (kv.Value.maxSt > 0)
                            warnings.Add($"[INFO] tier {kv.Key + 1}: {kv.Value.count} stepped custom vomitory(ies) - Seat Result is re-emitted with their cut starting at tread 0" +
                                         " so Stand 3D Plus cuts down to the concourse.");
                    }
                }

                // A shallow copy shares the untouched lists with the input; the fields assigned
                // below are replaced with new values.
                var srOut = sr.ShallowCopy();
                // The rewritten vomitory goes out only when one was built.
                srOut.vomitory = vomOut ?? sr.vomitory;
                // Start rows are rewritten only when some cut was reset.
                srOut.vom_st_row = Type2StRows();
                if (descents != null) srOut.vom_descent = descents;
                // A new dictionary, so adding "vom3d" leaves the input metadata untouched.
                srOut.metadata = new Dictionary<string, object>(sr.metadata ?? new Dictionary<string, object>()) { ["vom3d"] = vr };
                // The split data is recomputed from the input seat result.
                srOut.cut_fp_split = SeatLogic.FpSplitAligned(sr);
                // The debug line compares input and output rectangle and tier counts and shows
                // what was rewritten.
                dbg.Add($"SRD-IO in: vom_rects={sr.vom_rects.Count} vom_tier={sr.vom_tier.Count} tiers=[{string.Join(",", sr.vom_tier.Distinct().OrderBy(t => t))}]" +
                        $" | out: vom_rects={srOut.vom_rects.Count} vom_tier={srOut.vom_tier.Count} tiers=[{string.Join(",", srOut.vom_tier.Distinct().OrderBy(t => t))}]" +
                        $" | dropTiers=[{string.Join(",", dropTiers.OrderBy(t => t))}] dropRects(rect meta)={dropRects.Count} | vomitory rewritten? {vomOut != null} | vom3d on SRD'? {srOut.metadata.ContainsKey("vom3d")}");

                swAll.Stop();
                double total = swAll.Elapsed.TotalMilliseconds;
                double prep = Ms(tkPrep);
                // Loop time is the span between the two cumulative snapshots.
                double loop = Ms(tkLoop - tkPrep);
                double far = Ms(tkFar);
                double sideMs = Ms(tkSide);
                double desc = Ms(tkDesc);
                double replay = Ms(tkReplay);
                // "other" is loop time not covered by far, side, descent and replay timers, such
                // as classification and key building.
                string perf = $"perf_ms: prep={prep:F0} loop={loop:F0}(far={far:F0} side={sideMs:F0} desc={desc:F0} replay={replay:F0} other={loop - far - sideMs - desc - replay:F0})" +
                              $" fin={total - Ms(tkLoop):F0}(solidchk={Ms(tkSolidChk):F0}) total={total:F0} raw[prism={Ms(_tkPrism):F0} bool={Ms(_tkWallBool):F0} union={Ms(_tkUnion):F0} merge={Ms(_tkMerge):F0}]" +
                              $" rects={sr.vom_rects.Count} built={nBuiltRect} replayed={nReplayRect} protos={protoOf.Count}";
                dbg.Add(perf);
                // The returned seat result is the rewritten copy, and the alerts and debug lists
                // are the run's own lists.
                return (vr, outBreps, outTier, outType, outCurves, outCurveTier, srOut, (warnings, summary, dbg, perf));
            }

            void Emit(Brep b, int ti, int type, string part)
            {
                // While a rectangle is being captured, parts go to the prototype buffer.
                // FlushProto moves them to the output later.
                if (cap != null)
                {
                    cap.Add((b, ti, type, part));
                    return;
                }
                // Outside a capture, parts go straight to the output lists, keeping the four lists
                // aligned.
                outBreps.Add(b);
                outTier.Add(ti);
                outType.Add(type);
                vr.vom_part.Add(part);
            }

            /// <summary>
            /// Curves follow the same capture rule as solids.
            /// </summary>
            void EmitC(Curve c)
            {
                if (capC != null)
                {
                    capC.Add(c);
                    return;
                }
                outCurves.Add(c);
                // Curves emitted outside a capture get tier −1; captured curves get their tier in
                // FlushProto.
                outCurveTier.Add(-1);
            }

            PolylineCurve PolyC(params Point3d[] pts)
            {
                // Points within one unit of the previous kept point are dropped. For example,
                // three points with the last two 0.5 apart keep only two.
                var pl = new List<Point3d>(pts.Length);
                foreach (var p in pts)
                    if (pl.Count == 0 || pl[pl.Count - 1].DistanceTo(p) > Units.L(1)) pl.Add(p);
                // Re-closes the curve when the input was closed but duplicate removal dropped the
                // closing point.
                if (pts.Length >= 2 && pts[0].DistanceTo(pts[pts.Length - 1]) <= Units.L(1) && pl.Count >= 3
                    && pl[pl.Count - 1].DistanceTo(pl[0]) > Units.L(1))
                    pl.Add(pl[0]);
                // Fewer than two points give null, and EmitP ignores a null.
                return pl.Count < 2 ? null : new PolylineCurve(pl);
            }

            void EmitP(PolylineCurve pc)
            {
                if (pc != null) EmitC(pc);
            }

            void Bump(string part)
            {
                // Replayed parts are counted by name; every name not listed, such as the side wall
                // parts, counts as a side wall.
                switch (part)
                {
                    case "FAR_WALL": nFar++; return;
                    case "LANDING": nLand++; return;
                    case "STEP": nStep++; return;
                    case "RAMP": nRamp++; return;
                    case "RAIL_WALL": nRail++; return;
                    default: nSide++; return;
                }
            }

            // 캡처 중인 직사각형 결과를 출력에 넘기고 프로토타입으로 등록
            void FlushProto()
            {
                // With no capture in progress, nothing is committed.
                if (cap == null) return;
                foreach (var (b, t, ty, part) in cap)
                {
                    outBreps.Add(b);
                    outTier.Add(t);
                    outType.Add(ty);
                    vr.vom_part.Add(part);
                }
                var curves = capC ?? new List<Curve>();
                foreach (var c in curves)
                {
                    outCurves.Add(c);
                    // Captured curves take the tier of the capture key.
                    outCurveTier.Add(capKey.Item1);
                }
                // Registers a prototype only when the frame is valid and at least one solid was
                // built.
                if (capQuad != null && capPlane.IsValid && cap.Count > 0)
                    protoOf[capKey] = (cap, curves, capPlane, capQuad);
                // Clearing the buffers ends the capture, so Emit writes to the output until the
                // next rectangle starts a new one.
                cap = null;
                capC = null;
                capQuad = null;
                capPlane = Plane.Unset;
            }

            bool TryReplay(int ti, int type, string key, RectCls cls, out int nb)
            {
                nb = 0;
                // The lookup uses the same (tier, type, key) triple the capture was stored under.
                if (!protoOf.TryGetValue((ti, type, key), out var proto)) return false;
                // Equal keys are not enough; the corners must also match in every pairwise
                // distance.
                if (!Congruent(proto.quad, new[] { cls.nearA, cls.nearB, cls.farA, cls.farB })) return false;
                // The frame is built the same way as the prototype's, so mapping one to the other
                // moves the parts into place.
                Plane frame = RectFrame(cls);
                if (!frame.IsValid) return false;
                // Maps the prototype frame onto this rectangle's frame. Both frames are
                // right-handed, so handedness is handled by the key, not the transform.
                Transform xf = Transform.PlaneToPlane(proto.frame, frame);
                var breps = new List<Brep>(proto.parts.Count);
                foreach (var part in proto.parts)
                {
                    // Parts are copied and then transformed, so the cached prototype stays in its
                    // original position for later replays.
                    var b = part.Item1.DuplicateBrep();
                    // Any failed copy or transform abandons the whole replay, so the rectangle is
                    // built fresh with nothing half-emitted.
                    if (b == null || !b.Transform(xf)) return false;
                    breps.Add(b);
                }
                var curves = new List<Curve>(proto.curves.Count);
                foreach (var c in proto.curves)
                {
                    var d = c.DuplicateCurve();
                    if (d == null || !d.Transform(xf)) return false;
                    curves.Add(d);
                }
                // Rect calls FlushProto before replaying, so no capture is active and Emit writes
                // straight to the output.
                for (int k = 0; k < breps.Count; k++)
                {
                    Emit(breps[k], ti, type, proto.parts[k].Item4);
                    // Replayed parts are counted like built ones so the summary totals cover every
                    // rectangle.
                    Bump(proto.parts[k].Item4);
                    nb++;
                }
                // Replayed curves go straight to the output with this rectangle's tier, not
                // through EmitC.
                foreach (var c in curves)
                {
                    outCurves.Add(c);
                    outCurveTier.Add(ti);
                }
                return true;
            }

            // 티어 단별 트레드 높이(포커스 기준, 없으면 첫 단 기준)
            List<double> TreadZ(int ti)
            {
                // Cached per tier; a tier is measured once for the whole run.
                if (zOf.TryGetValue(ti, out var cached)) return cached;
                if (sr.sections == null || ti < 0 || ti >= sr.sections.Count) return null;
                var sec = sr.sections[ti];
                if (sec?.rows == null || sec.rows.Count == 0) return null;
                // The focal point is taken where the focal curve meets the section plane; it can
                // be missing.
                Point3d? focal = sec.focal_curve == null ? null : SectionBehavior.GetFocalPointAtPlane(sec.focal_curve, sec.section_plane, 0);
                var zs = new List<double>();
                if (focal.HasValue)
                {
                    // Heights are the nosing offsets from the focal point projected on the section
                    // plane's Y axis.
                    Vector3d up = sec.section_plane.YAxis;
                    foreach (var row in sec.rows)
                        zs.Add((row.nosing_point - focal.Value) * up);
                    focalOf[ti] = focal.Value;
                }
                else
                {
                    // Without a focal point, heights are measured from row 0's nosing, raised by
                    // row 0's riser height or 0 if it has none.
                    warnings.Add($"tier {ti + 1} focal point could not be resolved - tread heights are measured from the first row instead.");
                    Vector3d up = sec.section_plane.YAxis;
                    Point3d p0 = sec.rows[0].nosing_point;
                    double h0 = sec.rows[0].riser_height.GetValueOrDefault();
                    foreach (var row in sec.rows)
                        zs.Add(h0 + (row.nosing_point - p0) * up);
                    // The first nosing stands in for the focal point, so later classification
                    // still has a reference.
                    focalOf[ti] = p0;
                }
                zOf[ti] = zs;
                return zs;
            }

            // 점 p에서의 난간 상단 높이 — 가까운 두 좌석열 사이 보간 + rise
            double RailTopAt(int ti, Point3d p)
            {
                // Rail tops are based on the same tread heights as the rest of the tier.
                var zs = TreadZ(ti);
                if (zs == null || zs.Count == 0) return double.NaN;
                // Seat curves are loaded once per tier; a tier without curves caches an empty
                // list.
                if (!ringsOf.TryGetValue(ti, out var rings))
                {
                    rings = new List<List<Point3d>>();
                    var tier2d = sr.stand2d?.tiers?.FirstOrDefault(t => t != null && t.tier_index == ti);
                    if (tier2d?.seat_curves != null)
                        foreach (var c in tier2d.seat_curves)
                            rings.Add(SeatLogic.PolylinePts(c));
                    ringsOf[ti] = rings;
                }
                if (rings.Count == 0) return double.NaN;
                int nz = zs.Count;
                // Indices past the last tread extrapolate by the last spacing. Example: zs = [0,
                // 400, 800] gives ZOf(4) = 800 + 2·400 = 1600. Negative indices clamp to zs[0].
                double ZOf(int k) => k >= nz
                    ? zs[nz - 1] + (k - nz + 1) * (nz >= 2 ? zs[nz - 1] - zs[nz - 2] : 0)
                    : zs[Math.Max(0, k)];
                var dist = new double[rings.Count];
                int best = -1;
                // Each seat ring's plan distance to p is measured; rings with fewer than two
                // points are left out.
                for (int k = 0; k < rings.Count; k++)
                {
                    var ring = rings[k];
                    dist[k] = ring != null && ring.Count >= 2 ? DistXY(ring, p) : double.MaxValue;
                    if (dist[k] < double.MaxValue && (best < 0 || dist[k] < dist[best])) best = k;
                }
                if (best < 0) return double.NaN;
                // A point on a ring, within one unit, takes that ring's height plus rise.
                if (dist[best] <= Units.L(1)) return ZOf(best) + rise;
                double dNext = best + 1 < rings.Count ? dist[best + 1] : double.MaxValue;
                double dPrev = best - 1 >= 0 ? dist[best - 1] : double.MaxValue;
                // The nearer of the two neighbouring rings is used for blending.
                int other = dNext <= dPrev ? best + 1 : best - 1;
                // With no usable neighbour, the nearest ring's height is used alone.
                if (other < 0 || other >= rings.Count || dist[other] == double.MaxValue) return ZOf(best) + rise;
                // Linear blend between the nearest ring and its nearer neighbour, weighted by
                // distance. For example, distances 100 and 300 give 1/4 of the way toward the
                // neighbour's height.
                return ZOf(best) + (ZOf(other) - ZOf(best)) * (dist[best] / (dist[best] + dist[other])) + rise;
            }

            /// <summary>
            /// Shortest plan distance from p to any segment of the polyline.
            /// </summary>
            static double DistXY(List<Point3d> pl, Point3d p)
            {
                double best = double.MaxValue;
                for (int k = 0; k + 1 < pl.Count; k++)
                {
                    double ax = pl[k].X, ay = pl[k].Y;
                    double dx = pl[k + 1].X - ax, dy = pl[k + 1].Y - ay;
                    double len2 = dx * dx + dy * dy;
                    // t is clamped to the segment. Example: segment (0,0)–(10,0) and p = (4,3)
                    // give t = 0.4 and a distance of 3.
                    double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - ax) * dx + (p.Y - ay) * dy) / len2));
                    double ex = p.X - (ax + dx * t), ey = p.Y - (ay + dy * t);
                    double d2 = ex * ex + ey * ey;
                    if (d2 < best) best = d2;
                }
                return Math.Sqrt(best);
            }

            // 원변에서 벽이 설 구간 — 같은 그룹 팔(arm)이 붙은 구간은 뺀다
            List<(double, double)> FarSpans(RectCls cls, double L)
            {
                // Spans are measured as distances from farA along the far edge; with no arms the
                // wall covers the whole edge.
                var whole = new List<(double, double)> { (0, L) };
                if (edgeKinds.Count != 4) return whole;
                // Edges without a wall get an empty span list, so FarWallAt reports no wall.
                if (farKind == VomEdge.Open || farKind == VomEdge.Inner || farKind == VomEdge.Cut) return new List<(double, double)>();
                // Only arms in the same group and tier can cut the wall.
                int grp = SeatLogic.VomGroup(sr, i);
                if (farKind != VomEdge.Wall || grp < 0 || L < Units.L(1)) return whole;
                // The unit direction of the far edge, used to project arm points onto it.
                double ux = (cls.farB.X - cls.farA.X) / L;
                double uy = (cls.farB.Y - cls.farA.Y) / L;
                // Arm edges must lie within one wall thickness, or at least one unit, of the far
                // edge line.
                double reach = Math.Max(n, Units.L(1));
                var arms = new List<(double, double)>();
                for (int k = 0; k < sr.vom_rects.Count; k++)
                {
                    if (k == i || SeatLogic.VomGroup(sr, k) != grp) continue;
                    if ((k < sr.vom_tier.Count ? sr.vom_tier[k] : -1) != ti || !SeatLogic.VomIsArm(sr, k)) continue;
                    // The arm's inner seam edge is the part that meets this far edge.
                    int e = SeatLogic.VomEdgeKinds(sr, k).IndexOf(VomEdge.Inner);
                    var pts = e < 0 ? null : SeatLogic.PolylinePts(sr.vom_rects[k]);
                    if (pts == null || pts.Count < 4) continue;
                    Point3d a = pts[e], b = pts[(e + 1) % 4];
                    // sa and sb are the seam ends' positions along the far edge; da and db are
                    // their distances off it.
                    double sa = (a.X - cls.farA.X) * ux + (a.Y - cls.farA.Y) * uy;
                    double sb = (b.X - cls.farA.X) * ux + (b.Y - cls.farA.Y) * uy;
                    double da = Math.Abs((a.Y - cls.farA.Y) * ux - (a.X - cls.farA.X) * uy);
                    double db = Math.Abs((b.Y - cls.farA.Y) * ux - (b.X - cls.farA.X) * uy);
                    // Only arms whose edge lies within the wall thickness of this far edge count.
                    if (Math.Max(da, db) > reach) continue;
                    // Arm ranges are clipped to the edge, and ranges of one unit or less are
                    // ignored.
                    double s0 = Math.Max(0, Math.Min(sa, sb));
                    double s1 = Math.Min(L, Math.Max(sa, sb));
                    if (s1 - s0 > Units.L(1)) arms.Add((s0, s1));
                }
                if (arms.Count == 0) return whole;
                // Sorting by start lets the gaps be found in one pass.
                arms.Sort();
                var spans = new List<(double, double)>();
                double cur = 0;
                bool afterArm = false;
                foreach (var (a0, a1) in arms)
                {
                    // Each gap becomes a wall span, reaching n into the neighbouring arms.
                    // Example: L 10000, n 300 and an arm at 4000–6000 give spans (0, 4300) and
                    // (5700, 10000).
                    if (a0 > cur + Units.L(1))
                        spans.Add((afterArm ? Math.Max(0, cur - n) : cur, Math.Min(L, a0 + n)));
                    cur = Math.Max(cur, a1);
                    afterArm = true;
                }
                if (L > cur + Units.L(1))
                    spans.Add((afterArm ? Math.Max(0, cur - n) : cur, L));
                return spans;
            }

            bool FarWallAt(RectCls cls, double L, Point3d p)
            {
                if (farSpans.Count == 0 || L < Units.L(1)) return false;
                // p is projected onto the far edge as a distance from farA.
                double s = ((p.X - cls.farA.X) * (cls.farB.X - cls.farA.X) + (p.Y - cls.farA.Y) * (cls.farB.Y - cls.farA.Y)) / L;
                // p counts as on the wall when it falls inside any span, allowing one unit either
                // side.
                return farSpans.Any(sp => s >= sp.Item1 - Units.L(1) && s <= sp.Item2 + Units.L(1));
            }

            (double, bool, double) SideRail(RectCls cls, double L, Point3d nearP, Point3d farP0)
            {
                // The far top is read from the seats only when the side does not end on a wall,
                // because a wall end takes the far wall's top.
                bool wall = FarWallAt(cls, L, farP0);
                return (RailTopAt(ti, nearP), wall, wall ? double.NaN : RailTopAt(ti, farP0));
            }

            (int, Point3d) RailJoin(Point3d nearP, Point3d farP0)
            {
                if (isArm)
                {
                    // An arm looks past its near end for a collinear non-arm raker and, if one is
                    // found, moves its near end to that raker's far end.
                    var beyond = CollinearRakerBeyond(farP0, nearP, false);
                    return beyond.HasValue ? (JoinOwn, beyond.Value) : (JoinNone, nearP);
                }
                // An arm takes over a collinear raker that continues beyond it. A non-arm whose
                // raker continues into an arm leaves that side to the arm.
                return CollinearRakerBeyond(nearP, farP0, true).HasValue ? (JoinSkip, nearP) : (JoinNone, nearP);
            }

            // from→via 연장선 위로 이어지는 같은 그룹 레이커 변의 먼 끝
            Point3d? CollinearRakerBeyond(Point3d from, Point3d via, bool wantArm)
            {
                // No group means no neighbours to join.
                int grp = SeatLogic.VomGroup(sr, i);
                if (grp < 0) return null;
                double dx = via.X - from.X, dy = via.Y - from.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double tol = Units.L(1);
                // A side shorter than one unit has no direction, so no join is sought.
                if (len < tol) return null;
                dx /= len;
                dy /= len;
                for (int k = 0; k < sr.vom_rects.Count; k++)
                {
                    if (k == i || SeatLogic.VomGroup(sr, k) != grp) continue;
                    if ((k < sr.vom_tier.Count ? sr.vom_tier[k] : -1) != ti || SeatLogic.VomIsArm(sr, k) != wantArm) continue;
                    var kinds = SeatLogic.VomEdgeKinds(sr, k);
                    var pts = kinds.Count == 4 ? SeatLogic.PolylinePts(sr.vom_rects[k]) : null;
                    if (pts == null || pts.Count < 4) continue;
                    for (int e = 0; e < 4; e++)
                    {
                        // Only edges of kind 4 are checked.
                        if (kinds[e] != 4) continue;
                        Point3d a = pts[e], b = pts[(e + 1) % 4];
                        Point3d other;
                        // The neighbour edge must touch via; its other end is the candidate.
                        if (Flat(a).DistanceTo(Flat(via)) <= tol) other = b;
                        else if (Flat(b).DistanceTo(Flat(via)) <= tol) other = a;
                        else continue;
                        double px = other.X - via.X, py = other.Y - via.Y;
                        // The other end must lie ahead of via along from→via and stay within tol
                        // of that line.
                        if (px * dx + py * dy > tol && Math.Abs(px * dy - py * dx) <= tol) return other;
                    }
                }
                return null;
            }

            // 이웃 원변 벽과 만나는 모서리의 마이터 이동량 — 없으면 NaN
            double MiterShift(RectCls cls, double L, Vector3d perp, Point3d fc, bool atA)
            {
                // A mitre needs a group, because the neighbouring wall is searched for within the
                // same group and tier.
                int grp = SeatLogic.VomGroup(sr, i);
                double tol = Units.L(1);
                if (grp < 0 || L < tol) return double.NaN;
                Point3d corner = atA ? cls.farA : cls.farB;
                double ux = (cls.farB.X - cls.farA.X) / L;
                double uy = (cls.farB.Y - cls.farA.Y) / L;
                for (int k = 0; k < sr.vom_rects.Count; k++)
                {
                    if (k == i || SeatLogic.VomGroup(sr, k) != grp) continue;
                    if ((k < sr.vom_tier.Count ? sr.vom_tier[k] : -1) != ti) continue;
                    var kinds = SeatLogic.VomEdgeKinds(sr, k);
                    // The neighbour's far edge is its wall edge, or its opening edge when there is
                    // no wall edge.
                    int e = kinds.Count == 4 ? kinds.IndexOf(VomEdge.Wall) : -1;
                    if (e < 0 && kinds.Count == 4) e = kinds.IndexOf(VomEdge.Opening);
                    var pts = e < 0 ? null : SeatLogic.PolylinePts(sr.vom_rects[k]);
                    if (pts == null || pts.Count < 4) continue;
                    Point3d a = pts[e], b = pts[(e + 1) % 4];
                    // Only a neighbour whose far edge touches this corner counts.
                    if (Flat(a).DistanceTo(Flat(corner)) > tol && Flat(b).DistanceTo(Flat(corner)) > tol) continue;
                    double len = Flat(a).DistanceTo(Flat(b));
                    if (len < tol) continue;
                    double vx = (b.X - a.X) / len, vy = (b.Y - a.Y) / len;
                    // den is the cross product of the two edge directions; it decides whether the
                    // inner faces meet.
                    double den = ux * vy - uy * vx;
                    // Nearly parallel far edges have no usable miter.
                    if (Math.Abs(den) < 1e-4) return double.NaN;
                    // The inward side of the neighbour's wall is found from the tier focal point,
                    // or its own centroid.
                    Point3d focus = focalOf.TryGetValue(ti, out var f) ? f : Centroid(pts.Take(4).ToArray());
                    Vector3d op = PerpToward(a, b, focus);
                    // r runs from this wall's inner face line to the neighbour's inner face line;
                    // s is where they meet, measured from farA along this edge.
                    double rx = a.X + op.X * n - (cls.farA.X + perp.X * n);
                    double ry = a.Y + op.Y * n - (cls.farA.Y + perp.Y * n);
                    double s = (rx * vy - ry * vx) / den;
                    // The shift is relative to the corner itself: s at A, and s − L at B.
                    double shift = atA ? s : s - L;
                    // Shifts larger than half the shorter edge are rejected as bad neighbours.
                    if (Math.Abs(shift) > Math.Min(L, len) * 0.5) return double.NaN;
                    return shift;
                }
                return double.NaN;
            }

            double MetaD(int ti, string key, double dflt)
            {
                // Reads the tier's metadata as a number; missing, null or unconvertible values
                // give the default.
                var vt = sr.vomitory?.tiers?.FirstOrDefault(t => t != null && t.tier_index == ti);
                if (vt?.metadata == null || !vt.metadata.TryGetValue(key, out var v) || v == null) return dflt;
                try { return Convert.ToDouble(v); }
                catch { return dflt; }
            }

            string MetaS(int ti, string key, string dflt)
            {
                // Reads the tier's metadata as text, with the default for missing or null values.
                var vt = sr.vomitory?.tiers?.FirstOrDefault(t => t != null && t.tier_index == ti);
                if (vt?.metadata == null || !vt.metadata.TryGetValue(key, out var v) || v == null) return dflt;
                return Convert.ToString(v) ?? dflt;
            }

            // 하강부가 끝벽과 겹치는지(계단이 벽에 막힘) 검사
            void DescHitCheck(Brep desc)
            {
                // Tested only when the descent is longer than the rectangle and the tier has not
                // already hit.
                if (desc == null || plan == null || curFarParts.Count == 0 || landTop + plan.run <= lenHave || descHitTiers.Contains(ti)) return;
                // Bounding boxes are used first to skip wall pieces that cannot overlap.
                BoundingBox bb = desc.GetBoundingBox(true);
                // Overlaps under a 10-unit cube are ignored as tolerance contact.
                double minVol = Math.Pow(Units.L(10), 3);
                foreach (var wall in curFarParts)
                {
                    if (!BoundingBox.Intersection(bb, wall.GetBoundingBox(true)).IsValid) continue;
                    Brep[] hit = null;
                    // Exceptions from the boolean are treated as no overlap.
                    try { hit = Brep.CreateBooleanIntersection(desc, wall, JoinTol); }
                    catch { }
                    double vol = 0;
                    if (hit != null)
                        foreach (var h in hit)
                        {
                            // Volumes are added as absolute values, so a reversed piece still adds
                            // to the overlap.
                            try { vol += Math.Abs(h.GetVolume()); }
                            catch { }
                        }
                    if (vol > minVol)
                    {
                        // Recording the tier stops further checks for it and turns its overrun
                        // into a warning in Finish.
                        descHitTiers.Add(ti);
                        dbg.Add($"DESC-HIT t{ti}/{i}: 하강부 ∩ 끝벽 {vol / Math.Pow(Units.L(1000), 3):F4} m³ — 계단이 벽에 막힌다(주황)");
                        return;
                    }
                }
            }

            double MetaR(string key, double dflt)
            {
                // Rectangle metadata wins over tier metadata whenever it exists, even when the key
                // is missing from it.
                if (rMeta == null) return MetaD(ti, key, dflt);
                if (!rMeta.TryGetValue(key, out var v) || v == null) return dflt;
                try { return Convert.ToDouble(v); }
                catch { return dflt; }
            }

            string MetaRS(string key, string dflt)
            {
                // Same priority for text values as MetaR.
                if (rMeta == null) return MetaS(ti, key, dflt);
                if (!rMeta.TryGetValue(key, out var v) || v == null) return dflt;
                return Convert.ToString(v) ?? dflt;
            }

            List<Brep> MergeGroup(List<Brep> src, List<string> dbg, string tag)
            {
                // Null members, failed pieces, are dropped and logged.
                var live = new List<Brep>();
                int nulls = 0;
                foreach (var b in src)
                {
                    if (b != null) live.Add(b);
                    else nulls++;
                }
                if (nulls > 0) dbg.Add($"MERGE {tag}: null 멤버 {nulls}개 제외(조각 생성 실패)");
                if (live.Count == 0) return new List<Brep>();
                var result = live;
                // The union is tried only for two or more pieces; a failed union keeps them
                // separate.
                if (live.Count > 1)
                {
                    var sw = Stopwatch.StartNew();
                    Brep[] united = null;
                    try { united = Brep.CreateBooleanUnion(live, JoinTol); }
                    catch { }
                    Tk(ref _tkUnion, sw);
                    if (united != null && united.Length != 0) result = new List<Brep>(united);
                    else dbg.Add($"MERGE {tag}: union 실패 — 개별 유지({live.Count}개)");
                }
                var swm = Stopwatch.StartNew();
                // Coplanar faces are merged in place on each result; failures are ignored.
                foreach (var b in result)
                {
                    try { b.MergeCoplanarFaces(JoinTol); }
                    catch { }
                }
                Tk(ref _tkMerge, swm);
                // The list may hold one merged solid or the separate pieces.
                return result;
            }

            // 4각 평면 + 꼭짓점별 상단 높이로 만든 각기둥
            Brep PrismVarTop(Point3d[] q, double zb, double[] zt, List<string> dbg, string tag)
            {
                // Only four-cornered footprints are accepted.
                if (q.Length != 4) return null;
                var sw = Stopwatch.StartNew();
                try
                {
                    // The bottom is flat at zb; each top corner has its own height, which gives
                    // sloped tops.
                    var bot = q.Select(p => new Point3d(p.X, p.Y, zb)).ToArray();
                    var top = new Point3d[4];
                    for (int k = 0; k < 4; k++)
                        top[k] = new Point3d(q[k].X, q[k].Y, zt[k]);
                    var faces = new List<Brep>();
                    void Face(Point3d a, Point3d b, Point3d c, Point3d d)
                    {
                        var f = Brep.CreateFromCornerPoints(a, b, c, d, Tol);
                        if (f != null) faces.Add(f);
                    }
                    // Six faces: bottom, top and four sides, each from corner points.
                    Face(bot[0], bot[1], bot[2], bot[3]);
                    Face(top[0], top[1], top[2], top[3]);
                    for (int k = 0; k < 4; k++)
                    {
                        int k1 = (k + 1) % 4;
                        Face(bot[k], bot[k1], top[k1], top[k]);
                    }
                    // A missing face out of six is tolerated here, and fewer than five gives null.
                    if (faces.Count < 5)
                    {
                        dbg.Add($"VOM {tag}: face build fail ({faces.Count})");
                        return null;
                    }
                    // The faces are joined into one shell at the join tolerance.
                    var joined = Brep.JoinBreps(faces, JoinTol);
                    // Retries the join with the looser tolerance before giving up.
                    if (joined == null || joined.Length == 0) joined = Brep.JoinBreps(faces, JoinTol2);
                    if (joined == null || joined.Length == 0)
                    {
                        dbg.Add($"VOM {tag}: join fail");
                        return null;
                    }
                    // Prefers a closed result, then the one with the most faces.
                    var best = joined.OrderByDescending(x => x.IsSolid).ThenByDescending(x => x.Faces.Count).First();
                    // An open result is still returned, and the debug line records it.
                    if (!best.IsSolid) dbg.Add($"VOM {tag}: not solid(faces={best.Faces.Count})");
                    return best;
                }
                finally
                {
                    // Prism time is added even when the method returns early or throws.
                    Tk(ref _tkPrism, sw);
                }
            }

            // 끝벽 개구 커터(벽 두께 양쪽으로 여유를 둔 상자)
            Brep OpeningCutter(Point3d fA, Point3d fB, Vector3d thru, double n, double zBot, double opW, double opH, double zWallTop, Point3d? center = null)
            {
                // A door point, when given, replaces the edge midpoint as the opening centre.
                Point3d c = center ?? Mid(fA, fB);
                Vector3d u = Unit3(fB - fA);
                double hw = opW * 0.5;
                // Margin added beyond the wall faces and top, so the cutter passes clean through.
                double over = Units.L(200);
                Point3d a = c + u * hw;
                Point3d b = c - u * hw;
                // The cutter extends `over` beyond both faces of the wall so the boolean never
                // meets coplanar faces.
                var quad = new[] { a - thru * over, b - thru * over, b + thru * (n + over), a + thru * (n + over) };
                // The opening rises opH above the wall base.
                double zTop = zBot + opH;
                // An opening that reaches within one unit of the wall top is cut clean through the
                // top.
                if (zTop > zWallTop - Units.L(1)) zTop = zWallTop + over;
                // The cutter starts below the wall base by the same margin; its build messages go
                // to a throwaway list.
                return PrismVarTop(quad, zBot - over, new[] { zTop, zTop, zTop, zTop }, new List<string>(), "cutter");
            }
        }
    }
}
