using System;
using System.Collections.Generic;
using System.Globalization;
using Antlion.Contract;

namespace Antlion.Logic
{
    /// <summary>
    /// What the workbook is supposed to look like.
    ///
    /// The component that writes the template (STD-IO-004) and everything that reads the
    /// workbook back need to agree on the page names and the column order, so the lists
    /// are kept here, in one place.
    /// </summary>
    public static class SheetTemplate
    {
        /// <summary>
        /// Each call to Seed writes this many formula rows, so rows below it get no preview.
        /// </summary>
        public const int PreviewRows = 200;
        public const string TierModeStart = "START_LINE";
        public const string TierModeFocal = "FOCAL";
        public const string TierModePrev = "PREV_TIER";
        /// <summary>
        /// Columns B to E of 12_INPUT_TIER, so the lookup key is tier_label. Index 2 is start_mode,
        /// 3 is start_h and 4 is start_v. Reordering TierColumns breaks every Tier(col, …) call.
        /// </summary>
        private const string TierTable = "'12_INPUT_TIER'!$B:$E";
        private const string SettingTable = "'11_INPUT_SETTINGS'!$A:$B";
        private const string GeoTable = "'_GEO'!$A:$B";

        /// <summary>
        /// One row of 11_INPUT_SETTINGS: the key, its default value, its unit, the smallest
        /// and largest value allowed, and what it is for.
        /// </summary>
        public class SettingKey
        {
            public SettingKey(string key, string value, string unit, string min, string max, string description)
            {
                Key = key;
                Value = value;
                Unit = unit;
                Min = min;
                Max = max;
                Description = description;
            }

            /// <summary>Kept short on purpose - it is printed as the first column.</summary>
            public readonly string Key;

            public readonly string Value;

            /// <summary>In the model's unit. Left blank for the text and TRUE/FALSE rows.</summary>
            public readonly string Unit;

            /// <summary>
            /// Left blank when there is no lower bound. In the model's unit.
            /// </summary>
            public readonly string Min;

            /// <summary>
            /// Left blank when there is no upper bound. In the model's unit.
            /// </summary>
            public readonly string Max;

            public readonly string Description;
        }

        /// <summary>
        /// The array is new on each call. The order here is the order the pages are listed in.
        /// </summary>
        public static IReadOnlyList<string> Pages => new[]
        {
            "00_README",
            "10_INPUT_SECTION",
            "11_INPUT_SETTINGS",
            "12_INPUT_TIER",
            "80_RESULT_ROWS",
            "81_RESULT_SUMMARY",
            "82_RESULT_SEAT",
            "83_RESULT_ZONE",
            "84_RESULT_TREAD",
            "85_RESULT_SECTION",
            "86_RESULT_SECTION_CALC",
            "87_RESULT_SEAT_CVALUE",
            "88_RESULT_SEAT_SUMMARY",
            "89_RESULT_WARNINGS",
            "_SCHEMA",
            "_RUN",
            "_GEO"
        };

        /// <summary>
        /// A length as the string the worksheet is given, in the model's unit.
        /// </summary>
        private static string S(double mm, double inch)
            => Units.Norm(mm, inch).ToString("0.###", CultureInfo.InvariantCulture);

        // A length in the README's worked examples.
        private static string Ex(double mm, double inch) => S(mm, inch);

        /// <summary>
        /// The array is rebuilt on every access, so callers may not keep or change a shared copy.
        /// Each length is converted to the model's unit when it is read.
        /// </summary>
        public static SettingKey[] Settings => new[]
        {
            new SettingKey("eye_horizontal_offset",      S(150,  6),   Units.Label, S(0,0),        S(600,24),
                "How far back from the nosing a seated spectator's eye sits."),
            new SettingKey("eye_vertical_offset",        S(1200, 48),  Units.Label, S(800,32),     S(1600,64),
                "Eye height above the tread, seated spectator."),
            new SettingKey("slab_t",                   S(150,  6),   Units.Label, S(50,2),       S(1000,40),
                "Thickness of the stand slab. Set once here; every downstream component reads it."),
            new SettingKey("min_c_value",              S(90,   3.5), Units.Label, S(0,0),        S(300,12),
                "Smallest acceptable C-value: 60 mm tolerable, 90 mm good, 120 mm excellent (2-1/4 / 3-1/2 / 4-3/4 in)."),
            new SettingKey("c_value_mode",           "STANDARD", "",  "", "",
                "STANDARD or VARIABLE_CORNER. VARIABLE_CORNER allows for the longer sightline at the corners."),
            new SettingKey("wheelchair_merge",       "FALSE", "",  "", "",
                "TRUE merges the top two rows of every accessible tier into one concourse-level platform."),
            new SettingKey("wheelchair_eye_vertical_offset",  S(1150, 45), Units.Label, S(800,32), S(1600,64),
                "Eye height above the platform for a wheelchair user. 1150 mm follows EN 13200-1, measured from the floor."),
            new SettingKey("wheelchair_eye_horizontal_offset",           "-1",  Units.Label,  "",           "",
                "How far back from the nosing a wheelchair user's eye sits. -1 uses the same value as a seated spectator."),
        };

        /// <summary>
        /// The older names a setting may still be stored under.
        /// </summary>
        public static IEnumerable<string> LegacyOf(string key)
        {
            // This is a reverse lookup. Several old names may map to one current name, so zero or
            // more keys are returned, matched case-insensitively.
            foreach (var pair in LegacyKeys)
                if (string.Equals(pair.Value, key, StringComparison.OrdinalIgnoreCase))
                    yield return pair.Key;
        }

        /// <summary>
        /// The sheet's own default for a setting, or the fallback when the key is unknown or
        /// its default does not read as a number.
        /// </summary>
        public static double DefaultOf(string key, double fallback)
        {
            // Only the first matching key counts. A text default such as STANDARD or FALSE does
            // not parse, so the fallback is returned. The -1 of wheelchair_eye_horizontal_offset
            // parses and is returned as -1.
            foreach (var k in Settings)
                if (k.Key == key
                    && double.TryParse(k.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return d;

            return fallback;
        }

        /// VLOOKUP of a key on the settings page, with a fallback when the key is missing.
        private static string Setting(string key, string fallback)
            => $"IFERROR(VLOOKUP(\"{key}\",{SettingTable},2,FALSE),{fallback})";

        /// VLOOKUP of the row's tier_label on the tier page; {0} is the sheet row, filled in
        /// with string.Format.
        private static string Tier(int col, string fallback)
            => $"IFERROR(VLOOKUP($C{{0}},{TierTable},{col},FALSE),{fallback})";

        /// <summary>
        /// A value from the hidden _GEO page. Blank until a geometry component has written it,
        /// so the previews that need it stay blank too.
        /// </summary>
        private static string Geo(string key)
            => $"IFERROR(VLOOKUP(\"{key}\",{GeoTable},2,FALSE),\"\")";

        /// <summary>
        /// How far the eye is shifted by the barrier in front of the tier: 0 when no barrier
        /// column is filled in, otherwise the solid_thickness of tier 0 (or of the first tier
        /// row), or 150 mm / 6 in when no thickness is given.
        /// </summary>
        private static string TreadShift()
        {
            // A barrier is in use once any of its number columns holds a number, or
            // wheelchair_row holds anything below its header.
            const string untilKnown = "OR(COUNT('12_INPUT_TIER'!$F:$F)>0,COUNT('12_INPUT_TIER'!$G:$G)>0,COUNT('12_INPUT_TIER'!$H:$H)>0,COUNTA('12_INPUT_TIER'!$I:$I)>1)";

            // Column 7 of A:G is G, solid_thickness, looked up on the row whose tier_index is 0.
            // When there is no such row, the first data row (row 2) is used. N() turns a blank or
            // text result into 0.
            const string firstExtra = "N(IFERROR(VLOOKUP(0,'12_INPUT_TIER'!$A:$G,7,FALSE),INDEX('12_INPUT_TIER'!$G:$G,2)))";

            // The barrier is in use but no thickness is given anywhere, so the fixed 150 mm / 6 in
            // is used instead.
            return $"IF({untilKnown}," +
                   $"IF(COUNT('12_INPUT_TIER'!$G:$G)=0,{S(150, 6)},{firstExtra}),0)";
        }
        
        /// <summary>
        /// The preview formulas for sheet row r: nothing under A to D, then the eye's distance,
        /// the eye's height, the C-value and its status. Every one stays blank until the row
        /// has a tread depth.
        /// </summary>
        private static List<string> PreviewFormulas(int r)
        {
            // On the first sheet row (r = 2), p is the header row. Its tier_label differs from any
            // data row, so the first step always takes the new-tier branch.
            int p = r - 1; // the row above, where the previous tier's last step is

            // Every branch below asks about start_mode, so it is looked up once.
            string mode = string.Format(Tier(2, "\"" + TierModeStart + "\""), r);
            // Missing start_h or start_v falls back to 0, so a tier with no row on 12_INPUT_TIER
            // is placed as if at 0,0 of its mode.
            string horizontal = string.Format(Tier(3, "0"), r);
            string vertical = string.Format(Tier(4, "0"), r);
            string eyeH = Setting("eye_horizontal_offset", S(150, 6));
            string eyeV = Setting("eye_vertical_offset", S(1200, 48));
            string minC = Setting("min_c_value", S(90, 3.5));
            // Both _GEO values are blank until a geometry component writes them. In that case only
            // the START_LINE branch goes blank, and FOCAL and PREV_TIER still compute.
            string focalDistance = Geo("anchor_d");
            string pitchOffset = Geo("anchor_v");
            string treadShift = TreadShift();

            // IFS, not nested IFs: a new mode is a new branch. The ELSE is
            // TRUE so START_LINE stays the default a blank cell means.
            string colD = "=IF($A" + r + "=\"\",\"\",IF($C" + r + "<>$C" + p + ","
                + "IFS(UPPER(" + mode + ")=\"" + TierModePrev + "\",IF($E" + p + "=\"\",\"\",$E" + p + "+" + horizontal + "+$A" + r + "),"
                + "UPPER(" + mode + ")=\"" + TierModeFocal + "\"," + horizontal + "+$A" + r + "-" + eyeH + "+" + treadShift + ","
                + "TRUE,IF(" + focalDistance + "=\"\",\"\"," + focalDistance + "+" + horizontal + "+$A" + r + "-" + eyeH + "+" + treadShift + ")),"
                + "IF($E" + p + "=\"\",\"\",$E" + p + "+$A" + r + ")))"; // same tier: the eye sits $A further back than the one above

            // Same tier: the eye rises by the riser of the row above, N($B p), so a blank riser
            // adds 0 instead of an error.
            string colE = "=IF($A" + r + "=\"\",\"\",IF($C" + r + "<>$C" + p + ","
                + "IFS(UPPER(" + mode + ")=\"" + TierModePrev + "\",IF($F" + p + "=\"\",\"\",$F" + p + "+" + vertical + "),"
                + "UPPER(" + mode + ")=\"" + TierModeFocal + "\"," + vertical + "+" + eyeV + ","
                + "TRUE,IF(" + pitchOffset + "=\"\",\"\"," + pitchOffset + "+" + vertical + "+" + eyeV + ")),"
                + "IF($F" + p + "=\"\",\"\",$F" + p + "+N($B" + p + "))))";

            // One number per row: where the spectator's head clears over whoever watches
            // from behind. The last row has nobody behind it, so it gets "", not zero -
            // zero would mean "their head is exactly level with yours", which is a real measurement.
            string colG = "=IF(OR($A" + r + "=\"\",$B" + r + "=\"\",$E" + r + "=\"\",$A" + (r + 1) + "=\"\",$C" + (r + 1) + "<>$C" + r + "),\"\","
                + "$E" + r + "*($B" + r + "+$F" + r + ")/($E" + r + "+$A" + (r + 1) + ")-$F" + r + ")";

            // The double minus turns a setting stored as text into a number. Without it, the
            // comparison would set a number against text and the status could come out wrong.
            string colH = "=IF($G" + r + "=\"\",\"\",IF($G" + r + ">=--(" + minC + "),\"OK\",\"POOR\"))";

            // The first four cells are left empty so the user's input columns A to D stay free for
            // typing. The four formulas then land in E to H, matching SectionHeaders.
            return new List<string> { "", "", "", "", colD, colE, colG, colH };
        }

        /// <summary>
        /// A new workbook: the README, the input pages with their headers, the preview
        /// formulas, the settings with their defaults, and the _SCHEMA page.
        /// </summary>
        public static List<ResultBlock> Seed(string projectId, string pluginVersion)
        {
            var blocks = new List<ResultBlock>();

            // 00_README is for a person who has never seen the tool, which the column pages are not.
            // It is written whole, every time, and never read back.
            var readme = new ResultBlock
            {
                page = "00_README", anchor = "", producer = "STD-IO-004",
                headers = new List<string> { "Antlion workbook" }
            };
            // Every README line is a one-cell row under the single header.
            void R(string t) => readme.rows.Add(new List<string> { t });

            R("");
            // The time is taken when Seed runs, so two seeds of the same project differ here and
            // in created_utc.
            R($"Created  {DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC" +
              $"   ·   schema {"1.5"}   ·   plugin {pluginVersion}   ·   project {projectId}");
            R("");
            R("WHO OWNS WHAT");
            R("  10-series pages are yours. Antlion writes them once, when this workbook is created, and never again.");
            R("  80-series pages belong to Antlion. They are cleared and rewritten whenever the results change - do not keep notes there.");
            R("  Columns you add to a 10-series page are ignored on read and never touched on write.");
            R("");
            R("HOW THE ROUND TRIP WORKS");
            R("  1. Fill in 10_INPUT_SECTION and 11_INPUT_SETTINGS.");
            R("  2. Press the Table In button in Grasshopper. Values are read by column name, not by cell.");
            R("  3. Press the Table Out button. Results land in the 80-series pages.");
            R("  4. To carry a result back, copy the first three columns of 80_RESULT_ROWS into 10_INPUT_SECTION");
            R("     and edit them there. Those three - tread depth, riser height, tier label - are the input;");
            R("     the c-values next to them are results and are recalculated, so there is nothing to carry back.");
            R("");
            R("10_INPUT_SECTION  -  one row per step of the stand, front to back");
            R($"  tread_depth                required   {Units.Label,-4}Depth of the step. Usual range 800 - 1000 mm (32 - 40 in).");
            R($"  riser_height               required   {Units.Label,-4}Height of the step. Usual range 300 - 540 mm (12 - 21 in).");
            R("  tier_label                 optional   -    Free text, e.g. Lower. Changing it starts a new tier.");
            R("                                             Fill it on every row of that tier - a blank row after a");
            R("                                             label counts as a change and starts a new, unnamed tier.");
            R("  seat_count                 optional   -    Seats on this row, if you want it recorded.");
            R("  row_index                  optional   -    Leave it empty. The order of the rows is the order of");
            R("                                             the steps. Fill it in only if you want to sort the sheet");
            R("                                             and keep the original numbering.");
            R("  Barriers are not set here - they belong to the tier. See 12_INPUT_TIER.");
            R("  The columns to the right of the blank one are a preview the sheet works out as you type.");
            R("  Antlion never reads them - the real numbers are in 80_RESULT_ROWS.");
            R("");
            R("12_INPUT_TIER  -  one row per tier, where its first step sits");
            R("  tier_index                 required   -    0 for the first tier, then 1, 2 ...");
            R($"  start_mode                 required   -    {TierModeStart} = measured from the start line, where the");
            R("                                                          stand begins. 0,0 puts the first step right");
            R($"                                                          on it. The default for the first tier (tier_index 0).");
            R($"                                             {TierModeFocal}      = measured from the focal point.");
            R($"                                             {TierModePrev}  = measured from the outer end of the last tread of");
            R("                                                          the tier below - the edge away from the field, on");
            R("                                                          that tread's top surface. The default for every later tier.");
            R($"                                             The first tier (tier_index 0) cannot be {TierModePrev}.");
            R($"  start_h                    required   {Units.Label,-4}Horizontal distance, positive away from the pitch.");
            R($"  start_v                    required   {Units.Label,-4}Vertical distance, positive up.");
            R("  tier_label                 optional   -    Must match the tier_label used in 10_INPUT_SECTION.");
            R("  The preview columns need the focal-to-start-line distance for START_LINE tiers. It arrives on the");
            R("  hidden _GEO page - wire the field, focal point and start line into Google Workbook or Excel Workbook");
            R("  and press Run, or press Table Out once. Until then those previews stay blank.");
            R("");
            R("  The rest of the row is the barrier in front of that tier - the same settings as the");
            R("  Section Plus component, one column per port. Leave a cell empty to keep the component default;");
            R("  empty is not zero.");
            R($"  solid_height               optional   {Units.Label,-4}Height of the solid barrier above the front tread.");
            R($"  solid_thickness            optional   {Units.Label,-4}Thickness of the solid barrier.");
            R($"  solid_depth_minus          optional   {Units.Label,-4}How far the barrier drops below the front tread.");
            R("  wheelchair_row             optional   -    TRUE marks the top row of this tier as the wheelchair row.");
            // The units for the text part of the example are picked once, from the current unit
            // system. The numbers go through Ex, so they follow the same conversion as the
            // settings.
            R("  Example - a lower tier starting on the start line " + Ex(600, 24) + " below field level, then an upper tier " + (Units.IsImperial(Units.System) ? "26 ft" : "8 m"));
            R("  back and " + (Units.IsImperial(Units.System) ? "30 ft" : "9 m") + " above the last step of the lower one:");
            // The padding widths keep the columns of the example aligned under the tier headings.
            R($"      0   {TierModeStart}{Ex(0, 0),7}{Ex(-600, -24),7}    Lower");
            R($"      1   {TierModePrev}{Ex(8000, 312),8}{Ex(9000, 360),7}    Upper");
            R("");
            R("11_INPUT_SETTINGS  -  one row per setting, looked up by the key column");
            R("  Each row carries its unit, default and allowed range. Change the value column only.");
            R("  min_c_value is the C-value the stand is designed for. It travels with the section, so Section analysis,");
            R("  C-value Seat and C-value Tread judge against it unless their own Min C is set.");
            R("");
            R("READING THE 80-SERIES PAGES");
            R("  80_RESULT_ROWS   c_value on row n is the clearance over the heads of row n, as seen from row n+1.");
            R("                   The last row has nobody behind it, so it has no value.");
            R("  84, 85, 87       c_value on a row is what the spectator in that row sees - the other way round from 80.");
            R("  min_c_value      The pass mark that row was judged against. A merged bowl can mix stands designed");
            R("                   for different values, so it is written on every row.");
            R("  part             Which input the stand came from, counted in the order the stands were assembled");
            R("                   or merged. stand_section numbers the tiers inside that bowl.");
            R("  seat_id          The same key on 82 (address, position) and 87 (C-value): match them to put a seat's");
            R("                   address next to its C-value.");
            R("  88_RESULT_SEAT_SUMMARY   One line per stand section plus a total - seats, wheelchair spaces and how");
            R("                   many are blocked, below the pass mark, above it and above the optimal value.");
            R("");
            R("RULES");
            R("  Antlion reads values only. The only formulas it writes are the preview columns of 10_INPUT_SECTION,");
            R("  and it never reads them back.");
            R("  Row order does not matter. Column order does not matter. Column names do.");
            R("  Blank is not zero. Leave a cell empty and Antlion treats it as not given.");
            // Only the headers and the preview formulas are written. The input cells under A to C
            // start empty.
            ResultBlock section = new ResultBlock { page = "10_INPUT_SECTION", anchor = "", producer = "STD-IO-004", headers = new List<string>() };
            section.headers.AddRange(SectionHeaders);
            // Sheet row 1 holds the headers, so formulas start on row 2, and row r refers to r − 1
            // and r + 1.
            for (int r = 2; r < 202; r++) // PreviewRows rows of formulas, sheet rows 2 to 201
                section.rows.Add(PreviewFormulas(r));

            // Blocks are added in the order README, section, tier, settings, _SCHEMA, which is not
            // the order of Pages.
            blocks.Add(readme);
            blocks.Add(section);

            var tier = new ResultBlock
            {
                page = "12_INPUT_TIER", anchor = "", producer = "STD-IO-004",
                headers = new List<string>(TierColumns)
            };
            // 12_INPUT_TIER is written with headers only. The user adds the tier rows.
            blocks.Add(tier);

            // The setting's unit and allowed range travel with it, so Section analysis,
            // C-value Seat and C-value Tread all judge against the same MinC if the user edits
            // the sheet - there is only one value to get wrong.
            var settings = new ResultBlock
            {
                page = "11_INPUT_SETTINGS", anchor = "", producer = "STD-IO-004",
                headers = new List<string> { "key", "value", "unit", "default", "min", "max", "description" }
            };
            // The value is written twice, into value and into default, so the default column keeps
            // the starting value after the user edits value.
            foreach (var k in Settings)
                settings.rows.Add(new List<string> { k.Key, k.Value, k.Unit, k.Value, k.Min, k.Max, k.Description });
            blocks.Add(settings);
            ResultBlock s = new ResultBlock { page = "_SCHEMA", anchor = "", producer = "STD-IO-004", headers = new List<string> { "key", "value" } };
            // This schema string must match the one printed in the README's Created line.
            s.rows.Add(new List<string> { "schema_version", "1.5" });
            s.rows.Add(new List<string> { "project_id", projectId });
            s.rows.Add(new List<string> { "plugin_version", pluginVersion });
            s.rows.Add(new List<string> { "created_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) });
            s.rows.Add(new List<string> { "input_section_page", "10_INPUT_SECTION" });
            s.rows.Add(new List<string> { "input_settings_page", "11_INPUT_SETTINGS" });
            s.rows.Add(new List<string> { "input_tier_page", "12_INPUT_TIER" });
            s.rows.Add(new List<string> { "writer_component", "STD-IO-006" });
            s.rows.Add(new List<string> { "reader_component", "STD-IO-005" });
            s.rows.Add(new List<string> { "creator_component", "STD-IO-004" });
            blocks.Add(s);

            return blocks;
        }

        /// <summary>
        /// The columns 10_INPUT_SECTION must have, and the one it may have.
        /// </summary>
        public static readonly string[] SectionRequired = { "tread_depth", "riser_height" };
        /// <summary>
        /// tier_label is the only optional column checked. The preview columns are never read back.
        /// </summary>
        public static readonly string[] SectionOptional = { "tier_label" };

        /// <summary>
        /// 10_INPUT_SECTION's columns: the three inputs, a blank column, then the preview
        /// columns, which Antlion never reads back.
        /// </summary>
        public static readonly string[] SectionHeaders =
        {
            "tread_depth", "riser_height", "tier_label", "",
            "D_eye", "R_eye", "c_preview", "preview_status"
        };

        /// <summary>
        /// Old setting names, still accepted in a sheet written under them. Key: what the
        /// setting was called. Value: what it is called now.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> LegacyKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["wc_merge"] = "wheelchair_merge",
            ["wc_eye_vertical_offset"] = "wheelchair_eye_vertical_offset",
            ["wc_eye_horizontal_offset"] = "wheelchair_eye_horizontal_offset",
            ["wc_row"] = "wheelchair_row"
        };

        /// <summary>
        /// 12_INPUT_TIER's columns, in order. <c>tier_index</c> orders them; <c>start_mode</c> says what
        /// the two distances are measured from. The rest of the row is the barrier in front of the tier.
        /// </summary>
        public static readonly string[] TierColumns =
        {
            "tier_index", "tier_label", "start_mode", "start_h", "start_v",
            "solid_height", "solid_thickness", "solid_depth_minus", "wheelchair_row"
        };
    }
}
