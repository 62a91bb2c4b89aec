/*
 * Unit tests for the formulas behind the mod's stat items. They cover compounding health and
 * damage-taken multipliers, shield and forced regen, healing per tick, an additive charge rate,
 * turning speed into damage, multi-shot layout and budget, pool scaling and short number text.
 * Each method is a pure static function. The tests pin exact values and the handling of negative,
 * zero, NaN and overflowing inputs.
 */
using SelriVo.Core.Stats;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class StatItemTests
    {
        [Fact]
        public void Heavy_heart_compounds_and_caps()
        {
            // Stacks compound rather than add: 1.5 × 1.5 = 2.25.
            Assert.Equal(2.25f, HeavyHeart.HealthMultiplier(2));
            // Damage taken compounds the same way: 1.3 × 1.3 = 1.69.
            Near.Eq(1.69, HeavyHeart.DamageTakenMultiplier(2));
            Assert.Equal(1f, HeavyHeart.HealthMultiplier(0));
            // 1.5 to the 1000th would overflow a float, so the result is capped at 1e30.
            Assert.Equal(1e30f, HeavyHeart.HealthMultiplier(1000));
        }

        [Fact]
        public void Bastion_shield_and_forced_regen()
        {
            // Shield grows linearly: 0.4 × 3 stacks × 100 health = 120.
            Near.Eq(120, Bastion.ExtraShield(100f, 3));
            // Negative max health yields no shield.
            Assert.Equal(0f, Bastion.ExtraShield(-100f, 3));
            // Regen is forced once 2 s have passed and the shield is below max. At 1.9 s, or with
            // a full shield, it is not.
            Assert.True(Bastion.ShouldForceRegen(2f, 50f, 100f));
            Assert.False(Bastion.ShouldForceRegen(1.9f, 50f, 100f));
            Assert.False(Bastion.ShouldForceRegen(5f, 100f, 100f));
        }

        [Fact]
        public void Self_heal_per_tick()
        {
            // Void, 3 stacks, 1000 health, level 1: 25 per second, x0.25 s.
            Near.Eq(6.25, SelfHeal.AmountPerTick(0, 3, 1000f, 1f, 0.25f));
            // Selfish 1 stack at level 3: 5 x (1 + 0.2 x 2) = 7; level below 1 counts as 1.
            Near.Eq(7, SelfHeal.AmountPerTick(1, 0, 1000f, 3f, 1f));
            // Level 0.5 is raised to 1, so the bonus term is zero and only the base 5 remains.
            Near.Eq(5, SelfHeal.AmountPerTick(1, 0, 1000f, 0.5f, 1f));
            // A zero tick length heals nothing, however many stacks there are.
            Assert.Equal(0f, SelfHeal.AmountPerTick(5, 5, 1000f, 1f, 0f));
        }

        [Fact]
        public void Portal_battery_is_additive()
        {
            // Each stack adds 0.1: 1 + 3 × 0.1 = 1.3.
            Near.Eq(1.3, PortalBattery.ChargeRateMultiplier(3));
            // Negative stacks give the neutral rate, not a slower one.
            Assert.Equal(1f, PortalBattery.ChargeRateMultiplier(-2));
        }

        [Fact]
        public void Speed_surplus_becomes_damage()
        {
            // Speed 10.5 over neutral 7 is a surplus ratio of 0.5. Two stacks make it 0.5 × 1.5 =
            // 0.75, so damage is 10 × 1.75 = 17.5. Speed is pulled back to neutral.
            Assert.True(SpeedToDamage.Convert(10.5f, 7f, 10f, 2, out var speed, out var damage));
            Assert.Equal(7f, speed);
            Near.Eq(17.5, damage);
            // Below neutral nothing converts: false, and both values pass through unchanged.
            Assert.False(SpeedToDamage.Convert(6f, 7f, 10f, 2, out speed, out damage));
            Assert.Equal((6f, 10f), (speed, damage));
            // Non-finite speeds are refused and report false.
            Assert.False(SpeedToDamage.Convert(float.NaN, 7f, 10f, 2, out _, out _));
            Assert.False(SpeedToDamage.Convert(float.PositiveInfinity, 7f, 10f, 2, out _, out _));
        }

        [Fact]
        public void Multi_shot_fan_and_budget()
        {
            // Extra shots are capped at the second argument.
            Assert.Equal(5, MultiShot.ExtraShots(7, 5));
            Assert.Equal(3, MultiShot.ExtraShots(3, 5));
            // Index 0 sits 5° to one side, index 3 sits 10° to the other, and a negative index
            // gives 0°.
            Assert.Equal(5f, MultiShot.FanAngle(0, 5f));
            Assert.Equal(-10f, MultiShot.FanAngle(3, 5f));
            Assert.Equal(0f, MultiShot.FanAngle(-1, 5f));
            // The budget is the room left under the limit: 50 − 45 = 5.
            Assert.Equal(5, MultiShot.Budget(10, 45, 50));
            // Already past the limit, the budget is 0 rather than negative.
            Assert.Equal(0, MultiShot.Budget(10, 55, 50));
        }

        [Fact]
        public void Stat_pool_ceiling_and_carry()
        {
            Assert.Equal(0.5f, StatPool.ClampScale(1.5e9f, 0.5e9f));
            Assert.Equal(1f, StatPool.ClampScale(100f, 50f));
            // Max health rises by 50, so current health rises by the same 50.
            Assert.Equal(100f, StatPool.Adjust(50f, 100f, 150f));
            // Current health is cut down to a new max that is lower than it.
            Assert.Equal(40f, StatPool.Adjust(50f, 100f, 40f));
            // When max health falls, current health below the new max is kept as it is.
            Assert.Equal(30f, StatPool.Adjust(30f, 100f, 80f));
            // A NaN current value is replaced by the new max.
            Assert.Equal(150f, StatPool.Adjust(float.NaN, 100f, 150f));
        }

        /// <summary>
        /// Portuguese text uses a decimal comma and the words mil and mi, and English uses K and T
        /// suffixes. Values under 1000 print as they are.
        /// </summary>
        [Theory]
        [InlineData(1500, false, "1,5 mil")]
        [InlineData(1500, true, "1.5K")]
        [InlineData(-2500000, false, "-2,5 mi")]
        [InlineData(2.3e12, true, "2.3T")]
        [InlineData(999, false, "999")]
        public void Short_number(double value, bool english, string expected) =>
            Assert.Equal(expected, ShortNumber.Format(value, english));
    }
}
