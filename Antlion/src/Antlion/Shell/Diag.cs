using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Antlion.Contract;

namespace Antlion.Shell
{
    // The output surface of the debug contract.
    //
    // - The Debug port carries ONE String of "k=v k=v" lines per component.
    // - Antlion errors are surfaced as RED canvas bubbles so a user can tell ours from SDK/engine errors;
    //   warnings stay yellow. Only ERROR-level warnings are red.
    // - Text is word-wrapped: Rhino runtime messages ignore embedded newlines in some versions and GH wraps
    //   oddly.
    internal static class Diag
    {
        /// <summary>
        /// Above this many warning or hint bubbles, Emit shows three plus one summary bubble.
        /// </summary>
        private const int MaxBubbles = 5;
        private const int WrapCol = 90;     // a long message becomes a tall box instead of a wide one
        private const int MaxInDebug = 12;

        // INFO diagnostics are listed as short labels in the returned info[...] run rather than as canvas
        // bubbles. Cap how long a data label a key=value token becomes.
        private const int InfoLabelLen = 44;
        /// <summary>
        /// Only the first eight INFO labels are listed. Beyond that the run ends with ",+N".
        /// </summary>
        private const int MaxInfoLabels = 8;
        private const int InfoDataLen = 96;

        // Write a value to the Debug port. A .NET String gets the 38k-char cap; any other object
        // passes through untouched - Rhino data must never be clipped.
        public static object PortValue(string name, object v) =>
            name == "Debug" && v is string s ? Antlion.Contract.DebugText.Ceil(s) : v;

        public static void SetDebug(IGH_DataAccess DA, int index, object v)
        {
            // A negative index means the component has no Debug port, so nothing is written.
            if (index >= 0) DA.SetData(index, PortValue("Debug", v));
        }

        // Red error bubbles, yellow warning bubbles and remark bubbles for hints on the canvas, plus
        // "warnings=N" for the Debug line:
        //   warnings=0                                                        (no messages)
        //   warnings=N [hint=N] [info=N]: CODE: message ; CODE: message ...   (N counts errors + warnings)
        //       [(+N more)] beyond MaxInDebug entries, then " | info[...]" with the INFO labels
        // Warning and hint bubbles are capped at MaxBubbles - beyond that the first few plus one '...N more'
        // bubble. Thrown Antlion.Contract.Warning objects and bare "[MISMATCH]/[HINT]/[INFO]" strings are
        // both supported.
        public static string Surface(GH_Component comp, IEnumerable warnings)
            => $"warnings={SurfaceInfo(comp, warnings)}";   // delegates to SurfaceInfo so there is ONE path per warning

        // Returns the raw info string (the part after "warnings=") while still emitting the canvas bubbles.
        public static string SurfaceInfo(GH_Component comp, IEnumerable warnings)
        {
            var errors   = new List<string>();
            var warns    = new List<string>();
            var hints    = new List<string>();
            var infoMsgs = new List<string>();
            if (warnings != null)
            {
                foreach (var w in warnings)
                {
                    // Null entries are dropped before classification and are not counted.
                    if (w is null) continue;
                    if (w is Warning wobj)
                    {                 // a thrown Antlion warning object
                        var entry = wobj.code + ": " + wobj.message;
                        // Only the exact level strings are matched. An unknown or null level falls
                        // through to an ordinary warning.
                        if (wobj.level == "ERROR") errors.Add(entry);
                        else if (wobj.level == "INFO") infoMsgs.Add(InfoLabel(wobj.code, wobj.message));
                        else if (wobj.level == "HINT") hints.Add(entry);
                        else warns.Add(entry);
                    }
                    else
                    {                             // a string diagnostic, same prefix convention
                        var s = w.ToString() ?? "";
                        // Prefix order matters: an "[INFO]" or "(INFO)" string never becomes a
                        // warning. "(INFO)" is matched anywhere in the text, so it is checked
                        // before "[HINT]".
                        if (s.StartsWith("[MISMATCH]")) errors.Add(s.Substring("[MISMATCH]".Length).Trim());
                        else if (s.StartsWith("[INFO]")) infoMsgs.Add(Shorten(s.Substring("[INFO]".Length).Trim()));
                        else if (s.Contains("(INFO)")) infoMsgs.Add(Shorten(s));   // structured per-slab line
                        else if (s.StartsWith("[HINT]")) hints.Add(s.Substring("[HINT]".Length).Trim());
                        else warns.Add(s);
                    }
                }
            }

            // Errors are never capped. Each one gets its own red bubble, unlike warnings and
            // hints.
            foreach (var e in errors)
                comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Wrap(e));
            Emit(comp, warns, GH_RuntimeMessageLevel.Warning);   // yellow warnings
            Emit(comp, hints, GH_RuntimeMessageLevel.Remark);    // HINT = remark bubbles

            // The count leads with errors plus warnings only. Hints and infos are reported as
            // separate counters.
            int real = errors.Count + warns.Count;
            // "0" is returned only when every list is empty. A lone hint or info still produces a
            // line such as "0 hint=1".
            if (real == 0 && hints.Count == 0 && infoMsgs.Count == 0) return "0";   // no warnings at all

            var all  = new List<string>(errors); all.AddRange(warns); all.AddRange(hints);
            // Errors come first in the list, so the cap at twelve drops hints before warnings and
            // warnings before errors.
            var show = all.Count > MaxInDebug ? all.GetRange(0, MaxInDebug) : all;
            string more = all.Count > MaxInDebug ? $" (+{all.Count - MaxInDebug} more)" : "";
            var infoShow = infoMsgs.Count > MaxInfoLabels ? infoMsgs.GetRange(0, MaxInfoLabels) : infoMsgs;
            string infoMore = infoMsgs.Count > MaxInfoLabels ? $",+{infoMsgs.Count - MaxInfoLabels}" : "";
            return $"{real}"
                + (hints.Count    > 0 ? $" hint={hints.Count}"    : "")
                + (infoMsgs.Count > 0 ? $" info={infoMsgs.Count}" : "")
                + (show.Count > 0 ? ": " + string.Join(" ; ", show) + more : "")
                + (infoMsgs.Count > 0 ? " | info[" + string.Join(" ; ", infoShow) + infoMore + "]" : "");
        }

        // Up to MaxBubbles individual bubbles, then one summary (only reachable for non-MISMATCH warnings -
        // a miswired model produces one warning per slab and would otherwise pour an unreadable wall of text).
        private static void Emit(GH_Component comp, List<string> msgs, GH_RuntimeMessageLevel level)
        {
            // Five or fewer messages all show. Six messages show three plus "...3 more", so the
            // summary never hides just one.
            if (msgs.Count <= MaxBubbles)
                foreach (var m in msgs)
                    comp.AddRuntimeMessage(level, Wrap(m));
            else
            {
                for (int i = 0; i < MaxBubbles - 2; i++)   // 3 bubbles
                    comp.AddRuntimeMessage(level, Wrap(msgs[i]));
                // This summary is left unwrapped. It is short, and it must stay one bubble.
                comp.AddRuntimeMessage(level, $"...{msgs.Count - (MaxBubbles - 2)} more messages - copy the debug output for the full list.");
            }
        }

        internal static string Wrap(string s)
        {
            // Text that already holds a newline is kept as is, on the view that the caller laid it
            // out.
            if (s.Length <= WrapCol || s.Contains('\n')) return s;
            var words = s.Split(' ');
            var sb = new System.Text.StringBuilder(s.Length + 8);
            int col = 0;
            foreach (var w in words)
            {
                // A single word longer than 90 characters is never split. It sits on its own
                // over-long line.
                if (col > 0 && col + 1 + w.Length > WrapCol) { sb.Append('\n'); col = 0; }
                else if (col > 0) { sb.Append(' '); col++; }
                sb.Append(w);
                col += w.Length;
            }
            return sb.ToString();
        }

        private static string Shorten(string s)   // few-word headline for the info label
            => s.Length > InfoLabelLen ? s.Substring(0, InfoLabelLen).TrimEnd() + "…" : s;

        // "CODE key=val ..." -> "CODE data" (the capped data run), so the info label shows WHAT fired
        // (stand=Stand-1 section=Stand-1|101 through_cuts=24) instead of only that it fired. A message with
        // no data (or prose instead of key=value) collapses to the bare code.
        private static string InfoLabel(string code, string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return code;
            // Only a message holding an identifier followed by '=' keeps its data. Prose collapses
            // to the bare code.
            if (!System.Text.RegularExpressions.Regex.IsMatch(msg, @"[A-Za-z_]\w*=")) return code;
            // '|' is swapped for '/' because " | info[" separates the info run in the Debug line.
            var data = msg.Replace('|', '/');
            if (data.Length > InfoDataLen) data = data.Substring(0, InfoDataLen).TrimEnd() + "…";
            return code + " " + data;
        }

        // The component's Name, with the common invisible-space code points stripped defensively.
        public static string CompId(GH_Component comp)
            => (comp?.Name ?? "?").Replace("\u200A", "").Replace("\u200B", "").Replace("\uFEFF", "").Trim();

        // OPT-IN diagnostics: set ANTLION_DBG_DUMP to a directory and every solve writes its full debug
        // string + the solve-record info there as plain text. No production cost, no user-facing state, no
        // .gh string writes. Used to hand real-.gh diagnostics to a developer without asking anyone to edit
        // a Panel.
        public static void DumpDbg(GH_Component comp, IEnumerable<string> dbg, string info = null)
        {
            var dir = System.Environment.GetEnvironmentVariable("ANTLION_DBG_DUMP");
            // With the variable unset or empty, this does nothing.
            if (string.IsNullOrEmpty(dir) || dbg == null) return;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                string id = CompId(comp).Replace(' ', '-');
                // A millisecond timestamp keeps dumps from repeated solves from overwriting each
                // other.
                string path = System.IO.Path.Combine(dir, $"{id}_{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
                var sb = new System.Text.StringBuilder();
                sb.Append("# ").Append(CompId(comp)).Append(' ').Append(DateTime.Now.ToString("s")).Append('\n');
                if (!string.IsNullOrEmpty(info)) sb.Append("# info: ").Append(info).Append('\n');
                foreach (var line in dbg) sb.Append(line).Append('\n');
                System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Unit plumbing check: the contract defaults assume millimetres and inches. s=1 in a different model
        // means units were not adopted - say so rather than failing silently.
        public static string CheckUnits(GH_Component comp)
        {
            Rhino.RhinoDoc doc = null;
            // Reading ActiveDoc can throw outside a normal Rhino session, and that case is treated
            // the same as no document.
            try { doc = Rhino.RhinoDoc.ActiveDoc; } catch { /* no active document */ }
            if (doc is null) return "units=n/a";

            var info = FormattableString.Invariant($"units={Units.Label} s={Units.Scale:G6} tol={Units.Tol:G6} doc_tol={Units.DocTol:G6}")
                     + (Units.Known ? "" : " UNKNOWN-UNITS");
            var sys = doc.ModelUnitSystem;
            // An unknown unit system gives a warning and returns at once, so the family remark
            // below never stacks on top of it.
            if (!Units.Known)
            {
                comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Wrap(
                    "This model has no usable unit system, so Antlion falls back to a scale of 1 and its built-in sizes will be wrong. Set the model units in Document Properties."));
                return info;
            }
            if (sys != Rhino.UnitSystem.Millimeters && sys != Rhino.UnitSystem.Inches)
            {
                comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Wrap(
                    $"This model is in {sys}. Antlion is built for millimeters and inches - it still computes " +
                    $"correctly here, but wording and built-in defaults follow whichever of the two families {sys} belongs to. Switch the model units if a number reads oddly."));
            }
            return info;
        }
    }
}
