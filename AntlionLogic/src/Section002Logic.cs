/*
 * Turns a list of tread curves into stand sections, one row per curve. RunSection002 clears the
 * timing state and calls RunSection002Core. The core picks the focal point and may rotate the
 * lines about the field origin. It checks the inputs and splits the lines into tiers by their
 * height gaps. It then computes one shared translation and builds each tier with ProcessTier.
 * Tiers with validation errors are dropped. Back in RunSection002, every surviving section gets a
 * slab thickness, a stepped profile polyline and a closed profile, and LastPerf gets a per-stage
 * timing line. The instance fields are tick counters plus a one-entry cache of the outline's
 * inside point; they live across calls on the same instance and are cleared at each run start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
using RhinoCurve = Rhino.Geometry.Curve;
using RhinoLine = Rhino.Geometry.Line;
using RhinoIntersect = Rhino.Geometry.Intersect.Intersection;

namespace Antlion.Logic
{
    /// <summary>
    /// STD-SECTION-002 — direct curve input → stand sections (each curve = one row).
    /// </summary>
    public class Section002Logic
    {
        /// <summary>
        /// Holds "perf_ms: n/a" from ResetPerf until a run reaches its end. RunSection002 then
        /// overwrites it with the stage timings of that run.
        /// </summary>
        public string LastPerf { get; private set; } = "perf_ms: n/a";

        /// <summary>
        /// Stopwatch tick totals per stage. They are added to around each stage and turned into
        /// milliseconds by Ms only when LastPerf is built.
        /// </summary>
        private long _tkAmp, _tkCp, _tkRot, _tkSplit, _tkAlign, _tkTiers, _tkValid;
        /// <summary>
        /// _nAmp counts centroid computations in OutwardNormal; _nCp counts its closest-point
        /// normal evaluations. Both show in the bracketed part of LastPerf.
        /// </summary>
        private int _nAmp, _nCp;
        /// <summary>
        /// Key of the inside-point cache. OutwardNormal compares it by reference, so a different
        /// curve object with identical geometry still triggers a fresh centroid.
        /// </summary>
        private RhinoCurve _insideCrv;
        private Point3d _inside;

        // Slab thickness fallback when the input is missing or non-positive.
        private static double SlabDefault => Units.Norm(150.0, 6.0);

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds through Stopwatch.Frequency. For example, with
        /// a frequency of 10,000,000 ticks per second, 25,000 ticks give 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Zeroes every tick and count accumulator and empties the inside-point cache. The centroid
        /// is therefore recomputed once per run, even when the same outline object comes back.
        /// </summary>
        private void ResetPerf()
        {
            _tkAmp = _tkCp = _tkRot = _tkSplit = _tkAlign = _tkTiers = _tkValid = 0;
            _nAmp = _nCp = 0;
            _insideCrv = null;
            LastPerf = "perf_ms: n/a";
        }

        /// <summary>Runs with per-stage timing (Ticks → ms), stored in <see cref="LastPerf"/>.</summary>
        public (List<StandSection> Tiers,
                List<Point3d> NosingPoints, List<Point3d> EyePoints,
                List<RhinoCurve> ProfileCurves, List<RhinoCurve> ClosedProfiles,
                List<string> Info, List<Warning> Warnings) RunSection002(
            List<RhinoCurve> treadLines,
            FieldInfo fieldInfo,
            Point3d? focalPoint,
            RhinoCurve outlinePolyline,
            double eyeH,
            double eyeV,
            double? firstTreadHeight,
            double slabTIn,
            bool positionsFinal = false)
        {
            // Must come before anything is timed, so the accumulators and the cache cover only
            // this run.
            ResetPerf();
            long tickTotal = Stopwatch.GetTimestamp();
            // The core takes fieldInfo and the outline after the eye offsets, an order that
            // differs from this method's own parameters. The slab thickness is handled only here,
            // after the core returns.
            var core = RunSection002Core(treadLines, focalPoint, eyeH, eyeV,
                fieldInfo, outlinePolyline, firstTreadHeight, positionsFinal);
            var tiers = core.Tiers; var nosing = core.NosingPts; var eyes = core.EyePts;
            var info = core.Info; var warnings = core.Warnings;

            // Stamp slab thickness on every section + derive closed profiles.
            long t0 = Stopwatch.GetTimestamp();
            // A zero or negative slab input falls back to SlabDefault. The chosen value is then
            // written onto every section below.
            double slab = slabTIn > 0 ? slabTIn : SlabDefault;
            // The S219 hint is raised only when at least one tier survived, so an empty result
            // produces no slab message.
            if (slabTIn <= 0 && tiers.Count > 0)
            {
                warnings.Add(new Warning
                {
                    level = "HINT",
                    code = "S219",
                    message = "Slab Thickness is not set (0), so the default " + Units.Fmt(slab) +
                              " was used - every downstream component reads this value.",
                    context = new Dictionary<string, object>
                        { { "slab_thickness_mm", Math.Round(Units.ToMm(slab), 1) } }
                });
            }
            // These lists hold one entry per tier: open stepped polylines and closed plates. They
            // are built only from tiers the core kept.
            var profileCurves = new List<RhinoCurve>();
            var closedProfiles = new List<RhinoCurve>();
            int polyTierCount = 0;
            foreach (var t in tiers)
            {
                t.slab_thickness = slab;
                // "?" is used as the tier id when metadata is absent. It only labels warnings from
                // SectionBehavior.
                string tid = (t.metadata != null && t.metadata.TryGetValue("tier_id", out var v)) ? v : "?";

                // Polyline spans the whole tier (rotation/align already applied upstream).
                var topWorld = SectionBehavior.SteppedTopWorld(t.section_plane, t.rows, warnings, tid);
                // A profile polyline needs at least two points. The closed profile below is still
                // attempted when this test fails.
                if (topWorld.Count >= 2)
                {
                    profileCurves.Add(new PolylineCurve(topWorld));
                }

                // One closed profile per tier (planar plate incl. slab thickness).
                t.closed_profile = SectionBehavior.BuildClosedProfile(
                    t.section_plane, topWorld, slab, tid, warnings);
                // Only tiers whose closed profile came back non-null are counted in polyTierCount,
                // so the info line can read e.g. "closed_profile: 2/3 tiers".
                if (t.closed_profile != null)
                {
                    closedProfiles.Add(t.closed_profile);
                    polyTierCount++;
                }
            }
            // tSketch covers only the slab, profile and closed-profile loop. It becomes the "prof"
            // figure in LastPerf.
            long tSketch = Stopwatch.GetTimestamp() - t0;

            // Every entry was added as a PolylineCurve. The cast fallback to 0 only guards the
            // sum.
            int totalProfilePts = profileCurves.Sum(c => (c as PolylineCurve)?.PointCount ?? 0);
            // Segments per polyline are its point count minus one, floored at zero. For example, a
            // 5-point profile adds 4 segments.
            int totalProfileSegs = profileCurves.Sum(c => Math.Max(0, ((c as PolylineCurve)?.PointCount ?? 0) - 1));
            info.Add($"section_profile: {totalProfilePts} pts, {totalProfileSegs} segments ({profileCurves.Count} tiers)");
            info.Add($"slab_thickness={slab:F0}{Units.Label} · closed_profile: {polyTierCount}/{tiers.Count} tiers");

            // The total runs from the first timestamp, taken just after ResetPerf, so it includes
            // the core and the profile loop.
            double total = Ms(Stopwatch.GetTimestamp() - tickTotal);
            double rot = Ms(_tkRot), split = Ms(_tkSplit), align = Ms(_tkAlign),
                   tiersMs = Ms(_tkTiers), valid = Ms(_tkValid), sk = Ms(tSketch);
            // "other" is the total minus the named stages, clamped at zero. The amp and cp times
            // are measured inside the split, align and tier stages, so they are shown separately
            // in brackets rather than subtracted again.
            LastPerf = $"perf_ms: rot={rot:F0} split={split:F0} align={align:F0} tiers={tiersMs:F0} valid={valid:F0} prof={sk:F0} other={Math.Max(0, total - rot - split - align - tiersMs - valid - sk):F0} total={total:F0} [tiers={tiers.Count} rows={tiers.Sum(s => s.rows?.Count ?? 0)} amp={_nAmp}/{Ms(_tkAmp):F1} cp={_nCp}/{Ms(_tkCp):F1}]";
            return (tiers, nosing, eyes, profileCurves, closedProfiles, info, warnings);
        }

        /// <summary>
        /// Averages the two end points. For a curved tread this is the chord midpoint, not a point
        /// on the curve. This value drives all sorting and normal sampling.
        /// </summary>
        private static Point3d Midpoint(RhinoCurve crv)
        {
            var s = crv.PointAtStart; var e = crv.PointAtEnd;
            return new Point3d((s.X + e.X) / 2, (s.Y + e.Y) / 2, (s.Z + e.Z) / 2);
        }

        /// <summary>
        /// Fits a plane through the nosing points and falls back to a plane through the nosing line
        /// when the fit is degenerate. It classifies the normal as XY, XZ, YZ or CUSTOM, builds an
        /// in-plane horizontal axis t pointing away from the focal point, and picks an up axis. It
        /// also returns every point whose distance from the plane exceeds the tolerance. The
        /// returned plane uses t as XAxis.
        /// </summary>
        private static (Plane Plane,
                        Vector3d UpAxis,
                        string PlaneType,
                        List<(int Index, double Deviation)> OffPlane,
                        string FitFallback)
            DetectWorkPlane(List<Point3d> nosingPts, Point3d focalPoint,
                             double tolerance = 0, Vector3d? majorAxis = null)
        {
            // A zero or negative tolerance means "use Units.L(1.0)". The same default backs the
            // S208 off-plane message text in ProcessTier.
            if (tolerance <= 0) tolerance = Units.L(1.0);
            // The points are copied, so the caller's nosing list is never changed by the fit.
            var pts = new List<Point3d>(nosingPts);
            var planeResult = Plane.FitPlaneToPoints(pts, out Plane fittedPlane);
            string fitFallback = "";
            bool fitFailed = planeResult != PlaneFitResult.Success;

            // Collinear well inside `tolerance` is accepted as degenerate too
            // (uniform-riser stand: exact zero residual).
            var lineDir = pts.Count >= 2 ? pts[^1] - pts[0] : Vector3d.Zero;
            // Interior points are measured against the line from the first point to the last. With
            // exactly two distinct points the loop is empty and maxResid stays 0, so a two-row
            // tier always takes the line-plane branch.
            if (!fitFailed && pts.Count >= 2 && lineDir.Length > 1e-9)
            {
                var dirn = lineDir; dirn.Unitize();
                double maxResid = 0;
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    // The cross product length with a unit direction equals the perpendicular
                    // distance of the point from that line.
                    double r = Vector3d.CrossProduct(pts[i] - pts[0], dirn).Length;
                    if (r > maxResid) maxResid = r;
                }
                if (maxResid <= tolerance) fitFailed = true;
            }

            // Degenerate fit → plane built from the nosing line itself.
            if (fitFailed && pts.Count >= 2 && lineDir.Length > 1e-9)
            {
                var d = lineDir; d.Unitize();
                // A sloped line gets a vertical plane containing it. Its normal is d × Z, which is
                // horizontal. For example, d = (0.707, 0, 0.707) gives d × Z = (0, −0.707, 0), a
                // plane of type XZ.
                if (Math.Abs(d.Z) > 1e-6)
                {
                    var up = Vector3d.CrossProduct(d, Vector3d.ZAxis);
                    // For a vertical line d × Z is zero. The plane then stays as FitPlaneToPoints
                    // left it.
                    if (up.Length > 1e-9)
                    {
                        up.Unitize();
                        fittedPlane = new Plane(pts[0], up);
                    }
                }
                else
                {
                    // A horizontal nosing line gets a plane parallel to world XY through the first
                    // point.
                    fittedPlane = new Plane(pts[0], Vector3d.ZAxis);
                }
                // The "plane fit failed" text is chosen only when the fit itself failed on three
                // or more points. ProcessTier tests this prefix to choose WARNING versus INFO, so
                // the two strings must stay in step with that check.
                fitFallback = planeResult != PlaneFitResult.Success && pts.Count >= 3
                    ? "plane fit failed - plane built from the nosing line instead"
                    : "nosing points are collinear (uniform riser) - plane built from the nosing line, not fitted";
            }

            var normal = fittedPlane.Normal;
            string planeType;
            Vector3d upAxis;

            // A 0.99 component threshold counts as axis-aligned. The XY type uses world Y as up;
            // XZ and YZ use world Z.
            if (Math.Abs(normal.Z) > 0.99)      { planeType = "XY"; upAxis = new Vector3d(0, 1, 0); }
            else if (Math.Abs(normal.Y) > 0.99) { planeType = "XZ"; upAxis = new Vector3d(0, 0, 1); }
            else if (Math.Abs(normal.X) > 0.99) { planeType = "YZ"; upAxis = new Vector3d(0, 0, 1); }
            else
            {
                // For CUSTOM planes, world Z is projected onto the plane by removing its normal
                // component, and the result becomes the up axis.
                planeType = "CUSTOM";
                var globalUp = new Vector3d(0, 0, 1);
                double dot = globalUp.X * normal.X + globalUp.Y * normal.Y + globalUp.Z * normal.Z;
                var projected = new Vector3d(globalUp.X - normal.X * dot,
                                             globalUp.Y - normal.Y * dot,
                                             globalUp.Z - normal.Z * dot);
                if (projected.Length > 0.001) { projected.Unitize(); upAxis = projected; }
                else upAxis = new Vector3d(0, 1, 0);
            }

            // t = up × normal lies in the plane, perpendicular to up. For example, an XZ plane
            // with normal (0,1,0) and up (0,0,1) gives t = (−1,0,0) before the focal flip.
            var t = Vector3d.CrossProduct(upAxis, normal);
            if (t.Length > 0.001) t.Unitize();
            else t = new Vector3d(1, 0, 0);

            // A usable major axis, projected into the plane, replaces t as the section's
            // horizontal direction.
            bool majorOk = majorAxis.HasValue && majorAxis.Value.IsValid && majorAxis.Value.Length > 1e-9;
            if (majorOk)
            {
                var m = majorAxis.Value;
                double md = m.X * normal.X + m.Y * normal.Y + m.Z * normal.Z;
                var mP = new Vector3d(m.X - normal.X * md, m.Y - normal.Y * md, m.Z - normal.Z * md);
                if (mP.Length > 1e-9) { mP.Unitize(); t = mP; }
            }

            // t is flipped so that the first nosing point lies on its positive side, measured from
            // the focal point. For example, with the focal point at the origin, nosing at x = −5
            // and t = (1,0,0), s0 = −5 and t becomes (−1,0,0).
            var fp = nosingPts[0];
            var n0FP = new Vector3d(fp.X - focalPoint.X, fp.Y - focalPoint.Y, fp.Z - focalPoint.Z);
            double s0 = n0FP.X * t.X + n0FP.Y * t.Y + n0FP.Z * t.Z;
            if (s0 < 0) t = new Vector3d(-t.X, -t.Y, -t.Z);

            // With a major axis, up is rebuilt as normal × t. It is then oriented to agree with
            // the first-to-last nosing span after the t component is removed. When that span is
            // too short, the classified up axis decides the sign.
            if (majorOk)
            {
                var upT = Vector3d.CrossProduct(normal, t);
                if (upT.Length > 1e-9)
                {
                    upT.Unitize();
                    var zRef = upAxis;
                    if (nosingPts.Count >= 2)
                    {
                        var spanDir = new Vector3d(
                            nosingPts[^1].X - nosingPts[0].X,
                            nosingPts[^1].Y - nosingPts[0].Y,
                            nosingPts[^1].Z - nosingPts[0].Z);
                        double sn = spanDir.X * normal.X + spanDir.Y * normal.Y + spanDir.Z * normal.Z;
                        var spanT = new Vector3d(spanDir.X - normal.X * sn,
                                                 spanDir.Y - normal.Y * sn,
                                                 spanDir.Z - normal.Z * sn);
                        double sT = spanT.X * t.X + spanT.Y * t.Y + spanT.Z * t.Z;
                        spanT = new Vector3d(spanT.X - t.X * sT, spanT.Y - t.Y * sT, spanT.Z - t.Z * sT);
                        if (spanT.Length > 1e-6) zRef = spanT;
                    }
                    if (upT.X * zRef.X + upT.Y * zRef.Y + upT.Z * zRef.Z < 0)
                        upT = new Vector3d(-upT.X, -upT.Y, -upT.Z);
                    upAxis = upT;
                }
            }

            // Deviation is measured against fittedPlane, which may be the line-derived plane.
            // Every point farther than the tolerance is reported with its index.
            var offPlanePoints = new List<(int, double)>();
            for (int i = 0; i < pts.Count; i++)
            {
                var v = new Vector3d(pts[i].X - fittedPlane.Origin.X,
                                     pts[i].Y - fittedPlane.Origin.Y,
                                     pts[i].Z - fittedPlane.Origin.Z);
                double dist = Math.Abs(v.X * normal.X + v.Y * normal.Y + v.Z * normal.Z);
                if (dist > tolerance) offPlanePoints.Add((i, dist));
            }

            // The returned upAxis is the vector built above. ProcessTier uses it for riser
            // heights, while the plane's own axes position the eye points.
            var workPlane = new Plane(fittedPlane.Origin, t, upAxis);
            return (workPlane, upAxis, planeType, offPlanePoints, fitFallback);
        }

        /// <summary>
        /// Uses the outline's area centroid as the inside reference. A null result or any exception
        /// from the computation falls back to the focal point.
        /// </summary>
        private static Point3d StartlineInsideRef(RhinoCurve crv, Point3d focalPoint)
        {
            try
            {
                var amp = AreaMassProperties.Compute(crv);
                if (amp != null) return amp.Centroid;
            }
            catch { }

            return focalPoint;
        }

        /// <summary>
        /// Uncached variant of <see cref="OutwardNormal"/>: the inside reference is
        /// the outline's area centroid (focal point as fallback).
        /// </summary>
        internal static Vector3d? StartlineOutwardNormal(RhinoCurve outlinePolyline, Point3d refPt, Point3d focalPoint)
        {
            // A missing outline yields null. Callers then use horizontal distance from the focal
            // point instead.
            if (outlinePolyline == null) return null;

            var inside = StartlineInsideRef(outlinePolyline, focalPoint);
            return OutwardNormalWithInside(outlinePolyline, refPt, inside);
        }

        /// <summary>
        /// Takes the horizontal normal at the outline point nearest refPt as tangent × Z, then
        /// flips it to point away from the inside point. For example, tangent (1,0,0) gives
        /// (0,−1,0); with the inside point at y = +10 and the curve at y = 0 the dot product is
        /// positive, so it stays (0,−1,0).
        /// </summary>
        private static Vector3d? OutwardNormalWithInside(RhinoCurve crv, Point3d refPt, Point3d inside)
        {
            var zAxis = new Vector3d(0, 0, 1);
            // If no closest point can be found, null is returned and the caller uses its
            // focal-distance fallback.
            if (!crv.ClosestPoint(refPt, out double t)) return null;

            var tan = crv.TangentAt(t);
            var n = Vector3d.CrossProduct(tan, zAxis);
            // A tangent parallel to Z has no horizontal normal, so null is returned here too.
            if (n.Length <= 1e-9) return null;
            n.Unitize();

            var cp = crv.PointAt(t);
            var cpInside = new Vector3d(cp.X - inside.X, cp.Y - inside.Y, cp.Z - inside.Z);
            if (n.X * cpInside.X + n.Y * cpInside.Y + n.Z * cpInside.Z < 0)
                n = new Vector3d(-n.X, -n.Y, -n.Z);

            return n;
        }

        /// <summary>
        /// Caching wrapper around OutwardNormalWithInside. The centroid is recomputed only when a
        /// different outline object arrives. Centroid and normal ticks and counts are recorded for
        /// LastPerf.
        /// </summary>
        private Vector3d? OutwardNormal(RhinoCurve outline, Point3d refPt, Point3d focalPoint)
        {
            if (outline == null) return null;

            long t0 = Stopwatch.GetTimestamp();
            if (!ReferenceEquals(outline, _insideCrv))
            {
                _inside = StartlineInsideRef(outline, focalPoint);
                _insideCrv = outline;
                _nAmp++;
            }
            _tkAmp += Stopwatch.GetTimestamp() - t0;

            t0 = Stopwatch.GetTimestamp();
            var n = OutwardNormalWithInside(outline, refPt, _inside);
            _tkCp += Stopwatch.GetTimestamp() - t0;
            _nCp++;
            return n;
        }

        /// <summary>
        /// Picks the outer end of a tread: the end point farther along the outward normal. Without
        /// a normal, it picks the end horizontally farther from the focal point. On a tie the end
        /// point wins.
        /// </summary>
        private Point3d GetNosingPoint(RhinoCurve treadLine, Point3d focalPoint, RhinoCurve outlinePolyline)
        {
            // Horizontal distance only: Z is ignored, so the focal point's height cannot change
            // which end is chosen.
            double HDistSq(Point3d p)
            {
                double dx = p.X - focalPoint.X, dy = p.Y - focalPoint.Y;
                return dx * dx + dy * dy;
            }

            var ptS = treadLine.PointAtStart;
            var ptE = treadLine.PointAtEnd;
            // The normal is sampled at the outline point nearest the tread's chord midpoint. Each
            // call counts toward _nCp.
            var outwardNormal = OutwardNormal(outlinePolyline, Midpoint(treadLine), focalPoint);

            if (outwardNormal.HasValue)
            {
                double outS = ptS.X * outwardNormal.Value.X + ptS.Y * outwardNormal.Value.Y + ptS.Z * outwardNormal.Value.Z;
                double outE = ptE.X * outwardNormal.Value.X + ptE.Y * outwardNormal.Value.Y + ptE.Z * outwardNormal.Value.Z;
                return outS > outE ? ptS : ptE;
            }

            return HDistSq(ptS) > HDistSq(ptE) ? ptS : ptE;
        }

        /// <summary>
        /// The complement of GetNosingPoint: it returns the inner end. On a tie it returns the
        /// start point, so the nosing and front points stay distinct even then.
        /// </summary>
        private Point3d GetTreadFrontPoint(RhinoCurve treadLine, Point3d focalPoint, RhinoCurve outlinePolyline)
        {
            double HDistSq(Point3d p)
            {
                double dx = p.X - focalPoint.X, dy = p.Y - focalPoint.Y;
                return dx * dx + dy * dy;
            }

            var ptS = treadLine.PointAtStart;
            var ptE = treadLine.PointAtEnd;
            var outwardNormal = OutwardNormal(outlinePolyline, Midpoint(treadLine), focalPoint);

            if (outwardNormal.HasValue)
            {
                double outS = ptS.X * outwardNormal.Value.X + ptS.Y * outwardNormal.Value.Y + ptS.Z * outwardNormal.Value.Z;
                double outE = ptE.X * outwardNormal.Value.X + ptE.Y * outwardNormal.Value.Y + ptE.Z * outwardNormal.Value.Z;
                return outS <= outE ? ptS : ptE;
            }

            return HDistSq(ptS) <= HDistSq(ptE) ? ptS : ptE;
        }

        /// <summary>
        /// Moves from the nosing point by −hOffset along the plane XAxis and +vOffset along its
        /// YAxis. For example, nosing (0,0,0), XAxis (1,0,0), YAxis (0,0,1), h = 0.5 and v = 1.2
        /// give (−0.5, 0, 1.2). Because XAxis points away from the focal point, the eye sits on the
        /// focal side.
        /// </summary>
        private static Point3d ComputeEyePoint(Point3d nosingPt, Plane sectionPlane, double hOffset, double vOffset)
        {
            var xA = sectionPlane.XAxis; var yA = sectionPlane.YAxis;
            return new Point3d(
                nosingPt.X - xA.X * hOffset + yA.X * vOffset,
                nosingPt.Y - xA.Y * hOffset + yA.Y * vOffset,
                nosingPt.Z - xA.Z * hOffset + yA.Z * vOffset);
        }

        /// <summary>
        /// Sorts all tread lines by midpoint height along an up axis and splits them wherever a
        /// height jump reaches the threshold. It then orders each group, and the groups themselves,
        /// along an outward axis. A threshold of zero or less means automatic. The threshold and
        /// median gap actually used are returned for reporting.
        /// </summary>
        private List<List<RhinoCurve>> SortAndSplitTreads(List<RhinoCurve> treadLines, Point3d focalPoint, RhinoCurve outlinePolyline, double tierGapThreshold,
            Vector3d? treadAxis, out double usedThreshold, out double medianGap)
        {
            var allPts = new List<Point3d>();
            // Both end points of every line go into a single fit, giving one common reference
            // plane for all tiers.
            foreach (var c in treadLines) { allPts.Add(c.PointAtStart); allPts.Add(c.PointAtEnd); }

            // The fit result is not checked; whatever plane comes out is used for the up-axis
            // choice.
            Plane.FitPlaneToPoints(allPts, out Plane tmpPlane);
            var tmpN = tmpPlane.Normal;

            // The up axis follows the same XY/XZ/YZ/CUSTOM rule as DetectWorkPlane.
            Vector3d upA;
            if (Math.Abs(tmpN.Z) > 0.99)      upA = new Vector3d(0, 1, 0);
            else if (Math.Abs(tmpN.Y) > 0.99) upA = new Vector3d(0, 0, 1);
            else if (Math.Abs(tmpN.X) > 0.99) upA = new Vector3d(0, 0, 1);
            else
            {
                var gu = new Vector3d(0, 0, 1);
                double dp = gu.X * tmpN.X + gu.Y * tmpN.Y + gu.Z * tmpN.Z;
                var pr = new Vector3d(gu.X - tmpN.X * dp, gu.Y - tmpN.Y * dp, gu.Z - tmpN.Z * dp);
                if (pr.Length > 0.001) { pr.Unitize(); upA = pr; }
                else upA = new Vector3d(0, 1, 0);
            }

            // A valid tread axis, projected into the plane, defines up as normal × axis. It is
            // flipped to agree with the classified up, so the height order does not invert.
            if (treadAxis.HasValue && treadAxis.Value.IsValid)
            {
                var ta = treadAxis.Value;
                double tad = ta.X * tmpN.X + ta.Y * tmpN.Y + ta.Z * tmpN.Z;
                var taT = new Vector3d(ta.X - tmpN.X * tad, ta.Y - tmpN.Y * tad, ta.Z - tmpN.Z * tad);
                if (taT.Length > 1e-6)
                {
                    var upT = Vector3d.CrossProduct(tmpN, taT);
                    if (upT.Length > 1e-6)
                    {
                        upT.Unitize();
                        if (upT.X * upA.X + upT.Y * upA.Y + upT.Z * upA.Z < 0)
                            upT = new Vector3d(-upT.X, -upT.Y, -upT.Z);
                        upA = upT;
                    }
                }
            }

            // The core returns early on an empty list, so n is at least 2 here.
            int n = allPts.Count;
            double cx = allPts.Sum(p => p.X) / n;
            double cy = allPts.Sum(p => p.Y) / n;
            double cz = allPts.Sum(p => p.Z) / n;
            var approxOrigin = new Point3d(cx, cy, cz);

            // The outward axis comes from the outline normal at the endpoint centroid. Without
            // one, the direction from the focal point to that centroid, flattened into the plane,
            // is used.
            var outN = OutwardNormal(outlinePolyline, approxOrigin, focalPoint);
            Vector3d xA;
            if (!outN.HasValue)
            {
                var n0FP = new Vector3d(cx - focalPoint.X, cy - focalPoint.Y, cz - focalPoint.Z);
                double s0 = n0FP.X * tmpN.X + n0FP.Y * tmpN.Y + n0FP.Z * tmpN.Z;
                var n0Proj = new Vector3d(n0FP.X - tmpN.X * s0, n0FP.Y - tmpN.Y * s0, n0FP.Z - tmpN.Z * s0);
                if (n0Proj.Length > 0.001) n0Proj.Unitize();
                else n0Proj = new Vector3d(1, 0, 0);
                xA = n0Proj;
            }
            else
            {
                xA = outN.Value;
            }

            // Midpoints are ordered by height along upA, lowest first.
            var sorted = treadLines.OrderBy(c => { var p = Midpoint(c); return p.X * upA.X + p.Y * upA.Y + p.Z * upA.Z; }).ToList();
            // Despite the name, this holds the sorted heights themselves. The gaps are the
            // differences computed next.
            var allGaps = sorted.Select(c => { var p = Midpoint(c); return p.X * upA.X + p.Y * upA.Y + p.Z * upA.Z; }).ToList();
            var diffs = new List<double>();
            // With n lines there are n − 1 absolute height differences. A single line gives an
            // empty list and a median of 0.
            for (int i = 1; i < allGaps.Count; i++) diffs.Add(Math.Abs(allGaps[i] - allGaps[i - 1]));
            medianGap = MedianOf(diffs);

            double threshold = tierGapThreshold;
            // The automatic threshold is 2.5 × the median gap, clamped between Units.L(800.0) and
            // Units.L(2000.0). With bounds of 800 and 2000, a median of 400 gives 1000, 200 gives
            // 800 and 1000 gives 2000.
            if (threshold <= 0)
            {
                // A zero median, from one line or from all lines at the same height, goes straight
                // to the upper bound.
                if (medianGap > 0)
                    threshold = Math.Min(Units.L(2000.0), Math.Max(Units.L(800.0), medianGap * 2.5));
                else
                    threshold = Units.L(2000.0);
            }
            usedThreshold = threshold;

            var groups = new List<List<RhinoCurve>>();
            var cur = new List<RhinoCurve> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                // A jump equal to the threshold also splits. For example, heights 0, 400, 800,
                // 3000, 3400 with threshold 1000 give tiers {0, 400, 800} and {3000, 3400}.
                if (Math.Abs(allGaps[i] - allGaps[i - 1]) >= threshold)
                { groups.Add(cur); cur = new List<RhinoCurve>(); }
                cur.Add(sorted[i]);
            }
            groups.Add(cur);

            // Rows inside a tier are reordered along the outward axis, so row 0 is the innermost
            // and height order no longer decides row order.
            for (int g = 0; g < groups.Count; g++)
                groups[g] = groups[g].OrderBy(c => { var p = Midpoint(c); return p.X * xA.X + p.Y * xA.Y + p.Z * xA.Z; }).ToList();

            // Tiers are ordered by the mean outward coordinate of their midpoints, so tier_0 is
            // the innermost on average, not the lowest.
            groups = groups.OrderBy(gr => gr.Sum(c => { var p = Midpoint(c); return p.X * xA.X + p.Y * xA.Y + p.Z * xA.Z; }) / gr.Count).ToList();
            return groups;
        }

        /// <summary>
        /// Sorts a copy and returns the middle value. Even counts average the two middle values,
        /// e.g. [1,3,5,9] gives 4. Null or empty input gives 0.
        /// </summary>
        private static double MedianOf(List<double> vals)
        {
            if (vals == null || vals.Count == 0) return 0.0;
            var s = vals.OrderBy(v => v).ToList();
            int mid = s.Count / 2;
            return s.Count % 2 == 1 ? s[mid] : (s[mid - 1] + s[mid]) / 2.0;
        }

        private static Point3d MovePt(Point3d pt, Vector3d vec)
            => new Point3d(pt.X + vec.X, pt.Y + vec.Y, pt.Z + vec.Z);

        /// <summary>
        /// Stands in for a ray with a segment from origin of length big × |rayDir|. It returns the
        /// intersection point on the curve nearest the origin, or null when there is none. Points
        /// behind the origin are never hit because the segment starts there.
        /// </summary>
        private static Point3d? RayCurveFirstHit(RhinoCurve crv, Point3d origin, Vector3d rayDir, double big = 1e7)
        {
            var farPt = new Point3d(origin.X + rayDir.X * big, origin.Y + rayDir.Y * big, origin.Z + rayDir.Z * big);
            var ln = new RhinoLine(origin, farPt);
            var hits = RhinoIntersect.CurveLine(crv, ln, Units.TolFor(0.001), Units.TolFor(0.001));
            if (hits == null || hits.Count == 0) return null;

            (double d2, Point3d pt)? best = null;
            for (int i = 0; i < hits.Count; i++)
            {
                var hp = hits[i].PointA;
                double d2 = Math.Pow(hp.X - origin.X, 2) + Math.Pow(hp.Y - origin.Y, 2) + Math.Pow(hp.Z - origin.Z, 2);
                if (best == null || d2 < best.Value.d2) best = (d2, hp);
            }
            return best.Value.pt;
        }

        /// <summary>
        /// Builds one StandSection from a tier's lines. It computes nosing and front points,
        /// detects the work plane and rejects the tier (null) for fewer than two rows or off-plane
        /// points. It warns on rows that do not rise, applies the shared translation, and derives
        /// eye points, tread depths and risers.
        /// </summary>
        private (StandSection Tier, List<Point3d> NosingPoints, List<Point3d> EyePoints) ProcessTier(
            List<RhinoCurve> tierLines, Point3d focalPoint, string tierId,
            double eyeH, double eyeV, List<string> info, List<Warning> warnings,
            Vector3d? tAlign, RhinoCurve outlinePolyline, Vector3d? majorAxis,
            bool positionsFinal = false)
        {
            var nosingPts = new List<Point3d>();
            var treadFrontPts = new List<Point3d>();
            // Each tread resolves both ends separately, so each line costs two OutwardNormal
            // evaluations.
            foreach (var crv in tierLines) nosingPts.Add(GetNosingPoint(crv, focalPoint, outlinePolyline));
            foreach (var crv in tierLines) treadFrontPts.Add(GetTreadFrontPoint(crv, focalPoint, outlinePolyline));

            // A tier needs at least two nosing points — riser height is the
            // distance between consecutive ones, and none exists with fewer.
            if (nosingPts.Count < 2)
            {
                warnings.Add(new Warning
                {
                    level = "ERROR",
                    code = "S220",
                    message = tierId + ": only one tread line - a tier needs at least 2 steps (the riser height comes from the gap between them).",
                    context = new Dictionary<string, object> { { "tier_id", tierId }, { "rows", nosingPts.Count } }
                });
                return (null, new List<Point3d>(), new List<Point3d>());
            }

            var (plane, _upAxis, planeType, offPlanePts, planeFitFallback) =
                DetectWorkPlane(nosingPts, focalPoint, majorAxis: majorAxis);
            // The section plane keeps the work-plane axes but takes its origin at the first nosing
            // point, row 0.
            var sectionPlane = new Plane(nosingPts[0], plane.XAxis, plane.YAxis);
            if (planeFitFallback.Length > 0)
                warnings.Add(new Warning
                {
                    // A fallback still yields a usable section, so it is not an ERROR.
                    level = planeFitFallback.StartsWith("plane fit failed") ? "WARNING" : "INFO",
                    code = "S218",
                    message = tierId + ": " + planeFitFallback + ".",
                    context = new Dictionary<string, object> { { "tier_id", tierId } }
                });

            // Any off-plane nosing point rejects the whole tier. The caller logs the tier as
            // suppressed.
            if (offPlanePts.Count > 0)
            {
                double maxDev = offPlanePts.Max(x => x.Deviation);
                warnings.Add(new Warning
                {
                    level = "ERROR",
                    code = "S208",
                    message = $"{tierId}: {offPlanePts.Count} tread point(s) deviate from the fitting plane by more than {Units.Fmt(Units.L(1.0))}. " +
                              $"Ensure all tread lines are coplanar (the Focal Point height maps to the section's up axis and need not be coplanar). " +
                              $"Max deviation: {Units.Fmt(maxDev)}.",
                    context = new Dictionary<string, object>
                        { { "tier_id", tierId }, { "off_plane_count", offPlanePts.Count }, { "max_deviation_mm", Math.Round(Units.ToMm(maxDev), 3) } }
                });
                return (null, new List<Point3d>(), new List<Point3d>());
            }

            // S209 is raised for every tier that passes the checks above, reporting the classified
            // plane and up axis.
            warnings.Add(new Warning
            {
                level = "INFO",
                code = "S209",
                message = $"{tierId}: Work plane detected as {planeType}. up_axis=({_upAxis.X:F3},{_upAxis.Y:F3},{_upAxis.Z:F3}).",
                context = new Dictionary<string, object>
                    { { "tier_id", tierId }, { "plane_type", planeType } }
            });
            if (planeType == "CUSTOM")
            {
                // A CUSTOM plane is legitimate when positions are final;
                // only free-standing curves at a custom plane earn the hint.
                if (positionsFinal)
                    warnings.Add(new Warning
                    {
                        level = "INFO",
                        code = "S210",
                        message = tierId + ": Section plane follows the base line direction (non-axis-aligned).",
                        context = new Dictionary<string, object>
                            { { "tier_id", tierId }, { "plane_type", "CUSTOM" } }
                    });
                else
                    warnings.Add(new Warning
                    {
                        level = "HINT",
                        code = "S210",
                        message = tierId + ": Custom (non-axis-aligned) work plane detected. Verify that the input geometry is intentionally on this plane.",
                        context = new Dictionary<string, object>
                            { { "tier_id", tierId }, { "plane_type", "CUSTOM" } }
                    });
            }

            // Counts steps whose rise along the up axis is zero or negative and keeps the most
            // negative one. For example, rises 150, −20, 0 give 2 flat rows, the worst being −20
            // at row 1→2.
            int flatRows = 0, flatWorstRow = -1;
            double flatWorstRiser = double.PositiveInfinity;
            for (int i = 0; i < nosingPts.Count - 1; i++)
            {
                var d = new Vector3d(nosingPts[i + 1].X - nosingPts[i].X,
                                     nosingPts[i + 1].Y - nosingPts[i].Y,
                                     nosingPts[i + 1].Z - nosingPts[i].Z);
                double rs = d.X * _upAxis.X + d.Y * _upAxis.Y + d.Z * _upAxis.Z;
                if (rs <= 0) { flatRows++; if (rs < flatWorstRiser) { flatWorstRiser = rs; flatWorstRow = i; } }
            }
            if (flatRows > 0)
                warnings.Add(new Warning
                {
                    level = "WARNING",
                    code = "S207",
                    message = $"{tierId}: {flatRows} row step(s) do not rise after auto-sort " +
                              $"(worst {Units.Fmt(flatWorstRiser)} at row {flatWorstRow}->{flatWorstRow + 1}). " +
                              "Input geometry may be non-planar or the focal position wrong.",
                    context = new Dictionary<string, object>
                    {
                        { "tier_id", tierId }, { "flat_rows", flatRows },
                        { "worst_row", flatWorstRow }, { "worst_riser_mm", Math.Round(Units.ToMm(flatWorstRiser), 3) }
                    }
                });

            // The shared vector moves every nosing and front point. The section plane is
            // re-anchored at the moved first nosing. A pure translation leaves the differences
            // used for risers unchanged.
            if (tAlign.HasValue)
            {
                nosingPts = nosingPts.Select(p => MovePt(p, tAlign.Value)).ToList();
                treadFrontPts = treadFrontPts.Select(p => MovePt(p, tAlign.Value)).ToList();
                sectionPlane = new Plane(nosingPts[0], sectionPlane.XAxis, sectionPlane.YAxis);
            }

            // The transform maps the section plane onto world ZX, so downstream code can lay the
            // section flat in a fixed frame.
            var erectedPlane = Plane.WorldZX;
            var tToErected = Transform.PlaneToPlane(sectionPlane, erectedPlane);

            // Eye points are computed after the shift, so they follow the aligned nosing points.
            var eyePoints = nosingPts.Select(np => ComputeEyePoint(np, sectionPlane, eyeH, eyeV)).ToList();
            // Tread depth is the full curve length, not the end-to-end distance. The core's
            // front-point report compares the two.
            var treadDepths = tierLines.Select(crv => crv.GetLength()).ToList();

            // Riser heights uses _upAxis (sort axis)
            var riserHeights = new List<double?>();
            // Each riser is the height difference to the next row along the up axis. The last row
            // has no next row and gets null.
            for (int i = 0; i < nosingPts.Count - 1; i++)
            {
                var diff = new Vector3d(nosingPts[i+1].X - nosingPts[i].X, nosingPts[i+1].Y - nosingPts[i].Y, nosingPts[i+1].Z - nosingPts[i].Z);
                riserHeights.Add(diff.X*_upAxis.X + diff.Y*_upAxis.Y + diff.Z*_upAxis.Z);
            }
            riserHeights.Add(null);

            // Riser and depth values are rounded to 6 decimals. Each row keeps its sorted index
            // and the tier id as its label.
            var rows = new List<Row>();
            for (int i = 0; i < nosingPts.Count; i++)
            {
                var rh = riserHeights[i];
                rows.Add(new Row
                {
                    index = i,
                    nosing_point = nosingPts[i],
                    eye_point = eyePoints[i],
                    tread_front_point = treadFrontPts[i],
                    tread_depth = Math.Round(treadDepths[i], 6),
                    riser_height = rh.HasValue ? (double?)Math.Round(rh.Value, 6) : null,
                    tier_label = tierId
                });
            }

            // The metadata keys tier_id and plane_type are read back by the core's summary and by
            // RunSection002's profile loop.
            var section = new StandSection
            {
                rows = rows,
                section_plane = sectionPlane,
                focal_curve = SectionBehavior.FromPoint(focalPoint),
                erected_plane = erectedPlane,
                transform_to_erected = tToErected,
                metadata = new Dictionary<string, string>
                {
                    { "spec_version", "v0.3.3" },
                    { "producer_component", "STD-SECTION-002" },
                    { "tier_id", tierId },
                    { "plane_type", planeType }
                }
            };

            return (section, nosingPts, eyePoints);
        }

        /// <summary>
        /// Computes the translation that moves tier 0's first front point onto the outline. It
        /// casts backward along the travel direction from front to nosing, then drops the
        /// translation's up component so heights stay as drawn. Returns null when there is no
        /// outline.
        /// </summary>
        private Vector3d? ComputeStartlineTAlign(List<RhinoCurve> tier0Lines, Point3d focalPoint,
            RhinoCurve outlinePolyline, List<string> info, List<Warning> warnings, Vector3d? majorAxis)
        {
            if (outlinePolyline == null)
            {
                info.Add("Outline: Base Line missing - alignment skipped (focal fixed).");
                return null;
            }

            // The up axis is taken from tier 0's own nosing points, the same way ProcessTier
            // derives it.
            var nosing = tier0Lines.Select(c => GetNosingPoint(c, focalPoint, outlinePolyline)).ToList();
            var (_, upAxis, _, _, _) = DetectWorkPlane(nosing, focalPoint, majorAxis: majorAxis);

            var focusPt = GetTreadFrontPoint(tier0Lines[0], focalPoint, outlinePolyline);
            var firstNos = nosing[0];
            // The travel direction runs from the first tread's front to its nosing. When the two
            // coincide, the vector stays zero and the ray degenerates to a point.
            var travelDir = new Vector3d(firstNos.X - focusPt.X, firstNos.Y - focusPt.Y, firstNos.Z - focusPt.Z);
            if (travelDir.Length > 1e-9) travelDir.Unitize();

            // The ray goes opposite to travel, i.e. from the front point backward, so it hits the
            // outline behind the first row.
            var rayDir = new Vector3d(-travelDir.X, -travelDir.Y, -travelDir.Z);

            var rayHit = RayCurveFirstHit(outlinePolyline, focusPt, rayDir);
            Point3d outlinePt;
            if (rayHit == null)
            {
                // Travel axis misses the outline - fall back to the nearest point.
                info.Add("Startline: travel-axis ray missed the outline - ClosestPoint fallback.");
                warnings.Add(new Warning
                {
                    level = "WARNING",
                    code = "S215",
                    message = "Startline alignment ray missed Base Line; the nearest point is used instead, so the whole tier may be shifted sideways. Check that Base Line surrounds the tread lines."
                });
                // Without a ray hit, the nearest outline point is used. If even that fails, the
                // outline start point is used.
                outlinePt = outlinePolyline.ClosestPoint(focusPt, out double t) ? outlinePolyline.PointAt(t) : outlinePolyline.PointAtStart;
            }
            else
            {
                outlinePt = rayHit.Value;
            }

            // Subtracting the projection on the up axis keeps only the in-plane part of the move.
            // For a unit up axis, verticalCheck is then just rounding residue, compared against
            // Units.Tol.
            var targetVec = new Vector3d(outlinePt.X - focusPt.X, outlinePt.Y - focusPt.Y, outlinePt.Z - focusPt.Z);
            double projected = targetVec.X * upAxis.X + targetVec.Y * upAxis.Y + targetVec.Z * upAxis.Z;
            var alignVec = new Vector3d(targetVec.X - upAxis.X * projected, targetVec.Y - upAxis.Y * projected, targetVec.Z - upAxis.Z * projected);
            double verticalCheck = alignVec.X * upAxis.X + alignVec.Y * upAxis.Y + alignVec.Z * upAxis.Z;

            if (Math.Abs(verticalCheck) > Units.Tol)
            {
                warnings.Add(new Warning
                {
                    level = "WARNING",
                    code = "S211",
                    message = $"Startline alignment up-component {Units.FmtPair(verticalCheck, Units.Tol).Item1} exceeds the document tolerance ({Units.FmtPair(verticalCheck, Units.Tol).Item2}) - section height may not be preserved. Check that the section and Base Line frames agree.",
                    context = new Dictionary<string, object> { { "align_up_mm", Math.Round(Units.ToMm(verticalCheck), 4) } }
                });
            }

            info.Add($"Startline: aligned (shared T_align=({alignVec.X:F2},{alignVec.Y:F2},{alignVec.Z:F2}), up-comp={verticalCheck:F4}{Units.Label}, height preserved, focal fixed).");
            return alignVec;
        }

        /// <summary>
        /// Shifts the whole section along the up axis so the first tread's
        /// projected height above the field centre line equals <paramref name="firstTreadHeight"/>.
        /// </summary>
        private Vector3d ComputeFirstTreadHeightShift(List<RhinoCurve> tier0Lines, Point3d focalPoint,
            RhinoCurve outlinePolyline, Vector3d? baseAlign, double firstTreadHeight, Vector3d? majorAxis,
            Point3d? refOrigin,
            List<string> info)
        {
            // A missing base alignment is treated as zero, and a missing reference origin as the
            // world origin.
            var align = baseAlign ?? new Vector3d(0, 0, 0);
            var refPt = refOrigin ?? new Point3d(0, 0, 0);

            var nosingPts = tier0Lines.Select(c => GetNosingPoint(c, focalPoint, outlinePolyline)).ToList();
            var (_, up, _, _, _) = DetectWorkPlane(nosingPts, focalPoint, majorAxis: majorAxis);

            var firstTreadFront = GetTreadFrontPoint(tier0Lines[0], focalPoint, outlinePolyline);
            // The first front point is taken after the base alignment and relative to the
            // reference origin, so its height is measured from the field centre.
            var shiftedFront = new Point3d(
                firstTreadFront.X + align.X - refPt.X,
                firstTreadFront.Y + align.Y - refPt.Y,
                firstTreadFront.Z + align.Z - refPt.Z);

            // rawH is that point's height along the up axis. For example, a target of 500 with
            // rawH 320 gives delta 180, which is added along up.
            double rawH = shiftedFront.X * up.X + shiftedFront.Y * up.Y + shiftedFront.Z * up.Z;
            double delta = firstTreadHeight - rawH;

            // The result replaces the shared vector: base alignment plus the vertical correction,
            // applied to every tier alike.
            var total = new Vector3d(align.X + up.X * delta, align.Y + up.Y * delta, align.Z + up.Z * delta);
            info.Add($"First tread height: target={firstTreadHeight:F2}{Units.Label} from field-center line (current={rawH:F2}, delta={delta:F2}{Units.Label} along up=({up.X:F3},{up.Y:F3},{up.Z:F3}), ref=({refPt.X:F1},{refPt.Y:F1},{refPt.Z:F1})).");
            return total;
        }

        /// <summary>
        /// Chooses the focal point, optionally rotates the tread lines, checks inputs and splits
        /// them into tiers. It then builds one shared translation from tier 0 and processes each
        /// tier. Tiers with any validation ERROR are dropped. Info and warnings collect the trace.
        /// </summary>
        private (List<StandSection> Tiers, List<Point3d> NosingPts, List<Point3d> EyePts,
                 List<string> Info, List<Warning> Warnings) RunSection002Core(
            List<RhinoCurve> treadLines,
            Point3d? focalPointIn,
            double eyeH,
            double eyeV,
            FieldInfo fieldInfo,
            RhinoCurve outlinePolyline,
            double? firstTreadHeight,
            bool positionsFinal = false)
        {
            var warnings = new List<Warning>();
            var info = new List<string>();

            long t0 = Stopwatch.GetTimestamp();
            // A manually supplied focal point takes precedence over the one in FieldInfo.
            Point3d? focalPoint = focalPointIn;
            if (focalPoint.HasValue) info.Add("Focal source: manual focal_point.");
            else if (fieldInfo != null && fieldInfo.focal_point.HasValue)
            {
                focalPoint = fieldInfo.focal_point;
                info.Add("Focal source: FieldInfo (pos=" + fieldInfo.focal_position + ").");
            }
            // A custom field and the table path hand lines that are used as
            // drawn, so the usual base-line rotation is off for them.
            bool isCustomField = (fieldInfo != null && fieldInfo.source == "custom");
            // A custom field never supplies a major axis. This turns off rotation, tread-axis
            // sorting and major-axis plane orientation for all later steps.
            Vector3d? majorAxis = (fieldInfo == null || isCustomField) ? (Vector3d?)null : fieldInfo.base_major_axis;

            if (positionsFinal)
                info.Add("Tread rotation: off (positions final - table path).");
            else if (isCustomField)
                info.Add("Tread rotation: off (custom field - lines used as drawn).");
            else if (majorAxis.HasValue && majorAxis.Value.IsValid)
            {
                // A backwards major axis turns every tread by more than 90°
                // about the field origin, so the stand lands on the far side
                // of the field. Most often this is the symptom of a curve wired
                // in with the wrong start/end, so it's reported as its own signal.
                var mAxis = majorAxis.Value;
                Point3d rotOrigin = fieldInfo != null ? fieldInfo.base_plane.Origin : new Point3d(0, 0, 0);
                // θ is the major axis angle from world X; lines turn by θ about the Z axis through
                // the field origin. For example, axis (0,1) gives 90°, while (−1,0) gives 180°,
                // which exceeds π/2 and raises S217.
                double theta = Math.Atan2(mAxis.Y, mAxis.X);
                if (Math.Abs(theta) > 1e-6)
                {
                    var rt = Transform.Rotation(theta, Vector3d.ZAxis, rotOrigin);
                    var newLines = new List<RhinoCurve>();
                    foreach (var crv in treadLines)
                    {
                        // Null or invalid curves are passed through unrotated. The S203 check
                        // below then stops the run on them.
                        if (crv != null && crv.IsValid)
                        {
                            // The curves are duplicated first, so the caller's curves are never
                            // transformed.
                            var dup = crv.DuplicateCurve();
                            dup.Transform(rt);
                            newLines.Add(dup);
                        }
                        else newLines.Add(crv);
                    }
                    treadLines = newLines;
                    info.Add($"Tread rotation: applied θ={theta * 180.0 / Math.PI:F4}° about field origin ({rotOrigin.X:F1}, {rotOrigin.Y:F1}).");

                    if (Math.Abs(theta) > Math.PI / 2)
                    {
                        // The field's long axis (the stair direction) is backwards:
                        // the stand lands on the opposite side of the field.
                        warnings.Add(new Warning
                        {
                            level = "WARNING",
                            code = "S217",
                            message =
                                $"The field's long axis points backwards, so every tread line was turned {Math.Abs(theta) * 180.0 / Math.PI:F0}° about the field origin - the stand comes out on the " +
                                "opposite side of the field from where you drew it. If that is not what you wanted, the curve you wired as the field outline most likely runs the other way: check it with the Rhino Dir command and flip it.",
                            context = new Dictionary<string, object>
                                { { "theta_deg", Math.Round(theta * 180.0 / Math.PI, 3) }, { "field_origin", $"({rotOrigin.X:F1}, {rotOrigin.Y:F1})" } }
                        });
                    }
                }
                else info.Add("Tread rotation: theta ~ 0 - skipped (field not rotated).");
            }
            else info.Add("Tread rotation: off (no major_axis).");

            _tkRot += Stopwatch.GetTimestamp() - t0;

            // The empty and focal checks happen after rotation. Either one returns empty results
            // and skips all later stages.
            if (treadLines.Count == 0)
            {
                warnings.Add(new Warning { level = "ERROR", code = "S201", message = "Tread Lines is empty. Draw one line per step and wire them in." });
                return (new List<StandSection>(), new List<Point3d>(), new List<Point3d>(), info, warnings);
            }
            if (focalPoint == null)
            {
                warnings.Add(new Warning { level = "ERROR", code = "S202", message = "No focal point. Wire Field Info (from Field) or a Focal Point." });
                return (new List<StandSection>(), new List<Point3d>(), new List<Point3d>(), info, warnings);
            }

            // The first null or invalid line aborts the run; later lines are not checked.
            for (int i = 0; i < treadLines.Count; i++)
            {
                if (treadLines[i] == null || !treadLines[i].IsValid)
                {
                    warnings.Add(new Warning { level = "ERROR", code = "S203", message = $"Tread line {i} is missing or not a valid curve.",
                        context = new Dictionary<string, object> { { "index", i } } });
                    return (new List<StandSection>(), new List<Point3d>(), new List<Point3d>(), info, warnings);
                }
            }

            var fp = focalPoint.Value;
            // Only a closed outline is probed here. S216 warns that OutwardNormal will fall back
            // to the focal point as its inside reference.
            if (outlinePolyline != null && outlinePolyline.IsClosed)
            {
                AreaMassProperties amp = null;
                try { amp = AreaMassProperties.Compute(outlinePolyline); } catch { amp = null; }

                if (amp == null)
                {
                    warnings.Add(new Warning
                    {
                        level = "WARNING",
                        code = "S216",
                        message = "Base Line area could not be computed, so the inside reference falls back to the focal point - nosing/front points of every row may be swapped."
                    });
                }
            }

            t0 = Stopwatch.GetTimestamp();
            // Passing 0.0 always selects the automatic threshold. The tread-axis argument is the
            // same major axis used for rotation.
            var tierGroups = SortAndSplitTreads(treadLines, fp, outlinePolyline, 0.0,
                majorAxis, out double tierUsedThreshold, out double tierMedianGap);
            _tkSplit += Stopwatch.GetTimestamp() - t0;
            string tierInfo = $"tier_split: threshold={tierUsedThreshold:F0}{Units.Label} (AUTO, median row gap {tierMedianGap:F0}{Units.Label})" +
                              $" -> tiers={tierGroups.Count} [rows/tier: {string.Join(",", tierGroups.Select(g => g.Count))}]";
            info.Add(tierInfo);
            warnings.Add(new Warning
            {
                level = "INFO",
                code = "S212",
                message = tierInfo,
                context = new Dictionary<string, object>
                    { { "threshold_mm", Math.Round(Units.ToMm(tierUsedThreshold), 1) }, { "median_gap_mm", Math.Round(Units.ToMm(tierMedianGap), 1) },
                      { "tier_count", tierGroups.Count }, { "rows_per_tier", tierGroups.Select(g => g.Count).ToList() } }
            });
            // The single-tier hint needs a nonzero median gap, which means at least two lines at
            // different heights. It is skipped on the table path.
            if (!positionsFinal && tierGroups.Count == 1 && tierMedianGap > 0)
                warnings.Add(new Warning
                {
                    level = "HINT",
                    code = "S213",
                    message = $"Single tier detected - no vertical gap reached {Units.Fmt(tierUsedThreshold)}." +
                              $" If multiple tiers were intended, increase the gap between them to >= {Units.Fmt(tierUsedThreshold)}.",
                    context = new Dictionary<string, object> { { "threshold_mm", Math.Round(Units.ToMm(tierUsedThreshold), 1) } }
                });

            t0 = Stopwatch.GetTimestamp();
            Vector3d? sharedTAlign = null;
            // Alignment is computed from tier 0 only and then applied unchanged to every tier, so
            // all tiers move together.
            if (positionsFinal)
                info.Add("Startline: alignment off (positions final - table path).");
            else if (outlinePolyline != null)
                sharedTAlign = ComputeStartlineTAlign(tierGroups[0], fp, outlinePolyline, info, warnings, majorAxis);
            else
            {
                info.Add("Outline: not connected - focal-only (no alignment).");
                warnings.Add(new Warning
                {
                    level = "WARNING",
                    code = "S214",
                    message = "Base Line is not connected, so startline alignment is skipped and the section keeps its drawn position in plan. Wire Base Line from Axis."
                });
            }

            // The first tread height works even on the table path and without an outline. It adds
            // its vertical correction on top of any startline vector.
            if (firstTreadHeight.HasValue)
            {
                // The field base-plane origin is the height reference. Without field info,
                // ComputeFirstTreadHeightShift falls back to the world origin.
                var refOrigin = fieldInfo != null ? (Point3d?)fieldInfo.base_plane.Origin : null;
                sharedTAlign = ComputeFirstTreadHeightShift(tierGroups[0], fp, outlinePolyline, sharedTAlign,
                    firstTreadHeight.Value, majorAxis, refOrigin, info);
            }
            _tkAlign += Stopwatch.GetTimestamp() - t0;

            var sections = new List<StandSection>();
            var allNosing = new List<Point3d>();
            var allEyes = new List<Point3d>();
            for (int tierI = 0; tierI < tierGroups.Count; tierI++)
            {
                string tierId = $"tier_{tierI}";
                t0 = Stopwatch.GetTimestamp();
                var (tier, nosingPts, eyePts) = ProcessTier(tierGroups[tierI], fp, tierId, eyeH, eyeV, info, warnings, sharedTAlign, outlinePolyline, majorAxis,
                    positionsFinal);
                _tkTiers += Stopwatch.GetTimestamp() - t0;
                // A null tier comes only from ProcessTier's S220 or S208 rejection.
                if (tier == null)
                    info.Add("[ERROR] " + tierId + " suppressed — S208 coplanar check failed or S220 single tread line");
                else
                {
                    t0 = Stopwatch.GetTimestamp();
                    // Validation warnings are always kept. Only ERROR-level ones decide whether
                    // the tier survives.
                    var tierWarnings = SectionBehavior.Validate(tier);
                    _tkValid += Stopwatch.GetTimestamp() - t0;
                    warnings.AddRange(tierWarnings);
                    var errors = tierWarnings.Where(w => w.level == "ERROR").ToList();
                    // Tiers with any validation ERROR are dropped. Their points are also kept out
                    // of the combined nosing and eye lists.
                    if (errors.Count == 0) { sections.Add(tier); allNosing.AddRange(nosingPts); allEyes.AddRange(eyePts); }
                    else info.Add("[ERROR] " + tierId + " suppressed — validation errors: " + string.Join(", ", errors.Select(w => w.code)));
                }
            }

            // The summary counts ERROR and WARNING levels only. They include errors from
            // suppressed tiers, so the status can be ERROR while some sections remain.
            int totalErrors = warnings.Count(w => w.level == "ERROR");
            int totalWarnings = warnings.Count(w => w.level == "WARNING");
            info.Add("STD-SECTION-002 Curve Input Section");
            info.Add($"Tiers found: {tierGroups.Count}  Valid sections: {sections.Count}");
            foreach (var t in sections)
            {
                var o = t.section_plane.Origin;
                string tid = t.metadata.TryGetValue("tier_id", out var tv) ? tv : "?";
                string pt = t.metadata.TryGetValue("plane_type", out var pv) ? pv : "?";
                var depths = t.rows.Select(r => r.tread_depth).ToList();
                var risers = t.rows.Select(r => r.riser_height.HasValue ? r.riser_height.Value.ToString("F1") : "N/A").ToList();

                info.Add($"--- {tid} [{pt}] ---");
                info.Add($"  Row count: {t.rows.Count}");
                info.Add($"  Section plane origin: ({o.X:F1}, {o.Y:F1}, {o.Z:F1})");
                info.Add($"  Tread depths: {string.Join(", ", depths.Select(td => td.GetValueOrDefault().ToString("F1")))} {Units.Label}");
                info.Add($"  Riser heights: {string.Join(", ", risers)} {Units.Label}");

                // Count and max verification for Tread Front Points
                int frontCount = 0;
                double frontMaxErr = 0.0;
                foreach (var r in t.rows)
                {
                    if (r.tread_front_point.HasValue && r.tread_depth.HasValue)
                    {
                        double dx = r.tread_front_point.Value.DistanceTo(r.nosing_point);
                        double err = Math.Abs(dx - r.tread_depth.Value);
                        frontMaxErr = Math.Max(frontMaxErr, err);
                        frontCount++;
                    }
                }
                info.Add($"  Tread front pts: {frontCount}/{t.rows.Count} set, max |front-nosing - tread_depth| = {frontMaxErr:F4} {Units.Label}");
            }

            info.Add($"Warnings: {totalWarnings}  Errors: {totalErrors}");
            // OK needs both zero errors and at least one surviving section.
            info.Add(totalErrors == 0 && sections.Count > 0 ? "Status: OK" : "Status: ERROR");

            return (sections, allNosing, allEyes, info, warnings);
        }
    }
}
