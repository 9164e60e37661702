/*
 * Builds the start-line curve that surrounds a field, offset outward from it. RunStartline001
 * takes the first input that is present. A FieldInfo gives a rectangle in the field's own frame,
 * sized from its length/width or the outline's extents. A custom outline is rebuilt as its
 * bounding rectangle when corners are detected, and offset directly otherwise. With neither, the
 * run fails. MakeRect draws the rectangle with square, rounded or chamfered corners, using
 * FilletArc for the rounded ones. All problems go into one shared warning list, and any ERROR
 * makes the run return nulls plus the warnings.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    public class StartlineLogic
    {
        /// <summary>
        /// Written to StartLine.method on every successful result, whichever branch produced the
        /// curve.
        /// </summary>
        private const string Method = "OFFSET";

        /// <summary>
        /// Walks the domain from T0, asking for each next point where the tangent direction breaks
        /// (G1). Each search restarts at the parameter just found, so the list comes back in
        /// increasing order. A smooth curve gives an empty list, and the caller uses only the count
        /// to choose between rebuilding a rectangle and offsetting.
        /// </summary>
        private static List<double> DetectCorners(Curve curve)
        {
            var corners = new List<double>();
            var dom = curve.Domain;
            double t = dom.T0;
            while (curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, t, dom.T1, out var tt))
            {
                corners.Add(tt);
                t = tt;
            }
            return corners;
        }

        /// <summary>Tangent-continuous quarter ARC from <paramref name="startDeg"/> to
        /// <paramref name="endDeg"/> around (<c>cx</c>,<c>cy</c>). It starts
        /// exactly on the preceding edge and ends exactly on the next edge, so
        /// joined corners have NO gap.</summary>
        private static ArcCurve FilletArc(Plane plane, double cx, double cy,
            double R, double startDeg, double endDeg)
        {
            // The arc is built through three points: start, angular midpoint and end, with angles
            // in degrees in the plane's local x/y around (cx,cy). With 270 and 360 the midpoint is
            // 315, so the arc bulges toward the (+x,-y) corner it rounds.
            double midDeg = (startDeg + endDeg) / 2.0;
            var pStart = StartlineGeom.Pt(plane, cx + R * Math.Cos(startDeg * Math.PI / 180.0),
                                    cy + R * Math.Sin(startDeg * Math.PI / 180.0));
            var pMid = StartlineGeom.Pt(plane, cx + R * Math.Cos(midDeg * Math.PI / 180.0),
                                    cy + R * Math.Sin(midDeg * Math.PI / 180.0));
            var pEnd = StartlineGeom.Pt(plane, cx + R * Math.Cos(endDeg * Math.PI / 180.0),
                                    cy + R * Math.Sin(endDeg * Math.PI / 180.0));
            return new ArcCurve(new Arc(pStart, pMid, pEnd));
        }

        /// <summary>
        /// Builds a closed rectangle around local centre (cx,cy) with half-extents hL+offsetShort
        /// along local x and hW+offsetLong along local y. cornerSize is the fillet radius for ROUND
        /// and the cut length along each edge for CHAMFER.
        /// </summary>
        private static Curve MakeRect(Plane plane, double cx, double cy,
            double hL, double hW, double offsetShort, double offsetLong,
            string cornerMode, double cornerSize, List<Warning> w)
        {
            // Example: hL=50, hW=30, offsetShort=2 and offsetLong=5 give hx=52 and hy=35, a 104 by
            // 70 rectangle.
            double hx = hL + offsetShort, hy = hW + offsetLong;
            double cr = cornerSize;
            if (cornerMode == "NONE")
            {
                // Five points, with the first repeated last, close the loop, running
                // counter-clockwise in the local plane from the (+x,-y) corner.
                return new PolylineCurve(new List<Point3d> {
                    StartlineGeom.Pt(plane,cx+hx,cy-hy), StartlineGeom.Pt(plane,cx+hx,cy+hy), StartlineGeom.Pt(plane,cx-hx,cy+hy),
                    StartlineGeom.Pt(plane,cx-hx,cy-hy), StartlineGeom.Pt(plane,cx+hx,cy-hy)
                });
            }
            if (cornerMode == "ROUND")
            {
                // Tangent circular arcs around the corner centres (cx,cy inset by cr),
                // each joined to the straight edges without a gap.
                double cx_TR = cx + hx - cr, cy_T = cy - hy + cr;
                double cx_RB = cx + hx - cr, cy_R = cy + hy - cr;
                double cx_BL = cx - hx + cr, cy_Bt = cy + hy - cr;
                double cx_LT = cx - hx + cr, cy_L = cy - hy + cr;
                // Each arc starts on the end of the previous straight edge and ends on the start
                // of the next. arcTR runs from (cx+hx-cr, cy-hy) at 270° to (cx+hx, cy-hy+cr) at
                // 360°, exactly where edge e begins.
                var arcTR = FilletArc(plane, cx_TR, cy_T, cr, 270.0, 360.0);
                var arcRB = FilletArc(plane, cx_RB, cy_R, cr, 0.0, 90.0);
                var arcBL = FilletArc(plane, cx_BL, cy_Bt, cr, 90.0, 180.0);
                var arcLT = FilletArc(plane, cx_LT, cy_L, cr, 180.0, 270.0);
                // Each straight edge is shortened by cr at both ends so its endpoints coincide
                // with the neighbouring arcs' ends.
                var e = new LineCurve(StartlineGeom.Pt(plane, cx + hx,      cy - hy + cr),
                                      StartlineGeom.Pt(plane, cx + hx,      cy + hy - cr));
                var n = new LineCurve(StartlineGeom.Pt(plane, cx + hx - cr, cy + hy),
                                      StartlineGeom.Pt(plane, cx - hx + cr, cy + hy));
                var ww = new LineCurve(StartlineGeom.Pt(plane, cx - hx,     cy + hy - cr),
                                       StartlineGeom.Pt(plane, cx - hx,     cy - hy + cr));
                var sStart = new LineCurve(StartlineGeom.Pt(plane, cx - hx + cr, cy - hy),
                                           StartlineGeom.Pt(plane, cx + hx - cr, cy - hy));
                // Append order matters because each segment starts where the previous one ends:
                // arcTR, +x edge, arcRB, +y edge, arcBL, -x edge, arcLT, -y edge. The -y edge ends
                // at arcTR's start, closing the curve.
                var pc = new PolyCurve();
                pc.Append(arcTR); pc.Append(e); pc.Append(arcRB); pc.Append(n);
                pc.Append(arcBL); pc.Append(ww); pc.Append(arcLT); pc.Append(sStart);
                return pc;
            }
            if (cornerMode == "CHAMFER")
            {
                double ch = cornerSize;   // honour the user's cut depth
                // Each corner is cut back by ch along both adjoining edges, giving an octagon; the
                // first point is repeated at the end to close it.
                return new PolylineCurve(new List<Point3d> {
                    StartlineGeom.Pt(plane,cx+hx-ch,cy-hy), StartlineGeom.Pt(plane,cx+hx,cy-hy+ch),
                    StartlineGeom.Pt(plane,cx+hx,cy+hy-ch), StartlineGeom.Pt(plane,cx+hx-ch,cy+hy),
                    StartlineGeom.Pt(plane,cx-hx+ch,cy+hy), StartlineGeom.Pt(plane,cx-hx,cy+hy-ch),
                    StartlineGeom.Pt(plane,cx-hx,cy-hy+ch), StartlineGeom.Pt(plane,cx-hx+ch,cy-hy),
                    StartlineGeom.Pt(plane,cx+hx-ch,cy-hy)
                });
            }
            // Any other mode string reaches here. The warning is recorded once and the call
            // repeats with NONE, which returns immediately, so the recursion stops after one step.
            w.Add(new Warning {
                level = "WARNING", code = "SL010",
                message = "Unknown Corner Mode '" + cornerMode + "' is ignored: corners are square (NONE)."
            });
            return MakeRect(plane, cx, cy, hL, hW, offsetShort, offsetLong, "NONE", cornerSize, w);
        }

        /// <summary>
        /// Returns the StartLine record, the curve, the ROUND arc centres and radii, and the
        /// warnings. The centres and radii are empty for other modes and for smooth outlines. On an
        /// ERROR the first two are null and the lists are empty.
        /// </summary>
        public (StartLine log, Curve curve, List<Point3d> pts, List<double> rad, List<Warning> warnings)
            RunStartline001(FieldInfo fieldInfo, Curve sourceOutline,
                double offsetLong, double offsetShort,
                string cornerMode, double cornerSize)
        {
            var w = new List<Warning>();
            // Stays WorldXY for custom outlines; only the FieldInfo branch replaces it with the
            // field frame.
            var basePlane = Plane.WorldXY;
            double offsetL = offsetLong;
            double offsetS = offsetShort;
            // Null means NONE, and case and surrounding spaces are ignored, so " round" becomes
            // ROUND. Unrecognised values pass through to MakeRect's SL010 fallback.
            string cm = (cornerMode ?? "NONE").ToUpperInvariant().Trim();

            // A non-positive size would give zero or negative radii or cuts, so the mode is
            // downgraded to NONE here, before any branch reads cm.
            if ((cm == "ROUND" || cm == "CHAMFER") && cornerSize <= 0.0)
            {
                w.Add(new Warning { level = "INFO", code = "SL012",
                    message = "Corner Size is 0, so the corners are left square (" + cm + " has nothing to draw)." });
                cm = "NONE";
            }

            var cornerPts   = new List<Point3d>();
            var cornerRadii = new List<double>();
            Curve curve;
            string source;

            // FieldInfo takes precedence: when both inputs are wired, sourceOutline is not used
            // for the curve.
            if (fieldInfo != null)
            {
                var fieldOutline = fieldInfo.outline;
                basePlane = FieldFrame.MakeFieldFrame(fieldInfo.base_plane, fieldInfo.major_axis);
                source = "field_preset";

                // cx,cy is the outline's centre and bhx,bhy its half-extents, in basePlane's local
                // coordinates.
                var (cx, cy, bhx, bhy) = StartlineGeom.LocalCenterExtents(basePlane, fieldOutline);

                double hL, hW;
                // Null dimensions act as an empty dictionary and take the bounding-box path. Both
                // keys must be present, and the stored full sizes are halved here.
                var dims = fieldInfo.dimensions ?? new Dictionary<string, double>();
                if (dims.ContainsKey("length") && dims.ContainsKey("width"))
                {
                    hL = dims["length"] / 2.0;
                    hW = dims["width"]  / 2.0;
                }
                else
                {
                    hL = bhx; hW = bhy;
                    w.Add(new Warning { level = "INFO", code = "SL011",
                        message = "Field Info has no length/width; using the outline's bounding box." });
                }

                // offsetS widens the length (local x) half-extent and offsetL the width (local y)
                // one.
                curve = MakeRect(basePlane, cx, cy, hL, hW, offsetS, offsetL, cm, cornerSize, w);

                // Record the tangent-arc centres/radii explicitly for the visual.
                // Same points MakeRect used for the arcs.
                if (cm == "ROUND")
                {
                    // Repeats MakeRect's half-extent and inset arithmetic so these centres equal
                    // the arcs' centres, in the same TR, RB, BL, LT order. A change to MakeRect's
                    // formula must be mirrored here.
                    double hIX = hL + offsetS, hIY = hW + offsetL;
                    double r2  = cornerSize;
                    cornerPts = new List<Point3d> {
                        StartlineGeom.Pt(basePlane, cx+hIX-r2, cy-hIY+r2),  // TR
                        StartlineGeom.Pt(basePlane, cx+hIX-r2, cy+hIY-r2),  // RB
                        StartlineGeom.Pt(basePlane, cx-hIX+r2, cy+hIY-r2),  // BL
                        StartlineGeom.Pt(basePlane, cx-hIX+r2, cy-hIY+r2)   // LT
                    };
                    cornerRadii = new List<double> { r2, r2, r2, r2 };
                }
            }
            else if (sourceOutline != null)
            {
                source = "custom";
                // With any corner, the outline is replaced by its bounding rectangle in world XY;
                // with none, it is offset as drawn.
                var detected = DetectCorners(sourceOutline);
                if (detected.Count > 0)
                {
                    var (cx, cy, bhx, bhy) = StartlineGeom.LocalCenterExtents(basePlane, sourceOutline);
                    // SL113 WARN: the outline covers noticeably less than its bounding rectangle.
                    if (sourceOutline.IsClosed)
                    {
                        AreaMassProperties amp = null;
                        // A failed area computation is swallowed and only skips the SL113 warning.
                        try { amp = AreaMassProperties.Compute(sourceOutline); }
                        catch { amp = null; }
                        // The box spans twice each half-extent, so its area is 4·bhx·bhy. Example:
                        // an L-shape of area 75 in a 10 by 10 box gives 75 < 99, so the warning
                        // reports that 25% of the drawn shape is dropped.
                        double bbArea = 4.0 * bhx * bhy;
                        if (amp != null && bbArea > 1e-9 && Math.Abs(amp.Area) < bbArea * 0.99)
                            w.Add(new Warning { level = "WARNING", code = "SL113",
                                message = "Source Outline (" + detected.Count + " corners) is rebuilt as its " +
                                          $"bounding rectangle, dropping {(1 - Math.Abs(amp.Area) / bbArea) * 100:F0}" +
                                          "% of the drawn shape." });
                    }
                    // Half-extents come from the bounding box, so before offsets the rectangle
                    // encloses the whole drawn outline.
                    curve = MakeRect(basePlane, cx, cy, bhx, bhy, offsetS, offsetL, cm, cornerSize, w);
                    // See field branch: explicit corner centres for the visual.
                    if (cm == "ROUND")
                    {
                        // Same centre formula as MakeRect, with the bounding-box half-extents.
                        double hIX = bhx + offsetS, hIY = bhy + offsetL;
                        double r3  = cornerSize;
                        cornerPts = new List<Point3d> {
                            StartlineGeom.Pt(basePlane, cx+hIX-r3, cy-hIY+r3),
                            StartlineGeom.Pt(basePlane, cx+hIX-r3, cy+hIY-r3),
                            StartlineGeom.Pt(basePlane, cx-hIX+r3, cy+hIY-r3),
                            StartlineGeom.Pt(basePlane, cx-hIX+r3, cy-hIY+r3)
                        };
                        cornerRadii = new List<double> { r3, r3, r3, r3 };
                    }
                }
                else
                {
                    // Smooth outlines take neither corner treatments nor separate long/short
                    // offsets, so both are reported and offsetL alone is used.
                    if (cm == "ROUND" || cm == "CHAMFER")
                        w.Add(new Warning { level = "WARNING", code = "SL110",
                            message = "Corner Mode " + cm + " is ignored: Source Outline has no corners (smooth curve)." });
                    // Offsets within 1e-6 of each other count as equal and raise no warning.
                    if (Math.Abs(offsetL - offsetS) > 1e-6)
                        w.Add(new Warning { level = "WARNING", code = "SL111",
                            message = "No corners detected; different long/short offsets " +
                                      "(Offset Long=" + Units.Fmt(offsetL) + ", Offset Short=" + Units.Fmt(offsetS) + ") " +
                                      "are not supported for smooth curves. Using Offset Long=" + Units.Fmt(offsetL) + " all round." });
                    // Offsets in world XY with tolerance Units.L(1.0) and sharp corner style.
                    Curve[] offs = sourceOutline.Offset(basePlane, offsetL, Units.L(1.0), CurveOffsetCornerStyle.Sharp);
                    // A null or empty result is a hard failure, and the method returns at once
                    // with the ERROR.
                    if (offs == null || offs.Length == 0)
                    {
                        w.Add(new Warning { level = "ERROR", code = "SL112",
                            message = "Offsetting the smooth outline failed (distance=" + Units.Fmt(offsetL) + ")." });
                        return (null, null, new List<Point3d>(), new List<double>(), w);
                    }
                    // The offset can come back as several curves; only offs[0] is kept.
                    if (offs.Length > 1)
                        w.Add(new Warning { level = "WARNING", code = "SL114",
                            message = "The offset split into " + offs.Length + " pieces; only the first is used, " +
                                      "so the start line is incomplete (reduce Offset Long or smooth the outline)." });
                    curve = offs[0];
                }
            }
            else
            {
                w.Add(new Warning { level = "ERROR", code = "SL001",
                    message = "No input - wire Field Info (or Source Outline)." });
                return (null, null, new List<Point3d>(), new List<double>(), w);
            }

            // Any ERROR in the shared list, including one a helper added, gives nulls rather than
            // a partial result.
            bool hasError = false;
            foreach (var e in w) { if (e.level == "ERROR") { hasError = true; break; } }
            if (hasError) return (null, null, new List<Point3d>(), new List<double>(), w);

            // Checked against the field outline when present, otherwise the custom outline, and
            // only once a curve exists.
            StartlineGeom.WarnFieldIntrusion(w, "SL013", curve, fieldInfo?.outline ?? sourceOutline, basePlane,
                "Increase Offset Long / Offset Short, or reduce Corner Size.");

            // arc_centers and arc_radii are the same lists returned alongside, so they stay empty
            // unless the mode is ROUND and the arcs were built.
            var log = new StartLine
            {
                method          = Method,
                curve           = curve,
                base_plane      = basePlane,
                source          = source,
                arc_centers     = cornerPts,
                arc_radii       = cornerRadii
            };
            return (log, curve, cornerPts, cornerRadii, w);
        }
    }
}
