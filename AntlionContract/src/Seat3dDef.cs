using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// One block definition of the Seat 3D plan.
    /// </summary>
    public class Seat3dDef
    {
        public string kind;     // chair | human
        public string key;
        public List<GeometryBase> geometry = new List<GeometryBase>();
        public Mesh preview;
    }
}
