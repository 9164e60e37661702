using System;
using System.Collections.Generic;
using System.Drawing;
using Antlion.Contract;
using Grasshopper.Kernel;
using SynoFen.Licensing;

namespace Antlion.Shell
{
    /// <summary>
    /// The one place a customer ever touches licensing: in Grasshopper, where
    /// every other component also lives. Does nothing but register keys.
    /// Logic: SynoFen.Licensing.
    /// </summary>
    public class AntlionLicenseComponent : AntlionComponent
    {
        private bool _lastRegister;
        private bool _lastDiagnose;
        private string _menuNote;

        // Wire the shared licensing library to this plugin.
        static AntlionLicenseComponent()
        {
            // Set in the static constructor so that the shared licensing library carries this
            // plugin's name before any instance solves.
            LicenseMessages.PluginName = "Antlion";
            LicenseMessages.UserAgent = "Antlion/" + PluginVersionLabel +
                " (+https://synofen.github.io)";
            // Licensing's gate messages wrap like everything else.
            GhGate.FormatMessage = Diag.Wrap;
        }
        private string _status = "";

        /// <summary>
        /// True until the first solve after the component is loaded. That solve
        /// neither registers nor diagnoses, so a saved Register = True does not
        /// fire on open; if Register was already on and no key was stored this
        /// session, the status is prefixed with the already-on note.
        /// </summary>
        private bool _justLoaded = true;

        public AntlionLicenseComponent()
            : base("License", "License",
                Desc.Wrap("Register your Antlion license key. Enter the key once — every definition on this computer is unlocked."),
                "Antlion", "Util") { }

        public override GH_Exposure Exposure { get { return GH_Exposure.quarternary; } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("License Key", "Key", "Paste the license key from your customer portal", GH_ParamAccess.item, "");
            pManager[0].Optional = true;
            pManager.AddBooleanParameter("Register", "Register", "Flip to True once to register the key on this computer", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Diagnose", "Diagnose", "Flip to True to test the connection to the license server", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Whether the license is active, and what to do if it is not", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string key = "";
            bool register = false;
            bool diagnose = false;
            DA.GetData(0, ref key);
            DA.GetData(1, ref register);
            DA.GetData(2, ref diagnose);

            try
            {
                // Registering or diagnosing happens on the off -> on edge, so the
                // customer can leave Register or Diagnose = True in a saved file
                // without it firing on every open.
                bool registerEdge = register && !_lastRegister;
                // Only a false-to-true change between solves counts as a press.
                bool diagnoseEdge = diagnose && !_lastDiagnose;
                // Records that Register was already on when the file opened, for the note shown in
                // the status branch.
                bool freshRegister = _justLoaded && register;
                // The first solve after loading never registers or diagnoses, but still stores the
                // inputs so the next change is measured against them.
                if (_justLoaded) { registerEdge = false; diagnoseEdge = false; _justLoaded = false; }
                _lastRegister = register;
                _lastDiagnose = diagnose;

                if (registerEdge)
                {
                    RegisterResult res = LicenseCore.Register(key);
                    _status = res.Message;
                    AddRuntimeMessage(res.Ok ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Warning, Diag.Wrap(res.Message));
                    if (res.Ok)
                    {
                        _status = _status + "\n\n" + LicenseCore.Status();
                        // Refresh runs only on success, so gated components re-solve only when the
                        // licence may have changed.
                        GhGate.RefreshGated(this);
                    }
                }
                else if (diagnoseEdge)
                {
                    _status = LicenseCore.Diagnose();
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connection diagnostics complete.");
                }
                else
                {
                    _status = LicenseCore.Status();
                    // The note is added only when nothing is stored, telling the user that a saved
                    // True did not register anything.
                    if (freshRegister && !LicenseCore.HasStoredKey)
                        _status = LicenseMessages.RegisterAlreadyOn() + "\n\n" + _status;
                    // Status runs every solve, so a stale licence state is refreshed here and
                    // gated components are updated through the UI callback.
                    LicenseCore.RefreshIfStale(GhGate.RefreshAllGatedOnUi);
                }
            }
            catch (Exception ex)
            {
                _status = "License check failed unexpectedly. Please contact support.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Diag.Wrap(_status + " (" + ex.GetType().Name + ")"));
            }

            // Status is set even after an exception, so the output always carries a readable
            // message.
            DA.SetData(0, _status);

            // Menu results are deferred to next solve; show them whenever any
            // later solve happens (button press dirties the canvas).
            if (_menuNote != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Diag.Wrap(_menuNote));
                // Cleared after showing, so each menu note appears in one solve only.
                _menuNote = null;
            }
        }

        /// <summary>
        /// Standard Grasshopper menu entries (right-click the component): manage
        /// the subscription and report a problem.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_Component.Menu_AppendSeparator(menu);
            GH_Component.Menu_AppendItem(menu, "Manage subscription", (s, e) => ManageSubscription());
            GH_Component.Menu_AppendItem(menu, "Report a problem", (s, e) => ReportProblem());
        }

        private void ManageSubscription()
        {
            if (!SupportInfo.OpenInBrowser("https://polar.sh/synofen/portal"))
                Note("Could not open the browser. Your customer portal is at https://polar.sh/synofen/portal");
        }

        /// <summary>
        /// Opens the problem report form with the plugin's version details
        /// pre-filled and copies them to the clipboard. If the browser will not
        /// open, the note gives the form's address.
        /// </summary>
        private void ReportProblem()
        {
            List<KeyValuePair<string, string>> facts = SupportInfo.Collect();
            // Copying runs before the browser opens, so the clipboard has the details even when
            // the browser fails to open.
            bool copied = SupportInfo.CopyToClipboard(SupportInfo.ClipboardText(facts));
            if (SupportInfo.OpenInBrowser(SupportInfo.PrefillUrl(facts)))
                Note("The problem report form is open in your browser. Your Antlion, Rhino and Windows versions are attached to it automatically" +
                    (copied ? " - they are also on your clipboard, with the full last error, if you want to paste them into the form."
                            : "."));
            else
                Note("Could not open the browser. Report the problem at https://synofen.github.io/antlion/troubleshooting/#report-a-problem" + (copied
                        ? " - your Antlion, Rhino and Windows versions are on your clipboard to paste into the form." : "."));
        }

        /// <summary>Menu handlers run outside the solve, so the note is kept and
        /// shown by the solve this triggers.</summary>
        private void Note(string s)
        {
            _menuNote = s;
            // The solve is expired so the note shows now, rather than waiting for the next input
            // change.
            ExpireSolution(true);
        }

        protected override Bitmap Icon => IconLoader.Load("util-license");

        public override Guid ComponentGuid => new Guid("a1c0b7e2-5d34-4f8b-9a61-7c0d5e9f2b10");
    }
}
