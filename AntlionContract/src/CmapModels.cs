using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Per-(tier, row) point of the cross-section map. Display only, never fed into geometry.
    /// </summary>
    public class CmapSectionRow
    {
        public int tier, row;
        public double tread_depth, riser;       // this row's own tread / riser
        /// <summary>
        /// NaN marks an unmeasured row; compare with double.IsNaN, since NaN equals nothing.
        /// </summary>
        public double c = double.NaN;           // C-value
        public string status = "";              // STD-ANALYSIS-001 status string vocabulary
        public string obstacle = "";            // WHAT blocked the sight - a CmapConstants.Obstacle* string
        public CmapVis vis;
        /// <summary>
        /// Point3d.Unset marks a point the section did not produce; check IsValid before drawing.
        /// </summary>
        public Point3d nosing = Point3d.Unset;
        public Point3d eye = Point3d.Unset;
        public Curve sightline;
        public Point3d rail_pt = Point3d.Unset; // rail contact point
    }

    /// <summary>
    /// One geometry piece of a section frame, drawn flat in that tier's frame.
    /// </summary>
    public class CmapSectionPart
    {
        public int tier;
        public string kind = "";                // RECT_X RECT_Y SOLID_X SOLID_Y RAIL_UND RAIL_TOP HATCH_FILL DOT_DIM
                                                // SHORTEN_DASHED VIEW_BOX DASHED RAILSPACE TREAD RISER
        public CmapVis vis = CmapVis.Hidden;
        public List<Curve> curves = new List<Curve>();
        public string note = "";
    }

    /// <summary>
    /// One single-sided section view, built from a pair of axis rays.
    /// </summary>
    public class CmapSection
    {
        /// <summary>
        /// Indices into the axis rings; axis_count on the sheet bounds them.
        /// </summary>
        public int axis_from, axis_to;                        // ring indices of the ray pair
        public Point3d focal_pt = Point3d.Unset;
        public Point3d field_pt = Point3d.Unset;              // field-side point
        public Curve field_line;
        public double focal_distance;
        public BoundingBox bbox = BoundingBox.Unset;          // the frame's bounding box
        public Curve profile;                                 // the frame's bottom edge
        public List<Curve> profile_tier = new List<Curve>();  // bottom-profile sub-segments, one per tier step
        public List<Curve> profile_hidden = new List<Curve>();// the same sub-segments at the hidden stair height
        public Point3d front_pt = Point3d.Unset;              // first-row nosing in section-builder coordinates
        public List<CmapSectionPart> parts = new List<CmapSectionPart>();       // geometry pieces
        public List<CmapSectionRow> rows = new List<CmapSectionRow>();
        public Plane frame = Plane.Unset;
        public string label = "";
        public Point3d front_pt3d = Point3d.Unset;
    }

    /// <summary>
    /// One cross-section sheet's whole computed result.
    /// </summary>
    public class CmapSectionData
    {
        public int axis_count;        // ring count N
        public bool closed;
        public int tier_count;
        public SeatResult srd;        // the SRD the sheet draws (tread depth, riser, eyes)
        public List<CmapSection> sections = new List<CmapSection>();
        /// <summary>
        /// Unset until the first section box is unioned in.
        /// </summary>
        public BoundingBox bbox_max = BoundingBox.Unset;  // union of all section bboxes
        public Dictionary<string, object> metadata = new Dictionary<string, object>();
    }
}
