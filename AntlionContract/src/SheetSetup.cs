using Rhino.DocObjects;

namespace Antlion.Contract
{
    /// <summary>
    /// Sheet data (SHD) - paper layout shared by the sheet components. The defaults are the
    /// Sheet Setup component's input defaults.
    /// </summary>
    public class SheetSetup
    {
        public string size = "A3";          // PortValueLists.CmapSheetSizes
        public int columns = 4;             // sheets per row before wrapping
        public int scale_step = 100;        // scale denominators round up to a multiple of this
        public double margin = 10.0;        // paper millimetres
        public double gap = 10.0;           // paper millimetres
        /// <summary>Null means the consumers use their default style.</summary>
        public DimensionStyle dim_style;
    }
}
