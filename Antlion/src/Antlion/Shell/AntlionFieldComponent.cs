/*
 * Builds a Grasshopper component that reads the field layout inputs by port name, hands them to
 * FieldLogic.RunField001, and writes the returned field info, outline, focal curve, focal point
 * and base point to outputs that are also found by name. When the component is placed on a canvas,
 * and again before each solve, it rewrites any value lists wired into the three mode inputs so
 * their items match the option arrays in FieldConstants. Each solve that gets past the
 * custom-curve check also writes a one-line Debug string. That string joins infrastructure facts
 * with a summary of the result, the warnings, the compute time and any caught exception.
 * _lastVlPopulate carries the outcome of the value-list sync into that Debug text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SynoFen.Licensing;
using Antlion.Contract;
using Antlion.Logic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace Antlion.Shell
{
    [LicenseGated(new[] { "antlion.core" })]
    public class AntlionFieldComponent : AntlionComponent
    {
        // One FieldLogic instance is created per component and reused by every solve.
        private readonly FieldLogic _logic = new FieldLogic();
        // Holds the outcome of the latest value-list sync for BuildInfra. It reads "n/a" until the
        // first sync runs.
        private string _lastVlPopulate = "n/a";

        public AntlionFieldComponent() : base(
            "\u200A\u200A\u200A\u200A\u200AField", "Field",
            Desc.Wrap("Draws the playing field outline for a sport and the focal point every sightline is measured to. Start here \u2014 the rest of the chain hangs off field_info."),
            "Antlion", "Bowl") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Custom Curve", "Curve", "Your own field outline - a closed planar curve, or a planar surface whose border is used. Once wired, the preset Sport Mode is ignored", GH_ParamAccess.item);
            // Input 0 is optional, so the sport preset path runs when no curve is wired.
            pManager[0].Optional = true;
            pManager.AddPlaneParameter("Base Plane", "Plane", "Where the field sits and which way it faces (default world XY)", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddPointParameter("Custom Focal Point", "Custom F", "Your own focal point. Used when Focal Position Mode is CUSTOM, and required for a Custom Curve that is not a rectangle - there it also sets which way the field faces (toward the outline center)", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddTextParameter("Sport Mode", "\u25BE Sport", "Which sport sets the field size and shape (default SOCCER). CUSTOM uses your Custom Curve - wiring the curve does the same", GH_ParamAccess.item, "SOCCER");
            pManager.AddTextParameter("Focal Position Mode", "\u25BE Focal Pos", "Where the focal point sits: HALF_N or HALF_S halfway along a long side, HALF_E or HALF_W at an end, CUSTOM at Custom Focal Point (default HALF_S)", GH_ParamAccess.item, "HALF_S");
            pManager.AddTextParameter("Focal Direction Mode", "\u25BE Focal Dir", "VERTICAL lifts the focal point above the field, HORIZONTAL pulls it inside the outline (default VERTICAL)", GH_ParamAccess.item, "VERTICAL");
            pManager.AddNumberParameter("Focal Offset", "Focal Off", Desc.Wrap("How far the focal point sits from the field surface or outline - Focal Direction says which way. Ball on the ground is 0 (default 0). Treated as 0 for a Custom Curve that is not a rectangle"), GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Rotate 90", "Rotate", "Turn the field a quarter turn so its long side runs the other way (default false)", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            // Index 8 is Panel Values, the ninth input registered. The optional flags at 0, 2 and
            // 8 depend on this registration order.
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Field Info", "Field", "The field as one object - outline, frame, sport and focal point", GH_ParamAccess.item);
            pManager.AddCurveParameter("Field Outline", "Outline", "The playing field outline in plan", GH_ParamAccess.item);
            pManager.AddCurveParameter("Focal Curve", "Focal C", "The outline moved by Focal Offset - lifted (VERTICAL) or pulled inside (HORIZONTAL)", GH_ParamAccess.item);
            pManager.AddPointParameter("Focal Point", "Focal", "The point every sightline aims at", GH_ParamAccess.item);
            pManager.AddPointParameter("Base Point", "Base Pt", "The same point on the field outline, before Focal Offset was applied", GH_ParamAccess.item);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // This call comes from outside a solution, so the value lists are expired at once
            // rather than scheduled.
            PopulateValueLists(scheduleExpire: false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When the gate reports the component as blocked, the solve returns before any output,
            // including Debug, is set.
            if (SynoFen.Licensing.GhGate.Blocked(this)) return;
            // Every later GetData call goes through the accessor returned here instead of the
            // original DA.
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");

            // The sync runs on every solve, but any expiry of a rewritten list is deferred through
            // ScheduleSolution.
            PopulateValueLists(scheduleExpire: true);
            // Counts the loaded assemblies whose simple name exactly matches the contract
            // assembly's name, using an ordinal, case-sensitive comparison. With one copy loaded,
            // Debug shows contract=1, and a second copy loaded would show contract=2.
            string contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            string sportMode = "SOCCER";
            // Ports are located by name, so a missing port leaves the default "SOCCER" in place
            // instead of failing.
            int iMode = MIdx("Sport Mode");
            if (iMode >= 0) DA.GetData(iMode, ref sportMode);

            GeometryBase customCurve = null;
            int iCurve = MIdx("Custom Curve");
            if (iCurve >= 0)
            {
                // Accept a raw curve, a planar surface, or any other geometry - the latter is wrapped as a Grasshopper Surface goo and only unwraps through ScriptVariable().
                Grasshopper.Kernel.Types.IGH_GeometricGoo gooCurve = null;
                if (DA.GetData(iCurve, ref gooCurve) && gooCurve != null)
                {
                    Curve convertedCurve = null;
                    // The first attempt is a secondary conversion to Curve. If that fails, the
                    // fallback takes the goo's script value as GeometryBase, so customCurve can
                    // reach RunField001 as geometry that is not a Curve.
                    if (Grasshopper.Kernel.GH_Convert.ToCurve(gooCurve, ref convertedCurve, Grasshopper.Kernel.GH_Conversion.Secondary) && convertedCurve != null)
                        customCurve = convertedCurve;
                    else
                        customCurve = gooCurve.ScriptVariable() as GeometryBase;
                    // This is reached only when the goo yields neither a curve nor any
                    // GeometryBase. The solve then stops with a warning and sets no outputs, Debug
                    // included.
                    if (customCurve == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap("Custom Curve received " + gooCurve.TypeName + " - wire a closed planar curve, or a planar surface whose border becomes the outline."));
                        return;
                    }
                }
            }

            Plane basePlane = Plane.WorldXY;
            int iPlane = MIdx("Base Plane");
            if (iPlane >= 0) DA.GetData(iPlane, ref basePlane);

            double focalOffset = 0.0;
            int iOffset = MIdx("Focal Offset");
            if (iOffset >= 0) DA.GetData(iOffset, ref focalOffset);

            bool rotate90 = false;
            int iRot = MIdx("Rotate 90");
            if (iRot >= 0) DA.GetData(iRot, ref rotate90);

            string focalPositionMode = "HALF_S";
            int iFocalPos = MIdx("Focal Position Mode");
            if (iFocalPos >= 0) DA.GetData(iFocalPos, ref focalPositionMode);

            Point3d customFocalPointValue = default;
            Point3d? customFocalPoint = null;
            int iCfp = MIdx("Custom Focal Point");
            // A point that is not valid is treated as not supplied, so customFocalPoint stays
            // null.
            if (iCfp >= 0 && DA.GetData(iCfp, ref customFocalPointValue) && customFocalPointValue.IsValid)
                customFocalPoint = customFocalPointValue;

            string focalDirectionMode = "VERTICAL";
            int iFocalDir = MIdx("Focal Direction Mode");
            if (iFocalDir >= 0) DA.GetData(iFocalDir, ref focalDirectionMode);

            // These defaults let the Debug summary below be built even when RunField001 throws.
            Curve outline = null;
            Curve focalCurve = null;
            Point3d? focalPoint = null;
            Point3d? basePoint = null;
            FieldInfo fieldInfoOut = null;
            List<Warning> warnings = new List<Warning>();
            bool computed = false;
            string exceptionText = "none";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Any exception from RunField001 is caught and reported as a warning. In that case
            // computed stays false and only Debug gets a value.
            try
            {
                (outline, focalCurve, focalPoint, fieldInfoOut, warnings, basePoint) = _logic.RunField001(
                    sportMode, customCurve, basePlane, focalOffset, rotate90, focalPositionMode, customFocalPoint, focalDirectionMode);
                computed = true;
            }
            catch (Exception e)
            {
                exceptionText = e.GetType().Name + ": " + e.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap("Compute exception: " + exceptionText));
            }
            sw.Stop();
            // The stopwatch brackets only the RunField001 call, so compute_ms excludes input
            // reading and output writing.
            double computeMs = sw.Elapsed.TotalMilliseconds;

            string outlineStr;
            string focalStr;
            string warnStr;
            if (computed)
            {
                // Each output is set only when its value is non-null, so a missing piece leaves
                // that port empty.
                if (fieldInfoOut is not null) SetOut("Field Info", new Grasshopper.Kernel.Types.GH_ObjectWrapper(fieldInfoOut));
                if (outline is not null) SetOut("Field Outline", outline);
                if (focalCurve is not null) SetOut("Focal Curve", focalCurve);
                if (focalPoint.HasValue) SetOut("Focal Point", focalPoint.Value);
                if (basePoint.HasValue) SetOut("Base Point", basePoint.Value);

                outlineStr = outline is not null ? $"OK(span={outline.SpanCount})" : "FAIL(null)";
                // F0 rounds every coordinate to a whole number. For example, (10.4, -3.6, 2.7)
                // prints as "(10,-4,3) focal_z=3".
                focalStr = focalPoint.HasValue
                    ? $"({focalPoint.Value.X:F0},{focalPoint.Value.Y:F0},{focalPoint.Value.Z:F0}) focal_z={focalPoint.Value.Z:F0}"
                    : "null";
                // Appends each entry of the dimensions dictionary as " key=value", also with F0
                // rounding.
                if (fieldInfoOut is not null && fieldInfoOut.dimensions is not null)
                {
                    foreach (var kv in fieldInfoOut.dimensions)
                        focalStr += $" {kv.Key}={kv.Value:F0}";
                }
                warnStr = Diag.SurfaceInfo(this, warnings);
            }
            else
            {
                // These fixed markers make a failed compute visible in Debug without relying on
                // partial results.
                outlineStr = "FAIL(null)";
                focalStr = "null";
                warnStr = "SKIP(exception)";
            }
            // Debug is set on every path that reaches this point, including after an exception.
            // Its fields are separated by " | ".
            SetOut("Debug", BuildInfra(contractCount) +
                   " | outline=" + outlineStr +
                   " | focal=" + focalStr +
                   " | warnings=" + warnStr +
                   " | compute_ms=" + computeMs.ToString("F1") +
                   " | exception=" + exceptionText);

            // Index of an input/output param by name (-1 if missing).
            int MIdx(string name)
            {
                // Returns the first input whose Name matches exactly; the comparison is
                // case-sensitive.
                for (int i = 0; i < Params.Input.Count; i++)
                    if (Params.Input[i].Name == name) return i;
                return -1;
            }

            // Scans the outputs in the same way MIdx scans the inputs.
            int OutIdx(string name)
            {
                for (int i = 0; i < Params.Output.Count; i++)
                    if (Params.Output[i].Name == name) return i;
                return -1;
            }

            void SetOut(string name, object value)
            {
                int oi = OutIdx(name);
                // Output names that are not found are skipped silently. The value passes through
                // Diag.PortValue before it is set.
                if (oi >= 0) DA.SetData(oi, Diag.PortValue(name, value));
            }
        }

        private string BuildInfra(int contractCount)
        {
            // The "N" format gives 32 hex digits with no hyphens. Keeping the first 8 gives a
            // short tag for the loaded FieldLogic module.
            string logicMvid = typeof(FieldLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return Diag.CheckUnits(this) + " | [" + Diag.CompId(this) + " (ANTLION-FIELD)] mode=static | contract=" + contractCount +
                   " | logic=" + _logic.GetType().Name +
                   " | asm_mvid=" + logicMvid +
                   " | vl_populate=" + _lastVlPopulate;
        }

        // Each dropdown input carries its own optional ValueList source that the component keeps synced with its enum.
        private void PopulateValueLists(bool scheduleExpire)
        {
            // Exceptions are caught so that a failed sync never stops the solve; the failure is
            // recorded only in _lastVlPopulate.
            try
            {
                // Adds up the value lists rewritten across all three mode ports, so "changed=0"
                // means every list already matched.
                int changed = 0;
                changed += PopulateOne("Sport Mode", FieldConstants.ValidFieldTypes, scheduleExpire);
                changed += PopulateOne("Focal Position Mode", FieldConstants.ValidFocalPositions, scheduleExpire);
                changed += PopulateOne("Focal Direction Mode", FieldConstants.ValidFocalDirections, scheduleExpire);
                _lastVlPopulate = "OK(changed=" + changed + ")";
            }
            catch (Exception e)
            {
                _lastVlPopulate = "FAIL: " + e.GetType().Name + ": " + e.Message;
            }
        }

        // Uses the first input named portName. If none is found, it records a failure message and
        // returns 0.
        private int PopulateOne(string portName, string[] options, bool scheduleExpire)
        {
            foreach (IGH_Param p in Params.Input)
                if (p.Name == portName) return PopulateOne(p, options, scheduleExpire);
            _lastVlPopulate = "FAIL: port not found " + portName;
            return 0;
        }

        // Only sources that are GH_ValueList are touched; any other wired source is ignored.
        private int PopulateOne(IGH_Param param, string[] options, bool scheduleExpire)
        {
            int changed = 0;
            foreach (IGH_Param src in param.Sources)
            {
                if (src is not GH_ValueList vl) continue;
                var cur = vl.ListItems.Select(it => it.Name).ToArray();
                // Item names are compared in order, so a list that has the right options in a
                // different order still gets rewritten. A list that already matches is left alone
                // and is not expired.
                if (!cur.SequenceEqual(options))
                {
                    vl.ListItems.Clear();
                    // Each item's expression is the option wrapped in double quotes, so the list
                    // emits that option as text.
                    foreach (var name in options) vl.ListItems.Add(new GH_ValueListItem(name, "\"" + name + "\""));
                    changed++;
                    // During a solve, the expiry is queued 10 ms ahead on the document. If
                    // OnPingDocument returns null, nothing is queued even though the items were
                    // already replaced.
                    if (scheduleExpire)
                        OnPingDocument()?.ScheduleSolution(10, d => vl.ExpireSolution(true));
                    else
                        vl.ExpireSolution(true);
                }
            }
            return changed;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("bowl-field");
        // Grasshopper uses this GUID to identify the component type in saved definitions, so it
        // has to stay fixed.
        public override Guid ComponentGuid => new Guid("2e9bd3e1-166f-4a85-a17e-411653ed9795");
    }
}
