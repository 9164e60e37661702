// Written from its callers (the original file is missing): imported with `using static` by
// Build001Logic.8; no member of it is called there, so it stays empty.
namespace Antlion.Contract
{
    /// <summary>
    /// Shared helpers (none used by the present callers).
    /// </summary>
    public static class Util
    {
    }
}
