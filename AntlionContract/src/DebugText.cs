using System;
using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// Truncation for diagnostic lines. A huge event - hundreds of degenerate survey points,
    /// thousands of residual rows - must not balloon one result field into an unreadable wall of text.
    ///
    ///   1. CAP   - Cap() collapses a long item list to a head …(count)… tail window.
    ///   2. TRUNC - Trunc() is a hard ceiling on an already-joined string.
    ///   3. CEIL  - Ceil() keeps head and tail of a long primary output.
    /// </summary>
    public static class DebugText
    {
        /// <summary>
        /// Cap keeps at most DefaultHead + DefaultTail items plus one count marker.
        /// </summary>
        public const int DefaultHead = 6;
        public const int DefaultTail = 4;
        public const int DefaultMaxChars = 400;

        // ceiling - generous cap for text that is the primary output (port descriptions)
        public const int PortMaxChars = 38000;
        public const int PortTailChars = 8000;

        /// <summary>Keep head + … count … tail.</summary>
        public static string Cap(IEnumerable<string> items,
                                 string sep = " ",
                                 int head = DefaultHead, int tail = DefaultTail)
        {
            // A null list gives an empty string rather than throwing, so callers can pass an
            // absent list straight in.
            if (items == null) return "";
            // A List is reused without copying; any other sequence is enumerated once into a new
            // list.
            var list = items as List<string> ?? new List<string>(items);
            if (head < 0) head = 0; if (tail < 0) tail = 0;
            // Short lists are joined whole; with 6 + 4 a 10-item list has no marker, an 11-item
            // list does.
            if (list.Count <= head + tail) return string.Join(sep, list);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < head; i++) { if (sb.Length > 0) sb.Append(sep); sb.Append(list[i]); }
            // With head 0 the marker opens the string with no leading separator.
            if (sb.Length > 0) sb.Append(sep);
            sb.Append("…(" + list.Count + ")…");
            // The tail items each get a leading separator, so the marker is always set off from
            // them.
            for (int i = list.Count - tail; i < list.Count; i++) sb.Append(sep).Append(list[i]);
            return sb.ToString();
        }

        /// <summary>Hard ceiling - a final guard on an already-capped string.</summary>
        public static string Trunc(string text, int max = DefaultMaxChars)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // The minimum of 8 applies only after the length check, so a text no longer than max
            // passes through unchanged.
            if (text.Length <= max) return text;
            if (max < 8) max = 8;
            // The result is longer than max by the marker; the marker reports the original length.
            return text.Substring(0, max) + "…(" + text.Length + "자)";
        }

        /// <summary>
        /// Ceiling, not a cut - for text that IS the primary output (a port description). Keeps a head and a tail,
        /// joined by an explicit marker. A description under max passes through whole.
        /// </summary>
        public static string Ceil(string? text,
                                  int max = PortMaxChars, int tail = PortTailChars)
        {
            // Null comes back as an empty string; text at or under max is returned as is.
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? "";
            if (tail < 0) tail = 0;
            string marker = "…(ceiling: " + text.Length + " chars total, middle cut)…";
            // Example with the defaults: a 50000-character text gives head = 38000 - 8000 - marker
            // length, so the output is exactly 38000 characters.
            int head = max - tail - marker.Length;
            // When the marker and tail do not fit, the head is dropped and the tail shrinks so the
            // total stays at max where the marker fits.
            if (head < 0) { head = 0; tail = Math.Max(0, max - marker.Length); }
            return text.Substring(0, head) + marker + text.Substring(text.Length - tail);
        }
    }

    /// <summary>
    /// Word-boundary line wrap for long port Descriptions. Inserts explicit '\n' at word
    /// boundaries - never mid-word - so a tooltip shows the description as several lines.
    /// </summary>
    public static class Desc
    {
        public const int DefaultColumns = 78;

        /// <summary>Soft-wrap each '\n'-delimited paragraph to at most columns
        /// characters (a single longer word is left whole). Existing '\n' are kept;
        /// runs of spaces and tabs collapse to a single space.</summary>
        public static string Wrap(string text, int columns = DefaultColumns)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Widths below 16 are raised to 16, so a tiny column count cannot wrap every word onto
            // its own line.
            if (columns < 16) columns = 16;
            var sb = new System.Text.StringBuilder(text.Length + 16);
            // CRLF is normalised first so a Windows line break does not leave a stray '\r' inside
            // a paragraph.
            string[] paras = text.Replace("\r\n", "\n").Split('\n');
            for (int p = 0; p < paras.Length; p++)
            {
                if (p > 0) sb.Append('\n');
                AppendWrapped(sb, paras[p], columns);
            }
            return sb.ToString();
        }

        private static void AppendWrapped(System.Text.StringBuilder sb, string para, int columns)
        {
            string[] words = para.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or whitespace-only paragraph adds nothing, but Wrap still emits its '\n', so
            // empty lines survive.
            if (words.Length == 0) return;
            int line = 0;                      // current line length (0 = line start)
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                // The first word of a line is always placed, even if longer than columns.
                if (line == 0) { sb.Append(w); line = w.Length; continue; }
                // The +1 counts the joining space; with 78 columns a 70-char line takes a 7-char
                // word but not an 8-char one.
                if (line + 1 + w.Length <= columns) { sb.Append(' ').Append(w); line += 1 + w.Length; }
                else { sb.Append('\n').Append(w); line = w.Length; }
            }
        }
    }
}
