// Written from its callers (the original file is missing): C-map visibility flag.
namespace Antlion.Contract
{
    /// <summary>
    /// Visibility of a C-map section row or part. Visible is the default value.
    /// </summary>
    public enum CmapVis
    {
        Visible,
        Hidden,
    }
}
