using BepInEx.Logging;
using RoR2;
using SelriVo.Core.Stats;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Item Cervo (lunar): a velocidade de movimento acima da neutra vira dano (<see cref="SpeedToDamage"/>);
/// o efeito fica em <see cref="CervoFeature"/>.
/// </summary>
public static class CervoItem
{
    public const string Name = "SelriVoCervo";
    public const string Token = "SELRIVO_ITEM_CERVO";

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
        // Ratio texts follow the core constants: 100% of the surplus with one stack, +50% per extra stack.
        string P(float f, System.Globalization.CultureInfo c) => (f * 100f).ToString("0.##", c) + "%";
        var en = Loc.EnCulture;
        var pt = Loc.PtCulture;
        _def = ModItem.Register(Name, Token, ItemTier.Lunar,
            new[] { ItemTag.Damage },
            "cervo.png", new Color32(170, 120, 70, 255),
            ("Stag",
                "Speed becomes damage. <style=cDeath>You never move faster than your base speed.</style>",
                "Every bit of <style=cIsUtility>movement speed above your base speed</style> becomes <style=cIsDamage>damage</style>: " +
                "+" + P(SpeedToDamage.FirstStackRatio, en) + " of the surplus <style=cStack>(+" + P(SpeedToDamage.ExtraStackRatio, en) + " per stack)</style>. " +
                "<style=cDeath>Your speed stays at your base speed (walking or sprinting).</style>",
                "It never runs. It charges."),
            ("Cervo",
                "A velocidade vira dano. <style=cDeath>Você nunca anda mais rápido que a sua velocidade base.</style>",
                "Toda a <style=cIsUtility>velocidade de movimento acima da sua velocidade base</style> vira <style=cIsDamage>dano</style>: " +
                "+" + P(SpeedToDamage.FirstStackRatio, pt) + " do excesso <style=cStack>(+" + P(SpeedToDamage.ExtraStackRatio, pt) + " por acúmulo)</style>. " +
                "<style=cDeath>A sua velocidade fica na base (andando ou correndo).</style>",
                "Ele nunca corre. Ele investe."),
            log);
    }
}
