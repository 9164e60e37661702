using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// One tier's vomitory structure: the vomitory rectangles with their host seat segment ids
    /// and axis kinds.
    /// </summary>
    public class VomitoryTier
    {
        public int tier_index;
        /// <summary>
        /// seg_indices and seg_axis_types must stay the same length as vomitory_rects.
        /// </summary>
        public List<int> seg_indices = new List<int>();        // parallel to vomitory_rects: host seat segment id
        public List<string> seg_axis_types = new List<string>(); // parallel: axis kind at that segment
        public List<Curve> vomitory_rects = new List<Curve>(); // closed polylines
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }

    /// <summary>
    /// Vomitory result aggregate.
    /// </summary>
    public class VomitoryResult
    {
        public int tier_count;
        public string method;
        public List<VomitoryTier> tiers = new List<VomitoryTier>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
