/*
 * Lookup helpers for one seating run. TierCtx gathers the run's state into a per-section context.
 * ArcOn1 turns a point into arc length along ring 1, which ExtentOn1 uses to give an aisle's span.
 * AnchorNear searches the front ring and every tread ring through AnchorGeo. RectMiss updates the
 * run's shared miss counters, and AddReason and JoinShort build and shorten debug reason lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Rhino.Geometry;
using static Antlion.Logic.SeatLogic;

namespace Antlion.Logic
{
    public partial class Seat002Logic
    {
        sealed partial class Seat2Run
        {
            /// <summary>
            /// A null section gives an empty rows list. autoVomCellsOff is set when the layout is
            /// user-complete or any tAisles or tZeros entry exists, and autoOffWhere starts as a
            /// new list on each call.
            /// </summary>
            SeatTierCtx TierCtx(StandSection section) => new SeatTierCtx
            {
                ti = ti,
                front = front,
                ring1 = ring1,
                ringDec = ringDec,
                ringsAll = ringsAll,
                nRef = nRef,
                nSeg = nSeg,
                nTreadsAll = nTreadsAll,
                isClosed = isClosed,
                tmap = tmap,
                vomW = vomW,
                vomPts = vomPts,
                vomDirs = vomDirs,
                isVomJ = IsVomJ,
                decVom = decVom,
                startTread = startTread,
                endTread = endTread,
                vomRowsBySeg = vomRowsBySeg,
                aisleAxes = tierAisleAxes,
                rows = section?.rows ?? new List<Row>(),
                seatW = seatW,
                seatD = seatD,
                aisleW = aisleW,
                maxRiserStep = maxRiserStep,
                maxBoth = maxBoth,
                sMin = sMin,
                aisleS = aisleS,
                warnings = warnings,
                seatDebug = seatDebug,
                dbg = dbgOn,
                aisleStepRects = aisleStepRects,
                aisleStepTier = aisleStepTier,
                aisleStepRow = aisleStepRow,
                aisleStepSub = aisleStepSub,
                aisleStepN = aisleStepN,
                autoVomCellsOff = UserComplete || tAisles.Count > 0 || tZeros.Count > 0,
                autoOffWhere = new List<string>()
            };

            int AisleSideOf(int t)
            {
                // Clamps t into the list's index range, so t = -3 reads index 0 and a t past the
                // end reads the last entry.
                int s = aisleSideList[Math.Max(0, Math.Min(t, aisleSideList.Count - 1))];
                // Any stored code outside 0..3 is treated as side 0.
                return (s == 0 || s == 1 || s == 2 || s == 3) ? s : 0;
            }

            /// <summary>
            /// Anchor 0 is the front ring and anchor a ≥ 1 is geoAll[a - 1]; an index past the
            /// array gives null.
            /// </summary>
            RingGeo AnchorGeo(int a) => a == 0 ? geoFront : (a - 1 < geoAll.Length ? geoAll[a - 1] : null);

            bool IsVomJ(int jj)
            {
                // With no segment indices, no tread counts as a vomitory tread.
                if (segIndices.Count == 0) return false;
                // Each bound is widened by one tread, so startTread 5 and endTread 8 accept jj
                // 4..9; a missing bound leaves that side open.
                bool lo = !startTread.HasValue || jj >= startTread.Value - 1;
                bool hi = !endTread.HasValue || jj <= endTread.Value + 1;
                return lo && hi;
            }

            // Arc along ring 1 up to the closest point to (px, py). -1 if off-ring.
            double ArcOn1(double px, double py)
            {
                (double px, double py, int k, double d)? c = geo1.Closest(px, py);
                if (!c.HasValue) return -1;
                (double px, double py, double tx, double ty, double len)? sg = geo1.Seg(c.Value.k);
                if (!sg.HasValue) return -1;
                // Projects the closest point onto segment k's tangent to get its offset from the
                // segment start.
                double t = (c.Value.px - sg.Value.px) * sg.Value.tx + (c.Value.py - sg.Value.py) * sg.Value.ty;
                // The offset is clamped to 0..len and added to the cumulative arc length where
                // segment k begins.
                return cum1[c.Value.k] + Math.Max(0.0, Math.Min(sg.Value.len, t));
            }

            (double lo, double hi)? ExtentOn1(AisleAxis ua, int j)
            {
                (double x1, double y1, double x2, double y2)? b = ua.BoundsAt(j);
                if (b.HasValue)
                {
                    // Both endpoints must lie on ring 1, and the pair is ordered so that lo ≤ hi.
                    double a1 = ArcOn1(b.Value.x1, b.Value.y1), a2 = ArcOn1(b.Value.x2, b.Value.y2);
                    return (a1 >= 0 && a2 >= 0) ? ((double, double)?)(Math.Min(a1, a2), Math.Max(a1, a2)) : null;
                }
                var (px, py) = ua.PosAt(j);                     // point-form entry layer: a patch
                double a = ArcOn1(px, py);                      // around the centre
                if (a < 0) return null;
                // Uses half the aisle width, or half the seat width when aisleW is not positive;
                // aisleW 1.2 at arc 10 gives (9.4, 10.6).
                double h = (aisleW > 0 ? aisleW : seatW) * 0.5;
                return (a - h, a + h);
            }

            // The tread anchor whose ring geometry lies closest to the point; -1 if none fits.
            int AnchorNear(Point3d e)
            {
                int bestA = -1;
                double bestD = double.MaxValue;
                // The bound is inclusive because anchor 0 is the front ring and treads follow from
                // 1.
                for (int a = 0; a <= nTreadsAll; a++)
                {
                    var g = AnchorGeo(a);
                    // Skips rings whose point count differs from nRef.
                    if (g == null || g.pts.Count != nRef) continue;
                    var c = g.Closest(e.X, e.Y);
                    // The strict comparison keeps the lower anchor when distances tie.
                    if (c.HasValue && c.Value.d < bestD) { bestD = c.Value.d; bestA = a; }
                }
                return bestA;
            }
            // Segments that already ARE aisles: vomitory zones, or a user AisleAxes run.
            bool SegTaken(int si) => vomIdx.Contains(si) || userAxes.Any(u => u.segI == si);

            void RectMiss(double d)
            {
                nRectMiss++;
                if (d < rectMissLo) rectMissLo = d;
                // A double.MaxValue distance can still lower rectMissLo but never raises
                // rectMissHi.
                if (d != double.MaxValue && d > rectMissHi) rectMissHi = d;
            }

            // Does the cell `ext` conflict with any user cell of the same tread?
            static bool CutsUserCell(List<(double x, double y)> ext, List<List<(double x, double y)>> userQ) => userQ.Any(u =>
                u.Any(p => PointInConvexQuad(ext, p.x, p.y)) ||          // a user vertex inside the cell
                ext.Any(p => PointInConvexQuad(u, p.x, p.y)) ||          // vertex inside the user cell
                PointInConvexQuad(ext, u.Average(p => p.x), u.Average(p => p.y)));  // centroid too

            // Does aisle `u` put a tread of segment `s` in jLo..jHi?
            static bool PutsSegInRange(AisleAxis u, int s, int jLo, int jHi)
            {
                // Walks only the overlap of the axis span jFrom..jTo with jLo..jHi; an empty
                // overlap returns false.
                for (int j = Math.Max(u.jFrom, jLo); j <= Math.Min(u.jTo, jHi); j++)
                    if (u.SegAtJ(j) == s) return true;
                return false;
            }

            // Multi-valued debug dicts (several reasons per tread).
            static void AddReason(Dictionary<int, List<string>> d, int t, string s)
            {
                // The list for a tread is created when its first reason arrives.
                if (!d.TryGetValue(t, out var l)) d[t] = l = new List<string>();
                l.Add(s);
            }

            // The compact form shown: the first six reasons and the total.
            static string JoinShort(List<string> l) => string.Join(", ", l.Take(6)) + (l.Count > 6 ? $", … ({l.Count} total)" : "");
        }
    }
}
