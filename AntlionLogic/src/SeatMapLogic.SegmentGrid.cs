/*
 * Provides geometry helpers for seat-map layout. One tests whether a seat cell overlaps another
 * cell in the same row, and another picks between curve boolean difference and intersection. A
 * uniform XY grid buckets polyline segments so that lookups touch only nearby segments.
 * SegGrid.Build fills the buckets through Range, which also maps any query box to cell indices.
 * AutoTierResult carries the per-tier output lists and counters.
 */
using System;
using System.Collections.Generic;
using Antlion.Contract;
using Rhino.Geometry;

namespace Antlion.Logic
{
    public partial class SeatMapLogic
    {
        private sealed partial class SeatMapRun
        {
            /// <summary>
            /// Checks cell k against every cell listed for the given row, and returns false when
            /// the row has no entry. Each other cell's lateral span is projected onto k's lateral
            /// axis. It counts as overlapping only if that span overlaps k's span by more than tol
            /// and its origin lies within depTol along k's normal.
            /// </summary>
            internal static bool CellsOverlap(
                int k,
                int row,
                Dictionary<int, List<int>> byRow,
                List<(int slot, Point3d o, Vector3d lat, Vector3d nrm, double lat_lo, double lat_hi, double dep_lo, double dep_hi)> cells,
                double tol)
            {
                List<int> rowCells;
                if (!byRow.TryGetValue(row, out rowCells))
                {
                    return false;
                }

                var c = cells[k];
                // The depth tolerance is 2.5 times the larger of k's depth span and
                // Units.L(500.0). For example, a depth span of 0.8 that beats the floor gives
                // depTol = 2.0.
                double depTol = 2.5 * Math.Max(c.dep_hi - c.dep_lo, Units.L(500.0));
                foreach (int other in rowCells)
                {
                    var oc = cells[other];
                    // lo and hi are oc's lateral endpoints measured along c.lat from c.o. They can
                    // come out reversed when the lateral axes face opposite ways, so the Min/Max
                    // below reorders them.
                    double lo = (oc.o + oc.lat * oc.lat_lo - c.o) * c.lat;
                    double hi = (oc.o + oc.lat * oc.lat_hi - c.o) * c.lat;
                    // Overlap is the smaller upper end minus the larger lower end. For example, k
                    // spanning [0,2] and the other cell projecting to [1.5,3] give 0.5, which
                    // counts only if it exceeds tol.
                    if (Math.Min(Math.Max(lo, hi), c.lat_hi)
                        - Math.Max(Math.Min(lo, hi), c.lat_lo) > tol && Math.Abs((oc.o - c.o) * c.nrm) < depTol)
                    {
                        return true;
                    }
                }

                return false;
            }

            internal static Curve[] BooleanRegion(bool intersect, Curve region, Curve d, double tol)
            {
                // False takes the difference of region minus d; true takes their intersection with
                // the same tolerance.
                if (!intersect)
                {
                    return Curve.CreateBooleanDifference(region, d, tol);
                }

                return Curve.CreateBooleanIntersection(region, d, tol);
            }
        }

        /// <summary>
        /// A uniform grid over the polyline's XY bounding box, where each cell lists the indices of
        /// segments whose bounding box touches that cell.
        /// </summary>
        private sealed class SegGrid
        {
            public Polyline Pl;

            public double Ox;

            public double Oy;

            public double Cw;

            public double Ch;

            public int Nx;

            public int Ny;

            public List<int>[] Cells;

            public static SegGrid Build(Curve c)
            {
                Polyline pl;
                // At least 3 points are needed; segCount is the segment count (Count - 1).
                if (c == null || !c.TryGetPolyline(out pl) || pl.Count < 3)
                {
                    return null;
                }
                int segCount = pl.Count - 1;
                BoundingBox boundingBox = pl.BoundingBox;
                // grid side ~ sqrt of the segment count, clamped to [8, 256]
                int side = (int)Math.Sqrt(segCount);
                // For example, 20 segments give a side of 4, which is raised to 8, while 10000
                // segments give 100.
                if (side < 8)
                {
                    side = 8;
                }
                if (side > 256)
                {
                    side = 256;
                }
                // Flooring the extent at 1e-9 keeps a flat bounding box, such as a straight
                // vertical run, from giving a zero cell size that Range would divide by.
                double width = Math.Max(boundingBox.Max.X - boundingBox.Min.X, 1E-09);
                double height = Math.Max(boundingBox.Max.Y - boundingBox.Min.Y, 1E-09);
                SegGrid segGrid = new SegGrid
                {
                    Pl = pl,
                    Ox = boundingBox.Min.X,
                    Oy = boundingBox.Min.Y,
                    Nx = side,
                    Ny = side,
                    Cw = width / side,
                    Ch = height / side,
                    Cells = new List<int>[side * side]
                };
                // Segment i is added to every cell its axis-aligned box covers, so long segments
                // appear in many cells, and cells no segment reaches stay null.
                for (int i = 0; i < segCount; i++)
                {
                    Point3d a = pl[i];
                    Point3d b = pl[i + 1];
                    int x0;
                    int x1;
                    int y0;
                    int y1;
                    segGrid.Range(Math.Min(a.X, b.X), Math.Max(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y), out x0, out x1, out y0, out y1);
                    for (int j = y0; j <= y1; j++)
                    {
                        for (int k = x0; k <= x1; k++)
                        {
                            // Cells are stored row-major, so y selects the row and x the column.
                            int cell = j * segGrid.Nx + k;
                            (segGrid.Cells[cell] ??= new List<int>()).Add(i);
                        }
                    }
                }
                return segGrid;
            }

            /// <summary>
            /// Converts a world-space box into an inclusive range of cell indices, clamped to the
            /// grid. A box lying wholly outside ends with x0 &gt; x1 or y0 &gt; y1, so loops over
            /// the range do nothing.
            /// </summary>
            public void Range(double xmin, double xmax, double ymin, double ymax, out int x0, out int x1, out int y0, out int y1)
            {
                x0 = (int)Math.Floor((xmin - this.Ox) / this.Cw);
                x1 = (int)Math.Floor((xmax - this.Ox) / this.Cw);
                y0 = (int)Math.Floor((ymin - this.Oy) / this.Ch);
                y1 = (int)Math.Floor((ymax - this.Oy) / this.Ch);
                if (x0 < 0)
                {
                    x0 = 0;
                }
                if (y0 < 0)
                {
                    y0 = 0;
                }
                if (x1 > this.Nx - 1)
                {
                    x1 = this.Nx - 1;
                }
                if (y1 > this.Ny - 1)
                {
                    y1 = this.Ny - 1;
                }
            }
        }
    }

    /// <summary>
    /// Plain result holder for one tier; the label starts empty and the lists start empty rather
    /// than null.
    /// </summary>
    public class AutoTierResult
    {
        public string tier_label = "";

        public int tier_index;

        public int row_count;

        public List<Curve> tread_lines = new List<Curve>();

        public List<double> risers = new List<double>();

        public List<double> c_values = new List<double>();

        public double min_c_target;

        public int clamped_min;

        public int clamped_max;

        public int below_min_c;
    }
}
