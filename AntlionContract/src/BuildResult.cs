using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Build 3D result - stand solids + seat planes (+ aisle_steps / tread_z when present).
    /// </summary>
    public class BuildResult
    {
        /// <summary>
        /// The stand_ lists are parallel to stand_breps, and the seat_ lists to seat_planes3d.
        /// </summary>
        public List<Brep> stand_breps = new List<Brep>();
        public List<int> stand_tier = new List<int>();
        public List<bool> stand_solid = new List<bool>();
        public List<Plane> seat_planes3d = new List<Plane>();
        public List<int> seat_tier = new List<int>();
        public List<int> seat_row = new List<int>();
        public List<double> seat_w = new List<double>();
        public List<double> seat_d = new List<double>();

        // Per-tier 3D stair/ramp breps (may be null), aligned 1:1 with stand_breps.
        // Empty list = no per-tier data.
        public List<Brep> aisle_steps3d = new List<Brep>();

        /// <summary>
        /// One inner list of tread heights per tier.
        /// </summary>
        public List<List<double>> tread_z = new List<List<double>>();
        public SeatResult seat_result;
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
