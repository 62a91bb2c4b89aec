/*
 * Stateless helpers for chest purchases: a weighted random pick of an index, cost scaling by
 * difficulty, limit and chest-count clamps, and saturating money arithmetic. Callers supply the
 * random roll and the current counts.
 */
using System;
using System.Collections.Generic;

namespace SelriVo.Core.Bazaar
{
    public static class BazaarRules
    {
        public const int TierCount = 7;
        public const int MaxChests = 6;
        public const int SmallChestBaseCost = 25;
        public const int Unlimited = -1;

        /// <summary>
        /// Weights that are NaN or not positive count as zero; -1 means every weight was zero, so
        /// nothing can be picked.
        /// </summary>
        public static int PickWeighted(IReadOnlyList<float> weights, double roll)
        {
            var total = 0.0;
            for (var i = 0; i < weights.Count; i++)
            {
                total += Valid(weights[i]);
            }

            if (total <= 0)
            {
                return -1;
            }

            // Example: weights {1, 0, 3} with roll 0.5 give target 2. Index 0 leaves 1, index 1 is
            // skipped, and index 2 takes it. A roll of 1 or more returns the last positive index.
            var target = roll * total;
            var fallback = -1;
            for (var i = 0; i < weights.Count; i++)
            {
                var weight = Valid(weights[i]);
                if (weight <= 0)
                {
                    continue;
                }

                if (target < weight)
                {
                    return i;
                }

                target -= weight;
                fallback = i;
            }

            return fallback;
        }

        public static int ScaledCost(int baseCost, float difficultyCoefficient, float multiplier)
        {
            // A NaN or non-positive difficulty falls back to 1, and a NaN or negative multiplier
            // makes the cost 0.
            var difficulty = float.IsNaN(difficultyCoefficient) || difficultyCoefficient <= 0
                ? 1f
                : difficultyCoefficient;
            var factor = float.IsNaN(multiplier) || multiplier < 0 ? 0f : multiplier;
            // Example: base 25, difficulty 2 and multiplier 1 give 25 × 2^1.25 ≈ 59.46, truncated
            // to 59.
            double value = Math.Max(0, baseCost) *
                Math.Pow(difficulty, 1.25) *
                factor;
            return value >= int.MaxValue ? int.MaxValue : (int)value;
        }

        public static int GoldCost(float difficultyCoefficient, float multiplier)
        {
            return ScaledCost(SmallChestBaseCost, difficultyCoefficient, multiplier);
        }

        public static bool UnderLimit(int used, int limit)
        {
            // A negative limit, such as Unlimited, never blocks.
            return limit < 0 || used < limit;
        }

        public static int ClampChests(int n)
        {
            return n < 1 ? 1 : (n > MaxChests ? MaxChests : n);
        }

        public static uint AddMoney(uint money, long amount)
        {
            // Summing in long lets a negative amount floor at 0 and a large one saturate at
            // uint.MaxValue.
            var value = (long)money + amount;
            if (value <= 0)
            {
                return 0;
            }

            return value >= uint.MaxValue ? uint.MaxValue : (uint)value;
        }

        private static double Valid(float w)
        {
            return float.IsNaN(w) || w <= 0f ? 0f : w;
        }
    }
}
