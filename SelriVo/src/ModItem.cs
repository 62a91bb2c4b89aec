/*
 * Builds and registers custom items. Each Register overload creates an ItemDef, derives four text
 * tokens from one base token, sets tier, icon and pickup model, registers the texts, then hands
 * the item to ItemAPI. It returns the def, or null on refusal or any exception. Corrupt links a
 * normal item to its void counterpart through the game's ContagiousItem relationship. Model
 * resolves a pickup prefab, with the Mystery placeholder as fallback. Every path logs failures
 * instead of throwing.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace SelriVo;

// Base de registro dos itens do mod: cria o ItemDef, registra os tokens nos dois idiomas e o adiciona
// pelo ItemAPI. Tudo best-effort: falha num item vira log e não derruba a feature, artefato ou plugin.
internal static class ModItem
{
    /// <summary>
    /// The tuples hold name, pickup, description and lore in that order, and Item1 of en pairs with
    /// Item1 of pt, and so on.
    /// </summary>
    public static ItemDef Register(string name, string token, ItemTier tier, ItemTag[] tags, string iconResource,
        Color32 iconFallback, (string, string, string, string) en, (string, string, string, string) pt,
        ManualLogSource log, string modelKey = null)
    {
        try
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            // With token FOO the four keys are FOO_NAME, FOO_PICKUP, FOO_DESC and FOO_LORE, and
            // the Loc.Add calls below must use the same suffixes.
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            def.loreToken = token + "_LORE";
            def.canRemove = true;
            def.hidden = false;
            def.tags = tags;
            // tier vai pelo campo deprecatedTier, por reflexão.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(def, tier);
            def.pickupIconSprite = TitheArtifact.LoadIcon(iconResource, iconFallback);
            // A null modelKey goes straight to the placeholder, and the result may be null, which
            // leaves the item with no ground model.
            def.pickupModelPrefab = Model(modelKey, name, log);

            Loc.Add(token + "_NAME", en.Item1, pt.Item1);
            Loc.Add(token + "_PICKUP", en.Item2, pt.Item2);
            Loc.Add(token + "_DESC", en.Item3, pt.Item3);
            Loc.Add(token + "_LORE", en.Item4, pt.Item4);

            // On refusal the texts stay registered, but the caller gets null and must treat the
            // item as absent.
            if (!ItemAPI.Add(new CustomItem(def, [])))
            {
                log.LogError($"{name}: ItemAPI.Add recusou o item.");
                return null;
            }
            log.LogInfo($"{name}: item registrado.");
            return def;
        }
        catch (Exception e)
        {
            log.LogError($"{name}: falha ao registrar o item (o plugin segue sem ele): {e}");
            return null;
        }
    }

    /// <summary>
    /// Declara um item de uma tacada: os quatro tokens derivados por convenção
    /// (<c>TOKEN_NAME/…/_LORE</c>) e a falha contida da API (loga e segue sem o item).
    /// Sempre sobre <c>ScriptableObject.CreateInstance</c>. <paramref name="modelKey"/>
    /// escolhe o modelo 3D do pickup, com o placeholder Mystery como fallback.
    /// </summary>
    public static ItemDef Register(string name, string token, ItemTier tier, ItemTag[] tags, string iconResource,
                                    Color32 iconFallback, string displayName, string pickup, string description,
                                    string lore, ManualLogSource log, string? modelKey = null)
    {
        // Follows the same steps as the other overload, but the texts go through LanguageAPI.Add
        // without a language code, so only one string per token is registered.
        try
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            item.nameToken = token + "_NAME";
            item.pickupToken = token + "_PICKUP";
            item.descriptionToken = token + "_DESC";
            item.loreToken = token + "_LORE";
            item.canRemove = true;
            item.hidden = false;
            item.tags = tags;
            // If the field is not found, the null-conditional skips the assignment silently and
            // the tier is left unset.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(item, tier);
            item.pickupIconSprite = TitheArtifact.LoadIcon(iconResource, iconFallback);
            item.pickupModelPrefab = Model(modelKey, name, log);
            LanguageAPI.Add(token + "_NAME", displayName);
            LanguageAPI.Add(token + "_PICKUP", pickup);
            LanguageAPI.Add(token + "_DESC", description);
            LanguageAPI.Add(token + "_LORE", lore);

            if (!ItemAPI.Add(new CustomItem(item, Array.Empty<ItemDisplayRule>())))
            {
                log.LogError(name + ": ItemAPI.Add recusou o item.");
                return null;
            }

            log.LogInfo(name + ": item registrado.");
            return item;
        }
        catch (Exception ex)
        {
            log.LogError($"{name}: falha ao registrar o item (o plugin segue sem ele): {ex}");
            return null;
        }
    }

    // Corrupção: registra um ItemRelationshipProvider do tipo ContagiousItem com o par normal -> void.
    public static void Corrupt(ItemDef normal, ItemDef voidItem, ManualLogSource log)
    {
        // Unity's bool conversion treats null and destroyed objects alike, so if either side is
        // missing the relationship is skipped.
        if (!normal || !voidItem) return;
        try
        {
            // WaitForCompletion blocks the calling thread until the asset load ends.
            var type = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<ItemRelationshipType>("RoR2/DLC1/Common/ContagiousItem.asset").WaitForCompletion();
            if (!type)
            {
                log.LogWarning($"{voidItem.name}: tipo ContagiousItem indisponível; não corrompe.");
                return;
            }
            var provider = ScriptableObject.CreateInstance<ItemRelationshipProvider>();
            provider.name = voidItem.name + "Contagion";
            provider.relationshipType = type;
            // Each provider holds a single pair, with the normal item in itemDef1 and the void
            // item in itemDef2.
            provider.relationships = [new ItemDef.Pair { itemDef1 = normal, itemDef2 = voidItem }];
            // A refused provider only logs a warning, and both items stay registered without
            // corruption.
            if (!R2API.ContentAddition.AddItemRelationshipProvider(provider))
                log.LogWarning($"{voidItem.name}: ContentAddition recusou a corrupção.");
        }
        catch (Exception e)
        {
            log.LogWarning($"{voidItem.name}: falha ao registrar a corrupção (itens seguem sem ela): {e.Message}");
        }
    }

    // Modelo de pickup carregado pela chave no Addressables. Chave ausente ou modelo indisponível cai no
    // placeholder PickupMystery.
    public static GameObject Model(string key, string owner, ManualLogSource log)
    {
        if (key != null)
        {
            try
            {
                var prefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(key)
                    .WaitForCompletion();
                // A null or destroyed prefab falls through to the placeholder after this warning,
                // and so does a load exception.
                if (prefab) return prefab;
                log.LogWarning($"{owner}: modelo {key} indisponível; usando o placeholder.");
            }
            catch (Exception e)
            {
                log.LogWarning($"{owner}: modelo {key} indisponível ({e.GetType().Name}); usando o placeholder.");
            }
        }
        try
        {
            // Reached for a null key, a missing keyed model or a load exception. If this load
            // throws too, the item is left with a null model.
            return RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/PickupModels/PickupMystery");
        }
        catch (Exception e)
        {
            log.LogWarning($"{owner}: modelo placeholder indisponível ({e.GetType().Name}); o item ficará invisível no chão.");
            return null;
        }
    }
}
