// Stand-in for RhinoCommon (not the real library): plain hatches, text and linear dimensions that keep their plane,
// points and boundary curves (so boxes and transforms work); nothing is drawn. Written from the plug-in's calls.
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    public class DimensionStyle
    {
        public Guid Id { get; private set; } = Guid.NewGuid();
        public string Name { get; set; } = "Default";
        public double TextHeight { get; set; } = 1.0;
        public Geometry.TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public Geometry.TextVerticalAlignment TextVerticalAlignment { get; set; }
        public DimensionStyle Duplicate() { var d = (DimensionStyle)MemberwiseClone(); d.Id = Guid.NewGuid(); return d; }
    }
}

namespace Rhino.Geometry
{
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }

    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public Guid DimensionStyleId { get; set; }
        public DimensionStyle DimensionStyle { get; private set; } = new DimensionStyle();
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public double TextHeight => DimensionStyle.TextHeight;
        public void SetOverrideDimStyle(DimensionStyle style)
        {
            DimensionStyle = style.Duplicate(); TextHorizontalAlignment = style.TextHorizontalAlignment; TextVerticalAlignment = style.TextVerticalAlignment;
        }
        internal void CopyStyle(AnnotationBase from) { DimensionStyle = from.DimensionStyle.Duplicate(); DimensionStyleId = from.DimensionStyleId; TextHorizontalAlignment = from.TextHorizontalAlignment; TextVerticalAlignment = from.TextVerticalAlignment; }
        public override bool Transform(Transform xf) { var p = Plane; p.Transform(xf); Plane = p; return true; }
    }

    public class TextEntity : AnnotationBase
    {
        public string PlainText { get; set; }
        /// <summary>
        /// wrapped, rectWidth and rotationRadians are ignored in this stub, so the text is never
        /// wrapped or rotated, whereas RhinoCommon applies them when it builds the entity.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            if (text == null || !plane.IsValid) return null;
            var t = new TextEntity { PlainText = text, Plane = plane, DimensionStyleId = style?.Id ?? Guid.Empty };
            if (style != null) t.SetOverrideDimStyle(style);
            return t;
        }
        /// <summary>Box of the text run: a character is taken as 0.6 text heights wide.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double w = 0.6 * TextHeight * (PlainText?.Length ?? 0), h = TextHeight;
            double x0 = TextHorizontalAlignment == TextHorizontalAlignment.Center ? -w / 2 : TextHorizontalAlignment == TextHorizontalAlignment.Right ? -w : 0;
            double y0 = TextVerticalAlignment == TextVerticalAlignment.Middle ? -h / 2 : TextVerticalAlignment == TextVerticalAlignment.Top ? -h : 0;
            return new BoundingBox(new[] { Plane.PointAt(x0, y0), Plane.PointAt(x0 + w, y0 + h) });
        }
        public override GeometryBase Duplicate() { var t = new TextEntity { PlainText = PlainText, Plane = Plane }; t.CopyStyle(this); return t; }
    }

    public class LinearDimension : AnnotationBase
    {
        public Point2d ExtensionLine1End { get; set; }
        public Point2d ExtensionLine2End { get; set; }
        public Point2d DimensionLinePoint { get; set; }
        public string TextFormula { get; set; }
        public LinearDimension() { }
        public LinearDimension(Plane plane, Point2d ext1, Point2d ext2, Point2d linePt) { Plane = plane; ExtensionLine1End = ext1; ExtensionLine2End = ext2; DimensionLinePoint = linePt; }
        public double NumericValue => Math.Abs(ExtensionLine2End.X - ExtensionLine1End.X);
        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(new[] { ExtensionLine1End, ExtensionLine2End, DimensionLinePoint }.Select(p => Plane.PointAt(p.X, p.Y)));
        public override GeometryBase Duplicate()
        {
            var d = new LinearDimension(Plane, ExtensionLine1End, ExtensionLine2End, DimensionLinePoint) { TextFormula = TextFormula }; d.CopyStyle(this); return d;
        }
    }

    /// <summary>Plain hatch: its plane, boundary loops (outer first, then holes) and fill.</summary>
    public class Hatch : GeometryBase
    {
        internal List<Curve> Loops = new List<Curve>();
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; } = 1;
        public Plane Plane { get; private set; }
        public ColorGradient Gradient { get; private set; }
        public static Hatch Create(Plane plane, Curve outerLoop, IEnumerable<Curve> innerLoops, int hatchPatternIndex, double rotationRadians, double scale)
        {
            if (outerLoop == null || !outerLoop.IsClosed) return null;
            var xf = Geometry.Transform.PlanarProjection(plane); var h = new Hatch { Plane = plane, PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale };
            foreach (var c in new[] { outerLoop }.Concat(innerLoops ?? new Curve[0]))
            {
                if (c == null || !c.IsClosed) return null;
                var d = c.DuplicateCurve(); d.Transform(xf); h.Loops.Add(d);
            }
            return h;
        }
        public void SetGradientFill(ColorGradient gradient) => Gradient = gradient;
        public override BoundingBox GetBoundingBox(bool accurate) => Loops.Count == 0 ? BoundingBox.Empty : Loops[0].GetBoundingBox(accurate);
        public override bool Transform(Transform xf) { foreach (var c in Loops) c.Transform(xf); var p = Plane; p.Transform(xf); Plane = p; return true; }
        public override GeometryBase Duplicate()
        {
            var h = new Hatch { Plane = Plane, PatternIndex = PatternIndex, PatternRotation = PatternRotation, PatternScale = PatternScale, Gradient = Gradient };
            h.Loops.AddRange(Loops.Select(c => c.DuplicateCurve())); return h;
        }
    }
}
