/*
 * Pins the item pipelines. MultiplierPipeline turns one pickup into extra copies, subject to
 * eligibility, exemption and a stack cap. SharingPipeline gives each recipient the base count plus
 * its own extra. Every case is built from Pick and a MultiplierRules, with no state carried
 * between asserts.
 */
using SelriVo.Core.Eligibility;
using SelriVo.Core.Pipeline;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class PipelineTests
    {
        /// <summary>
        /// Fixes the fifth PickupContext argument to true, so only kind, count, stack, alive and
        /// exempt vary between cases.
        /// </summary>
        static PickupContext Pick(ItemKind kind, int count, int stack, bool alive = true, bool exempt = false) =>
            new PickupContext(kind, count, stack, alive, true, exempt);

        [Fact]
        public void Multiplier_adds_extra_by_eligibility_and_cap()
        {
            var rules = new MultiplierRules(10, includeLunar: false, includeVoid: true, stackCap: 100);
            // At x10 the extra is count x 9: one White gives 9, and two Void give 18.
            Assert.Equal(9, MultiplierPipeline.Resolve(Pick(ItemKind.White, 1, 0), rules));
            Assert.Equal(18, MultiplierPipeline.Resolve(Pick(ItemKind.Void, 2, 0), rules));
            // Comment: cap 100, stack 95, count 1, x10 -> room 4, extra 4.
            Assert.Equal(4, MultiplierPipeline.Resolve(Pick(ItemKind.Red, 1, 95), rules));
            // Exempt skips the cap, so stack 200 still gets the full 9. Lunar with includeLunar
            // false, Equipment, and a picker that is not alive all get 0.
            Assert.Equal(9, MultiplierPipeline.Resolve(Pick(ItemKind.Boss, 1, 200, exempt: true), rules));
            Assert.Equal(0, MultiplierPipeline.Resolve(Pick(ItemKind.Lunar, 1, 0), rules));
            Assert.Equal(0, MultiplierPipeline.Resolve(Pick(ItemKind.Equipment, 1, 0), rules));
            Assert.Equal(0, MultiplierPipeline.Resolve(Pick(ItemKind.White, 1, 0, alive: false), rules));
            Assert.True(MultiplierPipeline.AtHardCap(100, rules));
            Assert.False(MultiplierPipeline.AtHardCap(99, rules));
        }

        [Fact]
        public void Multiplier_bad_config_falls_back_and_int_limit_holds()
        {
            // Multiplier 0 -> x10; negative cap -> no cap.
            var rules = new MultiplierRules(0, true, true, -5);
            Assert.False(MultiplierPipeline.AtHardCap(int.MaxValue, rules));
            Assert.Equal(9, MultiplierPipeline.Resolve(Pick(ItemKind.White, 1, 100000), rules));
            // Stack + count + extra never passes int.MaxValue.
            Assert.Equal(4, MultiplierPipeline.Resolve(Pick(ItemKind.White, 1, int.MaxValue - 5), rules));
            // The 3e9 product is taken in 64 bits, so it does not wrap to a negative extra.
            Assert.Equal(int.MaxValue - 300_000_000, MultiplierPipeline.Resolve(Pick(ItemKind.White, 300_000_000, 0), rules));
        }

        [Fact]
        public void Sharing_gives_count_plus_own_extra_per_teammate()
        {
            var rules = new MultiplierRules(10, false, true, 100);
            var others = new[]
            {
                new Recipient(0, true, true),
                new Recipient(0, false, true),
                new Recipient(0, true, false),
                new Recipient(100, true, true),
                new Recipient(95, true, true),
            };
            // The first recipient gets 1 plus its own 9. False in either flag, or a stack at the
            // 100 cap, gives 0, and stack 95 gets 1 plus a room of 4.
            Assert.Equal(new[] { 10, 0, 0, 0, 5 }, SharingPipeline.Resolve(Pick(ItemKind.Green, 1, 0), rules, true, false, others));
            // Lunar is shareable though not multiplied here: base count only.
            Assert.Equal(new[] { 1, 0, 0, 0, 1 }, SharingPipeline.Resolve(Pick(ItemKind.Lunar, 1, 0), rules, true, false, others));
            // Loop guard, switch off, and unshareable kinds give nothing.
            Assert.Equal(new int[5], SharingPipeline.Resolve(Pick(ItemKind.Green, 1, 0), rules, true, true, others));
            Assert.Equal(new int[5], SharingPipeline.Resolve(Pick(ItemKind.Green, 1, 0), rules, false, false, others));
            Assert.Equal(new int[5], SharingPipeline.Resolve(Pick(ItemKind.Unique, 1, 0), rules, true, false, others));
        }
    }
}
