namespace Antlion.Contract
{
    /// <summary>
    /// Shared geometry helpers (none used by the present callers).
    /// </summary>
    public static class Geom
    {
    }
}
