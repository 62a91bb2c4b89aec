using System;

namespace SelriVo.Core.Helluva
{
    /// <summary>Regras de soltar itens.</summary>
    public static class DropRules
    {
        /// <summary>
        /// Quantas peças soltar: o pedido (no mínimo 1), limitado ao que o jogador tem e ao teto;
        /// zero sem peças ou sem teto.
        /// </summary>
        public static int ClampCount(int requested, int owned, int max)
        {
            if (owned <= 0 || max <= 0)
            {
                return 0;
            }

            // Requests below 1 become 1. Requesting 5 with 3 owned and a max of 2 gives 2.
            return Math.Min(Math.Max(requested, 1), Math.Min(owned, max));
        }
    }
}
