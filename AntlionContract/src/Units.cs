using System;
using System.Globalization;
using Rhino;

namespace Antlion.Contract
{
    /// <summary>
    /// Model units. Built-in lengths are declared in millimetres (L, A) or as a metric/imperial
    /// pair (Norm) and converted to the active model's units; the text helpers print model
    /// lengths with the model's unit label. Refresh re-reads the active document.
    ///
    /// A millimetre model takes the metric figure of a Norm pair and an inch model the imperial
    /// one as is; other units convert the figure of their family. A model whose unit system has
    /// no known size falls back to a scale of 1 (millimetre figures) with Known false.
    /// </summary>
    public static class Units
    {
        const double MmPerInch = 25.4;
        /// <summary>Tolerance used while no document tolerance is known.</summary>
        const double DefaultTolMm = 0.001;
        /// <summary>Most decimals FmtPair and FmtRange add to tell two values apart.</summary>
        const int MaxDigits = 6;

        /// <summary>The model's unit system (Millimeters until a document has been read).</summary>
        public static UnitSystem System { get; private set; } = UnitSystem.Millimeters;
        /// <summary>Model units per millimetre: 1 in a millimetre model, 1/25.4 in an inch model.</summary>
        public static double Scale { get; private set; } = 1.0;
        /// <summary>False when the model's unit system has no known size (Scale is then 1).</summary>
        public static bool Known { get; private set; } = true;
        /// <summary>The document's absolute tolerance, in model units (0 when none is known).</summary>
        public static double DocTol { get; private set; }
        /// <summary>Unit label printed after numbers: mm, cm, m or in.</summary>
        public static string Label { get; private set; } = "mm";

        static Units() => Refresh();

        /// <summary>
        /// Reads the unit system and tolerance of the active document. Without a document the
        /// current values stay.
        /// </summary>
        public static void Refresh()
        {
            RhinoDoc doc = null;
            // Reading ActiveDoc can throw outside a normal Rhino session; that counts as no document.
            try { doc = RhinoDoc.ActiveDoc; } catch { }
            if (doc == null) return;
            UnitSystem sys = doc.ModelUnitSystem;
            Known = MmPer(sys, out double mm, out string label);
            System = sys;
            Scale = 1.0 / mm;
            Label = label;
            DocTol = doc.ModelAbsoluteTolerance;
        }

        /// <summary>True for the inch family; its models take the imperial figure of a Norm pair.</summary>
        public static bool IsImperial(UnitSystem s) => s == UnitSystem.Inches;

        /// <summary>Millimetres to model length.</summary>
        public static double L(double mm) => mm * Scale;

        /// <summary>Square millimetres to model area.</summary>
        public static double A(double mm2) => mm2 * Scale * Scale;

        /// <summary>Model length to millimetres (the inverse of L).</summary>
        public static double ToMm(double len) => len / Scale;

        /// <summary>
        /// A built-in length as a (metric mm, imperial inch) pair: the metric figure in a
        /// millimetre model, the imperial figure in an inch model, and otherwise the figure of the
        /// model's family converted to its units. The imperial figure is a rounded equivalent, not
        /// an exact conversion.
        /// </summary>
        public static double Norm(double metric, double imperial)
        {
            if (System == UnitSystem.Millimeters) return metric;
            if (System == UnitSystem.Inches) return imperial;
            return IsImperial(System) ? L(imperial * MmPerInch) : L(metric);
        }

        /// <summary>Model tolerance: the document's, or 0.001 mm when it has none.</summary>
        public static double Tol => DocTol > 0 ? DocTol : L(DefaultTolMm);

        /// <summary>A tolerance given in millimetres, never finer than the model tolerance.</summary>
        public static double TolFor(double mm) => Math.Max(L(mm), Tol);

        /// <summary>A relaxed tolerance for fallback joins: factor times the model tolerance.</summary>
        public static double Loose(double factor) => Tol * factor;

        /// <summary>A model length with its unit, e.g. "150 mm" or "4.75 in".</summary>
        public static string Fmt(double len) => Num(len, Digits) + " " + Label;

        /// <summary>
        /// Two model lengths with their unit at one shared precision, widened until differing
        /// values also print differently (so "89.96 mm &lt; 90 mm" never reads "90 mm &lt; 90 mm").
        /// </summary>
        public static (string, string) FmtPair(double a, double b)
        {
            int d = PairDigits(a, b);
            return (Num(a, d) + " " + Label, Num(b, d) + " " + Label);
        }

        /// <summary>A range of model lengths, "lo - hi unit", at one shared precision.</summary>
        public static string FmtRange(double lo, double hi)
        {
            int d = PairDigits(lo, hi);
            return Num(lo, d) + " - " + Num(hi, d) + " " + Label;
        }

        /// <summary>A large model distance in metres, or in feet for the inch family, e.g. "190 m".</summary>
        public static string Big(double len)
        {
            bool imperial = IsImperial(System);
            double v = ToMm(len) / (imperial ? 12 * MmPerInch : 1000.0);
            return v.ToString("0.#", CultureInfo.InvariantCulture) + (imperial ? " ft" : " m");
        }

        /// <summary>A model length as a plain invariant number, the one format of logs and metadata.</summary>
        public static string LenText(double len) => len.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>Text of a Norm default, e.g. "150 mm" or "6 in".</summary>
        public static string NormText(double metric, double imperial) => Fmt(Norm(metric, imperial));

        /// <summary>Text of an L default (one millimetre figure in every unit system).</summary>
        public static string LText(double mm) => Fmt(L(mm));

        /// <summary>
        /// Decimals of Fmt: a tenth of a millimetre in the metric family, a hundredth of an inch
        /// in the imperial one.
        /// </summary>
        static int Digits => Math.Max(0, Math.Min(MaxDigits, (int)Math.Ceiling(-Math.Log10(Norm(0.1, 0.01)) - 1e-9)));

        static int PairDigits(double a, double b)
        {
            int d = Digits;
            while (d < MaxDigits && a != b && Num(a, d) == Num(b, d)) d++;
            return d;
        }

        static string Num(double v, int digits)
            => v.ToString(digits > 0 ? "0." + new string('#', digits) : "0", CultureInfo.InvariantCulture);

        /// <summary>Millimetres per model unit and its label; false (1 mm, "mm") for an unknown system.</summary>
        static bool MmPer(UnitSystem s, out double mm, out string label)
        {
            switch (s)
            {
                case UnitSystem.Millimeters: mm = 1.0; label = "mm"; return true;
                case UnitSystem.Centimeters: mm = 10.0; label = "cm"; return true;
                case UnitSystem.Meters: mm = 1000.0; label = "m"; return true;
                case UnitSystem.Inches: mm = MmPerInch; label = "in"; return true;
                default: mm = 1.0; label = "mm"; return false;
            }
        }
    }
}
