using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// One page of a workbook: its header row and one dictionary per data row, keyed by header.
    /// </summary>
    public class SheetPage
    {
        public string name;
        public List<string> headers = new List<string>();
        public List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
    }
}
