// Stand-in for RhinoCommon (not the real library): plain surfaces, breps, extrusions and meshes. They keep the polygons
// they were made from, so boxes, faces, edges, vertices, areas, volumes and inside tests come from those polygons.
// Plain on purpose: solid booleans do not cut (difference and union hand back their first operands, intersection keeps
// the operands that overlap by bounding box) and NURBS surface fitting is not done (lofts are ruled between sampled sections).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Uniform = 5 }
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }

    /// <summary>Plain surface: one or more planar polygons, each an outer loop followed by hole loops (open lists, no repeated point).</summary>
    public class Surface : GeometryBase
    {
        internal List<List<List<Point3d>>> Polys = new List<List<List<Point3d>>>();
        internal Surface() { }
        internal static List<Point3d> Open(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList(); if (l.Count > 1 && l[0].DistanceTo(l[l.Count - 1]) <= 1e-12) l.RemoveAt(l.Count - 1);
            for (int i = l.Count - 1; i > 0; i--) if (l[i].DistanceTo(l[i - 1]) <= 1e-12) l.RemoveAt(i);
            return l;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Polys.SelectMany(p => p[0]));
        public override bool Transform(Transform xf)
        {
            Polys = Polys.Select(p => p.Select(l => l.Select(q => xf * q).ToList()).ToList()).ToList(); return true;
        }
        /// <summary>
        /// The copy's polygon list holds the same inner point lists as this surface, so an in-place
        /// edit of one (such as Brep.Flip reversing loops) shows in the other. RhinoCommon's
        /// Duplicate gives an independent copy.
        /// </summary>
        public override GeometryBase Duplicate() { var s = new Surface(); s.Polys.AddRange(Polys); return s; }
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null) return null;
            var s = new Surface(); var pts = profile.Samples().ToList();
            for (int i = 0; i + 1 < pts.Count; i++) s.Polys.Add(new List<List<Point3d>> { new List<Point3d> { pts[i], pts[i + 1], pts[i + 1] + direction, pts[i] + direction } });
            return s;
        }
        /// <summary>The plane of the first polygon; its (u, v) parameters are the surface parameters (degree 1 both ways).</summary>
        internal Plane Plane
        {
            get
            {
                var o = Polys[0][0]; var n = Vector3d.Zero; var c = Point3d.Origin;
                for (int i = 0; i < o.Count; i++) { n += Vector3d.CrossProduct((Vector3d)o[i], (Vector3d)o[(i + 1) % o.Count]); c += o[i]; }
                var pl = new Plane(c / o.Count, n);
                var x = o.Count > 1 ? o[1] - o[0] : Vector3d.XAxis; x -= pl.ZAxis * (x * pl.ZAxis);
                return x.Length > 1e-12 ? new Plane(pl.Origin, x, Vector3d.CrossProduct(pl.ZAxis, x)) : pl;
            }
        }
        public Interval Domain(int direction)
        {
            var pl = Plane; var v = Polys[0][0].Select(p => { pl.ClosestParameter(p, out var u, out var w); return direction == 0 ? u : w; }).ToList();
            return new Interval(v.Min(), v.Max());
        }
        public Point3d PointAt(double u, double v) => Plane.PointAt(u, v);
        public int Degree(int direction) => 1;
        /// <summary>
        /// numberDerivatives is ignored and the two first partials are always returned. RhinoCommon
        /// fills the array to match the number asked for, for example five vectors for second
        /// derivatives.
        /// </summary>
        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            var pl = Plane; point = pl.PointAt(u, v); derivatives = new[] { pl.XAxis, pl.YAxis }; return true;
        }
        /// <summary>The parameter rectangle u × v on the plane.</summary>
        public Surface Trim(Interval u, Interval v)
        {
            var pl = Plane; var s = new Surface();
            s.Polys.Add(new List<List<Point3d>> { new List<Point3d> { pl.PointAt(u.T0, v.T0), pl.PointAt(u.T1, v.T0), pl.PointAt(u.T1, v.T1), pl.PointAt(u.T0, v.T1) } });
            return s;
        }
        public Brep ToBrep() => Brep.CreateFromSurface(this);
        public NurbsSurface ToNurbsSurface() { var n = new NurbsSurface(); n.Polys.AddRange(Polys); return n; }
    }

    /// <summary>Plain NURBS surface: its control points are the polygon corners (weight 1); no fitting.</summary>
    public class NurbsSurface : Surface
    {
        public List<ControlPoint> Points => Polys.SelectMany(p => p.SelectMany(l => l)).Select(p => new ControlPoint(p, 1)).ToList();
        public Collections.NurbsSurfaceKnotList KnotsU => new Collections.NurbsSurfaceKnotList { Domain(0).T0, Domain(0).T1 };
        public Collections.NurbsSurfaceKnotList KnotsV => new Collections.NurbsSurfaceKnotList { Domain(1).T0, Domain(1).T1 };
    }

    /// <summary>Plain extrusion of a profile curve along the normal of its plane.</summary>
    public class Extrusion : Surface
    {
        bool capped; Curve profile; Vector3d path;
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out var pl)) return null;
            var v = pl.ZAxis * height; var pts = planarCurve.Samples().ToList();
            var e = new Extrusion { capped = cap && planarCurve.IsClosed, profile = planarCurve.DuplicateCurve(), path = v };
            for (int i = 0; i + 1 < pts.Count; i++) e.Polys.Add(new List<List<Point3d>> { new List<Point3d> { pts[i], pts[i + 1], pts[i + 1] + v, pts[i] + v } });
            if (e.capped) { var loop = Open(pts); e.Polys.Add(new List<List<Point3d>> { loop.AsEnumerable().Reverse().ToList() }); e.Polys.Add(new List<List<Point3d>> { loop.Select(p => p + v).ToList() }); }
            return e;
        }
        public override GeometryBase Duplicate() { var s = new Extrusion { capped = capped, profile = profile.DuplicateCurve(), path = path }; s.Polys.AddRange(Polys); return s; }
        public override bool Transform(Transform xf)
        {
            var o = profile.PointAtStart; path = xf * (o + path) - xf * o; profile.Transform(xf); return base.Transform(xf);
        }
        public bool IsSolid => capped;
        public bool IsCappedAtTop => capped;
        public bool IsCappedAtBottom => capped;
        public int ProfileCount => 1;
        public Point3d PathStart => profile.TryGetPlane(out var p) ? p.Origin : profile.PointAtStart;
        public Point3d PathEnd => PathStart + path;
        public Curve Profile3d(int profileIndex, double s) { var c = profile.DuplicateCurve(); c.Translate(path * s); return c; }
        public new Brep ToBrep() => ToBrep(false);
        /// <summary>
        /// splitKinkyFaces is ignored here. RhinoCommon splits faces at kinks when it is true.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => Brep.CreateFromSurface(this);
    }

    public class BrepLoop
    {
        internal List<Point3d> Pts;
        public BrepLoopType LoopType { get; internal set; }
        /// <summary>
        /// One empty BrepTrim per loop point, carrying no data. RhinoCommon's trims hold their
        /// parameter-space curves and edge links.
        /// </summary>
        public List<BrepTrim> Trims => Pts.Select(_ => new BrepTrim()).ToList();
        public Curve To3dCurve() => new PolylineCurve(Pts.Concat(new[] { Pts[0] }));
    }
    public class BrepTrim { }

    /// <summary>A brep face: one planar polygon with optional holes.</summary>
    public class BrepFace : Surface
    {
        internal Brep Owner;
        internal List<List<Point3d>> Loops0 => Polys[0];
        internal BrepFace(List<List<Point3d>> loops) { Polys.Add(loops); }
        public List<BrepLoop> Loops => Loops0.Select((l, i) => new BrepLoop { Pts = l, LoopType = i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner }).ToList();
        public BrepLoop OuterLoop => Loops[0];
        /// <summary>
        /// Always false in this stub. In RhinoCommon a face can be reversed against its surface.
        /// </summary>
        public bool OrientationIsReversed => false;
        public Surface UnderlyingSurface() { var s = new Surface(); s.Polys.Add(new List<List<Point3d>> { Loops0[0] }); return s; }
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            var p = PointAt(u, v); double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            if (Loops0.Any(l => Enumerable.Range(0, l.Count).Any(i => new Line(l[i], l[(i + 1) % l.Count]).DistanceTo(p, true) <= tol))) return PointFaceRelation.Boundary;
            return Inside(p, tol) ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }
        internal Point3d ClosestPoint(Point3d p)
        {
            var q = Plane.ClosestPoint(p); if (Inside(q, 1e-9)) return q;
            return Loops0.SelectMany(l => Enumerable.Range(0, l.Count).Select(i => new Line(l[i], l[(i + 1) % l.Count]).ClosestPoint(p, true))).OrderBy(x => x.DistanceTo(p)).First();
        }
        public bool IsPlanar() => IsPlanar(RhinoMath.SqrtEpsilon);
        public bool IsPlanar(double tol) { var pl = Plane; return Loops0.All(l => l.All(p => Math.Abs(pl.DistanceTo(p)) <= tol)); }
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.SqrtEpsilon);
        public bool TryGetPlane(out Plane plane, double tol) { plane = Plane; return IsPlanar(tol); }
        /// <summary>True when the face is its whole surface: one loop covering the parameter rectangle.</summary>
        public bool IsSurface => Loops0.Count == 1 && Math.Abs(AreaCentroid().area - Domain(0).Length * Domain(1).Length) <= 1e-9 * Math.Max(1, AreaCentroid().area);
        public bool ClosestPoint(Point3d p, out double u, out double v) => Plane.ClosestParameter(p, out u, out v);
        public Brep DuplicateFace(bool duplicateMeshes) { var b = new Brep(); b.AddFace(Loops0); return b; }
        public Curve[] DuplicateEdgeCurves() => Loops.Select(l => l.To3dCurve()).ToArray();

        internal (double area, Point3d centroid) AreaCentroid()
        {
            var pl = Plane; double a = 0, cx = 0, cy = 0;
            foreach (var l in Loops0)
                for (int i = 0; i < l.Count; i++)
                {
                    pl.ClosestParameter(l[i], out var x0, out var y0); pl.ClosestParameter(l[(i + 1) % l.Count], out var x1, out var y1);
                    double k = x0 * y1 - x1 * y0; a += k; cx += (x0 + x1) * k; cy += (y0 + y1) * k;
                }
            return a == 0 ? (0, pl.Origin) : (Math.Abs(a / 2), pl.PointAt(cx / (3 * a), cy / (3 * a)));
        }
        /// <summary>True when the point lies on the face's plane inside its outer loop and outside its holes.</summary>
        internal bool Inside(Point3d p, double tol)
        {
            var pl = Plane; if (Math.Abs(pl.DistanceTo(p)) > tol) return false;
            pl.ClosestParameter(p, out var x, out var y); bool inside = false;
            foreach (var l in Loops0)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                {
                    pl.ClosestParameter(l[i], out var xi, out var yi); pl.ClosestParameter(l[j], out var xj, out var yj);
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
            if (inside) return true;
            return Loops0.Any(l => Enumerable.Range(0, l.Count).Any(i => new Line(l[i], l[(i + 1) % l.Count]).DistanceTo(p, true) <= tol));
        }
        /// <summary>Pieces of the face cut by a plane: crossing points of the loop edges paired along the cut line.</summary>
        internal IEnumerable<Curve> Section(Plane plane, double tol)
        {
            var dir = Vector3d.CrossProduct(Plane.ZAxis, plane.ZAxis); if (!dir.Unitize()) yield break;
            var hits = new List<Point3d>();
            foreach (var l in Loops0)
                for (int i = 0; i < l.Count; i++)
                {
                    Point3d a = l[i], b = l[(i + 1) % l.Count]; double da = plane.DistanceTo(a), db = plane.DistanceTo(b);
                    if ((da > 0) != (db > 0) && da != db) hits.Add(a + (b - a) * (da / (da - db)));
                    else if (da == 0 && db != 0 && (plane.DistanceTo(l[(i + l.Count - 1) % l.Count]) > 0) != (db > 0)) hits.Add(a);
                }
            var o = hits.FirstOrDefault(); hits = hits.OrderBy(h => (h - o) * dir).ToList();
            for (int i = 0; i + 1 < hits.Count; i += 2) if (hits[i].DistanceTo(hits[i + 1]) > tol) yield return new LineCurve(hits[i], hits[i + 1]);
        }
    }

    public class BrepEdge : Curve
    {
        internal int valence;
        internal BrepEdge(Point3d a, Point3d b) { Segs.Add(Seg.Of(new Line(a, b), 0, a.DistanceTo(b))); }
        internal override Curve Blank() => new LineCurve();
        public EdgeAdjacency Valence => valence == 1 ? EdgeAdjacency.Naked : valence == 2 ? EdgeAdjacency.Interior : valence > 2 ? EdgeAdjacency.NonManifold : EdgeAdjacency.None;
    }

    public class BrepVertex
    {
        public Point3d Location { get; internal set; }
    }

    /// <summary>Plain brep: a set of planar polygon faces; edges and vertices are found by matching polygon corners.</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(BuildEdges());
        public BrepVertexList Vertices => new BrepVertexList(Corners().Select(p => new BrepVertex { Location = p }).ToList());
        internal void AddFace(List<List<Point3d>> loops)
        {
            var l = loops.Select(Surface.Open).Where(x => x.Count >= 3).ToList();
            if (l.Count > 0) FaceList.Add(new BrepFace(l) { Owner = this });
        }
        internal void AddFace(IEnumerable<Point3d> outer) => AddFace(new List<List<Point3d>> { outer.ToList() });
        static double Tol => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        List<Point3d> Corners()
        {
            var r = new List<Point3d>();
            foreach (var p in FaceList.SelectMany(f => f.Loops0.SelectMany(l => l))) if (!r.Any(q => q.DistanceTo(p) <= Tol)) r.Add(p);
            return r;
        }
        /// <summary>An edge's key either way round: its end points snapped to the tolerance grid.</summary>
        static (long, long, long, long, long, long) EdgeKey(Point3d a, Point3d b, double tol)
        {
            (long, long, long) Q(Point3d p) => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            var (p, q) = (Q(a), Q(b)); if (p.CompareTo(q) > 0) (p, q) = (q, p);
            return (p.Item1, p.Item2, p.Item3, q.Item1, q.Item2, q.Item3);
        }
        List<BrepEdge> BuildEdges()
        {
            var r = new List<BrepEdge>(); var byKey = new Dictionary<(long, long, long, long, long, long), BrepEdge>();
            foreach (var l in FaceList.SelectMany(f => f.Loops0))
                for (int i = 0; i < l.Count; i++)
                {
                    Point3d a = l[i], b = l[(i + 1) % l.Count]; var k = EdgeKey(a, b, Tol);
                    if (!byKey.TryGetValue(k, out var e)) r.Add(byKey[k] = e = new BrepEdge(a, b));
                    e.valence++;
                }
            return r;
        }
        public override bool IsValid => FaceList.Count > 0;
        public List<BrepLoop> Loops => FaceList.SelectMany(f => f.Loops).ToList();
        public List<BrepTrim> Trims => Loops.SelectMany(l => l.Trims).ToList();
        /// <summary>
        /// Nothing is repaired in this stub; it only reports IsValid. RhinoCommon tries to fix the
        /// brep.
        /// </summary>
        public bool Repair(double tol) => IsValid;
        public Point3d ClosestPoint(Point3d p) => FaceList.Select(f => f.ClosestPoint(p)).OrderBy(q => q.DistanceTo(p)).DefaultIfEmpty(Point3d.Unset).First();
        /// <summary>Plain (see top of file): splitting is a solid boolean, so no pieces come back.</summary>
        public Brep[] Split(Brep cutter, double tol) => new Brep[0];
        public Brep[] Split(IEnumerable<Brep> cutters, double tol) => new Brep[0];
        public bool IsSolid { get { var e = BuildEdges(); return e.Count > 0 && e.All(x => x.valence == 2); } }
        public bool IsManifold => BuildEdges().All(x => x.valence <= 2);
        public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None : VolumeCentroid().volume >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
        public void Flip() { foreach (var f in FaceList) for (int i = 0; i < f.Loops0.Count; i++) f.Loops0[i].Reverse(); }

        /// <summary>Signed volume (outward faces positive) and centroid by the divergence theorem over fan triangles.</summary>
        internal (double volume, Point3d centroid) VolumeCentroid()
        {
            double v = 0; var c = Vector3d.Zero;
            foreach (var l in FaceList.SelectMany(f => f.Loops0))
                for (int i = 1; i + 1 < l.Count; i++)
                {
                    Vector3d a = (Vector3d)l[0], b = (Vector3d)l[i], d = (Vector3d)l[i + 1];
                    double t = a * Vector3d.CrossProduct(b, d) / 6; v += t; c += (a + b + d) * (t / 4);
                }
            return (v, v == 0 ? Point3d.Origin : (Point3d)(c / v));
        }
        public double GetVolume() => Math.Abs(VolumeCentroid().volume);
        public double GetVolume(double relativeTolerance, double absoluteTolerance) => GetVolume();
        public bool IsPointInside(Point3d p, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            if (FaceList.Any(f => f.Inside(p, tolerance))) return !strictlyIn;
            var ray = new Vector3d(0.5773, 0.5774, 0.5775); int hits = 0;
            foreach (var f in FaceList)
            {
                var pl = f.Plane; double den = ray * pl.ZAxis; if (Math.Abs(den) < 1e-12) continue;
                double t = (pl.Origin - p) * pl.ZAxis / den; if (t > 0 && f.Inside(p + ray * t, 1e-9)) hits++;
            }
            return hits % 2 == 1;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(FaceList.SelectMany(f => f.Loops0[0]));
        public override bool Transform(Transform xf) { foreach (var f in FaceList) f.Transform(xf); return true; }
        public Brep DuplicateBrep() { var b = new Brep(); foreach (var f in FaceList) b.AddFace(f.Loops0.Select(l => l.ToList()).ToList()); return b; }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public void Append(Brep other) { foreach (var f in other.FaceList) AddFace(f.Loops0.Select(l => l.ToList()).ToList()); }
        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => BuildEdges().Where(e => !nakedOnly || e.valence == 1).Select(e => (Curve)new LineCurve(e.PointAtStart, e.PointAtEnd)).ToArray();
        /// <summary>
        /// outer and inner are ignored and every naked edge is returned. RhinoCommon uses these
        /// flags to choose outer or inner boundaries.
        /// </summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => DuplicateEdgeCurves(true);
        public Brep CapPlanarHoles(double tol)
        {
            var naked = Curve.JoinCurves(DuplicateEdgeCurves(true), tol);
            if (naked.Length == 0 || naked.Any(c => !c.IsClosed || !c.IsPlanar(tol))) return null;
            var b = DuplicateBrep(); foreach (var c in naked) b.AddFace(c.Samples()); return b;
        }
        /// <summary>
        /// No faces are merged and false is always returned. RhinoCommon merges coplanar neighbours
        /// and returns true when it did.
        /// </summary>
        public bool MergeCoplanarFaces(double tol) => false;

        public static Brep CreateFromBox(BoundingBox box) => CreateFromBox(box.GetCorners());
        public static Brep CreateFromBox(Box box) => CreateFromBox(box.GetCorners());
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners.ToArray(); if (c.Length != 8) return null; var b = new Brep();
            foreach (var f in new[] { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } })
                b.AddFace(f.Select(i => c[i]));
            if (b.VolumeCentroid().volume < 0) b.Flip();
            return b;
        }
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tol) { var r = new Brep(); r.AddFace(new[] { a, b, c }); return r.IsValid ? r : null; }
        /// <summary>
        /// A non-planar quad becomes two triangular faces split along a to c. RhinoCommon makes one
        /// bilinear face from the four corners.
        /// </summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tol)
        {
            var r = new Brep(); var pl = new Plane(a, b, c);
            if (Math.Abs(pl.DistanceTo(d)) <= tol) r.AddFace(new[] { a, b, c, d }); else { r.AddFace(new[] { a, b, c }); r.AddFace(new[] { a, c, d }); }
            return r.IsValid ? r : null;
        }
        /// <summary>Planar faces from closed planar curves: each outer curve with the curves inside it as holes.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> curves, double tol)
        {
            var cs = curves.Where(c => c != null && c.IsClosed && c.IsPlanar(Math.Max(tol, 1e-9))).ToList(); if (cs.Count == 0) return null;
            var plane = Regions.PlaneOf(cs);
            int Depth(Curve c) => cs.Count(o => o != c && o.Contains(c.PointAtStart, plane, tol) == PointContainment.Inside);
            var r = new List<Brep>();
            foreach (var outer in cs.Where(c => Depth(c) % 2 == 0))
            {
                int d = Depth(outer);
                var holes = cs.Where(c => Depth(c) == d + 1 && outer.Contains(c.PointAtStart, plane, tol) == PointContainment.Inside);
                var b = new Brep(); b.AddFace(new[] { outer }.Concat(holes).Select(c => c.Samples().ToList()).ToList()); r.Add(b);
            }
            return r.Count == 0 ? null : r.ToArray();
        }
        public static Brep[] CreatePlanarBreps(Curve curve, double tol) => CreatePlanarBreps(new[] { curve }, tol);
        /// <summary>Ruled loft: each section sampled to the same number of points and joined by quads.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType type, bool closed)
        {
            // start, end and type are never read, so every loft is ruled. RhinoCommon uses them
            // for pointed ends and for the loft style.
            var cs = curves.Where(c => c != null).ToList(); if (cs.Count < 2) return new Brep[0];
            bool poly = cs.All(c => c.IsPolyline() && c.Segs.Count == cs[0].Segs.Count);
            int n = poly ? cs[0].Segs.Count : Math.Max(32, cs.Max(c => c.Samples().Count() - 1));
            var rows = cs.Select(c => poly ? c.Samples().ToList() : (c.DivideByCount(n, true) ?? new double[0]).Select(c.PointAt).Concat(c.IsClosed ? new[] { c.PointAtStart } : new Point3d[0]).ToList()).ToList();
            var b = new Brep();
            for (int k = 0; k + 1 < rows.Count + (closed ? 1 : 0); k++)
            {
                var r0 = rows[k]; var r1 = rows[(k + 1) % rows.Count];
                for (int i = 0; i + 1 < Math.Min(r0.Count, r1.Count); i++)
                {
                    var q = CreateFromCornerPoints(r0[i], r0[i + 1], r1[i + 1], r1[i], 1e-9); if (q != null) b.Append(q);
                }
            }
            return b.IsValid ? new[] { b } : new Brep[0];
        }
        public static Brep CreateFromSurface(Surface s)
        {
            if (s == null) return null; var b = new Brep(); foreach (var p in s.Polys) b.AddFace(p.Select(l => l.ToList()).ToList()); return b.IsValid ? b : null;
        }
        /// <summary>Joins breps that share edges into one brep each.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> breps, double tol)
        {
            var left = breps.Where(b => b != null).ToList(); var root = Enumerable.Range(0, left.Count).ToArray();
            int Find(int i) => root[i] == i ? i : root[i] = Find(root[i]);
            var seen = new Dictionary<(long, long, long, long, long, long), int>();
            for (int i = 0; i < left.Count; i++)
                foreach (var l in left[i].FaceList.SelectMany(f => f.Loops0))
                    for (int k = 0; k < l.Count; k++)
                    {
                        var key = EdgeKey(l[k], l[(k + 1) % l.Count], tol);
                        if (seen.TryGetValue(key, out var j)) root[Find(i)] = Find(j); else seen[key] = i;
                    }
            return left.Select((b, i) => (b, i)).GroupBy(x => Find(x.i)).Select(g => { var cur = new Brep(); foreach (var x in g) cur.Append(x.b); return cur; }).ToArray();
        }
        public static Brep[] CreateSolid(IEnumerable<Brep> breps, double tol) => JoinBreps(breps, tol).Where(b => b.IsSolid).ToArray();

        // Plain solid booleans (see top of file).
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tol) => breps.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();
        public static Brep[] CreateBooleanDifference(Brep a, Brep b, double tol) => a == null ? null : new[] { a.DuplicateBrep() };
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> a, IEnumerable<Brep> b, double tol) => a.Where(x => x != null).Select(x => x.DuplicateBrep()).ToArray();
        public static Brep[] CreateBooleanIntersection(Brep a, Brep b, double tol) => CreateBooleanIntersection(new[] { a }, new[] { b }, tol);
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> a, IEnumerable<Brep> b, double tol)
        {
            var bs = b.Where(x => x != null).ToList();
            return a.Where(x => x != null && bs.Any(y => BoundingBox.Intersection(x.GetBoundingBox(true), y.GetBoundingBox(true)).IsValid)).Select(x => x.DuplicateBrep()).ToArray();
        }
    }

    /// <summary>Plain mesh: vertex and face lists; made from breps by fan triangles of their faces.</summary>
    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; } = new MeshVertexNormalList();
        public void Append(IEnumerable<Mesh> others) { foreach (var m in others) Append(m); }
        /// <summary>
        /// Does nothing in this stub. RhinoCommon removes unused vertices and invalid faces.
        /// </summary>
        public bool Compact() => true;
        IEnumerable<(int, int)> EdgeKeys() => Faces.SelectMany(f => (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }) is var v ? v.Select((a, i) => (Math.Min(a, v[(i + 1) % v.Length]), Math.Max(a, v[(i + 1) % v.Length]))) : null);
        public bool IsClosed => Faces.Count > 0 && EdgeKeys().GroupBy(e => e).All(g => g.Count() == 2);
        /// <summary>
        /// topologicalTest is ignored and isOriented is always true. RhinoCommon checks that faces
        /// sharing an edge agree in orientation.
        /// </summary>
        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var g = EdgeKeys().GroupBy(e => e).ToList(); isOriented = true; hasBoundary = g.Any(x => x.Count() == 1); return g.All(x => x.Count() <= 2);
        }
        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Select(v => (Point3d)v));
        public override bool Transform(Transform xf) { for (int i = 0; i < Vertices.Count; i++) { var p = xf * (Point3d)Vertices[i]; Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); } return true; }
        public override GeometryBase Duplicate() { var m = new Mesh(); m.Append(this); return m; }
        public void Append(Mesh other)
        {
            int o = Vertices.Count; foreach (var v in other.Vertices) Vertices.Add(v);
            foreach (var f in other.Faces) Faces.AddFace(new MeshFace(f.A + o, f.B + o, f.C + o, f.D + o));
        }
        /// <summary>
        /// mp is ignored, and each face is fanned from its outer loop only, so holes are filled.
        /// RhinoCommon meshes to the parameters and leaves holes open.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters mp)
        {
            if (brep == null) return null;
            return brep.FaceList.Select(f =>
            {
                var m = new Mesh(); var l = f.Loops0[0]; foreach (var p in l) m.Vertices.Add(p.X, p.Y, p.Z);
                for (int i = 1; i + 1 < l.Count; i++) m.Faces.AddFace(0, i, i + 1);
                return m;
            }).ToArray();
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters { RelativeTolerance = 0.65, GridAngle = 0, GridMinCount = 16 };
        public double RelativeTolerance { get; set; }
        public double MinimumEdgeLength { get; set; } = 0.0001;
        public int GridMinCount { get; set; }
        public double GridAngle { get; set; } = RhinoMath.ToRadians(20);
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsSurfaceKnotList : List<double>
    {
        public int KnotMultiplicity(int index) => this.Count(k => k == this[index]);
    }
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep brep;
        internal BrepFaceList(Brep b) { brep = b; }
        public int Count => brep.FaceList.Count;
        public BrepFace this[int i] => brep.FaceList[i];
        /// <summary>
        /// Both overloads return true without splitting anything. RhinoCommon splits faces at
        /// kinks.
        /// </summary>
        public bool SplitKinkyFaces() => true;
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
        public IEnumerator<BrepFace> GetEnumerator() => brep.FaceList.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> edges;
        internal BrepEdgeList(List<BrepEdge> e) { edges = e; }
        public int Count => edges.Count;
        public BrepEdge this[int i] => edges[i];
        public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly List<BrepVertex> verts;
        internal BrepVertexList(List<BrepVertex> v) { verts = v; }
        public int Count => verts.Count;
        public BrepVertex this[int i] => verts[i];
        public IEnumerator<BrepVertex> GetEnumerator() => verts.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly List<Point3f> pts = new List<Point3f>();
        public int Count => pts.Count;
        public Point3f this[int i] { get => pts[i]; set => pts[i] = value; }
        public int Add(Point3f p) { pts.Add(p); return pts.Count - 1; }
        public int Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
        public void AddVertices(IEnumerable<Point3d> ps) { foreach (var p in ps) Add(p); }
        public Point3d[] ToPoint3dArray() => pts.Select(p => (Point3d)p).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => pts.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        public int Count { get; private set; }
        /// <summary>Plain: normals are not stored; only marks that they were asked for.</summary>
        public bool ComputeNormals() { Count = -1; return true; }
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> faces = new List<MeshFace>();
        public int Count => faces.Count;
        public MeshFace this[int i] => faces[i];
        public int AddFace(MeshFace f) { faces.Add(f); return faces.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public void AddFaces(IEnumerable<MeshFace> fs) { foreach (var f in fs) AddFace(f); }
        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
