using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Section frame of the StandOnSection geometry pipeline: where the focal
/// point is, which way the section runs and where the stand starts.
/// </summary>
public class GeoFrame
{
    public Point3d focal;
    /// <summary>
    /// Unit length and horizontal when set by Frame; FlattenToXy still flattens and unitizes it.
    /// </summary>
    public Vector3d x_axis;   // unit, horizontal direction of the section
    public Point3d anchor;    // where the section starts on the outline
    /// <summary>
    /// Projection of anchor minus focal onto x_axis, not straight-line distance.
    /// </summary>
    public double anchor_d;   // forward distance from the focal point
    public double anchor_v;   // vertical distance from the focal point
    public double ref_z;      // Z of the reference point
    public Point3d ref_pt;    // reference point on the outline
}

/// <summary>
/// Section frame math shared by the section components: builds the
/// GeoFrame, flattens a section onto world XY, packs transforms into
/// metadata and writes the geometry result block.
/// </summary>
public static class SheetGeo
{
    public const string KeyAnchorD = "anchor_d";
    public const string KeyAnchorV = "anchor_v";
    public const string KeyFocalZ = "focal_z";
    // Namespaced aliases — the canonical, unambiguous keys carried on packages.
    public const string MetaAnchorD = "geo_anchor_d";
    public const string MetaAnchorV = "geo_anchor_v";
    public const string MetaFocalZ = "geo_focal_z";
    public const string MetaFlattenXform = "display_flatten_xform";

    private const double Eps = 1e-9;
    /// <summary>
    /// Sine of 1 degree; lets a side axis dip slightly below +Y without being flipped, so
    /// near-perpendicular sections do not swap sides from rounding.
    /// </summary>
    private static readonly double FoldFlipSin = Math.Sin(1.0 * Math.PI / 180.0);

    public static GeoFrame Frame(
        FieldInfo fieldInfo,
        Point3d? focalPointIn,
        Curve outlinePolyline,
        List<Warning> warnings,
        double? startDistance = null)
    {
        // A wired focal point takes priority over the field's own.
        var focal = focalPointIn ?? fieldInfo?.focal_point;
        if (focal == null)
        {
            warnings?.Add(W("ERROR", "S901", "No focal point. Wire Focal Point, or a field that has one."));
            return null;
        }
        var f = focal.Value;

        // A field's focal point is drawing-encoded, so decode it back to
        // physical space. A user-wired Focal Point is left alone unless it
        // is the field's own focal point.
        if ((!focalPointIn.HasValue
             || fieldInfo?.focal_point is Point3d fieldFocal && f.DistanceTo(fieldFocal) <= 1e-6)
            && fieldInfo != null
            && fieldInfo.focal_position != "CUSTOM"
            && fieldInfo.focal_direction != "HORIZONTAL"
            && fieldInfo.outline_point is Point3d op)
        {
            var physical = new Point3d(op.X, op.Y, op.Z + fieldInfo.focal_z_offset);
            if (f.DistanceTo(physical) > Eps)
            {
                f = physical;
                warnings?.Add(W("INFO", "S904",
                    $"Field focal decoded to its physical position for section math: ({f.X:F0},{f.Y:F0},{f.Z:F0}). " +
                    "The field's focal point output is drawing-encoded (offset along the field minor axis, for XY sections)."));
            }
        }

        // Without a field outline point the reference sits under the focal point at Z 0.
        var refPt = fieldInfo?.outline_point is Point3d rp
                    ? rp
                    : new Point3d(f.X, f.Y, 0);

        // Start Distance is only used when no outline is wired; it builds a frame along world X.
        if (outlinePolyline == null && startDistance is double sd)
        {
            if (sd <= Eps)
            {
                warnings?.Add(W("ERROR", "S903",
                    "Start Distance must be greater than zero - it is how far the first step sits in front of the focal point."));
                return null;
            }
            // The anchor takes the reference point's height, not the focal point's.
            var anchor = new Point3d(f.X + sd, f.Y, refPt.Z);
            return new GeoFrame
            {
                focal = f,
                x_axis = Vector3d.XAxis,
                anchor = anchor,
                anchor_d = sd,
                anchor_v = anchor.Z - f.Z,
                ref_z = refPt.Z,
                ref_pt = refPt,
            };
        }

        // Custom field: set the section axis along the field-center→focal
        // direction and anchor it where that line meets the outline.
        if (outlinePolyline != null
            && fieldInfo is { source: "custom", focal_position: "CUSTOM" })
        {
            var axis = new Vector3d(f.X - fieldInfo.base_plane.Origin.X,
                                    f.Y - fieldInfo.base_plane.Origin.Y, 0);
            // A focal point on the field centre gives a zero axis and skips to the nearest-point
            // path below.
            if (axis.Length > Eps && axis.Unitize())
            {
                // Outline extent so the ray reaches it from any focal spot.
                var bb = outlinePolyline.GetBoundingBox(true);
                // Reach covers the outline diagonal plus the reference offset plus a 1000-unit
                // margin, so the ray reaches the outline wherever the focal point sits.
                double reach = bb.Diagonal.Length
                    + refPt.DistanceTo(fieldInfo.base_plane.Origin)
                    + Units.L(1000);
                var zMid = bb.Center.Z;
                var rayStart = new Point3d(f.X, f.Y, zMid);
                var ray = new LineCurve(rayStart,
                    new Point3d(rayStart.X + axis.X * reach, rayStart.Y + axis.Y * reach, zMid));
                var tolRay = Units.TolFor(0.001);
                Rhino.Geometry.Intersect.CurveIntersections hits = null;
                try { hits = Rhino.Geometry.Intersect.Intersection.CurveCurve(ray, outlinePolyline, tolRay, tolRay); }
                catch { /* best-effort; fall back to nearest point below */ }
                Point3d? crossing = null;
                double best = double.MaxValue;
                // The lowest ray parameter is the crossing nearest the ray start.
                if (hits != null)
                    foreach (var ev in hits)
                        if (ev.ParameterA < best)
                        {
                            best = ev.ParameterA;
                            crossing = ev.PointB; // the curve's point on the line
                        }
                if (crossing is Point3d cx)
                {
                    var delta = cx - f;
                    double azDeg = Math.Atan2(axis.Y, axis.X) * 180.0 / Math.PI;
                    warnings?.Add(W("INFO", "S905", $"Custom field: section set along the field axis ({azDeg:F1} deg from the focal point), anchored where that line meets the base line ({cx.X:F0},{cx.Y:F0})."));
                    return new GeoFrame
                    {
                        focal = f,
                        x_axis = axis,
                        anchor = cx,
                        anchor_d = delta * axis,
                        anchor_v = cx.Z - f.Z,
                        ref_z = refPt.Z,
                        ref_pt = refPt,
                    };
                }
                // Falls through to the nearest-point path below; the warning is the only sign this
                // happened.
                warnings?.Add(W("WARNING", "S906",
                    "Custom field: the field axis from the focal point does not meet the base line - falling back to the nearest base line point. Extend the base line across the axis, or move Custom Focal Point."));
            }
        }

        if (outlinePolyline == null)
        {
            warnings?.Add(W("ERROR", "S902",
                  "Base Line has no curve. Wire the start line into Base Line"
                + " - if the component feeding it (Startline Oval, Startline"
                + " Capsule or Custom Startline) is red, fix that first."));
            return null;
        }
        var raw = Section002Logic.StartlineOutwardNormal(outlinePolyline, refPt, f);
        if (raw == null || raw.Value.Length <= Eps)
        {
            warnings?.Add(W("ERROR", "S902",
                  "Could not work out which way the stand faces from Base Line"
                + " - the curve has no usable tangent at the point nearest the"
                + " focal point. Check the start line curve."));
            return null;
        }
        var n = raw.Value;
        // The normal is flattened so the section runs horizontally.
        n.Z = 0;
        if (n.Length <= Eps)
        {
            warnings?.Add(W("ERROR", "S902", "The start line normal is vertical - cannot build a section from it."));
            return null;
        }
        n.Unitize();

        // The anchor is the outline point nearest the reference point, not the point along the
        // normal.
        if (outlinePolyline == null || !outlinePolyline.ClosestPoint(refPt, out var t))
            return null;
        var anchorPt = outlinePolyline.PointAt(t);
        var d = anchorPt - f;
        return new GeoFrame
        {
            focal = f,
            x_axis = n,
            anchor = anchorPt,
            anchor_d = d * n,
            anchor_v = anchorPt.Z - f.Z,
            ref_z = refPt.Z,
            ref_pt = refPt,
        };
    }

    // Serialize / restore an xform onto package metadata as 16 invariant
    // doubles (exact round-trip), so it flows through the package pipeline
    // like any other geometry block.
    public static string PackXform(Transform t)
    {
        var m = new[]
        {
            t.M00, t.M01, t.M02, t.M03,
            t.M10, t.M11, t.M12, t.M13,
            t.M20, t.M21, t.M22, t.M23,
            t.M30, t.M31, t.M32, t.M33,
        };
        var parts = new string[16];
        for (var i = 0; i < 16; i++)
            parts[i] = m[i].ToString("R", CultureInfo.InvariantCulture);
        return string.Join(",", parts);
    }

    public static bool TryUnpackXform(string packed, out Transform t)
    {
        // t stays identity whenever false is returned.
        t = Transform.Identity;
        if (string.IsNullOrEmpty(packed)) return false;
        var parts = packed.Split(',');
        // Exactly 16 parts are required; extra or missing values reject the whole string.
        if (parts.Length != 16) return false;
        var m = new double[16];
        for (var i = 0; i < 16; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out m[i]))
                return false;
        t = new Transform
        {
            M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3],
            M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
            M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11],
            M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15],
        };
        return true;
    }

    // Lays the vertical section plane (through the reference point, along
    // x_axis) flat onto world XY. The side axis points toward +Y unless
    // flipSide is set.
    public static Transform FlattenToXy(GeoFrame geo, bool flipSide = false)
    {
        var xAxis = geo.x_axis;
        // Only the horizontal part of x_axis is used.
        if (Math.Abs(xAxis.Z) > Eps) xAxis.Z = 0;
        // A vertical or zero axis cannot place a section, so identity is returned rather than an
        // error.
        if (xAxis.Length <= Eps) return Transform.Identity;
        xAxis.Unitize();
        var side = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
        if (side.Y < -FoldFlipSin) side = -side;
        if (flipSide) side = -side;
        // The section plane's local Y is world Z, so section height maps to the sheet's side axis.
        var sectionPlane = new Plane(new Point3d(geo.ref_pt.X, geo.ref_pt.Y, geo.ref_z), xAxis, Vector3d.ZAxis);
        var sheetPlane = new Plane(new Point3d(geo.ref_pt.X, geo.ref_pt.Y, 0), xAxis, side);
        return Transform.PlaneToPlane(sectionPlane, sheetPlane);
    }

    private static string N(double d) => Units.LenText(d);

    public static ResultBlock Block(double anchorD, double anchorV, double focalZ, string producer)
    {
        // Keys use the short names, not the geo_ prefixed metadata aliases.
        return new ResultBlock
        {
            page = "_GEO",
            anchor = "",
            producer = producer,
            headers = new List<string> { "key", "value" },
            rows =
            {
                new List<string> { KeyAnchorD, N(anchorD) },
                new List<string> { KeyAnchorV, N(anchorV) },
                new List<string> { KeyFocalZ, N(focalZ) },
                new List<string> { "updated_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
            },
        };
    }

    private static Warning W(string level, string code, string message) =>
        new() { level = level, code = code, message = message };
}
