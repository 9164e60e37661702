using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// End data of one trimmed span.
    /// </summary>
    public class CutEndInfo
    {
        public int tier_index;
        /// <summary>
        /// -1 marks a span not tied to an axis point.
        /// </summary>
        public int axis_index = -1;  // -1 = non-axis
        public string kind = "GLOBAL";
        /// <summary>
        /// ring_index, end_points and stubs are parallel, one entry per ring.
        /// </summary>
        public List<int> ring_index = new List<int>();
        public List<Point3d> end_points = new List<Point3d>();   // per ring end point
        public double ax, ay, dx, dy, rx, ry;                    // axis-tier frame
        public List<List<Point3d>> stubs = new List<List<Point3d>>();   // per ring 2-point segments
        public override string ToString() =>
            $"CutEndInfo(tier={tier_index}, axis={axis_index}, {kind}, rings={ring_index.Count})";
    }
}
