// Stand-in for RhinoCommon (not the real library): planar region relations, splits and booleans (handed on to Clipper2),
// curve offsets, and area/volume properties, written from the plug-in's calls.
using Clipper2Lib;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    internal static class Regions
    {
        internal static Plane PlaneOf(IEnumerable<Curve> curves) =>
            curves.FirstOrDefault(c => c != null && c.TryGetPlane(out _)) is Curve c0 && c0.TryGetPlane(out var p) ? p : Plane.WorldXY;

        internal static RegionContainment Relationship(Curve a, Curve b, Plane plane, double tol)
        {
            if (Intersection.CurveCurve(a, b, tol, tol).Count > 0) return RegionContainment.MutualIntersection;
            if (b.Contains(a.PointAtStart, plane, tol) == PointContainment.Inside) return RegionContainment.AInsideB;
            if (a.Contains(b.PointAtStart, plane, tol) == PointContainment.Inside) return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        /// <summary>Closed curves split along every piece of an open curve that runs across them (plane coordinates).</summary>
        internal static CurveBooleanRegions Split(IEnumerable<Curve> curves, Plane plane, double tol)
        {
            List<Point3d> Flat(Curve c) => c.Samples(Math.PI / 90).Select(p => { plane.ClosestParameter(p, out var u, out var v); return new Point3d(u, v, 0); }).ToList();
            var faces = curves.Where(c => c != null && c.IsClosed).Select(c => { var f = Flat(c); f.RemoveAt(f.Count - 1); return f; }).ToList();
            foreach (var l in curves.Where(c => c != null && !c.IsClosed).Select(Flat))
                foreach (var ch in faces.SelectMany(f => Chords(f, l, tol)).ToList())
                {
                    var m = ch[0] + (ch[1] - ch[0]) * 0.5; int k = faces.FindIndex(f => Inside(f, m));
                    if (k < 0) continue;
                    var f0 = faces[k]; var (ea, sa) = OnEdge(f0, ch[0]); var (eb, sb) = OnEdge(f0, ch[ch.Count - 1]);
                    var back = Enumerable.Reverse(ch).ToList();
                    faces[k] = ch.Concat(Walk(f0, eb, sb, ea, sa)).ToList();
                    faces.Add(back.Concat(Walk(f0, ea, sa, eb, sb)).ToList());
                }
            return new CurveBooleanRegions(faces.Where(f => f.Count > 2).Select(f => (Curve)new PolylineCurve(f.Append(f[0]).Select(q => plane.PointAt(q.X, q.Y)))).ToList());
        }
        // Pieces of the open polyline between two crossings of the face's boundary that lie inside the face.
        static IEnumerable<List<Point3d>> Chords(List<Point3d> f, List<Point3d> l, double tol)
        {
            var xs = new List<(double t, Point3d p)>();
            for (int i = 0; i + 1 < l.Count; i++)
                for (int e = 0; e < f.Count; e++)
                    if (SegX(l[i], l[i + 1], f[e], f[(e + 1) % f.Count], out double s, out _) && !xs.Any(x => x.p.DistanceTo(l[i] + (l[i + 1] - l[i]) * s) <= tol))
                        xs.Add((i + s, l[i] + (l[i + 1] - l[i]) * s));
            xs.Sort((a, b) => a.t.CompareTo(b.t));
            for (int j = 0; j + 1 < xs.Count; j++)
            {
                var ch = new List<Point3d> { xs[j].p };
                for (int i = (int)Math.Floor(xs[j].t) + 1; i <= xs[j + 1].t; i++) if (l[i].DistanceTo(ch[ch.Count - 1]) > tol) ch.Add(l[i]);
                if (xs[j + 1].p.DistanceTo(ch[ch.Count - 1]) > tol) ch.Add(xs[j + 1].p); else ch[ch.Count - 1] = xs[j + 1].p;
                if (ch.Count > 1 && Inside(f, ch[0] + (ch[1] - ch[0]) * 0.5)) yield return ch;
            }
        }
        static bool SegX(Point3d a, Point3d b, Point3d c, Point3d d, out double s, out double t)
        {
            double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X); s = t = 0;
            if (Math.Abs(den) < 1e-15) return false;
            s = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
            t = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
            return s >= 0 && s <= 1 && t >= 0 && t < 1;
        }
        static bool Inside(List<Point3d> f, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = f.Count - 1; i < f.Count; j = i++)
                if ((f[i].Y > p.Y) != (f[j].Y > p.Y) && p.X < (f[j].X - f[i].X) * (p.Y - f[i].Y) / (f[j].Y - f[i].Y) + f[i].X) inside = !inside;
            return inside;
        }
        // The boundary edge nearest a point and the point's parameter along it.
        static (int e, double s) OnEdge(List<Point3d> f, Point3d p) => Enumerable.Range(0, f.Count)
            .Select(e => { var ln = new Line(f[e], f[(e + 1) % f.Count]); double s = ln.ClosestParameter(p); s = Math.Max(0, Math.Min(1, s)); return (e, s, d: ln.PointAt(s).DistanceTo(p)); })
            .OrderBy(x => x.d).Select(x => (x.e, x.s)).First();
        // The boundary vertices met going forward from (e1, s1) to (e2, s2).
        static IEnumerable<Point3d> Walk(List<Point3d> f, int e1, double s1, int e2, double s2)
        {
            int n = e1 == e2 && s1 <= s2 ? 0 : (e2 - e1 + f.Count) % f.Count + (e1 == e2 ? f.Count : 0);
            for (int i = 1; i <= n; i++) yield return f[(e1 + i) % f.Count];
        }

        static PathsD ToPaths(IEnumerable<Curve> curves, Plane plane)
        {
            var r = new PathsD();
            foreach (var c in curves)
            {
                if (c == null || !c.IsClosed) continue;
                var path = new PathD();
                foreach (var p in c.Samples(Math.PI / 90)) { plane.ClosestParameter(p, out var u, out var v); path.Add(new PointD(u, v)); }
                path.RemoveAt(path.Count - 1);
                r.Add(path);
            }
            return r;
        }
        static int Digits(double tol) => Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tol, 1e-8))) + 1));

        /// <summary>Planar region boolean of closed curves in the plane of the first curve; results are closed polylines.</summary>
        internal static Curve[] Boolean(IEnumerable<Curve> a, IEnumerable<Curve> b, ClipType op, double tol)
        {
            var la = a.Where(c => c != null).ToList(); var lb = b?.Where(c => c != null).ToList() ?? new List<Curve>();
            if (la.Count == 0 || la.Concat(lb).Any(c => !c.IsClosed)) return new Curve[0];
            var plane = PlaneOf(la);
            var res = Clipper.BooleanOp(op, ToPaths(la, plane), ToPaths(lb, plane), FillRule.NonZero, Digits(tol));
            return res.Select(path =>
            {
                var pts = path.Select(q => plane.PointAt(q.x, q.y)).ToList(); pts.Add(pts[0]);
                return (Curve)new PolylineCurve(pts);
            }).ToArray();
        }
    }

    /// <summary>The regions a set of planar curves bounds: each closed curve cut along the chords of the open ones.</summary>
    public class CurveBooleanRegions
    {
        readonly List<Curve> regions;
        internal CurveBooleanRegions(List<Curve> r) { regions = r; }
        public int RegionCount => regions.Count;
        /// <summary>
        /// Each region is a single outer curve here, so RegionCurves always returns one curve.
        /// RhinoCommon returns every boundary of the region, holes included.
        /// </summary>
        public Curve[] RegionCurves(int i) => new[] { regions[i] };
    }

    /// <summary>Offset of a planar curve piece by piece: lines shift, arcs change radius, corners are cut, extended or rounded.</summary>
    internal static class OffsetCurve
    {
        internal static Curve[] Run(Curve c, Plane plane, double d, double tol, CurveOffsetCornerStyle style)
        {
            if (c == null || c.Segs.Count == 0) return null;
            bool closed = c.IsClosed; var pieces = new List<(Seg off, Point3d joint)>();
            foreach (var s in c.Segs)
            {
                var o = Shift(s, plane, d); if (o == null) continue;
                pieces.Add((o.Value, s.Start));
            }
            for (int round = 0; round < c.Segs.Count + 1 && pieces.Count > 0; round++)
            {
                var joined = Join(pieces, plane, d, tol, style, closed, out var bad);
                // At most one offset curve is returned. RhinoCommon's Curve.Offset can return
                // several curves when the offset breaks apart.
                if (bad < 0) return joined.Count == 0 ? null : new[] { Build(joined) };
                pieces.RemoveAt(bad);
            }
            return null;
        }

        static Seg? Shift(Seg s, Plane plane, double d)
        {
            if (!s.IsArc)
            {
                var side = Vector3d.CrossProduct(s.Line.Direction, plane.ZAxis); if (!side.Unitize()) return null;
                var l = s.Line; l.Transform(Transform.Translation(side * d)); return Seg.Of(l, s.T0, s.T1);
            }
            var a = s.Arc; double r = a.Radius + (a.Plane.ZAxis * plane.ZAxis > 0 ? d : -d);
            if (r <= 1e-9) return null;
            a.Radius = r; return Seg.Of(a, s.T0, s.T1);
        }

        /// <summary>Joins consecutive offset pieces; <paramref name="bad"/> names a piece that turned around (to drop), or -1.</summary>
        static List<Seg> Join(List<(Seg off, Point3d joint)> pieces, Plane plane, double d, double tol, CurveOffsetCornerStyle style, bool closed, out int bad)
        {
            var segs = pieces.Select(p => p.off).ToList(); var orig = segs.ToList(); var fill = new Dictionary<int, Seg>();
            int n = segs.Count; bad = -1;
            for (int i = 0; i < (closed ? n : n - 1); i++)
            {
                int j = (i + 1) % n; var a = segs[i]; var b = segs[j]; var vertex = pieces[j].joint;
                if (a.End.DistanceTo(b.Start) <= tol) { var m = a.End; SetEnd(ref a, m); SetStart(ref b, m); }
                else if (Meet(a, b, vertex, out var x))
                {
                    bool concave = (x - a.End) * a.Tangent(1) < 0;
                    if (concave || style != CurveOffsetCornerStyle.Round) { SetEnd(ref a, x); SetStart(ref b, x); }
                    else fill[i] = Seg.Of(new Arc(a.End, a.Tangent(1), b.Start), 0, 1);
                }
                else if (style == CurveOffsetCornerStyle.Round && Math.Abs(a.End.DistanceTo(vertex) - Math.Abs(d)) < 1e-6 * Math.Max(1, Math.Abs(d))) fill[i] = Seg.Of(new Arc(a.End, a.Tangent(1), b.Start), 0, 1);
                else fill[i] = Seg.Of(new Line(a.End, b.Start), 0, 1);
                segs[i] = a; segs[j] = b;
            }
            for (int i = 0; i < n; i++)
                if (segs[i].Length <= tol || segs[i].IsArc != orig[i].IsArc || (segs[i].End - segs[i].Start) * (orig[i].End - orig[i].Start) < 0 && !segs[i].IsArc
                    || segs[i].IsArc && segs[i].Arc.Angle <= 0) { if (n > 1) { bad = i; return null; } }
            var r = new List<Seg>();
            for (int i = 0; i < n; i++) { r.Add(segs[i]); if (fill.TryGetValue(i, out var f)) r.Add(f); }
            return r;
        }
        static bool Meet(Seg a, Seg b, Point3d near, out Point3d x)
        {
            x = Point3d.Unset; double best = double.MaxValue;
            var la = a.IsArc ? a : Seg.Of(Long(a.Line), 0, 1); var lb = b.IsArc ? b : Seg.Of(Long(b.Line), 0, 1);
            if (la.IsArc) la.Arc.AngleDomain = new Interval(0, 2 * Math.PI);
            if (lb.IsArc) lb.Arc.AngleDomain = new Interval(0, 2 * Math.PI);
            foreach (var (sa, _) in Intersection.Pieces(la, lb, 1e-7 * Math.Max(1, near.DistanceTo(Point3d.Origin))))
            {
                var p = la.At(sa); double dd = p.DistanceTo(near); if (dd < best) { best = dd; x = p; }
            }
            return x.IsValid;
        }
        static Line Long(Line l) { var r = l; double e = 1e4 * Math.Max(1, l.Length); r.Extend(e, e); return r; }
        static void SetEnd(ref Seg s, Point3d p)
        {
            if (!s.IsArc) { s.Line.To = p; return; }
            var d = s.Arc.AngleDomain; double a = Angle(s.Arc, p, d.T1); s.Arc.AngleDomain = new Interval(d.T0, a);
        }
        static void SetStart(ref Seg s, Point3d p)
        {
            if (!s.IsArc) { s.Line.From = p; return; }
            var d = s.Arc.AngleDomain; double a = Angle(s.Arc, p, d.T0); s.Arc.AngleDomain = new Interval(a, d.T1);
        }
        static double Angle(Arc arc, Point3d p, double near)
        {
            arc.Plane.ClosestParameter(p, out var u, out var v); double a = Math.Atan2(v, u);
            while (a < near - Math.PI) a += 2 * Math.PI; while (a > near + Math.PI) a -= 2 * Math.PI; return a;
        }
        static Curve Build(List<Seg> segs)
        {
            double t = 0; var r = new List<Seg>();
            foreach (var s in segs) { var x = s; x.T0 = t; t += Math.Max(s.Length, 1e-12); x.T1 = t; x.Part = 0; r.Add(x); }
            if (r.All(s => !s.IsArc)) for (int i = 0; i < r.Count; i++) { var x = r[i]; x.T0 = i; x.T1 = i + 1; r[i] = x; }
            return Curve.Piece(r);
        }
    }

    public class AreaMassProperties
    {
        /// <summary>
        /// Only Area and Centroid exist here. RhinoCommon's class also carries moments and error
        /// estimates.
        /// </summary>
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, RhinoMath.SqrtEpsilon);
        /// <summary>
        /// tol is never used, so planarity rests on TryGetPlane alone. RhinoCommon applies the
        /// given planar tolerance.
        /// </summary>
        public static AreaMassProperties Compute(Curve c, double tol)
        {
            if (c == null || !c.IsClosed || !c.TryGetPlane(out var pl)) return null;
            // Area and centroid come from a sampled polyline, so curved parts give a chord
            // approximation rather than RhinoCommon's exact result for the curve.
            var pts = c.Samples(Math.PI / 720).ToList(); double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                pl.ClosestParameter(pts[i], out var x0, out var y0); pl.ClosestParameter(pts[i + 1], out var x1, out var y1);
                double k = x0 * y1 - x1 * y0; a += k; cx += (x0 + x1) * k; cy += (y0 + y1) * k;
            }
            if (a == 0) return null;
            return new AreaMassProperties { Area = Math.Abs(a / 2), Centroid = pl.PointAt(cx / (3 * a), cy / (3 * a)) };
        }
        public static AreaMassProperties Compute(BrepFace face)
        {
            var (a, c) = face.AreaCentroid(); return a == 0 ? null : new AreaMassProperties { Area = a, Centroid = c };
        }
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null; double a = 0; var c = Vector3d.Zero;
            foreach (var f in mesh.Faces)
                foreach (var (i, j, k) in f.IsQuad ? new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) } : new[] { (f.A, f.B, f.C) })
                {
                    Point3d p = mesh.Vertices[i], q = mesh.Vertices[j], r = mesh.Vertices[k];
                    double t = Vector3d.CrossProduct(q - p, r - p).Length / 2; a += t; c += ((Vector3d)p + (Vector3d)q + (Vector3d)r) * (t / 3);
                }
            return a == 0 ? null : new AreaMassProperties { Area = a, Centroid = (Point3d)(c / a) };
        }
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            double a = 0; var c = Vector3d.Zero;
            foreach (var f in brep.Faces) { var (fa, fc) = f.AreaCentroid(); a += fa; c += (Vector3d)fc * fa; }
            return a == 0 ? null : new AreaMassProperties { Area = a, Centroid = (Point3d)(c / a) };
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null) return null; var (v, c) = brep.VolumeCentroid();
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = c };
        }
    }
}
