namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Cura passiva do Egocêntrico e do O do Vazio: um valor fixo por segundo com a primeira
    /// camada, escalado pelo nível (+20% por nível acima do primeiro), mais uma fração da vida
    /// máxima por camada extra.
    /// </summary>
    public static class SelfHeal
    {
        /// <summary>Cura em segundo base com uma camada (Egocêntrico).</summary>
        public const float SelfishFlat = 5f;

        /// <summary>Frações da vida máxima somadas por camada extra (Egocêntrico): 0,01%.</summary>
        public const float SelfishPerStack = 0.0001f;

        /// <summary>Cura em segundo base com uma camada (O do Vazio).</summary>
        public const float VoidFlat = 15f;

        /// <summary>Frações da vida máxima somadas por camada extra (O do Vazio): 0,5%.</summary>
        public const float VoidPerStack = 0.005f;

        /// <summary>Fração a mais por nível acima do primeiro: 20%.</summary>
        public const float LevelScaling = 0.2f;

        /// <summary>Cura em segundo de uma peça; zero com zero camadas.</summary>
        public static float PerSecond(int stacks, float flat, float perExtraStack, float fullHealth, float level)
        {
            // Without the first stack there is no flat healing either, even if the extra-stack
            // term would be positive.
            if (stacks <= 0)
            {
                return 0f;
            }

            // Levels below 1 are treated as level 1, so the scaling factor never falls below the
            // flat amount.
            float levelFactor = level < 1f ? 1f : level;
            // At level 6 the Selfish flat is 5 × (1 + 0.2 × 5) = 10 per second.
            float baseAmount = flat * (1f + LevelScaling * (levelFactor - 1f));
            // Only stacks beyond the first add a share of full health: 3 Void stacks on 1000
            // health add 0.005 × 2 × 1000 = 10.
            return baseAmount + perExtraStack * (stacks - 1) * fullHealth;
        }

        /// <summary>
        /// Cura de um intervalo: a soma das taxas das duas peças vezes o intervalo. Intervalo zero
        /// ou negativo rende zero.
        /// </summary>
        public static float AmountPerTick(int selfish, int voidStacks, float fullHealth, float level, float interval)
        {
            // Guards against negative intervals, which would otherwise turn healing into damage.
            if (interval <= 0f)
            {
                return 0f;
            }

            // The two items are computed independently and added, so having one does not affect
            // the other's flat amount.
            float selfishRate = PerSecond(selfish, SelfishFlat, SelfishPerStack, fullHealth, level);
            float voidRate = PerSecond(voidStacks, VoidFlat, VoidPerStack, fullHealth, level);
            // At level 1 with one stack of each item and an interval of 0.5, the result is (5 +
            // 15) × 0.5 = 10.
            return (selfishRate + voidRate) * interval;
        }
    }
}
