using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Single tier's computed 2D result. Stand2DResult composes N of these.
    /// </summary>
    public class Stand2DTier
    {
        public int tier_index;
        public List<Curve> seat_curves = new List<Curve>();   // closed polylines per seating row
        // Per-row curves: a removed row r -> seat_curve_pieces[r] == null.
        public List<List<Curve>> seat_curve_pieces;

        // Yes/no signal for callers that don't need the raw nested structure.
        public bool RowRemoved(int r) =>
            seat_curve_pieces != null && r >= 0 && r < seat_curve_pieces.Count
            && seat_curve_pieces[r] == null;

        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }

    /// <summary>
    /// 2D Stand result aggregate. Holds N Stand2DTier entries.
    /// </summary>
    public class Stand2DResult
    {
        public int tier_count;
        public List<Stand2DTier> tiers = new List<Stand2DTier>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
