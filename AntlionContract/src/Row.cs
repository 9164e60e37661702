using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// One seating row inside a StandSection.
    /// </summary>
    public class Row
    {
        public int index;
        public Point3d nosing_point;
        public Point3d eye_point;
        public Point3d? tread_front_point;
        public double? tread_depth;
        public double? riser_height;
        /// <summary>
        /// The front_barrier_* values are null when the row has no solid barrier in front.
        /// </summary>
        public double? front_barrier_height;
        public double? front_barrier_thickness;
        public double? front_barrier_depth_minus;
        public int? seat_count;
        public string tier_label;
        public double? c_value;
        public double? c_value_with_barrier;
    }
}
