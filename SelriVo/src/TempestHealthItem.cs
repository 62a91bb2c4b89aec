using BepInEx.Logging;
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
        // ModItem.Register makes a visible, removable item; this one is then hidden and kept.
        _def = ModItem.Register(Name, Token, ItemTier.NoTier, [], "vigor_tormenta.png", new Color32(60, 90, 150, 255),
            ("Tempest Vigor", "More maximum health.",
                "Increases <style=cIsHealing>maximum health by 1%</style> <style=cStack>(+1% per stack)</style>.",
                "The storm feeds those who serve it."),
            ("Vigor da Tormenta", "Mais vida máxima.",
                "Aumenta a <style=cIsHealing>vida máxima em 1%</style> <style=cStack>(+1% por acúmulo)</style>.",
                "A tormenta alimenta quem a serve."),
            log);
        if (!_def) return;
        _def.hidden = true;
        _def.canRemove = false;
    }
}
