/*
 * Guards a set of game methods against missing objects during a run, using On hooks plus one IL
 * hook. Each handler either checks for the missing piece before calling the original and then
 * skips it or patches the state, or it runs the original and catches a NullReferenceException only
 * when a check made beforehand found that piece absent. Every avoided case increments a per-run
 * counter. ResetRunState logs those counters and zeroes them. OnEnable subscribes the hooks
 * through Track, and OnDisable removes every one of them.
 */
using BepInEx.Logging;
using System;
using System.Reflection;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.AsyncManagement;
using RoR2.Items;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static SelriVo.Util;

namespace SelriVo
{
    /// <summary>
    /// Correções de bugs do jogo. Correção pura: tudo preservado, só protegido contra o null que
    /// se repetia centenas de vezes por partida.
    /// </summary>
    public sealed class GameFixesFeature : Feature
    {
        /// <summary>
        /// Avoided-case counters, one for each hook family. Only ResetRunState reads and clears
        /// them.
        /// </summary>
        private long _meteors, _transmitterUpdates, _orbContacts, _warps, _warBonds, _equipment;
        private long _swarms, _barnacles, _defective, _clayBoss, _mimic;

        /// <summary>
        /// Static, so the getter is built once and reused each time the feature is enabled again.
        /// </summary>
        private static System.Func<EntityStates.GenericCharacterDeath, Transform> _cachedModel;

        public GameFixesFeature(Cfg cfg, ManualLogSource log)
            : base("GameFixes", cfg, log, "Corrige erros do jogo que se repetiam centenas de vezes por partida e custavam FPS: Runic Lens, Unstable Transmitter, War Bonds e equipamento de corpos sem inventário. Também conserta o artefato do Enxame (cópias nasciam em cima do jogador ou não nasciam) e drones/monstros Dourados que travavam a partida de tanta pepita de ouro. Não muda o jogo além disso.", true)
        {
        }

        public override void ResetRunState()
        {
            // The counters only ever increase from zero, so a positive sum means at least one case
            // was avoided this run, and the log line is written only then.
            if (_meteors + _transmitterUpdates + _orbContacts + _warps + _warBonds + _equipment +
                _swarms + _barnacles + _defective + _clayBoss + _mimic > 0)
            {
                Log.LogInfo($"[GameFixes] run: Runic Lens {_meteors}, Transmitter Update {_transmitterUpdates}, orbe sem dono {_orbContacts}, " +
                            $"teleporte sem modelo {_warps}, War Bonds {_warBonds}, equipamento {_equipment}, craca do Vazio {_barnacles}, Defective Unit {_defective}, Dunestrider {_clayBoss}, Baú Mímico {_mimic} erro(s) evitados; " +
                            $"Enxame: {_swarms} spawn(s) corrigidos.");
            }
            // The chained assignment sets all eleven counters back to 0 for the next run.
            _meteors = _transmitterUpdates = _orbContacts = _warps = _warBonds = _equipment = _swarms = _barnacles = _defective = _clayBoss = _mimic = 0;
        }

        protected override void OnEnable()
        {
            // Each subscription runs inside a lambda passed to Track, labelled with the hooked
            // method's name.
            Track("MeteorAttackOnHighDamageBodyBehavior.FixedUpdate", () => On.RoR2.MeteorAttackOnHighDamageBodyBehavior.FixedUpdate += OnMeteorFixedUpdate);
            Track("TeleportOnLowHealthBehavior.Update", () => On.RoR2.TeleportOnLowHealthBehavior.Update += OnTransmitterUpdate);
            Track("TeleportOnLowHealthAuraController.OnTriggerEnter", () => On.TeleportOnLowHealthAuraController.OnTriggerEnter += OnOrbTriggerEnter);
            Track("CharacterBody.TeleportAwayFrom", () => On.RoR2.CharacterBody.TeleportAwayFrom += OnTeleportAwayFrom);
            Track("BarrageOnBossBehaviour.OnDisable", () => On.RoR2.BarrageOnBossBehaviour.OnDisable += OnWarBondsDisable);
            Track("EquipmentSlot.FixedUpdate", () => On.RoR2.EquipmentSlot.FixedUpdate += OnEquipmentFixedUpdate);
            // spawns em cluster do Enxame (Swarms): corrige o anel mínimo das cópias
            Track("CombatDirector.Spawn(SpawnArgs)", () => On.RoR2.CombatDirector.Spawn_SpawnArgs += OnDirectorSpawn);
            // DOURADO: pula o checador isPlayer do IL nativo. IL falhar = mod desliga (Track).
            Track("AffixAurelioniteBehavior.OnServerDamageDealt (IL)", () =>
                IL.RoR2.AffixAurelioniteBehavior.OnServerDamageDealt += ILGildedNuggetCooldown);
            Track("VoidBarnacle.NoCastSpawn.OnEnter", () => On.EntityStates.VoidBarnacle.NoCastSpawn.OnEnter += OnBarnacleSpawn);
            // DEFECTIVE UNIT: cachedModelTransform null na morte.
            if (_cachedModel == null) _cachedModel = MakeCachedModelGetter();
            // Without the getter, OnDefectiveDeath would call a null delegate, so the hook is only
            // added when the getter exists.
            if (_cachedModel != null)
                Track("DefectiveUnit.DeathState.AttemptDeathBehavior", () => On.EntityStates.DefectiveUnit.DeathState.AttemptDeathBehavior += OnDefectiveDeath);
            else
                Log.LogWarning("[GameFixes] Defective Unit: cachedModelTransform não encontrado; correção não aplicada.");
            // DUNESTRIDER: centerTransform nulo na morte. Reflexão (campo privado): se o campo sumir numa atualização, desliga só isto.
            if (ClayBossCenter == null) Log.LogWarning("[GameFixes] Dunestrider: centerTransform não encontrado; correção não aplicada.");
            else
                Track("ClayBoss.DeathState.AttemptDeathBehavior", () => On.EntityStates.ClayBoss.DeathState.AttemptDeathBehavior += OnClayBossDeath);
            // BAÚ MÍMICO: as fases estouram no OnEnter sem o Muzzle; detecta a ausência do Muzzle antes do orig
            // e engole só o NRE dela.
            Track("Mimic.Chest.BreakOpen.OnEnter", () => On.EntityStates.Mimic.Chest.BreakOpen.OnEnter += OnMimicBreakOpen);
            // Both Mimic chest states use the same pattern: check for the Muzzle first, then
            // swallow only the exception that follows from its absence.
            Track("Mimic.Chest.Burrow.OnEnter", () => On.EntityStates.Mimic.Chest.Burrow.OnEnter += OnMimicBurrow);
        }

        /// <summary>
        /// The handlers are removed in the same order they were added, including the conditionally
        /// added death-state hooks.
        /// </summary>
        protected override void OnDisable()
        {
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
        }

        // true quando o modelo não tem o filho "Muzzle"
        private static bool MissingMuzzle(EntityState self)
        {
            // A UnityEngine.Object converted to bool is false when it is null or destroyed. Each
            // step therefore yields null as soon as any link is missing, and the chain never
            // dereferences it.
            var locator = self.outer ? self.outer.GetComponent<ModelLocator>() : null;
            var model = locator ? locator.modelTransform : null;
            var children = model ? model.GetComponent<ChildLocator>() : null;
            // Returns true when there is no outer, no ModelLocator, no model, no ChildLocator, or
            // no child named "Muzzle".
            return !children || !children.FindChild("Muzzle");
        }

        private void OnMimicBreakOpen(On.EntityStates.Mimic.Chest.BreakOpen.orig_OnEnter orig, EntityStates.Mimic.Chest.BreakOpen self)
        {
            // The check is taken before orig runs, so it reflects the model as it was when the
            // state was entered.
            var noMuzzle = MissingMuzzle(self);   // antes do orig
            // The when filter lets any NullReferenceException through unchanged when the Muzzle
            // was present, so unrelated faults still surface.
            try { orig(self); }
            catch (NullReferenceException) when (noMuzzle)
            {
                // In the caught case the body's fakeActorCounter is incremented and the case is
                // counted.
                var body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
                if (body) body.fakeActorCounter++;
                _mimic++;
            }
        }

        /// <summary>
        /// Same as BreakOpen, but the only extra step when the exception is swallowed is the
        /// counter.
        /// </summary>
        private void OnMimicBurrow(On.EntityStates.Mimic.Chest.Burrow.orig_OnEnter orig, EntityStates.Mimic.Chest.Burrow self)
        {
            var noMuzzle = MissingMuzzle(self);
            try { orig(self); }
            catch (NullReferenceException) when (noMuzzle) { _mimic++; }
        }

        private void OnClayBossDeath(On.EntityStates.ClayBoss.DeathState.orig_AttemptDeathBehavior orig, EntityStates.ClayBoss.DeathState self)
        {
            try
            {
                // The reflected field is read as object and cast to Transform, and Unity's bool
                // check treats a destroyed transform as missing. It is replaced with the outer
                // object's transform before orig runs.
                if (self.outer && !(Transform)ClayBossCenter.GetValue(self))
                {
                    ClayBossCenter.SetValue(self, self.outer.transform);
                    _clayBoss++;
                }
            }
            catch (Exception ex) { Fail(ex); }
            // orig always runs here, even when the patch throws, because that exception is routed
            // to Fail first.
            orig(self);
        }

        private static System.Func<EntityStates.GenericCharacterDeath, Transform> MakeCachedModelGetter()
        {
            // GetGetMethod(true) also returns a non-public getter. The result is null when the
            // property or its getter is absent.
            var m = typeof(EntityStates.GenericCharacterDeath)
                .GetProperty("cachedModelTransform", BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
            // The delegate is open-instance: the DeathState is passed as its first argument, so
            // each call avoids MethodInfo.Invoke.
            return m == null ? null : (System.Func<EntityStates.GenericCharacterDeath, Transform>)
                System.Delegate.CreateDelegate(typeof(System.Func<EntityStates.GenericCharacterDeath, Transform>), m);
        }

        private void OnDefectiveDeath(On.EntityStates.DefectiveUnit.DeathState.orig_AttemptDeathBehavior orig, EntityStates.DefectiveUnit.DeathState self)
        {
            // With no cached model transform, orig is skipped entirely and the case is counted. If
            // the getter throws, Fail gets the exception and orig still runs.
            try { if (!_cachedModel(self)) { _defective++; return; } }
            catch (Exception ex) { Fail(ex); }
            orig(self);
        }

        private void OnBarnacleSpawn(On.EntityStates.VoidBarnacle.NoCastSpawn.orig_OnEnter orig, EntityStates.VoidBarnacle.NoCastSpawn self)
        {
            try
            {
                var fx = self.spawnFXPrefab;
                // The FX is cleared only when it has neither a direct reference nor an addressable
                // reference whose runtime key is valid. A valid reference of either kind leaves it
                // untouched.
                if (fx != null && !fx.directReference && (fx.addressableReference == null || !fx.addressableReference.RuntimeKeyIsValid()))
                { self.spawnFXPrefab = null; _barnacles++; }   // sem FX válido: não tenta instanciá-lo
            }
            catch (Exception ex) { Fail(ex); }
            orig(self);
        }

        private void ILGildedNuggetCooldown(ILContext il)
        {
            var c = new ILCursor(il);
            // Matches the sequence ldarg.0, ldfld isPlayer, brfalse. MoveType.After leaves the
            // cursor just past the brfalse. When the sequence is absent, the error is logged and
            // the method body is left unchanged.
            if (!c.TryGotoNext(MoveType.After,
                    x => x.MatchLdarg(0),
                    x => x.MatchLdfld<AffixAurelioniteBehavior>("isPlayer"),
                    x => x.MatchBrfalse(out _)))
            { Log.LogError("[GameFixes] Dourado: trecho isPlayer do OnServerDamageDealt não encontrado; IL hook não aplicado."); return; }
            // Stepping back one instruction places the emitted code between the field load and the
            // branch.
            c.Index--;                 // volta para antes do brfalse
            c.Emit(OpCodes.Pop);       // descarta o isPlayer lido
            // brfalse now always sees 1 and never jumps, so the code after it runs whatever
            // isPlayer holds.
            c.Emit(OpCodes.Ldc_I4_1);  // e empilha true no lugar
        }

        private void OnMeteorFixedUpdate(On.RoR2.MeteorAttackOnHighDamageBodyBehavior.orig_FixedUpdate orig, MeteorAttackOnHighDamageBodyBehavior self)
        {
            try
            {
                var body = self.body;
                // Only on the server, and only once the pending meteor is ready and its impact
                // time has been reached.
                if (NetworkServer.active && body && body.runicLensMeteorReady && Run.instance
                    && Run.instance.time >= body.runicLensImpactTime)
                {
                    // The null-conditional returns null when there is no damage info, and the next
                    // check treats that the same as a missing attacker.
                    var attacker = body.runicLensDamageInfo?.attacker;
                    if (!attacker || !attacker.GetComponent<CharacterBody>())
                    {
                        // Clearing the ready flag before orig runs discards that pending meteor,
                        // and the case is counted.
                        body.runicLensMeteorReady = false;
                        _meteors++;
                    }
                }
            }
            catch (Exception ex) { Fail(ex); }
            orig(self);
        }

        private void OnTransmitterUpdate(On.RoR2.TeleportOnLowHealthBehavior.orig_Update orig, TeleportOnLowHealthBehavior self)
        {
            // On the server, a body with no inventory makes orig skip for this frame. A missing
            // body falls through to orig.
            try { if (NetworkServer.active && self.body && !self.body.inventory) { _transmitterUpdates++; return; } }
            catch (Exception ex) { Fail(ex); }
            orig(self);
        }

        private void OnOrbTriggerEnter(On.TeleportOnLowHealthAuraController.orig_OnTriggerEnter orig, TeleportOnLowHealthAuraController self, Collider other)
        {
            // Contacts on an aura with no owner are dropped before orig sees them.
            try { if (!self.owner) { _orbContacts++; return; } }
            catch (Exception ex) { Fail(ex); }
            orig(self, other);
        }

        private bool OnTeleportAwayFrom(On.RoR2.CharacterBody.orig_TeleportAwayFrom orig, CharacterBody self, Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward)
        {
            try
            {
                // A missing ModelLocator or a missing model transform both take the early return.
                var ml = self.modelLocator;
                if (!ml || !ml.modelTransform)
                {
                    // sem modelo: não teleporta e devolve a posição dos pés
                    _warps++;
                    // The out parameter must be assigned before returning, so it is set to the
                    // feet position and false reports that no teleport happened.
                    destination = self.footPosition;
                    return false;
                }
            }
            catch (Exception ex) { Fail(ex); }
            // Also reached when the check itself throws, so destination is then set by orig.
            return orig(self, origin, out destination, targetDistance, shellSize, favoredForward);
        }

        private void OnWarBondsDisable(On.RoR2.BarrageOnBossBehaviour.orig_OnDisable orig, BarrageOnBossBehaviour self)
        {
            // The filter swallows the exception only when NoMaster holds. Any other
            // NullReferenceException propagates.
            try { orig(self); }
            catch (NullReferenceException) when (NoMaster(self))
            {
                _warBonds++;
            }
        }

        /// <summary>
        /// Unity's == null overload also treats a destroyed body or master as null.
        /// </summary>
        private static bool NoMaster(BarrageOnBossBehaviour self) => self.body == null || self.body.master == null;

        private void OnEquipmentFixedUpdate(On.RoR2.EquipmentSlot.orig_FixedUpdate orig, EquipmentSlot self)
        {
            // corpo sem inventário: cancela o pedido de disparo do equipamento
            try
            {
                var body = self.characterBody;
                // Clearing requestEquipmentFire before orig runs keeps the slot from acting on a
                // fire request from a body with no inventory.
                if (body && body.requestEquipmentFire && !body.inventory)
                {
                    body.requestEquipmentFire = false;
                    _equipment++;
                }
            }
            catch (Exception ex) { Fail(ex); }
            orig(self);
        }

        // Enxame: sem distâncias próprias, as cópias usam as distâncias da regra de posicionamento original.
        private bool OnDirectorSpawn(On.RoR2.CombatDirector.orig_Spawn_SpawnArgs orig, CombatDirector self, CombatDirector.SpawnArgs args)
        {
            try
            {
                var pr = args.placementRule;
                // Applies only when both swarm distances are 0 and maxDistance is positive. For
                // example, minDistance 10 and maxDistance 40 with swarms at 0/0 become swarms
                // 10/40.
                if (pr != null && pr.minDistanceSwarms == 0 && pr.maxDistanceSwarms == 0 && pr.maxDistance > 0)
                {
                    // The rule object is changed in place, so later spawns that share it see
                    // nonzero swarm distances and no longer match. The counter therefore grows
                    // once per rule object.
                    pr.minDistanceSwarms = pr.minDistance;
                    pr.maxDistanceSwarms = pr.maxDistance;
                    _swarms++;
                }
            }
            catch (Exception ex) { Fail(ex); }
            // orig runs whether or not the rule was adjusted.
            return orig(self, args);
        }

        /// <summary>
        /// Resolved once when the class is initialised. It is null if the private field does not
        /// exist, and OnEnable checks that before hooking.
        /// </summary>
        private static readonly FieldInfo ClayBossCenter = typeof(EntityStates.ClayBoss.DeathState)
            .GetField("centerTransform", BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
