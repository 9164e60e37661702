// Stand-in for RhinoCommon (not the real library): lines, polylines, circles, arcs, rectangles and boxes, written from the plug-in's calls.
namespace Rhino.Geometry
{
    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d from, Vector3d dir, double length) { var d = dir; d.Unitize(); From = from; To = from + d * length; }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p) { var d = To - From; double l = d.SquareLength; return l == 0 ? 0 : (p - From) * d / l; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p); if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t)); return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(ClosestPoint(p, limitToFiniteSegment));
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public void Flip() { var t = From; From = To; To = t; }
        public bool Extend(double d0, double d1) { var u = UnitTangent; From -= u * d0; To += u * d1; return true; }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        /// <summary>
        /// Returns a LineCurve in this stub, unlike RhinoCommon, whose Line.ToNurbsCurve returns a
        /// NurbsCurve.
        /// </summary>
        public LineCurve ToNurbsCurve() => new LineCurve(this);
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> pts) : base(pts) { }
        /// <summary>
        /// Only the point count is checked here. RhinoCommon also rejects invalid points and
        /// zero-length segments, so a polyline with two identical points is valid in this stub but
        /// not in RhinoCommon.
        /// </summary>
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double s = 0; for (int i = 1; i < Count; i++) s += this[i - 1].DistanceTo(this[i]); return s; } }
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Point3d PointAt(double t)
        {
            int i = Math.Max(0, Math.Min(SegmentCount - 1, (int)Math.Floor(t)));
            return SegmentCount == 0 ? this[0] : SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = SegmentAt(i); double t = Math.Max(0, Math.Min(1, s.ClosestParameter(p))); double d = p.DistanceToSquared(s.PointAt(t));
                if (d < best) { best = d; bt = i + t; }
            }
            return bt;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public void Transform(Transform xf) { for (int i = 0; i < Count; i++) this[i] = xf * this[i]; }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCurve(new PolylineCurve(this));
        public Polyline Duplicate() => new Polyline(this);
    }

    public struct Circle
    {
        public Plane Plane; public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) : this(new Plane(center, plane.XAxis, plane.YAxis), radius) { }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public bool ClosestParameter(Point3d p, out double t)
        {
            Plane.ClosestParameter(p, out var u, out var v); t = Math.Atan2(v, u); if (t < 0) t += 2 * Math.PI; return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var t); return PointAt(t); }
        public bool Transform(Transform xf) { var o = xf * (Plane.Origin + Plane.XAxis * Radius); Plane.Transform(xf); Radius = Plane.Origin.DistanceTo(o); return true; }
        public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCurve(new ArcCurve(this));
    }

    public struct Arc
    {
        public Plane Plane; public double Radius; Interval angles;
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; angles = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; angles = angleIntervalRadians; }
        public Arc(Plane plane, Point3d center, double radius, double angleRadians) : this(new Plane(center, plane.XAxis, plane.YAxis), radius, angleRadians) { }
        public Arc(Point3d start, Point3d mid, Point3d end)
        {
            this = default;
            var a = mid - start; var b = end - start; var n = Vector3d.CrossProduct(a, b);
            if (n.SquareLength < 1e-20) { Plane = Plane.Unset; Radius = 0; return; }
            var c = start + (Vector3d.CrossProduct(n, a) * b.SquareLength + Vector3d.CrossProduct(b, n) * a.SquareLength) / (2 * n.SquareLength);
            Radius = c.DistanceTo(start);
            Plane = new Plane(c, start - c, Vector3d.CrossProduct(n, start - c));
            Plane.ClosestParameter(end, out var u, out var v); double ang = Math.Atan2(v, u); if (ang <= 0) ang += 2 * Math.PI;
            angles = new Interval(0, ang);
        }
        public Arc(Point3d start, Vector3d tangent, Point3d end)
        {
            this = default;
            var ch = end - start; var toC = Vector3d.CrossProduct(Vector3d.CrossProduct(tangent, ch), tangent);
            if (!toC.Unitize()) { Plane = Plane.Unset; return; }
            double r = ch.SquareLength / (2 * (ch * toC)); var c = start + toC * r;
            Plane = new Plane(c, start - c, tangent); Radius = r;
            Plane.ClosestParameter(end, out var u, out var v); double ang = Math.Atan2(v, u); if (ang <= 0) ang += 2 * Math.PI;
            angles = new Interval(0, ang);
        }
        public Interval AngleDomain { get => angles; set => angles = value; }
        public double Angle => angles.Length;
        public Point3d Center => Plane.Origin;
        public double Length => Math.Abs(Angle) * Radius;
        public bool IsValid => Radius > 0 && Plane.IsValid && Angle > 0;
        public bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-12;
        public Point3d StartPoint => PointAt(angles.T0);
        public Point3d EndPoint => PointAt(angles.T1);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public double ClosestParameter(Point3d p)
        {
            Plane.ClosestParameter(p, out var u, out var v); double a = Math.Atan2(v, u);
            while (a < angles.T0) a += 2 * Math.PI; while (a > angles.T0 + 2 * Math.PI) a -= 2 * Math.PI;
            if (a <= angles.T1) return a;
            return StartPoint.DistanceTo(p) <= EndPoint.DistanceTo(p) ? angles.T0 : angles.T1;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public bool Transform(Transform xf)
        {
            var o = xf * Center; var x = xf * (Center + Plane.XAxis * Radius) - o; var y = xf * (Center + Plane.YAxis * Radius) - o;
            Plane = new Plane(o, x, y); Radius = x.Length; return IsValid;
        }
        public void Reverse() { Plane = new Plane(Plane.Origin, Plane.XAxis, -Plane.YAxis); angles = new Interval(-angles.T1, -angles.T0); }
        public BoundingBox BoundingBox() => new ArcCurve(this).GetBoundingBox(true);
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCurve(new ArcCurve(this));
    }

    public struct Ellipse
    {
        public Plane Plane; public double Radius1, Radius2;
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
        /// <summary>Plain: the ellipse as a closed chain of 256 arcs, each through three of its points, over the angle domain [0, 2π]
        /// (no NURBS fitting), so its curvature follows the ellipse's.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            const int n = 256; var c = new NurbsCurve(); var pl = Plane; double r1 = Radius1, r2 = Radius2;
            Point3d P(double i) => i % n == 0 ? pl.PointAt(r1, 0) : pl.PointAt(r1 * Math.Cos(2 * Math.PI * i / n), r2 * Math.Sin(2 * Math.PI * i / n));
            for (int i = 0; i < n; i++) c.Segs.Add(Seg.Of(new Arc(P(i), P(i + 0.5), P(i + 1)), 2 * Math.PI * i / n, 2 * Math.PI * (i + 1) / n));
            return c;
        }
    }

    public struct Rectangle3d
    {
        public Plane Plane; public Interval X, Y;
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Rectangle3d(Plane plane, Point3d a, Point3d b)
        {
            plane.ClosestParameter(a, out var u0, out var v0); plane.ClosestParameter(b, out var u1, out var v1);
            Plane = plane; X = new Interval(Math.Min(u0, u1), Math.Max(u0, u1)); Y = new Interval(Math.Min(v0, v1), Math.Max(v0, v1));
        }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public bool IsValid => Plane.IsValid && X.Length != 0 && Y.Length != 0;
        public Point3d Corner(int i) => i switch { 0 => Plane.PointAt(X.T0, Y.T0), 1 => Plane.PointAt(X.T1, Y.T0), 2 => Plane.PointAt(X.T1, Y.T1), _ => Plane.PointAt(X.T0, Y.T1) };
        public Polyline ToPolyline() => new Polyline { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) };
        /// <summary>
        /// Returns a PolylineCurve in this stub, unlike RhinoCommon, whose Rectangle3d.ToNurbsCurve
        /// returns a NurbsCurve.
        /// </summary>
        public PolylineCurve ToNurbsCurve() => ToPolyline().ToPolylineCurve();
        public BoundingBox BoundingBox => ToPolyline().BoundingBox;
    }

    public struct Box
    {
        public Plane Plane; public Interval X, Y, Z;
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Box(BoundingBox b) : this(Plane.WorldXY, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)) { }
        public Box(Plane plane, IEnumerable<Point3d> pts)
        {
            Plane = plane; var loc = new BoundingBox(pts.Select(p => { plane.RemapToPlaneSpace(p, out var l); return l; }));
            X = new Interval(loc.Min.X, loc.Max.X); Y = new Interval(loc.Min.Y, loc.Max.Y); Z = new Interval(loc.Min.Z, loc.Max.Z);
        }
        public bool IsValid => Plane.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public Point3d[] GetCorners() => new[]
        {
            Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
            Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1)
        };
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public bool Contains(Point3d p)
        {
            Plane.RemapToPlaneSpace(p, out var l);
            return l.X >= X.Min && l.X <= X.Max && l.Y >= Y.Min && l.Y <= Y.Max && l.Z >= Z.Min && l.Z <= Z.Max;
        }
        public bool Transform(Transform xf) { var c = GetCorners().Select(p => xf * p).ToArray(); this = new Box(new Plane(c[0], c[1] - c[0], c[3] - c[0]), c); return true; }
        public Brep ToBrep() => Brep.CreateFromBox(GetCorners());
    }
}
