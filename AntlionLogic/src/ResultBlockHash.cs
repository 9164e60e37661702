using System.Security.Cryptography;
using System.Text;
using Antlion.Contract;

namespace Antlion.Logic;

/// <summary>Whether a write actually changed anything, and the fingerprint under which it did.</summary>
public class SheetWriteReport
{
    /// <summary>True when the write did nothing.</summary>
    public bool Skipped;
    /// <summary>
    /// Counts for this write, reported on the Run tab.
    /// </summary>
    public int BlocksWritten;
    public int RowsWritten;
    public int PagesAdded;
    public string Note = "";
    /// <summary>The fingerprint of what was written.</summary>
    public string Hash = "";
    /// <summary>One line per touched page.</summary>
    public readonly List<string> PageSummary = new();
}

/// <summary>
/// Fingerprint of a result block set: SHA-256 of the blocks' content, first 16 hex digits of the digest.
///
/// Joined with an explicit separator: concatenating cells directly would make ["ab","c"] and ["a","bc"]
/// the same -- two different results would then look identical, and a genuine change could be skipped
/// as "nothing changed". A row starting with updated_utc on the _GEO page is excluded: a timestamp must
/// not decide whether anything changed.
/// </summary>
public static class ResultBlockHash
{
    const char FieldSep = '\u0001';
    const char RowSep = '\u001E';
    public const string FormatVersion = "fmt4";

    public const string ComPrefix = "com:";

    public const string FormatFailPrefix = "fmtfail:";

    internal const string VolatileKey = "updated_utc";

    /// <summary>The fingerprint of <paramref name="blocks"/>.</summary>
    public static string Of(IReadOnlyList<ResultBlock> blocks)
    {
        var sb = new StringBuilder();
        // The format version comes first, so a change in how the fingerprint is built changes
        // every hash rather than colliding with an older one.
        sb.Append(FormatVersion).Append(RowSep);
        foreach (var b in blocks)
        {
            // The page, anchor and producer are part of the hash, so moving a block to another
            // place counts as a change.
            sb.Append(b.page).Append(FieldSep).Append(b.anchor).Append(FieldSep).Append(b.producer).Append(RowSep);
            foreach (var h in b.headers) sb.Append(h).Append(FieldSep);
            sb.Append(RowSep);
            foreach (var row in b.rows)
            {
                // Only a _GEO row whose first cell is exactly updated_utc is left out; the same
                // key on any other page is still hashed.
                if (row.Count > 0 && row[0] == VolatileKey && b.page == "_GEO") continue;
                foreach (var c in row) sb.Append(c).Append(FieldSep);
                sb.Append(RowSep);
            }
        }
        using var sha = SHA256.Create();
        // 16 hex characters make 64 bits of the digest.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 16);
    }
}
