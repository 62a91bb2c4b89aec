using System;

namespace SelriVo.Core.Gold
{
    /// <summary>
    /// Crédito de ouro puro, sem dependências do jogo.
    /// </summary>
    public static class GoldCredit
    {
        /// <summary>
        /// Ouro creditado: o valor vezes as camadas vezes a razão por camada, até
        /// <see cref="float.MaxValue"/>; zero com valor zero, sem camada ou razão inválida.
        /// </summary>
        public static float Compute(uint amount, int stacks, float ratioPerStack)
        {
            // Infinite or non-positive ratios are rejected, so the result is always finite and
            // non-negative.
            if (amount == 0 || stacks <= 0 || float.IsNaN(ratioPerStack) || float.IsInfinity(ratioPerStack) || ratioPerStack <= 0f)
            {
                return 0f;
            }

            // The product is in double, then capped at float.MaxValue, so the cast never gives
            // infinity.
            return (float)Math.Min((double)amount * stacks * ratioPerStack, float.MaxValue);
        }
    }
}
