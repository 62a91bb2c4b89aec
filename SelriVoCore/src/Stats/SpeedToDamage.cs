namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Speed-Damage Converter: a velocidade de movimento acima da neutra vira dano e o corpo fica
    /// na velocidade neutra. Uma camada converte na razão 1; cada camada seguinte soma 0,5.
    /// </summary>
    public static class SpeedToDamage
    {
        /// <summary>Razão de conversão com uma camada.</summary>
        public const float FirstStackRatio = 1f;

        /// <summary>Razão somada por camada extra.</summary>
        public const float ExtraStackRatio = 0.5f;

        /// <summary>Fator de conversão de velocidade em dano da contagem; zero sem camada.</summary>
        public static float Ratio(int stacks)
        {
            // 3 stacks give 1 + 0.5 × 2 = 2.
            return stacks <= 0 ? 0f : FirstStackRatio + ExtraStackRatio * (stacks - 1);
        }

        /// <summary>
        /// Acima da velocidade neutra, o excesso relativo vira dano na razão da contagem e a
        /// velocidade fica na neutra. Sem camada, com velocidade neutra não positiva, velocidade
        /// que não passa da neutra, velocidade infinita ou dano que não é número, nada muda e
        /// devolve falso.
        /// </summary>
        public static bool Convert(
            float moveSpeed,
            float neutralSpeed,
            float damage,
            int stacks,
            out float newSpeed,
            out float newDamage)
        {
            // The outputs are set first, so every false return leaves speed and damage unchanged.
            newSpeed = moveSpeed;
            newDamage = damage;
            // The negated comparisons also reject NaN speeds, since every comparison with NaN is
            // false.
            if (stacks <= 0 || !(neutralSpeed > 0f) || !(moveSpeed > neutralSpeed)
                || float.IsInfinity(moveSpeed) || float.IsNaN(damage))
            {
                return false;
            }

            // The relative excess above neutral: speed 15 against neutral 10 gives 0.5.
            float excess = moveSpeed / neutralSpeed - 1f;
            newSpeed = neutralSpeed;
            // With that excess and 2 stacks, damage is multiplied by 1 + 0.5 × 2 = 2.
            newDamage = damage * (1f + excess * Ratio(stacks));
            return true;
        }
    }
}
