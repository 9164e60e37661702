/*
 * Turns text wired into value-list ports into canonical codes or stored values, and holds the
 * option arrays those ports offer. Canon normalises a string by trimming it, upper-casing it and
 * turning spaces and hyphens into underscores. The three-argument overload matches that form
 * against a label array and returns the value at the same index. LabelToInt builds on this to read
 * an integer, and RailSideTopIndex resolves rail side-top labels to an index. Label and value
 * arrays with matching names pair by position.
 */
using System;

namespace Antlion.Contract
{
    /// <summary>Named wire values for value-list ports. Keep option order aligned with the component dropdowns.</summary>
    public static class PortValueLists
    {
        public static string Canon(string s, string[] labels, string[] values)
        {
            string wanted = Canon(s);
            // Labels are canonicalised too, so "a-fixed" matches "A_FIXED" and yields "0" from
            // SeatModeValues; the scan stops at the shorter array, and unmatched input comes back
            // in its canonical form.
            if (labels != null && values != null) for (int i = 0; i < labels.Length && i < values.Length; i++) if (Canon(labels[i]) == wanted) return values[i];
            return wanted;
        }

        public static string Canon(string s)
        {
            // Null, empty or whitespace-only input gives an empty string.
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            string trimmed = s.Trim();
            for (int k = 0; k < trimmed.Length; k++) { char c = trimmed[k]; sb.Append(c == ' ' || c == '-' ? '_' : char.ToUpperInvariant(c)); }
            return sb.ToString();
        }

        public static int LabelToInt(string[] labels, string[] values, string label)
        {
            // "LEFT" against the aisle-side arrays maps to "1", which parses to 1.
            if (int.TryParse(Canon(label, labels, values), out int v)) return v;
            // Needed for negatives: Canon turns "-5" into "_5", which fails to parse, but the raw
            // text parses to -5.
            if (int.TryParse(label, out int direct)) return direct;
            // Anything else falls back to the first stored value, so an unknown vomitory label
            // reads as 1, or 0 when there are no values.
            return values != null && values.Length > 0 && int.TryParse(values[0], out int fallback) ? fallback : 0;
        }

        /// <summary>Index of a <see cref="RailSideTopModes"/> label (case-insensitive); "RAMP" reads as 1 and "STEP" as 0; -1 when empty or unknown.</summary>
        public static int RailSideTopIndex(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return -1;
            for (int i = 0; i < RailSideTopModes.Length; i++) if (string.Equals(s, RailSideTopModes[i], StringComparison.OrdinalIgnoreCase)) return i;
            // The aliases are checked only after the exact labels fail to match.
            if (string.Equals(s, "RAMP", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(s, "STEP", StringComparison.OrdinalIgnoreCase)) return 0;
            return -1;
        }

        public static readonly string[] AxisEndModes = { "Fill both ends", "Fill drop" };

        public static readonly string[] AnalysisCValueModes = { "Standard", "Variable corner" };

        public static readonly string[] CutCombineModes = { "And", "Axis only", "Curve only" };

        /// <summary>Shape codes shared by the cut components and the solver.</summary>
        public static readonly string[] CutOpeningTypes = { "SPAN", "VOM" };

        public static readonly string[] Cut2CombineModes = { "Both", "Axis only", "Curve only" };

        public static readonly string[] CutEndModes = { "EXTEND", "FOLLOW" };

        /// <summary>
        /// RailSideTopIndex returns 0 for the first label and 1 for the second, which the STEP and
        /// RAMP aliases mirror.
        /// </summary>
        public static readonly string[] RailSideTopModes = { "Hold Side H", "Blend to Rear H" };

        /// <summary>
        /// Stair side - which side(s) of the seating the aisle stair sits on. Value = the engine enum.
        /// </summary>
        public static readonly string[] SeatAisleSideLabels = { "BOTH", "LEFT", "RIGHT", "NONE" };
        /// <summary>
        /// Stored as strings so LabelToInt can parse them; their order must match the labels.
        /// </summary>
        public static readonly string[] SeatAisleSideValues = { "0", "1", "2", "3" };

        /// <summary>VOM3D band OPENING - which wall(s) this vom3d band's seats are open to.</summary>
        public static readonly string[] Vom3dBandOpeningLabels = { "BOTH", "LEFT", "RIGHT" };
        public static readonly string[] Vom3dBandOpeningValues = { "0", "1", "2" };

        /// <summary>Wheelchair deck mode.</summary>
        public static readonly string[] BuildWcDeckModeLabels = { "INTEGRAL", "PLATFORM" };
        public static readonly string[] BuildWcDeckModeValues = { "0", "1" };
        /// <summary>Vomitory type.</summary>
        public static readonly string[] VomitoryTypeLabels = { "Basic", "Stepped auto", "Stair", "Ramp" };
        public static readonly string[] VomitoryTypeValues = { "1", "2", "3", "4" };

        public static readonly string[] Vom3dStairSides = { "BOTH", "LEFT", "RIGHT", "NONE" };

        /// <summary>VOM3D band type - "BASIC" (flat) / "STEPPED".</summary>
        public static readonly string[] Vom3dTypeLabels = { "BASIC", "STEPPED" };
        public static readonly string[] Vom3dTypeValues = { "1", "2" };

        public static readonly string[] SeatModeLabels = { "A_FIXED", "B_AUTO" };
        public static readonly string[] SeatModeValues = { "0", "1" };

        public static readonly string[] CmapFocalModes = { "Through corner", "Perpendicular" };

        public static readonly string[] CmapSheetSizes = { "A3", "A4", "A2", "A1" };

        public static readonly string[] CmapLabelModes = { "C only", "C and TR", "None" };

        public static readonly string[] WorkbookActions = { "Connect", "Sign in", "New workbook" };
    }
}
