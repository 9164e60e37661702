using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Seat result (SRD) - the whole 2D seating layout as one object: seats, vomitories, aisle
    /// steps, wheelchair spaces, railing lines and cut footprints.
    /// </summary>
    public class SeatResult
    {
        public Stand2DResult stand2d;
        public VomitoryResult vomitory;
        public List<StandSection> sections = new List<StandSection>();
        public Axis axis;
        /// <summary>
        /// seat_planes, seat_tier, seat_row, seat_poor, seat_w and seat_d are parallel lists, one
        /// entry per seat.
        /// </summary>
        public List<Plane> seat_planes = new List<Plane>();
        public List<int> seat_tier = new List<int>();
        public List<int> seat_row = new List<int>();
        public List<bool> seat_poor = new List<bool>();
        public List<double> seat_w = new List<double>();
        public List<double> seat_d = new List<double>();
        /// <summary>
        /// The vom_* lists are parallel to vom_rects, one entry per vomitory rectangle;
        /// vom_edge_kind holds VomEdge codes.
        /// </summary>
        public List<Curve> vom_rects = new List<Curve>();
        public List<int> vom_tier = new List<int>();
        public List<double> vom_shift_mm = new List<double>();
        public List<int> vom_group = new List<int>();
        public List<int> vom_st_row = new List<int>();
        public List<int> vom_end_row = new List<int>();
        public List<List<int>> vom_edge_kind = new List<List<int>>();
        public List<Dictionary<string, object>> vom_descent = new List<Dictionary<string, object>>();
        /// <summary>
        /// The aisle_step_* lists are parallel to aisle_steps, one entry per step outline.
        /// </summary>
        public List<Curve> aisle_steps = new List<Curve>();
        public List<int> aisle_step_tier = new List<int>();
        public List<int> aisle_step_row = new List<int>();
        public List<int> aisle_step_sub = new List<int>();
        public List<int> aisle_step_n = new List<int>();
        public List<SeatAisleAxis> aisle_axes = new List<SeatAisleAxis>();
        public List<Curve> wc_platform_rects = new List<Curve>();
        public List<int> wc_platform_tier = new List<int>();
        public List<Curve> wc_unit_rects = new List<Curve>();
        public List<int> wc_unit_tier = new List<int>();
        /// <summary>
        /// railing_tier and railing_kind are parallel to railing_lines; kinds are CURVE_EDGE,
        /// CUT_EDGE and OPENING_EDGE.
        /// </summary>
        public List<Curve> railing_lines = new List<Curve>();
        public List<int> railing_tier = new List<int>();
        public List<string> railing_kind = new List<string>();
        /// <summary>
        /// The cut_fp_* lists are parallel to cut_footprints, one entry per footprint; kinds are
        /// OPENING and GLOBAL.
        /// </summary>
        public List<Curve> cut_footprints = new List<Curve>();
        public List<int> cut_fp_tier = new List<int>();
        public List<int> cut_fp_row_to = new List<int>();
        public List<string> cut_fp_kind = new List<string>();
        public List<bool> cut_fp_invert = new List<bool>();
        public List<int> cut_fp_split = new List<int>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();

        /// <summary>
        /// A copy whose fields point at the same lists and metadata as this one; callers assign
        /// fresh lists to the fields they change.
        /// </summary>
        public SeatResult ShallowCopy() => (SeatResult)MemberwiseClone();
    }
}
