using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// One viewing-distance line of a sport.
    /// </summary>
    public class ViewLimitLine
    {
        public string sport;
        public string kind;     // OPTIMUM | MAXIMUM | OPTIMUM_CIRCLE
        public string mode;     // CORNER_ARCS | CENTER_CIRCLE
        /// <summary>
        /// The radius in model units (already converted from the table's millimetres).
        /// </summary>
        public double radius_mm;
        public string source;
        public bool applied;
        public bool overridden;
        /// <summary>
        /// Null when the corner-arc envelope is empty.
        /// </summary>
        public Curve curve;
        /// <summary>
        /// -1 = not counted (the line has no curve or no seats were judged).
        /// </summary>
        public int seats_beyond = -1;
    }
}
