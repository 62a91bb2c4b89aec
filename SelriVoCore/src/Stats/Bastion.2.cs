namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Bastião: cada camada adiciona escudo igual a uma fração da vida máxima e força a
    /// regeneração de escudo depois de um tempo sem tomar dano.
    /// </summary>
    public static class Bastion
    {
        /// <summary>Escudo extra por camada, como fração da vida máxima.</summary>
        public const float ShieldPerStack = 0.4f;

        /// <summary>Segundos sem tomar dano para a regeneração de escudo começar.</summary>
        public const float RegenDelaySeconds = 2f;

        /// <summary>Escudo extra dado pelas camadas, ou zero sem camada ou sem vida.</summary>
        public static float ExtraShield(float maxHealth, int stacks)
        {
            // A non-positive max health or stack count gives no shield, so a negative count never
            // removes shield.
            if (stacks <= 0 || maxHealth <= 0f)
            {
                return 0f;
            }

            // The shield grows linearly: 3 stacks on 100 max health give 100 × 0.4 × 3 = 120
            // shield.
            return maxHealth * ShieldPerStack * stacks;
        }

        /// <summary>
        /// Se a regeneração de escudo deve ser forçada: escudo abaixo do máximo e pelo menos
        /// <see cref="RegenDelaySeconds"/> sem tomar dano.
        /// </summary>
        public static bool ShouldForceRegen(float timeSinceLastHit, float shield, float maxShield)
        {
            // Regeneration is never forced on a body without shield capacity, or when the shield
            // is already full.
            if (maxShield <= 0f || shield >= maxShield)
            {
                return false;
            }

            // The test is inclusive, so exactly 2 seconds since the last hit already forces
            // regeneration.
            return timeSinceLastHit >= RegenDelaySeconds;
        }
    }
}
