using System;

namespace SelriVo.Core.Helluva
{
    /// <summary>
    /// Regras puras do Helluva: crédito do Grimório, ouro do contrato e o reviver.
    /// </summary>
    public static class HelluvaRules
    {
        /// <summary>
        /// Crédito de spawn do Grimório: o crédito base vezes o coeficiente de dificuldade (nunca
        /// abaixo de 1), até o teto. Base inválida ou coeficiente que não é número dão zero.
        /// </summary>
        public static float GrimoireCredit(float baseCredit, float difficultyCoefficient)
        {
            // A NaN coefficient gives 0, but an infinite one reaches the cap below.
            if (float.IsNaN(baseCredit) || baseCredit <= 0f || float.IsNaN(difficultyCoefficient))
            {
                return 0f;
            }

            // Coefficients below 1 count as 1. The product is in double, so it reaches GrimoireMax
            // before overflowing.
            return (float)Math.Min((double)baseCredit * Math.Max(1f, difficultyCoefficient), GrimoireMax);
        }

        /// <summary>
        /// Como <see cref="GrimoireCredit"/>, mas zero com monstros vivos no teto e limitado a
        /// <paramref name="maxPerUse"/> quando positivo.
        /// </summary>
        public static float GrimoireCreditGuarded(float baseCredit, float difficultyCoefficient, float maxPerUse, int monstersAlive,
                int maxMonsters)
        {
            // When the monster limit is reached, no credit is given at all rather than a reduced
            // amount. A limit of 0 or less disables this check.
            if (maxMonsters > 0 && monstersAlive >= maxMonsters)
            {
                return 0f;
            }

            float credit = GrimoireCredit(baseCredit, difficultyCoefficient);
            // A per-use limit of zero or less means no extra limit.
            return maxPerUse > 0f ? Math.Min(credit, maxPerUse) : credit;
        }
        private const float GrimoireMax = 10000000f;

        /// <summary>
        /// Como <see cref="ContractGold"/>, limitado a <paramref name="maxGold"/> quando positivo.
        /// </summary>
        public static uint ContractGoldCapped(uint goldReward, int teamStacks, uint maxGold)
        {
            uint gold = ContractGold(goldReward, teamStacks);
            // maxGold 0 means no limit, not zero gold.
            return maxGold == 0 || gold <= maxGold ? gold : maxGold;
        }

        /// <summary>
        /// Ouro do contrato: a recompensa vezes as camadas da equipe, até
        /// <see cref="uint.MaxValue"/>; zero sem recompensa ou sem camada.
        /// </summary>
        public static uint ContractGold(uint goldReward, int teamStacks)
        {
            if (goldReward == 0 || teamStacks <= 0)
            {
                return 0;
            }

            // Widening to ulong before multiplying keeps large rewards from wrapping.
            ulong gold = goldReward * (ulong)teamStacks;
            return gold <= uint.MaxValue ? (uint)gold : uint.MaxValue;
        }

        /// <summary>
        /// Avança o progresso do reviver enquanto há aliado perto; sem aliado ou com passo
        /// inválido o progresso zera. Ao alcançar <paramref name="required"/> zera e devolve
        /// verdadeiro.
        /// </summary>
        public static bool ReviveStep(ref float progress, bool allyNear, float dt, float required)
        {
            // A missing ally or a bad time step resets progress, so revival needs unbroken time
            // near an ally.
            if (!allyNear || float.IsNaN(dt) || dt < 0f)
            {
                progress = 0f;
                return false;
            }

            // Time is added, and the comparison below then uses the accumulated total.
            progress += dt;
            if (progress < required)
            {
                return false;
            }

            // Progress resets on success, so the next revive starts from zero.
            progress = 0f;
            return true;
        }

        /// <summary>
        /// Vida que quem revive paga: uma fração da vida atual (no máximo toda), deixando sempre
        /// ao menos 1. Zero com vida até 1 ou fração inválida.
        /// </summary>
        public static float ReviverCost(float currentHealth, float fraction)
        {
            // At 1 health or below nothing is taken, so paying never kills the reviver.
            if (float.IsNaN(currentHealth) || currentHealth <= 1f || float.IsNaN(fraction) || fraction <= 0f)
            {
                return 0f;
            }

            // Fractions above 1 are clamped, and at least 1 health is always left: 10 health with
            // fraction 1 costs 9.
            return Math.Min(currentHealth * Math.Min(1f, fraction), currentHealth - 1f);
        }
    }
}
