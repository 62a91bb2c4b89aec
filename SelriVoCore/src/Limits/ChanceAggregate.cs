using System;

namespace SelriVo.Core.Limits
{
    /// <summary>
    /// Escala de chance para contagens acima do teto: a razão entre a chance da contagem real e a
    /// chance da contagem no teto, cada uma limitada a 100%.
    /// </summary>
    public static class ChanceAggregate
    {
        /// <summary>Fator a aplicar sobre a chance em percentual; 1 sem teto, abaixo dele ou sem chance</summary>
        public static float Factor(int stack, int capped, float chancePerStack)
        {
            // No cap, stacks at or below it, or no chance all give a factor of 1.
            if (capped <= 0 || stack <= capped || chancePerStack <= 0f)
            {
                return 1f;
            }

            // With 2% per stack, a cap of 10 and 30 stacks, this gives min(100, 60) / 20 = 3.
            float scaled = Math.Min(100f, chancePerStack * stack);
            float limit = Math.Min(100f, chancePerStack * capped);
            // When both chances are capped at 100 the factor is 1, because extra stacks add
            // nothing past certainty.
            return scaled / limit;
        }
    }
}
