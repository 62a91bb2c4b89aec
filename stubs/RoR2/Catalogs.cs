// Stand-in for the game's content definitions and catalogs (RoR2, RoR2.ContentManagement, RoR2.Skills):
// item/equipment/buff/artifact/elite/difficulty/effect/skill/scene/team/body/master/projectile
// definitions and the catalogs that find what was added to them. Content packs (the game's own and
// the ones mods add) are put into the catalogs by ContentManager.LoadContent; a def added after the
// load goes straight in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2.ContentManagement;
using RoR2.Skills;

namespace RoR2
{
    // ------------------------------------------------------------------ items
    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        [SerializeField] private ItemTier deprecatedTier;
        public ItemTier tier { get => deprecatedTier; set => deprecatedTier = value; }
        public bool canRemove = true;
        public bool hidden;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public bool ContainsTag(ItemTag tag) => tags != null && Array.IndexOf(tags, tag) >= 0;

        [Serializable] public struct Pair { public ItemDef itemDef1; public ItemDef itemDef2; }

        /// <summary>A body takes an item pickup: the item goes to its inventory (hooked: On.RoR2.ItemDef.AttemptGrant).</summary>
        public static void AttemptGrant(ref PickupDef.GrantContext context) => On.RoR2.ItemDef.W_AttemptGrant(AttemptGrantBody)(ref context);
        private static void AttemptGrantBody(ref PickupDef.GrantContext context)
        {
            CharacterBody body = context.body;
            PickupDef pd = PickupCatalog.GetPickupDef(context.pickup.pickupIndex);
            Inventory inv = body ? body.inventory : null;
            if (!inv || pd == null || pd.itemIndex == ItemIndex.None) return;
            if (context.pickup.isRental) inv.GiveItemRented(pd.itemIndex, 1);
            else if (context.pickup.isTempItem) inv.GiveItemTemp(pd.itemIndex, context.pickup.decayValue);
            else inv.GiveItemPermanent(pd.itemIndex, 1);
            context.shouldDestroy = true;
            context.shouldNotify = true;
        }
    }

    public class ItemRelationshipType : ScriptableObject { }

    /// <summary>How an item shows on a character model (nothing is drawn here).</summary>
    [Serializable]
    public struct ItemDisplayRule
    {
        public enum RuleType { ParentedPrefab, LimbMask }
        public RuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    /// <summary>Something a profile unlocks (all content is unlocked here).</summary>
    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public bool hidden;
    }
    public class ItemRelationshipProvider : ScriptableObject
    {
        public ItemRelationshipType relationshipType;
        public ItemDef.Pair[] relationships = Array.Empty<ItemDef.Pair>();
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> s_defs = new();
        private static readonly List<ItemRelationshipProvider> s_providers = new();
        public static int itemCount => s_defs.Count;
        public static IEnumerable<ItemDef> allItemDefs => s_defs;
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static ItemIndex FindItemIndex(string name)
        {
            ItemDef d = s_defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            return d ? d.itemIndex : ItemIndex.None;
        }
        public static ItemIndex Register(ItemDef def)
        {
            if (!def) return ItemIndex.None;
            if (def.itemIndex != ItemIndex.None && GetItemDef(def.itemIndex) == def) return def.itemIndex;
            def.itemIndex = (ItemIndex)s_defs.Count;
            s_defs.Add(def);
            PickupCatalog.RegisterItem(def);
            return def.itemIndex;
        }
        public static void RegisterRelationshipProvider(ItemRelationshipProvider p) { if (p && !s_providers.Contains(p)) s_providers.Add(p); }
        /// <summary>The pairs of every provider of the relationship type.</summary>
        public static IEnumerable<ItemDef.Pair> GetItemPairsForRelationship(ItemRelationshipType type) =>
            s_providers.Where(p => p && p.relationshipType == type).SelectMany(p => p.relationships ?? Array.Empty<ItemDef.Pair>());
    }

    // ------------------------------------------------------------------ equipment
    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public float cooldown = 45f;
        public bool canDrop = true, enigmaCompatible = true, canBeRandomlyTriggered = true;
        public bool appearsInSinglePlayer = true, appearsInMultiPlayer = true;
        public bool isLunar, isBoss;
        public float dropOnDeathChance;
        public BuffDef passiveBuffDef;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.ColorIndex.Equipment;

        /// <summary>A body takes an equipment pickup: it becomes the body's equipment.</summary>
        public static void AttemptGrant(ref PickupDef.GrantContext context)
        {
            PickupDef pd = PickupCatalog.GetPickupDef(context.pickup.pickupIndex);
            Inventory inv = context.body ? context.body.inventory : null;
            if (!inv || pd == null || pd.equipmentIndex == EquipmentIndex.None) return;
            inv.SetEquipmentIndex(pd.equipmentIndex);
            context.shouldDestroy = true;
            context.shouldNotify = true;
        }
    }

    public static class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> s_defs = new();
        public static int equipmentCount => s_defs.Count;
        public static IEnumerable<EquipmentDef> allEquipmentDefs => s_defs;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static EquipmentIndex FindEquipmentIndex(string name)
        {
            EquipmentDef d = s_defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            return d ? d.equipmentIndex : EquipmentIndex.None;
        }
        public static EquipmentIndex Register(EquipmentDef def)
        {
            if (!def) return EquipmentIndex.None;
            if (def.equipmentIndex != EquipmentIndex.None && GetEquipmentDef(def.equipmentIndex) == def) return def.equipmentIndex;
            def.equipmentIndex = (EquipmentIndex)s_defs.Count;
            s_defs.Add(def);
            PickupCatalog.RegisterEquipment(def);
            return def.equipmentIndex;
        }
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, Equipment, Interactable, Teleporter, Money, Blood, Unaffordable, Unlockable, LunarCoin, BossItem, Error, EasyDifficulty, NormalDifficulty, HardDifficulty, Tier1ItemDark, Tier2ItemDark, Tier3ItemDark, LunarItemDark, BossItemDark, WIP, Artifact, VoidItem, VoidItemDark, VoidCoin, Count }
    }

    // ------------------------------------------------------------------ buffs
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public Sprite iconSprite;
        public EliteDef eliteDef;
        public bool isElite => eliteDef != null;
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> s_defs = new();
        public static int buffCount => s_defs.Count;
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static BuffIndex FindBuffIndex(string name)
        {
            BuffDef d = s_defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            return d ? d.buffIndex : BuffIndex.None;
        }
        public static BuffIndex Register(BuffDef def)
        {
            if (!def) return BuffIndex.None;
            if (def.buffIndex != BuffIndex.None && GetBuffDef(def.buffIndex) == def) return def.buffIndex;
            def.buffIndex = (BuffIndex)s_defs.Count;
            s_defs.Add(def);
            return def.buffIndex;
        }
    }

    // ------------------------------------------------------------------ pickups
    [Serializable]
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);
        public bool Equals(PickupIndex o) => value == o.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex.none";
    }

    /// <summary>One pickup (an item or equipment), possibly temporary (decays) or rented.</summary>
    [Serializable]
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public bool isRental;
        public bool ignoreArtifactBasedPickupReplacements;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0f; isRental = false; ignoreArtifactBasedPickupReplacements = false; }
        public bool isTempItem => decayValue > 0f;
        public bool isValid => pickupIndex.isValid;
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar, isBoss;

        /// <summary>What a pickup's grant is working on: the body taking it and what should happen to the pickup.</summary>
        public struct GrantContext
        {
            public CharacterBody body;
            public UniquePickup pickup;
            public GenericPickupController controller;
            public bool shouldDestroy;
            public bool shouldNotify;
        }

        /// <summary>Grants this pickup to the context's body (items through ItemDef.AttemptGrant).</summary>
        public void AttemptGrant(ref GrantContext context)
        {
            if (itemIndex != ItemIndex.None) ItemDef.AttemptGrant(ref context);
            else if (equipmentIndex != EquipmentIndex.None) EquipmentDef.AttemptGrant(ref context);
        }
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> s_defs = new();
        private static readonly Dictionary<ItemIndex, PickupIndex> s_byItem = new();
        private static readonly Dictionary<EquipmentIndex, PickupIndex> s_byEquipment = new();
        public static int pickupCount => s_defs.Count;
        public static IEnumerable<PickupDef> allPickups => s_defs;
        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < s_defs.Count ? s_defs[i.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex i) => s_byItem.TryGetValue(i, out var p) ? p : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex i) => s_byEquipment.TryGetValue(i, out var p) ? p : PickupIndex.none;
        public static PickupIndex FindPickupIndex(string internalName)
        {
            PickupDef d = s_defs.FirstOrDefault(x => x.internalName == internalName);
            return d != null ? d.pickupIndex : PickupIndex.none;
        }
        internal static void RegisterItem(ItemDef def)
        {
            var pd = new PickupDef
            {
                pickupIndex = new PickupIndex(s_defs.Count), internalName = "ItemIndex." + def.name, nameToken = def.nameToken,
                itemIndex = def.itemIndex, itemTier = def.tier, isLunar = def.tier == ItemTier.Lunar, isBoss = def.tier == ItemTier.Boss,
            };
            s_defs.Add(pd);
            s_byItem[def.itemIndex] = pd.pickupIndex;
        }
        internal static void RegisterEquipment(EquipmentDef def)
        {
            var pd = new PickupDef
            {
                pickupIndex = new PickupIndex(s_defs.Count), internalName = "EquipmentIndex." + def.name, nameToken = def.nameToken,
                equipmentIndex = def.equipmentIndex, isLunar = def.isLunar, isBoss = def.isBoss,
            };
            s_defs.Add(pd);
            s_byEquipment[def.equipmentIndex] = pd.pickupIndex;
        }
        /// <summary>Items keep the tier they have when the catalog is read (mods set it after creating the def).</summary>
        internal static void RefreshTiers()
        {
            foreach (PickupDef pd in s_defs)
            {
                ItemDef d = ItemCatalog.GetItemDef(pd.itemIndex);
                if (d) { pd.itemTier = d.tier; pd.isLunar = d.tier == ItemTier.Lunar; pd.isBoss = d.tier == ItemTier.Boss; pd.nameToken = d.nameToken; }
            }
        }
    }

    // ------------------------------------------------------------------ artifacts
    public class ArtifactDef : ScriptableObject
    {
        public ArtifactIndex artifactIndex { get; internal set; } = ArtifactIndex.None;
        public string cachedName;
        public string nameToken, descriptionToken;
        public Sprite smallIconSelectedSprite, smallIconDeselectedSprite;
    }

    public static class ArtifactCatalog
    {
        private static readonly List<ArtifactDef> s_defs = new();
        public static int artifactCount => s_defs.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static ArtifactDef FindArtifactDef(string cachedName) =>
            s_defs.FirstOrDefault(x => string.Equals(x.cachedName, cachedName, StringComparison.OrdinalIgnoreCase) || string.Equals(x.name, cachedName, StringComparison.OrdinalIgnoreCase));
        public static ArtifactIndex Register(ArtifactDef def)
        {
            if (!def) return ArtifactIndex.None;
            if (def.artifactIndex != ArtifactIndex.None && GetArtifactDef(def.artifactIndex) == def) return def.artifactIndex;
            def.artifactIndex = (ArtifactIndex)s_defs.Count;
            if (string.IsNullOrEmpty(def.cachedName)) def.cachedName = def.name;
            s_defs.Add(def);
            return def.artifactIndex;
        }
    }

    // ------------------------------------------------------------------ elites
    public class EliteDef : ScriptableObject
    {
        public EliteIndex eliteIndex { get; internal set; } = EliteIndex.None;
        public string modifierToken;
        public EquipmentDef eliteEquipmentDef;
        public Color32 color;
        public int shaderEliteRampIndex = -1;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;
        public bool IsAvailable() => eliteEquipmentDef;
    }

    public static class EliteCatalog
    {
        private static readonly List<EliteDef> s_defs = new();
        public static int eliteCount => s_defs.Count;
        public static IEnumerable<EliteDef> eliteDefs => s_defs;
        public static EliteDef GetEliteDef(EliteIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static EliteDef FindEliteDef(string name) =>
            s_defs.FirstOrDefault(d => string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.name, "ed" + name, StringComparison.OrdinalIgnoreCase));
        public static EliteIndex Register(EliteDef def)
        {
            if (!def) return EliteIndex.None;
            if (def.eliteIndex != EliteIndex.None && GetEliteDef(def.eliteIndex) == def) return def.eliteIndex;
            def.eliteIndex = (EliteIndex)s_defs.Count;
            s_defs.Add(def);
            if (def.eliteEquipmentDef && def.eliteEquipmentDef.passiveBuffDef && !def.eliteEquipmentDef.passiveBuffDef.eliteDef)
                def.eliteEquipmentDef.passiveBuffDef.eliteDef = def;
            return def.eliteIndex;
        }
    }

    // ------------------------------------------------------------------ difficulties
    public class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken, iconPath, descriptionToken, serverTag;
        public readonly Color color;
        public readonly bool countsAsHardMode;
        public Sprite iconSprite;
        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue; this.nameToken = nameToken; this.iconPath = iconPath;
            this.descriptionToken = descriptionToken; this.color = color; this.serverTag = serverTag; this.countsAsHardMode = countsAsHardMode;
        }
        /// <summary>
        /// This stub only returns the iconSprite field and never reads iconPath, so a def built
        /// without an assigned sprite gives null, unlike the game, which loads the sprite from
        /// iconPath on the first call and caches it.
        /// </summary>
        public Sprite GetIconSprite() => iconSprite;
    }

    public static class DifficultyCatalog
    {
        private static readonly List<DifficultyDef> s_defs = new();
        public static int difficultyCount => s_defs.Count;
        public static DifficultyDef GetDifficultyDef(DifficultyIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static DifficultyIndex Register(DifficultyDef def)
        {
            if (def == null) return DifficultyIndex.Invalid;
            int i = s_defs.IndexOf(def);
            if (i >= 0) return (DifficultyIndex)i;
            s_defs.Add(def);
            return (DifficultyIndex)(s_defs.Count - 1);
        }
        /// <summary>Finds by server tag, English name or name token (case-insensitive).</summary>
        public static DifficultyIndex FindDifficultyIndex(string nameOrTag)
        {
            for (int i = 0; i < s_defs.Count; i++)
            {
                DifficultyDef d = s_defs[i];
                if (string.Equals(d.serverTag, nameOrTag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.nameToken, nameOrTag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Language.GetString(d.nameToken, Language.English), nameOrTag, StringComparison.OrdinalIgnoreCase))
                    return (DifficultyIndex)i;
            }
            return int.TryParse(nameOrTag, out int n) && n >= 0 && n < s_defs.Count ? (DifficultyIndex)n : DifficultyIndex.Invalid;
        }
    }

    // ------------------------------------------------------------------ effects
    /// <summary>A resource that becomes available once (catalog init).</summary>
    public class ResourceAvailability
    {
        private event Action _onAvailable;
        public bool available { get; private set; }
        public void MakeAvailable() { if (available) return; available = true; Action a = _onAvailable; _onAvailable = null; a?.Invoke(); }
        public void CallWhenAvailable(Action callback) { if (available) callback(); else _onAvailable += callback; }
    }

    public class EffectDef
    {
        public EffectIndex index = EffectIndex.Invalid;
        public GameObject prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;
        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; prefabName = prefab ? prefab.name : null; prefabEffectComponent = prefab ? prefab.GetComponent<EffectComponent>() : null; prefabVfxAttributes = prefab ? prefab.GetComponent<VFXAttributes>() : null; }
    }

    public static class EffectCatalog
    {
        private static readonly List<EffectDef> s_defs = new();
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static int effectCount => s_defs.Count;
        public static EffectDef GetEffectDef(EffectIndex i) => i >= 0 && (int)i < s_defs.Count ? s_defs[(int)i] : null;
        public static EffectIndex FindEffectIndex(string prefabName)
        {
            for (int i = 0; i < s_defs.Count; i++) if (s_defs[i].prefabName == prefabName) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            if (!prefab) return EffectIndex.Invalid;
            for (int i = 0; i < s_defs.Count; i++) if (s_defs[i].prefab == prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }
        /// <summary>Adds an effect prefab (it needs an EffectComponent). Returns its index.</summary>
        public static EffectIndex Register(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<EffectComponent>()) return EffectIndex.Invalid;
            EffectIndex known = FindEffectIndexFromPrefab(prefab);
            if (known != EffectIndex.Invalid) return known;
            var def = new EffectDef(prefab) { index = (EffectIndex)s_defs.Count };
            s_defs.Add(def);
            return def.index;
        }
    }

    // ------------------------------------------------------------------ scenes, teams, bodies, masters, projectiles
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledStage }

    public class SceneDef : ScriptableObject
    {
        public int sceneDefIndex { get; internal set; } = -1;
        public string cachedName;
        public string nameToken;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public bool isFinalStage;
        public string baseSceneNameOverride;
        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride;
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> s_defs = new();
        public static IEnumerable<SceneDef> allSceneDefs => s_defs;
        public static int sceneDefCount => s_defs.Count;
        /// <summary>The scene of the current (or last) stage.</summary>
        public static SceneDef mostRecentSceneDef { get; internal set; }
        public static SceneDef GetSceneDefFromSceneName(string name) =>
            s_defs.FirstOrDefault(d => string.Equals(d.cachedName, name, StringComparison.OrdinalIgnoreCase));
        public static SceneDef FindSceneDef(string name) => GetSceneDefFromSceneName(name);
        public static void Register(SceneDef def)
        {
            if (!def || s_defs.Contains(def)) return;
            def.sceneDefIndex = s_defs.Count;
            if (string.IsNullOrEmpty(def.cachedName)) def.cachedName = def.name;
            if (string.IsNullOrEmpty(def.name)) def.name = def.cachedName;
            s_defs.Add(def);
        }
    }

    public class TeamDef
    {
        public string nameToken;
        public int softCharacterLimit = 40;
        public float friendlyFireScaling;
        public GameObject levelUpEffect;
    }

    public static class TeamCatalog
    {
        private static readonly TeamDef[] s_defs =
        {
            new TeamDef { nameToken = "TEAM_NEUTRAL_NAME" }, new TeamDef { nameToken = "TEAM_PLAYER_NAME", softCharacterLimit = 20 },
            new TeamDef { nameToken = "TEAM_MONSTER_NAME" }, new TeamDef { nameToken = "TEAM_LUNAR_NAME" }, new TeamDef { nameToken = "TEAM_VOID_NAME" },
        };
        public static TeamDef GetTeamDef(TeamIndex i) => i >= 0 && (int)i < s_defs.Length ? s_defs[(int)i] : null;
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> s_prefabs = new();
        public static int bodyCount => s_prefabs.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => s_prefabs;
        public static GameObject GetBodyPrefab(BodyIndex i) => i >= 0 && (int)i < s_prefabs.Count ? s_prefabs[(int)i] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex i) { GameObject p = GetBodyPrefab(i); return p ? p.GetComponent<CharacterBody>() : null; }
        public static BodyIndex FindBodyIndex(string name)
        {
            for (int i = 0; i < s_prefabs.Count; i++)
                if (string.Equals(s_prefabs[i].name, name, StringComparison.OrdinalIgnoreCase)) return (BodyIndex)i;
            return BodyIndex.None;
        }
        public static GameObject FindBodyPrefab(string name) => GetBodyPrefab(FindBodyIndex(name));
        public static BodyIndex Register(GameObject prefab)
        {
            CharacterBody b = prefab ? prefab.GetComponent<CharacterBody>() : null;
            if (!b) return BodyIndex.None;
            int known = s_prefabs.IndexOf(prefab);
            if (known >= 0) return (BodyIndex)known;
            b.bodyIndex = (BodyIndex)s_prefabs.Count;
            s_prefabs.Add(prefab);
            return b.bodyIndex;
        }
    }

    public static class MasterCatalog
    {
        [Serializable]
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public readonly int i;
            public MasterIndex(int i) { this.i = i < 0 ? -1 : i; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public bool isValid => i >= 0;
            public bool Equals(MasterIndex o) => i == o.i;
            public override bool Equals(object o) => o is MasterIndex m && Equals(m);
            public override int GetHashCode() => i;
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
            public static explicit operator int(MasterIndex m) => m.i;
            public override string ToString() => i.ToString();
        }
        private static readonly List<GameObject> s_prefabs = new();
        public static int masterCount => s_prefabs.Count;
        public static IEnumerable<GameObject> allMasters => s_prefabs;
        public static GameObject GetMasterPrefab(MasterIndex i) => i.i >= 0 && i.i < s_prefabs.Count ? s_prefabs[i.i] : null;
        public static MasterIndex FindMasterIndex(string name)
        {
            for (int i = 0; i < s_prefabs.Count; i++)
                if (string.Equals(s_prefabs[i].name, name, StringComparison.OrdinalIgnoreCase)) return new MasterIndex(i);
            return MasterIndex.none;
        }
        public static GameObject FindMasterPrefab(string name) => GetMasterPrefab(FindMasterIndex(name));
        /// <summary>The first master prefab whose body prefab is the given body.</summary>
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex body)
        {
            for (int i = 0; i < s_prefabs.Count; i++)
            {
                CharacterMaster m = s_prefabs[i].GetComponent<CharacterMaster>();
                CharacterBody b = m && m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
                if (b && b.bodyIndex == body && !s_prefabs[i].GetComponent<PlayerCharacterMasterController>()) return new MasterIndex(i);
            }
            return MasterIndex.none;
        }
        public static MasterIndex Register(GameObject prefab)
        {
            CharacterMaster m = prefab ? prefab.GetComponent<CharacterMaster>() : null;
            if (!m) return MasterIndex.none;
            int known = s_prefabs.IndexOf(prefab);
            if (known >= 0) return new MasterIndex(known);
            m.masterIndex = new MasterIndex(s_prefabs.Count);
            s_prefabs.Add(prefab);
            return m.masterIndex;
        }
    }

    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> s_prefabs = new();
        public static int projectileCount => s_prefabs.Count;
        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < s_prefabs.Count ? s_prefabs[index] : null;
        public static int FindProjectileIndex(string name) => s_prefabs.FindIndex(p => p && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
        public static int GetProjectileIndex(GameObject prefab) => s_prefabs.IndexOf(prefab);
        public static int Register(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<Projectile.ProjectileController>()) return -1;
            int known = s_prefabs.IndexOf(prefab);
            if (known >= 0) return known;
            s_prefabs.Add(prefab);
            return s_prefabs.Count - 1;
        }
    }

    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public string endingTextToken;
        public bool isWin;
        public uint lunarCoinReward;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public bool isCombatSkill = true;
        public float baseRechargeInterval = 1f;
        public int skillIndex { get; internal set; } = -1;
    }

    public static class SkillCatalog
    {
        private static readonly List<SkillDef> s_defs = new();
        public static int skillCount => s_defs.Count;
        public static IEnumerable<SkillDef> allSkillDefs => s_defs;
        public static SkillDef GetSkillDef(int i) => i >= 0 && i < s_defs.Count ? s_defs[i] : null;
        public static void Register(SkillDef def)
        {
            if (!def || s_defs.Contains(def)) return;
            def.skillIndex = s_defs.Count;
            s_defs.Add(def);
        }
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>A set of content (the game's own or a mod's) for the catalogs.</summary>
    public class ContentPack
    {
        public string identifier;
        public readonly List<ItemDef> itemDefs = new();
        public readonly List<EquipmentDef> equipmentDefs = new();
        public readonly List<BuffDef> buffDefs = new();
        public readonly List<ArtifactDef> artifactDefs = new();
        public readonly List<EliteDef> eliteDefs = new();
        public readonly List<GameObject> effectPrefabs = new();
        public readonly List<GameObject> projectilePrefabs = new();
        public readonly List<GameObject> bodyPrefabs = new();
        public readonly List<GameObject> masterPrefabs = new();
        public readonly List<ItemRelationshipProvider> itemRelationshipProviders = new();
        public readonly List<SkillDef> skillDefs = new();
        public readonly List<SceneDef> sceneDefs = new();
        public readonly List<GameEndingDef> gameEndingDefs = new();
    }

    /// <summary>Collects content packs and puts them into the catalogs when the game loads its content.</summary>
    public static class ContentManager
    {
        private static readonly List<ContentPack> s_packs = new();
        public static bool loaded { get; private set; }
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => s_packs;
        public static event Action onContentPacksAssigned;

        /// <summary>Adds a pack; after the load its content goes into the catalogs at once.</summary>
        public static void AddContentPack(ContentPack pack)
        {
            if (pack == null || s_packs.Contains(pack)) return;
            s_packs.Add(pack);
            if (loaded) Apply(pack);
        }

        /// <summary>The game's own pack goes first.</summary>
        internal static void AddGameContentPack(ContentPack pack)
        {
            if (pack == null || s_packs.Contains(pack)) return;
            s_packs.Insert(0, pack);
            if (loaded) Apply(pack);
        }

        /// <summary>The game's content load: the game's own pack first, then every mod pack, into the catalogs.</summary>
        public static void LoadContent()
        {
            GameContent.EnsureBuilt();
            foreach (ContentPack p in s_packs.ToArray()) Apply(p);
            PickupCatalog.RefreshTiers();
            if (!loaded)
            {
                loaded = true;
                EffectCatalog.availability.MakeAvailable();
                onContentPacksAssigned?.Invoke();
                RoR2Application.MarkLoaded();
            }
        }

        /// <summary>Puts a pack's content into the catalogs (content already there is kept as is).</summary>
        public static void Apply(ContentPack p)
        {
            foreach (BuffDef d in p.buffDefs) BuffCatalog.Register(d);
            foreach (ItemDef d in p.itemDefs) ItemCatalog.Register(d);
            foreach (EquipmentDef d in p.equipmentDefs) EquipmentCatalog.Register(d);
            foreach (EliteDef d in p.eliteDefs) EliteCatalog.Register(d);
            foreach (ArtifactDef d in p.artifactDefs) ArtifactCatalog.Register(d);
            foreach (ItemRelationshipProvider d in p.itemRelationshipProviders) ItemCatalog.RegisterRelationshipProvider(d);
            foreach (GameObject g in p.effectPrefabs) EffectCatalog.Register(g);
            foreach (GameObject g in p.projectilePrefabs) ProjectileCatalog.Register(g);
            foreach (GameObject g in p.bodyPrefabs) BodyCatalog.Register(g);
            foreach (GameObject g in p.masterPrefabs) MasterCatalog.Register(g);
            foreach (SkillDef d in p.skillDefs) SkillCatalog.Register(d);
            foreach (SceneDef d in p.sceneDefs) SceneCatalog.Register(d);
            if (loaded) PickupCatalog.RefreshTiers();
        }
    }
}
