using System;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;

namespace SynoFen.Licensing
{
    /// <summary>
    /// The Grasshopper side: mark a component and it stops solving (with nothing better than
    /// inert default outputs) unless the account has the entitlement it declares.
    /// </summary>
    internal static class GhGate
    {
        /// <summary>Identity hook for the display strings — the hosting plugin points this at its locale.</summary>
        public static Func<string, string> FormatMessage = s => s;

        /// <summary>
        /// Any exception from the hook, and a null result, both yield the raw message.
        /// </summary>
        private static string Format(string message)
        {
            try { return FormatMessage?.Invoke(message) ?? message; }
            catch (Exception) { return message; }
        }

        /// <summary>Reads the mark, refreshes lazily, posts the message. True = don't compute.</summary>
        public static bool Blocked(GH_Component component)
        {
            CheckResult result;
            try { result = LicenseGate.Evaluate(component.GetType()); }
            catch (Exception) { return false; } // NEVER let the gate break the component
            // Null from Evaluate means the type carries no LicenseGated mark, so the component
            // computes normally.
            if (result == null) return false; // not gated
            try
            {
                Action onRecovered = RefreshAllGatedOnUi;
                // Throttles the background refresh kick: every 10 minutes while allowed, every
                // minute while blocked, so a recovered license is noticed sooner.
                LicenseCore.RefreshIfStale(onRecovered, result.Ok ? 10 : 1);
            }
            catch (Exception) { }
            // Blocking returns true after posting an Error; the caller is expected to skip
            // computing and leave outputs at their defaults.
            if (!result.Ok)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Format(result.Message));
                return true;
            }
            // Still allowed, but with a day or less of offline use left, so only a Warning is
            // posted.
            if (result.NearExpiry)
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Format(result.Message));
            return false;
        }

        /// <summary>
        /// UI-thread callback handed to <see cref="LicenseCore.RefreshIfStale"/>: re-solve every
        /// open Grasshopper document so anything the gate stopped on a cached answer re-asks now,
        /// instead of the user needing a manual Recompute once the server has agreed with them.
        /// Best-effort — never throws into the refresh task.
        /// </summary>
        public static void RefreshAllGatedOnUi()
        {
            // The refresh task runs off the UI thread, and Grasshopper documents must only be
            // touched on it.
            try { RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    var server = Instances.DocumentServer;
                    if (server == null) return;
                    for (int i = 0; i < server.DocumentCount; i++)
                    {
                        var doc = server.get_Document(i);
                        if (doc != null) ScheduleGated(doc, null);
                    }
                }
                catch (Exception) { }
            })); } catch (Exception) { }
        }

        /// <summary>
        /// A gated component's output changed (someone pasted a key): clear its runtime messages
        /// and solve the document again so it re-asks through <see cref="Blocked"/>. Never the
        /// source component — its own output going stale would loop its OutputsChanged.
        /// </summary>
        public static void RefreshGated(GH_Component source)
        {
            var doc = source.OnPingDocument();
            if (doc == null) return;
            ScheduleGated(doc, source);
        }

        /// <summary>
        /// The 5 ms delay lets the current solution finish before gated components are expired and
        /// re-solved.
        /// </summary>
        private static void ScheduleGated(GH_Document doc, GH_Component source)
        {
            doc.ScheduleSolution(5, d =>
            {
                foreach (var o in d.Objects)
                {
                    // Skips non-components and the source, whose own re-expiry would retrigger its
                    // OutputsChanged.
                    if (!(o is GH_Component c) || ReferenceEquals(c, source)) continue;
                    if (Attribute.IsDefined(c.GetType(), typeof(LicenseGatedAttribute)))
                    {
                        c.ClearRuntimeMessages();
                        // ExpireSolution(false) only marks the component; the scheduled solution
                        // does the recompute, avoiding one solve per component.
                        c.ExpireSolution(false);
                    }
                }
            });
        }
    }
}
