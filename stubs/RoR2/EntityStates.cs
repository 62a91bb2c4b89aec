// Stand-in for the game's entity states (EntityStates.*) and their state machine (RoR2.EntityStateMachine):
// a state machine component runs one state at a time (OnEnter, FixedUpdate with the non-public
// fixedAge, OnExit); the states here are the ones the plugin hooks, each doing its plain job.
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "Body";
        public EntityStates.EntityState initialState;
        public EntityStates.EntityState state { get; private set; }
        private EntityStates.EntityState _next;

        private void Start() { if (state == null && initialState != null) SetState(initialState); }
        /// <summary>The state changes at the next step.</summary>
        public void SetNextState(EntityStates.EntityState newNextState) => _next = newNextState;
        /// <summary>The state changes now (OnExit of the old, OnEnter of the new).</summary>
        public void SetState(EntityStates.EntityState newState)
        {
            if (newState == null) return;
            _next = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }
        private void FixedUpdate()
        {
            if (_next != null) SetState(_next);
            state?.FixedUpdate();
        }
        private void Update() => state?.Update();
        private void OnDestroy() => state?.OnExit();
    }
}

namespace EntityStates
{
    /// <summary>A reference to an effect prefab: direct, or by address.</summary>
    [Serializable]
    public class EntityStateGameObject
    {
        public GameObject directReference;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject addressableReference;
        public GameObject Resolve()
        {
            if (directReference) return directReference;
            if (addressableReference == null || !addressableReference.RuntimeKeyIsValid()) return null;
            return UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(addressableReference.RuntimeKey).WaitForCompletion();
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge { get; set; }
        protected float age { get; set; }
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        protected HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;
        /// <summary>
        /// In this stub isAuthority is always true. In RoR2 it reflects whether this machine's
        /// object has network authority, so on a client it is false for objects that client does
        /// not control.
        /// </summary>
        protected bool isAuthority => true;
        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected Transform GetModelTransform() { ModelLocator ml = GetComponent<ModelLocator>(); return ml ? ml.modelTransform : null; }
        protected ChildLocator GetModelChildLocator() { Transform m = GetModelTransform(); return m ? m.GetComponent<ChildLocator>() : null; }
        protected Transform FindModelChild(string childName) { ChildLocator cl = GetModelChildLocator(); return cl ? cl.FindChild(childName) : null; }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        protected static void DestroyObject(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);
    }

    /// <summary>A character's death: keeps its model, then does the death behaviour (default: the body goes away).</summary>
    public class GenericCharacterDeath : EntityState
    {
        private Transform _cachedModelTransform;
        protected Transform cachedModelTransform => _cachedModelTransform;
        /// <summary>
        /// This stub's OnEnter only caches the model transform and then runs the death behaviour.
        /// RoR2's GenericCharacterDeath.OnEnter also handles the rest of the death presentation,
        /// such as the death sound, before that behaviour runs.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            _cachedModelTransform = GetModelTransform();
            AttemptDeathBehavior();
        }
        protected virtual void AttemptDeathBehavior() => DestroyBodyAsapServer();
        protected void DestroyBodyAsapServer() { if (NetworkServer.active && gameObject) DestroyObject(gameObject); }
    }
}

namespace EntityStates.DefectiveUnit
{
    public class DeathState : GenericCharacterDeath
    {
        public static GameObject explosionEffectPrefab;
        /// <summary>The unit bursts where its model is (hooked: On.EntityStates.DefectiveUnit.DeathState.AttemptDeathBehavior).</summary>
        protected override void AttemptDeathBehavior() => On.EntityStates.DefectiveUnit.DeathState.W_AttemptDeathBehavior(s => s.Burst())(this);
        private void Burst()
        {
            Vector3 at = cachedModelTransform.position;
            if (explosionEffectPrefab) EffectManager.SimpleEffect(explosionEffectPrefab, at, Quaternion.identity, true);
            DestroyBodyAsapServer();
        }
    }
}

namespace EntityStates.ClayBoss
{
    public class DeathState : GenericCharacterDeath
    {
        public static GameObject initialEffect;
        private Transform centerTransform;
        public override void OnEnter()
        {
            centerTransform = FindModelChild("Center");
            base.OnEnter();
        }
        /// <summary>The boss collapses at its center (hooked: On.EntityStates.ClayBoss.DeathState.AttemptDeathBehavior).</summary>
        protected override void AttemptDeathBehavior() => On.EntityStates.ClayBoss.DeathState.W_AttemptDeathBehavior(s => s.Collapse())(this);
        private void Collapse()
        {
            Vector3 at = centerTransform.position;
            if (initialEffect) EffectManager.SimpleEffect(initialEffect, at, Quaternion.identity, true);
            DestroyBodyAsapServer();
        }
    }
}

namespace EntityStates.Drone
{
    /// <summary>A dead drone falls; where it lands a broken (repairable) drone is left, then it explodes.</summary>
    public class DeathState : GenericCharacterDeath
    {
        public float deathDuration = 2f;
        private bool spawnedRepairObject;
        protected override void AttemptDeathBehavior() { }

        /// <summary>Hooked: On.EntityStates.Drone.DeathState.FixedUpdate.</summary>
        public override void FixedUpdate() => On.EntityStates.Drone.DeathState.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            base.FixedUpdate();
            if (!NetworkServer.active || fixedAge <= deathDuration) return;
            Transform t = transform;
            if (t && Physics.Raycast(t.position + Vector3.up, Vector3.down, out RaycastHit hit, 50f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                OnImpactServer(hit.point);
            Explode();
        }
        /// <summary>The drone hit the ground: the broken drone is left there (once).</summary>
        public void OnImpactServer(Vector3 contactPoint)
        {
            if (spawnedRepairObject) return;
            SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscBrokenDrone1");
            if (card && DirectorCore.instance)
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = contactPoint }, new Xoroshiro128Plus(0)));
            spawnedRepairObject = true;
        }
        public void Explode() => DestroyBodyAsapServer();
    }
}

namespace EntityStates.Mimic.Chest
{
    /// <summary>The mimic chest opens, firing from its muzzle.</summary>
    public class BreakOpen : EntityState
    {
        /// <summary>Hooked: On.EntityStates.Mimic.Chest.BreakOpen.OnEnter.</summary>
        public override void OnEnter() => On.EntityStates.Mimic.Chest.BreakOpen.W_OnEnter(s => s.OnEnterBody())(this);
        private void OnEnterBody()
        {
            base.OnEnter();
            Vector3 muzzle = FindModelChild("Muzzle").position;
            CharacterBody b = characterBody;
            if (b) b.fakeActorCounter--;
            transform.position = new Vector3(transform.position.x, muzzle.y, transform.position.z);
        }
    }

    /// <summary>The mimic chest burrows down at its muzzle.</summary>
    public class Burrow : EntityState
    {
        /// <summary>Hooked: On.EntityStates.Mimic.Chest.Burrow.OnEnter.</summary>
        public override void OnEnter() => On.EntityStates.Mimic.Chest.Burrow.W_OnEnter(s => s.OnEnterBody())(this);
        private void OnEnterBody()
        {
            base.OnEnter();
            Vector3 muzzle = FindModelChild("Muzzle").position;
            transform.position = muzzle;
        }
    }
}

namespace EntityStates.VoidBarnacle
{
    /// <summary>A void barnacle appears with its spawn effect.</summary>
    public class NoCastSpawn : EntityState
    {
        public EntityStateGameObject spawnFXPrefab = new EntityStateGameObject();
        /// <summary>Hooked: On.EntityStates.VoidBarnacle.NoCastSpawn.OnEnter.</summary>
        public override void OnEnter() => On.EntityStates.VoidBarnacle.NoCastSpawn.W_OnEnter(s => s.OnEnterBody())(this);
        private void OnEnterBody()
        {
            base.OnEnter();
            if (spawnFXPrefab == null) return;
            GameObject fx = spawnFXPrefab.directReference ? spawnFXPrefab.directReference
                : UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(spawnFXPrefab.addressableReference.RuntimeKey).WaitForCompletion();
            if (fx && transform) EffectManager.SimpleEffect(fx, transform.position, Quaternion.identity, false);
        }
    }
}

namespace EntityStates.LunarTeleporter
{
    /// <summary>The primordial teleporter's states: it switches between Idle (next stage) and Active (the final stage).</summary>
    public class LunarTeleporterBaseState : EntityState
    {
        public static float switchDuration = 10f;
        private Interactability preferredInteractability = Interactability.Available;
        protected SceneExitController exit => GetComponent<SceneExitController>();

        /// <summary>Hooked: On.EntityStates.LunarTeleporter.LunarTeleporterBaseState.FixedUpdate.</summary>
        public override void FixedUpdate() => On.EntityStates.LunarTeleporter.LunarTeleporterBaseState.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            base.FixedUpdate();
            PurchaseInteraction toggle = GetComponent<PurchaseInteraction>();
            if (toggle) toggle.SetAvailable(preferredInteractability == Interactability.Available);
            if (NetworkServer.active && fixedAge >= switchDuration && outer)
                outer.SetNextState(this is Active ? new Idle() : new Active());
        }
    }

    public class Idle : LunarTeleporterBaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            SceneExitController e = exit;
            if (e) e.useRunNextStageScene = true;
        }
    }

    public class Active : LunarTeleporterBaseState
    {
        /// <summary>The way to the final stage is open (hooked: On.EntityStates.LunarTeleporter.Active.OnEnter).</summary>
        public override void OnEnter() => On.EntityStates.LunarTeleporter.Active.W_OnEnter(s => s.OnEnterBody())(this);
        private void OnEnterBody()
        {
            base.OnEnter();
            SceneExitController e = exit;
            if (!e) return;
            e.useRunNextStageScene = false;
            e.destinationScene = SceneCatalog.GetSceneDefFromSceneName("moon2");
        }
    }
}

namespace EntityStates.HallowedCauldron
{
    /// <summary>A cauldron takes the activator's items one by one, then pays out.</summary>
    public class DrainingItems : EntityState
    {
        public GameObject activator;
        public int itemsToDrain = 3;
        public ItemTier drainTier = ItemTier.Tier1;
        private float _timer;
        /// <summary>Hooked: On.EntityStates.HallowedCauldron.DrainingItems.FixedUpdate.</summary>
        public override void FixedUpdate() => On.EntityStates.HallowedCauldron.DrainingItems.W_FixedUpdate(s => s.FixedUpdateBody())(this);
        private void FixedUpdateBody()
        {
            base.FixedUpdate();
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f || itemsToDrain <= 0) return;
            _timer = 0.2f;
            CharacterBody b = activator.GetComponent<CharacterBody>();
            Inventory inv = b ? b.inventory : null;
            if (!inv) { itemsToDrain = 0; return; }
            foreach (ItemIndex i in inv.itemAcquisitionOrder)
            {
                ItemDef d = ItemCatalog.GetItemDef(i);
                if (!d || d.tier != drainTier || inv.GetItemCountPermanent(i) <= 0) continue;
                inv.RemoveItemPermanent(i, 1);
                itemsToDrain--;
                break;
            }
        }
    }
}

namespace EntityStates.Enforcer
{
    /// <summary>The parry ends: the stored hit goes back to its attacker as a damage orb.</summary>
    public class ProtectAndServeDeactivate : EntityState
    {
        public static float damageReturnFraction = 1f;
        /// <summary>Hooked: On.EntityStates.Enforcer.ProtectAndServeDeactivate.FireDamageOrbServer.</summary>
        public void FireDamageOrbServer(DamageInfo damageInfo) => On.EntityStates.Enforcer.ProtectAndServeDeactivate.W_FireDamageOrbServer((s, d) => s.FireBody(d))(this, damageInfo);
        private void FireBody(DamageInfo damageInfo)
        {
            HealthComponent target = damageInfo.attacker.GetComponent<HealthComponent>();
            if (target) target.TakeDamage(new DamageInfo { damage = damageInfo.damage * damageReturnFraction, attacker = gameObject, inflictor = gameObject, position = target.transform.position, procCoefficient = 1f });
        }
    }
}

namespace EntityStates.CaptainSupplyDrop
{
    public class HackingMainState : EntityState
    {
        /// <summary>Whether a purchasable can be hacked (hooked: On.EntityStates.CaptainSupplyDrop.HackingMainState.PurchaseInteractionIsValidTarget).</summary>
        public static bool PurchaseInteractionIsValidTarget(PurchaseInteraction purchaseInteraction) =>
            On.EntityStates.CaptainSupplyDrop.HackingMainState.W_IsValidTarget(p => p && p.costType == CostTypeIndex.Money && p.available && p.cost > 0)(purchaseInteraction);
    }
}
