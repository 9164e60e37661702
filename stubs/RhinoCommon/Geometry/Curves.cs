// Stand-in for RhinoCommon (not the real library): the curve kinds the plug-in makes and reads, written from its calls.
namespace Rhino.Runtime
{
    public class CommonObject : IDisposable
    {
        /// <summary>
        /// Every object here reports itself valid unless a subclass overrides this; RhinoCommon's
        /// objects ask the native geometry whether it is valid.
        /// </summary>
        public virtual bool IsValid => true;
        public bool IsValidWithLog(out string log) { log = IsValid ? "" : GetType().Name + " is not valid."; return IsValid; }
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's CommonObject frees the native
        /// object it wraps.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Runtime.CommonObject
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var c = Duplicate(); c.Transform(Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY)); return c.GetBoundingBox(true);
        }
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d d) => Transform(Geometry.Transform.Translation(d));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Scale(double factor) => Transform(Geometry.Transform.Scale(Point3d.Origin, factor));
        public abstract GeometryBase Duplicate();
    }

    public class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public Point(Point3d location) { Location = location; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xf) { Location = xf * Location; return true; }
        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class LineCurve : Curve
    {
        public LineCurve() { }
        public LineCurve(Line line) : this(line, 0, line.Length) { }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(Line line, double t0, double t1) { Segs.Add(Seg.Of(line, t0, t1)); }
        internal override Curve Blank() => new LineCurve();
        public Line Line => Segs.Count == 0 ? Line.Unset : new Line(PointAtStart, PointAtEnd);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            var p = points.ToList();
            for (int i = 0; i + 1 < p.Count; i++) Segs.Add(Seg.Of(new Line(p[i], p[i + 1]), i, i + 1));
        }
        internal override Curve Blank() => new PolylineCurve();
        public int PointCount => Segs.Count == 0 ? 0 : Segs.Count + 1;
        public Point3d Point(int i) => i < Segs.Count ? Segs[i].Start : Segs[i - 1].End;
        public double Parameter(int i) => i < Segs.Count ? Segs[i].T0 : Segs[i - 1].T1;
        public Polyline ToPolyline() { TryGetPolyline(out var pl); return pl ?? new Polyline(); }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve() { }
        public ArcCurve(Arc arc) { Segs.Add(Seg.Of(arc, arc.AngleDomain.T0, arc.AngleDomain.T1)); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        public ArcCurve(Arc arc, double t0, double t1) { Segs.Add(Seg.Of(arc, t0, t1)); }
        internal override Curve Blank() => new ArcCurve();
        public Arc Arc { get { TryGetArc(out var a); return a; } }
        public double Radius => Arc.Radius;
        public bool IsCompleteCircle => Math.Abs(Arc.Angle - 2 * Math.PI) < 1e-12;
    }

    public struct ControlPoint
    {
        public Point3d Location; public double Weight;
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
    }

    /// <summary>
    /// Plain NURBS curve: it keeps the line and arc pieces it was made from; its control points and knots are the
    /// exact degree-1 or rational degree-2 form of those pieces. Curves created from free control points are
    /// sampled B-splines (no NURBS fitting).
    /// </summary>
    public class NurbsCurve : Curve
    {
        internal override Curve Blank() => new NurbsCurve();
        internal static NurbsCurve FromCurve(Curve c) { if (c == null) return null; var n = new NurbsCurve(); n.Segs.AddRange(c.Segs); return n; }
        public bool IsRational => Segs.Any(s => s.IsArc);
        /// <summary>
        /// Points and Knots build a fresh list on each read, so changing what they return leaves
        /// the curve unchanged, unlike RhinoCommon, where these collections are live views and
        /// editing them edits the curve.
        /// </summary>
        public List<ControlPoint> Points { get { Form(out var p, out _); return p; } }
        public List<double> Knots { get { Form(out _, out var k); return k; } }
        void Form(out List<ControlPoint> pts, out List<double> knots)
        {
            pts = new List<ControlPoint>(); knots = new List<double>();
            if (Segs.Count == 0) return;
            if (Degree == 1) { foreach (var s in Segs) { pts.Add(new ControlPoint(s.Start, 1)); knots.Add(s.T0); } pts.Add(new ControlPoint(PointAtEnd, 1)); knots.Add(Domain.T1); return; }
            pts.Add(new ControlPoint(PointAtStart, 1)); knots.Add(Domain.T0); knots.Add(Domain.T0);
            foreach (var s in Segs)
            {
                int n = s.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Arc.Angle) / (Math.PI / 2) - 1e-9)) : 1;
                for (int i = 0; i < n; i++)
                {
                    double a = (double)i / n, b = (double)(i + 1) / n;
                    if (s.IsArc)
                    {
                        double h = Math.Abs(s.Arc.Angle) / n / 2; var m = s.At((a + b) / 2) - s.Arc.Center;
                        pts.Add(new ControlPoint(s.Arc.Center + m / Math.Cos(h), Math.Cos(h)));
                    }
                    else pts.Add(new ControlPoint(s.At(0.5), 1));
                    pts.Add(new ControlPoint(s.At(b), 1)); double t = s.T0 + b * (s.T1 - s.T0); knots.Add(t); knots.Add(t);
                }
            }
        }
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var cv = points.ToList(); if (periodic) cv.AddRange(cv.Take(degree));
            int n = cv.Count; if (n < 2) return null; int p = Math.Max(1, Math.Min(degree, n - 1));
            if (p == 1) return FromCurve(new PolylineCurve(cv));
            var knots = new double[n + p + 1];
            for (int i = 0; i < knots.Length; i++) knots[i] = periodic ? i - p : Math.Max(0, Math.Min(n - p, i - p));
            double t0 = knots[p], t1 = knots[n]; int samples = 16 * (n - p);
            var pts = Enumerable.Range(0, samples + 1).Select(i => DeBoor(cv, knots, p, t0 + (t1 - t0) * i / samples)).ToList();
            var c = new NurbsCurve();
            for (int i = 0; i < samples; i++) c.Segs.Add(Seg.Of(new Line(pts[i], pts[i + 1]), t0 + (t1 - t0) * i / samples, t0 + (t1 - t0) * (i + 1) / samples));
            return c;
        }
        static Point3d DeBoor(List<Point3d> cv, double[] u, int p, double t)
        {
            int k = p; while (k < cv.Count - 1 && t >= u[k + 1]) k++;
            var d = Enumerable.Range(0, p + 1).Select(j => cv[j + k - p]).ToArray();
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = u[j + 1 + k - r] - u[j + k - p]; double a = den == 0 ? 0 : (t - u[j + k - p]) / den;
                    d[j] = d[j - 1] * (1 - a) + d[j] * a;
                }
            return d[p];
        }
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        internal PolyCurve(IEnumerable<Seg> segs) : base(segs) { Renumbered(); }
        internal override Curve Blank() => new PolyCurve();
        public int SegmentCount => Segs.Count == 0 ? 0 : Segs[Segs.Count - 1].Part + 1;
        public Curve SegmentCurve(int i) { var s = Segs.Where(x => x.Part == i).ToList(); return s.Count == 0 ? null : Piece(s); }
        public bool Append(Line line) => Append(new LineCurve(line));
        public bool Append(Arc arc) => Append(new ArcCurve(arc));
        public bool Append(Curve curve)
        {
            if (curve == null || curve.Segs.Count == 0) return false;
            int part = SegmentCount; double shift = Segs.Count == 0 ? 0 : Domain.T1 - curve.Domain.T0;
            var parts = curve is PolyCurve pc ? pc.Segs.Select(s => s.Part).ToList() : null;
            for (int i = 0; i < curve.Segs.Count; i++)
            {
                var s = curve.Segs[i]; s.T0 += shift; s.T1 += shift; s.Part = part + (parts?[i] ?? 0); Segs.Add(s);
            }
            return true;
        }
        /// <summary>Moves the last end point onto the first start point.</summary>
        internal void CloseExactly()
        {
            var s = Segs[Segs.Count - 1];
            if (s.IsArc) { if (s.End.DistanceTo(PointAtStart) > 0) Segs.Add(Seg.Of(new Line(s.End, PointAtStart), s.T1, s.T1 + 1e-9, s.Part)); return; }
            s.Line.To = PointAtStart; Segs[Segs.Count - 1] = s;
        }
        internal override void Renumbered()
        {
            int part = -1, last = int.MinValue;
            for (int i = 0; i < Segs.Count; i++) { var s = Segs[i]; if (s.Part != last) { last = s.Part; part++; } s.Part = part; Segs[i] = s; }
        }
    }
}
