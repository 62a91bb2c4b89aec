using RoR2;
using SelriVo.Core.Eligibility;

namespace SelriVo;

// Mapeia o ItemDef do jogo para a classe do dominio.
internal static class ItemClassifier
{
    /// <summary>
    /// None is rejected first, so it never matches any of these indexes, even one that is None.
    /// </summary>
    public static bool IsUnique(ItemIndex index) =>
        index != ItemIndex.None &&
        (TaxReliefItems.IsReliefItem(index) ||
         index == CanoItem.Index || index == HordeItem.Index || index == TempestHealthItem.Index);

    /// <summary>
    /// Order matters. A temporary pickup beats every other class. Unique comes next, then the
    /// InteractableRelated and Scrap tags, and the tier is checked only after those.
    /// </summary>
    public static ItemKind Classify(ItemDef def, bool temporaryPickup)
    {
        if (temporaryPickup)
            return ItemKind.TemporaryPickup;
        if (IsUnique(def.itemIndex))
            return ItemKind.Unique;
        if (def.ContainsTag(ItemTag.InteractableRelated))
            return ItemKind.InteractableRelated;
        if (def.ContainsTag(ItemTag.Scrap))
            return ItemKind.Scrap;

        switch (def.tier)
        {
            case ItemTier.Tier1:          return ItemKind.Common;
            case ItemTier.Tier2:          return ItemKind.Uncommon;
            // Tier3 (vermelhos) usam a chance legendaria separada.
            case ItemTier.Tier3:          return ItemKind.Legendary;
            case ItemTier.Boss:           return ItemKind.Boss;
            case ItemTier.Lunar:          return ItemKind.Lunar;
            case ItemTier.VoidTier1:
            case ItemTier.VoidTier2:
            case ItemTier.VoidTier3:
            case ItemTier.VoidBoss:       return ItemKind.Void;
            case ItemTier.NoTier:         return ItemKind.NoTier;
            // Any tier not listed here is Forbidden.
            default:                      return ItemKind.Forbidden;
        }
    }
}
