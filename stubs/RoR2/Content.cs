// Stand-in for the game's own content (RoR2, RoR2Content, DLC1Content, DLC2Content): the items,
// equipment, buffs, elites, artifacts, difficulties, effects, projectiles, characters, spawn cards,
// drop tables and scenes the game ships, put into the catalogs, the legacy resource table and the
// asset addresses the plugin loads; and the building of a stage's scene (node grid, directors,
// interactables, teleporter, players' bodies).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;

namespace RoR2
{
    /// <summary>
    /// Lazily builds the game's items, equipment, buffs, elites, artifacts, endings, skills,
    /// effects, projectiles, characters, spawn cards, drop tables and scenes the first time any of
    /// these content classes is touched, adding them to one content pack, the legacy resource table
    /// and the asset addresses. BuildScene then lays out a stage in code: a flat ground box, grid
    /// node graphs, a scene director with a fixed set of interactables and monster cards, and on
    /// ordinary stages a teleporter with its boss director. Last, it spawns each player's body. In
    /// the game, these fields are filled when its content pack loads and stages are authored
    /// scenes, not built by a static constructor and code.
    /// </summary>
    public static class RoR2Content
    {
        public static class Items
        {
            static Items() { GameContent.EnsureBuilt(); }
            public static ItemDef BoostHp, BoostDamage, ExtraLife, ExtraLifeConsumed, Mushroom, Firework, BonusGoldPackOnKill;
            public static ItemDef Syringe, Hoof, Bear, Crowbar, BleedOnHit, PersonalShield, HealWhileSafe, CritGlasses, ScrapWhite, Missile, Feather, Infusion, Behemoth, Knurl, LunarDagger, Pearl;
            public static ItemDef UnstableTransmitter, WarBonds, RunicLens;
        }
        public static class Equipment
        {
            static Equipment() { GameContent.EnsureBuilt(); }
            public static EquipmentDef Fruit, CritOnUse, AffixRed, AffixBlue, AffixWhite, AffixPoison, AffixHaunted, AffixLunar;
        }
        public static class Buffs
        {
            static Buffs() { GameContent.EnsureBuilt(); }
            public static BuffDef HiddenInvincibility, Immune, BrotherThroneShield, DeathMark, Warbanner, FullCrit;
            public static BuffDef AffixRed, AffixBlue, AffixWhite, AffixPoison, AffixHaunted, AffixLunar;
        }
        public static class Elites
        {
            static Elites() { GameContent.EnsureBuilt(); }
            public static EliteDef Fire, FireHonor, Lightning, Ice, Poison, Haunted, Lunar;
        }
        public static class Artifacts
        {
            static Artifacts() { GameContent.EnsureBuilt(); }
            public static ArtifactDef Swarms, EliteOnly, Sacrifice, Command, Glass;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            static Items() { GameContent.EnsureBuilt(); }
            public static ItemDef ExtraLifeVoid, ExtraLifeVoidConsumed, CritGlassesVoid, MushroomVoid, BleedOnHitVoid;
        }
        public static class Buffs
        {
            static Buffs() { GameContent.EnsureBuilt(); }
            public static BuffDef MushroomVoidActive, Fracture, EliteEarth;
        }
        public static class Elites
        {
            static Elites() { GameContent.EnsureBuilt(); }
            public static EliteDef Earth;
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            static Buffs() { GameContent.EnsureBuilt(); }
            public static BuffDef SojournVehicle, HiddenRejectAllDamage;
        }
    }

    /// <summary>On death, a body with a death state enters it (the state ends the body); others just go away.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        /// <summary>The death state's type (assembly-qualified name): a type, not a delegate, so clones keep it.</summary>
        public string deathState;
        /// <summary>
        /// Returns whether a death state was entered, so the caller can remove the body itself
        /// otherwise; the game's OnDeath returns nothing.
        /// </summary>
        public bool OnDeath()
        {
            if (string.IsNullOrEmpty(deathState)) return false;
            EntityStateMachine esm = deathStateMachine ? deathStateMachine : GetComponent<EntityStateMachine>();
            if (!esm) return false;
            esm.SetState((EntityStates.EntityState)Activator.CreateInstance(Type.GetType(deathState, true)));
            return true;
        }
    }

    /// <summary>A purchasable that summons a minion for the buyer (broken drones).</summary>
    public class SummonMasterBehavior : MonoBehaviour
    {
        public GameObject masterPrefab;
        private void Start()
        {
            PurchaseInteraction pi = GetComponent<PurchaseInteraction>();
            if (pi) pi.onPurchase.AddListener(OnPurchase);
        }
        private void OnPurchase(Interactor activator)
        {
            CharacterBody buyer = activator ? activator.GetComponent<CharacterBody>() : null;
            CharacterMaster m = CharacterMaster.Summon(masterPrefab, transform.position, buyer && buyer.teamComponent ? buyer.teamComponent.teamIndex : TeamIndex.Player);
            if (m && buyer && buyer.master && m.minionOwnership) m.minionOwnership.SetOwner(buyer.master);
            Destroy(gameObject);
        }
    }

    /// <summary>Builds the game's content and its stage scenes.</summary>
    public static class GameContent
    {
        private static bool s_built;
        private static GameObject s_root;
        private static readonly ContentPack s_pack = new ContentPack { identifier = "RoR2.BaseContent" };
        private static readonly Dictionary<string, CharacterSpawnCard> s_cards = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<(string body, int cost, int weight, bool champion)> s_monsters = new();
        private static InteractableSpawnCard s_chest1, s_lunarChest, s_voidChest, s_brokenDrone, s_colossusPortal;

        public static ItemRelationshipType ContagiousItem { get; private set; }
        public static GameEndingDef MainEnding { get; private set; }
        public static GameEndingDef StandardLoss { get; private set; }
        public static GameEndingDef ObliterationEnding { get; private set; }
        /// <summary>The ghost blades item (a later expansion's) and its blade projectile.</summary>
        public static ItemDef GhostBlades { get; private set; }
        public static GameObject GhostBladeProjectile { get; private set; }
        public static ContentPack pack => s_pack;

        public static void EnsureBuilt()
        {
            if (s_built) return;
            s_built = true;
            s_root = new GameObject("GamePrefabs");
            s_root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            s_root.hideFlags = HideFlags.HideAndDontSave;
            Build();
            ContentManager.AddGameContentPack(s_pack);
        }

        // ---------------------------------------------------------- helpers
        private static void Lang(string token, string en) => Language.SetString(Language.English, token, en);
        private static string Token(string kind, string name) => (kind + "_" + name).ToUpperInvariant();

        private static ItemDef Item(string name, ItemTier tier, string en, params ItemTag[] tags)
        {
            ItemDef d = ScriptableObject.CreateInstance<ItemDef>();
            d.name = name;
            d.tier = tier;
            d.tags = tags;
            d.hidden = tier == ItemTier.NoTier;
            d.canRemove = tier != ItemTier.NoTier;
            // Only the name token gets an English string here; the pickup, description and lore
            // tokens are left without text, whereas the game's language files supply all of them.
            d.nameToken = Token("ITEM", name + "_NAME"); d.pickupToken = Token("ITEM", name + "_PICKUP"); d.descriptionToken = Token("ITEM", name + "_DESC"); d.loreToken = Token("ITEM", name + "_LORE");
            Lang(d.nameToken, en);
            s_pack.itemDefs.Add(d);
            return d;
        }

        private static EquipmentDef Equip(string name, string en, float cooldown, bool canDrop = true, BuffDef passive = null, bool lunar = false)
        {
            EquipmentDef d = ScriptableObject.CreateInstance<EquipmentDef>();
            d.name = name; d.cooldown = cooldown; d.canDrop = canDrop; d.passiveBuffDef = passive; d.isLunar = lunar;
            d.colorIndex = lunar ? ColorCatalog.ColorIndex.LunarItem : ColorCatalog.ColorIndex.Equipment;
            d.nameToken = Token("EQUIPMENT", name + "_NAME"); d.pickupToken = Token("EQUIPMENT", name + "_PICKUP"); d.descriptionToken = Token("EQUIPMENT", name + "_DESC");
            Lang(d.nameToken, en);
            s_pack.equipmentDefs.Add(d);
            return d;
        }

        private static BuffDef Buff(string name, bool debuff = false, bool stack = false, bool hidden = false)
        {
            BuffDef d = ScriptableObject.CreateInstance<BuffDef>();
            d.name = name; d.isDebuff = debuff; d.canStack = stack; d.isHidden = hidden;
            s_pack.buffDefs.Add(d);
            return d;
        }

        private static EliteDef Elite(string name, string modifierEn, EquipmentDef equip, float hp, float dmg, Color32 color)
        {
            EliteDef d = ScriptableObject.CreateInstance<EliteDef>();
            d.name = name; d.eliteEquipmentDef = equip; d.healthBoostCoefficient = hp; d.damageBoostCoefficient = dmg; d.color = color;
            d.modifierToken = Token("ELITE_MODIFIER", name.Substring(2));
            Lang(d.modifierToken, modifierEn);
            if (equip && equip.passiveBuffDef) equip.passiveBuffDef.eliteDef = d;
            s_pack.eliteDefs.Add(d);
            return d;
        }

        private static ArtifactDef Artifact(string name, string en)
        {
            ArtifactDef d = ScriptableObject.CreateInstance<ArtifactDef>();
            d.name = name; d.cachedName = name;
            d.nameToken = Token("ARTIFACT", name + "_NAME"); d.descriptionToken = Token("ARTIFACT", name + "_DESC");
            Lang(d.nameToken, en);
            s_pack.artifactDefs.Add(d);
            return d;
        }

        /// <summary>A prefab: a child of the inactive prefab root (its behaviours wake only in copies).</summary>
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            return go;
        }
        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Effect(string name, float duration = 1f, params string[] addresses)
        {
            GameObject go = Prefab(name);
            go.AddComponent<EffectComponent>();
            go.AddComponent<VFXAttributes>();
            go.AddComponent<DestroyOnTimer>().duration = duration;
            s_pack.effectPrefabs.Add(go);
            LegacyResourcesAPI.Register("Prefabs/Effects/" + name, go);
            foreach (string a in addresses) Addressables.Register(a, go);
            return go;
        }

        private static GameObject ProjectilePrefab(string name, bool homing, float speed, params string[] addresses)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamFilter>();
            ProjectileController pc = go.AddComponent<ProjectileController>();
            pc.speed = speed;
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileTargetComponent>();
            if (homing) { go.AddComponent<ProjectileSphereTargetFinder>(); go.AddComponent<ProjectileSteerTowardTarget>(); }
            s_pack.projectilePrefabs.Add(go);
            LegacyResourcesAPI.Register("Prefabs/Projectiles/" + name, go);
            foreach (string a in addresses) Addressables.Register(a, go);
            return go;
        }

        private static GameObject Model(string name, params string[] addresses)
        {
            GameObject go = Prefab(name);
            GameObject mdl = Child(go, "mdl" + name);
            mdl.AddComponent<BoxCollider>();
            mdl.AddComponent<MeshRenderer>();
            LegacyResourcesAPI.Register("Prefabs/PickupModels/" + name, go);
            foreach (string a in addresses) Addressables.Register(a, go);
            return go;
        }

        private static GameObject BodyPrefab(string name, string en, float hp, float lvlHp, float dmg, float lvlDmg, float armor, float speed,
            bool champion = false, bool flying = false, HullClassification hull = HullClassification.Human, Func<EntityStates.EntityState> deathState = null)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            CharacterBody b = go.AddComponent<CharacterBody>();
            b.baseNameToken = Token("BODY", name.Replace("Body", "") + "_NAME");
            Lang(b.baseNameToken, en);
            b.baseMaxHealth = hp; b.levelMaxHealth = lvlHp; b.baseDamage = dmg; b.levelDamage = lvlDmg; b.baseArmor = armor; b.baseMoveSpeed = speed;
            b.baseRegen = champion ? 0f : 1f; b.levelRegen = champion ? 0f : 0.2f;
            b.isChampion = champion; b.isFlying = flying; b.hullClassification = hull; b.radius = hull == HullClassification.Human ? 1f : hull == HullClassification.Golem ? 2f : 4f;
            // Every body's portrait is a blank 2×2 texture named after the body, not the game's
            // art.
            b.portraitIcon = new Texture2D(2, 2) { name = "tex" + name + "Icon" };
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<Interactor>();
            go.AddComponent<EquipmentSlot>();
            go.AddComponent<DeathRewards>();
            go.AddComponent<BoxCollider>();
            EntityStateMachine esm = go.AddComponent<EntityStateMachine>();
            GameObject model = Child(go, "mdl" + name.Replace("Body", ""));
            ChildLocator cl = model.AddComponent<ChildLocator>();
            Child(model, "Muzzle"); Child(model, "Center");
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            CharacterDeathBehavior death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = esm; death.deathState = deathState?.Invoke().GetType().AssemblyQualifiedName;
            s_pack.bodyPrefabs.Add(go);
            return go;
        }

        private static GameObject MasterPrefab(string name, GameObject body, bool player)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            CharacterMaster m = go.AddComponent<CharacterMaster>();
            m.bodyPrefab = body;
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            else go.AddComponent<BaseAI>();
            s_pack.masterPrefabs.Add(go);
            return go;
        }

        private static void Monster(string bodyName, string en, float hp, float lvlHp, float dmg, float lvlDmg, float armor, int cost, int weight,
            bool champion = false, bool flying = false, HullClassification hull = HullClassification.Human, Func<EntityStates.EntityState> deathState = null)
        {
            GameObject body = BodyPrefab(bodyName, en, hp, lvlHp, dmg, lvlDmg, armor, 7f, champion, flying, hull, deathState);
            GameObject master = MasterPrefab(bodyName.Replace("Body", "Master"), body, false);
            CharacterSpawnCard card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + bodyName.Replace("Body", "");
            card.prefab = master; card.directorCreditCost = cost; card.hullSize = hull;
            card.nodeGraphType = flying ? MapNodeGroup.GraphType.Air : MapNodeGroup.GraphType.Ground;
            s_cards[bodyName] = card;
            if (weight > 0) s_monsters.Add((bodyName, cost, weight, champion));
        }

        private static InteractableSpawnCard Interactable(string cardName, GameObject prefab, int cost, params string[] addresses)
        {
            InteractableSpawnCard card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = cardName; card.prefab = prefab; card.directorCreditCost = cost;
            LegacyResourcesAPI.Register("SpawnCards/InteractableSpawnCard/" + cardName, card);
            foreach (string a in addresses) Addressables.Register(a, card);
            return card;
        }

        private static GameObject Chest(string name, CostTypeIndex costType, int cost, PickupDropTable table)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            PurchaseInteraction pi = go.AddComponent<PurchaseInteraction>();
            pi.costType = costType; pi.cost = cost;
            pi.displayNameToken = Token("CHEST", name + "_NAME"); pi.contextToken = Token("CHEST", name + "_CONTEXT");
            ChestBehavior cb = go.AddComponent<ChestBehavior>();
            cb.dropTable = table;
            return go;
        }

        private static BasicPickupDropTable DropTable(string name, float t1, float t2, float t3, params string[] addresses)
        {
            BasicPickupDropTable d = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            d.name = name; d.tier1Weight = t1; d.tier2Weight = t2; d.tier3Weight = t3;
            foreach (string a in addresses) Addressables.Register(a, d);
            return d;
        }

        private static SceneDef Scene(string name, string en, SceneType type, int stageOrder)
        {
            SceneDef d = ScriptableObject.CreateInstance<SceneDef>();
            d.name = name; d.cachedName = name; d.sceneType = type; d.stageOrder = stageOrder;
            d.nameToken = Token("MAP", name + "_TITLE");
            Lang(d.nameToken, en);
            s_pack.sceneDefs.Add(d);
            return d;
        }

        private static GameObject Portal(string name, string destination)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            SceneExitController exit = go.AddComponent<SceneExitController>();
            exit.useRunNextStageScene = destination == null;
            exit.destinationScene = destination == null ? null : s_pack.sceneDefs.FirstOrDefault(s => s.cachedName == destination);
            return go;
        }

        private static Texture2D Ramp(string name, params string[] addresses)
        {
            var t = new Texture2D(256, 8) { name = name };
            foreach (string a in addresses) Addressables.Register(a, t);
            return t;
        }
        private static Sprite Icon(string name, params string[] addresses)
        {
            var t = new Texture2D(128, 128) { name = name };
            Sprite s = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            s.name = name;
            foreach (string a in addresses) Addressables.Register(a, s);
            return s;
        }

        // ---------------------------------------------------------- the game's content
        private static void Build()
        {
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", new Shader("Hopoo Games/Deferred/Standard") { name = "HGStandard" });

            // difficulties
            foreach (var (token, en, scale, tag, color) in new[] { ("DIFFICULTY_EASY_NAME", "Drizzle", 1f, "ez", new Color(0.6f, 0.8f, 0.9f)), ("DIFFICULTY_NORMAL_NAME", "Rainstorm", 2f, "rs", new Color(0.9f, 0.8f, 0.4f)), ("DIFFICULTY_HARD_NAME", "Monsoon", 3f, "mn", new Color(0.9f, 0.4f, 0.3f)) })
            {
                Lang(token, en);
                DifficultyCatalog.Register(new DifficultyDef(scale, token, "", token.Replace("_NAME", "_DESCRIPTION"), color, tag, scale >= 3f));
            }

            // buffs
            var rb = typeof(RoR2Content.Buffs);
            RoR2Content.Buffs.HiddenInvincibility = Buff("HiddenInvincibility", hidden: true);
            RoR2Content.Buffs.Immune = Buff("Immune");
            RoR2Content.Buffs.BrotherThroneShield = Buff("BrotherThroneShield");
            RoR2Content.Buffs.DeathMark = Buff("DeathMark", debuff: true);
            RoR2Content.Buffs.Warbanner = Buff("Warbanner");
            RoR2Content.Buffs.FullCrit = Buff("FullCrit");
            RoR2Content.Buffs.AffixRed = Buff("AffixRed"); RoR2Content.Buffs.AffixBlue = Buff("AffixBlue"); RoR2Content.Buffs.AffixWhite = Buff("AffixWhite");
            RoR2Content.Buffs.AffixPoison = Buff("AffixPoison"); RoR2Content.Buffs.AffixHaunted = Buff("AffixHaunted"); RoR2Content.Buffs.AffixLunar = Buff("AffixLunar");
            DLC1Content.Buffs.MushroomVoidActive = Buff("MushroomVoidActive");
            DLC1Content.Buffs.Fracture = Buff("bdFracture", debuff: true);
            DLC1Content.Buffs.Fracture.iconSprite = Icon("texBuffFractureIcon");
            Addressables.Register("RoR2/DLC1/BleedOnHitVoid/bdFracture.asset", DLC1Content.Buffs.Fracture);
            DLC1Content.Buffs.EliteEarth = Buff("EliteEarth");
            DLC2Content.Buffs.SojournVehicle = Buff("SojournVehicle", hidden: true);
            DLC2Content.Buffs.HiddenRejectAllDamage = Buff("HiddenRejectAllDamage", hidden: true);

            // items
            RoR2Content.Items.BoostHp = Item("BoostHp", ItemTier.NoTier, "Health boost");
            RoR2Content.Items.BoostDamage = Item("BoostDamage", ItemTier.NoTier, "Damage boost");
            RoR2Content.Items.ExtraLifeConsumed = Item("ExtraLifeConsumed", ItemTier.NoTier, "Dio's Best Friend (Consumed)");
            DLC1Content.Items.ExtraLifeVoidConsumed = Item("ExtraLifeVoidConsumed", ItemTier.NoTier, "Pluripotent Larva (Consumed)");
            RoR2Content.Items.Syringe = Item("Syringe", ItemTier.Tier1, "Soldier's Syringe", ItemTag.Damage);
            RoR2Content.Items.Hoof = Item("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", ItemTag.Utility);
            RoR2Content.Items.Bear = Item("Bear", ItemTier.Tier1, "Tougher Times", ItemTag.Utility);
            RoR2Content.Items.Crowbar = Item("Crowbar", ItemTier.Tier1, "Crowbar", ItemTag.Damage);
            RoR2Content.Items.BleedOnHit = Item("BleedOnHit", ItemTier.Tier1, "Tri-Tip Dagger", ItemTag.Damage);
            RoR2Content.Items.Mushroom = Item("Mushroom", ItemTier.Tier1, "Bustling Fungus", ItemTag.Healing);
            RoR2Content.Items.Firework = Item("Firework", ItemTier.Tier1, "Bundle of Fireworks", ItemTag.Damage, ItemTag.InteractableRelated);
            RoR2Content.Items.PersonalShield = Item("PersonalShield", ItemTier.Tier1, "Personal Shield Generator", ItemTag.Utility);
            RoR2Content.Items.HealWhileSafe = Item("HealWhileSafe", ItemTier.Tier1, "Cautious Slug", ItemTag.Healing);
            RoR2Content.Items.CritGlasses = Item("CritGlasses", ItemTier.Tier1, "Lens-Maker's Glasses", ItemTag.Damage);
            RoR2Content.Items.ScrapWhite = Item("ScrapWhite", ItemTier.Tier1, "Item Scrap, White", ItemTag.Scrap);
            RoR2Content.Items.BonusGoldPackOnKill = Item("BonusGoldPackOnKill", ItemTier.Tier2, "Ghor's Tome", ItemTag.Utility, ItemTag.OnKillEffect);
            RoR2Content.Items.Missile = Item("Missile", ItemTier.Tier2, "AtG Missile Mk. 1", ItemTag.Damage);
            RoR2Content.Items.Feather = Item("Feather", ItemTier.Tier2, "Hopoo Feather", ItemTag.Utility);
            RoR2Content.Items.Infusion = Item("Infusion", ItemTier.Tier2, "Infusion", ItemTag.Healing, ItemTag.OnKillEffect);
            RoR2Content.Items.UnstableTransmitter = Item("UnstableTransmitter", ItemTier.Tier2, "Unstable Transmitter", ItemTag.Utility);
            RoR2Content.Items.WarBonds = Item("WarBonds", ItemTier.Tier2, "War Bonds", ItemTag.Utility);
            RoR2Content.Items.RunicLens = Item("RunicLens", ItemTier.Tier3, "Runic Lens", ItemTag.Damage);
            RoR2Content.Items.ExtraLife = Item("ExtraLife", ItemTier.Tier3, "Dio's Best Friend", ItemTag.Healing);
            RoR2Content.Items.Behemoth = Item("Behemoth", ItemTier.Tier3, "Brilliant Behemoth", ItemTag.Damage);
            RoR2Content.Items.Knurl = Item("Knurl", ItemTier.Boss, "Titanic Knurl", ItemTag.Healing);
            RoR2Content.Items.Pearl = Item("Pearl", ItemTier.Boss, "Pearl", ItemTag.Utility);
            RoR2Content.Items.LunarDagger = Item("LunarDagger", ItemTier.Lunar, "Shaped Glass", ItemTag.Damage);
            DLC1Content.Items.CritGlassesVoid = Item("CritGlassesVoid", ItemTier.VoidTier1, "Lost Seer's Lenses", ItemTag.Damage);
            DLC1Content.Items.MushroomVoid = Item("MushroomVoid", ItemTier.VoidTier1, "Weeping Fungus", ItemTag.Healing);
            DLC1Content.Items.BleedOnHitVoid = Item("BleedOnHitVoid", ItemTier.VoidTier1, "Needletick", ItemTag.Damage);
            DLC1Content.Items.ExtraLifeVoid = Item("ExtraLifeVoid", ItemTier.VoidTier3, "Pluripotent Larva", ItemTag.Utility);
            GhostBlades = Item("GhostBlades", ItemTier.NoTier, "Ghost Blades", ItemTag.Damage);
            ContagiousItem = ScriptableObject.CreateInstance<ItemRelationshipType>();
            ContagiousItem.name = "ContagiousItem";
            Addressables.Register("RoR2/DLC1/Common/ContagiousItem.asset", ContagiousItem);
            ItemRelationshipProvider voidPairs = ScriptableObject.CreateInstance<ItemRelationshipProvider>();
            voidPairs.name = "ItemRelationshipProvider.Contagion";
            voidPairs.relationshipType = ContagiousItem;
            voidPairs.relationships = new[]
            {
                new ItemDef.Pair { itemDef1 = RoR2Content.Items.CritGlasses, itemDef2 = DLC1Content.Items.CritGlassesVoid },
                new ItemDef.Pair { itemDef1 = RoR2Content.Items.Mushroom, itemDef2 = DLC1Content.Items.MushroomVoid },
                new ItemDef.Pair { itemDef1 = RoR2Content.Items.BleedOnHit, itemDef2 = DLC1Content.Items.BleedOnHitVoid },
                new ItemDef.Pair { itemDef1 = RoR2Content.Items.ExtraLife, itemDef2 = DLC1Content.Items.ExtraLifeVoid },
            };
            s_pack.itemRelationshipProviders.Add(voidPairs);

            // equipment and elites
            RoR2Content.Equipment.Fruit = Equip("Fruit", "Foreign Fruit", 45f);
            RoR2Content.Equipment.CritOnUse = Equip("CritOnUse", "Ocular HUD", 60f);
            RoR2Content.Equipment.AffixRed = Equip("AffixRed", "Ifrit's Distinction", 0f, false, RoR2Content.Buffs.AffixRed);
            RoR2Content.Equipment.AffixBlue = Equip("AffixBlue", "Silence Between Two Strikes", 0f, false, RoR2Content.Buffs.AffixBlue);
            RoR2Content.Equipment.AffixWhite = Equip("AffixWhite", "Her Biting Embrace", 0f, false, RoR2Content.Buffs.AffixWhite);
            RoR2Content.Equipment.AffixPoison = Equip("AffixPoison", "N'kuhana's Retort", 0f, false, RoR2Content.Buffs.AffixPoison);
            RoR2Content.Equipment.AffixHaunted = Equip("AffixHaunted", "Spectral Circlet", 0f, false, RoR2Content.Buffs.AffixHaunted);
            RoR2Content.Equipment.AffixLunar = Equip("AffixLunar", "Shared Design", 0f, false, RoR2Content.Buffs.AffixLunar, true);
            EquipmentDef affixEarth = Equip("EliteEarthEquipment", "His Reassurance", 0f, false, DLC1Content.Buffs.EliteEarth);
            EquipmentDef eliteYellow = Equip("EliteYellowEquipment", "Frenzied aspect", 0f, false);
            Addressables.Register("RoR2/Junk/EliteYellow/EliteYellowEquipment.asset", eliteYellow);
            BuffDef echoBuff = Buff("EliteEcho");
            EquipmentDef affixEcho = Equip("EliteEchoEquipment", "Echo aspect", 0f, false, echoBuff);

            RoR2Content.Elites.Fire = Elite("edFire", "Blazing {0}", RoR2Content.Equipment.AffixRed, 4f, 2f, new Color32(230, 100, 40, 255));
            RoR2Content.Elites.FireHonor = Elite("edFireHonor", "Blazing {0}", RoR2Content.Equipment.AffixRed, 2.5f, 1.5f, new Color32(230, 100, 40, 255));
            RoR2Content.Elites.Ice = Elite("edIce", "Glacial {0}", RoR2Content.Equipment.AffixWhite, 4f, 2f, new Color32(200, 230, 255, 255));
            RoR2Content.Elites.Lightning = Elite("edLightning", "Overloading {0}", RoR2Content.Equipment.AffixBlue, 4f, 2f, new Color32(60, 120, 255, 255));
            DLC1Content.Elites.Earth = Elite("edEarth", "Mending {0}", affixEarth, 4f, 2f, new Color32(120, 200, 80, 255));
            RoR2Content.Elites.Poison = Elite("edPoison", "Malachite {0}", RoR2Content.Equipment.AffixPoison, 18f, 6f, new Color32(40, 160, 120, 255));
            RoR2Content.Elites.Haunted = Elite("edHaunted", "Celestine {0}", RoR2Content.Equipment.AffixHaunted, 18f, 6f, new Color32(150, 220, 230, 255));
            RoR2Content.Elites.Lunar = Elite("edLunar", "Perfected {0}", RoR2Content.Equipment.AffixLunar, 2f, 2f, new Color32(80, 120, 230, 255));
            EliteDef echo = Elite("edEcho", "Echo {0}", affixEcho, 18f, 6f, new Color32(40, 40, 40, 255));
            Addressables.Register("RoR2/Base/EliteFire/edFire.asset", RoR2Content.Elites.Fire);
            Addressables.Register("RoR2/Base/EliteFire/edFireHonor.asset", RoR2Content.Elites.FireHonor);
            Addressables.Register("RoR2/Base/EliteIce/edIce.asset", RoR2Content.Elites.Ice);
            Addressables.Register("RoR2/Base/EliteLightning/edLightning.asset", RoR2Content.Elites.Lightning);
            Addressables.Register("RoR2/DLC1/EliteEarth/edEarth.asset", DLC1Content.Elites.Earth);
            Addressables.Register("RoR2/Base/ElitePoison/edPoison.asset", RoR2Content.Elites.Poison);
            Addressables.Register("RoR2/Junk/edEcho.asset", echo);

            // artifacts and endings
            RoR2Content.Artifacts.Swarms = Artifact("Swarms", "Artifact of Swarms");
            RoR2Content.Artifacts.EliteOnly = Artifact("EliteOnly", "Artifact of Honor");
            RoR2Content.Artifacts.Sacrifice = Artifact("Sacrifice", "Artifact of Sacrifice");
            RoR2Content.Artifacts.Command = Artifact("Command", "Artifact of Command");
            RoR2Content.Artifacts.Glass = Artifact("Glass", "Artifact of Glass");
            MainEnding = ScriptableObject.CreateInstance<GameEndingDef>(); MainEnding.name = MainEnding.cachedName = "MainEnding"; MainEnding.isWin = true;
            StandardLoss = ScriptableObject.CreateInstance<GameEndingDef>(); StandardLoss.name = StandardLoss.cachedName = "StandardLoss";
            ObliterationEnding = ScriptableObject.CreateInstance<GameEndingDef>(); ObliterationEnding.name = ObliterationEnding.cachedName = "ObliterationEnding";

            // skills
            foreach (var (n, combat) in new[] { ("CommandoBodyFirePistol", true), ("CommandoBodyRoll", false), ("EngiBodyPlaceBubbleShield", true), ("TreebotBodySonicBoom", true), ("FireHook", true), ("RailgunnerBodyScopeLight", true), ("RailgunnerBodyScopeHeavy", true) })
            {
                SkillDef s = ScriptableObject.CreateInstance<SkillDef>();
                s.name = n; s.skillName = n; s.isCombatSkill = combat;
                s_pack.skillDefs.Add(s);
            }

            // effects
            foreach (string n in new[] { "TeleportOutBoom", "MedkitHealEffect", "HippoRezEffect", "CoinEmitter", "CritGlassesVoidExecuteEffect", "BladeComboSwingEffect", "ExplodeOnDeathVoidExplosionEffect" })
                Effect(n);
            GameObject shrine = Effect("ShrineUseEffect", 1f);
            shrine.GetComponent<EffectComponent>().soundName = "Play_UI_shrineActivate";
            Child(shrine, "Sound").AddComponent<AkEvent>();
            Effect("OmniExplosionVFXQuick", 1f, "RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            Effect("TracerToolbotNails", 0.5f, "RoR2/Base/Toolbot/TracerToolbotNails.prefab");
            Effect("VoidSurvivorBeamTracer", 0.5f, "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab");
            Effect("FractureImpactEffect", 1f, "RoR2/DLC1/BleedOnHitVoid/FractureImpactEffect.prefab");
            Addressables.Register("RoR2/DLC1/ExplodeOnDeathVoid/ExplodeOnDeathVoidExplosionEffect.prefab", LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ExplodeOnDeathVoidExplosionEffect"));
            Effect("SonicBoomEffect", 1f, "RoR2/Junk/Treebot/SonicBoomEffect.prefab");

            // projectiles
            ProjectilePrefab("MissileProjectile", true, 25f, "RoR2/Base/Common/MissileProjectile.prefab");
            ProjectilePrefab("FireworkProjectile", true, 30f);
            GhostBladeProjectile = ProjectilePrefab("GhostBladeProjectile", true, 30f);
            foreach (string n in new[] { "StickyBomb", "FireMeatBall", "LightningStake", "DaggerProjectile", "EngiGrenadeProjectile", "ShurikenProjectile" })
                ProjectilePrefab(n, n == "DaggerProjectile" || n == "ShurikenProjectile", 40f);
            GameObject echoProjectile = ProjectilePrefab("EchoHunterProjectile", true, 20f, "RoR2/Junk/EchoHunterProjectile.prefab");
            s_pack.projectilePrefabs.Remove(echoProjectile);
            Addressables.Register("RoR2/Junk/EchoHunterGhost.prefab", Prefab("EchoHunterGhost"));

            // pickup models, icons and ramps
            Model("PickupMystery");
            foreach (var (n, key) in new[] { ("PickupWarHorn", "RoR2/Base/EnergizedOnEquipmentUse/PickupWarHorn.prefab"), ("PickupPearl", "RoR2/Base/Pearl/PickupPearl.prefab"),
                ("PickupShieldGenerator", "RoR2/Base/PersonalShield/PickupShieldGenerator.prefab"), ("PickupTome", "RoR2/Base/BonusGoldPackOnKill/PickupTome.prefab"),
                ("PickupDeathMark", "RoR2/Base/DeathMark/PickupDeathMark.prefab"), ("PickupMushroom", "RoR2/Base/Mushroom/PickupMushroom.prefab"),
                ("PickupMushroomVoid", "RoR2/DLC1/MushroomVoid/PickupMushroomVoid.prefab"), ("PickupHippo", "RoR2/Base/ExtraLife/PickupHippo.prefab"),
                ("PickupEliteFire", "RoR2/Base/EliteFire/PickupEliteFire.prefab"), ("PickupTriTip", "RoR2/Base/BleedOnHit/PickupTriTip.prefab"), ("PickupTriTipVoid", "RoR2/DLC1/BleedOnHitVoid/PickupTriTipVoid.prefab") })
                Model(n, key);
            Icon("texAffixEarthIcon", "RoR2/DLC1/EliteEarth/texAffixEarthIcon.png");
            Icon("texBuffAffixWhite", "RoR2/Base/EliteIce/texBuffAffixWhite.tif");
            Ramp("texRampShadowClone", "RoR2/Base/Common/ColorRamps/texRampShadowClone.png");
            Ramp("texRampMagmaWorm", "RoR2/Base/Common/ColorRamps/texRampMagmaWorm.png");
            Ramp("texRampWarbanner2", "RoR2/Base/Common/ColorRamps/texRampWarbanner2.png");
            Ramp("texRampStrongerBurn", "RoR2/DLC1/Common/ColorRamps/texRampStrongerBurn.png");
            Ramp("texRampWarpedEcho", "RoR2/DLC2/Items/DelayedDamage/texRampWarpedEcho.png");

            // networked objects
            GameObject money = Prefab("BonusMoneyPack");
            money.AddComponent<NetworkIdentity>();
            money.AddComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            Child(money, "PackTrigger").AddComponent<MoneyPickup>().baseGoldReward = 25;
            LegacyResourcesAPI.Register("Prefabs/NetworkedObjects/BonusMoneyPack", money);
            GameObject ward = Prefab("AffixHauntedWard");
            ward.AddComponent<NetworkIdentity>();
            ward.AddComponent<TeamFilter>();
            ward.AddComponent<BuffWard>();
            ward.AddComponent<NetworkedBodyAttachment>();
            Addressables.Register("RoR2/Base/EliteHaunted/AffixHauntedWard.prefab", ward);

            // characters
            GameObject commando = BodyPrefab("CommandoBody", "Commando", 110f, 33f, 12f, 2.4f, 0f, 7f);
            MasterPrefab("CommandoMaster", commando, true);
            Monster("BeetleBody", "Beetle", 80f, 24f, 12f, 2.4f, 0f, 8, 10);
            Monster("LemurianBody", "Lemurian", 80f, 24f, 11f, 2.2f, 0f, 11, 10);
            Monster("WispBody", "Lesser Wisp", 35f, 10.5f, 3.5f, 0.7f, 0f, 10, 8, flying: true);
            Monster("GolemBody", "Stone Golem", 480f, 144f, 20f, 4f, 20f, 40, 5, hull: HullClassification.Golem);
            Monster("ImpBody", "Imp", 140f, 42f, 10f, 2f, 0f, 16, 6);
            Monster("Drone1Body", "Gunner Drone", 150f, 45f, 6f, 1.2f, 0f, 0, 0, flying: true, deathState: () => new EntityStates.Drone.DeathState());
            Monster("WispSoulBody", "Wisp Soul", 35f, 10.5f, 3.5f, 0.7f, 0f, 0, 0, flying: true);
            Monster("VoidInfestorBody", "Void Infestor", 20f, 6f, 6f, 1.2f, 0f, 0, 0);
            Monster("TitanBody", "Stone Titan", 2100f, 630f, 40f, 8f, 20f, 600, 1, champion: true, hull: HullClassification.BeetleQueen);
            Monster("ClayBossBody", "Clay Dunestrider", 2100f, 630f, 20f, 4f, 20f, 600, 1, champion: true, hull: HullClassification.BeetleQueen, deathState: () => new EntityStates.ClayBoss.DeathState());
            GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent = s_pack.masterPrefabs.First(m => m.name == "WispSoulMaster").GetComponent<CharacterMaster>();

            // drop tables, interactables and portals
            BasicPickupDropTable dtChest1 = DropTable("dtChest1", 0.8f, 0.2f, 0.01f);
            BasicPickupDropTable dtLunar = DropTable("dtLunarChest", 0f, 0f, 0f);
            dtLunar.lunarItemWeight = 1f; dtLunar.lunarEquipmentWeight = 0.3f;
            BasicPickupDropTable dtVoid = DropTable("dtVoidChest", 0f, 0f, 0f, "RoR2/Base/Common/dtVoidChest.asset");
            dtVoid.voidTier1Weight = 0.64f; dtVoid.voidTier2Weight = 0.32f; dtVoid.voidTier3Weight = 0.04f;
            s_chest1 = Interactable("iscChest1", Chest("Chest1", CostTypeIndex.Money, 25, dtChest1), 15);
            s_lunarChest = Interactable("iscLunarChest", Chest("LunarChest", CostTypeIndex.LunarCoin, 1, dtLunar), 25);
            s_voidChest = Interactable("iscVoidChest", Chest("VoidChest", CostTypeIndex.Money, 40, dtVoid), 20, "RoR2/DLC1/VoidChest/iscVoidChest.asset");
            GameObject broken = Prefab("Drone1Broken");
            broken.AddComponent<NetworkIdentity>();
            PurchaseInteraction bpi = broken.AddComponent<PurchaseInteraction>();
            bpi.costType = CostTypeIndex.Money; bpi.cost = 40;
            broken.AddComponent<SummonMasterBehavior>().masterPrefab = s_pack.masterPrefabs.First(m => m.name == "Drone1Master");
            s_brokenDrone = Interactable("iscBrokenDrone1", broken, 15);
            s_lunarChest.directorCreditCost = 25;

            // scenes
            foreach (var (n, en, order) in new[] { ("golemplains", "Titanic Plains", 1), ("blackbeach", "Distant Roost", 1), ("goolake", "Abandoned Aqueduct", 2), ("foggyswamp", "Wetland Aspect", 2),
                ("frozenwall", "Rallypoint Delta", 3), ("wispgraveyard", "Scorched Acres", 3), ("dampcavesimple", "Abyssal Depths", 4), ("shipgraveyard", "Siren's Call", 4), ("skymeadow", "Sky Meadow", 5) })
                Scene(n, en, SceneType.Stage, order);
            Scene("bazaar", "Hidden Realm: Bazaar Between Time", SceneType.Intermission, 0);
            Scene("goldshores", "Hidden Realm: Gilded Coast", SceneType.Intermission, 0);
            Scene("mysteryspace", "Hidden Realm: A Moment, Fractured", SceneType.Intermission, 0);
            Scene("voidstage", "Void Locus", SceneType.Intermission, 0);
            Scene("voidraid", "The Planetarium", SceneType.Intermission, 0).isFinalStage = true;
            Scene("moon2", "Commencement", SceneType.Stage, 6).isFinalStage = true;
            Interactable("iscShopPortal", Portal("PortalShop", "bazaar"), 0);
            Interactable("iscGoldshoresPortal", Portal("PortalGoldshores", "goldshores"), 0);
            Interactable("iscMSPortal", Portal("PortalMS", "mysteryspace"), 0);
            Interactable("iscDeepVoidPortal", Portal("DeepVoidPortal", "voidraid"), 0);
            s_colossusPortal = Interactable("iscColossusPortal", Portal("PortalColossus", null), 0);

            // elite tiers of the combat director
            bool Honor() => RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.EliteOnly);
            CombatDirector.eliteTiers = new[]
            {
                new CombatDirector.EliteTierDef { costMultiplier = 1f, eliteTypes = new EliteDef[] { null }, isAvailable = () => true },
                new CombatDirector.EliteTierDef { costMultiplier = 6f, eliteTypes = new[] { RoR2Content.Elites.Fire, RoR2Content.Elites.Ice, RoR2Content.Elites.Lightning, DLC1Content.Elites.Earth }, isAvailable = () => !Honor() },
                new CombatDirector.EliteTierDef { costMultiplier = 3.5f, eliteTypes = new[] { RoR2Content.Elites.FireHonor }, isAvailable = Honor },
                new CombatDirector.EliteTierDef { costMultiplier = 36f, eliteTypes = new[] { RoR2Content.Elites.Poison, RoR2Content.Elites.Haunted }, isAvailable = () => Run.instance && Run.instance.loopClearCount > 0 },
                new CombatDirector.EliteTierDef { costMultiplier = 6f, eliteTypes = new[] { RoR2Content.Elites.Lunar }, isAvailable = () => SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.cachedName == "moon2" },
            };
        }

        /// <summary>The character spawn card of a body (by body name, with or without "Body").</summary>
        public static SpawnCard CardForBody(string bodyName)
        {
            EnsureBuilt();
            if (s_cards.TryGetValue(bodyName, out var c) || s_cards.TryGetValue(bodyName + "Body", out c)) return c;
            GameObject body = BodyCatalog.FindBodyPrefab(bodyName) ?? BodyCatalog.FindBodyPrefab(bodyName + "Body");
            if (!body) return null;
            MasterCatalog.MasterIndex mi = MasterCatalog.FindAiMasterIndexForBody(body.GetComponent<CharacterBody>().bodyIndex);
            GameObject master = MasterCatalog.GetMasterPrefab(mi);
            if (!master) return null;
            CharacterSpawnCard card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + body.name.Replace("Body", "");
            card.prefab = master; card.directorCreditCost = 20;
            return s_cards[body.name] = card;
        }

        // ---------------------------------------------------------- a stage's scene
        /// <summary>Builds the scene of a stage (called by Run.AdvanceStage after the scene load).</summary>
        public static void BuildScene(Run run, SceneDef scene)
        {
            EnsureBuilt();
            var info = new GameObject("SceneInfo");
            info.layer = LayerIndex.world.intVal;
            SceneInfo si = info.AddComponent<SceneInfo>();
            si.sceneDef = scene;
            // Both node graphs are plain 10×10 grids spaced 10 apart, the air one 15 units up,
            // instead of the graphs baked for each stage in the game.
            si.groundNodes = NodeGraph.Grid(scene.cachedName + "GroundNodeGraph", Vector3.zero, 10, 10f);
            si.airNodes = NodeGraph.Grid(scene.cachedName + "AirNodeGraph", new Vector3(0f, 15f, 0f), 10, 10f);
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.SetParent(info.transform, false);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            BoxCollider box = ground.AddComponent<BoxCollider>();
            // The whole stage floor is this single 400×400 box at height zero, in place of the
            // game's stage geometry.
            box.size = new Vector3(400f, 1f, 400f);
            var zone = new GameObject("OutOfBoundsZone");
            zone.transform.SetParent(info.transform, false);
            MapZone mz = zone.AddComponent<MapZone>();
            mz.zoneType = MapZone.ZoneType.OutOfBounds; mz.triggerType = MapZone.TriggerType.TriggerExit;
            mz.bounds = new Bounds(new Vector3(0f, 50f, 0f), new Vector3(500f, 300f, 500f));

            var stageGo = new GameObject("Stage");
            stageGo.AddComponent<NetworkIdentity>();
            stageGo.AddComponent<Stage>().sceneDef = scene;

            // Objects are set up inactive and woken once configured, as a loaded scene's objects are.
            var director = new GameObject("Director");
            director.SetActive(false);
            var woken = new List<GameObject> { director };
            SceneDirector sd = director.AddComponent<SceneDirector>();
            bool stage = scene.sceneType == SceneType.Stage && !scene.isFinalStage;
            // The interactables and monster cards come from the fixed lists built above, the same
            // for every stage, rather than from each stage's own spawn tables as in the game.
            if (stage)
            {
                sd.interactableCredit = 100 + 20 * run.stageClearCount;
                sd.interactables.Add((s_chest1, 10));
                sd.interactables.Add((s_brokenDrone, 3));
                sd.interactables.Add((s_lunarChest, 1));
                sd.interactables.Add((s_voidChest, 1));
                for (int i = 0; i < 2; i++)
                {
                    CombatDirector cd = director.AddComponent<CombatDirector>();
                    cd.moneyWaveIntervals = i == 0 ? new[] { 1f, 1f } : new[] { 2f, 4f };
                    cd.monsterCredit = i == 0 ? 40f : 0f;
                    AddCards(cd, champions: false);
                }
                var tpGo = new GameObject("Teleporter1");
                tpGo.SetActive(false);
                woken.Add(tpGo);
                tpGo.transform.position = new Vector3(60f, 0f, 60f);
                tpGo.AddComponent<NetworkIdentity>();
                tpGo.AddComponent<HoldoutZoneController>();
                tpGo.AddComponent<SceneExitController>();
                TeleporterInteraction tp = tpGo.AddComponent<TeleporterInteraction>();
                CombatDirector boss = tpGo.AddComponent<CombatDirector>();
                boss.isBossDirector = true; boss.moneyWaveIntervals = Array.Empty<float>();
                AddCards(boss, champions: true);
                tp.bossDirector = boss;
                if (scene.stageOrder == 5)
                {
                    tpGo.name = "LunarTeleporter";
                    PurchaseInteraction toggle = tpGo.AddComponent<PurchaseInteraction>();
                    toggle.costType = CostTypeIndex.None; toggle.displayNameToken = "LUNAR_TELEPORTER_TOGGLE";
                    tpGo.AddComponent<EntityStateMachine>().initialState = new EntityStates.LunarTeleporter.Idle();
                }
                var portalGo = new GameObject("PortalSpawner");
                portalGo.transform.SetParent(tpGo.transform, false);
                portalGo.AddComponent<PortalSpawner>().Configure(s_colossusPortal, 0.3f, 3, new[] { 2, 3, 4 });
            }
            else if (scene.cachedName == "voidstage")
            {
                var mission = new GameObject("VoidStageMissionController");
                mission.SetActive(false);
                woken.Add(mission);
                mission.AddComponent<NetworkIdentity>();
                mission.AddComponent<VoidStageMissionController>();
                CombatDirector cd = director.AddComponent<CombatDirector>();
                cd.teamIndex = TeamIndex.Void;
                AddCards(cd, champions: false);
            }

            foreach (GameObject go in woken) go.SetActive(true);
            if (TeleporterInteraction.instance && TeleporterInteraction.instance.bossDirector) TeleporterInteraction.instance.bossDirector.enabled = false;

            int n = 0;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
                if (pc && pc.master) pc.master.SpawnBody(new Vector3(3f * n++, 0f, 0f), Quaternion.identity);
            CameraRigController.EnsureForLocalUser();
        }

        private static void AddCards(CombatDirector cd, bool champions)
        {
            foreach (var m in s_monsters.Where(x => x.champion == champions))
                cd.monsterCards.Add(new DirectorCard { spawnCard = s_cards[m.body], selectionWeight = m.weight });
        }
    }
}
