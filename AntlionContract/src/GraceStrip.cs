using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// One grace strip per surviving span: kind "GLOBAL" or "GRACE".
    /// </summary>
    public class GraceStrip
    {
        public int tier_index;
        public string kind = "GLOBAL";
        public string mode = "EXTEND"; // EXTEND | FOLLOW
        public double ax, ay, dx, dy, sx, sy, dist;
        public double offset;
        /// <summary>
        /// stations, tx and ty are read per surviving station; tx and ty are filled only in FOLLOW
        /// mode.
        /// </summary>
        public List<double> stations = new List<double>();  // offset per surviving station
        // FOLLOW-mode per-station tread normals.
        public List<double> tx = new List<double>();
        public List<double> ty = new List<double>();
        public override string ToString() =>
            $"GraceStrip(tier={tier_index}, {kind}, rings={stations.Count}, off={offset:F0})";
    }
}
