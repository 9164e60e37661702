using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// Seat map data (SMD) - zones and seat numbering over a built bowl.
    /// </summary>
    public class SeatMapData
    {
        public BuildResult brd;
        public SeatResult srd;
        public List<SeatMapZone> zones = new List<SeatMapZone>();
        /// <summary>
        /// seat_zone, seat_number and seat_address are index-aligned with brd.seat_planes3d;
        /// -1, -1 and "" mark a seat that is not numbered.
        /// </summary>
        public List<int> seat_zone = new List<int>();
        public List<int> seat_number = new List<int>();
        public List<string> seat_address = new List<string>();
        /// <summary>
        /// The wc_ lists hold one entry per wheelchair unit.
        /// </summary>
        public List<int> wc_zone = new List<int>();
        public List<int> wc_number = new List<int>();
        public List<string> wc_address = new List<string>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
