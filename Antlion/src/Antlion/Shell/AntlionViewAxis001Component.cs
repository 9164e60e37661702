/*
 * Labels the axes of an axis system as geometry. It reads the axis and three sizes, letting the
 * Input Panel bundle fill in what is not wired, and passes them to
 * ViewAxis001Logic.RunViewAxis001. It then publishes guide lines, circles, labels and names as
 * parallel lists, plus a one-line debug summary. Every input and output is found by its parameter
 * name, not its position. A compute exception leaves all four lists unset and turns the debug line
 * into a failure report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using SynoFen.Licensing;
using Rhino.Geometry;

namespace Antlion.Shell {
    [LicenseGated("antlion.core")]
    public class AntlionViewAxis001Component : AntlionComponent {
        private const string LogicTypeNameConst = "View Axis001Logic";
        /// <summary>
        /// The first eight hex digits of the logic assembly's module version id ("N" format has no
        /// dashes), so the debug line shows which build of the logic is loaded.
        /// </summary>
        private static string LogicMvid {
            get {
                return typeof(ViewAxis001Logic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            }
        }

        public AntlionViewAxis001Component()
            : base("View Axis", "View Axis",
                   Desc.Wrap("Tags every axis with its number — a guide line running out from "
                           + "each axis point into a circle holding the axis name (A0, A1, ...). "
                           + "The numbers are the same ones Cut and Opening Cut expect in Axis "
                           + "From / Opening From, so you can read them here and leave those "
                           + "heavy previews off."),
                   "Antlion", "Bowl Analysis") { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddGenericParameter("Axis", "Axis",
                "The axis system to label. Wire from Axis, or the pass-through on Stand 2D",
                GH_ParamAccess.item);
            // The same Units.Norm arguments reappear as fallbacks in SolveInstance, so a changed
            // default has to be changed in both places.
            pManager.AddNumberParameter("Guide Length", "Guide",
                "How far each tag line runs out from its axis point (default " + Units.NormText(5000, 200) + ")",
                GH_ParamAccess.item, Units.Norm(5000, 200));
            pManager.AddNumberParameter("Circle Radius", "Circle R",
                "Radius of the circle at the end of each tag line (default " + Units.NormText(1500, 60) + ")",
                GH_ParamAccess.item, Units.Norm(1500, 60));
            pManager.AddNumberParameter("Text Height", "Text H",
                "Height of the axis name text inside each circle (default " + Units.NormText(800, 32) + ")",
                GH_ParamAccess.item, Units.Norm(800, 32));
            pManager.AddGenericParameter("Panel Values", "Panel",
                "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it",
                GH_ParamAccess.item);
            // Only the panel bundle is optional; the three number inputs carry their own defaults.
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddCurveParameter("Guide Lines", "Guides",
                "One tag line per axis. Corner axes sharing a point are drawn once",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Circles", "Circles",
                "The circle at the end of each tag line, matching Guide Lines item for item",
                GH_ParamAccess.list);
            pManager.AddGeometryParameter("Labels", "Labels",
                "The axis name as bakeable text, centered in each circle",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Label Names", "Names",
                "The axis names as plain text, matching Circles item for item",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Debug", "Debug",
                "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA) {
            if (GhGate.Blocked(this)) return;
            // Pull Input Panel's bundle first - anything wired in itself wins.
            DA = Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");
            // Counts loaded assemblies with the same simple name as the one holding Warning; the
            // debug line reports this as contract=N, so a second loaded copy reads as contract=2.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            object axisIn = null;
            int iAxis = IndexOfInput("Axis");
            if (iAxis >= 0) DA.GetData<object>(iAxis, ref axisIn);
            // Only a GH_ObjectWrapper is peeled; anything that is not an Axis after that reaches
            // the logic as null.
            Axis axis = Unwrap(axisIn) as Axis;

            // Each local starts at its default and GetData leaves it untouched when the input has
            // no value, so an unread input keeps the default.
            double guideLen = Units.Norm(5000, 200);
            int iGuide = IndexOfInput("Guide Length");
            if (iGuide >= 0) DA.GetData(iGuide, ref guideLen);

            double textH = Units.Norm(800, 32);
            int iText = IndexOfInput("Text Height");
            if (iText >= 0) DA.GetData(iText, ref textH);

            double circleR = Units.Norm(1500, 60);
            int iCircle = IndexOfInput("Circle Radius");
            if (iCircle >= 0) DA.GetData(iCircle, ref circleR);

            List<Curve> guides = new List<Curve>();
            List<Curve> circles = new List<Curve>();
            List<GeometryBase> labels = new List<GeometryBase>();
            List<string> names = new List<string>();
            List<Warning> warnings = new List<Warning>();
            string staticInfo = ""; bool okFlow = false; string exceptionSummary = "none";
            var preSw = System.Diagnostics.Stopwatch.StartNew();
            // The logic takes text height before circle radius, unlike the input order, so keep
            // the argument order when editing this call. The deconstruction replaces all six
            // locals at once; on an exception they keep their empty starting values.
            try {
                (guides, circles, labels, names, warnings, staticInfo) = ViewAxis001Logic.RunViewAxis001(
                    axis, guideLen, textH, circleR);
                okFlow = true;
            } catch (Exception ex) {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            preSw.Stop();
            double computeMs = preSw.Elapsed.TotalMilliseconds;

            string warningsInfo = "SKIP(exception)";
            // Outputs and warnings are published only after a clean compute; a failure leaves
            // every list output unset and records warnings=SKIP(exception) instead.
            if (okFlow) {
                SetList(DA, "Guide Lines", guides);
                SetList(DA, "Circles", circles);
                SetList(DA, "Labels", labels);
                SetList(DA, "Label Names", names);
                warningsInfo = Diag.SurfaceInfo(this, warnings);
            } else staticInfo = "FAILED (exception)";

            // The line reads like "[id (ANTLION-VIEWAXIS)] mode=static | contract=1 | logic=… |
            // asm_mvid=… | <logic info> | warnings=… | compute_ms=2.4 | exception=none", with
            // compute_ms covering only the logic call.
            int iDebug = IndexOfOutput("Debug");
            if (iDebug >= 0) Diag.SetDebug(DA, iDebug, BuildInfra(contractCount) + " | " + staticInfo
                + " | warnings=" + warningsInfo + " | compute_ms=" + computeMs.ToString("F1") + " | exception=" + exceptionSummary);
        }

        /// <summary>
        /// Other goo types pass through unchanged, and the caller's Axis cast turns them into null.
        /// </summary>
        private static object Unwrap(object o) {
            var w = o as Grasshopper.Kernel.Types.GH_ObjectWrapper;
            return w == null ? o : w.Value;
        }

        private string BuildInfra(int contractCount) {
            return "[" + Diag.CompId(this) + " (ANTLION-VIEWAXIS)] mode=static | contract=" + contractCount
                   + " | logic=" + LogicTypeNameConst + " | asm_mvid=" + LogicMvid;
        }

        /// <summary>
        /// Returns the first parameter whose Name matches, or -1. Callers skip the read or write on
        /// -1, so renaming a parameter quietly drops its data instead of throwing.
        /// </summary>
        private int IndexOfInput(string n)  { for (int i = 0; i < Params.Input.Count; i++)  if (Params.Input[i].Name  == n) return i; return -1; }
        private int IndexOfOutput(string n) { for (int i = 0; i < Params.Output.Count; i++) if (Params.Output[i].Name == n) return i; return -1; }
        /// <summary>
        /// Does nothing when the named output is missing, which keeps the four list writes
        /// independent of one another.
        /// </summary>
        private void SetList(IGH_DataAccess DA, string name, System.Collections.IEnumerable v) {
            int i = IndexOfOutput(name); if (i >= 0) DA.SetDataList(i, v);
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-analysis-view-axis");
        public override Guid ComponentGuid => new Guid("c0098d50-fb9b-4bb0-943f-9688c414cbc1");
    }
}
