/*
 * Builds a sports field outline in Rhino, either from a sport preset's stored dimensions or from
 * custom geometry, and derives from it a focal point and a focal curve. RunField001 is the single
 * entry point. It resolves custom geometry through ResolveCustomOutline and validates the mode
 * strings. It then measures a custom outline with MeasureCurveObb or builds a preset one with
 * BuildOutline, applies the optional quarter turn, offsets or lifts the outline, and places the
 * focal point via ComputeFocalLocal. Every problem becomes a coded Warning in one list, and errors
 * end the run early. The class keeps no per-call fields; it only reads static presets and
 * constants.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// Build the field from a named sport preset (or CUSTOM), work out the
    /// focal point, and derive the focal curve (lifted or pulled inward).
    /// </summary>
    public class FieldLogic
    {
        // Default sport presets (mm).
        static readonly Dictionary<string, Dictionary<string, double>> FieldPresets =
            new Dictionary<string, Dictionary<string, double>>
            {
                ["SOCCER"]        = new Dictionary<string, double> { ["length"]=105000,  ["width"]=68000 },
                ["RUGBY"]         = new Dictionary<string, double> { ["length"]=100000,  ["width"]=70000 },
                ["TRACK_400M"]    = new Dictionary<string, double> { ["straight"]=84390, ["radius"]=36800 },
                ["AM_FOOTBALL"]   = new Dictionary<string, double> { ["length"]=109728,  ["width"]=48768 },
                ["ICE_RINK"]      = new Dictionary<string, double> { ["length"]=60000,   ["width"]=30000, ["corner_radius"]=8500 },
                ["BASKETBALL"]    = new Dictionary<string, double> { ["length"]=28000,   ["width"]=15000 },
                ["TENNIS"]        = new Dictionary<string, double> { ["length"]=23770,   ["width"]=10970 },
                ["HANDBALL"]      = new Dictionary<string, double> { ["length"]=40000,   ["width"]=20000 },
            };

        // Geometry measurement defaults.
        const double ObbSweepDeg             = 90.0;
        /// <summary>
        /// Sampled together with ObbSweepDeg: 90 / 0.5 rounds to 180, plus one, so MeasureCurveObb
        /// tries 181 angles from 0 to 90 degrees inclusive.
        /// </summary>
        const double ObbStepDeg              = 0.5;

        // Type strings.
        const string FieldPresetSoccer    = "SOCCER";
        const string FieldPresetTrack     = "TRACK_400M";
        const string FieldPresetIceRink   = "ICE_RINK";
        /// <summary>
        /// FieldTypeCustom and FocalCustom share the text CUSTOM but are compared against different
        /// inputs, sport mode and focal position respectively.
        /// </summary>
        const string FieldTypeCustom      = "CUSTOM";

        // Dimension key strings.
        const string DimLength       = "length";
        /// <summary>
        /// Keys into a preset's dimension dictionary; BuildOutline and ComputeFocalLocal index with
        /// them, so a preset lacking a key throws KeyNotFoundException there.
        /// </summary>
        const string DimWidth        = "width";
        const string DimStraight     = "straight";
        const string DimRadius       = "radius";
        const string DimCornerRadius = "corner_radius";

        // Focal position strings.
        const string FocalCustom            = "CUSTOM";
        /// <summary>
        /// Named sides of the field in plane-local terms: N and S lie along local Y (width), E and
        /// W along local X (length).
        /// </summary>
        const string FocalPositionHalfNorth = "HALF_N";
        const string FocalPositionHalfSouth = "HALF_S";
        const string FocalPositionHalfEast  = "HALF_E";
        const string FocalPositionHalfWest  = "HALF_W";

        // Focal direction strings.
        const string FieldFocalDirectionVertical   = "VERTICAL";
        /// <summary>
        /// VERTICAL lifts the focal curve along the plane normal; HORIZONTAL pulls it inward in the
        /// plane by the same focalHeight value.
        /// </summary>
        const string FieldFocalDirectionHorizontal = "HORIZONTAL";

        // Warning levels.
        const string LevelError   = "ERROR";
        /// <summary>
        /// Plain strings stored on Warning.level; the ERROR entries in RunField001 accompany its
        /// early all-null returns.
        /// </summary>
        const string LevelWarning = "WARNING";
        const string LevelInfo    = "INFO";
        const string LevelHint    = "HINT";

        /// <summary>
        /// Returns the outline (turned when rotate90 is set), the focal curve, the viewer focal
        /// point, a FieldInfo record, the warnings, and the focal point on the boundary. On every
        /// reported error the geometry and info slots are null and only the warnings explain why,
        /// so the order of the checks below decides which error code wins.
        /// </summary>
        public (Curve outline, Curve focalCurve, Point3d? focalPoint, FieldInfo info, List<Warning> warnings, Point3d? outlinePoint)
            RunField001(
                string fieldType, GeometryBase customOutline, Plane basePlane,
                double focalHeight, bool rotate90, string focalPosition,
                Point3d? customFocalPoint,
                string focalDirection = FieldFocalDirectionVertical)
        {
            var warnings = new List<Warning>();

            // Resolved before any mode check because having a custom outline changes which later
            // checks apply; a null input simply yields null with no warning.
            var customOutlineRaw = ResolveCustomOutline(customOutline, warnings);
            // Wired geometry that could not become a closed outline has already produced F018, so
            // the run stops instead of silently falling back to a preset.
            if (customOutline != null && customOutlineRaw == null)
                return (null, null, null, null, warnings, null);

            // A null sport mode defaults to SOCCER; trimming and upper-casing make " soccer "
            // match SOCCER.
            fieldType = (fieldType ?? FieldPresetSoccer).Trim().ToUpperInvariant();

            if (customOutlineRaw == null && fieldType == FieldTypeCustom)
            {
                warnings.Add(new Warning { level = LevelError, code = "F020",
                    message = $"Sport Mode is {FieldTypeCustom} but Custom Curve is not wired. Wire your field outline, or pick a sport." });
                return (null, null, null, null, warnings, null);
            }

            // Any custom outline that IsRectangle rejects counts as asymmetric, including circles,
            // tracks and rounded rectangles, not only irregular shapes.
            bool customCurveAsymmetric = customOutlineRaw != null && !IsRectangle(customOutlineRaw);

            if (customCurveAsymmetric)
            {
                if (customFocalPoint == null)
                {
                    warnings.Add(new Warning { level = LevelError, code = "F022",
                        message = "Custom Curve is not a rectangle, so the focal point cannot be placed from a side: wire Custom Focal Point." });
                    return (null, null, null, null, warnings, null);
                }

                // The requested position and height are kept only so the F021 message can report
                // what was overridden.
                string requestedPosition = focalPosition;
                double requestedHeight   = focalHeight;
                // Forcing CUSTOM lets the F011 and F012 checks below pass, since a focal point is
                // known to be wired; forcing height 0 also makes the focal curve a plain copy of
                // the outline in either direction mode.
                focalPosition = FocalCustom;
                focalHeight   = 0.0;
                warnings.Add(new Warning { level = LevelInfo, code = "F021",
                    message = "Custom Curve is not a rectangle: the field axis is taken from Custom Focal Point facing the outline center, and the focal point is Custom Focal Point" +
                              (requestedPosition != FocalCustom ? " (Focal Position Mode=\"" + requestedPosition + "\" ignored)" : "") +
                              (Math.Abs(requestedHeight) > 0.0 ? "; Focal Offset " + Units.Fmt(requestedHeight) + " treated as 0" : "") + "." });
            }

            // Normalised after the asymmetric override; a null position defaults to HALF_S.
            focalPosition  = (focalPosition  ?? FocalPositionHalfSouth).Trim().ToUpperInvariant();
            // Null, empty or blank directions become VERTICAL without any warning; only non-blank
            // unknown text reaches F016 below.
            focalDirection = string.IsNullOrWhiteSpace(focalDirection) ? FieldFocalDirectionVertical : focalDirection.Trim().ToUpperInvariant();

            // Reject unknown sport presets.
            if (customOutlineRaw == null && !FieldPresets.ContainsKey(fieldType))
            {
                warnings.Add(new Warning { level = LevelError, code = "F001",
                    message = $"Unknown Sport Mode=\"{fieldType}\". Valid: {string.Join(", ", FieldConstants.ValidFieldTypes)}." });
                return (null, null, null, null, warnings, null);
            }

            // With a custom outline the sport mode only produces notices: F013 (WARNING) for an
            // unknown name, F014 (INFO) for a valid preset; the value CUSTOM itself adds nothing.
            if (customOutlineRaw != null && fieldType != FieldTypeCustom)
            {
                if (!FieldPresets.ContainsKey(fieldType))
                    warnings.Add(new Warning { level = LevelWarning, code = "F013",
                        message = $"Sport Mode=\"{fieldType}\" is not a valid preset and is ignored: dimensions are measured from Custom Curve." });
                else
                    warnings.Add(new Warning { level = LevelInfo, code = "F014",
                        message = $"Custom Curve is wired, so preset Sport Mode=\"{fieldType}\" is ignored (dimensions measured from the curve)." });
            }

            // "Focal Position" indicates where to shift the focal center relative to the field's borders.
            if (Array.IndexOf(FieldConstants.ValidFocalPositions, focalPosition) < 0)
            {
                warnings.Add(new Warning { level = LevelError, code = "F011",
                    message = $"Unknown Focal Position Mode=\"{focalPosition}\". Valid: {string.Join(", ", FieldConstants.ValidFocalPositions)}." });
                return (null, null, null, null, warnings, null);
            }

            // Custom Focal Point in 'CUSTOM' mode must be wired.
            if (focalPosition == FocalCustom && !customFocalPoint.HasValue)
            {
                warnings.Add(new Warning { level = LevelError, code = "F012",
                    message = $"Focal Position Mode is {FocalCustom} but Custom Focal Point is not wired." });
                return (null, null, null, null, warnings, null);
            }

            // Unknown focal directions fall back to VERTICAL.
            if (Array.IndexOf(FieldConstants.ValidFocalDirections, focalDirection) < 0)
            {
                warnings.Add(new Warning { level = LevelWarning, code = "F016",
                    message = $"Unknown Focal Direction=\"{focalDirection}\" - falling back to {FieldFocalDirectionVertical}. " +
                              $"Valid: {string.Join(", ", FieldConstants.ValidFocalDirections)}." });
                // Unlike the focal-position check this one does not abort; the run continues as
                // VERTICAL, so useFacing ends up false.
                focalDirection = FieldFocalDirectionVertical;
            }
            // From here on focalHeight means an inward distance when useFacing is true and a
            // signed lift along the plane normal otherwise.
            bool useFacing = focalDirection == FieldFocalDirectionHorizontal;  // pull the focal curve inward instead of lifting it

            // focalHeight sanity check (seated eye level is around 1200-1500 mm).
            if (Math.Abs(focalHeight) > Units.L(10000.0))
            {
                // The hint text follows the mode because the two modes give focalHeight different
                // meanings; F010 is advisory only and the value is used unchanged.
                string range = useFacing
                    ? "Usual value: " + Units.Fmt(Units.L(4000.0)) + " inside the boards (4000 mm, ice hockey, EN 13200-1)."
                    : "Usual range: " + Units.FmtRange(Units.L(1200.0), Units.L(1500.0)) + " (seated adult eye level).";
                warnings.Add(new Warning { level = LevelHint, code = "F010",
                    message = $"Focal Offset={Units.Fmt(focalHeight)} exceeds {Units.Fmt(Units.L(10000.0))}. {range}" });
            }

            Dictionary<string, double> dimensions;
            Plane fieldPlane;
            Curve outline;
            Vector3d majorAxis, majorAxisBase;
            string focalType, focalSource;

            // Custom branch: size and axis come from the curve and the planes are rebuilt on its
            // centroid. The preset branch below keeps the caller's base plane and builds the
            // outline on it.
            if (customOutlineRaw != null)
            {
                // A null axis means area properties could not be computed, which in practice means
                // the curve is not a closed planar curve.
                var (rawMajorAxis, rawCentroid, rawLength, rawWidth) = MeasureCurveObb(customOutlineRaw);
                if (rawMajorAxis == null)
                {
                    warnings.Add(new Warning { level = LevelError, code = "F003",
                        message = "Custom Curve could not be measured - it must be a closed planar curve." });
                    return (null, null, null, null, warnings, null);
                }

                var calculatedCentroid = rawCentroid.Value;

                // Non-planar curve detection.
                if (!customOutlineRaw.TryGetPlane(out var curvePlane))
                {
                    // A non-planar curve only warns; measuring continues on the bounding boxes in
                    // XY-based planes.
                    warnings.Add(new Warning { level = LevelWarning, code = "F015",
                        message = "Custom Curve is not planar: length/width are measured on the XY projection and may be short." });
                }
                else if (Math.Abs(curvePlane.Normal.Z) < 0.999)
                {
                    // |Normal.Z| below 0.999 means a tilt above about 2.56 degrees (acos 0.999);
                    // the absolute value accepts a plane whose normal points down.
                    warnings.Add(new Warning { level = LevelWarning, code = "F015",
                        message = $"Custom Curve is tilted {Math.Acos(Math.Min(1.0, Math.Abs(curvePlane.Normal.Z))) * 180.0 / Math.PI:F1} deg off horizontal: " +
                                  "length/width are measured on the XY projection and are shorter than the real field." });
                }

                // Starts as the minimum-area box axis; only the asymmetric case below replaces it.
                var newMajorAxis = rawMajorAxis.Value;

                // For a non-rectangular outline the field axis follows the Custom Focal Point facing the outline center.
                if (customCurveAsymmetric)
                {
                    // Built in XY only, so the heights of the focal point and centroid do not
                    // affect the facing direction.
                    var toward = new Vector3d(calculatedCentroid.X - customFocalPoint.Value.X,
                                              calculatedCentroid.Y - customFocalPoint.Value.Y, 0);
                    double toCentroid = toward.Length;
                    // Half a percent of the box diagonal. For a 100000 by 60000 outline the
                    // diagonal is about 116619, so a focal point closer than about 583 to the
                    // centre turns F024 from INFO into WARNING.
                    double obbDiag    = 0.005 * Math.Sqrt(rawLength * rawLength + rawWidth * rawWidth);

                    // Requires both the minimum distance and a successful Unitize; otherwise the
                    // else branch keeps the base plane X axis.
                    if (toCentroid > Units.TolFor(1.0) && toward.Unitize())
                    {
                        // Field axis is perpendicular to the facing direction.
                        newMajorAxis = new Vector3d(toward.Y, -toward.X, 0);
                        // Example: a focal point due south of the centre gives toward (0,1),
                        // facing 90 degrees, and the axis (1,0) at 0 degrees, so the field runs
                        // east-west with its long side toward the viewer.
                        double facingAngleDeg = Math.Atan2(toward.Y, toward.X)  * 180.0 / Math.PI;
                        double axisAngleDeg   = Math.Atan2(newMajorAxis.Y, newMajorAxis.X) * 180.0 / Math.PI;
                        bool offset = toCentroid < obbDiag;
                        warnings.Add(new Warning
                        {
                            level = offset ? LevelWarning : LevelInfo,
                            code  = "F024",
                            message = $"Field faces {facingAngleDeg:F1} deg (Custom Focal Point toward the outline center); " +
                                      $"field axis set to {axisAngleDeg:F1} deg. " +
                                      "Downstream tread lines and sheets follow this axis." +
                                      (offset
                                          ? " Custom Focal Point is only " + Units.Fmt(toCentroid) +
                                            " from the outline center, so this direction rests on a small offset - " +
                                            "move the point toward the side the field faces if the axis looks wrong."
                                          : "")
                        });
                    }
                    else
                    {
                        // Custom Focal Point is on the outline center: no facing direction.
                        newMajorAxis = basePlane.XAxis;
                        // Both F023 and F024 leave rawLength and rawWidth to be remeasured below
                        // along whichever axis was chosen.
                        warnings.Add(new Warning { level = LevelWarning, code = "F023",
                            message = "Custom Focal Point sits on the outline center, so the facing direction is undefined - field axis kept at the base plane X." });
                    }

                    // Plane X is the chosen axis and Y its counter-clockwise quarter turn;
                    // measuring the box in this plane replaces the minimum-area extents, so length
                    // and width follow the facing axis.
                    var asymmetryPlane  = new Plane(calculatedCentroid, newMajorAxis, new Vector3d(-newMajorAxis.Y, newMajorAxis.X, 0));
                    var asymmetryBounds = customOutlineRaw.GetBoundingBox(asymmetryPlane);
                    rawLength = asymmetryBounds.Max.X - asymmetryBounds.Min.X;
                    // These extents can exceed the minimum-area box ones when the facing axis
                    // differs from the box axis.
                    rawWidth  = asymmetryBounds.Max.Y - asymmetryBounds.Min.Y;
                }

                // Update dimensions from measurements.
                dimensions = new Dictionary<string, double>
                {
                    [DimLength] = rawLength,
                    [DimWidth]  = rawWidth
                };

                // Base plane sits on the centroid, facing up.
                basePlane      = new Plane(calculatedCentroid, new Vector3d(0, 0, 1));

                // Calculate final major axis field outline.
                newMajorAxis.Unitize();
                // The minor axis is the major axis turned 90 degrees counter-clockwise about world
                // Z, so fieldPlane X is length and Y is width.
                var newMinorAxis = newMajorAxis;
                newMinorAxis.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                newMinorAxis.Unitize();
                fieldPlane     = new Plane(calculatedCentroid, newMajorAxis, newMinorAxis);

                // Duplicated so the rotation below does not change the caller's curve.
                outline        = customOutlineRaw.DuplicateCurve();
                majorAxis      = newMajorAxis;
                // majorAxisBase keeps the direction before rotate90, while majorAxis turns with
                // the outline; FieldInfo carries both.
                majorAxisBase  = newMajorAxis;
                majorAxisBase.Unitize();

                // The custom outline pivots on its centroid because basePlane was just moved
                // there; fieldPlane and dimensions keep their unrotated values.
                if (rotate90)
                {
                    Transform rot = Transform.Rotation(Math.PI / 2.0, basePlane.ZAxis, basePlane.Origin);
                    outline.Transform(rot);
                    majorAxis.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                }
                majorAxis.Unitize();

                // Custom outlines are always located as rectangles in ComputeFocalLocal, because
                // focalType is CUSTOM rather than a track or rink name.
                focalType = FieldTypeCustom;
                focalSource = "custom";
            }
            else
            {
                dimensions = new Dictionary<string, double>();
                // Each stored millimetre value passes through Units.L into a fresh dictionary, so
                // the static preset entries are never changed.
                foreach (var kv in FieldPresets[fieldType]) dimensions[kv.Key] = Units.L(kv.Value);

                // Presets are centred on the caller's base plane origin with length along its X
                // axis.
                fieldPlane = basePlane;
                var presetAxis = basePlane.XAxis;
                presetAxis.Unitize();

                majorAxis      = presetAxis;
                majorAxisBase  = presetAxis;
                majorAxisBase.Unitize();

                try
                {
                    // BuildOutline can throw, for example on a missing dimension key or failing
                    // geometry; the exception is turned into F002 instead of escaping.
                    outline = BuildOutline(fieldPlane, fieldType, dimensions);
                }
                catch (Exception ex)
                {
                    warnings.Add(new Warning { level = LevelError, code = "F002",
                        message = $"Outline build failed for Sport Mode=\"{fieldType}\": {ex.GetType().Name}: {ex.Message}" });
                    return (null, null, null, null, warnings, null);
                }

                // Preset rotation pivots on the base plane origin, which is the centre of every
                // preset outline.
                if (rotate90)
                {
                    Transform rot = Transform.Rotation(Math.PI / 2.0, basePlane.ZAxis, basePlane.Origin);
                    outline.Transform(rot);
                    majorAxis.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                }
                majorAxis.Unitize();

                focalType = fieldType;
                focalSource = "preset";
            }

            // Focal curve: pulled inward (horizontal) or lifted along the base plane normal (vertical).
            Curve outlineNew;
            // Horizontal mode uses |focalHeight| as the inward distance, so its sign is ignored;
            // vertical mode keeps the sign, and a negative height lowers the curve.
            if (useFacing)
            {
                outlineNew = OffsetInward(outline, basePlane, Math.Abs(focalHeight), warnings);
            }
            else
            {
                outlineNew = outline.DuplicateCurve();
                // The lift follows basePlane.ZAxis: world Z for a custom outline, the caller's
                // plane normal for a preset.
                outlineNew.Transform(Transform.Translation(basePlane.ZAxis * focalHeight));
            }

            // Compute focal point on the boundary.
            Point3d focalBase = new Point3d();
            Point3d? focalPoint;
            Point3d? outlinePoint;
            // In CUSTOM focal mode the wired point is both the viewer point and the boundary
            // point; focalHeight is never applied to it.
            if (focalPosition == FocalCustom)
            {
                focalPoint = customFocalPoint;
                outlinePoint = customFocalPoint;
            }
            else
            {
                // Preset positions are computed in unrotated fieldPlane coordinates and mapped to
                // world; focalPoint stays null until rotation and offset are applied below.
                var half = ComputeFocalLocal(focalType, dimensions, focalPosition);
                focalBase = Pt(fieldPlane, half.lx, half.ly);
                outlinePoint = focalBase;
                focalPoint = null;
            }

            // Apply rotate90 to the boundary point.
            var baseOrigin = basePlane.Origin;
            // Turns the boundary point about the same axis and pivot as the outline, so it stays
            // on the turned outline.
            if (rotate90 && outlinePoint.HasValue)
            {
                var v  = new Vector3d(outlinePoint.Value.X - baseOrigin.X,
                                       outlinePoint.Value.Y - baseOrigin.Y,
                                       outlinePoint.Value.Z - baseOrigin.Z);
                v.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                outlinePoint = new Point3d(baseOrigin.X + v.X, baseOrigin.Y + v.Y, baseOrigin.Z + v.Z);
            }

            if (focalPosition == FocalCustom)
            {
                // A wired focal point is turned as well, so with rotate90 it moves with the
                // outline rather than staying where it was wired.
                if (rotate90 && focalPoint.HasValue)
                {
                    var v  = new Vector3d(focalPoint.Value.X - baseOrigin.X,
                                           focalPoint.Value.Y - baseOrigin.Y,
                                           focalPoint.Value.Z - baseOrigin.Z);
                    v.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                    focalPoint = new Point3d(baseOrigin.X + v.X, baseOrigin.Y + v.Y, baseOrigin.Z + v.Z);
                }
            }
            else
            {
                // Preset: apply rotate90 (and the focal offset) onto the point.
                Point3d base0;
                // Same quarter turn as outlinePoint, computed again from the unrotated focalBase.
                if (rotate90)
                {
                    var v = new Vector3d(focalBase.X - baseOrigin.X, focalBase.Y - baseOrigin.Y, focalBase.Z - baseOrigin.Z);
                    v.Rotate(Math.PI / 2.0, basePlane.ZAxis);
                    base0 = new Point3d(baseOrigin.X + v.X, baseOrigin.Y + v.Y, baseOrigin.Z + v.Z);
                }
                else { base0 = focalBase; }

                if (useFacing)
                {
                    // Project the point onto the focal curve by nearest point.
                    var onLine = base0;
                    // Snaps to the nearest point of the inward curve and keeps the boundary point
                    // if ClosestPoint fails. Example: soccer HALF_S at (0,-34000) with a 4000
                    // inward offset lands on (0,-30000) on world XY at unit scale.
                    if (outlineNew.ClosestPoint(base0, out var tm)) onLine = outlineNew.PointAt(tm);
                    focalPoint = onLine;
                }
                else
                {
                    // Lifts along the unit plane normal by the signed height; for example a height
                    // of 1200 puts the point 1200 above the boundary point.
                    var v = basePlane.ZAxis; v.Unitize();
                    focalPoint = new Point3d(base0.X + v.X * focalHeight,
                                             base0.Y + v.Y * focalHeight,
                                             base0.Z + v.Z * focalHeight);
                }
            }

            // FieldInfo gets its own copy of the outline, while dimensions is shared with no copy.
            var info = new FieldInfo
            {
                field_type     = focalType,
                outline        = outline.DuplicateCurve(),
                focal_point    = focalPoint,           // viewer focal point
                outline_point  = outlinePoint,         // focal point on the boundary
                base_plane     = basePlane,
                major_axis     = majorAxis,
                base_major_axis = majorAxisBase,
                dimensions     = dimensions,
                focal_z_offset = focalHeight,
                focal_position = focalPosition,
                focal_direction = focalDirection,
                rotate_90      = rotate90,
                source         = focalSource,
            };

            // outlineNew is the focal curve: the inward offset, the lifted copy, or a plain copy
            // when the distance is zero or the offset failed.
            return (outline, outlineNew, focalPoint, info, warnings, outlinePoint);
        }

        // Offsets the outline inward by dist on the given plane.
        // Falls back to the original outline when the offset fails.
        static Curve OffsetInward(Curve outline, Plane plane, double dist, List<Warning> w)
        {
            // Zero or negative distance gives a plain copy; the caller passes an absolute value,
            // so only zero reaches this.
            if (dist <= 0) return outline.DuplicateCurve();   // no pull-in - focal curve = outline

            double tol = Units.TolFor(0.001);
            Curve best = null;
            // Reference length: an inward offset of a convex outline is shorter than it, and an
            // outward one with round corners is longer.
            double outlineLen = outline.GetLength();
            // Try both offset directions; keep the shortest closed result that is shorter than the outline.
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                Curve[] offsets;
                // Which sign points inward depends on the curve's direction and the plane, so both
                // are tried; an exception on one side only skips that side.
                try { offsets = outline.Offset(plane, sign * dist, tol, CurveOffsetCornerStyle.Round); }
                catch { continue; }
                if (offsets == null || offsets.Length == 0) continue;

                Curve candidate = null;
                // A field outline can offset into several curves around rounded
                // corners - join them and keep the longest.
                if (offsets.Length == 1) candidate = offsets[0];
                else
                {
                    // With several pieces, every joined result is measured and the longest is kept
                    // as the candidate.
                    var joined = Curve.JoinCurves(offsets, tol);
                    if (joined != null)
                        foreach (var j in joined)
                            if (candidate == null || j.GetLength() > candidate.GetLength()) candidate = j;
                }
                if (candidate == null || !candidate.IsClosed) continue;
                double cl = candidate.GetLength();
                // Rejects the outward result. Example: a 105000 by 68000 rectangle has perimeter
                // 346000 and its 4000 inward offset 314000, which passes.
                if (cl <= 0 || cl >= outlineLen) continue;    // degenerate or wider than the outline
                // If both sides pass, the shorter closed curve wins.
                if (best == null || cl < best.GetLength()) best = candidate;
            }

            if (best != null) return best;

            w.Add(new Warning { level = LevelWarning, code = "F017",
                message = "Horizontal focal offset failed (offset " + Units.Fmt(dist) +
                          " inward) - focal curve left on the outline. Check the outline " +
                          "is a closed planar curve and the offset is smaller than the field half-width." });
            // After F017 the focal curve coincides with the outline, so horizontal focal points
            // land on the boundary itself.
            return outline.DuplicateCurve();
        }

        // ── outline helpers ──
        Point3d Pt(Plane plane, double lx, double ly)
        {
            // Maps plane-local (lx, ly) to origin + lx·XAxis + ly·YAxis; local Z is taken as zero.
            var o = plane.Origin; var x = plane.XAxis; var y = plane.YAxis;
            return new Point3d(o.X + x.X * lx + y.X * ly,
                               o.Y + x.Y * lx + y.Y * ly,
                               o.Z + x.Z * lx + y.Z * ly);
        }

        Curve BuildRectOutline(Plane plane, double length, double width)
        {
            // Centred on the plane origin: length along plane X, width along plane Y.
            var ix = new Interval(-length / 2.0, length / 2.0);
            var iy = new Interval(-width / 2.0, width / 2.0);
            var rect = new Rectangle3d(plane, ix, iy);
            return rect.ToNurbsCurve();
        }

        /// <summary>
        /// Example for ICE_RINK at unit scale: L=30000, W=15000, r=8500, so straight edges reach
        /// ±21500 along X and ±6500 along Y, and the bottom-right arc is centred at (21500,-6500).
        /// </summary>
        Curve BuildRoundedRectOutline(Plane plane, double length, double width, double radius)
        {
            // Rounded rectangle: line - arc - line - arc - ... (8 edges).
            double L = length / 2.0, W = width / 2.0, r = radius;
            // cos 45° equals sin 45°, so each three-point arc passes through its quarter circle's
            // 45-degree midpoint.
            double cornerFrac = Math.Sqrt(2) / 2.0;
            var segments = new List<Curve>();

            // bottom  (-L..L at y=-W)
            segments.Add(new LineCurve(Pt(plane, -(L - r), -W), Pt(plane, L - r, -W)));
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, L - r, -W),
                Pt(plane, L - r + r * cornerFrac, -(W - r) - r * cornerFrac),
                Pt(plane, L, -(W - r)))));

            // right (y=-W..W at x=L)
            segments.Add(new LineCurve(Pt(plane, L, -(W - r)), Pt(plane, L, W - r)));
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, L, W - r),
                Pt(plane, L - r + r * cornerFrac, W - r + r * cornerFrac),
                Pt(plane, L - r, W))));

            // top   (L..-L at y=W)
            segments.Add(new LineCurve(Pt(plane, L - r, W), Pt(plane, -(L - r), W)));
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, -(L - r), W),
                Pt(plane, -(L - r) - r * cornerFrac, W - r + r * cornerFrac),
                Pt(plane, -L, W - r))));

            // left  (y=W..-W at x=-L)
            segments.Add(new LineCurve(Pt(plane, -L, W - r), Pt(plane, -L, -(W - r))));
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, -L, -(W - r)),
                Pt(plane, -(L - r) - r * cornerFrac, -(W - r) - r * cornerFrac),
                Pt(plane, -(L - r), -W))));

            // Segments are appended in order and each one starts where the previous one ends, so
            // the polycurve closes at the start of the bottom line.
            var pc = new PolyCurve();
            foreach (var s in segments) pc.Append(s);
            return pc;
        }

        /// <summary>
        /// Example for TRACK_400M at unit scale: straight 84390 and radius 36800 give straights at
        /// y=±36800 and an overall extent of 157990 by 73600.
        /// </summary>
        Curve BuildTrackOutline(Plane plane, double straight, double radius)
        {
            // Two parallel straights connected by two semicircles.
            double half = straight / 2.0;
            var segments = new List<Curve>();

            // bottom straight  (-half..half at y=-radius)
            segments.Add(new LineCurve(Pt(plane, -half, -radius), Pt(plane, half, -radius)));

            // east semicircle (centre at (half, 0), sweep from (half, -radius) to (half, radius))
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, half, -radius),
                Pt(plane, half + radius, 0),
                Pt(plane, half, radius))));

            // top straight  (half..-half at y=radius)
            segments.Add(new LineCurve(Pt(plane, half, radius), Pt(plane, -half, radius)));

            // west semicircle (centre at (-half, 0), sweep from (-half, radius) to (-half, -radius))
            segments.Add(new ArcCurve(new Arc(
                Pt(plane, -half, radius),
                Pt(plane, -half - radius, 0),
                Pt(plane, -half, -radius))));

            var pc = new PolyCurve();
            foreach (var s in segments) pc.Append(s);
            return pc;
        }

        Curve BuildOutline(Plane plane, string fieldType, Dictionary<string, double> dims)
        {
            // Only the rink and track presets have special shapes; every other preset name,
            // including unknown ones, becomes a plain rectangle.
            switch (fieldType)
            {
                case FieldPresetIceRink :
                    return BuildRoundedRectOutline(plane, dims[DimLength], dims[DimWidth], dims[DimCornerRadius]);
                case FieldPresetTrack :
                    return BuildTrackOutline(plane, dims[DimStraight], dims[DimRadius]);
                default :
                    return BuildRectOutline(plane, dims[DimLength], dims[DimWidth]);
            }
        }

        (double lx, double ly) ComputeFocalLocal(string fieldType, Dictionary<string, double> dims, string focalPosition)
        {
            // Example: HALF_E on TRACK_400M at unit scale is (42195+36800, 0) = (78995, 0), the
            // far point of the east bend.
            if (fieldType == FieldPresetTrack)
            {
                // On the track, east and west sit at the far point of the bend, on the outline.
                // North and south are the middles of the straights.
                double halfStraight = dims[DimStraight] / 2.0;
                double outerRadius  = dims[DimRadius];
                switch (focalPosition)
                {
                    case FocalPositionHalfEast:  return (halfStraight + outerRadius, 0);
                    case FocalPositionHalfWest:   return (-(halfStraight + outerRadius), 0);
                    case FocalPositionHalfNorth:  return (0, outerRadius);
                    case FocalPositionHalfSouth:   return (0, -outerRadius);
                    // Reached only for a name outside the four sides; the caller uses this method
                    // only for non-CUSTOM positions already checked against the valid list.
                    default: throw new KeyNotFoundException(focalPosition);
                }
            }

            // Rectangle rule used for all other shapes, custom outlines included; for example
            // soccer HALF_N is (0, 34000) at unit scale.
            double halfLength = dims[DimLength] / 2.0;
            double halfWidth = dims[DimWidth] / 2.0;
            switch (focalPosition)
            {
                case FocalPositionHalfNorth: return (0, halfWidth);
                case FocalPositionHalfSouth:  return (0, -halfWidth);
                case FocalPositionHalfEast: return (halfLength, 0);
                case FocalPositionHalfWest:  return (-halfLength, 0);
            }

            throw new KeyNotFoundException(focalPosition);
        }

        // ── shape detection ──
        internal static bool IsRectangle(Curve c)
        {
            // Requires a closed curve that converts to a polyline, so arcs, rounded corners and
            // smooth curves all fail.
            if (!c.IsClosed || !c.TryGetPolyline(out var pl) || pl == null) return false;
            // Exactly four segments; a rectangle with an extra collinear vertex fails here.
            if (pl.Count != 5) return false;            // 4 corners + closing point
            var dirs = new Vector3d[4];
            for (int i = 0; i < 4; i++)
            {
                dirs[i] = pl[i + 1] - pl[i];
                if (!dirs[i].Unitize()) return false;
            }
            for (int i = 0; i < 4; i++)
                if (Math.Abs(dirs[i]*dirs[(i + 1) % 4]) > 0.001) return false;
            return true;
        }

        /// <summary>
        /// Convert a customOutline GH input into a closed planar outline Curve.
        /// Returns null (warning emitted) when nothing closed can be
        /// derived: Curve inputs pass through unchanged; Brep / Extrusion /
        /// Surface inputs derive their borders. Among multiple closed borders
        /// the largest one is the outline.
        /// </summary>
        internal static Curve ResolveCustomOutline(GeometryBase g, List<Warning> w)
        {
            // Unwired input yields null with no warning; RunField001 then uses a preset or reports
            // F020.
            if (g == null) return null;
            // Any Curve passes unchanged, open or not; an open one surfaces later as F022 or F003.
            if (g is Curve curve) return curve;

            var typeName = g.GetType().Name;
            Brep brep = g as Brep;
            // Extrusions and surfaces are converted to a Brep so one border search serves all
            // three.
            if (brep == null && g is Extrusion ext) brep = ext.ToBrep();
            else if (brep == null && g is Surface s) brep = s.ToBrep();

            if (brep == null || brep.Faces.Count == 0)
            {
                w.Add(new Warning { level = LevelError, code = "F018",
                    message = $"Custom Curve received a {typeName}, which has no outline to measure. Wire a closed planar curve, or a planar surface whose border becomes the outline." });
                return null;
            }

            var closed = new List<Curve>();
            if (brep.Faces.Count == 1)
            {
                // Single-face brep (closed curve, planar surface): the face's
                // outer loop IS the border. Naked edges are not the border in
                // this case - for an open surface they are the isocurve cuts
                // along the span direction, which would join into a band.
                var outer = brep.Faces[0].OuterLoop?.To3dCurve();
                // OuterLoop may be null; only a closed loop curve counts.
                if (outer != null && outer.IsClosed) closed.Add(outer);
            }
            else
            {
                // Multi-face brep: the field border is the set of naked
                // edges, joined into closed loops.
                var loops = Curve.JoinCurves(
                    brep.DuplicateNakedEdgeCurves(true, false), Units.TolFor(0.001));
                // Open joined chains are dropped, so a surface whose naked edges do not close
                // yields the F018 error below.
                if (loops != null)
                    foreach (var loop in loops)
                        if (loop.IsClosed) closed.Add(loop);
            }

            if (closed.Count == 0)
            {
                w.Add(new Warning { level = LevelError, code = "F018",
                    message = $"Custom Curve received a {typeName} whose border is not a closed curve. " +
                              "Wire a closed planar curve, or a single planar surface." });
                return null;
            }

            // "Largest" means the longest bounding-box diagonal, not area; on equal diagonals the
            // first loop found is kept.
            var outline = closed[0];
            foreach (var c in closed)
                if (c.GetBoundingBox(true).Diagonal.Length > outline.GetBoundingBox(true).Diagonal.Length) outline = c;

            if (closed.Count > 1)
                w.Add(new Warning { level = LevelWarning, code = "F019",
                    message = $"Custom Curve surface has {closed.Count} closed borders - the largest one is used as the outline." });

            return outline;
        }

        (Vector3d? majorAxis, Point3d? centroid, double obbLength, double obbWidth) MeasureCurveObb
            (Curve curve, double sweepDeg = ObbSweepDeg, double stepDeg = ObbStepDeg)
        {
            // Returns no axis when area properties cannot be computed; RunField001 reports this as
            // F003.
            var area = AreaMassProperties.Compute(curve);
            if (area == null) return (null, null, 0, 0);
            var centroid = area.Centroid;

            (double area, double lenX, double lenY, Vector3d axisDir, Vector3d axisDirY)? best = null;

            // A 90-degree sweep suffices because the box at angle a+90 is the box at angle a with
            // its sides swapped.
            int samples = (int)Math.Round(sweepDeg / stepDeg) + 1;
            for (int i = 0; i < samples; i++)
            {
                double a = i * stepDeg * Math.PI / 180.0;   // plane from 0 ~ sweepDeg degrees
                double ca = Math.Cos(a), sa = Math.Sin(a);
                var xDir = new Vector3d(ca, sa, 0);
                var yDir = new Vector3d(-sa, ca, 0);
                var trial = new Plane(centroid, xDir, yDir);
                var bb = curve.GetBoundingBox(trial);
                double lx = bb.Max.X - bb.Min.X;
                double ly = bb.Max.Y - bb.Min.Y;
                double aa = lx * ly;

                // Strict less-than keeps the earliest angle on ties, so an axis-aligned rectangle
                // settles on 0 degrees.
                if (best == null || aa < best.Value.area) best = (aa, lx, ly, xDir, yDir);
            }

            var def = best.Value;
            double mLen, mWid;
            Vector3d majorDir;

            // The longer side gives the major direction; for equal sides the X direction is taken.
            if (def.lenX >= def.lenY) { mLen = def.lenX; mWid = def.lenY; majorDir = def.axisDir; }
            else { mLen = def.lenY; mWid = def.lenX; majorDir = def.axisDirY; }

            majorDir.Unitize();

            const double TieEpsilon = 1e-6;
            var fromCentroidToStart = new Vector3d(
                curve.PointAtStart.X - centroid.X,
                curve.PointAtStart.Y - centroid.Y,
                curve.PointAtStart.Z - centroid.Z);
            double dotStartMajor = majorDir.X * fromCentroidToStart.X
                                 + majorDir.Y * fromCentroidToStart.Y
                                 + majorDir.Z * fromCentroidToStart.Z;
            // The sign is fixed by the side of the centroid where the start point lies, so the
            // same curve always yields the same direction.
            if (Math.Abs(dotStartMajor) > TieEpsilon)
            {
                // Orient the major axis toward the curve start point.
                if (dotStartMajor < 0)
                    majorDir = new Vector3d(-majorDir.X, -majorDir.Y, -majorDir.Z);
            }
            else
            {
                // Start point lies across the major axis: orient toward the quarter-domain point instead.
                var arc   = curve.PointAt(curve.Domain.ParameterAt(1.0 / 4.0));
                // The quarter-domain point breaks the tie when the start point projects to within
                // 1e-6 of the centroid along the axis.
                var fromCentroidToArc = new Vector3d(arc.X - centroid.X, arc.Y - centroid.Y, arc.Z - centroid.Z);
                double dotStartToArc     = fromCentroidToArc.X * majorDir.X
                               + fromCentroidToArc.Y * majorDir.Y
                               + fromCentroidToArc.Z * majorDir.Z;
                if (dotStartToArc < 0)
                    majorDir = new Vector3d(-majorDir.X, -majorDir.Y, -majorDir.Z);
            }

            // Length is always at least width; the centroid comes from the area calculation, not
            // from the box centre.
            return (majorDir, centroid, mLen, mWid);
        }
    }
}
