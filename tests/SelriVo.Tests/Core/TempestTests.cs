/*
 * Unit tests for the Tempest difficulty rules. Config values are clamped with a flag that reports
 * whether they were changed, and the reduction step list is parsed and sanitized. Other pure
 * functions give enemy stack counts, spawn capacity, pressure, credit, swarm phases, final-stage
 * rounding and a bounded curve. OverloadGovernor is the one stateful part: each Update takes a
 * frame time and a duration. It moves between Normal, Reduced and Recovering, changes its Level
 * and returns true only when the state changes.
 */
using System.Linq;
using SelriVo.Core.Tempest;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class TempestTests
    {
        [Fact]
        public void Clamp_and_parse_steps()
        {
            // A NaN value is replaced by the default 5, and the flag reports the change.
            Assert.Equal(5f, TempestRules.Clamp(float.NaN, 5f, 0f, 10f, out var fixedF));
            Assert.True(fixedF);
            Assert.Equal(10f, TempestRules.Clamp(12f, 5f, 0f, 10f, out fixedF));
            // An in-range value passes through with the flag cleared.
            Assert.Equal(3f, TempestRules.Clamp(3f, 5f, 0f, 10f, out fixedF));
            Assert.False(fixedF);
            Assert.Equal(0, TempestRules.Clamp(-1, 0, 5, out var fixedI));
            Assert.True(fixedI);

            // Steps are forced upward and capped: 10 is raised to the previous 20, and 150 is
            // lowered to 99.
            Assert.Equal(new[] { 20, 20, 99 }, TempestRules.ParseSteps("20,10,150", out var c));
            Assert.True(c);
            // Spaces around items are trimmed without counting as a change.
            Assert.Equal(new[] { 20, 40 }, TempestRules.ParseSteps(" 20, 40", out c));
            Assert.False(c);
            // Blank text gives an empty list.
            Assert.Empty(TempestRules.ParseSteps("  ", out c));
            // Empty items are dropped, and that counts as a change.
            Assert.Equal(new[] { 10 }, TempestRules.ParseSteps("10,,", out c));
            Assert.True(c);
            // A non-integer gives a copy of the defaults.
            var d = TempestRules.ParseSteps("10,x", out c);
            Assert.Equal(TempestRules.DefaultSteps, d);
            // Changing the returned array must not touch DefaultSteps.
            d[0] = 1;
            Assert.Equal(20, TempestRules.DefaultSteps[0]);
            // Only the first 20 steps are kept.
            var many = TempestRules.ParseSteps(string.Join(",", Enumerable.Range(1, 25)), out c);
            Assert.Equal(Enumerable.Range(1, 20), many);
            Assert.True(c);
        }

        [Fact]
        public void Reduction_steps_and_multiplier()
        {
            var steps = TempestRules.DefaultSteps;
            Assert.Equal(0f, TempestRules.Reduction(0, steps));
            // Percent steps become fractions: the first default step of 20 gives 0.2.
            Assert.Equal(0.2f, TempestRules.Reduction(1, steps));
            Assert.Equal(0.99f, TempestRules.Reduction(8, steps));
            var two = new[] { 50, 90 };
            // Step 2 of {50, 90} is 0.9. A factor of 2 halves the remaining 0.1 to 0.05, giving
            // 0.95. A factor of 100 would go past the 0.99 ceiling, and 0.5 leaves 0.9 unchanged.
            Near.Eq(0.95, TempestRules.Reduction(2, two, 2f, 1f));
            Near.Eq(0.99, TempestRules.Reduction(2, two, 100f, 1f));
            Near.Eq(0.9, TempestRules.Reduction(2, two, 0.5f, 1f));
            // 4 to the power 0.5 is 2. A NaN exponent gives the neutral 1.
            Near.Eq(2, TempestRules.MultiplierFactor(4f, 0.5f));
            Assert.Equal(1f, TempestRules.MultiplierFactor(4f, float.NaN));
        }

        [Fact]
        public void Enemy_stacks_lives_and_bias()
        {
            Assert.Equal(0, TempestRules.ExtraLives(true, true, 1, 3));
            Assert.Equal(3, TempestRules.ExtraLives(false, true, 1, 3));
            Assert.Equal(0, TempestRules.ExtraLives(false, false, -2, 3));
            // 12.5 rounds away from zero to 13, not to even 12.
            Assert.Equal(13, TempestRules.HealthStacks(0.125f));
            // 2 × 100 = 200 is capped at 99, and negatives give 0.
            Assert.Equal(99, TempestRules.HealthStacks(2f));
            Assert.Equal(0, TempestRules.HealthStacks(-1f));
            // (2.25 − 1) × 10 = 12.5, which also rounds up to 13.
            Assert.Equal(13, TempestRules.BoostStacks(2.25f));
            Assert.Equal(0, TempestRules.BoostStacks(float.NaN));
            // The bias is the reciprocal, 1 / 4, and is held at or below 1.
            Assert.Equal(0.25f, TempestRules.EliteBias(4f));
            Assert.Equal(1f, TempestRules.EliteBias(0.5f));
        }

        [Fact]
        public void Capacity_gate_pressure_credit()
        {
            Assert.Equal(70, TempestRules.Capacity(4, 40, 10, 120));
            Assert.Equal(40, TempestRules.Capacity(0, 10, 10, 120));
            Assert.Equal(40, TempestRules.Capacity(20, 60, 10, 30));
            // Huge inputs do not overflow and the result ends at the 120 cap.
            Assert.Equal(120, TempestRules.Capacity(int.MaxValue, 60, int.MaxValue, 120));

            Assert.Equal(0.5f, TempestRules.Gate(0f, 80, 65, 10, 10f, 100f));
            Near.Eq(0.3, TempestRules.Gate(0.2f, 80, 0, 10, 10f, 1f));
            Assert.Equal(0f, TempestRules.Gate(1f, 80, 70, 10, 10f, 1f));
            Assert.Equal(1f, TempestRules.Gate(0f, 80, 0, 0, 0f, 1f));

            // (180 − 60) / 60 × 0.5 = 1. At 600 s it would be 4.5, which the last argument caps at
            // 2. Under 60 s it is 0.
            Assert.Equal(1f, TempestRules.Pressure(180f, 60f, 0.5f, 5f));
            Assert.Equal(2f, TempestRules.Pressure(600f, 60f, 0.5f, 2f));
            Assert.Equal(0f, TempestRules.Pressure(30f, 60f, 0.5f, 5f));

            Near.Eq(8.4, TempestRules.Credit(2f, 1f, 2, 3f, 1f, 1f));
            // The last argument scales the credit, so 0.5 halves 8.4 to 4.2.
            Near.Eq(4.2, TempestRules.Credit(2f, 1f, 2, 3f, 5f, 0.5f));
            // With the fourth argument at 1, no credit is given.
            Assert.Equal(0f, TempestRules.Credit(2f, 1f, 2, 1f, 1f, 1f));
        }

        [Fact]
        public void Phases_final_stage_and_curve()
        {
            // 50 is 10 s into a 40 s cycle and stays calm. 70 is 30 s in, inside the last 20 s, so
            // it is a swarm. −5 wraps to 35. A zero-length cycle never swarms.
            Assert.False(TempestRules.IsSwarm(50f, 40f, 20f));
            Assert.True(TempestRules.IsSwarm(70f, 40f, 20f));
            Assert.True(TempestRules.IsSwarm(-5f, 40f, 20f));
            Assert.False(TempestRules.IsSwarm(10f, 0f, 20f));
            // The final stage is rounded to a multiple of 5 (12 → 10, 13 → 15), with 5 as the
            // minimum.
            Assert.Equal(10, TempestRules.SanitizeFinalStage(12, out var c));
            Assert.True(c);
            Assert.Equal(15, TempestRules.SanitizeFinalStage(13, out c));
            Assert.Equal(5, TempestRules.SanitizeFinalStage(0, out c));
            Assert.Equal(10, TempestRules.SanitizeFinalStage(10, out c));
            Assert.False(c);
            // Stage 8 of a final 10 is locked and stage 9 is not.
            Assert.True(TempestRules.FinalLocked(8, 10));
            Assert.False(TempestRules.FinalLocked(9, 10));

            // 1 + 0.1 × 10 + 0.5 × 2 = 3, under the cap of 10.
            Near.Eq(3, new TempestCurve(0.1f, 0.5f, 10f).Evaluate(10f, 2));
            // The same sum is cut to the 2.5 cap.
            Assert.Equal(2.5f, new TempestCurve(0.1f, 0.5f, 2.5f).Evaluate(10f, 2));
            // Negative inputs never drop the curve below 1.
            Assert.Equal(1f, new TempestCurve(0.1f, 0.5f, 10f).Evaluate(-5f, -1));
            // A cap below 1 leaves the neutral 1.
            Assert.Equal(1f, new TempestCurve(0.1f, 0.5f, 0.5f).Evaluate(10f, 2));
        }

        [Fact]
        public void Overload_governor_cycle()
        {
            var g = new OverloadGovernor();
            // The five values are an entry threshold of 33 ms and 10 s, an exit threshold of 25 ms
            // and 20 s, and a 30 s ramp. The expected results below follow from them.
            g.Configure(33f, 10f, 25f, 20f, 30f);
            Assert.False(g.Update(40f, 5f));
            // 5 + 5 s of 40 ms frames reach the 10 s needed. The governor enters Reduced with
            // level 0.
            Assert.True(g.Update(40f, 5f));
            Assert.Equal((OverloadState.Reduced, 0f), (g.State, g.Level));
            Assert.False(g.Update(20f, 10f));
            // 20 s of frames under the 25 ms exit threshold start recovery.
            Assert.True(g.Update(20f, 10f));
            Assert.Equal(OverloadState.Recovering, g.State);
            // Frames inside the band ramp the level over 30 s.
            Assert.False(g.Update(30f, 15f));
            // Half of the 30 s ramp has passed, so the level is 0.5.
            Assert.Equal(0.5f, g.Level);
            // The ramp completes and the governor returns to Normal at full level.
            Assert.True(g.Update(30f, 15f));
            Assert.Equal((OverloadState.Normal, 1f), (g.State, g.Level));
        }

        [Fact]
        public void Overload_governor_relapse_break_and_config_fallback()
        {
            var g = new OverloadGovernor();
            g.Configure(33f, 10f, 40f, 20f, 30f);
            // An exit threshold of 40 is not below the entry 33, so it falls back to 0.75 × 33 =
            // 24.75.
            Assert.Equal(24.75f, g.ExitMs);
            // A fast frame breaks the slow run, so 5 + 5 s do not add up.
            g.Update(40f, 5f); g.Update(30f, 0.1f);
            // After the break, only 5 s of slow frames have been counted.
            Assert.False(g.Update(40f, 5f));
            // The second 5 s completes 10 s in a row, so the governor is Reduced.
            g.Update(40f, 5f);
            g.Update(20f, 20f);
            Assert.Equal(OverloadState.Recovering, g.State);
            // A sustained slowdown while recovering drops straight back to Reduced.
            Assert.True(g.Update(40f, 10f));
            Assert.Equal(OverloadState.Reduced, g.State);
            // Reset returns the governor to Normal and full level.
            g.Reset();
            Assert.Equal((OverloadState.Normal, 1f), (g.State, g.Level));
        }
    }
}
