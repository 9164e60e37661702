using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Start line - the front-row start curve, with the arc centres and radii it was built from.
    /// </summary>
    public class StartLine
    {
        public string method;   // OFFSET | OVAL | STADIUM | CUSTOM
        public Curve curve;
        public Plane base_plane;
        public string source;   // field_preset | custom
        /// <summary>
        /// arc_centers and arc_radii are parallel; both are empty when the curve has no arcs.
        /// </summary>
        public List<Point3d> arc_centers = new List<Point3d>();
        public List<double> arc_radii = new List<double>();
    }
}
