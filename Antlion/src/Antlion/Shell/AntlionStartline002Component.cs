/*
 * Builds an oval start line. SolveInstance reads each input by port name into a local preset to
 * its default and normalizes the oval mode text. It hands everything to
 * Startline002Logic.RunStartline002 and writes the returned start-line object, curve, arc centers
 * and radii to outputs also found by name. Oval Mode value lists wired in are refilled from
 * StartlineConstants.OvalModes when the component joins a document and again on each solve, with
 * the outcome kept in _lastVlPopulate. A Debug line is written after every solve that passes the
 * gate, combining assembly details, that outcome, a result summary, timing and any caught
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionStartline002Component : AntlionComponent
    {
        // Startline Oval: four tangent arcs, or a true ellipse. Buildable too.

        private readonly Startline002Logic _logic = new Startline002Logic();

        /// <summary>
        /// Outcome of the latest value-list fill, read only by BuildInfra for the Debug line; stays
        /// "n/a" until PopulateValueLists first runs.
        /// </summary>
        private string _lastVlPopulate = "n/a";

        /// <summary>
        /// Category Antlion, subcategory Bowl; the display name starts with two U+200A characters
        /// that the nickname lacks.
        /// </summary>
        public AntlionStartline002Component()
            : base(
                "\u200A\u200AStartline Oval",
                "Startline Oval",
                Desc.Wrap("Start line as an oval around the field — four tangent arcs, or a true ellipse. Use when the bowl has no straight sides."),
                "Antlion", "Bowl")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Ports are numbered in registration order, Field Info 0 through Panel Values 7. The
        /// Optional flags below index by position, so inserting a port means updating them, while
        /// SolveInstance finds ports by name.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field",
                "The field, straight from Field - gives the outline and its rotation",
                GH_ParamAccess.item);
            pManager[0].Optional = true;

            pManager.AddCurveParameter("Source Outline", "Source",
                "Build the oval around this curve instead. Used only when Field Info is not wired",
                GH_ParamAccess.item);
            pManager[1].Optional = true;

            // PopulateValueLists looks this port up by the name "Oval Mode", and SolveInstance
            // presets the same "ARC_4CENTER" fallback.
            pManager.AddTextParameter("Oval Mode", "▾ Oval",
                "Four tangent arcs with buildable radii, or a true ellipse (default ARC_4CENTER)",
                GH_ParamAccess.item, "ARC_4CENTER");

            // The figure shown in the description comes from Units.NormText and is separate from
            // the registered default StartlineConstants.DefaultAddLong, so changing one leaves the
            // other as it was.
            pManager.AddNumberParameter("Add Long", "Add Long",
                $"How far past the field the oval reaches along its long axis (default {Units.NormText(25000d, 984d)})",
                GH_ParamAccess.item, StartlineConstants.DefaultAddLong);

            pManager.AddNumberParameter("Add Short", "Add Short",
                $"How far past the field the oval reaches along its short axis (default {Units.NormText(25000d, 984d)})",
                GH_ParamAccess.item, StartlineConstants.DefaultAddShort);

            pManager.AddNumberParameter("Snap Unit", "Snap U",
                $"Rounding step used by Radius Snap (default {Units.NormText(100d, 4d)})",
                GH_ParamAccess.item, StartlineConstants.DefaultSnapUnit);

            pManager.AddBooleanParameter("Radius Snap", "Snap",
                "Round the arc radii to whole units so they are easier to set out on site (default false)",
                GH_ParamAccess.item, false);

            pManager.AddGenericParameter("Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        /// <summary>
        /// The output Name strings here must match those passed to WriteOutput and WriteOutputList
        /// in SolveInstance; a mismatch makes IndexOfOutput return -1, and that output is left
        /// empty without any message.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Start Line", "Start",
                "The start line as one object - curve plus its arc data. Wire into Axis",
                GH_ParamAccess.item);

            pManager.AddCurveParameter("Start Line Curve", "Curve",
                "The start line itself, a closed curve in plan",
                GH_ParamAccess.item);

            pManager.AddPointParameter("Arc Centers", "Centers",
                "The four arc centers you set the oval out from. Empty for TRUE_ELLIPSE - a true ellipse has no arcs to center",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Arc Radii", "Radii",
                "Radius of each arc, matching Arc Centers. Empty for TRUE_ELLIPSE, the same as Arc Centers",
                GH_ParamAccess.list);

            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Passing false expires each refilled list at once; only SolveInstance passes true.
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before DA is wrapped or any output is written, so a blocked solve leaves
            // even Debug unset.
            if (GhGate.Blocked(this)) return;
            // DA is replaced before the first read, and the local functions below capture this
            // same variable. Every GetData, SetData and SetDataList in this method therefore goes
            // through the object PanelIntake.Wrap returns.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");
            // Runs on every solve, so a value list wired in after placement is also refilled.
            PopulateValueLists(scheduleExpire: true);

            // Counts loaded assemblies whose simple name equals, ordinally, that of Warning's
            // assembly; two loaded copies give contract=2 in Debug. "Contract" is used only when
            // GetName().Name is null.
            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            FieldInfo? fieldInfo = null;
            IGH_Goo? fieldGoo = null;
            int fieldInfoIdx = IndexOfInput("Field Info");
            if (fieldInfoIdx >= 0 && DA.GetData(fieldInfoIdx, ref fieldGoo) && fieldGoo is not null)
            {
                // Anything that is not a FieldInfo becomes null here. The original goo is kept in
                // fieldGoo so the warning below can name the type received.
                fieldInfo = fieldGoo.ScriptVariable() as FieldInfo;
            }

            Curve? sourceOutline = null;
            int sourceOutlineIdx = IndexOfInput("Source Outline");
            if (sourceOutlineIdx >= 0) { DA.GetData(sourceOutlineIdx, ref sourceOutline); }

            // Each local starts at the same constant the port registers as its default, which is
            // what the logic receives when the port name is not found.
            double addLong = StartlineConstants.DefaultAddLong;
            int addLongIdx = IndexOfInput("Add Long");
            if (addLongIdx >= 0) { DA.GetData(addLongIdx, ref addLong); }

            double addShort = StartlineConstants.DefaultAddShort;
            int addShortIdx = IndexOfInput("Add Short");
            if (addShortIdx >= 0) { DA.GetData(addShortIdx, ref addShort); }

            string ovalMode = "ARC_4CENTER";
            int ovalModeIdx = IndexOfInput("Oval Mode");
            if (ovalModeIdx >= 0) { DA.GetData(ovalModeIdx, ref ovalMode); }
            // The value returned by PortValueLists.Canon is both what the logic receives and the
            // mode= shown in Debug.
            ovalMode = PortValueLists.Canon(ovalMode, StartlineConstants.OvalModes, StartlineConstants.OvalModeValues);

            bool snapRadii = false;
            int snapRadiiIdx = IndexOfInput("Radius Snap");
            if (snapRadiiIdx >= 0) { DA.GetData(snapRadiiIdx, ref snapRadii); }

            double snapUnit = StartlineConstants.DefaultSnapUnit;
            int snapUnitIdx = IndexOfInput("Snap Unit");
            if (snapUnitIdx >= 0) { DA.GetData(snapUnitIdx, ref snapUnit); }

            // These starting values are what Debug shows when an exception skips their assignment.
            string exceptionLine = "none";
            string curveResult = "FAIL(null)";
            string arcCount = "0";
            string warningsLine = "SKIP(exception)";
            // The timing covers the logic call, the output writes and Diag.SurfaceInfo, and stops
            // after the catch.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                var (startLine, startLineCrv, arcCenters, arcRadii, warnings) = _logic.RunStartline002(
                    fieldInfo, sourceOutline, addLong, addShort, ovalMode, snapRadii, snapUnit);

                // Only when something was wired into Field Info but did not cast to FieldInfo does
                // each SL201 warning get a message naming the received type. This must come before
                // Diag.SurfaceInfo, which receives these same warning objects.
                if (fieldGoo is not null && fieldInfo is null)
                {
                    foreach (var w in warnings)
                    {
                        if (w.code == "SL201") { w.message = $"Field Info received {fieldGoo.TypeName} - wire the Field Info output of Field (or a Source Outline)."; }
                    }
                }

                // A null start line or curve leaves that output unset rather than writing null.
                if (startLine is not null)
                    WriteOutput("Start Line", new GH_ObjectWrapper(startLine));

                if (startLineCrv is not null)
                    WriteOutput("Start Line Curve", startLineCrv);

                WriteOutputList("Arc Centers", arcCenters);
                WriteOutputList("Arc Radii", arcRadii);
                // A returned curve with 4 spans, for example, shows as curve=OK(span=4); arcs=
                // counts the centers, not the radii.
                curveResult = startLineCrv is not null ? $"OK(span={startLineCrv.SpanCount})" : "FAIL(null)";
                arcCount = arcCenters.Count.ToString();

                warningsLine = Diag.SurfaceInfo(this, warnings);
            }
            catch (System.Exception ex)
            {
                // Catches anything thrown by the logic, the output writes or the warning
                // reporting. Its type and message become an Error runtime message and the
                // exception= part of Debug, and outputs written before the throw are not cleared.
                exceptionLine = $"{ex.GetType().Name}: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {exceptionLine}"));
            }

            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;

            // Sits after the try/catch so Debug is written even when the compute throws; F1 shows
            // one decimal, so 12.34 ms prints as compute_ms=12.3.
            WriteOutput("Debug", BuildInfra(contractCount) +
                $" | mode={ovalMode} | curve={curveResult} | arcs={arcCount} | warnings={warningsLine}" +
                $" | compute_ms={computeMs:F1} | exception={exceptionLine}");

            // Returns the first input whose Name equals the argument exactly, or -1, which makes
            // every caller skip that port.
            int IndexOfInput(string name)
            {
                for (int i = 0; i < Params.Input.Count; i++)
                {
                    if (Params.Input[i].Name == name) { return i; }
                }
                return -1;
            }

            int IndexOfOutput(string name)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                {
                    if (Params.Output[i].Name == name) { return i; }
                }
                return -1;
            }

            void WriteOutputList(string name, System.Collections.IEnumerable values)
            {
                int idx = IndexOfOutput(name);
                if (idx >= 0) { DA.SetDataList(idx, values); }
            }

            void WriteOutput(string name, object value)
            {
                int idx = IndexOfOutput(name);
                // The value passes through Diag.PortValue with the port name before SetData.
                if (idx >= 0) { DA.SetData(idx, Diag.PortValue(name, value)); }
            }
        }

        // ---- helpers ----

        private string BuildInfra(int contractCount)
        {
            // ModuleVersionId formatted "N" is 32 hex digits without hyphens; keeping the first 8
            // shows which compiled build of the logic assembly is loaded.
            string logicMvid = typeof(Startline002Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

            return
                $"[{Diag.CompId(this)} (ANTLION-STARTLINE-002)]" +
                " mode=static" +
                $" | contract={contractCount}" +
                " | logic=Startline002Logic" +
                $" | asm_mvid={logicMvid}" +
                $" | vl_populate={_lastVlPopulate}";
        }

        /// <summary>
        /// Fills the ValueLists wired into the option ports with the component's
        /// own option lists. A list whose item names differ from the options is
        /// replaced with the full set.
        /// </summary>
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Any failure is stored in _lastVlPopulate as FAIL text instead of propagating, so
            // filling value lists never stops AddedToDocument or SolveInstance.
            try
            {
                int changed = 0;

                // Oval Mode is the only option port; changed is the number of lists rebuilt on it.
                changed += PopulateOne("Oval Mode", StartlineConstants.OvalModes, scheduleExpire);

                _lastVlPopulate = $"OK(changed={changed})";
            }
            catch (System.Exception ex)
            {
                _lastVlPopulate = $"FAIL: {ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>
        /// Only the first input with this exact name is filled.
        /// </summary>
        private int PopulateOne(string portName, string[] options, bool scheduleExpire)
        {
            foreach (var param in Params.Input)
            {
                if (param.Name == portName) { return PopulateOne(param, options, scheduleExpire); }
            }
            _lastVlPopulate = $"FAIL: port not found {portName}";
            return 0;
        }

        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            foreach (var src in param.Sources)
            {
                if (src is not Grasshopper.Kernel.Special.GH_ValueList valueList) { continue; }

                // SequenceEqual compares names in order and by count. The same options in another
                // order, or one extra item, trigger a full rebuild, while a matching list is
                // neither touched nor expired.
                var identical = valueList.ListItems.Select(it => it.Name).SequenceEqual(options);

                if (!identical)
                {
                    valueList.ListItems.Clear();
                    foreach (var option in options)
                    {
                        // The expression is the option in double quotes, so picking an item
                        // outputs the option as text.
                        valueList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(option, $"\"{option}\""));
                    }
                    changed++;

                    if (scheduleExpire)
                    {
                        // ScheduleSolution runs the callback just before a solution about 10 ms
                        // later, so the list expires outside the current solve; with no document
                        // nothing is scheduled.
                        OnPingDocument()?.ScheduleSolution(10, delegate (GH_Document doc) { valueList.ExpireSolution(true); });
                    }
                    else
                    {
                        // Reached only from AddedToDocument, so the list is expired at once.
                        valueList.ExpireSolution(true);
                    }
                }
            }
            return changed;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-startline-oval");

        /// <summary>
        /// Saved documents find this component by this GUID, so it must stay fixed and differ from
        /// every other component's.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c5f8d0b3-2e4a-4b97-8d16-9f3a0c8b4e51");
    }
}
