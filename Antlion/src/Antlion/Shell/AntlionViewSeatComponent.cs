/*
 * Resolves one seat from Seat Map data, using either tier/zone/seat number or an address text,
 * through ViewSeatLogic.RunViewSeat, which returns the eye point, focal point, gaze end, sight
 * line, warnings and report. Inputs are read by name after DA is swapped for the
 * PanelIntake-wrapped accessor. When Apply or Live is true on a solve and both the eye and gaze
 * end are valid, ApplyCamera moves a Rhino viewport to look from the eye to the gaze end using the
 * chosen lens. Point and line outputs are set only when valid, while Debug is always written with
 * the apply outcome and any lens correction. Apply and Live are both plain booleans here, so the
 * camera moves on every solve that either one is true.
 */
using System;
using System.Drawing;
using System.Linq;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell.Panel;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    [LicenseGated("antlion.core")]
    public class AntlionViewSeatComponent : AntlionComponent
    {
        /// <summary>
        /// Used only as the logic= label in the Debug text.
        /// </summary>
        private const string LogicTypeNameConst = "ViewSeatLogic";

        // Shell-side diagnostics only - the logic's MVID is never passed into it.
        private static string LogicMvid => typeof(ViewSeatLogic).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);

        public AntlionViewSeatComponent()
            : base(
                "Seat View",
                "Seat View",
                Contract.Desc.Wrap("Looks through a spectator's eyes. Wire the Seat Map SMD and pick a seat by tier, zone and seat number - or type its address like \"T1 05 S 25\" - press apply, and the perspective viewport jumps to that seat's analysis eye point looking at its own focal point - the same eye and focus the C-value map measures. Turn live on and the yaw and pitch sliders let you look around from the fixed eye point, so you can judge a vomitory rail or a cut-edge railing exactly as the seated spectator would see it."),
                "Antlion",
                "Bowl Analysis")
        { }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Seat Map Data", "SMD", "The seat map from Seat Map - the one wire this component needs", GH_ParamAccess.item);
            // The defaults of 1 are also the starting values in SolveInstance, so an absent input
            // still picks tier 1, zone 1, seat 1.
            pManager.AddIntegerParameter("Tier", "Tier", "Which tier the seat is on, 1 = lowest - numbered the way Seat Map numbers them, so merged stands' tiers with the same tier label are one tier (default 1)", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Zone", "Zone", "Which zone of the tier, counted the way Seat Map numbers them (default 1)", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Seat Number", "Seat No", "The seat number inside the zone, as the map prints it (default 1)", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Yaw", "Yaw", "Look left or right from the eye point, in degrees. + = left (default 0)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Pitch", "Pitch", "Look up or down from the eye point, in degrees. + = up (default 0)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Lens", "Lens", "Camera lens, 35mm-film equivalent. 50 is a natural human view (default 50)", GH_ParamAccess.item, 50.0);
            pManager.AddBooleanParameter("Apply", "Apply", "Wire a Button to move the perspective viewport to this seat. One press, one jump", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Live", "Live", "On = the viewport follows every change, so you can look around by sliding (default false)", GH_ParamAccess.item, false);
            // Optional. vsAddress stays null unless GetData returns a value, and that value goes
            // to the logic alongside tier, zone and seat number.
            pManager.AddTextParameter("Address", "Address", "A seat address like T1 05 S 25. Wired, it wins over Tier, Zone and Seat Number", GH_ParamAccess.item);
            pManager[9].Optional = true;
            pManager.AddGenericParameter("Panel Values", "Panel", "Every value from Input Panel, as one bundle. Anything you wire in yourself wins over it", GH_ParamAccess.item);
            pManager[10].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Eye Point", "Eye", "Where the camera stands - the same point the C-value map measures from", GH_ParamAccess.item);
            pManager.AddPointParameter("Focal Point", "Focal", "What the seat is graded against, before Yaw and Pitch", GH_ParamAccess.item);
            pManager.AddLineParameter("Sight Line", "Sight", "The eye-to-target line actually applied to the viewport", GH_ParamAccess.item);
            pManager.AddTextParameter("Debug", "Debug", "Developer diagnostic output for tracking down bugs. Copy this when reporting a problem", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (GhGate.Blocked(this)) return;
            DA = Antlion.Shell.Panel.PanelIntake.Wrap(this, DA, "Panel Values");

            var contractAsm = typeof(Warning).Assembly.GetName().Name ?? "Contract";
            int contractCount = AppDomain.CurrentDomain.GetAssemblies()
                .Count(a => string.Equals(a.GetName().Name, contractAsm, StringComparison.Ordinal));

            int viewTier = 1;
            int tierIdx = IndexOf("Tier");
            if (tierIdx >= 0) DA.GetData(tierIdx, ref viewTier);
            int viewZone = 1;
            int zoneIdx = IndexOf("Zone");
            if (zoneIdx >= 0) DA.GetData(zoneIdx, ref viewZone);
            int viewSeatNumber = 1;
            int seatNumberIdx = IndexOf("Seat Number");
            if (seatNumberIdx >= 0) DA.GetData(seatNumberIdx, ref viewSeatNumber);
            double viewYaw = 0.0;
            int yawIdx = IndexOf("Yaw");
            if (yawIdx >= 0) DA.GetData(yawIdx, ref viewYaw);
            double viewPitch = 0.0;
            int pitchIdx = IndexOf("Pitch");
            if (pitchIdx >= 0) DA.GetData(pitchIdx, ref viewPitch);
            double viewLens = 50.0;
            int lensIdx = IndexOf("Lens");
            if (lensIdx >= 0) DA.GetData(lensIdx, ref viewLens);
            string lensNote = "";
            // Written as !(x > 0) so NaN is caught along with zero and negative values. For
            // example, a lens of 0 adds " | lens=50(given 0)" to Debug and a remark, then 50 is
            // used.
            if (!(viewLens > 0.0))
            {
                // Invariant culture keeps the decimal point as '.' in the Debug text, whatever the
                // user's locale.
                lensNote = " | lens=50(given " + viewLens.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Diag.Wrap("Lens must be above 0 - the default 50 was used for the camera."));
                viewLens = 50.0;
            }
            bool viewApply = false;
            int applyIdx = IndexOf("Apply");
            if (applyIdx >= 0) DA.GetData(applyIdx, ref viewApply);
            bool viewLive = false;
            int liveIdx = IndexOf("Live");
            if (liveIdx >= 0) DA.GetData(liveIdx, ref viewLive);
            SeatMapData? vsSmd = null;
            string? vsAddress = null;
            int seatMapDataIdx = IndexOf("Seat Map Data");
            object? vsSmdObj = null;
            // Anything that is not SeatMapData, or a failed read, leaves vsSmd null, and null is
            // still passed to the logic.
            if (seatMapDataIdx >= 0 && DA.GetData(seatMapDataIdx, ref vsSmdObj)) vsSmd = Unwrap(vsSmdObj) as SeatMapData;
            int addressIdx = IndexOf("Address");
            string vsAddressTmp = "";
            if (addressIdx >= 0 && DA.GetData(addressIdx, ref vsAddressTmp)) vsAddress = vsAddressTmp;

            // Unset defaults let the IsValid checks below skip any point or line the logic did not
            // produce.
            Point3d vsEye = Point3d.Unset;
            Point3d vsFocal = Point3d.Unset;
            Point3d vsGazeEnd = Point3d.Unset;
            Line vsSight = Line.Unset;
            System.Collections.Generic.List<Warning> vsWarnings = new System.Collections.Generic.List<Warning>();
            string vsReport = "";
            bool didCompute = false;
            string exceptionSummary = "none";
            string vsApplied = "no";

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                (vsEye, vsFocal, vsGazeEnd, vsSight, vsWarnings, vsReport) =
                    ViewSeatLogic.RunViewSeat(vsSmd, viewTier, viewZone, viewSeatNumber, viewYaw, viewPitch, vsAddress);
                didCompute = true;

                // The camera targets the gaze end, which comes after yaw and pitch, not the focal
                // point. Because this call sits inside the try, an exception here still reports an
                // error, but didCompute is already true, so the outputs are written.
                if ((viewApply || viewLive) && vsEye.IsValid && vsGazeEnd.IsValid)
                {
                    // vsApplied records "yes", "no viewport" when ApplyCamera finds no document or
                    // view, or stays "no" when the camera was not moved.
                    vsApplied = ApplyCamera(vsEye, vsGazeEnd, viewLens) ? "yes" : "no viewport";
                }
            }
            catch (Exception ex)
            {
                exceptionSummary = ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Diag.Wrap("Compute exception: " + exceptionSummary));
            }
            sw.Stop();
            double computeMs = sw.Elapsed.TotalMilliseconds;

            string warningsSummary;
            if (didCompute)
            {
                // Each output is set separately, so an invalid eye leaves only that output empty.
                if (vsEye.IsValid) SetOut("Eye Point", vsEye);
                if (vsFocal.IsValid) SetOut("Focal Point", vsFocal);
                if (vsSight.IsValid) SetOut("Sight Line", vsSight);

                warningsSummary = Antlion.Shell.Diag.SurfaceInfo(this, vsWarnings);
            }
            else
            {
                vsReport = "FAILED (exception)";
                warningsSummary = "SKIP(exception)";
            }
            // Debug is written through Diag.SetDebug instead of the local SetOut, and is skipped
            // only if no output is named "Debug".
            int debugIdx = IndexOfOutput("Debug");
            if (debugIdx >= 0)
                Diag.SetDebug(DA, debugIdx,
                    BuildInfra(contractCount) + " | " +
                    vsReport + " | " +
                    "applied=" + vsApplied + lensNote + " | " +
                    "warnings=" + warningsSummary + " | " +
                    "compute_ms=" + computeMs.ToString("F1") + " | " +
                    "exception=" + exceptionSummary);

            int IndexOf(string name)
            {
                for (int n = 0; n < Params.Input.Count; n++)
                    if (Params.Input[n].Name == name) return n;
                return -1;
            }

            int IndexOfOutput(string name)
            {
                for (int n = 0; n < Params.Output.Count; n++)
                    if (Params.Output[n].Name == name) return n;
                return -1;
            }

            // Sets a single value through Diag.PortValue by output name, and does nothing if the
            // name is not found.
            void SetOut(string name, object value)
            {
                int idx = IndexOfOutput(name);
                if (idx >= 0) DA.SetData(idx, Diag.PortValue(name, value));
            }
        }

        /// <summary>Moves the live RhinoViewport to sit at the seat looking at its own focal point.
        /// The perspective camera is switched on if it is not already, since SetCameraLocations alone
        /// does nothing useful when the active view is a parallel one. Returns false when there is
        /// no document or view to drive.</summary>
        private static bool ApplyCamera(Point3d eye, Point3d target, double lens)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;

            // Looks up a view titled "Perspective" without case sensitivity, then falls back to
            // the active view.
            RhinoView? view = doc.Views.Find("Perspective", false) ?? doc.Views.ActiveView;
            if (view == null) return false;

            RhinoViewport vp = view.ActiveViewport;
            if (!vp.IsPerspectiveProjection)
            {
                // The false argument asks for a non-symmetric frustum, and the chosen lens is
                // passed in.
                vp.ChangeToPerspectiveProjection(false, lens);
            }

            // RhinoCommon takes the target first and the camera location second.
            vp.SetCameraLocations(target, eye);
            // Set even when the projection was already perspective, so changing Lens always takes
            // effect.
            vp.Camera35mmLensLength = lens;
            // Redraws so the new camera shows without waiting for another view update.
            view.Redraw();
            return true;
        }

        /// <summary>
        /// Returns a GH_ObjectWrapper's inner value, or the object itself.
        /// </summary>
        private static object? Unwrap(object? o) => o is GH_ObjectWrapper w ? w.Value : o;

        /// <summary>
        /// Unlike the View Limit component, this tag has no value-list status, because this
        /// component fills no value lists.
        /// </summary>
        private string BuildInfra(int contractCount)
        {
            return $"[{Shell.Diag.CompId(this)} (ANTLION-VIEWSEAT)] mode=static | " +
                   $"contract={contractCount} | logic={LogicTypeNameConst} | asm_mvid={LogicMvid}";
        }

        protected override Bitmap Icon => IconLoader.Load("bowl-analysis-seat-view");
        public override Guid ComponentGuid => new Guid("2C7E94B1-5A3F-4D06-9B8C-E14F70A2D693");
    }
}
