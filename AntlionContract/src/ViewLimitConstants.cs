using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// Published viewing-distance limits per sport. Radii are in millimetres; the logic converts
    /// them with Units.L. A sport missing from the table has no sourced limit.
    /// </summary>
    public static class ViewLimitConstants
    {
        /// <summary>
        /// One limit: kind OPTIMUM | MAXIMUM | OPTIMUM_CIRCLE, mode CORNER_ARCS (measured from
        /// the far corners) or CENTER_CIRCLE (measured from the field centre).
        /// </summary>
        public class Entry
        {
            public string kind;
            public string mode;
            public double radius_mm;
            public string source;
        }

        /// <summary>Field types whose outline is a plain rectangle, so its bounding box gives the true corners.</summary>
        public static readonly string[] RectangularFieldTypes =
        {
            "SOCCER", "RUGBY", "AM_FOOTBALL", "BASKETBALL", "TENNIS", "HANDBALL",
        };

        const string Fifa = "FIFA Football Stadiums Technical Recommendations, Fig. 2.3.1";

        static readonly Dictionary<string, Entry[]> Limits = new Dictionary<string, Entry[]>
        {
            ["SOCCER"] = new[]
            {
                new Entry { kind = "OPTIMUM", mode = "CORNER_ARCS", radius_mm = 150000, source = Fifa },
                new Entry { kind = "MAXIMUM", mode = "CORNER_ARCS", radius_mm = 190000, source = Fifa },
                new Entry { kind = "OPTIMUM_CIRCLE", mode = "CENTER_CIRCLE", radius_mm = 90000, source = Fifa },
            },
        };

        /// <summary>
        /// The limits of a sport code (exact match), or an empty array when none is published.
        /// </summary>
        public static Entry[] For(string sport)
            => sport != null && Limits.TryGetValue(sport, out var e) ? e : new Entry[0];
    }
}
