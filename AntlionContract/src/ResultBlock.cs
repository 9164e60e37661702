using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// One block of rows written to a workbook page, headed by an anchor row
    /// ("▸ anchor", producer) unless anchor is empty.
    /// </summary>
    public class ResultBlock
    {
        public string page;
        public string anchor = "";
        public string producer;
        public List<string> headers = new List<string>();
        public List<List<string>> rows = new List<List<string>>();
    }
}
