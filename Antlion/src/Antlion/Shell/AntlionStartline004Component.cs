/*
 * Turns a user-drawn curve into a start line. SolveInstance reads an optional Field Info and an
 * optional Custom Curve by port name and passes both to Startline004Logic.RunStartline004. It then
 * writes the returned start-line object, curve, arc centers and radii to outputs found by name. DA
 * is used as received, with no panel bundle or value lists involved. A Debug line with assembly
 * details, result summary, timing and any caught exception is written after every solve that
 * passes the gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionStartline004Component : AntlionComponent
    {
        // Custom Startline: the start line taken from a curve the user draws. Used for
        // a custom field or anything else with no preset shape. Position-by-align on a
        // preset field; taken as drawn on a custom field.

        private readonly Startline004Logic _logic = new Startline004Logic();

        public AntlionStartline004Component()
            : base(
                "\u200ACustom Startline",
                "Custom Startline",
                Desc.Wrap("Start line taken from a curve you draw - aligned to the field frame for a preset field, used as drawn for a custom field. Use when no preset shape fits. An open curve gives a stand with two free ends."),
                "Antlion", "Bowl")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Both ports are optional, so the logic can be reached with null for either or both
        /// inputs.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field",
                "The field, straight from Field. Preset field: your curve is aligned to its frame. Custom field: used as drawn",
                GH_ParamAccess.item);
            pManager[0].Optional = true;

            pManager.AddCurveParameter("Custom Curve", "Curve",
                "Your start-line curve in plan. Closed = a full ring, open = two free ends",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        /// <summary>
        /// Output names here must match the strings SolveInstance writes to, or that output stays
        /// empty.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Start Line", "Start",
                "The start line as one object - curve plus any arcs found in it. Wire into Axis",
                GH_ParamAccess.item);

            pManager.AddCurveParameter("Start Line Curve", "Curve",
                "Your curve - aligned to the field frame (preset field) or exactly as drawn (custom field)",
                GH_ParamAccess.item);

            pManager.AddPointParameter("Arc Centers", "Centers",
                "Center point of every arc found in your curve (empty when it has none)",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Arc Radii", "Radii",
                "Radius of each detected arc, matching Arc Centers",
                GH_ParamAccess.list);

            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Only defers to the base.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Returns before any read or write, so a blocked solve leaves every output, Debug
            // included, unset.
            if (GhGate.Blocked(this)) return;

            // Number of loaded assemblies sharing the simple name of Warning's assembly, shown as
            // contract= in Debug.
            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            FieldInfo? fieldInfo = null;
            IGH_Goo? fieldGoo = null;
            int fieldInfoIdx = IndexOfInput("Field Info");
            // Input that does not cast to FieldInfo becomes null; fieldGoo is used for nothing
            // else, so no warning here names the received type.
            if (fieldInfoIdx >= 0 && DA.GetData(fieldInfoIdx, ref fieldGoo) && fieldGoo is not null)
            {
                fieldInfo = fieldGoo.ScriptVariable() as FieldInfo;
            }

            Curve? customCurve = null;
            int customCurveIdx = IndexOfInput("Custom Curve");
            // Stays null when the port is missing or empty, and is passed to the logic as is.
            if (customCurveIdx >= 0) { DA.GetData(customCurveIdx, ref customCurve); }

            // Debug shows these starting values when an exception skips their assignment.
            string exceptionLine = "none";
            string curveResult = "FAIL(null)";
            string arcCount = "0";
            string warningsLine = "SKIP(exception)";
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // The tuple is unpacked in the same five-part order the outputs are registered.
                var (startLine, startLineCrv, arcCenters, arcRadii, warnings) = _logic.RunStartline004(
                    fieldInfo, customCurve);

                // Null results leave their outputs unset rather than writing null.
                if (startLine is not null)
                    WriteOutput("Start Line", new GH_ObjectWrapper(startLine));

                if (startLineCrv is not null)
                    WriteOutput("Start Line Curve", startLineCrv);

                WriteOutputList("Arc Centers", arcCenters);
                WriteOutputList("Arc Radii", arcRadii);
                curveResult = startLineCrv is not null ? $"OK(span={startLineCrv.SpanCount})" : "FAIL(null)";
                // arcs= reports the number of centers returned, 0 when the logic finds no arcs.
                arcCount = arcCenters.Count.ToString();

                // Reports the warnings through Diag.SurfaceInfo and keeps the returned text for
                // warnings= in Debug.
                warningsLine = Diag.SurfaceInfo(this, warnings);
            }
            catch (System.Exception ex)
            {
                // Any exception from the logic call, the output writes or the warning reporting
                // ends here as an Error runtime message and the exception= part of Debug.
                exceptionLine = $"{ex.GetType().Name}: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap($"Compute exception: {exceptionLine}"));
            }

            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;

            // Placed after the try/catch so Debug is written whether or not the compute threw.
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
            // The first 8 hex digits of the logic assembly's module version id show which compiled
            // build is loaded.
            string logicMvid = typeof(Startline004Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];

            return
                $"[{Diag.CompId(this)} (ANTLION-STARTLINE-004)]" +
                " mode=static" +
                $" | contract={contractCount}" +
                " | logic=Startline004Logic" +
                $" | asm_mvid={logicMvid}";
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-custom-startline");

        /// <summary>
        /// Saved documents locate this component by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e7b0f2d5-4a6c-4db9-af38-b15c2ead6073");
    }
}
