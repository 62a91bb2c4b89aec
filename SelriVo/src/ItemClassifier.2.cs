using SelriVo.Core.Eligibility;
using RoR2;

namespace SelriVo;

/// <summary>
/// Adapters do jogo: prova que um item é "único" e classifica cada ItemDef pela
/// taxonomia do mod.
///
/// Único = item de alívio de imposto ou um dos itens próprios do mod (Cano, Horda):
/// tem grupo próprio e não se clona. Pickups temporários e sucata ganham grupos
/// próprios antes da raridade.
/// </summary>
internal static class ItemClassifier
{
    /// <summary>
    /// A None index is never unique, even when CanoItem or HordeItem failed to register and their
    /// Index fields are still unset.
    /// </summary>
    public static bool IsUnique(ItemIndex index)
    {
        return index != ItemIndex.None && (TaxReliefItems.IsReliefItem(index) || index == CanoItem.Index || index == HordeItem.Index);
    }

    public static ItemKind Classify(ItemDef def, bool temporaryPickup)
    {
        // Temporary pickups are sorted before uniqueness and scrap, so a temporary copy of a
        // unique item lands in the Equipment group.
        if (temporaryPickup)
        {
            return ItemKind.Equipment;
        }

        if (IsUnique(def.itemIndex))
        {
            return ItemKind.Unique;
        }

        // Scrap is checked before the tier, so a Tier1 scrap item is grouped as Scrap and not as
        // White.
        if (def.ContainsTag(ItemTag.Scrap))
        {
            return ItemKind.Scrap;
        }

        switch (def.tier)
        {
            case ItemTier.Tier1:
                return ItemKind.White;
            case ItemTier.Tier2:
                return ItemKind.Green;
            case ItemTier.Tier3:
                return ItemKind.Red;
            case ItemTier.Boss:
                return ItemKind.Yellow;
            case ItemTier.Lunar:
                return ItemKind.Lunar;
            // All four void tiers fall into one Void group; tiers outside this list end up as
            // Unknown.
            case ItemTier.VoidTier1:
            case ItemTier.VoidTier2:
            case ItemTier.VoidTier3:
            case ItemTier.VoidBoss:
                return ItemKind.Void;
            default:
                return ItemKind.Unknown;
        }
    }
}
