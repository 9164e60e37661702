// Stand-in for RhinoCommon (not the real library): curve/curve, curve/line, curve/plane, curve/brep and brep/plane
// intersections computed piece by piece (lines and arcs), written from the plug-in's calls.
namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        internal readonly List<IntersectionEvent> Events = new List<IntersectionEvent>();
        public int Count => Events.Count;
        public IntersectionEvent this[int index] => Events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => Events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Events.GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>Crossing points of two line-or-arc pieces, as local parameters (0..1) on each.</summary>
        internal static IEnumerable<(double sa, double sb)> Pieces(Seg a, Seg b, double tol)
        {
            if (a.IsArc && !b.IsArc) { foreach (var (sb, sa) in Pieces(b, a, tol)) yield return (sa, sb); yield break; }
            var cand = new List<(double, double)>();
            if (!a.IsArc && !b.IsArc) { if (LineLine(a.Line, b.Line, out var ta, out var tb)) cand.Add((ta, tb)); }
            else if (!a.IsArc)
            {
                var pl = b.Arc.Plane;
                double d0 = pl.DistanceTo(a.Line.From), d1 = pl.DistanceTo(a.Line.To);
                if (Math.Abs(d0) <= tol && Math.Abs(d1) <= tol)
                    foreach (var t in LineCircle(a.Line, pl, b.Arc.Radius)) cand.Add((t, b.Closest(a.Line.PointAt(t))));
                else if (Math.Abs(d0 - d1) > 1e-15) { double t = d0 / (d0 - d1); cand.Add((t, b.Closest(a.Line.PointAt(t)))); }
            }
            else
            {
                var pa = a.Arc.Plane; var pb = b.Arc.Plane;
                if (Math.Abs(pa.ZAxis * pb.ZAxis) > 1 - 1e-9 && Math.Abs(pa.DistanceTo(pb.Origin)) <= tol)
                {
                    pa.ClosestParameter(pb.Origin, out var cx, out var cy);
                    double d = Math.Sqrt(cx * cx + cy * cy), r0 = a.Arc.Radius, r1 = b.Arc.Radius;
                    if (d > 1e-12 && d <= r0 + r1 + tol && d >= Math.Abs(r0 - r1) - tol)
                    {
                        double x = (d * d + r0 * r0 - r1 * r1) / (2 * d), h = Math.Sqrt(Math.Max(0, r0 * r0 - x * x));
                        foreach (var sg in h < 1e-12 ? new[] { 0.0 } : new[] { -1.0, 1.0 })
                        {
                            var p = pa.PointAt((x * cx - sg * h * cy) / d, (x * cy + sg * h * cx) / d);
                            cand.Add((a.Closest(p), b.Closest(p)));
                        }
                    }
                }
                else
                {
                    int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(b.Arc.Angle) / (Math.PI / 128)));
                    for (int i = 0; i < n; i++)
                    {
                        var l = Seg.Of(new Line(b.At((double)i / n), b.At((double)(i + 1) / n)), 0, 1);
                        foreach (var (sl, sa) in Pieces(l, a, tol)) cand.Add((sa, b.Closest(l.At(sl))));
                    }
                }
            }
            foreach (var (sa, sb) in cand)
            {
                double ca = Math.Max(0, Math.Min(1, sa)), cb = Math.Max(0, Math.Min(1, sb));
                if (a.At(ca).DistanceTo(b.At(cb)) <= tol) yield return (ca, cb);
            }
        }

        /// <summary>Parameters of the closest points of two infinite lines; false when parallel.</summary>
        internal static bool LineLine(Line a, Line b, out double ta, out double tb)
        {
            var u = a.Direction; var v = b.Direction; var w = a.From - b.From;
            double A = u * u, B = u * v, C = v * v, D = u * w, E = v * w, den = A * C - B * B;
            ta = tb = 0;
            if (Math.Abs(den) <= 1e-12 * A * C) return false;
            ta = (B * E - C * D) / den; tb = (A * E - B * D) / den; return true;
        }
        /// <summary>Line parameters where an in-plane line meets the circle of radius r about the plane origin.</summary>
        internal static IEnumerable<double> LineCircle(Line l, Plane pl, double r)
        {
            pl.ClosestParameter(l.From, out var x0, out var y0); pl.ClosestParameter(l.To, out var x1, out var y1);
            double dx = x1 - x0, dy = y1 - y0, A = dx * dx + dy * dy, B = 2 * (x0 * dx + y0 * dy), C = x0 * x0 + y0 * y0 - r * r;
            double disc = B * B - 4 * A * C; if (A == 0 || disc < -1e-12 * B * B) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            yield return (-B - disc) / (2 * A);
            if (disc > 0) yield return (-B + disc) / (2 * A);
        }

        /// <summary>
        /// overlapTolerance is never read in this stub, so overlaps are judged with tolerance
        /// alone. RhinoCommon uses the separate overlap tolerance to decide whether a shared
        /// stretch counts as an overlap.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var r = new CurveIntersections();
            foreach (var a in curveA.Segs)
                foreach (var b in curveB.Segs)
                {
                    if (!Near(a, b, tolerance)) continue;
                    // Overlap events come only from two line pieces, so an arc lying along another
                    // arc yields point events instead. RhinoCommon reports such coincident
                    // stretches as overlaps.
                    if (!a.IsArc && !b.IsArc && Overlap(a, b, tolerance, out var oa0, out var oa1, out var ob0, out var ob1))
                    {
                        r.Events.Add(new IntersectionEvent
                        {
                            IsOverlap = true, PointA = a.At(oa0), PointA2 = a.At(oa1), PointB = b.At(ob0), PointB2 = b.At(ob1),
                            ParameterA = T(a, oa0), ParameterB = T(b, ob0),
                            OverlapA = new Interval(T(a, oa0), T(a, oa1)), OverlapB = new Interval(T(b, ob0), T(b, ob1))
                        });
                        continue;
                    }
                    foreach (var (sa, sb) in Pieces(a, b, tolerance)) AddPoint(r, a.At(sa), b.At(sb), T(a, sa), T(b, sb), tolerance);
                }
            Merge(r);
            return r;
        }
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            var r = new CurveIntersections(); var s = curve.Segs; bool closed = curve.IsClosed;
            // Neighbouring pieces (j = i + 1) are never compared. On a closed curve the first and
            // last piece are also skipped. Crossings between those pairs therefore go unreported,
            // and no overlap events are ever made, whereas RhinoCommon's CurveSelf examines the
            // whole curve.
            for (int i = 0; i < s.Count; i++)
                for (int j = i + 2; j < s.Count; j++)
                {
                    if (closed && i == 0 && j == s.Count - 1) continue;
                    foreach (var (sa, sb) in Pieces(s[i], s[j], tolerance)) AddPoint(r, s[i].At(sa), s[j].At(sb), T(s[i], sa), T(s[j], sb), tolerance);
                }
            return r;
        }
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            var bb = curve.GetBoundingBox(true); double ext = bb.Diagonal.Length + line.From.DistanceTo(bb.Center) + line.Length + 1;
            var l = line; l.Extend(ext, ext);
            return CurveCurve(curve, new LineCurve(l), tolerance, overlapTolerance);
        }
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var r = new CurveIntersections();
            foreach (var s in curve.Segs)
            {
                if (!s.IsArc)
                {
                    double d0 = plane.DistanceTo(s.Line.From), d1 = plane.DistanceTo(s.Line.To);
                    if (Math.Abs(d0) <= tolerance && Math.Abs(d1) <= tolerance)
                    {
                        r.Events.Add(new IntersectionEvent { IsOverlap = true, PointA = s.Start, PointA2 = s.End, PointB = s.Start, PointB2 = s.End, ParameterA = s.T0, OverlapA = new Interval(s.T0, s.T1) });
                        continue;
                    }
                    if (d0 * d1 > 0 && Math.Abs(d0) > tolerance && Math.Abs(d1) > tolerance) continue;
                    double t = Math.Abs(d0 - d1) < 1e-15 ? 0 : Math.Max(0, Math.Min(1, d0 / (d0 - d1)));
                    AddPoint(r, s.At(t), plane.ClosestPoint(s.At(t)), T(s, t), 0, tolerance);
                }
                else
                {
                    var ap = s.Arc.Plane; double c = plane.DistanceTo(ap.Origin), a = s.Arc.Radius * (ap.XAxis * plane.ZAxis), b = s.Arc.Radius * (ap.YAxis * plane.ZAxis);
                    double m = Math.Sqrt(a * a + b * b);
                    if (m <= tolerance) continue;
                    if (Math.Abs(c) > m + tolerance) continue;
                    double phi = Math.Atan2(b, a), acos = Math.Acos(Math.Max(-1, Math.Min(1, -c / m)));
                    foreach (var ang in new[] { phi + acos, phi - acos })
                    {
                        var p = s.Arc.PointAt(ang); double u = s.Closest(p);
                        if (s.At(u).DistanceTo(p) <= tolerance) AddPoint(r, s.At(u), plane.ClosestPoint(s.At(u)), T(s, u), 0, tolerance);
                    }
                }
            }
            Merge(r);
            return r;
        }

        /// <summary>Curve against the polygon faces of a plain brep.</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var pts = new List<Point3d>();
            foreach (var f in brep.Faces)
            {
                var pl = f.Plane; var r = CurvePlane(curve, pl, tolerance);
                foreach (var e in r.Events) if (e.IsPoint && f.Inside(e.PointA, tolerance) && !pts.Any(q => q.DistanceTo(e.PointA) <= tolerance)) pts.Add(e.PointA);
            }
            intersectionPoints = pts.OrderBy(p => { curve.ClosestPoint(p, out var t); return t; }).ToArray();
            // Overlap curves always come back empty and the result is always true. RhinoCommon
            // returns the parts of the curve that lie on the brep as overlap curves, and returns
            // false when the intersection fails. Faces are treated here only as flat polygons
            // through their planes.
            overlapCurves = new Curve[0];
            return true;
        }

        /// <summary>Section of a plain brep's polygon faces by a plane, joined into curves.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            var pieces = new List<Curve>();
            foreach (var f in brep.Faces) pieces.AddRange(f.Section(plane, tolerance));
            intersectionCurves = Curve.JoinCurves(pieces, tolerance * 2);
            // No isolated points are ever reported. RhinoCommon's BrepPlane can return points
            // where the plane meets the brep only at a point.
            intersectionPoints = new Point3d[0];
            return true;
        }

        /// <summary>Face against face of two plain breps: each face of one cut by the planes of the other, kept where it lies on that face.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            var pieces = new List<Curve>();
            foreach (var fa in brepA.Faces)
                foreach (var fb in brepB.Faces)
                    foreach (var c in fa.Section(fb.Plane, tolerance))
                    {
                        var inB = fb.Section(fa.Plane, tolerance).ToList();
                        foreach (var d in inB)
                        {
                            var l = ((LineCurve)c).Line; var m = ((LineCurve)d).Line; var u = l.UnitTangent;
                            double a0 = 0, a1 = l.Length, b0 = (m.From - l.From) * u, b1 = (m.To - l.From) * u;
                            double lo = Math.Max(a0, Math.Min(b0, b1)), hi = Math.Min(a1, Math.Max(b0, b1));
                            if (hi - lo > tolerance) pieces.Add(new LineCurve(l.From + u * lo, l.From + u * hi));
                        }
                    }
            intersectionCurves = Curve.JoinCurves(pieces, tolerance * 2);
            // As in BrepPlane, intersection points stay empty. Faces are cut only as planar
            // polygons, not as general surfaces as in RhinoCommon.
            intersectionPoints = new Point3d[0];
            return true;
        }

        static bool Near(Seg a, Seg b, double tol)
        {
            var ba = BoundingBox.Empty; a.AddToBox(ref ba); var bb = BoundingBox.Empty; b.AddToBox(ref bb);
            ba.Inflate(tol); return BoundingBox.Intersection(ba, bb).IsValid;
        }
        static bool Overlap(Seg a, Seg b, double tol, out double a0, out double a1, out double b0, out double b1)
        {
            a0 = a1 = b0 = b1 = 0;
            var la = a.Line; var lb = b.Line;
            if (la.Length == 0 || lb.Length == 0 || la.DistanceTo(lb.From, false) > tol || la.DistanceTo(lb.To, false) > tol) return false;
            double s0 = la.ClosestParameter(lb.From), s1 = la.ClosestParameter(lb.To);
            double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
            if ((hi - lo) * la.Length <= tol) return false;
            a0 = lo; a1 = hi; b0 = lb.ClosestParameter(la.PointAt(lo)); b1 = lb.ClosestParameter(la.PointAt(hi));
            return true;
        }
        static double T(Seg s, double u) => s.T0 + u * (s.T1 - s.T0);
        static void AddPoint(CurveIntersections r, Point3d pa, Point3d pb, double ta, double tb, double tol)
        {
            if (r.Events.Any(e => e.IsPoint && e.PointA.DistanceTo(pa) <= tol && e.PointB.DistanceTo(pb) <= tol)) return;
            if (r.Events.Any(e => e.IsOverlap && ta >= e.OverlapA.Min - 1e-12 && ta <= e.OverlapA.Max + 1e-12)) return;
            r.Events.Add(new IntersectionEvent { PointA = pa, PointA2 = pa, PointB = pb, PointB2 = pb, ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
        }
        /// <summary>Drops points that fall on an overlap and orders the events along curve A.</summary>
        static void Merge(CurveIntersections r)
        {
            var ov = r.Events.Where(e => e.IsOverlap).ToList();
            r.Events.RemoveAll(e => e.IsPoint && ov.Any(o => e.ParameterA >= o.OverlapA.Min - 1e-9 && e.ParameterA <= o.OverlapA.Max + 1e-9));
            r.Events.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
        }
    }
}
