namespace SelriVo.Core.RustyNail
{
    /// <summary>Stack formulas for proc chance, seed damage and burst damage.</summary>
    public static class RustyNailRules
    {
        public const float ChanceBase = 2f;          // % proc chance at 1 stack
        public const float ChancePerStack = 0.1f;    // % per additional stack
        public const float VoidChancePerStack = 0.5f; // Void-tier % per additional stack
        public const float NailBase = 0.1f;          // damage coefficient per physical hit at 1 stack
        public const float NailPerStack = 0.001f;    // per additional stack
        public const float VoidNailPerStack = 0.005f; // Void-tier per-stack (5x Rusty Nail)
        public const float BleedDuration = 3f;
        public const float MarkDuration = 3f;
        public const float DetonationCoefficient = 2.5f;
        public const float BurstBase = 1.5f;         // burst coefficient at 1 stack
        public const float BurstPerStack = 0.5f;     // per additional stack
        public const float BurstRadius = 12f;
        public const int MaxActiveMarks = 200;

        public static float ChancePercent(int stacks, float perStack)
        {
            if (stacks <= 0) return 0f;
            float chance = ChanceBase + perStack * (stacks - 1);
            // Capped at 100, and NaN also becomes 100. E.g. 11 stacks at 0.1 gives 3%.
            return !(chance < 100f) ? 100f : chance;
        }

        /// <summary>
        /// E.g. 11 stacks at the Void rate gives 0.1 + 0.005 * 10 = 0.15.
        /// </summary>
        public static float NailCoefficient(int stacks, float perStack) =>
            stacks <= 0 ? 0f : NailBase + perStack * (stacks - 1);

        /// <summary>
        /// E.g. 3 stacks gives 2.5.
        /// </summary>
        public static float BurstCoefficient(int stacks) =>
            stacks <= 0 ? 0f : BurstBase + BurstPerStack * (stacks - 1);

        /// <summary>A mark may spread only while its generation is below the configured maximum.</summary>
        public static bool CanSpread(int generation, int maxChain) => generation < maxChain;
    }
}
