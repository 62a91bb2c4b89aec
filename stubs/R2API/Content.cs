// Stand-in for the R2API modding library's content modules (R2API.ContentAddition, ItemAPI, EliteAPI,
// EliteRamp, DifficultyAPI): plugins hand over their definitions while they load; they go into one
// content pack that the game's content loading (ContentManager.LoadContent) puts into its catalogs. A definition that is
// null, unnamed, added twice, lacks its required component, or comes after loading, is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;

namespace R2API
{
    /// <summary>
    /// Everything added through the content modules: one content pack, handed to the game's
    /// ContentManager at first use; the game's content loading puts its lists into the catalogs.
    /// </summary>
    public static class R2APIContent
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("R2API");

        private static ContentPack _pack;

        /// <summary>The pack of added content (registered with the ContentManager on first access).</summary>
        public static ContentPack Pack
        {
            get
            {
                if (_pack == null)
                {
                    _pack = new ContentPack { identifier = "R2API" };
                    ContentManager.AddContentPack(_pack);
                }
                return _pack;
            }
        }

        internal static bool TryAdd<T>(Func<ContentPack, List<T>> listOf, T item, string what, Func<T, string> nameOf) where T : UnityEngine.Object
        {
            if (!item)
            {
                Log.LogError($"{what}: null definition refused");
                return false;
            }
            string name = nameOf(item);
            if (ContentManager.loaded)
            {
                Log.LogError($"{what} '{name}' refused: content loading has already finished");
                return false;
            }
            if (string.IsNullOrEmpty(name))
            {
                Log.LogError($"{what} refused: it has no name");
                return false;
            }
            var list = listOf(Pack);
            if (list.Any(x => x == item || nameOf(x) == name))
            {
                Log.LogError($"{what} '{name}' refused: already added");
                return false;
            }
            list.Add(item);
            return true;
        }
    }

    public static class ContentAddition
    {
        public const string PluginGUID = "com.bepis.r2api.content_management";

        /// <summary>An effect prefab: needs an EffectComponent.</summary>
        public static bool AddEffect(GameObject effectPrefab)
        {
            if (effectPrefab && !effectPrefab.GetComponent<EffectComponent>())
            {
                R2APIContent.Log.LogError($"Effect '{effectPrefab.name}' refused: no EffectComponent");
                return false;
            }
            return R2APIContent.TryAdd(p => p.effectPrefabs, effectPrefab, "Effect", g => g.name);
        }

        /// <summary>A projectile prefab: needs a ProjectileController.</summary>
        public static bool AddProjectile(GameObject projectilePrefab)
        {
            if (projectilePrefab && !projectilePrefab.GetComponent<ProjectileController>())
            {
                R2APIContent.Log.LogError($"Projectile '{projectilePrefab.name}' refused: no ProjectileController");
                return false;
            }
            return R2APIContent.TryAdd(p => p.projectilePrefabs, projectilePrefab, "Projectile", g => g.name);
        }

        public static bool AddBuffDef(BuffDef buffDef)
            => R2APIContent.TryAdd(p => p.buffDefs, buffDef, "BuffDef", b => b.name);

        public static bool AddEquipmentDef(EquipmentDef equipmentDef)
            => R2APIContent.TryAdd(p => p.equipmentDefs, equipmentDef, "EquipmentDef", e => e.name);

        public static bool AddArtifactDef(ArtifactDef artifactDef)
            => R2APIContent.TryAdd(p => p.artifactDefs, artifactDef, "ArtifactDef", a => a.cachedName);

        public static bool AddItemRelationshipProvider(ItemRelationshipProvider provider)
            => R2APIContent.TryAdd(p => p.itemRelationshipProviders, provider, "ItemRelationshipProvider", p => p.name);
    }

    /// <summary>An item with its display rules.</summary>
    public class CustomItem
    {
        public ItemDef ItemDef;
        public ItemDisplayRule[] ItemDisplayRules;

        public CustomItem(ItemDef itemDef, ItemDisplayRule[] itemDisplayRules)
        {
            ItemDef = itemDef;
            ItemDisplayRules = itemDisplayRules ?? Array.Empty<ItemDisplayRule>();
        }
    }

    /// <summary>An equipment with its display rules; the long constructor builds the EquipmentDef.</summary>
    public class CustomEquipment
    {
        public EquipmentDef EquipmentDef;
        public ItemDisplayRule[] ItemDisplayRules;

        public CustomEquipment(EquipmentDef equipmentDef, ItemDisplayRule[] itemDisplayRules)
        {
            EquipmentDef = equipmentDef;
            ItemDisplayRules = itemDisplayRules ?? Array.Empty<ItemDisplayRule>();
        }

        public CustomEquipment(string name, string nameToken, string descriptionToken, string loreToken, string pickupToken,
            Sprite pickupIconSprite, GameObject pickupModelPrefab, float cooldown, bool canDrop, bool enigmaCompatible,
            bool isBoss, bool isLunar, BuffDef passiveBuffDef, ScriptableObject unlockableDef, ColorCatalog.ColorIndex colorIndex,
            bool appearsInSinglePlayer, bool appearsInMultiPlayer, ItemDisplayRule[] itemDisplayRules)
        {
            var def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            def.nameToken = nameToken;
            def.descriptionToken = descriptionToken;
            def.loreToken = loreToken;
            def.pickupToken = pickupToken;
            def.pickupIconSprite = pickupIconSprite;
            def.pickupModelPrefab = pickupModelPrefab;
            def.cooldown = cooldown;
            def.canDrop = canDrop;
            def.enigmaCompatible = enigmaCompatible;
            def.isBoss = isBoss;
            def.isLunar = isLunar;
            def.passiveBuffDef = passiveBuffDef;
            def.colorIndex = colorIndex;
            def.appearsInSinglePlayer = appearsInSinglePlayer;
            def.appearsInMultiPlayer = appearsInMultiPlayer;
            EquipmentDef = def;
            UnlockableDef = unlockableDef;
            ItemDisplayRules = itemDisplayRules ?? Array.Empty<ItemDisplayRule>();
        }

        /// <summary>What unlocks the equipment (null: always available); the game's unlock system is not stood in.</summary>
        public ScriptableObject UnlockableDef;
    }

    public static class ItemAPI
    {
        public const string PluginGUID = "com.bepis.r2api.items";

        /// <summary>Display rules by item or equipment name (nothing is drawn; kept for the record).</summary>
        public static readonly Dictionary<string, ItemDisplayRule[]> DisplayRules = new Dictionary<string, ItemDisplayRule[]>();

        public static bool Add(CustomItem item)
        {
            if (item == null || !R2APIContent.TryAdd(p => p.itemDefs, item.ItemDef, "ItemDef", i => i.name)) return false;
            DisplayRules[item.ItemDef.name] = item.ItemDisplayRules;
            return true;
        }

        public static bool Add(CustomEquipment item)
        {
            if (item == null || !R2APIContent.TryAdd(p => p.equipmentDefs, item.EquipmentDef, "EquipmentDef", e => e.name)) return false;
            DisplayRules[item.EquipmentDef.name] = item.ItemDisplayRules;
            return true;
        }
    }
}
