/*
 * Collects the sheet layout inputs, cleans each value and outputs them as one SheetSetup object on
 * the SHD output. Each solve first calls PopulateValueLists, which rewrites any Value List wired
 * into the size input so its items are the known sheet formats. The inputs are then read by name,
 * clamped and copied into the new SheetSetup. A size that is not a known format and a wired input
 * that is not a dimension style each raise a warning. The component message then shows a summary
 * of the cleaned values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Antlion.Contract;

namespace Antlion.Shell
{
    // Sheet Setup (SHD producer). Sets the sheet format shared by
    // C-value Section Check, C-value Map and Seat Map.
    public class AntlionSheetSetupComponent : AntlionComponent
    {
        /// <summary>
        /// Holds the outcome text of the latest PopulateValueLists run: "n/a" before the first run,
        /// then "OK(changed=n)" or "FAIL: type: message".
        /// </summary>
        private string _lastVlPopulate = "n/a";

        public AntlionSheetSetupComponent()
            : base(
                "Sheet Setup",
                "Sheet Setup",
                Desc.Wrap(
                "Holds the sheet layout settings in one place - the paper size, how many sheets per row, " +
                "the scale rounding, margins and the text style. Wire the SHD output into C-value Section " +
                "Check, C-value Map and Seat Map so every sheet component lays out the same way from a " +
                "single setup. Leave SHD unwired and each of them uses the defaults this component starts " +
                "with. Where the sheets start is not part of it - each sheet component keeps its own Origin, " +
                "so their sheets do not land on top of each other."),
                "Antlion",
                "Util")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Sheet Size Mode", "▾ Size",
                "Sheet format, landscape (default A3)",
                GH_ParamAccess.item, "A3");
            pManager.AddIntegerParameter("Sheet Columns", "Columns",
                "How many sheets per row before the layout wraps (default 4)",
                GH_ParamAccess.item, 4);
            pManager.AddIntegerParameter("Scale Step", "Scale St",
                "Denominators round up to a multiple of this. "
                + "Set it to the scale you want - 800 gives 1:800 if it fits "
                + "(default 100)",
                GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Margin", "Margin",
                "Margin inside each sheet, in paper millimeters (default 10)",
                GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Gap", "Gap",
                "Gap between sheets, in paper millimeters (default 10)",
                GH_ParamAccess.item, 10.0);
            pManager.AddGenericParameter("Dimension Style", "Dim Styl",
                "A Rhino dimension style for the sheet texts. Leave unwired for the default",
                GH_ParamAccess.item);
            // Index 5 is Dimension Style, the only input without a default. The other inputs
            // supply their defaults when unwired.
            pManager[5].Optional = true;

        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sheet Data", "SHD",
                "The sheet setup as one object. Wire into the SHD input of any sheet component",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Runs before any input is read. Passing true defers each list's expiry to a scheduled
            // solution instead of expiring it during this solve.
            PopulateValueLists(scheduleExpire: true);

            // Finds an input by its Name and returns -1 when there is none. A missing input skips
            // its read, so that SheetSetup field keeps the value it was constructed with.
            int Ii(string nm) { for (int i = 0; i < Params.Input.Count; i++) if (Params.Input[i].Name == nm) return i; return -1; }
            var s = new SheetSetup();

            // A null, empty or whitespace size leaves s.size unchanged. Any other value is
            // trimmed, so " A4 " becomes "A4".
            int iSize = Ii("Sheet Size Mode"); string size = "A3";
            if (iSize >= 0 && DA.GetData(iSize, ref size)
                && !string.IsNullOrWhiteSpace(size))
                s.size = size.Trim();

            int iCols = Ii("Sheet Columns"); int cols = 4;
            // Floors the column count at 1, so 0 or -3 becomes 1.
            if (iCols >= 0 && DA.GetData(iCols, ref cols))
                s.columns = Math.Max(1, cols);

            int iStep = Ii("Scale Step"); int step = 100;
            // The step is also floored at 1, which keeps the rounding multiple positive.
            if (iStep >= 0 && DA.GetData(iStep, ref step))
                s.scale_step = Math.Max(1, step);

            int iMar = Ii("Margin"); double margin = 10.0;
            // Negative margins and gaps clamp to 0, so -5 becomes 0.
            if (iMar >= 0 && DA.GetData(iMar, ref margin))
                s.margin = Math.Max(0.0, margin);
            int iGap = Ii("Gap"); double gap = 10.0;
            if (iGap >= 0 && DA.GetData(iGap, ref gap))
                s.gap = Math.Max(0.0, gap);

            int iDim = Ii("Dimension Style");
            IGH_Goo goo = null;
            if (iDim >= 0 && DA.GetData(iDim, ref goo) && goo != null)
            {
                // When the wired value is not a DimensionStyle, the as-cast gives null. dim_style
                // then stays null and the warning below is raised.
                s.dim_style = goo.ScriptVariable() as DimensionStyle;
                if (s.dim_style is null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                        $"Dimension Style is wired but is not a Rhino dimension style ({goo.TypeName}) - "
                      + $"the default style is used."));
            }

            // An unknown size is still stored in s.size. This check only adds the warning.
            if (!PortValueLists.CmapSheetSizes.Contains(s.size))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(
                    $"Unknown sheet size \"{s.size}\" - consumers fall back to "
                  + $"A3. Wire a Value List for the options."));

            // Summary after sanitise, so the label matches what consumers will
            // bake - not the raw wire value they will discard.
            var summary = $"{s.size} x{s.columns} 1:{s.scale_step}n";
            // The message is assigned only when the text differs.
            if (Message != summary) Message = summary;

            DA.SetData(0, s);
        }

        /// <summary>
        /// Rewrites every Value List wired into the Sheet Size Mode input so its items
        /// match the known sheet formats. Lists that already match are left alone.
        /// </summary>
        private void PopulateValueLists(bool scheduleExpire)
        {
            try
            {
                int idx = -1;
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == "Sheet Size Mode") { idx = i; break; }
                int changed = 0;
                // With no size input, nothing is rewritten and the run still reports success.
                if (idx < 0) { _lastVlPopulate = "OK(changed=0)"; return; }

                foreach (var src in Params.Input[idx].Sources)
                {
                    var vl = src as GH_ValueList;
                    if (vl is null) continue;
                    // Skips lists whose item names already equal the known sizes in the same
                    // order. This keeps a matching list from being cleared and expired on every
                    // solve.
                    if (vl.ListItems.Select(it => it.Name)
                        .SequenceEqual(PortValueLists.CmapSheetSizes)) continue;
                    vl.ListItems.Clear();
                    foreach (var name in PortValueLists.CmapSheetSizes)
                        vl.ListItems.Add(new GH_ValueListItem(name, $"\"{name}\""));
                    changed++;
                    if (scheduleExpire)
                    {
                        var doc = OnPingDocument();
                        // The expiry callback runs in a scheduled solution about 10 ms later,
                        // rather than inside the solve that is running now.
                        doc?.ScheduleSolution(10, d =>
                        {
                            vl.ExpireSolution(true);
                        });
                    }
                    else vl.ExpireSolution(true);
                }
                _lastVlPopulate = $"OK(changed={changed})";
            }
            catch (Exception ex)
            {
                // Any exception ends the loop and is recorded here. It is not rethrown, so
                // SolveInstance still reads the inputs and sets the output.
                _lastVlPopulate = $"FAIL: {ex.GetType().Name}: {ex.Message}";
            }
        }
        protected override Bitmap? Icon => IconLoader.Load("util-sheet-setup");

        public override Guid ComponentGuid =>
            new Guid("34d0fca3-82af-4db2-af24-10ea91890920");
    }
}
