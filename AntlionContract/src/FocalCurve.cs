using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Focal curve the sightlines aim at, with its origin hints (source_hint, sport_hint,
    /// unit_origin).
    /// </summary>
    public class FocalCurve
    {
        public Curve curve;
        public Dictionary<string, string> metadata = new Dictionary<string, string>();
    }
}
