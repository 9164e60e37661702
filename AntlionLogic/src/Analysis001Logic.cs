/*
 * Computes the C-value of each row of one or more stand sections from the eye point, the focal
 * point, the riser height and the next row's tread. It sorts the rows into OK, POOR and N/A
 * against a pass mark and builds dimensions, sightlines and check geometry for display.
 * RunAnalysis001 rejects empty input, normalises the mode and skips null or invalid sections. It
 * then resolves the pass mark for each section and hands the section to AnalyzeSingleSection. It
 * appends every per-section result to flat output lists, and may apply one shared display
 * transform read from the sections' metadata. BuildReport and CountsLine then turn the reports
 * into text lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// Stand Section spectator comfort C-value analyzer (Analysis001).
    ///
    /// The C-value measures how far a spectator's sightline clears the eye of the row
    /// in front:
    ///
    ///   c = D * (N + R) / (D + T_next) - R
    ///
    ///   D       = offset from the focal point to the eye along the section-plane X-axis (must be > 0)
    ///   N       = riser height of this row                                          (must be > 0)
    ///   R       = offset from the focal point to the eye along the section-plane Y-axis
    ///   T_next  = tread depth of the NEXT row (the next tread is the divisor)
    ///
    /// POOR / OK against the pass mark ("OK" is c >= min). The first row is also
    /// checked over its front barrier, and that value is cross-checked against the
    /// incoming one within the unit tolerance.
    /// </summary>
    public class Analysis001Logic
    {
        // ---- The formula -------------------------------------------------------------------

        /// <summary>D and R: the focal-point-to-eye offset projected on the section X and Y axes.</summary>
        private static (double D, double R) ComputeDR(Point3d eyePoint, Point3d focalPoint, Plane sectionPlane)
        {
            // D and R are the dot products of the eye-minus-focal vector with the plane's X and Y
            // axes, which are used as given. For example, eye (5000, 0, 1200), focal (0, 0, 0), X
            // axis (1, 0, 0) and Y axis (0, 0, 1) give D = 5000 and R = 1200.
            double dEx = eyePoint.X - focalPoint.X;
            double dEy = eyePoint.Y - focalPoint.Y;
            double dEz = eyePoint.Z - focalPoint.Z;
            Vector3d xAxis = sectionPlane.XAxis;
            Vector3d yAxis = sectionPlane.YAxis;
            double D = dEx * xAxis.X + dEy * xAxis.Y + dEz * xAxis.Z;
            double R = dEx * yAxis.X + dEy * yAxis.Y + dEz * yAxis.Z;
            return (D, R);
        }

        /// <summary>Standard C-value: D*(N+R)/(D+T_next) - R. The next tread is the divisor.</summary>
        private static double ComputeCStandard(double D, double N, double R, double tNext)
        {
            // Example: D = 10000, N = 400, R = 1200, tNext = 800 gives 10000 * 1600 / 10800 - 1200
            // ≈ 1481.48 - 1200 = 281.48. Callers pass only D > 0 and a positive divisor, so D +
            // tNext is never zero here.
            return D * (N + R) / (D + tNext) - R;
        }

        private static Point3d Midpoint3d(Point3d p1, Point3d p2)
        {
            return new Point3d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, (p1.Z + p2.Z) / 2.0);
        }

        // ---- Geometry shared all over -----------------------------------------------------

        /// <summary>
        /// The unit section X-axis turned toward the focal point as seen from the front
        /// point, together with the sign applied (+1 / -1). Without a focal point it
        /// points along -X with sign -1.
        /// </summary>
        private static (Vector3d, double) FocalAxis(Point3d? focalPoint, Point3d front, Plane sectionPlane)
        {
            // The axis is unitized so that an offset of k along the returned vector moves exactly
            // k model units; the barrier thickness relies on this.
            Vector3d xAxis = new Vector3d(sectionPlane.XAxis.X, sectionPlane.XAxis.Y, sectionPlane.XAxis.Z);
            xAxis.Unitize();
            if (focalPoint == null)
            {
                return (new Vector3d(-xAxis.X, -xAxis.Y, -xAxis.Z), -1.0);
            }
            Point3d fp = focalPoint.Value;
            double dx = fp.X - front.X;
            double dy = fp.Y - front.Y;
            double dz = fp.Z - front.Z;
            // The sign is +1 only when the focal point lies strictly on the positive-X side of the
            // front point. A dot product of exactly zero falls to -1.
            double sign = dx * xAxis.X + dy * xAxis.Y + dz * xAxis.Z > 0.0 ? 1.0 : -1.0;
            return (new Vector3d(xAxis.X * sign, xAxis.Y * sign, xAxis.Z * sign), sign);
        }

        /// <summary>
        /// Where the sightline from a given eye through the focal point crosses the
        /// vertical through vertPt, all measured in the section plane's own XY space.
        /// Returns null when a point cannot be remapped or the sightline is parallel to
        /// that vertical.
        /// </summary>
        private static Point3d? SightlineCross(Plane sectionPlane, Point3d eyeSrc, Point3d focalPoint, Point3d vertPt)
        {
            // In plane space, X and Y run along the plane axes. Only the local X of vertPt is
            // kept, so the returned point lies on the plane even if vertPt does not.
            var okE = sectionPlane.RemapToPlaneSpace(eyeSrc, out Point3d eS);
            var okF = sectionPlane.RemapToPlaneSpace(focalPoint, out Point3d fS);
            var okV = sectionPlane.RemapToPlaneSpace(vertPt, out Point3d vS);
            if (!(okE && okF && okV)) return null;
            // The 1e-9 tolerance is absolute, in model units of local X. Below it, the division
            // for t would blow up.
            if (Math.Abs(fS.X - eS.X) <= 1e-9) return null;   // the sightline is parallel to the cut
            // Example: eye at local X 6000, focal at 0 and vertical at 5000 give t = (5000 - 6000)
            // / (0 - 6000) = 1/6. The result is then one sixth of the way from the eye's Y toward
            // the focal point's Y.
            double t = (vS.X - eS.X) / (fS.X - eS.X);
            double y = eS.Y + t * (fS.Y - eS.Y);
            return sectionPlane.PointAt(vS.X, y);
        }

        /// <summary>Classify c against the pass mark, float-tolerant.</summary>
        private static string ClassifyStatus(double? cv, double minCValue)
        {
            // A null c yields "N/A", so that row is counted in neither the OK nor the POOR totals.
            if (cv == null) return "N/A";
            // A value equal to the mark, or below it by no more than CmapCommon.CEps, is still OK.
            // The barrier check below uses the same rule.
            return cv.Value < minCValue - CmapCommon.CEps ? "POOR" : "OK";
        }

        // ---- All the dimensions -----------------------------------------------------------

        /// <summary>One C-value callout on the section plane at the given eye.</summary>
        private static LinearDimension BuildCvalueDim(Plane sectionPlane, Point3d eyeI,
            double cv, double textOffset, DimensionStyle dimStyle, double textHeight)
        {
            // May return null. The caller counts each null as one drawing failure, which is
            // reported as A040.
            return AnnotationCommon.BuildCvalueDim(sectionPlane, eyeI, cv, textOffset, dimStyle, textHeight);
        }

        /// <summary>Riser (N) callout at the nosing.</summary>
        private static LinearDimension BuildRiserDim(Plane sectionPlane, Point3d nosingI, double N,
            double textOffset, DimensionStyle dimStyle, double textHeight)
        {
            // May return null, and the caller counts it as a drawing failure just like a null
            // C-value dimension.
            return AnnotationCommon.BuildRiserDim(sectionPlane, nosingI, N, textOffset, dimStyle, textHeight);
        }

        private static string F(double v, string fmt)
        {
            // The invariant culture always writes '.' as the decimal separator, whatever the
            // machine's locale.
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        // ---- The per-section pipeline -----------------------------------------------------

        /// <summary>
        /// Analyzes one stand section. Returns the AnalysisReport, the three dimension
        /// groups, the two sightline buckets, the warnings, the output section (a clone
        /// carrying the barrier c-value when one was computed), the c-value segments,
        /// the barrier geometry and the barrier dimensions.
        /// </summary>
        private static (AnalysisReport report,
            List<LinearDimension> okDims,
            List<LinearDimension> poorDims,
            List<LinearDimension> riserDims,
            List<Curve> okCurves,
            List<Curve> poorCurves,
            List<Warning> warnings,
            StandSection out_section,
            List<Curve> cpCurves,
            List<GeometryBase> cpMarkers,
            List<LinearDimension> barrierDims)
            AnalyzeSingleSection(StandSection section, int tierIdx, double minCValue,
                bool showDimensions, double textOffset, DimensionStyle dimStyle, double textHeight)
        {
            // Messages number tiers from 1; the context carries the 0-based tier.
            var warnings = new List<Warning>();

            // ----- Setup ---------------------------------------------------------------------
            List<Row> rows = section.rows;
            Plane sectionPlane = section.section_plane;
            FocalCurve focal = section.focal_curve;
            // Every row of the section is measured against this single point where the focal curve
            // meets the section plane.
            Point3d? focalPlanar = SectionBehavior.GetFocalPointAtPlane(focal, sectionPlane, 0.0);

            // Without a focal point no row can be evaluated. The report therefore marks all rows
            // N/A with zero counts, returns empty geometry lists and hands back the input section
            // unchanged.
            if (focalPlanar == null)
            {
                warnings.Add(new Warning()
                {
                    level = "ERROR",
                    code = "A005",
                    message = $"Tier {tierIdx + 1}: cannot find the focal point where the focal curve meets the section plane - check that the focal curve crosses or comes near the section plane.",
                });
                int nRows = rows.Count;
                var reportE = new AnalysisReport
                {
                    tier = tierIdx,
                    rows = nRows,
                    evaluable = 0,
                    ok_count = 0,
                    poor_count = 0,
                    pass_rate = 0.0,
                };
                reportE.min_c = null;
                reportE.max_c = null;
                reportE.ok_indices = new List<int>();
                reportE.poor_indices = new List<int>();
                // These two lists still get one entry per row, so consumers can index them by row
                // as they would in a full report.
                reportE.row_statuses = Enumerable.Repeat("N/A", nRows).ToList();
                reportE.row_cvalues = Enumerable.Repeat((double?)null, nRows).ToList();
                reportE.warnings = warnings;
                reportE.section = section;
                return (reportE, new List<LinearDimension>(), new List<LinearDimension>(),
                    new List<LinearDimension>(), new List<Curve>(), new List<Curve>(), warnings,
                    section, new List<Curve>(), new List<GeometryBase>(), new List<LinearDimension>());
            }

            Point3d focalPt = focalPlanar.Value;

            // A non-planar focal curve only raises an INFO message; the analysis continues with
            // the point found above.
            if (!focal.curve.IsPlanar())
            {
                warnings.Add(new Warning()
                {
                    level = "INFO",
                    code = "A006",
                    message = $"Tier {tierIdx + 1}: the focal curve is not planar - using its intersection with the section plane as the focal point.",
                });
            }

            // metadata["wc_row"] is a 0-based row index; -1 (or absent / unparseable) means
            // there is none. The row before it takes N and T_next from the step between
            // its own eye and the next one.
            int wcRow = -1;
            // If the key is missing, the text is not an integer, or metadata is null, wcRow stays
            // -1. Because the later test is i + 1 == wcRow with i >= 0, a value of 0 or below
            // never changes any row.
            if (section.metadata != null && section.metadata.TryGetValue("wc_row", out string wcRawStr)
                && int.TryParse(wcRawStr, out int wcParsed))
            {
                wcRow = wcParsed;
            }

            // ----- C-value per row -----------------------------------------------------------
            var cValues = new List<double?>();
            // Exactly one entry is added to cValues per row, including skipped rows, so cValues,
            // rowStatuses and rows share the same index.
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];

                // The last row has no row in front and carries no number.
                if (i == rows.Count - 1)
                {
                    cValues.Add(null);
                    continue;
                }

                // D and R are computed before the checks. A row that fails several checks reports
                // only the first failing one: riser, then tread, then D.
                var (D, R) = ComputeDR(row.eye_point, focalPt, sectionPlane);
                double? N = row.riser_height;
                double? tNext = rows[i + 1].tread_depth;

                // A null or non-positive riser ends this row with a null c and one A010 warning.
                if (N == null || N <= 0.0)
                {
                    warnings.Add(new Warning()
                    {
                        level = "WARNING",
                        code = "A010",
                        message = $"Tier {tierIdx + 1} Row {i}: riser height {(N == null ? "missing" : Units.Fmt(N.Value))} is not positive - no C-value for this row.",
                        context = new Dictionary<string, object> { { "tier", tierIdx }, { "row_index", i }, { "riser_height", (object)N ?? "None" } },
                    });
                    cValues.Add(null);
                    continue;
                }

                // The tread belongs to row i + 1, so the message names that row, while the
                // context's row_index is the row that loses its c-value.
                if (tNext == null || tNext <= 0.0)
                {
                    warnings.Add(new Warning()
                    {
                        level = "WARNING",
                        code = "A011",
                        message = $"Tier {tierIdx + 1} Row {i + 1}: tread depth {(tNext == null ? "missing" : Units.Fmt(tNext.Value))} is not positive - no C-value for row {i} (the next tread is the divisor).",
                        context = new Dictionary<string, object> { { "tier", tierIdx }, { "row_index", i }, { "tread_depth", (object)tNext ?? "None" } },
                    });
                    cValues.Add(null);
                    continue;
                }

                // D <= 0 means the eye is not on the positive X side of the focal point. The
                // formula is only applied for D > 0.
                if (D <= 0.0)
                {
                    warnings.Add(new Warning()
                    {
                        level = "WARNING",
                        code = "A012",
                        message = $"Tier {tierIdx + 1} Row {i}: D={Units.Fmt(D)} <= 0 - the eye is behind the focal point, no C-value for this row.",
                        context = new Dictionary<string, object> { { "tier", tierIdx }, { "row_index", i }, { "D_mm", Math.Round(Units.ToMm(D), 3) } },
                    });
                    cValues.Add(null);
                    continue;
                }

                // At the wc_row boundary the vertical and horizontal step between the two
                // eyes (in the section plane's own axes) replace N and T_next.
                double N_c = N.Value;
                double tNext_c = tNext.Value;
                if (i + 1 == wcRow)
                {
                    // vertLocal and horzLocal are the rise and run between the two eyes along the
                    // plane's Y and X axes. Example: a step of 450 up and 900 across gives N_c =
                    // 450 and tNext_c = 900.
                    Vector3d dvWc = rows[i + 1].eye_point - row.eye_point;
                    double vertLocal = dvWc * sectionPlane.YAxis;
                    double horzLocal = dvWc * sectionPlane.XAxis;
                    // The swap is used only if it keeps the divisor D + tNext_c positive;
                    // otherwise the row keeps its stored riser and tread. vertLocal itself is not
                    // sign-checked.
                    if (D + horzLocal > 0.0)
                    {
                        N_c = vertLocal;
                        tNext_c = horzLocal;
                    }
                }

                double cStd = ComputeCStandard(D, N_c, R, tNext_c);
                // Rounding to 6 decimals here means the status, the report min/max and the segment
                // deviation all read the same stored number.
                cValues.Add(Math.Round(cStd, 6));
            }

            // ----- Per-row status and the report ---------------------------------------------
            List<string> rowStatuses = cValues.Select(cv => ClassifyStatus(cv, minCValue)).ToList();

            // Example: 8 OK, 2 POOR and 3 N/A rows give evaluable = 10 and passRate = 0.8. If
            // every row is N/A, passRate is 0.0 rather than a division by zero.
            List<int> okIdx = Enumerable.Range(0, rowStatuses.Count).Where(i => rowStatuses[i] == "OK").ToList();
            List<int> poorIdx = Enumerable.Range(0, rowStatuses.Count).Where(i => rowStatuses[i] == "POOR").ToList();
            int okCount = okIdx.Count;
            int poorCount = poorIdx.Count;
            int evaluable = okCount + poorCount;
            double passRate = evaluable > 0 ? (double)okCount / evaluable : 0.0;

            // min_c and max_c come only from rows with a value, so N/A rows never drag them. Both
            // stay null when no row was evaluated.
            var cvNums = cValues.Where(cv => cv != null).Select(cv => cv.Value).ToList();
            double? minC = cvNums.Count > 0 ? cvNums.Min() : (double?)null;
            double? maxC = cvNums.Count > 0 ? cvNums.Max() : (double?)null;

            if (poorCount > 0)
            {
                // The worst c is the lowest signed value.
                List<double> poorCvs = poorIdx.Where(i => cValues[i] != null).Select(i => cValues[i].Value).ToList();
                string worstLabel = poorCvs.Count > 0 ? F(Math.Round(poorCvs.Min(), 1), "0.0") + Units.Label : "N/A";
                warnings.Add(new Warning()
                {
                    level = "INFO",
                    code = "A020",
                    message = $"Tier {tierIdx + 1}: {poorCount}/{evaluable} rows POOR (threshold={F(minCValue, "0.####")}{Units.Label}, worst c={worstLabel}). POOR row indices: [{string.Join(", ", poorIdx)}].",
                    context = new Dictionary<string, object> { { "tier", tierIdx }, { "poor_indices", poorIdx } },
                });
            }

            // Storing the applied pass mark lets BuildReport print the same mark that decided each
            // status.
            var report = new AnalysisReport
            {
                tier = tierIdx,
                rows = rows.Count,
                evaluable = evaluable,
                ok_count = okCount,
                poor_count = poorCount,
                pass_rate = Math.Round(passRate, 6),
                min_c_value = minCValue,
            };
            report.min_c = minC == null ? (double?)null : Math.Round(minC.Value, 6);
            report.max_c = maxC == null ? (double?)null : Math.Round(maxC.Value, 6);
            report.ok_indices = okIdx;
            report.poor_indices = poorIdx;
            report.row_statuses = rowStatuses;
            report.row_cvalues = cValues;
            report.warnings = warnings;
            // The report points to the input section. Any barrier clone made below is returned
            // separately as out_section.
            report.section = section;

            // ----- Visual output: C-value dims + riser dims + sightlines ---------------------
            var okDims = new List<LinearDimension>();
            var poorDims = new List<LinearDimension>();
            var riserDims = new List<LinearDimension>();
            var okCurves = new List<Curve>();
            var poorCurves = new List<Curve>();
            // One counter collects every null C-value, riser and barrier dimension, and is
            // reported once as A040 at the end.
            int drawFail = 0;

            // Only the dimensions and sightlines depend on showDimensions. The c-value segments
            // and barrier markers below are built either way.
            if (showDimensions)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    double? cv = cValues[i];
                    string status = rowStatuses[i];
                    Point3d eye = rows[i].eye_point;

                    // Sightline: eye -> focal point, routed by status.
                    Curve sightCurve = new LineCurve(new Line(eye, focalPt));
                    if (status == "POOR")
                    {
                        poorCurves.Add(sightCurve);
                    }
                    else
                    {
                        okCurves.Add(sightCurve);
                    }

                    // C-value dimension - skipped entirely on no-c rows.
                    if (cv != null)
                    {
                        LinearDimension dim = BuildCvalueDim(sectionPlane, eye, cv.Value,
                            textOffset, dimStyle, textHeight);
                        if (dim != null)
                        {
                            // Only rows with a value reach this point, so status here is either OK
                            // or POOR, and the else branch holds the POOR rows.
                            if (status == "OK")
                            {
                                okDims.Add(dim);
                            }
                            else
                            {
                                poorDims.Add(dim);
                            }
                        }
                        else
                        {
                            drawFail++;
                        }
                    }
                }

                // Riser (N) dimensions at each nosing; skipped when the riser is missing/invalid.
                for (int i = 0; i < rows.Count - 1; i++)
                {
                    double? r = rows[i].riser_height;
                    if (r != null && r > 0.0)
                    {
                        LinearDimension dimR = BuildRiserDim(sectionPlane, rows[i].nosing_point,
                            r.Value, textOffset, dimStyle, textHeight);
                        if (dimR != null)
                        {
                            riserDims.Add(dimR);
                        }
                        else
                        {
                            drawFail++;
                        }
                    }
                }
            }

            // The c-value segments: from each row's eye up to where the next row's sightline
            // crosses that eye's vertical (the last row is excluded). The max deviation
            // |seg_len - c_value| is reported for information only.
            var cvSeg = new List<Curve>();
            var cvDev = new List<double>();
            int cvNotBuilt = 0;
            // With the focal point at the local origin, row i's eye at (D, R) and the next eye at
            // (D + T_next, R + N), the next eye's sightline meets x = D at y = D(N + R)/(D +
            // T_next). The segment from the eye therefore has length |c|.
            for (int i = 0; i < rows.Count - 1; i++)
            {
                double? cv = cValues[i];
                if (cv == null) continue;
                Point3d? vertPt = SightlineCross(sectionPlane, rows[i + 1].eye_point, focalPt, rows[i].eye_point);
                // A failed remap or a sightline parallel to the vertical leaves this row without a
                // segment and is counted in not_built.
                if (vertPt == null)
                {
                    cvNotBuilt++;
                    continue;
                }
                var segLine = new LineCurve(rows[i].eye_point, vertPt.Value);
                cvSeg.Add(segLine);
                cvDev.Add(Math.Abs(segLine.GetLength() - cv.Value));
            }
            // A022 is issued only when at least one segment was attempted. With no segments built,
            // the maximum deviation is reported as 0.
            if (cvSeg.Count > 0 || cvNotBuilt > 0)
            {
                double devMax = cvDev.Count > 0 ? cvDev.Max() : 0.0;
                warnings.Add(new Warning()
                {
                    level = "INFO",
                    code = "A022",
                    message = $"Tier {tierIdx + 1}: cvalue_segments={cvSeg.Count} (last row excluded, {cvNotBuilt} not built); max |seg_len - c_value|={F(devMax, "0.0000")}{Units.Label} (expect <=0.01).",
                    context = new Dictionary<string, object> { { "tier", tierIdx }, { "count", cvSeg.Count }, { "not_built", cvNotBuilt }, { "max_dev_mm", Math.Round(Units.ToMm(devMax), 6) } },
                });
            }

            // ----- Row-0 front barrier: the barrier top stands on the tread front edge
            // (the nosing as fallback), shifted by the barrier thickness toward the focal
            // point. The first row's sightline over that top gives the barrier c-value,
            // which travels on a cloned section and on the report.
            StandSection outSection = section;
            var cpMarkers = new List<GeometryBase>();
            var barrierDims = new List<LinearDimension>();
            // The barrier check runs only when row 0 has a barrier height greater than zero. A
            // missing thickness counts as 0, which puts the top directly above the front point.
            if (rows.Count > 0 && rows[0].front_barrier_height != null && rows[0].front_barrier_height > 0)
            {
                Row row0 = rows[0];
                var (d0, _) = ComputeDR(row0.eye_point, focalPt, sectionPlane);
                double p1Depth = row0.front_barrier_thickness ?? 0.0;
                double ptHiZ = row0.front_barrier_height.Value;
                double? incomingC = row0.c_value_with_barrier;
                Point3d front = row0.tread_front_point ?? row0.nosing_point;
                // The inward direction is the unit section X axis turned toward the focal point,
                // so the thickness offset always moves the top toward the field.
                var (inwardDir, _) = FocalAxis(focalPt, front, sectionPlane);
                Vector3d upCor = sectionPlane.YAxis;
                // Example: with the front point at the local origin, a height of 1100, a thickness
                // of 100 and the focal point on the -X side, the barrier top lies at local (-100,
                // 1100).
                Point3d p0Bar = new Point3d(
                    front.X + upCor.X * ptHiZ + inwardDir.X * p1Depth,
                    front.Y + upCor.Y * ptHiZ + inwardDir.Y * p1Depth,
                    front.Z + upCor.Z * ptHiZ + inwardDir.Z * p1Depth);
                var eyeTopLine = new LineCurve(row0.eye_point, focalPt);
                // Going back down by the height gives the vertical barrier line at the offset
                // position. It is drawn from the top to this bottom.
                Point3d barBottom = new Point3d(
                    p0Bar.X - upCor.X * ptHiZ,
                    p0Bar.Y - upCor.Y * ptHiZ,
                    p0Bar.Z - upCor.Z * ptHiZ);
                var barCurve = new LineCurve(p0Bar, barBottom);
                cpMarkers = new List<GeometryBase>() { eyeTopLine, barCurve };
                // The crossing is computed before the D check, but a non-positive D takes
                // precedence and produces the first A031 message.
                Point3d? cross = SightlineCross(sectionPlane, row0.eye_point, focalPt, p0Bar);
                if (d0 <= 0.0)
                {
                    warnings.Add(new Warning() { level = "WARNING", code = "A031",
                        message = $"Tier {tierIdx + 1}: row0 D={Units.Fmt(d0)} <= 0; barrier c-value not computed.",
                        context = new Dictionary<string, object> { { "tier", tierIdx } } });
                }
                else if (cross == null)
                {
                    warnings.Add(new Warning() { level = "WARNING", code = "A031",
                        message = $"Tier {tierIdx + 1}: sightline parallel to barrier vertical; barrier c-value not computed.",
                        context = new Dictionary<string, object> { { "tier", tierIdx } } });
                }
                else
                {
                    var crossPt = cross.Value;
                    var seg = new LineCurve(p0Bar, crossPt);
                    cpMarkers.Add(seg);
                    cpMarkers.Add(new Point(crossPt));
                    // The value is signed along the plane's Y axis: positive when the sightline
                    // passes above the barrier top, negative when it hits the barrier. Example: a
                    // crossing at local Y 1150 over a top at 1100 gives 50.
                    double barrierCv = Math.Round(Vector3d.Multiply(crossPt - p0Bar, upCor), 6);

                    // The row list is copied and row 0 is cloned before the new value is set, so
                    // the input section's list and row 0 are not changed.
                    var barrierRows = new List<Row>(rows);
                    Row row0Out = SectionBehavior.CloneRow(row0);
                    row0Out.c_value_with_barrier = barrierCv;
                    barrierRows[0] = row0Out;
                    outSection = SectionBehavior.CloneSection(section);
                    outSection.rows = barrierRows;
                    report.barrier_c = barrierCv;

                    if (showDimensions)
                    {
                        var dimBar = BuildCvalueDim(sectionPlane, p0Bar, barrierCv, textOffset, dimStyle, textHeight);
                        if (dimBar != null) barrierDims.Add(dimBar); else drawFail++;
                    }
                    // The barrier pass rule matches ClassifyStatus, using the same CEps allowance
                    // below the mark.
                    bool barrierOk = barrierCv >= minCValue - CmapCommon.CEps;
                    var barrierFmt = Units.FmtPair(barrierCv, minCValue);
                    string barrierCvLabel = barrierFmt.Item1;
                    string minLabel = barrierFmt.Item2;
                    if (!barrierOk)
                    {
                        warnings.Add(new Warning()
                        {
                            level = "WARNING",
                            code = "A032",
                            message = $"Tier {tierIdx + 1}: BARRIER c-value {barrierCvLabel} < min {minLabel} (handrail blocks first-row sightline).",
                            context = new Dictionary<string, object> { { "tier", tierIdx }, { "c_value_with_barrier", barrierCv }, { "min_c_value", minCValue } },
                        });
                    }
                    // A missing incoming value always reads DIFF. Otherwise the two values must
                    // agree within Units.Tol.
                    bool barrierMatch = incomingC != null && Math.Abs(incomingC.Value - barrierCv) <= Units.Tol;
                    string incomingLabel = incomingC == null ? "None" : F(incomingC.Value, "0.0") + Units.Label;
                    warnings.Add(new Warning()
                    {
                        level = "INFO",
                        code = "A021",
                        message = $"Tier {tierIdx + 1} barrier c-value={F(barrierCv, "0.0")}{Units.Label} (direct top-geometry, min {(barrierOk ? "OK" : "FAIL")}); incoming(Section Plus)={incomingLabel}, cross-check={(barrierMatch ? "MATCH" : "DIFF")}.",
                        context = new Dictionary<string, object> { { "tier", tierIdx }, { "c_value_with_barrier", barrierCv }, { "incoming", (object)incomingC ?? "None" } },
                    });

                    // The segment length is unsigned, while barrierCv keeps its sign. The POOR/OK
                    // tag in A033 tests the sign alone, not the pass mark.
                    double barrier_seg_len = seg.GetLength();
                    warnings.Add(new Warning()
                    {
                        level = "INFO",
                        code = "A033",
                        message = $"Tier {tierIdx + 1}: top=({F(p0Bar.X, "0.0")},{F(p0Bar.Y, "0.0")},{F(p0Bar.Z, "0.0")}), cross=({F(crossPt.X, "0.0")},{F(crossPt.Y, "0.0")},{F(crossPt.Z, "0.0")}), c(signed)={F(barrierCv, "0.0000")}{Units.Label} [{(barrierCv < 0.0 ? "POOR<0" : "OK>=0")}], seg_len(abs)={F(barrier_seg_len, "0.0000")}{Units.Label}, barrier_dim={barrierDims.Count}.",
                        context = new Dictionary<string, object> { { "tier", tierIdx }, { "c_value_with_barrier", barrierCv }, { "seg_len_abs", Math.Round(barrier_seg_len, 6) }, { "barrier_dim", barrierDims.Count } },
                    });
                }
            }

            // All refused dimensions of this section are summed into one A040 warning.
            if (drawFail > 0)
            {
                warnings.Add(new Warning()
                {
                    level = "WARNING",
                    code = "A040",
                    message = $"Tier {tierIdx + 1}: {drawFail} dimension(s) could not be drawn - the Rhino annotation API refused them. Wire a Dimension Style, or read the values from Report.",
                    context = new Dictionary<string, object> { { "tier", tierIdx }, { "dim_fail", drawFail } },
                });
            }

            // The tuple order here is the one RunAnalysis001 reads back by name.
            return (report, okDims, poorDims, riserDims, okCurves, poorCurves, warnings, outSection, cvSeg, cpMarkers, barrierDims);
        }

        // ---- The component run ------------------------------------------------------------

        public static (List<AnalysisReport> analysisReportList,
            List<LinearDimension> okDimList,
            List<LinearDimension> poorDimList,
            List<LinearDimension> riserDimList,
            List<Curve> okCurveList,
            List<Curve> poorCurveList,
            List<Warning> warningList,
            List<StandSection> out_section,
            List<Curve> curveCpCurves,
            List<GeometryBase> curveCpMarkers,
            List<LinearDimension> barrierDimList,
            string recutNote)
            RunAnalysis001(List<StandSection> standSections, double? minCGiven,
                string cValueMode, bool showDimensions, double textOffset, double textHeight,
                DimensionStyle dimStyle)
        {
            // Collect warnings (INFO / WARNING / ERROR) into a list.
            var warnings = new List<Warning>();

            // ----- Input guard -----------------------------------------------------------
            if (standSections == null || standSections.Count == 0)
            {
                // An empty or null list stops the run at once, returning empty outputs and an
                // empty recut note.
                warnings.Add(new Warning() { level = "ERROR", code = "A001", message = "Stand Sections is empty. Wire at least one section." });
                return (new List<AnalysisReport>(), new List<LinearDimension>(),
                    new List<LinearDimension>(), new List<LinearDimension>(),
                    new List<Curve>(), new List<Curve>(), warnings, new List<StandSection>(),
                    new List<Curve>(), new List<GeometryBase>(), new List<LinearDimension>(), "");
            }

            // VARIABLE_CORNER is still accepted as input but always runs as STANDARD.
            if (cValueMode != "STANDARD" && cValueMode != "VARIABLE_CORNER")
            {
                warnings.Add(new Warning()
                {
                    level = "WARNING",
                    code = "A003",
                    message = $"Unknown C-Value Mode \"{cValueMode}\". Falling back to STANDARD. Valid modes: STANDARD, VARIABLE_CORNER.",
                });
                cValueMode = "STANDARD";
            }
            if (cValueMode == "VARIABLE_CORNER")
            {
                warnings.Add(new Warning()
                {
                    level = "WARNING",
                    code = "A004",
                    message = "VARIABLE_CORNER mode is not available in this version - results use STANDARD mode. Set C-Value Mode to STANDARD to clear this warning.",
                });
                cValueMode = "STANDARD";
            }

            var reports = new List<AnalysisReport>();
            var allOkDims = new List<LinearDimension>();
            var allPoorDims = new List<LinearDimension>();
            var allRiserDims = new List<LinearDimension>();
            var allOkCurves = new List<Curve>();
            var allPoorCurves = new List<Curve>();
            var cpSections = new List<StandSection>();
            var cpCurves = new List<Curve>();
            var cpMarkers = new List<GeometryBase>();
            var allBarrierDims = new List<LinearDimension>();

            // The loop index is the tier number used in every message and report. A skipped
            // section leaves a gap, so reports can be shorter than the input while each tier still
            // matches its input position.
            for (int o = 0; o < standSections.Count; o++)
            {
                StandSection section = standSections[o];

                if (section == null)
                {
                    warnings.Add(new Warning()
                    {
                        level = "WARNING",
                        code = "A007",
                        message = $"Tier {o + 1}: the input is not a section - skipped (tier numbers keep their position).",
                        context = new Dictionary<string, object> { { "tier", o } },
                    });
                    continue;
                }

                // Validation messages are always passed on. Any ERROR among them skips the section
                // and adds an A002.
                List<Warning> sectionW = SectionBehavior.Validate(section);
                warnings.AddRange(sectionW);
                bool hasError = sectionW.Any(x => x.level == "ERROR");
                if (hasError)
                {
                    warnings.Add(new Warning()
                    {
                        level = "ERROR",
                        code = "A002",
                        message = $"Tier {o + 1}: the section failed validation (rows, section plane or focal curve) - skipped.",
                        context = new Dictionary<string, object> { { "tier", o } },
                    });
                    continue;
                }

                // The pass mark is chosen in this order: the given value, then the section's own
                // min_c_value, then the default. Example: no given value and a section value of 60
                // give 60.
                double minC = minCGiven ?? section.min_c_value ?? CmapConstants.MinCValueDefault;

                var result = AnalyzeSingleSection(section, o, minC, showDimensions, textOffset, dimStyle, textHeight);
                AnalysisReport report = result.report;
                var okDims = result.okDims;
                var poorDims = result.poorDims;
                var riserDims = result.riserDims;
                var okCurves = result.okCurves;
                var poorCurves = result.poorCurves;
                var sectionWarnings = result.warnings;
                StandSection outSection = result.out_section;
                var curveCpCurves = result.cpCurves;
                var curveCpMarkers = result.cpMarkers;
                var barrierDims = result.barrierDims;

                reports.Add(report);
                allOkDims.AddRange(okDims);
                allPoorDims.AddRange(poorDims);
                allRiserDims.AddRange(riserDims);
                allOkCurves.AddRange(okCurves);
                allPoorCurves.AddRange(poorCurves);
                // This section's analysis warnings follow its validation warnings in the combined
                // list.
                warnings.AddRange(sectionWarnings);
                // One entry per analysed section. It is the barrier clone when a barrier c-value
                // was computed, and the input section otherwise.
                cpSections.Add(outSection);
                cpCurves.AddRange(curveCpCurves);
                cpMarkers.AddRange(curveCpMarkers);
                allBarrierDims.AddRange(barrierDims);
            }

            // Where the pass mark came from, for the non-null sections.
            Warning m = CmapCommon.MinCSourceHint(
                standSections
                .Select((s, i) => (i, s == null ? (double?)null : s.min_c_value))
                .Where(p => standSections[p.Item1] != null),
                minCGiven, "A008");
            if (m != null)
            {
                warnings.Add(m);
            }

            string recutNote = "";
            // Flatten for display: all outputs take the display transform stamped in the
            // sections' metadata, only when every input carries it and they all agree.
            {
                // The tags are compared ordinally across all inputs, including null sections and
                // sections without the key, both of which count as null. If every input is null,
                // tag stays null and nothing is flattened and no note is written.
                string tag = null;
                bool uniform = standSections.Count > 0;
                for (int i = 0; i < standSections.Count; i++)
                {
                    string x = null;
                    var mm = standSections[i] != null ? standSections[i].metadata : null;
                    if (mm != null) mm.TryGetValue("display_flatten_xform", out x);
                    if (i == 0) tag = x;
                    else if (!string.Equals(x, tag, StringComparison.Ordinal)) { uniform = false; break; }
                }
                Transform flatX;
                // An unreadable tag also skips flattening, but without a note, since the note is
                // written only for mixed tags.
                if (uniform && tag != null && SheetGeo.TryUnpackXform(tag, out flatX))
                {
                    // Every item is duplicated before it is transformed, so the per-section
                    // geometry is not moved in place. The returned sections and reports stay in
                    // model space.
                    List<LinearDimension> FD(List<LinearDimension> src)
                    {
                        var o = new List<LinearDimension>(src.Count);
                        foreach (LinearDimension d in src)
                        {
                            var dd = (LinearDimension)d.Duplicate();
                            dd.Transform(flatX);
                            o.Add(dd);
                        }
                        return o;
                    }
                    List<Curve> FC(List<Curve> src)
                    {
                        var o = new List<Curve>(src.Count);
                        foreach (Curve c in src)
                        {
                            Curve cc = c.DuplicateCurve();
                            cc.Transform(flatX);
                            o.Add(cc);
                        }
                        return o;
                    }
                    allOkDims = FD(allOkDims);
                    allPoorDims = FD(allPoorDims);
                    allRiserDims = FD(allRiserDims);
                    allBarrierDims = FD(allBarrierDims);
                    allOkCurves = FC(allOkCurves);
                    allPoorCurves = FC(allPoorCurves);
                    cpCurves = FC(cpCurves);
                    // Markers hold lines and points under their base type, so
                    // GeometryBase.Duplicate is used instead of the typed helpers above.
                    var flatMk = new List<GeometryBase>(cpMarkers.Count);
                    foreach (GeometryBase g in cpMarkers)
                    {
                        GeometryBase gg = g.Duplicate();
                        gg.Transform(flatX);
                        flatMk.Add(gg);
                    }
                    cpMarkers = flatMk;
                }
                else if (!uniform)
                {
                    // The note is set only when the tags differ. The outputs are then returned
                    // untransformed.
                    recutNote = "display flatten skipped - input sections carry mixed drawing transforms";
                }
            }
            return (reports, allOkDims, allPoorDims, allRiserDims, allOkCurves, allPoorCurves, warnings,
                cpSections, cpCurves, cpMarkers, allBarrierDims, recutNote);
        }

        // ---- AnalysisReport helper: Report output ------------------------------------------

        /// <summary>
        /// One human-readable summary line per tier, a front barrier line where the tier
        /// has a barrier c-value, and a closing note about the last row.
        /// </summary>
        public static List<string> BuildReport(List<AnalysisReport> reports, double? minCGiven)
        {
            var lines = new List<string>();
            // A null list gives no lines. Null entries are skipped, and the closing note is added
            // only when at least one line was written.
            if (reports == null) return lines;

            foreach (AnalysisReport r in reports)
            {
                if (r == null) continue;
                // The report's own pass mark takes precedence, then the given value, then the
                // default. The barrier verdict below uses the same choice.
                double minV = r.min_c_value ?? minCGiven ?? CmapConstants.MinCValueDefault;
                string cRange = (r.min_c != null && r.max_c != null)
                    ? "C " + Units.FmtRange(r.min_c.Value, r.max_c.Value)
                    : "C n/a";
                // Example: ok_count 8, evaluable 10 and pass_rate 0.8 print "8/10 pass (80.0%)".
                string passLabel = r.evaluable > 0
                    ? $"{r.ok_count}/{r.evaluable} pass ({F(r.pass_rate * 100.0, "0.0")}%)"
                    : "no row could be checked";
                lines.Add($"Tier {r.tier + 1} | {r.rows} rows | {cRange} | {passLabel} | pass mark {Units.Fmt(minV)}");
                if (r.barrier_c != null)
                {
                    // The barrier verdict uses the same CEps allowance as the row statuses.
                    bool bOk = r.barrier_c.Value >= minV - CmapCommon.CEps;
                    lines.Add($"Tier {r.tier + 1} | front barrier C {Units.Fmt(r.barrier_c.Value)} over the handrail - " + (bOk ? "passes" : "fails") + " (the first row looks over the barrier, not over a row in front)");
                }
            }

            if (lines.Count > 0)
            {
                lines.Add("The last row of each tier has no row behind it to check, so it carries no C-value.");
            }
            return lines;
        }

        /// <summary>
        /// One-line summary of the dimension and sightline counts and the lowest C-value
        /// across the reports ("n/a" when none is known).
        /// </summary>
        public static string CountsLine(List<AnalysisReport> reports, int okDims, int poorDims,
            int riserDims, int barrierDims, int sightlines)
        {
            // The lowest min_c is taken across all non-null reports. The dimension and sightline
            // counts are passed in by the caller and printed unchanged.
            double? minC = null;
            if (reports != null)
            {
                foreach (AnalysisReport c in reports)
                {
                    if (c == null) continue;
                    if (c.min_c != null && (minC == null || c.min_c.Value < minC.Value)) minC = c.min_c;
                }
            }
            return $"dims ok={okDims} poor={poorDims} riser={riserDims} barrier={barrierDims}" +
                $" | sightlines={sightlines} | min_c={(minC == null ? "n/a" : F(minC.Value, "0.0"))}";
        }
    }
}
