using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// View limit result - the limit lines drawn for one field.
    /// </summary>
    public class ViewLimitResult
    {
        public string field_type;
        public Plane frame;
        public List<ViewLimitLine> lines = new List<ViewLimitLine>();
    }
}
