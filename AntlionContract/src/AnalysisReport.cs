/*
 * Holds one analysis run's C-value summary: the row, evaluable, OK and POOR counts with the
 * indices behind the last two, the pass rate, C extremes, per-row status strings and C-values, the
 * stand section and any warnings. ToString condenses the counts, pass rate and C range into one
 * line.
 */
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Analysis report - C-value summary with per-row status.
    /// </summary>
    public class AnalysisReport
    {
        public string producer_component = "STD-ANALYSIS-001";
        public int tier;
        public double? barrier_c;
        public int rows;
        public int evaluable;
        public int ok_count;
        public int poor_count;
        public List<int> ok_indices = new List<int>();
        public List<int> poor_indices = new List<int>();
        public double pass_rate;  // 0.0-1.0
        public double? min_c;
        public double? min_c_value;
        public double? max_c;
        public List<string> row_statuses = new List<string>();
        public List<double?> row_cvalues = new List<double?>();
        public StandSection section;
        public List<Warning> warnings = new List<Warning>();

        // Human-readable one-line summary. Nulls kept as explicit "N/A" markers (not omitted)
        // so the line keeps all fields and their order. Display-only.
        public override string ToString()
        {
            string fMin = min_c.HasValue ? Units.Fmt(min_c.Value) : "N/A";
            string fMax = max_c.HasValue ? Units.Fmt(max_c.Value) : "N/A";
            // A fraction becomes a percent with one decimal, independent of culture; 0.875 prints
            // as "87.5".
            string fPass = (pass_rate * 100.0).ToString("F1", CultureInfo.InvariantCulture);
            return $"AnalysisReport(rows={rows}, evaluable={evaluable}, ok={ok_count}, " +
                   $"poor={poor_count}, pass_rate={fPass}%, min_c={fMin}, max_c={fMax})";
        }
    }
}
