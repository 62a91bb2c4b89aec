/*
 * Cuts down the projectiles the host fires for the player team and the wights the Acolyte
 * releases, while keeping their total damage. A hook on ProjectileManager.FireProjectile runs
 * every player-team shot through a per-prefab BudgetWindow and then a shared global window, both
 * handled by ProjectileBudget.Decide. A dropped shot is counted and the return skips the original
 * call; a shot that goes through leaves with the damage Decide adjusted. A separate WightLauncher
 * hook lowers the remaining wight count to the cap and scales the damage coefficient by
 * reflection. ReadConfig caches the settings into plain fields and reruns whenever a setting
 * changes. ResetRunState clears the windows and logs per-run counts.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using SelriVo.Core.Limits;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    /// <summary>
    /// Player projectile cap. Each listed prefab gets its own window (releases per second);
    /// releases above the cap are dropped and their damage is averaged over the released
    /// ones. A global window puts one ceiling on everything that a player or a minion shoots.
    /// </summary>
    public sealed class ProjectileBudgetFeature : Feature
    {
        private readonly ConfigEntry<string> _list;
        private readonly ConfigEntry<int> _perType;
        private readonly ConfigEntry<int> _global;
        private readonly ConfigEntry<int> _wights;
        /// <summary>
        /// The names are matched without regard to case.
        /// </summary>
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches, per prefab instance ID, whether the prefab's name is on the list, so the name
        /// lookup happens once per prefab.
        /// </summary>
        private readonly Dictionary<int, bool> _listed = new Dictionary<int, bool>();
        private readonly Dictionary<int, BudgetWindow> _windows = new Dictionary<int, BudgetWindow>();
        private int _perTypeValue;
        private int _globalValue;
        private int _wightsValue;
        private BudgetWindow _globalWindow;
        private long _skipped;
        private long _wightsCut;

        /// <summary>
        /// Read once. If the field is not found, the wight hook is never installed.
        /// </summary>
        private static readonly FieldInfo WightDamageField =
            typeof(WightLauncher).GetField("damageCoefficient", BindingFlags.Instance | BindingFlags.NonPublic);

        public ProjectileBudgetFeature(Cfg cfg, ManualLogSource log)
            : base("ProjectileBudget", cfg, log,
                "Player projectile cap for FPS: items that fire en masse (Sticky Bomb, Molten Perforator, stakes, Fireworks, missiles) release fewer projectiles, each one stronger, with the same total damage. Host only; monster projectiles are unchanged.",
                "Teto de projéteis dos jogadores para o FPS: itens que disparam em massa (Sticky Bomb, Molten Perforator, estacas, Fireworks, mísseis) soltam menos projéteis, cada um mais forte, com o mesmo dano total. Só no host; projéteis de monstros não mudam.",
                true)
        {
            _list = cfg.Bind("ProjectileBudget", "Prefabs", "StickyBomb,FireMeatBall,LightningStake,DaggerProjectile,EngiGrenadeProjectile,ShurikenProjectile,FireworkProjectile,MissileProjectile",
                "Projectiles (prefab name, as in the Probe log) with a per-type cap. Comma-separated.",
                "Projéteis (nome do prefab, como no log do Probe) com teto por tipo. Separados por vírgula.");
            _perType = cfg.Bind("ProjectileBudget", "PerTypeMaxPerSecond", 15,
                "Maximum per second of each listed projectile (all players combined). 0 = no per-type cap.",
                "Máximo por segundo de cada projétil da lista (todos os jogadores somados). 0 = sem teto por tipo.");
            _global = cfg.Bind("ProjectileBudget", "GlobalMaxPerSecond", 40,
                "Maximum per second of projectiles from players and minions, of any type. 0 = no global cap.",
                "Máximo por segundo de projéteis de jogadores e ajudantes, de qualquer tipo. 0 = sem teto global.");
            _wights = cfg.Bind("ProjectileBudget", "WightsPerKill", 3,
                "Maximum Acolyte wights released per haunted kill; the cut ones add their damage to the rest. 0 = no cap.",
                "Máximo de espectros da Acolyte soltos por abate assombrado; os cortados somam o dano aos restantes. 0 = sem teto.");
            ReadConfig();
            // Each setting change reruns ReadConfig so the hooks always read current values.
            _wights.SettingChanged += (_, __) => ReadConfig();
            _list.SettingChanged += (_, __) => ReadConfig();
            _perType.SettingChanged += (_, __) => ReadConfig();
            _global.SettingChanged += (_, __) => ReadConfig();
        }

        private void ReadConfig()
        {
            _perTypeValue = _perType.Value;
            _globalValue = _global.Value;
            _wightsValue = _wights.Value;
            _names.Clear();
            // A null list is treated as empty, and blank entries between commas are skipped.
            foreach (var part in (_list.Value ?? "").Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0) _names.Add(name);
            }
            // Cleared because cached results may no longer match the new name list.
            _listed.Clear();
        }

        public override void ResetRunState()
        {
            _windows.Clear();
            // The global window is reset to its default as well, so a new run starts with no
            // releases counted.
            _globalWindow = default(BudgetWindow);
            // The counts are logged before being zeroed, which gives one line per run and only
            // when something was cut.
            if (_skipped > 0) Log.LogInfo(string.Format("[ProjectileBudget] run: {0} projéteis de jogadores agregados (dano somado aos seguintes).", _skipped));
            _skipped = 0;
            if (_wightsCut > 0) Log.LogInfo(string.Format("[ProjectileBudget] run: {0} espectros da Acolyte cortados (dano somado aos restantes).", _wightsCut));
            _wightsCut = 0;
        }

        protected override void OnEnable()
        {
            Track("ProjectileManager.FireProjectile", () => On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += OnFireProjectile);
            if (WightDamageField != null)
                Track("WightLauncher.FixedUpdate", () => On.RoR2.WightLauncher.FixedUpdate += OnWightLauncherFixedUpdate);
            else Log.LogWarning("[ProjectileBudget] WightLauncher.damageCoefficient não encontrado; espectros da Acolyte sem teto.");
        }

        protected override void OnDisable()
        {
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= OnFireProjectile;
            On.RoR2.WightLauncher.FixedUpdate -= OnWightLauncherFixedUpdate;
        }

        private void OnWightLauncherFixedUpdate(On.RoR2.WightLauncher.orig_FixedUpdate orig, WightLauncher self)
        {
            try
            {
                var cap = _wightsValue;
                if (NetworkServer.active && cap > 0 && self.remaining > cap)
                {
                    // One wight's damage stands for several of the wights that were cut.
                    var damage = (float)WightDamageField.GetValue(self);
                    // The damage is scaled so that the total stays the same. For example, 7 wights
                    // at coefficient 2 with a cap of 3 become 3 wights at about 4.67, and 4 are
                    // counted as cut.
                    WightDamageField.SetValue(self, damage * self.remaining / cap);
                    _wightsCut += self.remaining - cap;
                    self.remaining = cap;
                }
            }
            catch (Exception e) { Fail(e); }
            // Outside the try, so the launcher still updates if the adjustment throws.
            orig(self);
        }

        private bool Listed(GameObject prefab)
        {
            var id = prefab.GetInstanceID();
            if (!_listed.TryGetValue(id, out var listed))
            {
                listed = _names.Contains(prefab.name);
                _listed[id] = listed;
            }
            return listed;
        }

        private static bool IsPlayerSide(GameObject owner)
        {
            if (owner == null) return false;
            var team = owner.GetComponent<TeamComponent>();
            // True for any owner on the Player team, minions included. An owner with no
            // TeamComponent is not player-side.
            return team != null && team.teamIndex == TeamIndex.Player;
        }

        private void OnFireProjectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
        {
            try
            {
                var prefab = info.projectilePrefab;
                // Nothing changes off the server, for a null prefab, or when both caps are 0.
                if (NetworkServer.active && prefab != null && (_perTypeValue > 0 || _globalValue > 0))
                {
                    if (IsPlayerSide(info.owner))
                    {
                        var now = Time.time;
                        // Unlisted prefabs, or every prefab when the per-type cap is off, pass cap
                        // 0 to Decide but still have their own window.
                        var capType = _perTypeValue > 0 && Listed(prefab) ? _perTypeValue : 0;
                        var id = prefab.GetInstanceID();
                        _windows.TryGetValue(id, out var win);
                        // Decide updates the per-type window by ref and sets adjusted to the
                        // damage this release should carry.
                        var ok = ProjectileBudget.Decide(ref win, now, capType, info.damage, out var adjusted);
                        if (ok && _globalValue > 0)
                        {
                            // The global window only counts releases, which is why it gets zero
                            // damage and its adjusted value is discarded.
                            ok = ProjectileBudget.Decide(ref _globalWindow, now, _globalValue, 0f, out _);
                            if (!ok) win.PendingDamage += adjusted; // credited to the next release of this type
                        }
                        // The window is stored back under the prefab's ID so Decide's changes and
                        // any pending damage remain for the next release.
                        _windows[id] = win;
                        if (!ok)
                        {
                            _skipped++;
                            // Returning before orig means the dropped shot is never fired.
                            return;
                        }
                        // A shot that passes both windows is fired with the adjusted damage.
                        info.damage = adjusted;
                    }
                }
            }
            catch (Exception e) { Fail(e); }
            orig(self, info);
        }
    }
}
