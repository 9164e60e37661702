/*
 * Builds a stadium start line. RunStartline003 takes the center of the field outline, or of a
 * custom outline, in the working frame and validates the radius and shift. MakeStadium then draws
 * two semicircular caps whose centers sit arcShift either side of that center, joined by straight
 * sides. A shift of zero drops the sides and gives a circle. The cap centers and the shared radius
 * are returned with the curve, and the curve is checked for intrusion into the outline.
 */
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Port of startline-003 - start line: circle (arcShift=0) or stadium (rectangle +
/// two arc caps) sized by arcRadius + arcShift.
/// </summary>
public class Startline003Logic
{
    private const string Method = "STADIUM";

    // Stadium = two semicircular caps of radius arcRadius centered at (+/-arcShift,0)
    // joined by the straight side lines y = +/-arcRadius tangent to both caps (each
    // cap spans the half-circle facing outward).
    private static Curve MakeStadium(Plane plane, double cx, double cy, double arcShift, double arcRadius)
    {
        double a = arcRadius;
        double b = arcShift;
        // right cap: from bottom (cx+b, cy-a) through (cx+b+a, cy) to top (cx+b, cy+a)
        var rightCap = new Arc(
            StartlineGeom.Pt(plane, cx + b, cy - a), StartlineGeom.Pt(plane, cx + b + a, cy), StartlineGeom.Pt(plane, cx + b, cy + a));
        // The pieces are appended as right cap, top side, left cap, bottom side, so the loop runs
        // counter-clockwise in the plane and each piece starts where the previous one ends.
        var topLine = new LineCurve(StartlineGeom.Pt(plane, cx + b, cy + a), StartlineGeom.Pt(plane, cx - b, cy + a));
        var leftCap = new Arc(
            StartlineGeom.Pt(plane, cx - b, cy + a), StartlineGeom.Pt(plane, cx - b - a, cy), StartlineGeom.Pt(plane, cx - b, cy - a));
        var bottomLine = new LineCurve(StartlineGeom.Pt(plane, cx - b, cy - a), StartlineGeom.Pt(plane, cx + b, cy - a));

        // At zero shift the caps meet end to end and the sides would have zero length, so they are
        // left out and the two half-circles close into a circle.
        bool full = b <= Units.TolFor(1e-3); // 0 millimeters
        var c = new PolyCurve();
        c.Append(new ArcCurve(rightCap));
        if (!full)
        {
            c.Append(topLine);
        }
        c.Append(new ArcCurve(leftCap));
        if (!full)
        {
            c.Append(bottomLine);
        }

        return c;
    }

    public (StartLine StartLine, Curve? Preview, List<Point3d> ArcCenters, List<double> ArcRadii, List<Warning> Warnings) RunStartline003(
        FieldInfo? fieldInfo, Curve? sourceOutline,
        double arcShift, double arcRadius)
    {
        var warnings = new List<Warning>();
        var plane = Plane.WorldXY;

        double lx, ly;
        string source;
        // Only the center is taken from the outline; the size comes entirely from arcRadius and
        // arcShift.
        if (fieldInfo is not null)
        {
            var raw = fieldInfo.outline;
            plane = FieldFrame.MakeFieldFrame(fieldInfo.base_plane, fieldInfo.major_axis);
            source = "field_preset";
            (lx, ly, _, _) = StartlineGeom.LocalCenterExtents(plane, raw!);
        }
        else if (sourceOutline is not null)
        {
            source = "custom";
            (lx, ly, _, _) = StartlineGeom.LocalCenterExtents(plane, sourceOutline);
        }
        else
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL301", message = "No input - wire Field Info (or Source Outline)." });
            return (null!, null, new List<Point3d>(), new List<double>(), warnings);
        }

        if (arcRadius <= 0)
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL302", message = $"Arc Radius must be > 0 (got {Units.Fmt(arcRadius)})." });
            return (null!, null, new List<Point3d>(), new List<double>(), warnings);
        }
        if (arcShift < 0)
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL304",
                message = $"Arc Shift must be 0 or more (got {Units.Fmt(arcShift)}). 0 gives a circle." });
            return (null!, null, new List<Point3d>(), new List<double>(), warnings);
        }
        // A zero shift is allowed and only noted here, because a negative shift was already
        // rejected above.
        if (arcShift <= Units.TolFor(1e-3)) // 0 millimeters
        {
            warnings.Add(new Warning { level = "INFO", code = "SL303",
                message = $"Arc Shift is 0, so the start line is a circle of radius {Units.Fmt(arcRadius)}." });
        }

        var curve = MakeStadium(plane, lx, ly, arcShift, arcRadius);

        // The centers follow the cap order, and at zero shift both coincide at the center.
        var centers = new List<Point3d>
        {
            // right cap, left cap
            StartlineGeom.Pt(plane, lx + arcShift, ly),
            StartlineGeom.Pt(plane, lx - arcShift, ly),
        };
        var radii = new List<double> { arcRadius, arcRadius };

        StartlineGeom.WarnFieldIntrusion(warnings, "SL305", curve, fieldInfo?.outline ?? sourceOutline, plane,
            "Increase Arc Radius or Arc Shift.");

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
