/*
 * Turns user-drawn axis curves into numbered axis points and upright planes along a start line,
 * then packs them into an Axis along with a path polyline and a list of warnings. RunCustomAxis
 * picks the start line and a field center, then tests each curve against the start line. A curve
 * that crosses it gives one axis per crossing. A curve that misses is extended, and the crossing
 * nearest the drawn curve is used. AddAxis turns each crossing into an outward-facing plane
 * record. The records are then sorted, rotated, checked for duplicates and turn-limited before the
 * warnings are written. One RunState, passed by ref, carries counters and shared geometry through
 * the helpers; toPlan, outlinePlan and extLen must be set before CrossesInPlan or CountMiss runs.
 */
using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Antlion.Logic;

/// <summary>
/// Each curve is crossed with the start line; the axis plane at each
/// crossing takes its direction from the curve's own tangent, turned to
/// point away from the field center. Point z follows the height where
/// that curve met the line.
/// </summary>
public class CustomAxisLogic
{
    /// <summary>
    /// Tag written into axMethods for every kept point and into Axis.method.
    /// </summary>
    private const string Method = "CUSTOM";

    // Chord turn (degrees) above which an axis point counts as sitting on
    // a bend of the start line and takes the bend's miter direction.
    private const double StraightTurnDeg = 1.0;

    // Sample points along the start line for its centroid.
    private const int CentroidSamples = 200;

    // Intersection tolerance, scaled to the document units.
    private static double ITol => Units.TolFor(0.001);

    /// <summary>
    /// Gap between an extended curve's crossing and the drawn curve above which the axis is flagged
    /// "far" and reported under AC06.
    /// </summary>
    private static double SnapWarnTol => Units.L(1.0);

    /// <summary>
    /// Serves two checks: curves shorter than this count as zero-length, and points closer than
    /// this to an earlier point count as duplicates.
    /// </summary>
    private static double DupTol => Units.L(1.0);

    /// <summary>
    /// Appends one warning to the run's list, so the order of calls is the order the caller sees.
    /// </summary>
    private static void AddWarning(
        string level,
        string code,
        string msg,
        ref RunState a)
    {
        a.warnings.Add(
            new Warning
            {
                level = level,
                code = code,
                message = msg
            });
    }

    /// <summary>
    /// Registers one axis at a crossing. Returns false when no horizontal
    /// direction can be found for it.
    /// </summary>
    private static bool AddAxis(
        Point3d pt,
        double tOut,
        Vector3d tan,
        bool far,
        ref RunState a)
    {
        // Only the plan part of the tangent is used, so every plane built below is upright
        // whatever the curve's slope.
        double tx = tan.X;
        double ty = tan.Y;
        double tanLen = Math.Sqrt(
            (tx * tx) + (ty * ty));
        if (tanLen < 1e-9)
        {
            // Vertical tangent: no horizontal direction. Radial fallback.
            tx = pt.X - a.ox;
            // The radial vector from the field center stands in for the tangent; it already points
            // outward, so the flip test below keeps it as is.
            ty = pt.Y - a.oy;
            tanLen = Math.Sqrt(
                (tx * tx) + (ty * ty));
            if (tanLen < 1e-9)
            {
                // Point on the center axis: nothing to aim at. Skipped
                // (not silently dropped); counted and reported.
                a.nDegenerate++;
                return false;
            }
            // Counts only fallbacks that produced a usable direction; the degenerate case above
            // returns before reaching this.
            a.nRadialFb++;
        }
        // Unit direction from here on, so proj below is the radial length times the cosine of the
        // angle to the radius.
        tx /= tanLen;
        ty /= tanLen;
        double rx = pt.X - a.ox;
        double ry = pt.Y - a.oy;
        double rLen = Math.Sqrt(
            (rx * rx) + (ry * ry));
        // Sign of proj tells inward from outward, e.g. center (0,0), point (10,0), tangent (-1,0)
        // gives proj -10, so the direction flips to (1,0).
        double proj = (tx * rx) + (ty * ry);
        // Orient AWAY from the field center. At the center itself or
        // when the curve runs sideways to it, keep the drawn direction
        // and count the plane as undecided.
        if (rLen < 1e-9 || Math.Abs(proj) < 0.001 * rLen)
        {
            // The 0.001 ratio means cos(angle) under 0.001, i.e. the direction lies within about
            // 0.06 deg of square to the radius.
            a.nUndecided++;
        }
        else
        {
            if (proj < 0.0)
            {
                tx = -tx;
                ty = -ty;
            }
        }
        // Z is zeroed so the plane's X axis is horizontal even when the point is raised.
        Vector3d dir = new(tx, ty, 0.0);
        // X axis is the outward direction and Y is world up, so the plane stands vertically,
        // facing along the start line.
        Plane pl = new(
            pt,
            dir,
            new Vector3d(0.0, 0.0, 1.0));
        // Guide line runs guideLength outward at the crossing's height; it is the curve later
        // returned for this axis.
        Point3d pg = new(
            pt.X + (dir.X * a.guideLength),
            pt.Y + (dir.Y * a.guideLength),
            pt.Z);
        // Bearing of the plane's X axis in degrees from Atan2, range -180..180, e.g. X axis (0,-1)
        // gives -90.
        double ang = Math.Atan2(
            pl.XAxis.Y,
            pl.XAxis.X) * 180.0 / Math.PI;
        // Record key U is the start-line parameter and is the sort key later; negative bearings
        // are moved into 0..360, so -90 is stored as 270.
        a.recs.Add(
            (
                tOut,
                pt,
                pl,
                new LineCurve(
                    new Line(pt, pg)),
                (ang < 0.0)
                    ? (ang + 360.0)
                    : ang,
                far
            ));
        return true;
    }

    /// <summary>
    /// Does this axis curve, flattened to plan and extended at both ends,
    /// cross the start line in plan?
    /// </summary>
    private static bool CrossesInPlan(
        Curve ac,
        ref RunState a)
    {
        // Works on a copy so flattening does not change the caller's curve.
        Curve c = ac.DuplicateCurve();
        // A failed flattening is treated as no plan crossing.
        if (!c.Transform(a.toPlan))
        {
            return false;
        }
        // Extending both ends by the start line's bounding-box diagonal lets a straight extension
        // reach across the whole line; if Extend returns null, the flattened curve is tested
        // unextended.
        Curve far = c.Extend(
            CurveEnd.Both,
            a.extLen,
            CurveExtensionStyle.Line) 
                ?? c;
        // Both curves are flat at z 0 here, so a hit means the curve meets the start line in plan
        // only.
        CurveIntersections xs = Intersection.CurveCurve(
            far,
            a.outlinePlan,
            ITol,
            ITol);
        return xs != null
            && xs.Count > 0;
    }

    /// <summary>
    /// Classifies a curve that meets the start line nowhere, for the
    /// warning breakdown.
    /// </summary>
    private static void CountMiss(
        Curve ac,
        ref RunState a)
    {
        // Three buckets: crosses in plan at another height, passes beyond the ends of an open
        // line, or never aims at the line at all.
        if (CrossesInPlan(ac, ref a))
        {
            // Crosses the start line in plan but is drawn at another
            // height.
            a.nNoAimHeight++;
        }
        else if (!(a.outline.IsClosed || ac.IsClosed))
        {
            // Only when both the start line and the curve are open; if either is closed the miss
            // counts under nNoAim instead.
            a.nBeyondEnd++;
        }
        else
        {
            a.nNoAim++;
        }
    }

    /// <summary>
    /// Returns the built Axis, parallel lists of points, planes, guide curves and method tags, the
    /// warnings and the path. On any ERROR the axis and path are null and the lists are empty,
    /// while the warnings are still returned.
    /// </summary>
    public static (
        Axis axis,
        List<Point3d> points,
        List<Plane> planes,
        List<Curve> curves,
        List<string> methods,
        List<Warning> warnings,
        Curve outline) RunCustomAxis(
            StartLine startline,
            Curve startLineCurve,
            List<Curve> axisCurvesIn,
            double guideLengthIn)
    {
        // Default zeroes every counter and leaves the lists, transform and curves unset until
        // assigned below.
        RunState a = default;
        a.outline = startLineCurve;
        // A null curve list is treated as empty and ends in AC02.
        List<Curve> axisCurves = axisCurvesIn ?? new List<Curve>();
        // A guide length of zero or below falls back to Units.Norm(5000.0, 200.0).
        a.guideLength = (guideLengthIn > 0.0) ? guideLengthIn : Units.Norm(5000.0, 200.0);
        if (startline != null && startline.curve != null)
        {
            // A start line object with a curve takes precedence over the loose startLineCurve
            // input.
            a.outline = startline.curve;
        }
        a.warnings = new();
        // The start line is read whichever way the user drew it: a
        // clockwise outline is reversed to counter-clockwise.
        if (a.outline != null)
        {
            // The returned curve replaces the outline; only the reversed flag decides whether the
            // AC19 note is added.
            a.outline = Axis002Logic.NormalizeClosedCcw(
                a.outline,
                out bool reversed);
            if (reversed)
            {
                AddWarning(
                    "INFO",
                    "AC19",
                    "Start line was drawn clockwise - reversed to "
                        + "counter-clockwise so axis numbers run the same "
                        + "way as preset fields.",
                    ref a);
            }
        }

        List<Point3d> axPoints = new();
        List<Plane> axPlanes = new();
        List<Curve> axCurves = new();
        List<string> axMethods = new();
        Axis axis = null;
        Curve path = null;

        if (a.outline == null)
        {
            // Early exits return empty lists and a null axis and path, together with the warnings
            // gathered so far.
            AddWarning("ERROR", "AC01", "No start line - wire Start Line (or Start Line Curve).", ref a);
            return (axis, axPoints, axPlanes, axCurves, axMethods, a.warnings, path);
        }
        if (axisCurves.Count == 0)
        {
            AddWarning(
                "ERROR",
                "AC02",
                "Axis Curves is empty - draw axis curves crossing the start line.",
                ref a);
            return (axis, axPoints, axPlanes, axCurves, axMethods, a.warnings, path);
        }

        // Directions are judged from the field center: the start line's
        // base plane origin when valid, else the start line's centroid.

        // Centroid of the start line, sampled along it.
        double ocx = 0.0;
        double ocy = 0.0;
        // Points from equal-length division give a centroid weighted by arc length rather than by
        // control points; only X and Y are summed.
        double[] sampleTs = a.outline.DivideByCount(
            CentroidSamples,
            includeEnds: true);
        if (sampleTs != null
            && sampleTs.Length > 0)
        {
            foreach (double st in sampleTs)
            {
                Point3d sp = a.outline.PointAt(st);
                ocx += sp.X;
                ocy += sp.Y;
            }
            ocx /= sampleTs.Length;
            ocy /= sampleTs.Length;
        }
        else
        {
            // When division yields nothing, the start point serves as the center.
            Point3d sp0 = a.outline.PointAtStart;
            ocx = sp0.X;
            ocy = sp0.Y;
        }

        // Corner markers; custom axes mark none.
        List<bool> cnFlags = new();
        // Base plane from the start line when valid, else a world-aligned
        // plane at the centroid.
        Plane basePl =
            startline != null && startline.base_plane.IsValid
                ? Axis002Logic.NormalizeStartFrame(
                    startline.base_plane)
                : new Plane(
                    new Point3d(ocx, ocy, 0.0),
                    Vector3d.ZAxis);
        // Centroid first, replaced by the base-plane origin when a valid field plane exists;
        // AddAxis and the chord helpers read ox and oy.
        a.ox = ocx;
        a.oy = ocy;
        // Same test that chose basePl above; it also sets AC18 to HINT when true and WARNING when
        // false.
        bool hasField =
            startline != null
            && startline.base_plane.IsValid;
        if (hasField)
        {
            a.ox = basePl.Origin.X;
            a.oy = basePl.Origin.Y;
        }
        a.nUndecided = 0;
        // nReported counts every curve that produced no axis, including beyond-end misses, which
        // are subtracted again before AC12.
        int nReported = 0;
        int nNull = 0;
        a.nNoAim = 0;
        a.nNoAimHeight = 0;
        a.nBeyondEnd = 0;
        a.nDegenerate = 0;
        int nZeroLength = 0;
        int nAhead = 0;
        int nSnap = 0;
        double snapMax = 0.0;
        int nMultiCross = 0;
        int nMultiCrossAxes = 0;
        a.nRadialFb = 0;
        int nDup = 0;
        // Extension length used both for snapping misses and for the plan test.
        a.extLen = a.outline.GetBoundingBox(
            accurate: true).Diagonal.Length;
        a.recs = new();
        // Projection to world XY drops Z; outlinePlan must exist before any CountMiss call in the
        // loop.
        a.toPlan = Transform.PlanarProjection(
            Plane.WorldXY);
        a.outlinePlan = a.outline.DuplicateCurve();
        a.outlinePlan.Transform(
            a.toPlan);
        for (int k = 0;
            k < axisCurves.Count;
            k++)
        {
            Curve c0 = axisCurves[k];
            if (c0 == null)
            {
                nNull++;
                nReported++;
                continue;
            }
            // Zero-length drawing (a point, not a curve): no direction to
            // use. Skip it.
            if (c0.GetLength() < DupTol)
            {
                nZeroLength++;
                nReported++;
                continue;
            }
            // Direct 3D crossing of the drawn curve with the start line; the same tolerance serves
            // as point and overlap tolerance.
            CurveIntersections xs = Intersection.CurveCurve(
                c0,
                a.outline,
                ITol,
                ITol);
            if (xs != null
                && xs.Count > 0)
            {
                int nAccepted = 0;
                for (int xi = 0; xi < xs.Count; xi++)
                {
                    // PointA lies on the axis curve, and ParameterB is the start-line parameter
                    // used as the sort key; the tangent is taken on the drawn curve at the
                    // crossing.
                    if (AddAxis(
                            xs[xi].PointA,
                            xs[xi].ParameterB,
                            c0.TangentAt(
                                xs[xi].ParameterA),
                            false,
                            ref a))
                    {
                        nAccepted++;
                    }
                }
                // A curve whose every crossing was rejected by AddAxis is counted once as skipped.
                if (nAccepted == 0)
                {
                    nReported++;
                    continue;
                }
                // nMultiCrossAxes adds all crossings of the curve, so two curves crossing three times
                // each report 6 axes.
                if (xs.Count > 1)
                {
                    // Counted from xs.Count, so crossings rejected by AddAxis are still included.
                    nMultiCross++;
                    nMultiCrossAxes += xs.Count;
                }
                // Direct crossings never fall through to the extension path.
                continue;
            }
            // No direct crossing: extend the curve along its own
            // direction and take the crossing nearest the drawn curve.
            Curve far = c0.Extend(
                CurveEnd.Both,
                a.extLen,
                CurveExtensionStyle.Line);
            // xs2 stays null when Extend fails, which falls into the miss branch below.
            CurveIntersections xs2 =
                far != null
                    ? Intersection.CurveCurve(
                        far,
                        a.outline,
                        ITol,
                        ITol)
                    : null;
            if (far == null || xs2 == null || xs2.Count == 0)
            {
                CountMiss(c0, ref a);
                nReported++;
                continue;
            }
            // Each extended crossing is scored by its distance to the closest point on the drawn
            // curve, e.g. a gap of 300 at one end beats one of 5000 beyond the other end.
            IntersectionEvent best = null;
            double bestd = double.MaxValue;
            for (int xi = 0; xi < xs2.Count; xi++)
            {
                // Crossings where ClosestPoint fails are ignored; if all fail, best stays null and
                // the curve is counted as a miss.
                if (c0.ClosestPoint(
                        xs2[xi].PointA,
                        out double xt))
                {
                    Point3d xp = c0.PointAt(xt);
                    double d = xp.DistanceTo(xs2[xi].PointA);
                    if (d < bestd)
                    {
                        bestd = d;
                        best = xs2[xi];
                    }
                }
            }
            if (best == null)
            {
                CountMiss(c0, ref a);
                nReported++;
                continue;
            }
            // The tangent comes from the extended curve at the crossing, so on a line-style
            // extension it carries the drawn end's direction.
            if (AddAxis(
                    best.PointA,
                    best.ParameterB,
                    far.TangentAt(best.ParameterA),
                    bestd > SnapWarnTol,
                    ref a))
            {
                // nSnap counts every accepted extended crossing, even a tiny gap; nAhead and
                // snapMax count only gaps above SnapWarnTol.
                nSnap++;
                if (bestd > SnapWarnTol)
                {
                    nAhead++;
                    if (bestd > snapMax)
                    {
                        snapMax = bestd;
                    }
                }
            }
            else
            {
                // Extended crossing found but AddAxis rejected it, so it counts as skipped.
                nReported++;
            }
        }

        // Orders axes along the start line by its parameter, i.e. counter-clockwise on a
        // normalized closed line.
        a.recs.Sort((r1, r2) => r1.U.CompareTo(r2.U));
        // A closed base line has no "first" point: lead the ring at the
        // crossing with the smallest angle around the base plane, so the
        // same physical ring always yields the same indices. Open
        // polylines keep their native start->end order.
        if (a.outline.IsClosed && a.recs.Count > 1)
        {
            // Each point is expressed in base-plane coordinates; its angle, in 0..2π, is measured
            // from the plane's X axis.
            Vector3d ax = basePl.XAxis;
            Vector3d ay = basePl.YAxis;
            Point3d ao = basePl.Origin;
            int lead = 0;
            double lbest = double.MaxValue;
            for (int i = 0; i < a.recs.Count; i++)
            {
                double lx = a.recs[i].Pt.X
                    - ao.X;
                double ly = a.recs[i].Pt.Y
                    - ao.Y;
                double lz = a.recs[i].Pt.Z
                    - ao.Z;
                double lu = (lx * ax.X)
                    + (ly * ax.Y)
                    + (lz * ax.Z);
                double lw = (lx * ay.X)
                    + (ly * ay.Y)
                    + (lz * ay.Z);
                double lang =
                    Math.Atan2(lw, lu);
                if (lang < 0.0)
                {
                    lang += 2.0 * Math.PI;
                }
                // Strict less-than keeps the earliest sorted record on ties, e.g. angles 5.9, 0.3,
                // 2.0 make the 0.3 record lead.
                if (lang < lbest)
                {
                    lbest = lang;
                    lead = i;
                }
            }
            if (lead > 0)
            {
                // Rotation keeps the cyclic order and only changes which record comes first.
                a.recs = a.recs
                    .Skip(lead)
                    .Concat(a.recs.Take(lead))
                    .ToList();
            }
        }
        Vector3d spu = basePl.XAxis;
        // Bearing of the base plane's X axis against world X; the AC13 note appears only above 0.1
        // deg.
        double srot =
            Math.Atan2(spu.Y, spu.X) * 180.0 / Math.PI;
        if (Math.Abs(srot) > 0.1)
        {
            AddWarning(
                "INFO",
                "AC13",
                $"axis numbering follows the field long axis "
                    + $"(rotated {srot:F1} deg from world X) - index 0 "
                    + "sits nearest that direction.",
                ref a);
        }
        // Holds output indices of far-snapped axes; the index is taken before the point is added,
        // so it matches the axis number.
        List<int> shortAxes = new();
        // The U key and the stored bearing are not read past this point.
        foreach (var (_, pt, pl, cv, _, far) in a.recs)
        {
            if (far)
            {
                shortAxes.Add(axPoints.Count);
            }
            // Points within DupTol of an earlier one are counted as
            // duplicates and kept.
            foreach (Point3d dpt in axPoints)
            {
                if (dpt.DistanceTo(pt) < DupTol)
                {
                    nDup++;
                    break;
                }
            }
            axPoints.Add(pt);
            axPlanes.Add(pl);
            axCurves.Add(cv);
            axMethods.Add(Method);
            // Custom axes are never corners, so every flag is false.
            cnFlags.Add(false);
        }
        // Turn-limit at every kept point. Where the start line bends the
        // axis takes the bend's miter; elsewhere an axis running almost
        // along the start line (over 60 deg from its normal) takes the
        // start-line normal.
        if (axPoints.Count >= 2)
        {
            // Only runs with two or more points, since chord-based helpers need neighbors.
            bool lClosed = a.outline.IsClosed;
            int lN = axPoints.Count;
            int nClampEdge = 0;
            int nClampRigid = 0;
            double bendMaxDeg = 0.0;
            double rigidMaxDeg = 0.0;
            List<int> bendIdx = new();
            for (int i = 0;
                i < lN;
                i++)
            {
                // A null turn means no turn could be measured at this index, and the point takes
                // the non-bend branch.
                double? tr = Axis002Logic.ChordTurnDeg(axPoints, i, lN, lClosed, a.ox, a.oy);
                Vector3d? an = null;
                bool onBend = false;
                if (tr.HasValue && tr.Value > StraightTurnDeg)
                {
                    an = Axis002Logic.ChordMiterXaxis(axPoints, i, lN, lClosed, a.ox, a.oy);
                    onBend = true;
                }
                else
                {
                    // When only one neighboring chord normal exists, as at the end of an open
                    // line, it is used alone; with both, the miter is used.
                    var (chA, chB) =
                        Axis002Logic.ChordNormalsAt(
                            axPoints,
                            i,
                            lN,
                            lClosed,
                            a.ox,
                            a.oy);
                    Vector3d? cand =
                        (!chA.HasValue
                            || !chB.HasValue)
                            ? (chA ?? chB)
                            : Axis002Logic.ChordMiterXaxis(
                                axPoints,
                                i,
                                lN,
                                lClosed,
                                a.ox,
                                a.oy);
                    // Assuming unit vectors, |dot| under 0.5 means more than 60 deg off the normal
                    // on either side, e.g. 70 deg gives about 0.34 and is clamped; the sign is
                    // ignored.
                    if (cand.HasValue)
                    {
                        Vector3d dt = axPlanes[i]
                            .XAxis;
                        double a1 = dt.X * cand.Value.X;
                        double a2 = dt.Y * cand.Value.Y;
                        if (Math.Abs(a1 + a2) < 0.5)
                        {
                            an = cand;
                        }
                    }
                }
                // No replacement direction: the plane keeps the outward direction from AddAxis.
                if (!an.HasValue)
                {
                    continue;
                }
                Vector3d xa = axPlanes[i].XAxis;
                // Angle between the current plan direction and the replacement; bends act on any
                // turn over 0.001 deg, other points only over 1 deg.
                double turnDeg = Vector3d.VectorAngle(
                    new Vector3d(xa.X, xa.Y, 0.0),
                    an.Value) * 180.0 / Math.PI;
                if (turnDeg <= (onBend ? 0.001 : 1.0))
                {
                    continue;
                }
                Point3d ap = axPoints[i];
                // Only the plane and guide curve change; the point and its index stay, so
                // numbering is unaffected.
                axPlanes[i] =
                    new Plane(
                        ap,
                        an.Value,
                        new Vector3d(0.0, 0.0, 1.0));
                axCurves[i] =
                    new LineCurve(
                        new Line(
                            ap,
                            new Point3d(
                                ap.X + (an.Value.X * a.guideLength),
                                ap.Y + (an.Value.Y * a.guideLength),
                                ap.Z)));
                if (onBend)
                {
                    nClampEdge++;
                    // Indices of bend-turned axes; the AC16 text lists the first 12, then an
                    // ellipsis.
                    bendIdx.Add(i);
                    if (turnDeg > bendMaxDeg)
                    {
                        bendMaxDeg = turnDeg;
                    }
                }
                else
                {
                    nClampRigid++;
                    if (turnDeg > rigidMaxDeg)
                    {
                        rigidMaxDeg = turnDeg;
                    }
                }
            }
            if (nClampEdge > 0)
            {
                AddWarning(
                    "HINT",
                    "AC16",
                    $"{nClampEdge} of {lN} axis curves were turned from the "
                        + $"direction you drew, by up to {bendMaxDeg:F2} deg "
                        + $"(axis {string.Join(", ", bendIdx.Take(12))}"
                        + $"{((bendIdx.Count > 12) ? ", …" : string.Empty)}). "
                        + "Those sit where the start line bends, and there the "
                        + "only direction that keeps your tread depth on both "
                        + "sides is the bend's miter - a drawn direction cannot "
                        + "do both at once. Rows still step by the section tread "
                        + "depth, and axis points and numbering are unchanged, "
                        + "but the far end of a long stand moves sideways. To be "
                        + "followed more closely, draw the axis curves more "
                        + "evenly through the bend - the turn shrinks with the "
                        + "angle between neighboring axes. Adding an axis "
                        + "exactly at a curve-to-straight join does not help on "
                        + "its own.",
                    ref a);
            }
            if (nClampRigid > 0)
            {
                AddWarning(
                    "WARNING",
                    "AC17",
                    $"{nClampRigid}/{lN} axis curves run almost along the "
                        + "start line (over 60 deg from its normal, max "
                        + $"{rigidMaxDeg:F1} deg) - depth axis set to "
                        + "the start-line normal there. Redraw those "
                        + "axis curves closer to square if the slant was "
                        + "intended.",
                    ref a);
            }
        }
        // Each undecided plane belongs to a kept axis, since AddAxis always succeeds after
        // counting it, so the ratio is over kept points.
        if (a.nUndecided > 0)
        {
            AddWarning(
                hasField
                    ? "HINT"
                    : "WARNING",
                "AC18",
                $"{a.nUndecided}/{axPoints.Count} axis planes "
                    + "kept the direction you drew - "
                    + (hasField
                        ? "their curves run sideways to the field center (square "
                        + "to the line from the center), so there is no "
                        + "outward side to pick. Check "
                        + "they point away from the field."
                        : "no field is wired, so which way is outward cannot be "
                        + "worked out. Wire Field Info into the "
                        + "start line, or draw the axis curves pointing away "
                        + "from the field."),
                ref a);
        }
        // Reasons for skipped curves; beyond-end misses are left out here and reported by AC20, or
        // prefixed only in AC10.
        List<string> spr = new List<string>();
        if (nNull > 0)
        {
            spr.Add(
                $"null={nNull}");
        }
        if (a.nNoAim > 0)
        {
            spr.Add(
                $"does not point at the start line={a.nNoAim}");
        }
        if (a.nNoAimHeight > 0)
        {
            spr.Add(
                $"crosses the start line only in plan - drawn at a different height={a.nNoAimHeight}");
        }
        if (a.nDegenerate > 0)
        {
            spr.Add(
                $"degenerate direction={a.nDegenerate}");
        }
        if (nZeroLength > 0)
        {
            spr.Add(
                $"zero-length curve={nZeroLength}");
        }
        string why =
            spr.Count > 0
                ? string.Join(
                    ", ",
                    spr)
                : "no reason recorded";
        // Every curve failed, so the message counts all input curves.
        if (axPoints.Count == 0)
        {
            string whyEmpty =
                a.nBeyondEnd == 0
                    ? why
                    : $"beyond the start line ends={a.nBeyondEnd}"
                        + ((spr.Count > 0)
                            ? ", " + why
                            : string.Empty);
            AddWarning(
                "ERROR",
                "AC10",
                $"No valid axis points - all {axisCurves.Count} axis curves "
                    + $"skipped ({whyEmpty}).",
                ref a);
            return (
                axis,
                axPoints,
                axPlanes,
                axCurves,
                axMethods,
                a.warnings,
                path);
        }
        // Distinct points (duplicates excluded) - a base line needs two.
        if ((axPoints.Count - nDup) < 2)
        {
            // nDup counts points, so distinct = count - nDup, e.g. three points, two of them
            // duplicates of the first, leave 1 and fail.
            AddWarning(
                "ERROR",
                "AC14",
                $"only {axPoints.Count - nDup} distinct axis point(s) - a "
                    + $"base line needs at least 2. "
                    + "Draw another axis curve crossing the start line.",
                ref a);
            // Lists are cleared so no partial axis leaks out; the warnings stay.
            axPoints.Clear();
            axPlanes.Clear();
            axCurves.Clear();
            axMethods.Clear();
            return (
                axis,
                axPoints,
                axPlanes,
                axCurves,
                axMethods,
                a.warnings,
                path);
        }
        // A closed ring needs at least three distinct points to enclose an area.
        if (a.outline.IsClosed
            && ((axPoints.Count - nDup) < 3))
        {
            AddWarning(
                "ERROR",
                "AC15",
                $"only {axPoints.Count - nDup} distinct axis point(s) on a closed start "
                    + $"line - at least 3 are needed to enclose a "
                    + "bowl. Draw another axis curve crossing the start line.",
                ref a);
            axPoints.Clear();
            axPlanes.Clear();
            axCurves.Clear();
            axMethods.Clear();
            return (
                axis,
                axPoints,
                axPlanes,
                axCurves,
                axMethods,
                a.warnings,
                path);
        }
        // Beyond-end curves move from AC12 to the milder AC20, e.g. 5 reported with 2 beyond gives
        // 3 in AC12.
        int nSkip = nReported - a.nBeyondEnd;
        if (nSkip > 0)
        {
            AddWarning(
                "WARNING",
                "AC12",
                $"{nSkip}/{axisCurves.Count} axis "
                    + $"curves skipped ({why}).",
                ref a);
        }
        if (a.nBeyondEnd > 0)
        {
            AddWarning(
                "HINT",
                "AC20",
                $"{a.nBeyondEnd}/{axisCurves.Count} axis "
                    + "curves lie beyond the ends of the start line and were left out. "
                    + "Fine if this stand is meant to be shorter; "
                    + "extend the start line to include them.",
                ref a);
        }
        if (nAhead > 0)
        {
            // At most 8 indices are shown, e.g. 11 short axes list 8 followed by ", +3 more".
            string shortList =
                string.Join(
                    ", ",
                    shortAxes.Take(
                        8));
            if (shortAxes.Count > 8)
            {
                shortList += $", +{shortAxes.Count - 8} more";
            }
            AddWarning(
                "WARNING",
                "AC06",
                $"{nAhead}/{axisCurves.Count} axis "
                    + "curves stop short of the start line - "
                    + "extended along their own direction to meet it "
                    + $"(max gap {Units.Fmt(snapMax)}, "
                    + $"axes [{shortList}]).",
                ref a);
        }
        if (nDup > 0)
        {
            AddWarning(
                "WARNING",
                "AC09",
                $"{nDup} axis points "
                    + $"sit within {Units.Fmt(DupTol)} of an earlier one - "
                    + "duplicates kept (check axis numbering).",
                ref a);
        }
        // Counts every extended curve, while AC06 above covers only those past the gap tolerance.
        if (nSnap > 0)
        {
            AddWarning(
                "INFO",
                "AC11",
                $"extended {nSnap}/{axisCurves.Count} "
                    + "curves to meet the start line (no direct crossing).",
                ref a);
        }
        if (nMultiCross > 0)
        {
            AddWarning(
                "INFO",
                "AC04",
                $"{nMultiCross} curves cross the "
                    + $"start line more than once - one axis per crossing "
                    + $"({nMultiCrossAxes} axes from them).",
                ref a);
        }
        if (a.nRadialFb > 0)
        {
            AddWarning(
                "INFO",
                "AC08",
                $"{a.nRadialFb} curves have a "
                    + "vertical tangent - radial direction fallback.",
                ref a);
        }
        // The path joins the axis points in final index order; on a closed start line the first
        // point is appended again to close the ring.
        List<Point3d> polyPts = new(
            axPoints);
        if (a.outline.IsClosed && (polyPts.Count > 0))
        {
            polyPts.Add(
                polyPts[0]);
        }
        path = (polyPts.Count >= 2)
                ? new Polyline(
                    polyPts).ToNurbsCurve()
                : null;
        // Points, planes and tags are copied into the Axis, so later edits to the returned lists
        // do not reach it; the corner flags list is shared.
        axis =
            new Axis
            {
                method = Method,
                points =
                    new List<Point3d>(axPoints),
                planes =
                    new List<Plane>(axPlanes),
                is_corner =
                    cnFlags,
                base_plane =
                    basePl,
                is_closed =
                    a.outline.IsClosed,
                axis_type =
                    new List<string>(axMethods)
            };
        return (
            axis,
            axPoints,
            axPlanes,
            axCurves,
            axMethods,
            a.warnings,
            path);
    }

    /// <summary>
    /// A struct passed by ref, so counter updates made in the helpers reach RunCustomAxis; passing
    /// it by value would drop them.
    /// </summary>
    private struct RunState
    {
        public List<Warning> warnings;
        public double ox;
        public double oy;
        public int nDegenerate;
        public int nRadialFb;
        public int nUndecided;
        public double guideLength;
        /// <summary>
        /// One entry per accepted crossing: start-line parameter, point, plane, guide curve,
        /// bearing in degrees, and whether it was snapped from a gap above SnapWarnTol.
        /// </summary>
        public List<(double U, Point3d Pt, Plane Pl, Curve Cv, double uang, bool far)> recs;
        public Transform toPlan;
        /// <summary>
        /// Start line bounding-box diagonal, used as the extension length for axis curves.
        /// </summary>
        public double extLen;
        public Curve outlinePlan;
        public int nNoAimHeight;
        public Curve outline;
        /// <summary>
        /// Misses where both the start line and the curve are open and no plan crossing exists.
        /// </summary>
        public int nBeyondEnd;
        public int nNoAim;
    }
}
