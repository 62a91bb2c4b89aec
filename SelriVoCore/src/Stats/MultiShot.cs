namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Tiro múltiplo: disparos extras por camada, em leque simétrico, limitados por quadro.
    /// </summary>
    public static class MultiShot
    {
        /// <summary>Disparos extras: um por camada, até <paramref name="maxExtra"/>.</summary>
        public static int ExtraShots(int stacks, int maxExtra)
        {
            // A non-positive cap disables extra shots entirely, rather than acting as "no limit".
            if (stacks <= 0 || maxExtra <= 0)
            {
                return 0;
            }

            // Stacks are capped: 7 stacks with maxExtra 5 give 5 extra shots.
            return stacks >= maxExtra ? maxExtra : stacks;
        }

        /// <summary>
        /// Ângulo do projétil <paramref name="index"/> no leque: +1, -1, +2, -2... vezes
        /// <paramref name="step"/>; índice negativo dá zero.
        /// </summary>
        public static float FanAngle(int index, float step)
        {
            // Negative indices fall back to the centre line.
            if (index < 0)
            {
                return 0f;
            }

            // Consecutive index pairs share a distance from the centre: indices 0 and 1 map to 1,
            // and indices 2 and 3 map to 2.
            int pair = index / 2 + 1;
            // Even indices go positive and odd ones negative: with step 5, indices 0..3 give +5,
            // -5, +10, -10.
            return (index % 2 == 0 ? 1f : -1f) * pair * step;
        }

        /// <summary>Disparos a criar, respeitando o teto por quadro; zero sem margem.</summary>
        public static int Budget(int wanted, int usedThisFrame, int maxPerFrame)
        {
            // The margin is negative when the frame has already gone over its cap; the test below
            // treats that as zero.
            int margin = maxPerFrame - usedThisFrame;
            if (wanted <= 0 || margin <= 0)
            {
                return 0;
            }

            // This gives the smaller of the wish and the room: wanting 8 with 3 left yields 3.
            return wanted < margin ? wanted : margin;
        }
    }
}
