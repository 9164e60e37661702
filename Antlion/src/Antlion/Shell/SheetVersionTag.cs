using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell
{
    // The status line's version tag. READER ONLY: it labels a book that loaded cleanly and says
    // nothing about a draft, so a rewritten buffer cannot show a tag it does not deserve.
    internal static class SheetVersionTag
    {
        internal static string Of(SheetSource book)
        {
            // A null book or a blank version shows no tag at all.
            string v = book?.schema_version ?? "";
            if (book == null || v.Length == 0) return "";
            // A null result means the two versions cannot be ordered. The tag then falls back to
            // an exact string comparison.
            var cmp = SheetMigration.CompareVersion(v, "1.5");
            if (cmp == null)            // not comparable: only an exact match counts as current
                return v == "1.5" ? $" · v{v}" : $" · v{v} (old)";
            return cmp == 0 ? $" · v{v}"
                 : cmp > 0  ? $" · v{v} (newer)"
                            : $" · v{v} (old)";
        }
    }
}
