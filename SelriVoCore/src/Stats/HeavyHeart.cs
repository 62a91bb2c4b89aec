namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Peso morto: vida máxima e dano sofrido crescem de forma composta a cada camada.
    /// </summary>
    public static class HeavyHeart
    {
        /// <summary>Fração de vida a mais por camada: 50%.</summary>
        public const float HealthPerStack = 0.5f;

        /// <summary>Teto do multiplicador composto.</summary>
        public const double MaxMultiplier = 1e30;

        /// <summary>Multiplicador composto da vida máxima: 1,5^camadas.</summary>
        public static float HealthMultiplier(int stacks)
        {
            // Uses the literal 1.5 rather than 1 + HealthPerStack, so changing the constant does
            // not change the health curve.
            return Compound(1.5, stacks);
        }

        /// <summary>Fração de dano sofrido a mais por camada: 30%.</summary>
        public const float DamageTakenPerStack = 0.3f;

        /// <summary>Multiplicador composto do dano sofrido pelo corpo: 1,3^camadas.</summary>
        public static float DamageTakenMultiplier(int stacks)
        {
            // Unlike health, this is derived from the constant: 2 stacks give 1.3² = 1.69.
            return Compound(1 + DamageTakenPerStack, stacks);
        }

        private static float Compound(double factor, int stacks)
        {
            // Zero or negative stacks mean no change, never a shrinking multiplier.
            if (stacks <= 0)
            {
                return 1f;
            }

            // Math.Pow in double can reach 1.5^171 and beyond long before float overflows; the cap
            // below keeps the cast finite.
            double multiplier = System.Math.Pow(factor, stacks);
            // 1e30 fits in a float, so the cast never produces infinity. Around 171 stacks of 1.5
            // reach this cap.
            return (float)(multiplier < MaxMultiplier ? multiplier : MaxMultiplier);
        }
    }
}
