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
