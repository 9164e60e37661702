using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic;

/// <summary>
/// Section math shared by the stand section components:
///
/// 1. Contract helpers - GetFocalPointAtPlane, Validate, FromPoint,
///    CloneRow, CloneSection.
///
/// 2. Stand geometry math - SteppedTopWorld, BuildClosedProfile, SlabOf.
/// </summary>
public static class SectionBehavior
{
    /// <summary>The Antlion RPC spec version this contract corresponds to.
    /// Read from StandSection.metadata["spec_version"] and checked by
    /// SectionBehavior.Validate.</summary>
    public const string CurrentSpecVersion = "v0.3.3";

    /// <summary>Find the focal point of focal_curve on section_plane.
    /// Short stubs return their start point, planar curves return the point
    /// closest to the plane origin, all others intersect the curve with the
    /// plane and take the first hit.
    /// Returns null when no focal point is found.</summary>
    public static Point3d? GetFocalPointAtPlane(FocalCurve fc, Plane sectionPlane, double tolerance = 0.0)
    {
        // A zero or negative tolerance means "use the default" of 0.1 in drawing units, so callers
        // can pass 0 to get it.
        if (tolerance <= 0) tolerance = Units.L(0.1);

        // Focal stubs under FocalStubLen behave as a Point - return start.
        if (fc.curve.GetLength() < CmapCommon.FocalStubLen)
            return fc.curve.PointAtStart;

        // Stub check comes first, so a planar curve shorter than FocalStubLen still returns its
        // start point rather than a closest point.
        if (fc.curve.IsPlanar())
        {
            // Closest point on a planar curve to a given point is analytically unique.
            if (fc.curve.ClosestPoint(sectionPlane.Origin, out double t))
                return fc.curve.PointAt(t);
            // Null here means the closest-point search failed, not that the curve misses the
            // plane; planar curves never reach the plane intersection below.
            return null;
        }

        // Only the first intersection event is used; a curve crossing the plane several times
        // yields whichever hit RhinoCommon lists first.
        var hits = Rhino.Geometry.Intersect.Intersection.CurvePlane(fc.curve, sectionPlane, tolerance);
        if (hits != null && hits.Count >= 1)
            return hits[0].PointA;
        return null;
    }

    /// <summary>
    /// Returns every problem found rather than stopping at the first, except that an empty or null
    /// row list ends the checks at once with C001.
    /// </summary>
    public static List<Warning> Validate(StandSection sec)
    {
        var warnings = new List<Warning>();

        if (sec.rows == null || sec.rows.Count == 0)
        {
            warnings.Add(new Warning
            {
                level = "ERROR",
                code = "C001",
                message = "StandSection has no rows. At least one row is required.",
            });
            // Later checks index rows and measure distances, so they cannot run on an empty list.
            return warnings;
        }

        var indices = sec.rows.Select(r => r.index).ToList();
        var expected = Enumerable.Range(0, sec.rows.Count).ToList();
        // Indices must equal 0..n-1 in list order; for example [0, 2, 1] fails here and also fails
        // the sort check below.
        if (!indices.SequenceEqual(expected))
        {
            warnings.Add(new Warning
            {
                level = "ERROR",
                code = "C002",
                message =
                    $"Row indices must be consecutive integers starting from 0. " +
                    $"Expected [{string.Join(", ", expected)}], got [{string.Join(", ", indices)}].",
                context = new() { ["indices"] = indices, ["expected"] = expected },
            });
        }

        var sorted = new List<int>(indices);
        sorted.Sort();
        // This check can fire with C002 or on its own; indices [1, 2, 3] pass it but fail C002.
        if (!indices.SequenceEqual(sorted))
        {
            warnings.Add(new Warning
            {
                level = "ERROR",
                code = "C003",
                message = "Rows are not sorted in ascending order by index.",
                context = new() { ["indices"] = indices },
            });
        }

        // Distance tolerance for eye / nosing points against the section plane.
        var planeTol = Units.L(1.0);
        // "?" stands in for the tier in messages when metadata or the tier_id key is absent.
        string tierId = sec.metadata != null && sec.metadata.TryGetValue("tier_id", out var tierTag) ? tierTag : "?";
        int offEyeCount = 0, offNoseCount = 0;
        int worstEyeRow = -1;
        double worstEyeDist = 0.0;
        // Only rows farther than planeTol are counted, and the worst one is kept for the message;
        // ties keep the earlier row.
        foreach (var row in sec.rows)
        {
            double eyeDist = Math.Abs(sec.section_plane.DistanceTo(row.eye_point));
            if (eyeDist > planeTol)
            {
                offEyeCount++;
                if (eyeDist > worstEyeDist)
                {
                    worstEyeDist = eyeDist;
                    worstEyeRow = row.index;
                }
            }
        }
        if (offEyeCount > 0)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "C004",
                message = $"{tierId}: {offEyeCount} rows have eye_point off the section plane " +
                          $"(max {Units.FmtPair(worstEyeDist, planeTol).Item1} at row {worstEyeRow}, tolerance {Units.FmtPair(worstEyeDist, planeTol).Item2}).",
                context = new()
                {
                    ["tier_id"] = tierId,
                    ["row_count"] = offEyeCount,
                    ["max_distance_mm"] = Math.Round(Units.ToMm(worstEyeDist), 3),
                },
            });
        }

        // Nosing points get the same check as eye points, with separate counters so each can warn
        // independently.
        int worstNoseRow = -1;
        double worstNoseDist = 0.0;
        foreach (var row in sec.rows)
        {
            double noseDist = Math.Abs(sec.section_plane.DistanceTo(row.nosing_point));
            if (noseDist > planeTol)
            {
                offNoseCount++;
                if (noseDist > worstNoseDist)
                {
                    worstNoseDist = noseDist;
                    worstNoseRow = row.index;
                }
            }
        }
        if (offNoseCount > 0)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "C005",
                message = $"{tierId}: {offNoseCount} rows have nosing_point off the section plane " +
                          $"(max {Units.FmtPair(worstNoseDist, planeTol).Item1} at row {worstNoseRow}, tolerance {Units.FmtPair(worstNoseDist, planeTol).Item2}).",
                context = new()
                {
                    ["tier_id"] = tierId,
                    ["row_count"] = offNoseCount,
                    ["max_distance_mm"] = Math.Round(Units.ToMm(worstNoseDist), 3),
                },
            });
        }

        // A missing version reads as "UNKNOWN", which MajorMinor rejects, so sections without
        // spec_version always get the C006 hint.
        string secVersion = sec.metadata != null && sec.metadata.TryGetValue("spec_version", out var vtag) ? vtag : "UNKNOWN";
        var secMajorMinor = MajorMinor(secVersion);
        var stubMajorMinor = MajorMinor(CurrentSpecVersion);
        // Only major.minor is compared, so "v0.3.1" matches "v0.3.3" but "v0.4.0" does not.
        if (secMajorMinor == null || secMajorMinor != stubMajorMinor)
        {
            warnings.Add(new Warning
            {
                level = "HINT",
                code = "C006",
                message =
                    $"spec_version \"{secVersion}\" does not match the current contract ({CurrentSpecVersion}) " +
                    $"at major.minor - some fields may be missing.",
                context = new() { ["spec_version"] = secVersion },
            });
        }

        return warnings;
    }

    /// <summary>Extract "major.minor" from a version string. Strips patch and
    /// prerelease suffix. Returns null on a string that doesn't look like a
    /// semver tag (so Validate can emit an UNKNOWN-case C006 instead).</summary>
    private static string MajorMinor(string version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        // Leading 'v' or 'V' characters are stripped, so "v0.3.3" and "0.3.3" parse the same.
        var trimmed = version.TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        if (parts.Length < 2) return null;
        if (!int.TryParse(parts[0], out int major)) return null;
        if (!int.TryParse(parts[1], out int minor)) return null;
        // Rebuilding from parsed ints normalises leading zeros: "v00.03" gives "0.3".
        return $"{major}.{minor}";
    }

    // ---------- stepped-top helpers ----------

    /// <summary>Stepped-top polyline of a section. When every row carries
    /// `tread_front_point`, each row contributes its tread front and its
    /// nosing point. Otherwise a WARNING (ST024) is pushed and the treads are
    /// derived from the nosing points: for each consecutive Ri/Ri+1 the
    /// tread front is Ri.nose moved along the section X axis by the
    /// projection of (Ri+1.nose - Ri.nose), followed by Ri+1.nose. The last
    /// row gets its own tread endpoint at nose + tread_depth when
    /// tread_depth is positive.</summary>
    public static List<Point3d> SteppedTopWorld(
        Plane sectionPlane,
        List<Row> rows,
        List<Warning> warnings,
        string tierId)
    {
        // Fewer than two rows yields an empty list with no warning; BuildClosedProfile then
        // reports ST025 for the short input.
        if (rows.Count < 2) return new List<Point3d>();

        // When `tread_front_point` is populated on every row, use it directly.
        var tfp = rows.All(r => r.tread_front_point.HasValue);
        var pts = new List<Point3d>();
        // The direct path needs every row to have tread_front_point; one missing row switches the
        // whole section to the derived path.
        if (tfp)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Points go in tread front then nosing order per row, giving two points per row.
                pts.Add(new Point3d(rows[i].tread_front_point!.Value));
                pts.Add(new Point3d(rows[i].nosing_point));
            }
            return pts;
        }

        warnings.Add(new Warning
        {
            level = "WARNING",
            code = "ST024",
            message = tierId + ": tread_front_point missing on some rows; falling back to nosing-derived treads (first tread may be short).",
            context = new() { ["tier_id"] = tierId },
        });

        // Treads are measured horizontally along the section plane's X axis.
        var xAxis = sectionPlane.XAxis;
        // The first nose starts the line with no tread front before it, which is why the warning
        // says the first tread may be short.
        pts.Add(new Point3d(rows[0].nosing_point));
        for (int i = 0; i < rows.Count - 1; i++)
        {
            var lhs = rows[i].nosing_point;
            var rhs = rows[i + 1].nosing_point;
            // Project (rhs - lhs) onto the section X axis.
            double projLen = Vector3d.Multiply(rhs - lhs, xAxis);
            // With lhs at x=0 and rhs at x=800 along the axis, the tread front is at x=800 at lhs
            // height, giving a flat tread and then a vertical riser up to rhs.
            var treadFront = lhs + xAxis * projLen;
            pts.Add(treadFront);
            pts.Add(new Point3d(rhs));
        }
        // Last tread: extend the last nose forward by tread_depth along xAxis.
        var treadDepth = rows[rows.Count - 1].tread_depth;
        // A missing or non-positive tread_depth leaves the polyline ending at the last nose.
        if (treadDepth.HasValue && treadDepth.Value > 0)
        {
            var lastNose = rows[rows.Count - 1].nosing_point;
            pts.Add(lastNose + xAxis * treadDepth.Value);
        }
        return pts;
    }

    /// <summary>Builds a synthetic FocalCurve from a single point plus a short
    /// stub along world X, tagged source_hint="CUSTOM".</summary>
    public static FocalCurve FromPoint(Point3d point)
    {
        // The 1-unit stub is short enough to stay under the focal stub length, so
        // GetFocalPointAtPlane returns this start point.
        var stub = new Point3d(point.X + Units.L(1), point.Y, point.Z);
        var line = new Line(point, stub);
        return new FocalCurve
        {
            curve = line.ToNurbsCurve(),
            metadata = new Dictionary<string, string>
            {
                ["source_hint"] = "CUSTOM",
                ["sport_hint"] = null,
                ["unit_origin"] = Units.Label,
            },
        };
    }

    /// <summary>Row clone - returns a fresh `Row` snapshot.</summary>
    public static Row CloneRow(Row r) => new()
    {
        index = r.index,
        nosing_point = r.nosing_point,
        eye_point = r.eye_point,
        tread_front_point = r.tread_front_point,
        tread_depth = r.tread_depth,
        riser_height = r.riser_height,
        front_barrier_height = r.front_barrier_height,
        front_barrier_thickness = r.front_barrier_thickness,
        front_barrier_depth_minus = r.front_barrier_depth_minus,
        seat_count = r.seat_count,
        tier_label = r.tier_label,
        c_value = r.c_value,
        c_value_with_barrier = r.c_value_with_barrier,
    };

    /// <summary>Section clone - rows are shared, metadata is copied.</summary>
    public static StandSection CloneSection(StandSection s) => new()
    {
        rows = s.rows,
        section_plane = s.section_plane,
        focal_curve = s.focal_curve,
        erected_plane = s.erected_plane,
        transform_to_erected = s.transform_to_erected,
        stand_geometry = s.stand_geometry,
        slab_thickness = s.slab_thickness,
        min_c_value = s.min_c_value,
        closed_profile = s.closed_profile,
        metadata = s.metadata != null ? new Dictionary<string, string>(s.metadata) : new(),
    };

    // ---------- closed profile ----------

    /// <summary>Stepped-top polyline + slab offset &gt;&gt; closed loop. The top
    /// curve is offset by slab_t in the plane (falling back to a copy moved by
    /// -slab_t along plane.YAxis, with an ST021 warning), then both ends are
    /// closed with lines and joined. Degenerate input pushes ST025 and
    /// returns null.</summary>
    public static Curve BuildClosedProfile(Plane plane, List<Point3d> topPts, double slabT, string tierId, List<Warning> warnings)
    {
        // Null, fewer than two points or a non-positive slab each stop here; the message names the
        // slab when it is the cause, else the point count.
        if (topPts == null || topPts.Count < 2 || slabT <= 0)
        {
            int topCount = topPts == null ? 0 : topPts.Count;
            string why = slabT <= 0
                ? "slab thickness is " + Units.Fmt(slabT)
                : $"only {topCount} tread top point(s)";
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "ST025",
                message = tierId + ": closed profile not built - " + why +
                          " (the stand sweep has nothing to run on).",
                context = new() { ["tier_id"] = tierId },
            });
            return null;
        }

        var polyTop = new PolylineCurve(topPts);
        var topCurve = polyTop.ToNurbsCurve();
        if (topCurve == null)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "ST025",
                message = tierId + ": closed profile not built - the tread top polyline could not be converted to a curve.",
                context = new() { ["tier_id"] = tierId },
            });
            return null;
        }

        // Offset may throw or return nothing on awkward polylines; both cases fall through to the
        // translated copy.
        Curve underSide = null;
        try
        {
            var offsetCurves = topCurve.Offset(plane, slabT, Units.Tol, CurveOffsetCornerStyle.Sharp);
            if (offsetCurves != null && offsetCurves.Length > 0) underSide = offsetCurves[0];
        }
        catch { underSide = null; }

        if (underSide == null)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "ST021",
                message = tierId + ": slab offset failed; vertical fallback used.",
                context = new() { ["tier_id"] = tierId },
            });
            // The fallback moves the whole top down by slabT along the plane's Y axis, so risers
            // keep their height rather than being offset normal to the slope.
            var tVertical = Transform.Translation(plane.YAxis * -slabT);
            var underPts = new List<Point3d>();
            foreach (var p in topPts)
            {
                var pp = new Point3d(p);
                pp.Transform(tVertical);
                underPts.Add(pp);
            }
            var polyUnder = new PolylineCurve(underPts);
            underSide = polyUnder.ToNurbsCurve();
        }

        // Still null means the translated polyline could not be converted either.
        if (underSide == null)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "ST025",
                message = tierId + ": closed profile not built - the slab underside curve could not be built (vertical fallback failed too).",
                context = new() { ["tier_id"] = tierId },
            });
            return null;
        }

        // Close both ends with lines and join at Units.Tol.
        var joined = Curve.JoinCurves(new[] { topCurve,
            new LineCurve(topCurve.PointAtEnd, underSide.PointAtEnd),
            underSide,
            new LineCurve(underSide.PointAtStart, topCurve.PointAtStart) }, Units.Tol);
        // Only the first joined curve is returned; the four pieces are meant to form one loop.
        if (joined == null || joined.Length == 0)
        {
            warnings.Add(new Warning
            {
                level = "WARNING",
                code = "ST025",
                message = tierId + ": closed profile not built - top and underside curves did not join into one loop.",
                context = new() { ["tier_id"] = tierId },
            });
            return null;
        }
        return joined[0];
    }

    /// <summary>Resolve the stand slab thickness from a section list.
    /// Returns the first positive slab_thickness across the sections, or
    /// fallback when all are missing or 0; when fallback is not positive
    /// either, Units.Norm(150, 6) is used.</summary>
    public static double SlabOf(IEnumerable<StandSection> sections, double fallback = 0)
    {
        if (sections != null)
        {
            foreach (var s in sections)
            {
                if (s != null && s.slab_thickness > 0)
                    return s.slab_thickness;
            }
        }
        // Sections are checked in enumeration order, so the first positive thickness wins even if
        // later ones differ.
        return fallback > 0 ? fallback : Units.Norm(150, 6.0);
    }
}
