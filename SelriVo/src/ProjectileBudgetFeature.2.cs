/*
 * Intercepts every ProjectileManager.FireProjectile call on the host. Projectiles owned by
 * Player-team objects run through two windows via ProjectileBudget.Decide. One window is per
 * prefab, with a cap only for prefabs whose names are listed. The other is global. A refused
 * projectile is not fired, and its damage is kept as pending damage in its prefab's window so a
 * later projectile can carry it. Config values are cached and re-read on change, the listed check
 * is cached per prefab instance ID, and the windows reset with each run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Projectile;
using SelriVo.Core.Limits;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace SelriVo;

/// <summary>
/// Teto de projéteis dos jogadores (FPS): acima do máximo por segundo, por tipo listado e global,
/// o projétil não sai e o dano dele é somado ao próximo que couber, então o dano total se mantém.
/// Só no host; projéteis de monstros não mudam. Tipos configurados por nome de prefab.
/// </summary>
public sealed class ProjectileBudgetFeature : Feature
{
    private readonly ConfigEntry<string> _list;
    private readonly ConfigEntry<int> _perType;
    private readonly ConfigEntry<int> _global;
    private int _perTypeValue;
    private int _globalValue;
    /// <summary>
    /// Case-insensitive, so "stickybomb" matches a prefab named "StickyBomb".
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches whether each prefab's name is listed, keyed by instance ID. It is cleared whenever
    /// the names change.
    /// </summary>
    private readonly Dictionary<int, bool> _listed = new(); // por prefab
    /// <summary>
    /// One window per prefab instance ID. Each decision writes its window back.
    /// </summary>
    private readonly Dictionary<int, BudgetWindow> _windows = new(); // por prefab
    private BudgetWindow _globalWindow; // teto que vale junto com o por tipo
    /// <summary>
    /// Counts refused projectiles. It is logged and zeroed at each run reset.
    /// </summary>
    private long _skipped;

    public ProjectileBudgetFeature(Cfg cfg, ManualLogSource log)
        : base("ProjectileBudget", cfg, log, "Teto de projéteis dos jogadores para o FPS: itens que disparam em massa (Sticky Bomb, Molten Perforator, estacas, Fireworks, mísseis) soltam menos projéteis, cada um mais forte, com o mesmo dano total. Só no host; projéteis de monstros não mudam.", defaultEnabled: true)
    {
        _list = cfg.Bind("ProjectileBudget", "Prefabs", "StickyBomb,FireMeatBall,LightningStake,DaggerProjectile,EngiGrenadeProjectile,ShurikenProjectile,FireworkProjectile,MissileProjectile", "Projéteis (nome do prefab, como no log do Probe) com teto por tipo. Separados por vírgula.");
        _perType = cfg.Bind("ProjectileBudget", "PerTypeMaxPerSecond", 15, "Máximo por segundo de cada projétil da lista (todos os jogadores somados). 0 = sem teto por tipo.");
        _global = cfg.Bind("ProjectileBudget", "GlobalMaxPerSecond", 40, "Máximo por segundo de projéteis de jogadores e ajudantes, de qualquer tipo. 0 = sem teto global.");
        ReadConfig();
        // A change to any of the three settings re-parses everything.
        _list.SettingChanged += (_, __) => ReadConfig();
        _perType.SettingChanged += (_, __) => ReadConfig();
        _global.SettingChanged += (_, __) => ReadConfig();
    }

    private void ReadConfig()
    {
        _perTypeValue = _perType.Value;
        _globalValue = _global.Value;
        _names.Clear();
        // A null setting is treated as empty, and blank entries are skipped. For example,
        // "StickyBomb, ,MissileProjectile" yields two names.
        foreach (var part in (_list.Value ?? "").Split(','))
        {
            var name = part.Trim();
            if (name.Length > 0) _names.Add(name);
        }
        _listed.Clear(); // prefabs seguem os nomes da configuração
    }

    public override void ResetRunState()
    {
        _windows.Clear();
        // The global window restarts with the per-prefab windows at each run.
        _globalWindow = default;
        if (_skipped > 0)
            Log.LogInfo($"[ProjectileBudget] run: {_skipped} projéteis de jogadores agregados (dano somado aos seguintes).");
        _skipped = 0;
    }

    protected override void OnEnable()
    {
        Track("ProjectileManager.FireProjectile", () => On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectile);
    }

    protected override void OnDisable()
    {
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectile;
    }

    private bool Listed(GameObject prefab)
    {
        // The name lookup runs once per prefab instance; later calls hit the cache.
        int id = prefab.GetInstanceID();
        if (!_listed.TryGetValue(id, out var listed))
        {
            listed = _names.Contains(prefab.name);
            _listed[id] = listed;
        }
        return listed;
    }

    private static bool IsPlayerSide(GameObject? owner)
    {
        // A null owner, or one without a TeamComponent, is not player side. Only the Player team
        // passes.
        if (!owner) return false;
        var team = owner.GetComponent<TeamComponent>();
        return team && team.teamIndex == TeamIndex.Player;
    }

    private void OnFireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
    {
        try
        {
            var prefab = info.projectilePrefab;
            // Skips all budgeting when both caps are 0, off the server, or for projectiles not
            // owned by the Player team.
            if (NetworkServer.active && prefab && (_perTypeValue > 0 || _globalValue > 0) && IsPlayerSide(info.owner))
            {
                float now = Time.time;
                // An unlisted prefab gets a cap of 0, but its window still goes through Decide, so
                // pending damage is still handled there.
                int cap = _perTypeValue > 0 && Listed(prefab) ? _perTypeValue : 0;  // por tipo, só prefabs listados
                int id = prefab.GetInstanceID();
                _windows.TryGetValue(id, out var w);
                // Decide returns whether the projectile may fire, and gives the damage to use
                // through damage, which can differ from info.damage.
                bool ok = ProjectileBudget.Decide(ref w, now, cap, info.damage, out float damage);
                if (ok && _globalValue > 0)
                {
                    // The global window is checked only after the per-prefab window allows the
                    // shot. It gets 0 damage because carried damage lives only in the per-prefab
                    // windows.
                    ok = ProjectileBudget.Decide(ref _globalWindow, now, _globalValue, 0f, out _);
                    if (!ok) w.PendingDamage += damage; // não sai agora: o dano junta no próximo que couber em ambos
                }
                _windows[id] = w;
                // A refused projectile returns before orig, so it is never fired.
                if (!ok) { _skipped++; return; }
                info.damage = damage;
            }
        }
        catch (Exception ex) { Fail(ex); }
        // Runs outside the try, so an exception in the budgeting still lets the projectile fire
        // with the info as it stood.
        orig(self, info);
    }
}
