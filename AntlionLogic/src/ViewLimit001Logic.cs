/*
 * Builds viewing-limit curves around a sports field and, when a seat layout is supplied, counts
 * the seats that lie beyond them. RunViewLimit001 derives a field-aligned frame and bounding box,
 * resolves the requested sports and their position-matched override radii, then turns each limit
 * entry into either a centre circle or a four-corner arc envelope. Every drawn line is then tested
 * against each seat's plan position, and one judgement line chosen by priority supplies the
 * inside/outside totals and the outside points. Curves, labels, a summary, warnings and a timing
 * string are returned; the envelope can be cross-checked against a boolean circle intersection
 * when an environment variable is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public class ViewLimit001Logic
    {
        /// <summary>
        /// Shared model tolerance, used to pad radii in the seat test, to reject near-empty
        /// envelopes and as the boolean intersection tolerance.
        /// </summary>
        private static double Tol => Units.Tol;

        /// <summary>
        /// Returns curves and labels in matching order, one pair per line with a curve. Seat totals
        /// stay -1 when seats are not judged. The outside points come from the judgement line only,
        /// and perf reports elapsed milliseconds per stage.
        /// </summary>
        public static (List<Curve> curves, List<string> labels, int inside, int outside,
                       List<Point3d> outsidePts, List<Warning> warnings, string summary)
            RunViewLimit001(
                FieldInfo fi,
                List<string> sportsIn,
                bool showReference,
                List<double> optOv,
                List<double> maxOv,
                SeatResult srd,
                out string perf)
        {
            var warns = new List<Warning>();
            perf = "perf_ms: n/a";
            // Timestamps t0..t4 bracket the frame, envelope, judgement and output stages and are
            // converted to milliseconds at the end.
            long t0 = Stopwatch.GetTimestamp();
            long t1 = 0, t2 = 0, t3 = 0;
            // Counters shared with BuildCornerEnvelope: [0] analytic envelopes built, [1] boolean
            // intersections run, [2] verification mismatches.
            var cnt = new int[3];
            var notes = new List<string>();

            if (fi == null || fi.outline == null)
            {
                warns.Add(Warn("ERROR", "V001", "Field Info is required - wire the Field output."));
                // Without an outline nothing can be framed, so an empty result carrying only this
                // error is returned.
                return Empty(warns);
            }

            Plane frame = FieldFrame.MakeFieldFrame(fi.base_plane, fi.major_axis);

            // The box is taken in frame coordinates, so its X and Y run along and across the major
            // axis, and PointAt maps each corner back to world space.
            BoundingBox bb = fi.outline.GetBoundingBox(frame);
            var corners = new Point3d[]
            {
                frame.PointAt(bb.Min.X, bb.Min.Y, 0),
                frame.PointAt(bb.Max.X, bb.Min.Y, 0),
                frame.PointAt(bb.Max.X, bb.Max.Y, 0),
                frame.PointAt(bb.Min.X, bb.Max.Y, 0),
            };
            // This is the centre of the bounding box; circle-mode lines are centred here and seats
            // are measured from it.
            var far = frame.PointAt((bb.Min.X + bb.Max.X) * 0.5,
                                    (bb.Min.Y + bb.Max.Y) * 0.5, 0);

            // Only the listed field types are treated as true rectangles; for any other type the
            // box corners still serve as the corner datums, and a hint says so.
            if (!ViewLimitConstants.RectangularFieldTypes.Any(
                    t => string.Equals(t, fi.field_type, StringComparison.OrdinalIgnoreCase)))
            {
                warns.Add(Warn("HINT", "V030",
                    $"Corners are approximated by bounding box for non-rectangular field '{fi.field_type}'."));
            }

            var viewLimit = new ViewLimitResult { field_type = fi.field_type, frame = frame };

            t1 = Stopwatch.GetTimestamp();

            // ----- resolve sports (Sport Mode order) -----
            var sports = new List<string>();
            // slot[k] is the input position of the first occurrence of sports[k], counted over
            // non-blank entries only, and it indexes the override lists. Example: ["soccer", "",
            // "Rugby", "SOCCER"] gives sports SOCCER and RUGBY with slots 0 and 1, and spLen 3.
            var slot = new List<int>();
            int spLen = 0;
            if (sportsIn != null)
                foreach (var s in sportsIn)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    string u = s.Trim().ToUpperInvariant();
                    // Duplicates still advance the position counter, so later override values stay
                    // aligned with the user's list.
                    int idx = spLen++;
                    if (!sports.Contains(u)) { sports.Add(u); slot.Add(idx); }
                }

            // when nothing given, use the supplied Field's own type
            if (sports.Count == 0)
            {
                // The field type is used as given, without the trimming and upper-casing applied
                // to wired names.
                sports.Add(fi.field_type);
                slot.Add(0);
                spLen = 1;
            }

            // slot-index advisory: override values are matched to sports by position
            foreach (var (list, tag) in new[] { (optOv, "Optimum Overrides"), (maxOv, "Maximum Overrides") })
            {
                // A single value is exempt because Pick applies it to every sport.
                if (list != null && list.Count > 1 && list.Count != spLen)
                    warns.Add(Warn("HINT", "V012",
                        $"{tag} has {list.Count} values for {spLen} sport(s) in Sport Mode - values are matched by position; " +
                        $"extra values are ignored and missing ones use the built-in value."));
            }

            for (int si = 0; si < sports.Count; si++)
            {
                string sp = sports[si];
                // An empty entry array marks a sport with no sourced limits.
                ViewLimitConstants.Entry[] entries = ViewLimitConstants.For(sp);
                bool knownSport = entries.Length > 0;

                if (!knownSport)
                {
                    if (!showReference)
                    {
                        // sportless custom override: draw it on the far-corner datum as its own line
                        double myOv = Pick(optOv, slot[si]);
                        double myMx = Pick(maxOv, slot[si]);
                        if (myOv > 0 || myMx > 0)
                        {
                            // SOCCER entries serve only as templates for kind and mode. Their
                            // radii are replaced in the entry loop below, because ov > 0 for every
                            // kept kind. The quality circle is never kept here.
                            var custom = new List<ViewLimitConstants.Entry>();
                            foreach (var r in ViewLimitConstants.For("SOCCER"))
                            {
                                if (r.kind == "OPTIMUM" && myOv > 0) custom.Add(r);
                                else if (r.kind == "MAXIMUM" && myMx > 0) custom.Add(r);
                            }
                            entries = custom.ToArray();
                            // Marking these as known makes the lines applied, so they can serve as
                            // the judgement line.
                            knownSport = true;
                            warns.Add(Warn("HINT", "V013",
                                $"'{sp}' has no published limit - drawing your override radius on the far-corner datum " +
                                $"({(myOv > 0 ? "OPTIMUM" : "")}{(myOv > 0 && myMx > 0 ? "/" : "")}{(myMx > 0 ? "MAXIMUM" : "")}). " +
                                $"No quality circle - there is no basis for one."));
                        }
                        else
                        {
                            warns.Add(Warn("WARNING", "V010",
                                $"No sourced viewing limit for '{sp}' - skipped. " +
                                $"Enable Show Reference to borrow SOCCER values, " +
                                $"or set an Optimum/Maximum Override radius."));
                            // No lines are made for this sport, and the loop moves on to the next
                            // one.
                            continue;
                        }
                    }
                    else
                    {
                        // knownSport stays false here, so these borrowed lines are drawn with
                        // applied false and labelled as reference.
                        entries = ViewLimitConstants.For("SOCCER");
                        warns.Add(Warn("HINT", "V011",
                            $"'{sp}' has no sourced limit - showing SOCCER values as " +
                            $"REFERENCE only (no basis for this sport)."));
                    }
                }

                foreach (var e in entries)
                {
                    // Published radii are stored in millimetres and converted to model length;
                    // override values are used as given.
                    double radius = Units.L(e.radius_mm);
                    bool overridden = false;
                    // MAXIMUM reads the maximum list. Every other kind reads the optimum list,
                    // including the quality circle, which ignores the value on the next test.
                    double ov = e.kind == "MAXIMUM" ? Pick(maxOv, slot[si]) : Pick(optOv, slot[si]);
                    // Zero or a negative value means no override. Example: optOv [0, 40000] leaves
                    // slot 0 on its published optimum and sets slot 1 to 40000.
                    if (e.kind != "OPTIMUM_CIRCLE" && ov > 0)
                    {
                        radius = ov;
                        overridden = true;
                    }

                    var line = new ViewLimitLine
                    {
                        sport = sp,
                        kind = e.kind,
                        mode = e.mode,
                        radius_mm = radius,
                        source = overridden ? "User-specified value (override input) - no published source"
                                            : e.source,
                        applied = knownSport,
                        overridden = overridden,
                    };

                    // A corner-arc line bounds the region within the radius of all four corners;
                    // other modes give a plain circle about the box centre in the frame plane.
                    if (e.mode == "CORNER_ARCS")
                    {
                        // Returns null when the radius does not exceed half the box diagonal; the
                        // line is still recorded, only without a curve.
                        line.curve = BuildCornerEnvelope(bb, radius, frame, cnt, notes);
                        if (line.curve == null)
                            warns.Add(Warn("WARNING", "V020",
                                $"{sp} {e.kind}: corner-arc intersection is empty (radius {Units.Fmt(radius)} too " +
                                $"small for this field). Curve omitted."));
                    }
                    else
                    {
                        line.curve = new Circle(new Plane(far, frame.XAxis, frame.YAxis), radius).ToNurbsCurve();
                    }
                    // Lines without a curve are kept so the summary and judgement can see them,
                    // but they are skipped for output and seat counts.
                    viewLimit.lines.Add(line);
                }
            }

            t2 = Stopwatch.GetTimestamp();

            // ----- SRD judgement -----
            var outsidePts = new List<Point3d>();
            // -1 signals that no judgement took place, and BuildSummary relies on that sign.
            int seatsInside = -1, seatsOutside = -1;
            bool countRef = false;

            // Both cases leave the seat totals at -1.
            if (srd == null || srd.seat_planes.Count == 0)
            {
                // distinguish NOT-WIRED from WIRED-BUT-EMPTY - they imply opposite upstream fixes
                warns.Add(Warn("HINT", "V040", srd == null
                    ? "SRD not connected - seat judgement skipped. Wire SRD to count seats inside and outside the limit."
                    : "The seat layout is wired but carries no seats - seat judgement skipped. " +
                      "Check the Cut span upstream, or the Seat warnings."));
            }
            else
            {
                warns.Add(Warn("INFO", "V050",
                    "Seat judgement uses plan (2D) distance - matches FIFA Fig.2.3.1 which is a plan drawing. " +
                    "True 3D eye distance is slightly larger."));

                // Seat origins are projected into frame coordinates and only u and v are kept, so
                // height is ignored and every distance below is measured in plan.
                int n = srd.seat_planes.Count;
                var su = new double[n];
                var sv = new double[n];
                for (int i = 0; i < n; i++)
                {
                    frame.RemapToPlaneSpace(srd.seat_planes[i].Origin, out Point3d pt);
                    su[i] = pt.X;
                    sv[i] = pt.Y;
                }

                // Per-seat outside test. A seat is "beyond" a limit when its plan distance
                // exceeds the line's own radius (tolerance-guarded): corner arcs are tested
                // against every corner, circles against the field centre.
                var cu2 = new double[4]; var cv2 = new double[4];
                // Corners and centre are mapped into the same frame coordinates as the seats, so
                // all comparisons happen in one 2D space.
                for (int i = 0; i < 4; i++)
                {
                    frame.RemapToPlaneSpace(corners[i], out Point3d c2);
                    cu2[i] = c2.X; cv2[i] = c2.Y;
                }
                frame.RemapToPlaneSpace(far, out Point3d fr2);

                // Squared distances are compared with the squared padded radius, which avoids
                // square roots; the Tol pad keeps a seat lying on the line counted as inside.
                bool OutsideOf(ViewLimitLine l, int i)
                {
                    double rr = l.radius_mm + Tol, r2 = rr * rr;
                    // A seat inside every corner disk lies inside the arc envelope, and being
                    // farther than the radius from any single corner puts it outside. Example:
                    // with radius 90, a seat 95 from one corner is outside even if it is near the
                    // other three.
                    if (l.mode == "CORNER_ARCS")
                        for (int c = 0; c < 4; c++)
                        {
                            double dx = su[i] - cu2[c], dy = sv[i] - cv2[c];
                            if (dx * dx + dy * dy > r2) return true;
                        }
                    else
                    {
                        // Circle mode measures only from the box centre.
                        double dx = su[i] - fr2.X, dy = sv[i] - fr2.Y;
                        return dx * dx + dy * dy > r2;
                    }
                    return false;
                }

                // Judgement line: MAXIMUM first. `applied` is checked for it (as for
                // every line). A wired-but-larger-than-Maximum Optimum cannot displace
                // it. curve!=null is required - a wired radius too small for the field
                // yields a null corner-arc curve, which must be skipped, not selected.
                ViewLimitLine judgeLine =
                    viewLimit.lines.FirstOrDefault(l => l.applied && l.kind == "MAXIMUM" && l.curve != null)
                    ?? viewLimit.lines.FirstOrDefault(l => l.applied && l.curve != null)
                    ?? viewLimit.lines.FirstOrDefault(l => l.kind == "MAXIMUM" && l.curve != null)
                    ?? viewLimit.lines.FirstOrDefault(l => l.curve != null);

                // Per-line beyond counts are computed on EVERY line with a curve;
                // only the judgement line collects the outside seat points.
                foreach (var lim in viewLimit.lines)
                {
                    if (lim.curve == null) continue;
                    // This is reference equality: only the chosen instance gathers outside points,
                    // so the returned points match seatsOutside.
                    bool isJudge = (lim == judgeLine);
                    int beyond = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (OutsideOf(lim, i))
                        {
                            beyond++;
                            if (isJudge) outsidePts.Add(srd.seat_planes[i].Origin);
                        }
                    }
                    // Set only for lines with a curve; other lines keep whatever value they were
                    // created with.
                    lim.seats_beyond = beyond;
                }

                if (judgeLine != null)
                {
                    seatsOutside = outsidePts.Count;
                    // Totals come only from the judgement line, even though every line with a
                    // curve was counted.
                    seatsInside = n - seatsOutside;
                    // True when the judge is a borrowed SOCCER reference line, which makes the
                    // summary flag the count.
                    countRef = !judgeLine.applied;
                }
                else
                {
                    // Lines were requested, but none could be drawn (sport unknown
                    // with Show Reference off, or radius too small for the field) -
                    // so there is nothing to judge seats against.
                    warns.Add(Warn("HINT", "V041",
                        "Seats were not judged - no limit line was drawn for the selected sport. " +
                        "The seat layout is connected; pick a sport with a published limit, enable " +
                        "Show Reference, or widen the override radius."));
                }
            }

            t3 = Stopwatch.GetTimestamp();

            // ----- collect curves / labels -----
            var curves = new List<Curve>();
            var labels = new List<string>();
            // Curves and labels are appended together, so index i of each refers to the same line.
            foreach (var l in viewLimit.lines)
                if (l.curve != null)
                {
                    curves.Add(l.curve);
                    labels.Add(BuildLabel(l));
                }

            // The two flags let the summary tell three cases apart: not connected, connected but
            // empty, and connected but not judged.
            string summary = BuildSummary(viewLimit, sports, seatsInside, seatsOutside,
                                          srd != null && srd.seat_planes.Count > 0, srd != null, countRef);

            long t4 = Stopwatch.GetTimestamp();
            // Converts Stopwatch ticks to milliseconds.
            double f = 1000.0 / Stopwatch.Frequency;
            double dFrame = (t1 - t0) * f, dEnv = (t2 - t1) * f, dJudge = (t3 - t2) * f,
                   dOut = (t4 - t3) * f, dTotal = (t4 - t0) * f;
            // env = curves built analytically, bool = boolean intersections run, mismatch = verification disagreements.
            // ANTLION_VL_VERIFY=1 runs BOTH paths.
            perf = $"perf_ms: frame={dFrame:F1} env={dEnv:F1} judge={dJudge:F1} out={dOut:F1} total={dTotal:F1} " +
                   $"[lines={viewLimit.lines.Count} curves={curves.Count} env={cnt[0]} bool={cnt[1]} " +
                   $"seats={(srd != null ? srd.seat_planes.Count : 0)}" +
                   (cnt[1] > 0 ? $" verify={cnt[0]} mismatch={cnt[2]} {string.Join(" ", notes)}" : "") + "]";

            return (curves, labels, seatsInside, seatsOutside, outsidePts, warns, summary);
        }

        /// <summary>
        /// Tag precedence: an override wins over sourced, and sourced wins over borrowed reference.
        /// The quality circle gets an extra note because its radius is never overridden.
        /// </summary>
        private static string BuildLabel(ViewLimitLine l)
        {
            string mode = l.mode == "CORNER_ARCS" ? "far-corner arcs" : "center circle";
            string tag = l.overridden ? "USER OVERRIDE" : l.applied ? "sourced"
                                                                    : "REFERENCE - SOCCER values borrowed, no basis for this sport";
            string note = l.kind == "OPTIMUM_CIRCLE" ? " | quality zone, not a limit - fixed (override does not apply)" : "";
            return $"{l.sport} {l.kind} R={Units.Big(l.radius_mm)} | {mode} | {l.source} | {tag}{note}";
        }

        private static string BuildSummary(ViewLimitResult vld, List<string> requested,
                                           int seatsInside, int seatsOutside,
                                           bool srdWired, bool srdPresent, bool countRef)
        {
            var parts = new List<string>();
            // Lists the distinct sports of all recorded lines, including those without a curve,
            // and falls back to the requested names when no line was recorded.
            string appliedList = string.Join(",", vld.lines.Select(l => l.sport).Distinct());
            parts.Add(appliedList.Length > 0 ? appliedList : string.Join(",", requested));
            foreach (var l in vld.lines)
            {
                if (l.curve == null) continue;
                // A negative beyond count is left out of the text.
                string b = l.seats_beyond >= 0 ? $", {l.seats_beyond:N0} seats outside" : "";
                parts.Add($"{l.kind} {Units.Big(l.radius_mm)}{b}");
            }
            // The reason is chosen from the flags in order: seats present but no judgement line,
            // layout wired but empty, or layout not wired.
            if (seatsInside < 0)
                parts.Add(srdWired ? "seats not judged (no limit line for this sport)"
                        : srdPresent ? "seats not judged (seat layout carries no seats)"
                        : "seats not judged (seat layout not connected)");
            else
            {
                int tot = seatsInside + seatsOutside;
                // Percentage outside of all seats, guarded against zero. Example: 37 outside of
                // 1000 gives 3.7%.
                double pct = tot > 0 ? seatsOutside * 100.0 / tot : 0.0;
                parts.Add($"{tot:N0} seats = {seatsInside:N0} inside / {seatsOutside:N0} outside ({pct:F1}%)" +
                          (countRef ? " - counted against the REFERENCE maximum (borrowed values, no basis for this sport)" : ""));
            }
            parts.Add("plan distance (EN 13200-1 convention)");
            parts.Add("advisory only - published limits say 'where possible' and designs exceeding them exist");
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Read on each access; only the exact value "1" enables verification.
        /// </summary>
        private static bool VlVerify => (System.Environment.GetEnvironmentVariable("ANTLION_VL_VERIFY") ?? "") == "1";

        /// <summary>
        /// Always returns the analytic curve. The boolean path, when enabled, only feeds the
        /// counters and notes, so verification never changes the output.
        /// </summary>
        private static Curve BuildCornerEnvelope(BoundingBox bb, double radius, Plane frame, int[] cnt, List<string> notes)
        {
            Curve analytic = EnvelopeAnalytic(bb, radius, frame);
            if (analytic != null) cnt[0]++;
            if (!VlVerify) return analytic;

            // Validation gate (never part of the output): run the boolean intersection
            // and compare. Any disagreement is COUNTED and exposed, never silently resolved.
            Curve bool4 = BuildCornerEnvelopeBoolean(new[]
            {
                frame.PointAt(bb.Min.X, bb.Min.Y, 0), frame.PointAt(bb.Max.X, bb.Min.Y, 0),
                frame.PointAt(bb.Max.X, bb.Max.Y, 0), frame.PointAt(bb.Min.X, bb.Max.Y, 0)
            }, radius, frame, cnt);

            // When both are null they agree, so no mismatch is counted.
            if (analytic == null && bool4 == null) { notes.Add("both=null"); return analytic; }
            if (analytic == null || bool4 == null) { cnt[2]++; notes.Add(analytic == null ? "analytic=null" : "boolean=null"); return analytic; }

            AreaMassProperties a1 = null, a2 = null;
            // A failed mass computation leaves its value null, which is counted as a mismatch
            // below.
            try { a1 = AreaMassProperties.Compute(analytic); a2 = AreaMassProperties.Compute(bool4); } catch { }
            if (a1 == null || a2 == null) { cnt[2]++; notes.Add("amp=null"); return analytic; }

            // Relative differences use the boolean result as reference, with 1e-12 floors against
            // division by zero. Area and length must agree within 0.01%, and centroids within ten
            // tolerances.
            double dArea = Math.Abs(a1.Area - a2.Area) / Math.Max(1e-12, Math.Abs(a2.Area));
            double dLen = Math.Abs(analytic.GetLength() - bool4.GetLength()) / Math.Max(1e-12, bool4.GetLength());
            double dC = a1.Centroid.DistanceTo(a2.Centroid);
            if (!(dArea <= 1e-4 && dLen <= 1e-4 && dC <= Tol * 10)) cnt[2]++;
            // A note is recorded for every compared pair, matched or not, and notes appear in perf
            // only when boolean runs happened.
            notes.Add($"dA={dArea*100:F4}% dL={dLen*100:F4}% dC={Units.ToMm(dC):F3}mm");
            return analytic;
        }

        /// <summary>
        /// Closed-form envelope: four R-arcs, one about each corner, joined at the four
        /// extreme points into a closed curve.
        /// </summary>
        private static Curve EnvelopeAnalytic(BoundingBox bb, double R, Plane frame)
        {
            // Maps box coordinates along and across the frame back to a world point on the frame
            // plane.
            Point3d P(double w, double x) => frame.PointAt(w, x, 0);
            // Returns the point at distance R from corner (cx, cy) towards (ox, oy); W and H are
            // positive by the time it is called, so h is never zero.
            Point3d Mid(double cx, double cy, double ox, double oy)
            {
                double dx = ox - cx, dy = oy - cy; double h = Math.Sqrt(dx * dx + dy * dy);
                return P(cx + dx / h * R, cy + dy / h * R);
            }

            double x0 = bb.Min.X, x1 = bb.Max.X, y0 = bb.Min.Y, y1 = bb.Max.Y;
            double W = x1 - x0, H = y1 - y0;
            // The negated tests also reject NaN values.
            if (!(R > 0) || !(W > 0) || !(H > 0)) return null;
            // half2 is the squared half-diagonal, and the four corner disks share interior only
            // when R exceeds it. Example: a 105 by 68 box gives half2 = 3912.25, so R must exceed
            // about 62.55.
            double half2 = (W * W + H * H) * 0.25;
            if (R * R <= half2 + Tol * Tol) return null; // intersection empty

            // Points at (mx, y0 + dx) and (mx, y1 - dx) are exactly R from both corners on the
            // matching long side, since (W/2)² + dx² = R². Example: W 105 and R 90 give dx ≈
            // 73.10.
            double dx = Math.Sqrt(R * R - W * W * 0.25); // depth along width at extreme y
            // Likewise (x0 + dy, my) and (x1 - dy, my) are R from both corners on the matching
            // short side. Example: H 68 and R 90 give dy ≈ 83.33.
            double dy = Math.Sqrt(R * R - H * H * 0.25); // depth along height at extreme x
            double mx = (x0 + x1) * 0.5, my = (y0 + y1) * 0.5;

            // Each extreme point is where the arcs of two corners sharing a side meet, so
            // consecutive arcs share endpoints.
            var eTopL = P(mx, y1 - dx); var eBotL = P(mx, y0 + dx); // far-side extremes
            var eRigR = P(x1 - dy, my); var eLefR = P(x0 + dy, my); // near-side extremes

            // Arc k is the R-arc about corner k, passing through the point at distance R towards the opposite corner.
            var arcs = new[]
            {
                new Arc(eTopL, Mid(x0, y1, x1, y0), eLefR), // top-left  corner
                new Arc(eLefR, Mid(x0, y0, x1, y1), eBotL), // bot-left  corner
                new Arc(eBotL, Mid(x1, y0, x0, y1), eRigR), // bot-right corner
                new Arc(eRigR, Mid(x1, y1, x0, y0), eTopL)  // top-right corner
            };
            // Arcs are appended in order so each starts where the previous one ended. An invalid
            // arc or a failed append abandons the envelope, and an unclosed result is also
            // rejected.
            var pc = new PolyCurve();
            foreach (var arc in arcs)
            {
                if (!arc.IsValid || !pc.Append(arc)) return null;
            }
            return pc.IsClosed ? pc : null;
        }

        /// <summary>
        /// Intersects the four corner circles one at a time. When an intersection splits into
        /// several pieces, the largest is carried forward, and any failure or empty result gives
        /// null.
        /// </summary>
        private static Curve BuildCornerEnvelopeBoolean(Point3d[] corners, double radius, Plane frame, int[] cnt)
        {
            if (radius <= 0 || corners.Length < 4) return null;
            Curve env = CornerCircle(corners[0], radius, frame);
            for (int i = 1; i < 4; i++)
            {
                var nc = CornerCircle(corners[i], radius, frame);
                Curve[] inter = null;
                // Counted before the call, so failed attempts are included.
                cnt[1]++;
                try { inter = Curve.CreateBooleanIntersection(env, nc, Tol); } catch { }
                if (inter == null || inter.Length == 0) return null;
                env = inter.Length == 1 ? inter[0] : LargestByArea(inter);
            }
            return env;
        }

        /// <summary>
        /// Each circle lies in a plane parallel to the frame through the given corner.
        /// </summary>
        private static Curve CornerCircle(Point3d centre, double radius, Plane frame)
            => new Circle(new Plane(centre, frame.XAxis, frame.YAxis), radius).ToNurbsCurve();

        private static Curve LargestByArea(Curve[] crvs)
        {
            // Starting from -1 ensures the first curve is taken when every area is zero or fails
            // to compute; failures count as area 0.
            Curve best = crvs[0];
            double ba = -1.0;
            foreach (var c in crvs)
            {
                double a = 0.0;
                try { var amp = AreaMassProperties.Compute(c); if (amp != null) a = Math.Abs(amp.Area); } catch { }
                if (a > ba) { ba = a; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Maps an override list to one sport's slot, where 0 means no override. Example: [30000]
        /// gives 30000 for every slot, while [30000, 0] gives 0 (built-in) for slot 1 and for slot
        /// 2.
        /// </summary>
        private static double Pick(List<double> list, int index)
        {
            if (list == null || list.Count == 0) return 0.0;
            if (list.Count == 1) return list[0]; // single custom value applies to all sports
            if (index >= list.Count) return 0.0; // wired lists must match by position; extra values otherwise ignored
            return list[index];
        }

        private static Warning Warn(string level, string code, string message)
            => new Warning { level = level, code = code, message = message };

        /// <summary>
        /// Both totals are -1, as in the not-judged case.
        /// </summary>
        private static (List<Curve>, List<string>, int, int, List<Point3d>, List<Warning>, string) Empty(List<Warning> w)
            => (new List<Curve>(), new List<string>(), -1, -1, new List<Point3d>(), w,
                "Field Info not connected - no output");
    }
}
