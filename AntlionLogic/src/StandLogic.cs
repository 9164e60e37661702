/*
 * Builds 3D stand solids by placing each tier's closed 2D section profile on every placement plane
 * of an axis and lofting the copies together. RunStand001 picks the slab offset and calls
 * RunStand001Core. For each tier, the core builds the profile, maps it onto each plane with a
 * per-plane tread scale and a shared-baseline offset, and lofts the result through LoftTierSolid.
 * Handrail sections are placed and lofted with the same transforms, and tread depths are checked
 * at SINGULAR planes. RunStand001 then cleans the breps through StandCleanLogic, adds closure
 * warnings and packs a StandResult with metadata. It also builds a timing line from StandPerf tick
 * counters that the core fills through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// STD-STAND-001 Stand 3D Generator.
    /// Lofts solids per tier, caps + joins, runs the [TREAD_CHK] verdict.
    /// </summary>
    public class StandLogic
    {
        /// <summary>
        /// Matched with ordinal string equality against axis_type entries, so any other spelling or
        /// casing is treated as an ordinary plane.
        /// </summary>
        private const string SingularTag = "SINGULAR";

        /// <summary>
        /// Used by SectionBehavior.SlabOf as the fallback when the sections carry no slab
        /// thickness; ST011 reports when this happens.
        /// </summary>
        private static double DefaultStandOffset { get { return Units.Norm(150.0, 6.0); } }

        /// <summary>
        /// Invariant culture makes the decimal separator '.' in reports on any machine locale.
        /// </summary>
        private static string F(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, 25,000 ticks
        /// gives 25,000 × 1000 / 10,000,000 = 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>Entry point: returns the geometry, the report, the warnings, the
        /// <see cref="StandResult"/> downstream tools chain, and a perf summary line.</summary>
        public static (List<Brep> breps, List<Brep> handrailBreps, List<Curve> sectionProfiles,
            string report, List<Warning> warnings, StandResult result, string perf) RunStand001(
            List<StandSection> standSections, Axis axis, bool generateBrep,
            List<Curve> handrailSections, bool generateHandrail)
        {
            // t0 through t3 split the run into core, clean and diagnostic spans for the perf line.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();

            // The slab thickness carried by the sections, else the default offset.
            double standOffset = SectionBehavior.SlabOf(standSections, DefaultStandOffset);

            // tierFrontZ gets an entry only for tiers whose stand loft produced a brep, so it can
            // be shorter than the tier list.
            var (standGeom, handrailGeom, sectionProfiles, report, warnings) = RunStand001Core(
                standSections, axis, standOffset, generateBrep,
                handrailSections, generateHandrail,
                out List<double> tierFrontZ, out StandPerf perf);

            // Clean every tier solid; a piece the cleaner could not rebuild keeps its original.
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            // These counters add up over both the stand and the handrail cleaning passes and feed
            // the ST090 summary.
            int cLoose = 0, cSpanFix = 0;
            string firstGiveUp = null; int sliverEvicted = 0;
            // StageReset runs before both CleanBreps calls, and StageStats is read only after
            // them; keep that order if more cleaning passes are added.
            StandCleanLogic.StageReset();
            if (standGeom.Count > 0)
            {
                // The Select below indexes standGeom by the position in fb, so fb must be
                // index-aligned with the input; a null slot means that piece keeps its uncleaned
                // original.
                var (fb, rep) = StandCleanLogic.CleanBreps(standGeom, out int nl, out int nsf, out string nge, out int se);
                standGeom = fb.Select((b, i) => b ?? standGeom[i]).ToList();
                report = report + "\n[CLEAN stand]\n" + rep;
                // firstGiveUp holds the first non-null note from either pass, so a stand note wins
                // over a handrail note.
                cLoose += nl; cSpanFix += nsf; if (firstGiveUp == null) firstGiveUp = nge; sliverEvicted += se;
            }
            if (handrailGeom.Count > 0)
            {
                var (fb, rep) = StandCleanLogic.CleanBreps(handrailGeom, out int nl, out int nsf, out string nge, out int se);
                handrailGeom = fb.Select((b, i) => b ?? handrailGeom[i]).ToList();
                report = report + "\n[CLEAN handrail]\n" + rep;
                cLoose += nl; cSpanFix += nsf; if (firstGiveUp == null) firstGiveUp = nge; sliverEvicted += se;
            }

            long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Handrail breps count as tier solids here, so ST033 and ST090 totals mix stand and
            // handrail pieces.
            int nTier = standGeom.Count + handrailGeom.Count;
            if (nTier > 0)
            {
                int solid = 0; int worstNaked = 0;
                // Null entries are skipped but still counted in nTier, so they show up as not
                // closed.
                foreach (var b in standGeom.Concat(handrailGeom))
                {
                    if (b == null) continue;
                    if (b.IsSolid) solid++;
                    int nk = BrepNakedCount(b);
                    if (nk > worstNaked) worstNaked = nk;
                }
                // ST033 fires only when some piece is open: for example, 5 pieces with 4 solid
                // reports "1 of 5".
                if (solid < nTier)
                    warnings.Add(new Warning
                    {
                        level = "WARNING", code = "ST033",
                        message = $"{nTier - solid} of {nTier} tier solids are not closed " +
                                  $"(max {worstNaked} naked edges) - downstream cuts and " +
                                  $"volumes will be wrong.",
                        context = new Dictionary<string, object> { { "not_solid", nTier - solid }, { "total", nTier } },
                    });
                // A clean run says so: the user cannot distinguish "checked and fine"
                // from "checker broken" otherwise.
                warnings.Add(new Warning
                {
                    level = "INFO", code = "ST090",
                    message = $"solid={solid}/{nTier} naked_max={worstNaked} clean_usedorig={cLoose}" +
                              (sliverEvicted > 0 ? $" clean_evicted={sliverEvicted}" : "") +
                              $" span_fallback={cSpanFix}" + (firstGiveUp != null ? "(" + firstGiveUp + ")" : "") +
                              $" tread_chk={perf.treadChk - perf.treadChkFail}/{perf.treadChk}",
                });
                // ST034 uses the counters filled by the TREAD_CHK loop in the core; ST090 shows
                // the same data as passes/total.
                if (perf.treadChkFail > 0)
                    warnings.Add(new Warning
                    {
                        level = "WARNING",
                        code = "ST034",
                        message = $"{perf.treadChkFail} of {perf.treadChk} corner tread depth check(s) are off - " +
                                  "tread depths at the corners do not match the section. Copy the debug output when reporting this."
                    });
            }

            // The result carries the cleaned lists, not the raw lofts returned by the core.
            var result = new StandResult { stand_breps = standGeom, handrail_breps = handrailGeom };
            result.metadata["producer_component"] = "STD-STAND-001";
            result.metadata["stand_offset"] = standOffset;
            // Each entry is the world Z of the tier's nosing anchor after it is placed on plane 0.
            result.metadata["tier_front_z"] = tierFrontZ;

            long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
            // "other" below is the core time left over after the prof, place, loft, rail and
            // verify tick sums are taken out.
            double tt = Ms(t3 - t0), tcore = Ms(t1 - t0), tclean = Ms(t2 - t1), tdiag = Ms(t3 - t2);
            var (cacheN, cacheFaces, cacheVerts) = StandCleanLogic.CacheStats();
            // This nested deconstruction must match the exact tuple shape that StageStats returns.
            var (span, kink, grp, rb, j1, cap, j2, (pieces, groups, nonplanar, faces, plain, splitU, splitV,
                 (gridMax, grpMax, grp1, grp2, grpBig, grpN))) = StandCleanLogic.StageStats();
            // Stage profiling: core = prof(section rebuild) + place + loft + rail + verify;
            // clean = span finder + kink repair + group rebuild + caps + joins; diag = solid checks.
            string perfLine =
                $"perf_ms: core={tcore:F0}(prof={Ms(perf.prof):F0} place={Ms(perf.place):F0} " +
                $"loft={Ms(perf.loft):F0} rail={Ms(perf.rail):F0} " +
                $"verify={Ms(perf.verify):F0} other={tcore - Ms(perf.prof + perf.place + perf.loft + perf.rail + perf.verify):F0})" +
                $" clean={tclean:F0}(span={span:F0} kink={kink:F0} group={grp:F0} " +
                $"rebuild={rb:F0} join1={j1:F0} cap={cap:F0} join2={j2:F0} " +
                $"pieces={pieces} groups={groups} nonplanar={nonplanar} " +
                $"faces={faces} plain={plain} splitU={splitU} splitV={splitV} " +
                $"gridMax={gridMax} grpMax={grpMax} grp1={grp1} grp2={grp2} grpBig={grpBig}/{grpN})" +
                $" diag={tdiag:F0} total={tt:F0} tiers={perf.nTiers} planes={perf.nPlanes} " +
                $"profiles={perf.nProfiles} " +
                $"cache_entries={cacheN} cache_faces={cacheFaces} cache_verts={cacheVerts}";
            // The perf string goes out separately from the report text, and the ST090–ST034
            // warnings were appended after the core built its report, so they do not appear in it.
            return (standGeom, handrailGeom, sectionProfiles, report, warnings, result, perfLine);
        }

        /// <summary>SINGULAR tag by index at plane i (types may be shorter → false).</summary>
        private static bool IsSingular(List<string> types, int i)
            => types.Count > 0 && (i < types.Count) && types[i] == SingularTag;

        // ==================================================================
        // Section profile build
        // ==================================================================
        /// <summary>Stepped rows → stepped top polyline → closed profile.</summary>
        /// <param name="readyProfile">A closed profile already in this section's frame. When null, built here.</param>
        private static (Curve profile, Point3d? nosing0World, double? nosingYLocal, List<Point3d> polyWorld) BuildTierProfile(
            Plane? sectionPlane, List<Row> rows, double standOffset, string tierId, List<Warning> warnings, Curve readyProfile)
        {
            // A profile needs a section plane and at least two rows; anything less returns all
            // nulls, which the caller treats as a failed tier.
            if (!sectionPlane.HasValue || rows.Count < 2)
                return (null, null, null, null);

            // The stepped top polyline is built even when a ready profile is supplied, because
            // placement diagnostics and TREAD_CHK read its vertices.
            var poly = SectionBehavior.SteppedTopWorld(sectionPlane.Value, rows, warnings, tierId);
            if (poly.Count < 2)
                return (null, null, null, null);

            // A supplied closed profile takes precedence and is assumed to be in this section's
            // frame already; it is used without further checks.
            Curve profile = readyProfile ?? SectionBehavior.BuildClosedProfile(sectionPlane.Value, poly, standOffset, tierId, warnings);
            if (profile == null)
                return (null, null, null, null);

            // nosing_0_world: row[0].tread_front_point, else its nosing_point
            Point3d n0 = rows[0].nosing_point;
            // The placement anchor is the first row's tread front point when present, else its
            // nosing point.
            Point3d n0World = rows[0].tread_front_point ?? n0;
            // The height comes from nosing_point, not from the anchor, and is its world position
            // vector dotted with the plane's Y axis: nosing (0,0,1200) with Y axis (0,0,1) gives
            // 1200. It is used only in report text.
            double n0Y = Vector3d.Multiply(new Vector3d(n0.X, n0.Y, n0.Z), sectionPlane.Value.YAxis);
            return (profile, n0World, n0Y, poly);
        }

        /// <summary>
        /// Plane-to-plane transform after a (non-uniform) scale along the X axis of
        /// <paramref name="scalePlane"/>: XAxis → s·XAxis, YAxis → YAxis, ZAxis → ZAxis.
        /// </summary>
        private static Transform PlaneTransform(Plane refPlane, Plane axisPlane, Plane scalePlane, double s)
        {
            // Rhino composes right to left, so the scale in scalePlane runs first and PlaneToPlane
            // second: with s=1.2, a point 1000 along refPlane X ends up 1200 along axisPlane X.
            var rot = Transform.PlaneToPlane(refPlane, axisPlane);
            var move = Transform.Scale(scalePlane, s, 1.0, 1.0);
            return rot * move;
        }

        private static Point3d XfPoint(Point3d pt, Transform xf)
        {
            // Point3d.Transform mutates in place, so the copy leaves the caller's point unchanged.
            var p = new Point3d(pt);
            p.Transform(xf);
            return p;
        }

        /// <summary>The section's carried "tread_shift" metadata, else <paramref name="fallback"/>.</summary>
        private static double ResolveTreadShift(StandSection section, double fallback)
        {
            // Metadata values are strings; a missing key, null metadata or text that is not an
            // invariant-culture float all fall back.
            if (section.metadata != null
                && section.metadata.TryGetValue("tread_shift", out string raw)
                && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return v;
            return fallback;
        }

        // ==================================================================
        // Handrail — retreat direction and shift
        // ==================================================================
        /// <summary>
        /// Retreat direction along the section width axis: +1 when the focal point at this
        /// section plane lies ahead of the first front point along that axis, otherwise -1
        /// (also -1 with no focal curve).
        /// </summary>
        private static (double retreat, bool hasOffset) RetreatDir(
            List<Row> rows, Point3d firstFront, Plane sectionPlane, FocalCurve focalCurve)
        {
            // hasOffset depends only on the first row having a front barrier thickness; without it
            // the caller uses no tread shift.
            bool hasOffset = rows.Count > 0 && rows[0].front_barrier_thickness.HasValue;
            var xAxis = sectionPlane.XAxis;

            Point3d? focalOrigin = null;
            if (focalCurve != null)
            {
                // Any exception from the focal query is swallowed and treated as having no focal
                // point, which gives -1.
                try { focalOrigin = SectionBehavior.GetFocalPointAtPlane(focalCurve, sectionPlane, 0.0); }
                catch { focalOrigin = null; }
            }
            if (!focalOrigin.HasValue) return (-1.0, hasOffset);

            var fo = focalOrigin.Value;
            // Dot product of (focal − front) with the plane X axis: with X axis (1,0,0), focal
            // x=5000 and front x=3000, the value is 2000, so the result is +1. Exactly zero also
            // counts as +1.
            double dotF = (fo.X - firstFront.X) * xAxis.X
                        + (fo.Y - firstFront.Y) * xAxis.Y
                        + (fo.Z - firstFront.Z) * xAxis.Z;
            return (dotF >= 0.0 ? 1.0 : -1.0, hasOffset);
        }

        /// <summary>
        /// Loft closed section profiles into one solid Brep along placement planes:
        /// join, cap planar holes, join again, keep the piece with the most faces.
        /// </summary>
        private static Brep LoftTierSolid(List<Curve> profiles, bool isClosed, string tierId, List<Warning> warnings)
        {
            double tol = Units.Tol;
            // A loft needs at least two curves; a tier with fewer gets ST030 and no solid.
            if (profiles == null || profiles.Count < 2)
            {
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "ST030",
                    message = tierId + ": <2 section profiles; loft skipped.",
                    context = new Dictionary<string, object> { { "tier_id", tierId } },
                });
                return null;
            }

            Brep[] raw;
            // A straight loft, closed when the axis is closed, so the last profile connects back
            // to the first.
            try   { raw = Brep.CreateFromLoft(profiles, Point3d.Unset, Point3d.Unset, LoftType.Straight, isClosed); }
            catch (Exception ex)
            {
                // A tier's loft failed: say so, instead of returning null silently and
                // letting the caller glue a stand together without it.
                raw = null;
                warnings.Add(new Warning { level = "WARNING", code = "ST030",
                    message = tierId + ": the sweep failed on this tier (" + ex.GetType().Name + ") - no solid was built for it.",
                    context = new Dictionary<string, object> { { "tier_id", tierId } } });
            }
            if (raw == null || raw.Length == 0)
            {
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "ST030",
                    message = tierId + ": the sweep produced nothing on this tier - its section profiles may not match from plane to plane. No solid was built for it.",
                    context = new Dictionary<string, object> { { "tier_id", tierId } },
                });
                return null;
            }

            // Join the raw loft fragments first, then cap planar holes on each piece,
            // then join once more.
            var pieces = new List<Brep>(raw);

            // If the first join returns nothing, the raw loft fragments are capped as they are.
            var joined = Brep.JoinBreps(pieces, tol);
            if (joined != null && joined.Length != 0)
                pieces = new List<Brep>(joined);

            // Cap planar ends.
            var capped = new List<Brep>();
            foreach (var brep in pieces)
            {
                // A null from CapPlanarHoles keeps the uncapped piece rather than dropping it.
                var capObj = brep.CapPlanarHoles(tol);
                capped.Add(capObj ?? brep);
            }

            var joined2 = Brep.JoinBreps(capped, tol);
            if (joined2 != null && joined2.Length != 0)
            {
                // More than one piece after the second join means the tier did not close into one
                // body; only one piece is kept.
                if (joined2.Length > 1)
                    warnings.Add(new Warning
                    {
                        level = "WARNING", code = "ST032",
                        message = $"{tierId}: loft join produced {joined2.Length} pieces, using largest (others discarded).",
                        context = new Dictionary<string, object> { { "tier_id", tierId }, { "pieces", joined2.Length } },
                    });
                // Picks the piece with the most faces; on a tie the earliest piece stays.
                var pick = joined2[0];
                foreach (var b in joined2)
                    if (b.Faces.Count > pick.Faces.Count) pick = b;
                return pick;
            }

            // When the second join yields nothing, the first capped piece is returned as is.
            if (capped.Count > 0)
                return capped[0];
            return null;
        }

        /// <summary>Count of naked (free) edges on a Brep; -1 if null.</summary>
        private static int BrepNakedCount(Brep brep)
        {
            // -1 marks a null brep and 0 means closed; RunStand001 starts worstNaked at 0, so a -1
            // never becomes the maximum.
            if (brep == null) return -1;
            int n = 0;
            foreach (var e in brep.Edges)
                if (e.Valence == EdgeAdjacency.Naked) n++;
            return n;
        }


        /// <summary>
        /// Max deviation, measured along <paramref name="edgeNormal"/>, of a tier's realized
        /// top polyline (<paramref name="tops"/>: points 2·i and 2·i+1 for row i) from the
        /// nominal tread depths.
        /// </summary>
        private static (double dev, int row, double meas, double nom)? MaxPerpDev(
            List<Point3d> tops, Vector3d? edgeNormal, List<double?> treadDepths)
        {
            // Without a top polyline or an edge normal there is nothing to measure, and the caller
            // prints NA.
            if (tops == null || !edgeNormal.HasValue) return null;
            (double, int, double, double)? best = null;
            for (int i = 0; i < treadDepths.Count; i++)
            {
                var nom = treadDepths[i];
                // Row i's tread runs from tops[2i] to tops[2i+1]: for row 1, m = (tops[3] −
                // tops[2]) · normal. A nominal 800 measured as 799.99 gives dev −0.01.
                int li = 2 * i;
                // Rows with no nominal depth, or past the end of the polyline, are skipped; if
                // every row is skipped, the result is null.
                if (!nom.HasValue || li + 1 >= tops.Count) continue;
                double m = Vector3d.Multiply(tops[li + 1] - tops[li], edgeNormal.Value);
                double dev = m - nom.Value;
                // Keeps the signed deviation with the largest magnitude; on equal magnitude the
                // earlier row stays.
                if (best == null || Math.Abs(dev) > Math.Abs(best.Value.Item1))
                    best = (dev, i, m, nom.Value);
            }
            return best;
        }

        private static string FmtDev((double dev, int row, double meas, double nom)? best)
        {
            if (best == null) return "NA";
            var b = best.Value;
            // The sign is written explicitly, so a zero deviation prints as +0.0000.
            return $"row{b.row} meas={F(b.meas, "0.0000")} nom={F(b.nom, "0.0")} " +
                   $"dev={(b.dev < 0 ? "-" : "+")}{F(Math.Abs(b.dev), "0.0000")}";
        }

        /// <summary>STAGE 2c — closed profile per tier → placement on every axis plane →
        /// loft/cap/join → TREAD_CHK verdict.</summary>
        private static (List<Brep> breps, List<Brep> handrailBreps, List<Curve> sectionProfiles,
                        string report, List<Warning> warnings) RunStand001Core(
            List<StandSection> standSectionsIn, Axis axis,
            double standOffset, bool generateBrep,
            List<Curve> handrailSections, bool generateHandrail,
            out List<double> tierFrontZ, out StandPerf perf)
        {
            // Starts every tick and count field at zero; the per-tier loop adds to them.
            perf = default(StandPerf);
            tierFrontZ = new List<double>();

            var warnings  = new List<Warning>();
            var reportLines = new List<string>();

            if (axis == null)
            {
                warnings.Add(new Warning
                {
                    level = "ERROR", code = "ST001",
                    message = "Axis is not wired - connect the axis from Axis (or pass it along the chain)."
                });
                // The early error returns give empty lists, so RunStand001 skips cleaning and the
                // solid checks.
                return (new List<Brep>(), new List<Brep>(), new List<Curve>(), "Status: ERROR — axis is None", warnings);
            }

            var planes    = axis.planes ?? new List<Plane>();
            var points    = axis.points ?? new List<Point3d>();
            // A point list that is not index-aligned with the planes is replaced by the plane
            // origins, because scales, centroid and chord normals index points by plane.
            if (points.Count != planes.Count)
                points = planes.Select(pl => pl.Origin).ToList();

            var types     = axis.axis_type ?? new List<string>();
            bool isClosed = axis.is_closed;

            if (planes.Count == 0)
            {
                warnings.Add(new Warning
                {
                    level = "ERROR", code = "ST003",
                    message = "the wired axis carries no placement planes - check the Axis warnings."
                });
                return (new List<Brep>(), new List<Brep>(), new List<Curve>(), "Status: ERROR — axis.planes is empty", warnings);
            }
            // With no tags, IsSingular is false for every plane, so no TREAD_CHK lines are
            // produced.
            if (types.Count == 0)
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "ST010",
                    message = "the wired axis has no corner tags, so corner planes cannot be told apart - the miter scale falls back to the corner flag."
                });

            // Null sections are dropped here; ti below indexes this filtered list, and
            // handrailSections is indexed by the same ti.
            var tiers = (standSectionsIn ?? new List<StandSection>()).Where(s => s != null).ToList();
            if (tiers.Count == 0)
            {
                warnings.Add(new Warning
                {
                    level = "ERROR", code = "ST002",
                    message = "Stand Sections is empty - wire at least one tier from Stand 2D or Section Plus."
                });
                return (new List<Brep>(), new List<Brep>(), new List<Curve>(), "Status: ERROR — no stand_sections", warnings);
            }
            int nT = tiers.Count;

            // The fallback is flagged only when no tier has a positive slab thickness.
            perf.slabFallback = !tiers.Any(s => s.slab_thickness > 0);
            if (perf.slabFallback)
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "ST011",
                    message = $"no tier carries a slab thickness, so {Units.Fmt(standOffset)} was assumed - " +
                              "set Slab Thickness on Section Plus if that is not what you want."
                });
            // Tiers past the end of handrailSections get no handrail loft; this warning reports
            // the shortfall.
            if (generateHandrail && handrailSections.Count < nT)
                warnings.Add(new Warning
                {
                    level = "WARNING", code = "ST012",
                    message = $"Generate Handrail is on but only {handrailSections.Count} barrier section(s) are wired for {nT} tier(s) - " +
                              "the remaining tiers get no barrier. Wire every tier's section from Section Plus."
                });
            if (generateHandrail)
            {
                var emptyHandrail = new List<int>();
                // Only indices shared by both lists are checked for null curves.
                for (int hi = 0; hi < Math.Min(nT, handrailSections.Count); hi++)
                    if (handrailSections[hi] == null) emptyHandrail.Add(hi);
                if (emptyHandrail.Count > 0)
                    warnings.Add(new Warning
                    {
                        level = "WARNING", code = "ST013",
                        message = $"Handrail Sections item(s) {string.Join(", ", emptyHandrail)} are empty - those tiers get no barrier; the other tiers are built as usual. " +
                                  "Wire every tier's section from Section Plus."
                    });
            }

            var standBreps     = new List<Brep>();
            var handrailBreps  = new List<Brep>();
            var tierProfiles   = new List<Curve>();

            int nPlanes = planes.Count;

            // Centroid for side determination.
            double cx, cy;
            // The centroid is the plain XY average of the axis points: (0,0), (10,0) and (10,10)
            // give (6.667, 3.333). It feeds the tread scale and the chord normal side tests.
            if (points.Count > 0)
            {
                cx = points.Sum(p => p.X) / points.Count;
                cy = points.Sum(p => p.Y) / points.Count;
            }
            else { cy = cx = 0.0; }

            // Per-plane tread scale. InsideRefAt returns null if the focal curve cannot
            // be queried.
            var fc = tiers.Select(s => s.focal_curve)
                          .FirstOrDefault(f => f != null && f.curve != null);
            // Uses the first tier's focal curve that has a curve; the probe returns the closest
            // point on it, or null on failure or exception.
            var insideAt = fc == null ? null : new StandGeom.InsideRefAt(probe =>
            {
                try
                {
                    double ti;
                    if (fc.curve.ClosestPoint(probe, out ti)) return fc.curve.PointAt(ti);
                }
                catch { }
                return null;
            });

            // One scale per plane, index-aligned with planes and points; it scales placed profiles
            // along the plane X axis.
            var scales = Enumerable.Range(0, nPlanes).Select(i => StandGeom.TreadScaleForPlane(
                points, i, isClosed, cx, cy,
                i < planes.Count ? (Vector3d?)planes[i].XAxis : null, insideAt)).ToList();

            // SINGULAR findings (defer to end of report).
            var singLog = new List<string>();
            // SINGULAR scale lines are collected here but only reach the report after the per-tier
            // lines.
            for (int i = 0; i < nPlanes; i++)
                if (IsSingular(types, i))
                    singLog.Add($"SINGULAR plane[{i}]: s={F(scales[i], "0.000000")} (φ_miter from chord normals)");

            // Every tier's offset is measured from one baseline plane, captured from the
            // first tier that builds a profile.
            Plane? basePlane = null;
            var singularFindings = new List<string>();  // TREAD_CHK lines, appended after the SINGULAR lines
            // Fallback handrail shift: tier 0's front barrier thickness.
            double barrierBottomFront = 0.0;
            // Tier 0's first-row barrier thickness becomes the tread shift for tiers whose
            // metadata has no tread_shift.
            if (tiers.Count > 0 && tiers[0].rows != null && tiers[0].rows.Count > 0
                && tiers[0].rows[0].front_barrier_thickness.HasValue)
                barrierBottomFront = tiers[0].rows[0].front_barrier_thickness.Value;

            // Display-plane flatten transform for the handrail sections: tiers that all
            // carry one transform share its inverse; a mixed wiring leaves the handrail
            // unflattened.
            Transform? handrailFlatten = null;
            if (generateHandrail && handrailSections.Count > 0)
            {
                string firstDis = null;
                bool uniform = tiers.Count > 0;
                // Compares each tier's display_flatten_xform with tier 0's using ordinal
                // comparison; a missing key reads as null. If every tier lacks it, uniform stays
                // true but there is nothing to apply.
                for (int ti = 0; ti < tiers.Count; ti++)
                {
                    string dis = null;
                    if (tiers[ti].metadata != null)
                        tiers[ti].metadata.TryGetValue("display_flatten_xform", out dis);
                    if (ti == 0) firstDis = dis;
                    else if (!string.Equals(dis, firstDis, StringComparison.Ordinal)) { uniform = false; break; }
                }
                Transform dfx;
                // The stored transform is unpacked and inverted; if either step fails, the
                // handrail sections are used unflattened.
                if (uniform && firstDis != null
                    && SheetGeo.TryUnpackXform(firstDis, out dfx)
                    && dfx.TryGetInverse(out var dinv))
                    handrailFlatten = dinv;
            }

            for (int ti = 0; ti < nT; ti++)
            {
                var sec = tiers[ti];
                // Tiers without a tier_id all share the label "tier_?" in warnings and report
                // lines.
                string tierId = sec.metadata != null && sec.metadata.TryGetValue("tier_id", out var tid) ? tid : "tier_?";
                var sp = sec.section_plane;
                var rowsIn = sec.rows ?? new List<Row>();

                long tProf = System.Diagnostics.Stopwatch.GetTimestamp();
                // prof adds raw Stopwatch ticks; RunStand001 converts them with Ms.
                var built = BuildTierProfile(sp, rowsIn, standOffset, tierId, warnings, sec.closed_profile);
                perf.prof += System.Diagnostics.Stopwatch.GetTimestamp() - tProf;
                var profile = built.profile; var nosing0World = built.nosing0World;
                var nosing0Y = built.nosingYLocal; var tierPoly = built.polyWorld;
                Point3d n0World;
                double treadShift = 0.0, retreatDir = 0.0; bool hasOffset = false;
                // A non-null profile means BuildTierProfile also returned the nosing values, so
                // the .Value reads in this branch do not fail.
                if (profile != null)
                {
                    n0World = nosing0World.Value;

                    (retreatDir, hasOffset) = RetreatDir(rowsIn, n0World, sp, sec.focal_curve);
                    // Handrail depth: the section's carried tread shift, else tier 0's
                    // front barrier thickness.
                    treadShift = hasOffset ? ResolveTreadShift(sec, barrierBottomFront) : 0.0;

                    // The per-tier plane drives the rotation; the offset is taken against
                    // the shared baseline so every tier is placed around the same origin.
                    if (!basePlane.HasValue)
                        basePlane = new Plane(n0World, sp.XAxis, sp.YAxis);
                    // Each tier rotates around its own anchor, while offU/offV place it relative
                    // to the baseline.
                    var refPlane = new Plane(n0World, sp.XAxis, sp.YAxis);
                    // Anchor offset in baseline axes: with base origin (0,0,0), X (1,0,0), Y
                    // (0,0,1) and anchor (900,0,450), offU=900 and offV=450. The first tier always
                    // gets 0, 0.
                    var offsetVecBase = n0World - basePlane.Value.Origin;
                    double offU = Vector3d.Multiply(offsetVecBase, basePlane.Value.XAxis);
                    double offV = Vector3d.Multiply(offsetVecBase, basePlane.Value.YAxis);

                    var solidProfilesTier    = new List<Curve>();
                    var solidVertsTier       = new List<List<Point3d>>(nPlanes);
                    // Pre-filled with nulls so each slot can be assigned by plane index; TREAD_CHK
                    // skips any slot left null.
                    for (int k = 0; k < nPlanes; k++) solidVertsTier.Add(null);
                    double tierFrontZ_i = double.NaN;
                    int placeOk = 0, singCnt = 0;

                    Curve handrailSectionUnit = (generateHandrail && handrailSections.Count > 0 && ti < handrailSections.Count) ? handrailSections[ti] : null;
                    if (handrailSectionUnit != null && handrailFlatten.HasValue)
                    {
                        // The wired curve is duplicated before flattening so the caller's handrail
                        // curve is not changed.
                        handrailSectionUnit = handrailSectionUnit.DuplicateCurve();
                        handrailSectionUnit.Transform(handrailFlatten.Value);
                    }
                    var handrailSolidProfilesTier = new List<Curve>();

                    long tPl = System.Diagnostics.Stopwatch.GetTimestamp();
                    for (int pIdx = 0; pIdx < nPlanes; pIdx++)
                    {
                        double scale = scales[pIdx];
                        // Maps the tier's reference plane onto plane pIdx, scaling along X by that
                        // plane's tread scale.
                        var scaleCoreXfF = PlaneTransform(refPlane, planes[pIdx], refPlane, scale);
                        // With offU=900, retreatDir=−1 and treadShift=100, the shift is 1000;
                        // times a scale of 1.2 it moves 1200 along the plane X axis, while offV
                        // moves along Y unscaled.
                        double scaleShiftRight = offU - retreatDir * treadShift;
                        var offsetScaledF = (planes[pIdx].XAxis * (scaleShiftRight * scale)) + (planes[pIdx].YAxis * offV);
                        // The translation is applied after the plane mapping, so offsets are in
                        // the target plane's axes.
                        var totalXfF = Transform.Translation(offsetScaledF) * scaleCoreXfF;

                        // Only plane 0 sets tierFrontZ_i; the value is the placed anchor's Z.
                        if (pIdx == 0)
                        {
                            var z0 = new Point3d(n0World);
                            z0.Transform(totalXfF);
                            tierFrontZ_i = z0.Z;
                        }

                        // The profile is duplicated for each plane so the same source curve can be
                        // placed again.
                        var profDup = profile.DuplicateCurve();
                        profDup.Transform(totalXfF);
                        solidProfilesTier.Add(profDup);

                        // The top polyline vertices get the same transform, so the tread check
                        // measures exactly what was lofted.
                        var verts = tierPoly.Select(p => XfPoint(p, totalXfF)).ToList();
                        solidVertsTier[pIdx] = verts;
                        // tierProfiles collects every placed profile, even with generateBrep off,
                        // and becomes the sectionProfiles output.
                        tierProfiles.Add(profDup);
                        placeOk++;
                        if (IsSingular(types, pIdx)) singCnt++;

                        if (handrailSectionUnit != null)
                        {
                            var handrailDup = handrailSectionUnit.DuplicateCurve();
                            handrailDup.Transform(totalXfF);
                            handrailSolidProfilesTier.Add(handrailDup);
                        }
                    }
                    perf.place += System.Diagnostics.Stopwatch.GetTimestamp() - tPl;

                    bool tierSolid = false;
                    int tierNaked = -1;
                    // With generateBrep off, no stand solid is built and this tier adds nothing to
                    // tierFrontZ.
                    if (generateBrep)
                    {
                        long tLoft = System.Diagnostics.Stopwatch.GetTimestamp();
                        var solid = LoftTierSolid(solidProfilesTier, isClosed, tierId, warnings);
                        if (solid != null)
                        {
                            standBreps.Add(solid);
                            tierFrontZ.Add(tierFrontZ_i);
                            tierSolid = solid.IsSolid;
                            tierNaked = BrepNakedCount(solid);
                        }
                        perf.loft += System.Diagnostics.Stopwatch.GetTimestamp() - tLoft;
                    }

                    // The handrail loft does not depend on generateBrep; it reuses the stand's
                    // per-plane transforms, so the rail follows the stand's scale and shift.
                    if (generateHandrail && handrailSectionUnit != null)
                    {
                        long tRail = System.Diagnostics.Stopwatch.GetTimestamp();
                        var railSolid = LoftTierSolid(handrailSolidProfilesTier, isClosed, tierId + "/handrail", warnings);
                        if (railSolid != null)
                        {
                            handrailBreps.Add(railSolid);
                            reportLines.Add($"    {tierId}/handrail: IsSolid={railSolid.IsSolid} naked={BrepNakedCount(railSolid)}");
                        }
                        perf.rail += System.Diagnostics.Stopwatch.GetTimestamp() - tRail;
                    }

                    long tChk = System.Diagnostics.Stopwatch.GetTimestamp();
                    // nosing0_h is the nosing_point height from BuildTierProfile, not the anchor
                    // height.
                    reportLines.Add($"--- {tierId} (tier {ti + 1}/{nT}) --- rows={rowsIn.Count} planes={nPlanes} " +
                                    $"profiles={placeOk} singular={singCnt} nosing0_h={F(nosing0Y.Value, "0.0")} | " +
                                    $"IsSolid={tierSolid} naked={tierNaked}");

                    // Per-tier placement diagnostics, reported as an INFO warning.
                    {
                        // dbgH uses the anchor (tread front point if set), so it can differ from
                        // the nosing0Y printed next to it.
                        double dbgH = Vector3d.Multiply(new Vector3d(n0World.X, n0World.Y, n0World.Z), sp.YAxis);
                        var dbgP0 = (solidVertsTier[0] != null && solidVertsTier[0].Count > 0) ? (Point3d?)solidVertsTier[0][0] : null;
                        var dbgP1 = (solidVertsTier[0] != null && solidVertsTier[0].Count > 1) ? (Point3d?)solidVertsTier[0][1] : null;
                        string profInfo = "-";
                        if (profile != null)
                        {
                            double fmin = double.MaxValue, fmax = double.MinValue;
                            int fcnt = 0;
                            // If PolylinePts gives no points, profInfo shows only the curve's type
                            // name.
                            var fpts = SeatLogic.PolylinePts(profile);
                            if (fpts != null) foreach (var fp in fpts)
                            {
                                double fyl = Vector3d.Multiply(new Vector3d(fp.X, fp.Y, fp.Z), sp.YAxis);
                                fmin = Math.Min(fmin, fyl); fmax = Math.Max(fmax, fyl); fcnt++;
                            }
                            profInfo = fcnt <= 0 ? profile.GetType().Name
                                 : $"{(sec.closed_profile != null ? "ready" : "built")} n={fcnt} y={fmin:F0}..{fmax:F0}";
                        }
                        // bLo reads the last row's nosing; a built profile means there are at
                        // least two rows.
                        double bLo = Vector3d.Multiply(new Vector3d(rowsIn[rowsIn.Count - 1].nosing_point.X,
                                                                    rowsIn[rowsIn.Count - 1].nosing_point.Y,
                                                                    rowsIn[rowsIn.Count - 1].nosing_point.Z), sp.YAxis);
                        // With no plane-0 vertices, zLo stays above zHi and the message prints
                        // "-".
                        double zLo = double.MaxValue, zHi = double.MinValue;
                        if (solidVertsTier[0] != null)
                            foreach (var zp in solidVertsTier[0]) { zLo = Math.Min(zLo, zp.Z); zHi = Math.Max(zHi, zp.Z); }
                        warnings.Add(new Warning
                        {
                            level = "INFO", code = "ST091",
                            message = $"{tierId} rows={rowsIn.Count} h={dbgH:F0}/{nosing0Y.Value:F0}..{bLo:F0}" +
                                      $" off={offV:F0} wz={(dbgP0.HasValue ? dbgP0.Value.Z.ToString("F0") : "-")}/{(dbgP1.HasValue ? dbgP1.Value.Z.ToString("F0") : "-")}" +
                                      $" tz={(zLo <= zHi ? $"{zLo:F2}..{zHi:F2}" : "-")}" +
                                      $" pl0z={planes[0].Origin.Z:F2} prof[{profInfo}]",
                        });
                    }

                    // TREAD_CHK: placed top polyline at every SINGULAR plane vs each row's
                    // nominal tread depth, measured along the chord edge normals on either side.
                    var tDepth = rowsIn.Select(r => r.tread_depth).ToList();
                    // Only SINGULAR planes with placed vertices are checked; each check counts
                    // once in treadChk.
                    for (int j = 0; j < nPlanes; j++)
                    {
                        if (!IsSingular(types, j) || solidVertsTier[j] == null) continue;
                        // Closed axes wrap around: with nPlanes=4 and j=0, jm=3 and jp=1. On an
                        // open axis the end planes get a null neighbour and only one side is
                        // measured.
                        int? jm = isClosed ? (int?)Mod(j - 1, nPlanes) : (j - 1 >= 0 ? (int?)(j - 1) : null);
                        int? jp = isClosed ? (int?)((j + 1) % nPlanes) : (j + 1 < nPlanes ? (int?)(j + 1) : null);
                        // Each side measures along the normal of the axis chord between the
                        // neighbouring point and this plane's point.
                        var chL = jm.HasValue ? StandGeom.ChordEdgeNormal(points[jm.Value], points[j], cx, cy, insideAt) : null;
                        var chR = jp.HasValue ? StandGeom.ChordEdgeNormal(points[j], points[jp.Value], cx, cy, insideAt) : null;
                        var md = MaxPerpDev(solidVertsTier[j], chL, tDepth);
                        var mr = MaxPerpDev(solidVertsTier[j], chR, tDepth);
                        // A side with no measurement counts as zero deviation, so a plane with
                        // neither side measured passes.
                        double worst = Math.Max(md.HasValue ? Math.Abs(md.Value.dev) : 0,
                                                mr.HasValue ? Math.Abs(mr.Value.dev) : 0);
                        // Pass tolerance: 0.01 in model length units.
                        double chkTol = Units.L(0.01);
                        // The test is strict: a deviation exactly equal to the tolerance fails.
                        bool chkOk = worst < chkTol;
                        if (!chkOk) perf.treadChkFail++;
                        perf.treadChk++;
                        singularFindings.Add($"TREAD_CHK: {tierId} SINGULAR[{j}] perpL:{FmtDev(md)}  perpR:{FmtDev(mr)}  | " +
                                            $"{(chkOk ? $"PASS(<{F(chkTol, "0.####")}: chord miter OK)" : $"FAIL(>{F(chkTol, "0.####")}: revisit chord miter / s model)")}");
                    }
                    perf.verify += System.Diagnostics.Stopwatch.GetTimestamp() - tChk;
                }
                else
                {
                    // A failed profile skips placement, lofts and checks for this tier, but later
                    // tiers still build.
                    warnings.Add(new Warning
                    {
                        level = "WARNING", code = "ST020",
                        message = tierId + " profile build failed (need >=2 rows with nosing).",
                        context = new Dictionary<string, object> { { "tier_id", tierId } },
                    });
                    reportLines.Add($"--- {tierId} (tier {ti + 1}/{nT}) --- rows={rowsIn.Count}  profiles=0 (skipped: build failed)");
                }
            } // end per-tier loop

            // These counts feed the tiers/planes/profiles fields of the perf line.
            perf.nPlanes = nPlanes;
            perf.nTiers = nT;
            perf.nProfiles = tierProfiles.Count;
            // ── Report ──

            int nErr = warnings.Count(w => w.level == "ERROR");
            // The counts cover only warnings raised so far; RunStand001 adds ST033, ST090 and
            // ST034 later, so they are not in the footer.
            int nWarn = warnings.Count(w => w.level == "WARNING");
            int nSing = Enumerable.Range(0, nPlanes).Count(i => IsSingular(types, i));
            // Counts closed lofts before cleaning, so it can differ from the solid count in ST090.
            int nSolid = standBreps.Count(b => b != null && b.IsSolid);

            var dbgLines = new List<string>
            {
                "STD-STAND-001 Stand 3D Generator (stage 2c — loft/cap/join + tread check)",
                $"Stand offset: {F(standOffset, "0.0")} {Units.Label}   Generate brep: {generateBrep}",
                $"Axis planes: {nPlanes} (SINGULAR={nSing})   axis_type tags: {types.Count}   closed: {isClosed}",
                $"Tiers: {nT}   Profiles placed: {tierProfiles.Count}   Breps generated: {standBreps.Count} (solid={nSolid})",
                $"Handrail: generate={generateHandrail}   Handrail breps: {handrailBreps.Count}"
            };
            var footerLines = new List<string>
            {
                $"Warnings: {nWarn}   Errors: {nErr}",
                "Status: STAGE 2c — solids lofted; TREAD_CHK verdict (single s=1/cos(phi_miter/2))"
            };

            // Report order: header, per-tier lines, SINGULAR scale lines, TREAD_CHK lines, footer.
            var lines = new List<string>();
            lines.AddRange(dbgLines);
            lines.AddRange(reportLines);
            lines.AddRange(singLog);
            lines.AddRange(singularFindings);
            lines.AddRange(footerLines);

            string report = string.Join("\n", lines);
            return (standBreps, handrailBreps, tierProfiles, report, warnings);
        }

        /// <summary>
        /// A remainder that is never negative, used for wrap-around indices: Mod(-1, 4) gives -1 %
        /// 4 = -1, then -1 + 4 = 3.
        /// </summary>
        private static int Mod(int a, int b) { int m = a % b; return m < 0 ? m + b : m; }

        /// <summary>
        /// Timing fields hold summed Stopwatch ticks, which RunStand001 turns into milliseconds;
        /// the int fields are counts for the perf line and the tread-check warnings.
        /// </summary>
        internal struct StandPerf
        {
            public long prof;
            public long place;
            public long loft;
            public long rail;
            public long verify;
            public int nPlanes;
            public int nTiers;
            public int nProfiles;
            public int treadChk;
            public int treadChkFail;
            public bool slabFallback;
        }
    }
}
