/*
 * Turns an axis set into plan annotations: a guide line runs outward from each axis point along
 * its direction and ends at a circle holding a label. Directions come from the axis planes, with a
 * radial fallback. Consecutive axes at the same point and direction merge into one bubble whose
 * label lists all their indices. Guides, circles and texts are filled in bubble order, and a
 * one-line log summarises counts and applied defaults. Problems are reported as warnings rather
 * than exceptions.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public static class ViewAxis001Logic
    {
        /// <summary>
        /// Read on every use, so it follows Units.Tol at call time; two axis points closer than
        /// this can share a bubble.
        /// </summary>
        private static double MergeTol => Units.Tol;

        public static (
            List<Curve> guideLines, List<Curve> bubbleCircles,
            List<GeometryBase> bubbleTexts, List<string> axisLabels,
            List<Warning> warnings, string logSummary)
        RunViewAxis001(
            Axis axis,
            double guideLength,
            double textHeight,
            double circleRadius)
        {
            var guideLines   = new List<Curve>();
            var bubbleCircles = new List<Curve>();
            var bubbleTexts  = new List<GeometryBase>();
            var axisLabels   = new List<string>();
            var warnings     = new List<Warning>();

            // -- Input check ---------------------------------------------
            if (axis == null || axis.points.Count == 0)
            {
                // A null axis or one without points stops here with all five lists empty and the
                // log "no input".
                warnings.Add(new Warning
                {
                    level = "ERROR", code = "VX001",
                    message = "Axis is missing or empty - nothing to label."
                });
                return (guideLines, bubbleCircles, bubbleTexts, axisLabels, warnings, "no input");
            }

            // -- Defaults (shared x_norm -> drawing units; 5m / 800mm / 1.5m) --
            var defaults = new List<string>();
            // Only zero or negative sizes are replaced, and each replacement is recorded for the
            // log's defaults_applied field.
            if (guideLength <= 0)   { guideLength  = Units.Norm(5000, 200);  defaults.Add("guide_length="   + Units.Fmt(guideLength)); }
            if (textHeight <= 0)    { textHeight   = Units.Norm(800, 32);    defaults.Add("text_height="    + Units.Fmt(textHeight)); }
            if (circleRadius <= 0)  { circleRadius = Units.Norm(1500, 60);   defaults.Add("circle_radius="  + Units.Fmt(circleRadius)); }

            int n = axis.points.Count;
            var dirs = new List<Vector3d>(n);

            // -- Directions (from the pipeline's own axis planes) --------
            int fallbacks = 0;
            for (int i = 0; i < n; i++)
            {
                // planes may be shorter than points. A missing plane gives a zero vector, which
                // takes the fallback path; the negated test also catches a NaN length.
                Vector3d d = (i < axis.planes.Count) ? axis.planes[i].XAxis : Vector3d.Zero;
                if (!(d.Length > 1e-9))
                {
                    // Fallback: radial from the base plane origin, in plan only.
                    d = axis.points[i] - axis.base_plane.Origin;
                    // Z is dropped so the fallback direction lies in plan.
                    d.Z = 0;
                    if (!(d.Length > 1e-9)) d = Vector3d.XAxis;   // point == pivot: anything valid
                    fallbacks++;
                }
                // Every direction is unit length, so guideLength and circleRadius below are true
                // distances along it.
                d.Unitize();
                dirs.Add(d);
            }
            if (fallbacks > 0)
                warnings.Add(new Warning
                {
                    level = "HINT", code = "VX002",
                    message = $"{fallbacks} axis plane(s) missing or degenerate - a radial fallback direction was used."
                });

            // -- Merge coincident axes -> bubbles ------------------------
            var bubbles = new List<(List<int> members, Point3d pos, Vector3d dir)>();
            for (int i = 0; i < n; i++)
            {
                // Only the most recent bubble is compared, so coincident axes merge only when they
                // are consecutive. The test uses that bubble's first point and direction.
                if (bubbles.Count > 0)
                {
                    var last = bubbles[bubbles.Count - 1];
                    // Both directions are unit vectors, so a dot product above 0.99999 means they
                    // differ by less than about a quarter of a degree; opposite directions never
                    // merge.
                    if (last.pos.DistanceTo(axis.points[i]) < MergeTol &&
                        last.dir * dirs[i] > 0.99999)
                    {
                        // The tuple is copied into last, but members is the same list object, so
                        // this add updates the stored bubble.
                        last.members.Add(i);
                        continue;
                    }
                }
                bubbles.Add((new List<int> { i }, axis.points[i], dirs[i]));
            }

            // -- Frame for the circles / text: base plane axes, WORLD XY fallback --
            Plane pl = axis.base_plane;
            // An invalid base plane or one with a zero x-axis falls back to world XY, so circles
            // and text still get a valid plane.
            if (!(pl.IsValid && pl.XAxis.Length > 1e-9))
                pl = Plane.WorldXY;   // flat, deterministic

            // -- Guides + circles + text ---------------------------------
            int built = 0;
            foreach (var b in bubbles)
            {
                Point3d tip    = b.pos + b.dir * guideLength;
                // The circle centre sits one radius past the tip, so the guide ends on the circle
                // when dir lies in the circle's plane. Example: pos at the origin, dir +X,
                // guideLength 5000 and radius 1500 give tip (5000,0,0) and centre (6500,0,0).
                Point3d center = tip + b.dir * circleRadius;

                guideLines.Add(new LineCurve(b.pos, tip));

                // Circles take the base plane's axes, not the guide direction.
                var cpl = new Plane(center, pl.XAxis, pl.YAxis);
                bubbleCircles.Add(new ArcCurve(new Circle(cpl, circleRadius)));

                // Members [2, 3] give "A2/3", and a lone axis 4 gives "A4".
                string label = "A" + string.Join("/", b.members);
                axisLabels.Add(label);

                var text = MakeCenteredText(label, cpl, textHeight);
                // built counts only texts actually created, which feeds the VX003 shortfall below.
                if (text != null) { bubbleTexts.Add(text); built++; }
            }

            if (built < bubbles.Count)
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "VX003",
                    message = $"{bubbles.Count - built} label(s) could not be built - the Rhino text API refused them. Guide lines and circles are still drawn."
                });

            // merged is the number of axes absorbed into an earlier bubble.
            string log = $"axes={n} | bubbles={bubbles.Count} | merged={n - bubbles.Count} | " +
                         $"fallback_dirs={fallbacks} | guides={guideLines.Count} circles={bubbleCircles.Count} " +
                         $"labels={bubbleTexts.Count} | defaults_applied={(defaults.Count == 0 ? "none" : string.Join(",", defaults))}";

            return (guideLines, bubbleCircles, bubbleTexts, axisLabels, warnings, log);
        }

        /// <summary>
        /// Centred annotation text on the bubble circle. Alignment is set on the style
        /// and again on the entity after creation.
        /// </summary>
        private static TextEntity MakeCenteredText(string text, Plane pl, double textHeight)
        {
            // Empty text, an invalid plane or a zero, negative or NaN height yields null, which
            // the caller counts as a failed label.
            if (string.IsNullOrEmpty(text) || !pl.IsValid || !(textHeight > 0)) return null;
            try
            {
                var style = new DimensionStyle();
                style.TextHeight = textHeight;
                style.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                style.TextVerticalAlignment   = TextVerticalAlignment.Middle;

                // Wrapping is off, with zero rectangle width and zero rotation; a null result is
                // passed back as a failed label.
                var te = TextEntity.Create(text, pl, style, false, 0, 0);
                if (te == null) return null;
                te.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                te.TextVerticalAlignment   = TextVerticalAlignment.Middle;

                // AnnotationCommon applies the shared text-height correction for annotations.
                AnnotationCommon.ApplyTextHeight(te, textHeight);
                return te;
            }
            catch
            {
                // Graceful degrade: a label is not worth failing the node -
                // guides and circles still carry the bubbles.
                return null;
            }
        }
    }
}
