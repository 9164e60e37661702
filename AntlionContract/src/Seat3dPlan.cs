using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Seat 3D bake plan - block definitions plus one placed instance per seat.
    /// </summary>
    public class Seat3dPlan
    {
        public List<Seat3dDef> defs = new List<Seat3dDef>();
        /// <summary>
        /// inst_def, inst_xf and inst_addr are parallel: an index into defs, the placement, and
        /// the seat address ("" when there is none).
        /// </summary>
        public List<int> inst_def = new List<int>();
        public List<Transform> inst_xf = new List<Transform>();
        public List<string> inst_addr = new List<string>();
    }
}
