/*
 * Pins the economy formulas. Difficulty and horde scaling, gold credit, tax relief, bazaar pricing
 * and weighted picks are pure static calls checked against fixed numbers. SpendLedger is a single
 * instance whose Add, Snapshot, Format and Clear calls build on each other in order. Most cases
 * probe floors, caps and saturation on NaN, infinite, negative or overflowing input.
 */
using System;
using SelriVo.Core.Bazaar;
using SelriVo.Core.Difficulty;
using SelriVo.Core.Gold;
using SelriVo.Core.Spend;
using SelriVo.Core.Tax;
using Xunit;

namespace SelriVo.Tests.Core
{
    public class EconomyTests
    {
        [Fact]
        public void Difficulty_axes_follow_factor_and_bonus()
        {
            // 1 + (3 - 1) x gain per axis.
            var m = DifficultyCurve.Evaluate(3f, new DifficultyGains(1f, 0.5f, 2f, float.NaN));
            // The NaN gain leaves Pace at 1 instead of spreading NaN into the result.
            Assert.Equal(new[] { 3f, 2f, 5f, 1f }, new[] { m.Health, m.Damage, m.Quantity, m.Pace });
            // Factor below 1 lowers the axis down to the 0.1 floor; NaN factor makes every axis 1.
            Assert.Equal(0.1f, DifficultyCurve.Evaluate(0.1f, new DifficultyGains(2f, 0f, 0f, 0f)).Health);
            Assert.Equal(1f, DifficultyCurve.Evaluate(float.NaN, new DifficultyGains(5f, 5f, 5f, 5f)).Damage);
            // The bonus is a percent: 2 plus 50% is 3, minus 100% floors at 0.1, an infinite bonus
            // is ignored, and 900 plus 50% caps at 1000.
            Assert.Equal(3f, DifficultyCurve.WithBonus(2f, 50f));
            Assert.Equal(0.1f, DifficultyCurve.WithBonus(2f, -100f));
            Assert.Equal(2f, DifficultyCurve.WithBonus(2f, float.PositiveInfinity));
            Assert.Equal(1000f, DifficultyCurve.WithBonus(900f, 50f));
        }

        /// <summary>
        /// Expected is 1 + stacks x per, so 4 x 0.25 gives 2, capped at max; a negative or NaN per,
        /// or a max under 1, leaves 1.
        /// </summary>
        [Theory]
        [InlineData(4, 0.25f, 20f, 2f)]
        [InlineData(100, 0.5f, 20f, 20f)]
        [InlineData(3, -1f, 20f, 1f)]
        [InlineData(3, 0.5f, 0.5f, 1f)]
        [InlineData(3, float.NaN, 20f, 1f)]
        public void Horde_multiplier_grows_per_stack_to_max(int stacks, float per, float max, float expected) =>
            Assert.Equal(expected, HordeCurve.QuantityMultiplier(stacks, per, max));

        [Fact]
        public void Gold_credit_and_tithe_thanks()
        {
            // 1000 x 2 x 0.1 = 200, while an infinite rate or a count of 0 gives 0.
            Near.Eq(200, GoldCredit.Compute(1000, 2, 0.1f));
            Assert.Equal(float.MaxValue, GoldCredit.Compute(uint.MaxValue, int.MaxValue, float.MaxValue));
            Assert.Equal(0f, GoldCredit.Compute(100, 1, float.PositiveInfinity));
            Assert.Equal(0f, GoldCredit.Compute(100, 0, 0.1f));

            // 100 passes where 99.9 fails; 0.5 in place of 1 fails; and a NaN third argument fails
            // even at 1e9.
            Assert.True(TitheThanks.Due(100, 40, 60, 1));
            Assert.False(TitheThanks.Due(99.9, 40, 60, 1));
            Assert.False(TitheThanks.Due(100, 40, 60, 0.5));
            Assert.False(TitheThanks.Due(1e9, 0, double.NaN, 5));
            // Index -1 wraps to the last line; credit floors, thousands use dots.
            Assert.Equal("<color=#c792ea>Diretor:</color> O diretor agradece a contribuição de R$ 1.234.567. Os monstros também (1.234 de crédito).",
                TitheThanks.Format(-1, 1234.9, 1234567));
            // Index 5 gives 1, so indexes wrap upward as well as below zero.
            Assert.Equal(1, TitheThanks.Line(5));
        }

        [Fact]
        public void Tax_relief_cuts_cost_and_raises_gold()
        {
            Assert.Equal(1f, TaxRelief.Multiplier(false, false, false));
            Assert.Equal(0.5f, TaxRelief.Multiplier(true, true, false));
            Assert.Equal(0f, TaxRelief.Multiplier(true, true, true));
            // The first flag alone scales gold by 1.1, so 15 becomes 16.5 and rounds to 17; all
            // three flags together take 100 to 160.
            Assert.Equal(17u, TaxRelief.Gold(15, true, false, false));
            Assert.Equal(160u, TaxRelief.Gold(100, true, true, true));
            // 5 x 1.1 = 5.5 rounds half up to 6; saturates at uint.MaxValue.
            Assert.Equal(6u, TaxRelief.Gold(5, true, false, false));
            Assert.Equal(uint.MaxValue, TaxRelief.Gold(uint.MaxValue, false, false, true));
            Assert.Equal(15u, TaxRelief.Gold(15, false, false, false));
        }

        [Fact]
        public void Spend_ledger_counts_sorts_and_formats()
        {
            var ledger = new SpendLedger();
            ledger.Add(1, () => "Ana", 100);
            // A null name shows as # plus the id, and rows sort by gold spent, highest first.
            ledger.Add(2, () => null, 300);
            // Known id: the name factory is not run; non-positive gold is not added but counts as a purchase.
            ledger.Add(1, () => throw new InvalidOperationException(), -5);
            Assert.Equal("Jogador | Compras | Ouro gasto\n#2 | 1 | 300\nAna | 2 | 100\nTotal | | 400",
                SpendLedger.Format(ledger.Snapshot()));
            // 300 + long.MaxValue saturates instead of wrapping, which keeps player 2 first in the
            // snapshot.
            ledger.Add(2, () => "x", long.MaxValue);
            Assert.Equal(long.MaxValue, ledger.Snapshot()[0].Gold);
            ledger.Clear();
            Assert.False(ledger.Knows(1));
            Assert.Equal("Nenhuma compra registrada nesta run.", SpendLedger.Format(ledger.Snapshot()));
        }

        [Fact]
        public void Bazaar_prices_limits_and_money()
        {
            Assert.Equal(59, BazaarRules.GoldCost(2f, 1f));
            // A NaN scale keeps the base cost, a negative factor gives 0, and overflow holds at
            // int.MaxValue.
            Assert.Equal(25, BazaarRules.ScaledCost(25, float.NaN, 1f));
            Assert.Equal(0, BazaarRules.ScaledCost(25, 2f, -1f));
            Assert.Equal(int.MaxValue, BazaarRules.ScaledCost(int.MaxValue, 10f, 10f));
            // Chests are held to 1..6, UnderLimit is a strict less-than unless the limit is
            // Unlimited, and money stays between 0 and uint.MaxValue.
            Assert.Equal(1, BazaarRules.ClampChests(0));
            Assert.Equal(6, BazaarRules.ClampChests(9));
            Assert.True(BazaarRules.UnderLimit(5, BazaarRules.Unlimited));
            Assert.False(BazaarRules.UnderLimit(3, 3));
            Assert.Equal(15u, BazaarRules.AddMoney(5, 10));
            Assert.Equal(0u, BazaarRules.AddMoney(5, -10));
            Assert.Equal(uint.MaxValue, BazaarRules.AddMoney(uint.MaxValue, 10));
        }

        /// <summary>
        /// With weights 1 and 3, roll 0.5 gives index 1, consistent with 0.5 x 4 = 2 passing the
        /// first weight. Zero, NaN and negative weights are never picked, a roll of 1.0 stays on
        /// the last positive weight, and no positive weight gives -1.
        /// </summary>
        [Theory]
        [InlineData(new[] { 1f, 3f }, 0.5, 1)]
        [InlineData(new[] { 0f, float.NaN, 2f, -1f }, 0.99, 2)]
        [InlineData(new[] { 1f, 3f, 0f }, 1.0, 1)]
        [InlineData(new[] { 0f, float.NaN }, 0.5, -1)]
        public void Bazaar_weighted_pick(float[] weights, double roll, int expected) =>
            Assert.Equal(expected, BazaarRules.PickWeighted(weights, roll));
    }
}
