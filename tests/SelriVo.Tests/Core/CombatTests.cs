/*
 * Pins each combat rule with fixed inputs and exact or near expected outputs. Each test calls one
 * static rules class per feature and covers caps, saturation, and NaN, zero or negative input.
 * Only the revive test carries state: one progress value is passed by ref through successive
 * calls, so its asserts depend on running in order.
 */
using SelriVo.Core.Aegis;
using SelriVo.Core.Elites;
using SelriVo.Core.Helluva;
using SelriVo.Core.RustyNail;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class CombatTests
    {
        [Fact]
        public void Grimoire_credit_scales_guards_and_caps()
        {
            // 0.5 still yields 150, so a multiplier below 1 never lowers the credit; NaN gives 0
            // and infinity stops at 10,000,000.
            Assert.Equal(300f, HelluvaRules.GrimoireCredit(150f, 2f));
            Assert.Equal(150f, HelluvaRules.GrimoireCredit(150f, 0.5f));
            Assert.Equal(0f, HelluvaRules.GrimoireCredit(150f, float.NaN));
            Assert.Equal(10000000f, HelluvaRules.GrimoireCredit(150f, float.PositiveInfinity));
            // The guarded form caps at its third argument (300 becomes 200) and gives 0 once the
            // fourth reaches the fifth; zero in both the third and fifth turns both checks off.
            Assert.Equal(200f, HelluvaRules.GrimoireCreditGuarded(150f, 2f, 200f, 10, 80));
            Assert.Equal(0f, HelluvaRules.GrimoireCreditGuarded(150f, 2f, 200f, 80, 80));
            Assert.Equal(300f, HelluvaRules.GrimoireCreditGuarded(150f, 2f, 0f, 500, 0));
        }

        [Fact]
        public void Contract_gold_multiplies_and_caps()
        {
            // A cap of 0 means no cap, and the product saturates at uint.MaxValue instead of
            // wrapping.
            Assert.Equal(3000u, HelluvaRules.ContractGoldCapped(1000, 3, 0));
            Assert.Equal(2000u, HelluvaRules.ContractGoldCapped(1000, 3, 2000));
            Assert.Equal(uint.MaxValue, HelluvaRules.ContractGold(uint.MaxValue, 2));
            Assert.Equal(0u, HelluvaRules.ContractGold(1000, 0));
        }

        [Fact]
        public void Revive_needs_unbroken_time_and_cost_leaves_one_health()
        {
            float progress = 0f;
            // A false step drops progress from 2 back to 0, and a NaN step resets it as well.
            Assert.False(HelluvaRules.ReviveStep(ref progress, true, 2f, 3f));
            Assert.False(HelluvaRules.ReviveStep(ref progress, false, 2f, 3f));
            Assert.Equal(0f, progress);
            Assert.False(HelluvaRules.ReviveStep(ref progress, true, 2f, 3f));
            Assert.False(HelluvaRules.ReviveStep(ref progress, true, float.NaN, 3f));
            Assert.Equal(0f, progress);
            HelluvaRules.ReviveStep(ref progress, true, 2f, 3f);
            // 2 + 1 reaches the 3 needed, so the step succeeds and zeroes progress for the next
            // revive.
            Assert.True(HelluvaRules.ReviveStep(ref progress, true, 1f, 3f));
            Assert.Equal(0f, progress);

            Assert.Equal(50f, HelluvaRules.ReviverCost(100f, 0.5f));
            // Cost never exceeds health minus one: 10 x 1 gives 9 and 100 x 2 gives 99.
            Assert.Equal(9f, HelluvaRules.ReviverCost(10f, 1f));
            Assert.Equal(99f, HelluvaRules.ReviverCost(100f, 2f));
            Assert.Equal(0f, HelluvaRules.ReviverCost(1f, 0.5f));
        }

        /// <summary>
        /// The result is the least of requested, owned and max, with a request of 0 raised to 1.
        /// </summary>
        [Theory]
        [InlineData(5, 3, 2, 2)]
        [InlineData(0, 3, 10, 1)]
        [InlineData(5, 0, 10, 0)]
        public void Drop_count_clamps(int requested, int owned, int max, int expected) =>
            Assert.Equal(expected, DropRules.ClampCount(requested, owned, max));

        [Fact]
        public void Elite_picks_two_distinct()
        {
            // A duplicate second index moves to the next one (2, 2 gives 2, 3); any pick with no
            // item to take is -1.
            Assert.Equal((2, 3), EliteRules.PickTwoDistinct(5, 2, 2));
            Assert.Equal((2, 1), EliteRules.PickTwoDistinct(5, 2, 1));
            Assert.Equal((0, -1), EliteRules.PickTwoDistinct(1, 0, 0));
            Assert.Equal((-1, -1), EliteRules.PickTwoDistinct(0, 0, 0));
        }

        [Fact]
        public void Rusty_nail_stack_formulas()
        {
            Near.Eq(3, RustyNailRules.ChancePercent(11, 0.1f));
            Assert.Equal(100f, RustyNailRules.ChancePercent(1000, 0.5f));
            Assert.Equal(100f, RustyNailRules.ChancePercent(2, float.NaN));
            Assert.Equal(0f, RustyNailRules.ChancePercent(0, 0.1f));
            Near.Eq(0.15, RustyNailRules.NailCoefficient(11, 0.005f));
            Assert.Equal(2.5f, RustyNailRules.BurstCoefficient(3));
            Assert.Equal(0f, RustyNailRules.BurstCoefficient(0));
            Assert.True(RustyNailRules.CanSpread(1, 2));
            Assert.False(RustyNailRules.CanSpread(2, 2));
        }

        [Fact]
        public void Aegis_fractions_and_radius_cap()
        {
            Near.Eq(0.08, AegisRules.StealFraction(1));
            Assert.Equal(0.5f, AegisRules.StealFraction(8));
            Assert.Equal(0f, AegisRules.StealFraction(-1));
            Near.Eq(0.06, AegisRules.VoidFraction(2));
            Assert.Equal(0.2f, AegisRules.VoidFraction(10));
            // 1 gives 13 and 5 gives 21, consistent with 11 plus 2 per stack, so 10 would be 31
            // but stops at the 30 cap.
            Assert.Equal(13f, AegisRules.VoidRadius(1));
            Assert.Equal(21f, AegisRules.VoidRadius(5));
            Assert.Equal(30f, AegisRules.VoidRadius(10));
            Assert.Equal(0f, AegisRules.VoidRadius(0));
        }
    }
}
