/*
 * Turns an item stack count into capped fractions and a radius: each value grows linearly per
 * stack and is clamped to its cap, while zero or negative stacks yield zero.
 */
namespace SelriVo.Core.Aegis
{
    public static class AegisRules
    {
        public const float BlockChancePercent = 5f;
        public const float StealPerStack = 0.08f;
        public const float StealCap = 0.5f;
        public const float VoidPerStack = 0.03f;
        public const float VoidCap = 0.2f;
        public const float VoidBaseRadius = 13f;
        public const float VoidRadiusPerStack = 2f;
        public const float VoidRadiusCap = 30f;

        public static float StealFraction(int stacks)
        {
            // Example: 3 stacks give 0.24; 7 stacks give 0.56, clamped to 0.5.
            return Capped(StealPerStack * stacks, stacks, StealCap);
        }

        public static float VoidFraction(int stacks)
        {
            // Example: 5 stacks give 0.15; 7 stacks give 0.21, clamped to 0.2.
            return Capped(VoidPerStack * stacks, stacks, VoidCap);
        }

        public static float VoidRadius(int stacks)
        {
            if (stacks <= 0)
            {
                return 0f;
            }

            // The first stack gives the base 13 and each further stack adds 2: 5 stacks give 21,
            // while 10 stacks give 31, which is clamped to 30.
            var radius = VoidBaseRadius + VoidRadiusPerStack * (stacks - 1);
            return radius >= VoidRadiusCap ? VoidRadiusCap : radius;
        }

        private static float Capped(float value, int stacks, float cap)
        {
            // Checking stacks first keeps negative stack counts from producing negative results.
            return stacks <= 0 ? 0f : (value >= cap ? cap : value);
        }
    }
}
