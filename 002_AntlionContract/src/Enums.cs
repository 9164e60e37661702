// Written from its callers (the original file is missing): Rail001Logic.6 imports the namespace
// Antlion.Contract.Enums but uses no type from it. A namespace exists only while it holds a type,
// so this empty holder keeps it.
namespace Antlion.Contract.Enums
{
    /// <summary>
    /// Keeps the Antlion.Contract.Enums namespace in the assembly.
    /// </summary>
    internal static class EnumsNamespace
    {
    }
}
