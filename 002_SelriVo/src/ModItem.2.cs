using System;
using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SelriVo;

/// <summary>
/// Os itens do mod e sua corrupção. Registrados via R2API para existirem de
/// verdade: ícone, modelo de pickup, tokens de idioma e relação de corrupção.
/// </summary>
internal static class ModItem
{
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
            // The tier is written into the non-public deprecatedTier field through reflection; if
            // that field is missing, the ?. skips the write and the item keeps its default tier.
            typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(item, tier);
            item.pickupIconSprite = TitheArtifact.LoadIcon(iconResource, iconFallback);
            item.pickupModelPrefab = Model(modelKey, name, log);
            // The language tokens must match the four token fields set above, or the game shows
            // raw token names.
            LanguageAPI.Add(token + "_NAME", displayName);
            LanguageAPI.Add(token + "_PICKUP", pickup);
            LanguageAPI.Add(token + "_DESC", description);
            LanguageAPI.Add(token + "_LORE", lore);

            // With no display rules, the item never shows on the character's body.
            if (!ItemAPI.Add(new CustomItem(item, Array.Empty<ItemDisplayRule>())))
            {
                log.LogError(name + ": ItemAPI.Add recusou o item.");
                // A null return means the item does not exist, and callers must handle it; Corrupt
                // already skips a null pair.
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

    /// <summary>
    /// Registra a corrupção de <paramref name="normal"/> em <paramref name="voidItem"/>
    /// pelo tipo vanilla ContagiousItem, carregado via Addressables. Sem esse tipo, não
    /// corrompe.
    /// </summary>
    public static void Corrupt(ItemDef normal, ItemDef voidItem, ManualLogSource log)
    {
        if (normal == null || voidItem == null)
        {
            return;
        }

        try
        {
            // WaitForCompletion blocks until the asset loads, so this must run during plugin load
            // and never in gameplay frames.
            var loaded = Addressables.LoadAssetAsync<ItemRelationshipType>("RoR2/DLC1/Common/ContagiousItem.asset");
            var contagion = loaded.WaitForCompletion();
            if (contagion == null)
            {
                log.LogWarning(voidItem.name + ": tipo ContagiousItem indisponível; não corrompe.");
                return;
            }

            var provider = ScriptableObject.CreateInstance<ItemRelationshipProvider>();
            provider.name = voidItem.name + "Contagion";
            provider.relationshipType = contagion;
            // Each pair maps the normal item (itemDef1) to its void version (itemDef2), so the
            // order of the pair matters.
            provider.relationships = new[]
            {
                new ItemDef.Pair { itemDef1 = normal, itemDef2 = voidItem },
            };

            if (!ContentAddition.AddItemRelationshipProvider(provider))
            {
                log.LogWarning(voidItem.name + ": ContentAddition recusou a corrupção.");
            }
        }
        catch (Exception ex)
        {
            // The catch reads voidItem.name, which stays valid because null inputs returned
            // earlier.
            log.LogWarning($"{voidItem.name}: falha ao registrar a corrupção (itens seguem sem ela): {ex.Message}");
        }
    }

    /// <summary>
    /// Modelo 3D do pickup: o prefab de <paramref name="key"/> via Addressables ou o
    /// Mystery como fallback. Sem modelo, o item segue invisível no chão.
    /// </summary>
    public static GameObject Model(string? key, string owner, ManualLogSource log)
    {
        if (key != null)
        {
            try
            {
                // A key that loads as null falls through to the Mystery placeholder, the same as a
                // key that throws.
                var fresh = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
                if (fresh != null)
                {
                    return fresh;
                }
                log.LogWarning(owner + ": modelo " + key + " indisponível; usando o placeholder.");
            }
            catch (Exception ex)
            {
                log.LogWarning(owner + ": modelo " + key + " indisponível (" + ex.GetType().Name + "); usando o placeholder.");
            }
        }
        try
        {
            // This can still return null without throwing, and then the pickup has no model.
            var fallback = LegacyResourcesAPI.Load<GameObject>("Prefabs/PickupModels/PickupMystery");
            return fallback;
        }
        catch (Exception ex)
        {
            log.LogWarning(owner + ": modelo placeholder indisponível (" + ex.GetType().Name + "); o item ficará invisível no chão.");
            return null;
        }
    }

}
