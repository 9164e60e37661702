using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;

namespace Antlion.Tests
{
    // The bowl chain the tests stand on, each stage built once per test run, behind the gate:
    // Field -> Startline Rect -> Axis -> Auto Section -> Stand 2D -> Vomitory -> Seat -> Stand 3D.
    internal static class Bowl
    {
        // SOCCER field 105 x 68 m, a 115 x 78 m start line, 8 m module: 52 axis planes.
        public static readonly Lazy<(FieldInfo field, Curve focal, Axis axis, Curve pc)> Plan = new(() =>
        {
            var f = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0, false, "HALF_S", null, "VERTICAL");
            var sl = new StartlineLogic().RunStartline001(f.info, null, 5000, 5000, "NONE", 2000);
            var ax = Axis002Logic.RunAxis002(sl.log, sl.curve, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            return (f.info, f.focalCurve, ax.axis, ax.pc);
        });

        // Tiers of 15 and 12 rows (1200 then 800 / 850 treads), 1500 apart, the upper stepping up 3000.
        public static readonly Lazy<List<StandSection>> Sections = new(() =>
            Section(new() { 1200, 1200 }, new() { 800, 850 }, new() { 15, 12 }, new() { 1500 }, new() { 3000 }));

        // Stand 2D, Vomitory at its defaults (a vomitory on every second ring segment), Seat at its defaults.
        public static readonly Lazy<(Stand2DResult stand, VomitoryResult vd, SeatResult seats, List<string> debug, List<string> seatDebug)> Seated =
            new(() => Seat(Sections.Value, new()));

        // Stand 3D as its component hands the inputs on: Generate Brep on, no barrier sections.
        public static readonly Lazy<(List<Brep> breps, List<Curve> profiles, List<Warning> warnings, StandResult result)> Body = new(() =>
        {
            var r = StandLogic.RunStand001(Sections.Value, Plan.Value.axis, true, new(), false);
            return (r.breps, r.sectionProfiles, r.warnings, r.result);
        });

        // Auto Section on the axis with the given treads, rows, tier gaps and step ups, the rest at its defaults.
        public static List<StandSection> Section(List<double> frontTreads, List<double> otherTreads, List<int> rows, List<double> gaps, List<double> stepUps) =>
            Section001Logic.RunSection001(Plan.Value.field, null, Plan.Value.pc, frontTreads, otherTreads, rows, gaps, stepUps, new(),
                150, 540, 150, 1200, null, null, 150, false, 10).stands;

        // Stand 2D -> Vomitory (Vom Type Mode as given) -> Seat, with the axis wired into the Seat Result as Seat sets it.
        public static (Stand2DResult stand, VomitoryResult vd, SeatResult seats, List<string> debug, List<string> seatDebug) Seat(List<StandSection> sections,
            List<int> vomTypes)
        {
            var axis = Plan.Value.axis;
            var stand = Stand2d002Logic.RunStand2d002(sections, axis).result;
            var vd = VomitoryLogic.RunVomitory001(sections, axis, stand, new(), new(), 0, new(), new(), 2400, true, vomTypes, 2100, new(), new(), 12, new(), 0).result;
            var run = SeatLogic.RunSeat001(vd, stand, sections, 500, 500, 28, 4, 1000, new(), true, true, 0, 180, false, 0, 900, 1400);
            run.wc.output.result.axis = axis;
            return (stand, vd, run.wc.output.result, run.Item4, run.Item6);
        }
    }
}
