// Stand-in for the game's interactables and pickups (RoR2): purchase interactions and cost types,
// chests and drop tables, pickup droplets, pickups on the ground (granted when a player touches them),
// gold packs. A purchase pays its cost, raises onPurchaseGlobalServer and the object's purchase events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>What a body uses to interact with objects.</summary>
    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            // Only a PurchaseInteraction, or failing that a TeleporterInteraction, is used in this
            // stub. The game's Interactor works through any component that implements
            // IInteractable.
            PurchaseInteraction pi = interactableObject.GetComponent<PurchaseInteraction>();
            if (pi) { pi.OnInteractionBegin(this); return; }
            TeleporterInteraction tp = interactableObject.GetComponent<TeleporterInteraction>();
            if (tp) tp.OnInteractionBegin(this);
        }
    }

    [Serializable] public class PurchaseEvent : UnityEvent<Interactor> { }
    [Serializable] public class DetailedPurchaseEvent : UnityEvent<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> { }

    public class CostTypeDef
    {
        public class PayCostContext
        {
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public Inventory activatorInventory;
            public GameObject purchasedObject;
            public PurchaseInteraction purchaseInteraction;
            public CostTypeDef costTypeDef;
            public int cost;
            public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
        }
        public class PayCostResults
        {
            public readonly List<ItemIndex> itemsTaken = new();
            public readonly List<EquipmentIndex> equipmentTaken = new();
        }

        public CostTypeIndex index;
        public ItemTier itemTier = ItemTier.NoTier;
        public Func<PayCostContext, bool> isAffordable;
        public Action<PayCostContext, PayCostResults> payCost;
        public bool IsAffordable(int cost, Interactor activator)
        {
            var ctx = CostTypeCatalog.MakeContext(activator, null, this, cost);
            return isAffordable == null || isAffordable(ctx);
        }
        public void PayCost(PayCostContext context, PayCostResults results) => payCost?.Invoke(context, results);
    }

    public static class CostTypeCatalog
    {
        private static readonly Dictionary<CostTypeIndex, CostTypeDef> s_defs = Build();
        public static CostTypeDef GetCostTypeDef(CostTypeIndex i) => s_defs.TryGetValue(i, out var d) ? d : s_defs[CostTypeIndex.None];

        internal static CostTypeDef.PayCostContext MakeContext(Interactor activator, PurchaseInteraction pi, CostTypeDef def, int cost)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body ? body.master : null;
            return new CostTypeDef.PayCostContext
            {
                activator = activator, activatorBody = body, activatorMaster = master, activatorInventory = master ? master.inventory : null,
                purchasedObject = pi ? pi.gameObject : null, purchaseInteraction = pi, costTypeDef = def, cost = cost,
                rng = Run.instance ? Run.instance.treasureRng : new Xoroshiro128Plus(0),
            };
        }

        private static Dictionary<CostTypeIndex, CostTypeDef> Build()
        {
            var d = new Dictionary<CostTypeIndex, CostTypeDef>
            {
                [CostTypeIndex.None] = new CostTypeDef { index = CostTypeIndex.None, isAffordable = _ => true },
                [CostTypeIndex.Money] = new CostTypeDef
                {
                    index = CostTypeIndex.Money,
                    isAffordable = c => c.activatorMaster && c.activatorMaster.money >= (uint)Math.Max(0, c.cost),
                    payCost = (c, r) => { if (c.activatorMaster) c.activatorMaster.money -= (uint)Math.Max(0, c.cost); },
                },
                [CostTypeIndex.PercentHealth] = new CostTypeDef
                {
                    index = CostTypeIndex.PercentHealth,
                    isAffordable = c => c.activatorBody && c.activatorBody.healthComponent && c.activatorBody.healthComponent.alive,
                    payCost = (c, r) =>
                    {
                        HealthComponent hc = c.activatorBody ? c.activatorBody.healthComponent : null;
                        if (hc) hc.TakeDamage(new DamageInfo { damage = hc.fullCombinedHealth * c.cost / 100f, position = hc.transform.position, damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.BypassBlock, procCoefficient = 0f });
                    },
                },
                [CostTypeIndex.LunarCoin] = new CostTypeDef
                {
                    index = CostTypeIndex.LunarCoin,
                    isAffordable = c => c.activatorMaster && c.activatorMaster.playerCharacterMasterController && c.activatorMaster.playerCharacterMasterController.lunarCoins >= (uint)Math.Max(0, c.cost),
                    payCost = (c, r) => c.activatorMaster.playerCharacterMasterController.lunarCoins -= (uint)Math.Max(0, c.cost),
                },
            };
            foreach (var (idx, tier) in new[] { (CostTypeIndex.WhiteItem, ItemTier.Tier1), (CostTypeIndex.GreenItem, ItemTier.Tier2), (CostTypeIndex.RedItem, ItemTier.Tier3), (CostTypeIndex.BossItem, ItemTier.Boss) })
                d[idx] = new CostTypeDef
                {
                    index = idx, itemTier = tier,
                    isAffordable = c => c.activatorInventory && c.activatorInventory.GetTotalItemCountOfTier(tier) >= c.cost,
                    payCost = (c, r) =>
                    {
                        Inventory inv = c.activatorInventory;
                        for (int n = 0; n < c.cost; n++)
                        {
                            ItemIndex take = inv.itemAcquisitionOrder.FirstOrDefault(i => ItemCatalog.GetItemDef(i) is ItemDef def && def.tier == tier && def.canRemove && inv.GetItemCountPermanent(i) > 0 && i != c.avoidedItemIndex);
                            if (!ItemCatalog.GetItemDef(take)) break;
                            inv.RemoveItemPermanent(take, 1);
                            r.itemsTaken.Add(take);
                        }
                    },
                };
            return d;
        }
    }

    public class PurchaseInteraction : NetworkBehaviour
    {
        /// <summary>Server: a purchase was paid (context, results).</summary>
        public static event Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> onPurchaseGlobalServer;
        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true;
        public bool automaticallyScaleCostWithDifficulty = true;
        public bool disableSpawnOnInteraction;
        public bool saleStarCompatible = true;
        public bool isShrine, isGoldShrine;
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();
        private bool _scaled;

        public CostTypeIndex NetworkcostType { get => costType; set => costType = value; }
        public int Networkcost { get => cost; set { cost = value; _scaled = true; } }
        public bool Networkavailable { get => available; set => available = value; }
        public void SetAvailable(bool newAvailable) => available = newAvailable;

        private void Start()
        {
            if (!_scaled && automaticallyScaleCostWithDifficulty && costType == CostTypeIndex.Money && Run.instance)
                cost = Run.instance.GetDifficultyScaledCost(cost);
            _scaled = true;
        }

        public bool CanBeAffordedByInteractor(Interactor activator) => CostTypeCatalog.GetCostTypeDef(costType).IsAffordable(cost, activator);

        /// <summary>Whether the activator can use it now (hooked: On.RoR2.PurchaseInteraction.GetInteractability).</summary>
        public Interactability GetInteractability(Interactor activator) => On.RoR2.PurchaseInteraction.W_GetInteractability((s, a) => s.GetInteractabilityBody(a))(this, activator);
        private Interactability GetInteractabilityBody(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        /// <summary>The activator uses it: when available and affordable, the cost is paid and the purchase events run.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            CostTypeDef.PayCostContext ctx = CostTypeCatalog.MakeContext(activator, this, def, cost);
            var results = new CostTypeDef.PayCostResults();
            def.PayCost(ctx, results);
            onPurchaseGlobalServer?.Invoke(ctx, results);
            onDetailedPurchaseServer?.Invoke(ctx, results);
            onPurchase?.Invoke(activator);
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnInteractionBegin(activator, gameObject);
        }
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        public bool canDropBeReplaced = true;
        public abstract PickupIndex GenerateDrop(Xoroshiro128Plus rng);
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => new UniquePickup(GenerateDrop(rng));
    }

    /// <summary>Draws a tier by weight, then an item of the run's drop list of that tier.</summary>
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = 0.8f, tier2Weight = 0.2f, tier3Weight = 0.01f, bossWeight;
        public float lunarEquipmentWeight, lunarItemWeight, lunarCombinedWeight, equipmentWeight;
        public float voidTier1Weight, voidTier2Weight, voidTier3Weight, voidBossWeight;

        public override PickupIndex GenerateDrop(Xoroshiro128Plus rng)
        {
            Run run = Run.instance;
            if (!run) return PickupIndex.none;
            var options = new List<(List<PickupIndex> list, float weight)>
            {
                (run.availableTier1DropList, tier1Weight), (run.availableTier2DropList, tier2Weight), (run.availableTier3DropList, tier3Weight),
                (run.availableBossDropList, bossWeight), (run.availableLunarEquipmentDropList, lunarEquipmentWeight), (run.availableLunarItemDropList, lunarItemWeight),
                (run.availableEquipmentDropList, equipmentWeight), (run.availableVoidTier1DropList, voidTier1Weight), (run.availableVoidTier2DropList, voidTier2Weight),
                (run.availableVoidTier3DropList, voidTier3Weight), (run.availableVoidBossDropList, voidBossWeight),
            }.Where(o => o.list.Count > 0 && o.weight > 0f).ToList();
            float total = options.Sum(o => o.weight);
            if (total <= 0f) return PickupIndex.none;
            float roll = rng.nextNormalizedFloat * total;
            foreach (var o in options)
            {
                if ((roll -= o.weight) < 0f) return rng.NextElementUniform(o.list);
            }
            return rng.NextElementUniform(options[options.Count - 1].list);
        }
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public float dropUpVelocityStrength = 20f, dropForwardVelocityStrength = 2f;
        public int dropCount = 1;
        public UniquePickup currentPickup { get; set; } = UniquePickup.none;
        public bool isChestOpened { get; private set; }

        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
        // The prefab's purchase event opens the chest (a listener on onPurchase: replacing the event cuts it).
        private void Awake() { PurchaseInteraction pi = GetComponent<PurchaseInteraction>(); if (pi) pi.onPurchase.AddListener(_ => Open()); }
        private void Start() { if (NetworkServer.active && !currentPickup.isValid) Roll(); }

        /// <summary>Draws the chest's item from its drop table.</summary>
        public void Roll()
        {
            Xoroshiro128Plus rng = Run.instance ? new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong) : new Xoroshiro128Plus(0);
            currentPickup = dropTable ? dropTable.GeneratePickup(rng) : UniquePickup.none;
        }

        /// <summary>The chest opens: its item flies out as a droplet.</summary>
        public void Open()
        {
            if (isChestOpened) return;
            isChestOpened = true;
            PurchaseInteraction pi = GetComponent<PurchaseInteraction>();
            if (pi) pi.SetAvailable(false); // an opened chest is not bought again
            if (!currentPickup.isValid) Roll();
            ItemDrop();
        }
        public void ItemDrop()
        {
            if (!currentPickup.isValid) return;
            Vector3 velocity = Vector3.up * dropUpVelocityStrength + transform.forward * dropForwardVelocityStrength;
            for (int i = 0; i < Math.Max(1, dropCount); i++)
                PickupDropletController.CreatePickupDroplet(currentPickup, transform.position + Vector3.up * 1.5f, velocity);
            currentPickup = UniquePickup.none;
        }
    }

    /// <summary>An item flying out of a chest or an enemy; it lands as a pickup after a moment.</summary>
    public class PickupDropletController : NetworkBehaviour
    {
        public UniquePickup pickup;
        public bool isRecycled;
        private Vector3 _velocity;
        private float _age;

        public static void CreatePickupDroplet(UniquePickup pickupInfo, Vector3 position, Vector3 velocity) => CreatePickupDroplet(pickupInfo, position, velocity, false);
        public static void CreatePickupDroplet(UniquePickup pickupInfo, Vector3 position, Vector3 velocity, bool isRecycled)
        {
            if (!pickupInfo.isValid) return;
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            PickupDropletController c = go.AddComponent<PickupDropletController>();
            c.pickup = pickupInfo; c.isRecycled = isRecycled; c._velocity = velocity;
            NetworkServer.Spawn(go);
        }
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) => CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);

        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            _age += dt;
            // Only the horizontal part of the velocity moves the droplet here, so it never rises,
            // falls or collides. After one second it drops straight down to the world floor by a
            // raycast. The game's droplet is a physics body that becomes a pickup when it hits
            // something.
            Vector3 flat = new Vector3(_velocity.x, 0f, _velocity.z);
            transform.position += flat * dt;
            if (_age < 1f || !NetworkServer.active) return;
            // It lands on the world floor below where it flew (where it flew when the stage has no floor under it).
            Vector3 p = transform.position;
            if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) p = hit.point;
            var info = new GenericPickupController.CreatePickupInfo { position = p, rotation = Quaternion.identity, pickup = pickup, recycled = isRecycled };
            GenericPickupController.CreatePickup(ref info);
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            string name = def == null ? "?" : def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex).name : EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).name;
            Debug.Log($"{name} landed at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}).");
            Destroy(gameObject);
        }
    }

    /// <summary>A pickup on the ground: a player body that touches it (within reach) takes it.</summary>
    public class GenericPickupController : NetworkBehaviour
    {
        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
            public bool recycled;
            public GameObject prefabOverride;
        }

        public UniquePickup pickup;
        public bool Recycled;
        public float waitDuration = 0.5f;
        public float pickupRadius = 2f;
        private float _age;

        public PickupIndex pickupIndex => pickup.pickupIndex;

        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position;
            go.transform.rotation = createPickupInfo.rotation;
            go.AddComponent<NetworkIdentity>();
            GenericPickupController c = go.AddComponent<GenericPickupController>();
            c.pickup = createPickupInfo.pickup;
            c.Recycled = createPickupInfo.recycled;
            NetworkServer.Spawn(go);
            return c;
        }

        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);

        private void FixedUpdate()
        {
            _age += Time.fixedDeltaTime;
            if (!NetworkServer.active || _age < waitDuration) return;
            // In this stub, a pickup is taken by checking the distance from each living player
            // body's foot position against pickupRadius. The game uses the pickup's trigger
            // collider for this.
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player).ToArray())
            {
                CharacterBody b = tc ? tc.body : null;
                if (!b || !b.isPlayerControlled || !b.healthComponent || !b.healthComponent.alive) continue;
                if ((b.footPosition - transform.position).sqrMagnitude > pickupRadius * pickupRadius) continue;
                AttemptGrant(b);
                if (!this) return;
            }
        }

        /// <summary>The body takes the pickup (items through ItemDef.AttemptGrant); a taken pickup goes away.</summary>
        public void AttemptGrant(CharacterBody body)
        {
            if (!NetworkServer.active || !body || _age < waitDuration) return;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null) return;
            var ctx = new PickupDef.GrantContext { body = body, pickup = pickup, controller = this };
            def.AttemptGrant(ref ctx);
            if (ctx.shouldNotify)
                Chat.AddMessage(Util.GetBestBodyName(body.gameObject) + " picked up " + Language.GetString(def.nameToken));
            if (ctx.shouldDestroy) { pickup = UniquePickup.none; Destroy(gameObject); }
        }
        /// <summary>Its wait is over: a body touching it takes it.</summary>
        public bool takeable => _age >= waitDuration;
        /// <summary>Makes the pickup takeable at once (a body standing on it).</summary>
        public void SkipWait() => _age = Mathf.Max(_age, waitDuration);
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public UniquePickup[] options = Array.Empty<UniquePickup>();
        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
    }

    /// <summary>A gold pack: the first player body within reach gives its team the gold.</summary>
    public class MoneyPickup : MonoBehaviour
    {
        public int baseGoldReward = 25;
        public bool shouldScale = true;
        public float reach = 3f;
        public int goldReward { get; private set; }
        private void Start()
        {
            goldReward = shouldScale && Run.instance ? Run.instance.GetDifficultyScaledCost(baseGoldReward) : baseGoldReward;
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            TeamFilter tf = GetComponentInParent<TeamFilter>();
            TeamIndex team = tf ? tf.teamIndex : TeamIndex.Player;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team).ToArray())
            {
                CharacterBody b = tc ? tc.body : null;
                // In this stub, the gold pack is collected by a distance check of a player body's
                // foot position against reach. The game collects it through a trigger collider.
                if (!b || !b.isPlayerControlled || (b.footPosition - transform.position).sqrMagnitude > reach * reach) continue;
                if (TeamManager.instance) TeamManager.instance.GiveTeamMoney(team, (uint)goldReward);
                Destroy(transform.root.gameObject);
                return;
            }
        }
    }
}
