using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;

namespace Antlion.Shell
{
    // Stack selected: shared right-click action for the merge components.
    // Gathers the selected objects, orders them top-to-bottom by their current
    // position, and moves their canvas boxes so they touch edge to edge below the
    // topmost one, left-aligned to it, with no gap.
    internal static class AntlionStackUtil
    {
        internal static void StackSelected(GH_Component self)
        {
            var doc = self.OnPingDocument();
            if (doc is null) return;

            var items = new List<IGH_DocumentObject>();
            foreach (var obj in doc.SelectedObjects())
                if (obj.Attributes is not null) items.Add(obj);
            // Fewer than two selected objects that have attributes means there is nothing to
            // stack.
            if (items.Count < 2) return;

            // Sorting by current Top makes the topmost box the anchor; it never moves. Equal tops
            // keep no guaranteed order, because List.Sort is not stable.
            items.Sort((a, b) => a.Attributes.Bounds.Top.CompareTo(b.Attributes.Bounds.Top));

            // One undo step for the whole relayout.
            try { doc.UndoUtil.RecordLayoutEvent("Antlion stack selected", items); } catch { }

            var first = items[0].Attributes.Bounds;
            float anchorX = first.Left;
            float y = first.Bottom; // next item's top sits flush against the previous bottom

            for (int i = 1; i < items.Count; i++)
            {
                var attr = items[i].Attributes;
                var b = attr.Bounds;
                // The pivot is shifted by the difference between bounds and target instead of
                // being set, because a pivot is not the top-left corner of its box.
                attr.Pivot = new PointF(attr.Pivot.X + (anchorX - b.Left),
                                        attr.Pivot.Y + (y - b.Top));
                attr.ExpireLayout();
                // Uses the height measured before the move. For example, heights of 40 and 60
                // under an anchor ending at y=100 put the next tops at 100 and 140, and y ends at
                // 200.
                y += b.Height;
            }

            Instances.ActiveCanvas?.Refresh();
        }
    }
}
