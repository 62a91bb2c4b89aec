/*
 * Publishes the mod's entries to the RiskOfOptions mod settings screen. Register sets the
 * description and, if it loads, the icon, then offers each config entry to Create. Create picks
 * the option widget from the entry's value type, and Register adds only the entries Create could
 * map. Any exception in Register is logged as a warning and stops further registration, while the
 * .cfg file keeps working.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;

namespace SelriVo;

/// <summary>
/// Ponte para a tela de mods (RiskOfOptions): expõe o catálogo .cfg sem duplicar
/// padrões — cada entrada de tipo suportado vira opção. Falhando a tela, o plugin
/// segue só pelo .cfg.
/// </summary>
internal static class ModOptions
{
    /// <summary>
    /// Keys are matched exactly and case-sensitively against the entry's Definition.Key; a match
    /// passes the restart flag to the option constructor.
    /// </summary>
    private static readonly string[] RestartKeys =
    {
        "ProbeEmptyHook",
        "ProbeAutoWindowSeconds",
    };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Register(Cfg cfg, ManualLogSource log)
    {
        try
        {
            ModSettingsManager.SetModDescription("Multiplicador e compartilhamento de itens, dificuldade ajustável com progressão entre runs, artefatos do Dízimo e Taxade (com os itens Capitalismo), corte de partículas e ferramentas de medição. Cada seção tem um Enabled que explica o que ela faz. Só o host precisa configurar; alterações valem na hora ou a partir do próximo estágio.", ModInfo.Guid, ModInfo.Name);
            // A null icon is skipped, so the screen keeps its default icon and the description
            // still applies.
            var icon = TitheArtifact.LoadIcon("mod_icon.png", default);
            if (icon != null)
            {
                ModSettingsManager.SetModIcon(icon, ModInfo.Guid, ModInfo.Name);
            }

            // The logged count covers only entries that Create mapped, so unsupported types are
            // left out of it.
            var count = 0;
            foreach (var entry in cfg.Entries)
            {
                var option = Create(entry);
                if (option != null)
                {
                    ModSettingsManager.AddOption(option, ModInfo.Guid, ModInfo.Name);
                    count++;
                }
            }

            log.LogInfo($"Opções na tela de mods: {count} entradas.");
        }
        catch (Exception ex)
        {
            log.LogWarning("Tela de mods indisponível (o plugin segue; use o .cfg): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static BaseOption Create(ConfigEntryBase entry)
    {
        var restart = Array.IndexOf(RestartKeys, entry.Definition.Key) >= 0;
        // Patterns are tried in order. bool, int, float and string entries get their matching
        // widgets, and enums get a ChoiceOption. Any other setting type returns null, and Register
        // skips it.
        switch (entry)
        {
            case ConfigEntry<bool> boolEntry: return new CheckBoxOption(boolEntry, restart);
            case ConfigEntry<int> intEntry: return new IntFieldOption(intEntry, restart);
            case ConfigEntry<float> floatEntry: return new FloatFieldOption(floatEntry, restart);
            case ConfigEntry<string> stringEntry: return new StringInputFieldOption(stringEntry, restart);
            default:
                return entry.SettingType.IsEnum ? new ChoiceOption(entry, restart) : null;
        }
    }
}
