/*
 * Pins the limit helpers: StackPolicy clamping by mode, ChanceAggregate factors,
 * ProjectileBudget's per-window shot budget, and FrameStats' mean and percentile. ProjectileBudget
 * keeps its window in a BudgetWindow that the caller owns and passes by ref, so each Decide builds
 * on the previous one and call order matters.
 */
using SelriVo.Core.Limits;
using SelriVo.Core.Measurement;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class LimitsTests
    {
        [Fact]
        public void Stack_policy_off_passes_clamp_caps()
        {
            // Off passes any value through, even -3, while Aggregate clamps into 0..10.
            var off = StackPolicy.Create(StackMode.Off, 5);
            Assert.Equal(int.MaxValue, off.Limit);
            Assert.Equal(-3, off.Apply(-3));
            var agg = StackPolicy.Create(StackMode.Aggregate, 10);
            Assert.Equal(10, agg.Apply(30));
            Assert.Equal(7, agg.Apply(7));
            Assert.Equal(0, agg.Apply(-2));
            // A limit of zero or below becomes 1.
            Assert.Equal(1, StackPolicy.Create(StackMode.Clamp, 0).Apply(5));
        }

        /// <summary>
        /// Stack 30 over capped 10 gives 3 at chance 2, but only 2 at chance 5 and 1 at chance 20.
        /// The factor never drops below 1, and a stack under capped, or a capped of 0, gives 1.
        /// </summary>
        [Theory]
        [InlineData(30, 10, 2f, 3f)]
        [InlineData(30, 10, 5f, 2f)]
        [InlineData(60, 10, 20f, 1f)]
        [InlineData(5, 10, 2f, 1f)]
        [InlineData(30, 0, 2f, 1f)]
        public void Chance_aggregate_factor(int stack, int capped, float chance, float expected) =>
            Assert.Equal(expected, ChanceAggregate.Factor(stack, capped, chance));

        [Fact]
        public void Projectile_budget_carries_blocked_damage()
        {
            var w = new BudgetWindow();
            Assert.True(ProjectileBudget.Decide(ref w, 0.1f, 2, 1f, out var fire));
            Assert.Equal(1f, fire);
            Assert.True(ProjectileBudget.Decide(ref w, 0.2f, 2, 1f, out _));
            // Limit 2 is already spent, so this shot is blocked, fires 0 and banks its 5; the next
            // blocked shot adds 2 more.
            Assert.False(ProjectileBudget.Decide(ref w, 0.3f, 2, 5f, out fire));
            Assert.Equal(0f, fire);
            Assert.False(ProjectileBudget.Decide(ref w, 0.4f, 2, 2f, out _));
            // New window after one second: the blocked 7 rides on this shot, once.
            Assert.True(ProjectileBudget.Decide(ref w, 1.1f, 2, 1f, out fire));
            Assert.Equal(8f, fire);
            Assert.True(ProjectileBudget.Decide(ref w, 1.2f, 2, 1f, out fire));
            Assert.Equal(1f, fire);
            // Clock going backwards restarts the window.
            Assert.True(ProjectileBudget.Decide(ref w, 0.5f, 2, 1f, out _));
            Assert.Equal(1, w.Count);
            // Limit 0 never blocks.
            for (int i = 0; i < 5; i++) Assert.True(ProjectileBudget.Decide(ref w, 0.6f, 0, 1f, out _));
        }

        [Fact]
        public void Frame_stats_mean_and_nearest_rank_p95()
        {
            var samples = new float[25];
            for (int i = 0; i < 20; i++) samples[i] = 20 - i;
            var scratch = new float[25];
            // Values 20 down to 1 average 210 / 20 = 10.5, and nearest rank takes the ceil(0.95 x
            // 20) = 19th smallest, which is 19. Only the first count entries are read, and samples
            // keeps its order.
            FrameStats.Compute(samples, 20, scratch, out var mean, out var p95);
            Assert.Equal(10.5f, mean);
            Assert.Equal(19f, p95);
            Assert.Equal(20f, samples[0]);
            FrameStats.Compute(samples, 1, scratch, out mean, out p95);
            Assert.Equal((20f, 20f), (mean, p95));
            FrameStats.Compute(samples, 0, scratch, out mean, out p95);
            Assert.Equal((0f, 0f), (mean, p95));
        }
    }
}
