/*
 * Defines the lunar item and applies its effects through hooks held elsewhere: OnEnable registers
 * this instance as BodyHooks.Heart, which calls ApplyStats from RecalculateStats and AmplifyDamage
 * from TakeDamageProcess. _holders tracks bodies with at least one stack and is updated on
 * inventory change, body start and body destroy; each change calls BodyHooks.Sync. Maximum health,
 * barrier and hull are written through setter delegates built by reflection. If any of them is
 * missing, OnEnable throws before it subscribes to anything.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using SelriVo.Core.Stats;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Coração Pesado (lunar):
/// <list type="bullet">
/// <item>Maximum health multiplied per stack (<see cref="HeavyHeart.HealthMultiplier"/>);
///       maxBarrier and maxHull follow the grown maximum plus shield.</item>
/// <item>Damage taken multiplied per stack (<see cref="HeavyHeart.DamageTakenMultiplier"/>),
///       only for hits from another body; rejected hits are skipped.</item>
/// </list>
/// On toggle-off the item stops doing anything.
/// </summary>
public sealed class HeavyHeartFeature : Feature, IHolderSet
{
    public const string ItemName = "SelriVoHeavyHeart";
    public const string Token = "SELRIVO_ITEM_HEAVYHEART";

    private static ItemDef _def;
    public bool Holds(GameObject body) => _holders.ContainsKey(body);
    public bool HasHolders => _holders.Count > 0;

    public static void Register(ManualLogSource log)
    {
        // The pt-BR culture gives a comma decimal separator, and "0.##" keeps at most two
        // decimals: 0.5 becomes "50%" and 0.125 becomes "12,5%".
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        string Pct(float f) => (f * 100f).ToString("0.##", pt) + "%";
        _def = ModItem.Register(
            ItemName,
            Token,
            ItemTier.Lunar,
            [ItemTag.Healing],
            "coracao_pesado.png",
            new Color32(0x5A, 0x8C, 0xDC, 0xFF),
            "Coração Pesado",
            "Mais vida. <style=cDeath>Cada golpe pesa mais.</style>",
            $"Aumenta a <style=cIsHealing>vida máxima em {Pct(HeavyHeart.HealthPerStack)}</style> " +
            $"<style=cStack>(multiplica de novo a cada acúmulo)</style>. " +
            $"<style=cDeath>Aumenta o dano recebido de inimigos em {Pct(HeavyHeart.DamageTakenPerStack)}</style> " +
            $"<style=cStack>(multiplica de novo a cada acúmulo)</style>.",
            "Quanto mais o coração cresce, mais fundo cada ferida chega.",
            log,
            "RoR2/Base/Pearl/PickupPearl.prefab");
    }

    // CharacterBody has no public max health/barrier/hull setters; cached delegates,
    // null when a setter is missing, so OnEnable can refuse to start.
    private static readonly System.Action<CharacterBody, float> SetMaxHealth = Setter("maxHealth");
    private static readonly System.Action<CharacterBody, float> SetMaxBarrier = Setter("maxBarrier");
    private static readonly System.Action<CharacterBody, float> SetMaxHull = Setter("maxHull");

    /// <summary>
    /// GetSetMethod(true) also finds non-public setters. The result is an open instance delegate
    /// that takes the body as its first argument, or null when the property or its setter is
    /// missing.
    /// </summary>
    private static System.Action<CharacterBody, float> Setter(string property)
    {
        var m = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
        return m == null
            ? null
            : (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(
                typeof(System.Action<CharacterBody, float>), m);
    }

    private static ItemIndex _index = ItemIndex.None;
    /// <summary>
    /// Keyed by GameObject so Holds can answer from a body's GameObject; the value keeps the
    /// CharacterBody for AmplifyDamage.
    /// </summary>
    private readonly Dictionary<GameObject, CharacterBody> _holders = [];

    public HeavyHeartFeature(Cfg cfg, ManualLogSource log)
        : base("HeavyHeart", cfg, log,
            "Item lunar Coração Pesado: cada cópia multiplica a vida máxima por 1,5 e o dano recebido de inimigos por 1,3 (composto). Desligado: o item existe mas não faz nada.",
            true)
    {
    }

    /// <summary>
    /// Read lazily from the registered ItemDef and cached once it is no longer None; until then
    /// Stacks returns 0.
    /// </summary>
    private static ItemIndex Index
    {
        get
        {
            if (_index == ItemIndex.None && _def) _index = _def.itemIndex;
            return _index;
        }
    }

    protected override void OnEnable()
    {
        // Throwing here comes before any hook or BodyHooks registration, so nothing runs with a
        // missing setter.
        if (SetMaxHealth == null || SetMaxBarrier == null || SetMaxHull == null)
            throw new System.MissingMemberException(
                "CharacterBody.maxHealth/maxBarrier/maxHull sem setter (versão do jogo mudou?)");
        Track("CharacterBody.onBodyInventoryChangedGlobal", () => CharacterBody.onBodyInventoryChangedGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyStartGlobal", () => CharacterBody.onBodyStartGlobal += OnHolderMaybeChanged);
        Track("CharacterBody.onBodyDestroyGlobal", () => CharacterBody.onBodyDestroyGlobal += OnBodyDestroy);
        BodyHooks.Heart = this;
    }

    protected override void OnDisable()
    {
        CharacterBody.onBodyInventoryChangedGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyStartGlobal -= OnHolderMaybeChanged;
        CharacterBody.onBodyDestroyGlobal -= OnBodyDestroy;
        // Emptying the holders and then calling Sync tells BodyHooks that no body carries the
        // item.
        _holders.Clear();
        BodyHooks.Sync();
    }

    public override void ResetRunState()
    {
        _holders.Clear();
        BodyHooks.Sync();
    }

    private static int Stacks(CharacterBody body)
    {
        var inv = body ? body.inventory : null;
        var index = Index;
        // Counts effective stacks; zero when the body, the inventory or the item index is missing.
        return inv && index != ItemIndex.None ? inv.GetItemCountEffective(index) : 0;
    }

    private void OnHolderMaybeChanged(CharacterBody body)
    {
        try
        {
            if (!body)
                return;
            // A new holder is added, synced, and has its stats marked dirty so RecalculateStats
            // runs ApplyStats; a body that lost its last stack is only removed and synced.
            if (Stacks(body) > 0)
            {
                if (!_holders.ContainsKey(body.gameObject))
                {
                    _holders[body.gameObject] = body;
                    BodyHooks.Sync();
                    body.MarkAllStatsDirty();
                }
            }
            else if (_holders.Remove(body.gameObject))
            {
                BodyHooks.Sync();
            }
        }
        catch (System.Exception e) { Fail(e); }
    }

    private void OnBodyDestroy(CharacterBody body)
    {
        // The cheap checks come first, so destroyed bodies that hold nothing cost no dictionary
        // lookup.
        if (_holders.Count > 0 && body && _holders.Remove(body.gameObject))
            BodyHooks.Sync();
    }

    /// Called from the CharacterBody.RecalculateStats hook.
    internal void ApplyStats(CharacterBody self)
    {
        try
        {
            // A multiplier of exactly 1 leaves the stats as RecalculateStats computed them.
            float mult = HeavyHeart.HealthMultiplier(Stacks(self));
            if (mult == 1f) return;

            // maxBarrier and maxHull follow the grown maximum health plus shield.
            float grown = self.maxHealth * mult;
            SetMaxHealth(self, grown);
            SetMaxBarrier(self, grown + self.maxShield);
            SetMaxHull(self, grown + self.maxShield);
        }
        catch (System.Exception e) { Fail(e); }
    }

    /// Called from the HealthComponent.TakeDamageProcess hook: a holder takes more damage
    /// per stack. Skips rejected hits.
    internal void AmplifyDamage(HealthComponent self, DamageInfo damageInfo)
    {
        try
        {
            // Fast exit when nobody holds the item, or when the hit is missing or rejected.
            if (_holders.Count == 0 || !self || damageInfo == null || damageInfo.rejected)
                return;
            // Only registered holders are affected, and a destroyed body in the dictionary is
            // skipped.
            if (!_holders.TryGetValue(self.gameObject, out var body) || !body)
                return;
            var attacker = damageInfo.attacker;
            // only hits from another body: no attacker, self-inflicted or bodiless sources are left alone
            if (!attacker || attacker == self.gameObject || !attacker.GetComponent<CharacterBody>())
                return;

            // Stacks are recounted at hit time, and the damage is scaled in place on damageInfo;
            // 100 damage with a multiplier of 1.3 becomes 130.
            int stacks = Stacks(body);
            if (stacks > 0)
                damageInfo.damage *= HeavyHeart.DamageTakenMultiplier(stacks);
        }
        catch (System.Exception e) { Fail(e); }
    }
}
