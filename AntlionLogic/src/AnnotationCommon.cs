/*
 * Builds Rhino annotations from measured values: linear dimensions for distances along a section
 * plane's Y or X axis, and standalone text notes. Each Build method places two endpoints and a
 * dimension-line point, passes them to MakeLinearDim, sets the displayed text to the rounded
 * value, and then uses ApplyTextHeight to override the text height. Failures are swallowed, and
 * every builder can return null.
 */
using System;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Antlion.Logic
{
    internal static class AnnotationCommon
    {
        internal static Point3d Midpoint3d(Point3d a, Point3d b) =>
            new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);

        internal static LinearDimension MakeLinearDim(
            Plane plane, Point3d pt1, Point3d pt2, Point3d dimLinePt, DimensionStyle dimStyle)
        {
            try
            {
                // LinearDimension takes 2D points in its own plane, so each point is remapped to
                // plane coordinates and its Z is dropped. If any one of the three remaps fails, no
                // dimension is built.
                bool ok1 = plane.RemapToPlaneSpace(pt1, out Point3d p1);
                bool ok2 = plane.RemapToPlaneSpace(pt2, out Point3d p2);
                bool ok3 = plane.RemapToPlaneSpace(dimLinePt, out Point3d p3);
                if (!(ok1 & ok2 & ok3)) return null;
                var dim = new LinearDimension(plane,
                    new Point2d(p1.X, p1.Y), new Point2d(p2.X, p2.Y), new Point2d(p3.X, p3.Y));
                // If the style cannot be assigned, the dimension is still returned with the
                // default style instead of being discarded.
                if (dimStyle != null) { try { dim.DimensionStyleId = dimStyle.Id; } catch { } }
                return dim;
            }
            catch { return null; }
        }

        internal static void ApplyTextHeight(AnnotationBase d, double textHeight)
        {
            // NaN, zero and negative heights fail the positive test and leave the annotation
            // unchanged.
            if (d == null || !(textHeight > 0)) return;
            try
            {
                // The style is duplicated so that only this annotation's override changes, not the
                // shared style.
                var style = d.DimensionStyle.Duplicate();
                style.TextHeight = textHeight;
                d.SetOverrideDimStyle(style);
            }
            catch { }
        }

        /// <summary>
        /// Measures cv along the section Y axis from eyeI. For example, with eyeI at the origin, Y
        /// up, X right, cv 120 and textOffset 5, pt2 is (0,120), the midpoint is (0,60) and the
        /// dimension line sits at (-10,60).
        /// </summary>
        internal static LinearDimension BuildCvalueDim(
            Plane sectionPlane, Point3d eyeI, double cv, double textOffset, DimensionStyle dimStyle, double textHeight)
        {
            var yAxis = sectionPlane.YAxis;
            var xAxis = sectionPlane.XAxis;
            var pt1 = eyeI;
            var pt2 = new Point3d(eyeI.X + yAxis.X * cv, eyeI.Y + yAxis.Y * cv, eyeI.Z + yAxis.Z * cv);
            var mid = Midpoint3d(pt1, pt2);
            var dimLine = new Point3d(mid.X - xAxis.X * textOffset * 2, mid.Y - xAxis.Y * textOffset * 2, mid.Z - xAxis.Z * textOffset * 2);
            // The plane's X axis is the section Y axis, so the dimension measures a vertical span.
            var d = MakeLinearDim(new Plane(pt1, sectionPlane.YAxis, sectionPlane.XAxis), pt1, pt2, dimLine, dimStyle);
            if (d != null)
            {
                // The text shows one decimal, so 12.345 displays as "12.3".
                try { d.TextFormula = Math.Round(cv, 1).ToString("0.0", CultureInfo.InvariantCulture); } catch { }
                ApplyTextHeight(d, textHeight);
            }
            return d;
        }

        internal static LinearDimension BuildRiserDim(
            Plane sectionPlane, Point3d nosingI, double N, double textOffset, DimensionStyle dimStyle, double textHeight)
        {
            var yAxis = sectionPlane.YAxis;
            var xAxis = sectionPlane.XAxis;
            var pt1 = nosingI;
            var pt2 = new Point3d(nosingI.X + yAxis.X * N, nosingI.Y + yAxis.Y * N, nosingI.Z + yAxis.Z * N);
            var mid = Midpoint3d(pt1, pt2);
            var dimLine = new Point3d(mid.X - xAxis.X * textOffset * 2, mid.Y - xAxis.Y * textOffset * 2, mid.Z - xAxis.Z * textOffset * 2);
            var d = MakeLinearDim(new Plane(pt1, sectionPlane.YAxis, sectionPlane.XAxis), pt1, pt2, dimLine, dimStyle);
            if (d != null)
            {
                // Math.Round uses banker's rounding by default, so 17.5 shows "18" but 16.5 shows
                // "16".
                try { d.TextFormula = Math.Round(N, 0).ToString("0", CultureInfo.InvariantCulture); } catch { }
                ApplyTextHeight(d, textHeight);
            }
            return d;
        }

        /// <summary>
        /// Unlike the two vertical builders, this one measures T along the section X axis, and the
        /// caller supplies the dimension-line point.
        /// </summary>
        internal static LinearDimension BuildTreadDim(
            Plane sectionPlane, Point3d frontPt, double T, Point3d dimLinePt, DimensionStyle dimStyle, double textHeight)
        {
            var xAxis = sectionPlane.XAxis;
            var pt1 = frontPt;
            var pt2 = new Point3d(frontPt.X + xAxis.X * T, frontPt.Y + xAxis.Y * T, frontPt.Z + xAxis.Z * T);
            var d = MakeLinearDim(new Plane(pt1, sectionPlane.XAxis, sectionPlane.YAxis), pt1, pt2, dimLinePt, dimStyle);
            if (d != null)
            {
                try { d.TextFormula = Math.Round(T, 0).ToString("0", CultureInfo.InvariantCulture); } catch { }
                ApplyTextHeight(d, textHeight);
            }
            return d;
        }

        internal static TextEntity MakeText(
            string text, Point3d at, double textHeight, DimensionStyle dimStyle,
            TextHorizontalAlignment? hAlign = null, TextVerticalAlignment? vAlign = null)
        {
            // Empty text, an invalid point or a non-positive height gives null.
            if (string.IsNullOrEmpty(text) || !at.IsValid || !(textHeight > 0)) return null;
            try
            {
                var style = dimStyle != null ? dimStyle.Duplicate() : new DimensionStyle();
                style.TextHeight = textHeight;
                if (hAlign.HasValue) style.TextHorizontalAlignment = hAlign.Value;
                if (vAlign.HasValue) style.TextVerticalAlignment = vAlign.Value;
                // The note lies in a world-XY-aligned plane at the point, not in the section
                // plane.
                var plane = new Plane(at, Vector3d.XAxis, Vector3d.YAxis);
                var note = TextEntity.Create(text, plane, style, false, 0.0, 0.0);
                if (note == null) return null;
                if (hAlign.HasValue || vAlign.HasValue)
                {
                    // If the full override throws, only the height is retried, and the alignment
                    // is lost.
                    try { note.SetOverrideDimStyle(style); }
                    catch { ApplyTextHeight(note, textHeight); }
                }
                else
                {
                    ApplyTextHeight(note, textHeight);
                }
                return note;
            }
            catch { return null; }
        }
    }
}
