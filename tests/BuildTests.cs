using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Stand 3D Plus behind the gate, on the chain of Stand3dTests (tiers of 15 and 12 rows, 19450 seats),
    // with the Stand 3D body wired as Stand Body.
    public class BuildTests
    {
        private static readonly Lazy<(SeatResult seats, StandResult body)> Chain = new(() =>
        {
            var field = new FieldLogic().RunField001("SOCCER", null, Plane.WorldXY, 0, false, "HALF_S", null, "VERTICAL").info;
            var sl = new StartlineLogic().RunStartline001(field, null, 5000, 5000, "NONE", 2000);
            var ax = Axis002Logic.RunAxis002(sl.log, sl.curve, 8000, "FILL_BOTH_ENDS", false, 4, 0, 5000);
            var sec = Section001Logic.RunSection001(field, null, ax.pc, new() { 1200, 1200 }, new() { 800, 850 }, new() { 15, 12 },
                new() { 1500 }, new() { 3000 }, new(), 150, 540, 150, 1200, null, null, 150, false, 10);
            var stand = Stand2d002Logic.RunStand2d002(sec.stands, ax.axis).result;
            var vd = VomitoryLogic.RunVomitory001(sec.stands, ax.axis, stand, new(), new(), 0, new(), new(), 2400, true, new(), 2100, new(), new(), 12, new(), 0).result;
            var run = SeatLogic.RunSeat001(vd, stand, sec.stands, 500, 500, 28, 4, 1000, new(), true, true, 0, 180, false, 0, 900, 1400);
            run.wc.output.result.axis = ax.axis;
            return (run.wc.output.result, StandLogic.RunStand001(sec.stands, ax.axis, true, new(), false).result);
        });

        [Fact]
        public void Stand3dPlusKeepsOneSolidPerTierAndLiftsEverySeatToItsTread()
        {
            var (br, breps, planes, planeTier, steps, stepTier, decks, (deckTier, warnings, info, _)) =
                Build001Logic.RunBuild001(Chain.Value.seats, new List<bool>(), Chain.Value.body);
            Assert.StartsWith("mode=SBD", info);
            Assert.Equal(new[] { 0, 1 }, br.stand_tier);
            Assert.All(breps, b => Assert.True(b.IsSolid));
            Assert.Equal(new[] { 9512, 9938 }, new[] { planeTier.Count(t => t == 0), planeTier.Count(t => t == 1) });
            Assert.Equal(new[] { 0, 270, 550, 840, 1140, 1450, 1760, 2080, 2410, 2740, 3080, 3420, 3770, 4120, 4480.0 }, br.tread_z[0].Select(z => Math.Round(z)));
            Assert.Equal(7480, br.tread_z[1][0], 6);
            // Every seat stands at the height of its own row's tread.
            for (int i = 0; i < planes.Count; i++) Assert.Equal(br.tread_z[planeTier[i]][br.seat_row[i]], planes[i].Origin.Z, 6);
            Assert.Equal(stepTier.Count, steps.Count);
            Assert.NotEmpty(steps);
            Assert.Empty(decks);
            Assert.Empty(warnings);
        }

        [Fact]
        public void Stand3dPlusStopsWithoutTreadsAndSkipsDisabledTiers()
        {
            var none = Build001Logic.RunBuild001(null, new List<bool>(), Chain.Value.body);
            Assert.Equal("no input", none.Item8.bbox);
            Assert.StartsWith("[MISMATCH] Seat Result is not wired", Assert.Single(none.Item8.cap));
            var empty = Build001Logic.RunBuild001(new SeatResult(), new List<bool>(), Chain.Value.body);
            Assert.Equal("SRD incomplete", empty.Item8.bbox);
            Assert.Empty(empty.display);
            var first = Build001Logic.RunBuild001(Chain.Value.seats, new List<bool> { true, false }, Chain.Value.body);
            Assert.Equal(new[] { 0 }, first.result.stand_tier);
            Assert.All(first.planeTier, t => Assert.Equal(0, t));
        }

        [Fact]
        public void Stand3dPlusRebuildsFromRingsWhenTheStandBodyHasNoSolids()
        {
            var noSolids = new StandResult();
            var r = Build001Logic.RunBuild001(Chain.Value.seats, new List<bool>(), noSolids);
            Assert.StartsWith("mode=RING", r.Item8.bbox);
            Assert.Contains(r.Item8.cap, w => w.StartsWith("stand_body is wired but carries no solids"));
            Assert.Equal(new[] { 0, 1 }, r.result.stand_tier.Distinct());
            Assert.Equal(19450, r.planes.Count);
        }
    }
}
