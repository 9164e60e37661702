using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Vom 3D result (VMD) - the vomitory solids.
    /// </summary>
    public class Vom3DResult
    {
        /// <summary>
        /// vom_tier, vom_type and vom_part are parallel to vom_breps.
        /// </summary>
        public List<Brep> vom_breps = new List<Brep>();
        public List<int> vom_tier = new List<int>();
        public List<int> vom_type = new List<int>();
        public List<string> vom_part = new List<string>();
        public List<Curve> vom_curves = new List<Curve>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
