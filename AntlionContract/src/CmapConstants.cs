using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Antlion.Contract
{
    /// <summary>
    /// C-value map constants - shared by STD-CMAP plan and section components.
    /// </summary>
    public static class CmapConstants
    {
        // Cell status strings - display + metadata
        public const string StatusOk = "OK";
        /// <summary>
        /// POOR is a graded status alongside OK; the legend paints both through the gradient
        /// colours rather than a special entry.
        /// </summary>
        public const string StatusPoor = "POOR";
        // Seat blocked by a front seat's view cut (C < 0). Display + CSV string.
        public const string StatusBlocked = "BLOCKED";
        /// <summary>
        /// OPEN and FRONT carry no C-value; the legend maps them to fixed special colours, not the
        /// gradient.
        /// </summary>
        public const string StatusOpen = "OPEN";
        public const string StatusFront = "FRONT";
        public const string StatusNa = "NA";
        // Seat with no C-value to grade: EMPTY = circulation / walkway / plaza (no seat stands there),
        // NA = a seat that could not be measured. Both are non-seat, no numeric value. Display + CSV.
        public const string StatusEmpty = "EMPTY";

        // ---------------------------------------------------------------
        // Obstacle cause string - WHAT blocked the sight of the focus curve.
        // Display + metadata + CSV string.
        // ---------------------------------------------------------------
        /// <summary>Front seat's view-cut strip blocked this sightline.</summary>
        public const string ObstacleSeat = "SEAT";
        /// <summary>The railing sat in the sightline.</summary>
        public const string ObstacleRail = "RAIL";
        /// <summary>An earlier row blocked this row's sightline.</summary>
        public const string ObstacleRow = "ROW";
        /// <summary>no obstacle - a grade or an OPEN / FRONT state.</summary>
        public const string ObstacleNone = "NONE";
        /// <summary>status has no obstacle (EMPTY / NA).</summary>
        public const string ObstacleNa = "NA";

        // ---------------------------------------------------------------
        // Rail cross-section SOURCE string - what the row's rail contact point comes from.
        // "none" = no rail found.
        // ---------------------------------------------------------------
        public const string RailSourceRld = "RLD rail_curves";
        /// <summary>
        /// These source strings are display text, so changing one changes what the user reads.
        /// </summary>
        public const string RailSourceSrd = "SRD railing_lines + sections H_b,W_b";
        public const string RailSourceNone = "none";

        /// <summary>60mm low-end band width.</summary>
        public static double FifaOnlyLowerMm => Units.L(60);
        /// <summary>
        /// Default gradient lower bound `MIN_C_VALUE` - 90mm.
        /// </summary>
        public static double MinCValueDefault => Units.Norm(90, 3.5);

        /// <summary>Default middle edge `OPTIMAL_C_VALUE` - 120mm.</summary>
        public static double OptimalCValueDefault => Units.Norm(120, 4.75);

        // ---------------------------------------------------------------
        // Legend colours (System.Drawing.Color passthrough, no Eto in Contract).
        // Graded anchors + special cells.
        // ---------------------------------------------------------------
        /// <summary>Graded seat colours, from blocked through red, orange and green to blue.
        /// Available via <see cref="LegendScheme.ColorOf"/>.</summary>
        public static readonly Color SeatBlocked = Color.FromArgb(120, 24, 24);
        /// <summary>
        /// The anchors run from the worst grade to the best; ColorOf picks one of a scheme's colors
        /// list by band edge, not these fields directly.
        /// </summary>
        public static readonly Color SeatRed = Color.FromArgb(214, 62, 48);
        public static readonly Color SeatOrange = Color.FromArgb(240, 152, 46);
        public static readonly Color SeatGreen = Color.FromArgb(58, 160, 84);
        public static readonly Color SeatBlue = Color.FromArgb(58, 124, 196);
        /// <summary>Colour of a seat whose sightline is cut by the railing.</summary>
        public static readonly Color RailBlocked = Color.FromArgb(72, 18, 92);

        /// <summary>Special-cell fills.</summary>
        public static readonly Color Open    = Color.FromArgb(226, 226, 226);  // near-white
        /// <summary>
        /// The four grays step darker from OPEN to NA so neighbouring special cells stay
        /// distinguishable.
        /// </summary>
        public static readonly Color Front   = Color.FromArgb(180, 180, 180);  // light gray
        public static readonly Color Empty   = Color.FromArgb(132, 132, 132);  // mid gray - no seat (walkway / plaza)
        public static readonly Color Na      = Color.FromArgb(84, 84, 84);    // dark gray
    }
}
