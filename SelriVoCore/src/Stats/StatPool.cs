namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Teto da soma de vida e escudo: acima de <see cref="MaxCombined"/>, a bolsa inteira é
    /// escalada na mesma razão para caber no teto.
    /// </summary>
    public static class StatPool
    {
        /// <summary>Topo da soma de vida e escudo.</summary>
        public const float MaxCombined = 1e9f;

        /// <summary>
        /// Escala a aplicar na vida e no escudo quando a soma passa de
        /// <see cref="MaxCombined"/>; 1 caso contrário (também para soma que não é número).
        /// </summary>
        public static float ClampScale(float maxHealth, float maxShield)
        {
            // Very large inputs can overflow to infinity; the scale then becomes 1e9 / ∞ = 0.
            float total = maxHealth + maxShield;
            // The total > 0 check is redundant after the cap test, but it keeps the division away
            // from zero.
            return total > MaxCombined && total > 0f ? MaxCombined / total : 1f;
        }

        /// <summary>
        /// Vida atual depois de o máximo mudar: recebe o que o máximo ganhou e nunca passa do novo
        /// máximo.
        /// </summary>
        public static float Adjust(float current, float previousMax, float newMax)
        {
            // Only growth is passed on to current health; a shrinking maximum just clips.
            float delta = newMax - previousMax;
            float next = delta > 0f ? current + delta : current;
            // Current health is clipped to the new maximum: current 80, max 100 → 150 gives 130,
            // and max 100 → 50 gives 50.
            return next < newMax ? next : newMax;
        }
    }
}
