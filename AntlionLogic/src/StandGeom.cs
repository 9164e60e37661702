using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Logic;

public static class StandGeom
{
    /// <summary>Probe point used to choose which side of an edge is "inside".</summary>
    public delegate Point3d? InsideRefAt(Point3d probe);

    /// <summary>
    /// Outward unit normal of the chord edge (pa,pb), oriented away from the local inside
    /// reference. <paramref name="insideAt"/>, when given, returns the inside reference near
    /// an edge midpoint; when it returns null, or is omitted, the point (cx,cy) is used.
    /// Null if the chord is degenerate.
    /// </summary>
    public static Vector3d? ChordEdgeNormal(Point3d pa, Point3d pb, double cx, double cy, InsideRefAt? insideAt = null)
    {
        double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length chord has no direction; callers get null and treat that edge as absent.
        if (len < 1e-9) { return null; }

        // One of the two unit perpendiculars to the chord; flip so it faces outward.
        double nx = -dy, ny = dx;
        double mx = (pa.X + pb.X) * 0.5, my = (pa.Y + pb.Y) * 0.5;

        double cxref = cx, cyref = cy;
        if (insideAt != null && insideAt(new Point3d(mx, my, 0)) is { } inside)
        {
            cxref = inside.X;
            cyref = inside.Y;
        }

        // Flip when the perpendicular points toward the inside reference, i.e. its dot product
        // with the offset from the reference to the midpoint is negative. A midpoint that
        // coincides with the reference gives zero and keeps the first perpendicular.
        if (nx * (mx - cxref) + ny * (my - cyref) < 0) { nx = -nx; ny = -ny; }
        double nl = Math.Sqrt(nx * nx + ny * ny);
        return new Vector3d(nx / nl, ny / nl, 0.0);
    }

    /// <summary>
    /// Tread width scale at polygon index i. Where both neighbouring edges exist, the width
    /// grows to 1/cos(half the angle between the two edge normals).
    ///
    /// If <paramref name="xaxis"/> is supplied and the averaged vertex normal lies mostly
    /// along it, the result is further divided by the component of that normal along the
    /// axis.
    ///
    /// Pass <c>null</c> (or omit) to skip the axis correction.
    /// </summary>
    public static double TreadScaleForPlane(List<Point3d> points, int i, bool isClosed,
                                            double cx, double cy,
                                            Vector3d? xaxis = null, InsideRefAt? insideAt = null)
    {
        int count = points.Count;
        // On an open outline the end vertices have only one neighbour edge, so they keep scale 1
        // and use that single edge's normal.
        int? prevIdx = i - 1 < 0 ? (isClosed ? count - 1 : null) : i - 1;
        int? nextIdx = i + 1 >= count ? (isClosed ? 0 : null) : i + 1;

        Vector3d? nIn  = prevIdx.HasValue ? ChordEdgeNormal(points[prevIdx.Value], points[i], cx, cy, insideAt) : null;
        Vector3d? nOut = nextIdx.HasValue ? ChordEdgeNormal(points[i], points[nextIdx.Value], cx, cy, insideAt) : null;

        double widthScale = 1.0;
        Vector3d? avgNXY = null;

        if (nIn.HasValue && nOut.HasValue)
        {
            // Width correction 1/cos(half the angle between the edge normals).
            double half = Vector3d.VectorAngle(nIn.Value, nOut.Value) * 0.5;
            double cosHalf = Math.Cos(half);
            // Normals 180° apart (a spike that folds back) give cosHalf near 0; the scale then
            // stays 1 instead of blowing up. Example: a 90° corner gives half = 45°, so the scale
            // is 1/cos45° ≈ 1.414.
            if (cosHalf >= 1e-6) { widthScale = 1.0 / cosHalf; }

            // Average of the two edge normals in the XY plane.
            var avg3 = new Vector3d(nIn.Value.X + nOut.Value.X,
                                    nIn.Value.Y + nOut.Value.Y,
                                    0);
            // Opposite edge normals cancel to zero length; the vertex then gets no averaged normal
            // and the axis correction is skipped.
            if (avg3.Length > 1e-9)
            {
                avg3.Unitize();
                avgNXY = avg3;
            }
        }
        else { avgNXY = nIn ?? nOut; }

        if (xaxis is null || !avgNXY.HasValue) { return widthScale; }

        // ── Axis correction ──────────────────────────────────────────────────────────────────
        // Only applied when the averaged normal's component along the axis is at least 0.5
        // and not essentially 1.
        var ud = new Vector3d(xaxis.Value.X, xaxis.Value.Y, 0);
        if (ud.Length < 1e-9) { return widthScale; }
        ud.Unitize();

        double alongX = Math.Abs(ud.X * avgNXY.Value.X + ud.Y * avgNXY.Value.Y);
        if (alongX < 0.5) { return widthScale; }
        // A normal already lying along the axis needs no division; near-1 values return the plain
        // scale.
        if (alongX >= 0.999999999) { return widthScale; }

        // Example: alongX = 0.8 with widthScale 1.414 gives about 1.768.
        return widthScale / alongX;
    }
}
