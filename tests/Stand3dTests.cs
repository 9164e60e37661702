/*
 * Checks the stand solids swept from the Bowl chain's sections and axis, the stops and warnings of
 * the stand run, and the Assemble Bowl merge of seat layouts with stand bodies. Span cuts the
 * shared seated layout between two axis numbers, so two complementary halves can be merged and
 * compared with their parts.
 */
using Antlion.Contract;
using Antlion.Logic;
using Rhino.Geometry;
using Xunit;

namespace Antlion.Tests
{
    // Stand 3D and Assemble Bowl behind the gate, on the Bowl chain (52 axes of 8 m around a
    // 115 x 78 m start line, tiers of 15 and 12 rows, 19450 seats).
    public class Stand3dTests
    {
        // The seat layout kept between two axis numbers, as Cut leaves it.
        private static SeatResult Span(int from, int to) =>
            Cut001Logic.RunCut001Multi(Bowl.Seated.Value.seats, new(), new() { from }, new() { to }, new() { true }, false, true, new(), "AND", new(), new(), "EXTEND").SeatResult;

        [Fact]
        public void Stand3dSweepsOneClosedSolidPerTierUnderItsTreads()
        {
            var (breps, profiles, warnings, result) = Bowl.Body.Value;
            Assert.Equal(2, breps.Count);
            Assert.All(breps, b => Assert.True(b.IsSolid));
            // 104 closed profiles are 52 axis planes times 2 tiers, and they give two closed
            // solids.
            Assert.Equal(104, profiles.Count);
            Assert.All(profiles, c => Assert.True(c.IsClosed));
            // Tier 0 runs from its slab under the front tread (z -150) to the back tread (4480);
            // tier 1 starts 1500 behind and 3000 above it.
            var b0 = breps[0].GetBoundingBox(true); var b1 = breps[1].GetBoundingBox(true);
            Assert.Equal(new[] { -69900, -51400, -150, 69900, 51400, 4480.0 }, new[] { b0.Min.X, b0.Min.Y, b0.Min.Z, b0.Max.X, b0.Max.Y, b0.Max.Z }.Select(v => Math.Round(v)));
            Assert.Equal(new[] { -81950, -63450, 7330, 81950, 63450, 12830.0 }, new[] { b1.Min.X, b1.Min.Y, b1.Min.Z, b1.Max.X, b1.Max.Y, b1.Max.Z }.Select(v => Math.Round(v)));
            // The tier front heights are kept in metadata, 0 for tier 0 and 7480 for tier 1.
            Assert.Equal(new[] { 0, 7480.0 }, (List<double>)result.metadata["tier_front_z"]);
            Assert.Same(breps, result.stand_breps);
            // The ST090 summary line must report both solids closed and no naked edges.
            Assert.Contains(warnings, w => w.code == "ST090" && w.message.StartsWith("solid=2/2 naked_max=0"));
            Assert.DoesNotContain(warnings, w => w.code == "ST033");
            // Coplanar neighbours facing one way are merged: no two faces that share an edge lie
            // on one plane, whatever float noise their normals carry.
            foreach (var b in breps)
            {
                // Each face is read as its plane and its outer loop as a polyline.
                var faces = b.Faces.Select(f => { f.TryGetPlane(out var pl); f.OuterLoop.To3dCurve().TryGetPolyline(out var loop); return (pl, loop); }).ToList();
                // Endpoints are rounded to whole millimetres and the two keys sorted, so one edge
                // gives the same key from either face.
                string Key(Point3d p, Point3d q) => string.Join("|", new[] { $"{p.X:F0},{p.Y:F0},{p.Z:F0}", $"{q.X:F0},{q.Y:F0},{q.Z:F0}" }.OrderBy(k => k, StringComparer.Ordinal));
                // An edge key seen exactly twice is shared by two faces.
                foreach (var shared in faces.SelectMany((f, i) => Enumerable.Range(1, f.loop.Count - 1).Select(k => (key: Key(f.loop[k - 1], f.loop[k]), i))).GroupBy(e => e.key).Where(g => g.Count() == 2))
                {
                    var (f0, f1) = (faces[shared.First().i].pl, faces[shared.Last().i].pl);
                    // Normals within 1e-6 of parallel, with one origin within 1 mm of the other
                    // plane, would mean an unmerged coplanar pair.
                    Assert.False(f0.Normal * f1.Normal > 1 - 1e-6 && Math.Abs(f1.DistanceTo(f0.Origin)) < 1, shared.Key);
                }
            }
        }

        [Fact]
        public void Stand3dStopsWithoutAxisOrSectionsAndWarnsOfMissingBarriers()
        {
            // Without an axis, or without sections, no solid is built and the lone warning is
            // ST001 or ST002.
            var noAxis = StandLogic.RunStand001(Bowl.Sections.Value, null, true, new(), false);
            Assert.Empty(noAxis.breps);
            Assert.Equal("ST001", Assert.Single(noAxis.warnings).code);
            var noTiers = StandLogic.RunStand001(new(), Bowl.Plan.Value.axis, true, new(), false);
            Assert.Empty(noTiers.breps);
            Assert.Equal("ST002", Assert.Single(noTiers.warnings).code);
            // A handrail list holding only null still gives both tier solids but no rail solids,
            // with ST012 and an ST013 naming item 0.
            var rails = StandLogic.RunStand001(Bowl.Sections.Value, Bowl.Plan.Value.axis, true, new() { null }, true);
            Assert.Equal(2, rails.breps.Count);
            Assert.Empty(rails.handrailBreps);
            Assert.Contains(rails.warnings, w => w.code == "ST012");
            Assert.Contains(rails.warnings, w => w.code == "ST013" && w.message.StartsWith("Handrail Sections item(s) 0 "));
        }

        [Fact]
        public void AssembleBowlRenumbersTheTiersOfTwoLayoutsAndStacksTheirStands()
        {
            // Cutting 0 to 12 and 12 to 0 gives two complementary layouts of the same two-tier
            // bowl.
            var a = Span(0, 12); var b = Span(12, 0);
            var body = Bowl.Body.Value.result;
            var (seat, stand, warnings, _, _, rings, ringTier, (rects, _)) = SrdMergeLogic.RunSrdMerge(new() { a, b }, new() { body, body }, true);
            Assert.Empty(warnings);
            Assert.Equal(4, seat.sections.Count);
            Assert.Equal(a.seat_planes.Count + b.seat_planes.Count, seat.seat_planes.Count);
            // The second layout's tiers are shifted by 2, the tier count of the first, so the
            // merge holds tiers 0 to 3.
            Assert.Equal(a.seat_tier.Concat(b.seat_tier.Select(t => t + 2)), seat.seat_tier);
            Assert.Equal(seat.seat_planes.Count, rects.Count);
            // The merged counts of 16 and 13 per tier are one more than the tiers' 15 and 12 rows.
            Assert.Equal(new[] { 16, 13, 16, 13 }, ringTier.GroupBy(t => t).OrderBy(g => g.Key).Select(g => g.Count()));
            Assert.Equal(4, stand.stand_breps.Count);
            Assert.Equal(new[] { 0, 7480, 0, 7480.0 }, (List<double>)stand.metadata["tier_front_z"]);
        }

        [Fact]
        public void AssembleBowlFlagsUnpairedStandsAndPassesOneLayoutThrough()
        {
            var a = Span(0, 12); var b = Span(12, 0);
            var body = Bowl.Body.Value.result;
            // With nothing wired the seat result is null and a lone MISMATCH message is returned.
            var none = SrdMergeLogic.RunSrdMerge(new(), new(), false);
            Assert.Null(none.Item1);
            Assert.StartsWith("[MISMATCH] nothing is wired", Assert.Single(none.Item3));
            var one = SrdMergeLogic.RunSrdMerge(new() { a }, new() { body, body }, false);
            // A single layout comes back as the same instance, with a hint about the surplus stand
            // body.
            Assert.Same(a, one.Item1);
            Assert.StartsWith("[HINT] Stand Bodies has 2 item(s) but Seat Results has 1", Assert.Single(one.Item3));
            var half = SrdMergeLogic.RunSrdMerge(new() { a, b }, new() { body }, false);
            Assert.Equal(2, half.Item2.stand_breps.Count);
            // A missing second body keeps only the first body's two solids and warns.
            Assert.StartsWith("input 1 has no Stand Bodies while an earlier input did", Assert.Single(half.Item3));
            var oneTier = new StandResult { stand_breps = new() { body.stand_breps[0] } };
            var other = SrdMergeLogic.RunSrdMerge(new() { a, b }, new() { body, oneTier }, false);
            Assert.StartsWith("input 1 of Stand Bodies has 1 solid(s) but 2 tier(s)", Assert.Single(other.Item3));
            // A body with one solid for two tiers leaves NaN as the missing tier's front height.
            Assert.Equal(new[] { 0, 7480, double.NaN }, (List<double>)other.Item2.metadata["tier_front_z"]);
        }
    }
}
