using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// One numbered zone of the seat map.
    /// </summary>
    public class SeatMapZone
    {
        public int tier_index;
        public string tier_name;
        public int zone_number;
        public string zone_label;
        public List<Curve> boundary = new List<Curve>();
        /// <summary>
        /// rows and row_seats are parallel: a row number and the seats counted in that row.
        /// </summary>
        public List<int> rows = new List<int>();
        public List<int> row_seats = new List<int>();
        public int seat_count;
        public int wc_units;
        public Point3d label_point;
    }
}
