using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Build 3D result with railings - stand + seats + railing breps.
    /// </summary>
    public class RailResult
    {
        public BuildResult build_result;                                // underlying build result
        public List<Brep> railing_breps = new List<Brep>();             // railing 3D
        /// <summary>
        /// railing_tier and railing_type are read per railing_breps entry.
        /// </summary>
        public List<int> railing_tier = new List<int>();
        public List<string> railing_type = new List<string>();
        public List<Curve> rail_curves = new List<Curve>();
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
