using SelriVo.Core.Pipeline;

namespace SelriVo.Core.Eligibility
{
    /// <summary>
    /// Decisão por categoria: White, Green, Red e Boss são multiplicados; lunares e de vazio só
    /// quando as regras os incluem; equipamentos e itens sem categoria nunca.
    /// </summary>
    public static class EligibilityTable
    {
        /// <summary>
        /// Se a categoria recebe o multiplicador nas regras dadas.
        /// </summary>
        public static bool IsEligible(ItemKind kind, MultiplierRules rules)
        {
            // Unknown or future kinds fall to default and are not multiplied.
            switch (kind)
            {
                case ItemKind.White:
                case ItemKind.Green:
                case ItemKind.Red:
                case ItemKind.Boss:
                    // The four standard tiers are always multiplied, whatever the rules.
                    return true;
                case ItemKind.Lunar:
                    return rules.IncludeLunar;
                case ItemKind.Void:
                    return rules.IncludeVoid;
                default:
                    return false;
            }
        }

        /// <summary>Categorias que o compartilhamento propaga: todas menos equipamento, sem categoria, únicos e inelegíveis</summary>
        public static bool IsShareable(ItemKind kind)
        {
            // Sharing does not depend on the rules, so lunar and void pickups can be shared even
            // when they are not multiplied.
            return kind != ItemKind.Equipment && kind != ItemKind.Other && kind != ItemKind.Unique &&
                   kind != ItemKind.Forbidden && kind != ItemKind.Ineligible;
        }
    }
}
