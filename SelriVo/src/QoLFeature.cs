/*
 * Runs three server-side fixes and one skill tweak while the feature is enabled. A fixed-update
 * tick about once a second finds droplets, pickups and pickers inside an out-of-bounds zone and
 * teleports them 2 units above the nearest ground node. A hook that runs after the dead drone's
 * own update makes an allied drone that is off the map, or has outlived its death duration, impact
 * and explode on a ground node. An IL hook makes lava read non-player allies as monsters, and
 * listed skills are flagged non-combat, with the changed defs remembered so OnDisable can restore
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Drone;
using HG;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SelriVo
{
    // Idea from WolfoQoL_Gameplay:
    //  * ItemsReturn: droplets, pickups and pickers that fall off the map come back to the nearest ground node.
    //  * DronesReturn: dead allied drones that fall off the map or don't land in time leave the broken drone on
    //    the nearest ground node.
    //  * AllyLava: lava treats non-player allies like monsters.
    //  * NonCombatSkills: isCombatSkill = false on the listed skills that have no combat purpose.
    public sealed class QoLFeature : Feature
    {
        /// <summary>
        /// Matched by exact SkillDef.name through Array.IndexOf, so a name that is not in the
        /// catalog just goes uncounted in the summary log.
        /// </summary>
        private static readonly string[] NonCombatSkills =
            { "EngiBodyPlaceBubbleShield", "TreebotBodySonicBoom", "FireHook", "RailgunnerBodyScopeLight", "RailgunnerBodyScopeHeavy" };

        private const float ScanInterval = 1f;

        /// <summary>
        /// May be null; every read below checks for that before unboxing the field.
        /// </summary>
        private static readonly FieldInfo SpawnedRepairField =
            typeof(DeathState).GetField("spawnedRepairObject", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Binds the non-public fixedAge getter once, so each drone tick calls a delegate instead
        /// of going through reflection.
        /// </summary>
        private static readonly Func<EntityStates.EntityState, float> FixedAge = (Func<EntityStates.EntityState, float>)Delegate.CreateDelegate(
            typeof(Func<EntityStates.EntityState, float>),
            typeof(EntityStates.EntityState).GetProperty("fixedAge", BindingFlags.Instance | BindingFlags.NonPublic).GetGetMethod(true));

        private readonly ConfigEntry<bool> _items;
        private readonly ConfigEntry<bool> _drones;
        private readonly ConfigEntry<bool> _lava;
        private readonly ConfigEntry<bool> _skills;

        private float _acc;
        private int _itemsMoved;
        private int _dronesSaved;
        private readonly List<SkillDef> _changedSkills = new List<SkillDef>();

        public QoLFeature(Cfg cfg, ManualLogSource log)
            : base("QoL", cfg, log,
                "Quality of life (idea from WolfoQoL_Gameplay): items and dead drones that fall off the map come back, ally lava damage like monsters' (2%), and non-damaging skills don't put you in combat.",
                "Qualidade de vida (ideia do WolfoQoL_Gameplay): itens e drones mortos que caem do mapa voltam, lava nos aliados igual à dos monstros (2%) e habilidades sem dano não colocam em combate.", true)
        {
            // Each setting is read at a different time: _items on every tick, _drones on every
            // dead-drone tick, _lava only when the IL hook is applied, and _skills only in
            // OnEnable.
            _items = cfg.Bind("QoL", "ItemsReturn", true,
                "Items that fall off the map come back to the nearest ground.",
                "Itens que caem do mapa voltam ao chão mais próximo.");
            _drones = cfg.Bind("QoL", "DronesReturn", true,
                "Dead drones that fall off the map or through the ground leave the broken drone on the nearest ground.",
                "Drones mortos que caem do mapa ou atravessam o chão deixam o drone quebrado no chão mais próximo.");
            _lava = cfg.Bind("QoL", "AllyLava", true,
                "Lava deals 2% of health to non-player allies (drones, turrets), like common monsters, instead of 10%.",
                "Lava tira 2% da vida dos aliados que não são jogadores (drones, torretas), como nos monstros comuns, e não 10%.");
            _skills = cfg.Bind("QoL", "NonCombatSkills", true,
                "Engi bubble, REX Sonic Boom, Loader hook and Railgunner scope don't put you in combat. Takes effect on game start.",
                "Bolha do Engi, Sonic Boom do REX, gancho do Loader e mira do Railgunner não colocam em combate. Vale ao iniciar o jogo.");
        }

        public override void ResetRunState()
        {
            // The summary is logged only when something was moved or saved; the counters and scan
            // timer then restart for the next run.
            if (_itemsMoved + _dronesSaved > 0)
            {
                Log.LogInfo($"[QoL] run: {_itemsMoved} item(ns) trazido(s) de volta, {_dronesSaved} drone(s) quebrado(s) salvo(s).");
            }
            _itemsMoved = _dronesSaved = 0;
            _acc = 0f;
        }

        protected override void OnEnable()
        {
            RoR2Application.onFixedUpdate += OnFixedUpdate;
            Track("Drone.DeathState.FixedUpdate", () => On.EntityStates.Drone.DeathState.FixedUpdate += OnDroneDeathFixedUpdate);
            Track("CharacterBody.InflictLavaDamage (IL)", () => IL.RoR2.CharacterBody.InflictLavaDamage += ILAllyLava);
            if (_skills.Value)
            {
                // A non-zero skill count means the catalog has already loaded; otherwise the
                // change waits for onLoad.
                if (SkillCatalog.skillCount > 0) SetNonCombatSkills();
                else RoR2Application.onLoad += SetNonCombatSkills;
            }
        }

        protected override void OnDisable()
        {
            RoR2Application.onFixedUpdate -= OnFixedUpdate;
            On.EntityStates.Drone.DeathState.FixedUpdate -= OnDroneDeathFixedUpdate;
            IL.RoR2.CharacterBody.InflictLavaDamage -= ILAllyLava;
            // Also drops the onLoad subscription in case the feature is disabled before the
            // catalog loads.
            RoR2Application.onLoad -= SetNonCombatSkills;
            foreach (SkillDef s in _changedSkills) if (s) s.isCombatSkill = true;
            _changedSkills.Clear();
        }

        private void SetNonCombatSkills()
        {
            try
            {
                foreach (SkillDef s in SkillCatalog.allSkillDefs)
                {
                    // Skips defs that are already non-combat, so a second run adds no duplicates
                    // to _changedSkills.
                    if (!s || !s.isCombatSkill || Array.IndexOf(NonCombatSkills, s.name) < 0) continue;
                    s.isCombatSkill = false;
                    _changedSkills.Add(s);
                }
                Log.LogInfo($"[QoL] {_changedSkills.Count}/{NonCombatSkills.Length} habilidade(s) sem dano fora de combate.");
            }
            catch (Exception e) { Fail(e); }
        }

        // A point is out of the map if an out-of-bounds zone would catch it: outside an exit-triggered zone
        // or inside an enter-triggered one.
        private static bool IsOutOfBounds(Vector3 p)
        {
            // Every out-of-bounds zone is checked, and one hit is enough.
            foreach (MapZone z in InstanceTracker.GetInstancesList<MapZone>())
            {
                if (z.zoneType != MapZone.ZoneType.OutOfBounds) continue;
                bool inside = z.IsPointInsideMapZone(p);
                // For an exit-triggered zone the point is lost when it is outside; for an
                // enter-triggered zone, when it is inside.
                if (z.triggerType == MapZone.TriggerType.TriggerExit ? !inside : inside) return true;
            }
            return false;
        }

        // Closest ground node for a human-sized hull.
        private static bool NearestGround(Vector3 p, out Vector3 ground)
        {
            ground = default;
            NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!g) return false;
            // An infinite search distance lets any node qualify, however far the object has
            // fallen.
            NodeGraph.NodeIndex n = g.FindClosestNode(p, HullClassification.Human, float.PositiveInfinity);
            return n != NodeGraph.NodeIndex.invalid && g.GetNodePosition(n, out ground);
        }

        private void OnFixedUpdate()
        {
            try
            {
                // With items off, on a client, or outside a run, the timer doesn't advance.
                if (!_items.Value || !NetworkServer.active || !Run.instance) return;
                _acc += Time.fixedDeltaTime;
                if (_acc < ScanInterval) return;
                // Resetting to zero drops any overshoot: at a 0.02 s step the scan comes about
                // every 50 ticks, slightly slower than a strict 1 s.
                _acc = 0f;
                ReturnItems(InstanceTracker.GetInstancesList<PickupDropletController>());
                ReturnItems(InstanceTracker.GetInstancesList<GenericPickupController>());
                ReturnItems(InstanceTracker.GetInstancesList<PickupPickerController>());
            }
            catch (Exception e) { Fail(e); }
        }

        private void ReturnItems<T>(List<T> list) where T : MonoBehaviour
        {
            // Walks backwards so that if an entry leaves the tracked list during the pass, the
            // indices still to be visited stay valid.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                T item = list[i];
                if (!item) continue;
                Vector3 p = item.transform.position;
                // Objects on the map, or with no ground graph or node, are left where they are.
                if (!IsOutOfBounds(p) || !NearestGround(p, out Vector3 ground)) continue;
                GameObject go = item.gameObject;
                Vector3 target = ground + Vector3.up * 2f;
                // The lifted point is checked again, and if it too lies in an out-of-bounds zone
                // the object is left alone rather than sent somewhere that is still lost.
                if (IsOutOfBounds(target)) continue;
                TeleportHelper.TeleportGameObject(go, target);
                Rigidbody rb = go.GetComponent<Rigidbody>();
                // Clears any falling speed it had, so it doesn't carry that speed to the new spot.
                if (rb) rb.velocity = Vector3.zero;
                GameObject tp = Run.instance.GetTeleportEffectPrefab(go);
                if (tp) EffectManager.SimpleEffect(tp, target, Quaternion.identity, true);
                _itemsMoved++;
                Log.LogInfo($"[QoL] {go.name} caiu do mapa em {p}; trazido para {target}.");
            }
        }

        // After the vanilla FixedUpdate: a dead allied drone that is out of bounds, or hasn't landed within its
        // death duration, is made to impact on the nearest ground node and explode there.
        private void OnDroneDeathFixedUpdate(On.EntityStates.Drone.DeathState.orig_FixedUpdate orig, DeathState self)
        {
            // The original update always runs first, so the death state has already advanced its
            // own fall and timer for this tick.
            orig(self);
            try
            {
                if (!_drones.Value || !NetworkServer.active) return;
                CharacterBody body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
                // Only Player-team bodies that nobody controls, such as drones, are handled.
                if (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player || body.isPlayerControlled) return;
                Vector3 p = body.corePosition;
                // Continues when the drone is out of bounds at any age, or when fixedAge has
                // passed deathDuration even though it is still on the map.
                if (FixedAge(self) <= self.deathDuration && !IsOutOfBounds(p)) return; // still falling and on the map
                if (!NearestGround(p, out Vector3 ground)) return;
                // The flag is read before and after the impact, so a drone counts only when this
                // call made it spawn its repair object, not one that already had.
                bool repaired = SpawnedRepairField != null && (bool)SpawnedRepairField.GetValue(self);
                // Impact is simulated at the ground node rather than at the real position, then
                // Explode runs there.
                self.OnImpactServer(ground);
                self.Explode();
                if (!repaired && SpawnedRepairField != null && (bool)SpawnedRepairField.GetValue(self))
                {
                    _dronesSaved++;
                    Log.LogInfo($"[QoL] {body.name} morreu sem chão em {p}; drone quebrado em {ground}.");
                }
            }
            catch (Exception e) { Fail(e); }
        }

        // Instead of 10% of max health, non-player allies lose 2%, like common monsters.
        private void ILAllyLava(ILContext il)
        {
            // The IL is rewritten only when the hook is applied, so a change to AllyLava takes
            // effect the next time the feature is enabled.
            if (!_lava.Value) return;
            ILCursor c = new ILCursor(il);
            // Only the first teamIndex read in the method is patched.
            if (!c.TryGotoNext(MoveType.After,
                x => x.MatchCallvirt<TeamComponent>("get_teamIndex")))
            {
                Log.LogError("[QoL] lava: leitura de teamIndex em InflictLavaDamage não encontrada; IL hook não aplicado.");
                return;
            }
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); // CharacterBody self
            // The team index read and self are both on the stack, in that order, so the delegate
            // receives them as (team, body) and its result replaces the team for the rest of the
            // check.
            c.EmitDelegate<Func<TeamIndex, CharacterBody, TeamIndex>>((team, body) =>
                team == TeamIndex.Player && !body.isPlayerControlled ? TeamIndex.Monster : team);
        }
    }
}
