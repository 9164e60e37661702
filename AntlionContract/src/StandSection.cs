using System.Collections.Generic;
using Rhino.Geometry;

namespace Antlion.Contract
{
    /// <summary>
    /// Stand section (SSD) - one tier's section: rows, eye points, planes and profile.
    /// </summary>
    public class StandSection
    {
        public List<Row> rows = new List<Row>();
        public Plane section_plane;
        public FocalCurve focal_curve;
        /// <summary>
        /// Check IsValid before use; a section that was never erected leaves it unset.
        /// </summary>
        public Plane erected_plane;
        public Transform transform_to_erected;
        public object stand_geometry;
        public double slab_thickness;
        /// <summary>
        /// Null means the section sets no minimum C-value; readers fall back to the default.
        /// </summary>
        public double? min_c_value;
        public Curve closed_profile;
        /// <summary>
        /// String values only (spec_version, producer_component, tier_id, plane_type, ...).
        /// </summary>
        public Dictionary<string, string> metadata = new Dictionary<string, string>();
    }
}
