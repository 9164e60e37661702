using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// One cut for a tier.
    /// </summary>
    public class CutRecord
    {
        public int tier_index;
        public string kind = "GLOBAL";
        /// <summary>
        /// Both ends of each range are printed as from..to, read as inclusive bounds.
        /// </summary>
        public int seg_from, seg_to;          // segment indices
        public int row_from, row_to;          // row bounds
        public override string ToString() =>
            $"CutRecord(tier={tier_index}, seg={seg_from}..{seg_to}, row={row_from}..{row_to}, {kind})";
    }
}
