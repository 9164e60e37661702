/*
 * Holds the worksheet tab names for spreadsheet exchange and the version string of that sheet
 * layout. A workbook is divided into marker, input, result and private tabs.
 */
namespace Antlion.Contract;

/// <summary>
/// Constants of GSheet tab names and the schema version.
/// </summary>
public static class SheetPages
{
    // Backend detection marker tabs
    public const string BackendGsheet = "GSHEET";
    public const string BackendXlsx = "XLSX";

    // Number-prefixed input/result tabs
    public const string Readme = "00_README";
    public const string InputSection = "10_INPUT_SECTION";
    public const string InputSettings = "11_INPUT_SETTINGS";
    public const string InputTier = "12_INPUT_TIER";
    public const string ResultRows = "80_RESULT_ROWS";
    public const string ResultSummary = "81_RESULT_SUMMARY";
    public const string ResultSeat = "82_RESULT_SEAT";
    public const string ResultZone = "83_RESULT_ZONE";
    public const string ResultTread = "84_RESULT_TREAD";
    public const string ResultSection = "85_RESULT_SECTION";
    public const string ResultSectionCalc = "86_RESULT_SECTION_CALC";
    public const string ResultSeatCvalue = "87_RESULT_SEAT_CVALUE";
    public const string ResultSeatSummary = "88_RESULT_SEAT_SUMMARY";
    public const string ResultWarnings = "89_RESULT_WARNINGS";

    // Private tabs
    public const string Schema = "_SCHEMA";
    public const string Run = "_RUN";
    public const string Geo = "_GEO";

    /// <summary>
    /// The version is kept as a string, not as a number.
    /// </summary>
    public const string SchemaVersion = "1.5";
}
