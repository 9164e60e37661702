using System;
using System.Collections.Generic;
using System.Globalization;

namespace Antlion.Contract
{
    /// <summary>
    /// What the attached Antlion panel would feed the component, captured while the panel is alive.
    /// The values are a snapshot - one read of the panel - handed across the solution boundary
    /// as plain managed data.
    /// </summary>
    public sealed class PanelValues
    {
        public string TargetGuid { get; }
        public string TargetName { get; }
        public int TierCount { get; }

        // port name -> value: double for a slider or number, bool for a toggle, a list for a value list, string for text
        public IReadOnlyDictionary<string, object> Values { get; }

        public PanelValues(string targetGuid, string targetName, int tierCount,
                           IReadOnlyDictionary<string, object> values)
        {
            // Null name and guid become empty; ToString treats an empty name as nothing picked.
            TargetGuid = targetGuid ?? "";
            TargetName = targetName ?? "";
            TierCount = tierCount;
            // Values is never null after construction, so IsEmpty and TryGet need no null check.
            Values = values ?? new Dictionary<string, object>();
        }

        public bool IsEmpty => Values.Count == 0;

        public bool TryGet(string port, out object value) => Values.TryGetValue(port, out value);

        /// <summary>The value(s) of a port as a list - a slider contributes one entry, a value list contributes its checked items.</summary>
        public bool TryGetList(string port, out List<object> list)
        {
            list = new List<object>();
            // A key present with a null value counts as missing and returns false with an empty
            // list.
            if (!Values.TryGetValue(port, out object v) || v == null) return false;
            // Only sequences of reference-type elements match IEnumerable<object>; a string or a
            // single number is added as one entry.
            if (v is IEnumerable<object> e) list.AddRange(e); else list.Add(v);
            return true;
        }

        private static string Fmt(object v)
        {
            if (v == null) return "-";
            if (v is bool b) return b ? "on" : "off";
            // Doubles print with the invariant culture and up to three decimals, so the snapshot
            // reads the same on any locale.
            if (v is double d) return d.ToString("0.###", CultureInfo.InvariantCulture);
            return v.ToString() ?? "-";
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(TargetName)) return "Antlion panel (nothing picked)";
            var sb = new System.Text.StringBuilder();
            sb.Append(TargetName).Append("  ·  tiers ").Append(TierCount)
              .Append("  ·  ").Append(Values.Count).AppendLine(" values");
            foreach (var kv in Values)
            {
                sb.Append("  ").Append(kv.Key).Append(" = ");
                // A value list prints its items comma-joined on one line.
                if (kv.Value is IEnumerable<object> e) sb.AppendLine(string.Join(", ", System.Linq.Enumerable.Select(e, Fmt)));
                else sb.AppendLine(Fmt(kv.Value));
            }
            // TrimEnd drops the final line break that AppendLine leaves.
            return sb.ToString().TrimEnd();
        }
    }
}
