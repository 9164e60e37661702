using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Stand body (SBD) - the raw tier solids from Stand 3D; cuts and openings are subtracted
    /// from this.
    /// </summary>
    public class StandResult
    {
        public List<Brep> stand_breps = new List<Brep>();
        public List<Brep> handrail_breps = new List<Brep>();
        /// <summary>
        /// tier_front_z holds one entry per stand_breps solid, in the same order.
        /// </summary>
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
