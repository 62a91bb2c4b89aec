using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Vigor da Tormenta: item oculto que a <see cref="TempestFeature"/> dá aos monstros; cada pilha é +1% de
/// vida máxima (aplicado em <see cref="BodyHooks"/>). Sem tier, oculto e não removível: não aparece, não se
/// solta, não se multiplica nem se compartilha.
/// </summary>
public static class TempestHealthItem
{
    public const string Name = "SelriVoTempestHealth";
    public const string Token = "SELRIVO_ITEM_TEMPESTHEALTH";

    private static ItemDef? _def;
    private static ItemIndex _index = ItemIndex.None;

    /// <summary>None until the item catalog has given the item an index (or if Register failed).</summary>
    public static ItemIndex Index
    {
        get
        {
            if (_index == ItemIndex.None && _def) _index = _def.itemIndex;
            return _index;
        }
    }

    public static void Register(ManualLogSource log)
    {
        try
        {
            // Built by hand like HordeItem: ModItem.Register always makes a visible, removable item.
            _def = ScriptableObject.CreateInstance<ItemDef>();
            _def.name = Name;
            _def.nameToken = Token + "_NAME";
            _def.pickupToken = Token + "_PICKUP";
            _def.descriptionToken = Token + "_DESC";
            _def.loreToken = Token + "_LORE";
            _def.canRemove = false;
            _def.hidden = true;
            _def.tags = [];
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_def, ItemTier.NoTier);
            _def.pickupIconSprite = TitheArtifact.LoadIcon("vigor_tormenta.png", new Color32(60, 90, 150, 255));
            Loc.Add(Token + "_NAME", "Tempest Vigor", "Vigor da Tormenta");
            Loc.Add(Token + "_PICKUP", "More maximum health.", "Mais vida máxima.");
            Loc.Add(Token + "_DESC", "Increases <style=cIsHealing>maximum health by 1%</style> <style=cStack>(+1% per stack)</style>.",
                "Aumenta a <style=cIsHealing>vida máxima em 1%</style> <style=cStack>(+1% por acúmulo)</style>.");
            Loc.Add(Token + "_LORE", "The storm feeds those who serve it.", "A tormenta alimenta quem a serve.");
            if (!ItemAPI.Add(new CustomItem(_def, [])))
            {
                log.LogError("TempestHealth: ItemAPI.Add recusou o item.");
                _def = null;
                return;
            }
            log.LogInfo($"TempestHealth: item '{Name}' registrado.");
        }
        catch (System.Exception e)
        {
            log.LogError("TempestHealth: falha ao registrar o item (a Tormenta segue sem a vida extra): " + e);
            _def = null;
        }
    }
}
