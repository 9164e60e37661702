/*
 * Prepares a user-drawn curve as a start line. With field info, the curve is moved from a
 * world-aligned plane at the field origin onto the field frame, unless the field itself is custom,
 * in which case it is kept as drawn. The curve is then passed through
 * Axis002Logic.NormalizeClosedCcw. DetectArcs collects the centers and radii of its arc segments
 * so they can be returned. HasCurvedPart decides only whether to add a hint when curved parts
 * carry no arcs.
 */
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Port of startline-004 - start line: normalize a user-drawn closed curve
/// (align to field, orient CCW, detect its arc segments).
/// </summary>
public class Startline004Logic
{
    private const string Method = "CUSTOM";

    // collects the centers and radii of the curve's arc segments (or of the whole
    // curve when it is a single arc).
    private static (List<Point3d> Centers, List<double> Radii) DetectArcs(Curve curve)
    {
        var centers = new List<Point3d>();
        var radii = new List<double>();
        // Only the top-level segments of a polycurve are tested; any other curve yields at most
        // one arc.
        if (curve is PolyCurve pl)
        {
            for (int i = 0; i < pl.SegmentCount; i++)
            {
                if (pl.SegmentCurve(i).TryGetArc(out var a))
                {
                    centers.Add(a.Center);
                    radii.Add(a.Radius);
                }
            }
        }
        else if (curve.TryGetArc(out var whole))
        {
            centers.Add(whole.Center);
            radii.Add(whole.Radius);
        }
        return (centers, radii);
    }

    private static bool HasCurvedPart(Curve curve)
    {
        if (curve is PolyCurve pl)
        {
            for (int i = 0; i < pl.SegmentCount; i++)
            {
                var seg = pl.SegmentCurve(i);
                // A segment counts as curved only if it is neither straight within Units.Tol nor
                // an exact arc.
                if (!seg.IsLinear(Units.Tol) && !seg.TryGetArc(out _)) return true;
            }
            return false;
        }
        // For a curve that is not a polycurve, polylines also count as uncurved, since all their
        // parts are straight.
        return !curve.IsLinear(Units.Tol) && !curve.IsPolyline() && !curve.TryGetArc(out _);
    }

    public (StartLine? StartLine, Curve? Preview, List<Point3d> ArcCenters, List<double> ArcRadii, List<Warning> Warnings) RunStartline004(
        FieldInfo? fieldInfo, Curve? customCurve)
    {
        var warnings = new List<Warning>();
        var plane = Plane.WorldXY;

        if (customCurve is null)
        {
            warnings.Add(new Warning { level = "ERROR", code = "SL401", message = "Custom Curve is not wired." });
            return (null, null, new List<Point3d>(), new List<double>(), warnings);
        }

        var curve = customCurve;
        if (fieldInfo is not null)
        {
            plane = FieldFrame.MakeFieldFrame(fieldInfo.base_plane, fieldInfo.major_axis);
            // A custom field has no source frame to align from, so the plane becomes world-aligned
            // at the field origin.
            if (fieldInfo.source == "custom")
            {
                // no source plane - use the field anchor plane as-is, don't touch the curve
                plane = new Plane(fieldInfo.base_plane.Origin, Vector3d.XAxis, Vector3d.YAxis);
                warnings.Add(new Warning { level = "INFO", code = "SL405",
                    message = "Custom field: the curve is used exactly as drawn (no frame alignment)." });
            }
            else
            {
                // rebase the curve from the world-aligned plane at the field origin
                // onto the field frame.
                var xform = Transform.PlaneToPlane(
                    new Plane(fieldInfo.base_plane.Origin, Vector3d.XAxis, Vector3d.YAxis), plane);
                // The curve is duplicated so the caller's curve is not transformed in place.
                curve = customCurve.DuplicateCurve();
                curve.Transform(xform);
                // This is the heading of the frame's X axis in degrees from world X; an X axis of
                // (0,1,0) reports 90.00.
                double ang = Math.Atan2(plane.XAxis.Y, plane.XAxis.X) * 180.0 / Math.PI;
                warnings.Add(new Warning { level = "INFO", code = "SL403",
                    message = $"Curve aligned to the field frame (rotated {ang:F2} deg about the field origin)." });
            }
        }

        // Normalizing after alignment means the orientation flag, the closed check and the arc
        // data all refer to the final curve.
        curve = Axis002Logic.NormalizeClosedCcw(curve, out bool wasCw);
        if (wasCw)
        {
            warnings.Add(new Warning { level = "INFO", code = "SL406",
                message = "Custom Curve was drawn clockwise - reversed to counter-clockwise so axis numbers run the same way as preset fields." });
        }

        if (!curve.IsClosed)
        {
            warnings.Add(new Warning { level = "INFO", code = "SL402", message = "The curve is open - the stand will have two free ends." });
        }

        var (centers, radii) = DetectArcs(curve);
        // The hint appears only when no arc is found and some part is still curved; a curve made
        // only of straight parts gets no hint.
        if (centers.Count == 0 && HasCurvedPart(curve))
        {
            warnings.Add(new Warning { level = "HINT", code = "SL404",
                message = "No arc segments found in Custom Curve: Axis divides the curved parts by arc length, not radially. Rebuild the curved parts as arcs (polycurve) if radial division is wanted." });
        }

        var sl = new StartLine
        {
            method = Method,
            curve = curve,
            base_plane = plane,
            source = "custom",
            arc_centers = centers,
            arc_radii = radii,
        };
        return (sl, curve, centers, radii, warnings);
    }
}
