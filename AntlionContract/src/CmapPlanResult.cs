using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// One map element per output item, in presentation order.
    /// </summary>
    public class CmapPlanItem
    {
        public int tier;
        public string kind = "";
        /// <summary>
        /// -1 marks items such as whole-tier outlines that belong to no single row.
        /// </summary>
        public int row = -1;                  // row index within the tier, -1 if none
        public string id = "";
        public double c = double.NaN;
        public string status = "";            // display vocabulary: OK POOR BLOCKED OPEN FRONT NA EMPTY
        public string obstacle = "";          // WHAT blocked
        public Curve outer;                   // main outline (closed)
        public List<Curve> holes = new List<Curve>();   // cutout outlines
    }

    /// <summary>
    /// Everything STD-CMAP needs, computed once and shared by the plan components + the section components.
    /// </summary>
    public class CmapPlanData
    {
        public SeatResult srd;
        public int tier_count;
        public List<CmapPlanItem> items = new List<CmapPlanItem>();
        public string producer = "";                                             // producer component id
        public string map_kind = "";
        /// <summary>
        /// min_c and optimal_c are the lower and middle gradient edges, fed by the MinCValueDefault
        /// and OptimalCValueDefault defaults.
        /// </summary>
        public double min_c;                                                     // the gradient anchors
        public double optimal_c;
        public bool gradient;
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
