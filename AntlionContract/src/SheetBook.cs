using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// The pages read from one workbook, keyed by exact page name.
    /// </summary>
    public class SheetBook
    {
        public SheetSource source;
        public string project_id = "";
        public string schema_version = "";
        public Dictionary<string, SheetPage> pages = new Dictionary<string, SheetPage>();
    }
}
