/*
 * Checks the static Units helper against the active Rhino document's model unit system, which each
 * test sets through Model before reading; Dispose returns the document to millimetres after every
 * test.
 */
using Antlion.Contract;
using Rhino;
using Xunit;

namespace Antlion.Tests
{
    // The Units rules every job rests on: read from the active document's unit system.
    public class UnitsTests : IDisposable
    {
        /// <summary>
        /// Refresh follows each unit change so the values read next reflect the new system.
        /// </summary>
        private static void Model(UnitSystem s) { RhinoDoc.ActiveDoc.ModelUnitSystem = s; Units.Refresh(); }

        public void Dispose() => Model(UnitSystem.Millimeters);

        [Fact]
        public void NormTakesTheFigureOfTheModelsFamily()
        {
            Model(UnitSystem.Millimeters);
            Assert.Equal(150, Units.Norm(150, 6));
            Model(UnitSystem.Inches);
            // Inches take the second figure, 6, and NormText appends the unit label.
            Assert.Equal(6, Units.Norm(150, 6));
            Assert.Equal("6 in", Units.NormText(150, 6));
            Model(UnitSystem.Meters);
            // Metres are metric, so the millimetre figure is converted: 150 mm reads 0.15.
            Assert.Equal(0.15, Units.Norm(150, 6), 9);
        }

        [Fact]
        public void LengthsConvertBetweenMillimetresAndModelUnits()
        {
            Model(UnitSystem.Meters);
            Assert.Equal(2.5, Units.L(2500), 9);
            Assert.Equal(2500, Units.ToMm(2.5), 9);
            Assert.Equal("m", Units.Label);
            Assert.True(Units.Known);
        }

        [Fact]
        public void AModelWithoutUnitsFallsBackToScaleOne()
        {
            Model(UnitSystem.None);
            Assert.False(Units.Known);
            Assert.Equal(1.0, Units.Scale);
            Assert.Equal(150, Units.Norm(150, 6));
        }

        [Fact]
        public void FmtPairWidensPrecisionUntilTheValuesDiffer()
        {
            Model(UnitSystem.Millimeters);
            // Both values print as 90 at the default precision, so the pair gains digits until
            // they differ; Fmt alone still rounds to 90 mm.
            Assert.Equal(("89.96 mm", "90 mm"), Units.FmtPair(89.96, 90));
            Assert.Equal("90 mm", Units.Fmt(89.96));
        }
    }
}
