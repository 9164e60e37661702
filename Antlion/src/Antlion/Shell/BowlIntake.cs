using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Antlion.Contract;
using Antlion.Logic;

namespace Antlion.Shell
{
    // Grasshopper glue for the additive bowl: read the two Build / Rail items off their inputs (any number
    // of each, in any order - main+endzones, spurs), unwrap whatever Grasshopper put around them, and merge.
    // The merge logic lives in Antlion.Logic so it is covered without a running Grasshopper instance.
    internal static class BowlIntake
    {
        /// <summary>
        /// Returns the merged body, merged rail and a spur note. An input index below zero means the
        /// component has no such input, and that input is simply skipped.
        /// </summary>
        public static (BuildResult body, RailResult rail, string spurNote) Read(
            GH_Component comp, IGH_DataAccess DA, int brdIdx, int rldIdx)
        {
            var bodies = new List<BuildResult>();
            var rails  = new List<RailResult>();
            // Counts only the Build Result input. The Rail Result input keeps its own tally so each
            // warning names the right input.
            int stray = 0;
            var strayKinds = new System.Collections.Generic.SortedSet<string>();   // WHICH wrong things were wired
            string Kind(object v)
            {
                if (v is SeatResult)   return "a Seat Result";
                if (v is StandResult)  return "a Stand Body";
                if (v is StandSection) return "a Stand Section";
                return v.GetType().Name;
            }

            // --- the Build Result input --------------------------------------------------------------
            if (brdIdx >= 0)
            {
                var items = new List<IGH_Goo>();
                DA.GetDataList(brdIdx, items);
                foreach (var it in items)
                {
                    object v = Unwrap(it);
                    switch (v)
                    {
                        case BuildResult br: bodies.Add(br); break;
                        // A Rail Result wired into the Build Result input still counts as a
                        // railing, so a cross-wired wire is not lost.
                        case RailResult rl:  rails.Add(rl);  break;   // cross-wired: accepted
                        // A null after unwrapping, meaning an empty item, is neither kept nor
                        // counted as stray.
                        default: if (v != null) { stray++; strayKinds.Add(Kind(v)); } break;
                    }
                }
                // One warning per input, however many stray items, listing each distinct kind once
                // in sorted order.
                if (stray > 0)
                    comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                        $"{stray} of {items.Count} item(s) on {comp.Params.Input[brdIdx].Name} are not a build or railing result ({string.Join(", ", strayKinds)}) and were ignored" +
                        $" - the bowl is read without them. Wire the Build Result of {"Stand 3D Plus"} or the Rail Result of {"Rail 3D"}."));
            }

            // --- the Rail Result input ---------------------------------------------------------------
            if (rldIdx >= 0)
            {
                var items = new List<IGH_Goo>();
                DA.GetDataList(rldIdx, items);
                int strayRl = 0;
                var strayRlKinds = new System.Collections.Generic.SortedSet<string>();
                foreach (var it in items)
                {
                    object v = Unwrap(it);
                    if (v is RailResult rl) rails.Add(rl);
                    else if (v != null) { strayRl++; strayRlKinds.Add(Kind(v)); }
                }
                if (strayRl > 0)
                    comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                        $"{strayRl} of {items.Count} item(s) on {comp.Params.Input[rldIdx].Name} are not a railing result ({string.Join(", ", strayRlKinds)}) and were ignored" +
                        $" - those railings are not checked. Wire the Rail Result of {"Rail 3D"}."));
            }

            // Merging runs even when both lists are empty, so Combine decides what an empty bowl
            // yields.
            var (body, rail, msgs, spurNote) = BowlCombineLogic.Combine(bodies, rails);
            foreach (var m in msgs)
                comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(m));
            return (body, rail, spurNote);
        }

        // Grasshopper does not always hand a component the object it carries: depending on the component's
        // input settings the value on the wire arrives as a wrapper (GH_ObjectWrapper), which must be unwrapped
        // to reach the concrete type. Accept both the concrete type and the wrapped one.
        private static object Unwrap(IGH_Goo g)
        {
            if (g is null) return null;
            if (g is GH_ObjectWrapper w) return w.Value;
            try
            {
                // Most Goo expose their carried object through ScriptVariable, which yields the
                // concrete result types the switch matches on.
                return g.ScriptVariable();
            }
            catch
            {
                return g;   // not every Goo has a scriptable value; the item then simply reads as stray
            }
        }
    }
}
