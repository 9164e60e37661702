/*
 * Builds an oval start line around a field or outline. RunStartline002 takes a local center and
 * half extents from the field outline, or from a custom outline, adds the Add Long/Add Short
 * offsets, and then draws either a true ellipse or a four-arc oval. For the four-arc oval,
 * SnapSearch can first shift the radii so both arc radii are whole multiples of a snap unit.
 * MakeOval4Center then builds the curve, its arc centers and its radii. Errors and notices go into
 * the returned warning list, and the finished curve is checked for intrusion into the outline.
 */
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Port of startline-002 - start line: 4-center ellipse (arc mode) or true ellipse,
/// sized from the field outline + extras, or from the source curve's own extents.
/// </summary>
public class Startline002Logic
{
    private const string Method = "OVAL";

    // exact-radii subset search range around the center estimate
    private static double SnapRange => Units.L(20000.0);

    // Rhino 4-center construction: 4 arcs through the 4 cardinal points.
    // a = long radius (x), b = short radius (y).
    private static (Curve Curve, List<Point3d> Centers, List<double> Radii) MakeOval4Center(
        Plane plane, double cx, double cy, double a, double b)
    {
        // The construction needs a >= b, so swapping accepts the radii in either order and always
        // puts the long axis along the plane's X direction.
        if (a < b)
        {
            var t = a; a = b; b = t;
        }
        // The end radius is chosen as b²/a; for a=10, b=5 it gives c=2.5.
        var c = b * b / a;
        // The side radius comes from the tangency condition: the distance between the centers
        // (e,0) and (0,h) equals d - c. For a=10, b=5 this gives d=(56.25+25-6.25)/5=15. It
        // divides by zero when b equals c, which means a equals b, and the caller rejects that
        // case as SL204.
        var d = ((a - c) * (a - c) + b * b - c * c) / (2 * (b - c));
        var e = a - c;
        var f = 0.0;
        var g = 0.0;
        var h = b - d;
        // This is the distance between the end-arc center (e,0) and the side-arc center (0,h); for
        // a=10, b=5 it is 12.5, which equals d - c.
        var i = Math.Sqrt((e - g) * (e - g) + (f - h) * (f - h));
        var j = (e - g) / i;
        var k = (f - h) / i;
        // The junction point lies d along the line from the side-arc center toward the end-arc
        // center. For a=10, b=5, j=0.6 and k=0.8 give (l,m)=(9,2), which is 2.5 = c from (7.5,0).
        var l = g + d * j;
        var m = h + d * k;

        // The four three-point arcs run counter-clockwise: right end, top, left end, bottom. Each
        // starts at the mirrored junction point where the previous one ends.
        var n = new ArcCurve(new Arc(
            StartlineGeom.Pt(plane, cx + l, cy - m), StartlineGeom.Pt(plane, cx + a, cy), StartlineGeom.Pt(plane, cx + l, cy + m)));
        var o = new ArcCurve(new Arc(
            StartlineGeom.Pt(plane, cx + l, cy + m), StartlineGeom.Pt(plane, cx, cy + b), StartlineGeom.Pt(plane, cx - l, cy + m)));
        var p = new ArcCurve(new Arc(
            StartlineGeom.Pt(plane, cx - l, cy + m), StartlineGeom.Pt(plane, cx - a, cy), StartlineGeom.Pt(plane, cx - l, cy - m)));
        var q = new ArcCurve(new Arc(
            StartlineGeom.Pt(plane, cx - l, cy - m), StartlineGeom.Pt(plane, cx, cy - b), StartlineGeom.Pt(plane, cx + l, cy - m)));

        var u = new PolyCurve();
        u.Append(n);
        u.Append(o);
        u.Append(p);
        u.Append(q);

        // arc centers on the two axes
        var r = new List<Point3d>
        {
            StartlineGeom.Pt(plane, cx + e, cy), StartlineGeom.Pt(plane, cx, cy + h),
            StartlineGeom.Pt(plane, cx - e, cy), StartlineGeom.Pt(plane, cx, cy - h),
        };
        // The radii follow the same right, top, left, bottom order as the arcs and centers.
        var s = new List<double> { c, d, c, d };
        return (u, r, s);
    }

    // Tries whole multiples of `unit` near the ideal 4-center radii (+/-3 steps each,
    // small radius below large radius). For each pair the long radius is bisected
    // within SnapRange of `a` until the oval closes exactly; the short radius follows
    // as sqrt(r1 * long). The pair that moves (a, b) the least wins.
    private static (double A, double B, double R1, double R2)? SnapSearch(double a, double b, double unit)
    {
        // These are the same ideal radii as in MakeOval4Center; pc and qc are their nearest
        // multiples of unit, never below 1, and at most 7 by 7 neighbouring pairs are tried.
        var c = b * b / a;
        var d = ((a - c) * (a - c) + b * b - c * c) / (2 * (b - c));
        var pc = Math.Max(1, (int)Math.Round(c / unit));
        var qc = Math.Max(1, (int)Math.Round(d / unit));
        (double A, double B, double R1, double R2)? best = null;
        double bestScore = 1e18;
        for (var dp = -3; dp <= 3; dp++)
            for (var dq = -3; dq <= 3; dq++)
            {
                var p = pc + dp;
                var q = qc + dq;
                // Pairs are skipped unless both multiples are positive and the end radius is
                // strictly smaller than the side radius.
                if (p < 1 || q < 1 || q <= p) continue;
                var r1 = unit * p;
                var r2 = unit * q;
                // For a trial long radius t, the short radius is sqrt(r1·t), which keeps b²/a
                // exactly r1. It returns how far the resulting side radius misses r2, or null when
                // the short radius falls outside (r1, t).
                double? Resid(double t)
                {
                    var u = r1 * t;
                    if (u <= 0) return null;
                    var s = Math.Sqrt(u);
                    if (s >= t || s <= r1) return null;
                    return ((t - r1) * (t - r1) + u - r1 * r1) / (2 * (s - r1)) - r2;
                }
                // bisect x on [lo, hi] for the exact root
                var lo = Math.Max(r1 + Units.L(1), a - SnapRange);
                var hi = a + SnapRange;
                var fa = Resid(lo);
                var fb = Resid(hi);
                if (fa is null || fb is null) continue;
                var flo = fa.Value;
                // Bisection needs a sign change between the ends; pairs without one, or with an
                // invalid end, are skipped.
                if (flo * fb.Value > 0) continue;
                // Fifty-two halvings bring the bracket near double precision. Only lo carries the
                // tracked value flo, so the root stays bracketed.
                for (var i = 0; i < 52; i++)
                {
                    var mid = (lo + hi) * 0.5;
                    var fm = Resid(mid);
                    if (fm is null) break;
                    if (flo * fm.Value <= 0) { hi = mid; }
                    else { lo = mid; flo = fm.Value; }
                }
                var x = (lo + hi) * 0.5;
                // Because y = sqrt(r1·x), MakeOval4Center recomputes its end radius as y²/x = r1
                // and its side radius as about r2, so the drawn arcs carry the snapped radii.
                var y = Math.Sqrt(r1 * x);
                if (y <= 0 || x <= y) continue;
                // The score is the total movement of both half axes, and the strict comparison
                // keeps the first pair on ties.
                var score = Math.Abs(x - a) + Math.Abs(y - b);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = (x, y, r1, r2);
                }
            }
        return best;
    }

    public (StartLine StartLine, Curve? Preview, List<Point3d> ArcCenters, List<double> ArcRadii, List<Warning> Warnings) RunStartline002(
        FieldInfo? fieldInfo, Curve? sourceOutline,
        double addLong, double addShort,
        string? ovalMode, bool radiusSnap, double snapUnit)
    {
        var warnings = new List<Warning>();
        var plane = Plane.WorldXY;

        // The mode is trimmed and case-insensitive; null means ARC_4CENTER, and any other text
        // falls back to it with SL210.
        var modeIn = (ovalMode ?? "ARC_4CENTER").ToUpperInvariant().Trim();
        if (modeIn != "ARC_4CENTER" && modeIn != "TRUE_ELLIPSE")
        {
            warnings.Add(new Warning { level = "WARNING", code = "SL210",
                message = $"Unknown Oval Mode '{modeIn}' is ignored: built as Arc 4 center." });
            modeIn = "ARC_4CENTER";
        }

        double lx, ly, longHalf, shortHalf;
        string source;
        if (fieldInfo is not null)
        {
            var raw = fieldInfo.outline;
            plane = FieldFrame.MakeFieldFrame(fieldInfo.base_plane, fieldInfo.major_axis);
            source = "field_preset";
            (lx, ly, longHalf, shortHalf) = StartlineGeom.LocalCenterExtents(plane, raw!);
            var dims = fieldInfo.dimensions ?? new Dictionary<string, double>();
            // The center always comes from the outline samples, but when both length and width
            // exist they replace the half extents. For example, length 100 and width 60 give 50
            // and 30 before the Add values.
            if (dims.ContainsKey("length") && dims.ContainsKey("width"))
            {
                longHalf = dims["length"] / 2.0;
                shortHalf = dims["width"] / 2.0;
            }
            else
            {
                warnings.Add(new Warning { level = "INFO", code = "SL202",
                    message = "Field Info has no length/width; using the outline's bounding box." });
            }
        }
        else if (sourceOutline is not null)
        {
            source = "custom";
            (lx, ly, longHalf, shortHalf) = StartlineGeom.LocalCenterExtents(plane, sourceOutline);
        }
        else
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL201", message = "No input - wire Field Info (or Source Outline)." });
            return (null!, null, new List<Point3d>(), new List<double>(), warnings);
        }

        var rx = longHalf + addLong;
        var ry = shortHalf + addShort;
        // Add values may be negative and shrink the oval, but a non-positive radius ends the build
        // with no start line.
        if (rx <= 0 || ry <= 0)
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL203",
                message = $"Invalid radii: long={Units.Fmt(rx)}, short={Units.Fmt(ry)}. Check Add Long/Add Short." });
            return (null!, null, new List<Point3d>(), new List<double>(), warnings);
        }
        if (rx < ry)
            warnings.Add(new Warning { level = "INFO", code = "SL205",
                message = $"Long radius ({Units.Fmt(rx)}) < short radius ({Units.Fmt(ry)}): the oval will be taller than wide." });

        Curve curve;
        List<Point3d> centers;
        List<double> radii;

        if (modeIn == "TRUE_ELLIPSE")
        {
            var cpt = StartlineGeom.Pt(plane, lx, ly);
            // The ellipse plane is the frame moved to the local center, so rx lies along frame X
            // and ry along frame Y. A true ellipse has no arc data, so both lists stay empty.
            var el = new Ellipse(new Plane(cpt, plane.XAxis, plane.YAxis), rx, ry);
            curve = el.ToNurbsCurve();
            centers = new List<Point3d>();
            radii = new List<double>();
        }
        else
        {
            var big = Math.Max(rx, ry);
            var small = Math.Min(rx, ry);
            // Equal radii would make MakeOval4Center divide by zero.
            if (big - small < 1e-6)
            {
                warnings.Add(new Warning { level = "ERROR", code = "SL204",
                    message = $"Long and short radii are equal ({Units.Fmt(big)}): Arc 4 center cannot draw a circle. Change Add Long/Add Short, or use True ellipse." });
                return (null!, null, new List<Point3d>(), new List<double>(), warnings);
            }
            // An invalid unit only turns snapping off; the oval is still built.
            if (radiusSnap && snapUnit <= 0)
            {
                warnings.Add(new Warning { level = "WARNING", code = "SL213",
                    message = $"Snap Unit must be > 0 (got {Units.Fmt(snapUnit)}) - radius snap skipped." });
                radiusSnap = false;
            }
            if (radiusSnap)
            {
                // Snapping works on the sorted pair, and on failure the unsnapped radii are kept.
                var snapped = SnapSearch(big, small, snapUnit);
                if (snapped is not null)
                {
                    big = snapped.Value.A;
                    small = snapped.Value.B;
                    warnings.Add(new Warning { level = "INFO", code = "SL212",
                        message = $"Radius snap applied: long={Units.Fmt(big)}, short={Units.Fmt(small)}" });
                }
                else
                {
                    warnings.Add(new Warning { level = "WARNING", code = "SL211",
                        message = "No snap solution found in range; using original radii." });
                }
            }
            var r = MakeOval4Center(plane, lx, ly, big, small);
            curve = r.Curve;
            centers = r.Centers;
            radii = r.Radii;
            // MakeOval4Center puts the long axis on X, so when the X radius is the smaller one, a
            // quarter turn about the center moves the long axis onto frame Y. The radii are
            // unchanged, but each center is a struct and must be written back.
            if (rx < ry)
            {
                var rot = Transform.Rotation(Math.PI / 2.0, plane.ZAxis, StartlineGeom.Pt(plane, lx, ly));
                curve.Transform(rot);
                for (var ci = 0; ci < centers.Count; ci++)
                {
                    var cp = centers[ci];
                    cp.Transform(rot);
                    centers[ci] = cp;
                }
            }
        }

        // The check uses the field outline when field info is given and the source outline
        // otherwise.
        StartlineGeom.WarnFieldIntrusion(warnings, "SL214", curve, fieldInfo?.outline ?? sourceOutline, plane,
            "Increase Add Long / Add Short.");

        var sl = new StartLine
        {
            method = Method,
            curve = curve,
            base_plane = plane,
            source = source,
            arc_centers = centers,
            arc_radii = radii,
        };
        return (sl, curve, centers, radii, warnings);
    }
}
