/*
 * Turns a planar start line into section planes. It samples the curve, uses smoothed curvature to
 * split it into straight and arc runs, and finds corners from tangent turns and from the midpoints
 * of dropped short arcs. Each run is then divided into points that carry an outward direction.
 * RunAxis002 fills in defaults for bad inputs and hands off to RunAxis002Core, which runs the
 * pipeline in order: sampling, classification, post-processing, corner clustering, G1 tagging,
 * per-run division, corner assembly, realignment onto the curve's own segments, vertex snapping,
 * pruning, seam rotation, miter axes and output geometry. Every stage after sampling shares the
 * same ring of sample indices, and on a closed curve a run may wrap through index 0. Warnings
 * collect in one list and are returned with the geometry instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Axis (axis002): section planes along a start line. Straight runs are divided by Module (or
/// Chamfer Module on diagonal runs), arcs radially around their known centres or by arc length,
/// and every real corner gets its own section. Each plane's X axis points outward; closed start
/// lines run counter-clockwise.
/// </summary>
public class Axis002Logic
{
    /// <summary>
    /// Written into the resulting Axis as its method tag.
    /// </summary>
    private const string Method = "SHAPE_AWARE_AUTO";
    /// <summary>
    /// Width of the curvature mean filter: 7 covers the sample itself plus three on each side.
    /// </summary>
    private const int SmoothWindow = 7;
    /// <summary>
    /// Fraction of the sample count below which an arc run counts as too short. With 800 samples,
    /// 800 * 0.005 = 4, so arcs with fewer than 4 samples are dropped by PostProcess.
    /// </summary>
    private const double MinArcSpan = 0.005;

    static double MergeTol => Units.L(1.0);        // mm corner/junction snap
    static double SegTieTol => Units.L(1.0);        // mm - segment-end ties
    /// <summary>
    /// ClassifyAndSegment treats a sample as straight when its smoothed curvature is below this
    /// threshold.
    /// </summary>
    static double CTolDoc => Axis002Logic.CTol / Units.L(1.0); // CTol is mm by design - convert
    static double RadiusTol => Units.Tol;           // curve facts in Rhino units
    static double ArcFitTol => Units.Tol;
    /// <summary>
    /// Used in two ways below: as a fraction of the radius when matching an arc to a supplied
    /// centre (10 percent), and as a degree threshold for reporting a rotated field frame.
    /// </summary>
    static double ArcMatchTol => 0.1;
    /// <summary>
    /// JumpRatio is the relative curvature change between neighbouring curved samples that starts a
    /// new arc run. AngleTolDeg is the tangent turn, in degrees, that makes a sample a corner
    /// candidate.
    /// </summary>
    const double CTol = 1e-6, JumpRatio = 0.15, AngleTolDeg = 15.0;
    const int SampleN = 800;
    /// <summary>
    /// A straight run counts as diagonal when the absolute cosine of its direction with both field
    /// axes is at most 0.95.
    /// </summary>
    const double ChamferAlignTol = 0.95;
    /// <summary>
    /// Corner candidates whose sample indices differ by at most 2 collapse into one corner.
    /// </summary>
    const int CornerClusterTol = 2;
    const double CoincidentTol = 1e-6;
    const double ParallelCos = 0.99939;
    /// <summary>
    /// A clustered corner index only becomes a CORNER section when the polyline turns at least 5
    /// degrees there.
    /// </summary>
    const double CornerMinAngle = 5.0;
    /// <summary>
    /// Used as a general near-zero threshold for lengths and curvature differences, not only for
    /// curvature jumps.
    /// </summary>
    const double CurvJumpTol = 1e-9;
    const double TwoPi = 2 * Math.PI;

    /// <summary>
    /// The accepted End Mode values. RunAxis002Core replaces any other non-empty value with the
    /// first entry and warns.
    /// </summary>
    static readonly string[] EndModeOptions = { "FILL_BOTH_ENDS", "FILL_DROP" };

    /// <summary>
    /// A run of sample indices from start_idx to end_idx on the sample ring. On a closed curve
    /// end_idx may be below start_idx when the run wraps. n_pts is the number of samples in the
    /// run, and TagG1Groups fills the g1 fields.
    /// </summary>
    class Seg
    {
        public string type = "";
        public int start_idx, end_idx, n_pts;
        public double mean_kappa, mean_radius;
        public int g1_group_size = 1;
        public bool g1_end;
        /// <summary>
        /// Shallow copy. Every field is a value or an immutable string, so changes to the copy do
        /// not reach the original.
        /// </summary>
        public Seg Clone() => (Seg)MemberwiseClone();
    }

    /// <summary>
    /// Floating remainder in [0, b) for positive b. For example, FMod(-1, 2π) gives 2π - 1. Used to
    /// bring atan2 angles into one turn.
    /// </summary>
    static double FMod(double a, double b) { double m = a % b; return m < 0 ? m + b : m; }

    /// <summary>
    /// Integer remainder in [0, b). Mod(-1, 800) gives 799, which steps back across the ring seam.
    /// </summary>
    static int Mod(int a, int b) { int m = a % b; return m < 0 ? m + b : m; }

    /// <summary>
    /// Public entry point. Substitutes defaults for invalid inputs, adds a warning for each
    /// substitution, and passes everything to RunAxis002Core. Returns the axis, points, planes,
    /// guide lines, type labels, warnings and the axis polyline.
    /// </summary>
    public static (Axis axis, List<Point3d> pts, List<Plane> planes, List<Curve> guides,
        List<string> atypes, List<Warning> warnings, Curve pc) RunAxis002(
        StartLine? startline, Curve? startLineCurveIn, double module, string? endMode,
        bool centerAxis, int arcDivision, double chamferModule, double guideLength)
    {
        // the start line's own data overrides the bare curve input
        var startLineCurve = startLineCurveIn;
        // Arc centres and radii default to empty lists. Arc-centre matching only runs later when
        // both are non-empty and have equal counts.
        var arcCenters = new List<Point3d>();
        var arcRadii = new List<double>();
        var fieldFrame = Plane.WorldXY;
        if (startline is { } sl)
        {
            // Each start-line field replaces the default only when it is present; empty lists keep
            // the defaults.
            if (sl.curve is { } c) startLineCurve = c;
            if (sl.arc_centers is { Count: > 0 }) arcCenters = new List<Point3d>(sl.arc_centers);
            if (sl.arc_radii is { Count: > 0 }) arcRadii = new List<double>(sl.arc_radii);
            // An invalid base plane leaves world XY as the field frame.
            if (sl.base_plane.IsValid) fieldFrame = sl.base_plane;
        }

        // a clockwise closed start line is reversed up front and the reversal reported (AX030)
        bool reversed = false;
        // Orientation is fixed before sampling, so every later sample index runs counter-clockwise
        // on a closed curve.
        if (startLineCurve != null) startLineCurve = NormalizeClosedCcw(startLineCurve, out reversed);

        var warnings = new List<Warning>();
        if (reversed)
            warnings.Add(new Warning { level = "INFO", code = "AX030",
                message = "Start line was drawn clockwise - reversed to counter-clockwise so axis numbers run the same way as preset fields." });
        // A module of zero or less would make every division count infinite or negative, so it is
        // replaced by a default from Units.Norm.
        if (module <= 0)
        {
            var m = Units.Norm(8000.0, 312.0);
            warnings.Add(new Warning { level = "WARNING", code = "AX015",
                message = $"Module must be > 0 (got {Units.Fmt(module)}) - using {Units.Fmt(m)}." });
            module = m;
        }
        // An empty End Mode becomes FILL_BOTH_ENDS without a warning. A non-empty but unknown
        // value is caught later in the core with AX014.
        if (string.IsNullOrEmpty(endMode)) endMode = "FILL_BOTH_ENDS";
        // Arc Division is used as a segment count, so zero or negative is replaced by 4.
        if (arcDivision <= 0)
        {
            warnings.Add(new Warning { level = "WARNING", code = "AX016",
                message = $"Arc Division must be > 0 (got {arcDivision}) - using 4." });
            arcDivision = 4;
        }
        // A Chamfer Module of 0 later turns chamfer spacing off, so negative values are clamped to
        // 0.
        if (chamferModule < 0)
        {
            warnings.Add(new Warning { level = "WARNING", code = "AX027",
                message = "Chamfer Module must be >= 0 (got " + Units.Fmt(chamferModule) + ") - using 0 (one section per chamfer)." });
            chamferModule = 0;
        }
        // A non-positive guide length is replaced silently, without a warning.
        if (guideLength <= 0) guideLength = Units.Norm(5000.0, 200.0);

        var core = RunAxis002Core(startLineCurve, arcCenters, arcRadii, module, endMode,
            centerAxis, arcDivision, chamferModule, guideLength, fieldFrame);
        // Item6 is the core's warning list. The input warnings are inserted at its front so they
        // lead the report.
        if (warnings.Count > 0) core.Item6.InsertRange(0, warnings);
        return core;
    }

    private static double Dot2(double ax, double ay, double bx, double by) => ax * bx + ay * by;

    /// <summary>
    /// An open curve keeps every returned parameter, so both curve ends are sampled. An empty
    /// result throws, and the core's handler turns that into AX090.
    /// </summary>
    static (List<Point3d> pts3d, List<double> ts) SampleCurve(Curve curve, int n, bool isClosed)
    {
        var arr = curve.DivideByCount(n, true) ?? Array.Empty<double>();
        // closed: keep at most n samples - the ring closes through the indices
        var ts = isClosed ? arr.Take(n).ToList() : arr.ToList();
        if (ts.Count == 0) throw new Exception("DivideByCount failed");
        return (ts.Select(t => curve.PointAt(t)).ToList(), ts);
    }

    // Curvature magnitude at each sample, then a SmoothWindow-point mean filter.
    static List<double> ComputeKappa(Curve curve, List<double> ts, bool isClosed)
    {
        // Each sample's curvature is read from the true curve at its parameter, not estimated from
        // the polyline.
        int n = ts.Count;
        var raw = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Rhino's curvature vector length IS the curvature
            raw[i] = curve.CurvatureAt(ts[i]).Length;
        }
        // half is 3, so the mean at sample i covers i-3..i+3. On an open curve the window is cut
        // at the ends: at i = 0 only indices 0..3 count and cnt is 4.
        int half = SmoothWindow / 2;
        var sm = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = 0; int cnt = 0;
            for (int j = -half; j <= half; j++)
            {
                int idx = i + j;
                // A closed curve wraps the window across the seam, so sample 0 averages with
                // samples 797..799 when there are 800 samples.
                if (isClosed) idx = Mod(idx, n);
                else if (idx < 0 || idx >= n) continue;
                s += raw[idx]; cnt++;
            }
            // cnt is never zero because offset j = 0 is always inside the range.
            sm[i] = s / cnt;
        }
        return sm.ToList();
    }

    /// <summary>
    /// Gives each sample class 0 (straight, smoothed curvature below ctol) or 1 (curved). Runs are
    /// cut where the class changes, or where two neighbouring curved samples differ sharply in
    /// curvature. The result lists the runs in ring order with their mean curvature and radius.
    /// </summary>
    static List<Seg> ClassifyAndSegment(int nTotal, List<double> kappa, double ctol,
        double jratio, bool isClosed)
    {
        int n = nTotal;
        var cls = new int[n];
        for (int i = 0; i < n; i++) cls[i] = kappa[i] < ctol ? 0 : 1;

        var junction = new bool[n];
        // A closed curve also checks the wrap pair (n-1, 0).
        int lastPair = isClosed ? n : n - 1;
        for (int i = 0; i < lastPair; i++)
        {
            int j = (i + 1) % n;
            if (cls[i] != 1 || cls[j] != 1) continue;
            double d = Math.Abs(kappa[j] - kappa[i]);
            double m = (kappa[i] + kappa[j]) / 2.0;
            // The second sample of the pair starts a new run. For example, kappa 0.010 then 0.012
            // gives d = 0.002 and m = 0.011, and 0.002 > 0.15 * 0.011 = 0.00165, so a junction is
            // marked.
            if (m > 1e-12 && d > jratio * m) junction[j] = true;
        }

        var segId = new int[n];
        int cur = 0;
        // Run ids start at 0 for index 0. The loop starts at i = 1, so junction[0] never opens a
        // run here; it only blocks the seam merge below.
        for (int i = 1; i < n; i++)
        {
            if (cls[i] != cls[i - 1] || junction[i]) cur++;
            segId[i] = cur;
        }

        // closed: the seam is not observable, so merge the first/last same-class groups when
        // they are physically continuous (not a junction) - prevents a false line/arc transition at the wrap
        if (isClosed && cls[n - 1] == cls[0] && !junction[0] && segId[n - 1] != segId[0])
        {
            // Every index of the last run is relabelled with the first run's id, so the two ends
            // of the ring become one run.
            int lastSeg = segId[n - 1];
            // After this merge the run spanning the seam holds indices at both ends of the ring.
            // Its index list is rotated below, so the segment starts after the gap and wraps
            // through index 0, with end_idx below start_idx.
            for (int k = 0; k < n; k++) if (segId[k] == lastSeg) segId[k] = segId[0];
        }

        // Run ids are listed in order of first appearance, which is ring order from index 0.
        var order = new List<int>();
        var orderSet = new HashSet<int>();
        foreach (var s in segId) if (orderSet.Add(s)) order.Add(s);

        var segments = new List<Seg>();
        foreach (int sid in order)
        {
            // Collecting by id means a seam-merged run picks up indices from both ends of the
            // ring.
            var idxs = new List<int>();
            for (int i = 0; i < n; i++) if (segId[i] == sid) idxs.Add(i);
            // a seam-merged run begins after its gap and continues through index 0
            for (int g = 1; g < idxs.Count; g++)
                if (idxs[g] != idxs[g - 1] + 1) { idxs = idxs.Skip(g).Concat(idxs.Take(g)).ToList(); break; }
            // All members of a run share one class: ids change on every class change, and the seam
            // merge requires equal classes.
            string type = cls[idxs[0]] == 0 ? "LINE" : "ARC";
            double meanK = idxs.Sum(i => kappa[i]) / idxs.Count;
            // A straight run gets an infinite radius instead of dividing by zero.
            double meanR = meanK > 1e-12 ? 1.0 / meanK : double.PositiveInfinity;
            segments.Add(new Seg { type = type, start_idx = idxs[0], end_idx = idxs[idxs.Count - 1],
                n_pts = idxs.Count, mean_kappa = meanK, mean_radius = meanR });
        }
        return segments;
    }

    /// <summary>
    /// Removes arc runs that are too short. Where the removed block sits between two straight runs,
    /// those runs are stretched to meet at the block's middle sample. Returns the surviving runs
    /// and the meeting indices, which become extra corner candidates.
    /// </summary>
    static (List<Seg> segments, List<int> fitted) PostProcess(List<Seg> segments, int nTotal, bool isClosed)
    {
        // Minimum arc length in samples. With nTotal 800 this is max(3, 4) = 4.
        int minArcPts = Math.Max(3, (int)(nTotal * MinArcSpan));

        // Inclusive sample count along the ring. A wrapped run from 790 to 5 with nTotal 800 gives
        // 800 - 790 + 5 + 1 = 16.
        int Span(int sI, int eI) => eI >= sI ? eI - sI + 1 : nTotal - sI + eI + 1;

        int k = segments.Count;
        if (k == 0) return (segments, new List<int>());

        // ARC segments shorter than minArcPts are dropped
        var fitted = new List<int>();
        var dropSeg = new bool[k];
        for (int i = 0; i < k; i++)
        {
            var s = segments[i];
            if (s.type != "ARC") continue;
            int sI = s.start_idx, eI = s.end_idx;
            // A zero n_pts falls back to the index span.
            if ((s.n_pts != 0 ? s.n_pts : Span(sI, eI)) < minArcPts) dropSeg[i] = true;
        }
        // an all-drop degenerate cannot be bridged; keep the segments as they are
        bool allDrop = true;
        for (int i = 0; i < k; i++) if (!dropSeg[i]) { allDrop = false; break; }

        if (!allDrop)
        {
            for (int i = 0; i < k; i++)
            {
                if (!dropSeg[i]) continue;
                // If the previous run is also dropped, this run is inside a block that the block's
                // first member already handled.
                bool pL = i == 0 ? (isClosed && dropSeg[k - 1]) : dropSeg[i - 1];
                if (pL) continue; // interior to a dropped block - owned by its first member
                // grow a contiguous maximal dropped block (wrap-aware when closed)
                int first = i, last = i;
                // Grows the block forward until a kept run is reached or, on a closed curve, until
                // it wraps back to the first member.
                while (true)
                {
                    int nx = last + 1;
                    if (nx >= k) { if (!isClosed) break; nx = 0; }
                    if (!dropSeg[nx] || nx == first) break;
                    last = nx;
                }
                // On an open curve a dropped block at either end has no neighbour on that side, so
                // no bridging happens there.
                int pr = first - 1; if (pr < 0) { if (!isClosed) continue; pr = k - 1; }
                int nr = last + 1; if (nr >= k) { if (!isClosed) continue; nr = 0; }
                // Bridging needs two distinct straight neighbours. A short arc next to another arc
                // is removed without a junction.
                if (pr == nr || segments[pr].type != "LINE" || segments[nr].type != "LINE") continue;

                // the two neighbouring lines meet at the middle of the dropped block
                int oldStart = segments[first].start_idx;
                int oldEnd = segments[last].end_idx;
                // Middle of the dropped block. A single block 100..108 gives 104. A wrapped block
                // 795..5 with nTotal 800 gives (795 + 5 + 800) / 2 % 800 = 0.
                int junction = first == last
                    ? (oldStart + oldEnd) / 2
                    : oldEnd >= oldStart ? (oldStart + oldEnd) / 2 : (oldStart + oldEnd + nTotal) / 2 % nTotal;
                // These indices become corner candidates, and later mark corners whose origin may
                // move to the virtual vertex.
                fitted.Add(junction);

                var prev = segments[pr];
                var next = segments[nr];
                // prev and next are the same objects held in the list, so the new ends show up
                // directly in the returned runs.
                prev.end_idx = junction; prev.n_pts = Span(prev.start_idx, junction);
                next.start_idx = junction; next.n_pts = Span(junction, next.end_idx);
            }
        }

        var smoothed = new List<Seg>();
        // The result keeps every run not marked for dropping, in the original order.
        for (int i = 0; i < k; i++) if (!dropSeg[i]) smoothed.Add(segments[i]);
        return (smoothed, fitted);
    }

    // ------------------------------------------------------------------ corners / clustering

    // cross-product line line intersection in XY; null if (near) parallel
    static Point3d? LineIntersectXy(Point3d p1, Vector3d d1, Point3d p2, Vector3d d2)
    {
        // The 2D cross product of the two directions. Near zero means the lines are parallel.
        double denom = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(denom) < 1e-12) return null;
        // Solves p1 + t*d1 = p2 + s*d2 by crossing with d2 to remove s. The result keeps p1's Z.
        double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / denom;
        return new Point3d(p1.X + d1.X * t, p1.Y + d1.Y * t, p1.Z);
    }

    // Tangent-turn corner detector: where the local chord-direction change between adjacent vertex
    // triples exceeds angleTolDeg; one index (the sharpest) per run of candidates.
    static List<int> DetectCornersTangent(List<Point3d> pts3d, double angleTolDeg, bool isClosed)
    {
        // Turn angle at each sample, measured between the unit chords to its two neighbours in 3D.
        int nT = pts3d.Count;
        double angleTolRad = angleTolDeg * Math.PI / 180.0;
        var curve = new double[nT];
        // On an open curve the first and last samples are skipped, so their turn stays 0 and they
        // are never candidates.
        int start = isClosed ? 0 : 1, end = isClosed ? nT : nT - 1;
        for (int i = start; i < end; i++)
        {
            var prev = pts3d[Mod(i - 1, nT)];
            var curr = pts3d[i];
            var next = pts3d[(i + 1) % nT];
            double d1x = curr.X - prev.X, d1y = curr.Y - prev.Y, d1z = curr.Z - prev.Z;
            double d2x = next.X - curr.X, d2y = next.Y - curr.Y, d2z = next.Z - curr.Z;
            double n1 = Math.Sqrt(d1x * d1x + d1y * d1y + d1z * d1z);
            double n2 = Math.Sqrt(d2x * d2x + d2y * d2y + d2z * d2z);
            // A zero-length chord from coincident samples gives no angle, so that sample keeps 0.
            if (n1 < 1e-12 || n2 < 1e-12) continue;
            d1x /= n1; d1y /= n1; d1z /= n1;
            d2x /= n2; d2y /= n2; d2z /= n2;
            double dot = d1x * d2x + d1y * d2y + d1z * d2z;
            // The cosine is clamped before Acos to avoid NaN from rounding. The 15-degree
            // threshold is about 0.262 radians.
            curve[i] = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot)));
        }

        var candidates = new List<int>();
        for (int idx = 0; idx < nT; idx++) if (curve[idx] > angleTolRad) candidates.Add(idx);
        if (candidates.Count == 0) return new List<int>();

        var groups = new List<List<int>>();
        var group = new List<int> { candidates[0] };
        for (int i = 1; i < candidates.Count; i++)
        {
            // Candidates at consecutive indices belong to one turning run.
            if (candidates[i] == candidates[i - 1] + 1) group.Add(candidates[i]);
            else { groups.Add(group); group = new List<int> { candidates[i] }; }
        }
        groups.Add(group);
        // wrap-merge across the closed seam
        if (isClosed && groups.Count > 1
            && groups[groups.Count - 1][groups[groups.Count - 1].Count - 1] == nT - 1
            && groups[0][0] == 0)
        {
            // A run ending at nT-1 and one starting at 0 form one turn across the seam. The merged
            // run goes first, the middle runs follow, and the original first and last runs are
            // replaced.
            var merged = new List<int>(groups[groups.Count - 1]);
            merged.AddRange(groups[0]);
            var newG = new List<List<int>> { merged };
            for (int i = 1; i < groups.Count - 1; i++) newG.Add(groups[i]);
            groups = newG;
        }

        var result = new List<int>();
        foreach (var g in groups)
        {
            // Keeps the sharpest sample of each run; on ties the earliest wins.
            int best = g[0];
            foreach (int ci in g) if (curve[ci] > curve[best]) best = ci;
            result.Add(best);
        }
        return result;
    }

    // Cluster corner indices that are within tol of each other and keep the middle index of each cluster.
    static List<int> ClusterCornerIdxs(List<int> idxs, int nTotal, int tol, bool isClosed)
    {
        if (idxs.Count == 0) return new List<int>();
        // Duplicates are removed and indices sorted, so gaps are measured between neighbours in
        // ring order.
        var i = idxs.Distinct().OrderBy(x => x).ToList();
        var clusters = new List<List<int>> { new List<int> { i[0] } };
        for (int k = 1; k < i.Count; k++)
        {
            // Clustering chains: 10, 12, 14 with tol 2 form one cluster even though 10 and 14 are
            // 4 apart.
            if (i[k] - i[k - 1] <= tol) clusters[clusters.Count - 1].Add(i[k]);
            else clusters.Add(new List<int> { i[k] });
        }
        // merge wrap-around cluster on closed curve
        if (isClosed && clusters.Count > 1 && i[0] + nTotal - i[i.Count - 1] <= tol)
        {
            // Wrap check on a closed ring. 799 and 1 with nTotal 800 gives 1 + 800 - 799 = 2,
            // which is within tol, so both join one cluster stored as [799, ..., 1].
            var merged = new List<int>(clusters[clusters.Count - 1]);
            merged.AddRange(clusters[0]);
            clusters[0] = merged;
            clusters.RemoveAt(clusters.Count - 1);
        }
        // Takes the middle element: [799, 0, 1] gives 0. For an even count the upper middle is
        // taken, so [10, 12] gives 12.
        return clusters.Select(g => g[g.Count / 2]).OrderBy(x => x).ToList();
    }

    /// <summary>
    /// XY turn angle in degrees at sample i, using the nearest neighbour on each side that is not
    /// coincident with it. Returns 180 when a side has no such neighbour, as at an open end, so
    /// such points always pass the CornerMinAngle test.
    /// </summary>
    static double CornerTurnDeg(List<Point3d> pts, int i, bool isClosed)
    {
        int nT = pts.Count;
        int? prevIdx = null;
        int j = i;
        // Walks backward past coincident samples, at most once round the ring.
        for (int step = 0; step < nT; step++)
        {
            int prev = j - 1;
            if (prev < 0) { if (!isClosed) break; prev = nT - 1; }
            double dx = pts[prev].X - pts[i].X, dy = pts[prev].Y - pts[i].Y;
            if (Math.Sqrt(dx * dx + dy * dy) > CoincidentTol) { prevIdx = prev; break; }
            j = prev;
        }
        int? nextIdx = null;
        j = i;
        for (int step = 0; step < nT; step++)
        {
            int nxt = j + 1;
            if (nxt >= nT) { if (!isClosed) break; nxt = 0; }
            double dx = pts[nxt].X - pts[i].X, dy = pts[nxt].Y - pts[i].Y;
            if (Math.Sqrt(dx * dx + dy * dy) > CoincidentTol) { nextIdx = nxt; break; }
            j = nxt;
        }
        if (prevIdx == null || nextIdx == null) return 180.0;

        double a1x = pts[i].X - pts[prevIdx.Value].X, a1y = pts[i].Y - pts[prevIdx.Value].Y;
        double a2x = pts[nextIdx.Value].X - pts[i].X, a2y = pts[nextIdx.Value].Y - pts[i].Y;
        double n1 = Math.Sqrt(a1x * a1x + a1y * a1y), n2 = Math.Sqrt(a2x * a2x + a2y * a2y);
        if (n1 < 1e-12 || n2 < 1e-12) return 180.0;
        // 0 means straight on, 90 a right-angle turn, 180 a full reversal.
        double cosA = (a1x * a2x + a1y * a2y) / (n1 * n2);
        return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosA))) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Splits each straight run at the corner indices inside it. Arc runs pass through unchanged.
    /// </summary>
    static List<Seg> SplitLinesAtCorners(List<Seg> segs, List<int> cornerIdxs, int nTotal, bool isClosed)
    {
        if (cornerIdxs.Count == 0) return segs;
        var cornersSet = new HashSet<int>(cornerIdxs);
        var result = new List<Seg>();
        foreach (var seg in segs)
        {
            if (seg.type != "LINE")
            {
                result.Add(seg);
                continue;
            }
            // For a plain run, a corner splits it when sI < c <= eI, so a corner equal to the
            // start does not split. For a wrapped run, the corners after sI come first, then those
            // up to eI.
            int sI = seg.start_idx, eI = seg.end_idx;
            List<int> intern;
            if (eI >= sI)
                intern = cornerIdxs.Where(c => sI < c && c <= eI).OrderBy(x => x).ToList();
            else
                intern = cornerIdxs.Where(c => c > sI).OrderBy(x => x)
                    .Concat(cornerIdxs.Where(c => c <= eI).OrderBy(x => x)).ToList();
            if (intern.Count == 0) { result.Add(seg); continue; }

            // Neighbouring pieces share their split index. A run 0..200 with a corner at 120
            // becomes 0..120 (121 samples) and 120..200 (81 samples).
            var splitPts = new List<int> { sI }; splitPts.AddRange(intern); splitPts.Add(eI);
            for (int k = 0; k < splitPts.Count - 1; k++)
            {
                int a = splitPts[k], b = splitPts[k + 1];
                // Skips the zero-length piece made when a corner equals eI.
                if (a == b) continue;
                int nPts = b >= a ? b - a + 1 : nTotal - a + b + 1;
                result.Add(new Seg { type = "LINE", start_idx = a, end_idx = b, n_pts = nPts,
                    mean_kappa = seg.mean_kappa, mean_radius = seg.mean_radius });
            }
        }

        // closed curve: the wrap segment can end at the seam while a corner sits at vertex 0
        if (isClosed && result.Count > 0 && cornersSet.Contains(0)
            && result[result.Count - 1].type == "LINE" && result[result.Count - 1].end_idx == nTotal - 1)
        {
            // Cloned so the input run is left unchanged. The last piece is extended to sample 0,
            // where the corner sits, and n_pts counts that seam sample too.
            var lastSeg = result[result.Count - 1].Clone();
            lastSeg.end_idx = 0;
            lastSeg.n_pts = nTotal - lastSeg.start_idx + 1;
            result[result.Count - 1] = lastSeg;
        }
        return result;
    }

    // effective center = mean of polyline points (symmetric corners anchor exactly at C)
    static (double x, double y) CentroidXy(List<Point3d> pts3d)
    {
        // Plain mean of the samples in XY. The list is never empty because SampleCurve throws on
        // an empty result.
        int nT = pts3d.Count;
        return (pts3d.Sum(p => p.X) / nT, pts3d.Sum(p => p.Y) / nT);
    }

    /// <summary>
    /// Left-hand normal (-ty, tx) of the tangent, flipped when it points toward (cx, cy), then
    /// unitized. Tangent (1, 0) gives (0, 1), which is kept when the point lies above the centre. A
    /// zero tangent returns the zero vector.
    /// </summary>
    static Vector3d OutwardVec(double px, double py, double cx, double cy, double tx, double ty)
    {
        double nx = -ty, ny = tx;
        if ((px - cx) * nx + (py - cy) * ny < 0) { nx = -nx; ny = -ny; }
        double mag = Math.Sqrt(nx * nx + ny * ny);
        if (mag > 1e-12) { nx /= mag; ny /= mag; }
        return new Vector3d(nx, ny, 0.0);
    }

    /// <summary>
    /// Foot of the perpendicular from p onto the line a + t*u. u must be a unit vector for t to be
    /// a distance.
    /// </summary>
    static (double fx, double fy) Foot(double px, double py, double ax, double ay, double ux, double uy)
    {
        double t = (px - ax) * ux + (py - ay) * uy;
        return (ax + ux * t, ay + uy * t);
    }

    /// <summary>
    /// Finds the straight start-line segment the point belongs to: its projection must fall within
    /// 0..length, and among those the smallest perpendicular offset wins. Returns null when no
    /// segment covers the point.
    /// </summary>
    static (double sx, double sy, double ux, double uy, double len)? MatchLineSeg(
        double mx, double my, List<(double, double, double, double, double)> dsegs)
    {
        (double, double, double, double, double)? best = null;
        double bestOff = double.PositiveInfinity;
        foreach (var t in dsegs)
        {
            double s = (mx - t.Item1) * t.Item3 + (my - t.Item2) * t.Item4;
            if (s < 0 || s > t.Item5) continue;
            // Because the direction is unit length, the 2D cross product is the perpendicular
            // distance.
            double off = Math.Abs((mx - t.Item1) * t.Item4 - (my - t.Item2) * t.Item3);
            if (off < bestOff) { bestOff = off; best = t; }
        }
        return best;
    }

    // ---------------- ortho segment (LINE): division by module ----------------
    static List<(Point3d p, Vector3d n, int? ptSeg)> GenOrthoSeg(Seg seg, List<Point3d> pts3d,
        double cx, double cy, double module, bool centerAxis, string endMode,
        List<(double, double, double, double, double)> lineDsegs)
    {
        // Divides one straight run by the module. Both ends are included, and each point is tagged
        // with its sample index when it sits on a run end.
        int sI = seg.start_idx, eI = seg.end_idx;
        var sp = pts3d[sI]; var ep = pts3d[eI];

        // The sampled ends are projected onto the true straight segment under the run's midpoint,
        // so the points lie exactly on that segment rather than on the sampled chord.
        if (lineDsegs != null && lineDsegs.Count > 0)
        {
            double mx = (sp.X + ep.X) * 0.5, my = (sp.Y + ep.Y) * 0.5;
            var m = MatchLineSeg(mx, my, lineDsegs);
            if (m != null)
            {
                var t = m.Value;
                var (fx0, fy0) = Foot(sp.X, sp.Y, t.sx, t.sy, t.ux, t.uy);
                var (fx1, fy1) = Foot(ep.X, ep.Y, t.sx, t.sy, t.ux, t.uy);
                sp = new Point3d(fx0, fy0, sp.Z);
                ep = new Point3d(fx1, fy1, ep.Z);
            }
        }

        double ex = ep.X - sp.X, ey = ep.Y - sp.Y;
        double segLen = Math.Sqrt(ex * ex + ey * ey);
        double tUx = ex / (segLen > 1e-12 ? segLen : 1.0);
        double tUy = ey / (segLen > 1e-12 ? segLen : 1.0);
        // The whole straight run shares one outward normal, taken at its midpoint.
        var n = OutwardVec((sp.X + ep.X) * 0.5, (sp.Y + ep.Y) * 0.5, cx, cy, tUx, tUy);

        double mod = module;
        double halfL = segLen / 2.0;
        // With Center Axis a section sits at the run's midpoint; without it the midpoint falls
        // halfway between sections. segLen 20, mod 6: without Center Axis the positions are 1, 7,
        // 13, 19; with it they are 4, 10, 16.
        double firstS = centerAxis ? halfL : halfL + mod / 2.0;

        var positions = new List<double>();
        int i = 0;
        // Steps down and then up from firstS, keeping only positions strictly inside (0, segLen).
        while (true) { double s = firstS - i * mod; if (s <= 0) break; if (s < segLen) positions.Add(s); i++; }
        i = 1;
        while (true) { double s = firstS + i * mod; if (s >= segLen) break; if (s > 0) positions.Add(s); i++; }
        positions.Sort();

        // FILL_DROP removes the outermost interior positions when there are more than two, so 1,
        // 7, 13, 19 becomes 7, 13. The two run ends are always added.
        var inner = endMode == "FILL_DROP"
            ? (positions.Count > 2 ? positions.GetRange(1, positions.Count - 2) : positions) : positions;
        var all = new List<double> { 0.0 }; all.AddRange(inner); all.Add(segLen);

        var outList = new List<(Point3d p, Vector3d n, int? ptSeg)>();
        foreach (double s in all)
        {
            double tt = segLen > 1e-12 ? s / segLen : 0.0;
            var pt = new Point3d(sp.X + tt * ex, sp.Y + tt * ey, sp.Z);
            int? ptSeg = null;
            // Only the end points carry a sample index. RunAxis002Core uses it to choose between
            // corner sections, one shared end and dropped ends.
            if (Math.Abs(s) < CoincidentTol) ptSeg = sI;
            else if (Math.Abs(s - segLen) < CoincidentTol) ptSeg = eI;
            outList.Add((pt, n, ptSeg));
        }
        return outList;
    }

    /// <summary>
    /// Marks chains of arcs joined without a corner. Each arc records the size of its chain and
    /// whether it flows on into the next arc.
    /// </summary>
    static void TagG1Groups(List<Seg> segs, HashSet<int> cornerSet, bool isClosed)
    {
        int n = segs.Count;
        var g1Native = new bool[n];
        int lastPair = isClosed ? n : n - 1;
        for (int i = 0; i < lastPair; i++)
        {
            int j = (i + 1) % n;
            // Two neighbouring arc runs whose shared index is not a corner form a
            // tangent-continuous join.
            if (segs[i].type == "ARC" && segs[j].type == "ARC" && !cornerSet.Contains(segs[i].end_idx))
                g1Native[i] = true;
        }
        var arcIdx = new List<int>();
        for (int i = 0; i < n; i++) if (segs[i].type == "ARC") arcIdx.Add(i);
        int m = arcIdx.Count;
        // Every run is reset first, so straight runs always end with group size 1 and no g1_end.
        foreach (var s in segs) { s.g1_group_size = 1; s.g1_end = false; }
        if (m == 0) return;

        var connects = new bool[m];
        for (int i = 0; i < m; i++)
        {
            int segI = arcIdx[i], segNext = arcIdx[(i + 1) % m];
            // Arcs connect only when adjacent in the run list. The wrap pair from the last arc to
            // the first counts only on a closed curve, because g1Native[n-1] stays false when
            // open.
            bool consecIdx = (segI + 1) % n == segNext;
            connects[i] = consecIdx && g1Native[segI];
        }

        var groupSize = new int[m];
        for (int i = 0; i < m; i++) groupSize[i] = 1;
        // When every arc connects, the arcs form one closed chain and each gets size m.
        if (connects.All(x => x))
        {
            for (int i = 0; i < m; i++) groupSize[i] = m;
        }
        else
        {
            int iter = 0;
            while (iter < m)
            {
                // A chain starts at an arc whose predecessor does not connect. For connects [T, F,
                // T, F] with m = 4, arcs 0 and 1 form size 2, then arcs 2 and 3 form size 2.
                if (!connects[Mod(iter - 1, m)])
                {
                    int size = 1, cur = iter;
                    // This ends because the branch above handles the case where every entry
                    // connects.
                    while (connects[cur]) { cur = (cur + 1) % m; size++; }
                    for (int step = 0; step < size; step++) groupSize[(iter + step) % m] = size;
                    iter += size;
                }
                else iter += 1;
            }
        }
        for (int i = 0; i < m; i++)
        {
            segs[arcIdx[i]].g1_group_size = groupSize[i];
            // g1_end later acts as skipLast, so a point shared by chained arcs is emitted only
            // once, by the next arc.
            segs[arcIdx[i]].g1_end = g1Native[arcIdx[i]];
        }
    }

    static List<int> SegIdxs(Seg seg, int nT)
    {
        // Lists a run's sample indices in order along the ring.
        int sI = seg.start_idx, eI = seg.end_idx, n = seg.n_pts;
        int span = eI >= sI ? eI - sI + 1 : nT - sI + eI + 1;
        // A forward run whose span matches n_pts is a plain index range.
        if (span == n && eI >= sI) return Enumerable.Range(sI, eI - sI + 1).ToList();
        if (eI < sI)
        {
            var list = Enumerable.Range(sI, nT - sI).ToList();
            list.AddRange(Enumerable.Range(0, eI + 1));
            return list;
        }
        // Runs whose span differs from n_pts are read as n_pts consecutive indices from sI,
        // wrapping at nT.
        return Enumerable.Range(0, n).Select(i => (sI + i) % nT).ToList();
    }

    static (int n, double arcLen) NFromModuleArclength(Seg seg, List<Point3d> pts3d, double module)
    {
        // XY polyline length of the run's samples, then N = round(length / module), at least 1.
        // Length 4200 with module 1000 gives 4.
        int nT = pts3d.Count;
        var idxs = SegIdxs(seg, nT);
        var arr = idxs.Select(i => pts3d[i]).ToList();
        double len = 0;
        for (int i = 1; i < arr.Count; i++)
            len += Math.Sqrt(Math.Pow(arr[i].X - arr[i - 1].X, 2) + Math.Pow(arr[i].Y - arr[i - 1].Y, 2));
        int n = Math.Max(1, (int)Math.Round(len / module));
        return (n, len);
    }

    static (int n, double arcLen) NFromModuleRadial(Seg seg, List<Point3d> pts3d,
        double cax, double cay, double radius, double module)
    {
        // Division count for an arc with a known centre, from the radius times the swept angle
        // between the run's end samples.
        int sI = seg.start_idx, eI = seg.end_idx, nT = pts3d.Count, n = seg.n_pts;
        int span = eI >= sI ? eI - sI + 1 : nT - sI + eI + 1;
        int endPt, midPt;
        // A run ending on the last sample is also read as n_pts indices from sI.
        if (span != n || eI == nT - 1)
        {
            // wrap-split arc: use the stored points
            var full = Enumerable.Range(0, n).Select(i => (sI + i) % nT).ToList();
            endPt = full[full.Count - 1];
            midPt = full[full.Count / 2];
        }
        else
        {
            endPt = eI;
            midPt = eI >= sI ? (sI + eI) / 2 : (sI + eI + nT) / 2 % nT;
        }
        var startP = pts3d[sI];
        var endP = pts3d[endPt];
        var midP = pts3d[midPt];

        double th0 = Math.Atan2(startP.Y - cay, startP.X - cax);
        double th1 = Math.Atan2(endP.Y - cay, endP.X - cax);
        double thMid = Math.Atan2(midP.Y - cay, midP.X - cax);
        // Angle swept going from the start to the end in the increasing-angle direction, in [0,
        // 2π).
        double cw = FMod(th1 - th0, TwoPi);
        // The middle sample picks the direction. With th0 = 0 and th1 = π/2, a middle at π/4 gives
        // π/2, while a middle at π gives the other way round, 3π/2.
        double span2 = FMod(thMid - th0, TwoPi) < cw ? cw : TwoPi - cw;
        double arcLen = radius * span2;
        // The count comes from the true radius and angle, not from sample distances; at least 1.
        int nSegs = Math.Max(1, (int)Math.Round(arcLen / module));
        return (nSegs, arcLen);
    }

    static List<(Point3d p, Vector3d n, int? ptSeg)> GenArcArclengthSeg(Seg seg, List<Point3d> pts3d,
        double cx, double cy, int arcDivision, bool skipLast, double phase)
    {
        // Places points at equal arc-length steps along the sampled polyline, with normals taken
        // from the local chord and the effective centre.
        int sI = seg.start_idx, eI = seg.end_idx;
        int nT = pts3d.Count;
        var fullIdxs = SegIdxs(seg, nT);
        var arr = fullIdxs.Select(i => pts3d[i]).ToList();
        int nArr = arr.Count;
        // Running chord length along the samples; its last value is the run's polyline length.
        var cum = new List<double> { 0.0 };
        for (int i = 1; i < nArr; i++)
            cum.Add(cum[cum.Count - 1]
                + Math.Sqrt(Math.Pow(arr[i].X - arr[i - 1].X, 2) + Math.Pow(arr[i].Y - arr[i - 1].Y, 2)));
        double totalLen = cum[cum.Count - 1];
        int nSeg = Math.Max(1, arcDivision);
        var outList = new List<(Point3d, Vector3d, int?)>();
        int segLo = 0;
        for (int si = 0; si <= nSeg; si++)
        {
            if ((skipLast || phase > 0) && si == nSeg) break; // open mode leaves the far end to the next divider
            // Target distance along the run. phase 0.5 puts points at the centres of nSeg equal
            // pieces; with nSeg 4 that is 1/8, 3/8, 5/8 and 7/8 of the length, so neither end is
            // emitted.
            double target = totalLen * (si + phase) / nSeg;
            while (segLo < nArr - 2 && cum[segLo + 1] <= target) segLo++;
            // Targets only increase, so segLo only moves forward. It is capped at nArr - 2, which
            // keeps segLo + 1 valid on a run of at least two samples.
            double segRange = cum[segLo + 1] - cum[segLo];
            double t = segRange > 1e-12 ? (target - cum[segLo]) / segRange : 0.0;
            double ptX = arr[segLo].X + t * (arr[segLo + 1].X - arr[segLo].X);
            double ptY = arr[segLo].Y + t * (arr[segLo + 1].Y - arr[segLo].Y);
            double ptZ = arr[segLo].Z + t * (arr[segLo + 1].Z - arr[segLo].Z);
            double tUx = (arr[segLo + 1].X - arr[segLo].X) / (segRange > 1e-12 ? segRange : 1.0);
            double tUy = (arr[segLo + 1].Y - arr[segLo].Y) / (segRange > 1e-12 ? segRange : 1.0);
            // The direction comes from the chord under the point and the effective centre, not
            // from any arc centre.
            var n = OutwardVec(ptX, ptY, cx, cy, tUx, tUy);
            // Only the first point and the far end carry a sample index, which is used for corner
            // and end handling later.
            int? ptSeg = si == 0 ? sI : si == nSeg ? fullIdxs[fullIdxs.Count - 1] : (int?)null;
            outList.Add((new Point3d(ptX, ptY, ptZ), n, ptSeg));
        }
        return outList;
    }

    static List<(Point3d p, Vector3d n, int? ptSeg)> GenArcRadialSeg(Seg seg, List<Point3d> pts3d,
        double cax, double cay, double radius, int arcDivision, bool skipLast, Curve? trueSeg = null)
    {
        // Places points at equal angle steps on the true circle around a supplied centre. The
        // normals point radially outward.
        int sI = seg.start_idx, eI = seg.end_idx, nT = pts3d.Count, n = seg.n_pts;
        int span = eI >= sI ? eI - sI + 1 : nT - sI + eI + 1;
        int endPt, endSeg, midPt;
        if (span != n || eI == nT - 1)
        {
            // wrap-split arc
            var full = Enumerable.Range(0, n).Select(i => (sI + i) % nT).ToList();
            endPt = full[full.Count - 1];
            endSeg = endPt;
            midPt = full[full.Count / 2];
        }
        else
        {
            endPt = eI; endSeg = eI;
            midPt = eI >= sI ? (sI + eI) / 2 : (sI + eI + nT) / 2 % nT;
        }
        var start = pts3d[sI];
        var end = pts3d[endPt];

        // Use the true curve-atan2 angles when trueSeg supplied; this matches the actual curve
        // endpoints exactly (avoids the polyline-approximation arc-length mismatch).
        double th0, th1;
        if (trueSeg != null)
        {
            try
            {
                var pStart = trueSeg.PointAtStart;
                var pEnd = trueSeg.PointAtEnd;
                // The true segment may run against the sampling direction. The endpoint nearer the
                // run's first sample becomes the start.
                if (pStart.DistanceTo(pts3d[sI]) > pEnd.DistanceTo(pts3d[sI]))
                {
                    var tmp = pStart; pStart = pEnd; pEnd = tmp;
                }
                th0 = Math.Atan2(pStart.Y - cay, pStart.X - cax);
                th1 = Math.Atan2(pEnd.Y - cay, pEnd.X - cax);
            }
            catch
            {
                // If reading the true segment throws, the sampled end points give the angles
                // instead.
                th0 = Math.Atan2(start.Y - cay, start.X - cax);
                th1 = Math.Atan2(end.Y - cay, end.X - cax);
            }
        }
        else
        {
            th0 = Math.Atan2(start.Y - cay, start.X - cax);
            th1 = Math.Atan2(end.Y - cay, end.X - cax);
        }
        var midP = pts3d[midPt];
        double thMid = Math.Atan2(midP.Y - cay, midP.X - cax);
        double cw = FMod(th1 - th0, TwoPi);
        double endTh, span2;
        // Same direction choice as NFromModuleRadial. endTh is th0 plus the sweep when going in
        // increasing angle, and th0 minus it otherwise.
        if (FMod(thMid - th0, TwoPi) < cw) { span2 = cw; endTh = th0 + cw; }
        else { span2 = TwoPi - cw; endTh = th0 - span2; }

        int nSeg = Math.Max(1, arcDivision);
        var outList = new List<(Point3d, Vector3d, int?)>();
        for (int si = 0; si <= nSeg; si++)
        {
            if (skipLast && si == nSeg) break;
            // Equal angle steps on the circle. Z is interpolated linearly between the two sampled
            // ends.
            double theta = th0 + (endTh - th0) * si / nSeg;
            double ptX = cax + radius * Math.Cos(theta);
            double ptY = cay + radius * Math.Sin(theta);
            double ptZ = start.Z + (end.Z - start.Z) * si / nSeg;
            double ddx = ptX - cax, ddy = ptY - cay;
            double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
            // A point at the centre gets world X instead of a zero-length normal.
            Vector3d nv = dist > 1e-12 ? new Vector3d(ddx / dist, ddy / dist, 0) : new Vector3d(1, 0, 0);
            // The ends carry sample indices, the middle points do not; endSeg is the last sample
            // read from n_pts on wrapped runs.
            int? ptSeg = si == 0 ? sI : si == nSeg ? endSeg : (int?)null;
            outList.Add((new Point3d(ptX, ptY, ptZ), nv, ptSeg));
        }
        return outList;
    }

    // circumcircle center of a 3-point sample (solve 2x2). Returns nulls when degenerate.
    static (double? cx, double? cy) EstimateArcCenter(Point3d p0, Point3d p1, Point3d p2)
    {
        // Circumcentre from the three points' XY. a is zero when the points are collinear. For (1,
        // 0), (0, 1), (-1, 0): a = 4 and both numerators are 0, giving centre (0, 0).
        double x0 = p0.X, y0 = p0.Y, x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y;
        double a = 2.0 * (x0 * (y1 - y2) + x1 * (y2 - y0) + x2 * (y0 - y1));
        if (Math.Abs(a) < 1e-12) return (null, null);
        double d0 = x0 * x0 + y0 * y0, d1 = x1 * x1 + y1 * y1, d2 = x2 * x2 + y2 * y2;
        double cx = (d0 * (y1 - y2) + d1 * (y2 - y0) + d2 * (y0 - y1)) / a;
        double cy = (d0 * (x2 - x1) + d1 * (x0 - x2) + d2 * (x1 - x0)) / a;
        return (cx, cy);
    }

    // Curve length of the duplicate-segment whose midpoint lies closest to the arc's ring;
    // returns the length and the segment itself (its endpoints give the true arc angles).
    static (double? len, Curve? seg) TrueSegLen(Curve crv, double cxArc, double cyArc, double radius)
    {
        List<Curve> segs;
        try
        {
            // If splitting the curve throws, the list stays empty and the result is (null, null).
            segs = (crv.DuplicateSegments() ?? Array.Empty<Curve>()).ToList();
        }
        catch { segs = new List<Curve>(); }

        double? bestLen = null;
        Curve? bestSeg = null;
        double bestOff = double.PositiveInfinity;
        foreach (var seg in segs)
        {
            Point3d mid;
            double len;
            try
            {
                // The midpoint is taken at the middle of the parameter domain, which is not always
                // the middle by length.
                mid = seg.PointAt(seg.Domain.ParameterAt(0.5));
                len = seg.GetLength();
            }
            catch { continue; }
            // How far the segment's midpoint lies from the given circle.
            double off = Math.Abs(Math.Sqrt(Math.Pow(mid.X - cxArc, 2) + Math.Pow(mid.Y - cyArc, 2)) - radius);
            // The segment nearest the ring wins however far it is; null is returned only when no
            // segment could be read.
            if (off < bestOff) { bestOff = off; bestLen = len; bestSeg = seg; }
        }
        return (bestLen, bestSeg);
    }

    // (cx, cy, radius) of the arc through a segment's start / mid / end, or null when degenerate.
    static (double cx, double cy, double r)? SegProbeCenter(Seg seg, List<Point3d> pts3d)
    {
        // Estimates a circle from the run's first, middle and last samples, reading the run as
        // n_pts consecutive indices that wrap at the ring size.
        int sI = seg.start_idx;
        int nT = pts3d.Count;
        int n = seg.n_pts;
        if (n < 3) return null;
        var idxs = Enumerable.Range(0, n).Select(k => (sI + k) % nT).ToList();
        var (cx, cy) = EstimateArcCenter(pts3d[idxs[0]], pts3d[idxs[n / 2]], pts3d[idxs[idxs.Count - 1]]);
        if (cx == null) return null;
        // The radius is measured from the estimated centre to the first sample.
        double r = Math.Sqrt(Math.Pow(pts3d[idxs[0]].X - cx.Value, 2)
            + Math.Pow(pts3d[idxs[0]].Y - cy.Value, 2));
        return (cx.Value, cy.Value, r);
    }

    // curvature magnitude at the start or end of a segment; 0 when it cannot be evaluated.
    static double SegKappaEnd(Curve seg, bool atStart)
    {
        // Curvature at either end of the segment's domain. An evaluation error gives 0.
        double t = atStart ? seg.Domain.T0 : seg.Domain.T1;
        try
        {
            // the curvature vector's length IS the curvature
            var k = seg.CurvatureAt(t);
            return k.Length;
        }
        catch { return 0.0; }
    }

    // classify a segment's native shape (LINE / ARC / CURVE) and record its native arc radius.
    static (string kind, double? radius) SegKind(Curve seg)
    {
        // Checks an arc fit first, then a full circle, then a straight line, all at ArcFitTol.
        // Anything else is CURVE.
        if (seg.TryGetArc(out var arc, ArcFitTol)) return ("ARC", arc.Radius);
        if (seg.TryGetCircle(out var circle, ArcFitTol)) return ("ARC", circle.Radius);
        if (seg.IsLinear(ArcFitTol)) return ("LINE", null);
        return ("CURVE", null);
    }

    // differing native shape = curvature jump (line->arc has radius inf vs R): guaranteed corner.
    // curve-vs-anything falls back to the endpoint curvature comparison.
    static bool IsCurvJump(Curve segA, Curve segB)
    {
        var (kindA, radA) = SegKind(segA);
        var (kindB, radB) = SegKind(segB);
        // When either side is free-form, the curvature at the end of A is compared with that at
        // the start of B; any difference of 1e-9 or more counts as a jump.
        if (kindA == "CURVE" || kindB == "CURVE")
            return Math.Abs(SegKappaEnd(segA, false) - SegKappaEnd(segB, true)) >= CurvJumpTol;
        if (kindA != kindB) return true;                                // line vs arc
        if (kindA == "LINE") return false;                              // line vs line
        return Math.Abs(radA.Value - radB.Value) > RadiusTol;           // radius differs iff beyond fit tolerance
    }

    // outward unit normal of the straight chord pa->pb, Z zeroed; null for a degenerate chord.
    static Vector3d? ChordEdgeNormal(Point3d pa, Point3d pb, double cx, double cy)
    {
        // The chord's XY direction is passed as the tangent. Chords shorter than CurvJumpTol give
        // null.
        double ex = pb.X - pa.X, ey = pb.Y - pa.Y;
        if (Math.Sqrt(ex * ex + ey * ey) < CurvJumpTol) return null;
        double mx = (pa.X + pb.X) * 0.5, my = (pa.Y + pb.Y) * 0.5;
        return OutwardVec(mx, my, cx, cy, ex, ey);
    }

    // Depth axis at a point: the sum of the two neighbouring chord normals, unitized; null at
    // open ends or where the normals cancel.
    internal static Vector3d? ChordMiterXaxis(List<Point3d> origins, int i, int n, bool isClosed, double cx, double cy)
    {
        // Adding the two unit normals bisects them. Normals (0, 1) and (1, 0) give (0.707, 0.707)
        // after unitizing.
        var (prevN, nextN) = ChordNormalsAt(origins, i, n, isClosed, cx, cy);
        if (prevN == null || nextN == null) return null;
        var summed = new Vector3d(prevN.Value.X + nextN.Value.X, prevN.Value.Y + nextN.Value.Y, 0.0);
        // Opposite normals, as at a doubling back, cancel and give null.
        if (summed.Length < CurvJumpTol) return null;
        summed.Unitize();
        return summed;
    }

    internal static (Vector3d? prev, Vector3d? next) ChordNormalsAt(List<Point3d> origins, int i,
        int n, bool isClosed, double cx, double cy)
    {
        // Neighbours wrap on a closed list; on an open list the ends lack one neighbour and get
        // null.
        int? prevIdx = i - 1 < 0 ? (isClosed ? (int?)(n - 1) : null) : i - 1;
        int? nextIdx = i + 1 >= n ? (isClosed ? (int?)0 : null) : i + 1;
        Vector3d? prevN = prevIdx != null ? ChordEdgeNormal(origins[prevIdx.Value], origins[i], cx, cy) : null;
        Vector3d? nextN = nextIdx != null ? ChordEdgeNormal(origins[i], origins[nextIdx.Value], cx, cy) : null;
        return (prevN, nextN);
    }

    /// <summary>
    /// Angle between the chord normals on either side of point i, in degrees. Null at open ends or
    /// for zero-length chords.
    /// </summary>
    internal static double? ChordTurnDeg(List<Point3d> origins, int i, int n, bool isClosed, double cx, double cy)
    {
        var (prevN, nextN) = ChordNormalsAt(origins, i, n, isClosed, cx, cy);
        if (prevN == null || nextN == null) return null;
        return Vector3d.VectorAngle(prevN.Value, nextN.Value) * 180.0 / Math.PI;
    }

    // Remove non-corner points next to a corner that lie past it along the curve (or within
    // MergeTol of it) - their sections would cross the corner section. Returns how many went.
    static int DropPastCorner(List<Fin> final, Curve crv, bool closed, out double maxPast)
    {
        // Measures each point's arc length along the curve. It then works out whether the list
        // runs forward or backward along the curve, and drops non-corner neighbours of a corner
        // that lie behind it or within MergeTol of it. The list is edited in place.
        maxPast = 0.0;
        int cnt = final.Count;
        if (cnt < 3) return 0;
        double len = crv.GetLength();
        if (len <= 0) return 0;
        var dom = crv.Domain;
        var s = new double[cnt];
        for (int i = 0; i < cnt; i++)
        {
            // s[i] is the curve length from the domain start to the point's closest parameter. If
            // any closest-point search fails, nothing is dropped.
            if (!crv.ClosestPoint(final[i].pt, out double t)) return 0;
            s[i] = t <= dom.Min ? 0.0 : crv.GetLength(new Interval(dom.Min, t));
        }
        // detect the list's running direction along the curve from the structure: forward
        // gaps are the common case, backward ones the outliers.
        double Fwd(double from, double to)
        {
            double d = to - from;
            // On a closed curve, the forward distance wraps into [0, len).
            if (closed) { d %= len; if (d < 0) d += len; }
            return d;
        }
        int fwd = 0, bwd = 0;
        // Majority vote over neighbour gaps. On a closed curve a gap counts as forward only when
        // it is below half the length.
        for (int i = 0; i < (closed ? cnt : cnt - 1); i++)
        {
            double dgap = Fwd(s[i], s[(i + 1) % cnt]);
            if (closed ? (dgap > 0 && dgap < len * 0.5) : dgap > 0) fwd++;
            else if (dgap > 0 || dgap < 0) bwd++;
        }
        bool forward = fwd >= bwd;
        // Distance measured in the list's detected running direction.
        double Ahead(int from, int to) => forward ? Fwd(s[from], s[to]) : Fwd(s[to], s[from]);
        var drop = new HashSet<int>();
        for (int i = 0; i < cnt; i++)
        {
            if (!final[i].isCorner) continue;
            foreach (int j in new[] { i - 1, i + 1 })
            {
                if (!closed && (j < 0 || j >= cnt)) continue;
                // Wraps a neighbour index on a closed list.
                int k = ((j % cnt) + cnt) % cnt;
                if (k == i || final[k].isCorner) continue;
                // For the left neighbour the distance runs from it to the corner; for the right
                // neighbour, from the corner to it. Either is small and positive when the
                // neighbour sits on its proper side.
                double d = j < i ? Ahead(k, i) : Ahead(i, k);
                // On a closed curve a distance above half the length means the neighbour lies
                // behind the corner; on an open curve a negative distance does.
                bool past = closed ? d > len * 0.5 : d < 0;
                // A neighbour is dropped when it lies past the corner, or when it is closer than
                // MergeTol in front of it.
                if (!past && d >= MergeTol) continue;
                if (drop.Add(k))
                {
                    var dist = final[k].pt.DistanceTo(final[i].pt);
                    if (dist > maxPast) maxPast = dist;
                }
            }
        }
        if (drop.Count == 0) return 0;
        var keep = new List<Fin>(cnt - drop.Count);
        for (int i = 0; i < cnt; i++) if (!drop.Contains(i)) keep.Add(final[i]);
        final.Clear(); final.AddRange(keep);
        return drop.Count;
    }

    // Every axis point must sit ON its base segment: the points owned by each start-line segment
    // are redistributed evenly along it (DivideByCount); the first point after a curvature jump
    // becomes SINGULAR. Returns the rebuilt list and how many points became SINGULAR.
    static (List<Fin> final, int singular) RealignToSegments(List<Fin> final, Curve crv, Action<string,string,string> warn)
    {
        // Each non-corner point is given to the nearest start-line segment. Each segment's points
        // are then spread evenly along it. The first point after a curvature jump between segments
        // becomes SINGULAR. Corners keep their place.
        var segs = (crv.DuplicateSegments() ?? Array.Empty<Curve>()).ToList();
        int nSeg = segs.Count;
        // A curve with fewer than two segments is returned unchanged, with no AX022 line.
        if (nSeg < 2) return (final, 0);
        bool closed = crv.IsClosed;
        var owner = new List<List<int>>();
        for (int j = 0; j < nSeg; j++) owner.Add(new List<int>());
        for (int i = 0; i < final.Count; i++)
        {
            if (final[i].isCorner) continue;
            // open curve: a point at the curve end keeps its place
            if (!closed)
            {
                var endpt = crv.PointAtEnd;
                // The end point of an open curve is left out, so it stays exactly at the end.
                if (endpt.DistanceTo(final[i].pt) <= SegTieTol) continue;
            }
            // An ORTHO point that sits at no segment start is left where it is; only ORTHO points
            // at a segment start are redistributed.
            if (final[i].atype == "ORTHO" && Enumerable.Range(0, nSeg).All(
                si => segs[si].PointAtStart.DistanceTo(final[i].pt) > SegTieTol))
                continue;
            int best = -1; double bestDist = double.PositiveInfinity;
            for (int j = 0; j < nSeg; j++)
            {
                if (!segs[j].ClosestPoint(final[i].pt, out double t)) continue;
                var onSeg = segs[j].PointAt(t);
                double d = onSeg.DistanceTo(final[i].pt);
                // A segment closer by more than SegTieTol takes over outright.
                if (d < bestDist - SegTieTol) { bestDist = d; best = j; continue; }
                if (d > bestDist + SegTieTol) continue;
                // tie within SegTieTol: a segment starting at the point wins over one that does not
                var prevStart = segs[best].PointAtStart;
                var start = segs[j].PointAtStart;
                bool prevIsEnd = prevStart.DistanceTo(final[i].pt) <= SegTieTol;
                bool isEnd = start.DistanceTo(final[i].pt) <= SegTieTol;
                // Within the tie band, a segment that starts at the point beats the current best
                // if that one does not start there.
                if (isEnd && !prevIsEnd) { best = j; bestDist = d; }
            }
            // Points whose closest-point search fails on every segment stay unowned and keep their
            // place.
            if (best >= 0) owner[best].Add(i);
        }
        var outN = new List<Fin>(final);
        int singular = 0; double maxMove = 0.0;
        for (int j = 0; j < nSeg; j++)
        {
            var own = owner[j];
            int cnt = own.Count;
            if (cnt == 0) continue;
            // Sorting by the closest parameter puts the owned points in the same order along the
            // segment as the division targets.
            own.Sort(delegate(int a, int b)
            {
                // order along seg j via the parameter returned from ClosestPoint
                double ta = segs[j].ClosestPoint(final[a].pt, out double tA) ? tA : 0.0;
                double tb = segs[j].ClosestPoint(final[b].pt, out double tB) ? tB : 0.0;
                return ta.CompareTo(tb);
            });
            // With ends included, Rhino returns cnt + 1 parameters for an open segment. Taking the
            // first cnt puts points at the start and then evenly spaced, leaving the segment end
            // to the next segment's first point. For example, 3 points on a segment of length 9
            // land at 0, 3 and 6.
            var pars = segs[j].DivideByCount(cnt, true) ?? Array.Empty<double>();
            // If the division gives too few parameters, this segment's points keep their
            // positions.
            if (pars.Length == 0 || pars.Length < cnt) continue;
            var target = Enumerable.Range(0, cnt).Select(k => segs[j].PointAt(pars[k])).ToList();
            int pj = Mod(j - 1, nSeg);
            // The segment before j wraps on a closed curve. The first segment of an open curve has
            // no predecessor, so it never marks a SINGULAR point.
            bool sing = (closed || j > 0) && IsCurvJump(segs[pj], segs[j]);
            for (int k = 0; k < own.Count; k++)
            {
                int i = own[k];
                var old = final[i];
                string at = k == 0 && sing ? "SINGULAR" : old.atype;
                if (k == 0 && sing && old.atype != "SINGULAR") singular++;
                if (old.pt.DistanceTo(target[k]) > maxMove) maxMove = old.pt.DistanceTo(target[k]);
                // Only the position, and possibly the type, change; the normal is carried over.
                outN[i] = new Fin(target[k], old.nv, at, old.isCorner, old.segIdx);
            }
        }
        warn("INFO", "AX022", $"junction-aligned division: SINGULAR={singular}, max point move={maxMove:F1}{Units.Label}");
        return (outN, singular);
    }

    /// <summary>
    /// Runs the full pipeline. Any exception inside becomes an AX090 error, returned with whatever
    /// had been built before it.
    /// </summary>
    static (Axis, List<Point3d>, List<Plane>, List<Curve>, List<string>, List<Warning>, Curve) RunAxis002Core(
        Curve? startLineCurve,
        List<Point3d>? arcCenters,
        List<double>? arcRadii,
        double module,
        string endMode,
        bool centerAxis,
        int arcDivision,
        double chamferModule,
        double guideLength,
        Plane fieldFrame)
    {
        var warnings = new List<Warning>();
        void Warn(string lvl, string code, string msg) =>
            warnings.Add(new Warning { level = lvl, code = code, message = msg });

        // field-frame dependency - every rotated frame leaves a line about it in the report
        var fieldFrameN = NormalizeStartFrame(fieldFrame);
        // Angle of the normalized field X axis from world X. After NormalizeStartFrame it lies in
        // (-90, 90] degrees.
        double ffAngle = Math.Atan2(fieldFrameN.XAxis.Y, fieldFrameN.XAxis.X) * 180.0 / Math.PI;
        // ArcMatchTol is read here as a threshold in degrees.
        if (Math.Abs(ffAngle) > Antlion.Logic.Axis002Logic.ArcMatchTol)
            Warn("INFO", "AX025",
                $"axis numbering follows the field long axis (rotated {ffAngle:F1} deg from world X) - index 0 sits nearest that direction.");

        Axis? axis = null;
        var pts = new List<Point3d>();
        var planes = new List<Plane>();
        var guides = new List<Curve>();
        var atypes = new List<string>();
        Curve? pc = null;

        // With no curve the axis stays null and every list is empty.
        if (startLineCurve == null)
        {
            Warn("ERROR", "AX011", "No start line - wire Start Line (or Start Line Curve).");
            return (axis, pts, planes, guides, atypes, warnings, pc);
        }
        // Repeats the wrapper's checks for callers that reach this method directly.
        if (module <= 0 || arcDivision <= 0)
        {
            Warn("ERROR", "AX012", "Module and Arc Division must be > 0.");
            return (axis, pts, planes, guides, atypes, warnings, pc);
        }

        try
        {
            // The comparison is case-sensitive, so a differently cased value counts as
            // unrecognised.
            if (!Array.Exists(EndModeOptions, o => string.Equals(o, endMode, StringComparison.Ordinal)))
            {
                Warn("WARNING", "AX014", "End Mode '" + endMode + "' is not recognized - using FILL_BOTH_ENDS.");
                endMode = "FILL_BOTH_ENDS";
            }

            bool isCl0 = startLineCurve.IsClosed;
            if (!isCl0) Warn("INFO", "AX013", "The start line is open - open-curve mode.");

            // 1. sample the start line at SampleN points
            var sampled = SampleCurve(startLineCurve, Antlion.Logic.Axis002Logic.SampleN, isCl0);
            var pts3d = sampled.pts3d;
            var ts = sampled.ts;
            // nS is the ring size that every later index calculation wraps on.
            int nS = pts3d.Count;

            // distance from (x, y) to the sampled polyline
            double DistToPolyline(double x, double y)
            {
                double best = double.MaxValue;

                for (int i = 0; i + 1 < pts3d.Count; i++)
                {
                    double x1 = pts3d[i].X, y1 = pts3d[i].Y;
                    double dx = pts3d[i + 1].X - x1, dy = pts3d[i + 1].Y - y1;
                    double len2 = dx * dx + dy * dy;
                    // The projection onto each polyline segment is clamped to the segment; a
                    // zero-length segment uses its first point.
                    double t = len2 < 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((x - x1) * dx + (y - y1) * dy) / len2));
                    best = Math.Min(best,
                        Math.Sqrt((x - x1 - dx * t) * (x - x1 - dx * t) + (y - y1 - dy * t) * (y - y1 - dy * t)));
                }

                return best;
            }

            // 2. discrete curvature + smoothing window
            var kappa = ComputeKappa(startLineCurve, ts, isCl0);

            // 3. classify into LINE / ARC runs
            var raw = ClassifyAndSegment(nS, kappa, Antlion.Logic.Axis002Logic.CTolDoc,
                Antlion.Logic.Axis002Logic.JumpRatio, isCl0);

            // 4. post-process: drop too-short arcs, their neighbouring lines meet at the midpoint
            var pp = PostProcess(raw, nS, isCl0);
            var segs = pp.segments;
            var fitted = pp.fitted;

            // 5. corner detection (tangent turn) + short-arc midpoints, clustered, then split lines
            var cornersRaw = DetectCornersTangent(pts3d, Antlion.Logic.Axis002Logic.AngleTolDeg, isCl0)
                            .Concat(fitted)
                            .Distinct()
                            .OrderBy(x => x)
                            .ToList();
            // Tangent corners and short-arc midpoints are clustered together, so a short arc next
            // to a sharp turn yields one corner.
            var cornerIdxs = ClusterCornerIdxs(cornersRaw, nS,
                Antlion.Logic.Axis002Logic.CornerClusterTol, isCl0);
            // Straight runs are cut at corners so each piece gets its own direction and end
            // points.
            segs = SplitLinesAtCorners(segs, cornerIdxs, nS, isCl0);
            var allCornerSet = new HashSet<int>(cornerIdxs);

            // 6. G1 chain detection
            TagG1Groups(segs, allCornerSet, isCl0);

            // 7. effective center = point centroid
            var cEff = CentroidXy(pts3d);
            // The effective centre only orients outward normals, on straight runs and on arcs
            // divided by arc length.
            double cxEff = cEff.x, cyEff = cEff.y;

            // open curve: a centroid lying on the line cannot orient the normals - use the field
            // frame origin when that one lies off the line
            if (!isCl0 && pts3d.Count >= 2)
            {
                double perim = 0;
                for (int i = 1; i < pts3d.Count; i++) perim += pts3d[i].DistanceTo(pts3d[i - 1]);
                // The closeness tolerance is at least Units.L(1.0), or 0.1 percent of the sampled
                // length if that is larger.
                var driftTolL = Math.Max(Units.L(1.0), perim * 1e-3);
                // A straight open line has its centroid on the line, so OutwardVec cannot pick a
                // side. The frame origin takes over only when it lies off the line.
                if (DistToPolyline(cxEff, cyEff) < driftTolL
                    && DistToPolyline(fieldFrameN.Origin.X, fieldFrameN.Origin.Y) >= driftTolL)
                {
                    cxEff = fieldFrameN.Origin.X;
                    cyEff = fieldFrameN.Origin.Y;
                }
            }

            // 8. division per segment
            bool pgValid = arcCenters.Count > 0 && arcRadii.Count > 0 && arcCenters.Count == arcRadii.Count;
            if (arcCenters.Count != arcRadii.Count)
                Warn("WARNING", "AX017",
                    $"The start line's arc centers ({arcCenters.Count}) and arc radii ({arcRadii.Count}) counts differ - " +
                    "all arc centers ignored, arcs divided by arc length.");
            int nArcSegs = 0, nLines = 0, nArcs = 0, nArcMatched = 0;
            int nT = pts3d.Count;
            // Candidate points in run order: position, direction, sample index at run ends (null
            // inside), type label and run number.
            var rawPoints = new List<(Point3d pt, Vector3d n, int? ptSeg, string atype, int segIdx)>();

            // straight start-line segments: lines are laid onto them
            var dsegs = new List<(double, double, double, double, double)>();
            // Each straight segment of the true curve is stored as start X, start Y, unit
            // direction X, unit direction Y and length, for GenOrthoSeg to project onto.
            try
            {
                foreach (var seg in startLineCurve.DuplicateSegments() ?? Array.Empty<Curve>())
                {
                    if (!seg.IsLinear(Antlion.Logic.Axis002Logic.ArcFitTol)) continue;
                    var a = seg.PointAtStart;
                    var b = seg.PointAtEnd;
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double el = Math.Sqrt(ex * ex + ey * ey);
                    // Degenerate segments are skipped so the unit direction never divides by zero.
                    if (el <= Antlion.Logic.Axis002Logic.CurvJumpTol) continue;
                    dsegs.Add((a.X, a.Y, ex / el, ey / el, el));
                }
            }
            catch (Exception ex)
            {
                dsegs = new List<(double, double, double, double, double)>();
                Warn("WARNING", "AX019",
                    "Could not read the start line's segments (" + ex.GetType().Name + ") - chamfer/end alignment lost, straight runs are spaced from sampled points.");
            }

            for (int si = 0; si < segs.Count; si++)
            {
                var seg = segs[si];

                if (seg.type == "LINE")
                {
                    var lineModule = module;
                    // A Chamfer Module of 0 leaves diagonal runs on the ordinary module.
                    if (chamferModule > 0)
                    {
                        int lsI = seg.start_idx, leI = seg.end_idx;
                        var lp0 = pts3d[lsI];
                        var lp1 = pts3d[leI];
                        double ldx = lp1.X - lp0.X, ldy = lp1.Y - lp0.Y;
                        double lmag = Math.Sqrt(ldx * ldx + ldy * ldy);
                        if (lmag > 1e-12) { ldx /= lmag; ldy /= lmag; }
                        var xa = fieldFrameN.XAxis; var yb = fieldFrameN.YAxis;
                        double cosX = Math.Abs(ldx * xa.X + ldy * xa.Y);
                        double cosY = Math.Abs(ldx * yb.X + ldy * yb.Y);
                        // A 45-degree run has cos_x = cos_y ≈ 0.707 ≤ 0.95, so it uses the chamfer
                        // module. A run at 10 degrees has cos_x ≈ 0.985 and keeps the module.
                        if (Math.Max(cosX, cosY) <= Antlion.Logic.Axis002Logic.ChamferAlignTol)
                        {
                            lineModule = chamferModule;
                            Warn("INFO", "AX020",
                                $"LINE {nLines}: chamfer module={lineModule:F0} (diagonal, cos_x={cosX:F3} cos_y={cosY:F3})");
                        }
                    }
                    var lineOrigins = GenOrthoSeg(seg, pts3d, cxEff, cyEff, lineModule, centerAxis,
                        endMode, dsegs);
                    // Keeps interior points, ends that sit on a corner, and the two ends of an
                    // open curve. Other run ends are dropped, such as where a straight run meets
                    // an arc tangentially and the arc supplies the shared point.
                    var keepLine = lineOrigins.Where(p => p.ptSeg == null
                                                          || allCornerSet.Contains(p.ptSeg.Value)
                                                          || (!isCl0 && (p.ptSeg.Value == 0 || p.ptSeg.Value == nS - 1))) // open ends
                        .ToList();
                    foreach (var (pt, nv, ptSeg) in keepLine)
                        rawPoints.Add((pt, nv, ptSeg, "ORTHO", si));
                    nLines++;
                }
                else
                {
                    int gsize = seg.g1_group_size;
                    // gend is true when the arc is part of a chain of two or more tangent arcs,
                    // which are divided by module instead of by Arc Division.
                    var gend = gsize >= 2;

                    bool consumedByArcMatch = false;
                    nArcs++;
                    if (pgValid)
                    {
                        int seStart = seg.start_idx, seEnd = seg.end_idx, sn = seg.n_pts;
                        int probeStart, probeEnd, probeMid;
                        // When n_pts does not equal the index span (a wrapped run),
                        // the start and end indices do not bound the samples. The three probes are
                        // then taken a third of n_pts apart from the start. The circumcentre does
                        // not depend on their order.
                        if (seEnd - seStart + 1 == sn)
                        {
                            probeStart = seStart; probeEnd = seEnd;
                            probeMid = seEnd >= seStart ? (seStart + seEnd) / 2 : (seStart + seEnd + nT) / 2 % nT;
                        }
                        else
                        {
                            int step = Math.Max(1, sn / 3);
                            probeStart = seStart;
                            probeEnd = (seStart + step) % nT;
                            probeMid = (seStart + step * 2) % nT;
                        }
                        // Three samples on the run give an estimated centre, used only to find the
                        // nearest supplied centre.
                        var (icx, icy) = EstimateArcCenter(pts3d[probeStart], pts3d[probeEnd], pts3d[probeMid]);
                        if (icx != null)
                        {
                            // The radius from the first sample to the estimated centre scales the
                            // match tolerance.
                            double r = Math.Sqrt(Math.Pow(pts3d[seStart].X - icx.Value, 2)
                                + Math.Pow(pts3d[seStart].Y - icy!.Value, 2));
                            int ci = -1; double bestD = double.PositiveInfinity;
                            for (int i = 0; i < arcCenters.Count; i++)
                            {
                                double d = Math.Sqrt(Math.Pow(arcCenters[i].X - icx.Value, 2)
                                    + Math.Pow(arcCenters[i].Y - icy!.Value, 2));
                                if (d < bestD) { bestD = d; ci = i; }
                            }

                            // The nearest supplied centre must lie within 10 percent of r. With r
                            // = 5000, centres up to 500 away match.
                            if (ci >= 0 && bestD < r * Antlion.Logic.Axis002Logic.ArcMatchTol)
                            {
                                var c = arcCenters[ci];
                                var rad = arcRadii[ci];

                                // True arc length = the duplicate-segment whose midpoint sits on the
                                // arc's ring; the sampled polyline underestimates it.
                                var (trueLen, trueSeg) = TrueSegLen(startLineCurve, c.X, c.Y, rad);
                                // Chained arcs get a count from the module and the true segment
                                // length. A lone arc uses Arc Division as given.
                                int N;
                                if (gend)
                                {
                                    var (n2, arc2) = NFromModuleRadial(seg, pts3d, c.X, c.Y, rad, module);
                                    N = n2;
                                    if (trueLen != null)
                                    {
                                        N = Math.Max(1, (int)Math.Round(trueLen.Value / module));
                                        arc2 = trueLen.Value;
                                    }
                                    // N is odd without Center Axis and even with it; the neighbour
                                    // count closer to the true module count wins
                                    double modules = arc2 / module;
                                    bool wantOdd = !centerAxis;
                                    // Parity fix. modules = 6.4 and N = 6 without Center Axis
                                    // wants odd: down 5 is 1.4 away and up 7 is 0.6 away, so N
                                    // becomes 7.
                                    if ((N % 2 == 1) != wantOdd)
                                    {
                                        int down = N - 1, up = N + 1;
                                        N = Math.Abs(modules - down) <= Math.Abs(modules - up) ? down : up;
                                        N = Math.Max(1, N);
                                    }
                                    Warn("INFO", "AX020",
                                        $"ARC {nArcSegs}: module-derived N={N} (G1 group size={gsize}, arc_len={arc2:F0}{Units.Label}) matched center[{ci}] (d={bestD:F1}{Units.Label} of r={r:F0})");
                                }
                                else
                                {
                                    N = arcDivision;
                                    Warn("INFO", "AX020", $"ARC {nArcSegs}: Arc Division N={N} matched center[{ci}] (d={bestD:F1}{Units.Label} of r={r:F0})");
                                }

                                // g1_end skips the last point, because the next arc in the chain
                                // starts there.
                                var origins = GenArcRadialSeg(seg, pts3d, c.X, c.Y, rad, N, seg.g1_end, trueSeg);
                                foreach (var (pt, nv, ptSeg) in origins)
                                    rawPoints.Add((pt, nv, ptSeg, "RADIAL", si));
                                consumedByArcMatch = true;
                            }
                        }
                    }

                    if (!consumedByArcMatch)
                    {
                        // Despite its name, nArcMatched counts arcs that found no supplied centre
                        // while centres were available.
                        if (pgValid) nArcMatched++;
                        int N;
                        string ntag;
                        double phase;
                        if (gend)
                        {
                            // Chained arcs without a matched centre get their count from the
                            // module, refined by the true segment nearest a three-point circle
                            // fit.
                            var (n2, arc2) = NFromModuleArclength(seg, pts3d, module);
                            N = n2;
                            // the sampled polyline underestimates the arc; use the true segment length
                            var probe = SegProbeCenter(seg, pts3d);
                            if (probe != null)
                            {
                                var (pcx, pcy, pr) = probe.Value;
                                var (trueLen, _) = TrueSegLen(startLineCurve, pcx, pcy, pr);
                                if (trueLen != null)
                                {
                                    N = Math.Max(1, (int)Math.Round(trueLen.Value / module));
                                    arc2 = trueLen.Value;
                                }
                            }
                            ntag = $"module-derived N={N} (G1 group size={gsize}, arc_len={arc2:F0}{Units.Label})";
                            phase = 0.0;
                        }
                        else
                        {
                            var (n2, _) = NFromModuleArclength(seg, pts3d, module);
                            // A lone arc's count is rounded to a multiple of 4, at least 4. n2 = 7
                            // gives round(1.75) = 2, so N = 8; n2 = 1 gives 0, so N = 4.
                            N = Math.Max(4, (int)Math.Round(n2 / 4.0) * 4);
                            ntag = $"module4x N={N}";
                            // Without Center Axis the points sit at the centres of the pieces
                            // rather than at their ends.
                            phase = centerAxis ? 0.0 : 0.5;
                        }
                        var atag = pgValid ? " - arc-length fallback" : "";
                        Warn("INFO", "AX020", $"ARC {nArcSegs}: {ntag}{atag}");
                        // Arc-length division orients by the effective centre, not by any arc
                        // centre.
                        var origins = GenArcArclengthSeg(seg, pts3d, cxEff, cyEff, N, seg.g1_end, phase);
                        foreach (var (pt, nv, ptSeg) in origins)
                            rawPoints.Add((pt, nv, ptSeg, "RADIAL", si));
                    }
                    nArcSegs++;
                }
            }

            if (pgValid && nArcMatched > 0)
                Warn("WARNING", "AX018", $"{nArcMatched}/{nArcs} arc segments matched no arc center " +
                    $"(within {(Antlion.Logic.Axis002Logic.ArcMatchTol * 100):F0}% of radius) - divided by arc length instead.");
            // More supplied centres than detected arcs means some arcs were too short to be
            // classified as arcs.
            if (pgValid && nArcs < arcCenters.Count)
                Warn("WARNING", "AX028", $"{arcCenters.Count - nArcs}/{arcCenters.Count} arcs of the start line were not recognized as arcs " +
                    "(too short for the curvature sampling) - Arc Division does not apply to them; each short arc is treated as one corner at the virtual vertex of its two straight runs instead. A larger Corner Size gives radial division.");
            if (!pgValid)
            {
                // Without valid arc data, a warning is given when arcs were found or when the
                // curve is not a polyline.
                if (nArcs > 0 || !startLineCurve.IsPolyline())
                    Warn("WARNING", "AX026", "The start line came in without its arc data - Arc Division does nothing and any curved run is divided by Module instead. Wire Start Line instead of Start Line Curve to keep the arc spacing.");
            }

            // 9. corner assembly: one section per real corner vertex, first encounter wins
            var cornerSet = new HashSet<int>(cornerIdxs);
            // Corner indices that came from dropped short arcs.
            var shortArcSet = new HashSet<int>(fitted);
            var seen = new HashSet<int>();
            var cornerVertexFinIdx = new Dictionary<int, int>();
            var cornerVertexData = new Dictionary<int, (Point3d pt, Vector3d n)>();
            int crossVertexSnapped = 0;
            var final = new List<Fin>();
            foreach (var (pt, nv, ptSeg, atype, segIdx) in rawPoints)
            {
                // Interior points carry no sample index and are always kept.
                if (ptSeg == null)
                {
                    final.Add(new Fin(pt, nv, atype, false, segIdx));
                }
                else if (cornerSet.Contains(ptSeg.Value)
                         && CornerTurnDeg(pts3d, ptSeg.Value, startLineCurve.IsClosed) >= Antlion.Logic.Axis002Logic.CornerMinAngle)
                {
                    // A corner index is usually reached twice: as the end of one run and the start
                    // of the next.
                    if (seen.Contains(ptSeg.Value))
                    {
                        // short arc: its corner moves to the intersection of the two straight runs
                        if (shortArcSet.Contains(ptSeg.Value) && cornerVertexFinIdx.TryGetValue(ptSeg.Value, out int evIdx))
                        {
                            var (evPt, evN) = cornerVertexData[ptSeg.Value];
                            // The two direction vectors are the normals turned 90 degrees, so they
                            // run along each straight run. Their crossing is the virtual vertex
                            // where the two runs would meet, and only the stored origin moves
                            // there.
                            var cross = LineIntersectXy(evPt, new Vector3d(-evN.Y, evN.X, 0),
                                pt, new Vector3d(-nv.Y, nv.X, 0));
                            if (cross != null)
                            {
                                var oldEvFin = final[evIdx];
                                final[evIdx] = new Fin(
                                    new Point3d(cross.Value.X, cross.Value.Y, evPt.Z),
                                    oldEvFin.nv, oldEvFin.atype, oldEvFin.isCorner, oldEvFin.segIdx); // origin only
                                crossVertexSnapped++;
                            }
                        }
                    }
                    else
                    {
                        // The first visit to a corner index makes the CORNER section; its position
                        // and normal come from the run that reaches it first.
                        final.Add(new Fin(pt, nv, "CORNER", true, segIdx));
                        seen.Add(ptSeg.Value);
                        if (shortArcSet.Contains(ptSeg.Value))
                        {
                            cornerVertexFinIdx[ptSeg.Value] = final.Count - 1;
                            cornerVertexData[ptSeg.Value] = (pt, nv);
                        }
                    }
                }
                else if (!seen.Contains(ptSeg.Value))
                {
                    // A tagged end that is not a real corner, or that turns less than
                    // CornerMinAngle, is kept once.
                    final.Add(new Fin(pt, nv, atype, false, segIdx));
                    seen.Add(ptSeg.Value);
                }
            }
            if (fitted.Count > 0)
                Warn("INFO", "AX029", $"short arcs treated as corners: {fitted.Count} (placed at the virtual vertex of the two straight runs: {crossVertexSnapped})");

            if (final.Count > 0)
            {
                // dedupe consecutive
                var dedup = new List<Fin> { final[0] };
                // Corners are always kept. A non-corner point closer than MergeTol to the last
                // kept point is dropped.
                for (int i = 1; i < final.Count; i++)
                {
                    if (final[i].isCorner)
                    {
                        dedup.Add(final[i]);
                        continue;
                    }
                    double d = Math.Sqrt(Math.Pow(final[i].pt.X - dedup[dedup.Count - 1].pt.X, 2)
                        + Math.Pow(final[i].pt.Y - dedup[dedup.Count - 1].pt.Y, 2));
                    if (d < Antlion.Logic.Axis002Logic.MergeTol) continue;
                    dedup.Add(final[i]);
                }
                // On a closed curve, a last point that coincides with the first is removed unless
                // either is a corner.
                if (startLineCurve.IsClosed && dedup.Count >= 2 && !dedup[0].isCorner && !dedup[dedup.Count - 1].isCorner)
                {
                    double d = Math.Sqrt(Math.Pow(dedup[dedup.Count - 1].pt.X - dedup[0].pt.X, 2)
                        + Math.Pow(dedup[dedup.Count - 1].pt.Y - dedup[0].pt.Y, 2));
                    if (d < Antlion.Logic.Axis002Logic.MergeTol) dedup.RemoveAt(dedup.Count - 1);
                }
                final = dedup;
            }

            // 9b. every axis point back onto its start-line segment
            {
                // Non-corner points are moved onto the true start-line segments before corners are
                // snapped.
                var ra = RealignToSegments(final, startLineCurve, Warn);
                final = ra.final;
            }

            if (final.Count > 0)
            {
                // snap corners to the nearest start-line vertex (within two sample spacings)
                var vertices = (startLineCurve.DuplicateSegments() ?? Array.Empty<Curve>()).Select(s => s.PointAtStart).ToList();
                if (vertices.Count > 0)
                {
                    // A snap may reach at most two sample spacings. A curve of length 80000 gives
                    // 2 * 80000 / 800 = 200.
                    var cornerSnapTol = 2.0 * startLineCurve.GetLength() / Antlion.Logic.Axis002Logic.SampleN;
                    int snappedCorners = 0;
                    int capSkips = 0;
                    double maxSnap = 0.0;
                    double maxCornerGap = 0.0;
                    for (int i = 0; i < final.Count; i++)
                    {
                        if (!final[i].isCorner) continue;
                        var p = final[i].pt;
                        Point3d? bestV = null;
                        double bestD = 1e18;
                        foreach (var v in vertices)
                        {
                            double dd = Math.Sqrt(Math.Pow(p.X - v.X, 2) + Math.Pow(p.Y - v.Y, 2));
                            if (dd < bestD) { bestD = dd; bestV = v; }
                        }
                        if (bestV != null)
                        {
                            // Corners farther than the cap from every vertex keep their place and
                            // are counted as skips.
                            if (bestD > cornerSnapTol) { capSkips++; if (bestD > maxCornerGap) maxCornerGap = bestD; continue; }
                            var old = final[i];
                            final[i] = new Fin(
                                new Point3d(bestV.Value.X, bestV.Value.Y, p.Z),
                                old.nv, old.atype, old.isCorner, old.segIdx);
                            // Only real moves above 1e-6 are counted as snaps.
                            if (bestD > 1e-6) { snappedCorners++; if (bestD > maxSnap) maxSnap = bestD; }
                        }
                    }
                    // Second dedupe after snapping. Unlike the first, a corner within MergeTol
                    // replaces the non-corner point before it.
                    var dedup2 = new List<Fin> { final[0] };
                    for (int i = 1; i < final.Count; i++)
                    {
                        var prev = dedup2[dedup2.Count - 1];
                        var cur = final[i];
                        double d = Math.Sqrt(Math.Pow(cur.pt.X - prev.pt.X, 2)
                            + Math.Pow(cur.pt.Y - prev.pt.Y, 2));
                        if (d < MergeTol)
                        {
                            if (cur.isCorner && !prev.isCorner) dedup2[dedup2.Count - 1] = cur;
                            continue;
                        }
                        dedup2.Add(cur);
                    }
                    // Seam check for closed curves. A corner at the end replaces a non-corner at
                    // the start before the end is removed.
                    if (isCl0 && dedup2.Count >= 2)
                    {
                        double d = Math.Sqrt(Math.Pow(dedup2[dedup2.Count - 1].pt.X - dedup2[0].pt.X, 2)
                            + Math.Pow(dedup2[dedup2.Count - 1].pt.Y - dedup2[0].pt.Y, 2));
                        if (d < MergeTol)
                        {
                            if (dedup2[dedup2.Count - 1].isCorner && !dedup2[0].isCorner)
                                dedup2[0] = dedup2[dedup2.Count - 1];
                            dedup2.RemoveAt(dedup2.Count - 1);
                        }
                    }
                    int merged = final.Count - dedup2.Count;
                    final = dedup2;
                    Warn("INFO", "AX024", $"Stage3 corner->vertex snap: snapped={snappedCorners} " +
                        $"merged={merged} max snap={maxSnap:F1}{Units.Label} skipped={capSkips} (cap {cornerSnapTol:F0}{Units.Label}, max {maxCornerGap:F0}{Units.Label})");

                    // 9c. points past a corner go - their sections would cross the corner section
                    int dropped = DropPastCorner(final, startLineCurve, isCl0, out double maxPast);
                    if (dropped > 0)
                    {
                        Warn("INFO", "AX031", $"axis points past a corner removed: {dropped} " +
                            $"(max {maxPast:F0}{Units.Label} beyond the vertex - their sections would cross the corner section)");
                    }
                }
            }

            // 9d. closed curve: start at the non-corner point with the smallest CCW angle
            // around the field frame origin, measured from its X axis
            if (startLineCurve.IsClosed && final.Count > 1)
            {
                // Each point's angle around the field origin, in the frame's own axes, brought
                // into [0, 2π).
                var bx = fieldFrameN.XAxis; var by = fieldFrameN.YAxis; var bo = fieldFrameN.Origin;
                var angs = final.Select(item =>
                {
                    double vx = item.pt.X - bo.X, vy = item.pt.Y - bo.Y, vz = item.pt.Z - bo.Z;
                    double u = vx * bx.X + vy * bx.Y + vz * bx.Z;
                    double v = vx * by.X + vy * by.Y + vz * by.Z;
                    return FMod(Math.Atan2(v, u), Antlion.Logic.Axis002Logic.TwoPi);
                }).ToList();
                var cand = Enumerable.Range(0, final.Count).Where(i => !final[i].isCorner).ToList();
                // If every point is a corner, any point may start the list.
                if (cand.Count == 0) cand = Enumerable.Range(0, final.Count).ToList();
                int best = cand[0];
                foreach (int ci in cand) if (angs[ci] < angs[best]) best = ci;
                // Rotating the list keeps the counter-clockwise order and only changes which point
                // is index 0.
                final = Enumerable.Concat(final.Skip(best), final.Take(best)).ToList();
            }

            int nFinal = final.Count;
            var finalPts = final.Select(e => e.pt).ToList();
            var isClosed = startLineCurve.IsClosed;

            // 10. depth axis = chord miter at every point, origins stay
            int miterApplied = 0;
            for (int i = 0; i < nFinal; i++)
            {
                // Every point's X direction becomes the chord miter, oriented outward from the
                // effective centre.
                var miter = ChordMiterXaxis(finalPts, i, nFinal, isClosed, cxEff, cyEff);
                // Open-curve ends have only one chord, so they keep the direction from their run.
                if (miter != null)
                {
                    var oldMi = final[i];
                    final[i] = new Fin(oldMi.pt, miter.Value, oldMi.atype, oldMi.isCorner, oldMi.segIdx);
                    miterApplied++;
                }
            }
            Warn("INFO", "AX023", $"depth-axis set to chord miter on {miterApplied}/{nFinal} planes (origin fixed)");

            // guide line along each plane's X axis
            var finalIsCorner = new List<bool>();
            foreach (var e in final)
            {
                // X is the stored direction and Y is world Z, so each plane is vertical and faces
                // along the start line.
                var plane = new Plane(e.pt, e.nv, new Vector3d(0, 0, 1));
                // The guide starts at the point and runs along the plane's X direction for
                // guideLength, at the point's height.
                double _gx = e.pt.X + e.nv.X * guideLength, _gy = e.pt.Y + e.nv.Y * guideLength;
                var gend = new Point3d(_gx, _gy, e.pt.Z);
                pts.Add(e.pt);
                planes.Add(plane);
                guides.Add(new LineCurve(new Line(e.pt, gend)));
                atypes.Add(e.atype);
                finalIsCorner.Add(e.isCorner);
            }

            // axis polyline, closed for a closed start line
            var pcPts = new List<Point3d>(pts);
            // A closed start line repeats the first point so the polyline closes.
            if (startLineCurve.IsClosed && pcPts.Count > 0) pcPts.Add(pcPts[0]);
            // Fewer than two points gives no polyline.
            pc = pcPts.Count >= 2 ? new Polyline(pcPts).ToNurbsCurve() : null;

            axis = new Axis
            {
                method = Method,
                points = new List<Point3d>(pts),
                planes = new List<Plane>(planes),
                is_corner = finalIsCorner,
                base_plane = fieldFrameN,
                is_closed = startLineCurve.IsClosed,
                axis_type = new List<string>(atypes),
            };
        }
        catch (Exception ex)
        {
            Warn("ERROR", "AX090", $"[EXCEPTION] {ex.GetType().Name}: {ex.Message}");
            pc = null;
        }

        // The polyline is returned only when an axis was built.
        return (axis!, pts, planes, guides, atypes, warnings, axis == null ? null : pc);
    }

    /// <summary>
    /// One axis point: origin, X direction, type label, corner flag and run number. Because it is a
    /// struct, updates replace the list entry.
    /// </summary>
    private struct Fin { public Point3d pt; public Vector3d nv; public string atype; public bool isCorner; public int segIdx;
        public Fin(Point3d p, Vector3d n, string a, bool c, int s) { pt = p; nv = n; atype = a; isCorner = c; segIdx = s; } }

    // The field frame flattened to the world XY plane with a normalized X direction (X points to
    // +X, or +Y when vertical); the normal is always world Z.
    internal static Plane NormalizeStartFrame(Plane frame)
    {
        // An invalid plane, or one whose X axis is vertical, falls back to world XY.
        if (!frame.IsValid) return Plane.WorldXY;

        var xAxis = frame.XAxis;
        xAxis.Z = 0;
        if (xAxis.Length < CurvJumpTol) return Plane.WorldXY;
        xAxis.Unitize();
        // X is flipped into the +X half, or to +Y when it lies on the Y axis. (-0.6, 0.8) becomes
        // (0.6, -0.8).
        if (xAxis.X < -CurvJumpTol || (Math.Abs(xAxis.X) <= CurvJumpTol && xAxis.Y < 0)) { xAxis = -xAxis; }
        // Z crossed with X turns X by +90 degrees in XY: (1, 0) gives (0, 1), so the frame stays
        // right-handed with a +Z normal.
        var normal = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
        return new Plane(frame.Origin, xAxis, normal);
    }

    // Closed start lines run counter-clockwise; a clockwise one is reversed so the axis points
    // follow the same order.
    internal static Curve NormalizeClosedCcw(Curve curve, out bool reversed)
    {
        reversed = false;
        if (!curve.IsClosed) return curve;
        // Orientation is read in world XY. Anything not clockwise is returned unchanged.
        if (curve.ClosedCurveOrientation(Plane.WorldXY) != CurveOrientation.Clockwise) return curve;
        var fixedCrv = curve.DuplicateCurve();
        // If the reversal fails, the original curve is returned and reversed stays false.
        if (!fixedCrv.Reverse()) return curve;
        reversed = true;
        return fixedCrv;
    }
}
