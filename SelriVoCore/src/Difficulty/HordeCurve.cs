using System;

namespace SelriVo.Core.Difficulty
{
    /// <summary>
    /// Multiplicador de quantidade de spawn por camada, até um máximo.
    /// </summary>
    public static class HordeCurve
    {
        /// <summary>
        /// 1 + camadas × por camada, até <paramref name="max"/>; 1 sem camada ou com valores
        /// inválidos.
        /// </summary>
        public static float QuantityMultiplier(int stacks, float perStack, float max)
        {
            // Non-positive per-stack values or a max below 1 fall back to 1, so horde stacks never
            // reduce spawns.
            if (stacks <= 0 || float.IsNaN(perStack) || float.IsNaN(max) || perStack <= 0f || max < 1f)
            {
                return 1f;
            }

            // 4 stacks with 0.25 per stack give 2, and the result is then capped at max.
            double scaled = 1.0 + stacks * perStack;
            return (float)Math.Min(max, scaled);
        }
    }
}
