// Stand-in for RhinoCommon (not the real library): curves as chains of line and arc pieces with parameter spans,
// so length, evaluation, closest point, trim, split, join, divide and offset compute for real. Written from the plug-in's calls.
namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum Continuity { None = 0, C0_continuous = 1, C1_continuous = 2, G1_continuous = 7, C0_locus_continuous = 11, C1_locus_continuous = 12, G1_locus_continuous = 17 }

    /// <summary>One piece of a curve: a line or an arc, with the span of curve parameters it covers.</summary>
    internal struct Seg
    {
        public bool IsArc; public Line Line; public Arc Arc; public double T0, T1; public int Part;
        public static Seg Of(Line l, double t0, double t1, int part = 0) => new Seg { Line = l, T0 = t0, T1 = t1, Part = part };
        public static Seg Of(Arc a, double t0, double t1, int part = 0) => new Seg { IsArc = true, Arc = a, T0 = t0, T1 = t1, Part = part };
        public double Length => IsArc ? Arc.Length : Line.Length;
        public double Local(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public Point3d At(double s) => IsArc ? Arc.PointAt(Arc.AngleDomain.ParameterAt(s)) : Line.PointAt(s);
        public Vector3d Tangent(double s) => IsArc ? Arc.TangentAt(Arc.AngleDomain.ParameterAt(s)) : Line.UnitTangent;
        public Point3d Start => At(0);
        public Point3d End => At(1);
        public double Closest(Point3d p)
        {
            if (!IsArc) return Math.Max(0, Math.Min(1, Line.ClosestParameter(p)));
            return Arc.AngleDomain.NormalizedParameterAt(Arc.ClosestParameter(p));
        }
        public Seg Sub(double s0, double s1)
        {
            var r = this; r.T0 = T0 + s0 * (T1 - T0); r.T1 = T0 + s1 * (T1 - T0);
            if (IsArc) r.Arc.AngleDomain = new Interval(Arc.AngleDomain.ParameterAt(s0), Arc.AngleDomain.ParameterAt(s1));
            else r.Line = new Line(Line.PointAt(s0), Line.PointAt(s1));
            return r;
        }
        public Seg Reversed(double t0, double t1)
        {
            var r = this; r.T0 = t0; r.T1 = t1;
            if (IsArc) r.Arc.Reverse(); else r.Line.Flip();
            return r;
        }
        public IEnumerable<Seg> Transformed(Transform xf)
        {
            if (!IsArc) { var l = Line; l.Transform(xf); yield return Of(l, T0, T1, Part); yield break; }
            var a = Arc; a.Transform(xf);
            var self = this;
            bool ok = a.IsValid && Enumerable.Range(1, 3).All(k => Math.Abs(a.Center.DistanceTo(xf * self.At(k / 4.0)) - a.Radius) <= 1e-9 * Math.Max(1, a.Radius));
            if (ok) { yield return Of(a, T0, T1, Part); yield break; }
            int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (Math.PI / 32)));
            for (int i = 0; i < n; i++) yield return Of(new Line(xf * At((double)i / n), xf * At((double)(i + 1) / n)), T0 + (T1 - T0) * i / n, T0 + (T1 - T0) * (i + 1) / n, Part);
        }
        public IEnumerable<Point3d> Samples(double maxAngle = Math.PI / 32)
        {
            int n = IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(Arc.Angle) / maxAngle)) : 1;
            for (int i = 0; i <= n; i++) yield return At((double)i / n);
        }
        public void AddToBox(ref BoundingBox b)
        {
            b.Union(Start); b.Union(End);
            if (!IsArc) return;
            for (int k = 0; k < 3; k++)
            {
                double a0 = Math.Atan2(Arc.Plane.YAxis[k], Arc.Plane.XAxis[k]);
                for (int j = 0; j < 2; j++)
                {
                    double a = a0 + j * Math.PI; var d = Arc.AngleDomain;
                    while (a < d.T0) a += 2 * Math.PI; while (a > d.T0 + 2 * Math.PI) a -= 2 * Math.PI;
                    if (a <= d.T1) b.Union(Arc.PointAt(a));
                }
            }
        }
    }

    public class Curve : GeometryBase
    {
        internal List<Seg> Segs = new List<Seg>();
        internal Curve() { }
        internal Curve(IEnumerable<Seg> segs) { Segs.AddRange(segs); }

        /// <summary>An empty curve of the same kind (the kind a trim, split or transform keeps).</summary>
        internal virtual Curve Blank() => new NurbsCurve();
        internal Curve With(IEnumerable<Seg> segs) { var c = Blank(); c.Segs.AddRange(segs); c.Renumbered(); return c; }
        internal virtual void Renumbered() { }

        public Interval Domain
        {
            get => Segs.Count == 0 ? new Interval(0, 0) : new Interval(Segs[0].T0, Segs[Segs.Count - 1].T1);
            set
            {
                var d = Domain; if (d.Length == 0) return;
                for (int i = 0; i < Segs.Count; i++)
                {
                    var s = Segs[i]; s.T0 = value.ParameterAt(d.NormalizedParameterAt(s.T0)); s.T1 = value.ParameterAt(d.NormalizedParameterAt(s.T1)); Segs[i] = s;
                }
            }
        }
        public override bool IsValid => Segs.Count > 0 && GetLength() > 0;
        public Point3d PointAtStart => Segs.Count == 0 ? Point3d.Unset : Segs[0].Start;
        public Point3d PointAtEnd => Segs.Count == 0 ? Point3d.Unset : Segs[Segs.Count - 1].End;
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public virtual bool IsClosed => Segs.Count > 0 && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * Math.Max(1, GetLength());
        public int SpanCount => Segs.Count;
        public Interval SpanDomain(int spanIndex) => new Interval(Segs[spanIndex].T0, Segs[spanIndex].T1);
        public bool SetStartPoint(Point3d point)
        {
            if (Segs.Count == 0) return false;
            var s = Segs[0]; Segs[0] = Seg.Of(new Line(point, s.End), s.T0, s.T1, s.Part); Renumbered(); return true;
        }
        /// <summary>
        /// In this stub the degree is 2 whenever any piece is an arc and 1 otherwise, whereas
        /// RhinoCommon reports the degree of the actual curve, which can be higher, for example 3
        /// for a cubic NURBS curve.
        /// </summary>
        public virtual int Degree => Segs.Any(s => s.IsArc) ? 2 : 1;

        internal int SegIndex(double t)
        {
            for (int i = 0; i < Segs.Count; i++) if (t <= Segs[i].T1) return i;
            return Segs.Count - 1;
        }
        public Point3d PointAt(double t) { int i = SegIndex(t); return i < 0 ? Point3d.Unset : Segs[i].At(Segs[i].Local(t)); }
        public Vector3d TangentAt(double t) { int i = SegIndex(t); return i < 0 ? Vector3d.Unset : Segs[i].Tangent(Segs[i].Local(t)); }
        public Vector3d CurvatureAt(double t)
        {
            int i = SegIndex(t); if (i < 0 || !Segs[i].IsArc) return Vector3d.Zero;
            var s = Segs[i]; var toC = s.Arc.Center - s.At(s.Local(t)); return toC / (s.Arc.Radius * s.Arc.Radius);
        }
        /// <summary>Next parameter after t0 (up to t1) where the curve kinks; locus kinds also test the seam of a closed curve.</summary>
        public bool GetNextDiscontinuity(Continuity c, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue; const double cosTol = 0.99984769515639;
            bool Kink(Seg a, Seg b) => c == Continuity.C0_continuous || c == Continuity.C0_locus_continuous ? a.End.DistanceTo(b.Start) > RhinoMath.ZeroTolerance : a.Tangent(1) * b.Tangent(0) < cosTol;
            for (int i = 0; i + 1 < Segs.Count; i++)
                if (Segs[i].T1 > t0 && Segs[i].T1 < t1 && Kink(Segs[i], Segs[i + 1])) { t = Segs[i].T1; return true; }
            bool locus = c == Continuity.C0_locus_continuous || c == Continuity.C1_locus_continuous || c == Continuity.G1_locus_continuous;
            if (locus && IsClosed && t1 >= Domain.T1 && t0 < Domain.T1 && Kink(Segs[Segs.Count - 1], Segs[0])) { t = Domain.T1; return true; }
            return false;
        }
        /// <summary>
        /// Without an intersection, this stub estimates the closest pair from points sampled about
        /// one degree apart on arcs, then refines each by one closest-point step per curve, so the
        /// result is approximate. RhinoCommon computes the closest points of the curves themselves.
        /// </summary>
        public bool ClosestPoints(Curve other, out Point3d pointOnThis, out Point3d pointOnOther)
        {
            pointOnThis = pointOnOther = Point3d.Unset; double best = double.MaxValue;
            var x = Intersect.Intersection.CurveCurve(this, other, RhinoMath.SqrtEpsilon, RhinoMath.SqrtEpsilon);
            if (x.Count > 0) { pointOnThis = x[0].PointA; pointOnOther = x[0].PointB; return true; }
            foreach (var p in Samples(Math.PI / 180).Concat(other.Samples(Math.PI / 180).Select(q => { ClosestPoint(q, out var t); return PointAt(t); })))
            {
                other.ClosestPoint(p, out var u); var q = other.PointAt(u); ClosestPoint(q, out var v); var r = PointAt(v);
                if (r.DistanceTo(q) < best) { best = r.DistanceTo(q); pointOnThis = r; pointOnOther = q; }
            }
            return best < double.MaxValue;
        }
        public double GetLength() => Segs.Sum(s => s.Length);
        public double GetLength(Interval sub) { var c = Trim(sub); return c == null ? 0 : c.GetLength(); }

        public bool ClosestPoint(Point3d p, out double t)
        {
            t = RhinoMath.UnsetValue; double best = double.MaxValue;
            foreach (var s in Segs)
            {
                double u = s.Closest(p); double d = p.DistanceToSquared(s.At(u));
                if (d < best) { best = d; t = s.T0 + u * (s.T1 - s.T0); }
            }
            return Segs.Count > 0;
        }
        public bool ClosestPoint(Point3d p, out double t, double maximumDistance)
        {
            if (!ClosestPoint(p, out t)) return false;
            if (maximumDistance > 0 && PointAt(t).DistanceTo(p) > maximumDistance) { t = RhinoMath.UnsetValue; return false; }
            return true;
        }

        /// <summary>Parameter at arc length <paramref name="len"/> from the start.</summary>
        public bool LengthParameter(double len, out double t)
        {
            t = Domain.T0; double acc = 0;
            foreach (var s in Segs)
            {
                double l = s.Length;
                if (acc + l >= len || s.T1 == Domain.T1) { t = s.T0 + (l == 0 ? 0 : Math.Max(0, Math.Min(1, (len - acc) / l))) * (s.T1 - s.T0); return len >= -1e-9 && len <= GetLength() + 1e-9; }
                acc += l;
            }
            return false;
        }
        public Point3d PointAtLength(double len) => LengthParameter(len, out var t) ? PointAt(t) : PointAt(t);

        public double[] DivideByCount(int count, bool includeEnds)
        {
            if (count < 1 || Segs.Count == 0) return null;
            double len = GetLength(); var r = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? count : count - 1); i++)
            {
                if (IsClosed && i == count) break;
                LengthParameter(len * i / count, out var t); r.Add(t);
            }
            return r.ToArray();
        }
        public double[] DivideByCount(int count, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(count, includeEnds); points = t?.Select(PointAt).ToArray(); return t;
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double len = GetLength(); if (segmentLength <= 0 || len < segmentLength) return null;
            var r = new List<double>();
            for (double d = includeEnds ? 0 : segmentLength; d <= len + 1e-9 * len; d += segmentLength) { LengthParameter(Math.Min(d, len), out var t); r.Add(t); }
            return r.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByLength(segmentLength, includeEnds); points = t?.Select(PointAt).ToArray(); return t;
        }

        public Curve Trim(double t0, double t1)
        {
            var d = Domain;
            if (t0 > t1)
            {
                return IsClosed ? Wrap(t0, t1) : null;
            }
            t0 = Math.Max(t0, d.T0); t1 = Math.Min(t1, d.T1);
            if (t1 - t0 <= RhinoMath.ZeroTolerance * Math.Max(1, d.Length)) return null;
            var r = new List<Seg>();
            foreach (var s in Segs)
            {
                if (s.T1 <= t0 || s.T0 >= t1) continue;
                double s0 = Math.Max(0, s.Local(t0)), s1 = Math.Min(1, s.Local(t1));
                if (s1 > s0) r.Add(s.Sub(s0, s1));
            }
            return r.Count == 0 ? null : With(r);
        }
        /// <summary>The piece of a closed curve from t0 across the seam to t1.</summary>
        internal Curve Wrap(double t0, double t1)
        {
            var d = Domain; var a = Trim(t0, d.T1); var b = Trim(d.T0, t1);
            if (a == null) return b; if (b == null) return a;
            return a.With(a.Segs.Concat(b.Segs.Select(s => { s.T0 += d.Length; s.T1 += d.Length; return s; })));
        }
        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
        public Curve Trim(CurveEnd side, double length)
        {
            double len = GetLength(); if (length * (side == CurveEnd.Both ? 2 : 1) >= len) return null;
            LengthParameter(side == CurveEnd.End ? len : length, out var a); LengthParameter(side == CurveEnd.Start ? len : len - length, out var b);
            if (side == CurveEnd.Start) return Trim(a, Domain.T1);
            return Trim(side == CurveEnd.End ? Domain.T0 : a, b);
        }
        public Curve[] Split(double t) => Split(new[] { t });
        public Curve[] Split(IEnumerable<double> ts)
        {
            var d = Domain; var cuts = ts.Where(t => t > d.T0 && t < d.T1).Distinct().OrderBy(t => t).ToList();
            if (IsClosed)
            {
                if (cuts.Count == 0) return new[] { DuplicateCurve() };
                var r = new List<Curve>();
                for (int i = 0; i < cuts.Count - 1; i++) { var c = Trim(cuts[i], cuts[i + 1]); if (c != null) r.Add(c); }
                var w = Wrap(cuts[cuts.Count - 1], cuts[0]);
                if (w != null) r.Add(w);
                return r.ToArray();
            }
            var all = new List<double> { d.T0 }; all.AddRange(cuts); all.Add(d.T1);
            var res = new List<Curve>();
            for (int i = 0; i < all.Count - 1; i++) { var c = Trim(all[i], all[i + 1]); if (c != null) res.Add(c); }
            return res.ToArray();
        }
        /// <summary>
        /// angleToleranceRadians is ignored in this stub; only the intersection points found within
        /// the distance tolerance decide the cuts.
        /// </summary>
        public Curve[] Split(Brep cutter, double tolerance, double angleToleranceRadians)
        {
            Intersect.Intersection.CurveBrep(this, cutter, tolerance, out _, out var pts);
            return Split(pts.Select(p => { ClosestPoint(p, out var t); return t; }));
        }

        public virtual bool Reverse()
        {
            var d = Domain; var r = new List<Seg>();
            for (int i = Segs.Count - 1; i >= 0; i--) { var s = Segs[i]; r.Add(s.Reversed(d.T0 + d.T1 - s.T1, d.T0 + d.T1 - s.T0)); }
            Segs = r; Renumbered(); return true;
        }

        internal IEnumerable<Point3d> Samples(double maxAngle = Math.PI / 32)
        {
            for (int i = 0; i < Segs.Count; i++) foreach (var p in Segs[i].Samples(maxAngle).Skip(i == 0 ? 0 : 1)) yield return p;
        }
        internal Polyline Sampled() => new Polyline(Samples());

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public bool IsLinear(double tol)
        {
            if (Segs.Count == 0) return false;
            var l = new Line(PointAtStart, PointAtEnd); if (l.Length <= tol) return false;
            return Samples().All(p => l.DistanceTo(p, false) <= tol);
        }
        public bool IsPolyline() => Segs.Count > 0 && Segs.All(s => !s.IsArc);
        public bool IsArc() => TryGetArc(out _);
        public bool IsCircle() => TryGetCircle(out _);
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null; if (!IsPolyline()) return false;
            polyline = new Polyline(Segs.Count + 1) { Segs[0].Start }; foreach (var s in Segs) polyline.Add(s.End);
            return true;
        }
        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);
        public bool TryGetArc(out Arc arc, double tol)
        {
            arc = default; if (Segs.Count == 0 || !Segs.All(s => s.IsArc)) return false;
            var a = Segs[0].Arc; var c = a.Center; double r = a.Radius; double t = Math.Max(tol, 1e-9 * r);
            if (!Segs.All(s => s.Arc.Center.DistanceTo(c) <= t && Math.Abs(s.Arc.Radius - r) <= t && s.Arc.Plane.ZAxis * a.Plane.ZAxis > 0.999999)) return false;
            double ang = Segs.Sum(s => s.Arc.Angle);
            arc = new Arc(new Plane(c, a.StartPoint - c, Vector3d.CrossProduct(a.Plane.ZAxis, a.StartPoint - c)), r, Math.Min(ang, 2 * Math.PI));
            return true;
        }
        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);
        public bool TryGetCircle(out Circle circle, double tol)
        {
            circle = default; if (!TryGetArc(out var a, tol) || !a.IsCircle && Math.Abs(a.Angle - 2 * Math.PI) > 1e-9) return false;
            circle = new Circle(a.Plane, a.Radius); return true;
        }
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tol) => TryGetPlane(out _, tol) || IsLinear(tol);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tol)
        {
            plane = Plane.Unset;
            if (Segs.Count == 1 && Segs[0].IsArc) { plane = Segs[0].Arc.Plane; plane.Origin = PointAtStart; return true; }
            var pts = Samples().ToList(); var o = pts[0]; var n = Vector3d.Zero;
            for (int i = 1; i < pts.Count - 1; i++) n += Vector3d.CrossProduct(pts[i] - o, pts[i + 1] - o);
            if (n.Length <= 1e-12 * Math.Max(1, GetLength() * GetLength()))
            {
                var far = pts.OrderByDescending(p => p.DistanceTo(o)).First() - o;
                if (far.Length <= tol) return false;
                for (int i = 1; i < pts.Count && n.Length <= 1e-12; i++) n = Vector3d.CrossProduct(far, pts[i] - o);
                if (n.Length <= 1e-12) return false;
            }
            var pl = new Plane(o, n);
            if (!pts.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tol, 1e-9))) return false;
            var ax = pts[1] - o; ax -= pl.ZAxis * (ax * pl.ZAxis);
            plane = ax.Length > 1e-12 ? new Plane(o, ax, Vector3d.CrossProduct(pl.ZAxis, ax)) : pl; return true;
        }

        /// <summary>Signed area of the closed curve projected onto the plane (positive when counter-clockwise).</summary>
        internal double SignedArea(Plane plane)
        {
            double a = 0; var pts = Samples(Math.PI / 180).ToList();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                plane.ClosestParameter(pts[i], out var x0, out var y0); plane.ClosestParameter(pts[i + 1], out var x1, out var y1);
                a += x0 * y1 - x1 * y0;
            }
            return a / 2;
        }
        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);
        public CurveOrientation ClosedCurveOrientation(Vector3d up) => ClosedCurveOrientation(new Plane(Point3d.Origin, up));
        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedArea(plane); return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        /// <summary>Point-in-region test of a closed planar curve: winding of the sampled outline in the plane.</summary>
        public PointContainment Contains(Point3d p, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            if (ClosestPoint(p, out var t) && PointAt(t).DistanceTo(plane.ClosestPoint(p) + (PointAt(t) - plane.ClosestPoint(PointAt(t)))) <= tolerance)
            {
                plane.ClosestParameter(PointAt(t), out var cu, out var cv); plane.ClosestParameter(p, out var pu, out var pv);
                if (Math.Sqrt((cu - pu) * (cu - pu) + (cv - pv) * (cv - pv)) <= tolerance) return PointContainment.Coincident;
            }
            plane.ClosestParameter(p, out var x, out var y);
            var pts = Samples(Math.PI / 360).Select(q => { plane.ClosestParameter(q, out var u, out var v); return (u, v); }).ToList();
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].v > y) != (pts[j].v > y) && x < (pts[j].u - pts[i].u) * (y - pts[i].v) / (pts[j].v - pts[i].v) + pts[i].u) inside = !inside;
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }
        public PointContainment Contains(Point3d p) => TryGetPlane(out var pl) ? Contains(p, pl, RhinoMath.SqrtEpsilon) : PointContainment.Unset;

        /// <summary>One curve per piece; a NURBS curve of degree 2 breaks only at its kinks.</summary>
        public Curve[] DuplicateSegments()
        {
            if (Segs.Count <= 1) return new[] { DuplicateCurve() };
            if (!(this is NurbsCurve) || Degree < 2) return Segs.Select(s => Piece(new[] { s })).ToArray();
            var ks = new List<double> { Domain.T0 };
            while (GetNextDiscontinuity(Continuity.G1_continuous, ks[ks.Count - 1], Domain.T1, out var k)) ks.Add(k);
            ks.Add(Domain.T1); return ks.Zip(ks.Skip(1), (a, b) => Trim(a, b)).ToArray();
        }
        internal static Curve Piece(IList<Seg> segs)
        {
            if (segs.Count == 1 && !segs[0].IsArc) return new LineCurve(segs[0].Line, segs[0].T0, segs[0].T1);
            if (segs.Count == 1) { var a = new ArcCurve(); a.Segs.Add(segs[0]); return a; }
            if (segs.All(s => !s.IsArc)) { var p = new PolylineCurve(); p.Segs.AddRange(segs); return p; }
            var n = new NurbsCurve(); n.Segs.AddRange(segs); return n;
        }
        public Curve DuplicateCurve() { var c = Blank(); c.Segs.AddRange(Segs); CopyTo(c); c.Renumbered(); return c; }
        internal virtual void CopyTo(Curve c) { }
        public override GeometryBase Duplicate() => DuplicateCurve();
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCurve(this);
        /// <summary>
        /// minimumLength is never read in this stub, so short edges are not avoided, whereas
        /// RhinoCommon uses it as a lower bound on edge length.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            double ang = angleTolerance > 0 ? angleTolerance : Math.PI / 32;
            var pts = new List<Point3d>();
            foreach (var s in Segs)
            {
                int n = !s.IsArc ? 1 : Math.Max(Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Arc.Angle) / ang)), tolerance > 0 && tolerance < s.Arc.Radius ? (int)Math.Ceiling(Math.Abs(s.Arc.Angle) / (2 * Math.Acos(1 - tolerance / s.Arc.Radius))) : 1);
                if (maximumLength > 0) n = Math.Max(n, (int)Math.Ceiling(s.Length / maximumLength));
                for (int i = pts.Count == 0 ? 0 : 1; i <= n; i++) pts.Add(s.At((double)i / n));
            }
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// This overload passes only the tolerance, angle and edge-length limits on in this stub.
        /// mainSegmentCount, subSegmentCount, maxChordLengthRatio, maxAspectRatio and
        /// keepStartPoint are ignored, whereas RhinoCommon applies them.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio,
            double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => ToPolyline(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);
        public override BoundingBox GetBoundingBox(bool accurate) { var b = BoundingBox.Empty; foreach (var s in Segs) s.AddToBox(ref b); return b; }
        public override bool Transform(Transform xf) { Segs = Segs.SelectMany(s => s.Transformed(xf)).ToList(); Renumbered(); return true; }

        /// <summary>Lengthens an open curve at one or both ends with straight pieces along the end tangents.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            // The style argument is not read in this stub, so every extension is a straight piece
            // along the end tangent, whereas RhinoCommon builds arc or smooth extensions when
            // those styles are asked for.
            if (IsClosed || length <= 0) return IsClosed ? null : DuplicateCurve();
            var segs = new List<Seg>(Segs); var d = Domain;
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var p = PointAtStart; segs.Insert(0, Seg.Of(new Line(p - TangentAtStart * length, p), d.T0 - length, d.T0, segs[0].Part));
            }
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                var p = PointAtEnd; segs.Add(Seg.Of(new Line(p, p + TangentAtEnd * length), d.T1, d.T1 + length, segs[segs.Count - 1].Part));
            }
            var c = Piece(segs); if (this is PolyCurve) c = new PolyCurve(segs); return c;
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane) { var c = curve.DuplicateCurve(); c.Transform(Geometry.Transform.PlanarProjection(plane)); return c; }

        /// <summary>Joins curves whose ends meet within the tolerance, reversing pieces as needed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> curves) => JoinCurves(curves, 0.0);
        public static Curve[] JoinCurves(IEnumerable<Curve> curves, double joinTolerance) => JoinCurves(curves, joinTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> curves, double joinTolerance, bool preserveDirection)
        {
            double tol = joinTolerance > 0 ? joinTolerance : (RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001) * 2.1;
            var left = curves.Where(c => c != null && c.Segs.Count > 0).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] }; left.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol) && !(chain.Count == 1 && chain[0].IsClosed))
                {
                    grown = false;
                    var s = chain[0].PointAtStart; var e = chain[chain.Count - 1].PointAtEnd;
                    for (int i = 0; i < left.Count && !grown; i++)
                    {
                        var c = left[i];
                        if (c.PointAtStart.DistanceTo(e) <= tol) { chain.Add(c); grown = true; }
                        else if (c.PointAtEnd.DistanceTo(s) <= tol) { chain.Insert(0, c); grown = true; }
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(e) <= tol) { c.Reverse(); chain.Add(c); grown = true; }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(s) <= tol) { c.Reverse(); chain.Insert(0, c); grown = true; }
                        if (grown) left.RemoveAt(i);
                    }
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                var pc = new PolyCurve(); foreach (var c in chain) pc.Append(c);
                if (pc.PointAtStart.DistanceTo(pc.PointAtEnd) <= tol) pc.CloseExactly();
                result.Add(pc);
            }
            return result.ToArray();
        }

        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) => OffsetCurve.Run(this, plane, distance, tolerance, cornerStyle);
        public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var pl = TryGetPlane(out var p) ? p : new Plane(PointAtStart, normal);
            if (pl.ZAxis * normal < 0) pl.Flip();
            ClosestPoint(directionPoint, out var t);
            var side = Vector3d.CrossProduct(TangentAt(t), pl.ZAxis);
            return Offset(pl, (directionPoint - PointAt(t)) * side >= 0 ? distance : -distance, tolerance, cornerStyle);
        }

        public static RegionContainment PlanarClosedCurveRelationship(Curve a, Curve b, Plane plane, double tolerance) => Regions.Relationship(a, b, plane, tolerance);
        /// <summary>
        /// combineRegions is ignored in this stub, whereas RhinoCommon uses it to decide whether
        /// adjacent regions are merged.
        /// </summary>
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance) => Regions.Split(curves, plane, tolerance);
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => Regions.Boolean(curves, null, Clipper2Lib.ClipType.Union, tolerance);
        public static Curve[] CreateBooleanIntersection(Curve a, Curve b, double tolerance) => Regions.Boolean(new[] { a }, new[] { b }, Clipper2Lib.ClipType.Intersection, tolerance);
        public static Curve[] CreateBooleanDifference(Curve a, Curve b, double tolerance) => Regions.Boolean(new[] { a }, new[] { b }, Clipper2Lib.ClipType.Difference, tolerance);
        public static Curve[] CreateBooleanDifference(Curve a, IEnumerable<Curve> b, double tolerance) => Regions.Boolean(new[] { a }, b, Clipper2Lib.ClipType.Difference, tolerance);
    }
}
