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
