/*
 * Helpers shared by the seat layout engine: constants and default sizes, a trace buffer that is
 * flushed to a file, 2D geometry for seat rectangles, and accessors over the parallel lists of a
 * SeatResult. Seat outlines are built the same way everywhere: a front edge centred on a point
 * along a unit tangent, pushed back by the depth along a unit inward normal. SeatRect gives the
 * open four-corner form that SatIntersect tests for overlap, and SeatCurve gives the closed curve
 * at a height. The Vom* accessors read per-rectangle vomitory lists, fall back to the matching
 * vomitory tier's metadata, and return -1, null or an empty list when an index is out of range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    /// <summary>
    /// Cline을 따라 탑승 구간(tier)을 계단 일정폭으로 채우는 좌석 배치 엔진.
    /// 산출 = SeatResult.
    /// </summary>
    public partial class SeatLogic
    {
        internal const int MaxBothDefault = 28;
        internal const int MinDefault = 4;
        /// <summary>
        /// The four aisle constants are distinct integer codes; the one-sided codes sit between the
        /// both-sides code and the no-aisle code.
        /// </summary>
        internal const int AisleBoth = 0;
        internal const int AisleLeft = 1;
        internal const int AisleRight = 2;
        internal const int AisleNone = 3;
        internal const double CurveDeg = 1d;
        internal const double ArcStraddleDeg = 10d;
        /// <summary>
        /// Length threshold below which a segment, polygon edge, total or gap counts as zero in
        /// SegGeom, Axes, SeatsIn and CenterBandNear.
        /// </summary>
        internal const double Degen = 1e-09;
        private const int ModeFixed = 0;
        private const int ModeAuto = 1;

        // ── 사용자 조정 선택지 (SeatLogic, N:18) ──
        // AisleStepCap: 옆통로가 검은 탑승구간[a,b]에 갇혀 끊길 때 반응 깊이 2단.
        // ·깊이 상한 초과 → 완충계단(대략 깊이 AisleStepDepth)을 본체에서 분리
        // ·그 위 검은 구간이 다시 깊이 상한 넘으면 아래로 한 겹 더 분리
        // ·AisleStepCap개를 넘어서는 새 완충 생성 금지 → 남는 돌출은 일반 스냅
        // 의도: 작은/중형 경기장에서 과도 분리로 일반좌석 탑(깊이 상한 실패) 방지.
        // 옆통로가 붙은 '끝' 구간만 해당(→ side step).
        private const int AisleStepCap = 2;

        /// <summary>
        /// Trace state: when TrOn is set, Tr and TrD append lines prefixed by _trCtx to _trSb, and
        /// TrFlush appends the buffer to TrFile. TrRows has the same (low, high) shape that
        /// ParseRows returns.
        /// </summary>
        private static readonly string TrFile;
        private static readonly bool TrOn;
        private static readonly int TrTier;
        private static readonly (int, int) TrRows;
        private static readonly StringBuilder _trSb;
        private static string _trCtx;
        /// <summary>
        /// Gates TrD only; Tr writes whenever TrOn is set.
        /// </summary>
        private static bool _trDetail;
        /// <summary>
        /// One shared empty list returned by VomEdgeKinds for every missing entry, so a caller that
        /// added to it would change the result of every later lookup; VomEdgeKindsAll copies for
        /// this reason.
        /// </summary>
        private static readonly List<int> EmptyKinds = new List<int>();

        /// <summary>표준좌석 폭 기본값 (500 mm). 폭·깊이 통합 max_both의 공급원.</summary>
        internal static double SeatWidthDefault => Units.Norm(500d, 20d);
        /// <summary>표준좌석 front-fill공간 깊이 기본값 (500 mm). *각 Tier*의 camera-front 후보 공간.
        /// 폭·깊이 통합 max_both의 공급원. 현재 계단식: 보는 거리 최단 =
        /// level 경계(·tread끝). 옆통로 별개.</summary>
        internal static double SeatDepthDefault => Units.Norm(500d, 20d);
        /// <summary>
        /// 옆통로 폭 기본값 (1000 mm). "지정주면 모양맞음": 저장소 *완성품 전부*의
        /// aisle_width 스캔 분포 800/1000/1200/1400/1800 → 중앙값 *1000*. 예전 "500"은
        /// 완성품에 한 건도 없었음(데드 기본값). side 기본(1/2)은 유지.
        /// </summary>
        internal static double AisleWidthDefault => Units.Norm(1000d, 48d);
        /// <summary>
        /// 폭·깊이 기준(1200×800 mm) — *폭·깊이 기본(같은 수 "지정주면
        /// 모양맞음"): 폭*=저장소 완성품 *좌석* 폭 스캔 표준군 500(20호선/3_1_3 계단
        /// 0.5000·2_13_bID 0.4952) → 1200(=500×max_both2.4). *깊이*=데드(스캔 전무) →
        /// 800(=500×1.6), 폭과 동일 계수(표준좌석 폭:깊이=5:3).
        /// </summary>
        internal static double WidthDefault => Units.Norm(1200d, 48d);
        internal static double DepthDefault => Units.Norm(800d, 32d);
        /// <summary>절대 수치 허용오차 — L()의 런타임 배율. 상대판정은 내부 상수(EPS 등).</summary>
        internal static double Tol => Units.Tol;

        /// <summary>Mode B 세그먼트 이동량 상한 = 0.5 m (가로·세로 공통 — front 이동이 곧 시야각).
        /// 스냅·상한 = 100 mm — level 경계에서 치우침.</summary>
        private static double ModeBMoveMax => Units.L(500d);
        private static double ModeBMoveSnap => Units.L(100d);

        /// <summary>
        /// 완충(buffer) 연단: *높이차 180 mm 상한* — "90도 수직단(이 폭 이하) 대신 여러
        /// 돌림단" 판정의 높이 기준. 계단식은 이 폭*깊이의 한 돌림단으로 올라간다.
        /// </summary>
        internal static double MaxRiserStepDefault => Units.Norm(180d, 7d);

        /// <summary>
        /// 측면 맞닿음 판정 거리.
        /// "주요: 좌석 측면이 서로 맞닿는 것":
        /// Mode A(측면 1)는 sentinel=욱여넣기가 벙크폭 합으로 폭을 맞추기에 도달하지 않음.
        /// 유일 도달자는 Mode B(측면 2 하한)의 콜사이드 보상이다.
        /// 판정 = SAT 겹침이 이 값보다 얕으면 "맞닿음". 폭의 ±1mm = 0.1 % — 폭·깊이 ×0.2%보다
        /// 작고 세계 정밀도(1e-6/1e-9)보다 크다. (L: 1mm)
        /// </summary>
        internal static double TouchTol => Units.L(1d);

        /// <summary>
        /// 완충 연단 깊이 기준(280 mm): "180mm" *높이 기준*의 *대응 깊이 기준*(R : 같은 층
        /// center-line이 *다른 편으로 건너가며*(앞뒤로 흔들리는 형태가 아니라 '넘기는' 형태) 생기는
        /// *좁은 연단*(본체→옆통로/반대편 등 새 영역으로 건너감) — "완충은 대략 *이 폭*으로 만들고, 남는
        /// 김이는 본체로 흡수". *본체는 깊이 상한*까지 키움 → 본체에 딸린
        /// '옆통로를 가로막는 구간'도 상한 안에서 *포함* → 남는 벽(이 폭보다 짧음)을 본체로 흡수
        /// (완충 형태 회피 — "*이 폭*으로 만든 계단이 옆통로를 조각(b == a+1)*" 완전 해소).
        /// </summary>
        private static double AisleStepDepth => Units.L(280d);

        /// <summary>
        /// Formats with the invariant culture, so the decimal separator is always '.', e.g. F(1.5,
        /// "0.00") gives "1.50" on any machine locale.
        /// </summary>
        internal static string F(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the platform tick rate; with a frequency
        /// of 10,000,000 per second, 25,000 ticks give 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;

        /// <summary>
        /// Counts how many whole seats of width seatW fit in total, truncating toward zero; Tol is
        /// added first so a total that falls a hair short of an exact multiple through rounding
        /// still counts the last seat. Example: total 3.0, seatW 0.5 gives 6.
        /// </summary>
        internal static int SeatsIn(double total, double seatW)
        {
            // Written as negated comparisons so NaN inputs also return 0, as do totals below Degen
            // and widths not above Degen.
            if (!(total >= Degen) || !(seatW > Degen))
                return 0;
            return (int)((total + Tol) / seatW);
        }

        /// <summary>
        /// Parses a row filter: "lo-hi" gives (lo, hi), a single integer gives (n, n), and blank or
        /// unparsable text gives the full int range, which filters nothing.
        /// </summary>
        private static (int, int) ParseRows(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return (int.MinValue, int.MaxValue);
            // "-2" splits into "" and "2"; the empty part fails TryParse, so it falls through to
            // the single-number parse and yields (-2, -2). "3-7" yields (3, 7).
            string[] parts = s.Split('-');
            if (parts.Length == 2 && int.TryParse(parts[0], out int lo) && int.TryParse(parts[1], out int hi))
                return (lo, hi);
            if (!int.TryParse(s, out int one))
                return (int.MinValue, int.MaxValue);
            return (one, one);
        }

        private static void Tr(string s)
        {
            if (TrOn)
                _trSb.Append(_trCtx).Append(s).Append('\n');
        }

        private static void TrD(string s)
        {
            if (TrOn && _trDetail)
                _trSb.Append(_trCtx).Append(s).Append('\n');
        }

        /// <summary>
        /// Appends everything buffered to the trace file in one write; if the write throws, the
        /// error is swallowed and the buffer is still cleared, so those lines are dropped rather
        /// than retried.
        /// </summary>
        private static void TrFlush()
        {
            if (!TrOn || _trSb.Length == 0)
                return;
            try
            {
                File.AppendAllText(TrFile, _trSb.ToString());
            }
            catch
            {
            }
            _trSb.Clear();
        }

        /// <summary>
        /// Reads the environment variable on each call; any non-empty value turns the dump on.
        /// </summary>
        internal static bool DbgDumpOn() =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTLION_DBG_DUMP"));

        /// <summary>
        /// Returns one split value per cut footprint, padding with -1 where cut_fp_split is null or
        /// shorter, and ignoring any extra split entries. Example: 3 footprints with split [2] give
        /// [2, -1, -1].
        /// </summary>
        internal static List<int> FpSplitAligned(SeatResult sr)
        {
            int n = sr.cut_footprints?.Count ?? 0;
            var split = new List<int>(n);
            for (int i = 0; i < n; i++)
                split.Add(sr.cut_fp_split != null && i < sr.cut_fp_split.Count ? sr.cut_fp_split[i] : -1);
            return split;
        }

        /// <summary>
        /// Only a PolylineCurve is accepted; any other curve type returns null even when it is made
        /// of straight segments. A closed polyline keeps its repeated end point, which IsClosedPts
        /// relies on.
        /// </summary>
        internal static List<Point3d> PolylinePts(Curve curve)
        {
            if (curve == null)
                return null;
            Polyline pl = null;
            try
            {
                if (curve is PolylineCurve plc)
                    pl = plc.ToPolyline();
            }
            catch
            {
                pl = null;
            }
            if (pl == null)
                return null;
            var pts = new List<Point3d>();
            for (int i = 0; i < pl.Count; i++)
                pts.Add(pl[i]);
            // Fewer than two points cannot form a segment, so null is returned instead of a short
            // list.
            return pts.Count < 2 ? null : pts;
        }

        /// <summary>
        /// Plain average of vertices, not an area centroid; a closed list counts its repeated start
        /// twice. Example: (0,0),(2,0),(2,2),(0,2),(0,0) gives (0.8, 0.8). An empty list gives NaN.
        /// </summary>
        internal static (double, double) Centroid(List<Point3d> pts) =>
            (pts.Sum(p => p.X) / pts.Count, pts.Sum(p => p.Y) / pts.Count);

        /// <summary>
        /// Compares only X and Y, with a fixed 1e-06 tolerance; Z is ignored. Needs at least one
        /// point, and a single point counts as closed.
        /// </summary>
        internal static bool IsClosedPts(List<Point3d> pts)
        {
            Point3d first = pts[0];
            Point3d last = pts[pts.Count - 1];
            return Math.Abs(first.X - last.X) < 1e-06 && Math.Abs(first.Y - last.Y) < 1e-06;
        }

        /// <summary>
        /// Returns the start point, unit direction and length of segment k to k+1, so k must be at
        /// most Count-2. Example: (0,0) to (3,4) gives (0, 0, 0.6, 0.8, 5). A degenerate segment
        /// gives null.
        /// </summary>
        internal static (double, double, double, double, double)? SegGeom(List<Point3d> pts, int k)
        {
            Point3d p0 = pts[k];
            Point3d p1 = pts[k + 1];
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < Degen)
                return null;
            return (p0.X, p0.Y, dx / len, dy / len, len);
        }

        /// <summary>
        /// Builds one unit normal (-dy, dx) per edge, including the closing edge from the last
        /// vertex back to the first, so the list must not repeat its start point. Zero-length edges
        /// are skipped. Example: edge (0,0) to (2,0) gives axis (0, 1).
        /// </summary>
        private static List<(double, double)> Axes(List<(double, double)> quad)
        {
            var axes = new List<(double, double)>();
            int n = quad.Count;
            for (int i = 0; i < n; i++)
            {
                var (x0, y0) = quad[i];
                var (x1, y1) = quad[(i + 1) % n];
                double dx = x1 - x0;
                double dy = y1 - y0;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < Degen)
                    continue;
                axes.Add((-dy / len, dx / len));
            }
            return axes;
        }

        private static (double, double) Project(List<(double, double)> quad, double ax, double ay)
        {
            List<double> dots = quad.Select(q => q.Item1 * ax + q.Item2 * ay).ToList();
            return (dots.Min(), dots.Max());
        }

        /// <summary>
        /// Separating-axis test for convex polygons: the shapes overlap only if their projections
        /// overlap on every edge normal of both. An overlap of exactly zero counts as separated, so
        /// squares spanning x 0..1 and 1..2 give min(1,2) - max(0,1) = 0 and return false.
        /// </summary>
        internal static bool SatIntersect(List<(double, double)> A, List<(double, double)> B)
        {
            foreach (var (ax, ay) in Axes(A).Concat(Axes(B)))
            {
                var (minA, maxA) = Project(A, ax, ay);
                var (minB, maxB) = Project(B, ax, ay);
                if (Math.Min(maxA, maxB) - Math.Max(minA, minB) <= 0d)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shrinks the candidate seat by TouchTol on every side before testing: the front moves
        /// inward by TouchTol, the half width drops by TouchTol, and the depth drops by twice
        /// TouchTol (never below Tol). Seats that only touch or overlap by less than TouchTol
        /// therefore do not count as overlapping. A null previous outline returns false.
        /// </summary>
        private static bool SeatOverlapsPrev(List<(double, double)> prev, double cx, double cy, double tx, double ty,
            double nx, double ny, double halfW, double depth)
        {
            return prev != null && SatIntersect(prev,
                SeatRect(cx + nx * TouchTol, cy + ny * TouchTol, (tx, ty), (nx, ny),
                    halfW - TouchTol, Math.Max(depth - 2d * TouchTol, Tol)));
        }

        /// <summary>
        /// Takes the median length of the edge from vertex 1 to vertex 2 of each rectangle;
        /// non-polyline curves and polylines under four points are skipped, and with none left
        /// WidthDefault is returned.
        /// </summary>
        internal static double VomWidth(List<Curve> rects)
        {
            var widths = new List<double>();
            foreach (Curve rect in rects)
            {
                Polyline pl = (rect as PolylineCurve)?.ToPolyline();
                if (pl != null && pl.Count >= 4)
                {
                    Point3d p1 = pl[1];
                    Point3d p2 = pl[2];
                    widths.Add(Math.Sqrt(Math.Pow(p2.X - p1.X, 2d) + Math.Pow(p2.Y - p1.Y, 2d)));
                }
            }
            if (widths.Count == 0)
                return WidthDefault;
            widths.Sort();
            int n = widths.Count;
            // An even count averages the two middle values: 1.0, 1.2, 1.4, 1.8 give 0.5 × (1.2 +
            // 1.4) = 1.3.
            if (n % 2 != 1)
                return 0.5 * (widths[n / 2 - 1] + widths[n / 2]);
            return widths[n / 2];
        }

        /// <summary>
        /// Corners in order left-front, right-front, right-back, left-back, without repeating the
        /// first, which is the open form Axes and SatIntersect expect. Example: centre (0,0),
        /// tangent (1,0), inward (0,1), halfW 0.25, depth 0.5 give (-0.25,0), (0.25,0), (0.25,0.5),
        /// (-0.25,0.5).
        /// </summary>
        internal static List<(double, double)> SeatRect(double cx, double cy, (double, double) tangent,
            (double, double) inward, double halfW, double depth)
        {
            var (tx, ty) = tangent;
            var (nx, ny) = inward;
            var left = (cx - tx * halfW, cy - ty * halfW);
            var right = (cx + tx * halfW, cy + ty * halfW);
            var rightBack = (right.Item1 + nx * depth, right.Item2 + ny * depth);
            var leftBack = (left.Item1 + nx * depth, left.Item2 + ny * depth);
            return new List<(double, double)> { left, right, rightBack, leftBack };
        }

        /// <summary>
        /// Same corners as SeatRect, lifted to height z and closed by repeating the first point, so
        /// the curve has five vertices.
        /// </summary>
        internal static Curve SeatCurve(double cx, double cy, double z, double tx, double ty, double nx, double ny,
            double halfW, double depth)
        {
            double lx = cx - tx * halfW;
            double ly = cy - ty * halfW;
            double rx = cx + tx * halfW;
            double ry = cy + ty * halfW;
            double rbx = rx + nx * depth;
            double rby = ry + ny * depth;
            double lbx = lx + nx * depth;
            double lby = ly + ny * depth;
            return new PolylineCurve(new[]
            {
                new Point3d(lx, ly, z), new Point3d(rx, ry, z), new Point3d(rbx, rby, z),
                new Point3d(lbx, lby, z), new Point3d(lx, ly, z)
            });
        }

        /// <summary>
        /// Falls back when the index is out of range or the stored width is zero, negative or NaN;
        /// seat_w itself must not be null.
        /// </summary>
        internal static double SeatW(SeatResult sr, int i, double fallback)
        {
            if (i < 0 || i >= sr.seat_w.Count || !(sr.seat_w[i] > 0d))
                return fallback;
            return sr.seat_w[i];
        }

        internal static double SeatD(SeatResult sr, int i, double fallback)
        {
            if (i < 0 || i >= sr.seat_d.Count || !(sr.seat_d[i] > 0d))
                return fallback;
            return sr.seat_d[i];
        }

        /// <summary>
        /// Seat planes hold the left-front corner as origin, XAxis along the row and YAxis inward,
        /// so the front centre is the origin moved half a width along XAxis. Every seat goes into
        /// the all list, and each also goes into exactly one of good or poor.
        /// </summary>
        public static (List<Curve>, List<int>, List<Curve>, List<int>, List<Curve>, List<int>) SeatRectsOf(
            SeatResult sr, double wFb, double dFb)
        {
            var all = new List<Curve>();
            var good = new List<Curve>();
            var poor = new List<Curve>();
            var allTier = new List<int>();
            var goodTier = new List<int>();
            var poorTier = new List<int>();
            for (int i = 0; i < sr.seat_planes.Count; i++)
            {
                Plane pl = sr.seat_planes[i];
                double halfW = SeatW(sr, i, wFb) * 0.5;
                double cx = pl.Origin.X + pl.XAxis.X * halfW;
                double cy = pl.Origin.Y + pl.XAxis.Y * halfW;
                Curve rect = SeatCurve(cx, cy, pl.Origin.Z, pl.XAxis.X, pl.XAxis.Y, pl.YAxis.X, pl.YAxis.Y,
                    halfW, SeatD(sr, i, dFb));
                // A missing tier entry gives 0, not -1.
                int tier = sr.seat_tier.ElementAtOrDefault(i);
                all.Add(rect);
                allTier.Add(tier);
                // A seat with no poor flag is counted as good.
                if (i < sr.seat_poor.Count && sr.seat_poor[i])
                {
                    // A duplicate is stored so the good and poor lists never share curve instances
                    // with the all list.
                    poor.Add(rect.DuplicateCurve());
                    poorTier.Add(tier);
                }
                else
                {
                    good.Add(rect.DuplicateCurve());
                    goodTier.Add(tier);
                }
            }
            return (all, allTier, good, goodTier, poor, poorTier);
        }

        /// <summary>
        /// The lists are assigned by reference, so the result shares them with the caller; later
        /// changes to a passed list show up in the result. Metadata records the sizing and mode
        /// inputs alongside the producer name.
        /// </summary>
        internal static SeatResult NewSeatResult(string producer, Stand2DResult stand2d, VomitoryResult vomitory,
            List<StandSection> sections, Axis axis, List<Plane> seatPlanes, List<int> seatTier, List<int> seatRow,
            List<bool> seatPoor, List<double> seatWs, List<double> seatDs, List<Curve> vomRects, List<int> vomTier,
            List<double> vomShiftMm, List<int> vomGroup, List<int> vomStRow, List<int> vomEndRow,
            List<List<int>> vomEdgeKind, List<Dictionary<string, object>> vomDescent, List<Curve> aisleSteps,
            List<int> aisleStepTier, List<int> aisleStepRow, List<int> aisleStepSub, List<int> aisleStepN,
            List<SeatAisleAxis> aisleAxes, List<Curve> wcPlatformRects, List<int> wcPlatformTier,
            List<Curve> wcUnitRects, List<int> wcUnitTier, double seatWidth, double seatDepth, double aisleWidth,
            List<int> aisleSide, int maxBoth, int seatMin, double maxRiserStep, int mode, bool endAisle)
        {
            return new SeatResult
            {
                stand2d = stand2d,
                vomitory = vomitory,
                sections = sections,
                axis = axis,
                seat_planes = seatPlanes,
                seat_tier = seatTier,
                seat_row = seatRow,
                seat_poor = seatPoor,
                seat_w = seatWs,
                seat_d = seatDs,
                vom_rects = vomRects,
                vom_tier = vomTier,
                vom_shift_mm = vomShiftMm,
                vom_group = vomGroup,
                vom_st_row = vomStRow,
                vom_end_row = vomEndRow,
                vom_edge_kind = vomEdgeKind,
                vom_descent = vomDescent,
                aisle_steps = aisleSteps,
                aisle_step_tier = aisleStepTier,
                aisle_step_row = aisleStepRow,
                aisle_step_sub = aisleStepSub,
                aisle_step_n = aisleStepN,
                aisle_axes = aisleAxes,
                wc_platform_rects = wcPlatformRects,
                wc_platform_tier = wcPlatformTier,
                wc_unit_rects = wcUnitRects,
                wc_unit_tier = wcUnitTier,
                metadata = new Dictionary<string, object>
                {
                    ["spec_version"] = "1.0",
                    ["producer_component"] = producer,
                    ["seat_producer"] = producer,
                    ["seat_width"] = seatWidth,
                    ["seat_depth"] = seatDepth,
                    ["aisle_width"] = aisleWidth,
                    ["aisle_side"] = aisleSide,
                    ["seat_max_both"] = maxBoth,
                    ["seat_min"] = seatMin,
                    ["max_riser_step"] = maxRiserStep,
                    ["mode"] = mode,
                    ["end_aisle"] = endAisle,
                    ["emit_curves"] = true
                }
            };
        }

        /// <summary>
        /// Same fallback rules as the SeatResult overload, applied to the width list of a
        /// BuildResult.
        /// </summary>
        internal static double SeatW(BuildResult br, int i, double fallback)
        {
            if (i < 0 || i >= br.seat_w.Count || !(br.seat_w[i] > 0d))
                return fallback;
            return br.seat_w[i];
        }

        internal static double SeatD(BuildResult br, int i, double fallback)
        {
            if (i < 0 || i >= br.seat_d.Count || !(br.seat_d[i] > 0d))
                return fallback;
            return br.seat_d[i];
        }

        /// <summary>
        /// The callback returns, for ring r, the closest point's X, Y and its distance, or null.
        /// The nearest ring that answers is found first, then CenterBandNear picks the band. nearD
        /// stays double.MaxValue when no ring answers.
        /// </summary>
        internal static int CenterBandOf(double cx, double cy, int nRings,
            Func<int, (double, double, double)?> closest, double tol, out double nearD)
        {
            int nearA = -1;
            nearD = double.MaxValue;
            double nearQx = 0d;
            double nearQy = 0d;
            for (int r = 0; r < nRings; r++)
            {
                (double, double, double)? hit = closest(r);
                if (hit.HasValue && hit.Value.Item3 < nearD)
                {
                    nearA = r;
                    nearD = hit.Value.Item3;
                    nearQx = hit.Value.Item1;
                    nearQy = hit.Value.Item2;
                }
            }
            if (nearA < 0)
                return -1;
            return CenterBandNear(nearA, nearD, nearQx, nearQy, nRings, closest, tol);
        }

        /// <summary>
        /// Accepts a neighbour ring (nearA-1 or nearA+1) when the point lies roughly between the
        /// two closest points: the sum of its distances to them may exceed their gap by at most 25%
        /// plus tol. Example: nearD 0.3, neighbour 0.5, gap 0.8 gives sum 0.8 ≤ 1.0 + tol, so it is
        /// accepted with slack 0. With neighbour 1.2 the sum 1.5 is rejected.
        /// </summary>
        internal static int CenterBandNear(int nearA, double nearD, double nearQx, double nearQy, int nRings,
            Func<int, (double, double, double)?> closest, double tol)
        {
            if (nearA < 0)
                return -1;
            int best = -1;
            double bestSlack = double.MaxValue;
            foreach (int nb in new[] { nearA - 1, nearA + 1 })
            {
                if (nb < 0 || nb >= nRings)
                    continue;
                (double, double, double)? hit = closest(nb);
                if (!hit.HasValue)
                    continue;
                double dx = hit.Value.Item1 - nearQx;
                double dy = hit.Value.Item2 - nearQy;
                double gap = Math.Sqrt(dx * dx + dy * dy);
                // Coincident closest points give no usable gap, so that neighbour is skipped.
                if (gap <= Degen || nearD + hit.Value.Item3 > gap * 1.25 + tol)
                    continue;
                double slack = nearD + hit.Value.Item3 - gap;
                // A later neighbour must beat the current slack by more than tol, so on near ties
                // the inner neighbour nearA-1, checked first, is kept.
                if (best < 0 || slack < bestSlack - tol)
                {
                    bestSlack = slack;
                    best = nb;
                }
            }
            if (best >= 0)
                return Math.Max(0, Math.Min(Math.Min(nearA, best), nRings - 2));
            return -1;
        }

        /// <summary>
        /// Each ring is probed at its own start Z, and the distance uses only X and Y. A null ring
        /// or a failed ClosestPoint gives no hit for that ring.
        /// </summary>
        internal static int CenterBandOf(double cx, double cy, IReadOnlyList<Curve> rings, double tol, out double nearD)
        {
            return CenterBandOf(cx, cy, rings.Count, r =>
            {
                Curve ring = rings[r];
                if (ring == null)
                    return null;
                var probe = new Point3d(cx, cy, ring.PointAtStart.Z);
                if (!ring.ClosestPoint(probe, out double t))
                    return null;
                Point3d q = ring.PointAt(t);
                double dx = q.X - cx;
                double dy = q.Y - cy;
                return (q.X, q.Y, Math.Sqrt(dx * dx + dy * dy));
            }, tol, out nearD);
        }

        internal static int VomGroup(SeatResult sr, int i)
        {
            if (i < 0 || i >= sr.vom_group.Count)
                return -1;
            return sr.vom_group[i];
        }

        internal static List<int> VomGroups(SeatResult sr)
        {
            var groups = new List<int>(sr.vom_rects.Count);
            for (int i = 0; i < sr.vom_rects.Count; i++)
                groups.Add(VomGroup(sr, i));
            return groups;
        }

        /// <summary>
        /// Explicit per-rectangle rows win when both exist, start is at least 0 and end is not
        /// before start; otherwise the range comes from the rectangle's tier metadata.
        /// </summary>
        internal static (int, int)? VomRange(SeatResult sr, int i)
        {
            if (i >= 0 && i < sr.vom_st_row.Count && i < sr.vom_end_row.Count && sr.vom_st_row[i] >= 0 &&
                sr.vom_end_row[i] >= sr.vom_st_row[i])
                return (sr.vom_st_row[i], sr.vom_end_row[i]);
            return VomTierRange(sr, i >= 0 && i < sr.vom_tier.Count ? sr.vom_tier[i] : -1);
        }

        /// <summary>
        /// Uses the first vomitory tier whose tier_index matches. start_tread is reduced by one and
        /// clamped at 0, and end_tread is kept as is: start 3, end 7 give (2, 7). Missing keys or
        /// failed conversions give null.
        /// </summary>
        internal static (int, int)? VomTierRange(SeatResult sr, int ti)
        {
            VomitoryTier tier = sr.vomitory?.tiers?.FirstOrDefault(t => t != null && t.tier_index == ti);
            if (tier?.metadata == null)
                return null;
            if (!tier.metadata.TryGetValue("start_tread", out object start) || start == null ||
                !tier.metadata.TryGetValue("end_tread", out object end) || end == null)
                return null;
            try
            {
                return (Math.Max(0, Convert.ToInt32(start) - 1), Convert.ToInt32(end));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A non-empty descent dictionary of the rectangle itself wins outright; only otherwise is
        /// the tier metadata used. The dictionary returned is the stored one, not a copy.
        /// </summary>
        internal static Dictionary<string, object> VomMeta(SeatResult sr, int i)
        {
            Dictionary<string, object> own = VomDescentOwn(sr, i);
            if (own != null)
                return own;
            int ti = i >= 0 && i < sr.vom_tier.Count ? sr.vom_tier[i] : -1;
            return sr.vomitory?.tiers?.FirstOrDefault(t => t != null && t.tier_index == ti)?.metadata;
        }

        /// <summary>
        /// An empty descent dictionary is treated the same as none.
        /// </summary>
        internal static Dictionary<string, object> VomDescentOwn(SeatResult sr, int i)
        {
            if (i < 0 || i >= sr.vom_descent.Count)
                return null;
            Dictionary<string, object> descent = sr.vom_descent[i];
            return descent != null && descent.Count > 0 ? descent : null;
        }

        /// <summary>
        /// Because VomMeta stops at a non-empty own descent, a descent without vom_cut_z0 returns
        /// null here even if the tier metadata has the key.
        /// </summary>
        internal static double? VomCutZ0(SeatResult sr, int i)
        {
            Dictionary<string, object> meta = VomMeta(sr, i);
            if (meta == null || !meta.TryGetValue("vom_cut_z0", out object raw) || raw == null)
                return null;
            try
            {
                return Convert.ToDouble(raw);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One entry per vomitory rectangle, each a new shallow copy or a new empty dictionary, so
        /// callers can edit the entries without touching the result.
        /// </summary>
        internal static List<Dictionary<string, object>> VomDescentsAll(SeatResult sr)
        {
            var all = new List<Dictionary<string, object>>(sr.vom_rects.Count);
            for (int i = 0; i < sr.vom_rects.Count; i++)
                all.Add(VomDescentOf(sr, i));
            return all;
        }

        internal static Dictionary<string, object> VomDescentOf(SeatResult sr, int i)
        {
            Dictionary<string, object> own = VomDescentOwn(sr, i);
            return own == null ? new Dictionary<string, object>() : new Dictionary<string, object>(own);
        }

        /// <summary>
        /// Pads with -1 only when either row list is too short; unlike VomRange, the stored values
        /// are not checked.
        /// </summary>
        internal static (List<int>, List<int>) VomRows(SeatResult sr)
        {
            var starts = new List<int>(sr.vom_rects.Count);
            var ends = new List<int>(sr.vom_rects.Count);
            for (int i = 0; i < sr.vom_rects.Count; i++)
            {
                bool has = i < sr.vom_st_row.Count && i < sr.vom_end_row.Count;
                starts.Add(has ? sr.vom_st_row[i] : -1);
                ends.Add(has ? sr.vom_end_row[i] : -1);
            }
            return (starts, ends);
        }

        /// <summary>
        /// A rectangle counts as custom when it belongs to a group or carries exactly four edge
        /// kinds.
        /// </summary>
        internal static bool VomIsCustom(SeatResult sr, int i) =>
            VomGroup(sr, i) >= 0 || VomEdgeKinds(sr, i).Count == 4;

        /// <summary>
        /// Returns the stored list itself when it has exactly four entries, and the shared
        /// EmptyKinds for missing, null or wrong-sized entries.
        /// </summary>
        internal static List<int> VomEdgeKinds(SeatResult sr, int i)
        {
            if (i < 0 || i >= sr.vom_edge_kind.Count)
                return EmptyKinds;
            List<int> kinds = sr.vom_edge_kind[i];
            return kinds != null && kinds.Count == 4 ? kinds : EmptyKinds;
        }

        /// <summary>
        /// True when the rectangle has no valid four-entry kinds, or when any of its edges has kind
        /// VomEdge.Opening.
        /// </summary>
        internal static bool VomIsArm(SeatResult sr, int i)
        {
            List<int> kinds = VomEdgeKinds(sr, i);
            return kinds.Count != 4 || kinds.Contains(VomEdge.Opening);
        }

        /// <summary>
        /// Copies each valid list and gives every invalid entry its own new empty list, so the
        /// result aliases neither the result's lists nor EmptyKinds.
        /// </summary>
        internal static List<List<int>> VomEdgeKindsAll(SeatResult sr)
        {
            var all = new List<List<int>>(sr.vom_rects.Count);
            for (int i = 0; i < sr.vom_rects.Count; i++)
            {
                List<int> kinds = VomEdgeKinds(sr, i);
                all.Add(kinds.Count == 4 ? new List<int>(kinds) : new List<int>());
            }
            return all;
        }
    }
}
