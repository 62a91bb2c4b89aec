/*
 * Attaches and removes two shared hooks on character bodies, one on stat recalculation and one on
 * the damage process, according to which features are set and have holders. Sync derives the
 * wanted state from the static feature fields and the installed-hook flags, so each handler is
 * added or removed only on a real change. The stats hook records current and maximum health and
 * shield, runs the original, lets features adjust the maxima, caps them, then rescales current
 * health and shield on the server. The damage hook wraps the original with feature callbacks
 * before and after; Charge bypasses that wrapper through RawDamage.
 */
using System;
using System.Reflection;
using SelriVo.Core.Stats;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo;

/// <summary>
/// Hooks de corpo compartilhados pelos itens do mod: stats em <c>RecalculateStats</c> e dano em <c>TakeDamageProcess</c>.
/// </summary>
internal static class BodyHooks
{
    /// <summary>
    /// Ligado enquanto <see cref="Charge"/> aplica o dano: o hook de dano repassa direto ao original, sem reaplicar os efeitos.
    /// </summary>
    internal static bool RawDamage;

    /// <summary>
    /// Feature instances read by Sync and both hooks; a null field counts as inactive, and the
    /// hooks only follow a change here once Sync runs again.
    /// </summary>
    internal static HeavyHeartFeature? Heart;

    internal static BastionFeature? Bastion;

    internal static CervoFeature? Cervo;

    internal static AegisFeature? Aegis;

    internal static TempestFeature? Tempest;

    /// <remarks>Hooks instalados.</remarks>
    private static bool _stats;
    /// <summary>
    /// Both flags mirror whether a handler is attached, so repeated Sync calls never add a handler
    /// twice or remove one that is not there.
    /// </summary>
    private static bool _damage;

    /// <summary>
    /// Aplica dano direto na vida: barreira e escudo são zerados durante a chamada e repostos em seguida.
    /// </summary>
    internal static void Charge(HealthComponent hc, float damage, bool lethal)
    {
        // Bypassing armor and one-shot protection keeps the full amount; when lethal is false,
        // NonLethal stops this hit from killing.
        var flags = DamageType.BypassArmor | DamageType.BypassOneShotProtection | DamageType.DoT;
        if (!lethal) flags |= DamageType.NonLethal;

        var mask = new ProcChainMask();
        mask.AddProc(ProcType.FractureCharge);

        // Barrier and shield are saved, then emptied so the hit drains only health, and restored
        // in finally.
        var barrier = hc.barrier;
        var shield = hc.shield;
        hc.Networkbarrier = 0f;
        hc.Networkshield = 0f;

        // Set before TakeDamage so OnTakeDamage hands this hit straight to the original instead of
        // running Aegis, Heart and Tempest again; finally clears it even if TakeDamage throws.
        RawDamage = true;
        try
        {
            hc.TakeDamage(new DamageInfo
            {
                damage = damage,
                position = hc.body ? hc.body.corePosition : hc.transform.position,
                damageType = flags,
                damageColorIndex = DamageColorIndex.Heal,
                procChainMask = mask
            });
        }
        finally
        {
            RawDamage = false;
            // The Unity null check skips restoring the pools if the component was destroyed during
            // the damage call.
            if (hc)
            {
                hc.Networkbarrier = barrier;
                hc.Networkshield = shield;
            }
        }
    }

    /// <summary>
    /// Acesso direto às setters dos máximos do corpo.
    /// </summary>
    private static System.Action<CharacterBody, float>? Setter(string property)
    {
        // The setter is fetched even when non-public and bound as a delegate taking the body
        // first; a missing property or setter yields null, which every caller tests before
        // writing.
        var method = typeof(CharacterBody).GetProperty(property)?.GetSetMethod(true);
        return method == null ? null : (System.Action<CharacterBody, float>)System.Delegate.CreateDelegate(typeof(System.Action<CharacterBody, float>), method);
    }

    private static readonly System.Action<CharacterBody, float>? SetMaxHealth = Setter("maxHealth");
    private static readonly System.Action<CharacterBody, float>? SetMaxShield = Setter("maxShield");
    private static readonly System.Action<CharacterBody, float>? SetMaxBarrier = Setter("maxBarrier");
    private static readonly System.Action<CharacterBody, float>? SetMaxHull = Setter("maxHull");

    private static bool Active(IHolderSet? f) => f != null && f.HasHolders;

    /// <summary>Recoloca os hooks no estado que pedem os itens: em pé enquanto algum consumidor está configurado.</summary>
    public static void Sync()
    {
        // Tempest counts for each hook by its HealthHook or DamageHook flag rather than by
        // holders.
        var tormenta = Tempest is { HealthHook: true };
        var stats = Active(Heart) || Active(Bastion) || Active(Cervo) || tormenta;
        if (stats != _stats)
        {
            if (stats) On.RoR2.CharacterBody.RecalculateStats += OnRecalculateStats;
            else On.RoR2.CharacterBody.RecalculateStats -= OnRecalculateStats;
            _stats = stats;
            Diag.Log?.LogInfo($"[BodyHooks] hook de stats {(stats ? "ligado" : "desligado")} (Coração/Bastião/Cervo/Tormenta)");
        }

        // Heart is in both conditions because it changes stats and also amplifies damage.
        var damage = Active(Heart) || Active(Aegis) || (Tempest is { DamageHook: true });
        if (damage != _damage)
        {
            if (damage) On.RoR2.HealthComponent.TakeDamageProcess += OnTakeDamage;
            else On.RoR2.HealthComponent.TakeDamageProcess -= OnTakeDamage;
            _damage = damage;
            Diag.Log?.LogInfo($"[BodyHooks] hook de dano {(damage ? "ligado" : "desligado")} (Égides/Coração/Tormenta)");
        }
    }

    private static void OnRecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
    {
        // A destroyed body gives a null g, so every flag is false and the original runs untouched.
        var g = self ? self.gameObject : null;
        var heart = g && Heart is { } h && h.Holds(g);
        var bastion = g && Bastion is { } s && s.Holds(g);
        var cervo = g && Cervo is { } c && c.Holds(g);
        var tempestStacks = g && Tempest is { HealthHook: true } ? TempestStacks(self) : 0;
        if (!heart && !bastion && !cervo && tempestStacks == 0)
        {
            orig(self);
            return;
        }

        var hc = self.healthComponent;
        // Taken before orig recomputes the maxima, so StatPool.Adjust can map old current values
        // onto the new maximums afterwards.
        var maxH = self.maxHealth;
        var hp = hc ? hc.health : 0f;
        var maxS = self.maxShield;
        var sh = hc ? hc.shield : 0f;

        orig(self);

        // Tempest scales the game's own total first, then the other features apply, and ClampPools
        // caps the combined result last.
        if (tempestStacks > 0) ApplyTempestHealth(self, tempestStacks);
        if (heart) Heart!.ApplyStats(self);
        if (bastion) Bastion!.ApplyStats(self);
        if (cervo) Cervo!.ApplyStats(self);

        ClampPools(self);

        // Current health and shield are networked values, so only the server rewrites them, and
        // only for a live component.
        if (!NetworkServer.active || !hc || !hc.alive) return;

        try
        {
            if (heart || tempestStacks > 0) hc.Networkhealth = StatPool.Adjust(hp, maxH, self.maxHealth);
            if (bastion) hc.Networkshield = StatPool.Adjust(sh, maxS, self.maxShield);
        }
        catch (System.Exception e)
        {
            Diag.Log?.LogWarning($"[BodyHooks] reajuste de vida/escudo falhou: {e.Message}");
        }
    }

    /// <summary>Pilhas permanentes do item de vida da Tormenta no inventário do corpo.</summary>
    private static int TempestStacks(CharacterBody self)
    {
        var item = TempestHealthItem.Index;
        var inventory = self.inventory;
        // Zero when the item is unregistered or the body has no inventory; only permanent stacks
        // count.
        return item == ItemIndex.None || !inventory ? 0 : inventory.GetItemCountPermanent(item);
    }

    /// <summary>
    /// Escala a vida máxima em 1% por pilha depois que o jogo terminou de somar os próprios bônus,
    /// e recalcula barreira e casco como vida mais escudo.
    /// </summary>
    private static void ApplyTempestHealth(CharacterBody self, int stacks)
    {
        try
        {
            // If any setter failed to bind, nothing is written and the maxima stay as the game
            // computed them.
            if (SetMaxHealth == null || SetMaxBarrier == null || SetMaxHull == null) return;

            var value = self.maxHealth;
            // For example, 150 max health with 20 stacks gives 150 × 1.2 = 180; barrier and hull
            // become 180 plus max shield.
            var scaled = value * (1f + stacks / 100f);

            SetMaxHealth(self, scaled);
            SetMaxBarrier(self, scaled + self.maxShield);
            SetMaxHull(self, scaled + self.maxShield);

            if (Tempest is { DebugOn: true } debug) debug.LogHealth(self, value, stacks);
        }
        catch (System.Exception e)
        {
            Diag.Log?.LogWarning($"[BodyHooks] vida da Tormenta falhou: {e.Message}");
        }
    }

    /// <summary>
    /// Aplica o teto de <see cref="StatPool"/> depois de todo ajuste desta passada, escalando vida e escudo juntos.
    /// </summary>
    private static void ClampPools(CharacterBody self)
    {
        try
        {
            var scale = StatPool.ClampScale(self.maxHealth, self.maxShield);
            // A scale of 1 or more means the pools are within the cap. Otherwise, with scale 0.5,
            // 400 health and 100 shield become 200 and 50, and barrier and hull 250.
            if (scale >= 1f || SetMaxHealth == null || SetMaxShield == null || SetMaxBarrier == null || SetMaxHull == null) return;

            var value = self.maxHealth * scale;
            var shield = self.maxShield * scale;
            SetMaxHealth(self, value);
            SetMaxShield(self, shield);
            SetMaxBarrier(self, value + shield);
            SetMaxHull(self, value + shield);
        }
        catch (System.Exception e)
        {
            Diag.Log?.LogWarning($"[BodyHooks] teto de vida/escudo falhou: {e.Message}");
        }
    }

    private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
    {
        if (RawDamage)
        {
            orig(self, damageInfo);
            return;
        }

        CharacterBody? aegisVictim = null;
        // BeforeDamage sees damageInfo before Heart and Tempest modify it; its victim is kept for
        // AfterBlocked.
        var aegisOn = Aegis != null && Aegis.BeforeDamage(self, damageInfo, out aegisVictim);

        Heart?.AmplifyDamage(self, damageInfo);
        Tempest?.ReduceDamage(self, damageInfo);

        orig(self, damageInfo);

        // AfterBlocked runs only if Aegis reported active and the original rejected the hit;
        // Tempest then sees the final damageInfo.
        if (aegisOn && damageInfo.rejected) Aegis!.AfterBlocked(aegisVictim, damageInfo);
        Tempest?.AfterDamage(self, damageInfo);
    }
}
