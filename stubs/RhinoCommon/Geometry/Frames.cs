// Stand-in for RhinoCommon (not the real library): planes, transforms, intervals and boxes, written from the plug-in's calls.
namespace Rhino.Geometry
{
    public struct Plane
    {
        public Point3d Origin; public Vector3d XAxis, YAxis, ZAxis;
        public Plane(Point3d origin, Vector3d xDir, Vector3d yDir)
        {
            Origin = origin; XAxis = xDir; XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, yDir); ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            var n = normal; n.Unitize();
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            var x = ay > ax ? (az > ay ? new Vector3d(0, n.Z, -n.Y) : az >= ax ? new Vector3d(0, -n.Z, n.Y) : new Vector3d(n.Y, -n.X, 0))
                : az > ax ? new Vector3d(n.Z, 0, -n.X) : az > ay ? new Vector3d(-n.Z, 0, n.X) : new Vector3d(-n.Y, n.X, 0);
            x.Unitize();
            Origin = origin; XAxis = x; ZAxis = n; YAxis = Vector3d.CrossProduct(n, x);
        }
        public Plane(Point3d a, Point3d b, Point3d c) : this(a, b - a, c - a) { }
        public Plane(Plane p) { this = p; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Vector3d Normal => ZAxis;
        /// <summary>
        /// This stub checks only that the origin and normal are set and that the normal has unit
        /// length; RhinoCommon's Plane.IsValid also requires the X, Y and Z axes to form an
        /// orthonormal frame.
        /// </summary>
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - Origin; s = d * XAxis; t = d * YAxis; return true; }
        public Point3d ClosestPoint(Point3d p) => p - ZAxis * ((p - Origin) * ZAxis);
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local) { var d = p - Origin; local = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true; }
        public void Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; }
        public bool Transform(Transform xf)
        {
            var o = xf * Origin; var x = xf * (Origin + XAxis) - o; var y = xf * (Origin + YAxis) - o;
            this = new Plane(o, x, y); return true;
        }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));
        public bool Translate(Vector3d d) { Origin += d; return true; }
        /// <summary>
        /// The normal here is the sum of cross products of consecutive points taken about their
        /// centroid, so it depends on the order of the points and can cancel to zero for some
        /// layouts, giving Failed. RhinoCommon instead fits a least-squares plane, which does not
        /// depend on point order.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var pts = points.ToList(); plane = Unset;
            if (pts.Count < 3) return PlaneFitResult.Failed;
            var c = Point3d.Origin; foreach (var p in pts) c += p; c /= pts.Count;
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++) n += Vector3d.CrossProduct(pts[i] - c, pts[(i + 1) % pts.Count] - c);
            if (n.Length < 1e-12) return PlaneFitResult.Failed;
            var fit = new Plane(c, n); plane = fit;
            return pts.All(p => Math.Abs(fit.DistanceTo(p)) < 1e-9) ? PlaneFitResult.Success : PlaneFitResult.Inexact;
        }
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    public enum PlaneFitResult { Success = 0, Inexact = 1, Failed = -1 }

    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonal) { this = default; M00 = M11 = M22 = diagonal; M33 = 1; }
        public static Transform Identity => new Transform(1);
        /// <summary>
        /// A transform in this stub always reports valid, while RhinoCommon's Transform.IsValid is
        /// false when any entry is not a valid number.
        /// </summary>
        public bool IsValid => true;
        public double this[int r, int c]
        {
            get => r switch { 0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 }, 1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 }, 2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 }, _ => c switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 } };
            set { switch (r * 4 + c) { case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break; case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break; case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break; case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break; } }
        }
        public static Transform Translation(Vector3d d) { var t = Identity; t.M03 = d.X; t.M13 = d.Y; t.M23 = d.Z; return t; }
        public static Transform Translation(double x, double y, double z) => Translation(new Vector3d(x, y, z));
        public static Transform Scale(Point3d anchor, double s) => Translation((Vector3d)anchor) * new Transform(s) * Translation(-(Vector3d)anchor);
        public static Transform Scale(Plane plane, double sx, double sy, double sz)
        {
            var s = Identity; s.M00 = sx; s.M11 = sy; s.M22 = sz;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform Rotation(Vector3d from, Vector3d to, Point3d center)
        {
            var axis = Vector3d.CrossProduct(from, to);
            double ang = Vector3d.VectorAngle(from, to);
            if (axis.Length < 1e-12) { if (ang < 1e-12) return Identity; var p = new Plane(center, from); axis = p.XAxis; }
            return Rotation(ang, axis, center);
        }
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            var f = Identity; // world <- a's local frame, inverted
            f.M00 = a.XAxis.X; f.M01 = a.XAxis.Y; f.M02 = a.XAxis.Z;
            f.M10 = a.YAxis.X; f.M11 = a.YAxis.Y; f.M12 = a.YAxis.Z;
            f.M20 = a.ZAxis.X; f.M21 = a.ZAxis.Y; f.M22 = a.ZAxis.Z;
            var g = Identity;
            g.M00 = b.XAxis.X; g.M10 = b.XAxis.Y; g.M20 = b.XAxis.Z;
            g.M01 = b.YAxis.X; g.M11 = b.YAxis.Y; g.M21 = b.YAxis.Z;
            g.M02 = b.ZAxis.X; g.M12 = b.ZAxis.Y; g.M22 = b.ZAxis.Z;
            return Translation((Vector3d)b.Origin) * g * f * Translation(-(Vector3d)a.Origin);
        }
        public static Transform PlanarProjection(Plane p)
        {
            var n = p.ZAxis; var t = Identity;
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) t[r, c] = (r == c ? 1 : 0) - n[r] * n[c];
            double d = (Vector3d)p.Origin * n;
            t.M03 = n.X * d; t.M13 = n.Y * d; t.M23 = n.Z * d; return t;
        }
        public bool TryGetInverse(out Transform inv)
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
            inv = Identity;
            for (int c = 0; c < 4; c++)
            {
                int piv = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) return false;
                for (int k = 0; k < 8; k++) { var x = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = x; }
                double d = a[c, c]; for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
            }
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inv[r, c] = a[r, c + 4];
            return true;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { double s = 0; for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c]; m[r, c] = s; }
            return m;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33; if (w == 0) w = 1;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w, (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w, (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public BoundingBox(IEnumerable<Point3d> points) { this = Empty; foreach (var p in points) Union(p); }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (b.IsValid) { Union(b.Min); Union(b.Max); } }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        public void Inflate(double d) => Inflate(d, d, d);
        public void Inflate(double x, double y, double z) { if (!IsValid) return; Min -= new Vector3d(x, y, z); Max += new Vector3d(x, y, z); }
        public Point3d[] GetCorners() => new[]
        {
            new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z), new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
            new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z), new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z)
        };
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Max(Min.X, Math.Min(Max.X, p.X)), Math.Max(Min.Y, Math.Min(Max.Y, p.Y)), Math.Max(Min.Z, Math.Min(Max.Z, p.Z)));
        public bool Transform(Transform xf) { var b = Empty; if (IsValid) foreach (var c in GetCorners()) b.Union(xf * c); this = b; return IsValid; }
        public Brep ToBrep() => IsValid ? Brep.CreateFromBox(this) : null;
        public override string ToString() => $"{Min} - {Max}";
    }
}
