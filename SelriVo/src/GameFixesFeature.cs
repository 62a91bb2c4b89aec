using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.VoidBarnacle;
using EntityStates.ClayBoss;
using EntityStates.Mimic.Chest;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using RoR2;
using RoR2.Items;
using RoR2.AsyncManagement;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SelriVo
{
    // Guards against game errors raised by code that runs on objects which were destroyed or
    // left incomplete. Each guard only skips or repairs the failing call; the game is otherwise
    // left unchanged. Hooks that cannot bind are reported instead of breaking the plugin.
    public sealed class GameFixesFeature : Feature
    {
        /// <summary>
        /// Per-run counters, logged and zeroed in ResetRunState.
        /// </summary>
        private long _meteors, _transmitterUpdates, _orbContacts, _warps, _warBonds, _equipment;
        private long _swarms, _barnacles, _defective, _clayBoss, _mimic, _homing, _parry;

        public GameFixesFeature(Cfg cfg, ManualLogSource log)
            : base("GameFixes", cfg, log,
                "Fixes game errors that repeated hundreds of times per match and cost FPS: Runic Lens, Unstable Transmitter, War Bonds and equipment on bodies without an inventory. Also fixes the Swarms artifact (copies spawned on top of the player or didn't spawn) and Golden drones/monsters that froze the match with so many gold nuggets. Does not change the game otherwise.",
                "Corrige erros do jogo que se repetiam centenas de vezes por partida e custavam FPS: Runic Lens, Unstable Transmitter, War Bonds e equipamento de corpos sem inventário. Também conserta o artefato do Enxame (cópias nasciam em cima do jogador ou não nasciam) e drones/monstros Dourados que travavam a partida de tanta pepita de ouro. Não muda o jogo além disso.",
                true)
        {
        }

        public override void ResetRunState()
        {
            // The summary is logged only when at least one counter is nonzero, so runs with no
            // avoided errors write nothing.
            if (_meteors + _transmitterUpdates + _orbContacts + _warps + _warBonds + _equipment +
                _swarms + _barnacles + _defective + _clayBoss + _mimic + _homing + _parry > 0)
                Log.LogInfo($"[GameFixes] run: Runic Lens {_meteors}, Transmitter Update {_transmitterUpdates}, orbe sem dono {_orbContacts}, " +
                    $"teleporte sem modelo {_warps}, War Bonds {_warBonds}, equipamento {_equipment}, craca do Vazio {_barnacles}, Defective Unit {_defective}, Dunestrider {_clayBoss}, Baú Mímico {_mimic}, mira de projétil/caldeirão no cliente {_homing}, aparo do Enforcer {_parry} erro(s) evitados; Enxame: {_swarms} spawn(s) corrigidos.");
            // Reset after logging so each run's summary covers that run only.
            _meteors = _transmitterUpdates = _orbContacts = _warps = _warBonds = _equipment = _swarms = _barnacles = _defective = _clayBoss = _mimic = _homing = _parry = 0;
        }

        protected override void OnEnable()
        {
            Track("MeteorAttackOnHighDamageBodyBehavior.FixedUpdate",
                () => On.RoR2.MeteorAttackOnHighDamageBodyBehavior.FixedUpdate += OnMeteorFixedUpdate);
            Track("TeleportOnLowHealthBehavior.Update",
                () => On.RoR2.TeleportOnLowHealthBehavior.Update += OnTransmitterUpdate);
            Track("TeleportOnLowHealthAuraController.OnTriggerEnter",
                () => On.TeleportOnLowHealthAuraController.OnTriggerEnter += OnOrbTriggerEnter);
            Track("CharacterBody.TeleportAwayFrom",
                () => On.RoR2.CharacterBody.TeleportAwayFrom += OnTeleportAwayFrom);
            Track("BarrageOnBossBehaviour.OnDisable",
                () => On.RoR2.BarrageOnBossBehaviour.OnDisable += OnWarBondsDisable);
            Track("EquipmentSlot.FixedUpdate",
                () => On.RoR2.EquipmentSlot.FixedUpdate += OnEquipmentFixedUpdate);
            Track("CombatDirector.Spawn(SpawnArgs)",
                () => On.RoR2.CombatDirector.Spawn_SpawnArgs += OnDirectorSpawn);
            Track("AffixAurelioniteBehavior.OnServerDamageDealt (IL)",
                () => IL.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt += ILGildedNuggetCooldown);
            Track("VoidBarnacle.NoCastSpawn.OnEnter",
                () => On.EntityStates.VoidBarnacle.NoCastSpawn.OnEnter += OnBarnacleSpawn);

            // Cached in a static field, so the reflection lookup runs at most once while it
            // succeeds. A null result means the property or getter was not found.
            _cachedModel ??= MakeCachedModelGetter();
            if (_cachedModel != null)
                Track("DefectiveUnit.DeathState.AttemptDeathBehavior", () => On.EntityStates.DefectiveUnit.DeathState.AttemptDeathBehavior += OnDefectiveDeath);
            else
                Log.LogWarning("[GameFixes] Defective Unit: cachedModelTransform não encontrado; correção não aplicada.");

            // Checked before hooking because OnClayBossDeath dereferences ClayBossCenter without a
            // null test.
            if (ClayBossCenter == null)
                Log.LogWarning("[GameFixes] Dunestrider: centerTransform não encontrado; correção não aplicada.");
            else
                Track("ClayBoss.DeathState.AttemptDeathBehavior", () => On.EntityStates.ClayBoss.DeathState.AttemptDeathBehavior += OnClayBossDeath);

            Track("Mimic.Chest.BreakOpen.OnEnter",
                () => On.EntityStates.Mimic.Chest.BreakOpen.OnEnter += OnMimicBreakOpen);
            Track("Mimic.Chest.Burrow.OnEnter",
                () => On.EntityStates.Mimic.Chest.Burrow.OnEnter += OnMimicBurrow);

            Track("ProjectileSteerTowardTarget.FixedUpdate",
                () => On.RoR2.Projectile.ProjectileSteerTowardTarget.FixedUpdate += OnSteerFixedUpdate);
            Track("ProjectileSphereTargetFinder.FixedUpdate",
                () => On.RoR2.Projectile.ProjectileSphereTargetFinder.FixedUpdate += OnSphereFinderFixedUpdate);
            Track("HallowedCauldron.DrainingItems.FixedUpdate",
                () => On.EntityStates.HallowedCauldron.DrainingItems.FixedUpdate += OnCauldronDrainFixedUpdate);
            Track("Enforcer.ProtectAndServeDeactivate.FireDamageOrbServer",
                () => On.EntityStates.Enforcer.ProtectAndServeDeactivate.FireDamageOrbServer += OnParryOrb);
        }

        protected override void OnDisable()
        {
            // Every handler is removed unconditionally, including ones OnEnable may have skipped
            // because their reflection lookup failed.
            On.RoR2.MeteorAttackOnHighDamageBodyBehavior.FixedUpdate -= OnMeteorFixedUpdate;
            On.RoR2.TeleportOnLowHealthBehavior.Update -= OnTransmitterUpdate;
            On.TeleportOnLowHealthAuraController.OnTriggerEnter -= OnOrbTriggerEnter;
            On.RoR2.CharacterBody.TeleportAwayFrom -= OnTeleportAwayFrom;
            On.RoR2.BarrageOnBossBehaviour.OnDisable -= OnWarBondsDisable;
            On.RoR2.EquipmentSlot.FixedUpdate -= OnEquipmentFixedUpdate;
            On.RoR2.CombatDirector.Spawn_SpawnArgs -= OnDirectorSpawn;
            IL.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt -= ILGildedNuggetCooldown;
            On.EntityStates.VoidBarnacle.NoCastSpawn.OnEnter -= OnBarnacleSpawn;
            On.EntityStates.DefectiveUnit.DeathState.AttemptDeathBehavior -= OnDefectiveDeath;
            On.EntityStates.ClayBoss.DeathState.AttemptDeathBehavior -= OnClayBossDeath;
            On.EntityStates.Mimic.Chest.BreakOpen.OnEnter -= OnMimicBreakOpen;
            On.EntityStates.Mimic.Chest.Burrow.OnEnter -= OnMimicBurrow;
            On.RoR2.Projectile.ProjectileSteerTowardTarget.FixedUpdate -= OnSteerFixedUpdate;
            On.RoR2.Projectile.ProjectileSphereTargetFinder.FixedUpdate -= OnSphereFinderFixedUpdate;
            On.EntityStates.HallowedCauldron.DrainingItems.FixedUpdate -= OnCauldronDrainFixedUpdate;
            On.EntityStates.Enforcer.ProtectAndServeDeactivate.FireDamageOrbServer -= OnParryOrb;
        }

        // True when the state's model has no "Muzzle" child (or no model at all); only then is a
        // NullReferenceException from the Mimic states swallowed.
        private static bool MissingMuzzle(EntityState self)
        {
            // Each step uses Unity's bool conversion, so a destroyed outer, locator, model or
            // locator component all count as a missing muzzle.
            ModelLocator loc = self.outer ? self.outer.GetComponent<ModelLocator>() : null;
            Transform model = loc ? loc.modelTransform : null;
            ChildLocator child = model ? model.GetComponent<ChildLocator>() : null;
            return !child || !child.FindChild("Muzzle");
        }

        private void OnMimicBreakOpen(On.EntityStates.Mimic.Chest.BreakOpen.orig_OnEnter orig, EntityStates.Mimic.Chest.BreakOpen self)
        {
            // Computed before orig runs, so the exception filter tests the muzzle as it was on
            // entry. A NullReferenceException for any other reason still propagates.
            bool missingMuzzle = MissingMuzzle(self);
            try { orig(self); }
            catch (NullReferenceException) when (missingMuzzle)
            {
                CharacterBody body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
                // Only BreakOpen raises fakeActorCounter when its entry fails; Burrow only counts
                // the error.
                if (body) body.fakeActorCounter++;
                _mimic++;
            }
        }

        private void OnMimicBurrow(On.EntityStates.Mimic.Chest.Burrow.orig_OnEnter orig, EntityStates.Mimic.Chest.Burrow self)
        {
            bool missingMuzzle = MissingMuzzle(self);
            try { orig(self); }
            catch (NullReferenceException) when (missingMuzzle)
            {
                _mimic++;
            }
        }

        // A missing center transform is replaced by the state machine's own transform.
        private void OnClayBossDeath(On.EntityStates.ClayBoss.DeathState.orig_AttemptDeathBehavior orig, EntityStates.ClayBoss.DeathState self)
        {
            try
            {
                // A field holding null or a destroyed Transform converts to false, so both get
                // replaced. The fix is skipped when there is no outer.
                if (self.outer && !(Transform)ClayBossCenter.GetValue(self))
                {
                    ClayBossCenter.SetValue(self, self.outer.transform);
                    _clayBoss++;
                }
            }
            catch (Exception e) { Fail(e); }
            // orig runs whether or not the field was replaced or Fail was called.
            orig(self);
        }

        private static Func<GenericCharacterDeath, Transform> MakeCachedModelGetter() => typeof(GenericCharacterDeath)
            .GetProperty("cachedModelTransform", BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true)
            ?.CreateDelegate(typeof(Func<GenericCharacterDeath, Transform>)) as Func<GenericCharacterDeath, Transform>;

        private static Func<GenericCharacterDeath, Transform> _cachedModel;

        // Without a cached model the death behavior is skipped.
        private void OnDefectiveDeath(On.EntityStates.DefectiveUnit.DeathState.orig_AttemptDeathBehavior orig, EntityStates.DefectiveUnit.DeathState self)
        {
            try
            {
                // Any exception from the getter goes to Fail and orig still runs; only a missing
                // model skips it.
                if (!_cachedModel(self)) { _defective++; return; }
            }
            catch (Exception e) { Fail(e); }
            orig(self);
        }

        /// <summary>
        /// Resolved once when the type loads. It stays null if the field is absent, and OnEnable
        /// then installs no hook.
        /// </summary>
        private static readonly FieldInfo ClayBossCenter = typeof(EntityStates.ClayBoss.DeathState).GetField("centerTransform", BindingFlags.NonPublic | BindingFlags.Instance);

        // A spawn effect with neither a direct nor a valid addressable reference is dropped
        // before the state reads it.
        private void OnBarnacleSpawn(On.EntityStates.VoidBarnacle.NoCastSpawn.orig_OnEnter orig, EntityStates.VoidBarnacle.NoCastSpawn self)
        {
            try
            {
                EntityStateGameObject fx = self.spawnFXPrefab;
                // A direct reference alone keeps the effect. Without one, it is kept only when the
                // addressable reference has a valid runtime key.
                if (fx != null && !fx.directReference)
                    if (fx.addressableReference == null || !fx.addressableReference.RuntimeKeyIsValid())
                    {
                        // The effect is skipped; the spawned barnacle is identical
                        self.spawnFXPrefab = null;
                        _barnacles++;
                    }
            }
            catch (Exception e) { Fail(e); }
            orig(self);
        }

        // Replaces the isPlayer value tested by the branch in OnServerDamageDealt with a constant
        // true, so the branch is never taken.
        private void ILGildedNuggetCooldown(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            // If the ldarg.0 / ldfld isPlayer / brfalse sequence is not found, the method is left
            // unmodified and only an error is logged.
            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchLdarg(0),
                x => x.MatchLdfld<AffixAurelioniteBehavior>("isPlayer"),
                x => x.MatchBrfalse(out _)))
            {
                Log.LogError("[GameFixes] Dourado: trecho isPlayer do OnServerDamageDealt não encontrado; IL hook não aplicado.");
                return;
            }
            // MoveType.After leaves the cursor past the brfalse, so it steps back one instruction
            // to emit in front of it. Setting Index to the brfalse's own index inserts before it.
            c.Index--; // step back in front of the brfalse
            c.Emit(OpCodes.Pop); // drops the isPlayer value
            c.Emit(OpCodes.Ldc_I4_1); // pushes true for the brfalse to test
        }

        // ==================== Runic Lens meteor without a valid attacker ====================
        // On the server, once the impact time is reached, a pending meteor whose stored attacker
        // is gone or has no CharacterBody is cancelled before the original runs.
        private void OnMeteorFixedUpdate(On.RoR2.MeteorAttackOnHighDamageBodyBehavior.orig_FixedUpdate orig, MeteorAttackOnHighDamageBodyBehavior self)
        {
            try
            {
                CharacterBody body = self.body;
                // The attacker is looked up only once the meteor is ready and the impact time has
                // passed. Run.instance is checked before its time is read.
                if (NetworkServer.active && body && body.runicLensMeteorReady &&
                    Run.instance && Run.instance.time >= body.runicLensImpactTime)
                {
                    // runicLensDamageInfo is not a Unity object, so ?. is enough there. The
                    // attacker test below uses Unity's bool conversion, which also treats a
                    // destroyed GameObject as missing.
                    GameObject attacker = body.runicLensDamageInfo?.attacker;
                    if (!attacker || !attacker.GetComponent<CharacterBody>())
                    {
                        // Clearing the ready flag before orig runs means orig never reaches the
                        // impact step for this meteor.
                        body.runicLensMeteorReady = false;
                        _meteors++;
                    }
                }
            }
            catch (Exception e) { Fail(e); }
            orig(self);
        }

        // ==================== Projectile homing on clients ====================
        // Steering runs only on the server, or on the authority when the projectile is set to
        // steer by authority; elsewhere the component is disabled.
        private void OnSteerFixedUpdate(On.RoR2.Projectile.ProjectileSteerTowardTarget.orig_FixedUpdate orig, ProjectileSteerTowardTarget self)
        {
            // On clients, steering continues only for projectiles that steer by authority and
            // whose authority is this instance.
            if (!NetworkServer.active && (!self.useAuthorityNotServer || !Util.HasEffectiveAuthority(self.gameObject)))
            {
                // A disabled behaviour no longer gets FixedUpdate, so this counts once per
                // projectile component, not once per frame.
                self.enabled = false;
                _homing++;
                return;
            }
            orig(self);
        }

        // Target finding runs only on the server; on clients the component is disabled.
        private void OnSphereFinderFixedUpdate(On.RoR2.Projectile.ProjectileSphereTargetFinder.orig_FixedUpdate orig, ProjectileSphereTargetFinder self)
        {
            if (!NetworkServer.active)
            {
                self.enabled = false;
                _homing++;
                return;
            }
            orig(self);
        }

        // On clients the draining state is skipped while it has no activator.
        private void OnCauldronDrainFixedUpdate(On.EntityStates.HallowedCauldron.DrainingItems.orig_FixedUpdate orig, EntityStates.HallowedCauldron.DrainingItems self)
        {
            // Unlike the projectile finders, the component stays enabled, so this is counted on
            // every client FixedUpdate until an activator appears. It shares the _homing counter.
            if (!NetworkServer.active && !self.activator) { _homing++; return; }
            orig(self);
        }

        // The parry orb is not fired for missing damage info or a missing attacker.
        private void OnParryOrb(On.EntityStates.Enforcer.ProtectAndServeDeactivate.orig_FireDamageOrbServer orig, EntityStates.Enforcer.ProtectAndServeDeactivate self, DamageInfo damageInfo)
        {
            // damageInfo is tested for null first because the attacker is read from it.
            if (damageInfo == null || !damageInfo.attacker) { _parry++; return; }
            orig(self, damageInfo);
        }

        // On the server, the Unstable Transmitter update is skipped for bodies without an inventory.
        private void OnTransmitterUpdate(On.RoR2.TeleportOnLowHealthBehavior.orig_Update orig, TeleportOnLowHealthBehavior self)
        {
            try
            {
                CharacterBody body = self.body;
                // Only server-side updates are skipped; clients still run orig for bodies without
                // an inventory.
                if (NetworkServer.active && body && !body.inventory)
                {
                    _transmitterUpdates++;
                    return;
                }
            }
            catch (Exception e) { Fail(e); }
            orig(self);
        }

        // The aura's trigger is ignored once its owner is gone.
        private void OnOrbTriggerEnter(On.TeleportOnLowHealthAuraController.orig_OnTriggerEnter orig, TeleportOnLowHealthAuraController self, Collider other)
        {
            try
            {
                // Unity's bool conversion makes a destroyed owner count as gone, and this applies
                // on clients and the server alike.
                if (!self.owner)
                {
                    _orbContacts++;
                    return;
                }
            }
            catch (Exception e) { Fail(e); }
            orig(self, other);
        }

        // A body without a model is not teleported; it stays at its foot position.
        private bool OnTeleportAwayFrom(On.RoR2.CharacterBody.orig_TeleportAwayFrom orig, CharacterBody self, Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward)
        {
            try
            {
                var loc = self.modelLocator;
                if (!loc || !loc.modelTransform)
                {
                    _warps++;
                    // The out parameter must be assigned before returning, so the foot position is
                    // reported as the destination.
                    destination = self.footPosition;
                    return false;
                }
            }
            catch (Exception e) { Fail(e); }
            return orig(self, origin, out destination, targetDistance, shellSize, favoredForward);
        }

        // A NullReferenceException from War Bonds' OnDisable is swallowed only when the body or
        // its master is already gone.
        private void OnWarBondsDisable(On.RoR2.BarrageOnBossBehaviour.orig_OnDisable orig, BarrageOnBossBehaviour self)
        {
            try { orig(self); }
            catch (NullReferenceException) when (NoMaster(self)) { _warBonds++; }
        }

        private static bool NoMaster(BarrageOnBossBehaviour self)
        {
            CharacterBody body = self.body;
            return !body || !body.master;
        }

        // An equipment fire request on a body without an inventory is cleared before the
        // original runs.
        private void OnEquipmentFixedUpdate(On.RoR2.EquipmentSlot.orig_FixedUpdate orig, EquipmentSlot self)
        {
            try
            {
                CharacterBody body = self.characterBody;
                // Clearing the request stops it from staying set on every later FixedUpdate of a
                // body that has no inventory.
                if (body && body.requestEquipmentFire && !body.inventory)
                {
                    body.requestEquipmentFire = false;
                    _equipment++;
                }
            }
            catch (Exception e) { Fail(e); }
            orig(self);
        }

        // Placement rules with no Swarms distances set get them copied from the regular minimum
        // and maximum distances.
        private bool OnDirectorSpawn(On.RoR2.CombatDirector.orig_Spawn_SpawnArgs orig, CombatDirector self, CombatDirector.SpawnArgs args)
        {
            try
            {
                DirectorPlacementRule rule = args.placementRule;
                // Only a rule with both Swarms distances exactly zero and a positive maxDistance
                // is patched. For example, minDistance 10 and maxDistance 40 give Swarms distances
                // of 10 and 40. The rule object is changed in place, so if it is passed again its
                // maxDistanceSwarms is no longer zero and it is not counted twice.
                if (rule != null && rule.minDistanceSwarms == 0f && rule.maxDistanceSwarms == 0f && rule.maxDistance > 0f)
                {
                    rule.minDistanceSwarms = rule.minDistance;
                    rule.maxDistanceSwarms = rule.maxDistance;
                    _swarms++;
                }
            }
            catch (Exception e) { Fail(e); }
            return orig(self, args);
        }
    }
}
