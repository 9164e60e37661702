namespace Antlion.Contract
{
    /// <summary>
    /// Shared helpers (none used by the present callers).
    /// </summary>
    public static class Util
    {
    }
}
