/*
 * Solves Grasshopper components through the Host helper, which sets named inputs, runs the solve
 * and reads named outputs and runtime messages. The legend, sheet setup and gate checks each need
 * only one solve per case.
 */
using Antlion.Contract;
using Antlion.Shell;
using Grasshopper.Kernel;
using SynoFen.Licensing;
using Xunit;

namespace Antlion.Tests
{
    public class ShellTests
    {
        [Fact]
        public void LegendBuildsOneBandPerStepWithOpenEnds()
        {
            // The range 60 to 100 in steps of 10 gives four inner bands plus an open band below
            // and above, so six labels and six colors, while the scheme keeps the five inner
            // edges.
            var c = Host.Solve(new AntlionLegendComponent(), ("Band Min", 60.0), ("Band Max", 100.0), ("Band Step", 10.0));
            Assert.Equal(new object[] { "<60", "60-70", "70-80", "80-90", "90-100", ">=100" }, Host.Out(c, "Band Labels"));
            Assert.Equal(6, Host.Out(c, "Colors").Count);
            var scheme = Assert.IsType<LegendScheme>(Host.Out(c, "Scheme").Single());
            Assert.Equal(new[] { 60.0, 70, 80, 90, 100 }, scheme.edges);
        }

        [Fact]
        public void LegendRefusesAnEmptyRangeAndTooManyBands()
        {
            // Equal min and max leave no range: an error, and no scheme is output.
            var bad = Host.Solve(new AntlionLegendComponent(), ("Band Min", 60.0), ("Band Max", 60.0));
            Assert.Contains("Legend needs max > min and step > 0.", bad.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Empty(Host.Out(bad, "Scheme"));
            // A 0.1 step over the default range asks for more than 500 bands, which is an error.
            var many = Host.Solve(new AntlionLegendComponent(), ("Band Step", 0.1));
            Assert.Contains(many.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("more than 500 legend bands"));
        }

        [Fact]
        public void LegendSpreadsGivenColorsOverTheBands()
        {
            // One inner band plus two open ends gives three bands, so the two given colors are
            // blended and the middle one is grey, with R about 127.
            var c = Host.Solve(new AntlionLegendComponent(), ("Band Min", 0.0), ("Band Max", 10.0), ("Band Step", 10.0),
                ("Colors", new object[] { System.Drawing.Color.Black, System.Drawing.Color.White }));
            var colors = Host.Out(c, "Colors").Cast<System.Drawing.Color>().ToList();
            Assert.Equal(3, colors.Count);
            Assert.Equal(System.Drawing.Color.Black.ToArgb(), colors[0].ToArgb());
            Assert.Equal(127, colors[1].R, 1.0);
            Assert.Equal(System.Drawing.Color.White.ToArgb(), colors[2].ToArgb());
        }

        [Fact]
        public void SheetSetupSanitisesItsInputs()
        {
            // The size is trimmed, 0 columns rises to 1 and a negative margin becomes 0, all
            // without a warning; Message sums up the result.
            var c = Host.Solve(new AntlionSheetSetupComponent(), ("Sheet Size Mode", " A2 "), ("Sheet Columns", 0), ("Scale Step", 250), ("Margin", -5.0), ("Gap", 3.0));
            var s = Assert.IsType<SheetSetup>(Host.Out(c, "Sheet Data").Single());
            Assert.Equal(("A2", 1, 250, 0.0, 3.0), (s.size, s.columns, s.scale_step, s.margin, s.gap));
            Assert.Equal("A2 x1 1:250n", c.Message);
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void TheGateRefusesAGatedComponentWhenNoLicenceIsHeld()
        {
            // The field component is gated, so with no licence held it reports an error and
            // outputs nothing, while the legend is not gated.
            var c = Host.Solve(new AntlionFieldComponent());
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("No license found."));
            Assert.Empty(Host.Out(c, "Field Outline"));
            Assert.False(GhGate.Blocked(new AntlionLegendComponent()));
        }

        [Fact]
        public void SheetSetupPassesAnUnknownSizeOnWithAWarning()
        {
            // An unknown size is passed on as given, with a warning.
            var c = Host.Solve(new AntlionSheetSetupComponent(), ("Sheet Size Mode", "B5"));
            Assert.Equal("B5", ((SheetSetup)Host.Out(c, "Sheet Data").Single()).size);
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("Unknown sheet size"));
        }
    }
}
