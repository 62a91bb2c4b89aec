using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Item Cano (vermelho): projéteis extras em leque a cada disparo; o efeito fica em <see cref="CanoFeature"/>.
/// Único (<see cref="ItemClassifier.IsUnique"/>): nunca se multiplica nem se compartilha.
/// </summary>
public static class CanoItem
{
    public const string Name = "SelriVoCano";
    public const string Token = "SELRIVO_ITEM_CANO";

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
        // The numbers come from the feature's constants, so the text and the effect agree.
        string max = CanoFeature.MaxExtraShots.ToString();
        string en = CanoFeature.FanStep.ToString("0.#", Loc.EnCulture);
        string pt = CanoFeature.FanStep.ToString("0.#", Loc.PtCulture);
        _def = ModItem.Register(Name, Token, ItemTier.Tier3,
            new[] { ItemTag.Damage },
            "cano.png", new Color32(110, 110, 120, 255),
            ("Extra Barrel",
                "Your projectiles come in a fan.",
                "Every projectile you fire is fired again <style=cIsDamage>1 more time</style> <style=cStack>(+1 per stack, up to " + max + ")</style>, " +
                "in a fan " + en + "° apart. <style=cStack>Never multiplied or shared.</style>",
                "One barrel was never enough."),
            ("Cano Extra",
                "Seus projéteis saem em leque.",
                "Cada projétil que você dispara sai <style=cIsDamage>mais 1 vez</style> <style=cStack>(+1 por acúmulo, até " + max + ")</style>, " +
                "em leque de " + pt + "° entre eles. <style=cStack>Nunca é multiplicado nem compartilhado.</style>",
                "Um cano só nunca bastou."),
            log);
    }
}
