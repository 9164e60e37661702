// Stand-in for Grasshopper (not the real library): the value list - a floating parameter whose
// output is the selected item's expression (quoted text, a number or a boolean).
using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>"text" gives text, a number a number, true/false a boolean; anything else is kept as text.</summary>
        public IGH_Goo Value
        {
            get
            {
                var e = (Expression ?? "").Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();

        /// <summary>The selected items, or the first item when none is selected.</summary>
        public List<GH_ValueListItem> SelectedItems
        {
            get
            {
                var s = ListItems.FindAll(i => i.Selected);
                if (s.Count == 0 && ListItems.Count > 0) s.Add(ListItems[0]);
                return s;
            }
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var item in SelectedItems) m_data.Append(item.Value, new Data.GH_Path(0));
        }
    }
}
