// Stand-in for Grasshopper (not the real library): goo types - the wrappers data travels in
// between parameters - and the conversions between them and plain values.
using System;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// The real IGH_Goo also extends GH_ISerializable, so its values can be written and read back.
    /// This stub interface has no Write or Read members, so goo here cannot be serialised.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo { }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => GetType().Name.Replace("GH_", "");
        public virtual string TypeDescription => TypeName;
        public abstract IGH_Goo Duplicate();

        /// <summary>Takes the value out of another goo or a plain value when it converts to T.</summary>
        public virtual bool CastFrom(object source)
        {
            if (!GH_Convert.ToType(source, typeof(T), out var v)) return false;
            m_value = (T)v;
            return true;
        }

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (!GH_Convert.ToType(m_value, typeof(Q), out var v)) return false;
            target = (Q)v;
            return true;
        }

        public virtual object ScriptVariable() => m_value;
        public override string ToString() => m_value == null ? "Null" : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => !double.IsNaN(m_value);
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
    }

    /// <summary>
    /// This stub derives GH_Plane from GH_Goo, whereas the real class derives from GH_GeometricGoo.
    /// Because of that, a plane here is not an IGH_GeometricGoo, so ToType rejects it when the
    /// target is the geometry interface.
    /// </summary>
    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
    }

    /// <summary>
    /// This stub derives GH_Line from GH_Goo, whereas the real class derives from GH_GeometricGoo.
    /// Because of that, a line here is not an IGH_GeometricGoo and does not pass as generic
    /// geometry.
    /// </summary>
    public class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override IGH_Goo Duplicate() => new GH_Line(m_value);
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_Curve(m_value);
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_Brep(m_value);
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_Mesh(m_value);
    }

    public class GH_Hatch : GH_GeometricGoo<Hatch>
    {
        public GH_Hatch() { }
        public GH_Hatch(Hatch value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_Hatch(m_value);
    }

    public class GH_TextEntity : GH_GeometricGoo<TextEntity>
    {
        public GH_TextEntity() { }
        public GH_TextEntity(TextEntity value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_TextEntity(m_value);
    }

    public class GH_LinearDimension : GH_GeometricGoo<LinearDimension>
    {
        public GH_LinearDimension() { }
        public GH_LinearDimension(LinearDimension value) : base(value) { }
        public override IGH_Goo Duplicate() => new GH_LinearDimension(m_value);
    }

    /// <summary>Carries any object; its script variable is the object itself.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value is IGH_Goo g ? g.ScriptVariable() : value) { }
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
        public override bool CastFrom(object source)
        {
            m_value = source is IGH_Goo g ? g.ScriptVariable() : source;
            return true;
        }
        public override string ToString() => m_value == null ? "Null" : m_value.ToString();
    }
}

namespace Grasshopper.Kernel
{
    using Grasshopper.Kernel.Types;

    public enum GH_Conversion { Primary, Secondary, Both }

    /// <summary>Conversions between plain values and goo.</summary>
    public static class GH_Convert
    {
        /// <summary>The goo a plain value travels in, or null when there is no dedicated one.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo g: return g;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Color c: return new GH_Colour(c);
                case Point3d p: return new GH_Point(p);
                case Plane pl: return new GH_Plane(pl);
                case Line l: return new GH_Line(l);
                case Curve cv: return new GH_Curve(cv);
                case Brep br: return new GH_Brep(br);
                case Mesh m: return new GH_Mesh(m);
                case Hatch h: return new GH_Hatch(h);
                case TextEntity te: return new GH_TextEntity(te);
                case LinearDimension ld: return new GH_LinearDimension(ld);
                default: return null;
            }
        }

        /// <summary>
        /// This stub ignores the conversion argument and always allows secondary conversions such
        /// as a Line or Polyline to a curve. The real ToCurve uses that argument to decide which
        /// conversions are permitted.
        /// </summary>
        public static bool ToCurve(object data, ref Curve curve, GH_Conversion conversion)
        {
            if (!ToType(data, typeof(Curve), out var v)) return false;
            curve = (Curve)v;
            return true;
        }

        /// <summary>
        /// Converts a goo or plain value to the target type: goo targets are cast into, numbers,
        /// booleans and text convert between each other (text read with the invariant culture).
        /// </summary>
        internal static bool ToType(object data, Type target, out object result)
        {
            result = null;
            if (data == null) return false;
            if (target.IsInstanceOfType(data)) { result = data; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(target))
            {
                if (target.IsAbstract || target.IsInterface)
                {
                    var goo = ToGoo(data is IGH_Goo g0 ? g0.ScriptVariable() : data);
                    if (goo == null && target.IsAssignableFrom(typeof(GH_ObjectWrapper))) goo = new GH_ObjectWrapper(data);
                    result = goo;
                    return goo != null && target.IsInstanceOfType(goo);
                }
                var made = (IGH_Goo)Activator.CreateInstance(target);
                if (!made.CastFrom(data)) return false;
                result = made;
                return true;
            }
            var raw = data is IGH_Goo g ? g.ScriptVariable() : data;
            if (raw == null) return false;
            if (target.IsInstanceOfType(raw)) { result = raw; return true; }
            if (target == typeof(Curve) && raw is Line line) { result = new LineCurve(line); return true; }
            if (target == typeof(Curve) && raw is Polyline pl) { result = new PolylineCurve(pl); return true; }
            var inv = CultureInfo.InvariantCulture;
            try
            {
                if (target == typeof(string)) { result = Convert.ToString(raw, inv); return true; }
                if (raw is string s)
                {
                    s = s.Trim();
                    if (target == typeof(double) && double.TryParse(s, NumberStyles.Float, inv, out var d)) { result = d; return true; }
                    if (target == typeof(int) && double.TryParse(s, NumberStyles.Float, inv, out var di)) { result = (int)Math.Round(di); return true; }
                    if (target == typeof(bool))
                    {
                        var t = s.ToLowerInvariant();
                        if (t == "true" || t == "yes" || t == "1") { result = true; return true; }
                        if (t == "false" || t == "no" || t == "0") { result = false; return true; }
                        return false;
                    }
                    if (target == typeof(Point3d))
                    {
                        var parts = s.Trim('{', '}', '(', ')').Split(',');
                        if (parts.Length < 2 || parts.Length > 3) return false;
                        var xyz = new double[3];
                        for (int i = 0; i < parts.Length; i++)
                            if (!double.TryParse(parts[i], NumberStyles.Float, inv, out xyz[i])) return false;
                        result = new Point3d(xyz[0], xyz[1], xyz[2]);
                        return true;
                    }
                    return false;
                }
                if (raw is IConvertible && (target == typeof(double) || target == typeof(bool))) { result = Convert.ChangeType(raw, target, inv); return true; }
                if (raw is IConvertible && target == typeof(int)) { result = (int)Math.Round(Convert.ToDouble(raw, inv)); return true; }
            }
            catch (Exception) { return false; }
            return false;
        }
    }
}
