using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Antlion.Contract
{
    /// <summary>
    /// Startline picker constants.
    ///
    /// All length defaults are declared as a Units.Norm(metric, imperial) pair.
    /// </summary>
    public static class StartlineConstants
    {
        // Corner / snap mode dropdowns (component-side behaviour only).
        public const string DefaultCornerMode = "NONE";
        public const string DefaultOvalMode = "ARC_4CENTER";
        public const bool DefaultRadiusSnap = false;

        /// <summary>
        /// Each pair is (metric, imperial); the imperial figure is a rounded equivalent, not an
        /// exact conversion.
        /// </summary>
        public static double DefaultOffsetLong   => Units.Norm(5000, 192);
        public static double DefaultOffsetShort  => Units.Norm(5000, 192);
        public static double DefaultCornerSize   => Units.Norm(2000, 78);
        public static double DefaultAddLong      => Units.Norm(25000, 984);
        public static double DefaultAddShort     => Units.Norm(25000, 984);
        public static double DefaultSnapUnit     => Units.Norm(100, 4);
        /// <summary>
        /// These two use Units.L with no imperial pair, so they come from one figure in every unit
        /// system.
        /// </summary>
        public static double DefaultArcShift     => Units.L(42195);
        public static double DefaultArcRadius    => Units.L(48000);

        // Corner / Oval Mode dropdown choices; OvalModeValues are the stored values for OvalModes.
        public static readonly string[] CornerModes = { "NONE", "ROUND", "CHAMFER" };
        public static readonly string[] OvalModes   = { "Arc 4 center", "True ellipse" };
        /// <summary>
        /// Stored values pair with OvalModes by position; keep both arrays in the same order.
        /// </summary>
        public static readonly string[] OvalModeValues = { "ARC_4CENTER", "TRUE_ELLIPSE" };
    }
}
