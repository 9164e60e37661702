using Antlion.Contract;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Antlion.Logic;

/// <summary>Shared geometry helpers for the startline-00* logic classes.</summary>
public static class StartlineGeom
{
    public const int NSamples = 64;

    /// <summary>
    /// Maps plane-local (lx, ly) to world coordinates, ignoring the plane normal.
    /// </summary>
    public static Point3d Pt(Plane plane, double lx, double ly)
    {
        var o = plane.Origin;
        var x = plane.XAxis;
        var y = plane.YAxis;
        return new Point3d(o.X + x.X * lx + y.X * ly,
                           o.Y + x.Y * lx + y.Y * ly,
                           o.Z + x.Z * lx + y.Z * ly);
    }

    /// <summary>
    /// Extents come from samples, so between samples a peak can be missed and the box is slightly
    /// small; the last sample is skipped as it repeats the first on a closed curve.
    /// </summary>
    public static (double Lx, double Ly, double Long, double Short) LocalCenterExtents(Plane plane, Curve curve, int nSamples = NSamples)
    {
        var x = plane.XAxis;
        var y = plane.YAxis;
        var o = plane.Origin;
        var dom = curve.Domain;
        double minLx = double.PositiveInfinity, maxLx = double.NegativeInfinity;
        double minLy = double.PositiveInfinity, maxLy = double.NegativeInfinity;
        for (int i = 0; i < nSamples; i++)
        {
            var t = dom.ParameterAt((double)i / nSamples);
            var p = curve.PointAt(t);
            var vx = x.X * (p.X - o.X) + x.Y * (p.Y - o.Y) + x.Z * (p.Z - o.Z);
            var vy = y.X * (p.X - o.X) + y.Y * (p.Y - o.Y) + y.Z * (p.Z - o.Z);
            if (vx < minLx) minLx = vx;
            if (vx > maxLx) maxLx = vx;
            if (vy < minLy) minLy = vy;
            if (vy > maxLy) maxLy = vy;
        }
        // Center is the midpoint of the sampled box, not a centroid.
        double lx = (maxLx + minLx) / 2.0;
        double ly = (maxLy + minLy) / 2.0;
        double longHalf = (maxLx - minLx) / 2.0;
        double shortHalf = (maxLy - minLy) / 2.0;
        return (lx, ly, longHalf, shortHalf);
    }

    /// <summary>
    /// How far the start line reaches INTO the field (the field outline): the deepest
    /// outline sample lying outside the closed start line, measured to the start line,
    /// with that sample's world position and the number of curve intersections.
    /// Returns 0 when either curve is missing or the start line is open.
    /// </summary>
    public static (double Depth, Point3d AtWorld, int Crossings) FieldIntrusion(
        Curve startline, Curve outline, Plane plane)
    {
        if (startline is null || outline is null || !startline.IsClosed)
            return (0.0, Point3d.Unset, 0);
        double tol = Units.Tol;
        var pts = new List<Point3d>();
        // Dividing gives points along smooth outlines; polyline vertices are added below so
        // corners are checked too.
        var divided = outline.DivideByCount(256, true ); // null in the unlikely degenerate case
        if (divided is not null) foreach (var t in divided) pts.Add(outline.PointAt(t));
        if (outline.TryGetPolyline(out var pl)) pts.AddRange(pl);
        double deepest = 0.0;
        Point3d at = Point3d.Unset;
        foreach (var p in pts)
        {
            // Only outline points outside the start line count as intrusion; points on it are
            // skipped with the inside ones.
            if (startline.Contains(p, plane, tol) != PointContainment.Outside) continue;
            if (!startline.ClosestPoint(p, out double t)) continue;
            double d = p.DistanceTo(startline.PointAt(t));
            if (d > deepest) { deepest = d; at = p; }
        }
        var x = Intersection.CurveCurve(startline, outline, tol, tol);
        // Crossings count intersection events, including overlaps; a null result counts as zero.
        return (deepest, at, x?.Count ?? 0);
    }

    /// <summary>Adds a WARNING when the start line cuts more than 1 mm into the field.</summary>
    public static void WarnFieldIntrusion(
        List<Warning> w, string code, Curve startline, Curve outline, Plane plane,
        string fix)
    {
        var (depth, at, crossings) = FieldIntrusion(startline, outline, plane);
        // Intrusions of 1 mm or less are ignored to absorb sampling and tolerance noise.
        if (depth <= Units.TolFor(1.0)) return;
        w.Add(new Warning
        {
            level = "WARNING",
            code = code,
            message = $"The start line cuts {Units.Fmt(depth)} into the field "
                + $"near ({SeatLogic.F(at.X, "0")}, {SeatLogic.F(at.Y, "0")})"
                + (crossings > 0 ? $", crossing the field edge {crossings} times" : "")
                + " - the stand would sit on the playing area there and block those seats' view. "
                + fix,
        });
    }
}
