/*
 * Builds a hidden-free, removable tier-one item definition with name, pickup, description and lore
 * tokens, an icon, a pickup model and Portuguese text, then submits it to ItemAPI. Index reads the
 * runtime item index from the stored definition on demand. Register must run first; until then, or
 * after an exception, Index returns ItemIndex.None.
 */
using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace SelriVo;

/// <summary>Item Chamado da Horda: registra o ItemDef com ícone, modelo e textos.</summary>
public static class HordeItem
{
    public const string Name = "SelriVoHorde";
    public const string Token = "SELRIVO_ITEM_HORDE";

    private static ItemDef? _def;
    private static ItemIndex _index = ItemIndex.None;

    public static ItemIndex Index
    {
        get
        {
            // Caches only once a real index is assigned; while the definition still reports None,
            // every call re-reads it.
            if (_index == ItemIndex.None && _def)
            {
                _index = _def.itemIndex;
            }
            return _index;
        }
    }

    public static void Register(ManualLogSource log)
    {
        try
        {
            _def = ScriptableObject.CreateInstance<ItemDef>();
            _def.name = Name;
            // Each token is the base plus a suffix, e.g. "SELRIVO_ITEM_HORDE_NAME", and must match
            // the LanguageAPI.Add keys below.
            _def.nameToken = Token + "_NAME";
            _def.pickupToken = Token + "_PICKUP";
            _def.descriptionToken = Token + "_DESC";
            _def.loreToken = Token + "_LORE";
            _def.canRemove = true;
            _def.hidden = false;
            _def.tags = [ItemTag.OnKillEffect];
            // deprecatedTier não é público: por reflexão
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_def, ItemTier.Tier1);
            _def.pickupIconSprite = TitheArtifact.LoadIcon("chamado_da_horda.png", new Color32(120, 30, 160, 255));
            _def.pickupModelPrefab = ModItem.Model("RoR2/Base/EnergizedOnEquipmentUse/PickupWarHorn.prefab", "Horde", log);
            LanguageAPI.Add(Token + "_NAME", "Chamado da Horda");
            LanguageAPI.Add(Token + "_PICKUP", "Mais inimigos aparecem. Eles ficam mais difíceis de ignorar.");
            LanguageAPI.Add(Token + "_DESC", $"Aumenta o orçamento de spawn de inimigos em <style=cIsDamage>50%</style> <style=cStack>(+50% por acúmulo, até um limite)</style>.");
            LanguageAPI.Add(Token + "_LORE", "Um chamado que ninguém pediu.");
            // An empty display-rule array means no item display rules are supplied.
            if (!ItemAPI.Add(new CustomItem(_def, System.Array.Empty<ItemDisplayRule>())))
            {
                log.LogError("Horde: ItemAPI.Add recusou o item.");
                return;
            }
            log.LogInfo($"Horde: item '{Name}' registrado.");
        }
        catch (System.Exception e)
        {
            log.LogError("Horde: falha ao registrar o item (o plugin segue sem ele): " + e);
            // Clearing the definition makes Index keep returning None after a failed registration.
            _def = null;
        }
    }
}
