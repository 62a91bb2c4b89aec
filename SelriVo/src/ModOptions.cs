using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;

namespace SelriVo;

// Tela de mods (Risk of Options). Sem RiskOfOptions a tela fica indisponível e as opções
// continuam no .cfg. Textos de ajuda vêm da descrição do ConfigEntry, com a versão pt-BR do Cfg.
internal static class ModOptions
{
    // Entradas que exigem reiniciar.
    private static readonly string[] RestartKeys =
    {
        "ProbeEmptyHook", "ProbeAutoWindowSeconds", "ScalingValue", "ConfigVersion",
    };

    private const string DescToken = "SELRIVO_OPTIONS_DESC";

    /// <summary>
    /// Keeps the RiskOfOptions references inside this method. If that assembly is missing, the load
    /// fails when this method is compiled at the call site, outside its own try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Register(Cfg cfg, ManualLogSource log)
    {
        try
        {
            // Descrição do mod na tela de mods.
            Loc.Add(DescToken,
                "Item multiplier and sharing, adjustable difficulty with progression between runs, the Tempest difficulty, the Tithe and Taxade artifacts (with the Capitalism items), particle limiting and measurement tools. Each section has an Enabled that explains what it does. Only the host needs to configure; changes apply immediately or from the next stage.",
                "Multiplicador e compartilhamento de itens, dificuldade ajustável com progressão entre runs, a dificuldade Tormenta, artefatos do Dízimo e Taxade (com os itens Capitalismo), corte de partículas e ferramentas de medição. Cada seção tem um Enabled que explica o que ela faz. Só o host precisa configurar; alterações valem na hora ou a partir do próximo estágio.");
            // The GUID and name must be identical in every ModSettingsManager call, or the entries
            // end up under another mod page.
            RiskOfOptions.ModSettingsManager.SetModDescriptionToken(DescToken,
                ModInfo.Guid, ModInfo.Name);
            var icon = TitheArtifact.LoadIcon("mod_icon.png");
            if (icon) RiskOfOptions.ModSettingsManager.SetModIcon(icon, ModInfo.Guid, ModInfo.Name);

            int added = 0;
            foreach (ConfigEntryBase entry in cfg.Entries)
            {
                BaseOption option = Create(entry);
                // Types without a UI control are skipped and are not counted in added.
                if (option == null) continue;
                AddLocalized(option, entry, cfg);
                added++;
            }
            log.LogInfo($"Opções na tela de mods: {added} entradas.");
        }
        catch (Exception e)
        {
            log.LogWarning("Tela de mods indisponível (o plugin segue; use o .cfg): " + e.GetType().Name + ": " + e.Message);
        }
    }

    // Nome e descrição por token: a descrição nos dois idiomas; os tokens vão no AddOption e o
    // Risk of Options resolve a linha no idioma ativo.
    private static void AddLocalized(BaseOption option, ConfigEntryBase entry, Cfg cfg)
    {
        ConfigDefinition def = entry.Definition;
        // For example, section "Items" with key "Max Count" gives
        // SELRIVO_OPTION_ITEMS_MAX_COUNT. Two keys that differ only by space, dot or case share
        // a token.
        string token = ("SELRIVO_OPTION_" + def.Section + "_" + def.Key)
            .Replace(' ', '_').Replace('.', '_').ToUpperInvariant();
        // The display name is the raw key in every language.
        R2API.LanguageAPI.Add(token + "_NAME", def.Key);
        Loc.Add(token + "_DESC", entry.Description.Description, cfg.DescriptionPt(entry));
        ModSettingsManager.AddOption(option, ModInfo.Guid, ModInfo.Name, token + "_NAME", token + "_DESC");
    }

    // null = tipo sem controle na UI: fica só no .cfg.
    private static BaseOption Create(ConfigEntryBase entry)
    {
        bool restart = Array.IndexOf(RestartKeys, entry.Definition.Key) >= 0;
        switch (entry)
        {
            case ConfigEntry<bool> b: return new CheckBoxOption(b, restart);
            case ConfigEntry<int> i: return new IntFieldOption(i, restart);
            case ConfigEntry<float> f: return new FloatFieldOption(f, restart);
            case ConfigEntry<string> s: return new StringInputFieldOption(s, restart);
            default:
                // Enums usam a ChoiceOption sobre a entrada não genérica.
                return entry.SettingType.IsEnum ? new ChoiceOption(entry, restart) : null;
        }
    }
}
