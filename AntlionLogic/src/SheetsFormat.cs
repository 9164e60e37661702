/*
 * Turns a workbook's map of sheet names to sheet ids into Sheets API batchUpdate request objects,
 * serialized as JSON and joined with commas. The requests set frozen rows, background bands, bold
 * headers, column widths, warning-only protection, conditional colours for the words "OK" and
 * "POOR", and list dropdowns. Every builder collects request strings from small private helpers.
 * Each helper serializes an anonymous object through one shared options instance that drops null
 * properties. The caller gets a bare comma-separated list with no brackets around it. Colours are
 * held as "r,g,b" strings with parts from 0 to 1; Col turns them into API colour objects and Hex
 * turns them into ARGB hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Antlion.Contract;

namespace Antlion.Logic
{
    public static class SheetsFormat
    {
        /// <summary>
        /// Col and Hex both split these strings on commas and parse each part with invariant
        /// culture. Keep the period as the decimal mark and keep at least three parts, or parsing
        /// or indexing will throw.
        /// </summary>
        private const string InputBg = "1,0.976,0.882";
        private const string InputHead = "1,0.878,0.510";
        private const string CodeBg = "0.945,0.953,0.957";
        private const string CodeHead = "0.855,0.863,0.878";
        private const string RefBg = "0.910,0.941,0.996";
        private const string RefHead = "0.682,0.796,0.980";
        private const string OkText = "0.094,0.502,0.220";
        private const string PoorText = "0.773,0.133,0.122";
        /// <summary>
        /// Fills and column dropdowns use this as an end-exclusive row index, so they cover rows 1
        /// to 999.
        /// </summary>
        private const int Rows = 1000;

        /// <summary>
        /// Dropping nulls lets RowStamp omit horizontalAlignment entirely when a row is not
        /// centred.
        /// </summary>
        private static readonly JsonSerializerOptions Opt = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        /// <summary>
        /// The tier sheet's column dropdown and the wheelchair_merge settings cell share these
        /// options.
        /// </summary>
        private static readonly string[] TrueFalse = new[] { "TRUE", "FALSE" };

        // ARGB hex forms of the colour bands.
        internal static string HexInputBg => Hex(InputBg);
        internal static string HexInputHead => Hex(InputHead);
        internal static string HexCodeBg => Hex(CodeBg);
        internal static string HexCodeHead => Hex(CodeHead);
        internal static string HexRefBg => Hex(RefBg);
        internal static string HexRefHead => Hex(RefHead);
        internal static string HexOkText => Hex(OkText);
        internal static string HexPoorText => Hex(PoorText);

        private static string Hex(string rgb)
        {
            // Scales a 0-1 part to 0-255 and rounds it with Math.Round's default to-even midpoint
            // rule. For example, 0.976 * 255 = 248.88, which rounds to 249 (F9).
            static int C(string s)
                => (int)Math.Round(
                    double.Parse(s, CultureInfo.InvariantCulture) * 255);
            var p = rgb.Split(',');
            // Puts an opaque alpha byte in front. "1,0.976,0.882" becomes FF, FF, F9, E1, giving
            // "FFFFF9E1".
            return $"FF{C(p[0]):X2}{C(p[1]):X2}{C(p[2]):X2}";
        }

        /// <summary>
        /// Exposes SettingRow to the rest of the assembly, so other code uses the same row
        /// numbering as the dropdowns.
        /// </summary>
        internal static int SettingRowOf(string key) => SettingRow(key);

        /// <summary>
        /// The sizing/format/rule requests for every known sheet the workbook
        /// carries, keyed by sheet name to sheet id. Colour rides in as 0-1 RGB.
        /// </summary>
        public static string BuildRequests(IReadOnlyDictionary<string, int> sheetIds)
        {
            // The API applies requests in list order, so a later fill overrides an earlier fill
            // wherever their ranges overlap.
            var reqs = new List<string>();

            // Each block runs only when its sheet name is in the map; a missing sheet is skipped
            // silently.
            if (sheetIds.TryGetValue("10_INPUT_SECTION", out int s))
            {
                reqs.Add(Freeze(s, FrozenRowsOf("10_INPUT_SECTION")));
                // Fills start at row 1 so the header row keeps its own colour. Column ranges are
                // end-exclusive: columns 0-2 take the input colour and 4-7 the reference colour.
                // Column 3 gets no fill here and only the 30px width set below.
                reqs.Add(Fill(s, 1, Rows, 0, 3, InputBg));
                reqs.Add(Fill(s, 1, Rows, 4, 8, RefBg));
                reqs.Add(Header(s, 0, 3, InputHead));
                reqs.Add(Header(s, 4, 8, RefHead));
                reqs.Add(Width(s, 0, 3, 100));
                reqs.Add(Width(s, 3, 4, 30));
                reqs.Add(Width(s, 4, 8, 105));
            }
            if (sheetIds.TryGetValue("12_INPUT_TIER", out int t))
            {
                reqs.Add(Freeze(t, FrozenRowsOf("12_INPUT_TIER")));
                // The value 26 covers columns A through Z.
                reqs.Add(Fill(t, 1, Rows, 0, 26, InputBg));
                reqs.Add(Header(t, 0, 26, InputHead));
                reqs.Add(Width(t, 0, 9, 118));
            }
            if (sheetIds.TryGetValue("11_INPUT_SETTINGS", out int g))
            {
                reqs.Add(Freeze(g, FrozenRowsOf("11_INPUT_SETTINGS")));
                reqs.Add(Fill(g, 1, Rows, 0, 26, RefBg));
                // This is added after the reference fill of columns 0-25, so column B (index 1)
                // ends up with the input colour.
                reqs.Add(Fill(g, 1, Rows, 1, 2, InputBg));
                reqs.Add(Header(g, 0, 26, RefHead));
                reqs.Add(Width(g, 0, 1, 190));
                reqs.Add(Width(g, 1, 6, 90));
                reqs.Add(Width(g, 6, 7, 470));
            }
            if (sheetIds.TryGetValue("00_README", out int r))
            {
                // Unlike the input sheets, the README fill starts at row 0, and no frozen-row
                // request is issued for it.
                reqs.Add(Fill(r, 0, Rows, 0, 26, CodeBg));
                reqs.Add(AutoWidth(r));
                reqs.Add(Protect(r, "00_README"));
            }
            foreach (var kv in sheetIds)
            {
                // Any sheet whose name starts with "8" gets the default freeze, the protection and
                // the two verdict rules. FrozenRowsOf then decides how many rows to freeze.
                if (kv.Key.StartsWith("8"))
                {
                    reqs.Add(ResultPageStaticRequests(kv.Value, kv.Key));
                }
            }

            // Inputs: free text with two verdict words the conditional rules colour.
            if (sheetIds.TryGetValue("10_INPUT_SECTION", out int adv))
            {
                // With index -1, TextRule inserts each rule at position 0, so the POOR rule ends
                // up above OK. They match different exact texts, so their order does not change
                // the result.
                reqs.Add(TextRule(adv, -1, "OK", OkText));
                reqs.Add(TextRule(adv, -1, "POOR", PoorText));
            }
            if (sheetIds.TryGetValue("12_INPUT_TIER", out int tier))
            {
                // Columns C (index 2) and I (index 8) get list dropdowns on rows 1 to 999.
                reqs.Add(Dropdown(tier, 2, new[] { "START_LINE", "FOCAL", "PREV_TIER" }));
                reqs.Add(Dropdown(tier, 8, TrueFalse));
            }
            // INPUT_SETTINGS: list dropdowns on the c_value_mode and
            // wheelchair_merge value cells (column B).
            if (sheetIds.TryGetValue("11_INPUT_SETTINGS", out int gsheet))
            {
                int cvrow = SettingRow("c_value_mode");
                // SettingRow returns -1 for a key that is not in the template, and then no
                // dropdown is requested.
                if (cvrow > 0)
                {
                    // Each allowed mode is passed through PortValueLists.Canon before it becomes a
                    // dropdown option.
                    var canonical = Array.ConvertAll(
                        PortValueLists.AnalysisCValueModes,
                        v => PortValueLists.Canon(v));
                    reqs.Add(DropdownCell(gsheet, cvrow, 1, canonical));
                }
                int wcrow = SettingRow("wheelchair_merge");
                if (wcrow > 0)
                {
                    reqs.Add(DropdownCell(gsheet, wcrow, 1, TrueFalse));
                }
            }
            // A map with none of the known names and no "8" names gives an empty string.
            return string.Join(",", reqs);
        }

        /// <summary>
        /// Find the 0-based cell-row index of a settings key in the
        /// INPUT_SETTINGS Settings table.
        /// </summary>
        private static int SettingRow(string key)
        {
            // Linear scan over the template order; if a key appears twice, the first match wins.
            for (int j = 0; j < SheetTemplate.Settings.Length; j++)
            {
                if (SheetTemplate.Settings[j].Key == key)
                {
                    // For example, the key at Settings[0] maps to row 1, directly under the
                    // header.
                    return j + 1; // +1 for the header row at index 0
                }
            }
            return -1; // not found
        }

        /// <summary>The static result-page requests (freeze, write-protect, verdict colours).</summary>
        public static string ResultPageStaticRequests(
            int sheetId,
            string page,
            bool needFreeze = true,
            bool needProtect = true,
            int okIndex = -1,
            int poorIndex = -1)
        {
            var reqs = new List<string>();
            if (needFreeze)
            {
                // Freeze and protection can be turned off separately, but both text rules are
                // always emitted.
                reqs.Add(Freeze(sheetId, FrozenRowsOf(page)));
            }
            if (needProtect)
            {
                reqs.Add(Protect(sheetId, page));
            }
            // A negative index inserts a new rule at the top of the sheet's rule list. A
            // non-negative index replaces the rule already at that position.
            reqs.Add(TextRule(sheetId, okIndex, "OK", OkText));
            reqs.Add(TextRule(sheetId, poorIndex, "POOR", PoorText));
            return string.Join(",", reqs);
        }

        /// <summary>
        /// The requests for the dumped grid: clear the sheet's prior format and
        /// merges, stamp each marked row in the header colour (banners centred and
        /// merged across their filled spans), then autofit the used columns.
        /// </summary>
        public static string ResultPageWriteRequests(int sheetId, string page, List<List<string>> grid)
        {
            // The width comes from SheetGrid.WidthOf with a floor of 1, so an empty grid still
            // yields non-empty stamp and autofit ranges.
            int width = Math.Max(SheetGrid.WidthOf(grid), 1);
            var reqs = new List<string>
            {
                ResetFormat(sheetId),
                UnmergeAll(sheetId),
            };
            // SheetGrid assigns one role per row. The loop walks that roles array and reads
            // grid[row] only for banner rows.
            SheetGrid.RowRole[] roles = SheetGrid.RowRolesOf(page, grid);
            for (int row = 0; row < roles.Length; row++)
            {
                if (roles[row] == SheetGrid.RowRole.Body)
                {
                    // Body rows get no request, so they keep the formatting just cleared.
                    continue;
                }
                // Every non-body row gets the header band colour and bold text across columns 0 to
                // width-1; only banner rows are also centred.
                reqs.Add(
                    RowStamp(
                        sheetId,
                        row,
                        width,
                        roles[row] == SheetGrid.RowRole.Banner));
                if (roles[row] != SheetGrid.RowRole.Banner)
                {
                    continue;
                }
                // BannerMerges yields inclusive column pairs, and Merge turns them into
                // end-exclusive ranges. For example, (0, 3) merges columns 0 through 3.
                foreach ((int c0, int c1) in SheetGrid.BannerMerges(grid[row]))
                {
                    reqs.Add(Merge(sheetId, row, c0, c1));
                }
            }
            // The autofit is limited to the grid's width instead of the fixed 26 columns.
            reqs.Add(AutoWidth(sheetId, width));
            return string.Join(",", reqs);
        }

        private static string J(object o) => JsonSerializer.Serialize(o, Opt);

        /// <summary>How many rows each sheet keeps stuck at its top while you scroll.</summary>
        public static int FrozenRowsOf(string page)
            => page switch
            {
                "10_INPUT_SECTION" => 1,
                "12_INPUT_TIER" => 1,
                "11_INPUT_SETTINGS" => 1,
                "86_RESULT_SECTION_CALC" => 3,
                _ => page.StartsWith("8", StringComparison.Ordinal) ? 2 : 0,
            };

        /// <summary>
        /// The field mask limits the update to frozenRowCount, so no other grid property changes.
        /// </summary>
        private static string Freeze(int sheetId, int rows)
            => J(new
            {
                updateSheetProperties = new
                {
                    properties = new { sheetId, gridProperties = new { frozenRowCount = rows } },
                    fields = "gridProperties.frozenRowCount",
                },
            });

        /// <summary>
        /// Only the background colour is written; other formatting on these cells is kept.
        /// </summary>
        private static string Fill(int sheetId, int r0, int r1, int c0, int c1, string rgb)
            => J(new
            {
                repeatCell = new
                {
                    range = Rng(sheetId, r0, r1, c0, c1),
                    cell = new { userEnteredFormat = new { backgroundColor = Col(rgb) } },
                    fields = "userEnteredFormat.backgroundColor",
                },
            });

        /// <summary>
        /// Always row 0 alone, from column c0 up to but not including c1.
        /// </summary>
        private static string Header(int sheetId, int c0, int c1, string rgb)
            => J(new
            {
                repeatCell = new
                {
                    range = Rng(sheetId, 0, 1, c0, c1),
                    cell = new
                    {
                        userEnteredFormat = new
                        {
                            backgroundColor = Col(rgb),
                            textFormat = new { bold = true },
                        },
                    },
                    fields = "userEnteredFormat(backgroundColor,textFormat.bold)",
                },
            });

        /// <summary>
        /// A range with only a sheet id covers the whole sheet. The empty cell, combined with the
        /// field mask, resets exactly the three fields that RowStamp sets.
        /// </summary>
        private static string ResetFormat(int sheetId)
            => J(new
            {
                repeatCell = new
                {
                    range = new { sheetId },
                    cell = new { },
                    fields = "userEnteredFormat(backgroundColor,textFormat.bold,horizontalAlignment)",
                },
            });

        /// <summary>
        /// Removes every merge on the sheet, whatever was merged before.
        /// </summary>
        private static string UnmergeAll(int sheetId)
            => J(new { unmergeCells = new { range = new { sheetId } } });

        /// <summary>
        /// When center is false, the alignment value is null, Opt omits it, and the mask leaves
        /// alignment out, so the reset alignment stays.
        /// </summary>
        private static string RowStamp(int sheetId, int row, int width, bool center)
            => J(new
            {
                repeatCell = new
                {
                    range = Rng(sheetId, row, row + 1, 0, width),
                    cell = new
                    {
                        userEnteredFormat = new
                        {
                            backgroundColor = Col(CodeHead),
                            textFormat = new { bold = true },
                            horizontalAlignment = center ? "CENTER" : null,
                        },
                    },
                    fields = center
                        ? "userEnteredFormat(backgroundColor,textFormat.bold,horizontalAlignment)"
                        : "userEnteredFormat(backgroundColor,textFormat.bold)",
                },
            });

        /// <summary>
        /// c1 is inclusive here, which is why one is added for the end-exclusive range.
        /// </summary>
        private static string Merge(int sheetId, int row, int c0, int c1)
            => J(new
            {
                mergeCells = new
                {
                    range = Rng(sheetId, row, row + 1, c0, c1 + 1),
                    mergeType = "MERGE_ALL",
                },
            });

        /// <summary>
        /// The fixed span is columns A to Z.
        /// </summary>
        private static string AutoWidth(int sheetId)
            => AutoWidth(sheetId, 26);

        /// <summary>
        /// The end index is exclusive: endCol 5 autofits columns 0 to 4.
        /// </summary>
        private static string AutoWidth(int sheetId, int endCol)
            => J(new
            {
                autoResizeDimensions = new
                {
                    dimensions = new { sheetId, dimension = "COLUMNS", startIndex = 0, endIndex = endCol },
                },
            });

        /// <summary>Column autofit over the first 26 columns.</summary>
        public static string AutoWidthRequest(int sheetId) => AutoWidth(sheetId);

        /// <summary>A fixed-pixel column-width band.</summary>
        private static string Width(int sheetId, int c0, int c1, int px)
            => J(new
            {
                updateDimensionProperties = new
                {
                    range = new { sheetId, dimension = "COLUMNS", startIndex = c0, endIndex = c1 },
                    properties = new { pixelSize = px },
                    fields = "pixelSize",
                },
            });

        /// <summary>
        /// Covers the whole sheet. Because warningOnly is true, edits bring up a warning but are
        /// not blocked.
        /// </summary>
        private static string Protect(int sheetId, string page)
            => J(new
            {
                addProtectedRange = new
                {
                    protectedRange = new
                    {
                        range = new { sheetId },
                        description = page + " is written by Antlion - it is rewritten whenever the results change",
                        warningOnly = true,
                    },
                },
            });

        /// <summary>
        /// The rule matches cells whose text is exactly the given word and makes it bold in the
        /// given colour, across the whole sheet.
        /// </summary>
        private static string TextRule(int sheetId, int at, string text, string rgb)
        {
            var start = new[] { new { sheetId } };
            var cond = new
            {
                type = "TEXT_EQ",
                values = new[] { new { userEnteredValue = text } },
            };
            var format = new
            {
                textFormat = new { bold = true, foregroundColor = Col(rgb) },
            };
            // A negative index adds the rule at the top of the list; any other value updates the
            // rule at that index on this sheet.
            return at < 0
                ? J(new
                {
                    addConditionalFormatRule = new
                    {
                        index = 0,
                        rule = new { ranges = start, booleanRule = new { condition = cond, format } },
                    },
                })
                : J(new
                {
                    updateConditionalFormatRule = new
                    {
                        index = at,
                        sheetId,
                        rule = new { ranges = start, booleanRule = new { condition = cond, format } },
                    },
                });
        }

        /// <summary>
        /// Applies to the whole column from row 1 to 999, leaving the header free.
        /// </summary>
        private static string Dropdown(int sheetId, int col, IReadOnlyList<string> options)
            => Validation(sheetId, Rng(sheetId, 1, Rows, col, col + 1), options);

        /// <summary>
        /// ONE cell gets the dropdown, not the whole column the way
        /// <see cref="Dropdown"/> does. Used on INPUT_SETTINGS, where only
        /// the setting rows take a value.
        /// </summary>
        private static string DropdownCell(
            int sheetId,
            int row,
            int col,
            IReadOnlyList<string> options)
            => Validation(sheetId, Rng(sheetId, row, row + 1, col, col + 1), options);

        /// <summary>
        /// showCustomUi shows the in-cell dropdown. Because strict is false, other values are still
        /// accepted and only flagged.
        /// </summary>
        private static string Validation(int sheetId, object range, IReadOnlyList<string> options)
        {
            var values = new List<object>();
            foreach (string o in options)
            {
                values.Add(new { userEnteredValue = o });
            }
            return J(new
            {
                setDataValidation = new
                {
                    range,
                    rule = new
                    {
                        condition = new { type = "ONE_OF_LIST", values },
                        showCustomUi = true,
                        strict = false,
                    },
                },
            });
        }

        /// <summary>
        /// Both end indexes are exclusive, which matches how every caller passes ranges.
        /// </summary>
        private static object Rng(int sheetId, int r0, int r1, int c0, int c1)
            => new { sheetId, startRowIndex = r0, endRowIndex = r1, startColumnIndex = c0, endColumnIndex = c1 };

        /// <summary>
        /// Gives the API's 0-1 colour object with no alpha. For example, "1,0.976,0.882" becomes
        /// red 1, green 0.976, blue 0.882.
        /// </summary>
        private static object Col(string rgb)
        {
            var p = rgb.Split(',');
            return new
            {
                red = double.Parse(p[0], CultureInfo.InvariantCulture),
                green = double.Parse(p[1], CultureInfo.InvariantCulture),
                blue = double.Parse(p[2], CultureInfo.InvariantCulture),
            };
        }
    }
}
