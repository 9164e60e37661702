// Stand-in for RhinoCommon (not the real library): the application (console output, UI-thread work run at once), written from the plug-in's calls.
namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string s) => Console.WriteLine(s);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        /// <summary>Work posted to the UI thread runs at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);
        public static Version Version => new Version(8, 0);
        public static Version ExeVersion => Version;
        public static int ExeServiceRelease => 0;
    }
}
