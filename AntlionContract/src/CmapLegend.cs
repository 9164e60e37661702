using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// One special-status entry of a LegendScheme: a status the C-map paints outside the graded
    /// gradient, with its own colour plus the label/note drawn in the legend.
    /// </summary>
    public sealed class LegendSpecial
    {
        /// <summary>
        /// Compared by exact, case-sensitive string equality in SpecialColorOf.
        /// </summary>
        public string key = "";          // status string the map compares
        public Color color;
        public string label = "";        // legend heading line
        public string note = "";         // legend body under the heading
    }

    /// <summary>
    /// C-value legend colours: band edges, band colours, labels and special-status entries.
    /// </summary>
    public class LegendScheme
    {
        public bool detail = true;
        /// <summary>
        /// With n edges a scheme needs n + 1 colours; fewer, and high values reuse the last colour.
        /// </summary>
        public List<double> edges = new List<double>();   // interior band boundaries, ascending
        public List<Color> colors = new List<Color>();    // band colours
        public List<string> labels = new List<string>();  // range strings
        public List<LegendSpecial> specials = new List<LegendSpecial>();
        public double range_min;
        public double range_max;
        public double step;
        public Dictionary<string, object> metadata = new Dictionary<string, object>();

        /// <summary>
        /// The default four special-cell presets, order OPEN FRONT EMPTY NA.
        /// </summary>
        public static List<LegendSpecial> DefaultSpecials() => new List<LegendSpecial>
        {
            new LegendSpecial { key = CmapConstants.StatusOpen, color = CmapConstants.Open,
                label = "OPEN - open view", note = "nothing stands in front of this seat, so there is no C-value to grade. An open view is good - no fix needed." },
            new LegendSpecial { key = CmapConstants.StatusFront, color = CmapConstants.Front,
                label = "FRONT - first row", note = "no seated row stands in front of this seat (the first row of a tier, or every row ahead is empty), so there is nothing to grade against. Wire Rail 3D to grade it against the rail." },
            new LegendSpecial { key = CmapConstants.StatusEmpty, color = CmapConstants.Empty,
                label = "EMPTY - no seat here", note = "no seat stands on this tread in this band (a walkway, cross aisle or top passage, or a wheelchair platform row with no value to inherit), so there is no one to grade. Draw seats there in Custom Seat if people should sit on it." },
            new LegendSpecial { key = CmapConstants.StatusNa, color = CmapConstants.Na,
                label = "NA - not measurable", note = "the C-value could not be measured. Check the focus curve and the row geometry around this seat." },
        };

        /// <summary>The two blocked statuses: a seat blocked by the row in front and a seat
        /// blocked by the railing.</summary>
        public static List<LegendSpecial> GradedExtras() => new List<LegendSpecial>
        {
            new LegendSpecial { key = "SEAT_BLOCKED", color = CmapConstants.SeatBlocked,
                label = "BLOCKED - view cut (C<0)", note = "the row in front sits above the sightline, so the focal point is hidden. Raise the riser or lower the front row." },
            new LegendSpecial { key = "RAIL_BLOCKED", color = CmapConstants.RailBlocked,
                label = "RAIL - view cut (C<0)", note = "the railing top sits above the sightline to the focal point. Lower the railing or move it forward." },
        };

        /// <summary>colour of a special key, or null.</summary>
        public Color? SpecialColorOf(string status)
        {
            // The first matching key wins, so a duplicate key later in the list is never used.
            for (int i = 0; i < specials.Count; i++) if (specials[i].key == status) return specials[i].color;
            return null;
        }

        /// <summary>colour assigned to measured C: the first band whose upper edge the c does not reach.</summary>
        public Color ColorOf(double c)
        {
            // With no colours every value paints gray rather than throwing.
            if (colors.Count == 0) return Color.Gray;
            int idx = 0;
            for (int i = 0; i < edges.Count; i++)
            {
                // Written as !(c >= edge) so a NaN c stops at once and takes the lowest band.
                if (!(c >= edges[i])) break;
                // Example: edges 90 and 120 give colour 0 below 90, 1 for 90 up to but not
                // including 120, and 2 from 120 up.
                idx = i + 1;
            }
            // Clamping keeps a short colour list from indexing out of range.
            if (idx >= colors.Count) idx = colors.Count - 1;
            return colors[idx];
        }
    }
}
