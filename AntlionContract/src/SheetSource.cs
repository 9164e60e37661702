namespace Antlion.Contract
{
    /// <summary>
    /// A workbook: the backend (GSHEET | XLSX), the spreadsheet id or full .xlsx path, and the
    /// project and schema it was made with.
    /// </summary>
    public class SheetSource
    {
        public string backend = "";
        public string id = "";
        public string url = "";
        public string project_id = "";
        public string schema_version = "";
    }
}
