/*
 * Fixed display names for the components in a menu, grouped into a main set and an input/output
 * set, plus a few blank-looking helper names. Each constant pairs a C# identifier with the text
 * shown to users.
 */
namespace Antlion.Contract;

/// <summary>Component menu names</summary>
public static class CompNames
{
    // Main Group
    public const string AssembleBowl = "Assemble Bowl";
    public const string Axis = "Axis";
    public const string CvalueSeat = "C-value Seat";
    public const string CvalueTread = "C-value Tread";
    public const string CustomSeat = "Custom Seat";
    public const string CustomStartline = "Custom Startline";
    public const string StartlineCapsule = "Startline Capsule";
    public const string StartlineOval = "Startline Oval";
    public const string Cut = "Cut";
    public const string Field = "Field";
    public const string OpeningCut = "Opening Cut";
    public const string Seat = "Seat";
    public const string SeatMap = "Seat Map";
    public const string SeatView = "Seat View";
    /// <summary>
    /// The identifier and the display text differ in case and spacing ("Rail3d" against "Rail 3D").
    /// Use the constant rather than rebuilding the text from the identifier.
    /// </summary>
    public const string Rail3d = "Rail 3D";
    public const string SectionPlus = "Section Plus";
    public const string AutoSection = "Auto Section";
    public const string TableSection = "Table Section";
    public const string Stand2d = "Stand 2D";
    public const string Stand3d = "Stand 3D";
    public const string Stand3dPlus = "Stand 3D Plus";
    public const string Vom3d = "Vom 3D";
    public const string Vomitory = "Vomitory";

    // IO Group
    public const string SectionAnalysis = "Section analysis";
    public const string CvalueLegend = "C-value Legend";
    public const string GoogleWorkbook = "Google Workbook";
    public const string ExcelWorkbook = "Excel Workbook";
    public const string TableIn = "Table In";
    public const string TableOut = "Table Out";

    // Helper names with a specific menu layout.
    public const string Sort1 = "\u200A";
    public const string Sort2 = "\u200A\u200A";
    public const string Sort3 = "\u200A\u200A\u200A";
    public const string Sort5 = "\u200A\u200A\u200A\u200A\u200A";
}
