using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SelriVo;

/// <summary>Camada em cima do <see cref="ConfigFile"/> do BepInEx: descrição bilíngue e log verboso.</summary>
public sealed class Cfg
{
    /// <summary>Piso de <c>General.MaxFailures</c>.</summary>
    public const int MinMaxFailures = 50;

    /// <summary>Versão do formato deste arquivo de config.</summary>
    public const int ConfigVersion = 3;

    private readonly ConfigFile _file;
    private readonly ManualLogSource _log;

    private readonly ConfigEntry<bool> _verboseLogging;

    private readonly ConfigEntry<int> _maxFailures;

    /// <summary>
    /// BindEnabled appends these suffixes to every feature toggle's description.
    /// </summary>
    private const string EnabledSuffixEn = " Toggles immediately; the effect applies from the next event or stage.";
    private const string EnabledSuffixPt = " Liga/desliga na hora; o efeito vale a partir do próximo evento ou estágio.";

    /// <summary>Descrições em português por entrada.</summary>
    private readonly Dictionary<ConfigEntryBase, string> _pt = new();

    /// <summary>Entradas registradas, na ordem em que foram ligadas.</summary>
    public IReadOnlyList<ConfigEntryBase> Entries => _entries;

    /// <summary><c>Probe.AutoWindowSeconds</c>, nunca negativo.</summary>
    public int ProbeAutoWindowSeconds { get; }

    public bool VerboseLogging { get; private set; }

    /// <summary>Teto de erros por feature antes de ela se desligar sozinha, nunca abaixo de <see cref="MinMaxFailures"/>.</summary>
    public int MaxFailures { get; private set; }

    /// <summary>Valor da chave <c>ConfigVersion</c> no arquivo antes da migração.</summary>
    public int LoadedConfigVersion { get; }

    public ConfigEntry<bool> ProbeEnabledEntry { get; }

    public bool ProbeEmptyHook { get; }

    private readonly List<ConfigEntryBase> _entries = new();

    public Cfg(ConfigFile file, ManualLogSource log)
    {
        _file = file;
        _log = log;

        _verboseLogging = Bind("General", "VerboseLogging", false,
            "Extra debug logs in LogOutput.log. Keep it off for regular play: verbose logging costs FPS.",
            "Logs extras de depuração no LogOutput.log. Deixe desligado no dia a dia: log verboso custa FPS.");

        _maxFailures = Bind("General", "MaxFailures", MinMaxFailures,
            $"How many errors a feature may have before it turns itself off to protect the match. Minimum {MinMaxFailures}.",
            $"Quantos erros uma feature pode ter antes de se desligar sozinha para proteger a partida. Mínimo {MinMaxFailures}.");

        ProbeEnabledEntry = Bind("General", "ProbeEnabled", false,
            "Performance measurement tool: records frame time, RAM, projectiles and damage to BepInEx/selrivo-probe.csv. For testing only; costs nothing when off. Does not change the game.",
            "Ferramenta de medição de desempenho: grava tempo de frame, RAM, projéteis e dano em BepInEx/selrivo-probe.csv. Só para testes; desligada não custa nada. Não muda o jogo.");

        // This value is read once here and has no change handler, so a new setting takes effect
        // only after a restart.
        ProbeEmptyHook = Bind("General", "ProbeEmptyHook", false,
            "Probe test: adds an empty hook to measure what a hook alone costs. Requires restarting the game.",
            "Teste do Probe: adiciona um hook vazio para medir quanto custa um hook sozinho. Exige reiniciar o jogo.")
            .Value;

        // A negative window is clamped to 0. A value of 0 means measuring happens only through the
        // commands.
        ProbeAutoWindowSeconds = Math.Max(0, Bind("General", "ProbeAutoWindowSeconds", 30,
            "Probe: measures on its own during the run in X-second windows (each window becomes a line in the CSV and the log). 0 = only with the selrivo_probe_* commands. Requires restarting the game.",
            "Probe: mede sozinho durante a run em janelas de X segundos (cada janela vira uma linha no CSV e no log). 0 = só com os comandos selrivo_probe_*. Exige reiniciar o jogo.")
            .Value);

        var version = Bind("General", "ConfigVersion", ConfigVersion,
            "Format version of this file, used to migrate keys between mod versions. Do not change.",
            "Versão do formato deste arquivo, usada para migrar chaves entre versões do mod. Não altere.");

        // The file's previous version is kept so features can migrate old keys. The file itself is
        // then rewritten with the current version.
        LoadedConfigVersion = version.Value;
        if (version.Value != ConfigVersion)
        {
            _log.LogInfo($"General.ConfigVersion={version.Value} -> {ConfigVersion}: as features migram as chaves que mudaram.");
            version.Value = ConfigVersion;
        }

        // Refresh also runs at the end of the constructor, so the properties are valid before any
        // change event.
        _verboseLogging.SettingChanged += (_, _) => Refresh();
        _maxFailures.SettingChanged += (_, _) => Refresh();

        Refresh();
    }

    /// <summary>
    /// Liga/desliga de uma feature, com o aviso de que a mudança vale na hora anexado às duas descrições.
    /// </summary>
    public ConfigEntry<bool> BindEnabled(string section, string? summaryEn = null, string? summaryPt = null, bool defaultValue = false)
        => Bind(section, "Enabled", defaultValue,
            (summaryEn ?? "Turns this feature on.") + EnabledSuffixEn,
            (summaryPt ?? "Liga esta feature.") + EnabledSuffixPt);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string descriptionEn, string descriptionPt)
    {
        // Only the English description goes to the config file. The Portuguese text is kept in a
        // separate dictionary.
        var entry = _file.Bind(section, key, defaultValue, descriptionEn);
        // O ConfigFile devolve a mesma entrada para a mesma chave: registra-a uma vez só.
        if (!_entries.Contains(entry))
        {
            _entries.Add(entry);
            // For a key bound more than once, the first Portuguese description is the one kept.
            _pt[entry] = descriptionPt;
        }
        return entry;
    }

    /// <summary>
    /// Descrição em português de uma entrada (a bruta quando a chave não pertence a este <see cref="Cfg"/>).
    /// </summary>
    public string DescriptionPt(ConfigEntryBase entry)
        => _pt.TryGetValue(entry, out var pt) ? pt : entry.Description.Description;

    private void Refresh()
    {
        VerboseLogging = _verboseLogging.Value;
        var max = _maxFailures.Value;
        if (max < MinMaxFailures)
        {
            _log.LogWarning($"General.MaxFailures={max} inválido (mínimo {MinMaxFailures}); usando {MinMaxFailures}.");
            max = MinMaxFailures;
            // Writing the value back raises SettingChanged and re-enters Refresh. That second pass
            // sees the minimum and stops.
            _maxFailures.Value = max;
        }
        MaxFailures = max;
    }
}
