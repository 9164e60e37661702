/*
 * Tests seat footprints against clearance polygons and aligns arc-length positions along seating
 * rings. SeatGridScope turns clearance polygons into tagged bounding boxes and keys a spatial grid
 * of them. ClearanceCounter and QuadHitTest build a seat rectangle from a placement tuple and run
 * SatIntersect against those polygons or a quad list. RingCache stores cumulative segment lengths
 * per ring index. OverlapTest, MidShift and SeatSpanTest compare or move arc-length intervals
 * through NearArc using that cached data. The structs group state for the wider partial class.
 */
using Antlion.Contract;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Antlion.Logic
{
    public partial class SeatLogic
    {
        private sealed partial class SeatGridScope
        {
            /// <summary>
            /// Row jj is checked against the row before it: jj 0 uses front, jj 1 uses ringsAll[0],
            /// and so on. A negative jj also gets front.
            /// </summary>
            internal List<Point3d> RefRowFor(int jj)
            {
                List<Point3d> refRowA = ((jj > 0) ? ((jj - 1 < ringsAll.Count) ? ringsAll[jj - 1] : null) : front);
                // A missing row or one whose point count differs from nRef yields null, so callers
                // can rely on the returned row's index matching their own point index.
                if (refRowA == null || refRowA.Count != nRef)
                {
                    return null;
                }

                return refRowA;
            }

            /// <summary>
            /// Each polygon gets one entry in wcBB holding its axis-aligned box, the polygon itself
            /// and the given tag. A null source list adds nothing.
            /// </summary>
            internal void AddBoxes(List<List<(double x, double y)>> src, int tag)
            {
                if (src == null)
                {
                    return;
                }

                foreach (List<(double x, double y)> poly in src)
                {
                    // The extremes start at the opposite limits. An empty polygon therefore keeps
                    // min above max, and the range test in HitsClearance always skips it.
                    double bx = double.MaxValue;
                    double by = double.MaxValue;
                    double bxx = double.MinValue;
                    double byy = double.MinValue;
                    foreach (var pt in poly)
                    {
                        double x = pt.x;
                        double y = pt.y;
                        if (x < bx)
                        {
                            bx = x;
                        }

                        if (x > bxx)
                        {
                            bxx = x;
                        }

                        if (y < by)
                        {
                            by = y;
                        }

                        if (y > byy)
                        {
                            byy = y;
                        }
                    }

                    wcBB.Add((bx, by, bxx, byy, poly, tag));
                }
            }

            /// <summary>
            /// Floors both coordinates to grid cells and packs them into one key, with x in the
            /// high 32 bits and y's low 32 bits XORed in. With wcCell 1, x 2.5 and y -0.5 give cell
            /// (2, -1), so the key is (2 &lt;&lt; 32) ^ 0xFFFFFFFF.
            /// </summary>
            internal long CellKey(double x, double y)
            {
                long cx = (long)Math.Floor(x / wcCell);
                double cy = Math.Floor(y / wcCell);
                return (cx << 32) ^ (uint)(int)cy;
            }

            internal (int tierIdx, int seatIdx) MetaAt(int li)
            {
                return tierSeatMeta[li];
            }
        }

        /// <summary>
        /// Tests one seat placement against the tagged clearance boxes in scope. On the first hit
        /// it increments the counter for that tag.
        /// </summary>
        private sealed class ClearanceCounter
        {
            /// <summary>
            /// Margin added on every side of each bounding box before the exact SatIntersect test.
            /// </summary>
            public double ext;

            public int nBar;

            public int nEntry;

            public int nAisleC;

            public int nVomB;

            public SeatGridScope scope;

            /// <summary>
            /// r holds the seat anchor (x, y, z), a unit direction (ux, uy) and a normal (nx, ny).
            /// </summary>
            internal bool HitsClearance((double x, double y, double z, double ux, double uy, double nx, double ny) r)
            {
                List<(double x, double y)> rect = null;
                IEnumerable<int> candIdx;
                // With a grid, only the entries listed under the anchor point's own cell are
                // tried, and a cell with no entry means no hit. Without a grid, every box is
                // scanned.
                if (scope.wcGrid != null)
                {
                    if (!scope.wcGrid.TryGetValue(scope.CellKey(r.x, r.y), out var lst))
                    {
                        candIdx = Enumerable.Empty<int>();
                    }
                    else
                    {
                        IEnumerable<int> enumerable = lst;
                        candIdx = enumerable;
                    }
                }
                else
                {
                    candIdx = Enumerable.Range(0, scope.wcBB.Count);
                }

                foreach (int wi in candIdx)
                {
                    var (minX, minY, maxX, maxY, local, tag) = scope.wcBB[wi];
                    if (r.x < minX - ext || r.x > maxX + ext || r.y < minY - ext || r.y > maxY + ext)
                    {
                        continue;
                    }

                    // The rectangle is built at most once per call, and only after some box passes
                    // the cheap range test. The arguments move it TouchTol along the normal, take
                    // TouchTol off the half width and 2·TouchTol off the depth, and never let the
                    // depth go below Tol.
                    rect ??= SeatRect(r.x + r.nx * TouchTol, r.y + r.ny * TouchTol, (r.ux, r.uy), (r.nx, r.ny), scope.seatW * 0.5 - TouchTol, Math.Max(scope.seatD - 2.0 * TouchTol, Tol));

                    if (SatIntersect(local, rect))
                    {
                        // Only one counter changes per call. A hit on a polygon tagged outside 1
                        // to 4 still returns true but counts nothing.
                        if (tag == 1)
                        {
                            nBar++;
                        }
                        else if (tag == 2)
                        {
                            nEntry++;
                        }
                        else if (tag == 3)
                        {
                            nAisleC++;
                        }
                        else if (tag == 4)
                        {
                            nVomB++;
                        }

                        return true;
                    }
                }

                return false;
            }
        }

        private sealed class QuadHitTest
        {
            public List<List<(double x, double y)>> quads;

            public SeatGridScope scope;

            /// <summary>
            /// Uses the same rectangle arguments as HitsClearance, but builds the rectangle eagerly
            /// and tests every quad in order. An empty quad list returns false.
            /// </summary>
            internal bool HitsQuad((double x, double y, double z, double ux, double uy, double nx, double ny) r)
            {
                List<(double x, double y)> rect = SeatRect(r.x + r.nx * TouchTol, r.y + r.ny * TouchTol, (r.ux, r.uy), (r.nx, r.ny), scope.seatW * 0.5 - TouchTol, Math.Max(scope.seatD - 2.0 * TouchTol, Tol));
                foreach (List<(double x, double y)> q in quads)
                {
                    if (SatIntersect(q, rect))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private sealed class RingCache
        {
            public Dictionary<int, (List<Point3d> rw, double[] cm, double Ln)> rc;

            public List<List<Point3d>> rings;

            public SeatTierCtx c;

            public double hw;

            /// <summary>
            /// Results are cached by ring index. Out-of-range indices and rings with fewer than 2
            /// points return null and are not cached.
            /// </summary>
            internal (List<Point3d> rw, double[] cm, double Ln)? GetRing(int j)
            {
                if (rc.TryGetValue(j, out (List<Point3d> rw, double[] cm, double Ln) val))
                {
                    return val;
                }

                List<Point3d> rw = ((j >= 0 && j < rings.Count) ? rings[j] : null);
                if (rw == null || rw.Count < 2)
                {
                    return null;
                }

                // cm[k] is the polyline length from the first point to point k, and Ln is the
                // total. For points (0,0), (3,0), (3,4), cm is [0, 3, 7] and Ln is 7.
                double[] cm = new double[rw.Count];
                for (int k = 1; k < rw.Count; k++)
                {
                    cm[k] = cm[k - 1] + rw[k - 1].DistanceTo(rw[k]);
                }

                return rc[j] = (rw, cm, cm[cm.Length - 1]);
            }
        }

        private sealed class RingSpan
        {
            public double totJ;

            public RingCache cache;
        }

        private sealed class OverlapTest
        {
            public (double, double) L;

            public RingSpan span;

            /// <summary>
            /// Closed-interval overlap with TouchTol slack, so intervals that touch or have a gap
            /// up to TouchTol still count. For L = (0, 5), U starting at 5 + TouchTol overlaps.
            /// </summary>
            internal bool Overlaps((double, double) U)
            {
                return U.Item1 <= L.Item2 + TouchTol && U.Item2 >= L.Item1 - TouchTol;
            }
        }

        private sealed class MidShift
        {
            public double lMid;

            public OverlapTest overlap;

            /// <summary>
            /// Both ends move by the same amount, so the width of U is kept. The new midpoint is
            /// what NearArc returns for the old midpoint, with lMid as reference and the ring's
            /// totJ and closed flag.
            /// </summary>
            internal (double, double) Shift((double, double) U)
            {
                double shift = NearArc(0.5 * (U.Item1 + U.Item2), lMid, overlap.span.totJ, overlap.span.cache.c.isClosed) - 0.5 * (U.Item1 + U.Item2);
                return (U.Item1 + shift, U.Item2 + shift);
            }
        }

        private sealed class SeatSpanTest
        {
            public double a0;

            public (List<Point3d> rw, double[] cm, double Ln)? g;

            public RingCache cache;

            /// <summary>
            /// g must have a value, or reading g.Value throws InvalidOperationException. The seat
            /// spans a ± hw around the NearArc position. It must reach more than TouchTol into (lo,
            /// hi) to count, which is stricter than OverlapTest.
            /// </summary>
            internal bool Overlaps((double lo, double hi, double ch, int a) v)
            {
                double a = NearArc(a0, 0.5 * (v.lo + v.hi), g.Value.Ln, cache.c.isClosed);
                return a + cache.hw > v.lo + TouchTol && a - cache.hw < v.hi - TouchTol;
            }
        }

        private static class CachedFuncs
        {
            /// <summary>
            /// Static delegate shared by all instances; it is null until something assigns it.
            /// </summary>
            public static Func<(List<Point3d>, double[], double), double, double, double> ringArcAt;
        }

        private struct VomitoryState
        {
            public Dictionary<int, (double A, double B, double fh, double fv)> vomPts;

            public int iA;

            public (double, double, double, double, double)? g;
        }

        private struct SeatSegmentState
        {
            public List<(double, double, double, double, int, double, double)> segsUp;

            public double ccx;

            public double ccy;

            public double halfW;

            public List<Point3d> ring;

            public int nSeg;

            public bool isClosed;

            public int iA;

            public int iB;

            public bool clipStart;

            public bool clipEnd;

            public List<Point3d> sideRef;

            public bool sideAhead;

            public double seatDepth;

            public int[] satCnt;

            public List<(double, double, double, double, double, double, double)> rects;

            public double z;
        }

        private struct RingGeoState
        {
            public List<Point3d> front;

            public List<List<Point3d>> ringsAll;

            /// <summary>
            /// Keyed by ring index. The tuple has the same shape as RiserState.ringGeo.
            /// </summary>
            public Dictionary<int, (double[] cum, double cx, double cy)> ringGeo;

            public int nRef;

            public int nSeg;
        }

        private struct SeatSizeState
        {
            public SeatTierCtx c;

            public double halfW;

            public double seatD;

            public double reach;

            public double seatW;
        }

        private struct RowBuildState
        {
            public int nTreadsAll;

            public List<Row> rows;

            public double maxRiserStep;

            public List<Point3d> front;

            public List<List<Point3d>> ringsAll;

            public int nRef;

            public int nSeg;

            public List<AisleAxis> tierAisleAxes;

            public bool isClosed;
        }

        private struct RiserState
        {
            public HashSet<int> riserMissJ;

            public int capped;

            public Dictionary<int, (double[] cum, double cx, double cy)> ringGeo;

            /// <summary>
            /// Keyed by int, with a list of (lo, hi) intervals per key.
            /// </summary>
            public Dictionary<int, List<(double lo, double hi)>> userIv;
        }

        private struct RingScratch
        {
            /// <summary>
            /// Single-field structs that bundle one scratch collection each.
            /// </summary>
            public List<Point3d> rr2;
        }

        private struct ArcScratch
        {
            public double[] arcsR2;
        }
    }
}
