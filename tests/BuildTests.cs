/*
 * Runs Stand 3D Plus on the seated bowl, passing the Stand 3D result as the stand body. The checks
 * cover the per-tier solids, seat counts per tier and the tread height each seat is lifted to.
 * They also cover the fallbacks for a missing or empty Seat Result, a disabled tier, and a stand
 * body with no solids.
 */
using Antlion.Contract;
using Antlion.Logic;
using Xunit;

namespace Antlion.Tests
{
    // Stand 3D Plus behind the gate, on the Bowl chain (tiers of 15 and 12 rows, 19450 seats),
    // with the Stand 3D body wired as Stand Body.
    public class BuildTests
    {
        [Fact]
        public void Stand3dPlusKeepsOneSolidPerTierAndLiftsEverySeatToItsTread()
        {
            // The eighth item is a nested tuple; its cap list is read here as warnings and its
            // bbox string as info, which names the build mode.
            var (br, breps, planes, planeTier, steps, stepTier, decks, (deckTier, warnings, info, _)) =
                Build001Logic.RunBuild001(Bowl.Seated.Value.seats, new List<bool>(), Bowl.Body.Value.result);
            Assert.StartsWith("mode=SBD", info);
            Assert.Equal(new[] { 0, 1 }, br.stand_tier);
            Assert.All(breps, b => Assert.True(b.IsSolid));
            // 9512 + 9938 = 19450, the full seat count.
            Assert.Equal(new[] { 9512, 9938 }, new[] { planeTier.Count(t => t == 0), planeTier.Count(t => t == 1) });
            // Fifteen heights, one per row of tier 0.
            Assert.Equal(new[] { 0, 270, 550, 840, 1140, 1450, 1760, 2080, 2410, 2740, 3080, 3420, 3770, 4120, 4480.0 }, br.tread_z[0].Select(z => Math.Round(z)));
            // Tier 1 starts 3000 above tier 0's top tread of 4480.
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
            var none = Build001Logic.RunBuild001(null, new List<bool>(), Bowl.Body.Value.result);
            Assert.Equal("no input", none.Item8.bbox);
            // A missing Seat Result gives a single mismatch message and no build.
            Assert.StartsWith("[MISMATCH] Seat Result is not wired", Assert.Single(none.Item8.cap));
            var empty = Build001Logic.RunBuild001(new SeatResult(), new List<bool>(), Bowl.Body.Value.result);
            Assert.Equal("SRD incomplete", empty.Item8.bbox);
            Assert.Empty(empty.display);
            // The false flag drops tier 1, leaving only tier 0's solid and seats.
            var first = Build001Logic.RunBuild001(Bowl.Seated.Value.seats, new List<bool> { true, false }, Bowl.Body.Value.result);
            Assert.Equal(new[] { 0 }, first.result.stand_tier);
            Assert.All(first.planeTier, t => Assert.Equal(0, t));
        }

        [Fact]
        public void Stand3dPlusRebuildsFromRingsWhenTheStandBodyHasNoSolids()
        {
            var noSolids = new StandResult();
            var r = Build001Logic.RunBuild001(Bowl.Seated.Value.seats, new List<bool>(), noSolids);
            // With no solids the build switches to rebuilding from the rings and still places all
            // 19450 seats.
            Assert.StartsWith("mode=RING", r.Item8.bbox);
            Assert.Contains(r.Item8.cap, w => w.StartsWith("stand_body is wired but carries no solids"));
            Assert.Equal(new[] { 0, 1 }, r.result.stand_tier.Distinct());
            Assert.Equal(19450, r.planes.Count);
        }
    }
}
