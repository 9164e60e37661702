/*
 * Builds a capsule start line from an optional field or source outline plus an arc shift and an
 * arc radius. SolveInstance wraps DA with PanelIntake, then reads each input by port name into a
 * local preset to its default. It passes them to Startline003Logic.RunStartline003 and writes the
 * start-line object, curve, arc centers and radii to outputs found by name. When Field Info held
 * something other than a FieldInfo, the SL301 warning is reworded with the received type before
 * reporting. A Debug line with assembly details, result, timing and any exception is written after
 * every solve that passes the gate.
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
    public class AntlionStartline003Component : AntlionComponent
    {
        // Startline Capsule: two equal semicircles joined by straight sides.

        private readonly Startline003Logic _logic = new Startline003Logic();

        /// <summary>
        /// The display name starts with three U+200A characters that the nickname lacks.
        /// </summary>
        public AntlionStartline003Component()
            : base(
                "\u200A\u200A\u200AStartline Capsule",
                "Startline Capsule",
                Desc.Wrap("Start line as a capsule - two equal semicircles joined by straight sides. The classic athletics track outline."),
                "Antlion", "Bowl")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Ports run from Field Info 0 to Panel Values 4. The Optional flags index by that
        /// position, while SolveInstance finds ports by name.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field",
                "The field, straight from Field - gives the outline and its rotation",
                GH_ParamAccess.item);
            pManager[0].Optional = true;

            pManager.AddCurveParameter("Source Outline", "Source",
                "Build the shape around this curve instead. Used only when Field Info is not wired",
                GH_ParamAccess.item);
            pManager[1].Optional = true;

            // The number in the description comes from Units.LText and is separate from the
            // registered default StartlineConstants.DefaultArcShift.
            pManager.AddNumberParameter("Arc Shift", "Shift",
                $"How far each semicircle center sits from the field center (default {Units.LText(42195d)})",
                GH_ParamAccess.item, StartlineConstants.DefaultArcShift);

            pManager.AddNumberParameter("Arc Radius", "Radius",
                $"Radius of the two end semicircles (default {Units.LText(48000d)})",
                GH_ParamAccess.item, StartlineConstants.DefaultArcRadius);

            pManager.AddGenericParameter("Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            pManager[4].Optional = true;
        }

        /// <summary>
        /// Output names here must match the strings SolveInstance writes to; an unmatched name
        /// leaves that output empty.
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
                "The two semicircle center points, right then left",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Arc Radii", "Radii",
                "Radius of each semicircle",
                GH_ParamAccess.list);

            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Only defers to the base; nothing is filled here.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before any read or write, leaving every output, Debug included, unset.
            if (GhGate.Blocked(this)) return;
            // Reassigned before the first read; the local functions capture DA, so their writes go
            // through the wrapper as well.
            DA = PanelIntake.Wrap(this, DA, "Panel Values");

            // Number of loaded assemblies named like Warning's assembly, shown as contract= in
            // Debug.
            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            FieldInfo? fieldInfo = null;
            IGH_Goo? fieldGoo = null;
            int fieldInfoIdx = IndexOfInput("Field Info");
            if (fieldInfoIdx >= 0 && DA.GetData(fieldInfoIdx, ref fieldGoo) && fieldGoo is not null)
            {
                // A wrong input type becomes null here. fieldGoo is kept so SL301 can be
                // rewritten with the received type name.
                fieldInfo = fieldGoo.ScriptVariable() as FieldInfo;
            }

            Curve? sourceOutline = null;
            int sourceOutlineIdx = IndexOfInput("Source Outline");
            if (sourceOutlineIdx >= 0) { DA.GetData(sourceOutlineIdx, ref sourceOutline); }

            // Preset to the port's registered default, which is passed on when the port name is
            // not found.
            double arcShift = StartlineConstants.DefaultArcShift;
            int arcShiftIdx = IndexOfInput("Arc Shift");
            if (arcShiftIdx >= 0) { DA.GetData(arcShiftIdx, ref arcShift); }

            double arcRadius = StartlineConstants.DefaultArcRadius;
            int arcRadiusIdx = IndexOfInput("Arc Radius");
            if (arcRadiusIdx >= 0) { DA.GetData(arcRadiusIdx, ref arcRadius); }

            // Debug keeps these values when an exception skips their assignment.
            string exceptionLine = "none";
            string curveResult = "FAIL(null)";
            string arcCount = "0";
            string warningsLine = "SKIP(exception)";
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                var (startLine, startLineCrv, arcCenters, arcRadii, warnings) = _logic.RunStartline003(
                    fieldInfo, sourceOutline, arcShift, arcRadius);

                // Runs only when an input arrived that did not cast to FieldInfo. SL301 messages
                // are rewritten in place before Diag.SurfaceInfo reports the same objects.
                if (fieldGoo is not null && fieldInfo is null)
                {
                    foreach (var w in warnings)
                    {
                        if (w.code == "SL301") { w.message = $"Field Info received {fieldGoo.TypeName} - wire the Field Info output of Field (or a Source Outline)."; }
                    }
                }

                // Null results leave their outputs unset instead of writing null.
                if (startLine is not null)
                    WriteOutput("Start Line", new GH_ObjectWrapper(startLine));

                if (startLineCrv is not null)
                    WriteOutput("Start Line Curve", startLineCrv);

                WriteOutputList("Arc Centers", arcCenters);
                WriteOutputList("Arc Radii", arcRadii);
                // arcs= reports the number of centers returned, not the number of radii.
                curveResult = startLineCrv is not null ? $"OK(span={startLineCrv.SpanCount})" : "FAIL(null)";
                arcCount = arcCenters.Count.ToString();

                warningsLine = Diag.SurfaceInfo(this, warnings);
            }
            catch (System.Exception ex)
            {
                // Any exception from the logic call, the output writes or the warning reporting
                // lands here. Outputs written before it stay as written.
                exceptionLine = $"{ex.GetType().Name}: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {exceptionLine}"));
            }

            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;

            // Written after the try/catch, so Debug appears even when the compute throws; it has
            // no mode= or vl_populate= parts.
            WriteOutput("Debug", BuildInfra(contractCount) +
                $" | curve={curveResult} | arcs={arcCount} | warnings={warningsLine}" +
                $" | compute_ms={computeMs:F1} | exception={exceptionLine}");

            // Returns the first input whose Name matches exactly, or -1 so callers skip it.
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
            // The first 8 hex digits of the logic assembly's module version id identify which
            // compiled build is loaded.
            string logicMvid = typeof(Startline003Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

            return
                $"[{Diag.CompId(this)} (ANTLION-STARTLINE-003)]" +
                " mode=static" +
                $" | contract={contractCount}" +
                " | logic=Startline003Logic" +
                $" | asm_mvid={logicMvid}";
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-startline-capsule");

        /// <summary>
        /// Saved documents locate this component by this GUID, so it must never change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d6a9e1c4-3f5b-4ca8-9e27-a04b1d9c5f62");
    }
}
