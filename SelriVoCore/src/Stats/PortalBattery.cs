namespace SelriVo.Core.Stats
{
    /// <summary>
    /// Portal Battery: cada camada somada na equipe acelera a carga em 10%.
    /// </summary>
    public static class PortalBattery
    {
        /// <summary>Fração de bônus de carga por camada, somada na equipe.</summary>
        public const float ChargePerStack = 0.1f;

        /// <summary>Multiplicador da carga: 1 mais 10% por camada; 1 sem camada.</summary>
        public static float ChargeRateMultiplier(int teamStacks)
        {
            // The bonus is linear and uses the summed team count: 4 stacks give 1 + 0.1 × 4 = 1.4.
            return teamStacks <= 0 ? 1f : 1f + ChargePerStack * teamStacks;
        }
    }
}
