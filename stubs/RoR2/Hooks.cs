// Stand-in for the game's hook namespaces On.* and IL.* (the hook assembly generated for the game).
// On.X.Y: the event takes hook_Y(orig_Y orig, self, args...) delegates; the stand-in method X.Y runs
// its body wrapped in the chain of added hooks (last added outermost), so the game's own call
// reaches every hook. IL.X.Y: the event keeps the manipulators (add/remove) and rewrites no IL.
using System;
using UnityEngine;
using MonoMod.Cil;
using G = global::RoR2;
using GE = global::EntityStates;

namespace On
{
    /// <summary>The one chain helper: wraps a body in every hook of a multicast hook delegate.</summary>
    internal static class HookChain
    {
        /// <summary>Returns <paramref name="body"/> wrapped by each hook in the order they were added,
        /// so the last added is the outermost. <paramref name="bind"/> makes "hook around inner".</summary>
        internal static TOrig Wrap<TOrig, THook>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> bind)
            where TOrig : Delegate where THook : Delegate
        {
            if (hooks == null) return body;
            // The chain is built from the hooks present when a W_ method is called. A hook added
            // or removed later only counts the next time that W_ method runs, whereas a real On
            // hook changes the game method as soon as it is added or removed. Example: hooks A
            // then B give B(A(body)), so B runs first and A runs inside B's orig call. With no
            // hooks the event is null and the body comes back unchanged.
            foreach (Delegate d in hooks.GetInvocationList()) body = bind((THook)d, body);
            return body;
        }
    }
}

namespace On.RoR2
{
    using static On.HookChain;

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(G.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, G.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;
        /// <summary>
        /// The W_ helpers are extra members of this stub, not part of the generated hook classes.
        /// Their lambda turns each hook h into an orig that calls h, passing the next inner orig o
        /// along with the arguments.
        /// </summary>
        internal static orig_RecalculateStats W_RecalculateStats(orig_RecalculateStats b) => Wrap(RecalculateStats, b, (h, o) => s => h(o, s));

        public delegate void orig_OnBuffFirstStackGained(G.CharacterBody self, G.BuffDef buffDef);
        public delegate void hook_OnBuffFirstStackGained(orig_OnBuffFirstStackGained orig, G.CharacterBody self, G.BuffDef buffDef);
        public static event hook_OnBuffFirstStackGained OnBuffFirstStackGained;
        internal static orig_OnBuffFirstStackGained W_OnBuffFirstStackGained(orig_OnBuffFirstStackGained b) => Wrap(OnBuffFirstStackGained, b, (h, o) => (s, d) => h(o, s, d));

        public delegate void orig_OnBuffFinalStackLost(G.CharacterBody self, G.BuffDef buffDef);
        public delegate void hook_OnBuffFinalStackLost(orig_OnBuffFinalStackLost orig, G.CharacterBody self, G.BuffDef buffDef);
        public static event hook_OnBuffFinalStackLost OnBuffFinalStackLost;
        internal static orig_OnBuffFinalStackLost W_OnBuffFinalStackLost(orig_OnBuffFinalStackLost b) => Wrap(OnBuffFinalStackLost, b, (h, o) => (s, d) => h(o, s, d));

        public delegate bool orig_TeleportAwayFrom(G.CharacterBody self, Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward);
        public delegate bool hook_TeleportAwayFrom(orig_TeleportAwayFrom orig, G.CharacterBody self, Vector3 origin, out Vector3 destination, float targetDistance, float shellSize, Vector3? favoredForward);
        public static event hook_TeleportAwayFrom TeleportAwayFrom;
        internal static orig_TeleportAwayFrom W_TeleportAwayFrom(orig_TeleportAwayFrom b) => Wrap(TeleportAwayFrom, b,
            (h, o) => (G.CharacterBody s, Vector3 a, out Vector3 d, float t, float sh, Vector3? f) => h(o, s, a, out d, t, sh, f));
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(G.HealthComponent self, G.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, G.HealthComponent self, G.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess;
        internal static orig_TakeDamageProcess W_TakeDamageProcess(orig_TakeDamageProcess b) => Wrap(TakeDamageProcess, b, (h, o) => (s, d) => h(o, s, d));
    }

    public static class CharacterMaster
    {
        public delegate void orig_GiveMoney_uint_bool(G.CharacterMaster self, uint amount, bool bypassStatManager);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, G.CharacterMaster self, uint amount, bool bypassStatManager);
        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool;
        internal static orig_GiveMoney_uint_bool W_GiveMoney(orig_GiveMoney_uint_bool b) => Wrap(GiveMoney_uint_bool, b, (h, o) => (s, a, p) => h(o, s, a, p));
    }

    public static class ItemDef
    {
        public delegate void orig_AttemptGrant(ref G.PickupDef.GrantContext context);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, ref G.PickupDef.GrantContext context);
        public static event hook_AttemptGrant AttemptGrant;
        internal static orig_AttemptGrant W_AttemptGrant(orig_AttemptGrant b) => Wrap(AttemptGrant, b, (h, o) => (ref G.PickupDef.GrantContext c) => h(o, ref c));
    }

    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(G.EquipmentSlot self, G.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, G.EquipmentSlot self, G.EquipmentDef equipmentDef);
        public static event hook_PerformEquipmentAction PerformEquipmentAction;
        internal static orig_PerformEquipmentAction W_PerformEquipmentAction(orig_PerformEquipmentAction b) => Wrap(PerformEquipmentAction, b, (h, o) => (s, d) => h(o, s, d));

        public delegate void orig_FixedUpdate(G.EquipmentSlot self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.EquipmentSlot self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }

    public static class EffectManager
    {
        public delegate void orig_SpawnEffect_EffectIndex_EffectData_bool(G.EffectIndex effectIndex, G.EffectData effectData, bool transmit);
        public delegate void hook_SpawnEffect_EffectIndex_EffectData_bool(orig_SpawnEffect_EffectIndex_EffectData_bool orig, G.EffectIndex effectIndex, G.EffectData effectData, bool transmit);
        public static event hook_SpawnEffect_EffectIndex_EffectData_bool SpawnEffect_EffectIndex_EffectData_bool;
        internal static orig_SpawnEffect_EffectIndex_EffectData_bool W_SpawnEffect(orig_SpawnEffect_EffectIndex_EffectData_bool b) => Wrap(SpawnEffect_EffectIndex_EffectData_bool, b, (h, o) => (i, d, t) => h(o, i, d, t));
    }

    public static class CombatDirector
    {
        public delegate void orig_Awake(G.CombatDirector self);
        public delegate void hook_Awake(orig_Awake orig, G.CombatDirector self);
        public static event hook_Awake Awake;
        internal static orig_Awake W_Awake(orig_Awake b) => Wrap(Awake, b, (h, o) => s => h(o, s));

        public delegate bool orig_Spawn_SpawnArgs(G.CombatDirector self, G.CombatDirector.SpawnArgs args);
        public delegate bool hook_Spawn_SpawnArgs(orig_Spawn_SpawnArgs orig, G.CombatDirector self, G.CombatDirector.SpawnArgs args);
        public static event hook_Spawn_SpawnArgs Spawn_SpawnArgs;
        internal static orig_Spawn_SpawnArgs W_Spawn(orig_Spawn_SpawnArgs b) => Wrap(Spawn_SpawnArgs, b, (h, o) => (s, a) => h(o, s, a));
    }

    public static class Run
    {
        public delegate void orig_RecalculateDifficultyCoefficentInternal(G.Run self);
        public delegate void hook_RecalculateDifficultyCoefficentInternal(orig_RecalculateDifficultyCoefficentInternal orig, G.Run self);
        public static event hook_RecalculateDifficultyCoefficentInternal RecalculateDifficultyCoefficentInternal;
        internal static orig_RecalculateDifficultyCoefficentInternal W_Recalculate(orig_RecalculateDifficultyCoefficentInternal b) => Wrap(RecalculateDifficultyCoefficentInternal, b, (h, o) => s => h(o, s));
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnHitAll(G.GlobalEventManager self, G.DamageInfo damageInfo, GameObject hitObject);
        public delegate void hook_OnHitAll(orig_OnHitAll orig, G.GlobalEventManager self, G.DamageInfo damageInfo, GameObject hitObject);
        public static event hook_OnHitAll OnHitAll;
        internal static orig_OnHitAll W_OnHitAll(orig_OnHitAll b) => Wrap(OnHitAll, b, (h, o) => (s, d, g) => h(o, s, d, g));
    }

    public static class PurchaseInteraction
    {
        public delegate G.Interactability orig_GetInteractability(G.PurchaseInteraction self, G.Interactor activator);
        public delegate G.Interactability hook_GetInteractability(orig_GetInteractability orig, G.PurchaseInteraction self, G.Interactor activator);
        public static event hook_GetInteractability GetInteractability;
        internal static orig_GetInteractability W_GetInteractability(orig_GetInteractability b) => Wrap(GetInteractability, b, (h, o) => (s, a) => h(o, s, a));
    }

    public static class HoldoutZoneController
    {
        public delegate void orig_OnEnable(G.HoldoutZoneController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, G.HoldoutZoneController self);
        public static event hook_OnEnable OnEnable;
        internal static orig_OnEnable W_OnEnable(orig_OnEnable b) => Wrap(OnEnable, b, (h, o) => s => h(o, s));

        public delegate void orig_OnDisable(G.HoldoutZoneController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, G.HoldoutZoneController self);
        public static event hook_OnDisable OnDisable;
        internal static orig_OnDisable W_OnDisable(orig_OnDisable b) => Wrap(OnDisable, b, (h, o) => s => h(o, s));
    }

    public static class TeleporterInteraction
    {
        public delegate void orig_Start(G.TeleporterInteraction self);
        public delegate void hook_Start(orig_Start orig, G.TeleporterInteraction self);
        public static event hook_Start Start;
        internal static orig_Start W_Start(orig_Start b) => Wrap(Start, b, (h, o) => s => h(o, s));
    }

    public static class SceneExitController
    {
        public delegate void orig_Begin(G.SceneExitController self);
        public delegate void hook_Begin(orig_Begin orig, G.SceneExitController self);
        public static event hook_Begin Begin;
        internal static orig_Begin W_Begin(orig_Begin b) => Wrap(Begin, b, (h, o) => s => h(o, s));
    }

    public static class PortalSpawner
    {
        public delegate void orig_Start(G.PortalSpawner self);
        public delegate void hook_Start(orig_Start orig, G.PortalSpawner self);
        public static event hook_Start Start;
        internal static orig_Start W_Start(orig_Start b) => Wrap(Start, b, (h, o) => s => h(o, s));

        public delegate bool orig_AttemptSpawnPortalServer(G.PortalSpawner self);
        public delegate bool hook_AttemptSpawnPortalServer(orig_AttemptSpawnPortalServer orig, G.PortalSpawner self);
        public static event hook_AttemptSpawnPortalServer AttemptSpawnPortalServer;
        internal static orig_AttemptSpawnPortalServer W_Attempt(orig_AttemptSpawnPortalServer b) => Wrap(AttemptSpawnPortalServer, b, (h, o) => s => h(o, s));
    }

    public static class VoidStageMissionController
    {
        public delegate void orig_OnBatteryActivated(G.VoidStageMissionController self);
        public delegate void hook_OnBatteryActivated(orig_OnBatteryActivated orig, G.VoidStageMissionController self);
        public static event hook_OnBatteryActivated OnBatteryActivated;
        internal static orig_OnBatteryActivated W_OnBatteryActivated(orig_OnBatteryActivated b) => Wrap(OnBatteryActivated, b, (h, o) => s => h(o, s));
    }

    public static class MeteorAttackOnHighDamageBodyBehavior
    {
        public delegate void orig_FixedUpdate(G.MeteorAttackOnHighDamageBodyBehavior self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.MeteorAttackOnHighDamageBodyBehavior self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }

    public static class TeleportOnLowHealthBehavior
    {
        public delegate void orig_Update(G.TeleportOnLowHealthBehavior self);
        public delegate void hook_Update(orig_Update orig, G.TeleportOnLowHealthBehavior self);
        public static event hook_Update Update;
        internal static orig_Update W_Update(orig_Update b) => Wrap(Update, b, (h, o) => s => h(o, s));
    }

    public static class BarrageOnBossBehaviour
    {
        public delegate void orig_OnDisable(G.BarrageOnBossBehaviour self);
        public delegate void hook_OnDisable(orig_OnDisable orig, G.BarrageOnBossBehaviour self);
        public static event hook_OnDisable OnDisable;
        internal static orig_OnDisable W_OnDisable(orig_OnDisable b) => Wrap(OnDisable, b, (h, o) => s => h(o, s));
    }

    public static class WightLauncher
    {
        public delegate void orig_FixedUpdate(G.WightLauncher self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.WightLauncher self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }

    public static class FireworkLauncher
    {
        public delegate void orig_FixedUpdate(G.FireworkLauncher self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.FireworkLauncher self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }
}

namespace On.RoR2.Items
{
    using static On.HookChain;

    public static class MushroomBodyBehavior
    {
        public delegate void orig_FixedUpdate(G.Items.MushroomBodyBehavior self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, G.Items.MushroomBodyBehavior self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }

    public static class GhostBladesBehavior
    {
        public delegate void orig_SpawnGhostBlade(G.Items.GhostBladesBehavior self);
        public delegate void hook_SpawnGhostBlade(orig_SpawnGhostBlade orig, G.Items.GhostBladesBehavior self);
        public static event hook_SpawnGhostBlade SpawnGhostBlade;
        internal static orig_SpawnGhostBlade W_SpawnGhostBlade(orig_SpawnGhostBlade b) => Wrap(SpawnGhostBlade, b, (h, o) => s => h(o, s));

        public delegate void orig_RefreshOldestGhostBlade(G.Items.GhostBladesBehavior self);
        public delegate void hook_RefreshOldestGhostBlade(orig_RefreshOldestGhostBlade orig, G.Items.GhostBladesBehavior self);
        public static event hook_RefreshOldestGhostBlade RefreshOldestGhostBlade;
        internal static orig_RefreshOldestGhostBlade W_RefreshOldestGhostBlade(orig_RefreshOldestGhostBlade b) => Wrap(RefreshOldestGhostBlade, b, (h, o) => s => h(o, s));
    }
}

namespace On.RoR2.Projectile
{
    using static On.HookChain;
    using P = global::RoR2.Projectile;

    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(P.ProjectileManager self, P.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, P.ProjectileManager self, P.FireProjectileInfo fireProjectileInfo);
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo;
        internal static orig_FireProjectile_FireProjectileInfo W_FireProjectile(orig_FireProjectile_FireProjectileInfo b) => Wrap(FireProjectile_FireProjectileInfo, b, (h, o) => (s, i) => h(o, s, i));
    }

    public static class ProjectileSteerTowardTarget
    {
        public delegate void orig_FixedUpdate(P.ProjectileSteerTowardTarget self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, P.ProjectileSteerTowardTarget self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }

    public static class ProjectileSphereTargetFinder
    {
        public delegate void orig_FixedUpdate(P.ProjectileSphereTargetFinder self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, P.ProjectileSphereTargetFinder self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }
}

namespace On
{
    using static On.HookChain;

    /// <summary>Hooks of the global-namespace type TeleportOnLowHealthAuraController.</summary>
    public static class TeleportOnLowHealthAuraController
    {
        public delegate void orig_OnTriggerEnter(global::TeleportOnLowHealthAuraController self, Collider other);
        public delegate void hook_OnTriggerEnter(orig_OnTriggerEnter orig, global::TeleportOnLowHealthAuraController self, Collider other);
        public static event hook_OnTriggerEnter OnTriggerEnter;
        internal static orig_OnTriggerEnter W_OnTriggerEnter(orig_OnTriggerEnter b) => Wrap(OnTriggerEnter, b, (h, o) => (s, c) => h(o, s, c));
    }
}

namespace On.EntityStates.Drone
{
    using static On.HookChain;
    public static class DeathState
    {
        public delegate void orig_FixedUpdate(GE.Drone.DeathState self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, GE.Drone.DeathState self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.DefectiveUnit
{
    using static On.HookChain;
    public static class DeathState
    {
        public delegate void orig_AttemptDeathBehavior(GE.DefectiveUnit.DeathState self);
        public delegate void hook_AttemptDeathBehavior(orig_AttemptDeathBehavior orig, GE.DefectiveUnit.DeathState self);
        public static event hook_AttemptDeathBehavior AttemptDeathBehavior;
        internal static orig_AttemptDeathBehavior W_AttemptDeathBehavior(orig_AttemptDeathBehavior b) => Wrap(AttemptDeathBehavior, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.ClayBoss
{
    using static On.HookChain;
    public static class DeathState
    {
        public delegate void orig_AttemptDeathBehavior(GE.ClayBoss.DeathState self);
        public delegate void hook_AttemptDeathBehavior(orig_AttemptDeathBehavior orig, GE.ClayBoss.DeathState self);
        public static event hook_AttemptDeathBehavior AttemptDeathBehavior;
        internal static orig_AttemptDeathBehavior W_AttemptDeathBehavior(orig_AttemptDeathBehavior b) => Wrap(AttemptDeathBehavior, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.VoidBarnacle
{
    using static On.HookChain;
    public static class NoCastSpawn
    {
        public delegate void orig_OnEnter(GE.VoidBarnacle.NoCastSpawn self);
        public delegate void hook_OnEnter(orig_OnEnter orig, GE.VoidBarnacle.NoCastSpawn self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter W_OnEnter(orig_OnEnter b) => Wrap(OnEnter, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.Mimic.Chest
{
    using static On.HookChain;
    public static class BreakOpen
    {
        public delegate void orig_OnEnter(GE.Mimic.Chest.BreakOpen self);
        public delegate void hook_OnEnter(orig_OnEnter orig, GE.Mimic.Chest.BreakOpen self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter W_OnEnter(orig_OnEnter b) => Wrap(OnEnter, b, (h, o) => s => h(o, s));
    }
    public static class Burrow
    {
        public delegate void orig_OnEnter(GE.Mimic.Chest.Burrow self);
        public delegate void hook_OnEnter(orig_OnEnter orig, GE.Mimic.Chest.Burrow self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter W_OnEnter(orig_OnEnter b) => Wrap(OnEnter, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.LunarTeleporter
{
    using static On.HookChain;
    public static class LunarTeleporterBaseState
    {
        public delegate void orig_FixedUpdate(GE.LunarTeleporter.LunarTeleporterBaseState self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, GE.LunarTeleporter.LunarTeleporterBaseState self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }
    public static class Active
    {
        public delegate void orig_OnEnter(GE.LunarTeleporter.Active self);
        public delegate void hook_OnEnter(orig_OnEnter orig, GE.LunarTeleporter.Active self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter W_OnEnter(orig_OnEnter b) => Wrap(OnEnter, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.HallowedCauldron
{
    using static On.HookChain;
    public static class DrainingItems
    {
        public delegate void orig_FixedUpdate(GE.HallowedCauldron.DrainingItems self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, GE.HallowedCauldron.DrainingItems self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate W_FixedUpdate(orig_FixedUpdate b) => Wrap(FixedUpdate, b, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.Enforcer
{
    using static On.HookChain;
    public static class ProtectAndServeDeactivate
    {
        public delegate void orig_FireDamageOrbServer(GE.Enforcer.ProtectAndServeDeactivate self, G.DamageInfo damageInfo);
        public delegate void hook_FireDamageOrbServer(orig_FireDamageOrbServer orig, GE.Enforcer.ProtectAndServeDeactivate self, G.DamageInfo damageInfo);
        public static event hook_FireDamageOrbServer FireDamageOrbServer;
        internal static orig_FireDamageOrbServer W_FireDamageOrbServer(orig_FireDamageOrbServer b) => Wrap(FireDamageOrbServer, b, (h, o) => (s, d) => h(o, s, d));
    }
}

namespace On.EntityStates.CaptainSupplyDrop
{
    using static On.HookChain;
    public static class HackingMainState
    {
        public delegate bool orig_PurchaseInteractionIsValidTarget(G.PurchaseInteraction purchaseInteraction);
        public delegate bool hook_PurchaseInteractionIsValidTarget(orig_PurchaseInteractionIsValidTarget orig, G.PurchaseInteraction purchaseInteraction);
        public static event hook_PurchaseInteractionIsValidTarget PurchaseInteractionIsValidTarget;
        internal static orig_PurchaseInteractionIsValidTarget W_IsValidTarget(orig_PurchaseInteractionIsValidTarget b) => Wrap(PurchaseInteractionIsValidTarget, b, (h, o) => p => h(o, p));
    }
}

// IL hooks: the manipulators are kept (add/remove); no IL is rewritten.
namespace IL.RoR2
{
    /// <summary>
    /// Each Manipulators_ getter is an extra member of this stub that returns the combined
    /// manipulator delegate, or null when none was added. No manipulator ever runs here, whereas a
    /// real IL hook runs its manipulator on the method body as soon as it is added. So an error a
    /// manipulator would throw at that point never appears with this stub.
    /// </summary>
    public static class GlobalEventManager { public static event ILContext.Manipulator OnCharacterDeath; internal static ILContext.Manipulator Manipulators_OnCharacterDeath => OnCharacterDeath; }
    public static class CharacterBody { public static event ILContext.Manipulator InflictLavaDamage; internal static ILContext.Manipulator Manipulators_InflictLavaDamage => InflictLavaDamage; }
    public static class HealthComponent { public static event ILContext.Manipulator TakeDamageProcess; internal static ILContext.Manipulator Manipulators_TakeDamageProcess => TakeDamageProcess; }
    public static class AffixAurelioniteBehavior { public static event ILContext.Manipulator OnServerDamageDealt; internal static ILContext.Manipulator Manipulators_OnServerDamageDealt => OnServerDamageDealt; }
}
