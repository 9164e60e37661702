// Written from its callers (the original file is missing): imported with `using static` by
// Build001Logic.12; no member of it is called there, so it stays empty.
namespace Antlion.Contract
{
    /// <summary>
    /// Shared geometry helpers (none used by the present callers).
    /// </summary>
    public static class Geom
    {
    }
}
