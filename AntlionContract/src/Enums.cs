namespace Antlion.Contract.Enums
{
    /// <summary>
    /// Keeps the Antlion.Contract.Enums namespace in the assembly.
    /// </summary>
    internal static class EnumsNamespace
    {
    }
}
